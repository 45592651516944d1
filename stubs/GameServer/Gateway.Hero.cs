// Plain stand-in of the game's server, continued: the hero editor's own parts. A part made in the editor is saved
// as its design, which names the part's mesh (MeshUid); the part is offered in its slot as that design, and when its
// maker deletes it, it goes with that design. A worn look's parts are asked for by uid; a bought look comes with the buyer's copy of its mesh.
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public sealed partial class Gateway
    {
        static readonly HashSet<string> HeroMethods = new HashSet<string> { "DeleteMeshAndAssociatedDesign", "GetBasicMeshInfo" };

        // A look's design type (EnuDesignType.HeroLook) and its mesh's type (MeshType.HeroLook); a part's are the same.
        const string LookDesign = "117", LookMesh = "115";

        // A bought look (PurchaseDesign with newMeshUid): the buyer's copy of the look's mesh, for the copied design, comes with the reply.
        Dictionary<string, object> WithBoughtLook(User user, Dictionary<string, string> f, string original, Dictionary<string, object> reply)
        {
            var uid = Get(f, "newMeshUid");
            var look = meshes.Values.FirstOrDefault(m => m["design_uid"] == original);
            if (uid == "" || look == null) return reply;
            meshes[uid] = new Dictionary<string, string>(look) { ["MeshUID"] = uid, ["OwnerUID"] = user.id.ToString(), ["OwnerName"] = user.name,
                ["design_uid"] = (string)reply["newUID"], ["ModificationDate"] = Now };
            files["meshes/" + uid + ".msh"] = files["meshes/" + look["MeshUID"] + ".msh"];
            Dictionary<string, string> design;
            if (designs.TryGetValue((string)reply["newUID"], out design)) design["MeshUid"] = uid;
            reply["partMesh"] = new Dictionary<string, object> { { "meshes", MeshRows(uid)["meshes"] } };
            return reply;
        }

        // The part of a design saved with its mesh's uid: a mesh of the design's type, name and price, made from that design.
        void SaveDesignPart(User user, string design, Dictionary<string, string> f)
        {
            var uid = Get(f, "MeshUid");
            if (meshes.ContainsKey(uid)) { meshes[uid]["design_uid"] = design; return; }
            meshes[uid] = new Dictionary<string, string> { { "MeshUID", uid }, { "DisplayName", Get(f, "DisplayName") }, { "description", Get(f, "Description") },
                { "IsPublic", "t" }, { "OwnerUID", user.id.ToString() }, { "OwnerName", user.name }, { "type", Get(f, "Type") == LookDesign ? LookMesh : Get(f, "Type", "0") },
                { "ModificationDate", Now }, { "Tags", Get(f, "Tags") }, { "cost", Get(f, "Cost", "0") }, { "design_uid", design } };
            files["meshes/" + uid + ".msh"] = new byte[0];
        }

        Dictionary<string, object> Hero(string method, Dictionary<string, string> f)
        {
            // The rows of meshes asked for by uid (a worn look's parts).
            if (method == "GetBasicMeshInfo") return MeshRows(Get(f, "meshIds"));
            var user = Authenticated(f);
            if (user == null) return Reply(-1, "msg", "Invalid token");
            var uid = Get(f, "meshUid");
            Dictionary<string, string> mesh;
            if (!meshes.TryGetValue(uid, out mesh) || mesh["OwnerUID"] != user.id.ToString()) return Reply(0, "MeshUID", uid, "msg", "Mesh not found");
            meshes.Remove(uid);
            files.Remove("meshes/" + uid + ".msh");
            var design = mesh["design_uid"];
            if (design == "" || !designs.Remove(design)) return Reply(1, "MeshUID", uid);
            return Reply(1, "MeshUID", uid, "DesignUID", design);
        }
    }
}
