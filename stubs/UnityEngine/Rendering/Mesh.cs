// Stand-in of the Unity engine: Mesh, a data holder that keeps what is set and recalculates
// normals and bounds as the engine does. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object, IAssetCopy
    {
        Object IAssetCopy.CopyAsset()
        {
            var m = new Mesh { verts = Copy(verts), norms = Copy(norms), tangs = Copy(tangs), uv0 = Copy(uv0), uv1 = Copy(uv1), uv2v = Copy(uv2v), uv3v = Copy(uv3v), cols = Copy(cols), box = box, indexFormat = indexFormat };
            m.subMeshes = subMeshes.Select(Copy).ToList();
            m.boneWeights = Copy(boneWeights); m.bindposes = Copy(bindposes);
            return m;
        }
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector4[] tangs = new Vector4[0];
        Vector2[] uv0 = new Vector2[0], uv1 = new Vector2[0], uv2v = new Vector2[0], uv3v = new Vector2[0];
        Color[] cols = new Color[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };
        Bounds box;

        public Mesh() { name = ""; }

        public Rendering.IndexFormat indexFormat { get; set; }
        public bool isReadable { get { return true; } }
        public int vertexCount { get { return verts.Length; } }
        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (value >= 0 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        public Bounds bounds { get { return box; } set { box = value; } }

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

        /// <summary>Setting vertices recalculates the bounds, as the engine does.</summary>
        public Vector3[] vertices { get { return Copy(verts); } set { verts = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get { return Copy(norms); } set { norms = Copy(value); } }
        public Vector4[] tangents { get { return Copy(tangs); } set { tangs = Copy(value); } }
        public Vector2[] uv { get { return Copy(uv0); } set { uv0 = Copy(value); } }
        public Vector2[] uv2 { get { return Copy(uv1); } set { uv1 = Copy(value); } }
        public Vector2[] uv3 { get { return Copy(uv2v); } set { uv2v = Copy(value); } }
        public Vector2[] uv4 { get { return Copy(uv3v); } set { uv3v = Copy(value); } }
        public Color[] colors { get { return Copy(cols); } set { cols = Copy(value); } }
        public Color32[] colors32 { get { return cols.Select(c => (Color32)c).ToArray(); } set { cols = value == null ? new Color[0] : value.Select(c => (Color)c).ToArray(); } }
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int[] triangles
        {
            get { return subMeshes.SelectMany(s => s).ToArray(); }
            set { subMeshes = new List<int[]> { Copy(value) }; }
        }

        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> v) { normals = v.ToArray(); }
        public void SetTangents(List<Vector4> v) { tangents = v.ToArray(); }
        public void SetColors(List<Color> v) { colors = v.ToArray(); }
        public void SetColors(List<Color32> v) { colors32 = v.ToArray(); }
        public void SetUVs(int channel, List<Vector2> v)
        {
            switch (channel) { case 0: uv = v.ToArray(); break; case 1: uv2 = v.ToArray(); break; case 2: uv3 = v.ToArray(); break; default: uv4 = v.ToArray(); break; }
        }
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(verts); }
        public void GetNormals(List<Vector3> v) { v.Clear(); v.AddRange(norms); }
        public void GetUVs(int channel, List<Vector2> v) { v.Clear(); v.AddRange(channel == 0 ? uv0 : channel == 1 ? uv1 : channel == 2 ? uv2v : uv3v); }
        public void GetTriangles(List<int> t, int submesh) { t.Clear(); t.AddRange(GetTriangles(submesh)); }
        public int[] GetTriangles(int submesh) { return Copy(subMeshes[submesh]); }
        public int[] GetIndices(int submesh) { return GetTriangles(submesh); }
        public void SetTriangles(int[] t, int submesh) { SetTriangles(t, submesh, true); }
        public void SetTriangles(int[] t, int submesh, bool calculateBounds)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            subMeshes[submesh] = Copy(t);
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> t, int submesh) { SetTriangles(t.ToArray(), submesh); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { SetTriangles(indices, submesh); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) { SetTriangles(indices, submesh, calculateBounds); }
        public MeshTopology GetTopology(int submesh) { return MeshTopology.Triangles; }

        public void Clear() { Clear(true); }
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tangs = new Vector4[0];
            uv0 = new Vector2[0]; uv1 = new Vector2[0]; uv2v = new Vector2[0]; uv3v = new Vector2[0]; cols = new Color[0];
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

        public void RecalculateTangents()
        {
            var t = new Vector4[verts.Length];
            for (int i = 0; i < t.Length; i++)
            {
                var nrm = i < norms.Length ? norms[i] : Vector3.up;
                var tan = Vector3.Cross(nrm, Mathf.Abs(nrm.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                t[i] = new Vector4(tan.x, tan.y, tan.z, -1f);
            }
            tangs = t;
        }

        public void CombineMeshes(CombineInstance[] combine) { CombineMeshes(combine, true, true); }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) { CombineMeshes(combine, mergeSubMeshes, true); }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var nn = new List<Vector3>(); var u = new List<Vector2>(); var cc = new List<Color>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                var m = useMatrices ? ci.transform : Matrix4x4.identity;
                int offset = v.Count;
                v.AddRange(ci.mesh.verts.Select(p => m.MultiplyPoint3x4(p)));
                nn.AddRange(ci.mesh.norms.Length == ci.mesh.verts.Length ? ci.mesh.norms.Select(p => m.MultiplyVector(p).normalized) : new Vector3[ci.mesh.verts.Length]);
                u.AddRange(ci.mesh.uv0.Length == ci.mesh.verts.Length ? ci.mesh.uv0 : new Vector2[ci.mesh.verts.Length]);
                cc.AddRange(ci.mesh.cols.Length == ci.mesh.verts.Length ? ci.mesh.cols : Enumerable.Repeat(Color.white, ci.mesh.verts.Length));
                var tris = ci.mesh.GetTriangles(Math.Min(ci.subMeshIndex, ci.mesh.subMeshCount - 1)).Select(i => i + offset).ToArray();
                if (mergeSubMeshes) merged.AddRange(tris); else subs.Add(tris);
            }
            Clear();
            verts = v.ToArray(); norms = nn.ToArray(); uv0 = u.ToArray(); cols = cc.ToArray();
            subMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : (subs.Count == 0 ? new List<int[]> { new int[0] } : subs);
            RecalculateBounds();
        }

        public void MarkDynamic() { }
        public void Optimize() { }
        public void OptimizeIndexBuffers() { }
        public void OptimizeReorderVertexBuffer() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}
