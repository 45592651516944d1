using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The image maker (generator mode): the Player's generator start makes the game the image maker, whose
    /// ProductCreator (in the editor scene) works through the server stand-in's job queues, over https at the
    /// host that the config file names (the production settings), and sends its results back.
    /// </summary>
    public class GeneratorTests
    {
        static void StartGame(GameServer.Server server, string generator = null)
        {
            Engine.Reset();
            Application.dataRoot = Path.Combine(Path.GetTempPath(), "generator-tests-" + Guid.NewGuid().ToString("N"));
            Player.Program.Start(generator == null ? server.Address : server.SecureAddress, generator);
        }

        // A user makes an account and saves designs of a cube each; the uids, as the server holds them.
        static string[] SaveDesigns(GameServer.Server server, params string[] titles)
        {
            StartGame(server);
            var sm = SocialManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => sm.m_bIsConnectedToInternet && ReferenceManagerStart.Instance != null && DesignManager.Instance != null));
            sm.CreateAccountWithUsername("GeneratorTester", "secret", LoginManager.Instance.gameObject);
            Assert.True(AccountsTests.RunUntil(() => sm.m_bIsLoggedIn && !sm.m_bLoggingInOutInProgress));
            return titles.Select(title =>
            {
                var design = new DesignInfo { globalUID = Guid.NewGuid().ToString(), title = title, designType = EnuDesignType.Default, authorID = sm.m_nUserID };
                design.shapeList.Add(DataModelShape.CreateShape("cube", "", Vector3.zero, Vector3.one * 10));
                HandleSocialEvents.Instance.SaveChanges(design);
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));
                return design.globalUID;
            }).ToArray();
        }

        [Fact]
        public void SavedDesignsComeBackFromTheImageMakerWithTheirSTL()
        {
            using (var server = new GameServer.Server().Start().StartTls(443))
            {
                string[] uids = SaveDesigns(server, "Tower", "Bridge");
                Assert.Equal(uids, server.Gateway.Queued("stl-queue"));

                StartGame(server, "STLFile");
                AccountsTests.RunUntil(() => server.Gateway.Queued("stl-queue").Count == 0);
                Console.WriteLine("DBG " + string.Join(",", server.Gateway.Received));
                Assert.Same(ProductCreator.Instance, ReferenceManagerEditor.Instance.productCreator);
                Assert.All(uids, uid => Assert.NotNull(server.Gateway.File("stl/" + uid.Substring(0, 2) + "/" + uid + ".stl")));
            }
        }
    }
}
