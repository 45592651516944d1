/*
 * Converts between Unity meshes and OFF text for the CGAL pipeline. MeshToOff writes the counts
 * line, every vertex in world space, and every triangle as a three-corner face. OffToMesh first
 * tokenizes the whole text, then reads counts, vertices and faces in that order by one running
 * index, so the counts must match the lines that follow. Only positions and faces cross the
 * format; the read mesh rebuilds normals and bounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace CGAL_Dotnet
{
    /// <summary>
    /// The OFF text (Object File Format) that meshes cross the CGAL boundary in: "OFF", the vertex
    /// and face counts, one "x y z" line a vertex, then one "n i1 .. in" line a face.
    /// </summary>
    public static class ObjectFileFormat
    {
        /// <summary>
        /// The mesh in world space through the shape's transform; without scale, only the shape's
        /// rotation and position apply.
        /// </summary>
        public static string MeshToOff(Mesh mesh, Transform transform, bool withScale = true)
        {
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            StringBuilder sb = new StringBuilder();
            sb.Append("OFF\n");
            // The edge count is written as 0, and the face count is triangles / 3, so 36 indices
            // give 12 faces.
            sb.Append(vertices.Length).Append(' ').Append(triangles.Length / 3).Append(" 0\n");
            foreach (Vector3 local in vertices)
            {
                Vector3 v = local;
                if (transform != null)
                {
                    // With scale, TransformPoint applies the full matrix; without it, a vertex at
                    // (1,0,0) on a shape scaled by 2 stays 1 unit from the position, only rotated.
                    v = withScale ? transform.TransformPoint(local) : transform.position + transform.rotation * local;
                }
                // "R" with the invariant culture writes a float that parses back to the same value
                // with a dot as the decimal separator, so OffToMesh's invariant parse reads it
                // whatever the device locale.
                sb.Append(v.x.ToString("R", CultureInfo.InvariantCulture)).Append(' ')
                  .Append(v.y.ToString("R", CultureInfo.InvariantCulture)).Append(' ')
                  .Append(v.z.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            }
            // The i + 2 bound skips a trailing partial triangle, which matches the floored face
            // count written above.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                sb.Append("3 ").Append(triangles[i]).Append(' ').Append(triangles[i + 1]).Append(' ').Append(triangles[i + 2]).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Reads OFF text into a mesh; faces of more than three corners become fans.</summary>
        public static Mesh OffToMesh(StreamReader reader)
        {
            // The non-empty lines, comments cut, split into numbers; "OFF" may share the counts' line.
            List<string[]> lines = new List<string[]>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Everything after '#' is cut, so a line holding only a comment becomes empty and
                // is skipped.
                int comment = line.IndexOf('#');
                if (comment >= 0)
                {
                    line = line.Substring(0, comment);
                }
                string[] parts = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // This is checked only on the first content line: "OFF 8 12 0" splits into the
                // marker and "8 12 0". Only the ending is compared, so "COFF" matches too.
                if (lines.Count == 0 && parts.Length > 0 && parts[0].EndsWith("OFF", StringComparison.Ordinal))
                {
                    parts = parts.Length > 1 ? new List<string>(parts).GetRange(1, parts.Length - 1).ToArray() : new string[0];
                    // An empty entry stands for the header so lines.Count is no longer 0; the
                    // counts scan below skips empty entries.
                    lines.Add(new string[0]);
                }
                if (parts.Length > 0)
                {
                    lines.Add(parts);
                }
            }
            int at = 0;
            while (at < lines.Count && lines[at].Length == 0)
            {
                at++;
            }
            // The first non-empty entry must hold at least the vertex and face counts.
            if (at >= lines.Count || lines[at].Length < 2)
            {
                throw new FormatException("OFF data has no counts");
            }
            int vertexCount = int.Parse(lines[at][0], CultureInfo.InvariantCulture);
            int faceCount = int.Parse(lines[at][1], CultureInfo.InvariantCulture);
            at++;
            Vector3[] vertices = new Vector3[vertexCount];
            // The index advances with i, so the vertex lines must follow the counts line directly;
            // a file with fewer lines than the counts make the list index throw.
            for (int i = 0; i < vertexCount; i++, at++)
            {
                vertices[i] = new Vector3(
                    float.Parse(lines[at][0], NumberStyles.Float, CultureInfo.InvariantCulture),
                    float.Parse(lines[at][1], NumberStyles.Float, CultureInfo.InvariantCulture),
                    float.Parse(lines[at][2], NumberStyles.Float, CultureInfo.InvariantCulture));
            }
            List<int> triangles = new List<int>();
            for (int f = 0; f < faceCount; f++, at++)
            {
                string[] face = lines[at];
                int corners = int.Parse(face[0], CultureInfo.InvariantCulture);
                // Corners form a fan from the first corner: "4 0 1 2 3" gives (0,1,2) and (0,2,3),
                // a three-corner face gives one triangle, and faces with fewer corners add none.
                for (int c = 2; c < corners; c++)
                {
                    triangles.Add(int.Parse(face[1], CultureInfo.InvariantCulture));
                    triangles.Add(int.Parse(face[c], CultureInfo.InvariantCulture));
                    triangles.Add(int.Parse(face[c + 1], CultureInfo.InvariantCulture));
                }
            }
            Mesh mesh = new Mesh();
            mesh.vertices = vertices;
            mesh.triangles = triangles.ToArray();
            // OFF carries no normals, so they are rebuilt from the triangles.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
