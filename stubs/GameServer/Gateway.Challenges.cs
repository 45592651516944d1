// Plain stand-in of the game's server, continued: the server's own challenges (the training lab's, the daily
// ones and the curriculum path) with their quizzes, its own TODO and onboarding tasks, and each user's progress
// on them (challenge results, also those kept offline and synced later, ratings, quiz answers, onboarding step, videos watched),
// the challenges and games that users share with the users whom they follow, and each user's waiting missions, answered from what was sent before.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public sealed partial class Gateway
    {
        sealed class OwnChallenge
        {
            public int id, location, type, module = 1, rewardType, points; public string title, description;
        }

        sealed class QuizAnswer { public int id, question, tokens; public string challenge, text, reply; public bool correct, required; }

        static readonly HashSet<string> ChallengeMethods = new HashSet<string> { "GetUserChallengeInfo", "GetPathChallenges",
            "RateChallenge", "SearchCustomChallenges", "GetCustomChallenge", "GetAdvancedChallengeTags", "GetQuizData", "SubmitQuizAnswer",
            "UserPlayedVideo", "SetOnboardingStep", "GetOnboardingTasks", "CompleteOnboardingTasks", "SyncUserChallenge",
            "GetFavouriteUsers", "SendChallengeToUser", "UpdateWaitingMissions" };

        // The server's challenges by the map location (ChallengeManager.ChallengeLocation) that lists them; the
        // training lab's are bundled with the game too (Resources/challenges), the curriculum path's are sent.
        static readonly OwnChallenge[] OwnChallenges = {
            new OwnChallenge { id = 1, location = 0, type = 0, title = "Stack it up", description = "Build a tower", points = 20 },
            new OwnChallenge { id = 2, location = 0, type = 0, title = "Colour it in", description = "Paint your tower", points = 20 },
            new OwnChallenge { id = 3, location = 2, type = 2, title = "Daily build", description = "Make a bridge", points = 30 },
            new OwnChallenge { id = 4, location = 1, type = 1, title = "Path: a house", description = "Build a house with a door", points = 40 },
            new OwnChallenge { id = 5, location = 2, type = 7, title = "Shapes quiz", description = "What do you know about shapes?", points = 10 },
            new OwnChallenge { id = 6, location = 2, type = 11, title = "Points game", description = "Score three to win", points = 10 },
        };

        // The quiz of challenge 5: each row one answer of a question.
        static readonly QuizAnswer[] Quiz = {
            new QuizAnswer { id = 1, question = 1, challenge = "5", text = "A cube", reply = "Yes: six square faces", correct = true, required = true, tokens = 5 },
            new QuizAnswer { id = 2, question = 1, challenge = "5", text = "A sphere", reply = "No: a sphere has no faces", required = true, tokens = 5 },
            new QuizAnswer { id = 3, question = 2, challenge = "5", text = "Three", reply = "No: that is a triangle", required = true, tokens = 5 },
            new QuizAnswer { id = 4, question = 2, challenge = "5", text = "Four", reply = "Yes: four equal sides", correct = true, required = true, tokens = 5 },
        };
        static readonly string[] Questions = { "Which shape has six square faces?", "How many sides has a square?" };

        bool ownTODOTasksAdded;

        readonly Dictionary<string, string> ratings = new Dictionary<string, string>();
        readonly HashSet<string> quizAnswered = new HashSet<string>(), videosPlayed = new HashSet<string>(), onboardingDone = new HashSet<string>();
        readonly Dictionary<int, string> onboardingSteps = new Dictionary<int, string>();
        int onboardingFromUser, onboardingCharacterId, onboardingPracticeChallengeId;
        // Challenges and games shared with a user: id (from 900000), challenge_id, type (of the notifications), title, from_id, from_name, to_id, date.
        readonly List<Dictionary<string, string>> shares = new List<Dictionary<string, string>>();
        // user id -> the waiting missions (challenge ids joined with commas) as the game last sent them.
        readonly Dictionary<int, string> waitingMissions = new Dictionary<int, string>();

        /// <summary>
        /// The server's onboarding (off until set, as the login's Onboarding block names its guide and practice challenge):
        /// each account made from now on is sent through the game's onboarding phases, guided by the character of the
        /// server's list (its id) and practising on the challenge given, until it reports the last phase (Unlocked).
        /// </summary>
        public void SetOnboarding(int characterId, int practiceChallengeId)
        {
            onboardingFromUser = users.Count + 1;
            onboardingCharacterId = characterId;
            onboardingPracticeChallengeId = practiceChallengeId;
        }

        Dictionary<string, object> Challenges(string method, Dictionary<string, string> f)
        {
            AddOwnTODOTasks();
            var user = Authenticated(f);
            if (user == null) return Reply(-1, "msg", "Invalid token");
            switch (method)
            {
                case "GetUserChallengeInfo": return UserChallengeInfo(user, Get(f, "challengeType"));
                case "GetPathChallenges": return PathChallenges(user, Get(f, "language", "en"));
                case "RateChallenge": return RateChallenge(user, f);
                case "SearchCustomChallenges": return SearchCustomChallenges(f);
                case "GetCustomChallenge":
                    var c = challenges.FirstOrDefault(x => x["id"] == Get(f, "challengeId"));
                    if (c == null) return Fail("Challenge not found");
                    var row = ChallengeRow(c, user);
                    return Reply(1, "challenge", new[] { IsGame(c["challenge_type"]) ? GameRow(row) : row });
                case "GetAdvancedChallengeTags":
                    var tags = challenges.Where(x => x["challenge_type"] == "5" && designs.ContainsKey(x["design_uid"]))
                        .SelectMany(x => Get(designs[x["design_uid"]], "Tags").Split(';')).Where(t => t != "").Distinct()
                        .Select(t => new Dictionary<string, object> { { "tag_text", t } }).ToArray();
                    return tags.Length == 0 ? Fail("No tags") : Reply(1, "tags", tags);
                case "GetQuizData": return QuizData(user, Get(f, "challengeID"));
                case "SubmitQuizAnswer": return SubmitQuizAnswer(user, f);
                // A result kept on the machine while offline, sent once online again.
                case "SyncUserChallenge":
                    userChallenges[user.id + ":" + Get(f, "challengeId")] = UserChallenge(user, Get(f, "challengeId"), Get(f, "designUid"), Get(f, "status"), Get(f, "score"),
                        Get(f, "status") == "complete", Get(f, "updatedAt"), "");
                    return Reply(1, "challengeId", Get(f, "challengeId"), "designUid", Get(f, "designUid"));
                case "UserPlayedVideo": videosPlayed.Add(user.id + ":" + Get(f, "videoType") + ":" + Get(f, "videoID")); return Reply(1);
                case "SetOnboardingStep": onboardingSteps[user.id] = Get(f, "step"); return Reply(1);
                case "GetFavouriteUsers": return FavouriteUsers(user, f);
                case "SendChallengeToUser": return SendChallengeToUser(user, f);
                case "UpdateWaitingMissions": waitingMissions[user.id] = Get(f, "waiting_missions"); return Reply(1);
                case "GetOnboardingTasks":
                    return Reply(1, "tasks", todoTasks.Where(t => t.onboarding).Select(t => new Dictionary<string, object> { { "id", t.id.ToString() }, { "title", t.title },
                        { "objective", t.objective }, { "points", t.points.ToString() }, { "onboarding", "t" }, { "i_value", null }, { "s_value", null },
                        { "parent_id", null }, { "cumulative", "f" }, { "icon_type", "" } }).ToArray());
                default:
                    onboardingDone.Add(user.id.ToString());
                    return Reply(1, "todo_tasks", TODORows(user));
            }
        }

        /// <summary>The points that the server's records hold for an account.</summary>
        public int PointsOf(string username) { return users.First(u => string.Equals(u.name, username, StringComparison.OrdinalIgnoreCase)).points; }
        public int TokensOf(string username) { return users.First(u => string.Equals(u.name, username, StringComparison.OrdinalIgnoreCase)).tokens; }

        /// <summary>Whether the user watched the video (type and id as the game sends them).</summary>
        public bool PlayedVideo(int userId, string videoType, string videoId) { return videosPlayed.Contains(userId + ":" + videoType + ":" + videoId); }

        // The login's task fields: the daily tasks once the onboarding ones are done, else the progress on those.
        void AddLoginTasks(User user, Dictionary<string, object> reply)
        {
            bool done = onboardingDone.Contains(user.id.ToString());
            reply["finished_onboarding_tasks"] = done ? "t" : "f";
            reply["todo_tasks"] = done ? TODORows(user) : todoTasks.Where(t => t.onboarding).Select(t => { var p = Progress(user, t.id); return new Dictionary<string, object> {
                { "todo_task_id", t.id.ToString() }, { "progress", p.progress.ToString() }, { "done", p.done ? "t" : "f" }, { "updated_at", p.updatedAt } }; }).ToArray();
            // An account onboarded (made since the server's onboarding was set) starts at the first phase, 0, and is
            // done at the last, 9 (Unlocked).
            string step;
            bool onboarding = onboardingFromUser > 0 && user.id >= onboardingFromUser;
            if (onboardingSteps.TryGetValue(user.id, out step) || onboarding) reply["onboarding_step"] = step ?? "0";
            if (onboarding) reply["Onboarding"] = new Dictionary<string, object> { { "Active", step == "9" ? "f" : "t" },
                { "CharacterId", onboardingCharacterId.ToString() }, { "PracticeChallengeId", onboardingPracticeChallengeId.ToString() } };
        }

        // The server's own tasks: those of the first days (onboarding, bundled with the game too), then the daily ones.
        object TODORows(User user)
        {
            return RefreshTODOTasks(user)["tasks"];
        }

        void AddOwnTODOTasks()
        {
            if (ownTODOTasksAdded) return;
            ownTODOTasksAdded = true;
            todoTasks.Add(new TODOTask { id = 201, title = "Enter the training lab", objective = "EnterTrainingLab", points = 10, onboarding = true });
            AddTODOTask(101, "Visit the training lab", "EnterTrainingLab", 10, 0, false);
            AddTODOTask(102, "Complete a challenge", "CompleteChallenge", 20, 0, false);
            AddTODOTask(103, "Watch a video", "WatchVideo", 10, 0, false);
        }

        Dictionary<string, string> Progress(User user, OwnChallenge c)
        {
            Dictionary<string, string> uc;
            return userChallenges.TryGetValue(user.id + ":" + c.id, out uc) ? uc : null;
        }

        Dictionary<string, object> UserChallengeInfo(User user, string location)
        {
            var rows = OwnChallenges.Where(c => c.location.ToString() == location && Progress(user, c) != null).Select(c => { var uc = Progress(user, c);
                return new Dictionary<string, object> { { "challenges_id", c.id.ToString() }, { "design_uid", uc["user_design_uid"] }, { "status", uc["status"] },
                    { "best_time_ms", null }, { "created_at", uc["uc_updated_at"] }, { "updated_at", uc["uc_updated_at"] } }; }).ToArray();
            // An empty list is left out: the game reads an empty JSON array as no rows of any kind.
            return rows.Length == 0 ? Reply(1, "challengeType", location) : Reply(1, "challengeType", location, "userChallenges", rows);
        }

        static Dictionary<string, object> OwnRow(OwnChallenge c)
        {
            return new Dictionary<string, object> { { "id", c.id.ToString() }, { "challenge_type", c.type.ToString() }, { "title", c.title }, { "english_title", c.title },
                { "description", c.description }, { "sub_title", "" }, { "module", c.module.ToString() }, { "reward_type", c.rewardType.ToString() },
                { "reward_value", c.points.ToString() }, { "design_uid", null } };
        }

        // The curriculum path (curriculum 0), each challenge with the user's result on it.
        Dictionary<string, object> PathChallenges(User user, string language)
        {
            var rows = OwnChallenges.Where(c => c.location == 1).Select(c => {
                var row = OwnRow(c);
                var uc = Progress(user, c);
                row["status"] = uc == null ? null : uc["status"];
                row["user_design_uid"] = uc == null ? null : uc["user_design_uid"];
                row["uc_created_at"] = row["uc_updated_at"] = uc == null ? null : uc["uc_updated_at"];
                row["is_complete"] = uc == null ? "f" : uc["is_complete"];
                return row; }).ToArray();
            return Reply(1, "curriculum", "0", "language", language.Substring(0, 2), "challenges", rows);
        }

        Dictionary<string, object> ChallengeRow(Dictionary<string, string> c, User user)
        {
            var row = c.ToDictionary(p => p.Key, p => (object)p.Value);
            var stars = ratings.Where(r => r.Key.EndsWith(":" + c["id"], StringComparison.Ordinal)).Select(r => int.Parse(r.Value)).ToList();
            row["rate_count"] = stars.Count.ToString();
            row["rate_sum"] = stars.Sum().ToString();
            string mine;
            row["my_rating"] = ratings.TryGetValue(user.id + ":" + c["id"], out mine) ? mine : "-1";
            // The user's own best time on it (a maze's), none yet being -1; the five best times of all users.
            Dictionary<string, string> uc;
            row["my_best_time"] = userChallenges.TryGetValue(user.id + ":" + c["id"], out uc) && uc["best_time_ms"] != "" ? uc["best_time_ms"] : "-1";
            var best = userChallenges.Values.Where(u => u["challenge_id"] == c["id"] && u["best_time_ms"] != "").OrderBy(u => int.Parse(u["best_time_ms"])).Take(5)
                .Select(u => new Dictionary<string, object> { { "username", u["username"] }, { "best_time_ms", u["best_time_ms"] } }).ToArray();
            if (best.Length > 0) row["bestTimes"] = best;
            return row;
        }

        Dictionary<string, object> RateChallenge(User user, Dictionary<string, string> f)
        {
            int stars;
            var id = Get(f, "challengeId");
            if (!challenges.Any(c => c["id"] == id) || !int.TryParse(Get(f, "stars"), out stars) || stars < 1 || stars > 5) return Fail("Challenge not found");
            ratings[user.id + ":" + id] = stars.ToString();
            return Reply(1, "challengeId", id);
        }

        // Challenges made by users (AddUserChallenge) of the asked type, by title words and author, newest first; the
        // scope "teacher" (the mission maker's list) only those shared with the user (SendChallengeToUser).
        Dictionary<string, object> SearchCustomChallenges(Dictionary<string, string> f)
        {
            var user = Authenticated(f);
            var words = Get(f, "keywords").ToLowerInvariant();
            int offset; int.TryParse(Get(f, "offset", "0"), out offset);
            int limit; if (!int.TryParse(Get(f, "limit"), out limit) || limit <= 0) limit = int.MaxValue;
            var rows = challenges.Where(c => c["challenge_type"] == Get(f, "challengeType") && c["title"].ToLowerInvariant().Contains(words)
                    && (Get(f, "authorId") == "" || c["author_id"] == Get(f, "authorId"))
                    && (Get(f, "scope") != "teacher" || SharesTo(user).Any(s => s["challenge_id"] == c["id"])))
                .Reverse().Skip(offset).Take(limit).Select(c => ChallengeRow(c, user)).ToArray();
            // The reply names the list that it fills by the server's own numbers: 5 the game browser's mazes (and game kit
            // games), 12 the pro training room, 13 the video room, 0 the challenge gallery.
            var sent = Get(f, "challengeType");
            var list = IsGame(sent) ? "5" : sent == "5" ? "12" : sent == "4" ? "13" : "0";
            if (list == "5") foreach (var r in rows) GameRow(r);
            return rows.Length == 0 ? Reply(0, "challengeType", list, "offset", offset.ToString()) : Reply(1, "challengeType", list, "offset", offset.ToString(), "challenges", rows);
        }

        // The game browser's challenge types: a maze (3) and a game kit game (11).
        static bool IsGame(string challengeType) => challengeType == "3" || challengeType == "11";

        // A game's row (the game browser's maze or game kit game) carries its design as well (its own fields stand).
        Dictionary<string, object> GameRow(Dictionary<string, object> r)
        {
            Dictionary<string, string> d;
            if (designs.TryGetValue((string)r["design_uid"], out d)) foreach (var p in Row(d)) r.TryAdd(p.Key, p.Value);
            return r;
        }

        Dictionary<string, object> QuizData(User user, string challenge)
        {
            var rows = Quiz.Where(a => a.challenge == challenge).Select(a => new Dictionary<string, object> { { "quiz_question_id", a.question.ToString() },
                { "question", Questions[a.question - 1] }, { "is_required", a.required ? "t" : "f" }, { "answered", quizAnswered.Contains(user.id + ":" + a.question) ? "t" : "f" },
                { "tokens", a.tokens.ToString() }, { "quiz_answer_id", a.id.ToString() }, { "answer", a.text }, { "reply", a.reply }, { "is_correct", a.correct ? "t" : "f" } }).ToArray();
            return rows.Length == 0 ? Fail("No quiz") : Reply(1, "quiz", rows);
        }

        // A right answer marks its question answered; the tokens won are the game's to award at the quiz's end (AwardTokens).
        Dictionary<string, object> SubmitQuizAnswer(User user, Dictionary<string, string> f)
        {
            var a = Quiz.FirstOrDefault(x => x.id.ToString() == Get(f, "answerID") && x.question.ToString() == Get(f, "questionID"));
            if (a == null) return Fail("Answer not found");
            if (a.correct) quizAnswered.Add(user.id + ":" + a.question);
            return Reply(1, "reply", a.reply, "is_correct", a.correct ? "t" : "f");
        }

        // The users whom the user follows (FollowUser), as many as asked.
        Dictionary<string, object> FavouriteUsers(User user, Dictionary<string, string> f)
        {
            int limit; if (!int.TryParse(Get(f, "limit"), out limit) || limit <= 0) limit = int.MaxValue;
            var rows = users.Where(u => Of(follows, user).Contains(u.id.ToString())).Take(limit)
                .Select(u => new Dictionary<string, object> { { "id", u.id.ToString() }, { "username", u.name }, { "picture_url", "" } }).ToArray();
            return Reply(1, "users", rows);
        }

        // A challenge made by a user, shared with a user named by id or by name: the recipient finds it in the message centre and as
        // a banner; a game (the game browser's maze or game kit game) as a game share.
        Dictionary<string, object> SendChallengeToUser(User user, Dictionary<string, string> f)
        {
            var to = f.ContainsKey("recipientId") ? users.FirstOrDefault(u => u.id.ToString() == Get(f, "recipientId"))
                : users.FirstOrDefault(u => string.Equals(u.name, Get(f, "recipientName"), StringComparison.OrdinalIgnoreCase));
            if (to == null) return Fail("User not found");
            var c = challenges.FirstOrDefault(x => x["id"] == Get(f, "challengeId"));
            if (c == null) return Fail("Challenge not found");
            shares.Add(new Dictionary<string, string> { { "id", (900000 + shares.Count).ToString() }, { "challenge_id", c["id"] },
                { "type", IsGame(c["challenge_type"]) ? "game_share" : "challenge_share" }, { "title", c["title"] },
                { "from_id", user.id.ToString() }, { "from_name", user.name }, { "to_id", to.id.ToString() }, { "date", Now } });
            return Reply(1, "challengeId", c["id"]);
        }

        IEnumerable<Dictionary<string, string>> SharesTo(User user) { return shares.Where(s => s["to_id"] == user.id.ToString()); }

        // One message centre group a challenge shared with the user, named after its newest sharer; its id is the newest share's.
        IEnumerable<Dictionary<string, object>> ShareGroups(User user)
        {
            return SharesTo(user).GroupBy(s => s["challenge_id"]).Select(g => g.Last()).Select(s => new Dictionary<string, object> { { "id", s["id"] },
                { "type_of", s["type"] }, { "group_num", "0" }, { "target_id", s["challenge_id"] }, { "param1", s["from_name"] }, { "param2", s["title"] },
                { "count", SharesTo(user).Count(x => x["challenge_id"] == s["challenge_id"]).ToString() }, { "points", null }, { "tokens", null },
                { "read", Of(readNotifications, user).Contains(s["id"]) ? "t" : "f" }, { "updated_at", s["date"] } });
        }

        // A share group's items: each share of the challenge with the user, in the order sent.
        Dictionary<string, object> ShareGroupInfo(User user, string type, string target, int offset, int limit)
        {
            var rows = SharesTo(user).Where(s => s["type"] == type && s["challenge_id"] == target).Skip(offset).Take(limit).Select(s => new Dictionary<string, object> {
                { "id", s["id"] }, { "user_id", s["from_id"] }, { "username", s["from_name"] }, { "picture_url", "" }, { "challenge_name", s["title"] },
                { "created_at", s["date"] } }).ToArray();
            return rows.Length == 0 ? Reply(0, "groupType", type, "targetId", target, "startIdx", offset.ToString())
                : Reply(1, "groupType", type, "targetId", target, "startIdx", offset.ToString(), "info", rows);
        }

        // A banner for each share with the user, until closed: its message is the challenge's id (the game's target), its argument the title.
        IEnumerable<Dictionary<string, object>> ShareNotifications(User user)
        {
            return SharesTo(user).Where(s => !Of(closedInApp, user).Contains(s["id"])).Select(s => new Dictionary<string, object> { { "id", s["id"] },
                { "type_of", s["type"] }, { "image_url", "" }, { "text", "<arg> shared <arg2> with you" }, { "text_argument", s["from_name"] }, { "design_uid", "" },
                { "message", s["challenge_id"] }, { "message_argument", s["title"] }, { "message_argument_2", "" }, { "tokens", "0" }, { "is_localized", "f" } });
        }

        // The login's waiting missions, as the game last sent them (none left out: the game reads an empty one as a bad number).
        void AddWaitingMissions(User user, Dictionary<string, object> reply)
        {
            string waiting;
            if (waitingMissions.TryGetValue(user.id, out waiting) && waiting != "") reply["waiting_missions"] = waiting;
        }
    }
}
