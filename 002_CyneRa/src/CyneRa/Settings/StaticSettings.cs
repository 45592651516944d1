namespace CyneRa.Settings
{
    /// <summary>
    /// Fixed file names under the streaming assets folder, and the build info read from one of them
    /// at start (SocialManager.AppendVersionNumber).
    /// </summary>
    public static class StaticSettings
    {
        public static string configFile = "/config.txt";
        public static string buildInfoFile = "/buildInfo.json";
        public static BuildInfo buildInfo;
    }

    /// <summary>The build's number and time, as JSON in buildInfoFile.</summary>
    [System.Serializable]
    public class BuildInfo
    {
        public string buildNumber;
        public string buildTime;
    }
}
