/*
 * Saves a cable tray section's settings and cable list into a TextNote's Comments parameter and
 * reads them back. Pack writes the header fields and one record per cable with control-character
 * separators, then encodes the text as base64 of UTF-8 behind the marker and version 1. Unpack
 * reverses this and returns null on any failure. FindAll scans every TextNote in the document and
 * pairs each note with its decoded data when that decoding succeeds.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    // Persists a Cable Tray section (its full cable list) in the TextNote's
    // Comments as 'DRABEBEX-CT-SEC|1|' plus base64(UTF-8) body.
    // Body: no \x01 rect[4] \x01 widthMm \x01 gapMm \x01 sideMm
    // \x01 ladderFlag, then \x02-separated cables each
    // desc \x01 from \x01 to \x01 Ø \x01 earth \x01 earthName \x01 layer.
    internal static class CtSecStore
    {
        internal const string Marker = "DRABEBEX-CT-SEC";

        internal sealed class Data
        {
            public int No;
            public double WidthMm, GapMm, SideMm;
            public bool Ladder;
            public double[] Rect = new double[4];
            public System.Collections.Generic.List<CableTrayRow> Rows =
                new System.Collections.Generic.List<CableTrayRow>();
        }

        /// <summary>
        /// Invariant round-trip formatting lets Unpack parse the exact same double back, whatever
        /// the machine's culture.
        /// </summary>
        private static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        private static double P(string s)
        {
            // Unparsable or empty text becomes 0, so a damaged numeric field yields 0 instead of
            // aborting the whole read.
            double v; return double.TryParse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        internal static string Pack(int no, double[] rect, double widthMm, double gapMm,
            double sideMm, bool ladder, System.Collections.Generic.IEnumerable<CableTrayRow> rows)
        {
            var sb = new StringBuilder();
            sb.Append(no).Append('\x01').Append(D(rect[0])).Append('\x01').Append(D(rect[1])).Append('\x01')
              .Append(D(rect[2])).Append('\x01').Append(D(rect[3])).Append('\x01').Append(D(widthMm)).Append('\x01')
              .Append(D(gapMm)).Append('\x01').Append(D(sideMm)).Append('\x01').Append(ladder ? "1" : "0");
            // Cable numbers are not written, and null strings are stored as empty text.
            foreach (var cb in rows)
                sb.Append('\x02').Append(cb.Desc ?? "").Append('\x01').Append(cb.From ?? "").Append('\x01')
                  .Append(cb.To ?? "").Append('\x01').Append(D(cb.Dia)).Append('\x01').Append(D(cb.Earth))
                  .Append('\x01').Append(cb.EarthName ?? "").Append('\x01').Append(cb.Layer);
            // Base64 keeps the \x01 and \x02 separators out of the visible parameter text.
            return "DRABEBEX-CT-SEC|1|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        internal static Data Unpack(string comments)
        {
            try
            {
                if (string.IsNullOrEmpty(comments)
                    || !comments.StartsWith("DRABEBEX-CT-SEC|1|", StringComparison.Ordinal)) return null;
                // Skips the marker plus "|1|", i.e. 15 + 3 = 18 characters.
                var body = Encoding.UTF8.GetString(Convert.FromBase64String(
                    comments.Substring(Marker.Length + 3)));
                var cables = body.Split('\x02');
                // A header with fewer than 9 fields throws on indexing, and the catch turns that
                // into null.
                var h = cables[0].Split('\x01');
                var d = new Data();
                int.TryParse(h[0], out d.No);
                for (int i = 0; i < 4; i++) d.Rect[i] = P(h[1 + i]);
                d.WidthMm = P(h[5]); d.GapMm = P(h[6]); d.SideMm = P(h[7]); d.Ladder = h[8] == "1";
                for (int k = 1; k < cables.Length; k++)
                {
                    var f = cables[k].Split('\x01');
                    // Records with fewer than 7 fields are dropped silently, and extra fields are
                    // ignored.
                    if (f.Length < 7) continue;
                    // A layer that is missing, zero or negative is stored as 1.
                    int ly; int.TryParse(f[6], out ly);
                    d.Rows.Add(new CableTrayRow { Desc = f[0], From = f[1], To = f[2],
                        Dia = P(f[3]), Earth = P(f[4]), EarthName = f[5], Layer = ly < 1 ? 1 : ly });
                }
                // Numbers are reassigned 1..n in stored order, so after a skipped record the
                // following cables shift down.
                for (int i = 0; i < d.Rows.Count; i++) d.Rows[i].No = i + 1;
                return d;
            }
            catch { return null; }
        }

        internal static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<TextNote, Data>>
            FindAll(Document doc)
        {
            var list = new System.Collections.Generic.List<
                System.Collections.Generic.KeyValuePair<TextNote, Data>>();
            foreach (TextNote t in new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>())
            {
                // A note whose parameter read or decode throws is skipped rather than ending the
                // scan.
                try
                {
                    var p = t.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    string c = p != null ? p.AsString() : null;
                    // This check accepts any version after the marker, but Unpack only decodes
                    // version 1, so notes with other versions are left out.
                    if (c == null || !c.StartsWith("DRABEBEX-CT-SEC|", StringComparison.Ordinal)) continue;
                    var d = Unpack(c);
                    if (d != null) list.Add(new System.Collections.Generic.KeyValuePair<TextNote, Data>(t, d));
                }
                catch { }
            }
            return list;
        }
    }
}
