// Plain stand-in of the game's server, continued: meshes that a user uploads for validation (UploadMeshForValidation:
// STL, binary or ASCII, and OBJ), checked from their bytes. A file that holds triangles is accepted and kept for the
// user; one that holds none is refused with a message.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GameServer
{
    public sealed partial class Gateway
    {
        static readonly HashSet<string> ImportMethods = new HashSet<string> { "UploadMeshForValidation" };

        /// <summary>The meshes accepted for validation, by uid: the owner, the file name and the triangle count.</summary>
        public readonly Dictionary<string, (int owner, string filename, int triangles)> Uploads = new Dictionary<string, (int, string, int)>();

        Dictionary<string, object> Import(string method, Dictionary<string, string> f)
        {
            var user = Authenticated(f);
            if (user == null) return Reply(-1, "msg", "Invalid token");
            var filename = Get(f, "filename");
            var data = Encoding.Latin1.GetBytes(Get(f, "stl_data"));
            int triangles = filename.EndsWith(".obj", StringComparison.OrdinalIgnoreCase) ? ObjTriangles(data) : StlTriangles(data);
            if (triangles <= 0) return Fail("The file " + filename + " holds no mesh");
            var uid = Guid.NewGuid().ToString();
            Uploads[uid] = (user.id, filename, triangles);
            return Reply(1, "mesh_uid", uid, "triangles", triangles.ToString(CultureInfo.InvariantCulture));
        }

        // A binary STL is an 80-byte header, a count, then 50 bytes a triangle; else ASCII facets of three vertices.
        static int StlTriangles(byte[] data)
        {
            if (data.Length >= 84)
            {
                long count = BitConverter.ToUInt32(data, 80);
                if (count > 0 && 84 + 50 * count == data.Length) return (int)count;
            }
            var lines = Encoding.ASCII.GetString(data).Split('\n').Select(l => l.Trim()).ToList();
            int facets = 0, vertices = 0;
            foreach (var line in lines)
            {
                if (line.StartsWith("facet", StringComparison.OrdinalIgnoreCase)) vertices = 0;
                else if (line.StartsWith("vertex", StringComparison.OrdinalIgnoreCase)) vertices++;
                else if (line.StartsWith("endfacet", StringComparison.OrdinalIgnoreCase) && vertices >= 3) facets += vertices - 2;
            }
            return facets;
        }

        // Each face of n corners that name known vertices makes n - 2 triangles.
        static int ObjTriangles(byte[] data)
        {
            var lines = Encoding.UTF8.GetString(data).Split('\n').Select(l => l.Trim()).ToList();
            int vertices = lines.Count(l => l.StartsWith("v ", StringComparison.Ordinal)), triangles = 0;
            foreach (var line in lines.Where(l => l.StartsWith("f ", StringComparison.Ordinal)))
            {
                var corners = line.Substring(2).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split('/')[0]).ToList();
                int index;
                if (corners.Count >= 3 && corners.All(c => int.TryParse(c, out index) && index != 0 && Math.Abs(index) <= vertices)) triangles += corners.Count - 2;
            }
            return triangles;
        }
    }
}
