/*
 * Holds the row models behind a sheet revision grid and an editable revision list, plus a
 * reflection layer over the Revit revision API. SgRevisionRow keeps a sheet's original and staged
 * revision sets and looks up revision details in a static Catalog keyed by ElementId, so Catalog
 * must be filled before any display property is read. SgRevEditRow carries editable revision
 * fields beside o-prefixed companions. SgRevApi finds Revit types, properties and methods by name
 * at runtime, so one build runs whether or not a Revit version offers numbering sequences,
 * revision settings, reordering or merging. Its getters return null or an empty list, its setters
 * do nothing, and its actions return a message when a member is absent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WpfWin = System.Windows.Window;
using WpfDG = System.Windows.Controls.DataGrid;
using WpfCB = System.Windows.Controls.ComboBox;
using WpfTB = System.Windows.Controls.TextBox;
using WpfDtp = System.Windows.Controls.DatePicker;
using Forms = System.Windows.Forms;

namespace DRABEBEX
{
    // ---------- Sheet-side view model: one row per SHEET with its revision set. ----------
    internal class SgRevisionRow : INotifyPropertyChanged
    {
        private bool _isChecked;
        /// <summary>
        /// Only IsChecked raises its own change event; Number, Name and the derived properties rely
        /// on Notify() to refresh bindings.
        /// </summary>
        public bool IsChecked { get { return _isChecked; } set { _isChecked = value; PC("IsChecked"); } }

        public string Number { get; set; }
        public string Name { get; set; }

        public ElementId Id { get; set; }
        public string UniqueId { get; set; }

        /// <summary>
        /// IsNew is read through this link, so a row with no Source is never new.
        /// </summary>
        public SgSheetRow Source;

        // The set of revisions currently on the sheet.
        public HashSet<ElementId> OrigAdditional = new HashSet<ElementId>();
        /// <summary>
        /// Cur() reports this stored id as long as the staged set still equals the original set,
        /// instead of recomputing it.
        /// </summary>
        public ElementId OrigCurrentId = ElementId.InvalidElementId;
        /// <summary>
        /// Edits go here; comparing this set with OrigAdditional is what makes a row dirty.
        /// </summary>
        public HashSet<ElementId> StagedAdditional = new HashSet<ElementId>();
        // Shown on the sheet, but not part of the staged set.
        public HashSet<ElementId> CloudOnly = new HashSet<ElementId>();

        /// <summary>
        /// Shared by every row; an id missing from it is skipped by PickCurrent and OnSheet and
        /// leaves the attribute cells empty.
        /// </summary>
        public static Dictionary<ElementId, SgRevInfo> Catalog = new Dictionary<ElementId, SgRevInfo>();

        /// <summary>
        /// Set equality ignores order, so original {A,B} against staged {B,A} is clean, while
        /// staged {A} is dirty; CloudOnly plays no part.
        /// </summary>
        public bool IsDirty { get { return !StagedAdditional.SetEquals(OrigAdditional); } }
        public bool IsNew { get { return Source != null && Source.IsNew; } }
        /// <summary>
        /// New outranks dirty: a new sheet with staged edits still reports 2; an edited existing
        /// sheet 1; an untouched one 0.
        /// </summary>
        public int State { get { return IsNew ? 2 : (IsDirty ? 1 : 0); } }

        // The latest issued revision among the given ids.
        public static ElementId PickCurrent(IEnumerable<ElementId> ids)
        {
            // Unknown and unissued ids are skipped and the highest Seq wins; a tie keeps the first
            // one met because the comparison is strict. With no issued revision the result is
            // InvalidElementId.
            SgRevInfo best = null;
            foreach (var rid in ids)
            {
                SgRevInfo info;
                if (!Catalog.TryGetValue(rid, out info) || !info.Issued) continue;
                if (best == null || info.Seq > best.Seq) best = info;
            }
            return best == null ? ElementId.InvalidElementId : best.Id;
        }

        /// <summary>
        /// Joins staged and cloud-only ids and returns their catalog entries in ascending Seq
        /// order, which RevText and RevCell turn into text such as "1, 3   ▾", or "&lt;None&gt;
        /// ▾" when empty.
        /// </summary>
        public List<SgRevInfo> OnSheet()
        {
            var list = new List<SgRevInfo>();
            foreach (var rid in StagedAdditional.Concat(CloudOnly))
                { SgRevInfo info; if (Catalog.TryGetValue(rid, out info)) list.Add(info); }
            list.Sort(delegate(SgRevInfo a, SgRevInfo b) { return a.Seq.CompareTo(b.Seq); });
            return list;
        }

        private SgRevInfo Cur()
        {
            // A dirty row recomputes the current revision from staged plus cloud-only ids; a clean
            // one keeps the original id. Either way the result is null when the id is not in
            // Catalog.
            var cid = IsDirty ? PickCurrent(StagedAdditional.Concat(CloudOnly)) : OrigCurrentId;
            SgRevInfo info;
            return (cid != null && Catalog.TryGetValue(cid, out info)) ? info : null;
        }

        // Revision numbers, in sequence order, shown in the list
        public string RevText { get { var l = OnSheet(); return l.Count == 0 ? "" : string.Join(", ", l.Select(delegate(SgRevInfo x) { return x.NumberText; })); } }
        // Chevron cell: read-only value with a dropdown caret
        public string RevCell { get { var t = RevText; return (t.Length == 0 ? "<None>" : t) + "   ▾"; } }

        // Attribute columns show the current revision - empty when there is none.
        public string CurNumber { get { var c = Cur(); return c == null ? "" : c.NumberText; } }
        /// <summary>
        /// Each attribute property calls Cur() afresh, so the columns follow the staged set without
        /// any cached value.
        /// </summary>
        public string CurDate { get { var c = Cur(); return c == null ? "" : c.Date; } }
        public string CurDesc { get { var c = Cur(); return c == null ? "" : c.Desc; } }
        public string CurIssuedBy { get { var c = Cur(); return c == null ? "" : c.IssuedBy; } }
        public string CurIssuedTo { get { var c = Cur(); return c == null ? "" : c.IssuedTo; } }
        public string CurShow { get { var c = Cur(); return c == null ? "" : c.Show; } }

        /// <summary>
        /// An empty property name tells WPF bindings that every property changed, which is how the
        /// computed properties such as RevText, State and the Cur columns are refreshed.
        /// </summary>
        public void Notify() { PC(""); }
        public event PropertyChangedEventHandler PropertyChanged;
        private void PC(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    // ---------- Editable revision row ----------
    internal class SgRevEditRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Id and IsNew are plain fields and raise no change events.
        /// </summary>
        public ElementId Id;
        public bool IsNew;

        private int _seq;
        /// <summary>
        /// Seq, Numbering and Show notify on change; the other editable properties do not.
        /// </summary>
        public int Seq { get { return _seq; } set { _seq = value; PC("Seq"); } }

        public string Number { get; set; } = "";
        private string _numbering = "";
        /// <summary>
        /// A null assignment is stored as an empty string.
        /// </summary>
        public string Numbering { get { return _numbering; } set { _numbering = value ?? ""; PC("Numbering"); } }

        public string Date { get; set; } = "";

        public string Desc { get; set; } = "";

        public bool Issued { get; set; }

        public string IssuedTo { get; set; } = "";

        public string IssuedBy { get; set; } = "";

        /// <summary>
        /// New rows start with Show set to "Cloud and Tag".
        /// </summary>
        private string _show = "Cloud and Tag";
        public string Show { get { return _show; } set { _show = value; PC("Show"); } }

        /// <summary>
        /// These o-prefixed fields pair with Date, Desc, IssuedTo, IssuedBy, Show, Numbering and
        /// Issued; nothing in this class sets or reads them.
        /// </summary>
        public string oDate = "", oDesc = "", oTo = "", oBy = "", oShow = "", oNumbering = "";
        public bool oIssued;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copying the handler to a local first means an unsubscribe between the null check and the
        /// call cannot leave a null delegate to invoke.
        /// </summary>
        private void PC(string n) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }

    // ---------- Version-dependent Revit API ----------
    internal static class SgRevApi
    {
        /// <summary>
        /// Every reflected lookup below uses public static or public instance members only.
        /// </summary>
        private const BindingFlags ST = BindingFlags.Public | BindingFlags.Static;
        private const BindingFlags IN = BindingFlags.Public | BindingFlags.Instance;

        private static Type SeqType()
        {
            // Null when the loaded Revit API assembly has no such type; callers treat that as
            // unsupported.
            return typeof(Revision).Assembly.GetType("Autodesk.Revit.DB.RevisionNumberingSequence");
        }

        // ---------- Numbering sequences (Revit 2022+) ----------
        public class Seqq
        {
            public ElementId Id;
            public string Name;
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Expects the static method to yield ElementIds; any other item is skipped and an id with
        /// no element is named "?". An exception part way returns whatever was collected up to that
        /// point.
        /// </summary>
        public static List<Seqq> GetSequences(Document doc)
        {
            var list = new List<Seqq>();
            try
            {
                var t = SeqType();
                if (t == null) return list;
                var gm = t.GetMethod("GetAllRevisionNumberingSequences", ST, null, new Type[] { typeof(Document) }, null);
                if (gm == null) return list;
                var all = gm.Invoke(null, new object[] { doc }) as System.Collections.IEnumerable;
                if (all == null) return list;
                foreach (var o in all)
                {
                    var seqId = o as ElementId;
                    if (seqId == null) continue;
                    var el = doc.GetElement(seqId);
                    list.Add(new Seqq { Id = seqId, Name = el == null ? "?" : el.Name });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Null when the property is absent or reading it throws.
        /// </summary>
        public static ElementId GetSeqId(Revision rv)
        {
            try
            {
                var p = typeof(Revision).GetProperty("RevisionNumberingSequenceId", IN);
                return p == null ? null : p.GetValue(rv, null) as ElementId;
            }
            catch { return null; }
        }

        /// <summary>
        /// Does nothing when the property is absent or read-only; a failure inside the setter is
        /// unwrapped so the caller sees the Revit exception itself.
        /// </summary>
        public static void SetSeqId(Revision rv, ElementId id)
        {
            var p = typeof(Revision).GetProperty("RevisionNumberingSequenceId", IN);
            if (p == null || !p.CanWrite) return;
            try { p.SetValue(rv, id, null); }
            catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }
        }

        // ---------- Project-wide numbering mode: PerSheet / PerProject ----------
        private static object Settings(Document doc)
        {
            try
            {
                var t = typeof(Revision).Assembly.GetType("Autodesk.Revit.DB.RevisionSettings");
                if (t == null) return null;
                var gm = t.GetMethod("GetRevisionSettings", ST, null, new Type[] { typeof(Document) }, null);
                return gm == null ? null : gm.Invoke(null, new object[] { doc });
            }
            catch { return null; }
        }

        /// <summary>
        /// Three states: null when settings or the property cannot be reached, true only when the
        /// enum value's name is "PerSheet", false for any other value.
        /// </summary>
        public static bool? GetPerSheet(Document doc)
        {
            try
            {
                var s = Settings(doc);
                if (s == null) return null;
                var p = s.GetType().GetProperty("RevisionNumbering", IN);
                if (p == null) return null;
                var v = p.GetValue(s, null);
                return v != null && v.ToString() == "PerSheet";
            }
            catch { return null; }
        }

        /// <summary>
        /// The enum value is parsed by name from the property's own type, so no compile-time
        /// reference to the enum is needed.
        /// </summary>
        public static void SetPerSheet(Document doc, bool perSheet)
        {
            var s = Settings(doc);
            if (s == null) return;
            var p = s.GetType().GetProperty("RevisionNumbering", IN);
            if (p == null || !p.CanWrite) return;
            object val = Enum.Parse(p.PropertyType, perSheet ? "PerSheet" : "PerProject");
            try { p.SetValue(s, val, null); }
            catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }
        }

        // The cloud arc length: the first double property on the settings object whose name matches.
        private static PropertyInfo ArcProp(object st)
        {
            // Matching is case-insensitive on the name and only double properties qualify.
            if (st == null) return null;
            foreach (var pi in st.GetType().GetProperties(IN))
            {
                if (pi.PropertyType != typeof(double)) continue;
                var nm = pi.Name;
                if (nm.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Spacing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Cloud", StringComparison.OrdinalIgnoreCase) >= 0)
                    return pi;
            }
            return null;
        }

        public static double? GetArc(Document doc)
        {
            try
            {
                var s = Settings(doc);
                var p = ArcProp(s);
                // Null when no matching property exists or the read fails.
                return p == null ? (double?)null : (double)p.GetValue(s, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// The value is passed through unchanged, with no unit conversion here; an absent or
        /// read-only property makes this a no-op.
        /// </summary>
        public static void SetArc(Document doc, double v)
        {
            var s = Settings(doc);
            var p = ArcProp(s);
            if (p == null || !p.CanWrite) return;
            try { p.SetValue(s, v, null); }
            catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }
        }

        // ---------- Ordering ----------
        public static string Reorder(Document doc, List<ElementId> ordered)
        {
            // The first static method with this name is used whatever its overload; null means
            // success, otherwise the error message is returned.
            var m = typeof(Revision).GetMethods(ST).FirstOrDefault(delegate(MethodInfo x) { return x.Name == "ReorderRevisionSequence"; });
            if (m == null) return "Changing the revision order is not supported by this Revit version.";
            try
            {
                // A two-parameter form such as (Document, list of ids) gets the document and the
                // list; any other form gets the list alone.
                object[] args = m.GetParameters().Length == 2
                    ? new object[] { doc, ordered }
                    : new object[] { ordered };
                m.Invoke(null, args);
                return null;
            }
            catch (TargetInvocationException tie) { return (tie.InnerException ?? tie).Message; }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Null on success; otherwise a message, either unsupported or the error Revit raised.
        /// </summary>
        public static string Merge(Revision rv, bool up)
        {
            // Names are tried in order and the first static method taking a document and a revision id is used.
            var names = up ? new[] { "CombineWithPrevious", "MergeWithPrevious", "MergeUp" }
                           : new[] { "CombineWithNext", "MergeWithNext", "MergeDown" };
            MethodInfo m = null;
            foreach (var n in names)
            {
                m = typeof(Revision).GetMethod(n, ST, null, new Type[] { typeof(Document), typeof(ElementId) }, null);
                if (m != null) break;
            }
            if (m == null) return "Merging revisions is not supported by this Revit version.";
            try { m.Invoke(null, new object[] { rv.Document, rv.Id }); return null; }
            catch (TargetInvocationException tie) { return (tie.InnerException ?? tie).Message; }
            catch (Exception ex) { return ex.Message; }
        }

        // ---------- Create sequence ----------
        // Builds CreateNumericSequence / CreateAlphanumericSequence by parameter name, so it works
        // across versions whose exact overload shape differs. Returns null on success.
        public static string CreateSequence(Document doc, bool numeric, string name, string prefix, string suffix,
            int start, int digits, string alphabet)
        {
            // Each overload with the chosen name is tried in turn, with arguments matched by type
            // and then by parameter name; an overload with any unmatched parameter is skipped, and
            // the first call that succeeds ends the search.
            var t = SeqType();
            if (t == null) return "Custom numbering is not supported by this Revit version (Revit 2022 or newer).";
            string mn = numeric ? "CreateNumericSequence" : "CreateAlphanumericSequence";
            // Returned unchanged when no overload could be matched; otherwise replaced by the
            // latest failure message.
            string last = "Custom numbering is not supported by this Revit version.";

            foreach (var m in t.GetMethods(ST).Where(delegate(MethodInfo x) { return x.Name == mn; }))
            {
                var ps = m.GetParameters();
                var args = new object[ps.Length];
                bool ok = true;
                for (int i = 0; i < ps.Length && ok; i++)
                {
                    var pt = ps[i].ParameterType;
                    string pn = (ps[i].Name ?? "").ToLowerInvariant();
                    if (pt == typeof(Document)) args[i] = doc;
                    else if (pt == typeof(string))
                    {
                        // The name test comes first, so a parameter called sequenceName gets the
                        // name, one called prefix gets the prefix, and any other string parameter
                        // gets an empty string.
                        args[i] = pn.Contains("name") ? name :
                                  pn.Contains("prefix") ? prefix :
                                  pn.Contains("suffix") ? suffix : "";
                    }
                    else if (pt == typeof(int)) args[i] = IntArg(pn, start, digits);
                    else if (pt == typeof(bool)) args[i] = false;
                    else if (pt.IsClass && pt.Name.EndsWith("RevisionSettings") && pt.GetConstructor(Type.EmptyTypes) != null)
                    {
                        // A settings object that fails to build records its message and drops this
                        // overload.
                        try { args[i] = SeqSettings(pt, prefix, suffix, start, digits, alphabet); }
                        catch (Exception ex) { last = ((ex as TargetInvocationException)?.InnerException ?? ex).Message; ok = false; }
                    }
                    else if (pt.IsGenericType && pt.GetGenericArguments().Length == 1 &&
                             pt.GetGenericArguments()[0] == typeof(string) && pt.IsAssignableFrom(typeof(List<string>)))
                        args[i] = Symbols(alphabet);
                    else ok = false;
                }
                if (!ok) continue;
                try { m.Invoke(null, args); return null; }
                catch (TargetInvocationException tie) { last = (tie.InnerException ?? tie).Message; }
                catch (Exception ex) { last = ex.Message; }
            }
            return last;
        }

        // An int parameter or property whose name speaks of digits, width or length takes the digit
        // count; any other takes the start number.
        private static int IntArg(string pn, int start, int digits) =>
            (pn.Contains("digit") || pn.Contains("width") || pn.Contains("length")) ? digits : start;

        // The alphabet as typed, split on commas, semicolons and spaces.
        private static List<string> Symbols(string alphabet) =>
            (alphabet ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        // Fills a numbering settings object by property name, the same way parameters are matched.
        private static object SeqSettings(Type pt, string prefix, string suffix, int start, int digits, string alphabet)
        {
            // The caller has already checked that a public parameterless constructor exists.
            var o = Activator.CreateInstance(pt);
            foreach (var pi in pt.GetProperties(IN))
            {
                // Read-only properties are skipped; string properties other than prefix and suffix
                // keep their defaults, while every writable int receives either the start number
                // or the digit count.
                if (!pi.CanWrite) continue;
                string pn = pi.Name.ToLowerInvariant();
                if (pi.PropertyType == typeof(string))
                {
                    if (pn.Contains("prefix")) pi.SetValue(o, prefix ?? "", null);
                    else if (pn.Contains("suffix")) pi.SetValue(o, suffix ?? "", null);
                }
                else if (pi.PropertyType == typeof(int))
                    pi.SetValue(o, IntArg(pn, start, digits), null);
            }
            // SetSequence is optional; when present it receives the split alphabet, for example
            // "A, B;C D" becomes A, B, C, D, and a failure it raises reaches CreateSequence's
            // catch.
            var sm = pt.GetMethod("SetSequence", IN);
            if (sm != null)
                sm.Invoke(o, new object[] { Symbols(alphabet) });
            return o;
        }
    }
}
