/*
 * Builds cable tray sizing suggestions for each panel-to-panel feeder leg in a Revit model. Load
 * reads panel and circuit rows from CtData and finds the source panel's feeder rows that name the
 * downstream panel; when none carries a cable, it uses the panel's own feeder circuit instead. It
 * resolves each cable text against the cable catalogue by exact, substring and then scored loose
 * matching, and reports the overall and earth diameters. The earth helpers share a static cached
 * single-conductor catalogue that Load reloads first. Duplicated panel names get element-id keys
 * so legs of same-named boards stay apart, and derived feeder cables are written back in one
 * transaction as the panel's main cable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DRABEBEX
{
    /// <summary>
    /// All state is static (NoFeederNotes and the earth cache), so every caller sees the notes and
    /// catalogue left by the latest Load.
    /// </summary>
    internal static class CableTrayPanelSuggest
    {
        // "(2X10)MM²CU/XLPE"  /  "(1X16+7/0.85)MM²Cu/XLPE"
        static readonly Regex _looseRx = new Regex(
            @"^\((\d+)X(\d+(?:\.\d+)?)((?:\+\d+(?:\.\d+)?)*)\)MM2(.*)$",
            RegexOptions.Compiled);
        /// <summary>
        /// Reads the leading bracket of a cable text such as "(4 x 25 + 16)", with x, X, ×, or * as
        /// the multiplier and free spacing; group 1 is the core count and group 2 the "+size"
        /// tokens inside the bracket.
        /// </summary>
        static readonly Regex _brkRx = new Regex(
            @"^\s*\(\s*(\d+)\s*[xX\u00D7*]\s*[\d.]+((?:\s*\+\s*[\d.]+)*)\s*\)",
            RegexOptions.Compiled);
        /// <summary>
        /// Reads the earth size after a "+" that follows the bracket, skipping an optional "(" and
        /// an optional "1x", so "1X16" and "(1x16" both yield "16".
        /// </summary>
        static readonly Regex _earthTokRx2 = new Regex(
            @"^\s*\(?\s*(?:1\s*[xX\u00D7*]\s*)?(\d+(?:\.\d+)?)",
            RegexOptions.Compiled);
        /// <summary>
        /// Holds one message per panel that has a main cable but no supply source; Load clears it
        /// first, so it reflects only the latest call.
        /// </summary>
        internal static List<string> NoFeederNotes = new List<string>();
        /// <summary>
        /// Null until the first EarthCatalog call; a failed load stores an empty list, which is
        /// kept until a reload is requested.
        /// </summary>
        static List<CcCableDef> _earthCache;

        // CANONICAL FORM for matching -- maps ² and \u00d7 to 2 and X and
        // strips spaces and braces.
        static string Norm(string s)
        {
            // Example: "(4×16+10)mm² Cu/XLPE" becomes "(4X16+10)MM2CU/XLPE", the form in which
            // texts, regexes and catalogue names are compared.
            return (s ?? "").ToUpperInvariant().Replace("\u00b2", "2")
                            .Replace("\u00d7", "X").Replace(" ", "")
                            .Replace("{", "").Replace("}", "");
        }
        // Strip the "N runs of the same conductor" prefix.
        static string StripParallel(string s)
        {
            return CableTrayCalc.StripQty(s);
        }
        /// <summary>
        /// Splits a comma list such as " DB-1, ,DB-2" into the trimmed, non-empty names DB-1 and
        /// DB-2; null gives an empty list.
        /// </summary>
        static List<string> Names(string s)
        {
            return (s ?? "").Split(new[] { ',' },
                       StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0).ToList();
        }
        // Desc and Defs values carry the same whitespace/case noise --
        // compare them through one trim-insensitive gate.
        static bool Eq(string a, string b)
        {
            // Null counts as empty, so null and "  " compare equal.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        // Scored match against a loose desc "(NXSIZE+tail)MM2body": a matching
        // neutral scores over none, a matching earth scores highest, a row
        // without earth next.
        internal static CcCableDef FindLoose(
            IEnumerable<CcCableDef> cat, string desc)
        {
            if (cat == null) return null;
            // The parallel-run prefix is removed before normalising so the anchored regex starts
            // at the opening bracket.
            Match m = _looseRx.Match(Norm(StripParallel(desc)));
            if (!m.Success) return null;
            int cores;
            if (!int.TryParse(m.Groups[1].Value, out cores)) return null;
            string size = m.Groups[2].Value;
            string body = m.Groups[4].Value;
            // Tail holds the "+size" parts in order; the first is checked as a neutral and the
            // last as an earth, so with a single part both checks see the same token.
            var tail = m.Groups[3].Value.Split(new[] { '+' },
                StringSplitOptions.RemoveEmptyEntries).ToList();
            CcCableDef best = null;
            int bestScore = -1;
            foreach (CcCableDef d in cat)
            {
                // Rows without a positive overall diameter are skipped, since that diameter is the
                // result callers use.
                if (d == null || d.OverallDiaMm <= 0) continue;
                if (Norm(d.Size) != size) continue;
                string ins = (d.Insulation ?? "").Trim();
                // Material and insulation are joined as "MATERIAL/INSULATION" (no slash when
                // insulation is blank) and must equal the text after MM2.
                if (Norm((d.Material ?? "").Trim()
                         + (ins.Length > 0 ? "/" + ins : "")) != body) continue;
                int defCores;
                // A blank Cores counts as one core; a non-numeric value drops the row.
                if (!int.TryParse(string.IsNullOrWhiteSpace(d.Cores)
                        ? "1" : d.Cores.Trim(), out defCores))
                    continue;
                int neutral;
                if (!string.IsNullOrWhiteSpace(d.Neutral))
                {
                    // A row with a neutral counts it among its cores, so its count must be one
                    // more than the bracket's: a 5-core row with Neutral "10" matches "(4X16+10)"
                    // because 5-1=4 and the first tail part is "10".
                    if (defCores - 1 != cores || tail.Count == 0
                        || Norm(d.Neutral) != tail[0])
                        continue;
                    neutral = 2;
                }
                else
                {
                    if (defCores != cores) continue;
                    neutral = 1;
                }
                int tier;
                // Example "(4X16+10)MM2CU/XLPE" against 4-core rows without neutral: Earth "10"
                // scores 1+4=5, no earth scores 1+2=3, Earth "6" scores 1.
                if (tail.Count > 0 && !string.IsNullOrWhiteSpace(d.Earth)
                    && Norm(d.Earth) == tail[tail.Count - 1])
                    tier = neutral + 4;
                else if (string.IsNullOrWhiteSpace(d.Earth))
                    tier = neutral + 2;
                else tier = neutral;
                // Strict comparison keeps the first catalogue row among equal scores; null is
                // returned when no row passes the filters.
                if (tier > bestScore) { bestScore = tier; best = d; }
            }
            return best;
        }

        // Earth's OD when the resolved row carries none: looked up by the
        // earth's catalogue name, else by the earth size read from the text's
        // bracket or the part after it. 0 when nothing is found.
        internal static double EarthDiaOf(CcCableDef def, string text)
        {
            // A positive earth diameter on the resolved row wins; otherwise a blank text returns
            // that row's value (or 0) without any catalogue lookup.
            double dia = def == null ? 0 : def.EarthDiaMm;
            if (dia > 0 || string.IsNullOrWhiteSpace(text)) return dia;
            try
            {
                // Any exception in the lookup yields 0, so a malformed text cannot stop suggestion
                // building.
                return EarthDiaFromText(def, text,
                    EarthNameFor(def, text));
            }
            catch { return 0; }
        }
        internal static double EarthDiaFromText(CcCableDef def, string text,
            string earthName)
        {
            var cat = EarthCatalog();
            if (cat == null
                || cat.Count == 0) return 0;
            {
                // A known earth catalogue name is tried first and used only when that row has a
                // positive diameter.
                if (!string.IsNullOrEmpty(earthName))
                {
                    string ek = Norm(earthName);
                    var exact = cat.FirstOrDefault(
                        c => Norm(c.Display) == ek);
                    if (exact != null && exact.OverallDiaMm > 0)
                        return exact.OverallDiaMm;
                }
                // Quantity prefixes are stripped so the bracket regex sees the text from its
                // opening bracket.
                string t = CableTrayCalc.StripEarthQty(StripParallel(text));
                Match m = _brkRx.Match(t);
                if (!m.Success)
                    return 0;
                int cores;
                if (!int.TryParse(m.Groups[1].Value, out cores))
                    return 0;
                var toks = m.Groups[2].Value
                    .Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0).ToList();
                string size = "";
                // b is everything after the bracket; an earth written outside it, as in
                // "(4X25)+1X16" giving "16", takes precedence over the bracket's own tokens.
                string b = t.Substring(m.Length);
                int p = b.IndexOf('+');
                if (p >= 0)
                {
                    Match e = _earthTokRx2.Match(b.Substring(p + 1));
                    if (e.Success)
                        size = e.Groups[1].Value;
                }
                else if (cores == 3)
                {
                    // A 3-core cable reads the second plus-token, so "(3X95+50+25)" gives "25" and
                    // "(3X95+50)" gives nothing (result 0); other counts take the last token, so
                    // "(4X25+16)" gives "16".
                    if (toks.Count >= 2)
                        size = toks[1];
                }
                else if (toks.Count >= 1)
                    size = toks[toks.Count - 1];
                if (size.Length == 0)
                    return 0;
                // Rows of that size with a diameter are ranked by material match (2) plus
                // insulation match (1); OrderByDescending keeps catalogue order among ties, and
                // with no def every row scores 0, so the first one wins.
                var matches = cat.Where(
                    c => Norm(c.Size) == Norm(size) && c.OverallDiaMm > 0).ToList();
                return matches.Count == 0 ? 0 :
                    matches.OrderByDescending(c =>
                        (def != null && Eq(c.Material, def.Material) ? 2 : 0) +
                        (def != null && Eq(c.Insulation, def.Insulation) ? 1 : 0))
                        .First().OverallDiaMm;
            }
        }
        // Cached earth catalogue, narrowed to single-conductor rows only
        // (no Neutral, Cores empty or 1).
        internal static List<CcCableDef> EarthCatalog(bool reload = false)
        {
            if (_earthCache == null || reload)
                try {
                    // Only rows that can stand as a lone earth conductor are kept: a size, no
                    // neutral, and one core (a blank count counts as one).
                    _earthCache = CableConduitCatalogStore.Load().Cables
                        .Where(c => !string.IsNullOrWhiteSpace(c.Size)
                            && string.IsNullOrWhiteSpace(c.Neutral)
                            && (string.IsNullOrWhiteSpace(c.Cores) || c.Cores.Trim() == "1"))
                        .ToList();
                } catch { _earthCache = new List<CcCableDef>(); }
            return _earthCache;
        }

        /// <summary>
        /// Lets other classes build names in the same normalized form used for matching here.
        /// </summary>
        internal static string NormName(string s) { return Norm(s); }
        /// <summary>
        /// Returns the earth conductor's catalogue row. It first looks for a catalogue name written
        /// after a "+" in the text, then for the resolved cable's Earth size, and returns null when
        /// neither applies.
        /// </summary>
        internal static CcCableDef FindEarth(CcCableDef def, string text)
        {
            var cat = EarthCatalog();
            string t = Norm(StripParallel(CableTrayCalc.StripEarthQty(text)));
            if (t.Length > 0)
            {
                // Longer names are tried first, so a name that contains a shorter catalogue name
                // is matched before that shorter one.
                foreach (var c in cat.OrderByDescending(
                    q => Norm(q.Display).Length))
                {
                    string nm = Norm(c.Display);
                    if (nm.Length > 0 && t.Contains("+" + nm)) return c;
                }
            }
            if (def != null && !string.IsNullOrWhiteSpace(def.Earth))
            {
                string sz = Norm(def.Earth);
                // When the cable's own catalogue name already includes "+size", the earth belongs
                // to that cable and no separate earth row is returned.
                if (Norm(def.Display).Contains("+" + sz)) return null;
                var same = cat.Where(e => Norm(e.Size) == sz).ToList();
                if (same.Count == 0) return null;
                // A row with a diameter (4) outranks material (2) and insulation (1) matches, so a
                // same-material row without diameter (2) loses to any row that has one.
                return same.OrderByDescending(e =>
                    (Eq(e.Material, def.Material) ? 2 : 0) +
                    (Eq(e.Insulation, def.Insulation) ? 1 : 0) +
                    (e.OverallDiaMm > 0 ? 4 : 0))
                    .First();
            }
            return null;
        }
        internal static string EarthNameFor(CcCableDef def, string text)
        {
            var d = FindEarth(def, text);
            // Empty string when no earth row is found.
            return d != null ? d.Display : "";
        }

        // Panel-name key: the bare name when that name is unique in the
        // model; when 2+ panels in the model share the name (a duplicated
        // distribution board), disambiguated by ELEMENT ID.
        internal static HashSet<string> DuplicatePanelNames(Document doc)
        {
            // Case-insensitive counting makes "DB-1" and "db-1" the same name.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (FamilyInstance fi in new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                    .WhereElementIsNotElementType().OfType<FamilyInstance>())
                {
                    try
                    {
                        // Blank or missing names are ignored; an error on one element skips only
                        // that element, and a failed collector leaves an empty set.
                        Parameter pp = fi.get_Parameter(
                            BuiltInParameter.RBS_ELEC_PANEL_NAME);
                        string n = (pp != null && pp.HasValue
                            ? pp.AsString() ?? "" : "").Trim();
                        if (n.Length == 0)
                            continue;
                        int c;
                        counts.TryGetValue(n, out c);
                        counts[n] = c + 1;
                    }
                    catch { }
                }
            }
            catch { }
            // Only names seen more than once are returned, compared the same case-insensitive way.
            return new HashSet<string>(
                counts.Where(kv => kv.Value > 1).Select(kv => kv.Key),
                StringComparer.OrdinalIgnoreCase);
        }
        internal static string PanelKey(string name, ElementId id,
            HashSet<string> dups)
        {
            name = (name ?? "").Trim();
            // A non-duplicated name, a missing id or a missing set gives just the trimmed name.
            if (dups == null || id == null || !dups.Contains(name))
                return name;
            // Example: duplicated "DB-1" with element id 12345 becomes "DB-1", U+0001, "12345";
            // KeyName cuts at that separator to recover "DB-1".
            return name + "\u0001" + Util.EidVal(id).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        }
        internal static string KeyName(string key)
        {
            int i = (key ?? "").IndexOf('\u0001');
            // A key without the separator is returned unchanged, and null becomes empty.
            return i < 0 ? key ?? "" : key.Substring(0, i);
        }
        // Panel -> feeder -> source panel suggestions: the source panel's
        // feeder rows whose "To" list names the downstream panel give the
        // feeder cable, whose catalogue OverallDiaMm (and earth diameter)
        // is suggested for that leg.
        internal static List<CtSuggestion> Load(Document doc)
        {
            // Forces the earth catalogue to reload so the earth lookups below use the current
            // stored catalogue.
            EarthCatalog(true);
            var result = new List<CtSuggestion>();
            var rows = CtData.Load(doc);
            var byKey = new Dictionary<string, CcCableDef>();
            try
            {
                // Maps normalized display names to catalogue rows; a later duplicate name replaces
                // an earlier one only when the earlier has no diameter and the later has one. A
                // load failure leaves the map empty, so every cable resolves to null.
                foreach (CcCableDef d in CableConduitCatalogStore.Load().Cables
                    .Where(q => !string.IsNullOrWhiteSpace(q.Size)))
                {
                    string k = Norm(d.Display);
                    if (k.Length == 0) continue;
                    CcCableDef have;
                    if (!byKey.TryGetValue(k, out have)
                        || (have.OverallDiaMm <= 0 && d.OverallDiaMm > 0))
                        byKey[k] = d;
                }
            }
            catch { }
            // Tries an exact name first, then the catalogue name appearing earliest in the text
            // (the longest wins at the same position), and finally the scored loose match.
            Func<string, CcCableDef> resolve = desc => {
                string dn = Norm(StripParallel(desc));
                if (dn.Length == 0) return null;
                CcCableDef exact;
                if (byKey.TryGetValue(dn, out exact)) return exact;
                var ok = byKey
                    .Where(q => dn.Contains(q.Key))
                    .OrderBy(q => dn.IndexOf(q.Key, StringComparison.Ordinal))
                    .ThenByDescending(q => q.Key.Length).Select(q => q.Value)
                    .FirstOrDefault();
                return ok ?? FindLoose(byKey.Values, desc);
            };
            var levelOf = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (CtRow p in rows.Where(r => r.IsPanel))
            {
                string lv = (p.Level ?? "").Trim();
                if (lv.Length > 0 && !lv.StartsWith("(")
                    && !levelOf.ContainsKey(p.PanelName))
                    levelOf[p.PanelName] = lv;
            }
            // Write-back queue: feeder cables derived from the circuit are
            // stored as the panel's MAIN cable when it has none.
            var writeBack = new List<
                KeyValuePair<ElementId, string>>();
            // Cleared here so notes from a previous Load are not reported again.
            NoFeederNotes.Clear();
            // Panels with no source get a note instead of a suggestion, and only when they carry a
            // main cable value.
            foreach (CtRow n in rows.Where(r => r.IsPanel
                && string.IsNullOrWhiteSpace(r.FedFrom)))
            {
                string mc = n.GetVal("MCable");
                if (mc != null && mc.Length > 0)
                    NoFeederNotes.Add(n.PanelName + "  " + mc
                        + "  (no feeder circuit: 'Supply From' is empty - "
                        + "connect the panel to its source panel)");
            }
            var dups = DuplicatePanelNames(doc);
            // Only panels whose source is a different panel produce suggestions.
            foreach (CtRow p in rows.Where(r => r.IsPanel
                && !string.IsNullOrWhiteSpace(r.FedFrom)
                && !Eq(r.FedFrom, r.PanelName)))
            {
                // Feeder rows are non-spare circuits of the source panel that feed a panel and
                // whose comma-separated To list names this panel; one circuit may list several
                // panels.
                List<CtRow> feeders = rows.Where(r =>
                    !r.IsPanel && !r.IsSpare && r.FeedsPanel
                    && Eq(r.PanelName, p.FedFrom) && r.Defs != null
                    && Names(r.Defs.ContainsKey("To")
                        ? r.Defs["To"] : "")
                        .Any(n => Eq(n, p.PanelName))).ToList();
                // Two 'source' circuits feeding panels of the same NAME (a
                // duplicated distribution board) would drive one
                // downstream panel twice through that name lookup -- keep
                // only the ones whose system holds this panel.
                if (dups.Contains((p.PanelName ?? "").Trim()))
                    feeders = feeders.Where(f =>
                    {
                        // Keeps a feeder only when its circuit's elements include this panel's
                        // element; a row that is not a circuit, or whose elements cannot be read,
                        // is dropped.
                        ElectricalSystem es = doc.GetElement(f.Id) as ElectricalSystem;
                        if (es == null) return false;
                        try
                        {
                            foreach (object obj in es.Elements)
                                if (((Element)obj).Id == p.Id)
                                    return true;
                        }
                        catch { }
                        return false;
                    }).ToList();
                ElectricalSystem fedSys = null;
                var feederPicks = new List<
                    KeyValuePair<string, CtRow>>();
                // Each feeder row contributes its Cable value, even when blank.
                foreach (CtRow f in feeders)
                    feederPicks.Add(new KeyValuePair<string, CtRow>(
                        f.GetVal("Cable"), f));
                // No feeder row with a cable: derive the feeder cable from
                // the panel's feeder circuit itself (its stored SLD cable,
                // else BuildCable), queued as the panel's MAIN cable when
                // none is stored yet.
                if (feederPicks.Count == 0
                    || feederPicks.All(q => q.Key.Length == 0))
                {
                    feederPicks.Clear();
                    string built = "";
                    try
                    {
                        FamilyInstance active = doc.GetElement(p.Id)
                            as FamilyInstance;
                        ElectricalSystem tOnly = active == null
                            ? null
                            : PanelSLDCommand.FindFeeder(doc, active);
                        // fedSys keeps this circuit for the duplicate-source lookup below, since
                        // the fallback pick has no feeder row.
                        fedSys = tOnly;
                        if (tOnly != null)
                        {
                            // The parameter name comes from CableConduitCommand, or "SLD_CABLE"
                            // when that is null; only a string parameter with a value is read, and
                            // BuildCable fills in when it is blank.
                            Parameter bp = tOnly.LookupParameter(
                                CableConduitCommand.CableParam
                                ?? "SLD_CABLE");
                            if (bp != null && bp.HasValue
                                && bp.StorageType == StorageType.String)
                                built = (bp.AsString() ?? "").Trim();
                            if (built.Length == 0)
                                built = PanelSLDCommand.BuildCable(
                                    tOnly) ?? "";
                        }
                    }
                    catch { }
                    string existing = p.GetVal("MCable");
                    // Queues a write only when a cable was found and the panel has no main cable;
                    // the pick then uses the built cable, else the existing main cable, else an
                    // empty text that yields 0 diameters.
                    if (built.Length > 0 && existing.Length == 0)
                        writeBack.Add(
                            new KeyValuePair<ElementId, string>(
                                p.Id, built));
                    feederPicks.Add(
                        new KeyValuePair<string, CtRow>(
                            built.Length > 0 ? built : existing, (CtRow)null));
                }
                foreach (KeyValuePair<string, CtRow> fp in feederPicks)
                {
                    string fedKey = fp.Key ?? "";
                    // A blank text resolves to no catalogue row.
                    CcCableDef fedDef = fedKey.Length > 0
                        ? resolve(fedKey) : null;
                    string src = p.FedFrom.Trim();
                    string to = p.PanelName;
                    // A feeder row's From replaces the source name; its To is used only when the
                    // row names at most one panel, so a row feeding several panels keeps this
                    // panel's name.
                    if (fp.Value != null)
                    {
                        string fr = fp.Value.GetVal("From");
                        string tt = fp.Value.GetVal("To");
                        if (fr.Length > 0) src = fr;
                        if (tt.Length > 0)
                        {
                            List<string> toNames = Names(fp.Value.Defs != null
                                && fp.Value.Defs.ContainsKey("To")
                                    ? fp.Value.Defs["To"] : "");
                            if (toNames.Count <= 1)
                                to = tt;
                        }
                    }
                    string srcDups = p.FedFrom.Trim();
                    // For a duplicated source name, the key takes the element id of the circuit's
                    // base equipment (from the feeder row's circuit or the fallback circuit);
                    // without one, the plain name stays.
                    if (dups.Contains(p.FedFrom.Trim()))
                    {
                        try
                        {
                            ElectricalSystem es = (fp.Value != null
                                ? doc.GetElement(fp.Value.Id)
                                : fedSys) as ElectricalSystem;
                            FamilyInstance eq = es == null ? null
                                : es.BaseEquipment;
                            if (eq != null)
                                srcDups = PanelKey(p.FedFrom.Trim(),
                                    eq.Id, dups);
                        }
                        catch { }
                    }
                    string panDups = PanelKey(p.PanelName, p.Id, dups);
                    // Src and Panel keep plain names for display and sorting, while the keys carry
                    // element ids for duplicated names. EarthName stays blank when there is no
                    // cable text.
                    result.Add(new CtSuggestion {
                        Src = p.FedFrom.Trim(), Panel = p.PanelName,
                        SrcKey = srcDups,
                        PanelKey = panDups,
                        Desc = fedKey, From = src, To = to,
                        Dia = fedDef == null ? 0 : fedDef.OverallDiaMm,
                        Earth = EarthDiaOf(fedDef, fedKey),
                        EarthName = fedKey.Length == 0 ? "" : EarthNameFor(fedDef, fedKey)
                    });
                }
            }
            if (writeBack.Count > 0)
                try
                {
                    // Writes happen only when no transaction is already open and the document is
                    // not read-only; all queued cables go into one transaction, and an exception
                    // is swallowed without committing.
                    if (!doc.IsModifiable && !doc.IsReadOnly)
                        using (var t = new Transaction(doc,
                            "DRABEBEX – Cable Tray: MAIN cable of panels"))
                        {
                            t.Start();
                            foreach (var wb in writeBack)
                            {
                                // Elements that no longer resolve are skipped; the value goes to
                                // the parameter named by SldName("MAIN_SLD_CABLE").
                                Element wbEl = doc.GetElement(wb.Key);
                                if (wbEl != null)
                                    CableConduitCommand.SetText(wbEl,
                                        PanelSLDCommand.SldName(
                                            "MAIN_SLD_CABLE"),
                                        wb.Value);
                            }
                            t.Commit();
                        }
                }
                catch { }
            // Sorted case-insensitively by source and then by panel, so each source's legs stay
            // together.
            return result
                .OrderBy(s => s.Src, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.Panel, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
