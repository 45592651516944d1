using System.Linq;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The challenge gallery: challenges that users made from their designs, as the server holds them, listed and
    /// found by a title word, one of them played and rated.
    /// </summary>
    public class ChallengeGalleryTests
    {
        /// <summary>The challenge's editor, once open: a cube added, finished, and the finish panel's finish pressed: its rating shows.</summary>
        internal static FinishPanel BuildAndFinish()
        {
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled));
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
            Assert.NotNull(ShapeManager.Instance.AddShape("", "cube", Vector3.zero));
            DesignManager.Instance.CompleteDesignButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.CurrentFinishPanel != null));
            FinishPanel finish = DesignManager.Instance.CurrentFinishPanel;
            finish.FinishButtonPressed();
            Assert.True(finish.rateChallengePanel.activeSelf);
            return finish;
        }

        // The gallery's create button: the author builds the template design in the editor, then names the challenge.
        internal static string MakeChallenge(GameServer.Server server, string title, string description, Vector3 shape)
        {
            ChallengeBrowser browser = ChallengeBrowser.Instance;
            int before = server.Gateway.Received.Count(m => m == "AddUserChallenge");
            browser.CreateChallengeButtonPressed();
            Assert.True(browser.createChallengePanel.activeSelf);
            browser.EditTemplateDesign();
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled));
            for (int i = 0; i < 30; i++) Engine.Step(0.02f);
            Assert.NotNull(ShapeManager.Instance.AddShape("", "cube", shape));
            // A new design of its own (the first challenge too: the template's button found no design before).
            string design = ShapeManager.Instance.GetDesign().globalUID;
            Assert.NotEqual("", design);
            DesignManager.Instance.LeaveEditor();
            // Left, the editor's design is the template, and the challenge screen is back; the author types the title and description.
            Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && ChallengeManager.Instance.rootObject.activeSelf));
            Assert.Equal(design, browser.templateDesign.globalUID);
            browser.createChallengeTitleInput.value = title;
            for (int i = 0; i < 5; i++) Engine.Step();
            browser.createChallengeDescriptionInput.value = description;
            browser.CreateChallenge();
            Assert.True(AccountsTests.RunUntil(() => !browser.createChallengePanel.activeSelf));
            Assert.Equal(before + 1, server.Gateway.Received.Count(m => m == "AddUserChallenge"));
            return design;
        }

        [Fact]
        public void ChallengesMadeFromTwoDesignsAreFoundInTheGalleryAndOneIsPlayedAndRated()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                SocialManager sm = GamesTests.LogIn(server, "Author");
                InfiniteScrollChallenges gallery = ChallengeBrowser.Instance.missionScroller;
                // The challenges tab's world: the rocket launched from its pad goes to the players' challenges.
                HomeMenu.Instance.OpenTab(HomeMenu.Instance.challengeTab);
                IsoWorld.Instance.LaunchRocket();
                Assert.True(AccountsTests.RunUntil(() => ChallengeBrowser.Instance.browserPanel.activeSelf));

                string bridge = MakeChallenge(server, "Bridge builder", "Build a bridge", new Vector3(10, 0, 0));
                string tower = MakeChallenge(server, "Tower maker", "Build a tower", new Vector3(-10, 0, 0));
                Assert.NotEqual(bridge, tower);
                Assert.True(AccountsTests.RunUntil(() => gallery._searched.Count == 2));
                Assert.Equal(new[] { "Bridge builder", "Tower maker" }, gallery._searched.Cast<Challenge>().Select(c => c.title).OrderBy(t => t));

                // Typed words narrow the list.
                gallery.searchInput.value = "bridge";
                gallery.SearchSubmit();
                Assert.True(AccountsTests.RunUntil(() => gallery._searched.Count == 1));
                int id = ((Challenge)gallery._searched.Single()).id;

                // Its tile selects it.
                Assert.True(AccountsTests.RunUntil(() => gallery.wrapContent.GetComponentsInChildren<ChallengeBrowseObject>(true).Any(t => t.ChallengeId == id)));
                gallery.wrapContent.GetComponentsInChildren<ChallengeBrowseObject>(true).First(t => t.ChallengeId == id).ClickedObject();
                Challenge found = ChallengeBrowser.Instance.GetSelectedChallenge();
                Assert.Equal(bridge, found.templateDesignUID);
                Assert.Equal("Author", found.authorName);
                Assert.Equal("Bridge builder", ChallengeBrowser.Instance.selectedTitleLabel.text);

                // Played: the editor opens on the challenge's design; built and finished, it is rated.
                ChallengeBrowser.Instance.PlaySelectedChallenge();
                FinishPanel finish = BuildAndFinish();
                Assert.Same(found, ChallengeManager.Instance.activeChallenge);
                finish.RateStarPressed(finish.rateChallengeStars[3].gameObject);
                finish.CloseChallengeRating();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("RateChallenge")));
                Assert.Equal(Challenge.CompleteStatus, found.Status);
                Assert.Equal(4, found.myRating);
            }
        }

        [Fact]
        public void ADesignFinishedAtOnceIsListedOnItsChallengesPageForAnotherUser()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A new user finishes the training lab's first challenge at once (one save, at the finish) and makes it public.
                GamesTests.NewUserWithHero(server, "Quick");
                ChallengeManager cm = ChallengeManager.Instance;
                cm.EnterTutorialChallenges();
                Assert.True(AccountsTests.RunUntil(() => cm.locationsFetchedThisSession[(int)ChallengeManager.ChallengeLocation.firstChallenges]));
                cm.challengeObjects.First(o => o.challenge != null && o.challenge.id == 1).startButton.OnClick();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled));
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.NotNull(ShapeManager.Instance.AddAndSelectShape(Vector3.zero, "cube"));
                DesignManager.Instance.CompleteDesignButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => CompleteStepsHandler.Instance.standardRewardPanel.activeInHierarchy));
                DesignInfo quick = ShapeManager.Instance.GetDesign();
                CompleteStepsHandler.Instance.PublicButtonPressed();
                Assert.True(quick.isShared);
                cm.RewardClicked();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("ShareDesign")));
                Assert.DoesNotContain(quick.tagDatas, t => t.text.StartsWith("_challenge"));

                // Another new user's press of the challenge's gallery button lists it.
                GamesTests.NewUserWithHero(server, "Other");
                cm = ChallengeManager.Instance;
                cm.EnterTutorialChallenges();
                Assert.True(AccountsTests.RunUntil(() => cm.locationsFetchedThisSession[(int)ChallengeManager.ChallengeLocation.firstChallenges]
                    && !LoginManager.Instance.inLoginProcess && cm.rootObject.activeInHierarchy));
                cm.challengeObjects.First(o => o.challenge != null && o.challenge.id == 1).galleryButton.GetComponent<UIButton>().OnClick();
                Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.searchedDesigns.Any(d => d != null && d.globalUID == quick.globalUID)));
            }
        }
    }
}
