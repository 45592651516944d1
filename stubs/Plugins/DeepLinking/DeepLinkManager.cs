// Stand-in of the ImaginationOverflow Universal Deep Linking plugin: the operating system's link activations are
// not received here; ManuallyTriggerDeepLink (the game's own path, or a test) parses a link's query string and
// raises LinkActivated as an activation from the system would.
using System;
using System.Collections.Generic;

namespace ImaginationOverflow.UniversalDeepLinking
{
    public class LinkActivation
    {
        public string Uri { get; private set; }
        public string RawQueryString { get; private set; }
        public Dictionary<string, string> QueryString { get; private set; }

        public LinkActivation(string uri, string rawQueryString, Dictionary<string, string> queryString)
        {
            Uri = uri; RawQueryString = rawQueryString; QueryString = queryString;
        }

        public static LinkActivation Parse(string uri)
        {
            int q = uri.IndexOf('?');
            string raw = q < 0 ? "" : uri.Substring(q + 1);
            int hash = raw.IndexOf('#');
            if (hash >= 0) raw = raw.Substring(0, hash);
            var query = new Dictionary<string, string>();
            foreach (var pair in raw.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = System.Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                query[key] = eq < 0 ? "" : System.Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return new LinkActivation(uri, raw, query);
        }
    }

    public delegate void LinkActivationHandler(LinkActivation s);

    public class DeepLinkManager
    {
        static DeepLinkManager instance;
        public static DeepLinkManager Instance { get { return instance ?? (instance = new DeepLinkManager()); } }

        public event LinkActivationHandler LinkActivated;

        public void ManuallyTriggerDeepLink(string deepLink)
        {
            if (string.IsNullOrEmpty(deepLink)) return;
            LinkActivated?.Invoke(LinkActivation.Parse(deepLink));
        }
    }

    public static class LinkProviderFactory
    {
        /// <summary>The program that the desktop link handler starts; kept only.</summary>
        public static string DeferredExePath { get; set; }
    }
}
