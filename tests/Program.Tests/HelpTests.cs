using System.Linq;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The help videos: the challenge's video from the editor's video button and a tool's clip in help mode (the help button),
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
                GamesTests.LeaveDefaultHero();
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

                // The help button, a shape selected in the editor: its tools flash, and the snapping icon pressed plays its clip.
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled));
                ShapeManager.Instance.AddAndSelectShape(Vector3.zero, "cube");
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                help.OnHelpButtonClicked();
                Assert.True(help.helping);
                Assert.Contains(help.validHelpButtons, b => b.isVisible && b.GetComponent<TweenColor>() != null);
                ShapeManager.Instance.ToggleSnapping();
                Assert.Equal("Snap", help._currentMovie.title);
                Assert.True(help.movieTexturePanel.activeSelf);
                Assert.False(help.helping);
                help.CloseMoviePanel();
                Assert.False(help.overlay.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.PlayedVideo(sm.m_nUserID, "other", "0")));
            }
        }
    }
}
