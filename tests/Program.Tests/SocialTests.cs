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
    /// that the game passes) applies the reply. The start scene is loaded the way the game loads it
    /// (LoginManager.LoadStartScene), because the replies land in its managers (DesignManager, Search).
    /// </summary>
    public class SocialTests
    {
        /// <summary>
        /// Starts the game in a fresh data folder with the start scene loaded, and makes and logs in an account.
        /// The connection state is set online by hand: the game's own connection test does not run on the
        /// engine stand-in yet (see the report), and the jobs below only act while online.
        /// </summary>
        static SocialManager StartGame(GameServer.Server server)
        {
            Engine.Reset();
            Application.dataRoot = Path.Combine(Path.GetTempPath(), "social-tests-" + Guid.NewGuid().ToString("N"));
            Player.Program.Start(server.Address);
            SocialManager.usingWebPipe = false;
            LoginManager.Instance.StartCoroutine(LoginManager.Instance.LoadStartScene());
            Assert.True(AccountsTests.RunUntil(() => ReferenceManagerStart.Instance != null && DesignManager.Instance != null));
            return SocialManager.Instance;
        }

        static SocialManager StartLoggedIn(GameServer.Server server, string username)
        {
            var sm = StartGame(server);
            sm.CreateAccountWithUsername(username, "secret", LoginManager.Instance.gameObject);
            Assert.True(AccountsTests.RunUntil(() => sm.m_bIsLoggedIn && !sm.m_bLoggingInOutInProgress));
            sm.m_bIsConnectedToInternet = true;
            return sm;
        }

        static DesignInfo NewDesign(SocialManager sm, string title)
        {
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

                Assert.False(design.isSynced);
                Assert.Same(design, DesignManager.Instance.GetDesign(design.globalUID));
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));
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
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));

                sm.AddComment(design.globalUID, "", "Nice tower", 0, HandleSocialEvents.Instance.gameObject);

                Assert.True(AccountsTests.RunUntil(() => design.commentList.Count > 0));
                var comment = design.commentList.Single();
                Assert.Equal("Nice tower", comment.text);
                Assert.Equal("SocialCommenter", comment.username);
                Assert.True(comment.id > 0);
            }
        }

        [Fact]
        public void ProxyUserWithADomainIsStoredSplitAndTurnsOffThePlainWebPath()
        {
            Engine.Reset();
            Application.dataRoot = Path.Combine(Path.GetTempPath(), "social-tests-" + Guid.NewGuid().ToString("N"));
            using (var server = new GameServer.Server().Start())
            {
                Player.Program.Start(server.Address);
                var sm = SocialManager.Instance;

                sm.SetProxyInfo(true, "proxy.school.example", "8080", "SCHOOL\\jane", "pw", false);

                Assert.Equal("SCHOOL", PlayerPrefs.GetString("proxyDomain"));
                Assert.Equal("jane", PlayerPrefs.GetString("proxyUsername"));
                Assert.Equal("proxy.school.example", PlayerPrefs.GetString("proxyHost"));
                Assert.Equal("8080", PlayerPrefs.GetString("proxyPort"));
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
                Directory.CreateDirectory(MakerAssets.PATH_ROOT + "Lee_" + sm.GetMd5Hash("leepw") + "_12");

                LoginManager.Instance.usernameInputText = "kim";
                sm.m_sPassword = sm.GetMd5Hash("not kim's");
                Assert.False(sm.LogInOffline());
                LoginManager.Instance.usernameInputText = "Lee";
                sm.m_sPassword = sm.GetMd5Hash("leepw");
                Assert.False(sm.LogInOffline());
                Assert.Equal(0, sm.m_nUserID);
            }
        }

        [Fact]
        public void GallerySearchFindsASharedDesignByAWordOfItsTitleAndDropsRepliesForAnotherGallery()
        {
            using (var server = new GameServer.Server().Start())
            {
                var sm = StartLoggedIn(server, "SocialSearcher");
                var design = NewDesign(sm, "Red rocket");
                design.isShared = true;
                HandleSocialEvents.Instance.SaveChanges(design);
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));

                // The request that Search.OnSubmit makes for the world gallery (its gallery widgets are scene content
                // that the scene stand-in leaves blank), tagged with the gallery and search options as Search tags it.
                DesignManager.Instance.currentGallery = DesignManager.Instance.buttonGallery;
                Search.Instance.sPreviousInputText = "rocket";
                var galleryAndOptions = DesignManager.Instance.currentGallery.name + " " + Search.Instance.GetCurrentSearchOptions(false);

                Search.Instance.isSearchRequestRunning = true;
                sm.GetMatchingLevels("rocket", -1, -1, false, -1, false, DesignManager.Instance.gallerySearchLimit, 0, Search.Instance.sCurrentOrderBy,
                    Search.Instance.sCurrentShowBy, "World", false, false, HandleSocialEvents.Instance.gameObject, "AnotherGallery " + Search.Instance.GetCurrentSearchOptions(false));
                Assert.True(AccountsTests.RunUntil(() => !Search.Instance.isSearchRequestRunning));
                Assert.Empty(DesignManager.Instance.searchedDesigns);

                sm.GetMatchingLevels("rocket", -1, -1, false, -1, false, DesignManager.Instance.gallerySearchLimit, 0, Search.Instance.sCurrentOrderBy,
                    Search.Instance.sCurrentShowBy, "World", false, false, HandleSocialEvents.Instance.gameObject, galleryAndOptions);

                Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.searchedDesigns.Any(d => d.globalUID == design.globalUID)));
                Assert.Equal("Red rocket", DesignManager.Instance.searchedDesigns.Single(d => d.globalUID == design.globalUID).title);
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
                DesignManager.Instance.ownedDesigns.Remove(design.globalUID);

                sm.StartCoroutine(sm.GetOwnedDesigns(HandleSocialEvents.Instance.gameObject));

                Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.ownedDesigns.ContainsKey(design.globalUID)));
                var fetched = DesignManager.Instance.ownedDesigns[design.globalUID];
                Assert.Equal("Castle", fetched.title);
                Assert.Equal(sm.m_nUserID, fetched.authorID);
            }
        }
    }
}
