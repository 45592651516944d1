// Plain stand-in of the Wi-Fi printer ("MiniToy") of the printer panel. The device is not rebuilt, and the
// game's commands to it were stripped from the first commit: only its answers are left, the On*(string)
// methods of PrinterManager that the printer's native plug-in called by SendMessage. This stand-in plays
// the printer's side of those answers on the receiving object, in the forms PrinterManager parses
// (a mode, "Heating/current/target", "Levelling", "StartingPrint", progress "done/total", "Success"),
// so that the panel's own state machine can be driven without a device.
using UnityEngine;

namespace WifiPrinterStandIn
{
    public class WifiPrinter
    {
        public readonly string Name;
        public readonly string Ip;
        public string Mode = "STA";
        public float NozzleTarget = 200f;
        public bool Connected { get; private set; }
        public bool Printing { get; private set; }

        public WifiPrinter(string name, string ip)
        {
            Name = name;
            Ip = ip;
        }

        /// <summary>The printer answers a connection in its mode (AP or STA).</summary>
        public void Connect(GameObject panel)
        {
            Connected = true;
            panel.SendMessage("OnConnected", Mode);
            panel.SendMessage("OnPrinterStatus", "Connected");
        }

        public void Disconnect(GameObject panel)
        {
            Connected = false;
            Printing = false;
            panel.SendMessage("OnPrinterStatus", "Disconnected");
        }

        /// <summary>
        /// A G-code file of lineCount lines is sent and printed: upload progress, heating in steps,
        /// levelling, then print progress by lines, ending with the print finished.
        /// </summary>
        public void Print(GameObject panel, string gcodeName, int lineCount)
        {
            if (!Connected)
            {
                panel.SendMessage("OnPrintStatus", "Disconnected");
                return;
            }
            Printing = true;
            panel.SendMessage("OnGcodeReceived", gcodeName);
            for (int p = 0; p <= 100; p += 25) panel.SendMessage("OnPrintUploadProgress", p.ToString());
            for (float t = 25f; t < NozzleTarget; t += 50f) panel.SendMessage("OnPrintStatus", "Heating/" + t + "/" + NozzleTarget);
            panel.SendMessage("OnPrintStatus", "Levelling");
            panel.SendMessage("OnPrintStatus", "StartingPrint");
            for (int done = 0; done <= lineCount; done += Mathf.Max(1, lineCount / 4)) panel.SendMessage("OnPrintProgress", done + "/" + lineCount);
            panel.SendMessage("OnPrintProgress", lineCount + "/" + lineCount);
            Printing = false;
        }

        public void Pause(GameObject panel) { panel.SendMessage("OnPause", "Success"); }

        public void Resume(GameObject panel) { panel.SendMessage("OnResume", "Success"); }

        public void Stop(GameObject panel)
        {
            Printing = false;
            panel.SendMessage("OnStopPrinting", "Success");
        }
    }
}
