// Stand-in of the Unity engine: Mesh, a data holder that keeps what is set and recalculates
// normals and bounds as the engine does. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object, IAssetCopy
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uv0 = new Vector2[0];
        Color[] cols = new Color[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };
        Bounds box;

        public Mesh() { name = ""; }

        Object IAssetCopy.CopyAsset() { var m = new Mesh(); m.CopyFrom(this); return m; }
        internal void CopyFrom(Mesh o) { verts = Copy(o.verts); norms = Copy(o.norms); uv0 = Copy(o.uv0); cols = Copy(o.cols); box = o.box; subMeshes = o.subMeshes.Select(Copy).ToList(); }

        public int vertexCount { get { return verts.Length; } }
        public Rendering.IndexFormat indexFormat { get; set; }
        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (value >= 1 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        public Bounds bounds { get { return box; } set { box = value; } }

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

        /// <summary>Setting vertices recalculates the bounds, as the engine does.</summary>
        public Vector3[] vertices { get { return Copy(verts); } set { verts = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get { return Copy(norms); } set { norms = Copy(value); } }
        public Vector2[] uv { get { return Copy(uv0); } set { uv0 = Copy(value); } }
        public Color[] colors { get { return Copy(cols); } set { cols = Copy(value); } }
        public Color32[] colors32 { get { return cols.Select(c => (Color32)c).ToArray(); } set { cols = value == null ? new Color[0] : value.Select(c => (Color)c).ToArray(); } }
        public int[] triangles
        {
            get { return subMeshes.SelectMany(s => s).ToArray(); }
            set { subMeshes = new List<int[]> { Copy(value) }; RecalculateBounds(); }
        }
        public int[] GetTriangles(int submesh) { return Copy(subMeshes[submesh]); }

        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; uv0 = new Vector2[0]; cols = new Color[0];
            subMeshes = new List<int[]> { new int[0] };
            box = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { box = new Bounds(); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            box = new Bounds(); box.SetMinMax(lo, hi);
        }

        /// <summary>Area-weighted face normals summed per vertex, then normalised.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var sub in subMeshes)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    var f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        /// <summary>One mesh of all the instances' triangles, each moved by its matrix.</summary>
        public void CombineMeshes(CombineInstance[] combine)
        {
            var v = new List<Vector3>(); var nn = new List<Vector3>(); var u = new List<Vector2>(); var cc = new List<Color>(); var tris = new List<int>();
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null) continue;
                var mat = ci.transform;
                int offset = v.Count, count = m.verts.Length;
                v.AddRange(m.verts.Select(p => mat.MultiplyPoint3x4(p)));
                nn.AddRange(m.norms.Length == count ? m.norms.Select(p => mat.MultiplyVector(p).normalized) : new Vector3[count]);
                u.AddRange(m.uv0.Length == count ? m.uv0 : new Vector2[count]);
                cc.AddRange(m.cols.Length == count ? m.cols : Enumerable.Repeat(Color.white, count));
                tris.AddRange(m.subMeshes.SelectMany(s => s).Select(i => i + offset));
            }
            Clear();
            verts = v.ToArray(); norms = nn.ToArray(); uv0 = u.ToArray(); cols = cc.ToArray();
            subMeshes = new List<int[]> { tris.ToArray() };
            RecalculateBounds();
        }

        public void MarkDynamic() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum GraphicsDeviceType { Null = 4, Metal = 16, OpenGLCore = 17 }
    public enum IndexFormat { UInt16, UInt32 }
}
