using System.Linq;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The help videos: the challenge's video from the editor's video button and a help clip in help mode,
    /// each played and closed, the time watched told to the server.
    /// </summary>
    public class HelpTests
    {
        [Fact]
        public void ChallengeVideoAndHelpClipPlayAndCloseAndTheServerHearsOfEach()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                SocialManager sm = GamesTests.LogIn(server, "Watcher");
                ChallengeManager cm = ChallengeManager.Instance;
                HelpManager help = HelpManager.Instance;
                cm.EnterTutorialChallenges();
                Assert.True(AccountsTests.RunUntil(() => cm.locationsFetchedThisSession[0]));
                cm.challengeObjects.First(o => o.challenge != null && o.challenge.id == 1).startButton.OnClick();

                // The challenge's video button.
                cm.WatchChallengeVideoEditorButtonPressed();
                Assert.True(help.movieTexturePanel.activeSelf);
                Assert.Equal("challenge", help._currentMovie.title);
                help.CloseMoviePanel();
                Assert.False(help.movieTexturePanel.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.PlayedVideo(sm.m_nUserID, "challenge", "1")));

                // The help button: outside the editor no tool offers help, so help mode turns itself off again.
                help.OnHelpButtonClicked();
                Assert.False(help.helping);
                // A tool's help clip.
                help.PlayMovie("Rotate");
                Assert.True(help.movieTexturePanel.activeSelf);
                help.CloseMoviePanel();
                Assert.False(help.overlay.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.PlayedVideo(sm.m_nUserID, "other", "0")));
            }
        }
    }
}
