// Stand-in of the RageSpline and RageSvgIn plugins: RageSpline is a closed Bezier outline (points with in/out
// control offsets) with fill and outline colours; RefreshMesh samples the outline (vertexCount steps) and
// triangulates its fill by ear clipping (or, without fill, a band of outlineWidth along it) into
// rageMeshVerts/rageMeshTris, facing the camera (-z); with an extrudeDepth above 0 that face becomes a closed
// solid reaching extrudeDepth back along +z. RageSvgIn.ImportData reads SVG text (path, polygon, polyline, rect,
// circle, ellipse; fill, stroke and stroke-width as attributes or style; linear gradients by their first and last
// stops) into one child RageSpline per closed outline, y up, later shapes in front, each extruded by ExtrudeDepth
// times the drawing's larger side.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UnityEngine;

[Serializable]
public class RageSplinePoint
{
    public Vector3 point;
    /// <summary>Control offsets from the point, before and after it.</summary>
    public Vector3 inCtrl, outCtrl;
    public float widthMultiplier = 1f;
    public bool natural;

    public RageSplinePoint(Vector3 point, Vector3 inCtrl, Vector3 outCtrl, float widthMultiplier, bool natural)
    {
        this.point = point; this.inCtrl = inCtrl; this.outCtrl = outCtrl; this.widthMultiplier = widthMultiplier; this.natural = natural;
    }
}

[Serializable]
public class RageCurve
{
    public RageSplinePoint[] points = new RageSplinePoint[0];
    public RageCurve() { }
    public RageCurve(RageSplinePoint[] points) { this.points = points; }

    /// <summary>True when two segments of the sampled closed outline cross (it is not a simple shape).</summary>
    public bool HasIntersectingLines(int samplesPerSpan = 8)
    {
        int n = points.Length * Math.Max(1, samplesPerSpan);
        if (points.Length < 3) return false;
        var p = new Vector2[n];
        for (int i = 0; i < n; i++) p[i] = GetPoint((float)i / n);
        for (int i = 0; i < n; i++)
            for (int j = i + 2; j < n; j++)
            {
                if (i == 0 && j == n - 1) continue;
                if (SegmentsCross(p[i], p[(i + 1) % n], p[j], p[(j + 1) % n])) return true;
            }
        return false;
    }

    static bool SegmentsCross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        float d1 = Cross(d - c, a - c), d2 = Cross(d - c, b - c), d3 = Cross(b - a, c - a), d4 = Cross(b - a, d - a);
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
        return (d1 == 0 && OnSegment(c, d, a)) || (d2 == 0 && OnSegment(c, d, b)) || (d3 == 0 && OnSegment(a, b, c)) || (d4 == 0 && OnSegment(a, b, d));
    }

    static bool OnSegment(Vector2 p, Vector2 q, Vector2 r)
    {
        return r.x >= Mathf.Min(p.x, q.x) && r.x <= Mathf.Max(p.x, q.x) && r.y >= Mathf.Min(p.y, q.y) && r.y <= Mathf.Max(p.y, q.y);
    }

    static float Cross(Vector2 u, Vector2 v) { return u.x * v.y - u.y * v.x; }

    /// <summary>The point at t in 0..1 along the closed outline.</summary>
    public Vector3 GetPoint(float t)
    {
        int n = points.Length;
        if (n == 0) return Vector3.zero;
        if (n == 1) return points[0].point;
        float f = Mathf.Repeat(t, 1f) * n; int i = Math.Min(n - 1, (int)f); float u = f - i;
        var a = points[i]; var b = points[(i + 1) % n];
        Vector3 p0 = a.point, p1 = a.point + a.outCtrl, p2 = b.point + b.inCtrl, p3 = b.point;
        float v = 1f - u;
        return v * v * v * p0 + 3f * v * v * u * p1 + 3f * v * u * u * p2 + u * u * u * p3;
    }
}

[RequireComponent(typeof(MeshFilter))]
public class RageSpline : MonoBehaviour
{
    public enum Fill { None, Solid, Gradient, Landscape }

    public RageCurve spline = new RageCurve();
    public Fill fill = Fill.Solid;
    public Color fillColor1 = Color.white, fillColor2 = Color.white, outlineColor1 = Color.black;
    public float extrudeDepth;
    public float outlineWidth = 0.01f;
    public int vertexCount = 64;
    public Vector3[] rageMeshVerts = new Vector3[0];
    public int[] rageMeshTris = new int[0];

    public Fill GetFill() { return fill; }
    public Color GetFillColor1() { return fillColor1; }
    public Color GetFillColor2() { return fillColor2; }
    public Color GetOutlineColor1() { return outlineColor1; }
    public int GetVertexCount() { return vertexCount; }

    /// <summary>
    /// The outline and triangles are kept only in rageMeshVerts and rageMeshTris, and no Mesh is
    /// given to the MeshFilter. This differs from RageSpline, whose refresh builds the mesh that
    /// its MeshFilter renders.
    /// </summary>
    public void RefreshMesh()
    {
        int samples = Math.Max(3, vertexCount);
        var outline = new List<Vector3>();
        for (int i = 0; i < samples; i++)
        {
            var p = spline.GetPoint((float)i / samples);
            if (outline.Count == 0 || (outline[outline.Count - 1] - p).sqrMagnitude > 1e-10f) outline.Add(p);
        }
        if (outline.Count > 1 && (outline[outline.Count - 1] - outline[0]).sqrMagnitude <= 1e-10f) outline.RemoveAt(outline.Count - 1);
        if (SignedArea(outline) < 0) outline.Reverse();
        // Counter-clockwise triangles (normal +z) first; the face shown turns them round.
        int[] tris;
        if (fill != Fill.None) tris = Triangulate(outline);
        else
        {
            int n = outline.Count;
            var band = new List<Vector3>(outline);
            var bandTris = new List<int>();
            for (int i = 0; i < n; i++)
            {
                Vector3 prev = outline[(i + n - 1) % n], next = outline[(i + 1) % n];
                Vector3 along = (next - prev).normalized;
                band.Add(outline[i] + new Vector3(-along.y, along.x, 0f) * outlineWidth);
                int j = (i + 1) % n;
                bandTris.AddRange(new[] { i, j, n + j, i, n + j, n + i });
            }
            outline = band;
            tris = n >= 2 ? bandTris.ToArray() : new int[0];
        }
        if (extrudeDepth > 0f) Extrude(outline, ref tris, extrudeDepth);
        else for (int i = 0; i + 2 < tris.Length; i += 3) { int t = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = t; }
        rageMeshVerts = outline.ToArray();
        rageMeshTris = tris;
    }

    static float SignedArea(IList<Vector3> poly)
    {
        float area = 0f;
        for (int i = 0; i < poly.Count; i++) { var a = poly[i]; var b = poly[(i + 1) % poly.Count]; area += a.x * b.y - b.x * a.y; }
        return area * 0.5f;
    }

    /// <summary>Counter-clockwise flat triangles into a closed solid: the face turned to -z at z 0, the same at
    /// z depth facing +z, and an outward wall along every edge that only one triangle has.</summary>
    static void Extrude(List<Vector3> verts, ref int[] tris, float depth)
    {
        int n = verts.Count;
        var uses = new Dictionary<long, int>();
        for (int i = 0; i + 2 < tris.Length; i += 3)
            for (int e = 0; e < 3; e++)
            {
                int a = tris[i + e], b = tris[i + (e + 1) % 3];
                long key = (long)Math.Min(a, b) * n + Math.Max(a, b);
                int used; uses.TryGetValue(key, out used); uses[key] = used + 1;
            }
        for (int i = 0; i < n; i++) verts.Add(verts[i] + new Vector3(0f, 0f, depth));
        var solid = new List<int>();
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            solid.AddRange(new[] { tris[i], tris[i + 2], tris[i + 1] });
            solid.AddRange(new[] { n + tris[i], n + tris[i + 1], n + tris[i + 2] });
            for (int e = 0; e < 3; e++)
            {
                int a = tris[i + e], b = tris[i + (e + 1) % 3];
                if (uses[(long)Math.Min(a, b) * n + Math.Max(a, b)] == 1) solid.AddRange(new[] { a, b, n + a, b, n + b, n + a });
            }
        }
        tris = solid.ToArray();
    }

    /// <summary>Ear clipping of a simple polygon in the XY plane.</summary>
    public static int[] Triangulate(IList<Vector3> poly)
    {
        var tris = new List<int>();
        int n = poly.Count;
        if (n < 3) return tris.ToArray();
        float area = 0f;
        for (int i = 0; i < n; i++) { var a = poly[i]; var b = poly[(i + 1) % n]; area += a.x * b.y - b.x * a.y; }
        var idx = Enumerable.Range(0, n).ToList();
        if (area < 0) idx.Reverse();
        int guard = 0;
        while (idx.Count > 3 && guard++ < n * n)
        {
            bool clipped = false;
            for (int i = 0; i < idx.Count; i++)
            {
                int ia = idx[(i + idx.Count - 1) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                Vector2 a = poly[ia], b = poly[ib], c = poly[ic];
                if ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x) <= 0f) continue;
                bool inside = false;
                foreach (int k in idx)
                {
                    if (k == ia || k == ib || k == ic) continue;
                    if (InTriangle(poly[k], a, b, c)) { inside = true; break; }
                }
                if (inside) continue;
                tris.Add(ia); tris.Add(ib); tris.Add(ic);
                idx.RemoveAt(i);
                clipped = true;
                break;
            }
            if (!clipped) break;
        }
        if (idx.Count == 3) { tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]); }
        return tris.ToArray();
    }

    static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
        float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
        float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
        bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
        return !(neg && pos);
    }
}

public class RageSvgIn : MonoBehaviour
{
    public float AntialiasWidth = 1f;
    public float Scale = 0.01f;
    /// <summary>Depth of every outline as a share of the drawing's larger side; 0 leaves them flat.</summary>
    public float ExtrudeDepth = 0.1f;

    /// <summary>Reads the SVG into child RageSplines; false when the text is not SVG or holds no shape.</summary>
    public bool ImportData(ref string svgText)
    {
        XDocument doc;
        try { doc = XDocument.Parse(svgText); } catch (Exception) { return false; }
        var gradients = new Dictionary<string, Color[]>();
        foreach (var g in doc.Descendants().Where(e => e.Name.LocalName == "linearGradient" || e.Name.LocalName == "radialGradient"))
        {
            var stops = g.Elements().Where(e => e.Name.LocalName == "stop").Select(s => ParseColor(Style(s, "stop-color") ?? "#000")).ToList();
            if (stops.Count > 0 && (string)g.Attribute("id") != null) gradients[(string)g.Attribute("id")] = new[] { stops[0], stops[stops.Count - 1] };
        }
        int order = 0;
        var splines = new List<RageSpline>();
        foreach (var e in doc.Descendants())
        {
            List<List<RageSplinePoint>> outlines;
            switch (e.Name.LocalName)
            {
                case "path": outlines = ParsePath((string)e.Attribute("d") ?? ""); break;
                case "polygon": case "polyline": outlines = new List<List<RageSplinePoint>> { Numbers((string)e.Attribute("points") ?? "").Select((v, i) => i).Where(i => i % 2 == 0).Select(i => Corner(Numbers((string)e.Attribute("points"))[i], Numbers((string)e.Attribute("points"))[i + 1])).ToList() }; break;
                case "rect": outlines = new List<List<RageSplinePoint>> { Rect(F(e, "x"), F(e, "y"), F(e, "width"), F(e, "height")) }; break;
                case "circle": outlines = new List<List<RageSplinePoint>> { Ellipse(F(e, "cx"), F(e, "cy"), F(e, "r"), F(e, "r")) }; break;
                case "ellipse": outlines = new List<List<RageSplinePoint>> { Ellipse(F(e, "cx"), F(e, "cy"), F(e, "rx"), F(e, "ry")) }; break;
                default: continue;
            }
            string fillText = Style(e, "fill") ?? "#000000", stroke = Style(e, "stroke");
            foreach (var outline in outlines.Where(o => o.Count >= 2))
            {
                var go = new GameObject(e.Name.LocalName + " " + order);
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 0f, -0.001f * order++);
                var spline = go.AddComponent<RageSpline>();
                spline.spline = new RageCurve(outline.Select(p => new RageSplinePoint(p.point * Scale, p.inCtrl * Scale, p.outCtrl * Scale, 1f, p.natural)).ToArray());
                var m = Regex.Match(fillText, @"url\(#([^)]+)\)");
                if (fillText == "none") spline.fill = RageSpline.Fill.None;
                else if (m.Success && gradients.ContainsKey(m.Groups[1].Value)) { spline.fill = RageSpline.Fill.Gradient; spline.fillColor1 = gradients[m.Groups[1].Value][0]; spline.fillColor2 = gradients[m.Groups[1].Value][1]; }
                else { spline.fill = RageSpline.Fill.Solid; spline.fillColor1 = spline.fillColor2 = ParseColor(fillText); }
                if (stroke != null && stroke != "none") spline.outlineColor1 = ParseColor(stroke);
                var strokeWidth = Numbers(Style(e, "stroke-width") ?? "1");
                spline.outlineWidth = (strokeWidth.Count > 0 ? strokeWidth[0] : 1f) * Scale;
                splines.Add(spline);
            }
        }
        var corners = splines.SelectMany(s => s.spline.points.Select(p => p.point)).ToList();
        float side = corners.Count == 0 ? 0f : Mathf.Max(corners.Max(p => p.x) - corners.Min(p => p.x), corners.Max(p => p.y) - corners.Min(p => p.y));
        foreach (var spline in splines)
        {
            spline.extrudeDepth = ExtrudeDepth * side;
            spline.RefreshMesh();
        }
        return order > 0;
    }

    static float F(XElement e, string name) { float v; return float.TryParse((string)e.Attribute(name) ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f; }

    static string Style(XElement e, string name)
    {
        var style = (string)e.Attribute("style");
        if (style != null)
            foreach (var part in style.Split(';'))
            {
                var kv = part.Split(':');
                if (kv.Length == 2 && kv[0].Trim() == name) return kv[1].Trim();
            }
        var attr = (string)e.Attribute(name);
        if (attr != null) return attr;
        return e.Parent != null && e.Parent.Name.LocalName == "g" ? Style(e.Parent, name) : null;
    }

    static Color ParseColor(string text)
    {
        Color c;
        text = text.Trim();
        if (text.StartsWith("#") && text.Length == 4) text = "#" + text[1] + text[1] + text[2] + text[2] + text[3] + text[3];
        if (ColorUtility.TryParseHtmlString(text, out c)) return c;
        var rgb = Regex.Match(text, @"rgb\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*\)");
        if (rgb.Success) return new Color(int.Parse(rgb.Groups[1].Value) / 255f, int.Parse(rgb.Groups[2].Value) / 255f, int.Parse(rgb.Groups[3].Value) / 255f);
        return Color.black;
    }

    static List<float> Numbers(string s)
    {
        return Regex.Matches(s ?? "", @"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?").Cast<Match>().Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();
    }

    static RageSplinePoint Corner(float x, float y) { return new RageSplinePoint(new Vector3(x, -y, 0), Vector3.zero, Vector3.zero, 1f, false); }

    static List<RageSplinePoint> Rect(float x, float y, float w, float h)
    {
        return new List<RageSplinePoint> { Corner(x, y), Corner(x + w, y), Corner(x + w, y + h), Corner(x, y + h) };
    }

    static List<RageSplinePoint> Ellipse(float cx, float cy, float rx, float ry)
    {
        const float k = 0.5522848f;
        return new List<RageSplinePoint>
        {
            new RageSplinePoint(new Vector3(cx + rx, -cy, 0), new Vector3(0, -ry * k, 0), new Vector3(0, ry * k, 0), 1f, true),
            new RageSplinePoint(new Vector3(cx, -(cy - ry), 0), new Vector3(rx * k, 0, 0), new Vector3(-rx * k, 0, 0), 1f, true),
            new RageSplinePoint(new Vector3(cx - rx, -cy, 0), new Vector3(0, ry * k, 0), new Vector3(0, -ry * k, 0), 1f, true),
            new RageSplinePoint(new Vector3(cx, -(cy + ry), 0), new Vector3(-rx * k, 0, 0), new Vector3(rx * k, 0, 0), 1f, true),
        };
    }

    /// <summary>The closed outlines of an SVG path (absolute and relative M, L, H, V, C, S, Q, T, Z).</summary>
    static List<List<RageSplinePoint>> ParsePath(string d)
    {
        var result = new List<List<RageSplinePoint>>();
        List<RageSplinePoint> current = null;
        var tokens = Regex.Matches(d, @"[MmLlHhVvCcSsQqTtZz]|[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?").Cast<Match>().Select(m => m.Value).ToList();
        Vector2 pos = Vector2.zero, start = Vector2.zero, lastCtrl = Vector2.zero;
        char cmd = 'M', prev = ' ';
        int i = 0;
        Func<float> next = () => float.Parse(tokens[i++], CultureInfo.InvariantCulture);
        Func<bool> hasNumber = () => i < tokens.Count && !char.IsLetter(tokens[i][0]);
        Action<Vector2> lineTo = p => { current.Add(new RageSplinePoint(new Vector3(p.x, -p.y, 0), Vector3.zero, Vector3.zero, 1f, false)); };
        Action<Vector2, Vector2, Vector2> cubicTo = (c1, c2, p) =>
        {
            var last = current[current.Count - 1];
            last.outCtrl = new Vector3(c1.x, -c1.y, 0) - last.point;
            var pt = new Vector3(p.x, -p.y, 0);
            current.Add(new RageSplinePoint(pt, new Vector3(c2.x, -c2.y, 0) - pt, Vector3.zero, 1f, false));
        };
        while (i < tokens.Count)
        {
            if (char.IsLetter(tokens[i][0])) cmd = tokens[i++][0];
            bool rel = char.IsLower(cmd);
            Vector2 o = rel ? pos : Vector2.zero;
            switch (char.ToUpperInvariant(cmd))
            {
                case 'M':
                    pos = o + new Vector2(next(), next()); start = pos;
                    current = new List<RageSplinePoint>(); result.Add(current); lineTo(pos);
                    cmd = rel ? 'l' : 'L';
                    break;
                case 'L': pos = o + new Vector2(next(), next()); lineTo(pos); break;
                case 'H': pos = new Vector2((rel ? pos.x : 0) + next(), pos.y); lineTo(pos); break;
                case 'V': pos = new Vector2(pos.x, (rel ? pos.y : 0) + next()); lineTo(pos); break;
                case 'C':
                {
                    var c1 = o + new Vector2(next(), next()); var c2 = o + new Vector2(next(), next()); var p = o + new Vector2(next(), next());
                    cubicTo(c1, c2, p); lastCtrl = c2; pos = p; break;
                }
                case 'S':
                {
                    var c1 = "CcSs".IndexOf(prev) >= 0 ? 2 * pos - lastCtrl : pos;
                    var c2 = o + new Vector2(next(), next()); var p = o + new Vector2(next(), next());
                    cubicTo(c1, c2, p); lastCtrl = c2; pos = p; break;
                }
                case 'Q': case 'T':
                {
                    var q = char.ToUpperInvariant(cmd) == 'Q' ? o + new Vector2(next(), next()) : ("QqTt".IndexOf(prev) >= 0 ? 2 * pos - lastCtrl : pos);
                    var p = o + new Vector2(next(), next());
                    cubicTo(pos + (q - pos) * (2f / 3f), p + (q - p) * (2f / 3f), p); lastCtrl = q; pos = p; break;
                }
                case 'Z':
                    pos = start;
                    if (current != null && current.Count > 1 && (current[current.Count - 1].point - current[0].point).sqrMagnitude < 1e-10f)
                    {
                        current[0].inCtrl = current[current.Count - 1].inCtrl;
                        current.RemoveAt(current.Count - 1);
                    }
                    break;
                default: i++; break;
            }
            prev = cmd;
            if (char.ToUpperInvariant(cmd) == 'Z' && hasNumber()) cmd = 'L';
            if (current == null && i < tokens.Count && !char.IsLetter(tokens[i][0])) { current = new List<RageSplinePoint>(); result.Add(current); }
        }
        return result;
    }
}
