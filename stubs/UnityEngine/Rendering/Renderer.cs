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
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }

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
    }

    public class MeshRenderer : Renderer { }


    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
        internal override Mesh BoundsMesh { get { return sharedMesh; } }
        /// <summary>Copies the mesh as it stands (no skinning is computed).</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh == null) { mesh.Clear(); return; }
            mesh.CopyFrom(sharedMesh);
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
}
