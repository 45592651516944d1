using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class MendsTests
    {
        [Fact]
        public void SearchResultsKeepTheirPageIndexWhenAnEarlierOneIsSkipped()
        {
            Engine.Reset();
            var go = new GameObject("scroll");
            go.SetActive(false);
            var scroll = go.AddComponent<InfiniteScroll>();
            var shown = new GroupNotification { groupType = "design_like", targetId = "a" };
            var next = new GroupNotification { groupType = "design_like", targetId = "b" };
            scroll._searched.Add(shown);

            // A page starting at 5 whose first result is already listed: the second result
            // belongs at 6, with 5 left empty for its row.
            scroll.AddSearchResults(new List<ISearchable> { shown, next }, 5);

            Assert.Equal(7, scroll._searched.Count);
            Assert.Null(scroll._searched[5]);
            Assert.Same(next, scroll._searched[6]);
        }

        [Fact]
        public void MeshRecordOverTheIndexLimitKeepsEachCornerOnceAndEveryTriangle()
        {
            // 66,000 vertices, each corner written twice: over the engine's 65,535.
            var mesh = new DataModelMesh { vertices = new Vector3[66000], triangles = new int[66000] };
            for (int i = 0; i < 66000; i++)
            {
                mesh.vertices[i] = new Vector3(i / 2, 0, 0);
                mesh.triangles[i] = i;
            }

            new BigMeshSplitter().Process(mesh);

            Assert.Equal(33000, mesh.vertices.Length);
            Assert.Equal(66000, mesh.triangles.Length);
            Assert.Equal(new Vector3(32999, 0, 0), mesh.vertices[mesh.triangles[65999]]);
        }

        [Fact]
        public void SocialEventsWakeWithTheStarterShapeCategories()
        {
            Engine.Reset();
            var events = new GameObject("HandleSocialEvents").AddComponent<HandleSocialEvents>();

            Assert.Same(events.BasicShapeIds, events.meshInCategoriesIds["_44"]);
            Assert.Same(events.ClassicShapeIds, events.meshInVoxelCategoriesIds["_23"]);
        }

        [Fact]
        public void FinishedMazeRunIsRecordedAndRacedAsAGhostOnTheNextPlay()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                GamesTests.LogIn(server, "GhostRunner");
                MakerAssets.Instance.SetPaths(false);
                var maze = GamesTests.MakeMaze();
                GameBrowser.Instance.topTimeLabels = GamesTests.Labels(5);
                var game = new Challenge { id = 34, challengeType = Challenge.ChallengeType.maze, bestScore = -1, authorId = 999, templateDesignUID = "ghost-maze" };
                GameBrowser.Instance.SelectGame(game);
                ChallengeManager.Instance.activeChallenge = game;
                DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.playGame;

                // A played run after the countdown writes a frame every recordDelta and one at the finish.
                maze.CountdownEnded();
                for (int i = 1; i <= 20; i++)
                {
                    maze.avatar.transform.position = new Vector3(i, 0, 0);
                    Engine.Step(0.05f);
                }
                maze.ReachedMazeEnd();
                Assert.StartsWith(Application.persistentDataPath, MakerAssets.PATH_GHOSTS);
                Assert.True(File.Exists(MakerAssets.PATH_GHOSTS + "34/34.grun"));

                // Playing the game again loads that run, and the countdown starts the race against it.
                GameBrowser.Instance.PlaySelectedGame();
                Assert.True(AccountsTests.RunUntil(() => maze.ghostRun != null));
                Assert.True(maze.ghostRun.ghostFrames.Count >= 3);
                Assert.Equal(20f, maze.ghostRun.ghostFrames[maze.ghostRun.ghostFrames.Count - 1].points.x);
                maze.CountdownEnded();
                Assert.True(maze.ghost.activeSelf);
            }
        }

        [Fact]
        public void GoogleSignInHandsTheFirebaseTokenToTheServer()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                Firebase.Auth.FirebaseAuth.TestUser = new Firebase.Auth.FirebaseUser { DisplayName = "Ann", Email = "ann@example.org", UserId = "g1", Token = "firebase-token" };
                try
                {
                    FirebaseManager.instance.UserSignedInGoogle("google-id-token");
                    Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("LoginWithGoogleFirebase")));
                }
                finally
                {
                    Firebase.Auth.FirebaseAuth.TestUser = null;
                }
            }
        }
    }
}
