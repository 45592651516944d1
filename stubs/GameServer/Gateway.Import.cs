// Plain stand-in of the game's server, continued: meshes that a user uploads for validation (UploadMeshForValidation:
// STL, binary or ASCII, and OBJ), checked from their bytes. A file that holds triangles is accepted and kept for the
// user; one that holds none is refused with a message. The real server has the image maker turn an accepted file into
// the game's mesh (.msh); that job is Windows-only here, so this stand-in writes the .msh itself from the file's
// triangles, plainly, and tells the user by a mesh_ready banner (until closed) that the import wizard opens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GameServer
{
    public sealed partial class Gateway
    {
        static readonly HashSet<string> ImportMethods = new HashSet<string> { "UploadMeshForValidation", "EditMesh", "AddMeshToDrawer", "GetMeshInfoForCategory", "MakeMeshesPublic" };

        /// <summary>The meshes that each user (by id) has added to the drawer.</summary>
        public readonly Dictionary<int, HashSet<string>> Drawers = new Dictionary<int, HashSet<string>>();

        /// <summary>The meshes accepted for validation, by uid: the owner, the file name and the triangle count.</summary>
        public readonly Dictionary<string, (int owner, string filename, int triangles)> Uploads = new Dictionary<string, (int, string, int)>();

        void PutInDrawer(User user, string mesh)
        {
            (Drawers.ContainsKey(user.id) ? Drawers[user.id] : Drawers[user.id] = new HashSet<string>()).Add(mesh);
        }

        Dictionary<string, object> Import(string method, Dictionary<string, string> f)
        {
            var user = Authenticated(f);
            if (user == null) return Reply(-1, "msg", "Invalid token");
            if (method == "GetMeshInfoForCategory")
            {
                // The meshes in the user's drawer that are tagged with the category.
                var category = Get(f, "category");
                var ids = Drawers.ContainsKey(user.id) ? Drawers[user.id].Where(m => meshes.ContainsKey(m) && meshes[m]["Tags"].Split(',').Contains(category)) : new string[0];
                // A mesh in the user's drawer is unlocked for the user.
                return CategoryMeshes(category, ids, row => true);
            }
            if (method == "MakeMeshesPublic")
            {
                // A shared design's meshes: those of the list that the user owns become public; the reply names them.
                var own = Get(f, "MeshIDs").Split(',').Where(m => meshes.ContainsKey(m) && meshes[m]["OwnerUID"] == user.id.ToString()).ToArray();
                foreach (var mesh in own) meshes[mesh]["IsPublic"] = "t";
                return Reply(own.Length > 0 ? 1 : 0, "MeshIDs", string.Join(",", own));
            }
            if (method != "UploadMeshForValidation")
            {
                // The user's own mesh, edited from the import wizard (its name, tags, cost, licence and placed geometry), or added to the drawer.
                var mesh = Get(f, "MeshUID");
                if (!meshes.ContainsKey(mesh) || meshes[mesh]["OwnerUID"] != user.id.ToString()) return Reply(0, "MeshUID", mesh, "msg", "Mesh not found");
                if (method == "AddMeshToDrawer") { PutInDrawer(user, mesh); return Reply(1, "MeshUID", mesh); }
                foreach (var (field, key) in new[] { ("DisplayName", "DisplayName"), ("Tags", "Tags"), ("cost", "cost"), ("source_link", "source_link") })
                    if (f.ContainsKey(field)) meshes[mesh][key] = f[field];
                if (f.ContainsKey("Data")) files["meshes/" + mesh + ".msh"] = Convert.FromBase64String(f["Data"]);
                meshes[mesh]["ModificationDate"] = Now;
                return Reply(1, "MeshUID", mesh);
            }
            var filename = Get(f, "filename");
            var data = Encoding.Latin1.GetBytes(Get(f, "stl_data"));
            var corners = filename.EndsWith(".obj", StringComparison.OrdinalIgnoreCase) ? ObjTriangles(data) : StlTriangles(data);
            int triangles = corners.Count / 3;
            if (triangles <= 0) return Fail("The file " + filename + " holds no mesh");
            var uid = Guid.NewGuid().ToString();
            Uploads[uid] = (user.id, filename, triangles);
            meshes[uid] = new Dictionary<string, string> { { "MeshUID", uid }, { "DisplayName", System.IO.Path.GetFileNameWithoutExtension(filename) }, { "description", "" },
                { "IsPublic", "f" }, { "OwnerUID", user.id.ToString() }, { "OwnerName", user.name }, { "type", "2" } /* a plain shape */, { "ModificationDate", Now }, { "Tags", "" },
                { "cost", "0" }, { "design_uid", "" } };
            files["meshes/" + uid + ".msh"] = files["mesh/" + uid.Substring(0, 2) + "/" + uid + ".msh"] = Msh(uid, corners);
            return Reply(1, "mesh_uid", uid, "triangles", triangles.ToString(CultureInfo.InvariantCulture));
        }

        // The mesh_ready banners of the user's accepted meshes, until closed; their ids follow the uploads' order from 700000.
        IEnumerable<Dictionary<string, object>> MeshNotifications(User user)
        {
            return Uploads.Select((u, i) => new { u, id = (700000 + i).ToString() }).Where(x => x.u.Value.owner == user.id && !Of(closedInApp, user).Contains(x.id))
                .Select(x => new Dictionary<string, object> { { "id", x.id }, { "type_of", "mesh_ready" }, { "image_url", "" }, { "text", "<arg> is ready" },
                    { "text_argument", x.u.Value.filename }, { "design_uid", x.u.Key }, { "message", "" }, { "message_argument", "" }, { "message_argument_2", "" },
                    { "tokens", "0" }, { "is_localized", "f" } });
        }

        // The game's mesh file (DataModelMeshBase in protocol buffers): field 1 the uid, 2 each vertex (x, y, z as fields 1-3,
        // fixed 32-bit floats), 3 each triangle's corner, 10 the vertex count. Each triangle has its own three vertices.
        static byte[] Msh(string uid, List<float[]> corners)
        {
            var o = new System.IO.MemoryStream();
            void Varint(ulong v) { for (; v >= 0x80; v >>= 7) o.WriteByte((byte)(v | 0x80)); o.WriteByte((byte)v); }
            var id = Encoding.UTF8.GetBytes(uid);
            Varint(1 << 3 | 2); Varint((ulong)id.Length); o.Write(id);
            foreach (var c in corners)
            {
                Varint(2 << 3 | 2); Varint(15);
                for (int k = 0; k < 3; k++) { Varint((ulong)(k + 1) << 3 | 5); o.Write(BitConverter.GetBytes(c[k])); }
            }
            for (int i = 0; i < corners.Count; i++) { Varint(3 << 3); Varint((ulong)i); }
            Varint(10 << 3); Varint((ulong)corners.Count);
            return o.ToArray();
        }

        // A binary STL is an 80-byte header, a count, then 50 bytes a triangle (a normal, three corners); else ASCII facets,
        // each of n vertices making n - 2 triangles. The triangles' corners, three a triangle.
        static List<float[]> StlTriangles(byte[] data)
        {
            var corners = new List<float[]>();
            if (data.Length >= 84)
            {
                long count = BitConverter.ToUInt32(data, 80);
                if (count > 0 && 84 + 50 * count == data.Length)
                {
                    for (int t = 0; t < count; t++)
                        for (int v = 0; v < 3; v++) corners.Add(Enumerable.Range(0, 3).Select(k => BitConverter.ToSingle(data, 84 + 50 * t + 12 * (v + 1) + 4 * k)).ToArray());
                    return corners;
                }
            }
            var facet = new List<float[]>();
            foreach (var line in Encoding.ASCII.GetString(data).Split('\n').Select(l => l.Trim()))
            {
                if (line.StartsWith("facet", StringComparison.OrdinalIgnoreCase)) facet.Clear();
                else if (line.StartsWith("vertex", StringComparison.OrdinalIgnoreCase)) facet.Add(Numbers(line.Substring(6)));
                else if (line.StartsWith("endfacet", StringComparison.OrdinalIgnoreCase)) Fan(facet, corners);
            }
            return corners;
        }

        // Each face of n corners that name known vertices makes n - 2 triangles.
        static List<float[]> ObjTriangles(byte[] data)
        {
            var lines = Encoding.UTF8.GetString(data).Split('\n').Select(l => l.Trim()).ToList();
            var vertices = lines.Where(l => l.StartsWith("v ", StringComparison.Ordinal)).Select(l => Numbers(l.Substring(2))).ToList();
            var corners = new List<float[]>();
            foreach (var line in lines.Where(l => l.StartsWith("f ", StringComparison.Ordinal)))
            {
                var face = line.Substring(2).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split('/')[0]).ToList();
                int index;
                if (face.All(c => int.TryParse(c, out index) && index != 0 && Math.Abs(index) <= vertices.Count))
                    Fan(face.Select(c => int.Parse(c)).Select(i => vertices[i > 0 ? i - 1 : vertices.Count + i]).ToList(), corners);
            }
            return corners;
        }

        static float[] Numbers(string text)
        {
            return text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(3).Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        }

        // A polygon's triangles, fanned from its first corner.
        static void Fan(List<float[]> polygon, List<float[]> corners)
        {
            for (int i = 2; i < polygon.Count; i++) corners.AddRange(new[] { polygon[0], polygon[i - 1], polygon[i] });
        }
    }
}
