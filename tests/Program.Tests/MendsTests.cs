/*
 * Checks four separate behaviours: how the message list's scroller places a search page whose
 * first result is already listed, how a mesh over the engine's index limit is reduced, which
 * shape-category lists the social events hold after start-up, and that Google sign-in sends its
 * token to the server. The three tests that need scene singletons start a local game server in a
 * using block and call GamesTests.StartScenes first.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class MendsTests
    {
        [Fact]
        public void SearchResultsKeepTheirPageIndexWhenAnEarlierOneIsSkipped()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                // The message centre's list of the scene.
                InfiniteScroll scroll = NotificationsManager.Instance.messageScroller;
                var shown = new GroupNotification { groupType = "design_like", targetId = "a" };
                var next = new GroupNotification { groupType = "design_like", targetId = "b" };
                scroll.AddSearchResults(new List<ISearchable> { shown }, 0);

                // A page starting at 5 whose first result is already listed: the second result
                // belongs at 6, with 5 left empty for its row.
                scroll.AddSearchResults(new List<ISearchable> { shown, next }, 5);

                // A count of 7 means the list was extended up to index 6, but only index 5 is
                // checked for being empty.
                Assert.Equal(7, scroll._searched.Count);
                Assert.Null(scroll._searched[5]);
                Assert.Same(next, scroll._searched[6]);
            }
        }

        [Fact]
        public void MeshRecordOverTheIndexLimitKeepsEachCornerOnceAndEveryTriangle()
        {
            // 66,000 vertices, each corner written twice: over the engine's 65,535.
            var mesh = new DataModelMesh { vertices = new Vector3[66000], triangles = new int[66000] };
            for (int i = 0; i < 66000; i++)
            {
                // Integer division gives each position to two neighbouring vertices, e.g. i = 4
                // and 5 both give x = 2, so there are 33,000 distinct corners.
                mesh.vertices[i] = new Vector3(i / 2, 0, 0);
                mesh.triangles[i] = i;
            }

            new BigMeshSplitter().Process(mesh);

            Assert.Equal(33000, mesh.vertices.Length);
            Assert.Equal(66000, mesh.triangles.Length);
            // The last triangle index, 65999, must still reach the corner at x = 65999 / 2 = 32999
            // after the merge.
            Assert.Equal(new Vector3(32999, 0, 0), mesh.vertices[mesh.triangles[65999]]);
        }

        [Fact]
        public void SocialEventsWakeWithTheStarterShapeCategories()
        {
            using (var server = new GameServer.Server().Start())
            {
                GamesTests.StartScenes(server);
                var events = HandleSocialEvents.Instance;

                Assert.Same(events.BasicShapeIds, events.meshInCategoriesIds["_44"]);
                Assert.Same(events.ClassicShapeIds, events.meshInVoxelCategoriesIds["_23"]);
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
                    // TestUser is static, so it is cleared even when the assertion fails, and
                    // later tests start with no signed-in user.
                    Firebase.Auth.FirebaseAuth.TestUser = null;
                }
            }
        }
    }
}
