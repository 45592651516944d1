// Stand-in of the FSA curve library used by the doodler: Curve3 is a cardinal spline (tension 0 is Catmull-Rom)
// through points, each with a normal and a size; it measures its length and sweeps a tube mesh along itself
// (rings of the given sides, radius times the point sizes, closed with flat caps unless it loops). ArrayCache
// keeps the working lists between rebuilds.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FSA
{
    public class ArrayCache
    {
        public readonly List<Vector3> vertices = new List<Vector3>();
        public readonly List<Vector3> normals = new List<Vector3>();
        public readonly List<Vector2> uvs = new List<Vector2>();
        public readonly List<int> triangles = new List<int>();

        public void Clear() { vertices.Clear(); normals.Clear(); uvs.Clear(); triangles.Clear(); }
    }

    [Serializable]
    public class Curve3
    {
        public List<Vector3> Points = new List<Vector3>();
        public List<Vector3> Normals = new List<Vector3>();
        public List<float> Sizes = new List<float>();
        public float tension;
        public bool isLoop;
        public int LengthSamples = 100;

        public Curve3() { }

        public Curve3(Curve3 other)
        {
            Points = new List<Vector3>(other.Points); Normals = new List<Vector3>(other.Normals); Sizes = new List<float>(other.Sizes);
            tension = other.tension; isLoop = other.isLoop; LengthSamples = other.LengthSamples;
        }

        public int Count { get { return Points.Count; } }

        public void AddPoint(Vector3 point, Vector3 normal, float size) { Points.Add(point); Normals.Add(normal); Sizes.Add(size); }

        int Spans { get { return Points.Count < 2 ? 0 : (isLoop ? Points.Count : Points.Count - 1); } }
        int Wrap(int i) { int n = Points.Count; return isLoop ? ((i % n) + n) % n : Mathf.Clamp(i, 0, n - 1); }

        void Locate(float t, out int i, out float u)
        {
            int spans = Spans;
            float f = Mathf.Clamp01(t) * spans;
            i = Math.Min(spans - 1, (int)f); u = f - i;
        }

        /// <summary>The point at t in 0..1 along the spans.</summary>
        public Vector3 PointAt(float t)
        {
            if (Points.Count == 0) return Vector3.zero;
            if (Points.Count == 1) return Points[0];
            int i; float u; Locate(t, out i, out u);
            Vector3 p0 = Points[Wrap(i - 1)], p1 = Points[Wrap(i)], p2 = Points[Wrap(i + 1)], p3 = Points[Wrap(i + 2)];
            float s = (1f - tension) * 0.5f;
            Vector3 m1 = s * (p2 - p0), m2 = s * (p3 - p1);
            float u2 = u * u, u3 = u2 * u;
            return (2 * u3 - 3 * u2 + 1) * p1 + (u3 - 2 * u2 + u) * m1 + (-2 * u3 + 3 * u2) * p2 + (u3 - u2) * m2;
        }

        Vector3 NormalAt(float t)
        {
            if (Normals.Count == 0) return Vector3.up;
            int i; float u; Locate(t, out i, out u);
            return Vector3.Lerp(Normals[Wrap(i)], Normals[Wrap(i + 1)], u).normalized;
        }

        float SizeAt(float t)
        {
            if (Sizes.Count == 0) return 1f;
            if (Points.Count < 2) return Sizes[0];
            int i; float u; Locate(t, out i, out u);
            return Mathf.Lerp(Sizes[Math.Min(Wrap(i), Sizes.Count - 1)], Sizes[Math.Min(Wrap(i + 1), Sizes.Count - 1)], u);
        }

        /// <summary>The length of the curve from its start to t, summed over LengthSamples steps.</summary>
        public float LengthAt(float t)
        {
            if (Points.Count < 2) return 0f;
            int samples = Math.Max(1, LengthSamples);
            float length = 0f; Vector3 last = PointAt(0f);
            for (int k = 1; k <= samples; k++)
            {
                var p = PointAt(t * k / samples);
                length += Vector3.Distance(last, p);
                last = p;
            }
            return length;
        }

        /// <summary>Sweeps a tube along the curve into the mesh; false when the curve has too few points.</summary>
        public bool TubeMesh(ArrayCache cache, Mesh mesh, int segments, int sides, float radius, float startScale, float endScale, int capSegments)
        {
            if (Points.Count < 2 || mesh == null || sides < 3) return false;
            segments = Math.Max(1, segments);
            cache = cache ?? new ArrayCache();
            cache.Clear();
            int rings = segments + 1;
            Vector3 prevSide = Vector3.zero;
            for (int r = 0; r < rings; r++)
            {
                float t = (float)r / segments;
                Vector3 p = PointAt(t);
                Vector3 tangent = (PointAt(Mathf.Min(1f, t + 0.001f)) - PointAt(Mathf.Max(0f, t - 0.001f))).normalized;
                if (tangent == Vector3.zero) tangent = Vector3.forward;
                Vector3 side = Vector3.Cross(tangent, NormalAt(t)).normalized;
                if (side == Vector3.zero) side = prevSide != Vector3.zero ? prevSide : Vector3.Cross(tangent, Mathf.Abs(tangent.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                prevSide = side;
                Vector3 up = Vector3.Cross(side, tangent).normalized;
                float scale = Mathf.Lerp(startScale, endScale, t);
                float rad = radius * SizeAt(t) * scale;
                for (int s = 0; s < sides; s++)
                {
                    float a = 2f * Mathf.PI * s / sides;
                    Vector3 dir = side * Mathf.Cos(a) + up * Mathf.Sin(a);
                    cache.vertices.Add(p + dir * rad);
                    cache.normals.Add(dir);
                    cache.uvs.Add(new Vector2((float)s / sides, t));
                }
            }
            for (int r = 0; r < segments; r++)
                for (int s = 0; s < sides; s++)
                {
                    int a = r * sides + s, b = r * sides + (s + 1) % sides, c = a + sides, d = b + sides;
                    cache.triangles.AddRange(new[] { a, c, b, b, c, d });
                }
            if (!isLoop)
            {
                foreach (var end in new[] { 0, segments })
                {
                    int centre = cache.vertices.Count;
                    Vector3 sum = Vector3.zero;
                    for (int s = 0; s < sides; s++) sum += cache.vertices[end * sides + s];
                    cache.vertices.Add(sum / sides);
                    cache.normals.Add(end == 0 ? -(PointAt(0.01f) - PointAt(0f)).normalized : (PointAt(1f) - PointAt(0.99f)).normalized);
                    cache.uvs.Add(new Vector2(0.5f, end == 0 ? 0f : 1f));
                    for (int s = 0; s < sides; s++)
                    {
                        int a = end * sides + s, b = end * sides + (s + 1) % sides;
                        if (end == 0) cache.triangles.AddRange(new[] { centre, b, a });
                        else cache.triangles.AddRange(new[] { centre, a, b });
                    }
                }
            }
            mesh.Clear();
            mesh.vertices = cache.vertices.ToArray();
            mesh.normals = cache.normals.ToArray();
            mesh.uv = cache.uvs.ToArray();
            mesh.triangles = cache.triangles.ToArray();
            mesh.RecalculateBounds();
            return true;
        }
    }
}
