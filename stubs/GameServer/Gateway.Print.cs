// Plain stand-in of the game's server, continued: printing and STL export. A design's STL is the one that the
// image maker sent for it (SetDesignSTL, asked for when the design was saved). Slicing hands that STL to the
// slicer, run as a program (stubs/CuraEngine, beside this server), with settings made from the user's speed,
// strength and supports; the G-code is kept gzipped as a file that the server serves and the poll
// (GetTimeUntilDesignSliced) points at it. An STL export is kept as a mail to the address given, or comes back as
// an in-app notification with the STL's url. A design whose STL has not come yet waits for it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GameServer
{
    public sealed partial class Gateway
    {
        sealed class STLExport { public int id; public User user; public string uid, email; public bool viaNotification, sent; }

        static readonly HashSet<string> PrintMethods = new HashSet<string> { "SliceDesignForPrinting", "GetTimeUntilDesignSliced", "ExportDesignToSTL" };

        /// <summary>The slicer program: CuraEngine's stand-in, built beside this server.</summary>
        public string SlicerPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "CuraEngine.dll");
        /// <summary>STL exports sent by mail, oldest first: the address and the design's uid.</summary>
        public readonly List<KeyValuePair<string, string>> STLMails = new List<KeyValuePair<string, string>>();
        readonly Dictionary<string, string[]> sliceJobs = new Dictionary<string, string[]>();
        readonly List<STLExport> stlExports = new List<STLExport>();
        int nextPrintNotification = 900000;

        Dictionary<string, object> Print(string method, Dictionary<string, string> f)
        {
            var user = Authenticated(f);
            if (user == null) return Reply(-1, "msg", "Invalid token");
            var uid = Get(f, method == "GetTimeUntilDesignSliced" ? "uid" : "DesignUID");
            if (!designs.ContainsKey(uid)) return Fail("Design not found");
            if (method == "ExportDesignToSTL")
            {
                stlExports.Add(new STLExport { id = nextPrintNotification++, user = user, uid = uid, email = Get(f, "ReceiverEmail"), viaNotification = Get(f, "viaNotification") == "1" });
                SendSTLExports();
                return Reply(1);
            }
            if (method == "SliceDesignForPrinting")
            {
                // The file's suffix is the settings as the game names them (PrinterManager.StartPrint), one decimal each.
                float speed = Number(Get(f, "SpeedQuality")), strength = Number(Get(f, "Strength"));
                bool supports = Get(f, "GenerateSupports") == "1";
                var suffix = "-quality-" + speed.ToString("F1", CultureInfo.InvariantCulture) + "-strength-" + strength.ToString("F1", CultureInfo.InvariantCulture)
                    + "-supports-" + (supports ? "t" : "f") + (Get(f, "printer").StartsWith("MiniToy_2017") ? "-old-version" : "");
                var settings = "-s layerThickness=" + (50 + (int)((1 - speed) * 5 * 50f)) + " -s insetCount=" + (strength == 1f ? 4 : (int)(1 + Math.Floor(strength * 2.5f)))
                    + " -s supportAngle=" + (supports ? 60 : -1) + " -s posx=75000 -s posy=62500";
                sliceJobs[uid] = new[] { suffix, settings, null };
                // The image maker's G-code job for the print: "<uid>,<speed>,<strength>,<supports t/f>,<printer version>".
                Enqueue("gcode-queue", string.Join(",", uid, speed.ToString(CultureInfo.InvariantCulture), strength.ToString(CultureInfo.InvariantCulture), supports ? "t" : "f", ""));
                return Reply(1, "printUid", uid);
            }
            string[] job;
            if (!sliceJobs.TryGetValue(uid, out job)) return Fail("Design is not being sliced");
            var stl = File(STLPath(uid));
            if (stl == null) return Reply(1, "remain", "60");
            if (job[2] == null) job[2] = Slice(uid + job[0], stl, job[1]);
            if (job[2] == null) return Fail("Slicing failed");
            return Reply(1, "gcodeOnServer", 1, "uid", uid, "url", AssetRoot + job[2], "fileSuffix", job[0], "notificationId", nextPrintNotification++);
        }

        static float Number(string s)
        {
            float v;
            return float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        static string STLPath(string uid) { return "stl/" + uid.Substring(0, 2) + "/" + uid + ".stl"; }

        // Runs the slicer on the STL; the G-code, gzipped, is kept as a served file whose path comes back (null on failure).
        string Slice(string name, byte[] stl, string settings)
        {
            var dir = Path.Combine(Path.GetTempPath(), "slice-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string input = Path.Combine(dir, "model.stl"), output = Path.Combine(dir, "model.gcode");
                System.IO.File.WriteAllBytes(input, stl);
                var start = new ProcessStartInfo("dotnet", "\"" + SlicerPath + "\" -v -p " + settings + " -l \"" + input + "\" -o \"" + output + "\"") { UseShellExecute = false, RedirectStandardError = true };
                using (var slicer = Process.Start(start))
                {
                    slicer.StandardError.ReadToEnd();
                    slicer.WaitForExit();
                    if (slicer.ExitCode != 0 || !System.IO.File.Exists(output)) return null;
                }
                var gz = new MemoryStream();
                using (var zip = new GZipStream(gz, CompressionMode.Compress)) zip.Write(System.IO.File.ReadAllBytes(output));
                var path = "gcode/" + name.Substring(0, 2) + "/" + name + ".gcode.gz";
                files[path] = gz.ToArray();
                return path;
            }
            finally { Directory.Delete(dir, true); }
        }

        // Sends the exports whose STL has come from the image maker: by mail, or as an in-app notification.
        void SendSTLExports()
        {
            foreach (var export in stlExports.Where(e => !e.sent && files.ContainsKey(STLPath(e.uid))))
            {
                export.sent = true;
                if (!export.viaNotification) STLMails.Add(new KeyValuePair<string, string>(export.email, export.uid));
            }
        }

        // The in-app notifications of the user's STL exports that are ready, until closed.
        IEnumerable<Dictionary<string, object>> STLNotifications(User user)
        {
            SendSTLExports();
            return stlExports.Where(e => e.sent && e.viaNotification && e.user == user && !Of(closedInApp, user).Contains(e.id.ToString()))
                .Select(e => new Dictionary<string, object> { { "id", e.id.ToString() }, { "type_of", "stl_on_server" }, { "image_url", "" },
                    { "text", AssetRoot + STLPath(e.uid) }, { "text_argument", "stl" }, { "design_uid", e.uid }, { "message", "" }, { "message_argument", "" },
                    { "message_argument_2", "" }, { "tokens", "0" }, { "is_localized", "f" } });
        }
    }
}
