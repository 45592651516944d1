// Plain stand-in of the native CGAL library that CGAL_Controller and CGAL_ThreadJob hand meshes to as OFF
// text. The game's calls into it were stripped from the first commit (no DllImport is left: its jobs read
// a null result and end in their error branch, as they do when the library is missing), so the game's own
// code cannot reach this class without edits. It answers as the library does, with a mesh in OFF text or
// one of the error tokens (unknown_op, invalid_op, invalid_mesh, op_failed):
//   union / MultiShapeUnion  the meshes joined into one OFF mesh (exact for shapes that don't overlap);
//   volume                   the total enclosed volume of closed meshes (divergence theorem);
//   the other operations     op_failed (exact booleans and repair are CGAL's own work, not rebuilt).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CgalStandIn
{
    public static class CgalLibrary
    {
        public static string BooleanOperation(string[] targetMeshes, string[] affectedMeshes, string operation)
        {
            var meshes = new List<Off>();
            foreach (string text in Join(targetMeshes, affectedMeshes))
            {
                Off mesh = Off.Parse(text);
                if (mesh == null) return "invalid_mesh";
                meshes.Add(mesh);
            }
            switch (operation)
            {
                case "union":
                case "MultiShapeUnion":
                    return meshes.Count == 0 ? "invalid_mesh" : Off.Concatenate(meshes).ToString();
                case "difference":
                case "intersection":
                case "Simplification":
                case "Fair":
                case "HoleFix":
                case "Refine":
                case "Repair":
                case "ImportMerge":
                case "Restruct":
                    return "op_failed";
                default:
                    return "unknown_op";
            }
        }

        /// <summary>The summed volume of the meshes, as text; op_failed for a mesh that doesn't parse.</summary>
        public static string MultishapeVolume(string[] meshes)
        {
            double total = 0;
            foreach (string text in meshes)
            {
                Off mesh = Off.Parse(text);
                if (mesh == null) return "op_failed";
                total += mesh.Volume();
            }
            return total.ToString("R", CultureInfo.InvariantCulture);
        }

        static IEnumerable<string> Join(string[] a, string[] b)
        {
            foreach (string s in a ?? new string[0]) if (!string.IsNullOrEmpty(s)) yield return s;
            foreach (string s in b ?? new string[0]) if (!string.IsNullOrEmpty(s)) yield return s;
        }

        class Off
        {
            public List<double[]> Vertices = new List<double[]>();
            public List<int[]> Faces = new List<int[]>();

            public static Off Parse(string text)
            {
                var lines = new List<string[]>();
                foreach (string raw in text.Split('\n'))
                {
                    string line = raw.Split('#')[0].Trim();
                    if (line.Length == 0) continue;
                    string[] parts = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Count == 0 && parts[0] == "OFF") { if (parts.Length == 1) continue; parts = parts[1..]; }
                    lines.Add(parts);
                }
                try
                {
                    var mesh = new Off();
                    int v = int.Parse(lines[0][0], CultureInfo.InvariantCulture), f = int.Parse(lines[0][1], CultureInfo.InvariantCulture);
                    for (int i = 1; i <= v; i++)
                        mesh.Vertices.Add(new[] { double.Parse(lines[i][0], CultureInfo.InvariantCulture), double.Parse(lines[i][1], CultureInfo.InvariantCulture), double.Parse(lines[i][2], CultureInfo.InvariantCulture) });
                    for (int i = v + 1; i <= v + f; i++)
                    {
                        int n = int.Parse(lines[i][0], CultureInfo.InvariantCulture);
                        var face = new int[n];
                        for (int c = 0; c < n; c++) face[c] = int.Parse(lines[i][c + 1], CultureInfo.InvariantCulture);
                        foreach (int index in face) if (index < 0 || index >= v) return null;
                        mesh.Faces.Add(face);
                    }
                    return mesh;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            public static Off Concatenate(List<Off> meshes)
            {
                var all = new Off();
                foreach (Off m in meshes)
                {
                    int offset = all.Vertices.Count;
                    all.Vertices.AddRange(m.Vertices);
                    foreach (int[] face in m.Faces)
                    {
                        var moved = new int[face.Length];
                        for (int c = 0; c < face.Length; c++) moved[c] = face[c] + offset;
                        all.Faces.Add(moved);
                    }
                }
                return all;
            }

            /// <summary>Sum of the signed tetrahedra from the origin to each triangle of the fans.</summary>
            public double Volume()
            {
                double volume = 0;
                foreach (int[] face in Faces)
                    for (int c = 1; c + 1 < face.Length; c++)
                    {
                        double[] a = Vertices[face[0]], b = Vertices[face[c]], d = Vertices[face[c + 1]];
                        volume += (a[0] * (b[1] * d[2] - b[2] * d[1]) - a[1] * (b[0] * d[2] - b[2] * d[0]) + a[2] * (b[0] * d[1] - b[1] * d[0])) / 6.0;
                    }
                return Math.Abs(volume);
            }

            public override string ToString()
            {
                var sb = new StringBuilder("OFF\n");
                sb.Append(Vertices.Count).Append(' ').Append(Faces.Count).Append(" 0\n");
                foreach (double[] v in Vertices)
                    sb.Append(string.Format(CultureInfo.InvariantCulture, "{0:R} {1:R} {2:R}\n", v[0], v[1], v[2]));
                foreach (int[] f in Faces)
                    sb.Append(f.Length).Append(' ').Append(string.Join(" ", f)).Append('\n');
                return sb.ToString();
            }
        }
    }
}
