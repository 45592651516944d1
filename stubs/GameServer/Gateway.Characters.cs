// Plain stand-in of the game's server, continued: the non-player characters. The server's own list of characters
// (as it holds its TODO tasks: no game request makes one), each with its dialogue scripts by language, answers
// AppGetMECharacters (the list), GetUpdatedDialogue (a script newer than the client's copy) and GetUserInfo (a
// character's or a user's name and hero look). Each character's hero cache (a tar.gz of its hero design) is served
// at the list's MECharacterDataUrl.
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace GameServer
{
    public sealed partial class Gateway
    {
        sealed class MECharacter
        {
            public int id; public string name, heroUid, dialogueFileName; public DateTime updatedAt;
            public readonly Dictionary<string, string> scripts = new Dictionary<string, string>();
        }

        static readonly HashSet<string> CharacterMethods = new HashSet<string> { "AppGetMECharacters", "GetUpdatedDialogue", "GetUserInfo" };
        readonly List<MECharacter> meCharacters = new List<MECharacter>();

        /// <summary>
        /// A character of the server's list: its id (the user id that the game's scene gives it), name, hero look
        /// (a design uid, or "" for none) and the dialogue script of its file (dialogueFileName) in one language.
        /// </summary>
        public void AddMECharacter(int id, string name, string heroUid, string dialogueFileName, string languageCode, string script)
        {
            var c = meCharacters.FirstOrDefault(x => x.id == id);
            if (c == null) meCharacters.Add(c = new MECharacter { id = id });
            c.name = name; c.heroUid = heroUid; c.dialogueFileName = dialogueFileName; c.updatedAt = DateTime.UtcNow;
            c.scripts[languageCode] = script;
        }

        /// <summary>A character's hero look: a design of the given type and data (base64, as the game saves it) under heroUid.</summary>
        public void SetMECharacterHero(int id, string heroUid, int type, string data)
        {
            var c = meCharacters.First(x => x.id == id);
            c.heroUid = heroUid;
            designs[heroUid] = new Dictionary<string, string> { { "DesignUID", heroUid }, { "OwnerUID", id.ToString() }, { "OwnerName", c.name },
                { "DisplayName", c.name }, { "CreationDate", Now }, { "ModificationDate", Now }, { "Likes", "0" }, { "ViewCount", "0" },
                { "Comments", "0" }, { "PictureUrl", "" }, { "ThumbnailUrl", "" }, { "Type", type.ToString() }, { "Data", data } };
        }

        // The character's hero cache: "designs/<uid>.jpsv", its hero design as base64 JSON, in a tar.gz.
        byte[] HeroCache(MECharacter c)
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true))
            using (var tar = new TarWriter(gz, TarEntryFormat.Ustar, false))
            {
                Dictionary<string, string> d;
                if (designs.TryGetValue(c.heroUid, out d))
                {
                    var row = Row(d);
                    foreach (var key in new[] { "OwnerUID", "Type", "Likes", "ViewCount", "Comments", "cost" }) row[key] = int.Parse(row[key].ToString());
                    row["original_cost"] = row["cost"];
                    foreach (var key in new[] { "Data", "OtherData", "CameraData", "BaseParentUID" }) row[key] = Get(d, key);
                    var entry = new UstarTarEntry(TarEntryType.RegularFile, "designs/" + c.heroUid + ".jpsv");
                    entry.DataStream = new MemoryStream(Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(row)))));
                    tar.WriteEntry(entry);
                }
            }
            return ms.ToArray();
        }

        Dictionary<string, object> Characters(string method, Dictionary<string, string> f)
        {
            switch (method)
            {
                case "AppGetMECharacters":
                    foreach (var c in meCharacters) files["me_characters/" + c.id + ".tar.gz"] = HeroCache(c);
                    if (meCharacters.Count == 0) return Reply(1);
                    return Reply(1, "me_characters", meCharacters.Select(c => new Dictionary<string, object> {
                        { "MECharacterID", c.id.ToString() }, { "MECharacterName", c.name }, { "MEHeroUID", c.heroUid },
                        { "MEHeroUpdatedAt", c.updatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
                        { "MECharacterDataUrl", "me_characters/" + c.id + ".tar.gz" } }).ToArray());
                case "GetUpdatedDialogue": return UpdatedDialogue(f);
                default: return UserInfo(f);
            }
        }

        // The script of the asked file ("<dialogueFileName>_<character id>") in the asked language, when it is newer
        // than the client's copy (modifiedUTC).
        Dictionary<string, object> UpdatedDialogue(Dictionary<string, string> f)
        {
            var file = Get(f, "dialogueFileName");
            var lang = Get(f, "languageCode");
            var c = meCharacters.FirstOrDefault(x => x.dialogueFileName + "_" + x.id == file);
            string script;
            // A script in a language serves its regional variants too ("en" for "en-US").
            if (c == null || !(c.scripts.TryGetValue(lang, out script) || c.scripts.TryGetValue(lang.Split('-')[0], out script))) return Fail("Dialogue not found");
            DateTime have;
            if (DateTime.TryParseExact(Get(f, "modifiedUTC"), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out have) && have >= c.updatedAt)
                return Fail("Dialogue up to date");
            return Reply(1, "text", script, "languageCode", lang, "dialogueFileName", file);
        }

        // A character's name and look, or a user's name (a user's look is none here).
        Dictionary<string, object> UserInfo(Dictionary<string, string> f)
        {
            int id;
            int.TryParse(Get(f, "UserUID"), out id);
            var c = meCharacters.FirstOrDefault(x => x.id == id);
            if (c != null)
                return Reply(1, "UserUID", id.ToString(), "UserName", c.name, "heroUID", c.heroUid,
                    "heroUpdatedAt", c.updatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            var user = users.FirstOrDefault(u => u.id == id);
            // A logged-in user asking about another gets the user's whole profile (the gallery's user popup).
            var asking = Authenticated(f);
            return user == null ? Reply(0, "UserUID", id.ToString(), "msg", "User cannot be found")
                : asking != null ? UserInfo(asking, id.ToString()) : Reply(1, "UserUID", id.ToString(), "UserName", user.name, "heroUID", "");
        }
    }
}
