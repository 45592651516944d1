// Plain stand-in of the game's server, continued: what users do to each other's designs (likes, favourites,
// sharing, views, follows, purchases with tokens), the user's token balance, the news items and the competition
// that the server holds as its own lists, and competition entries, answered from what was sent before, with the
// judges' picks among them (the hall of fame), also one of its own lists.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public sealed partial class Gateway
    {
        sealed class NewsItem { public int id; public string title, textShort, textLong; }

        sealed class CompetitionInfo { public int id, module; public string title, description; public DateTime endTime; }

        sealed class JudgedEntry { public string result, comment, schoolName; }

        static readonly HashSet<string> SocialMethods = new HashSet<string> { "LikeDesign", "UnlikeDesign", "FavoriteDesign", "UnfavoriteDesign",
            "ShareDesign", "IncrementViewCount", "FollowUser", "UnfollowUser", "AwardTokens", "PurchaseDesign", "CloseNewsForUser",
            "SubmitDesignToCompetition", "GetDesignCompetitionStatus", "FetchCompetitionEntryDescription", "MarkGroupNotificationAsRead", "CloseInAppNotification", "GetDesignHeirarchy" };

        // user id -> ids of the designs (or users) that the user liked, favourited, followed, bought; closed news.
        readonly Dictionary<string, HashSet<string>> liked = new Dictionary<string, HashSet<string>>(), favourites = new Dictionary<string, HashSet<string>>(),
            follows = new Dictionary<string, HashSet<string>>(), closedInApp = new Dictionary<string, HashSet<string>>(), closedNews = new Dictionary<string, HashSet<string>>(), readNotifications = new Dictionary<string, HashSet<string>>();
        readonly List<NewsItem> news = new List<NewsItem>();
        readonly List<CompetitionInfo> competitions = new List<CompetitionInfo>();
        // Competition entries: id, competition_id, user_id, design_id, description.
        readonly List<Dictionary<string, string>> submissions = new List<Dictionary<string, string>>();
        // The judges' picks: design id of an entry -> its result and their comment.
        readonly Dictionary<string, JudgedEntry> judged = new Dictionary<string, JudgedEntry>();

        /// <summary>A news item that the server shows every user once at login, until the user closes it (no game request makes one).</summary>
        public void AddNews(int id, string title, string textShort, string textLong)
        {
            news.Add(new NewsItem { id = id, title = title, textShort = textShort, textLong = textLong });
        }

        /// <summary>A competition that the server runs until endTime (UTC), sent at login while it is open (no game request makes one).</summary>
        public void AddCompetition(int id, int module, string title, string description, DateTime endTime)
        {
            competitions.Add(new CompetitionInfo { id = id, module = module, title = title, description = description, endTime = endTime });
        }

        /// <summary>The judges' pick of a competition's entry (its design): its result ("winner", "runner up", "school winner",
        /// "school runner up"), their comment and, for a school result, the school; listed in the hall of fame (no game request makes one).</summary>
        public void JudgeEntry(string designId, string result, string judgesComment, string schoolName = "")
        {
            judged[designId] = new JudgedEntry { result = result, comment = judgesComment, schoolName = schoolName };
        }

        /// <summary>Tokens that the server credits to an account (a prize, a teacher's gift), as its own records hold them.</summary>
        public void CreditTokens(string username, int tokens)
        {
            users.First(u => string.Equals(u.name, username, StringComparison.OrdinalIgnoreCase)).tokens += tokens;
        }

        /// <summary>Points that the server credits to an account (a teacher's award), as its own records hold them: the next login's level counts them.</summary>
        public void CreditPoints(string username, int points)
        {
            users.First(u => string.Equals(u.name, username, StringComparison.OrdinalIgnoreCase)).points += points;
        }

        static HashSet<string> Of(Dictionary<string, HashSet<string>> sets, User user)
        {
            HashSet<string> set;
            if (!sets.TryGetValue(user.id.ToString(), out set)) sets[user.id.ToString()] = set = new HashSet<string>();
            return set;
        }

        // The login reply's parts beside the account: the token balance, the news not closed yet and the open competition.
        Dictionary<string, object> WithLoginExtras(User user, Dictionary<string, object> reply)
        {
            reply["tokens"] = user.tokens.ToString();
            var open = news.Where(n => !Of(closedNews, user).Contains(n.id.ToString())).ToDictionary(n => n.id.ToString(), n => (object)new Dictionary<string, object> {
                { "id", n.id.ToString() }, { "title", n.title }, { "text_short", n.textShort }, { "text_long", n.textLong },
                { "image_url", "" }, { "video_url", "" }, { "url", null } });
            if (open.Count > 0) reply["news"] = open;
            var comp = competitions.FirstOrDefault(c => c.endTime > DateTime.UtcNow);
            if (comp != null)
            {
                var info = new Dictionary<string, object> { { "Competition", new[] { new Dictionary<string, object> {
                    { "id", comp.id.ToString() }, { "module", comp.module.ToString() }, { "title", comp.title }, { "description", comp.description },
                    { "email_subject", "" }, { "email_subject_extended", "" }, { "email_prize", "" }, { "terms_and_conditions", "" }, { "email_title", comp.title },
                    { "language", "en" }, { "url", null }, { "end_time", comp.endTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) } } } } };
                var mine = submissions.Where(s => s["competition_id"] == comp.id.ToString() && s["user_id"] == user.id.ToString()).ToArray();
                if (mine.Length > 0) info["CurrentUserSubmission"] = mine.Select(s => new Dictionary<string, object> { { "id", s["id"] }, { "design_id", s["design_id"] }, { "description", s["description"] } }).ToArray();
                reply["ValidCompetition"] = info;
            }
            return reply;
        }

        // The in-app banners beside the unread count: one a comment that others left on the user's designs, a reply to the
        // user's comments or a comment naming the user, or an open competition, until closed.
        Dictionary<string, object> WithInAppNotifications(User user, Dictionary<string, object> reply)
        {
            var owner = user.id.ToString();
            var notifications = CommentBanners(user, comments.Where(c => c["UserUID"] != owner && designs.ContainsKey(c["DesignUID"])
                    && designs[c["DesignUID"]]["OwnerUID"] == owner), 0, "comment", "<arg> commented on ")
                .Concat(CommentBanners(user, RepliesTo(user), 0, "comment", "<arg> replied to your comment on "))
                .Concat(CommentBanners(user, MentionsOf(user), 900000, "user_mention", "<arg> mentioned you on "))
                .Concat(STLNotifications(user)).Concat(CompetitionNotifications(user)).Concat(MeshNotifications(user))
                .Concat(ShareNotifications(user)).ToArray();
            // An empty list is left out: the game reads the list as one of rows.
            if (notifications.Length > 0) reply["Notifications"] = notifications;
            return reply;
        }

        // A banner for each of the comments, until the user closes it: its click opens the design at that comment. Its id is the
        // comment's after idFrom (a mention's from 900000, as the owner's banner of the same comment has the comment's).
        IEnumerable<Dictionary<string, object>> CommentBanners(User user, IEnumerable<Dictionary<string, string>> of, int idFrom, string type, string text)
        {
            return of.Select(c => (c, id: (idFrom + int.Parse(c["CommentUID"])).ToString())).Where(b => !Of(closedInApp, user).Contains(b.id))
                .Select(b => new Dictionary<string, object> { { "id", b.id }, { "type_of", type }, { "image_url", "" },
                    { "text", text + Get(designs[b.c["DesignUID"]], "DisplayName") }, { "text_argument", b.c["UserName"] }, { "design_uid", b.c["DesignUID"] },
                    { "message", b.c["Text"] }, { "message_argument", b.c["CommentUID"] }, { "message_argument_2", "" }, { "tokens", "0" }, { "is_localized", "f" } });
        }

        // A banner for each open competition, until the user closes it; its ids follow the competition's from 800000.
        IEnumerable<Dictionary<string, object>> CompetitionNotifications(User user)
        {
            return competitions.Where(c => c.endTime > DateTime.UtcNow && !Of(closedInApp, user).Contains((800000 + c.id).ToString())).Select(c => new Dictionary<string, object> {
                { "id", (800000 + c.id).ToString() }, { "type_of", "competition" }, { "image_url", "" }, { "text", c.title }, { "text_argument", "" }, { "design_uid", "" },
                { "message", c.description }, { "message_argument", "" }, { "message_argument_2", "" }, { "tokens", "0" }, { "is_localized", "f" } });
        }

        // The asking user's own marks on a design row.
        void MarkForUser(Dictionary<string, object> row, User user)
        {
            if (user == null) return;
            row["IsLikedByMe"] = Of(liked, user).Contains((string)row["DesignUID"]) ? "1" : "0";
            row["IsFavorited"] = Of(favourites, user).Contains((string)row["DesignUID"]) ? "1" : "0";
        }

        // A design's reply to the asking user: the user's marks, and the purchase flag that the game sent back.
        void ForRequest(Dictionary<string, object> reply, Dictionary<string, string> f)
        {
            MarkForUser(reply, Authenticated(f));
            if (f.ContainsKey("newPurchase")) reply["newPurchase"] = 1;
        }

        // The gallery's orders: hot (likes, then views), views, top (likes), dates (newest); newest first among equals.
        static IEnumerable<Dictionary<string, string>> Sorted(IEnumerable<Dictionary<string, string>> rows, string orderBy)
        {
            var list = rows.ToList();
            var byDate = list.Select((d, i) => new { d, i }).OrderByDescending(x => x.d["ModificationDate"]).ThenByDescending(x => x.i).Select(x => x.d);
            switch ((orderBy ?? "").ToLowerInvariant())
            {
                case "hot": return byDate.OrderByDescending(d => int.Parse(d["Likes"])).ThenByDescending(d => int.Parse(d["ViewCount"]));
                case "views": return byDate.OrderByDescending(d => int.Parse(d["ViewCount"]));
                case "dates": case "": return byDate;
                default: return orderBy.StartsWith("Top", StringComparison.OrdinalIgnoreCase) ? byDate.OrderByDescending(d => int.Parse(d["Likes"])) : byDate;
            }
        }

        // Designs entered in a competition, for a search of "_cid<id>" or a competitionId, and the judged entries for the hall of
        // fame (HallOfFame): listed there even when not shared.
        bool InCompetition(Dictionary<string, string> d, Dictionary<string, string> f)
        {
            if (Get(f, "HallOfFame") == "True") return judged.ContainsKey(d["DesignUID"]);
            var id = Get(f, "competitionId", Get(f, "Keywords").StartsWith("_cid", StringComparison.Ordinal) ? Get(f, "Keywords").Substring(4) : "");
            return id != "" && submissions.Any(s => s["competition_id"] == id && s["design_id"] == d["DesignUID"]);
        }

        // The asked module (Type), where one is asked; heroes (type 5) only in the hero gallery (HeroGallery, SocialManager.DesignRequests.cs:98-101).
        // None asked ("All", Search.cs:313) is the game's own rule (Search.DoesDesignMatchType, Search.cs:108-117): the hero gallery
        // holds the hero types (from 100), another gallery the designs below 100 but heroes, and looks.
        static bool OfType(Dictionary<string, string> d, Dictionary<string, string> f)
        {
            var type = Get(f, "Type", "-1");
            var own = Get(d, "Type", "0");
            var heroGallery = Get(f, "HeroGallery") == "1";
            int number; int.TryParse(own, out number);
            if (type == "-1") return heroGallery ? number >= 100 : number < 100 && own != "5" || own == LookDesign;
            return own == type && (own != "5" || heroGallery);
        }

        Dictionary<string, object> Social(string method, Dictionary<string, string> f)
        {
            var user = Authenticated(f);
            if (user == null) return Reply(-1, "msg", "Invalid token");
            var uid = Get(f, "DesignUID", Get(f, "LevelUID"));
            Dictionary<string, string> d;
            designs.TryGetValue(uid, out d);
            switch (method)
            {
                case "LikeDesign":
                case "UnlikeDesign":
                    if (d == null) return Fail("Design not found");
                    if (method == "LikeDesign" ? Of(liked, user).Add(uid) : Of(liked, user).Remove(uid))
                        d["Likes"] = (int.Parse(d["Likes"]) + (method == "LikeDesign" ? 1 : -1)).ToString();
                    return Reply(1, "DesignUID", uid, "Likes", d["Likes"]);
                case "FavoriteDesign":
                case "UnfavoriteDesign":
                    if (d == null) return Fail("Design not found");
                    if (method == "FavoriteDesign") Of(favourites, user).Add(uid); else Of(favourites, user).Remove(uid);
                    return Reply(1, "DesignUID", uid);
                case "ShareDesign":
                    if (d == null || d["OwnerUID"] != user.id.ToString()) return Fail("Design not found");
                    d["IsShared"] = Get(f, "IsShared");
                    return Reply(1, "DesignUID", uid, "IsShared", d["IsShared"]);
                case "GetDesignHeirarchy": return Heirarchy(Get(f, "designUid"), Get(f, "limit"));
                case "IncrementViewCount":
                    if (d == null) return Fail("Design not found");
                    d["ViewCount"] = (int.Parse(d["ViewCount"]) + 1).ToString();
                    return Reply(1);
                case "FollowUser":
                case "UnfollowUser":
                    var other = Get(f, method == "FollowUser" ? "toFollowId" : "toUnfollowId");
                    if (!users.Any(u => u.id.ToString() == other) || other == user.id.ToString()) return Fail("User not found");
                    if (method == "FollowUser") Of(follows, user).Add(other); else Of(follows, user).Remove(other);
                    return Reply(1, "UserUID", other);
                case "AwardTokens":
                    int tokens;
                    if (!int.TryParse(Get(f, "tokens"), out tokens) || user.tokens + tokens < 0) return Fail("Not enough tokens");
                    user.tokens += tokens;
                    return Reply(1, "tokens", user.tokens.ToString());
                case "PurchaseDesign": return PurchaseDesign(user, f);
                case "CloseNewsForUser": Of(closedNews, user).UnionWith(Get(f, "idsToClose").Split(',')); return Reply(1);
                case "SubmitDesignToCompetition": return Submit(user, f);
                case "GetDesignCompetitionStatus":
                    var entry = submissions.FirstOrDefault(s => s["design_id"] == Get(f, "design_id"));
                    return entry == null ? Reply(0, "design_id", Get(f, "design_id")) : Reply(1, "design_id", entry["design_id"], "competition_id", entry["competition_id"], "status", "entered");
                case "FetchCompetitionEntryDescription": return EntryDescription(f);
                case "MarkGroupNotificationAsRead": Of(readNotifications, user).Add(Get(f, "groupNotificationId")); return Reply(1);
                case "CloseInAppNotification": Of(closedInApp, user).Add(Get(f, "notification_id")); return Reply(1);
                default: return Reply(1);
            }
        }

        // An entry's description; a judged entry's (asked with the open competition's id, found by its design) also its result.
        Dictionary<string, object> EntryDescription(Dictionary<string, string> f)
        {
            JudgedEntry pick;
            var entered = submissions.FirstOrDefault(s => s["design_id"] == Get(f, "design_id") && (s["competition_id"] == Get(f, "competition_id") || judged.ContainsKey(s["design_id"])));
            if (entered == null) return Fail("Entry not found");
            var reply = Reply(1, "design_id", entered["design_id"], "description", entered["description"]);
            if (judged.TryGetValue(entered["design_id"], out pick))
            {
                var result = new Dictionary<string, object> { { "teacher_email_title", competitions.First(c => c.id.ToString() == entered["competition_id"]).title }, { "judges_comment", pick.comment } };
                if (pick.result.StartsWith("school", StringComparison.Ordinal)) result["schoolName"] = pick.schoolName;
                reply["hall_of_fame_array"] = result;
            }
            return reply;
        }

        // Who edited a design (GetDesignHeirarchy): the design, then each parent that its save named (ParentUID), up to the
        // first design of the chain (the saves' BaseParentUID), last; at most limit editors before that first one.
        Dictionary<string, object> Heirarchy(string uid, string limit)
        {
            var chain = new List<Dictionary<string, string>>();
            Dictionary<string, string> d;
            for (var next = uid; designs.TryGetValue(next, out d) && !chain.Contains(d); next = Get(d, "ParentUID")) chain.Add(d);
            if (chain.Count == 0) return Fail("Design not found");
            if (designs.TryGetValue(Get(chain[0], "BaseParentUID"), out d) && !chain.Contains(d)) chain.Add(d);
            int most;
            if (int.TryParse(limit, out most) && most > 0 && chain.Count > most + 1) chain = chain.Take(most).Concat(new[] { chain.Last() }).ToList();
            return Reply(1, "heirarchy", chain.Select(c => new Dictionary<string, object> { { "uid", c["DesignUID"] }, { "user_id", c["OwnerUID"] }, { "username", c["OwnerName"] } }).ToArray());
        }

        // A user's profile as the user popup shows it (GetUserInfo, answered beside the characters' in Gateway.Characters.cs).
        Dictionary<string, object> UserInfo(User asking, string id)
        {
            var user = users.FirstOrDefault(u => u.id.ToString() == id);
            if (user == null) return Fail("User not found");
            var own = designs.Values.Where(d => d["OwnerUID"] == id).ToArray();
            return Reply(1, "UserUID", id, "UserName", Get(Profile(user), "DisplayName", user.name), "Description", Get(Profile(user), "Description"), "Location", "", "AccountCreationDate", Now,
                "Designs", own.Length, "Views", own.Sum(d => int.Parse(d["ViewCount"])), "Likes", own.Sum(d => int.Parse(d["Likes"])),
                "Comments", comments.Count(c => c["UserUID"] == id), "Downloads", 0,
                "Followers", follows.Values.Count(s => s.Contains(id)).ToString(), "IsFollowedByMe", asking != null && Of(follows, asking).Contains(id) ? "1" : "0",
                "Blocked", "f", "LevelName", (string)Level(user)["title"], "LevelNum", (string)Level(user)["level"], "tokens", user.tokens.ToString(),
                "mentions", MentionsOf(user).Count(), "heroUID", "");
        }

        // A bought design is copied to the buyer under the new uid the game chose; its price goes from the buyer's tokens to the owner's.
        // With ignoreCopy (the editor's buy controls, whose game took the price by AwardTokens first: DesignManager.GalleryView.cs:277) the owner
        // is paid and nothing more.
        Dictionary<string, object> PurchaseDesign(User user, Dictionary<string, string> f)
        {
            Dictionary<string, string> d;
            var original = Get(f, "originalUID");
            if (!designs.TryGetValue(original, out d)) return Fail("Design not found");
            int cost; int.TryParse(Get(d, "Cost", "0"), out cost);
            if (cost < 0) return Fail("Design is not for sale");
            var paid = Get(f, "ignoreCopy") == "1";
            if (!paid && user.tokens < cost) return Reply(0, "msg", "Not enough tokens", "tokens", user.tokens.ToString());
            if (!paid) user.tokens -= cost;
            var owner = users.FirstOrDefault(u => u.id.ToString() == d["OwnerUID"]);
            if (owner != null && owner != user) owner.tokens += cost;
            var newUid = Get(f, "newUid");
            if (!paid && newUid != "")
            {
                var copy = new Dictionary<string, string>(d);
                copy["DesignUID"] = newUid; copy["OwnerUID"] = user.id.ToString(); copy["OwnerName"] = user.name;
                copy["ParentUID"] = original; copy["IsShared"] = "False"; copy["Likes"] = "0"; copy["ViewCount"] = "0"; copy["Comments"] = "0";
                copy["CreationDate"] = copy["ModificationDate"] = Now;
                designs[newUid] = copy;
            }
            return WithBoughtLook(user, f, original, Reply(1, "newUID", newUid, "originalUID", original, "tokens", user.tokens.ToString()));
        }

        Dictionary<string, object> Submit(User user, Dictionary<string, string> f)
        {
            var comp = Get(f, "competition_id");
            Dictionary<string, string> d;
            if (!competitions.Any(c => c.id.ToString() == comp && c.endTime > DateTime.UtcNow)) return Fail("Competition is closed");
            var mine = submissions.FirstOrDefault(s => s["competition_id"] == comp && s["user_id"] == user.id.ToString());
            if (mine != null && mine["design_id"] == Get(f, "design_id"))
            {
                mine["description"] = Get(f, "description");
                return Reply(1, "updated", 1, "description", mine["description"]);
            }
            // A draft entry (not_finalized, sent as the editor makes the design, finished and saved later) may name a design not saved yet.
            if (designs.TryGetValue(Get(f, "design_id"), out d) ? d["OwnerUID"] != user.id.ToString() : Get(f, "not_finalized") != "1") return Fail("Design not found");
            var replace = Get(f, "id_to_replace");
            if (mine != null && mine["id"] != replace) return Reply(0, "ExistingSubmissionId", mine["id"], "ExistingSubmissionName", designs.TryGetValue(mine["design_id"], out d) ? Get(d, "DisplayName") : "");
            if (mine != null) submissions.Remove(mine);
            var entry = new Dictionary<string, string> { { "id", (submissions.Count + 1).ToString() }, { "competition_id", comp }, { "user_id", user.id.ToString() },
                { "design_id", Get(f, "design_id") }, { "description", Get(f, "description") } };
            submissions.Add(entry);
            return Reply(1, "submission_id", entry["id"], "design_id", entry["design_id"], "description", entry["description"]);
        }
    }
}
