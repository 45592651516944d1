// Plain stand-in of the game's server, continued: abuse reports, the user's language, group notifications
// (made from what others did to the user's designs), TODO task progress, hero slot meshes, and comments deleted, edited
// and rated, answered from what was sent before.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GameServer
{
    public sealed partial class Gateway
    {
        sealed class TODOTask
        {
            public int id, points, iValue; public string title, objective; public bool cumulative, onboarding;
        }

        sealed class UserTODOTask { public int progress; public bool done; public string updatedAt; }

        // Reports may come from a user who is logged out; the other methods need a session.
        static readonly HashSet<string> MoreMethods = new HashSet<string> { "ReportAbuse", "SetLanguage", "CheckGroupNotifications",
            "GetGroupNotifications", "GetSelectedGroupNotificationInfo", "IncrementTODOTask", "CompleteTODOTask", "RefreshTODOTasks", "SyncUserTODOTask", "GetHeroSlotMeshes",
            "DeleteComment", "UpdateComment", "RateComment" };

        /// <summary>Abuse reports received, oldest first: the form fields as sent.</summary>
        public readonly List<Dictionary<string, string>> Reports = new List<Dictionary<string, string>>();
        readonly Dictionary<int, string> languages = new Dictionary<int, string>();
        readonly List<TODOTask> todoTasks = new List<TODOTask>();
        readonly Dictionary<string, UserTODOTask> userTODOTasks = new Dictionary<string, UserTODOTask>();
        // Each user's rate of a comment (1 like, -1 dislike, 0 none), by comment id, then user id.
        readonly Dictionary<string, Dictionary<int, int>> commentRates = new Dictionary<string, Dictionary<int, int>>();
        // The last comment id given: a deleted comment's id is not given again.
        int lastCommentId;

        /// <summary>
        /// A TODO task that the server assigns to every user, as the server's own task list holds it (no game
        /// request makes one). objective is a TODOList.Objective name; iValue 0 or less is a task done at once.
        /// </summary>
        public void AddTODOTask(int id, string title, string objective, int points, int iValue, bool cumulative)
        {
            todoTasks.Add(new TODOTask { id = id, title = title, objective = objective, points = points, iValue = iValue, cumulative = cumulative });
        }

        Dictionary<string, object> More(string method, Dictionary<string, string> f)
        {
            var user = Authenticated(f);
            if (method == "ReportAbuse") return ReportAbuse(user, f);
            if (user == null) return Reply(-1, "msg", "Invalid token");
            switch (method)
            {
                case "SetLanguage": languages[user.id] = Get(f, "language_code"); return Reply(1);
                case "CheckGroupNotifications": return WithInAppNotifications(user, Reply(1, "count", GroupNotifications(user).Count(n => (string)n["read"] == "f").ToString()));
                case "GetGroupNotifications": return GetGroupNotifications(user, f);
                case "GetSelectedGroupNotificationInfo": return SelectedGroupNotificationInfo(user, f);
                case "IncrementTODOTask": return IncrementTODOTask(user, f);
                case "CompleteTODOTask": return CompleteTODOTask(user, f);
                case "RefreshTODOTasks": return RefreshTODOTasks(user);
                case "SyncUserTODOTask": return SyncUserTODOTask(user, f);
                case "DeleteComment": return DeleteComment(user, f);
                case "UpdateComment": return UpdateComment(user, f);
                case "RateComment": return RateComment(user, f);
                default: return HeroSlotMeshes(f);
            }
        }

        Dictionary<string, object> ReportAbuse(User user, Dictionary<string, string> f)
        {
            if (user == null && Get(f, "email") == "") return Fail("Email missing");
            var report = f.Where(p => p.Key != "password" && p.Key != "token" && p.Key != "method").ToDictionary(p => p.Key, p => p.Value);
            report["Date"] = Now;
            Reports.Add(report);
            return Reply(1);
        }

        // One group notification a design of the user that others commented on, and one a comment of the user that others
        // replied to (target "design:comment"), newest first; a group's id is its newest comment's, so a new one makes it unread.
        List<Dictionary<string, object>> GroupNotifications(User user)
        {
            var owner = user.id.ToString();
            Func<Dictionary<string, string>, string, string, string, string, int, Dictionary<string, object>> group = (c, type, target, param1, param2, count) =>
                new Dictionary<string, object> { { "id", c["CommentUID"] }, { "type_of", type }, { "group_num", "0" }, { "target_id", target },
                    { "param1", param1 }, { "param2", param2 }, { "count", count.ToString() },
                    { "points", null }, { "tokens", null }, { "read", Of(readNotifications, user).Contains(c["CommentUID"]) ? "t" : "f" }, { "updated_at", c["Date"] } };
            return comments.Where(c => c["UserUID"] != owner && designs.ContainsKey(c["DesignUID"]) && designs[c["DesignUID"]]["OwnerUID"] == owner)
                .GroupBy(c => c["DesignUID"]).Select(g => g.Last()).Select(c => group(c, "design_comment", c["DesignUID"], c["UserName"], Get(designs[c["DesignUID"]], "DisplayName"),
                    comments.Count(x => x["DesignUID"] == c["DesignUID"] && x["UserUID"] != owner)))
                .Concat(RepliesTo(user).GroupBy(r => r["DesignUID"] + ":" + r["parent_id"]).Select(g => group(g.Last(), "comment_reply", g.Key, g.Last()["UserName"],
                    Get(designs[g.Last()["DesignUID"]], "DisplayName"), g.Count())))
                .Concat(MentionsOf(user).GroupBy(c => c["DesignUID"]).Select(g => group(g.Last(), "user_mention", g.Key, g.Last()["UserName"],
                    Get(designs[g.Key], "DisplayName"), g.Count()))) // and one a design on whose comments others named the user
                .Concat(ShareGroups(user)) // and one a challenge or game shared with the user
                .OrderByDescending(n => int.Parse((string)n["id"])).ToList();
        }

        // The replies of others to the user's comments on designs of others (on the user's own, they reach the user as the
        // design's comments).
        IEnumerable<Dictionary<string, string>> RepliesTo(User user)
        {
            var me = user.id.ToString();
            return comments.Where(r => r["UserUID"] != me && designs.ContainsKey(r["DesignUID"]) && designs[r["DesignUID"]]["OwnerUID"] != me
                && comments.Any(c => c["CommentUID"] == Get(r, "parent_id") && c["UserUID"] == me));
        }

        // The names that a comment (or an AddComment/UpdateComment form) mentions, joined by "[{}]".
        static IEnumerable<string> Names(Dictionary<string, string> c) { return Get(c, "mentions").Split(new[] { "[{}]" }, StringSplitOptions.RemoveEmptyEntries); }

        // The comments of others on designs that name the user: a name that is no user's reaches nobody.
        IEnumerable<Dictionary<string, string>> MentionsOf(User user)
        {
            return comments.Where(c => c["UserUID"] != user.id.ToString() && designs.ContainsKey(c["DesignUID"]) && Names(c).Any(n => Named(n) == user));
        }

        Dictionary<string, object> GetGroupNotifications(User user, Dictionary<string, string> f)
        {
            var group = Get(f, "groupNum", "0");
            int offset; int.TryParse(Get(f, "offset", "0"), out offset);
            int limit; if (!int.TryParse(Get(f, "limit"), out limit) || limit <= 0) limit = int.MaxValue;
            var rows = GroupNotifications(user).Where(n => group == "-1" || (string)n["group_num"] == group).Skip(offset).Take(limit).ToArray();
            return rows.Length == 0 ? Reply(0, "groupNum", group, "startIdx", offset.ToString())
                : Reply(1, "groupNum", group, "startIdx", offset.ToString(), "groupNotifications", rows);
        }

        // A group's items: for a design's comments group (made by the comments of others), the design's comments, the user's own
        // replies too, each reply after its root comment; for a reply group, the user's comment and its replies.
        Dictionary<string, object> SelectedGroupNotificationInfo(User user, Dictionary<string, string> f)
        {
            string type = Get(f, "groupType"), target = Get(f, "targetId");
            int offset; int.TryParse(Get(f, "offset", "0"), out offset);
            int limit; if (!int.TryParse(Get(f, "limit"), out limit) || limit <= 0) limit = int.MaxValue;
            if (type == "challenge_share" || type == "game_share") return ShareGroupInfo(user, type, target, offset, limit);
            var replied = target.Split(':');
            var rows = GroupNotifications(user).Any(n => (string)n["type_of"] == type && (string)n["target_id"] == target)
                ? (type == "comment_reply" ? comments.Where(c => c["DesignUID"] == replied[0] && (c["CommentUID"] == replied[1] || Get(c, "parent_id") == replied[1]))
                    : comments.Where(c => c["DesignUID"] == target)
                    .OrderBy(c => int.Parse(Get(c, "parent_id", "0") == "0" ? c["CommentUID"] : c["parent_id"])).ThenBy(c => int.Parse(c["CommentUID"])))
                    .Skip(offset).Take(limit).Select(c => new Dictionary<string, object> { { "id", c["CommentUID"] }, { "user_id", c["UserUID"] },
                        { "username", c["UserName"] }, { "picture_url", c["PictureUrl"] }, { "text", c["Text"] }, { "parent_id", Get(c, "parent_id", "0") },
                        { "rate", RateOf(c, user) }, { "created_at", c["Date"] } }).ToArray()
                : new Dictionary<string, object>[0];
            return rows.Length == 0 ? Reply(0, "groupType", type, "targetId", target, "startIdx", offset.ToString())
                : Reply(1, "groupType", type, "targetId", target, "startIdx", offset.ToString(), "info", rows);
        }

        // A comment of the user's own, by its id (and its design, where one is sent); null for another's or an unknown one.
        Dictionary<string, string> OwnComment(User user, string id, string design = null)
        {
            return comments.FirstOrDefault(c => c["CommentUID"] == id && c["UserUID"] == user.id.ToString() && (design == null || c["DesignUID"] == design));
        }

        // Its author takes a comment off its design (its replies stay); the design's count follows.
        Dictionary<string, object> DeleteComment(User user, Dictionary<string, string> f)
        {
            string id = Get(f, "comment_id"), design = Get(f, "design_uid");
            var c = OwnComment(user, id, design);
            if (c == null) return Reply(0, "comment_id", id, "msg", "Comment not found");
            comments.Remove(c);
            Dictionary<string, string> d;
            if (designs.TryGetValue(design, out d)) d["Comments"] = comments.Count(x => x["DesignUID"] == design).ToString();
            return Reply(1, "design_uid", design, "comment_id", id);
        }

        // Its author changes a comment's text; the names that the edit adds join those it named (the game sends a name once).
        Dictionary<string, object> UpdateComment(User user, Dictionary<string, string> f)
        {
            string id = Get(f, "comment_id");
            var c = OwnComment(user, id);
            if (c == null) return Reply(0, "comment_id", id, "msg", "Comment not found");
            c["Text"] = Get(f, "updated_text");
            c["mentions"] = string.Join("[{}]", Names(c).Concat(Names(f)).Distinct());
            return Reply(1, "comment_id", id, "updated_text", c["Text"], "design_id", c["DesignUID"]);
        }

        // A user's rate of a comment on a design (the message centre sends its group's target, "design" or "design:comment"); the
        // comment's likes and dislikes count the rates.
        Dictionary<string, object> RateComment(User user, Dictionary<string, string> f)
        {
            string id = Get(f, "CommentUID"), design = Get(f, "DesignUID");
            var c = comments.FirstOrDefault(x => x["CommentUID"] == id && x["DesignUID"] == design.Split(':')[0]);
            int rate;
            if (c == null || !int.TryParse(Get(f, "MyRate"), out rate) || rate < -1 || rate > 1) return Fail("Comment not found");
            Dictionary<int, int> rates;
            if (!commentRates.TryGetValue(id, out rates)) commentRates[id] = rates = new Dictionary<int, int>();
            rates[user.id] = rate;
            c["Likes"] = rates.Values.Count(r => r == 1).ToString();
            c["Dislikes"] = rates.Values.Count(r => r == -1).ToString();
            return Reply(1, "DesignUID", design, "CommentUID", id);
        }

        // The asking user's rate of a comment, as the comment lists give it.
        string RateOf(Dictionary<string, string> c, User user)
        {
            Dictionary<int, int> rates;
            int rate;
            return user != null && commentRates.TryGetValue(c["CommentUID"], out rates) && rates.TryGetValue(user.id, out rate) ? rate.ToString() : "0";
        }

        UserTODOTask Progress(User user, int taskId)
        {
            UserTODOTask t;
            if (!userTODOTasks.TryGetValue(user.id + ":" + taskId, out t)) userTODOTasks[user.id + ":" + taskId] = t = new UserTODOTask { updatedAt = Now };
            return t;
        }

        TODOTask KnownTask(Dictionary<string, string> f, string key)
        {
            int id;
            return int.TryParse(Get(f, key), out id) ? todoTasks.FirstOrDefault(t => t.id == id) : null;
        }

        Dictionary<string, object> IncrementTODOTask(User user, Dictionary<string, string> f)
        {
            var task = KnownTask(f, "TODOTaskId");
            int by;
            if (task == null || !int.TryParse(Get(f, "incrementBy"), out by)) return Fail("Task not found");
            var p = Progress(user, task.id);
            p.progress = task.cumulative ? p.progress + by : Math.Max(p.progress, by);
            p.updatedAt = Now;
            return Reply(1, "progress", p.progress);
        }

        // The reward is collected once, when the task's target is reached.
        Dictionary<string, object> CompleteTODOTask(User user, Dictionary<string, string> f)
        {
            var task = KnownTask(f, "TODOTaskId");
            if (task == null) return Fail("Task not found");
            var p = Progress(user, task.id);
            if (p.done) return Fail("Task already completed");
            if (task.iValue > 0 && p.progress < task.iValue) return Fail("Task not finished");
            p.done = true;
            p.updatedAt = Now;
            user.points += task.points;
            return Reply(1);
        }

        // The tasks of the day, each with the user's progress; they run until midnight UTC.
        Dictionary<string, object> RefreshTODOTasks(User user)
        {
            if (todoTasks.Count(t => !t.onboarding) == 0) return Fail("No tasks");
            var left = (DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
            var rows = todoTasks.Where(t => !t.onboarding).Select(t => { var p = Progress(user, t.id); return new Dictionary<string, object> {
                { "todo_task_id", t.id.ToString() }, { "title", t.title }, { "objective", t.objective }, { "points", t.points.ToString() },
                { "i_value", t.iValue > 0 ? t.iValue.ToString() : null }, { "s_value", null }, { "progress", p.progress.ToString() },
                { "cumulative", t.cumulative ? "t" : "f" }, { "parent_id", null }, { "done", p.done ? "t" : "f" }, { "icon_type", "" },
                { "time_remaining", left } }; }).ToArray();
            return Reply(1, "tasks", rows);
        }

        Dictionary<string, object> SyncUserTODOTask(User user, Dictionary<string, string> f)
        {
            var task = KnownTask(f, "taskId");
            int progress;
            if (task == null || !int.TryParse(Get(f, "progress"), out progress)) return Fail("Task not found");
            var p = Progress(user, task.id);
            p.progress = progress;
            p.done = Get(f, "done") == "True";
            p.updatedAt = Get(f, "updatedAt", Now);
            return Reply(1, "taskId", task.id.ToString());
        }

        // Hero part meshes of the asked type, added before with AddMesh; with none the slot gets the reply without meshes.
        Dictionary<string, object> HeroSlotMeshes(Dictionary<string, string> f)
        {
            var type = Get(f, "meshType");
            var rows = MeshRows(string.Join(",", meshes.Values.Where(m => m["type"] == type).Select(m => m["MeshUID"])));
            if ((int)rows["result"] != 1) return Reply(1, "meshType", type);
            return Reply(1, "meshType", type, "meshesFound", new Dictionary<string, object> { { "meshes", rows["meshes"] } });
        }
    }
}
