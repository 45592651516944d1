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
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--frames") frames = int.Parse(args[i + 1]);
                if (args[i] == "--data") Application.dataRoot = Path.GetFullPath(args[i + 1]);
            }
            using (var server = new GameServer.Server().Start())
            {
                Console.WriteLine("Player: game server stand-in at " + server.Address + ", data in " + Application.dataRoot);
                Start(server.Address);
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

        /// <summary>Builds the splash scene with the game pointed at the server at address (host:port).</summary>
        public static void Start(string address)
        {
            WriteRegistry();
            SceneManager.sceneBuilder = name => Scenes.Build(name);
            Resources.prefabBuilder = Prefabs.Build;
            Resources.ResourcesRoot = Path.Combine(AppContext.BaseDirectory, "Resources");
            Scenes.Build(Scenes.Splash, c => PointAtServer(c, address));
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
