// Triangles of STL files (binary or ASCII) for the outside-program stand-ins; written back as binary STL.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace StandIns
{
    /// <summary>
    /// Read takes a file as binary STL when its length is exactly 84 plus 50 times the count stored
    /// at byte 80, skipping each record's stored normal; otherwise it parses ASCII vertex lines,
    /// fanning each facet into triangles at endfacet. Write emits binary STL with recomputed
    /// normals.
    /// </summary>
    public static class StlFile
    {
        /// <summary>Every triangle as nine coordinates.</summary>
        public static List<float[]> Read(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            var triangles = new List<float[]>();
            if (data.Length >= 84 && 84L + 50L * BitConverter.ToUInt32(data, 80) == data.Length)
            {
                uint count = BitConverter.ToUInt32(data, 80);
                for (int f = 0; f < count; f++)
                {
                    var t = new float[9];
                    for (int i = 0; i < 9; i++) t[i] = BitConverter.ToSingle(data, 84 + f * 50 + 12 + i * 4);
                    triangles.Add(t);
                }
                return triangles;
            }
            var corners = new List<float>();
            foreach (string line in Encoding.ASCII.GetString(data).Split('\n'))
            {
                string[] p = line.Trim().Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 4 && p[0] == "vertex")
                    for (int i = 1; i < 4; i++) corners.Add(float.Parse(p[i], CultureInfo.InvariantCulture));
                else if (p.Length > 0 && p[0] == "endfacet")
                {
                    // A polygon facet becomes a fan of triangles from its first corner.
                    for (int c = 1; c + 1 < corners.Count / 3; c++)
                    {
                        var t = new float[9];
                        for (int i = 0; i < 3; i++)
                        {
                            t[i] = corners[i];
                            t[3 + i] = corners[c * 3 + i];
                            t[6 + i] = corners[(c + 1) * 3 + i];
                        }
                        triangles.Add(t);
                    }
                    corners.Clear();
                }
            }
            return triangles;
        }

        public static void Write(string path, List<float[]> triangles)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(new byte[80]);
                w.Write((uint)triangles.Count);
                foreach (float[] t in triangles)
                {
                    float ux = t[3] - t[0], uy = t[4] - t[1], uz = t[5] - t[2], vx = t[6] - t[0], vy = t[7] - t[1], vz = t[8] - t[2];
                    float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                    float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    if (len > 0) { nx /= len; ny /= len; nz /= len; }
                    w.Write(nx); w.Write(ny); w.Write(nz);
                    foreach (float c in t) w.Write(c);
                    w.Write((ushort)0);
                }
            }
        }
    }
}
