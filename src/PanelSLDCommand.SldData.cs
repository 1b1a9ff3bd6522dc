/*
 * Models a panel's single-line diagram as an SldPanel holding an optional incoming SldFeeder and a
 * list of outgoing feeders, with helpers that turn free-text feeder notes into device flags, wrap
 * label text, and size the vertical drop of the drawing. SldSignature reduces a panel to a layout
 * string, and WriteSldMeta stores that string with the panel's UniqueId and placed text-note ids
 * on a view through an extensible storage entity. FindSldView, ReadSldSig and ReadSldTextIds read
 * that entity back, all through the schema that GetSldSchema looks up or creates. It also declares
 * a category-based panel pick filter and the state of the Sketch drawing helper.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DRABEBEX
{
    public partial class PanelSLDCommand
    {
        internal static double PanelGapX = 30.0;
        internal static double PanelGapY = 30.0;
        static string _multiName = "SLD - PART1";
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so names differing only in letter case share one
        /// entry.
        /// </summary>
        static Dictionary<string, string> _sldNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each row pairs a text prefix with a description; the last row has an empty prefix.
        /// </summary>
        static readonly string[,] INFO = {
            { "T.C.L = ", "Total Connected" }, { "T.D.L = ", "Total Estimated Demand" },
            { "", "Distribution System" },
        };
        static readonly System.Guid SldItemsSchemaGuid = new System.Guid("5d0a7f7e-2b1c-4f0e-9a43-7c1d8e5b6a20");
        internal static int MultiReplaceMode = -1;
        internal static string LastSldError = "";
        /// <summary>
        /// GetSldSchema looks up or builds the schema under this id; entities written under a
        /// different id would not be found by the readers below.
        /// </summary>
        static readonly System.Guid SldSchemaGuid = new System.Guid("cbf82cac-521e-4e05-b91d-8ffca316d870");
        /// <summary>
        /// Joins the breaker, cable, device and label fields with '|'; Va, Count and Power are not
        /// included, so feeders differing only in those give the same key.
        /// </summary>
        static string FeederKey(SldFeeder f) { return f.At + "|" + f.Af + "|" + f.Sc + "|" + f.Cable + "|" + f.Len + "|" + f.Conduit + "|" + f.Name + "|" + f.Note + "|" + f.Poles + "|" + f.IsPanel + "|" + f.IsSpace + "|" + f.Elcb + "|" + f.ElcbMa + "|" + f.Cont + "|" + f.ContText + "|" + f.Pb + "|" + f.PbText + "|" + f.Timer + "|" + f.TimerText; }

        /// <summary>
        /// String fields start empty rather than null, so callers test Length without null checks;
        /// Count defaults to 1 and Poles to 3.
        /// </summary>
        class SldFeeder { public string At = "", Af = "", Sc = "", Cable = "", Conduit = "", Name = "", Power = "", Note = "", Len = "";
            public bool IsPanel, Elcb, Cont, Pb, Timer; public string ElcbMa = "", ContText = "", PbText = "", TimerText = "";
            public double Va; public int Count = 1, Poles = 3; public bool IsSpace; }
        /// <summary>
        /// Incoming may be null, as SldSignature checks; a new panel shows a meter labelled "DPM"
        /// and three lamps.
        /// </summary>
        class SldPanel { public SldFeeder Incoming; public string Name = "", Info = "", Source = ""; public string MeterText = "DPM"; public bool ShowMeter = true; public List<SldFeeder> Outgoing = new List<SldFeeder>();
            public string[] Lamps = new[] { "R","Y","B" }; }
        sealed class SldBatch
        {
            public Dictionary<ElementId, List<ElectricalSystem>> Systems;
            public ViewFamilyType Vft;
            public TextNoteType Tnt;
            public ElementId TextT, TextBig, TextName, SolidFill;
            public Dictionary<string, ElementId> Styles = new Dictionary<string, ElementId>();
        }
        /// <summary>
        /// Accepts only family instances whose category id equals the one passed in; AllowReference
        /// returns false, so sub-element references such as faces are rejected.
        /// </summary>
        class PanelPickFilter : ISelectionFilter
        {
            readonly ElementId _cat;
            public PanelPickFilter(ElementId cat) { _cat = cat; }
            public bool AllowElement(Element e) { return e is FamilyInstance && e.Category != null && e.Category.Id == _cat; }
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }
        public PanelSLDCommand() { }
        /// <summary>
        /// Splits the note into lines and each line into parts on , ; + and &amp;, moves recognised
        /// ELCB, contactor, timer and push-button tags onto f, and returns the untagged parts
        /// rejoined with ", " per line and "\r" between lines; e.g. "ELCB 30mA, Lighting" sets
        /// Elcb, ElcbMa "30mA" and returns "Lighting".
        /// </summary>
        static string ExtractSldTags(string note, SldFeeder f)
        {
            // A null note returns "", while a whitespace-only note is returned unchanged.
            if (string.IsNullOrWhiteSpace(note)) return note ?? "";
            var elcb = new Regex(@"^\s*ELCB\b(.*)$", RegexOptions.IgnoreCase);
            var cont = new Regex(@"^\s*(?:CONTACTOR|CONTACORT|CONT)\b\.?\s*[:\-]?\s*(.*)$", RegexOptions.IgnoreCase);
            var pb = new Regex(@"(?<![A-Za-z])(?:P\.?\s?B\.?|PUSH\s*-?\s*BUTTON)(?![A-Za-z])", RegexOptions.IgnoreCase);
            var pbOnly = new Regex(@"^\s*(?:P\.?\s?B\.?|PUSH\s*-?\s*BUTTON)\s*$", RegexOptions.IgnoreCase);
            var ma = new Regex(@"(\d+(?:[.,]\d+)?)\s*mA", RegexOptions.IgnoreCase);
            var timer = new Regex(@"^\s*TIMER\b\.?\s*[:\-]?\s*(.*)$", RegexOptions.IgnoreCase);
            var timerWord = new Regex(@"(?<![A-Za-z])TIMER(?![A-Za-z])|(?<=\s)T\s*$", RegexOptions.IgnoreCase);
            var timerOnly = new Regex(@"^\s*T\s*$", RegexOptions.IgnoreCase);
            var lines = new List<string>();
            foreach (var rawLine in note.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var keep = new List<string>();
                foreach (var part in rawLine.Split(new[] { ',', ';', '+', '&' }))
                {
                    var p = part.Trim(); if (p.Length == 0) continue;
                    var m = elcb.Match(p);
                    // Only the first ELCB part sets the flag and rating; the rating is the number
                    // before "mA" with "mA" appended, or empty if none is given.
                    if (m.Success) { if (!f.Elcb) { f.Elcb = true; var mm = ma.Match(m.Groups[1].Value); f.ElcbMa = mm.Success ? mm.Groups[1].Value.Replace(',', '.') + "mA" : ""; } continue; }
                    m = cont.Match(p);
                    if (m.Success)
                    {
                        // Push-button and timer words are removed from the contactor text, so
                        // "CONT: PB TIMER" sets Cont, Pb and Timer and leaves an empty ContText;
                        // ContText is only set while it is still empty.
                        f.Cont = true; var ct = m.Groups[1].Value.Trim();
                        if (pb.IsMatch(ct)) { f.Pb = true; ct = pb.Replace(ct, "").Trim(' ', '-', ':', '.'); }
                        if (timerWord.IsMatch(ct)) { f.Timer = true; ct = timerWord.Replace(ct, "").Trim(' ', '-', ':', '.'); }
                        if (f.ContText.Length == 0) f.ContText = ct; continue;
                    }
                    // A part that is just "T" counts as a timer tag.
                    if (timerOnly.IsMatch(p)) { f.Timer = true; continue; }
                    m = timer.Match(p);
                    // TimerText keeps the whole part upper-cased, and only when text follows the
                    // keyword; a bare "TIMER" sets the flag alone.
                    if (m.Success) { f.Timer = true; if (f.TimerText.Length == 0 && m.Groups[1].Value.Trim().Length > 0) f.TimerText = p.ToUpperInvariant(); continue; }
                    // PbText keeps the whole part unless the part is nothing but the push-button
                    // word.
                    if (pb.IsMatch(p)) { f.Pb = true; if (f.PbText.Length == 0 && !pbOnly.IsMatch(p)) f.PbText = p; continue; }
                    keep.Add(p);
                }
                if (keep.Count > 0) lines.Add(string.Join(", ", keep));
            }
            return string.Join("\r", lines).Trim();
        }
        /// <summary>
        /// Returns 0 for a null or unset parameter, for storage types other than integer or double,
        /// and when reading throws; doubles are rounded to the nearest integer.
        /// </summary>
        static int SafeInt(Parameter p)
        {
            if (p == null || !p.HasValue) return 0;
            try { if (p.StorageType == StorageType.Integer) return p.AsInteger(); if (p.StorageType == StorageType.Double) return (int)System.Math.Round(p.AsDouble()); } catch { }
            return 0;
        }
        /// <summary>
        /// Replaces each listed character with a hyphen and trims, so "DB:1 [A]" becomes "DB-1
        /// -A-".
        /// </summary>
        static string Clean(string s) { return s.Replace('{',('-')).Replace('}',('-')).Replace('[',('-')).Replace(']',('-')).Replace('|',('-')).Replace(';',('-')).Replace('<',('-')).Replace('>',('-')).Replace('?',('-')).Replace('`',('-')).Replace('~',('-')).Replace('\\',('-')).Replace(':',('-')).Trim(); }
        /// <summary>
        /// The schema is built only when no schema with this id is loaded yet; the field names
        /// PanelUid, Sig and TextIds must match those used by the readers and WriteSldMeta.
        /// </summary>
        static Schema GetSldSchema()
        {
            var schema = Schema.Lookup(SldSchemaGuid);
            if (schema != null) return schema;
            var sb = new SchemaBuilder(SldSchemaGuid);
            sb.SetSchemaName("DRABEBEXPanelSld");
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.AddSimpleField("PanelUid", typeof(string));
            sb.AddSimpleField("Sig", typeof(string));
            sb.AddArrayField("TextIds", typeof(ElementId));
            return sb.Finish();
        }
        /// <summary>
        /// A length ending in a digit gets " m" appended, so Conduit "PVC 25" and Len "12" give
        /// "PVC 25 - 12 m", while Len "12m" is used as is.
        /// </summary>
        static string ConduitLine(SldFeeder f)
        {
            var len = (f.Len ?? "").Trim();
            if (len.Length == 0) return f.Conduit;
            if (char.IsDigit(len[len.Length - 1])) len += " m";
            return f.Conduit.Length > 0 ? f.Conduit + " - " + len : len;
        }
        /// <summary>
        /// Greedy wrap: a word goes to a new line when adding it would exceed max, so "AB CD EF"
        /// with max 5 gives "AB CD\rEF"; a single word longer than max is never split, and empty
        /// lines are kept.
        /// </summary>
        static string WrapWords(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var wrapped = new List<string>();
            foreach (var line in s.Split(new[] { '\r', '\n' }, StringSplitOptions.None))
            {
                var cur = "";
                foreach (var w in line.Split(' '))
                {
                    if (cur.Length > 0 && cur.Length + 1 + w.Length > max) { wrapped.Add(cur); cur = w; }
                    else cur = cur.Length == 0 ? w : cur + " " + w;
                }
                wrapped.Add(cur);
            }
            return string.Join("\r", wrapped);
        }
        /// <summary>
        /// Returns 0 for null or empty text, otherwise the number of separators plus one.
        /// </summary>
        static int LineCount(string s) { return string.IsNullOrEmpty(s) ? 0 : s.Split(new[] { '\r', '\n' }, StringSplitOptions.None).Length; }
        static int LongestLine(string s)
        {
            int longest = 0;
            if (!string.IsNullOrEmpty(s))
                foreach (var line in s.Split(new[] { '\r', '\n' }, StringSplitOptions.None)) longest = System.Math.Max(longest, line.Length);
            return longest;
        }
        static string WrapNote(string s) { return string.Join("\r", (s ?? "").Split('\r').Select(l => WrapWords(l, 22))); }
        static string CableText(SldFeeder f) { return WrapWords(f.Cable, CableWrap); }
        static string ConduitText(SldFeeder f) { return WrapWords(ConduitLine(f), CableWrap); }
        /// <summary>
        /// The name wraps at 16 characters and the note at 22, while Power is added unwrapped; each
        /// piece goes on its own line only when non-empty.
        /// </summary>
        static string LabelText(SldFeeder f) { return WrapWords(f.Name, 16) + (f.Power.Length > 0 ? "\r" + f.Power : "") + (f.Note.Length > 0 ? "\r" + WrapNote(f.Note) : ""); }
        /// <summary>
        /// The drop is at least 7.046, or 1.5 plus 0.09 per character of the longest cable or
        /// conduit line; a 70-character line gives 7.8. Feeders with a contactor, push button or
        /// timer use a base of 3.8, or 4.9 for a timer. Outgoing must not be empty, since Max
        /// throws on an empty sequence.
        /// </summary>
        static double SldDrop(SldPanel p)
        {
            int longest = p.Outgoing.Max(f => System.Math.Max(LongestLine(CableText(f)), LongestLine(ConduitText(f))));
            double drop = System.Math.Max(7.046, 1.5 + longest * 0.09);
            foreach (var f in p.Outgoing.Where(x => x.Cont || x.Pb || x.Timer))
                drop = System.Math.Max(drop, (f.Timer ? 4.9 : 3.8) + System.Math.Max(LongestLine(CableText(f)), LongestLine(ConduitText(f))) * 0.09);
            return drop;
        }
        /// <summary>
        /// Encodes counts, poles, drop and device flags but no label text, so two panels with the
        /// same structure give equal signatures; one plain 3-pole circuit with only At set, no
        /// incoming feeder and SldUp false gives "1|7.046|-|1|3|3C---a-".
        /// </summary>
        static string SldSignature(SldPanel p)
        {
            double drop = SldDrop(p);
            var sb = new StringBuilder();
            sb.Append(p.Outgoing.Count).Append('|').Append(drop.ToString("F3", CultureInfo.InvariantCulture)).Append('|').Append(p.Incoming == null ? "-" : p.Incoming.Poles.ToString()).Append('|').Append(p.ShowMeter ? 1 : 0).Append('|').Append(p.Lamps.Length);
            if (p.Incoming != null) sb.Append('|').Append(p.Incoming.At.Length > 0 ? 'a' : '-').Append(p.Incoming.Af.Length > 0 ? 'f' : '-');
            foreach (var f in p.Outgoing)
                sb.Append('|').Append(f.Poles).Append(f.IsPanel ? 'P' : f.IsSpace ? 'S' : 'C').Append(f.Elcb ? 'E' : '-').Append(f.Cont ? 'K' : '-').Append(f.Pb ? 'B' : '-').Append(f.Timer ? "T" : "").Append(f.At.Length > 0 ? 'a' : '-').Append(f.Af.Length > 0 ? 'f' : '-');
            if (SldUp) sb.Append("|up");
            if (p.Outgoing.Any(f => f.Cont || f.Pb)) sb.Append("|c2");
            return sb.ToString();
        }
        /// <summary>
        /// Scans every drafting view and returns the first whose entity's PanelUid equals the
        /// panel's UniqueId; views that throw while being read are skipped, and null means none
        /// matched.
        /// </summary>
        static ViewDrafting FindSldView(Document doc, FamilyInstance panel)
        {
            var schema = GetSldSchema();
            foreach (ViewDrafting v in new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)))
            {
                try
                {
                    var e = v.GetEntity(schema);
                    if (e != null && e.IsValid() && e.Get<string>("PanelUid") == panel.UniqueId) return v;
                }
                catch { }
            }
            return null;
        }
        static string ReadSldSig(View v)
        {
            // Returns "" when the view has no valid entity or reading throws.
            try { var e = v.GetEntity(GetSldSchema()); return e.IsValid() ? e.Get<string>("Sig") : ""; }
            catch { return ""; }
        }
        static IList<ElementId> ReadSldTextIds(View v)
        {
            // Falls back to a new empty list when there is no valid entity or reading throws.
            try { var e = v.GetEntity(GetSldSchema()); if (e.IsValid()) return e.Get<IList<ElementId>>("TextIds"); }
            catch { }
            return new List<ElementId>();
        }
        /// <summary>
        /// Replaces the view's whole entity with the three given values; Revit requires an open
        /// transaction for SetEntity, and any exception is swallowed, so the caller gets no failure
        /// signal.
        /// </summary>
        static void WriteSldMeta(View v, string panelUid, string sig, IList<ElementId> textIds)
        {
            try
            {
                var e = new Entity(GetSldSchema());
                e.Set<string>("PanelUid", panelUid);
                e.Set<string>("Sig", sig);
                e.Set<IList<ElementId>>("TextIds", textIds);
                v.SetEntity(e);
            }
            catch { }
        }
        /// <summary>
        /// Names are compared case-sensitively against every view; if "SLD" and "SLD (2)" exist,
        /// the result is "SLD (3)".
        /// </summary>
        static string UniqueViewName(Document doc, string baseName)
        {
            var names = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name));
            if (!names.Contains(baseName)) return baseName;
            int n = 2;
            while (names.Contains(baseName + " (" + n + ")")) n++;
            return baseName + " (" + n + ")";
        }
        private partial class Sketch
        {
            const double CONTACT_R = 0.039;
            const double BUS_W = 0.0265;
            const double BRK_H = 0.541;
            internal const double PITCH = 2.5;
            const double ELCB_YL = -1.6818;
            const double ELCB_TEXT_DROP = 0.572;
            const double NORMAL_TEXT_DY = 0.0382;
            public bool TextOnly, HideSource;
            public double Ox, Oy;
            public string Title;
            public HashSet<int> TreeFeeds;
            const string SmallDashPrefix = "DRABEBEX SLD Small Dash";
            public readonly List<ElementId> TextIds = new List<ElementId>();
            public readonly List<ElementId> ShapeIds = new List<ElementId>();
            readonly List<SepJob> _seps = new List<SepJob>();
            readonly List<FlipText> _flipTexts = new List<FlipText>();
            readonly List<Curve> _pendC = new List<Curve>(); readonly List<GraphicsStyle> _pendS = new List<GraphicsStyle>();
            readonly List<KeyValuePair<TextNote, XYZ>> _centered = new List<KeyValuePair<TextNote, XYZ>>();
            readonly Document _doc; readonly View _view; readonly ElementId _textType, _textTypeBig, _textTypeName;
            readonly double k;
            GraphicsStyle _red, _blue, _green, _dash, _cdash, _blk; FilledRegionType _solid;
            double _paperText = 2.5 / 1000.0 / 0.3048;   // 2.5mm paper text -> feet
            /// <summary>
            /// k is u divided by 0.15, so u = 0.15 gives a scale of 1; the name text type falls
            /// back to textType when none is given.
            /// </summary>
            public Sketch(Document doc, View view, ElementId textType, ElementId textTypeBig, double u, ElementId textTypeName = null)
            { _doc = doc; _view = view; _textType = textType; _textTypeBig = textTypeBig; _textTypeName = textTypeName ?? textType; k = u / 0.15; }
            bool _up; double _ys; int _grp; int _grpSeq; bool _regenDone; public bool Flip;
            const double TIMER_H = 0.4095,TIMER_L = 0.152,TIMER_R = 0.157;
        }
    }
}
