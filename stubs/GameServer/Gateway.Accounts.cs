// Plain stand-in of the game's server, continued: the account's password (changed by its owner; a reset link
// asked for by name, which this server records instead of mailing) and the check of an account made offline
// before it is synced, answered from the accounts made before.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public sealed partial class Gateway
    {
        static readonly HashSet<string> AccountMethods = new HashSet<string> { "ChangePassword", "SendForgetPasswordLink", "TestOfflineCredentials" };

        /// <summary>Names whose password reset link was asked for, oldest first (this server mails nothing).</summary>
        public readonly List<string> ResetLinksSent = new List<string>();

        User Named(string name) { return users.FirstOrDefault(u => string.Equals(u.name, name, StringComparison.OrdinalIgnoreCase)); }

        Dictionary<string, object> Account(string method, Dictionary<string, string> f)
        {
            switch (method)
            {
                case "ChangePassword":
                    var user = Authenticated(f);
                    if (user == null) return Reply(-1, "msg", "Invalid token");
                    if (Get(f, "newPassword") == "") return Fail("Password missing");
                    // The next login takes the new password's hash.
                    user.passwordMd5 = Md5(Get(f, "newPassword"));
                    return Reply(1);
                case "SendForgetPasswordLink":
                    if (Named(Get(f, "username")) == null) return Fail("User cannot be found");
                    ResetLinksSent.Add(Get(f, "username"));
                    return Reply(1);
                default:
                    // An account made offline: no account of that name here yet may be synced as new; one of that
                    // name takes its own password only.
                    var named = Named(Get(f, "username"));
                    if (named == null) return Reply(0, "msg", "User cannot be found", "startSync", Get(f, "startSync"));
                    var clear = Get(f, "clearPassword");
                    if (Get(f, "password") != named.passwordMd5 && (clear == "" || Md5(clear) != named.passwordMd5)) return Fail("Password incorrect");
                    return Reply(1, "startSync", Get(f, "startSync"));
            }
        }
    }
}
