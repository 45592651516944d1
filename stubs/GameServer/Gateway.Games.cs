// Plain stand-in of the game's server, continued: the completions a user has reached (made a maze, seen
// the users' challenges, edited a game), kept per user as sent and told back at login.
using System.Collections.Generic;

namespace GameServer
{
    public sealed partial class Gateway
    {
        static readonly HashSet<string> GameMethods = new HashSet<string> { "AddUserCompletionByName" };

        // The login reply's key that each completion sets; the others are only kept.
        static readonly Dictionary<string, string> CompletionKeys = new Dictionary<string, string> {
            { "has_made_maze", "hasMadeMaze" }, { "seen_custom_challenges", "hasSeenUserChallenges" } };

        // "user id:completion name" of each completion reached.
        readonly HashSet<string> completions = new HashSet<string>();

        Dictionary<string, object> AddCompletion(Dictionary<string, string> f)
        {
            var user = Authenticated(f);
            if (user == null) return Reply(-1, "msg", "Invalid token");
            completions.Add(user.id + ":" + Get(f, "completionName"));
            return Reply(1);
        }

        void AddCompletions(User user, Dictionary<string, object> reply)
        {
            foreach (var c in CompletionKeys)
                if (completions.Contains(user.id + ":" + c.Key)) reply[c.Value] = 1;
        }
    }
}
