using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The start as the Player does it: the splash scene's managers built and woken, the game pointed at the
    /// server stand-in, then frames stepped. The game's own flow must reach the server (AppOpen), load the start
    /// scene and show its login screen; the login screen's own handlers then make an account and log in.
    /// </summary>
    public class PlayerTests
    {
        // Steps frames, giving the network time, until the condition holds or the frame budget runs out.
        internal static bool Steps(Func<bool> condition, int frames = 600)
        {
            for (int i = 0; i < frames && !condition(); i++)
            {
                Engine.Step(1f / 30);
                Thread.Sleep(5);
            }
            return condition();
        }

        private static bool LoginScreenShown()
        {
            var login = LoginManager.Instance;
            return login != null && login.inLoginProcess && login.loginOrNewPanel.activeSelf && !login.loginUserPanel.activeSelf;
        }

        // The editors' side panels (the voxel panel holds its tools and the block-size panel) and tab buttons that stand in the hierarchy.
        internal static GameObject[] EditorPanelsShown()
        {
            var refs = ReferenceManagerStart.Instance;
            return new[] { refs.slidePanel3D.gameObject, refs.slidePanelVoxel.gameObject, refs.slidePanelDoodler.gameObject, refs.tabButtonParent }.Where(p => p.activeInHierarchy).ToArray();
        }

        private static void StartGame(GameServer.Server server, Action eachFrame = null)
        {
            Engine.Reset();
            Application.dataRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "player-tests-" + Guid.NewGuid().ToString("N"));
            Player.Program.Start(server.Address);
            Assert.True(Steps(() => { eachFrame?.Invoke(); return LoginScreenShown() && ReferenceManagerStart.Instance != null; }));
        }

        [Fact]
        public void StartReachesTheServerLoadsTheStartSceneAndShowsTheLoginScreen()
        {
            using (var server = new GameServer.Server().Start())
            {
                // Before a login the game logs no exception and no error (such as a reply with no receiver).
                var failures = new System.Collections.Generic.List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception || type == LogType.Error) lock (failures) failures.Add(text); };
                Application.logMessageReceived += log;
                // A fresh machine's first start: at no frame does a welcome panel or its next button stand beside the login-or-new panel (no account made yet).
                bool welcome = false;
                Action watch = () => welcome |= LoginManager.Instance != null && (LoginManager.Instance.welcomeUserPanel.activeInHierarchy
                    || LoginManager.Instance.welcomeUserNextButton[LoginManager.Instance.visibleIdx].gameObject.activeInHierarchy);
                try { StartGame(server, watch); Steps(() => { watch(); return false; }, 60); }
                finally { Application.logMessageReceived -= log; }
                Assert.Empty(failures);
                Assert.False(welcome);
                Assert.Empty(EditorPanelsShown());

                Assert.Contains("AppOpen", server.Gateway.Received);
                Assert.True(SocialManager.IsConnectedToInternet);
                Assert.False(SocialManager.Instance.m_bIsLoggedIn);
                // The screenshot folder lies in the game's data, not in the folder the game runs in.
                Assert.EndsWith(System.IO.Path.Combine("Data", "ScreenshotFolder"), ScreenShot.folder);
                Assert.Empty(System.IO.Directory.GetDirectories(Environment.CurrentDirectory, "Assets*"));
            }
        }

        // The new user's first step: the hero editor opens with the temp hero, and its finish button leads on to the name.
        internal static void MakeHeroAndReachTheUsernamePanel(LoginManager login)
        {
            login.StartMakeHeroButtonPressed();
            Assert.True(Steps(() => ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero));
            Assert.True(login.EditingTempHero);
            Assert.Empty(EditorPanelsShown());
            HeroEditor.Instance.FinishButtonPressed();
            Assert.True(Steps(() => login.usernamePanel.activeSelf));
        }

        [Fact]
        public void NewUserMakesAHeroTakesARandomNameAndEndsLoggedIn()
        {
            using (var server = new GameServer.Server().Start())
            {
                StartGame(server);
                var login = LoginManager.Instance;
                var sm = SocialManager.Instance;
                // The checkpoint's "already safe" panel stands hidden with the checkpoint until the checkpoint shows it.
                Assert.False(ChallengeManager.Instance.alreadySafe.activeInHierarchy);

                MakeHeroAndReachTheUsernamePanel(login);

                login.SelectNewUsernameInput();
                login.newUsernameInput[login.visibleIdx].value = "NewHero";
                login.RandomiseName();
                Assert.True(Steps(() => login.newUsernameInput[login.visibleIdx].value.StartsWith("NewHero") && login.newUsernameInput[login.visibleIdx].value != "NewHero"));
                string name = login.newUsernameInput[login.visibleIdx].value;
                login.SubmitNewUsername();

                // The account has no password of its own yet: the checkpoint asks for one.
                Assert.True(Steps(() => ChallengeManager.CheckpointActive && ChallengeManager.Instance.checkpointDoYouUse.activeSelf));
                var checkpoint = ChallengeManager.Instance;
                Assert.False(checkpoint.alreadySafe.activeInHierarchy);
                checkpoint.ChoosePasswordButtonPressed();
                checkpoint.checkpointPasswordInput[login.visibleIdx].value = "hero-secret";
                checkpoint.CheckpointPasswordSubmit();
                // The welcome panel greets the new user; its next button shows in it after a moment, and leads to the challenge screen.
                Assert.True(Steps(() => login.welcomeUserPanel.activeSelf && login.welcomeUserNextButton[login.visibleIdx].gameObject.activeInHierarchy));
                login.welcomeUserNextButton[login.visibleIdx].OnClick();

                Assert.True(Steps(() => sm.m_bIsLoggedIn && !login.inLoginProcess && ChallengeManager.Instance.rootObject.activeSelf));
                Assert.Equal(name, sm.m_sUsername);
                Assert.False(checkpoint.alreadySafe.activeInHierarchy);
                Assert.NotNull(sm.localUserInfo);
                Assert.Contains("CreateAccountWithUsername", server.Gateway.Received);
                Assert.False(ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.activeSelf);
                Assert.Contains("ChangePassword", server.Gateway.Received);

                // The next login takes the password set at the checkpoint.
                int created = sm.m_nUserID;
                login.LogOut();
                Assert.True(Steps(() => !sm.m_bIsLoggedIn && LoginScreenShown()));
                Assert.False(login.welcomeUserNextButton[login.visibleIdx].gameObject.activeInHierarchy);
                login.existingUsernameInputStep1[login.visibleIdx].value = name;
                login.passwordStep1Input[login.visibleIdx].value = "hero-secret";
                login.OnLoginButtonPressed();
                Assert.True(Steps(() => sm.m_bIsLoggedIn && !sm.m_bLoggingInOutInProgress));
                Assert.Equal(created, sm.m_nUserID);

                // The settings change it (the current one typed first); the next login takes the new one.
                UserSettings.Instance.ChangePasswordButtonPopup();
                var popup = UserSettings.Instance.popupPassword;
                Assert.Equal(PopupUserPassword.PopupType.CHANGE, popup.popupType);
                Steps(() => false, 2);
                popup.currentPasswordInput.value = "hero-secret";
                popup.newPasswordInput.value = "changed-secret";
                popup.SubmitPassword();
                Assert.True(Steps(() => UserSettings.Instance.popupPassword == null || !UserSettings.Instance.isWaitingForServerResponse));
                Assert.Equal(2, server.Gateway.Received.FindAll(m => m == "ChangePassword").Count);
                login.LogOut();
                Assert.True(Steps(() => !sm.m_bIsLoggedIn && LoginScreenShown()));
                login.existingUsernameInputStep1[login.visibleIdx].value = name;
                login.passwordStep1Input[login.visibleIdx].value = "changed-secret";
                login.OnLoginButtonPressed();
                Assert.True(Steps(() => sm.m_bIsLoggedIn && !sm.m_bLoggingInOutInProgress));
                // This third login of the session loads the user's designs from the server as the first did, then the
                // login screen's close runs to its end (the top bar).
                Assert.True(Steps(() => !HandleSocialEvents.Instance.isWaitingForOwnedDesigns && HomeMenu.Instance.topBar.activeSelf));
                Assert.Contains(DesignManager.Instance.ownedDesigns.Values, d => d.designType == EnuDesignType.Hero);
            }
        }

        [Fact]
        public void NewUsernameThatIsShortEmptyBadOrTakenIsRefusedWithTheGamesMessage()
        {
            using (var server = new GameServer.Server().Start())
            {
                StartGame(server);
                var login = LoginManager.Instance;
                // Another device made this account before.
                server.Gateway.Handle(new System.Collections.Generic.Dictionary<string, string> { ["method"] = "CreateAccountWithUsername", ["username"] = "TakenName", ["password"] = "x" });
                Func<string, string> submit = name =>
                {
                    login.newUsernameInput[login.visibleIdx].value = name;
                    login.SubmitNewUsername();
                    return login.usernameSubHeaderLabel[login.visibleIdx].text;
                };

                Assert.Equal("LoginUsernameSubHeaderTooShort", submit("abc"));
                Assert.Equal("LoginUsernameSubHeaderSpecialChars", submit(""));
                Assert.Equal("LoginUsernameSubHeaderSpecialChars", submit("bad<name>"));
                Assert.Single(server.Gateway.Received, "CreateAccountWithUsername");

                submit("takenname");
                Assert.True(Steps(() => login.usernameSubHeaderLabel[login.visibleIdx].text == "LoginUsernameSubHeaderTaken"));
                var suggested = login.newUsernameInput[login.visibleIdx].value;
                Assert.StartsWith("takenname", suggested);
                Assert.NotEqual("takenname", suggested);
                Assert.Equal(0, SocialManager.Instance.m_nUserID);
            }
        }

        [Fact]
        public void SchoologyDeepLinkIsRefusedAndItsRetriesStop()
        {
            using (var server = new GameServer.Server().Start())
            {
                StartGame(server);

                LoginManager.Instance.OpenURL("cynera://login?token=schoologytoken&uid=42");
                Steps(() => false, 300);

                int sent = server.Gateway.Received.FindAll(m => m == "LoginWithSchoology").Count;
                Assert.InRange(sent, 1, 5);
                Assert.False(SocialManager.Instance.m_bIsLoggedIn);
            }
        }

        [Fact]
        public void SignOnButtonsEndInTheLoggedWindowsCallAndTheGameRunsOn()
        {
            using (var server = new GameServer.Server().Start())
            {
                StartGame(server);
                var login = LoginManager.Instance;
                var failures = new System.Collections.Generic.List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) lock (failures) failures.Add(text); };
                Application.logMessageReceived += log;
                try
                {
                    // Each asks the server for its endpoint, then (awaited on the main thread) reads the
                    // active window through user32, which this machine has not: the frame loop logs that.
                    login.LoginWithGoogle();
                    login.LoginWithMicrosoft();
                    login.LoginWithClever();
                    Assert.True(Steps(() => { lock (failures) return failures.FindAll(f => f.Contains("LoginLoopbackAddress") && f.Contains("user32")).Count == 3; }));
                }
                finally { Application.logMessageReceived -= log; }

                Assert.True(Steps(() => LoginScreenShown(), 5));
                Assert.False(SocialManager.Instance.m_bIsLoggedIn);
            }
        }

        [Fact]
        public void ForgottenPasswordAsksForTheNameThenHasTheServerSendTheLink()
        {
            using (var server = new GameServer.Server().Start())
            {
                StartGame(server);
                var login = LoginManager.Instance;
                server.Gateway.Handle(new System.Collections.Generic.Dictionary<string, string> { ["method"] = "CreateAccountWithUsername", ["username"] = "Forgetful", ["password"] = "x" });

                login.existingUsernameInputStep1[login.visibleIdx].value = " ";
                login.PressedForgotPassword();
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<SimplePopup>(), p => p.messageLabel.text == "PopupContent6");
                Assert.DoesNotContain("SendForgetPasswordLink", server.Gateway.Received);

                login.existingUsernameInputStep1[login.visibleIdx].value = "Forgetful";
                login.PressedForgotPassword();
                Assert.True(Steps(() => server.Gateway.ResetLinksSent.Contains("Forgetful") && MaskedMakers.Instance.leftSpeechBubble.activeSelf));
            }
        }

        // A new user made with the server out of reach: hero, name, the offline password, welcome's next; logged in offline.
        internal static void NewUserOffline(LoginManager login, string name)
        {
            MakeHeroAndReachTheUsernamePanel(login);
            login.newUsernameInput[login.visibleIdx].value = name;
            login.SubmitNewUsername();
            Assert.True(login.offlineAddPasswordPanel.activeSelf);
            login.offlineAddPasswordInput[login.visibleIdx].value = "offline-secret";
            login.SubmitOfflinePassword();
            Assert.True(Steps(() => login.welcomeUserPanel.activeSelf && login.welcomeUserNextButton[login.visibleIdx].gameObject.activeInHierarchy));
            login.welcomeUserNextButton[login.visibleIdx].OnClick();
            Assert.True(Steps(() => SocialManager.Instance.m_bIsLoggedIn && !login.inLoginProcess && SocialManager.Instance.m_nUserID < 0));
        }

        [Fact]
        public void NewUserWithTheServerDownEndsLoggedInOfflineAndIsSyncedWhenItIsBack()
        {
            var down = new GameServer.Server().Start();
            string address = down.Address;
            down.Dispose();
            Engine.Reset();
            Application.dataRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "player-tests-" + Guid.NewGuid().ToString("N"));
            Player.Program.Start(address);
            Assert.True(Steps(() => LoginScreenShown() && ReferenceManagerStart.Instance != null));
            var login = LoginManager.Instance;
            var sm = SocialManager.Instance;
            Assert.False(sm.m_bIsConnectedToInternet);

            NewUserOffline(login, "OfflineHero");
            Assert.Equal("OfflineHero", sm.m_sUsername);
            Assert.True(sm.m_nUserID < 0);
            Assert.NotNull(sm.localUserInfo);

            // The server is back: the settings' sync button finds no such account there and makes it.
            using (var server = new GameServer.Server().Start(int.Parse(address.Split(':')[1])))
            {
                Assert.True(Steps(() => sm.connectionAvailable, 3000));
                UserSettings.Instance.SyncButtonPressed();
                var popup = PopupManager.Instance.currentSyncUserPopup;
                // It asks the server whether the account is there; the reply hides the loading panel.
                Assert.True(popup.loadingPanel.activeSelf);
                Assert.True(Steps(() => server.Gateway.Received.Contains("TestOfflineCredentials") && !popup.loadingPanel.activeSelf && popup.doYouHaveAccountPanel.activeSelf));
                popup.DontHaveAccountButtonPressed();

                Assert.True(Steps(() => sm.m_nUserID > 0 && !sm.syncInProgress, 1200));
                Assert.Contains("CreateAccountWithUsername", server.Gateway.Received);
                Assert.Equal("OfflineHero", sm.m_sUsername);
            }
        }

        [Fact]
        public void ClassCodeFromTheSettingsIsRefusedWithTheGamesMessage()
        {
            using (var server = new GameServer.Server().Start())
            {
                StartGame(server);
                var login = LoginManager.Instance;
                var sm = SocialManager.Instance;
                MakerAssets.SetRunSettings();
                login.newUsernameInput[login.visibleIdx].value = "CodeTester";
                login.SubmitNewUsername();
                Assert.True(Steps(() => sm.m_bIsLoggedIn && !sm.m_bLoggingInOutInProgress));

                UserSettings.Instance.AddClassCodeButtonPressed();
                var checkpoint = ChallengeManager.Instance;
                Assert.True(checkpoint.checkpointClassCode.activeSelf);
                checkpoint.checkpointClassCodeInput[login.visibleIdx].value = "ABCD-1234";
                checkpoint.CheckpointSubmitClassCode();

                Assert.True(Steps(() => checkpoint.checkpointClassCodeSubHeaderLabel[login.visibleIdx].text == "CheckpointEnterCodeSubHeaderError"));
                Assert.Contains("VerifyClassCode", server.Gateway.Received);
                Assert.Equal(0, UserSettings.Instance.GetCodeID());
            }
        }

        [Fact]
        public void NewAccountFromTheLoginScreenThenLoginWithItsPassword()
        {
            using (var server = new GameServer.Server().Start())
            {
                StartGame(server);
                var login = LoginManager.Instance;
                var sm = SocialManager.Instance;

                // The new user's default password, made as the hero step before the name does.
                MakerAssets.SetRunSettings();
                login.newUsernameInput[login.visibleIdx].value = "PlayerTester";
                login.SubmitNewUsername();
                Assert.True(Steps(() => sm.m_nUserID != 0 && !sm.m_bLoggingInOutInProgress));
                Assert.Contains("CreateAccountWithUsername", server.Gateway.Received);
                int created = sm.m_nUserID;

                // The settings' log-out button, then the login screen's name and (no) password. Leaving the logged-in
                // screens logs no error (such as a state that one of their buttons lacks).
                var errors = new System.Collections.Generic.List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Error) lock (errors) errors.Add(text); };
                Application.logMessageReceived += log;
                try
                {
                    login.LogOut();
                    Assert.True(Steps(() => !sm.m_bIsLoggedIn && sm.m_nUserID == 0 && !sm.m_bLoggingInOutInProgress && login.inLoginProcess));
                }
                finally { Application.logMessageReceived -= log; }
                Assert.Empty(errors);
                Assert.Empty(EditorPanelsShown());
                login.existingUsernameInputStep1[login.visibleIdx].value = "PlayerTester";
                login.passwordStep1Input[login.visibleIdx].value = "";
                login.OnLoginButtonPressed();
                Assert.True(Steps(() => sm.m_nUserID != 0 && !sm.m_bLoggingInOutInProgress));

                Assert.Contains("LoginUser", server.Gateway.Received);
                Assert.Equal(created, sm.m_nUserID);
                Assert.NotEqual("", sm.m_sSessionToken);
                Assert.True(sm.m_bIsLoggedIn);
                // The login screen goes once the makers logo has faded out.
                Assert.True(Steps(() => !ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.activeSelf));

                // A fresh start logs in by the saved login: no editor's panel at home; a voxel design, the first editor, shows its own with its tools.
                AccountsTests.StartAgain(server);
                Assert.Empty(EditorPanelsShown());
                DesignsTests.CreateVoxelDesign();
                var refs = ReferenceManagerStart.Instance;
                Assert.Equal(new[] { refs.slidePanelVoxel.gameObject, refs.tabButtonParent }, EditorPanelsShown());
                Assert.True(refs.selectableAdd.gameObject.activeInHierarchy && refs.blockSizePanel.activeInHierarchy);
            }
        }
    }
}
