// Stand-in of the Windows registry (a facility of the host system, not rebuilt). It is compiled into the game's
// assembly, where it takes the place of the framework's Microsoft.Win32.Registry, which has no registry off
// Windows. The keys and values are read from a file in the .reg export format, Application.dataRoot/registry.reg
// (the machine's configuration: the Player writes it), e.g.
//   [HKEY_LOCAL_MACHINE\Software\CyneRa\CyneRa]
//   "DisableWebPipe"=dword:00000001
//   "Region"="UAE"
// A key that the file does not name does not exist.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE");
        public static readonly RegistryKey CurrentUser = new RegistryKey("HKEY_CURRENT_USER");

        /// <summary>The file the registry is read from.</summary>
        public static string FilePath { get { return Path.Combine(UnityEngine.Application.dataRoot, "registry.reg"); } }

        // Every key path in the file (upper-cased) with its values.
        internal static Dictionary<string, Dictionary<string, object>> Read()
        {
            var keys = new Dictionary<string, Dictionary<string, object>>();
            if (!File.Exists(FilePath)) return keys;
            Dictionary<string, object> current = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var path = line.Substring(1, line.Length - 2).ToUpperInvariant();
                    if (!keys.TryGetValue(path, out current)) keys[path] = current = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf("\"=", StringComparison.Ordinal);
                if (current == null || !line.StartsWith("\"") || eq < 0) continue;
                var name = line.Substring(1, eq - 1);
                var value = line.Substring(eq + 2);
                if (value.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
                    current[name] = int.Parse(value.Substring(6), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                else if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
                    current[name] = value.Substring(1, value.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
            }
            return keys;
        }
    }

    public sealed class RegistryKey : IDisposable
    {
        readonly string path;
        readonly Dictionary<string, object> values;

        internal RegistryKey(string path, Dictionary<string, object> values = null) { this.path = path; this.values = values; }

        public string Name { get { return path; } }

        /// <summary>The sub key, or null where the registry has no such key.</summary>
        public RegistryKey OpenSubKey(string name)
        {
            var full = path + "\\" + name.Trim('\\');
            Dictionary<string, object> found;
            return Registry.Read().TryGetValue(full.ToUpperInvariant(), out found) ? new RegistryKey(full, found) : null;
        }

        public object GetValue(string name) { return GetValue(name, null); }
        public object GetValue(string name, object defaultValue)
        {
            object v;
            return values != null && values.TryGetValue(name, out v) ? v : defaultValue;
        }

        public void Close() { }
        public void Dispose() { }
    }
}
