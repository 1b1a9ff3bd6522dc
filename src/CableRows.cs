using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    // One row of the cable table. A "spare" is a row that is not cabled: its Cable / Conduit / Len
    // cells are locked and refuse values, while its other cells still pass through.
    internal class CtRow : INotifyPropertyChanged
    {
        public bool IsSpare;       // unmarked row: nothing to run, so it holds no cable data
        public bool SpareLock => IsSpare;
        public bool IsPanel;       // the row is a PANEL
        public ElementId Id;       // Revit element id
        public event PropertyChangedEventHandler PropertyChanged;
        void Raise(string n) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }

        public string PanelName { get; set; }
        public string CircuitNo { get; set; }
        public string LoadName { get; set; }
        public string RevitLen { get; set; }   // Revit-carried length (labels only)

        public string Level { get; set; }
        public string FedFrom { get; set; }
        public Dictionary<string, string> Defs;   // feeder's circuit defaults (fallback fill)
        /// <summary>True when this feeder feeds a panel.</summary>
        public bool FeedsPanel;
        /// <summary>The other side of this cable (panel and feeder rows are partnered).</summary>
        public CtRow Partner;

        readonly Dictionary<string, string> _cur = new Dictionary<string, string>();
        readonly Dictionary<string, string> _orig = new Dictionary<string, string>();

        // ------------------------------------------------- cable-set qty (pending)
        // count typed while the cell holds no set yet; used when a set arrives
        readonly Dictionary<string, int> _pendQty = new Dictionary<string, int>();
        // line style chosen while the cell holds no drawn set yet
        readonly Dictionary<string, string> _pendSty = new Dictionary<string, string>();

        public CtRow(Dictionary<string, string> values, Dictionary<string, string> defaults = null)
        {
            foreach (string k in Keys)
            {
                values.TryGetValue(k, out string v);
                // Both snapshots start equal and trimmed, and a key missing from values becomes
                // "". Every key in Keys therefore exists in _cur and _orig, which IsChg relies on.
                _cur[k] = _orig[k] = (v ?? "").Trim();
            }
            Defs = defaults;
        }

        // --------------------------------------------------------------- two sides of one cable
        // A panel's cable cells and its feeder's cable cells are mirrored through PanelToFeeder /
        // FeederToPanel, so an edit on either side is written to the partner row.
        void SyncPartner(string k)
        {
            // The partner's SetRaw calls SyncPartner on the partner, which would mirror straight
            // back. The busy flag stops that echo after one hop.
            if (Partner == null || _linkBusy) return;
            // Only mirrored cells sync. For example, a panel's MCable goes to the feeder's Cable,
            // and a feeder's Cable goes to the panel's MCable.
            if (!(IsPanel ? PanelToFeeder : FeederToPanel).TryGetValue(k, out string other)) return;

            _linkBusy = true;
            try { Partner.SetRaw(other, Get(k)); }
            finally { _linkBusy = false; }
        }
        // static: the guard must be seen by the partner row the mirror writes through to
        static bool _linkBusy;

        // -------------------------------------- From/To default fill
        public void ApplyAuto(int mode)
        {
            // Panel rows never take From/To defaults.
            if (Defs == null || IsPanel) return;
            // only an EMPTY cell (or one still holding the default) takes the default
            foreach (string k in new[] { "From", "To" })
            {
                // A value the row was loaded with is never overwritten by a default.
                if (_orig[k].Length > 0) continue;   // feeder already named it
                Defs.TryGetValue(k, out string def);
                def = def ?? "";
                string cur = Get(k);
                // A value the user typed that differs from the default is kept.
                if (cur.Length > 0 && cur != def) continue;
                // Mode 1 always fills the default, and mode 2 fills it only for panel feeders. Any
                // other mode clears a cell that still holds the default.
                string want = mode == 1 || (mode == 2 && FeedsPanel) ? def : "";
                if (cur == want) continue;
                // Writes _cur directly, bypassing SetRaw, so there is no spare lock and no partner
                // sync. From and To are not mirrored cells anyway.
                _cur[k] = want;
                Raise(k); Raise(k + "Chg"); Raise(k + "Empty");
            }
        }

        // -------------------------------------- generic value access (column tags, filter, save)
        string Get(string k)
        {
            // Derived keys are computed from the Cable or MCable cell text, never stored in _cur.
            if (k == "Qty")    return QtyOf("Cable");
            if (k == "MQty")   return QtyOf("MCable");
            if (k == "EQty")   return EQtyOf("Cable");
            if (k == "MEQty")  return EQtyOf("MCable");
            if (k == "Earth")  return EarthOf("Cable");
            if (k == "MEarth") return EarthOf("MCable");
            return _cur.TryGetValue(k, out string v) ? v : "";
        }
        public string GetVal(string k) => Get(k);

        int PendOf(string k) => _pendQty.TryGetValue(k, out int p) ? p : 0;

        string QtyOf(string k)
        {
            _cur.TryGetValue(k, out string cell);
            int n = CableTrayCalc.SplitQty(cell, out string body);
            // A count of 1 shows as an empty cell; only 2 or more is displayed.
            if (n > 1) return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            int p = PendOf(k);
            // A pending count shows only while the cell holds no set, for example an empty cell
            // with a pending 3 shows "3".
            return body.Length == 0 && p > 1 ? p.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        // count of a run's earth conductors, as held in the cell's earth text
        string EQtyOf(string k)
        {
            _cur.TryGetValue(k, out string cell);
            return CableTrayCalc.EarthQtyOfText(cell);
        }
        string EQtyOrig(string k)
        {
            _orig.TryGetValue(k, out string cell);
            return CableTrayCalc.EarthQtyOfText(cell);
        }
        static string EQtyName(string k) { return k == "MCable" ? "MEQty" : "EQty"; }

        // ---------------- earth comment of a cable set, as its own editable cell
        string EarthOf(string k)
        {
            _cur.TryGetValue(k, out string cell);
            return CableTrayCalc.EarthTextOf(cell);
        }
        string EarthOrigOf(string k)
        {
            _orig.TryGetValue(k, out string cell);
            return CableTrayCalc.EarthTextOf(cell);
        }
        static string EarthName(string k) { return k == "MCable" ? "MEarth" : "Earth"; }
        void SetEarth(string k, string v)
        {
            string name = EarthName(k);
            // Spare Cable edits are refused, but raising the change makes the bound cell revert to
            // the stored value. MCable is still editable on spares.
            if (IsSpare && k == "Cable") { Raise(name); return; }   // spares carry no cable data
            _cur.TryGetValue(k, out string cell);
            string merged = CableTrayCalc.SetEarthText(cell, v);
            if (merged != cell) SetRaw(k, merged); else Raise(name);
        }
        void SetEQty(string k, string v)
        {
            string name = EQtyName(k);
            if (IsSpare && k == "Cable") { Raise(name); return; }   // spares carry no cable data
            // Blank, non-numeric, zero or negative counts are rejected and the cell reverts.
            if (!int.TryParse((v ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out int n) || n < 1)
            { Raise(name); return; }
            _cur.TryGetValue(k, out string cell);
            // Without earth text there is nowhere to hold the count.
            if (!CableTrayCalc.HasEarthText(cell)) { Raise(name); return; }   // an empty comment owns no count
            string merged = CableTrayCalc.SetEarthCount(cell, n);
            if (merged != cell) SetRaw(k, merged); else Raise(name);
        }
        static string QtyName(string k) { return k == "MCable" ? "MQty" : "Qty"; }

        // ------------- line style of a cable set, as its own editable cell
        static string StyleName(string k) { return k == "MCable" ? "MQtyStyle" : "QtyStyle"; }
        string StyleOfKey(string k)
        {
            _cur.TryGetValue(k, out string cell);
            string s = CableTrayCalc.StyleOf(cell);
            // not drawn yet: show the pending style instead
            if (s == null) _pendSty.TryGetValue(k, out s);
            return CableTrayCalc.StyleSuffix(s);
        }
        void SetStyleOfKey(string k, string v)
        {
            // An unrecognised style falls back to "//".
            string style = CableTrayCalc.NormStyle(v) ?? "//";
            _cur.TryGetValue(k, out string cell);
            int n = CableTrayCalc.SplitQty(cell, out string body);
            // A single or empty set has no drawn style to change. The style is kept pending for
            // non-spares only; spares drop it.
            if (IsSpare || n < 2 || body.Length == 0)
            {
                if (!IsSpare) _pendSty[k] = style;     // remembered for the set once it is drawn
                Raise(StyleName(k));
                return;
            }
            string merged = CableTrayCalc.Restyle(cell, style);
            if (merged != cell) SetRaw(k, merged); else Raise(StyleName(k));
        }

        public string QtyStyle  { get => StyleOfKey("Cable");  set => SetStyleOfKey("Cable", value); }
        public string MQtyStyle { get => StyleOfKey("MCable"); set => SetStyleOfKey("MCable", value); }

        /// <summary>Restyle every cable set in this row in place (spares have none).
        /// Returns whether anything was actually written to the table.</summary>
        public bool SetQtyStyle(string style)
        {
            if (IsSpare) return false;
            bool changed = false;
            foreach (string k in new[] { "Cable", "MCable" })
            {
                // Goes through SetVal, so the KeepQty and pending-count rules apply.
                string cell = Get(k); string m = CableTrayCalc.Restyle(cell, style);
                if (m != cell) { SetVal(k, m); changed = true; }
            }
            return changed;
        }
        /// <summary>
        /// Clamped to at least 1, so an empty cell and a single set compare as equal counts.
        /// </summary>
        int CountNow(string k) { _cur.TryGetValue(k, out string c); return System.Math.Max(1, CableTrayCalc.SplitQty(c, out string _)); }
        int CountOrig(string k) { _orig.TryGetValue(k, out string c); return System.Math.Max(1, CableTrayCalc.SplitQty(c, out string _)); }

        public void SetVal(string k, string v)
        {
            v = (v ?? "").Trim();
            if (k == "Qty")    { SetQty("Cable", v); return; }
            if (k == "MQty")   { SetQty("MCable", v); return; }
            if (k == "EQty")   { SetEQty("Cable", v); return; }
            if (k == "MEQty")  { SetEQty("MCable", v); return; }
            if (k == "Earth")  { SetEarth("Cable", v); return; }
            if (k == "MEarth") { SetEarth("MCable", v); return; }

            // a new set text keeps the cell's count (or the pending one)
            if (k == "Cable" || k == "MCable")
            {
                _cur.TryGetValue(k, out string cur);
                v = CableTrayCalc.KeepQty(cur, v, PendOf(k));
                // The pending count is cleared only once a non-empty set is committed.
                if (v.Length > 0) _pendQty.Remove(k);   // committed: the pending count is used up
            }
            SetRaw(k, v);
        }

        void SetQty(string k, string v)
        {
            if (IsSpare && k == "Cable") { Raise(QtyName(k)); return; }   // spares carry no cable data
            int n = 1; string typed = null;
            // An empty entry parses as count 1, which clears the count or the pending count.
            if (v.Length > 0 && !CableTrayCalc.TryParseQtyTyped(v, out n, out typed)) { Raise(QtyName(k)); return; }
            if (n < 1) { Raise(QtyName(k)); return; }

            _cur.TryGetValue(k, out string cell);
            CableTrayCalc.SplitQty(cell, out string body, out string style);
            // With no set in the cell, the count is held pending and the cell text is left
            // unchanged.
            if (body.Length == 0)
            {
                // no set yet: the count is remembered for the next set, the cell stays empty
                if (n > 1) _pendQty[k] = n; else _pendQty.Remove(k);
                Raise(QtyName(k));
                return;
            }
            // the typed mark when one was given, else the set's own style, else the pending one
            _pendSty.TryGetValue(k, out string pend);
            // Style precedence: typed mark, then the cell's own style, then the pending style.
            SetRaw(k, CableTrayCalc.JoinQty(n, body, typed ?? style ?? pend));
        }

        // writes a cell's raw value and notifies every derived property of it
        void SetRaw(string k, string v)
        {
            // Only Cable, Conduit and Len are locked on spares. Mirrored M* cells still pass
            // through.
            if (IsSpare) { if (k == "Cable" || k == "Conduit" || k == "Len") { Raise(k); return; } }  // spares carry no cable data
            // Unchanged values stop here, which also ends any mirror round trip.
            if (Get(k) == v) return;
            _cur[k] = v;
            // Raised in this order: value, change flag, then empty flag.
            Raise(k); Raise(k + "Chg"); Raise(k + "Empty");
            if (k == "Cable" || k == "MCable")   // count text re-renders too
            {
                string qn = QtyName(k);
                Raise(k + "Body"); Raise(qn); Raise(qn + "Chg"); Raise(StyleName(k));
                string en = EQtyName(k);
                Raise(en); Raise(en + "Chg");
                string etn = EarthName(k);
                Raise(etn); Raise(etn + "Chg");
            }
            // Mirrors after local notifications so the partner sees the committed value.
            SyncPartner(k);
        }

        // --------------------------------------------------------------- change tracking
        public bool IsChg(string k) => Get(k) != _orig[k];
        public bool IsDirty => Keys.Any(IsChg);
        public Dictionary<string, string> ChangedValues()
        {
            var d = new Dictionary<string, string>();
            foreach (string k in Keys) if (IsChg(k)) d[k] = Get(k);
            return d;
        }
        public void Accept()
        {
            // Derived change flags are not in Keys, so they are raised separately to refresh them
            // against the new originals.
            foreach (string k in Keys) { _orig[k] = Get(k); Raise(k + "Chg"); }
            Raise("QtyChg"); Raise("MQtyChg"); Raise("EQtyChg"); Raise("MEQtyChg"); Raise("EarthChg"); Raise("MEarthChg");
        }
        public void AcceptExcept(HashSet<string> failedKeys)
        {
            // A null set accepts every key. Failed keys keep their old original so they stay
            // flagged.
            foreach (string k in Keys) if (failedKeys == null || !failedKeys.Contains(k)) { _orig[k] = Get(k); Raise(k + "Chg"); }
            Raise("QtyChg"); Raise("MQtyChg"); Raise("EQtyChg"); Raise("MEQtyChg"); Raise("EarthChg"); Raise("MEarthChg");
        }

        // --------------------------------------------------------------- bindable props
        public string Cable  { get => Get("Cable");  set => SetVal("Cable", value); }
        public string Conduit{ get => Get("Conduit");set => SetVal("Conduit", value); }
        public string From   { get => Get("From");   set => SetVal("From", value); }
        public string To     { get => Get("To");     set => SetVal("To", value); }
        public string AT     { get => Get("AT");     set => SetVal("AT", value); }
        public string AF     { get => Get("AF");     set => SetVal("AF", value); }
        public string Type   { get => Get("Type");   set => SetVal("Type", value); }
        public string SC     { get => Get("SC");     set => SetVal("SC", value); }
        public string Len    { get => Get("Len");    set => SetVal("Len", value); }
        public string Note   { get => Get("Note");   set => SetVal("Note", value); }
        public string Dpm    { get => Get("Dpm");    set => SetVal("Dpm", value); }
        public string Lamps  { get => Get("Lamps");  set => SetVal("Lamps", value); }
        public string MType  { get => Get("MType");  set => SetVal("MType", value); }
        public string MAf    { get => Get("MAf");    set => SetVal("MAf", value); }
        public string MCable { get => Get("MCable"); set => SetVal("MCable", value); }
        // the same cells' set with no count/mark in front
        public string CableBody  { get => CableTrayCalc.StripQty(Get("Cable"));  set => SetVal("Cable", value); }
        public string MCableBody { get => CableTrayCalc.StripQty(Get("MCable")); set => SetVal("MCable", value); }

        // number of cable sets on this route, as its own editable cell
        public string Qty  { get => QtyOf("Cable");  set => SetVal("Qty", value); }
        public string MQty { get => QtyOf("MCable"); set => SetVal("MQty", value); }
        // changed when the count or the line style differs from the original
        public bool QtyChg  { get => CountNow("Cable") != CountOrig("Cable") || StyleNow("Cable") != StyleOrig("Cable"); }
        public bool MQtyChg { get => CountNow("MCable") != CountOrig("MCable") || StyleNow("MCable") != StyleOrig("MCable"); }
        // earth conductor count, read from the cell's earth text
        public string EQty  { get => EQtyOf("Cable");  set => SetVal("EQty", value); }
        public string MEQty { get => EQtyOf("MCable"); set => SetVal("MEQty", value); }
        public bool EQtyChg  { get => EQtyOf("Cable")  != EQtyOrig("Cable"); }
        public bool MEQtyChg { get => EQtyOf("MCable") != EQtyOrig("MCable"); }
        // the earth comment behind the sets
        public string Earth  { get => EarthOf("Cable");  set => SetVal("Earth", value); }
        public string MEarth { get => EarthOf("MCable"); set => SetVal("MEarth", value); }
        public bool EarthChg  { get => EarthOf("Cable")  != EarthOrigOf("Cable"); }
        public bool MEarthChg { get => EarthOf("MCable") != EarthOrigOf("MCable"); }
        string StyleNow(string k)  => CableTrayCalc.StyleOf(Get(k)) ?? "";
        string StyleOrig(string k) { _orig.TryGetValue(k, out string c); return CableTrayCalc.StyleOf(c) ?? ""; }

        public string MConduit { get => Get("MConduit"); set => SetVal("MConduit", value); }
        public string MAt    { get => Get("MAt");    set => SetVal("MAt", value); }

        public bool CableChg    { get => IsChg("Cable"); }
        public bool ConduitChg  { get => IsChg("Conduit"); }
        public bool FromChg     { get => IsChg("From"); }
        public bool ToChg       { get => IsChg("To"); }
        public bool ATChg       { get => IsChg("AT"); }
        public bool AFChg       { get => IsChg("AF"); }
        public bool TypeChg     { get => IsChg("Type"); }
        public bool SCChg       { get => IsChg("SC"); }
        public bool LenChg      { get => IsChg("Len"); }
        public bool NoteChg     { get => IsChg("Note"); }
        public bool DpmChg      { get => IsChg("Dpm"); }
        public bool LampsChg    { get => IsChg("Lamps"); }
        public bool MTypeChg    { get => IsChg("MType"); }
        public bool MAfChg      { get => IsChg("MAf"); }
        public bool MCableChg   { get => IsChg("MCable"); }
        public bool MConduitChg { get => IsChg("MConduit"); }
        public bool MAtChg      { get => IsChg("MAt"); }

        // spares never report their Cable / Conduit / Len cells as missing
        public bool CableEmpty   { get => !IsSpare && Get("Cable").Length == 0; }
        public bool ConduitEmpty { get => !IsSpare && Get("Conduit").Length == 0; }
        public bool ATEmpty      { get => Get("AT").Length == 0; }
        public bool AFEmpty      { get => Get("AF").Length == 0; }
        public bool TypeEmpty    { get => Get("Type").Length == 0; }
        public bool SCEmpty      { get => Get("SC").Length == 0; }
        public bool LenEmpty     { get => !IsSpare && Get("Len").Length == 0; }
        public bool NoteEmpty    { get => Get("Note").Length == 0; }
        /// <summary>Panel-row cells and the feeder-row cells they mirror.</summary>
        public static readonly Dictionary<string, string> PanelToFeeder = new Dictionary<string, string>
        { { "MCable", "Cable" }, { "MConduit", "Conduit" }, { "MType", "Type" }, { "MAf", "AF" }, { "MAt", "AT" } };
        static readonly Dictionary<string, string> FeederToPanel =
            PanelToFeeder.ToDictionary(kv => kv.Value, kv => kv.Key);
        /// <summary>The cells that belong to a panel row.</summary>
        public static readonly string[] PanelKeys = { "Dpm", "Lamps", "MType", "MAt", "MAf", "MCable", "MConduit" };

        /// <summary>
        /// Every tracked, saved and change-flagged cell must be listed here. Keys not listed are
        /// never loaded into _cur or _orig.
        /// </summary>
        public static readonly string[] Keys =
        {
            "Cable", "Conduit", "From", "To", "AT", "AF", "Type", "SC", "Len", "Note",
            "Dpm", "Lamps", "MType", "MAf", "MCable", "MConduit", "MAt"
        };
    }

    /// <summary>One row's pending save: the element it writes to and the values to write.</summary>
    internal class CtJob
    {
        public CtRow Row;
        public ElementId Id;
        public Dictionary<string, string> Vals;
        // keys whose write failed: left out of Accept so they stay visibly changed
        public HashSet<string> Failed = new HashSet<string>();
    }
}
