/*
 * Holds the Windows update catalog: release streams, known versions and patches. GetServerVersions
 * rebuilds the catalog from a server index in which each line names a stream and its version-info
 * file after a '>'. The Stream objects read and parse that file with this VersionLib passed in.
 * The first stream listed becomes the default and the initial selection, and a saved
 * "ReleaseStream" preference can then override the selection. AddVersion keeps versions ordered by
 * Version.Compare, and the lookup methods match by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using System.Linq;

namespace WindowsUpdate
{
    public class VersionLib
    {
        public Stream defaultStream;
        public Stream selectedStream;
        public List<Version> versions = new List<Version>();
        public List<Patch> patches = new List<Patch>();
        public List<Stream> streams = new List<Stream>();

        /// <summary>
        /// Clears all lists and both selections so each call starts fresh. Every shown path returns
        /// true; a download failure surfaces only as an exception.
        /// </summary>
        public bool GetServerVersions()
        {
            streams.Clear();
            versions.Clear();
            patches.Clear();
            defaultStream = null;
            selectedStream = null;

            // Lines are split on '\n' only; the Trim calls below remove any '\r' left over.
            string[] lines = NetworkHelper.DownloadText("https://updates.example/versions/win/index").Split('\n');

            foreach (var line in lines)
            {
                // Lines without '>' are skipped. For example, "beta > beta_info" gives stream
                // "beta" with info file "beta_info".
                if(line.Contains('>'))
                {
                    var viLine = line.Split('>');

                    if(!string.IsNullOrWhiteSpace(viLine[0]))
                    {
                        var stream = new Stream(viLine[0].Trim(), this);
                        streams.Add(stream);

                        if (defaultStream == null)
                            defaultStream = stream;

                        if (selectedStream == null)
                            selectedStream = stream;

                        // A stream with no info name after '>' is still listed but never read from
                        // the server.
                        if (viLine.Length >= 2 && !string.IsNullOrWhiteSpace(viLine[1]))
                        {
                            stream.ReadFromServer("https://updates.example/versions/win/version_info/" +  viLine[1].Trim());

                            stream.Parse();
                        }
                    }
                }
            }

            // The saved name is matched ignoring case; the last match wins, and no match keeps the
            // first stream.
            string selectedStreamPref = PlayerPrefs.GetString("ReleaseStream", "");

            if (selectedStreamPref != "")
            {
                foreach (var stream in streams)
                {
                    if (stream.name.ToUpper() == selectedStreamPref.ToUpper())
                        selectedStream = stream;
                }
            }

            return true;
        }

        /// <summary>
        /// The body is empty, so calling it leaves selectedStream unchanged.
        /// </summary>
        public void SetSelectedStream(Stream s)
        {
        }

        /// <summary>
        /// Returns the existing version with the same trimmed name, or null for blank input.
        /// Otherwise it creates a new one and inserts it before the first entry where
        /// Version.Compare(existing, new) is zero or negative. Entries that compare above it stay
        /// ahead of it.
        /// </summary>
        public Version AddVersion(string versionString)
        {
            if (GetVersion(versionString) != null)
                return GetVersion(versionString);

            if (versionString.Trim().Length == 0)
                return null;
            
            Version v = null;

            foreach (var version in versions)
            {
                if (version.name.Trim() == versionString.Trim())
                    v = version;
            }

            if (v == null)
            {
                v = new Version(versionString.Trim(), this);

                int i;

                for(i = 0; i < versions.Count; ++i)
                {
                    if (Version.Compare(versions[i], v) <= 0)
                        break;
                }
                versions.Insert(i, v);
            }

            return v;
        }

        /// <summary>
        /// Only the query is trimmed; names added through AddVersion are already trimmed, so they
        /// match exactly.
        /// </summary>
        public Version GetVersion(string name)
        {
            name = name.Trim();

            foreach (var v in versions)
            {
                if (v.name == name)
                    return v;
            }

            return null;
        }

        /// <summary>
        /// Argument order matters, so a patch from v1 to v2 is not returned for (v2, v1); versions
        /// count as equal by reference or by name.
        /// </summary>
        public Patch GetPatch(Version v1, Version v2)
        {
            foreach (var p in patches)
            {
                if((p.v1 == v1 || p.v1.name == v1.name) && (p.v2 == v2 || p.v2.name == v2.name))
                {
                    return p;
                }
            }

            return null;
        }

        /// <summary>
        /// The name is matched exactly, case-sensitive and untrimmed, unlike the case-insensitive
        /// preference match in GetServerVersions.
        /// </summary>
        public Stream AddStream(string name)
        {
            foreach (var s in streams)
            {
                if (s.name == name)
                    return s;
            }

            var stream = new Stream(name, this);
            streams.Add(stream);

            return stream;
        }
    }    
}
