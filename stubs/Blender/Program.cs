// Plain stand-in of Blender, the outside program that the image maker (ProductCreator) runs in the
// background with the game's mesh scripts: "--background --python <script> -- <args>". Blender itself is
// not rebuilt; the scripts' file work is done here so that the pipeline around them runs:
//   mesh_import.py <folder> <file>          the uploaded STL goes to <folder>/modified/<file> (kept as it is;
//                                           another format gets failure.txt, as a failed import does)
//   merge_stls.py / merge_stls_and_test.py <folder> <out>   every STL of the folder joined into <folder>/<out>
//                                           (boolean parts, the .nul transforms, are left out)
//   mesh_test.py <folder> <out>             the folder's STL meshes tested: each must be closed (every edge
//                                           shared by two triangles); 0 when they are, 1 with the faults else
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIns;

namespace BlenderStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int py = Array.IndexOf(args, "--python");
            int dash = Array.IndexOf(args, "--");
            if (py < 0 || py + 1 >= args.Length || dash < 0)
            {
                Console.Error.WriteLine("blender stand-in: expects --python <script> -- <args>");
                return 1;
            }
            string script = Path.GetFileName(args[py + 1]);
            string[] rest = args.Skip(dash + 1).Select(a => a.Trim('"')).ToArray();
            try
            {
                switch (script)
                {
                    case "mesh_import.py": return Import(rest[0], rest[1]);
                    case "merge_stls.py":
                    case "merge_stls_and_test.py": return Merge(rest[0], rest[1]);
                    case "mesh_test.py": return Test(rest[0]);
                    default:
                        Console.Error.WriteLine("blender stand-in: no script " + script);
                        return 1;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("blender stand-in: " + e.Message);
                return 1;
            }
        }

        static int Import(string folder, string file)
        {
            string modified = Path.Combine(folder, "modified");
            Directory.CreateDirectory(modified);
            string source = Path.Combine(folder, file);
            if (!file.EndsWith(".stl", StringComparison.OrdinalIgnoreCase) || !File.Exists(source))
            {
                File.WriteAllLines(Path.Combine(modified, "failure.txt"), new[] { "ImportFailed", file });
                return 1;
            }
            StlFile.Write(Path.Combine(modified, file), StlFile.Read(source));
            return 0;
        }

        static int Test(string folder)
        {
            int faults = 0;
            foreach (string stl in Directory.GetFiles(folder, "*.stl").OrderBy(f => f, StringComparer.Ordinal))
            {
                var edges = new Dictionary<string, int>();
                List<float[]> triangles = StlFile.Read(stl);
                foreach (float[] t in triangles)
                    for (int i = 0; i < 3; i++)
                    {
                        string a = Corner(t, i), b = Corner(t, (i + 1) % 3);
                        string key = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
                        edges[key] = edges.TryGetValue(key, out int n) ? n + 1 : 1;
                    }
                int open = edges.Values.Count(n => n != 2);
                if (triangles.Count == 0 || open > 0)
                {
                    Console.Error.WriteLine("blender stand-in: " + Path.GetFileName(stl) + ": " + triangles.Count + " triangles, " + open + " edges not shared by two");
                    faults++;
                }
            }
            return faults == 0 ? 0 : 1;
        }

        static string Corner(float[] t, int i)
        {
            return t[i * 3].ToString("R") + "," + t[i * 3 + 1].ToString("R") + "," + t[i * 3 + 2].ToString("R");
        }

        static int Merge(string folder, string name)
        {
            string output = Path.IsPathRooted(name) ? name : Path.Combine(folder, name);
            var triangles = new List<float[]>();
            foreach (string stl in Directory.GetFiles(folder, "*.stl").OrderBy(f => f, StringComparer.Ordinal))
            {
                if (Path.GetFullPath(stl) != Path.GetFullPath(output)) triangles.AddRange(StlFile.Read(stl));
            }
            StlFile.Write(output, triangles);
            return triangles.Count > 0 ? 0 : 1;
        }
    }
}
