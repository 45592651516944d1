using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The account jobs through the game's own networking: SocialManager builds the form and posts it
    /// (PerformQuery) to the server stand-in, the reply is parsed on a thread into a ReplyToProcess and,
    /// once the start scene is up (ReferenceManagerStart), handed to the receiver's HandleReplies.
    /// </summary>
    public class AccountsTests
    {
        /// <summary>Steps frames, giving the network time, until the condition holds or 15 s pass.</summary>
        private static bool RunUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 15)
            {
                if (condition()) return true;
                Engine.Step();
                Thread.Sleep(5);
            }
            return condition();
        }

        [Fact]
        public void CreatedAccountLogsInAndTakesTheServersSession()
        {
            Engine.Reset();
            using (var server = new GameServer.Server().Start())
            {
                Player.Program.Start(server.Address);
                new GameObject("ReferenceManagerStart").AddComponent<ReferenceManagerStart>();
                SocialManager.usingWebPipe = false;
                var sm = SocialManager.Instance;

                sm.CreateAccountWithUsername("AccountsTester", "secret1", LoginManager.Instance.gameObject);
                Assert.True(RunUntil(() => server.Gateway.Received.Contains("CreateAccountWithUsername") && !sm.m_bLoggingInOutInProgress));

                sm.m_nUserID = 0;
                sm.m_sSessionToken = "";
                sm.m_sPassword = sm.GetMd5Hash("secret1");
                sm.LoginUser("AccountsTester", LoginManager.Instance.gameObject, null, "secret1");

                Assert.True(RunUntil(() => sm.m_nUserID != 0 && sm.m_sSessionToken != ""));
                Assert.Equal(1, sm.m_nUserID);
                Assert.Contains("LoginUser", server.Gateway.Received);
            }
        }

        [Fact]
        public void WrongPasswordIsRefusedAndLeavesTheUserLoggedOut()
        {
            Engine.Reset();
            using (var server = new GameServer.Server().Start())
            {
                Player.Program.Start(server.Address);
                new GameObject("ReferenceManagerStart").AddComponent<ReferenceManagerStart>();
                SocialManager.usingWebPipe = false;
                var sm = SocialManager.Instance;

                sm.CreateAccountWithUsername("AccountsTester2", "secret2", LoginManager.Instance.gameObject);
                Assert.True(RunUntil(() => server.Gateway.Received.Contains("CreateAccountWithUsername") && !sm.m_bLoggingInOutInProgress));

                sm.m_nUserID = 0;
                sm.m_sSessionToken = "";
                sm.m_bIsLoggedIn = false;
                sm.m_sPassword = sm.GetMd5Hash("not the password");
                sm.LoginUser("AccountsTester2", LoginManager.Instance.gameObject);

                Assert.True(RunUntil(() => server.Gateway.Received.Contains("LoginUser") && !sm.m_bLoggingInOutInProgress));
                Assert.Equal(0, sm.m_nUserID);
                Assert.False(sm.m_bIsLoggedIn);
            }
        }
    }
}
