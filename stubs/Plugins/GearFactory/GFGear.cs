// Stand-in of the Gear Factory plugin: GFGearGen holds a gear's shape (teeth, radius, tooth sizes and offsets,
// skew, twist, thickness) and its generator builds the real gear mesh (the tooth profile in the XZ plane, extruded
// along Y and twisted); GFGear tells which gears mesh with it, turns its teeth into the gaps of a touching gear,
// matches the rotation of a gear on the same axle and places its pin. GFGear.view is the ViewShape beside it
// (the game's own type, reached late-bound since this assembly is built before the game's).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GFGearGenPolygon
{
    /// <summary>Builds the gear's mesh on the MeshFilter of its object.</summary>
    public void GenerateGear(GFGearGen g)
    {
        int n = Math.Max(3, g.numberOfTeeth);
        float outer = Math.Max(0.001f, g.radius), inner = Math.Max(0.0005f, g.radius - g.tipLength);
        float pitch = 2f * Mathf.PI / n;
        var profile = new List<Vector2>();
        for (int i = 0; i < n; i++)
        {
            float a = i * pitch;
            float tipHalf = pitch * 0.25f * Mathf.Clamp(g.tipSize, 0.05f, 2f);
            float valleyHalf = pitch * 0.25f * Mathf.Clamp(g.valleySize, 0.05f, 2f);
            float tipCentre = a + g.tipAngleOffset * Mathf.Deg2Rad, valleyCentre = a + pitch * 0.5f + g.valleyAngleOffset * Mathf.Deg2Rad;
            float skew = g.skew * pitch * 0.1f;
            profile.Add(Polar(inner, tipCentre - tipHalf - skew));
            profile.Add(Polar(outer, tipCentre - tipHalf * 0.5f));
            profile.Add(Polar(outer, tipCentre + tipHalf * 0.5f));
            profile.Add(Polar(inner, tipCentre + tipHalf + skew));
            profile.Add(Polar(inner, valleyCentre - valleyHalf * 0.5f));
            profile.Add(Polar(inner, valleyCentre + valleyHalf * 0.5f));
        }
        int m = profile.Count;
        float half = g.thickness * 0.5f, twist = g.twistAngle * Mathf.Deg2Rad;
        var verts = new List<Vector3>(); var tris = new List<int>();
        Func<Vector2, float, float, Vector3> at = (p, y, t) => { float c = Mathf.Cos(t), s = Mathf.Sin(t); return new Vector3(p.x * c - p.y * s, y, p.x * s + p.y * c); };
        verts.Add(new Vector3(0, half, 0)); verts.Add(new Vector3(0, -half, 0));
        for (int i = 0; i < m; i++) { verts.Add(at(profile[i], half, twist * 0.5f)); verts.Add(at(profile[i], -half, -twist * 0.5f)); }
        for (int i = 0; i < m; i++)
        {
            int j = (i + 1) % m, ti = 2 + 2 * i, tj = 2 + 2 * j;
            tris.AddRange(new[] { 0, tj, ti });                 // top cap
            tris.AddRange(new[] { 1, ti + 1, tj + 1 });         // bottom cap
            tris.AddRange(new[] { ti, tj, tj + 1, ti, tj + 1, ti + 1 }); // side
        }
        var filter = g.GetComponent<MeshFilter>() ?? g.gameObject.AddComponent<MeshFilter>();
        var mesh = filter.sharedMesh ?? new Mesh { name = "Gear" };
        mesh.Clear();
        mesh.vertices = verts.ToArray();
        mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        filter.sharedMesh = mesh;
    }

    static Vector2 Polar(float r, float a) { return new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a)); }
}

public class GFGearGen : MonoBehaviour
{
    public int numberOfTeeth = 12;
    public float radius = 1f;
    public float thickness = 0.25f;
    public float tipLength = 0.2f;
    public float tipSize = 1f;
    public float tipAngleOffset;
    public float valleySize = 1f;
    public float valleyAngleOffset;
    public float skew;
    public float twistAngle;
    public GFGearGenPolygon ggp = new GFGearGenPolygon();

    public GFGear gear { get { return GetComponent<GFGear>(); } }

    /// <summary>The gear's turn about its axle (Y), in radians.</summary>
    internal float Angle { get { return transform.localEulerAngles.y * Mathf.Deg2Rad; } set { var e = transform.localEulerAngles; e.y = value * Mathf.Rad2Deg; transform.localEulerAngles = e; } }

    /// <summary>Turns this gear so that its teeth fall into the gaps of the other gear where they meet.</summary>
    public void Align(GFGearGen other)
    {
        if (other == null) return;
        Vector3 d = other.transform.position - transform.position;
        float towards = Mathf.Atan2(-d.z, d.x);
        float pitchOther = 2f * Mathf.PI / Math.Max(3, other.numberOfTeeth), pitchThis = 2f * Mathf.PI / Math.Max(3, numberOfTeeth);
        float phaseOther = Mathf.Repeat(towards + Mathf.PI - other.Angle, pitchOther) / pitchOther;
        Angle = towards - pitchThis * (0.5f - phaseOther);
    }
}

public class GFGear : MonoBehaviour
{
    public bool CCW;
    public GameObject pin;
    public int toothCountBeforeMove = -1;

    public GFGearGen gearGen { get { return GetComponent<GFGearGen>(); } }

    /// <summary>The game's ViewShape on this object.</summary>
    public dynamic view { get { return GetComponent("ViewShape"); } }

    /// <summary>True when the two gears lie in one plane and their teeth overlap.</summary>
    public bool isTouching(GFGear other)
    {
        if (other == null || other == this || gearGen == null || other.gearGen == null) return false;
        GFGearGen a = gearGen, b = other.gearGen;
        Vector3 d = other.transform.position - transform.position;
        if (Mathf.Abs(d.y) > (a.thickness + b.thickness) * 0.5f) return false;
        float distance = new Vector2(d.x, d.z).magnitude;
        return distance <= a.radius + b.radius && distance >= (a.radius - a.tipLength) + (b.radius - b.tipLength);
    }

    public List<GFGear> GetTouchingGears() { return FindObjectsOfType<GFGear>().Where(isTouching).ToList(); }

    /// <summary>Takes the other gear's rotation (two gears on one axle turn together).</summary>
    public void MatchRotation(GFGear other) { if (other != null) transform.rotation = other.transform.rotation; }

    public void SetPinReferences()
    {
        if (pin == null) { var t = transform.Find("pin"); if (t != null) pin = t.gameObject; }
    }

    /// <summary>Places the pin at its base and stretches it to the pin's top.</summary>
    public void UpdatePinDimensions(Vector3 basePosition, Vector3 topPosition, Vector3 bottomPosition)
    {
        if (pin == null) return;
        pin.transform.localPosition = basePosition;
        var s = pin.transform.localScale;
        s.z = Mathf.Abs(topPosition.z - basePosition.z);
        pin.transform.localScale = s;
    }
}
