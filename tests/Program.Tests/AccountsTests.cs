using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The account jobs through the game's own networking: SocialManager builds the form and posts it
    /// (PerformQuery) to the server stand-in, the reply is parsed on a thread into a ReplyToProcess and,
    /// once the start scene is up (ReferenceManagerStart), handed to the receiver's HandleReplies.
    /// The web pipe helper (a Windows program) is switched off, as the registry's DisableWebPipe
    /// does, so requests go out through WWW.
    /// </summary>
    public class AccountsTests
    {
        /// <summary>Steps frames, giving the network time, until the condition holds or 15 s pass.</summary>
        // Steps frames of 1/60 s until the condition holds, for at least 15 s of the clock (the server's replies) and
        // 1,800 frames (30 s of game time: the game's own timed waits, however slow each frame is).
        internal static bool RunUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            for (int frames = 0; clock.Elapsed.TotalSeconds < 15 || frames < 1800; frames++)
            {
                if (condition()) return true;
                Engine.Step();
                Thread.Sleep(5);
            }
            return condition();
        }

        /// <summary>The game started again on the same machine (its data folder kept): the saved login logs the user in.</summary>
        internal static void StartAgain(GameServer.Server server)
        {
            var root = Application.dataRoot;
            Engine.Reset();
            Application.dataRoot = root;
            Player.Program.Start(server.Address);
            Assert.True(RunUntil(() => SocialManager.Instance.m_bIsLoggedIn && !LoginManager.Instance.inLoginProcess));
        }

        /// <summary>Starts the game against the server and makes an account there through the game.</summary>
        internal static SocialManager StartWithAccount(GameServer.Server server, string username, string password)
        {
            Engine.Reset();
            Player.Program.Start(server.Address);
            // Replies reach their receivers once the game has loaded its start scene.
            Assert.True(RunUntil(() => ReferenceManagerStart.Instance != null && LoginManager.Instance.inLoginProcess));
            var sm = SocialManager.Instance;
            sm.CreateAccountWithUsername(username, password, LoginManager.Instance.gameObject);
            Assert.True(RunUntil(() => server.Gateway.Received.Contains("CreateAccountWithUsername") && !sm.m_bLoggingInOutInProgress));
            // The user logs out, as the settings' log-out button does.
            LoginManager.Instance.LogOut();
            Assert.True(RunUntil(() => !sm.m_bIsLoggedIn && sm.m_nUserID == 0 && !sm.m_bLoggingInOutInProgress));
            return sm;
        }

        [Fact]
        public void CreatedAccountLogsInAndTakesTheServersSession()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartWithAccount(server, "AccountsTester", "secret1");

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
            using (var server = new GameServer.Server().Start())
            {
                Engine.Reset();
                Player.Program.Start(server.Address);
                Assert.True(RunUntil(() => ReferenceManagerStart.Instance != null && LoginManager.Instance.inLoginProcess));
                // The account was made on another device.
                server.Gateway.Handle(new System.Collections.Generic.Dictionary<string, string> { ["method"] = "CreateAccountWithUsername", ["username"] = "AccountsTester2", ["password"] = "secret2" });
                var login = LoginManager.Instance;
                var sm = SocialManager.Instance;

                login.existingUsernameInputStep1[login.visibleIdx].value = "AccountsTester2";
                login.passwordStep1Input[login.visibleIdx].value = "not the password";
                login.OnLoginButtonPressed();

                Assert.True(RunUntil(() => server.Gateway.Received.Contains("LoginUser") && !sm.m_bLoggingInOutInProgress));
                Assert.Equal(0, sm.m_nUserID);
                Assert.False(sm.m_bIsLoggedIn);
                Assert.True(login.inLoginProcess);
                Assert.Empty(PlayerTests.EditorPanelsShown());
            }
        }

        [Fact]
        public void OfflineUserSyncedIntoAnAccountOfThisMachineKeepsTheHeroPicked()
        {
            using (var server = new GameServer.Server().Start())
            {
                // The account, made online on this machine by the new-user flow: its hero, its name and a password at the checkpoint.
                Engine.Reset();
                Application.dataRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "accounts-" + Guid.NewGuid().ToString("N"));
                Player.Program.Start(server.Address);
                Assert.True(RunUntil(() => ReferenceManagerStart.Instance != null && LoginManager.Instance.inLoginProcess));
                var login = LoginManager.Instance;
                var sm = SocialManager.Instance;
                PlayerTests.MakeHeroAndReachTheUsernamePanel(login);
                login.newUsernameInput[login.visibleIdx].value = "SyncTarget";
                login.SubmitNewUsername();
                Assert.True(RunUntil(() => ChallengeManager.CheckpointActive && ChallengeManager.Instance.checkpointDoYouUse.activeSelf));
                ChallengeManager.Instance.ChoosePasswordButtonPressed();
                ChallengeManager.Instance.checkpointPasswordInput[login.visibleIdx].value = "sync-secret";
                ChallengeManager.Instance.CheckpointPasswordSubmit();
                Assert.True(RunUntil(() => login.welcomeUserPanel.activeSelf && login.welcomeUserNextButton[login.visibleIdx].gameObject.activeInHierarchy));
                login.welcomeUserNextButton[login.visibleIdx].OnClick();
                Assert.True(RunUntil(() => sm.m_bIsLoggedIn && !login.inLoginProcess && DesignManager.Instance.GetUserHero() != null && DesignManager.Instance.GetUserHero().isSynced));
                login.LogOut();
                Assert.True(RunUntil(() => !sm.m_bIsLoggedIn && login.inLoginProcess));

                // The server out of reach (this machine's hosts send its address nowhere): a new user is made offline.
                Engine.Hosts["127.0.0.1"] = "http://127.0.0.1:9";
                Assert.True(PlayerTests.Steps(() => !sm.m_bIsConnectedToInternet, 3000)); // the connection test runs every few seconds
                PlayerTests.NewUserOffline(login, "OfflineSyncer");

                // The server back: the settings' sync button; the user has an account, and gives its name and password.
                Engine.Hosts.Remove("127.0.0.1");
                Assert.True(PlayerTests.Steps(() => sm.connectionAvailable, 3000));
                UserSettings.Instance.SyncButtonPressed();
                var popup = PopupManager.Instance.currentSyncUserPopup;
                Assert.True(RunUntil(() => !popup.loadingPanel.activeSelf && popup.doYouHaveAccountPanel.activeSelf));
                popup.HaveAccountButtonPressed();
                Assert.True(popup.loginToUserPanel.activeSelf);
                popup.usernameInput.value = "SyncTarget";
                popup.passwordInput.value = "sync-secret";
                popup.SubmitSyncCredentials();

                // Logged in to the account, with the offline user's hero beside its own: both show, each dressed from its design
                // (its body model takes the hero's look), and the user picks the right-hand one.
                Assert.True(RunUntil(() => popup.multiHeroPanel.activeSelf && popup.heroes.Take(2).All(h => h.GetComponentInChildren<HeroPart>() != null)));
                for (int i = 0; i < 5; i++) Engine.Step();
                popup.ChoseRightHero();
                for (int i = 0; i < 5; i++) Engine.Step();
                popup.HeroChoiceComplete();
                Assert.True(RunUntil(() => !sm.syncInProgress && popup.successPanel.activeSelf));
                Assert.Equal("SyncTarget", sm.m_sUsername);
                Assert.Single(DesignManager.Instance.ownedDesigns.Values, d => d.designType == EnuDesignType.Hero && !d.isDeleted);
            }
        }

        [Fact]
        public void RecordedScreensAreSentToTheServerWhenTheRecorderStops()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartWithAccount(server, "AccountsTester3", "secret3");
                sm.m_sPassword = sm.GetMd5Hash("secret3");
                sm.LoginUser("AccountsTester3", LoginManager.Instance.gameObject, null, "secret3");
                Assert.True(RunUntil(() => sm.m_nUserID != 0));

                ActivityRecorder.Instance.StartScreenChangeRecorder(sm.m_nUserID);
                ActivityRecorder.SetScreen("Gallery");
                ActivityRecorder.Instance.StopScreenChangeRecorder();

                Assert.True(RunUntil(() => server.Gateway.Received.Contains("SendScreenData")));
            }
        }

        [Fact]
        public void ChallengeCachedOnAPathIsReadBackByTheLocalChallengeList()
        {
            using (var server = new GameServer.Server().Start())
            {
                Engine.Reset();
                Player.Program.Start(server.Address);
                MakerAssets.Instance.SetPaths(false);

                var challenge = new Challenge { id = 4242, challengeType = Challenge.ChallengeType.curriculum, module = EnuDesignType.Voxel, title = "Bridge", curriculumLevel = 3 };
                challenge.Save("en", 7);

                var read = MakerAssets.Instance.GetChallenges((int)Challenge.ChallengeType.curriculum, 7).Single(c => c.id == 4242);
                Assert.Equal("Bridge", read.title);
                Assert.Equal(EnuDesignType.Voxel, read.module);
                Assert.Equal(3, read.curriculumLevel);
            }
        }
    }
}
