namespace WindowsUpdate
{
    /// <summary>A version of the game, named by its dotted number ("1.2.30").</summary>
    public class Version
    {
        public string name;
        private VersionLib lib;

        public Version(string name, VersionLib lib)
        {
            this.name = name;
            this.lib = lib;
        }

        /// <summary>Compares dotted numbers part by part: negative when a is older than b.</summary>
        public static int Compare(Version a, Version b)
        {
            string[] pa = a.name.Split('.');
            string[] pb = b.name.Split('.');
            for (int i = 0; i < pa.Length || i < pb.Length; i++)
            {
                int na = 0, nb = 0;
                if (i < pa.Length) int.TryParse(pa[i], out na);
                if (i < pb.Length) int.TryParse(pb[i], out nb);
                if (na != nb)
                    return na.CompareTo(nb);
            }
            return 0;
        }
    }

    /// <summary>An update from one version to another.</summary>
    public class Patch
    {
        public Version v1;
        public Version v2;
    }
}
