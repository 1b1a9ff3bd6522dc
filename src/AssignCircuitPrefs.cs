using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DRABEBEX
{
    // Persistent user preferences for the Assign Circuit # form
    // (highlight / reselect / deselect toggles). Plain text in
    // %AppData%\DRABEBEX\assign_circuit.prefs  ("key=1" / "key=0").
    internal static class AssignCircuitPrefs
    {
        /// <summary>
        /// The file sits in a DRABEBEX folder under the roaming application-data directory.
        /// </summary>
        private static string FilePath =>
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "DRABEBEX", "assign_circuit.prefs");

        private static Dictionary<string, string> ReadAll()
        {
            var d = new Dictionary<string, string>();
            try
            {
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int i = line.IndexOf('=');
                        // Lines without '=' or starting with '=' are skipped; a repeated key keeps
                        // its last value.
                        if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                    }
            }
            catch { /* ignore */ }
            return d;
        }

        internal static bool Get(string key, bool def)
        {
            string v;
            if (!ReadAll().TryGetValue(key, out v)) return def;
            // Only the exact value "1" reads as true; any other stored text reads as false, not as
            // the default.
            return v == "1";
        }

        internal static void Set(string key, bool val)
        {
            try
            {
                // The whole file is read again and rewritten, so keys set by other callers are
                // kept.
                var d = ReadAll();
                d[key] = val ? "1" : "0";
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, d.Select(kv => kv.Key + "=" + kv.Value));
            }
            catch { /* preference is optional */ }
        }
    }
}
