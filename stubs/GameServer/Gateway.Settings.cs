// Plain stand-in of the game's server, continued: the users' questions, exception and crash reports
// (kept as sent), the account's settings that the server holds and hands on at login (reports, language), and the
// outside speech service (audio made from the text it was sent); the profile's description and display name, and who
// may comment on the user's designs, as the user set them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GameServer
{
    public sealed partial class Gateway
    {
        // Questions and reports may come from a user who is logged out; speech needs a session.
        static readonly HashSet<string> SettingsMethods = new HashSet<string> { "EmailUserQuestion", "EmailExceptionDetails",
            "EmailCrashReport", "GetTextToSpeech", "SetUserInfo", "UpdateWhoCanComment" };

        /// <summary>Questions, exception and crash reports received, oldest first: the method and the form fields as sent.</summary>
        public readonly List<Dictionary<string, string>> Emails = new List<Dictionary<string, string>>();
        readonly Dictionary<string, int> sendExceptions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // user id -> the profile as the user set it: Description, DisplayName, who_can_comment (everyone, nobody, followed).
        readonly Dictionary<int, Dictionary<string, string>> profiles = new Dictionary<int, Dictionary<string, string>>();

        Dictionary<string, string> Profile(User user)
        {
            Dictionary<string, string> p;
            if (!profiles.TryGetValue(user.id, out p)) profiles[user.id] = p = new Dictionary<string, string>();
            return p;
        }

        // Who the design's owner lets comment on it: everyone, nobody but the owner, or "followed" ("People I follow" in
        // the settings), the users the owner follows.
        string WhoCanComment(Dictionary<string, string> design)
        {
            var owner = users.FirstOrDefault(u => u.id.ToString() == design["OwnerUID"]);
            return owner == null ? "everyone" : Get(Profile(owner), "who_can_comment", "everyone");
        }

        bool MayComment(User user, Dictionary<string, string> design)
        {
            var who = WhoCanComment(design);
            return design["OwnerUID"] == user.id.ToString() || who == "everyone"
                || who == "followed" && follows.ContainsKey(design["OwnerUID"]) && follows[design["OwnerUID"]].Contains(user.id.ToString());
        }

        /// <summary>
        /// The account's report settings as the server holds them (no game request sets them): whether the game
        /// sends its exceptions and, with them, its log. They reach the game with each login.
        /// </summary>
        public void AllowReports(string username, bool exceptions, bool logs)
        {
            sendExceptions[username] = (exceptions ? 1 : 0) | (logs ? 2 : 0);
        }

        // What the login reply carries of the account's settings: its report settings, the language it chose last, its
        // profile's description and who may comment (everyone until the user picks).
        Dictionary<string, object> AccountSettings(User user, Dictionary<string, object> reply)
        {
            reply["Description"] = Get(Profile(user), "Description");
            reply["who_can_comment"] = Get(Profile(user), "who_can_comment", "everyone");
            string language;
            if (languages.TryGetValue(user.id, out language)) reply["language_code"] = language;
            int allowed;
            if (sendExceptions.TryGetValue(user.name, out allowed))
            {
                reply["sendExceptions"] = allowed & 1;
                reply["sendExceptionLogs"] = (allowed & 2) / 2;
            }
            return reply;
        }

        // The speech service's stand-in: a PCM WAV clip of silence, a fifteenth of a second a letter of the text.
        static byte[] Speech(string text)
        {
            const int rate = 8000;
            int samples = text.Length * rate / 15;
            var wav = new System.IO.MemoryStream();
            var w = new System.IO.BinaryWriter(wav);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate); w.Write((short)1); w.Write((short)8);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples);
            for (int i = 0; i < samples; i++) w.Write((byte)128);
            return wav.ToArray();
        }

        Dictionary<string, object> Settings(string method, Dictionary<string, string> f)
        {
            var user = Authenticated(f);
            if (method.StartsWith("Email", StringComparison.Ordinal))
            {
                var sent = f.Where(p => p.Key != "password" && p.Key != "token").ToDictionary(p => p.Key, p => p.Value);
                sent["Date"] = Now;
                Emails.Add(sent);
                return Reply(1);
            }
            if (user == null) return Reply(-1, "msg", "Invalid token");
            if (method == "UpdateWhoCanComment")
            {
                Profile(user)["who_can_comment"] = Get(f, "who_can_comment").ToLowerInvariant();
                return Reply(1, "who_can_comment", Profile(user)["who_can_comment"]);
            }
            // The profile's page sends the description alone (option 3), its info form the display name with it.
            if (method == "SetUserInfo")
            {
                foreach (var key in new[] { "DisplayName", "Description" })
                    if (f.ContainsKey(key)) Profile(user)[key] = f[key];
                return Reply(1, "Description", Get(Profile(user), "Description"));
            }
            return Reply(1, "shortCode", Get(f, "shortCode"), "languageCode", Get(f, "languageCode"), "clip", Convert.ToBase64String(Speech(Get(f, "text"))));
        }
    }
}
