using System;
using System.Diagnostics;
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
        private static bool Steps(Func<bool> condition, int frames = 600)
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

        private static void StartGame(GameServer.Server server)
        {
            Engine.Reset();
            Application.dataRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "player-tests-" + Guid.NewGuid().ToString("N"));
            Player.Program.Start(server.Address);
            Assert.True(Steps(() => LoginScreenShown() && ReferenceManagerStart.Instance != null));
        }

        [Fact]
        public void StartReachesTheServerLoadsTheStartSceneAndShowsTheLoginScreen()
        {
            using (var server = new GameServer.Server().Start())
            {
                StartGame(server);

                Assert.Contains("AppOpen", server.Gateway.Received);
                Assert.True(SocialManager.IsConnectedToInternet);
                Assert.False(SocialManager.Instance.m_bIsLoggedIn);
            }
        }

        [Fact]
        public void NewUserMakesAHeroTakesARandomNameAndEndsLoggedIn()
        {
            using (var server = new GameServer.Server().Start())
            {
                StartGame(server);
                var login = LoginManager.Instance;
                var sm = SocialManager.Instance;

                login.StartMakeHeroButtonPressed();
                Assert.True(Steps(() => ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero));
                Assert.True(login.EditingTempHero);
                HeroEditor.Instance.FinishButtonPressed();
                Assert.True(Steps(() => login.usernamePanel.activeSelf));

                login.SelectNewUsernameInput();
                login.newUsernameInput[login.visibleIdx].value = "NewHero";
                login.RandomiseName();
                Assert.True(Steps(() => login.newUsernameInput[login.visibleIdx].value.StartsWith("NewHero") && login.newUsernameInput[login.visibleIdx].value != "NewHero"));
                string name = login.newUsernameInput[login.visibleIdx].value;
                login.SubmitNewUsername();

                // The account has no password of its own yet: the checkpoint asks for one, and the user skips it.
                Assert.True(Steps(() => ChallengeManager.CheckpointActive && ChallengeManager.Instance.checkpointDoYouUse.activeSelf));
                ChallengeManager.Instance.ChoosePasswordButtonPressed();
                ChallengeManager.Instance.SkipPasswordPressed();
                ChallengeManager.Instance.ConfirmSkipPassword();
                // The welcome panel greets the new user; its next button shows after a moment.
                Assert.True(Steps(() => login.welcomeUserPanel.activeSelf && login.welcomeUserNextButton[login.visibleIdx].gameObject.activeSelf));
                login.WelcomeNextButtonPressed();

                Assert.True(Steps(() => sm.m_bIsLoggedIn && !login.inLoginProcess));
                Assert.Equal(name, sm.m_sUsername);
                Assert.NotNull(sm.localUserInfo);
                Assert.Contains("CreateAccountWithUsername", server.Gateway.Received);
                Assert.False(ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.activeSelf);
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

                sm.m_nUserID = 0;
                sm.m_sSessionToken = "";
                sm.m_bIsLoggedIn = false;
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
            }
        }
    }
}
