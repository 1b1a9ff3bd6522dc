/*
 * Writes text into the Comments parameter of Revit elements, either from the active comment on a
 * LeaderToolsHandler or copied from a picked source element, and keeps per-user settings in a
 * small key=value file. Both comment commands gather targets through the Revit selection API,
 * write every target through WriteComment inside one transaction, and report success and skip
 * counts through DrabebexMsg.Task. Settings load lazily into a case-insensitive in-memory
 * dictionary on first access, and each set call rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Color = Autodesk.Revit.DB.Color;
using WColor = System.Windows.Media.Color;


namespace DRABEBEX
{
    internal static class CommentActions
    {
        // Shared Comment parameter name used by both Apply Comment and Quick Copy Comment
        private const string COMMENT_PARAM = "Comments";

        // ─── read / write helpers ────────────────────────────────────────────

        private static string ReadComment(Element el)
        {
            if (el == null) return null;
            // The parameter is looked up by its display name first and falls back to the built-in
            // instance comments parameter only when no parameter has that name.
            var p = el.LookupParameter(COMMENT_PARAM)
                 ?? el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (p == null || !p.HasValue) return null;
            string v = p.AsString();
            // An empty string is returned as null, so callers treat a blank comment the same as a
            // missing parameter.
            return string.IsNullOrEmpty(v) ? null : v;
        }

        private static bool WriteComment(Element el, string text)
        {
            if (el == null) return false;
            var p = el.LookupParameter(COMMENT_PARAM)
                 ?? el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // A missing or read-only parameter returns false without writing; both commands count
            // that as a skipped element.
            if (p == null || p.IsReadOnly) return false;
            // Null text is written as an empty string, which clears the comment.
            p.Set(text ?? "");
            return true;
        }

        // ─── Apply Comment ───────────────────────────────────────────────────
        // Uses the currently active comment from the LT Comment panel and writes
        // it to whatever the user selects. Works with ducts, fabrication, pipes,
        // pipe fabrication, conduits, cables, cable trays — anything with a
        // Comments parameter.

        internal static void ApplyComment(UIDocument uidoc, Document doc, LeaderToolsHandler h)
        {
            string comment = h.CmtActiveComment;
            // Whitespace-only text is refused as well as null or empty text, so blanks are never
            // applied.
            if (string.IsNullOrWhiteSpace(comment))
            {
                DrabebexMsg.Task("Apply Comment", "Please select or enter a comment first.");
                return;
            }

            // If something is already selected, use it; otherwise prompt for picks
            var sel = uidoc.Selection.GetElementIds();
            IList<Element> targets = new List<Element>();

            // Any existing selection is used as-is and the picking prompt is skipped entirely.
            if (sel != null && sel.Count > 0)
            {
                foreach (ElementId id in sel)
                {
                    var el = doc.GetElement(id);
                    if (el != null) targets.Add(el);
                }
            }
            else
            {
                // Pressing Escape makes PickObjects throw OperationCanceledException, which ends
                // the command before any transaction starts, so nothing is changed.
                try
                {
                    var refs = uidoc.Selection.PickObjects(ObjectType.Element,
                        "Apply Comment — select element(s) to receive the comment, then press Finish (ESC to cancel)");
                    if (refs == null || refs.Count == 0) return;
                    foreach (var r in refs)
                    {
                        var el = doc.GetElement(r.ElementId);
                        if (el != null) targets.Add(el);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
            }

            if (targets.Count == 0) return;

            int success = 0, failed = 0;
            // All writes share one transaction, so the whole batch is committed and undone as a
            // single step.
            using (var t = new Transaction(doc, "DRABEBEX - Apply Comment"))
            {
                t.Start();
                foreach (var el in targets)
                {
                    // Every target lands in exactly one counter, so success plus failed equals
                    // targets.Count.
                    if (WriteComment(el, comment)) success++;
                    else failed++;
                }
                t.Commit();
            }

            string msg = $"Comment \"{comment}\" applied to {success} element(s).";
            // The skip line is added only when at least one write failed; for example, 5 targets
            // with 2 read-only gives "applied to 3" plus "2 element(s) ... skipped".
            if (failed > 0)
                msg += $"\n{failed} element(s) did not have a writable Comment parameter and were skipped.";
            DrabebexMsg.Task("Apply Comment", msg);
        }

        // ─── Quick Copy Comment ───────────────────────────────────────────────
        // User picks a source element (e.g. a tagged one) — its Comment is copied
        // to the target elements picked next.

        internal static void QuickCopyComment(UIDocument uidoc, Document doc, LeaderToolsHandler h)
        {
            // Step 1 — pick source
            Reference sourceRef;
            try
            {
                sourceRef = uidoc.Selection.PickObject(ObjectType.Element,
                    "Quick Copy Comment — select the SOURCE element (ESC to cancel)");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return;
            }

            // ReadComment returns null for both a missing parameter and an empty value, so both
            // cases show the same message.
            string sourceComment = ReadComment(doc.GetElement(sourceRef.ElementId));
            if (sourceComment == null)
            {
                DrabebexMsg.Task("Quick Copy Comment",
                    "No comment found on the selected element.\nSet a Comment on that element first, then try again.");
                return;
            }

            // Step 2 — pick targets (multi-select; Finish = done, Esc = cancel)
            IList<Reference> targets;
            try
            {
                targets = uidoc.Selection.PickObjects(ObjectType.Element,
                    "Quick Copy Comment — select TARGET element(s), then press Finish (ESC to cancel)");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return;
            }

            if (targets == null || targets.Count == 0) return;

            // Apply the source comment to every target
            int success = 0, failed = 0;
            using (var t = new Transaction(doc, "DRABEBEX – Quick Copy Comment"))
            {
                t.Start();
                foreach (var r in targets)
                {
                    var el = doc.GetElement(r.ElementId);
                    // A reference that no longer resolves to an element is counted in failed
                    // rather than stopping the loop.
                    if (el == null) { failed++; continue; }
                    if (WriteComment(el, sourceComment)) success++;
                    else failed++;
                }
                t.Commit();
            }

            string msg = $"Comment \"{sourceComment}\" copied to {success} element(s).";
            if (failed > 0)
                msg += $"\n{failed} element(s) did not have a writable Comment parameter and were skipped.";
            DrabebexMsg.Task("Quick Copy Comment", msg);
        }
    }
    /// <summary>
    /// Per-user persistent settings, stored as key=value lines in %APPDATA%.
    /// </summary>
    internal static class DrabebexUserSettings
    {
        /// <summary>
        /// This resolves to a DRABEBEX folder under the roaming application data directory, with
        /// the file LeaderToolsSettings.dat inside it.
        /// </summary>
        private static readonly string _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DRABEBEX", "LeaderToolsSettings.dat");

        /// <summary>
        /// Stays null until the first Cache() call, which fills it once; later calls reuse the same
        /// dictionary.
        /// </summary>
        private static Dictionary<string, string> _cache = null;

        private static Dictionary<string, string> Cache()
        {
            if (_cache != null) return _cache;
            // Keys compare case-insensitively, so "Offset" and "offset" share one entry, and a
            // later duplicate line in the file overwrites an earlier one.
            _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Any read error is swallowed, leaving whatever entries were loaded before it, and
            // because the cache is already assigned the file is not read again.
            try
            {
                if (File.Exists(_path))
                {
                    foreach (var line in File.ReadAllLines(_path))
                    {
                        int eq = line.IndexOf('=');
                        // The split is at the first '=', so "Gap = 1.5" gives key "Gap" and value
                        // "1.5", while a value may itself contain '='; lines without '=' or
                        // starting with '=' are ignored.
                        if (eq > 0) _cache[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch { }
            return _cache;
        }

        public static double GetDouble(string key)
        {
            string val;
            double d;
            // Parsing uses the invariant culture, so "1.5" reads the same on any system locale.
            if (Cache().TryGetValue(key, out val) &&
                double.TryParse(val, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out d))
                return d;
            // A missing key and an unparsable value both yield 0.
            return 0;
        }

        public static string GetString(string key)
        {
            // The stored text is round-tripped through a double, so "1.50" comes back as "1.5" and
            // a non-numeric value comes back as "0".
            return GetDouble(key).ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static void Set(string key, double value)
        {
            // The "G" format with the invariant culture keeps a '.' decimal separator, matching
            // the parser in GetDouble.
            Cache()[key] = value.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            Flush();
        }

        public static string GetRaw(string key)
        {
            string val;
            // Unlike GetDouble, a missing key gives null and the stored text is returned unparsed.
            return Cache().TryGetValue(key, out val) ? val : null;
        }

        public static void SetRaw(string key, string value)
        {
            // Null is stored as an empty string, so GetRaw returns "" afterwards rather than null.
            Cache()[key] = value ?? "";
            Flush();
        }

        private static void Flush()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // _cache is used directly because Flush is only reached after Cache() has
                // populated it.
                var lines = new List<string>(_cache.Count);
                foreach (var kv in _cache) lines.Add(kv.Key + "=" + kv.Value);
                // The whole file is rewritten from the cache each time; write errors are
                // swallowed, so the in-memory values can differ from the file until a later flush
                // succeeds.
                File.WriteAllLines(_path, lines);
            }
            catch { }
        }
    }
}
