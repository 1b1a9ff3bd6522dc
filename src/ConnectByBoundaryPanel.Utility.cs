/*
 * Keeps custom wire points per type name, as lists of millimetre offsets, in a JSON file at
 * StorePath. The file is read once, on first use by any member except Import, which parses its
 * source file first. Every change rewrites the whole dictionary through Flush, and write errors
 * are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DRABEBEX
{
    public partial class ConnectByBoundaryPanel
    {
        internal static partial class CustomPointsStore
        {
            /// <summary>
            /// Set when loading throws; after that Flush writes nothing, and nothing shown resets
            /// the flag.
            /// </summary>
            private static bool _storeReadFailed;

            private static void EnsureLoaded()
            {
                if (_loaded) return;
                // _loaded is set before reading, so a failed read is not retried.
                _loaded = true;
                try
                {
                    if (File.Exists(StorePath))
                        _data = ParseJson(File.ReadAllText(StorePath));
                }
                catch { _data = new Dictionary<string, List<double[]>>(StringComparer.OrdinalIgnoreCase); _storeReadFailed = true; }
            }

            public static int Count { get { EnsureLoaded(); return _data.Count; } }

            public static List<double[]> GetPoints(string typeName)
            {
                EnsureLoaded();
                if (string.IsNullOrEmpty(typeName)) return null;
                List<double[]> pts;
                _data.TryGetValue(typeName, out pts);
                return pts;
            }

            /// <summary>
            /// Reports only the first stored point for the type.
            /// </summary>
            public static bool TryGet(string typeName, out double offsetXmm, out double offsetYmm)
            {
                var pts = GetPoints(typeName);
                if (pts == null || pts.Count == 0) { offsetXmm = 0; offsetYmm = 0; return false; }
                offsetXmm = pts[0][0];
                offsetYmm = pts[0][1];
                return true;
            }

            public static int AddPoint(string typeName, double offsetXmm, double offsetYmm)
            {
                EnsureLoaded();
                List<double[]> pts;
                if (!_data.TryGetValue(typeName, out pts))
                {
                    pts = new List<double[]>();
                    _data[typeName] = pts;
                }
                // A type holds at most four points; adding a fifth returns -1 without writing,
                // otherwise the new 1-based count is returned.
                if (pts.Count >= 4) return -1;
                pts.Add(new[] { offsetXmm, offsetYmm });
                Flush();
                return pts.Count;
            }

            public static bool Remove(string typeName)
            {
                EnsureLoaded();
                bool removed = _data.Remove(typeName);
                if (removed) Flush();
                return removed;
            }

            public static List<string> GetAllTypeNames()
            {
                EnsureLoaded();
                var list = new List<string>(_data.Keys);
                list.Sort(StringComparer.OrdinalIgnoreCase);
                return list;
            }

            public static void ClearAll() { EnsureLoaded(); _data.Clear(); Flush(); }

            public static void Export(string destPath)
            {
                EnsureLoaded();
                File.WriteAllText(destPath, BuildJson(_data));
            }

            /// <summary>
            /// The source file is parsed before the store is touched, so a bad file throws with the
            /// data unchanged. Incoming types replace existing ones whole, and the return value is
            /// the number of types read.
            /// </summary>
            public static int Import(string srcPath)
            {
                var incoming = ParseJson(File.ReadAllText(srcPath));
                EnsureLoaded();
                foreach (var kv in incoming)
                    _data[kv.Key] = kv.Value;
                Flush();
                return incoming.Count;
            }

            private static void Flush()
            {
                if (_storeReadFailed) return;
                try
                {
                    string dir = System.IO.Path.GetDirectoryName(StorePath);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(StorePath, BuildJson(_data));
                }
                catch { }
            }
        }
    }
}
