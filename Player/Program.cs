// The start: does the host's part and no more. It starts the game's server stand-in on a loopback port,
// points the game at it (SocialManager.useDev with appServerAddressDebug), builds the splash scene's root
// objects, and steps the engine stand-in's frame loop, printing the game's log, until the game quits or
// the frame budget given with --frames runs out.
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = -1;
            string generator = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--frames") frames = int.Parse(args[i + 1]);
                if (args[i] == "--data") Application.dataRoot = Path.GetFullPath(args[i + 1]);
                if (args[i] == "--generator") generator = args[i + 1];
            }
            // The image maker reads its queues over https at a host named without a port (443).
            using (var server = generator == null ? new GameServer.Server().Start() : new GameServer.Server().Start().StartTls(443))
            {
                Console.WriteLine("Player: game server stand-in at " + server.Address + ", data in " + Application.dataRoot);
                Start(generator == null ? server.Address : server.SecureAddress, generator);
                var clock = Stopwatch.StartNew();
                double last = 0;
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; Application.Quit(); };
                while (!Application.quitRequested && frames-- != 0)
                {
                    double now = clock.Elapsed.TotalSeconds;
                    Engine.Step((float)Math.Max(now - last, 1.0 / 60));
                    last = now;
                    System.Threading.Thread.Sleep(15);
                }
                if (!Application.quitRequested) Application.Quit();
            }
            return 0;
        }

        /// <summary>Builds the splash scene with the game pointed at the server at address (host:port); with a
        /// generator (an EnuProductType name) the game runs as the image maker that makes that product, and
        /// address is the server's https one (Server.SecureAddress).</summary>
        public static void Start(string address, string generator = null)
        {
            WriteRegistry();
            // The recordings of the game's UI tests ship in its data folder, where PlayUITests reads them: a link to this build's.
            var tests = Path.Combine(Application.dataPath, "tests");
            if (new FileInfo(tests).LinkTarget != null) File.Delete(tests);
            if (!Directory.Exists(tests)) Directory.CreateSymbolicLink(tests, Path.Combine(AppContext.BaseDirectory, "Data", "tests"));
            Resources.prefabBuilder = Prefabs.Build;
            Resources.ResourcesRoot = Path.Combine(AppContext.BaseDirectory, "Resources");
            // The image maker's start scene holds the editor's content (its ProductCreator) too: the game reads
            // the editor's managers before it would load that scene for a user.
            SceneManager.sceneBuilder = name => { Scenes.Build(name); if (generator != null && name == "Maker3DStart") Scenes.Build("Maker3DEditor"); };
            Scenes.Build(Scenes.Splash, c => { PointAtServer(c, address); if (generator != null) MakeImageMaker(c, generator, address); });
        }

        // The image maker's build: SocialManager.isImageMaker with the product it makes, and ProductCreator's
        // queue mode (its static defaults are the editor's mesh-rendering test: on, for meshes of type Model).
        // Its job queues are read only with the production settings (queueurl in the config file), so the live
        // server address and the queue host are this machine's server over https.
        static void MakeImageMaker(Component c, string product, string address)
        {
            if (c.GetType().Name != "SocialManager") return;
            c.GetType().GetField("isImageMaker").SetValue(c, true);
            var type = c.GetType().GetField("productCreatorType");
            type.SetValue(c, Enum.Parse(type.FieldType, product));
            c.GetType().GetField("useDev").SetValue(c, false);
            c.GetType().GetField("appServerAddressLive").SetValue(c, address);
            var creator = c.GetType().Assembly.GetType("ProductCreator");
            creator.GetField("meshRendering").SetValue(null, false);
            creator.GetField("meshTypeForTest").SetValue(null, 0);
            // The image maker's asset host (SocialManager.Start names it for the region) is this machine's server too,
            // and its slicer (ProductCreator.curaPath, beside the game's data folder) the CuraEngine stand-in.
            Engine.Hosts["files.cynera.example"] = "https://" + address;
            var cura = Path.Combine(Application.dataPath, "..", "Cura", "CuraEngine.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(cura));
            if (!File.Exists(cura)) File.CreateSymbolicLink(cura, Path.Combine(AppContext.BaseDirectory, "CuraEngine"));
            Directory.CreateDirectory(Application.streamingAssetsPath);
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "config.txt"),
                "queueurl: " + address + "\nqueuesas: " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("sv=standin")) + "\n");
        }

        // This machine's registry (the stand-in's file): no web pipe helper program here, so the game is told
        // to go without it, as the registry's DisableWebPipe does on Windows.
        static void WriteRegistry()
        {
            Directory.CreateDirectory(Application.dataRoot);
            var path = Path.Combine(Application.dataRoot, "registry.reg");
            if (!File.Exists(path))
                File.WriteAllText(path, "[HKEY_LOCAL_MACHINE\\Software\\CyneRa\\CyneRa]\n\"DisableWebPipe\"=dword:00000001\n");
        }

        // The game's own setting for a development server: useDev with appServerAddressDebug.
        static void PointAtServer(Component c, string address)
        {
            if (c.GetType().Name != "SocialManager") return;
            c.GetType().GetField("useDev").SetValue(c, true);
            c.GetType().GetField("appServerAddressDebug").SetValue(c, address);
        }
    }
}
