using System;
using System.IO;
using System.Linq;
using DataModel;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The image maker (generator mode): the Player's generator start makes the game the image maker, whose
    /// ProductCreator (in the editor scene) works through the server stand-in's job queues, over https at the
    /// host that the config file names (the production settings), and sends its results back.
    /// </summary>
    public class GeneratorTests : IDisposable
    {
        // The image maker sets the window to its small size (PerfManager), and its failure mode (a static of
        // ProductCreator), which outlive Engine.Reset: the next test starts with them as a new process has them.
        public void Dispose()
        {
            Screen.SetResolution(1280, 720, false);
            ProductCreator.attemptFailures = false;
        }

        static void StartGame(GameServer.Server server, string generator = null)
        {
            Engine.Reset();
            Application.dataRoot = Path.Combine(Path.GetTempPath(), "generator-tests-" + Guid.NewGuid().ToString("N"));
            Player.Program.Start(generator == null ? server.Address : server.SecureAddress, generator);
        }

        // A user makes an account, imports a mesh and saves designs of it (an empty one for a title that starts with
        // "Empty"); the uids, as the server holds them.
        static string[] SaveDesigns(GameServer.Server server, params string[] titles)
        {
            StartGame(server);
            var sm = SocialManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => sm.m_bIsConnectedToInternet && ReferenceManagerStart.Instance != null && DesignManager.Instance != null));
            sm.CreateAccountWithUsername("GeneratorTester", "secret", LoginManager.Instance.gameObject);
            Assert.True(AccountsTests.RunUntil(() => sm.m_bIsLoggedIn && !sm.m_bLoggingInOutInProgress));
            GamesTests.LeaveDefaultHero();
            // The user's own mesh, imported from an STL file.
            string mesh = Guid.NewGuid().ToString();
            byte[] stl = CubeStl();
            MakerAssets.Instance.StlToMesh(mesh, "cube.stl", ref stl, false, new string[0], true, false);
            Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("AddMesh")));
            return titles.Select(title =>
            {
                var design = new DesignInfo { globalUID = Guid.NewGuid().ToString(), title = title, designType = EnuDesignType.Default, authorID = sm.m_nUserID };
                if (!title.StartsWith("Empty")) design.shapeList.Add(DataModelShape.CreateShape(mesh, "", Vector3.zero, Vector3.one * 10));
                HandleSocialEvents.Instance.SaveChanges(design);
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));
                return design.globalUID;
            }).ToArray();
        }

        // A binary STL file of a unit cube: twelve triangles.
        static byte[] CubeStl()
        {
            var v = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 1), new Vector3(1, 1, 1), new Vector3(0, 1, 1) };
            int[] t = { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write(new byte[80]);
            w.Write(t.Length / 3);
            for (int i = 0; i < t.Length; i += 3)
            {
                for (int k = 0; k < 3; k++) w.Write(0f);
                for (int j = 0; j < 3; j++) { w.Write(v[t[i + j]].x); w.Write(v[t[i + j]].y); w.Write(v[t[i + j]].z); }
                w.Write((short)0);
            }
            return data.ToArray();
        }

        [Fact]
        public void SavedDesignsComeBackFromTheImageMakerWithTheirSTLAndAnEmptyOneIsLoggedAsFailed()
        {
            using (var server = new GameServer.Server().Start().StartTls(443))
            {
                // First on the queue, the hero that a new user makes on the way in, then the default hero of the account made
                // without one.
                GamesTests.NewUserWithHero(server);
                string hero = DesignManager.Instance.GetUserHero().globalUID;
                string[] uids = SaveDesigns(server, "Tower", "Bridge", "Empty");
                string[] heroes = { hero, DesignManager.Instance.GetUserHero().globalUID };
                Assert.Equal(heroes.Concat(uids), server.Gateway.Queued("stl-queue"));

                var log = new System.Collections.Generic.List<string>();
                Application.LogCallback listen = (text, trace, type) => { lock (log) log.Add(text); };
                Application.logMessageReceived += listen;
                try
                {
                    StartGame(server, "STLFile");
                    // Each hero's parts are given twelve seconds to show, then its STL is merged in Blender, whose start
                    // ends it on this machine (left on the queue for a later try); the queue goes on.
                    Assert.True(PlayerTests.Steps(() => server.Gateway.Queued("stl-queue").SequenceEqual(heroes), 1200));
                }
                finally { Application.logMessageReceived -= listen; }
                lock (log) Assert.All(heroes, h => Assert.Contains(log, line => line.StartsWith("Start process:") && line.Contains(h) && line.Contains("merge_stls.py")));

                Assert.Same(ProductCreator.Instance, ReferenceManagerEditor.Instance.productCreator);
                foreach (string uid in uids.Take(2))
                {
                    byte[] stl = server.Gateway.File("stl/" + uid.Substring(0, 2) + "/" + uid + ".stl");
                    Assert.NotNull(stl);
                    Assert.True(stl.Length >= 84);
                }
                var fail = Assert.Single(server.Gateway.GenerateFails);
                Assert.Equal(uids[2], fail["DesignUID"]);
                Assert.Equal("Design is empty", fail["ErrorMessage"]);
                Assert.Equal("stl-queue", fail["QueueName"]);

                // Started again with a request sub-type file beside its data folder, the image maker works in its failure
                // mode: the logged failure comes back from the server, and the empty design is tried and logged again.
                StartGame(server, "STLFile");
                File.WriteAllText(Path.Combine(Application.dataPath, "..", "request_sub_type.txt"), "");
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.GenerateFails.Count == 2));
                Assert.Equal(uids[2], server.Gateway.GenerateFails[1]["DesignUID"]);
            }
        }

        [Fact]
        public void TwoDesignsPrintedByAUserComeBackFromTheImageMakerWithTheirSTLAndGcode()
        {
            using (var server = new GameServer.Server().Start().StartTls(443))
            {
                Engine.Reset();
                EditorTests.NewDataRoot();
                ShapeManager editor = EditorTests.OpenEditor(server.Address);
                // Two voxel designs (a column of two blocks, then of three), saved and sent to print: the server asks
                // the image maker for their STL, and for their G-code with the print's settings.
                string[] uids = new[] { 2, 3 }.Select(blocks =>
                {
                    editor.LoadDesign(null, DesignManager.Instance.gameObject, null, EnuDesignType.Voxel, true, true);
                    for (int i = 0; i < 10; i++) Engine.Step(0.02f);
                    ModifyTerrain terrain = World.Instance.modifyTerrain;
                    byte red = (byte)terrain.SelectColour(new Color32(255, 0, 0, 255), 0, 0, false);
                    for (int y = 1; y <= blocks; y++) terrain.voxelObject.SetVoxelAtArrayPosition(new PicaVoxel.PicaVoxelPoint(1, y, 1), new PicaVoxel.Voxel { data = red });
                    string uid = editor.GetDesign().globalUID;
                    editor.SaveCanvas(false);
                    PrinterManager.Instance.OnButtonPrint();
                    PrinterManager.Instance.StartPrint();
                    Assert.True(AccountsTests.RunUntil(() => server.Gateway.Queued("gcode-queue").Contains(uid + ",0.4,0.6,t,")));
                    return uid;
                }).ToArray();

                // The designs' STLs are made (the account's default hero, merged in Blender, stays on the queue).
                StartGame(server, "STLFile");
                Assert.True(AccountsTests.RunUntil(() => !server.Gateway.Queued("stl-queue").Intersect(uids).Any()));
                StartGame(server, "Gcode");
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Queued("gcode-queue").Count == 0));

                var gcodes = uids.Select((uid, n) =>
                {
                    // Each is loaded at its own size (80 a side): its STL is its column, one block across and as high as its blocks.
                    byte[] stl = server.Gateway.File("stl/" + uid.Substring(0, 2) + "/" + uid + ".stl");
                    Assert.True(stl.Length > 84);
                    var vertices = Enumerable.Range(0, (stl.Length - 84) / 50).SelectMany(t => new[] { 1, 2, 3 }.Select(v => 84 + t * 50 + v * 12)).ToList();
                    Assert.Equal(new float[] { 1, 1, n + 2 }, new[] { 0, 4, 8 }.Select(a => vertices.Max(v => BitConverter.ToSingle(stl, v + a)) - vertices.Min(v => BitConverter.ToSingle(stl, v + a))));
                    var gz = new System.IO.Compression.GZipStream(new MemoryStream(server.Gateway.File("gcode/" + uid.Substring(0, 2) + "/" + uid + ".gcode.gz")), System.IO.Compression.CompressionMode.Decompress);
                    return new StreamReader(gz).ReadToEnd();
                }).ToArray();
                Assert.All(gcodes, g => Assert.Contains(";LAYER:0", g));
                // The taller design is sliced into more layers.
                var layers = gcodes.Select(g => int.Parse(g.Split(";LAYER_COUNT:")[1].Split('\n')[0])).ToArray();
                Assert.True(layers[1] > layers[0]);
                Assert.Empty(server.Gateway.GenerateFails);
            }
        }

        [Fact]
        public void HeroLookComesBackFromTheImageMakerWithItsPictureAndItsPartsIcons()
        {
            using (var server = new GameServer.Server().Start().StartTls(443))
            {
                GamesTests.NewUserWithHero(server, "LookMaker");
                HeroEditor editor = HeroPartsTests.OpenHeroFromTheProfile();
                HeroPartsTests.MakeNose(editor, "Red nose", 3);
                DataModelMesh look = HeroPartsTests.SaveLook(editor, "Clown");
                DesignInfo design = DesignManager.Instance.GetDesign(look.designUid);
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));
                int sent = server.Gateway.Received.Count;

                // The look's picture is sent, then the icons of its mesh (taken from the hero's head) are uploaded.
                StartGame(server, "Image");
                Assert.True(PlayerTests.Steps(() => !server.Gateway.Queued("image-queue").Contains(design.globalUID)
                    && server.Gateway.Received.LastIndexOf("EditMeshIcons") >= sent, 6000));
                Assert.NotNull(server.Gateway.File("images/" + design.globalUID + ".jpg"));
            }
        }

        [Fact]
        public void SavedDesignsComeBackFromTheImageMakerWithTheirPictures()
        {
            using (var server = new GameServer.Server().Start().StartTls(443))
            {
                string[] uids = SaveDesigns(server, "Tower", "Bridge");

                StartGame(server, "Image");
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Queued("image-queue").Count == 0));

                Assert.All(uids, uid => Assert.NotNull(server.Gateway.File("images/" + uid + ".jpg")));
            }
        }
    }
}
