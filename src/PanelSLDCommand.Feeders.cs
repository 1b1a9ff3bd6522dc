/*
 * Builds the data for a panel's single-line diagram from Revit: circuit feeder rows, the main
 * breaker, metering, lamps and the INFO load block, and adds a DRABEBEX shared parameter binding
 * when one is missing. EnsureSldParamIn edits a tab-separated shared parameter file, points Revit
 * at it, then binds the definition and restores the previous file setting. ReadFeeder fills the
 * static _pmap/_pmapId cache for one circuit, runs ReadFeederCore through LP, and clears the cache
 * in a finally block, so Begin must precede the reads and End must follow them. Panel-level
 * readers call LookupParameter or get_Parameter directly, and small helpers (Str, Num, WithUnit,
 * ReadNative, LeadingNumber) turn parameter values into display text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace DRABEBEX;

// Single-Line Diagram data for a panel: its feeders, main breaker, metering and load summary,
// read from the DRABEBEX shared parameters and the values Revit already holds.
public partial class PanelSLDCommand : IExternalCommand
{
    // Add one DRABEBEX shared parameter to the project if it is missing.
    private static bool EnsureSldParamIn(Document doc, SldParamDef d, string dir)
    {
        // Returns true once the parameter is bound: branch (a) returns whatever ReInsert reports,
        // while branch (b) reports every failure as an InvalidOperationException rather than
        // false.
        var app = doc.Application;

        // One category set for every branch: equipment and/or circuits, as the definition asks.
        var cats = app.Create.NewCategorySet();
        // Either category lookup can come back null; it is then skipped, so a definition with
        // neither flag set, or with no matching category, leaves the set empty.
        var eqpCat = doc.Settings.Categories[BuiltInCategory.OST_ElectricalEquipment];
        var sldCat = doc.Settings.Categories[BuiltInCategory.OST_ElectricalCircuit];
        if (d.Equip   && eqpCat != null) cats.Insert(eqpCat);
        if (d.Circuit && sldCat != null) cats.Insert(sldCat);

        // (a) A project parameter with this name already exists. Keep it and only widen the
        //     category union.
        var it = doc.ParameterBindings.ForwardIterator();
        // Walks every existing binding; the first whose definition name equals d.Name (ordinal,
        // case-sensitive) ends the loop.
        while (it.MoveNext())
        {
            if (it.Key?.Name != d.Name) continue;
            // The categories already bound are merged in, so rebinding only ever adds categories
            // and never drops one the project already uses.
            if (it.Current is ElementBinding eb)
                foreach (Category c in eb.Categories) cats.Insert(c);
            // ReInsert replaces the binding under the same definition, so values already stored on
            // elements stay attached to it.
            var nb = app.Create.NewInstanceBinding(cats);
            return doc.ParameterBindings.ReInsert(it.Key, nb, GroupTypeId.Data);
        }

        // (b) Bind our own definition, from our own shared parameter file.
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "DRABEBEX_SharedParams.txt");
        // The header is written only when the file is absent; an existing file keeps its contents
        // and is edited row by row below.
        if (!File.Exists(path))
            File.WriteAllText(path, "# Revit shared parameter file\r\n*GROUP\tID\tNAME\r\nGroup\t1\tDRABEBEX\r\n\r\n*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\r\n");

        // Opening and disposing at once throws here if the file cannot be opened for reading and
        // writing, before any row is edited.
        using (File.Open(path, System.IO.FileMode.OpenOrCreate,
                         System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite)) { }

        // Drop entries that carry this name under another GUID.
        try
        {
            // Rows are split on tabs: column 0 is the row kind, 1 the GUID, 2 the name, matching
            // the *PARAM header written above.
            var lines = File.ReadAllLines(path).ToList();
            int before = lines.Count;
            lines.RemoveAll(l =>
            {
                string[] cols = l.Split('\t');
                // A row is removed when it has our name but a different GUID (compared
                // case-insensitively), e.g. Param/abc…/DRABEBEX_SLD_Note next to our own GUID for
                // the same name.
                return cols.Length > 3 && cols[0] == "Param" && cols[2] == d.Name
                    && !string.Equals(cols[1], d.Guid, StringComparison.OrdinalIgnoreCase);
            });
            // The file is rewritten only when something was removed.
            if (lines.Count != before)
                File.WriteAllLines(path, lines);
        }
        catch { }

        // An entry with our GUID under another name takes this name.
        try
        {
            // Runs after the removal pass, so once both passes have run the only Param row
            // carrying this name is the one with our GUID.
            var lines = File.ReadAllLines(path).ToList();
            bool changed = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string[] cols = lines[i].Split('\t');
                if (cols.Length > 3 && cols[0] == "Param"
                    && string.Equals(cols[1], d.Guid, StringComparison.OrdinalIgnoreCase) && cols[2] != d.Name)
                {
                    // Only the name column changes; the GUID, data type and other columns are
                    // kept.
                    cols[2] = d.Name;
                    lines[i] = string.Join("\t", cols);
                    changed = true;
                }
            }
            // Rewritten only when at least one row was renamed.
            if (changed)
                File.WriteAllLines(path, lines);
        }
        catch { }

        // Plain substring test over the whole file, case-sensitive; a row is appended only when
        // the GUID text appears nowhere, with type YESNO or TEXT, group 1, visible and
        // user-modifiable.
        if (!File.ReadAllText(path).Contains(d.Guid))
            File.AppendAllText(path, "Param\t" + d.Guid + "\t" + d.Name + "\t" + (d.YesNo ? "YESNO" : "TEXT") + "\t\t1\t1\t" + d.Desc + "\t1\r\n");

        string held = null;
        // The current setting is kept so the finally block can restore it after Revit has been
        // pointed at our file.
        try { held = app.SharedParametersFilename; } catch { }   // revit.ini may not have one - null is correct then
        try
        {
            // Revit reads definitions from whichever file this property names, so it must be set
            // before OpenSharedParameterFile.
            app.SharedParametersFilename = path;
            var defFile = app.OpenSharedParameterFile();
            if (defFile == null)
                throw new InvalidOperationException("Revit could not open the shared parameter file " + path);
            // The group is reused when the file already declares it and created otherwise.
            var grp = defFile.Groups["DRABEBEX"] ?? defFile.Groups.Create("DRABEBEX");

            ExternalDefinition def = null;
            // Look an existing definition up by name before creating one.
            try { def = grp.Definitions[d.Name] as ExternalDefinition; } catch { }
            if (def == null)
            {
                var opts = DrabebexDefOptions.Make(d.Name, d.YesNo);
                // If d.Guid does not parse as a GUID, the options keep whatever GUID Make gave
                // them.
                try { opts.GUID = new Guid(d.Guid); } catch { }
                def = grp.Definitions.Create(opts) as ExternalDefinition;
            }
            if (def == null)
                throw new InvalidOperationException("Revit could not create the definition in " + path);

            var ib = app.Create.NewInstanceBinding(cats);
            // The binding object is built first, but an empty category set stops the method before
            // Insert is tried.
            if (cats.IsEmpty)
                throw new InvalidOperationException("no category to bind to");
            // A false result from Insert is turned into an exception so the caller receives a
            // message instead of a silent failure.
            if (!doc.ParameterBindings.Insert(def, ib, GroupTypeId.Data))
                throw new InvalidOperationException("Revit refused to bind it (is the name already used by another parameter in this project?)");
            return true;
        }
        finally
        {
            // Restores the earlier file only when one was read; with none, Revit stays pointed at
            // the DRABEBEX file.
            try { if (held != null) app.SharedParametersFilename = held; } catch { }
        }
    }

    // ---- parameter reads, cached per element ----
    private static void BeginParamMap(Element e)
    {
        // Clearing first means an exception part-way through never leaves a map belonging to the
        // previous element.
        _pmap = null; _pmapId = null;
        try
        {
            // Keys are compared ordinally, so a name must match exactly, including case, to be
            // found in the map.
            var map = new Dictionary<string, Parameter>(StringComparer.Ordinal);
            foreach (Parameter p in e.Parameters)
            {
                string name = null;
                try { name = p.Definition != null ? p.Definition.Name : null; } catch { name = null; }
                if (string.IsNullOrEmpty(name)) continue;
                if (!map.ContainsKey(name)) map[name] = p;         // LookupParameter returns the first
            }
            // The id is set only after the whole map is built, so LP never uses a half-filled map.
            _pmap = map; _pmapId = e.Id;
        }
        catch
        {
            _pmap = null; _pmapId = null;                          // any hiccup: fall back to LookupParameter
        }
    }
    private static void EndParamMap() { _pmap = null; _pmapId = null; }
    /// <summary>
    /// Uses the map only for the element it was built for; any other element, or a missing map,
    /// goes through LookupParameter, so reads stay correct either way. With a map, a name absent
    /// from it returns null without a second lookup.
    /// </summary>
    private static Parameter LP(Element e, string name)
    {
        if (e == null || name == null) return null;
        if (_pmap != null && _pmapId != null && e.Id == _pmapId)
            return _pmap.TryGetValue(name, out var p) ? p : null;
        return e.LookupParameter(name);
    }

    private static SldFeeder ReadFeeder(ElectricalSystem es, ElementId elecCatId)
    {
        // The cache is static and shared, so the try/finally guarantees it is cleared even when
        // ReadFeederCore throws.
        BeginParamMap(es);
        try { return ReadFeederCore(es, elecCatId); }
        finally { EndParamMap(); }
    }

    private static SldFeeder ReadFeederCore(ElectricalSystem es, ElementId elecCatId)
    {
        var data = new SldFeeder();
        double rating = 0;
        // A rating that cannot be read counts as 0, which sends the AT text below to the parameter
        // fallback.
        try { rating = es.Rating; } catch { }

        // The type comes from this diagram's own DRABEBEX_SLD_Type parameter; a spare circuit without
        // one gets its spare type.
        string type = SldShow.Get("Type") ? Str(LP(es, P_SLD_TYPE)) : "";
        // The spare type is only looked up when Type is shown and the circuit's own parameter is
        // empty.
        if (type.Length == 0 && SldShow.Get("Type"))
        {
            try
            {
                if (es.CircuitType == CircuitType.Spare)
                    type = CtData.SpareTypeRead(es);
            }
            catch { }
        }

        // If no rating, fall back to the text.
        if (SldShow.Get("AT"))
        {
            // Example: rating 32 with type "MCB" gives "32A (MCB)"; with no rating, AT text "32"
            // gives "32A", while "32A" is not a bare number and is kept as is.
            if (rating > 0)
                data.At = Num(rating) + "A" + (type.Length > 0 ? " (" + type + ")" : "");
            else
            {
                string atText = Str(LP(es, CableConduitCommand.AtParam));
                if (atText.Length > 0) data.At = WithUnit(atText, "A") + (type.Length > 0 ? " (" + type + ")" : "");
            }
        }

        // The native value is used unscaled (scale 1.0); ReadNative falls back to P_SLD_AF when
        // the native one is empty or not positive.
        data.Af = SldShow.Get("AF") ? ReadNative(es, N_FRAME, P_SLD_AF, "A", 1.0) : "";
        // The unit carries a leading space, so "25" becomes "25 KA".
        data.Sc = SldShow.Get("SC") ? WithUnit(Str(LP(es, P_SLD_SC)), " KA") : "";

        // Cable: the SLD parameter first, then the cable parameter, then one built from the wires.
        string slCable   = Str(LP(es, P_SLD_CABLE));
        string ctCable   = "";
        string slConduit = "";
        if (CableConduitCommand.CableParam != null)
            ctCable = Str(LP(es, CableConduitCommand.CableParam));
        if (CableConduitCommand.SldConduit && CableConduitCommand.ConduitParam != null)
            slConduit = Str(LP(es, CableConduitCommand.ConduitParam));
        // Order of precedence: SLD cable text, then the cable parameter, then BuildCable; with
        // Cable hidden the field is empty whatever the parameters hold.
        data.Cable   = !SldShow.Get("Cable") ? "" : slCable.Length > 0 ? slCable : ctCable.Length > 0 ? ctCable : BuildCable(es);
        data.Conduit = SldShow.Get("Conduit") ? slConduit : "";
        data.Len     = SldShow.Get("Len") ? Str(LP(es, P_SLD_LEN)).Trim() : "";

        try
        {
            // Poles is set only for a positive count; otherwise SldFeeder keeps its own default.
            int poles = es.PolesNumber;
            if (poles > 0) data.Poles = poles;
        }
        catch { }

        bool noteOn = SldShow.Get("Note");
        // The SLD note wins when it has text, otherwise N_NOTES is used; "|" in either becomes a
        // carriage return, the line break used throughout the diagram text.
        string raw = noteOn ? Str(LP(es, P_SLD_NOTE)).Replace("|", "\r").Trim() : "";
        string slNote = raw.Length > 0 ? raw : Str(LP(es, N_NOTES)).Replace("|", "\r").Trim();
        // With Note hidden, ExtractSldTags gets an empty string, so the note ends up empty even
        // though N_NOTES was read.
        string cleaned = ExtractSldTags(noteOn ? slNote : "", data);
        data.Note = cleaned.Replace("|", "\r").Trim();
        data.Name = es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME)?.AsString() ?? "";

        data.Va = ReadApparentVA(es);
        // Volt-amperes are shown in kVA, e.g. 12500 gives "12.5 KVA"; a zero load leaves Power
        // unset.
        if (data.Va > 0) data.Power = Num(data.Va / 1000d) + " KVA";

        // A circuit that feeds a panel takes the panel's name.
        try
        {
            // Every member is counted; the first electrical-equipment member marks the row as a
            // panel feeder and replaces the circuit name with the panel name.
            var inner = es.Elements;
            int c = 0;
            foreach (Element m in inner)
            {
                c++;
                if (!data.IsPanel && m is FamilyInstance p && p.Category != null && p.Category.Id == elecCatId)
                { data.IsPanel = true; data.Name = PanelName(p); }
            }
            // Count is at least 1, even for a circuit with no members; if enumeration throws,
            // Count keeps its default.
            data.Count = Math.Max(1, c);
        }
        catch { }

        // Space circuits become placeholder boxes: everything suppressed, note and poles survive.
        if (!data.IsPanel)
        {
            // Compared after trimming and ignoring case, so " space " also matches; the test runs
            // only for circuits that do not feed a panel.
            bool isSpace = string.Equals((data.Name ?? "").Trim(), "SPACE", StringComparison.OrdinalIgnoreCase);
            if (isSpace)
            {
                data.IsSpace = true;
                data.At = data.Af = data.Sc = data.Cable = data.Conduit = data.Len = "";
                data.Elcb = false; data.ElcbMa = "";
                data.Cont = false; data.ContText = "";
                data.Pb   = false; data.PbText   = "";
                data.Timer = false; data.TimerText = "";
            }
        }
        return data;
    }

    // Apparent load in volt-amperes: the stored value where it agrees with the displayed text,
    // otherwise the displayed text.
    private static double ReadApparentVA(ElectricalSystem es)
    {
        double asDouble = 0;
        double shown = 0;
        try
        {
            // Both readings come from the same built-in parameter: the stored double and its
            // formatted display text.
            var p = es.get_Parameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD);
            if (p != null && p.HasValue)
            {
                try { asDouble = DrabebexUnits.FromInternal(p.AsDouble(), "VoltAmperes", "DUT_VOLT_AMPERES"); } catch { asDouble = 0; }
                try { shown = ParseShownVA(p.AsValueString()); } catch { shown = 0; }
            }
        }
        catch { }

        // Decision order: no usable text gives the stored value (or 0); no stored value gives the
        // text; otherwise the stored value wins only when it is within 1% of the text or 1 VA,
        // whichever is larger.
        if (shown <= 0) return asDouble > 0 ? asDouble : 0;              // no usable text
        if (asDouble <= 0) return shown;
        // Example: stored 12480 against shown 12500 gives tolerance max(125, 1) = 125 and a
        // difference of 20, so 12480 is returned; stored 1000 against 12500 returns 12500.
        if (Math.Abs(asDouble - shown) <= Math.Max(shown * 0.01, 1.0)) return asDouble;
        return shown;
    }

    // The readable text's value in volt-amperes, from its own unit.
    private static double ParseShownVA(string txt)
    {
        if (string.IsNullOrWhiteSpace(txt)) return 0;
        string u = txt.Trim().ToUpperInvariant();
        // The multiplier comes from the unit text once upper-cased: "12.5 kVA" is read as 12.5 ×
        // 1000 = 12500; text with neither MVA nor KVA is taken as plain VA.
        double mul = u.Contains("MVA") ? 1e6 : u.Contains("KVA") ? 1e3 : 1.0;

        var m = System.Text.RegularExpressions.Regex.Match(u, @"[-+]?\d[\d.,]*");
        if (!m.Success) return 0;
        string num = m.Value;
        bool hasDot = num.Contains("."), hasComma = num.Contains(",");
        // With both marks present, commas are dropped and the dot is kept as the decimal mark.
        if (hasDot && hasComma) num = num.Replace(",", "");               // 1,234.56
        else if (hasComma)                                                  // 1234,56 or 1,234
        {
            int last = num.LastIndexOf(',');
            // A single comma with at most two digits after it is a decimal mark ("12,5" gives
            // 12.5); otherwise commas are thousands separators ("1,234" gives 1234).
            bool decimalComma = (num.Length - last - 1) <= 2 && num.IndexOf(',') == last;
            num = decimalComma ? num.Replace(',', '.') : num.Replace(",", "");
        }
        // Parsed with the invariant culture, so the result does not depend on the machine's
        // locale; a failed parse gives 0.
        if (!double.TryParse(num, System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out double v)) return 0;
        return v * mul;
    }

    // Cable text built from the circuit's wire parameters, e.g. "(4X16+E16) PVC".
    internal static string BuildCable(ElectricalSystem es)
    {
        // The hot-conductor size comes first and the general wire size is the fallback; with
        // neither there is no cable text at all.
        string size = Str(LP(es, P_HOT_SIZE));
        if (size.Length == 0) size = Str(LP(es, P_WIRE_SIZE));
        if (size.Length == 0) return "";

        int hot     = SafeInt(LP(es, P_HOT));
        int neutral = SafeInt(LP(es, P_NEUTRAL));
        int ground  = SafeInt(LP(es, P_GROUND));
        string groundSize = Str(LP(es, P_GROUND_SIZE));
        string wireType   = Str(LP(es, P_WIRE_TYPE));

        // Hot and neutral counts make up the cores. Example: hot 3, neutral 1, ground 1, size
        // "16", ground size "16" and type "PVC" give "(4X16+E16) PVC"; with no counts the size
        // stands alone, as in "(16)".
        int cores = hot + neutral;
        string body = cores > 0 ? cores.ToString() + "X" + size : size;
        // The earth part needs both a positive ground count and a ground size.
        if (ground > 0 && groundSize.Length > 0)
            body = body + "+E" + groundSize;
        return "(" + body + ")" + (wireType.Length > 0 ? " " + wireType : "");
    }

    // The circuit that feeds this panel (one the panel is not the base equipment of).
    internal static ElectricalSystem FindFeeder(Document doc, FamilyInstance panel)
    {
        try
        {
            // Three sources are tried in order: assigned systems, then all of the panel's systems,
            // returning the first whose base equipment is not this panel.
            var assigned = panel.MEPModel?.GetAssignedElectricalSystems();
            if (assigned != null)
            {
                foreach (ElectricalSystem es in assigned)
                    if (es.BaseEquipment == null || es.BaseEquipment.Id != panel.Id) return es;
            }
        }
        catch { }
        try
        {
            var systems = panel.MEPModel?.GetElectricalSystems();
            if (systems != null)
            {
                foreach (ElectricalSystem es in systems)
                    if (es.BaseEquipment == null || es.BaseEquipment.Id != panel.Id) return es;
            }
        }
        catch { }
        // Last resort: scan every electrical system in the document for one that lists the panel
        // as a member; it costs one pass over all circuits, and null means none was found.
        foreach (var es in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>())
        {
            if (es.BaseEquipment != null && es.BaseEquipment.Id == panel.Id) continue;
            try
            {
                foreach (Element m in es.Elements)
                    if (m.Id == panel.Id) return es;
            }
            catch { }
        }
        return null;
    }

    private static double MainRating(FamilyInstance panel)
    {
        double rating = 0;
        Parameter p = null;
        // The built-in is resolved by name, so when that enum member is missing, or it has no
        // value, the "Main Breaker Rating" lookup is used.
        if (Enum.TryParse<BuiltInParameter>("RBS_ELEC_PANEL_MCB_RATING_PARAM", out var bip)) { try { p = panel.get_Parameter(bip); } catch { p = null; } }
        if (p == null || !p.HasValue) { var lp = panel.LookupParameter("Main Breaker Rating"); if (lp != null && lp.HasValue) p = lp; }
        if (p != null && p.HasValue)
        { try { if (p.StorageType == StorageType.Double) rating = p.AsDouble(); else if (p.StorageType == StorageType.Integer) rating = p.AsInteger(); else double.TryParse(Str(p), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rating); } catch { } }
        return rating;
    }

    private static SldFeeder ReadMain(FamilyInstance panel)
    {
        var data = new SldFeeder();
        double rating = MainRating(panel);
        string type = SldShow.Get("MType") ? Str(panel.LookupParameter(P_MAIN_TYPE)) : "";
        // With MAt hidden the rating is ignored, so only the type shows, as "(type)".
        if (!SldShow.Get("MAt")) rating = 0;
        if (rating > 0)
            data.At = Num(rating) + "A" + (type.Length > 0 ? " (" + type + ")" : "");
        else if (type.Length > 0)
            data.At = "(" + type + ")";
        data.Af = SldShow.Get("MAf") ? WithUnit(Str(panel.LookupParameter(P_MAIN_AF)), "A") : "";
        // No show flag applies here; a native double is divided by 1000, so 25000 gives "25 KA".
        // ReadNative reads through LP, which uses LookupParameter unless a map is open for this
        // panel.
        data.Sc = ReadNative(panel, N_SC, P_MAIN_SC, " KA", 1.0 / 1000.0);
        data.Cable   = SldShow.Get("MCable") ? Str(panel.LookupParameter(P_MAIN_CABLE)) : "";
        data.Conduit = SldShow.Get("MConduit") ? Str(panel.LookupParameter(P_MAIN_CONDUIT)) : "";
        return data;
    }

    private static bool IsOff(string s)
    {
        // "-" must match exactly, while NO and NONE ignore case; callers pass Str output, which is
        // never null.
        return s == "-" || s.Equals("NO", StringComparison.OrdinalIgnoreCase) || s.Equals("NONE", StringComparison.OrdinalIgnoreCase);
    }

    // Meter text and up to four indicator lamps from the panel's SLD parameters.
    private static void ReadMetering(FamilyInstance panel, SldPanel data)
    {
        if (!SldShow.Get("Dpm"))
        {
            // With the meter hidden, no lamps are shown either.
            data.ShowMeter = false;
            data.Lamps = new string[0];
            return;
        }
        string dpm = Str(panel.LookupParameter(P_SLD_DPM)).Trim();
        if (IsOff(dpm))
        {
            data.ShowMeter = false;
            data.Lamps = new string[0];
            return;
        }
        // An empty meter text hides the meter but still lets the lamps be read below.
        if (dpm.Length > 0) data.MeterText = dpm;
        else data.ShowMeter = false;

        string lamps = Str(panel.LookupParameter(P_SLD_LAMPS)).Trim();
        if (!SldShow.Get("Lamps"))
        {
            data.Lamps = new string[0];
            return;
        }
        if (IsOff(lamps))
        {
            data.Lamps = new string[0];
            return;
        }
        // Separators are spaces, commas, semicolons and pipes, and only the first four lamps are
        // kept: "L1, L2;L3|L4 L5" gives L1 to L4. Empty text leaves Lamps as it was.
        if (lamps.Length > 0)
            data.Lamps = lamps.Split(new[] { ' ', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Take(4).ToArray();
    }

    // Row 0 = connected load, row 1 = demand load, further rows = the INFO parameter by name.
    private static string InfoValue(FamilyInstance panel, int row)
    {
        // Rows above 1 read the parameter named in column 1 of INFO.
        if (row > 1) return Str(panel.LookupParameter(INFO[row, 1]));

        string value = "";
        // Search order: known display names, then built-ins resolved by enum name, then more
        // names, then a keyword scan; the first non-empty text wins.
        foreach (string name in row == 0
                     ? new[] { "Total Connected Apparent Power", "Total Connected" }
                     : new[] { "Total Demand Apparent Power", "Total Estimated Demand" })
        {
            value = Str(panel.LookupParameter(name));
            if (value.Length > 0) return value;
        }

        foreach (string bipName in row == 0
                     ? new[] { "RBS_ELEC_PANEL_TOTALLOAD_PARAM", "RBS_ELEC_PANEL_TOTAL_LOAD_PARAM" }
                     : new[] { "RBS_ELEC_PANEL_TOTALESTLOAD_PARAM", "RBS_ELEC_PANEL_TOTAL_EST_LOAD_PARAM" })
        {
            // Built-ins whose enum member is missing are skipped silently.
            if (Enum.TryParse<BuiltInParameter>(bipName, out var bip))
            {
                try { value = Str(panel.get_Parameter(bip)); } catch { value = ""; }
                if (value.Length > 0) return value;
            }
        }

        foreach (string name in row == 0
                     ? new[] { "Total Connected Load", "Total Connected", "Connected Load" }
                     : new[] { "Total Estimated Demand Load", "Total Demand Load", "Total Estimated Demand", "Estimated Demand", "Total Demand" })
        {
            value = Str(panel.LookupParameter(name));
            if (value.Length > 0) return value;
        }

        foreach (Parameter p in panel.Parameters)
        {
            string pname = (p.Definition != null ? p.Definition.Name : "") ?? "";
            string upper = pname.ToUpperInvariant();
            // Names mentioning current, factor, classification or phase are skipped, so e.g.
            // "Total Connected Current" is never taken as the connected load.
            if (upper.Contains("CURRENT") || upper.Contains("FACTOR") || upper.Contains("CLASSIFICATION") || upper.Contains("PHASE"))
                continue;
            // Row 0 matches CONNECTED; row 1 matches DEMAND or ESTIMATED (the ternary binds looser
            // than ||).
            if (row == 0 ? upper.Contains("CONNECTED") : upper.Contains("DEMAND") || upper.Contains("ESTIMATED"))
            {
                value = Str(p);
                if (value.Length > 0) return value;
            }
        }
        return "";
    }

    private static double? LeadingNumber(string t)
    {
        // Takes the first number in the text; with both marks the later one is the decimal mark,
        // a single comma with at most two digits after it is the decimal mark, other commas are
        // thousands separators. Example: "12,5 kVA" → 12.5, "1.234,5 kVA" → 1234.5.
        var m = System.Text.RegularExpressions.Regex.Match(t ?? "", @"-?\d[\d.,]*\d|-?\d");
        // Null rather than 0, so callers can tell text with no number from a real zero.
        if (!m.Success) return null;
        string num = m.Value;
        if (num.Contains(".") && num.Contains(","))
            num = num.LastIndexOf(',') > num.LastIndexOf('.') ? num.Replace(".", "").Replace(',', '.') : num.Replace(",", "");
        else if (num.Contains(","))
        {
            int last = num.LastIndexOf(',');
            num = (num.Length - last - 1) <= 2 && num.IndexOf(',') == last ? num.Replace(',', '.') : num.Replace(",", "");
        }
        if (double.TryParse(num, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double v))
            return v;
        return null;
    }

    // 1 or 3 phases from the panel's phase parameter; 3 when nothing says otherwise.
    private static int PanelPhases(FamilyInstance panel)
    {
        // Names are tried in order; a value of 1 gives 1 and 3 or more gives 3, while any other
        // value (such as 2) moves on to the next name.
        foreach (string name in new[] { "Number of Phases", "Phases", "Number of Phase" })
        {
            try
            {
                var p = panel.LookupParameter(name);
                if (p == null || !p.HasValue) continue;
                double? n = LeadingNumber(Str(p));
                if (n.HasValue && n.Value == 1d) return 1;
                if (n.HasValue && n.Value >= 3d) return 3;
            }
            catch { }
        }
        return 3;
    }

    // The INFO block text: connected load, demand factor, demand load, supply, frequency and fault level.
    private static string InfoText(FamilyInstance panel, string name, string fallbackSc)
    {
        var lines = new List<string>();
        string connected = InfoValue(panel, 0);
        string demand    = InfoValue(panel, 1);
        string supply    = InfoValue(panel, 2);

        // The label from INFO[0, 0] is put in front of the value and the whole line is
        // upper-cased.
        if (connected.Length > 0)
            lines.Add((INFO[0, 0] + connected).ToUpperInvariant());

        double? conn = LeadingNumber(connected);
        double? dem  = LeadingNumber(demand);
        // Demand factor is demand divided by connected: "40 kVA" over "50 kVA" gives "D.F = 0.80";
        // it is skipped when either number is missing or connected is 0.
        if (conn.HasValue && dem.HasValue && conn.Value > 0)
            lines.Add("D.F = " + (dem.Value / conn.Value).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));

        if (demand.Length > 0)
            lines.Add((INFO[1, 0] + demand).ToUpperInvariant());

        if (supply.Length > 0)
        {
            string s = supply.ToUpperInvariant();
            // When the supply text does not mention phases, the count and conductors are appended,
            // e.g. "400V" becomes "400V, 3 PHASE + N + E".
            if (!s.Contains("PHASE"))
                s = s + ", " + PanelPhases(panel).ToString() + " PHASE + N + E";
            lines.Add(s);
        }

        string sc = fallbackSc ?? "";
        // The frequency line is always added, with the fault level after it when one is given, so
        // the block is never empty.
        lines.Add(INFO_FREQ + (sc.Length > 0 ? ", " + sc : ""));
        return string.Join("\r", lines);
    }

    private static string PanelName(Element e)
    {
        // Falls back to the element name when the panel-name parameter is missing or holds no
        // string.
        return e.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString() ?? e.Name;
    }

    private static string Num(double v)
    {
        // At most two decimals, no thousands separator and a dot as the decimal mark: 32.0 gives
        // "32" and 12.5 gives "12.5".
        return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    // A bare number gets the unit; any other text is returned trimmed.
    private static string WithUnit(string s, string unit)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = s.Trim();
        // Float style allows no thousands separators, so "1,5" or "16A" fail to parse and are
        // returned as written, while "16" becomes "16A".
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out double v)) return s;
        return Num(v) + unit;
    }

    // The native parameter first (a double is scaled), then the custom one.
    private static string ReadNative(Element e, string nativeName, string customName, string unit, double scale)
    {
        string result = "";
        try
        {
            var p = LP(e, nativeName);
            if (p != null && p.HasValue)
            {
                if (p.StorageType == StorageType.Double)
                {
                    double v = p.AsDouble();
                    // A native double of zero or less counts as empty, so the custom parameter is
                    // tried instead.
                    if (v > 0) result = Num(v * scale) + unit;
                }
                else
                    result = WithUnit(Str(p), unit);
            }
        }
        catch { }
        // Also reached when the native read throws; a null customName leaves the result empty.
        if (result.Length == 0 && customName != null)
            result = WithUnit(Str(LP(e, customName)), unit);
        return result;
    }

    private static string Str(Parameter p)
    {
        if (p == null || !p.HasValue) return "";
        try
        {
            // Strings are read directly; other storage types use Revit's display text, which can
            // include units. The result is never null.
            return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "";
        }
        catch
        {
            return "";
        }
    }
}
