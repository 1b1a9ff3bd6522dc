using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DRABEBEX
{
    // Visibility of the table's optional SLD columns.
    // Persisted to %APPDATA%\DRABEBEX\SldShow.txt. A key that's absent defaults to ON,
    // so turning a column off writes its own line.
    internal static class SldShow
    {
        /// <summary>
        /// Guards the shared dictionary; Get, GetOr and Set all load and read it under this lock.
        /// </summary>
        static readonly object _lk = new object();
        static Dictionary<string, bool> _d;
        static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "SldShow.txt");

        static void Load()
        {
            // Loads only once per process. Later edits to the file on disk are not re-read.
            if (_d != null) return;
            _d = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(FilePath))
                    foreach (string l in File.ReadAllLines(FilePath))
                    {
                        int e = l.IndexOf('=');
                        // Lines with no '=' or with nothing before it are skipped. Any value other
                        // than "0" counts as on.
                        if (e > 0) _d[l.Substring(0, e).Trim()] = l.Substring(e + 1).Trim() != "0";
                    }
            }
            catch { }
        }

        public static bool Get(string key)
        {
            // A missing key reads as true, so a column stays shown until it is turned off.
            lock (_lk) { Load(); return !_d.TryGetValue(key, out bool v) || v; }
        }

        /// <summary>Value for a key that hasn't been saved yet (def used only when absent).</summary>
        public static bool GetOr(string key, bool def)
        {
            lock (_lk) { Load(); return _d.TryGetValue(key, out bool v) ? v : def; }
        }

        public static void Set(string key, bool on)
        {
            lock (_lk)
            {
                Load();
                _d[key] = on;
                try
                {
                    // The whole dictionary is rewritten on every Set. Failures are swallowed, so
                    // the value still holds in memory for this session.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllLines(FilePath,
                        _d.Select(kv => kv.Key + "=" + (kv.Value ? "1" : "0")).ToArray());
                }
                catch { }
            }
        }
    }
}
