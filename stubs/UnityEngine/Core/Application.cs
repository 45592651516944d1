// Stand-in of the Unity engine: the application's paths, platform and log events. Every path lies under
// Application.dataRoot, a folder that the STANDIN_DATA environment variable, the Player or a test picks,
// never the user's real data.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20, PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32 }
    public enum SystemLanguage { Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown, Hungarian = 18 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public class Application
    {
        static string root;

        /// <summary>The stand-in's folder that holds every application path.</summary>
        public static string dataRoot
        {
            get { return root ?? (root = Environment.GetEnvironmentVariable("STANDIN_DATA") ?? Path.Combine(Path.GetTempPath(), "standin-player")); }
            set { root = value; }
        }
        static string Folder(string name) { var p = Path.Combine(dataRoot, name); Directory.CreateDirectory(p); return p; }

        public static string dataPath { get { return Folder("Data"); } }
        public static string streamingAssetsPath { get { return Folder(Path.Combine("Data", "StreamingAssets")); } }
        public static string persistentDataPath { get { return Folder("persistent"); } }
        public static string consoleLogPath { get { return Path.Combine(persistentDataPath, "output_log.txt"); } }

        /// <summary>
        /// Here platform, version, productName and systemLanguage can be set and keep the given
        /// value. In Unity they are read-only and report the real build and system.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return platform == RuntimePlatform.WindowsEditor || platform == RuntimePlatform.OSXEditor || platform == RuntimePlatform.LinuxEditor; } }
        /// <summary>
        /// Always true in this stub, unlike Unity, where it follows whether the player window has
        /// focus.
        /// </summary>
        public static bool isFocused { get { return true; } }
        public static bool runInBackground { get; set; }
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "CyneRa";
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static int targetFrameRate { get; set; } = -1;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        internal static void RaiseLog(string text, string trace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(text, trace, type);
            logMessageReceived?.Invoke(text, trace, type);
        }

        /// <summary>True once the game asked to quit; the Player ends its frame loop then.</summary>
        public static bool quitRequested { get; private set; }
        public static void Quit() { Quit(0); }
        /// <summary>
        /// The exit code is ignored here, unlike Unity, where a standalone player exits with it.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (quitRequested) return;
            quitRequested = true;
            quitting?.Invoke();
            Engine.Quit();
        }

        /// <summary>URLs that the game asked to open, newest last; nothing is opened.</summary>
        public static readonly System.Collections.Generic.List<string> openedUrls = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Nothing is opened: the URL is only recorded and logged, whereas Unity hands it to the
        /// system to open.
        /// </summary>
        public static void OpenURL(string url) { openedUrls.Add(url); Debug.Log("OpenURL: " + url); }
        /// <summary>
        /// Writes no file, unlike Unity, which saves a screenshot image under the given name.
        /// </summary>
        public static void CaptureScreenshot(string filename) { }
        public static bool HasProLicense() { return true; }
        public static void ExternalCall(string functionName, params object[] args) { Debug.Log("ExternalCall: " + functionName); }
        [Obsolete] public static void CancelQuit() { quitRequested = false; }

        [Obsolete] public static void LoadLevel(string name) { SceneManagement.SceneManager.LoadScene(name); }
        [Obsolete] public static void LoadLevel(int index) { SceneManagement.SceneManager.LoadScene(index); }
        [Obsolete] public static AsyncOperation LoadLevelAsync(string name) { return SceneManagement.SceneManager.LoadSceneAsync(name); }
        [Obsolete] public static AsyncOperation LoadLevelAsync(int index) { return SceneManagement.SceneManager.LoadSceneAsync(index); }
        [Obsolete] public static void LoadLevelAdditive(string name) { SceneManagement.SceneManager.LoadScene(name, SceneManagement.LoadSceneMode.Additive); }
        [Obsolete] public static void LoadLevelAdditive(int index) { SceneManagement.SceneManager.LoadScene(index, SceneManagement.LoadSceneMode.Additive); }
        [Obsolete] public static AsyncOperation LoadLevelAdditiveAsync(string name) { return SceneManagement.SceneManager.LoadSceneAsync(name, SceneManagement.LoadSceneMode.Additive); }
        [Obsolete] public static AsyncOperation LoadLevelAdditiveAsync(int index) { return SceneManagement.SceneManager.LoadSceneAsync(index, SceneManagement.LoadSceneMode.Additive); }
    }
}
