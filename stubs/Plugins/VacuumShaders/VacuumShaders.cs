// Stand-in of the VacuumShaders plugins. Adjust_HueSaturateLightness is a hue/saturation/lightness setting that
// really adjusts colours. TheAmazingWireframeGenerator rebuilds its object's mesh as separate triangles whose
// vertex colours carry barycentric coordinates, the data a wireframe shader reads (nothing is drawn here);
// WireframeManager keeps one such wire mesh per display mesh.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VacuumShaders.TextureAdjustments
{
    [Serializable]
    public class Adjust_HueSaturateLightness
    {
        public bool enabled = true;
        /// <summary>Hue shift in degrees, -180..180.</summary>
        public float hue;
        /// <summary>Saturation and lightness changes, -1..1.</summary>
        public float saturation;
        public float lightness;

        public Adjust_HueSaturateLightness() { }
        public Adjust_HueSaturateLightness(Adjust_HueSaturateLightness other)
        {
            if (other == null) return;
            enabled = other.enabled; hue = other.hue; saturation = other.saturation; lightness = other.lightness;
        }

        public Color Apply(Color c)
        {
            if (!enabled) return c;
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            h = Mathf.Repeat(h + hue / 360f, 1f);
            s = Mathf.Clamp01(s * (1f + saturation));
            var result = Color.HSVToRGB(h, s, v);
            result = lightness >= 0 ? Color.Lerp(result, Color.white, lightness) : Color.Lerp(result, Color.black, -lightness);
            result.a = c.a;
            return result;
        }
    }
}


/// <summary>The wire meshes made from display meshes, one per display mesh.</summary>
public static class WireframeManager
{
    static readonly Dictionary<Mesh, Mesh> wires = new Dictionary<Mesh, Mesh>();

    public static Mesh GetWireMesh(Mesh source)
    {
        Mesh wire;
        if (wires.TryGetValue(source, out wire) && wire != null) return wire;
        Vector3[] v = source.vertices; int[] t = source.triangles;
        var verts = new Vector3[t.Length]; var cols = new Color[t.Length]; var tris = new int[t.Length];
        Color[] corners = { new Color(1, 0, 0), new Color(0, 1, 0), new Color(0, 0, 1) };
        for (int i = 0; i < t.Length; i++) { verts[i] = v[t[i]]; cols[i] = corners[i % 3]; tris[i] = i; }
        wire = new Mesh { name = source.name + " (wireframe)" };
        wire.vertices = verts; wire.colors = cols; wire.triangles = tris;
        wire.RecalculateNormals(); wire.RecalculateBounds();
        wires[source] = wire;
        return wire;
    }

    public static void DestroyWireMesh(Mesh source)
    {
        Mesh wire;
        if (source == null || !wires.TryGetValue(source, out wire)) return;
        wires.Remove(source);
        if (wire != null) UnityEngine.Object.Destroy(wire);
    }
}

/// <summary>Turns the object's mesh into wireframe-ready triangles when it starts.</summary>
public class TheAmazingWireframeGenerator : MonoBehaviour
{
    public Mesh originalMesh;

    void Start() { Generate(); }

    public void Generate()
    {
        var filter = GetComponent<MeshFilter>();
        if (filter == null || filter.sharedMesh == null) return;
        originalMesh = filter.sharedMesh;
        filter.sharedMesh = WireframeManager.GetWireMesh(originalMesh);
    }
}
