/*
 * Reads the model's power circuits and electrical panels into CtRow grid rows for a circuit table,
 * pairs each panel with the one circuit that feeds it, and writes edited cells back to Revit
 * parameters. Load first maps each panel name to its level and fed-from, then builds circuit rows
 * sorted by panel and circuit number, appends the panel rows, and finally calls LinkFeeders to set
 * Partner on matched pairs and fill LinkNote. Write runs inside one TransactionGroup in three
 * steps: create missing parameters, bind them to the categories of every target element, then
 * write each job and record failed column keys in job.Failed. LevelOrder and LinkNote are static
 * state left by Load for other code to read. Write reads CableParam and ConduitParam without the
 * defaults that Load puts in place, so those names are set whenever Load has run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DRABEBEX
{
    /// <summary>
    /// Parameter names come from CableConduitCommand and PanelSLDCommand, so both the read and the
    /// write side use the same configured names.
    /// </summary>
    internal static class CtData
    {
        /// <summary>Cable length - an SLD text parameter.</summary>
        public const string LEN_PARAM = "SLD_CABLE_LENGTH";
        private const string LEN_GUID = "b7d2e1a4-3c5f-4a96-8e10-6f2c9d7a5b13";

        /// <summary>Level names, bottom to top, for the Level column.</summary>
        public static List<string> LevelOrder = new List<string>();

        /// <summary>
        /// Up to two decimals in invariant culture, with trailing zeros dropped: 3.456 gives
        /// "3.46", 12.50 gives "12.5" and 4.0 gives "4".
        /// </summary>
        private static string Fmt(double d) => d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Turns any parameter into cell text: a string is trimmed, a number is formatted, and a
        /// null parameter, a parameter with no value, an unhandled storage type or a thrown
        /// exception all give "". A double is its internal Revit value, not the text Revit
        /// displays.
        /// </summary>
        private static string Txt(Parameter p)
        {
            if (p == null || !p.HasValue) return "";
            try
            {
                switch (p.StorageType)
                {
                    // A null string becomes "" before trimming, so the caller never receives null.
                    case StorageType.String: return (p.AsString() ?? "").Trim();
                    // Zero shows as an empty cell, so an unset number and a real zero both look
                    // blank.
                    case StorageType.Double:
                        { double d = p.AsDouble(); return d == 0 ? "" : Fmt(d); }
                    case StorageType.Integer:
                        { int i = p.AsInteger(); return i == 0 ? "" : i.ToString(System.Globalization.CultureInfo.InvariantCulture); }
                }
            }
            catch { }
            return "";
        }

        // ---------------------------------------------------------------- load

        public static List<CtRow> Load(Document doc)
        {
            // Config is loaded before any name is read; the null defaults are stored back on
            // CableConduitCommand so later calls to Write see the same names.
            CableConduitCommand.LoadConfig();
            if (CableConduitCommand.CableParam == null) CableConduitCommand.CableParam = "SLD_CABLE";
            if (CableConduitCommand.ConduitParam == null) CableConduitCommand.ConduitParam = "SLD_CONDUIT";
            string cable = CableConduitCommand.CableParam ?? "SLD_CABLE";
            string conduit = CableConduitCommand.ConduitParam ?? "SLD_CONDUIT";
            string at = CableConduitCommand.AtParam;
            string af = CableConduitCommand.AfParam;
            string sc = PanelSLDCommand.ScParamName();
            string type = PanelSLDCommand.TypeParamName();
            string note = PanelSLDCommand.SldName("SLD_NOTE");

            // Panel name -> the level it sits on and its fed-from (a panel's level is a property
            // of the panel: every circuit it has takes it, a spare too).
            var panelLvl = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);  // name -> (level, fed from)
            // If anything in this block throws, panelLvl may be partly filled and LevelOrder may
            // keep the list from an earlier load.
            try
            {
                // Sorting by elevation gives LevelOrder its bottom-to-top order.
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level))
                    .Cast<Level>().OrderBy(l => l.Elevation).ToList();
                LevelOrder = levels.Select(l => l.Name).ToList();
                foreach (var p in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                             .WhereElementIsNotElementType().OfType<FamilyInstance>())
                {
                    try
                    {
                        string pn = Txt(((Element)p).get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME));
                        // The first panel seen with a name wins; later panels with the same name
                        // (compared case-insensitively) are skipped here and reported as
                        // duplicates by LinkFeeders.
                        if (pn.Length == 0 || panelLvl.ContainsKey(pn)) continue;
                        string lv = PanelSLDCommand.PanelLevelName(doc, p, levels);
                        // An empty level name is stored as "(no level)" so the Level column never
                        // shows blank for a known panel.
                        panelLvl[pn] = new KeyValuePair<string, string>(lv.Length > 0 ? lv : "(no level)",
                            PanelSLDCommand.PanelFedFrom(doc, p));
                    }
                    catch { }
                }
            }
            catch { }

            var circuits = new List<CtRow>();
            // Every electrical system is visited; the checks below reduce them to power circuits
            // that are regular circuits or spares.
            foreach (ElectricalSystem c in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>())
            {
                try
                {
                    if (c.SystemType != ElectricalSystemType.PowerCircuit) continue;
                    bool spare = false;
                    try
                    {
                        // Spaces and other circuit types are skipped. If reading CircuitType
                        // throws, the circuit is kept and treated as a non-spare.
                        CircuitType ct = c.CircuitType;
                        spare = ct == CircuitType.Spare;
                        if (ct != CircuitType.Circuit && !spare) continue;
                    }
                    catch { }

                    // defs maps column keys such as "Cable" and "AT" to the text shown in the
                    // grid.
                    var defs = new Dictionary<string, string>();
                    // Cable = our text parameter (built from the circuit when empty)
                    string cab = Txt(((Element)c).LookupParameter(cable));
                    // An empty cable parameter is filled from PanelSLDCommand.BuildCable, so the
                    // cell shows a derived value until the user writes one.
                    defs["Cable"] = cab.Length > 0 ? cab : PanelSLDCommand.BuildCable(c);
                    // Conduit = our text parameter
                    defs["Conduit"] = Txt(((Element)c).LookupParameter(conduit));
                    defs["From"] = Txt(((Element)c).LookupParameter(CableConduitCommand.FromParam));
                    defs["To"] = Txt(((Element)c).LookupParameter(CableConduitCommand.ToParam));
                    string a = Txt(((Element)c).get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM));
                    // The built-in circuit rating comes first, and the configured text parameter
                    // is used only when the rating reads as empty or zero.
                    defs["AT"] = a.Length > 0 ? a : Txt(((Element)c).LookupParameter(at));
                    string f = Txt(((Element)c).LookupParameter("Frame"));
                    // The "Frame" parameter looked up by name comes first, and the configured AF
                    // text parameter is the fallback.
                    defs["AF"] = f.Length > 0 ? f : Txt(((Element)c).LookupParameter(af));
                    // Breaker type = our text parameter
                    defs["Type"] = Txt(((Element)c).LookupParameter(type));
                    // Type of a spare without that parameter = a DRABEBEX_TYPE tag in Revit's own Comments.
                    if (spare && defs["Type"].Length == 0) defs["Type"] = SpareTypeRead(c);
                    defs["SC"] = Txt(((Element)c).LookupParameter(sc));
                    defs["Len"] = Txt(((Element)c).LookupParameter(PanelSLDCommand.SldName(LEN_PARAM)));
                    string nt0 = Txt(((Element)c).LookupParameter(note));
                    // The DRABEBEX note wins; Revit's Circuit Notes are shown only when it is empty,
                    // and a later write goes to the DRABEBEX note only.
                    defs["Note"] = nt0.Length > 0 ? nt0 : Txt(((Element)c).LookupParameter("Circuit Notes"));  // SLD Note (DRABEBEX) or Revit Circuit Notes
                    string revitLen = "";
                    try
                    {
                        // Revit stores circuit length in feet; times 0.3048 gives metres with one
                        // decimal, so 100 ft becomes "30.5". Zero or missing lengths leave
                        // revitLen empty.
                        Parameter rlp = ((Element)c).get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM);
                        if (rlp != null && rlp.HasValue && rlp.AsDouble() > 0)
                            revitLen = (rlp.AsDouble() * 0.3048).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);  // ft -> m
                    }
                    catch { }

                    string pName = "", cNo = "", lName = "";
                    // Each read has its own try so one failing property leaves only that field
                    // empty.
                    try { pName = (c.PanelName ?? "").Trim(); } catch { }
                    try { cNo = (c.CircuitNumber ?? "").Trim(); } catch { }
                    try { lName = (c.LoadName ?? "").Trim(); } catch { }
                    // A spare with no load name is shown as "SPARE", which also makes the IsSpare
                    // test below true.
                    if (spare && lName.Length == 0) lName = "SPARE";
                    string to = "";
                    try
                    {
                        var targets = new List<string>();
                        // Collects the panel names of electrical equipment among the circuit's
                        // elements, skipping its own base equipment, which gives the panels this
                        // circuit feeds. Duplicates are dropped with a case-sensitive check.
                        foreach (Element m in c.Elements)
                        {
                            if (m == null || m.Category == null ||
                                Util.EidVal(m.Category.Id) != (long)BuiltInCategory.OST_ElectricalEquipment) continue;
                            if (c.BaseEquipment != null && m.Id == c.BaseEquipment.Id) continue;
                            string n = Txt(m.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME));
                            if (n.Length > 0 && !targets.Contains(n)) targets.Add(n);  // comma separated when several
                        }
                        to = string.Join(", ", targets);
                    }
                    catch { }
                    // To column fallback: a circuit "12" on panel "LP1" that feeds no panel shows
                    // "12/LP1"; with only a number it shows "12", and with neither it shows the
                    // panel name.
                    string toShow = "";
                    if (to.Length > 0) toShow = to;
                    else if (pName.Length > 0 && cNo.Length > 0) toShow = cNo + "/" + pName;
                    else if (cNo.Length > 0) toShow = cNo;
                    else toShow = pName;   // nothing to show: the panel itself
                    var locDefs = new Dictionary<string, string> { { "From", pName }, { "To", toShow } };  // From = panel on the left, To = its load
                    KeyValuePair<string, string> lv0;
                    // A panel not found leaves lv0 as the default pair with null Key and Value,
                    // which the ?? "" turns into empty Level and FedFrom.
                    panelLvl.TryGetValue(pName, out lv0);
                    // IsSpare is also true for a regular circuit whose load name is "SPARE" in any
                    // case. FeedsPanel is true when at least one fed panel was found.
                    circuits.Add(new CtRow(defs, locDefs) { Id = ((Element)c).Id, PanelName = pName, CircuitNo = cNo, LoadName = lName, RevitLen = revitLen, Level = lv0.Key ?? "", FedFrom = lv0.Value ?? "", FeedsPanel = to.Length > 0, IsSpare = spare || string.Equals(lName, "SPARE", StringComparison.OrdinalIgnoreCase) });
                }
                catch { }
            }
            // Sort by panel name, then by the first number in the circuit number, then by the
            // text: "2", "10", "10B", "A" come out in that order.
            var rows = circuits.OrderBy(r => r.PanelName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => NatKey(r.CircuitNo)).ThenBy(r => r.CircuitNo, StringComparer.OrdinalIgnoreCase).ToList();

            // Electrical Panels are rows too.
            string dpm = PanelSLDCommand.SldName("SLD_DPM");
            // Panel rows get their own column keys (Dpm, Lamps, MType and the rest) and a null
            // location dictionary.
            string lamps = PanelSLDCommand.SldName("SLD_LAMPS");
            string mType = PanelSLDCommand.SldName("MAIN_SLD_BREAKER_TYPE");
            string mAf = PanelSLDCommand.SldName("MAIN_SLD_AF");
            string mCable = PanelSLDCommand.SldName("MAIN_SLD_CABLE");
            var prows = new List<CtRow>();
            // Unlike panelLvl, every named panel gets a row, duplicates included, so LinkFeeders
            // can see and report them.
            foreach (FamilyInstance p in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                 .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                try
                {
                    string pname = Txt(((Element)p).get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME));
                    if (pname.Length == 0) continue;
                    var defs = new Dictionary<string, string>();
                    defs["Dpm"] = Txt(((Element)p).LookupParameter(dpm));
                    defs["Lamps"] = Txt(((Element)p).LookupParameter(lamps));
                    defs["MType"] = Txt(((Element)p).LookupParameter(mType));
                    defs["MAf"] = Txt(((Element)p).LookupParameter(mAf));
                    defs["MCable"] = Txt(((Element)p).LookupParameter(mCable));
                    defs["MConduit"] = Txt(((Element)p).LookupParameter(PanelSLDCommand.SldName("MAIN_SLD_CONDUIT")));
                    // Main breaker rating
                    Parameter mp = null;
                    // The built-in is looked up by name, so it is used only when the referenced
                    // API has that enum member; otherwise, or when it gives null, the "Main
                    // Breaker Rating" parameter is looked up by name.
                    if (Enum.TryParse<BuiltInParameter>("RBS_ELEC_PANEL_MCB_RATING_PARAM", out var mcbBip))
                    {
                        try { mp = ((Element)p).get_Parameter(mcbBip); } catch { }
                    }
                    if (mp == null) mp = ((Element)p).LookupParameter("Main Breaker Rating");
                    defs["MAt"] = Txt(mp);
                    KeyValuePair<string, string> lv;
                    panelLvl.TryGetValue(pname, out lv);
                    prows.Add(new CtRow(defs, null)
                    {
                        Id = ((Element)p).Id, PanelName = pname, CircuitNo = "", LoadName = "", RevitLen = "",
                        IsPanel = true, Level = lv.Key ?? "", FedFrom = lv.Value ?? ""
                    });
                }
                catch { }
            }
            // Panel rows come after all circuit rows, sorted by name.
            rows.AddRange(prows.OrderBy(r => r.PanelName, StringComparer.OrdinalIgnoreCase));

            // circuits and prows hold the same CtRow objects as rows, so the Partner links set
            // here show up in the returned list.
            LinkFeeders(circuits, prows);
            return rows;
        }

        /// <summary>
        /// Set by LinkFeeders; stays empty when no link was made and nothing was reported.
        /// </summary>
        public static string LinkNote = "";
        /// <summary>
        /// "LP1, LP2" gives ["LP1", "LP2"]; null or blank gives an empty list.
        /// </summary>
        private static List<string> SplitNames(string s) =>
            (s ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

        /// <summary>
        /// Pairs each panel row with its feeder circuit row through Partner, and sums up the
        /// outcome in LinkNote. A link needs one non-spare circuit that feeds a panel, whose "To"
        /// value in Defs names only this panel.
        /// </summary>
        private static void LinkFeeders(List<CtRow> circuits, List<CtRow> panels)
        {
            int linked = 0;
            int differ = 0;
            var problems = new List<string>();
            // a name carried by two panels can't link anything (we can't tell which breaker feeds which panel)
            var dupNames = new HashSet<string>(panels.GroupBy(p => p.PanelName, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key), StringComparer.OrdinalIgnoreCase);
            foreach (CtRow p in panels)
            {
                if (dupNames.Contains(p.PanelName)) { problems.Add(p.PanelName + " (2 panels have this name)"); continue; }
                var feeders = circuits.Where(c => !c.IsSpare && c.FeedsPanel &&
                    c.Defs != null && c.Defs.ContainsKey("To") &&
                    SplitNames(c.Defs["To"]).Any(n => string.Equals(n, p.PanelName, StringComparison.OrdinalIgnoreCase))).ToList();
                // A panel with no feeder is neither linked nor reported.
                if (feeders.Count == 0) continue;                       // nothing feeds this panel
                // More than one matching feeder is reported with each as number/panel, for example
                // "LP2 (2 feeder circuits: 3/MDP, 5/MDP)".
                if (feeders.Count > 1) { problems.Add(p.PanelName + " (" + feeders.Count + " feeder circuits: " + string.Join(", ", feeders.Select(f => f.CircuitNo + "/" + f.PanelName)) + ")"); continue; }
                CtRow f = feeders[0];
                // A circuit whose To lists several panels is never linked, even when this panel is
                // one of them.
                if (SplitNames(f.Defs["To"]).Count > 1) { problems.Add(f.CircuitNo + "/" + f.PanelName + " (feeds several panels)"); continue; }
                // A circuit can be Partner to only one panel.
                if (f.Partner != null) { problems.Add(f.CircuitNo + "/" + f.PanelName + " (already linked)"); continue; }
                // The link goes both ways, so either row can reach the other.
                p.Partner = f;
                f.Partner = p;
                linked++;
                // tell the user when a pair holds different values already
                if (CtRow.PanelToFeeder.Any(kv => p.GetVal(kv.Key) != f.GetVal(kv.Value))) differ++;
            }
            // Example: "3 panel <-> feeder link(s), 1 differ now (...)  |  NOT linked: LP2 (2
            // panels have this name)".
            string note = linked + " panel <-> feeder link(s)";
            if (differ > 0) note += ", " + differ + " differ now (edit either side and the other follows)";
            if (problems.Count > 0) note += "  |  NOT linked: " + string.Join("; ", problems);
            LinkNote = linked == 0 && problems.Count == 0 ? "" : note;
        }

        // ---------------------------------------------------------------- write

        // writable text params, for the friendly "why not" message
        private static readonly Dictionary<string, string> KeyToDef = new Dictionary<string, string>
        {
            { "Type","SLD_BREAKER_TYPE" }, { "SC","SLD_SC" }, { "Note","SLD_NOTE" },
            { "Dpm","SLD_DPM" }, { "Lamps","SLD_LAMPS" }, { "MType","MAIN_SLD_BREAKER_TYPE" }, { "MAf","MAIN_SLD_AF" }, { "MCable","MAIN_SLD_CABLE" }, { "MConduit","MAIN_SLD_CONDUIT" }
        };

        /// <summary>Writes the edits. Returns the ids that were fully written.</summary>
        public static HashSet<ElementId> Write(Document doc, List<CtJob> jobs, out string msg)
        {
            // Writes every job's Vals and returns the ids that had no failure; msg sums up the
            // counts and explains failed keys.
            var written = new HashSet<ElementId>();
            int problems = 0;
            var notes = new List<string>();
            string cable = CableConduitCommand.CableParam;
            string conduit = CableConduitCommand.ConduitParam;
            string at = CableConduitCommand.AtParam;
            string af = CableConduitCommand.AfParam;
            string sc = PanelSLDCommand.ScParamName();
            string type = PanelSLDCommand.TypeParamName();
            string note = PanelSLDCommand.SldName("SLD_NOTE");
            bool anyLen = jobs.Any(j => j.Vals.ContainsKey("Len"));
            // SLD definition names for the columns any job edits, taken from KeyToDef: a job that
            // edits "SC" adds "SLD_SC".
            var anyPaneled = CtData.KeyToDef.Where(kv => jobs.Any(j => j.Vals.ContainsKey(kv.Key))).Select(kv => kv.Value).ToList();

            // Revit's TransactionGroup.Assimilate at the end merges the inner transactions into
            // one undo step.
            using (TransactionGroup tg = new TransactionGroup(doc, "DRABEBEX – Circuit Table"))
            {
                tg.Start();

                // 1) Missing parameters
                List<string> warn = CableConduitCommand.EnsureParams(doc, false);
                // The length parameter is created only when some job edits "Len".
                if (anyLen)
                {
                    using (Transaction t = new Transaction(doc, "DRABEBEX – Circuit Table parameters"))
                    {
                        t.Start();
                        bool added = false;
                        // A null definition, a false result or an exception adds the name to warn,
                        // and the transaction still commits.
                        try { var lsd = PanelSLDCommand.SldDef(LEN_PARAM); added = lsd != null && PanelSLDCommand.EnsureSldParam(doc, lsd); } catch { }
                        if (!added) warn.Add(PanelSLDCommand.SldName(LEN_PARAM));
                        t.Commit();
                    }
                }
                if (anyPaneled.Count > 0) using (Transaction t = new Transaction(doc, "DRABEBEX – Circuit Table SLD parameters"))
                {
                    t.Start();
                    foreach (var nm in anyPaneled)
                    {
                        bool ok = false;
                        try { var sd = PanelSLDCommand.SldDef(nm); ok = sd != null && PanelSLDCommand.EnsureSldParam(doc, sd); } catch { }
                        if (!ok) warn.Add(PanelSLDCommand.SldName(nm));
                    }
                    t.Commit();
                }
                // Parameters that could not be created are listed in the message but do not stop
                // the write.
                foreach (string w in warn) notes.Add("could not create " + w);

                // 2) Targets per edited system
                var targets = new Dictionary<ElementId, List<Element>>();
                // Categories of all target elements, gathered once each through catIds, for
                // binding.
                var cats = new List<Category>();
                var catIds = new HashSet<ElementId>();
                foreach (CtJob j in jobs)
                {
                    var es = (doc.GetElement(j.Id) as ElectricalSystem);
                    // Panel rows and ids that are not electrical systems get no target list;
                    // circuit jobs without one are counted as problems in step 3.
                    if (es == null || j.Row.IsPanel) continue;

                    List<Element> list;
                    // When a job edits none of these columns only the system itself is a target;
                    // otherwise CableConduitCommand.TargetsOf gives the list.
                    if (!j.Vals.ContainsKey("Cable") && !j.Vals.ContainsKey("Conduit") &&
                        !j.Vals.ContainsKey("From") && !j.Vals.ContainsKey("To") &&
                        !j.Vals.ContainsKey("AT") && !j.Vals.ContainsKey("AF") &&
                        !j.Vals.ContainsKey("Type") && !j.Vals.ContainsKey("SC") && !j.Vals.ContainsKey("Note") &&
                        !j.Vals.ContainsKey("Len"))
                        list = new List<Element> { es };
                    else
                        list = CableConduitCommand.TargetsOf(new List<ElectricalSystem> { es });
                    targets[j.Id] = list;
                    foreach (Element tel in list)
                        if (tel.Category != null && catIds.Add(tel.Category.Id)) cats.Add(tel.Category);
                }
                // Binding must be committed before the write, so that each parameter exists on
                // every target category when SetText runs.
                using (Transaction t = new Transaction(doc, "DRABEBEX – Circuit Table binding"))
                {
                    t.Start();
                    foreach (string name in CableConduitCommand.AllParamNames())
                        CableConduitCommand.EnsureBoundTo(doc, name, cats);
                    // Names are gathered case-insensitively so each is bound once; each bind has
                    // its own try so one failure does not stop the rest.
                    var eb = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string n in anyPaneled) eb.Add(PanelSLDCommand.SldName(n));
                    if (anyLen) eb.Add(PanelSLDCommand.SldName(LEN_PARAM));
                    // Null or empty names for type, SC and note are skipped.
                    foreach (string n in new[] { type, sc, note }) if (!string.IsNullOrEmpty(n)) eb.Add(n);
                    foreach (string n in eb) try { CableConduitCommand.EnsureBoundTo(doc, n, cats); } catch { }
                    t.Commit();
                }

                // 3) Write
                using (Transaction t = new Transaction(doc, "DRABEBEX – Circuit Table write"))
                {
                    t.Start();
                    foreach (CtJob j in jobs)
                    {
                        // A panel job writes only on the panel element itself and never on
                        // mirrors.
                        if (j.Row.IsPanel)
                        {
                            // A missing panel counts as a problem without adding any failed key.
                            Element pel = doc.GetElement(j.Id); if (pel == null) { problems++; continue; }
                            CtJob pj = j;
                            // prec records a failed key only; the job counts as written when
                            // Failed stays empty.
                            Action<string, bool> prec = (key, res) => { if (!res) pj.Failed.Add(key); };
                            if (j.Vals.TryGetValue("Dpm", out string dpms)) prec("Dpm", CableConduitCommand.SetText(pel, PanelSLDCommand.SldName("SLD_DPM"), dpms));
                            if (j.Vals.TryGetValue("Lamps", out string lamps)) prec("Lamps", CableConduitCommand.SetText(pel, PanelSLDCommand.SldName("SLD_LAMPS"), lamps));
                            if (j.Vals.TryGetValue("MType", out string mty)) prec("MType", CableConduitCommand.SetText(pel, PanelSLDCommand.SldName("MAIN_SLD_BREAKER_TYPE"), mty));
                            if (j.Vals.TryGetValue("MAf", out string maf)) prec("MAf", CableConduitCommand.SetText(pel, PanelSLDCommand.SldName("MAIN_SLD_AF"), maf));
                            if (j.Vals.TryGetValue("MCable", out string mc)) prec("MCable", CableConduitCommand.SetText(pel, PanelSLDCommand.SldName("MAIN_SLD_CABLE"), mc));
                            if (j.Vals.TryGetValue("MConduit", out string mcon)) prec("MConduit", CableConduitCommand.SetText(pel, PanelSLDCommand.SldName("MAIN_SLD_CONDUIT"), mcon));
                            if (j.Vals.TryGetValue("MAt", out string mat)) prec("MAt", SetMainRating(pel, mat));
                            if (j.Failed.Count == 0) written.Add(j.Id); else problems++;
                            continue;
                        }
                        ElectricalSystem es = doc.GetElement(j.Id) as ElectricalSystem;
                        List<Element> list;
                        // A circuit gone from the model or without a target list counts as a
                        // problem.
                        if (es == null || !targets.TryGetValue(j.Id, out list)) { problems++; continue; }

                        bool ok = true;
                        CtJob job = j;  // closure capture
                        // rec both records the failed key and marks the job as not written.
                        Action<string, bool> rec = (key, res) => { if (!res) { job.Failed.Add(key); ok = false; } };
                        bool spare = false;
                        try { spare = es.CircuitType == CircuitType.Spare; } catch { }
                        // On a SPARE, a text value aimed at a parameter it doesn't carry is just
                        // not written - no scary amber (the two sides keep their own, except Type
                        // which a spare stores in Revit's own Comments, so that text stays honest).
                        Action<string, string, bool> recSp = (key, pname, res) => { if (!res && spare && ((Element)es).LookupParameter(pname) == null) return; rec(key, res); };
                        string txt;
                        if (j.Vals.TryGetValue("Cable", out txt)) rec("Cable", WriteText(es, list, cable, txt));
                        if (j.Vals.TryGetValue("Conduit", out txt)) rec("Conduit", WriteText(es, list, conduit, txt));
                        if (j.Vals.TryGetValue("From", out txt)) rec("From", WriteText(es, list, CableConduitCommand.FromParam, txt));
                        if (j.Vals.TryGetValue("To", out txt)) rec("To", WriteText(es, list, CableConduitCommand.ToParam, txt));
                        // AT/AF: the number goes to the rating/frame, the tidied text to the text parameter
                        if (j.Vals.TryGetValue("AT", out txt))
                        {
                            // The first number in the text sets the rating and the text parameter
                            // gets the tidied number: "100A" sets 100 and writes "100". Text with
                            // no number is written as is and leaves the rating alone. An empty
                            // cell clears the text. Only the SetRating result marks AT as failed.
                            double a; if (TryNum(txt, out a)) rec("AT", CableConduitCommand.SetRating(es, a)); WriteText(es, list, at, txt.Length == 0 ? "" : (TryNum(txt, out a) ? a.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : txt));
                        }
                        if (j.Vals.TryGetValue("AF", out txt))
                        {
                            // Same rule as AT, with the number going to the frame through
                            // SetFrame.
                            double a; if (TryNum(txt, out a)) rec("AF", CableConduitCommand.SetFrame(es, a)); WriteText(es, list, af, txt.Length == 0 ? "" : (TryNum(txt, out a) ? a.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : txt));
                        }
                        // A spare without the type parameter keeps its type as a tag in Comments;
                        // every other circuit writes the parameter through recSp.
                        if (j.Vals.TryGetValue("Type", out txt)) { if (spare && ((Element)es).LookupParameter(type) == null) rec("Type", SpareTypeWrite(es, txt)); else recSp("Type", type, WriteText(es, list, type, txt)); }
                        if (j.Vals.TryGetValue("SC", out txt)) recSp("SC", sc, WriteText(es, list, sc, txt));
                        if (j.Vals.TryGetValue("Len", out txt)) recSp("Len", PanelSLDCommand.SldName(LEN_PARAM), WriteText(es, list, PanelSLDCommand.SldName(LEN_PARAM), txt));
                        if (j.Vals.TryGetValue("Note", out txt)) recSp("Note", note, WriteText(es, list, note, txt));
                        if (ok) written.Add(j.Id); else problems++;
                    }
                    t.Commit();
                }
                // Everything is kept as one undo step.
                tg.Assimilate();
            }

            // Friendly note about cells the parameter cannot take
            var keyParam = new Dictionary<string, string> {
                { "Type", type }, { "SC", sc }, { "Note", note },
                { "Cable", cable }, { "Conduit", conduit }, { "From", CableConduitCommand.FromParam }, { "To", CableConduitCommand.ToParam }, { "Len", PanelSLDCommand.SldName(LEN_PARAM) },
                { "Dpm", PanelSLDCommand.SldName("SLD_DPM") }, { "Lamps", PanelSLDCommand.SldName("SLD_LAMPS") },
                { "MType", PanelSLDCommand.SldName("MAIN_SLD_BREAKER_TYPE") }, { "MAf", PanelSLDCommand.SldName("MAIN_SLD_AF") }, { "MCable", PanelSLDCommand.SldName("MAIN_SLD_CABLE") }, { "MConduit", PanelSLDCommand.SldName("MAIN_SLD_CONDUIT") },
                { "MAt", "Main Breaker Rating" }
            };
            // Counts each failed key over all jobs and adds WhyText for its parameter, for example
            // "SC ×3" followed by the reason.
            var whylines = jobs.SelectMany(x => x.Failed)
                .GroupBy(x => x)
                .Select(g2 => { string pn; string w = keyParam.TryGetValue(g2.Key, out pn) ? CableConduitCommand.WhyText(pn) : ""; return g2.Key + " ×" + g2.Count() + w; })
                .ToList();
            // written.Count includes panel rows as well as circuits.
            msg = "✔ " + written.Count + " circuit(s) written" +
                (problems > 0 ? "  |  " + problems + " with problems (parameter missing / read-only)" +
                    (whylines.Count > 0 ? ": " + string.Join(", ", whylines) + " stay amber" : "") : "") +
                (notes.Count > 0 ? "  |  " + string.Join(", ", notes) : "");
            return written;
        }

        /// <summary>
        /// Finds the main breaker rating the same way Load does and sets it by storage type. An
        /// empty value sets zero, "225A" sets 225, an integer parameter rounds 99.6 to 100, and a
        /// string parameter gets the trimmed text. Each failure is passed to NoteWhy before
        /// returning false.
        /// </summary>
        private static bool SetMainRating(Element pel, string v)
        {
            try
            {
                Parameter p = null;
                if (System.Enum.TryParse<Autodesk.Revit.DB.BuiltInParameter>("RBS_ELEC_PANEL_MCB_RATING_PARAM", out var mcbBip))
                {
                    try { p = pel.get_Parameter(mcbBip); } catch { }
                }
                if (p == null) p = pel.LookupParameter("Main Breaker Rating");
                if (p == null) { CableConduitCommand.NoteWhy("Main Breaker Rating", "not found on this panel"); return false; }
                if (p.IsReadOnly) { CableConduitCommand.NoteWhy("Main Breaker Rating", "read-only on this panel"); return false; }
                v = (v ?? "").Trim();
                bool ok = false;
                if (p.StorageType == StorageType.Double)
                {
                    double d;
                    ok = TryNum(v, out d) ? p.Set(d) : v.Length == 0 ? p.Set(0.0) : false;
                }
                else if (p.StorageType == StorageType.Integer)
                {
                    double d;
                    ok = TryNum(v, out d) ? p.Set((int)Math.Round(d)) : v.Length == 0 ? p.Set(0) : false;
                }
                else if (p.StorageType == StorageType.String) ok = p.Set(v);
                if (!ok) CableConduitCommand.NoteWhy("Main Breaker Rating", "value \"" + v + "\" is not a number");
                return ok;
            }
            catch (Exception e) { CableConduitCommand.NoteWhy("Main Breaker Rating", e.Message); return false; }
        }
        // Spare circuit type stored in Revit's own Comments parameter as a DRABEBEX_TYPE tag.
        private static readonly System.Text.RegularExpressions.Regex SpareTypeRx =
            new System.Text.RegularExpressions.Regex(@"(?:^|\s*\|\s*)DRABEBEX_TYPE:([^|]*)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// The regex matches the tag at the start of Comments or after a "|" separator, and
        /// captures the text up to the next "|".
        /// </summary>
        private const string SpareTypeTag = "DRABEBEX_TYPE:";
        /// <summary>
        /// Returns the first tag's type, trimmed: "old note | DRABEBEX_TYPE:MCB" gives "MCB".
        /// Comments with no tag, or any exception, give "".
        /// </summary>
        internal static string SpareTypeRead(ElectricalSystem es)
        {
            try
            {
                Parameter ssp = ((Element)es).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                string s = ssp != null ? (ssp.AsString() ?? "") : "";
                var m = SpareTypeRx.Match(s);
                return m.Success ? m.Groups[1].Value.Trim() : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Stores a spare's type in Comments and keeps the rest of the comment text; it returns
        /// false when Comments is missing, read-only or not text.
        /// </summary>
        private static bool SpareTypeWrite(ElectricalSystem es, string type)
        {
            try
            {
                Parameter ssp = ((Element)es).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (ssp == null || ssp.IsReadOnly || ssp.StorageType != StorageType.String) return false;
                string s = ssp.AsString() ?? "";
                // Removes every DRABEBEX_TYPE tag already in Comments, so the tag is never duplicated;
                // the rest of the user's comment is kept.
                string clean = SpareTypeRx.Replace(s, "").Trim();
                // When the tag was first, as in "DRABEBEX_TYPE:MCB | note", removing it leaves "|
                // note", so the leading separator is stripped too.
                if (clean.StartsWith("|")) clean = clean.Substring(1).Trim();
                string t = (type ?? "").Trim();
                // An empty type removes the tag only; otherwise the tag goes last, joined with " |
                // " so the regex can find it again on read. Example: "old note" with type "MCB"
                // gives "old note | DRABEBEX_TYPE:MCB".
                string ns = t.Length == 0 ? clean : (clean.Length == 0 ? SpareTypeTag + t : clean + " | " + SpareTypeTag + t);
                // An unchanged value counts as success without calling Set.
                return ns == s || ssp.Set(ns);
            }
            catch { return false; }
        }

        /// <summary>Writes a text parameter on the system + its grouped mirrors; true when
        /// the parameter exists on THIS system (the one the grid cell shows) and took.</summary>
        private static bool WriteText(ElectricalSystem es, List<Element> list, string param, string text)
        {
            // Writes the text on every element in the list, but only the result for the system
            // itself is returned. primaryOk starts true, so when the system is not in the list the
            // result is true.
            bool primaryOk = true;
            foreach (Element el in list)
            {
                bool r = CableConduitCommand.SetText(el, param, text);
                if (el.Id == ((Element)es).Id) primaryOk = r;
            }
            return primaryOk;
        }

        /// <summary>
        /// Takes the first digit run in the text, with an optional comma or dot decimal part: "2,5
        /// mm" gives 2.5 and "-5" gives 5. Blank text, or text with no digits, returns false with d
        /// = 0.
        /// </summary>
        private static bool TryNum(string s, out double d)
        {
            d = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var m = System.Text.RegularExpressions.Regex.Match(s, @"\d+(?:[.,]\d+)?");
            return m.Success && double.TryParse(m.Value.Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d);
        }

        /// <summary>Version-sort key: "15" before "15B" before "200".</summary>
        private static int NatKey(string s)
        {
            // The first digit run decides the key: "15B" gives 15. Text with no digits, or a digit
            // run too long for int, gets int.MaxValue and sorts last.
            var m = System.Text.RegularExpressions.Regex.Match(s ?? "", @"\d+");
            int n = 0;
            return m.Success && int.TryParse(m.Value, out n) ? n : int.MaxValue;
        }
    }
}
