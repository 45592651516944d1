using System.Linq;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The challenge gallery: challenges that users made, as the server holds them, listed and found by a
    /// title word, one of them selected.
    /// </summary>
    public class ChallengeGalleryTests
    {
        [Fact]
        public void GalleryListsTheChallengesUsersMadeAndFindsOneByItsTitle()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                SocialManager sm = GamesTests.LogIn(server, "Author");
                // Two challenges made from two designs.
                sm.AddUserChallenge("Bridge builder", "Build a bridge", (int)EnuDesignType.Shaper, "design-a", (int)Challenge.ChallengeType.userChallenges, HandleSocialEvents.Instance.gameObject);
                sm.AddUserChallenge("Tower maker", "Build a tower", (int)EnuDesignType.Shaper, "design-b", (int)Challenge.ChallengeType.userChallenges, HandleSocialEvents.Instance.gameObject);
                InfiniteScrollChallenges gallery = ChallengeBrowser.Instance.missionScroller;

                ChallengeManager.Instance.OpenChallengeBrowser();
                Assert.True(ChallengeBrowser.Instance.browserPanel.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => gallery._searched.Count == 2));
                Assert.Equal(new[] { "Bridge builder", "Tower maker" }, gallery._searched.Cast<Challenge>().Select(c => c.title).OrderBy(t => t));

                // Typed words narrow the list.
                gallery.searchInput.value = "bridge";
                gallery.SearchSubmit();
                Assert.True(AccountsTests.RunUntil(() => gallery._searched.Count == 1));
                Challenge found = (Challenge)gallery._searched.Single();
                Assert.Equal("design-a", found.templateDesignUID);
                Assert.Equal("Author", found.authorName);

                ChallengeBrowser.Instance.SelectChallenge(found);
                Assert.Same(found, ChallengeBrowser.Instance.GetSelectedChallenge());
                Assert.Equal("Bridge builder", ChallengeBrowser.Instance.selectedTitleLabel.text);
            }
        }
    }
}
