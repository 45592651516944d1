// Stand-in of the MHLab PATCH launcher's debugger (a patching service that is not rebuilt): SendLogfile copies the
// game's log file into the persistent data path's "SentLogs" folder instead of sending it.
using System;
using System.IO;
using UnityEngine;

namespace MHLab.PATCH.Debugging
{
    public static class Debugger
    {
        public static string SendLogfile()
        {
            string log = Application.consoleLogPath;
            if (!File.Exists(log)) return null;
            string folder = Path.Combine(Application.persistentDataPath, "SentLogs");
            Directory.CreateDirectory(folder);
            string copy = Path.Combine(folder, "log-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            File.Copy(log, copy, true);
            return copy;
        }
    }
}
