// Stand-in of the game's file browser panels (SimpleFileBrowser namespace): no dialog is shown; the path that a
// user would pick comes from a setting (FileBrowser.NextPath, or the STANDIN_FILEBROWSER_PATH environment
// variable) and the callback gets it, or a cancel when none is set.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SimpleFileBrowser
{
    public static class FileBrowser
    {
        public delegate void OnFileSelected(bool canceled, string path);

        /// <summary>The path that the next panel answers with; it is used once.</summary>
        public static string NextPath;
        public static readonly List<string> PanelsShown = new List<string>();

        static void Answer(string panel, OnFileSelected callback)
        {
            PanelsShown.Add(panel);
            string path = NextPath ?? Environment.GetEnvironmentVariable("STANDIN_FILEBROWSER_PATH");
            NextPath = null;
            callback?.Invoke(string.IsNullOrEmpty(path), path);
        }

        public static void SaveFilePanel(string title, string directory, string initialFolder, string defaultName, string[] extensions, string buttonText, OnFileSelected callback)
        {
            Answer("save " + defaultName + " (" + string.Join(",", extensions ?? new string[0]) + ")", callback);
        }

        public static void OpenFilePanel(string title, string directory, string[] extensions, string buttonText, OnFileSelected callback)
        {
            Answer("open (" + string.Join(",", extensions ?? new string[0]) + ")", callback);
        }

        public static void OpenFolderPanel(string title, string directory, string buttonText, OnFileSelected callback)
        {
            Answer("folder", callback);
        }
    }
}
