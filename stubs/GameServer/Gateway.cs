// Plain stand-in of the game's server: the `method`s of gateway.php that the game's jobs send, answered
// from what was sent before. Licence keys, class codes, unlock codes and membership always fail, and
// purchases with real money answer unpaid: such methods, like every other unknown one, get a failure reply.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GameServer
{
    public sealed partial class Gateway
    {
        sealed class User
        {
            public int id; public string name, passwordMd5, session = "", clientToken = "";
            public int points, tokens;
        }

        readonly List<User> users = new List<User>();
        readonly Dictionary<string, Dictionary<string, string>> designs = new Dictionary<string, Dictionary<string, string>>();
        readonly Dictionary<string, Dictionary<string, string>> meshes = new Dictionary<string, Dictionary<string, string>>();
        readonly List<Dictionary<string, string>> comments = new List<Dictionary<string, string>>();
        readonly List<Dictionary<string, string>> challenges = new List<Dictionary<string, string>>();
        readonly Dictionary<string, Dictionary<string, string>> userChallenges = new Dictionary<string, Dictionary<string, string>>();
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly Random random = new Random();
        static readonly HashSet<string> SessionMethods = new HashSet<string> { "LogoutUser", "SaveDesign", "GetOwnedDesigns", "GetDesignData",
            "PreviewDesign", "GetMatchingLevels", "AddMesh", "GetMeshData", "GetMissingMeshes", "AddComment", "GetComments", "AwardPoints",
            "AddUserChallenge", "UpdateUserChallenge", "GetUserChallenges", "GetMeshInfoForVoxelCategory", "DeleteLevel" };

        /// <summary>Where downloads (mesh data) are served: the server's own root.</summary>
        public string AssetRoot { get; set; } = "";
        /// <summary>Methods received, oldest first.</summary>
        public readonly List<string> Received = new List<string>();

        static string Now { get { return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); } }
        static string Md5(string s)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }
        static string Get(Dictionary<string, string> f, string key, string fallback = "") { string v; return f.TryGetValue(key, out v) ? v : fallback; }
        static Dictionary<string, object> Reply(int result, params object[] pairs)
        {
            var d = new Dictionary<string, object> { { "result", result } };
            for (int i = 0; i + 1 < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
            return d;
        }
        static Dictionary<string, object> Fail(string msg) { return Reply(0, "msg", msg); }

        public byte[] File(string path) { byte[] data; return files.TryGetValue(path, out data) ? data : null; }

        public string Handle(Dictionary<string, string> f)
        {
            string method;
            if (!f.TryGetValue("method", out method) || method == "")
                return " {\"result\":0,\"msg\":\"you have to let us know which method you want to call\"}";
            Received.Add(method);
            return Json.Write(Dispatch(method, f));
        }

        Dictionary<string, object> Dispatch(string method, Dictionary<string, string> f)
        {
            switch (method)
            {
                case "AppOpen":
                case "Ping": return Reply(1);
                case "GetRandomUsername": return Reply(1, "randomUsername", RandomName(Get(f, "original")));
                case "CreateAccountWithUsername": return CreateAccount(f);
                case "LoginUser": return Login(f);
                // No region of this server asks for the censored character.
                case "GetShouldCensor": return Reply(1, "censor", false);
            }
            if (CharacterMethods.Contains(method)) return Characters(method, f);
            if (HeroMethods.Contains(method)) return Hero(method, f);
            if (SettingsMethods.Contains(method)) return Settings(method, f);
            if (AccountMethods.Contains(method)) return Account(method, f);
            if (PrintMethods.Contains(method)) return Print(method, f);
            if (MoreMethods.Contains(method)) return More(method, f);
            if (ImportMethods.Contains(method)) return Import(method, f);
            if (SocialMethods.Contains(method)) return Social(method, f);
            if (ChallengeMethods.Contains(method)) return Challenges(method, f);
            if (GameMethods.Contains(method)) return AddCompletion(f);
            if (GeneratorMethods.Contains(method) || ImageMakerAsks(method, f)) return Generator(method, f);
            if (!SessionMethods.Contains(method)) return Fail("Method " + method + " is not available");
            var user = Authenticated(f);
            if (user == null) return Reply(-1, "msg", "Invalid token");
            switch (method)
            {
                case "LogoutUser": user.session = ""; return Reply(1);
                case "SaveDesign": return SaveDesign(user, f);
                case "GetOwnedDesigns": return OwnedDesigns(user);
                case "DeleteLevel": return DeleteLevel(user, Get(f, "LevelUID"));
                case "GetDesignData": return DesignData(f, true);
                case "PreviewDesign": return DesignData(f, false);
                case "GetMatchingLevels": return MatchingLevels(user, f);
                case "AddMesh": return AddMesh(user, f);
                case "GetMeshData": return MeshData(Get(f, "MeshUID"));
                case "GetMissingMeshes": return MeshRows(Get(f, "MeshIDs"));
                case "GetMeshInfoForVoxelCategory": return VoxelCategory(user, Get(f, "category"));
                case "AddComment": return AddComment(user, f);
                case "GetComments": return Comments(Get(f, "DesignUID"), user);
                case "AwardPoints": return AwardPoints(user, f);
                case "AddUserChallenge": return AddUserChallenge(user, f);
                case "UpdateUserChallenge": return UpdateUserChallenge(user, f);
                case "GetUserChallenges": return UserChallenges(user, f);
            }
            return Fail("Method " + method + " is not available");
        }

        string FreeName(string wanted)
        {
            var name = wanted;
            while (users.Any(u => string.Equals(u.name, name, StringComparison.OrdinalIgnoreCase)))
                name = wanted + random.Next(10, 10000);
            return name;
        }

        // A free name offered in place of the typed one (or of none): the typed name with a number.
        string RandomName(string typed)
        {
            var wanted = (typed == "" ? "Maker" : typed) + random.Next(10, 10000);
            return FreeName(wanted);
        }

        // Session check: the session token itself, or md5(client token + session token).
        User Authenticated(Dictionary<string, string> f)
        {
            int id;
            var candidates = int.TryParse(Get(f, "user_id"), out id) ? users.Where(u => u.id == id) : users.Where(u => u.name == Get(f, "username"));
            var pass = Get(f, "password");
            return candidates.FirstOrDefault(u => u.session != "" && (pass == u.session || pass == Md5(Get(f, "token") + u.session)));
        }

        Dictionary<string, object> CreateAccount(Dictionary<string, string> f)
        {
            var name = Get(f, "username");
            if (name == "") return Fail("Username missing");
            if (users.Any(u => string.Equals(u.name, name, StringComparison.OrdinalIgnoreCase)))
                return Reply(0, "msg", "Account with selected username already exists in the database", "requested_username", name, "suggested_username", FreeName(name));
            var user = new User { id = users.Count + 1, name = name, passwordMd5 = Md5(Get(f, "password")) };
            users.Add(user);
            return LoggedIn(user, f);
        }

        Dictionary<string, object> Login(Dictionary<string, string> f)
        {
            User user;
            if (Get(f, "useToken") == "1")
            {
                user = Authenticated(f);
                return user == null ? Reply(-1, "msg", "Invalid token") : LoggedIn(user, f);
            }
            var name = Get(f, "username");
            user = users.FirstOrDefault(u => string.Equals(u.name, name, StringComparison.OrdinalIgnoreCase));
            if (user == null) return Fail("User cannot be found");
            var clear = Get(f, "clearPassword");
            if (Get(f, "password") != Md5(Get(f, "token") + user.passwordMd5) && (clear == "" || Md5(clear) != user.passwordMd5))
                return Fail("Password incorrect");
            return LoggedIn(user, f);
        }

        Dictionary<string, object> LoggedIn(User user, Dictionary<string, string> f)
        {
            user.clientToken = Get(f, "token");
            user.session = Md5(Guid.NewGuid().ToString());
            var reply = Reply(1, "UserUID", user.id.ToString(), "UserName", user.name, "SessionToken", user.session,
                "Email", "", "PictureUrl", "", "asset_url", AssetRoot,
                "hasCreatedDesign", designs.Values.Any(d => d["OwnerUID"] == user.id.ToString()) ? 1 : 0,
                "level_info", Level(user));
            AddOwnTODOTasks();
            AddLoginTasks(user, reply);
            AddCompletions(user, reply);
            AddWaitingMissions(user, reply);
            return AccountSettings(user, WithLoginExtras(user, reply));
        }

        static Dictionary<string, object> Level(User user)
        {
            int level = user.points / 100 + 1;
            return new Dictionary<string, object> {
                { "level", level.ToString() }, { "current_points", user.points.ToString() },
                { "level_end", (level * 100).ToString() }, { "points_required", "100" },
                { "title", "Level " + level }, { "medals", "0" }, { "tokens", user.tokens.ToString() } };
        }

        Dictionary<string, object> SaveDesign(User user, Dictionary<string, string> f)
        {
            var uid = Get(f, "DesignUID");
            if (uid == "") return Fail("DesignUID missing");
            Dictionary<string, string> d;
            if (designs.TryGetValue(uid, out d) && d["OwnerUID"] != user.id.ToString()) return Fail("Design belongs to another user");
            if (d == null)
                designs[uid] = d = new Dictionary<string, string> { { "DesignUID", uid }, { "OwnerUID", user.id.ToString() }, { "OwnerName", user.name },
                    { "CreationDate", Now }, { "Likes", "0" }, { "ViewCount", "0" }, { "Comments", "0" }, { "PictureUrl", "" }, { "ThumbnailUrl", "" } };
            foreach (var key in new[] { "DisplayName", "Description", "ParentUID", "BaseParentUID", "Type", "Tags", "OtherData", "MeshesUsed", "Data", "CameraData", "IsShared", "HasReplayData", "readOnly", "Cost", "IsCustomisable", "MeshUid", "ChallengeID", "ChallengeType" })
                if (f.ContainsKey(key)) d[key] = f[key];
            d["ModificationDate"] = Now;
            d["bg_color"] = Get(f, "bgColor", d.ContainsKey("bg_color") ? d["bg_color"] : "");
            if (Get(f, "MeshUid") != "") SaveDesignPart(user, uid, f);
            RequestProducts(uid);
            return Reply(1, "DesignUID", uid);
        }

        Dictionary<string, object> Row(Dictionary<string, string> d)
        {
            var row = new Dictionary<string, object> {
                { "DesignUID", d["DesignUID"] }, { "DisplayName", Get(d, "DisplayName") }, { "Description", Get(d, "Description") },
                { "OwnerUID", d["OwnerUID"] }, { "OwnerName", d["OwnerName"] }, { "Type", Get(d, "Type", "0") },
                { "CreationDate", d["CreationDate"] }, { "ModificationDate", d["ModificationDate"] }, { "ParentUID", Get(d, "ParentUID") },
                { "PictureUrl", d["PictureUrl"] }, { "ThumbnailUrl", d["ThumbnailUrl"] }, { "Likes", d["Likes"] }, { "ViewCount", d["ViewCount"] },
                { "Comments", d["Comments"] }, { "language_code", "en" }, { "cost", Get(d, "Cost", "0") }, { "bg_color", Get(d, "bg_color") },
                { "HasReplayData", Get(d, "HasReplayData") == "True" ? "t" : "f" }, { "read_only", Get(d, "readOnly") == "True" ? "t" : "f" },
                { "IsShared", Get(d, "IsShared") == "True" ? "t" : "f" }, { "IsCustomisable", Get(d, "IsCustomisable") == "True" ? "t" : "f" } };
            // A design made for a challenge names it (the title of one that the server holds, else the empty text).
            string cid = Get(d, "ChallengeID", "0"), ctype = Get(d, "ChallengeType", "0");
            var oc = OwnChallenges.FirstOrDefault(c => c.id.ToString() == cid && c.type.ToString() == ctype);
            var uc = challenges.FirstOrDefault(c => c["id"] == cid && c["challenge_type"] == ctype);
            row["challenge_id"] = cid; row["challenge_type"] = ctype; row["challenge_title"] = oc != null ? oc.title : uc != null ? uc["title"] : "";
            // A hero part's or look's design names its mesh.
            if (Get(d, "MeshUid") != "") row["mesh_uid"] = d["MeshUid"];
            // A remix names the first design of its chain (its saves' BaseParentUID) and that design's author.
            Dictionary<string, string> b;
            if (designs.TryGetValue(Get(d, "BaseParentUID"), out b)) { row["base_parent_uid"] = b["DesignUID"]; row["base_author_id"] = b["OwnerUID"]; row["base_username"] = b["OwnerName"]; }
            // A competition's entry is marked as one, or with its result once judged.
            JudgedEntry pick;
            if (judged.TryGetValue(d["DesignUID"], out pick)) row["winner_status"] = pick.result;
            else if (submissions.Any(s => s["design_id"] == d["DesignUID"])) row["is_competition_entry"] = "t";
            return row;
        }

        Dictionary<string, object> OwnedDesigns(User user)
        {
            var rows = designs.Values.Where(d => d["OwnerUID"] == user.id.ToString()).Select(Row).ToArray();
            return rows.Length == 0 ? Reply(0, "no_designs", 1) : Reply(1, "designs", rows);
        }

        // An owner's design leaves the server, and with it every list and search; one the server never had is gone already.
        Dictionary<string, object> DeleteLevel(User user, string uid)
        {
            Dictionary<string, string> d;
            if (designs.TryGetValue(uid, out d) && d["OwnerUID"] != user.id.ToString()) return Fail("Design belongs to another user");
            designs.Remove(uid);
            return Reply(1, "LevelUID", uid);
        }

        Dictionary<string, object> DesignData(Dictionary<string, string> f, bool full)
        {
            Dictionary<string, string> d;
            if (!designs.TryGetValue(Get(f, "DesignUID"), out d)) return Fail("Design not found");
            var reply = Row(d);
            reply["result"] = 1;
            reply["OtherData"] = Get(d, "OtherData");
            reply["CameraData"] = Get(d, "CameraData");
            reply["AppVersion"] = "";
            ForRequest(reply, f);
            reply[full ? "encode" : "Data"] = Get(d, "Data");
            return reply;
        }

        Dictionary<string, object> MatchingLevels(User user, Dictionary<string, string> f)
        {
            var words = Get(f, "Keywords").ToLowerInvariant();
            bool mine = Get(f, "MyDesigns") == "True";
            // An author search (an author's name pressed) names the author.
            var author = Get(f, "OwnerUID");
            // A challenge's designs ("_challenge" and its id) are those saved for it (the save's ChallengeID), or tagged with it.
            // Read-only designs (a look's copies of its parts) are kept out, as the game keeps them out of what a user browses.
            var rows = Sorted(designs.Values.Where(d => Get(d, "readOnly") != "True" && (mine ? d["OwnerUID"] == user.id.ToString() : Get(d, "IsShared") == "True" || InCompetition(d, f))
                    && (author == "" || d["OwnerUID"] == author) && OfType(d, f) && (Get(f, "HallOfFame") != "True" || InCompetition(d, f)) && (InCompetition(d, f) || words.Split(' ').All(w => w == "_challenge" + Get(d, "ChallengeID", "0") && w != "_challenge0" || (Get(d, "DisplayName") + " " + Get(d, "Tags")).ToLowerInvariant().Contains(w)))), Get(f, "OrderBy")).Select(Row).ToArray();
            int offset; int.TryParse(Get(f, "Offset", "0"), out offset);
            int limit; if (!int.TryParse(Get(f, "Limit"), out limit) || limit <= 0) limit = rows.Length;
            var page = rows.Skip(offset).Take(limit).ToArray();
            foreach (var row in page) MarkForUser(row, user);
            return page.Length == 0 ? Reply(0, "offset", offset) : Reply(1, "designs", page, "offset", offset, "Date", Now);
        }

        Dictionary<string, object> AddMesh(User user, Dictionary<string, string> f)
        {
            var uid = Get(f, "MeshUID");
            if (uid == "") return Fail("MeshUID missing");
            var now = Now;
            meshes[uid] = new Dictionary<string, string> { { "MeshUID", uid }, { "DisplayName", Get(f, "DisplayName") }, { "description", Get(f, "Description") },
                { "IsPublic", Get(f, "IsPublic") == "True" ? "t" : "f" }, { "OwnerUID", user.id.ToString() }, { "OwnerName", user.name },
                { "type", Get(f, "MeshType", "0") }, { "ModificationDate", now }, { "Tags", Get(f, "Tags") },
                { "cost", Get(f, "cost", "0") }, { "design_uid", Get(f, "designUid") } };
            files["meshes/" + uid + ".msh"] = Convert.FromBase64String(Get(f, "Data"));
            // A mesh sent for the drawer (a drawn shape) is in the user's drawer, where its tags' categories find it.
            if (Get(f, "IsInDrawer") == "1") PutInDrawer(user, uid);
            return Reply(1, "MeshUID", uid, "ModificationDate", now);
        }

        Dictionary<string, object> MeshRows(string ids)
        {
            var rows = ids.Split(',').Where(meshes.ContainsKey).Select(id => meshes[id]).Select(m => (Dictionary<string, object>)new Dictionary<string, object> {
                { "MeshUID", m["MeshUID"] }, { "DisplayName", m["DisplayName"] }, { "description", m["description"] }, { "IsPublic", m["IsPublic"] },
                { "OwnerUID", m["OwnerUID"] }, { "OwnerName", m["OwnerName"] }, { "UseCount", "0" }, { "ModificationDate", m["ModificationDate"] },
                { "type", m["type"] }, { "cost", m["cost"] }, { "design_uid", m["design_uid"] }, { "language_code", "en" }, { "source_link", "" }, { "picture_url", "" }, { "large_picture_url", "" },
                { "localised_name", m["DisplayName"] }, { "localised_description", m["description"] },
                { "data_url", AssetRoot + "meshes/" + m["MeshUID"] + ".msh" } }).ToArray();
            return rows.Length == 0 ? Fail("No meshes found") : Reply(1, "meshes", rows);
        }

        // The voxel meshes (type 5) of a voxel drawer category: the user's own ("_mine"), the other users' shared ones
        // ("_community"), or those tagged with a pack's category. The user's own and the free ones are unlocked for the user.
        Dictionary<string, object> VoxelCategory(User user, string category)
        {
            var me = user.id.ToString();
            var ids = meshes.Values.Where(m => m["type"] == "5" && (category == "_mine" ? m["OwnerUID"] == me
                : category == "_community" ? m["OwnerUID"] != me && m["IsPublic"] == "t" : m["Tags"].Split(',').Contains(category))).Select(m => m["MeshUID"]);
            return CategoryMeshes(category, ids, row => (string)row["OwnerUID"] == me || (string)row["cost"] == "0");
        }

        // A drawer category's reply: the meshes' rows, each marked with the category and whether it is unlocked for the user.
        // An empty category has no rows ("meshes" null, which the game reads as an empty category it now knows), and an empty
        // "_mine" (the user's own voxel meshes) fails, which the game answers with the voxel drawer's no-results sign.
        Dictionary<string, object> CategoryMeshes(string category, IEnumerable<string> ids, Func<Dictionary<string, object>, bool> unlocked)
        {
            if (!ids.Any()) return category == "_mine" ? Reply(0, "category", category, "msg", "No meshes found") : Reply(1, "category", category, "meshesFound", Reply(1, "meshes", null));
            var found = MeshRows(string.Join(",", ids));
            foreach (var row in (Dictionary<string, object>[])found["meshes"])
            {
                row["category"] = category;
                row["unlocked"] = unlocked(row) ? "t" : "f";
            }
            return Reply(1, "category", category, "meshesFound", found);
        }

        // One mesh with its geometry inline (base64 "encode"), as HandleSocialEvents.GetMeshDataReply reads it.
        Dictionary<string, object> MeshData(string uid)
        {
            var rows = MeshRows(uid);
            if ((int)rows["result"] != 1) return rows;
            var reply = ((Dictionary<string, object>[])rows["meshes"])[0];
            reply["result"] = 1;
            reply["encode"] = Convert.ToBase64String(files["meshes/" + uid + ".msh"]);
            return reply;
        }

        Dictionary<string, object> AddComment(User user, Dictionary<string, string> f)
        {
            var design = Get(f, "DesignUID");
            Dictionary<string, string> d;
            if (!designs.TryGetValue(design, out d)) return Fail("Design not found");
            // A comment that the owner's choice leaves out is refused with that choice (ValidUsers): the page shows comments as off.
            if (!MayComment(user, d)) return Reply(0, "DesignUID", design, "ValidUsers", WhoCanComment(d), "msg", "Comments are off");
            var c = new Dictionary<string, string> { { "CommentUID", (++lastCommentId).ToString() }, { "DesignUID", design }, { "UserUID", user.id.ToString() },
                { "UserName", user.name }, { "PictureUrl", "" }, { "Text", Get(f, "Text") }, { "Date", Now }, { "Likes", "0" }, { "Dislikes", "0" }, { "MyRate", "0" } };
            if (f.ContainsKey("parent_id") || f.ContainsKey("replyToId")) c["parent_id"] = Get(f, "parent_id", Get(f, "replyToId"));
            c["mentions"] = Get(f, "mentions");
            comments.Add(c);
            d["Comments"] = comments.Count(x => x["DesignUID"] == design).ToString();
            var reply = Comments(design, user);
            reply["addedID"] = c["CommentUID"];
            return reply;
        }

        // A design's comments, each with the asking user's rate; to a user whom the owner's choice leaves out, a failure with
        // that choice (ValidUsers), which the page reads as comments off.
        Dictionary<string, object> Comments(string design, User user)
        {
            Dictionary<string, string> d;
            if (designs.TryGetValue(design, out d) && !MayComment(user, d)) return Reply(0, "DesignUID", design, "ValidUsers", WhoCanComment(d));
            var rows = comments.Where(c => c["DesignUID"] == design).Select(c => c.ToDictionary(p => p.Key, p => p.Key == "MyRate" ? RateOf(c, user) : (object)p.Value)).ToArray();
            return rows.Length == 0 ? Reply(0, "DesignUID", design) : Reply(1, "DesignUID", design, "comments", rows);
        }

        Dictionary<string, object> AwardPoints(User user, Dictionary<string, string> f)
        {
            int points;
            if (!int.TryParse(Get(f, "pointsValue"), out points) || points < 0) points = 10;
            user.points += points;
            var level = Level(user);
            var info = new Dictionary<string, object> { { "points_added", points }, { "current_points", user.points },
                { "level_end", level["level_end"] }, { "points_required", level["points_required"] }, { "level", level["level"] }, { "title", level["title"] } };
            return Get(f, "silent") == "1" ? Reply(1) : Reply(1, "new_points_info", info);
        }

        // A challenge made in the challenge gallery (type 14) is kept as a custom one (2), as the gallery lists, plays and rates it.
        Dictionary<string, object> AddUserChallenge(User user, Dictionary<string, string> f)
        {
            var c = new Dictionary<string, string> { { "id", (challenges.Count + 1).ToString() }, { "title", Get(f, "title") }, { "english_title", Get(f, "title") },
                { "sub_title", "" }, { "description", Get(f, "description") }, { "module", Get(f, "module", "0") }, { "challenge_type", Get(f, "challengeType", "0") == "14" ? "2" : Get(f, "challengeType", "0") },
                { "design_uid", Get(f, "templateDesignUID") }, { "author_id", user.id.ToString() }, { "username", user.name }, { "completes", "0" } };
            challenges.Add(c);
            return Reply(1, "challengeId", c["id"], "challengeType", Get(f, "challengeType", "0"), "templateUid", c["design_uid"]);
        }

        Dictionary<string, object> UpdateUserChallenge(User user, Dictionary<string, string> f)
        {
            var key = user.id + ":" + Get(f, "challengeId");
            // A best time (a maze's) is kept until a better one is sent.
            Dictionary<string, string> before;
            var best = Get(f, "bestTimeMs", userChallenges.TryGetValue(key, out before) ? before["best_time_ms"] : "");
            userChallenges[key] = UserChallenge(user, Get(f, "challengeId"), Get(f, "designId"), Get(f, "status"), Get(f, "score"), Get(f, "finished") == "1", Now, best);
            return Reply(1, "challengeId", Get(f, "challengeId"));
        }

        // A user's record of a challenge, as UpdateUserChallenge and SyncUserChallenge keep it.
        static Dictionary<string, string> UserChallenge(User user, string challengeId, string designUid, string status, string score, bool complete, string updatedAt, string bestTimeMs)
        {
            return new Dictionary<string, string> { { "challenge_id", challengeId }, { "user_design_uid", designUid }, { "status", status }, { "score", score },
                { "is_complete", complete ? "t" : "f" }, { "uc_updated_at", updatedAt }, { "best_time_ms", bestTimeMs }, { "username", user.name } };
        }

        // Challenges of the asked location (challengeType), made before with AddUserChallenge, each with the user's completions.
        Dictionary<string, object> UserChallenges(User user, Dictionary<string, string> f)
        {
            int page; if (!int.TryParse(Get(f, "page"), out page)) page = 1;
            int perPage; if (!int.TryParse(Get(f, "perPage"), out perPage) || perPage <= 0) perPage = 20;
            var type = Get(f, "challengeType", "0");
            var rows = challenges.Where(c => c["challenge_type"] == type).Skip((page - 1) * perPage).Take(perPage)
                .Select(c => c.ToDictionary(p => p.Key, p => (object)p.Value)).ToArray();
            int done = userChallenges.Count(p => p.Key.StartsWith(user.id + ":", StringComparison.Ordinal) && p.Value["is_complete"] == "t");
            return rows.Length == 0 ? Reply(0, "page", page) : Reply(1, "page", page, "challenges", rows, "challenge_type", type, "numCompleted", done);
        }
    }
}
