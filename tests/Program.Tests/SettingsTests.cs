using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The profile and settings pages, points, tokens and level-up, the log and reports, the teacher report,
    /// text-to-speech and the UI test runner, as a logged-in user reaches them from the Player's start (the login
    /// loads the start and editor scenes, built here as the login would).
    /// </summary>
    public class SettingsTests
    {
        internal static string NewRoot() { return Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N")); }

        static void Frames(int n) { for (int i = 0; i < n; i++) { Engine.Step(); System.Threading.Thread.Sleep(2); } }

        [Fact]
        public void ProfileAndSettingsPagesOpenAndEachSettingIsReadBackOnTheNextStart()
        {
            using (var server = new GameServer.Server().Start())
            {
                string root = NewRoot();
                server.Gateway.AddCompetition(5, (int)EnuDesignType.Shaper, "Rockets", "The best rocket", DateTime.UtcNow.AddDays(7));
                GamesTests.StartScenes(server, root);
                var sm = GamesTests.LogIn(server, "SettingsTester");
                GamesTests.LeaveDefaultHero();
                var mine = GalleryTests.MakeDesigns(2);
                var us = UserSettings.Instance;

                // From the challenge screen the me tab opens the profile over it (the screen, its root's first child, hidden),
                // and settings; back closes them and shows the challenge screen again. The tabs are pressed as a user would.
                var failures = new List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) lock (failures) failures.Add(text + trace); };
                var challenges = ChallengeManager.Instance.rootObject.transform;
                var menu = HomeMenu.Instance;
                Application.logMessageReceived += log;
                try
                {
                    menu.challengeTab.OnClick();
                    Frames(5);
                    menu.meTab.OnClick();
                    Frames(5);
                    Assert.True(us.profileMasterPanel.activeSelf);
                    Assert.False(challenges.GetChild(0).gameObject.activeInHierarchy);
                    us.OnShowSettingsClicked();
                    Assert.True(us.settingsSettings.activeSelf);
                    LoginManager.Instance.OnBackButtonClicked();
                    Frames(5);
                    Assert.False(us.profileMasterPanel.activeSelf || us.settingsSettings.activeSelf);
                    Assert.True(challenges.GetChild(0).gameObject.activeInHierarchy && challenges.GetComponent<Camera>().enabled);
                    // The challenge tab is selected again, so a further back stays on the challenge screen.
                    Assert.True(menu.challengeTab.isSelected && menu.OnRootPanel());
                    LoginManager.Instance.OnBackButtonClicked();
                    Assert.True(challenges.gameObject.activeSelf);

                    // From the profile over the challenge screen the challenge tab shows that screen again; the gallery and
                    // my designs tabs leave the challenge screen and the profile for their own screen, my designs listing the user's two.
                    menu.meTab.OnClick(); Frames(5);
                    menu.challengeTab.OnClick(); Frames(5);
                    Assert.True(challenges.GetChild(0).gameObject.activeInHierarchy && !us.profileMasterPanel.activeSelf);
                    menu.meTab.OnClick(); Frames(5);
                    menu.galleryTab.OnClick(); Frames(5);
                    var start = ReferenceManagerStart.Instance;
                    Assert.False(challenges.gameObject.activeSelf || us.profileMasterPanel.activeSelf);
                    Assert.True(DesignManager.Instance.galleryRoot.activeInHierarchy && start.isoGalleryScene.activeSelf && start.homePageCamera.enabled);
                    // The challenge screen is shown again as the profile is left: a way in that shows only its root (the competition
                    // zone's back, Competition.cs:221) shows the world, and the training lab's door its room within the screen.
                    var nm = NotificationsManager.Instance;
                    Assert.True(AccountsTests.RunUntil(() => nm.inAppNotificationObject.activeSelf && nm.currentlyDisplayedInAppNotification.type == "competition"));
                    nm.inAppNotificationObject.GetComponent<UIButton>().OnClick();
                    Competition.Instance.zonePanel.transform.Find("Button (Back)").GetComponent<UIButton>().OnClick();
                    GamesTests.ClickDoor(DoorType.academy);
                    Assert.True(AccountsTests.RunUntil(() => ChallengeManager.Instance.challengeMap.activeSelf && !IsoWorld.Instance.visible));
                    Assert.True(ChallengeManager.Instance.challengeMap.activeInHierarchy);
                    ChallengeManager.Instance.ExitChallengeMap();
                    // The challenge tab shows the world, which turns the editor's camera off; my designs hides it and turns it on,
                    // and a design opens in the editor from there.
                    menu.challengeTab.OnClick(); Frames(5);
                    var editorCamera = ReferenceManagerSplash.Instance.editorShapesCamera.gameObject;
                    Assert.True(IsoWorld.Instance.visible && !editorCamera.activeSelf);
                    menu.myDesignsTab.OnClick(); Frames(5);
                    Assert.True(!challenges.gameObject.activeSelf && start.isoMyDesigns.activeSelf && !IsoWorld.Instance.visible && editorCamera.activeSelf);
                    Assert.Equal(mine.Select(d => d.globalUID).OrderBy(u => u), GalleryTests.Listed(2).Select(d => d.globalUID).OrderBy(u => u));
                    GalleryTests.ClickTile(mine[0].globalUID);
                    SelectedGalleryItem.Instance.OpenDesign();
                    Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().globalUID == mine[0].globalUID
                        && ShapeManager.Instance.shapeCanvas.shapesDict.Count > 0 && editorCamera.activeSelf && !IsoWorld.Instance.visible));
                    LoginManager.Instance.OnBackButtonClicked();
                    Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                    menu.meTab.OnClick(); Frames(5);
                    menu.myDesignsTab.OnClick(); Frames(5);
                    Assert.True(!us.profileMasterPanel.activeSelf && start.isoMyDesigns.activeSelf);
                    Assert.Equal(mine.Select(d => d.globalUID).OrderBy(u => u), GalleryTests.Listed(2).Select(d => d.globalUID).OrderBy(u => u));
                }
                finally { Application.logMessageReceived -= log; }
                Assert.Empty(failures);

                // A description typed in the profile and who may comment, picked in the settings, are kept by the server:
                // leaving the profile (for my designs) shows no error, and both come back with a typed login after a log-out.
                us.OnShowProfileMasterPanelClicked();
                us.descriptionInput.value = "I build bridges";
                us.OnShowSettingsClicked();
                us.whoCanCommentPopupList.value = "Nobody";
                HomeMenu.Instance.myDesignsTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("SetUserInfo") && server.Gateway.Received.Contains("UpdateWhoCanComment")));
                Frames(30);
                Assert.Null(PopupManager.Instance.CurrentPopup);
                LoginManager.Instance.LogOut();
                LogInAgain("SettingsTester");
                Assert.True(AccountsTests.RunUntil(() => us.descriptionInput.value == "I build bridges" && us.whoCanCommentPopupList.value == "Nobody"));

                us.OnShowProfileMasterPanelClicked();
                Assert.True(us.profileMasterPanel.activeSelf);
                us.OnShowSettingsClicked();
                Assert.True(us.settingsSettings.activeSelf);

                us.measurementSystemToggle.value = false;
                us.OnMeasurementsToggled();
                Assert.True(DimensionsManager.Instance.UsingImperialSystem);
                us.tooltipsToggle.value = true;
                us.OnTooltipsToggled();
                us.soundToggle.value = false;
                us.OnSoundToggled();
                us.OnGoOfflineToggled(us.onlineToggle);
                Assert.True(sm.forcedOfflineMode);
                Assert.False(sm.m_bIsConnectedToInternet);

                // The next start reads the units back as the editor's scene starts: the precision tool listens for them first.
                failures.Clear();
                Application.logMessageReceived += log;
                try { GamesTests.StartScenes(server, root); Frames(5); }
                finally { Application.logMessageReceived -= log; }
                us = UserSettings.Instance;
                Assert.DoesNotContain(failures, f => f.Contains("DimensionsManager"));
                Assert.True(DimensionsManager.Instance.UsingImperialSystem);
                Assert.False(us.measurementSystemToggle.value);
                Assert.True(us.tooltipsToggle.value);
                Assert.False(us.soundToggle.value);

                // On a fresh machine the typed login brings them back too.
                GamesTests.StartScenes(server, NewRoot());
                LogInAgain("SettingsTester");
                us = UserSettings.Instance;
                Assert.True(AccountsTests.RunUntil(() => us.descriptionInput.value == "I build bridges" && us.whoCanCommentPopupList.value == "Nobody"));
            }
        }

        // The user logs in again from the login screen with the name and password of the account made by GamesTests.LogIn.
        static SocialManager LogInAgain(string name)
        {
            var login = LoginManager.Instance;
            var sm = SocialManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => login.inLoginProcess && PlayerPrefs.HasKey("AutoLogin")));
            login.existingUsernameInputStep1[login.visibleIdx].value = name;
            login.passwordStep1Input[login.visibleIdx].value = "secret567";
            login.OnLoginButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => sm.m_bIsLoggedIn && !sm.m_bLoggingInOutInProgress));
            return sm;
        }

        [Fact]
        public void AClassCodeRefusedInTheMembersPopupShowsItsError()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server, NewRoot());
                GamesTests.LogIn(server, "MemberTester");
                var failures = new List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) lock (failures) failures.Add(text + trace); };
                Application.logMessageReceived += log;
                try
                {
                    // The settings' join button opens the popup; next, then "in a school" (its class code panel), a code typed and sent.
                    UserSettings.Instance.MemberJoinButtonPressed();
                    var popup = PopupManager.Instance.currentMembersOnlyPopup;
                    popup.NextButtonPressed();
                    popup.SetPanelByName("EnterClassCode");
                    var panel = popup.panels.Single(p => p.panelType == PopupMembersOnly.PanelType.EnterClassCode);
                    Assert.True(panel.obj.activeInHierarchy);
                    panel.input.value = "WRONG1";
                    popup.NextButtonPressed();
                    Assert.True(panel.loading.activeSelf);
                    Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("VerifyClassCode") && !panel.loading.activeSelf));
                    Assert.True(panel.obj.activeInHierarchy);
                    Assert.Equal("CheckpointEnterCodeSubHeaderError", panel.messageLabel.text);
                    Assert.Equal(Colours.Instance.warmRed, panel.messageLabel.color);
                }
                finally { Application.logMessageReceived -= log; }
                Assert.Empty(failures);
            }
        }

        [Fact]
        public void TokensGainedAreKeptByTheServerAndComeBackWithTheNextLogin()
        {
            using (var server = new GameServer.Server().Start())
            {
                string root = NewRoot();
                GamesTests.StartScenes(server, root);
                GamesTests.LogIn(server, "TokensTester");
                GamesTests.LeaveDefaultHero();
                // The tokens are spent once the gain has reached the server (sent at once, the spending could come first and
                // be refused: not enough tokens).
                SocialManager.Instance.GainedTokens(5);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "AwardTokens") == 1));
                SocialManager.Instance.UsedTokens(2);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "AwardTokens") == 2));

                GamesTests.StartScenes(server, root);
                var sm = LogInAgain("TokensTester");
                Assert.Equal(3, sm.tokens);

                // The returning login lands on the challenge screen with no video panel over it: back stays there, and the
                // me tab opens the profile with no video to report.
                var menu = HomeMenu.Instance;
                var challenges = ChallengeManager.Instance.rootObject.transform.GetChild(0).gameObject;
                Assert.True(AccountsTests.RunUntil(() => !LoginManager.Instance.inLoginProcess && challenges.activeInHierarchy));
                Assert.False(menu.overlay.activeSelf || HelpManager.Instance.overlay.activeSelf || HelpManager.Instance.movieTexturePanel.activeSelf);
                Assert.True(menu.OnRootPanel());
                LoginManager.Instance.OnBackButtonClicked();
                Assert.True(challenges.activeInHierarchy && menu.challengeTab.isSelected);
                menu.meTab.OnClick();
                Assert.True(UserSettings.Instance.profileMasterPanel.activeSelf);
                Frames(30);
                Assert.DoesNotContain("UserPlayedVideo", server.Gateway.Received);
            }
        }

        [Fact]
        public void ALanguagePickedInTheSettingsIsLoadedAndComesBackWithTheNextLogin()
        {
            using (var server = new GameServer.Server().Start())
            {
                string root = NewRoot();
                GamesTests.StartScenes(server, root);
                GamesTests.LogIn(server, "LanguageTester");
                var us = UserSettings.Instance;
                us.OnShowProfileMasterPanelClicked();
                us.OnShowSettingsClicked();

                us.languageList.value = "Japanese (日本人)";
                Assert.Equal("ja-JP", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("SetLanguage")));

                GamesTests.StartScenes(server, root);
                Assert.Equal("en-US", SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
                LogInAgain("LanguageTester");
                Assert.True(AccountsTests.RunUntil(() => SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode == "ja-JP"));
            }
        }

        [Fact]
        public void PointsFromTwoActionsFillTheBarAndTheLevelUpShowsOnce()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server, NewRoot());
                var sm = GamesTests.LogIn(server, "PointsTester");
                GamesTests.LeaveDefaultHero();
                var stinger = LevelUpStinger.Instance;
                Assert.False(stinger.IsVisible);

                sm.AwardPoints("FirstAction", null, false, 60);
                Assert.True(AccountsTests.RunUntil(() => UserSettings.Instance.pointsFill.value > 0.5f));
                Assert.False(stinger.IsVisible);
                sm.AwardPoints("SecondAction", null, false, 60);
                Assert.True(AccountsTests.RunUntil(() => stinger.IsVisible));
                Assert.Equal("2", stinger.levelLabel.text);

                stinger.Close();
                Frames(200);
                Assert.False(stinger.IsVisible);
                Assert.Single(AnalyticsManager.Instance.events, e => e.StartsWith("User:LevelUp"));
            }
        }
    
        [Fact]
        public void InTheUAERegionTheTeachersPinAndTheReportButtonWriteTheProgressReport()
        {
            using (var server = new GameServer.Server().Start())
            {
                // This machine's registry: the UAE region, the teacher's PIN with the date it was set.
                string root = NewRoot();
                Directory.CreateDirectory(root);
                File.WriteAllText(Path.Combine(root, "registry.reg"), "[HKEY_LOCAL_MACHINE\\Software\\CyneRa\\CyneRa]\n\"DisableWebPipe\"=dword:00000001\n" +
                    "\"Region\"=\"uae\"\n\"TeacherPIN\"=\"4321\"\n\"TeacherPINDate\"=\"2026-01-05 10:00:00\"\n");
                GamesTests.StartScenes(server, root);
                GamesTests.LogIn(server, "ReportTester");
                var us = UserSettings.Instance;
                us.OnShowProfileMasterPanelClicked();
                us.OnShowSettingsClicked();
                Assert.True(us.downloadReport.activeInHierarchy);

                var report = us.downloadReport.GetComponent<ReportGenerator>();
                report.ShowDialogue();
                report.TeacherPassword.value = "1234";
                report.GenerateReport();
                Assert.True(report.DownloadErrorPanel.activeSelf);

                string folder = Path.Combine(root, "reports");
                Directory.CreateDirectory(folder);
                SimpleFileBrowser.FileBrowser.NextPath = folder;
                report.TeacherPassword.value = "4321";
                report.GenerateReport();
                Assert.True(AccountsTests.RunUntil(() => Directory.GetFiles(folder, "*.htm*").Length > 0));
                Frames(100);
                string html = File.ReadAllText(Directory.GetFiles(folder, "*.htm*")[0]);
                Assert.Contains("ReportTester", html);
            }
        }

        [Fact]
        public void ThePromisePopupsAudioButtonFetchesTheSpokenTextAndPlaysIt()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server, NewRoot());
                GamesTests.LogIn(server, "SpeechTester");
                PopupManager.Instance.ShowPromisePopup();
                var promise = ReferenceManagerSplash.Instance.popupHighRoot.GetComponentsInChildren<PromisePopup>().Last();
                Frames(2);

                UICamera.Notify(promise.mainAudioButton.gameObject, "OnClick", null);
                Func<AudioSource> playing = () => promise.mainAudioButton.GetComponents<AudioSource>().FirstOrDefault(a => a.isPlaying);
                Assert.True(AccountsTests.RunUntil(() => playing() != null));
                var source = playing();
                Assert.Contains("GetTextToSpeech", server.Gateway.Received);
                Assert.True(File.Exists(MakerAssets.PATH_AUDIO + "en-US" + promise.mainAudioButton.ShortCode + ".ogg"));
                // The clip's length follows the text read: a fifteenth of a second a letter.
                Assert.Equal(promise.messageLabel.text.Length + 1, source.clip.length * 15, 0);
            }
        }

        [Fact]
        public void PressingTheAudioButtonAgainStopsTheSpeechAndTurnsTheSoundBackUp()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server, NewRoot());
                GamesTests.LogIn(server, "SpeechStopper");
                PopupManager.Instance.ShowPromisePopup();
                var button = ReferenceManagerSplash.Instance.popupHighRoot.GetComponentsInChildren<PromisePopup>().Last().mainAudioButton;
                Frames(2);

                UICamera.Notify(button.gameObject, "OnClick", null);
                Assert.True(AccountsTests.RunUntil(() => button.GetComponents<AudioSource>().Any(a => a.isPlaying)));
                // The other sounds are turned down while it speaks, and back up when the user stops it.
                Assert.Equal(0.25f, DarkTonic.MasterAudio.MasterAudio.MasterVolumeLevel);
                UICamera.Notify(button.gameObject, "OnClick", null);
                Assert.DoesNotContain(button.GetComponents<AudioSource>(), a => a.isPlaying);
                Assert.Equal(1f, DarkTonic.MasterAudio.MasterAudio.MasterVolumeLevel);
            }
        }

        [Fact]
        public void RunTestOnThePlayersCommandLineRunsTheGamesUITestsToTheirResult()
        {
            // The Player as a user starts it, in its own process: "Player RUNTEST", in a folder of its own. The run quits
            // once its recording ends; the frame budget is only a ceiling for a run that hangs.
            string root = NewRoot();
            Directory.CreateDirectory(root);
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"), "RUNTEST", "--frames", "6000", "--data", root }) start.ArgumentList.Add(arg);
            using (var player = System.Diagnostics.Process.Start(start))
            {
                string output = player.StandardOutput.ReadToEndAsync().Result + player.StandardError.ReadToEnd();
                Assert.True(player.WaitForExit(120000));
                Assert.Contains("Let's run some tests", output);
                // The recording's press on the login button opened the login panel, whose back button led to the login-or-new
                // panel, whose create button ran to its end: the new user's screen shows, and nothing threw on the way.
                Assert.Contains("Analytics: User:Login:PressLogin", output);
                Assert.Contains("Analytics: User:Create:CreateNewPressed", output);
                Assert.DoesNotContain("Exception", output);
            }
            // The game's UI tests end in the "done" file: the recording shipped in the game's data ran to its last step.
            string done = File.ReadAllText(Path.Combine(root, "done"));
            Assert.StartsWith("All tests passed ok!", done);
            Assert.Contains("TEST: completed test LoginScreenButtons", done);
        }

        static Dictionary<string, string> Email(GameServer.Server server, string method)
        {
            lock (server.Gateway) return server.Gateway.Emails.LastOrDefault(e => e["method"] == method);
        }

        [Fact]
        public void TheLogIsSentAndSavedToAFileAndAQuestionIsSent()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server, NewRoot());
                var sm = GamesTests.LogIn(server, "LogTester");
                var us = UserSettings.Instance;

                us.SaveLogFile();
                Assert.True(AccountsTests.RunUntil(() => Email(server, "EmailUserQuestion") != null && us.logButtonShield.activeSelf));
                string log = Encoding.UTF8.GetString(Convert.FromBase64String(Email(server, "EmailUserQuestion")["output_log"]));
                Assert.Contains("Analytics: LoggedIn", log);

                us.OnShowQuestionClicked();
                us.questionInput.value = "How do I print my design?";
                us.OnAskButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => Email(server, "EmailUserQuestion")["question"] == "How do I print my design?"));

                // Offline, the log is saved where the user picks.
                us.OnGoOfflineToggled(us.onlineToggle);
                string saved = Path.Combine(Application.dataRoot, "my log");
                SimpleFileBrowser.FileBrowser.NextPath = saved;
                us.SaveLogFile();
                Assert.True(AccountsTests.RunUntil(() => File.Exists(saved + ".log")));
                Assert.Contains("Analytics: LoggedIn", File.ReadAllText(saved + ".log"));
            }
        }

        [Fact]
        public void AnExceptionIsSentWithTheLogWhenTheUserAllowsIt()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A user who has not allowed reports sends none.
                GamesTests.StartScenes(server, NewRoot());
                GamesTests.LogIn(server, "QuietTester");
                Debug.LogException(new InvalidOperationException("keep me"));
                Frames(50);
                Assert.Null(Email(server, "EmailExceptionDetails"));

                server.Gateway.AllowReports("ReportTester", true, true);
                GamesTests.StartScenes(server, NewRoot());
                GamesTests.LogIn(server, "ReportTester");
                Debug.LogException(new InvalidOperationException("report me"));
                Assert.True(AccountsTests.RunUntil(() => Email(server, "EmailExceptionDetails") != null));
                lock (server.Gateway) Assert.Contains(server.Gateway.Emails, e => e["method"] == "EmailExceptionDetails" && e.ContainsKey("output_log"));
            }
        }
    }
}
