using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The game modes of the start and editor scenes, built as the Player builds them: maze
    /// ratings and maze completions, reported to the server stand-in; the game door that opens the game browser.
    /// </summary>
    public class GamesTests
    {
        /// <summary>The game started against the server, with the start and editor scenes loaded, its data in root (a fresh folder if none).</summary>
        internal static void StartScenes(GameServer.Server server, string root = null)
        {
            Engine.Reset();
            Application.dataRoot = root ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jobs567-" + Guid.NewGuid().ToString("N"));
            Player.Program.Start(server.Address);
            SocialManager.usingWebPipe = false;
            Engine.Step();
            Player.Scenes.Build("Maker3DStart");
            Player.Scenes.Build("Maker3DEditor");
            Engine.Step();
        }

        /// <summary>
        /// Makes an account on the server through the game, which logs the player in: once the login screen is up (it
        /// turns auto-login off), until it is gone again (the home screen then opens the challenges tab).
        /// </summary>
        internal static SocialManager LogIn(GameServer.Server server, string username)
        {
            var sm = SocialManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => PlayerPrefs.HasKey("AutoLogin")));
            sm.CreateAccountWithUsername(username, "secret567", LoginManager.Instance.gameObject);
            Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("CreateAccountWithUsername") && !sm.m_bLoggingInOutInProgress && sm.m_bIsLoggedIn
                && !LoginManager.Instance.inLoginProcess));
            return sm;
        }

        /// <summary>A row of labels, as the scene gives the panels that hold arrays of them.</summary>
        internal static UILabel[] Labels(int n)
        {
            return Enumerable.Range(0, n).Select(i => new GameObject("Label" + i).AddComponent<UILabel>()).ToArray();
        }

        static int Count(GameServer.Server server, string method)
        {
            lock (server.Gateway.Received) return server.Gateway.Received.Count(m => m == method);
        }

        [Fact]
        public void MazeRatingUpdatesTheGamesTotalsOnceAndTellsTheServer()
        {
            using (var server = new GameServer.Server().Start())
            {
                StartScenes(server);
                LogIn(server, "MazeRater");
                GameMaker maker = GameMaker.Instance;
                GameBrowser.Instance.topTimeLabels = Labels(5);
                var game = new Challenge { id = 31, challengeType = Challenge.ChallengeType.maze, myRating = -1, rateSum = 10, rateCount = 4 };
                GameBrowser.Instance.SelectGame(game);

                // A first rating adds to the count and the sum.
                maker.ShowRateGamePanel();
                Assert.True(maker.rateGamePanel.activeSelf);
                maker.RateStarPressed(maker.rateGameStars[3].gameObject);
                maker.CloseGameRating();
                Assert.Equal(5, game.rateCount);
                Assert.Equal(14, game.rateSum);
                Assert.Equal(4, game.myRating);
                Assert.False(maker.rateGamePanel.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => Count(server, "RateChallenge") == 1));

                // Re-rating replaces the player's stars in the sum; the panel shows the old rating first.
                maker.ShowRateGamePanel();
                Assert.Equal(4, maker.rateGameStars.Count(s => s.gameObject.activeSelf));
                maker.RateStarPressed(maker.rateGameStars[1].gameObject);
                maker.CloseGameRating();
                Assert.Equal(5, game.rateCount);
                Assert.Equal(12, game.rateSum);
                Assert.True(AccountsTests.RunUntil(() => Count(server, "RateChallenge") == 2));

                // Closing without pressing a star, or pressing the same rating, sends nothing.
                maker.ShowRateGamePanel();
                maker.CloseGameRating();
                maker.ShowRateGamePanel();
                maker.RateStarPressed(maker.rateGameStars[1].gameObject);
                maker.CloseGameRating();
                for (int i = 0; i < 20; i++) { Engine.Step(); Thread.Sleep(5); }
                Assert.Equal(2, Count(server, "RateChallenge"));
                Assert.Equal(12, game.rateSum);
            }
        }

        /// <summary>The maze game of the start scene (GameMaker.games[0]), with its avatar (a hero that walks the maze), made the active game.</summary>
        internal static MazeMaker MakeMaze()
        {
            var maze = (MazeMaker)GameMaker.Instance.games[0];
            GameMaker.Instance.activeGame = maze;
            return maze;
        }

        [Fact]
        public void FinishedMazeRunKeepsThePlayersBestTimeOnTheLeaderboard()
        {
            using (var server = new GameServer.Server().Start())
            {
                StartScenes(server);
                SocialManager sm = LogIn(server, "MazeRunner");
                MazeMaker maze = MakeMaze();
                GameBrowser.Instance.topTimeLabels = Labels(5);
                var game = new Challenge { id = 32, challengeType = Challenge.ChallengeType.maze, bestScore = -1, authorId = 999 };
                game.bestScores[0] = new BestScore("Ann", 10000);
                game.bestScores[1] = new BestScore("Bob", 20000);
                game.bestScores[2] = new BestScore("Cy", 30000);
                GameBrowser.Instance.SelectGame(game);
                ChallengeManager.Instance.activeChallenge = game;
                DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.playGame;

                // A first time between Ann's and Bob's takes second place.
                maze.CompleteActiveGame(15000);
                Assert.Equal(15000, game.bestScore);
                Assert.Equal(new[] { "Ann", "MazeRunner", "Bob", "Cy" }, game.bestScores.Where(b => b != null).Select(b => b.username));
                Assert.False(maze.confettiParticle.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => Count(server, "UpdateUserChallenge") == 1));

                // A faster run moves the player's own row, not a new one, to first: a world record.
                maze.CompleteActiveGame(9000);
                Assert.Equal(new[] { "MazeRunner", "Ann", "Bob", "Cy" }, game.bestScores.Where(b => b != null).Select(b => b.username));
                Assert.Equal(9000, game.bestScores[0].score);
                Assert.True(maze.confettiParticle.activeSelf);

                // A slower run is reported but keeps the best time.
                maze.CompleteActiveGame(50000);
                Assert.Equal(9000, game.bestScore);
                Assert.Equal(9000, game.bestScores[0].score);
                Assert.True(AccountsTests.RunUntil(() => Count(server, "UpdateUserChallenge") == 3));

                // In the editor's test runs the time stays with this creation and is not sent.
                DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.normal;
                maze.CompleteActiveGame(7000);
                maze.CompleteActiveGame(8000);
                Assert.Equal(7000, maze.bestTimeThisCreation);
                Assert.Equal(9000, game.bestScore);
                Assert.True(maze.keepMakingButton.activeSelf);
                for (int i = 0; i < 20; i++) { Engine.Step(); Thread.Sleep(5); }
                Assert.Equal(3, Count(server, "UpdateUserChallenge"));
            }
        }

        /// <summary>A new user, with a hero made, goes through the game cabinet's door: the game browser opens.</summary>
        internal static void NewUserAtGameBrowser(GameServer.Server server)
        {
            NewUserWithHero(server);
            // The game cabinet's door: the hero walks to it and goes in; the browser opens on the maze, at its
            // title screen for a user who has made no maze yet.
            IsoWorld.Instance.GetComponentsInChildren<DoorEnterTrigger>(true).Single(d => d.doorType == DoorType.game).EnterWhenHeroArrives();
            Assert.True(AccountsTests.RunUntil(() => GameMaker.Instance.gameBrowserPanel.activeSelf));
        }

        /// <summary>The game started; a new user makes a hero, takes a name (a new one unless given), skips the password and
        /// is welcomed (the game's new-user flow).</summary>
        internal static void NewUserWithHero(GameServer.Server server, string name = null)
        {
            HeroTests.OpenEditorAsNewUser(server);
            var login = LoginManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Hero));
            HeroEditor.Instance.FinishButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => login.usernamePanel.activeSelf));
            login.newUsernameInput[login.visibleIdx].value = name ?? "GameFan" + Guid.NewGuid().ToString("N").Substring(0, 6);
            login.SubmitNewUsername();
            Assert.True(AccountsTests.RunUntil(() => ChallengeManager.CheckpointActive && ChallengeManager.Instance.checkpointDoYouUse.activeSelf));
            ChallengeManager.Instance.ChoosePasswordButtonPressed();
            ChallengeManager.Instance.SkipPasswordPressed();
            ChallengeManager.Instance.ConfirmSkipPassword();
            Assert.True(AccountsTests.RunUntil(() => login.welcomeUserPanel.activeSelf && login.welcomeUserNextButton[login.visibleIdx].gameObject.activeSelf));
            login.WelcomeNextButtonPressed();
            Assert.True(AccountsTests.RunUntil(() => SocialManager.Instance.m_bIsLoggedIn && !login.inLoginProcess && DesignManager.Instance.GetUserHero() != null));
        }

        [Fact]
        public void GameDoorOpensTheGameBrowserForANewUserWithAHero()
        {
            using (var server = new GameServer.Server().Start())
            {
                NewUserAtGameBrowser(server);
                Assert.Same(GameMaker.Instance.games[0], GameMaker.Instance.activeGame);
                Assert.True(GameBrowser.Instance.titleScreenPanel.activeSelf);
            }
        }

        [Fact]
        public void MazeMadeFromAStarterDesignIsPlayedInTheEditor()
        {
            using (var server = new GameServer.Server().Start())
            {
                NewUserAtGameBrowser(server);
                GameBrowser browser = GameBrowser.Instance;
                // Make: the template browser shows the game's five starter designs (shipped with the game).
                browser.CreateGameButtonPressed();
                Assert.True(browser.templatePanel.activeSelf);
                Assert.Equal(5, browser.templateDesigns.Count);
                Assert.Equal("Starter 1", browser.templateItems[0].designInfo.title);

                // A starter opens in the maze editor as the user's own copy.
                browser.SelectTemplate(browser.templateItems[0]);
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Editing));
                DesignInfo maze = ShapeManager.Instance.GetDesign();
                Assert.Equal(EnuDesignType.Voxel, maze.designType);
                Assert.NotEqual(browser.templateDesigns[0].globalUID, maze.globalUID);

                // It holds the starter's start and end; the user plays it from the editor: the hero stands on the start.
                Assert.Equal(new[] { DataModel.ItemType.StartPoint, DataModel.ItemType.EndPoint }, maze.gameData.items.Select(i => i.itemType));
                var mazeGame = (MazeMaker)GameMaker.Instance.activeGame;
                Assert.True(mazeGame.needTestShield.activeSelf);
                GameMaker.Instance.Play();
                Assert.Equal(GameState.Playing, GameMaker.Instance.gameState);
                Assert.True(mazeGame.avatar.activeSelf);
                Assert.False(mazeGame.needStartHint.activeSelf);
                // The hero walks ahead (the camera looks from the start to the end) until it meets the end marker: the
                // maze is won in its test run, so it may be finished.
                Input.SetKey(KeyCode.W, true);
                Assert.True(AccountsTests.RunUntil(() => !mazeGame.needTestShield.activeSelf));
                Input.SetKey(KeyCode.W, false);
            }
        }

        [Fact]
        public void MazeSharedByOneUserIsListedInAnotherMazeMakersGameBrowser()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A makes a maze from a starter, tests it, finishes and publishes it with a title and description.
                NewUserAtGameBrowser(server);
                GameBrowser browser = GameBrowser.Instance;
                browser.CreateGameButtonPressed();
                browser.SelectTemplate(browser.templateItems[0]);
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Editing));
                GameMaker.Instance.Play();
                Input.SetKey(KeyCode.W, true);
                Assert.True(AccountsTests.RunUntil(() => !((MazeMaker)GameMaker.Instance.activeGame).needTestShield.activeSelf));
                Input.SetKey(KeyCode.W, false);
                GameMaker.Instance.EditorFinishButtonPressed();
                DesignManager.Instance.LeaveEditor();
                Assert.True(AccountsTests.RunUntil(() => browser.createGamePanel.activeSelf));
                browser.createGameTitleInput.value = "Twisty maze";
                browser.createGameDescriptionInput.value = "Find the way out";
                browser.InputChanged();
                browser.CreateGame();
                Assert.True(AccountsTests.RunUntil(() => Count(server, "AddUserChallenge") == 1));

                // B has made a maze before (the tutorial's end tells the server); at the next login the game door
                // opens B's maze list, which holds A's maze.
                NewUserAtGameBrowser(server);
                SocialManager.Instance.AddUserCompletionByName("has_made_maze", "", HandleSocialEvents.Instance.gameObject);
                Assert.True(AccountsTests.RunUntil(() => Count(server, "AddUserCompletionByName") == 1));
                var root = Application.dataRoot;
                Engine.Reset();
                Application.dataRoot = root;
                Player.Program.Start(server.Address);
                Assert.True(AccountsTests.RunUntil(() => SocialManager.Instance.m_bIsLoggedIn && !LoginManager.Instance.inLoginProcess));
                Assert.True(SocialManager.Instance.localUserInfo.hasMadeMaze);
                IsoWorld.Instance.GetComponentsInChildren<DoorEnterTrigger>(true).Single(d => d.doorType == DoorType.game).EnterWhenHeroArrives();
                InfiniteScrollChallenges list = GameBrowser.Instance.gameScroller;
                Assert.True(AccountsTests.RunUntil(() => GameBrowser.Instance.browserPanel.activeSelf && list._searched.Count == 1));
                var game = (Challenge)list._searched[0];
                Assert.Equal("Twisty maze", game.title);
                // Its maze design comes with it, for the browser to show and play.
                Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.searchedDesigns.Any(d => d != null && d.globalUID == game.templateDesignUID)));
                Assert.False(GameBrowser.Instance.titleScreenPanel.activeSelf);

                // Its row shows it; B clicks the row, sees the game's page and plays it: the maze opens to play.
                Assert.True(AccountsTests.RunUntil(() => list.wrapContent.GetComponentsInChildren<GameBrowseObject>(true).Any(r => r.ChallengeId == game.id)));
                var row = list.wrapContent.GetComponentsInChildren<GameBrowseObject>(true).First(r => r.ChallengeId == game.id);
                Assert.Equal("Twisty maze", row.titleLabel.text);
                row.OnClick();
                Assert.True(GameBrowser.Instance.selectedGamePanel.activeSelf);
                Assert.Equal("Find the way out", GameBrowser.Instance.selectedDescriptionLabel.text);
                GameBrowser.Instance.PlaySelectedGame();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && GameMaker.Instance.gameState == GameState.Playing));
                Assert.Same(game, ChallengeManager.Instance.activeChallenge);
                // After the countdown B's hero walks to the end; the run is kept as B's ghost.
                var maze = (MazeMaker)GameMaker.Instance.activeGame;
                Assert.True(AccountsTests.RunUntil(() => GameMaker.Instance.gameState == GameState.Playing && !maze.isCountdownActive));
                Input.SetKey(KeyCode.W, true);
                Assert.True(AccountsTests.RunUntil(() => System.IO.File.Exists(MakerAssets.PATH_GHOSTS + game.id + "/" + game.id + ".grun")));
                Input.SetKey(KeyCode.W, false);
                // Its end panel's finish button asks B to rate the maze; B gives it four stars, which the server is told.
                Assert.True(maze.endGameUiPanel.activeSelf);
                maze.CloseEndGameUi();
                GameMaker maker = GameMaker.Instance;
                Assert.True(maker.rateGamePanel.activeSelf);
                maker.RateStarPressed(maker.rateGameStars[3].gameObject);
                maker.CloseGameRating();
                Assert.Equal(4, game.myRating);
                Assert.True(AccountsTests.RunUntil(() => Count(server, "RateChallenge") == 1));

                // B plays it again: the ghost of B's run races B after the countdown.
                GameBrowser.Instance.PlaySelectedGame();
                Assert.True(AccountsTests.RunUntil(() => maze.ghostRun != null && GameMaker.Instance.gameState == GameState.Playing && !maze.isCountdownActive));
                Assert.True(maze.ghost.activeSelf);
            }
        }

        /// <summary>The game started with the quality the player chose last time.</summary>
        static PerfManager StartWithQuality(GameServer.Server server, int saved)
        {
            Engine.Reset();
            Application.dataRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jobs567-" + Guid.NewGuid().ToString("N"));
            PlayerPrefs.SetInt("QualityLevel", saved);
            Player.Program.Start(server.Address);
            Engine.Step();
            return PerfManager.Instance;
        }

        [Fact]
        public void SavedQualityIsEitherTheLowOrTheHighLevelWithItsAntiAliasing()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A level above high (from the old quality popup) starts high: shaders and 4x anti-aliasing.
                PerfManager perf = StartWithQuality(server, 5);
                Assert.Equal(3, QualitySettings.GetQualityLevel());
                Assert.True(perf.highQualityShadersOn);
                Assert.Equal(4, QualitySettings.antiAliasing);
                Assert.False(UserSettings.Instance.qualityToggle.value);

                // Anything below high starts low, with the low-quality toggle on.
                perf = StartWithQuality(server, 2);
                Assert.Equal(0, QualitySettings.GetQualityLevel());
                Assert.False(perf.highQualityShadersOn);
                Assert.Equal(0, QualitySettings.antiAliasing);
                Assert.True(UserSettings.Instance.qualityToggle.value);

                // The settings' choice is kept for the next start.
                perf.SetQuality(5);
                Assert.Equal(8, QualitySettings.antiAliasing);
                Assert.False(perf.highQualityShadersOn);
                Assert.Equal(5, PlayerPrefs.GetInt("QualityLevel"));
            }
        }
    }
}
