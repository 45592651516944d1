// Stand-in of the runtime CSG libraries (CsgUnityMaster and BooleanRT): real constructive solid geometry on
// meshes by BSP trees of polygons (union, difference, intersection). Meshes are taken into world space, combined,
// and the result is written back in the space of the object that receives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CsgUnityMaster
{
    /// <summary>The BSP-tree CSG core.</summary>
    public static class CsgCore
    {
        const float Epsilon = 1e-5f;

        public class Vertex
        {
            public Vector3 pos, normal; public Vector2 uv;
            public Vertex(Vector3 pos, Vector3 normal, Vector2 uv) { this.pos = pos; this.normal = normal; this.uv = uv; }
            public Vertex Flipped() { return new Vertex(pos, -normal, uv); }
            public Vertex Lerp(Vertex b, float t) { return new Vertex(Vector3.Lerp(pos, b.pos, t), Vector3.Lerp(normal, b.normal, t), Vector2.Lerp(uv, b.uv, t)); }
        }

        public class Plane
        {
            public Vector3 normal; public float w;
            public Plane(Vector3 normal, float w) { this.normal = normal; this.w = w; }
            public static Plane FromPoints(Vector3 a, Vector3 b, Vector3 c)
            {
                var n = Vector3.Cross(b - a, c - a).normalized;
                return new Plane(n, Vector3.Dot(n, a));
            }
            public Plane Flipped() { return new Plane(-normal, -w); }

            public void Split(Polygon p, List<Polygon> coFront, List<Polygon> coBack, List<Polygon> front, List<Polygon> back)
            {
                const int Co = 0, Front = 1, Back = 2, Spanning = 3;
                int type = 0; var types = new int[p.vertices.Count];
                for (int i = 0; i < p.vertices.Count; i++)
                {
                    float t = Vector3.Dot(normal, p.vertices[i].pos) - w;
                    int ty = t < -Epsilon ? Back : t > Epsilon ? Front : Co;
                    type |= ty; types[i] = ty;
                }
                switch (type)
                {
                    case Co: (Vector3.Dot(normal, p.plane.normal) > 0 ? coFront : coBack).Add(p); break;
                    case Front: front.Add(p); break;
                    case Back: back.Add(p); break;
                    default:
                        var f = new List<Vertex>(); var b = new List<Vertex>();
                        for (int i = 0; i < p.vertices.Count; i++)
                        {
                            int j = (i + 1) % p.vertices.Count;
                            int ti = types[i], tj = types[j];
                            Vertex vi = p.vertices[i], vj = p.vertices[j];
                            if (ti != Back) f.Add(vi);
                            if (ti != Front) b.Add(vi);
                            if ((ti | tj) == Spanning)
                            {
                                float t = (w - Vector3.Dot(normal, vi.pos)) / Vector3.Dot(normal, vj.pos - vi.pos);
                                var v = vi.Lerp(vj, t);
                                f.Add(v); b.Add(v);
                            }
                        }
                        if (f.Count >= 3) front.Add(new Polygon(f, p.tag));
                        if (b.Count >= 3) back.Add(new Polygon(b, p.tag));
                        break;
                }
            }
        }

        public class Polygon
        {
            public List<Vertex> vertices; public Plane plane; public int tag;
            public Polygon(List<Vertex> vertices, int tag)
            {
                this.vertices = vertices; this.tag = tag;
                plane = Plane.FromPoints(vertices[0].pos, vertices[1].pos, vertices[2].pos);
            }
            public Polygon Flipped()
            {
                var v = vertices.Select(x => x.Flipped()).ToList(); v.Reverse();
                return new Polygon(v, tag);
            }
        }

        class Node
        {
            Plane plane; Node front, back; List<Polygon> polygons = new List<Polygon>();

            public Node(List<Polygon> list) { if (list != null) Build(list); }

            public void Invert()
            {
                polygons = polygons.Select(p => p.Flipped()).ToList();
                plane = plane?.Flipped();
                front?.Invert(); back?.Invert();
                var t = front; front = back; back = t;
            }

            public List<Polygon> ClipPolygons(List<Polygon> list)
            {
                if (plane == null) return new List<Polygon>(list);
                var f = new List<Polygon>(); var b = new List<Polygon>();
                foreach (var p in list) plane.Split(p, f, b, f, b);
                f = front != null ? front.ClipPolygons(f) : f;
                b = back != null ? back.ClipPolygons(b) : new List<Polygon>();
                f.AddRange(b);
                return f;
            }

            public void ClipTo(Node bsp)
            {
                polygons = bsp.ClipPolygons(polygons);
                front?.ClipTo(bsp); back?.ClipTo(bsp);
            }

            public List<Polygon> AllPolygons()
            {
                var list = new List<Polygon>(polygons);
                if (front != null) list.AddRange(front.AllPolygons());
                if (back != null) list.AddRange(back.AllPolygons());
                return list;
            }

            public void Build(List<Polygon> list)
            {
                if (list.Count == 0) return;
                if (plane == null) plane = list[0].plane;
                var f = new List<Polygon>(); var b = new List<Polygon>();
                foreach (var p in list) plane.Split(p, polygons, polygons, f, b);
                if (f.Count > 0) { if (front == null) front = new Node(null); front.Build(f); }
                if (b.Count > 0) { if (back == null) back = new Node(null); back.Build(b); }
            }
        }

        public enum Operation { Union, Subtract, Intersect }

        public static List<Polygon> Combine(List<Polygon> a, List<Polygon> b, Operation op)
        {
            var na = new Node(a); var nb = new Node(b);
            switch (op)
            {
                case Operation.Union:
                    na.ClipTo(nb); nb.ClipTo(na); nb.Invert(); nb.ClipTo(na); nb.Invert();
                    na.Build(nb.AllPolygons());
                    return na.AllPolygons();
                case Operation.Subtract:
                    na.Invert(); na.ClipTo(nb); nb.ClipTo(na); nb.Invert(); nb.ClipTo(na); nb.Invert();
                    na.Build(nb.AllPolygons()); na.Invert();
                    return na.AllPolygons();
                default:
                    na.Invert(); nb.ClipTo(na); nb.Invert(); na.ClipTo(nb); nb.ClipTo(na);
                    na.Build(nb.AllPolygons()); na.Invert();
                    return na.AllPolygons();
            }
        }

        /// <summary>The mesh's triangles as world-space polygons.</summary>
        public static List<Polygon> FromMesh(Mesh mesh, Transform t, int tag = 0)
        {
            var list = new List<Polygon>();
            if (mesh == null) return list;
            var v = mesh.vertices; var n = mesh.normals; var uv = mesh.uv; var tris = mesh.triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var poly = new List<Vertex>();
                for (int k = 0; k < 3; k++)
                {
                    int idx = tris[i + k];
                    Vector3 p = t != null ? t.TransformPoint(v[idx]) : v[idx];
                    Vector3 nn = n != null && n.Length > idx ? (t != null ? t.TransformDirection(n[idx]) : n[idx]) : Vector3.zero;
                    poly.Add(new Vertex(p, nn, uv != null && uv.Length > idx ? uv[idx] : Vector2.zero));
                }
                if (Vector3.Cross(poly[1].pos - poly[0].pos, poly[2].pos - poly[0].pos).sqrMagnitude > 1e-12f) list.Add(new Polygon(poly, tag));
            }
            return list;
        }

        /// <summary>The polygons as a mesh in the space of t (fans of triangles).</summary>
        public static Mesh ToMesh(List<Polygon> polygons, Transform t, Mesh into = null)
        {
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            foreach (var p in polygons)
            {
                int start = verts.Count;
                foreach (var v in p.vertices)
                {
                    verts.Add(t != null ? t.InverseTransformPoint(v.pos) : v.pos);
                    norms.Add(t != null ? t.InverseTransformDirection(p.plane.normal) : p.plane.normal);
                    uvs.Add(v.uv);
                }
                for (int i = 2; i < p.vertices.Count; i++) { tris.Add(start); tris.Add(start + i - 1); tris.Add(start + i); }
            }
            var mesh = into ?? new Mesh { name = "CSG result" };
            mesh.Clear();
            mesh.vertices = verts.ToArray(); mesh.normals = norms.ToArray(); mesh.uv = uvs.ToArray(); mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public class CsgOperation
    {
        public enum ECsgOperation { CsgOper_Additive, CsgOper_Subtractive, CsgOper_Intersection }
    }

    public class CSGObject : MonoBehaviour
    {
        /// <summary>Progress 0..1, or error; answering false stops the operation, leaving the mesh as it was.</summary>
        public delegate bool ProgressUpdateDelegate(float progress, bool error);

        /// <summary>Combines this object's mesh with each of the others' in turn and keeps the result as its own
        /// mesh (in its own space). Objects without a mesh are left out; an empty result reports an error.</summary>
        public IEnumerator PerformCSG(CsgOperation.ECsgOperation operation, GameObject[] others, ProgressUpdateDelegate progress, bool mergeSubMeshes = true, bool progressive = false)
        {
            var filter = GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) { progress?.Invoke(0f, true); yield break; }
            var op = operation == CsgOperation.ECsgOperation.CsgOper_Additive ? CsgCore.Operation.Union
                   : operation == CsgOperation.ECsgOperation.CsgOper_Subtractive ? CsgCore.Operation.Subtract : CsgCore.Operation.Intersect;
            var result = CsgCore.FromMesh(filter.sharedMesh, transform);
            var list = (others ?? new GameObject[0]).Where(o => o != null && o != gameObject).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                var f = list[i].GetComponent<MeshFilter>();
                if (f != null && f.sharedMesh != null) result = CsgCore.Combine(result, CsgCore.FromMesh(f.sharedMesh, list[i].transform, i + 1), op);
                if (progress != null && !progress((i + 1f) / (list.Count + 1f), false)) yield break;
                if (progressive) yield return null;
            }
            if (result.Count == 0 && op != CsgCore.Operation.Subtract) { progress?.Invoke(1f, true); yield break; }
            ReconstructCSGObjectMesh(gameObject, CsgCore.ToMesh(result, transform));
            progress?.Invoke(1f, false);
        }

        /// <summary>Writes the mesh into the object's own mesh (so that whoever holds that Mesh sees the result),
        /// or puts it on the object's MeshFilter when it has none; its MeshCollider gets it too.</summary>
        public static void ReconstructCSGObjectMesh(GameObject target, Mesh mesh)
        {
            if (target == null || mesh == null) return;
            var filter = target.GetComponent<MeshFilter>() ?? target.AddComponent<MeshFilter>();
            if (filter.sharedMesh != null && filter.sharedMesh != mesh)
            {
                var own = filter.sharedMesh;
                own.Clear();
                own.vertices = mesh.vertices; own.normals = mesh.normals; own.uv = mesh.uv; own.triangles = mesh.triangles;
                own.RecalculateBounds();
            }
            else filter.sharedMesh = mesh;
            var collider = target.GetComponent<MeshCollider>();
            if (collider != null) { collider.sharedMesh = null; collider.sharedMesh = filter.sharedMesh; }
        }
    }
}

namespace BooleanRTLib
{
    public enum BooleanType { Union, Subtraction, Intersection }
}

/// <summary>Runtime boolean of two objects: ExecuteNow combines obj2 into obj1's mesh.</summary>
public class BooleanRT : MonoBehaviour
{
    public Transform obj1;
    public Transform obj2;
    public BooleanRTLib.BooleanType type;

    public void ExecuteNow()
    {
        if (obj1 == null || obj2 == null) return;
        var a = obj1.GetComponent<MeshFilter>(); var b = obj2.GetComponent<MeshFilter>();
        if (a == null || b == null || a.sharedMesh == null || b.sharedMesh == null) return;
        var op = type == BooleanRTLib.BooleanType.Union ? CsgUnityMaster.CsgCore.Operation.Union
               : type == BooleanRTLib.BooleanType.Subtraction ? CsgUnityMaster.CsgCore.Operation.Subtract : CsgUnityMaster.CsgCore.Operation.Intersect;
        var result = CsgUnityMaster.CsgCore.Combine(CsgUnityMaster.CsgCore.FromMesh(a.sharedMesh, obj1), CsgUnityMaster.CsgCore.FromMesh(b.sharedMesh, obj2), op);
        a.sharedMesh = CsgUnityMaster.CsgCore.ToMesh(result, obj1);
    }
}
