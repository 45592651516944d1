// Stand-in of the Unity engine: colliders keep their shape; Physics casts rays against their world bounds
// (a mesh collider against its mesh's triangles). There is no simulation.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>The shape's box in local space.</summary>
        internal virtual Bounds LocalBounds { get { return new Bounds(Vector3.zero, Vector3.zero); } }

        public Bounds bounds
        {
            get
            {
                var lb = LocalBounds;
                var t = transform;
                var b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
                var e = lb.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }

        /// <summary>Casts a ray against this collider; true with the hit when it meets it within maxDistance.</summary>
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            float d;
            // Unity tests the collider's real shape and gives the surface normal; this stub tests
            // the world axis-aligned box around it, so a rotated box is also hit in the empty
            // space around its corners, and the normal is the reversed ray direction.
            if (!bounds.IntersectRay(ray, out d) || d > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(d), distance = d, normal = -ray.direction, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds { get { return new Bounds(center, size); } }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds { get { return sharedMesh == null ? new Bounds() : sharedMesh.bounds; } }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            if (sharedMesh == null || !base.Raycast(ray, out hitInfo, maxDistance)) return false;
            var v = sharedMesh.vertices; var tri = sharedMesh.triangles; var t = transform;
            float best = float.PositiveInfinity; Vector3 bestN = Vector3.zero;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = t.TransformPoint(v[tri[i]]), b = t.TransformPoint(v[tri[i + 1]]), c = t.TransformPoint(v[tri[i + 2]]);
                float d;
                // Unity's raycasts skip mesh back faces unless Physics.queriesHitBackfaces is set;
                // this loop accepts a hit on either side.
                if (RayTriangle(ray, a, b, c, out d) && d < best && d <= maxDistance) { best = d; bestN = Vector3.Cross(b - a, c - a).normalized; }
            }
            if (float.IsPositiveInfinity(best)) { hitInfo = new RaycastHit(); return false; }
            hitInfo = new RaycastHit { point = ray.GetPoint(best), distance = best, normal = bestN, collider = this };
            return true;
        }

        // Möller–Trumbore, both faces.
        static bool RayTriangle(Ray r, Vector3 a, Vector3 b, Vector3 c, out float dist)
        {
            dist = 0;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(r.direction, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-9f) return false;
            float inv = 1f / det;
            Vector3 s = r.origin - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0 || u > 1) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float w = Vector3.Dot(r.direction, q) * inv;
            if (w < 0 || u + w > 1) return false;
            dist = Vector3.Dot(e2, q) * inv;
            return dist >= 0;
        }
    }

    public class Rigidbody : Component
    {
        public bool freezeRotation { get; set; }
    }
}
