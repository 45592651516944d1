using System.Collections.Generic;

namespace WindowsUpdate
{
    /// <summary>
    /// A release stream of the Windows updates: its version info file lists one version per line,
    /// or a patch as "from>to"; Parse adds them to the VersionLib.
    /// </summary>
    public class Stream
    {
        public string name;
        public string versionInfo = "";
        public List<Version> versions = new List<Version>();
        private VersionLib lib;

        public Stream(string name, VersionLib lib)
        {
            this.name = name;
            this.lib = lib;
        }

        public void ReadFromServer(string url)
        {
            versionInfo = NetworkHelper.DownloadText(url);
        }

        public void Parse()
        {
            foreach (string line in versionInfo.Split('\n'))
            {
                string[] parts = line.Split('>');
                Version v1 = lib.AddVersion(parts[0]);
                if (v1 == null)
                    continue;
                if (!versions.Contains(v1))
                    versions.Add(v1);
                if (parts.Length < 2)
                    continue;
                Version v2 = lib.AddVersion(parts[1]);
                if (v2 != null && lib.GetPatch(v1, v2) == null)
                    lib.patches.Add(new Patch { v1 = v1, v2 = v2 });
            }
        }
    }
}
