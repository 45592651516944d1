// Stand-in of the Vectrosity plugin: a VectorLine keeps its points, widths and material and, on Draw3D, builds a
// real mesh of quads (one per segment for Discrete lines, joined for Continuous ones) on its own object
// "vectorObject" with a MeshFilter and MeshRenderer, facing the line camera. Nothing is drawn on a screen.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public enum LineType { Continuous, Discrete, Points }
    public enum Joins { Fill, Weld, None }

    public class VectorLine
    {
        static Camera lineCamera;

        public string name;
        public Vector3[] points3;
        /// <summary>The screen points of a line made from them.</summary>
        public Vector2[] points2;
        public Material material;
        public float lineWidth;
        public LineType lineType;
        public Color color = Color.white;
        public bool smoothWidth;
        public GameObject vectorObject;
        float[] widths;
        bool isActive = true;

        public VectorLine(string name, Vector3[] points, Material material, float width, LineType lineType)
        {
            this.name = name; points3 = points; this.material = material; lineWidth = width; this.lineType = lineType;
            vectorObject = new GameObject(name);
            vectorObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            var r = vectorObject.AddComponent<MeshRenderer>();
            if (material != null) r.material = material;
        }

        public bool active
        {
            get { return isActive; }
            set { isActive = value; if (vectorObject != null) vectorObject.SetActive(value); }
        }

        public static void SetCamera(Camera camera) { lineCamera = camera; }
        public static Camera GetCamera() { return lineCamera; }

        /// <summary>A continuous line through the points, drawn at once.</summary>
        public static VectorLine SetLine(Color color, params Vector3[] points)
        {
            var line = new VectorLine("Line", points, null, 1f, LineType.Continuous) { color = color };
            line.Draw3D();
            return line;
        }

        /// <summary>A continuous line through screen points (pixels), drawn at once.</summary>
        public static VectorLine SetLine(Color color, params Vector2[] points)
        {
            var line = new VectorLine("Line", Array.ConvertAll(points, p => new Vector3(p.x, p.y, 0f)), null, 1f, LineType.Continuous) { color = color, points2 = points };
            line.Draw3D();
            return line;
        }

        public static void Destroy(ref VectorLine line)
        {
            if (line != null && line.vectorObject != null) UnityEngine.Object.Destroy(line.vectorObject);
            line = null;
        }

        public void Resize(Vector3[] newPoints) { points3 = newPoints; }
        public void Resize(int newCount) { Array.Resize(ref points3, newCount); }
        public void SetWidths(float[] segmentWidths) { widths = segmentWidths; }
        public void SetColor(Color c) { color = c; }

        /// <summary>Fills the points with a Catmull-Rom spline through the control points.</summary>
        public void MakeSpline(Vector3[] splinePoints, int segments, bool loop)
        {
            int n = splinePoints.Length;
            if (n < 2 || segments < 1) return;
            int total = lineType == LineType.Discrete ? segments * 2 : segments + 1;
            var result = new Vector3[Math.Min(total, points3 != null && points3.Length > 0 ? points3.Length : total)];
            Func<float, Vector3> at = t =>
            {
                int spans = loop ? n : n - 1;
                float f = Mathf.Clamp01(t) * spans; int i = Math.Min(spans - 1, (int)f); float u = f - i;
                Func<int, Vector3> p = k => loop ? splinePoints[((k % n) + n) % n] : splinePoints[Mathf.Clamp(k, 0, n - 1)];
                Vector3 p0 = p(i - 1), p1 = p(i), p2 = p(i + 1), p3 = p(i + 2);
                return 0.5f * (2f * p1 + (p2 - p0) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u * u + (3f * p1 - p0 - 3f * p2 + p3) * u * u * u);
            };
            for (int i = 0; i < result.Length; i++)
            {
                int seg = lineType == LineType.Discrete ? (i + 1) / 2 : i;
                result[i] = at((float)seg / segments);
            }
            points3 = result;
        }

        float WidthOf(int segment) { return widths != null && segment < widths.Length ? widths[segment] : lineWidth; }

        /// <summary>Builds the line's mesh in world space: a quad of the segment's width for each segment.</summary>
        public void Draw3D()
        {
            if (vectorObject == null || points3 == null) return;
            var verts = new List<Vector3>(); var tris = new List<int>(); var cols = new List<Color>();
            Vector3 view = lineCamera != null ? lineCamera.transform.forward : Vector3.forward;
            int step = lineType == LineType.Discrete ? 2 : 1;
            for (int i = 0, seg = 0; i + 1 < points3.Length; i += step, seg++)
            {
                Vector3 a = points3[i], b = points3[i + 1];
                Vector3 side = Vector3.Cross(b - a, view).normalized * (WidthOf(seg) * 0.005f);
                int v = verts.Count;
                verts.Add(a - side); verts.Add(a + side); verts.Add(b + side); verts.Add(b - side);
                for (int k = 0; k < 4; k++) cols.Add(color);
                tris.AddRange(new[] { v, v + 1, v + 2, v, v + 2, v + 3 });
            }
            var mesh = vectorObject.GetComponent<MeshFilter>().sharedMesh;
            mesh.Clear();
            mesh.vertices = verts.ToArray();
            mesh.colors = cols.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
        }

        public void Draw() { Draw3D(); }
    }
}
