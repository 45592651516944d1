/*
 * End-to-end tests that drive the game's own managers against a real in-process server and check
 * both what the server received and the state the replies leave behind. Each test starts a fresh
 * server in a using block, boots the game against its address, and then either calls a
 * SocialManager request directly or goes through a UI handler. It then polls
 * AccountsTests.RunUntil until a reply has been applied. Game startup and login go through
 * StartGame and StartLoggedIn, so every test begins from a new data folder and a reset engine.
 * Counts of gateway message names separate one request from the next when a test sends the same
 * request twice.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The social and settings jobs of the splash scene's managers, each through the game's own calls:
    /// SocialManager builds the request, the server stand-in answers, and HandleSocialEvents (the receiver
    /// that the game passes) applies the reply. The game's connection monitor loads the start scene, whose managers
    /// (DesignManager, Search) the replies land in.
    /// </summary>
    public class SocialTests
    {
        /// <summary>
        /// Starts the game in a fresh data folder and steps it until its connection monitor has reached the server
        /// (AppOpen) and loaded the start scene, as the game does before its login screen.
        /// </summary>
        static SocialManager StartGame(GameServer.Server server)
        {
            Engine.Reset();
            // A GUID-named temp folder gives every start its own data root, so saved prefs and
            // user files from another test or run can't affect this one.
            Application.dataRoot = Path.Combine(Path.GetTempPath(), "social-tests-" + Guid.NewGuid().ToString("N"));
            Player.Program.Start(server.Address);
            // The result is wrapped in Assert.True, so a condition that never holds fails the
            // test. It waits for all three parts: the connection check and both start-scene
            // managers must be ready before any test uses them.
            Assert.True(AccountsTests.RunUntil(() => SocialManager.Instance.m_bIsConnectedToInternet && ReferenceManagerStart.Instance != null && DesignManager.Instance != null));
            return SocialManager.Instance;
        }

        /// <summary>Starts the game and makes and logs in an account through it.</summary>
        static SocialManager StartLoggedIn(GameServer.Server server, string username)
        {
            var sm = StartGame(server);
            // LoginManager's object is passed as the receiver of the reply. The password is fixed
            // because the tests only vary the username.
            sm.CreateAccountWithUsername(username, "secret", LoginManager.Instance.gameObject);
            // Both flags are needed: being logged in while a login or logout is still in progress
            // would let the next request overlap it.
            Assert.True(AccountsTests.RunUntil(() => sm.m_bIsLoggedIn && !sm.m_bLoggingInOutInProgress));
            return sm;
        }

        static DesignInfo NewDesign(SocialManager sm, string title)
        {
            // The authorID is the logged-in user's id, so this must run after login. The design
            // starts unshared; the search test sets isShared itself.
            return new DesignInfo { globalUID = Guid.NewGuid().ToString(), title = title, designType = EnuDesignType.Shaper, authorID = sm.m_nUserID, isShared = false };
        }

        [Fact]
        public void SavedDesignIsSentToTheServerAndMarkedSyncedByItsReply()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartLoggedIn(server, "SocialSaver");
                var design = NewDesign(sm, "Bridge");

                HandleSocialEvents.Instance.SaveChanges(design);

                // This is checked straight after SaveChanges, so the synced flag can't be set
                // synchronously; only the server's reply may set it.
                Assert.False(design.isSynced);
                // Assert.Same shows the manager stores this very instance and not a copy, which is
                // why the later isSynced poll on the local object can see the reply.
                Assert.Same(design, DesignManager.Instance.GetDesign(design.globalUID));
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));
                // This shows the sync came from a SaveDesign request reaching the server and not
                // only from local bookkeeping.
                Assert.Contains("SaveDesign", server.Gateway.Received);
            }
        }

        [Fact]
        public void CommentOnASavedDesignComesBackInTheDesignsCommentList()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartLoggedIn(server, "SocialCommenter");
                var design = NewDesign(sm, "Tower");
                HandleSocialEvents.Instance.SaveChanges(design);
                // The comment is only added after the design is synced, so the server already
                // knows the design the comment refers to.
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));

                sm.AddComment(design.globalUID, "", "Nice tower", 0, HandleSocialEvents.Instance.gameObject);

                // The poll waits only for a non-empty list; Single then also fails if the reply
                // added more than one comment.
                Assert.True(AccountsTests.RunUntil(() => design.commentList.Count > 0));
                var comment = design.commentList.Single();
                Assert.Equal("Nice tower", comment.text);
                Assert.Equal("SocialCommenter", comment.username);
                // The id comes from the server, so a positive value shows the comment was stored
                // there and not just echoed locally.
                Assert.True(comment.id > 0);
            }
        }

        [Fact]
        public void ProxyUserWithADomainIsStoredSplitAndTurnsOffThePlainWebPath()
        {
            // StartGame is not used here because the proxy setting is written without waiting for
            // a connection or a login.
            Engine.Reset();
            Application.dataRoot = Path.Combine(Path.GetTempPath(), "social-tests-" + Guid.NewGuid().ToString("N"));
            using (var server = new GameServer.Server().Start())
            {
                Player.Program.Start(server.Address);
                var sm = SocialManager.Instance;

                // In the C# literal the user is SCHOOL\jane, and it is stored split at the
                // backslash into proxyDomain and proxyUsername.
                sm.SetProxyInfo(true, "proxy.school.example", "8080", "SCHOOL\\jane", "pw", false);

                Assert.Equal("SCHOOL", PlayerPrefs.GetString("proxyDomain"));
                Assert.Equal("jane", PlayerPrefs.GetString("proxyUsername"));
                Assert.Equal("proxy.school.example", PlayerPrefs.GetString("proxyHost"));
                Assert.Equal("8080", PlayerPrefs.GetString("proxyPort"));
                // The enable argument passed above is true, yet the stored proxyEnabled is 0 when
                // the user carries a domain, as the test's name states.
                Assert.Equal(0, PlayerPrefs.GetInt("proxyEnabled"));
            }
        }

        [Fact]
        public void OfflineLoginRefusesAWrongPasswordAndAnOnlineUserWhenOnlyOfflineOnesMayLogIn()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartGame(server);
                // The user folders that earlier log-ins left: <name>_<password md5>_<user id>; offline accounts have negative ids.
                Directory.CreateDirectory(MakerAssets.PATH_ROOT + "Kim_" + sm.GetMd5Hash("kimpw") + "_-3");
                // Lee's id is 12, which is positive, so this folder belongs to an online account
                // even though its password hash matches.
                Directory.CreateDirectory(MakerAssets.PATH_ROOT + "Lee_" + sm.GetMd5Hash("leepw") + "_12");

                var login = LoginManager.Instance;
                // The attempts below need the login screen's inputs, so the test waits until the
                // login process is showing.
                Assert.True(AccountsTests.RunUntil(() => login.inLoginProcess));

                // Each typed into the login screen: not logged in offline, the login goes on to the server (which knows neither).
                foreach (var (name, password) in new[] { ("kim", "not kim's"), ("Lee", "leepw") })
                {
                    // The LoginUser count is taken before each attempt, so the wait below can spot
                    // exactly one new request belonging to this attempt.
                    int asked = server.Gateway.Received.Count(m => m == "LoginUser");
                    login.existingUsernameInputStep1[login.visibleIdx].value = name;
                    login.passwordStep1Input[login.visibleIdx].value = password;
                    login.OnLoginButtonPressed();
                    Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "LoginUser") == asked + 1 && !sm.m_bLoggingInOutInProgress));
                    // A user id still at 0 means neither the wrong password nor the online folder
                    // produced an offline login.
                    Assert.Equal(0, sm.m_nUserID);
                }
            }
        }

        [Fact]
        public void GallerySearchFindsASharedDesignByAWordOfItsTitleAndDropsRepliesForOptionsNoLongerShown()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartLoggedIn(server, "SocialSearcher");
                var design = NewDesign(sm, "Red rocket");
                // Only a shared design is expected to show up in the gallery, so sharing is
                // switched on before the save.
                design.isShared = true;
                HandleSocialEvents.Instance.SaveChanges(design);
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));

                var dm = DesignManager.Instance;
                // The gallery is opened only after the owned-designs request has finished, so its
                // request starts on its own.
                Assert.True(AccountsTests.RunUntil(() => !HandleSocialEvents.Instance.isWaitingForOwnedDesigns));
                HomeMenu.Instance.galleryTab.OnClick();
                // The search table is filled first and emptied later, which makes the later
                // DoesNotContain check meaningful.
                Assert.True(AccountsTests.RunUntil(() => dm.searchedDesigns.Any(d => d != null)));

                // A search for a word of its title, and at once another type picked: the search's reply is for options no
                // longer shown and is dropped; the Voxel one finds nothing.
                int asked = server.Gateway.Received.Count(m => m == "GetMatchingLevels");
                Search.Instance.searchInput.value = "rocket";
                Search.Instance.SearchButtonPressed();
                // Switching type right after the search button makes two GetMatchingLevels
                // requests in flight; the reply to the first belongs to options no longer shown.
                Search.Instance.OnTypeButtonSelected("Voxel");
                // The wait is for both requests (asked + 2) and for no search still running.
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "GetMatchingLevels") == asked + 2 && !Search.Instance.isSearchRequestRunning));
                // These thirty extra steps, with short sleeps between them, give a late reply time
                // to arrive; if the dropped reply were applied, the rocket design would show up.
                for (int i = 0; i < 30; i++) { Engine.Step(); System.Threading.Thread.Sleep(5); }
                Assert.DoesNotContain(dm.searchedDesigns, d => d != null);

                // The search input still holds "rocket", so going back to All repeats the word
                // search with all types and should now find the design.
                Search.Instance.OnTypeButtonSelected("All");
                Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.searchedDesigns.Any(d => d != null && d.globalUID == design.globalUID)));
                Assert.Equal("Red rocket", DesignManager.Instance.searchedDesigns.Single(d => d != null && d.globalUID == design.globalUID).title);
            }
        }

        [Fact]
        public void OwnedDesignsFetchedAfterALocalLossComeBackWithTheirTitles()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartLoggedIn(server, "SocialFetcher");
                var design = NewDesign(sm, "Castle");
                HandleSocialEvents.Instance.SaveChanges(design);
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));
                // Removing the design only from the local dictionary models a local loss while the
                // server copy remains.
                DesignManager.Instance.ownedDesigns.Remove(design.globalUID);

                // GetOwnedDesigns is an iterator, so it has to run through StartCoroutine; calling
                // it alone would do nothing.
                sm.StartCoroutine(sm.GetOwnedDesigns(HandleSocialEvents.Instance.gameObject));

                Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.ownedDesigns.ContainsKey(design.globalUID)));
                var fetched = DesignManager.Instance.ownedDesigns[design.globalUID];
                Assert.Equal("Castle", fetched.title);
                // The author id must survive the round trip, or the fetched design would no longer
                // count as the user's own.
                Assert.Equal(sm.m_nUserID, fetched.authorID);
            }
        }

        [Fact]
        public void LogOutEndsTheServerSessionAndForgetsTheStoredPassword()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartLoggedIn(server, "SocialLeaver");
                PlayerPrefs.SetString("PasswordHash", sm.m_sPassword);
                // Both values are set first, so clearing them on logout can actually be observed.
                PlayerPrefs.SetInt("AutoLogin", 1);

                LoginManager.Instance.LogOut();

                // These two checks run straight after LogOut with no polling, so clearing the
                // stored password and auto-login flag happens synchronously, before the server is
                // reached.
                Assert.Equal("", PlayerPrefs.GetString("PasswordHash"));
                Assert.Equal(0, PlayerPrefs.GetInt("AutoLogin"));
                // LogoutUser is awaited together with the logged-in flag dropping, so the local
                // state change is tied to the server session end.
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("LogoutUser") && !sm.m_bIsLoggedIn));
                // The login screen comes back.
                Assert.True(AccountsTests.RunUntil(() => LoginManager.Instance.inLoginProcess && ReferenceManagerSplash.Instance.loginScreenCamera.gameObject.activeSelf && LoginManager.Instance.loginOrNewPanel.activeSelf));
            }
        }

        static DataModelMesh NewMesh(SocialManager sm)
        {
            // One triangle is enough: three vertices, indices 0,1,2 and one UV per vertex. The
            // owner is the logged-in user.
            var mesh = new DataModelMesh
            {
                uniqueID = Guid.NewGuid().ToString(), meshName = "Star", meshType = DataModel.MeshType.Shape, ownerID = sm.m_nUserID,
                vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) },
                triangles = new[] { 0, 1, 2 },
                uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1) },
            };
            // The mesh is registered locally before any upload, just as a mesh made in the editor
            // would be.
            MeshManager.Instance.AddMeshData(mesh);
            return mesh;
        }

        [Fact]
        public void NewMeshIsUploadedAndMarkedAsOnTheServerByTheReply()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartLoggedIn(server, "SocialMeshMaker");
                var mesh = NewMesh(sm);

                HandleSocialEvents.Instance.AddMesh(mesh);

                // The mesh is still off the server right after AddMesh; only the AddMesh reply
                // sets isOnServer.
                Assert.False(mesh.isOnServer);
                Assert.True(AccountsTests.RunUntil(() => mesh.isOnServer));
                Assert.Contains("AddMesh", server.Gateway.Received);
            }
        }

        [Fact]
        public void UploadedMeshGeometryComesBackFromTheServer()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartLoggedIn(server, "SocialMeshFetcher");
                var mesh = NewMesh(sm);
                HandleSocialEvents.Instance.AddMesh(mesh);
                // The geometry is only cleared after the upload reply, so what the server holds is
                // the full triangle.
                Assert.True(AccountsTests.RunUntil(() => mesh.isOnServer));
                // An empty vertex array means any vertices present later must have come from the
                // GetMeshData reply.
                mesh.vertices = new Vector3[0];

                sm.GetMeshData(mesh.uniqueID, HandleSocialEvents.Instance.gameObject);

                Assert.True(AccountsTests.RunUntil(() => mesh.vertices.Length == 3));
                // Checking index 1 as well as the count shows the vertex order came back as it was
                // sent, not just some three points.
                Assert.Equal(new Vector3(1, 0, 0), mesh.vertices[1]);
            }
        }

        [Fact]
        public void InappropriateDesignReportAsksForAnEmailAndIsSentOnlyWithAValidOne()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartLoggedIn(server, "SocialReporter");
                var popup = PopupManager.Instance.ShowReportPopup(EnuReportPopupType.ReportDesign, Guid.NewGuid().ToString());
                // The email screen has to be hidden at first, so that its showing later is caused
                // by the option picked.
                Assert.False(popup.emailInputScreen.gameObject.activeSelf);

                // "Inappropriate", then Next: the popup asks for an address.
                popup.optionsScreen.transform.Find("Option3").gameObject.SendMessage("OnClick");
                popup.optionsScreen.buttonNext.SendMessage("OnClick");
                Assert.True(popup.emailInputScreen.gameObject.activeSelf);
                var ok = popup.emailInputScreen.transform.Find("Button (Ok)").gameObject;

                popup.emailInputScreen.emailInput.value = "not an address";
                // OK is pressed with an invalid address first; Assert.Single below shows this
                // press sent no report.
                ok.SendMessage("OnClick");
                popup.emailInputScreen.emailInput.value = "parent@school.org";
                ok.SendMessage("OnClick");

                // The stored address is the second, valid one, so the invalid entry did not stick.
                Assert.Equal("parent@school.org", popup.emailAddress);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("ReportAbuse")));
                Assert.Single(server.Gateway.Received, "ReportAbuse");
                // The server takes the report; its reply shows the "sent" popup, not the failure one.
                Assert.True(AccountsTests.RunUntil(() => GameObject.Find("PopupInfo") != null));
                var lm = SmartLocalization.LanguageManager.Instance;
                // This guards the next check: if the two localized titles were the same, the title
                // comparison could not tell the sent popup from the failure one.
                Assert.NotEqual(lm.GetTextValue("PopupTitle36"), lm.GetTextValue("PopupTitle35"));
                Assert.Equal(lm.GetTextValue("PopupTitle35"), GameObject.Find("PopupInfo").GetComponent<SimplePopup>().titleLabel.text);
            }
        }

        [Fact]
        public void UserInfoSavedForTheLoggedInUserIsReadBackFromTheUsersFile()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartLoggedIn(server, "SocialKeeper");
                // A record saved for this user (the file is named by the logged-in user), then read as the game does at login.
                new UserInfo { realname = "Kim Lee", onboardingStep = 4, hasMadeMaze = true }.Save();
                MakerAssets.Instance.SetLocalUserInfo();

                // The record is stored under the user files root as the user id followed by
                // ".user".
                Assert.True(File.Exists(MakerAssets.PATH_USER_ROOT + sm.m_nUserID + ".user"));
                Assert.Equal("Kim Lee", sm.localUserInfo.realname);
                Assert.Equal(4, sm.localUserInfo.onboardingStep);
                Assert.True(sm.localUserInfo.hasMadeMaze);
            }
        }

        [Fact]
        public void GameMadeFromASavedDesignIsLinkedToTheChallengeTheServerCreates()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartLoggedIn(server, "SocialGameMaker");
                var design = NewDesign(sm, "Maze run");
                HandleSocialEvents.Instance.SaveChanges(design);
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));

                // Both enum arguments are cast to int as the request expects; the design's
                // globalUID links the new challenge to the saved design.
                sm.AddUserChallenge("Maze run", "Reach the flag", (int)EnuDesignType.Shaper, design.globalUID, (int)Challenge.ChallengeType.maze, HandleSocialEvents.Instance.gameObject);

                Assert.True(AccountsTests.RunUntil(() => design.linkedId > 0));
                // The linked id comes from the server's reply; on this new server the test expects
                // exactly 1.
                Assert.Equal(1, design.linkedId);
            }
        }

        [Fact]
        public void DailyTaskFromTheServerCountsProgressThereAndItsRewardIsCollectedOnceReached()
        {
            using (var server = new GameServer.Server().Start())
            {
                // The task is registered on the server before the user starts, so it is among the
                // day's tasks handed out at login; id 7 is what the lookups below use.
                server.Gateway.AddTODOTask(7, "Like two designs", "DesignLike", 10, 2, true);
                GalleryTests.StartAs(server, "SocialTasker");
                TODOListUI ui = TODOList.Instance.ui;
                TODOList list = TODOList.Instance;
                // A user past the onboarding task (entering the training lab, its reward collected: ChallengesTests); here,
                // a cumulative task's progress.
                Assert.True(AccountsTests.RunUntil(() => list.onboardingTasks != null));
                ChallengeManager.Instance.EnterTutorialChallenges();
                // Collecting the onboarding reward is what ends onboarding, and the wait below
                // relies on that to get the regular task list.
                ui.currentTaskCompletePopup.CollectReward();
                Assert.True(AccountsTests.RunUntil(() => list.hasCompletedOnboardingTasks && list.tasks != null));
                ChallengeManager.Instance.ExitChallengeMap();

                // The day's tasks came with the onboarding's end.
                TODOTask likes = list.tasks.Single(t => t.TODOTaskId == 7);
                Assert.True(list.hasExpiry);

                // Two liked designs reach the target; the server counts them and grants the reward.
                list.DidTask(TODOList.Objective.DesignLike, 1, "design-a");
                list.DidTask(TODOList.Objective.DesignLike, 1, "design-b");
                // The complete popup is shown right after the second like, before the server has
                // counted anything, so the target is tracked locally as well.
                Assert.NotNull(ui.currentTaskCompletePopup);
                var popup = ui.currentTaskCompletePopup;
                // Exactly two IncrementTODOTask messages show each like was reported on its own
                // and not merged.
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "IncrementTODOTask") == 2));
                popup.CollectReward();
                // The task only counts as done after CollectReward, so done follows the reward and
                // not just the progress.
                Assert.True(AccountsTests.RunUntil(() => likes.done));

                // The progress was kept by the server: the login on another machine hands the task back done.
                GalleryTests.StartAs(server, "SocialTasker");
                list = TODOList.Instance;
                Assert.True(AccountsTests.RunUntil(() => list.tasks != null));
                likes = list.tasks.Single(t => t.TODOTaskId == 7);
                Assert.Equal(2, likes.progress);
                Assert.True(likes.done);
            }
        }

        [Fact]
        public void HatUploadedAsAHeroPartIsListedInTheHeroEditorsHatSlot()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                var sm = GamesTests.LogIn(server, "SocialHatter");
                var shape = NewMesh(sm);
                // A plain shape is uploaded next to the hat to check that the hat slot lists only
                // HeroHat meshes.
                var hat = NewMesh(sm);
                hat.meshName = "Top hat";
                hat.meshType = DataModel.MeshType.HeroHat;
                HandleSocialEvents.Instance.AddMesh(shape);
                HandleSocialEvents.Instance.AddMesh(hat);
                Assert.True(AccountsTests.RunUntil(() => shape.isOnServer && hat.isOnServer));
                // The profile's hero button opens the hero editor; its hat tab asks the server for the hat slot's parts.
                UserSettings.Instance.buttonHero.OnClick();
                HeroEditor editor = HeroEditor.Instance;
                editor.SlotSelected("Hat");

                Assert.True(AccountsTests.RunUntil(() => editor.meshesBySlot[DataModel.MeshType.HeroHat] != null));
                // Single fails if the shape also shows up, so the slot's list is filtered by mesh
                // type.
                Assert.Equal(hat.uniqueID, editor.meshesBySlot[DataModel.MeshType.HeroHat].Single().uniqueID);

                // A slot with no parts on the server still gets its (empty) list.
                editor.SlotSelected("Hair");
                // The wait is for a non-null list; an empty answer still has to be stored as an
                // empty list.
                Assert.True(AccountsTests.RunUntil(() => editor.meshesBySlot[DataModel.MeshType.HeroHair] != null));
                Assert.Empty(editor.meshesBySlot[DataModel.MeshType.HeroHair]);
            }
        }

        [Fact]
        public void ConnectionMonitorGoesOnlineWithAppOpenOrStaysOfflineWhenNoServerAnswers()
        {
            SocialManager sm;
            using (var server = new GameServer.Server().Start())
            {
                sm = StartGame(server);
                // The first part only checks that a reachable server receives the AppOpen request
                // during startup.
                Assert.Contains("AppOpen", server.Gateway.Received);
            }

            string deadAddress;
            // The server is disposed as soon as it has started, leaving an address that nothing
            // answers on.
            using (var server = new GameServer.Server().Start()) deadAddress = server.Address;
            Engine.Reset();
            Player.Program.Start(deadAddress);
            sm = SocialManager.Instance;
            // The wait is for the first connection test to finish, not for a connection, so the
            // offline result below is final and not just not yet known.
            Assert.True(AccountsTests.RunUntil(() => !sm.initialConnectionTestInProgress));
            Assert.False(sm.m_bIsConnectedToInternet);
        }
    }
}
