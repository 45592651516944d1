// Stand-in of the Unity engine: renderers and mesh filters keep their materials, meshes and flags. Nothing is drawn;
// a renderer's bounds come from its mesh and transform.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool enabledValue = true;

        public bool enabled { get { return enabledValue; } set { enabledValue = value; } }
        public bool isVisible { get { return enabledValue && gameObject.activeInHierarchy; } }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool castShadows { get { return shadowCastingMode != Rendering.ShadowCastingMode.Off; } set { shadowCastingMode = value ? Rendering.ShadowCastingMode.On : Rendering.ShadowCastingMode.Off; } }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public bool useLightProbes { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int lightmapIndex { get; set; } = -1;

        /// <summary>The shared materials; reading material makes the first one this renderer's own copy, as in the engine.</summary>
        public Material sharedMaterial { get { return mats.Length > 0 ? mats[0] : null; } set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; } }
        public Material[] sharedMaterials { get { return (Material[])mats.Clone(); } set { mats = value == null ? new Material[0] : (Material[])value.Clone(); } }
        readonly HashSet<Material> owned = new HashSet<Material>();
        Material Own(int i)
        {
            var m = mats[i];
            if (m == null || owned.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            owned.Add(copy);
            mats[i] = copy;
            return copy;
        }
        public Material material { get { return mats.Length > 0 ? Own(0) : null; } set { sharedMaterial = value; if (value != null) owned.Add(value); } }
        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Own(i); return (Material[])mats.Clone(); }
            set { sharedMaterials = value; foreach (var m in mats) if (m != null) owned.Add(m); }
        }

        internal virtual Mesh BoundsMesh { get { var f = GetComponent<MeshFilter>(); return f == null ? null : f.sharedMesh; } }
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                var t = transform;
                if (mesh == null) return new Bounds(t.position, Vector3.zero);
                var lb = mesh.bounds; var e = lb.extents;
                var b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        public Bounds localBounds { get { var m = BoundsMesh; return m == null ? new Bounds() : m.bounds; } }
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
        public void GetPropertyBlock(MaterialPropertyBlock block) { }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> blendWeights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public new Bounds localBounds { get; set; }
        internal override Mesh BoundsMesh { get { return sharedMesh; } }
        public float GetBlendShapeWeight(int index) { float v; return blendWeights.TryGetValue(index, out v) ? v : 0f; }
        public void SetBlendShapeWeight(int index, float value) { blendWeights[index] = value; }
        /// <summary>Copies the mesh as it stands (no skinning is computed).</summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices; mesh.normals = sharedMesh.normals; mesh.uv = sharedMesh.uv; mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
        }
    }

    public class MeshFilter : Component
    {
        Mesh shared;
        [NonSerialized] bool ownsMesh;
        public Mesh sharedMesh { get { return shared; } set { shared = value; ownsMesh = false; } }
        /// <summary>Reading mesh makes the filter's own copy of its shared mesh (or a new one), as in the engine.</summary>
        public Mesh mesh
        {
            get
            {
                if (shared == null) { shared = new Mesh(); ownsMesh = true; }
                else if (!ownsMesh)
                {
                    var copy = (Mesh)Instantiate(shared);
                    copy.name = shared.name + " Instance";
                    shared = copy; ownsMesh = true;
                }
                return shared;
            }
            set { shared = value; ownsMesh = true; }
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get { return points.Length; } set { Array.Resize(ref points, value); } }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
        public Vector3 GetPosition(int index) { return points[index]; }
        public void SetPositions(Vector3[] positions) { points = (Vector3[])positions.Clone(); }
    }
}
