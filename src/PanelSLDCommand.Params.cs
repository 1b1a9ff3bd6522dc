using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ClosedXML.Excel;
using System.Collections.Generic;
using System.Linq;

namespace DRABEBEX
{
    /// Automatic single-line diagrams — one panel, or several panels grouped by
    /// level and laid out side by side.  Fully editable Revit text, nothing
    /// imported.
    public partial class PanelSLDCommand : IExternalCommand
    {
        /// Re-check merged panel frames against their real bounding boxes and re-draw
        /// so nothing overlaps. Called after drawing and after manual panel moves.
        private static void RealignMerged(Document doc, View view,
                                          List<List<ElementId>> panelIds, int cols)
        {
            try
            {
                int n = panelIds.Count;
                if (n == 0) return;
                // The document is regenerated first, so the bounding boxes reflect any edits made
                // earlier in the same transaction.
                doc.Regenerate();

                double[] minX = new double[n], maxX = new double[n], minY = new double[n], maxY = new double[n];
                var ok = new bool[n];
                for (int i = 0; i < n; i++)
                {
                    double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                    foreach (ElementId pid in panelIds[i])
                    {
                        Autodesk.Revit.DB.BoundingBoxXYZ bb = null;
                        try { var p = doc.GetElement(pid); if (p != null) bb = p.get_BoundingBox(view); }
                        catch { }
                        if (bb == null) continue;
                        x0 = System.Math.Min(x0, bb.Min.X); y0 = System.Math.Min(y0, bb.Min.Y);
                        x1 = System.Math.Max(x1, bb.Max.X); y1 = System.Math.Max(y1, bb.Max.Y);
                    }
                    // The box is kept only when it has a real width and height. A group whose
                    // elements all lacked a bounding box keeps the MaxValue/MinValue seeds and
                    // fails here.
                    if (x0 < x1 && y0 < y1) { minX[i] = x0; maxX[i] = x1; minY[i] = y0; maxY[i] = y1; ok[i] = true; }
                }
                // If any panel's frame could not be measured, the whole layout is left as it is,
                // because one missing box would make the column widths and row heights wrong for
                // every other panel.
                if (ok.Any(b => !b)) return;

                // Panels fill the grid row by row: panel i sits in column i % cols and row i /
                // cols. For example, 5 panels with cols = 2 give rows = 3, and the last row holds
                // one panel.
                int rows = (int)System.Math.Ceiling(n / (double)cols);
                double[] colW = new double[cols], rowH = new double[rows];
                for (int i = 0; i < n; i++)
                {
                    // Each column is as wide as its widest panel and each row as tall as its
                    // tallest, so the panels in one column line up on the same left edge.
                    colW[i % cols] = System.Math.Max(colW[i % cols], maxX[i] - minX[i]);
                    rowH[i / cols] = System.Math.Max(rowH[i / cols], maxY[i] - minY[i]);
                }
                // gaps given in mm → feet at the view scale
                double gx = PanelGapX / 304.8 * view.Scale;
                double gy = PanelGapY / 304.8 * view.Scale;
                // snap every panel+circuit line to a horizontal/vertical so the gaps are clean
                var saved = SnapCurves(doc, panelIds);

                var shift = new XYZ[n];
                for (int i = 0; i < n; i++)
                {
                    int c = i % cols, r = i / cols;
                    // A panel's left edge is the sum of the widths and gaps of all the columns
                    // before it. The first column starts at x = 0.
                    double tx = 0; for (int k = 0; k < c; k++) tx += colW[k] + gx;
                    // Rows stack downwards from y = 0, so the top of row r is minus the summed
                    // heights and gaps of the rows above it.
                    double ty = 0; for (int k = 0; k < r; k++) ty -= rowH[k] + gy;
                    // The move puts the panel's top-left corner (minX, maxY) onto its grid cell's
                    // top-left corner.
                    var d = new XYZ(tx - minX[i], ty - maxY[i], 0);
                    // Panels that are already in place are not moved, and their shift stays null.
                    if (d.GetLength() < 1e-6) continue;
                    ElementTransformUtils.MoveElements(doc, panelIds[i], d);
                    shift[i] = d;
                }
                // The snapped curves are restored after every panel has moved, using each panel's
                // own shift, so the restored geometry follows the panel it belongs to.
                RestoreCurves(doc, panelIds, shift, saved);
            }
            catch { }
        }

        // ==================================================================
        // Natural sort: "P-15" sorts before "P-17". Numbers are padded to
        // equal width inside a key, so string comparison then gives the
        // order a person would expect at a glance.
        // ==================================================================
        private static string NaturalKey(string s)
        {
            // Every run of digits is padded to 10 characters. Runs of digits longer than 10 stay
            // as they are and can then sort out of numeric order. Null input is treated as an
            // empty name.
            return System.Text.RegularExpressions.Regex.Replace(
                s ?? "", @"\d+",
                m => m.Value.PadLeft(10, '0'));
        }

        // ==================================================================
        // "Fed From" — the panel's feeder circuit names the upstream panel
        // (its base equipment, or the circuit's own panel name). When the
        // system reports no panel name, the authored "Supply From" text is
        // used instead.
        // ==================================================================
        internal static string PanelFedFrom(Document doc, FamilyInstance panel)
        {
            try
            {
                var sys = FindFeeder(doc, panel);
                if (sys != null)
                {
                    string name = "";
                    // The base equipment's name is preferred. The circuit's own PanelName is read
                    // only when that name comes out empty.
                    try { if (sys.BaseEquipment != null) name = (PanelName(sys.BaseEquipment) ?? "").Trim(); }
                    catch { }
                    if (name.Length == 0)
                    {
                        try { name = (sys.PanelName ?? "").Trim(); } catch { }
                    }
                    if (name.Length > 0) return name;
                }
            }
            catch { }

            try
            {
                // The "Supply From" lookup runs when the feeder is missing, or when the feeder
                // gives no name.
                var p = ((Element)panel).LookupParameter("Supply From");
                if (p != null && p.HasValue)
                {
                    string s = (p.AsString() ?? "").Trim();
                    if (s.Length > 0) return s;
                }
            }
            catch { }
            // An empty string means the panel has no known source. LoadPanels then falls back to
            // the panel it found downstream of another panel's circuit.
            return "";
        }

        internal static void LoadPanels(UIApplication app, PanelSldLiveWindow win)
        {
            var uidoc = app.ActiveUIDocument;
            // The window is always given an empty panel list, so rows from an earlier document are
            // not left on show.
            if (uidoc == null) { win.SetPanels(new List<SldPanelInfo>(), null); win.SetStatus("No active document.", true); return; }
            var doc = uidoc.Document;
            const BuiltInCategory eleCat = BuiltInCategory.OST_ElectricalEquipment;
            var eleCatId = new ElementId(eleCat);
            var panels = new List<SldPanelInfo>();
            var levelList = new List<string>();
            try
            {
                var circuitsBy = new Dictionary<ElementId, int>();
                var grounding = new Dictionary<ElementId, string>();
                foreach (var sys in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>())
                {
                    var be = sys.BaseEquipment;
                    if (be == null) continue;
                    // This counts circuits per panel. Each ElectricalSystem adds one to the panel
                    // that is its base equipment.
                    circuitsBy.TryGetValue(be.Id, out int c); circuitsBy[be.Id] = c + 1;
                    try
                    {
                        string grp = null;
                        foreach (Element el in sys.Elements)
                        {
                            // A circuit's element list can include its own panel, so that panel is
                            // skipped here. Any other equipment on the circuit is recorded as fed
                            // by the base panel.
                            if (el.Id == be.Id) continue;
                            if (el.Category == null || el.Category.Id != eleCatId) continue;
                            // The first circuit that names a panel as downstream wins, and later
                            // circuits do not replace that entry.
                            if (grounding.ContainsKey(el.Id)) continue;
                            // The panel name is looked up lazily, only once per circuit and only
                            // when a downstream panel is actually found.
                            if (grp == null) grp = PanelName(be);
                            grounding[el.Id] = grp;
                        }
                    }
                    catch { }
                }

                // Levels are ordered by elevation so the level list reads from bottom to top.
                var lvlObjs = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                foreach (var l in lvlObjs) levelList.Add(l.Name);
                foreach (var fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).OfCategory(eleCat).Cast<FamilyInstance>())
                {
                    string lvl = PanelLevelName(doc, fi, lvlObjs);
                    circuitsBy.TryGetValue(fi.Id, out int cc);
                    string fed = PanelFedFrom(doc, fi);
                    // The grounding map is used only when neither the feeder nor "Supply From"
                    // gave a name.
                    if (fed.Length == 0) grounding.TryGetValue(fi.Id, out fed);
                    panels.Add(new SldPanelInfo
                    {
                        Uid = fi.UniqueId,
                        Name = PanelName(fi),
                        Circuits = cc,
                        Level = lvl.Length > 0 ? lvl : "(no level)",
                        FedFrom = fed ?? ""
                    });
                }
            }
            catch (System.Exception ex) { win.SetStatus("Error: " + ex.Message, true); return; }
            // Natural ("human") order: numbers compare as numbers, so
            // ...-EC15 comes before ...-EC17.
            panels = panels.OrderBy(x => NaturalKey(x.Name), System.StringComparer.OrdinalIgnoreCase).ToList();
            win.SetPanels(panels, levelList);
            win.SetStatus(panels.Count + " panel(s) in the project.", false);
        }

        internal static void PickPanels(UIApplication app, PanelSldLiveWindow win)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null) { win.SetStatus("No active document.", true); return; }
            var doc = uidoc.Document;
            var eleCat = new ElementId(BuiltInCategory.OST_ElectricalEquipment);
            int picked = 0;
            try
            {
                // Picking repeats until the user presses ESC, which ends the loop through
                // OperationCanceledException.
                while (true)
                {
                    Autodesk.Revit.DB.Reference r;
                    try
                    {
                        r = uidoc.Selection.PickObject(ObjectType.Element,
                            new PanelPickFilter(eleCat), "Pick a panel to tick it in the list — ESC to finish");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }
                    // A picked element that is not a FamilyInstance is ignored, and the pick loop
                    // goes on.
                    if (!(doc.GetElement(r) is FamilyInstance fi)) continue;

                    // When the panel is not in the window's list (for example, it was placed after
                    // loading), the list is reloaded and the mark is tried once more.
                    if (!win.MarkPanel(fi.UniqueId, out string picked_name, out int picked_circuits))
                    {
                        LoadPanels(app, win);
                        win.MarkPanel(fi.UniqueId, out picked_name, out picked_circuits);
                    }
                    // Only panels with circuits count as picked, because a panel with no circuits
                    // has nothing to draw.
                    if (picked_circuits > 0)
                    {
                        picked++;
                        win.SetStatus("Ticked: " + picked_name + "   (" + picked + " picked)", false);
                    }
                    else
                        win.SetStatus("\"" + PanelName(fi) + "\" has no circuits - nothing to draw.", false);
                }
            }
            catch (System.Exception ex) { win.SetStatus("Error: " + ex.Message, true); return; }
            // This final message replaces the last per-pick status.
            win.SetStatus(picked > 0 ? picked + " panel(s) ticked - press Draw." : "Nothing ticked.", false);
        }

        // ==================================================================
        // "DRABEBEX SLD Text" TextNoteType — no background. The type is
        // duplicated from the given base text type, so it keeps that
        // document's own font and text height.
        // ==================================================================

        /// Strip the white background box some title-block text types draw — these read as a little white
        /// box around every letter.
        private static void NoTextBackground(TextNoteType t)
        {
            try
            {
                var p = ((Element)t).get_Parameter(BuiltInParameter.TEXT_BACKGROUND);   // 1 = transparent
                // The parameter is written only when it can be set and is not already 1, so no
                // change is made when none is needed.
                if (p != null && !p.IsReadOnly && p.AsInteger() != 1) p.Set(1);
            }
            catch { }
        }

        private static TextNoteType SldTextType(Document doc, TextNoteType baseType)
        {
            try
            {
                var t = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))
                        .Cast<TextNoteType>()
                        .FirstOrDefault(x => x.Name == "DRABEBEX SLD Text");
                // An existing type with this name is reused, so the duplicate is created only once
                // per document.
                if (t == null) t = baseType.Duplicate("DRABEBEX SLD Text") as TextNoteType;
                // When duplication fails, the base type is returned, and drawing still goes on
                // with the base style.
                if (t == null) return baseType;

                // match the base type's text height exactly (user-editable via Revit — but not the background)
                var h = t.get_Parameter(BuiltInParameter.TEXT_SIZE);
                double bh = baseType.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble();
                // The height is reset only when it differs by more than a rounding tolerance, so
                // the type is not rewritten on every draw.
                if (h != null && !h.IsReadOnly && System.Math.Abs(h.AsDouble() - bh) > 1e-9) h.Set(bh);
                NoTextBackground(t);
                return t;
            }
            catch { return baseType; }
        }

        /// Same look as SLD Text (background stripped), but a touch larger so
        /// the panel name reads as the diagram's heading.
        private static TextNoteType PanelNameTextType(Document doc, TextNoteType baseType)
        {
            try
            {
                var t = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))
                        .Cast<TextNoteType>()
                        .FirstOrDefault(x => x.Name == "DRABEBEX SLD Text (panel name)");
                if (t == null) t = baseType.Duplicate("DRABEBEX SLD Text (panel name)") as TextNoteType;
                if (t == null) return baseType;

                NoTextBackground(t);
                double bh = baseType.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble();
                // The heading is 1.25 times the base height. For example, a base of 0.15″ gives
                // 0.1875″. This line sets the height on every call.
                t.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(bh * 1.25);             // a little larger than body rows
                try
                {
                    var bold = t.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD);
                    // A stored value of 255 is treated as bold on. The value is written only when
                    // it differs.
                    if (bold != null && !bold.IsReadOnly && bold.AsInteger() != 255) bold.Set(255);
                }
                catch { }
                return t;
            }
            catch { return baseType; }
        }

        /// A slightly larger SLD text type for cable demand tables — the same font/colour, and transparent too,
        /// but ~0.17″ rather than the ~0.15″ body text. NOT modified in place — that would resize every SLD label.
        private static TextNoteType LargeTextType(Document doc, TextNoteType baseType)
        {
            try
            {
                var t = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                        .FirstOrDefault(x => x.Name == "DRABEBEX SLD Text (large)");
                if (t == null) t = baseType.Duplicate("DRABEBEX SLD Text (large)") as TextNoteType;
                if (t == null) return baseType;
                NoTextBackground(t);
                double bh = baseType.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble();
                // The height is scaled by 0.17 / 0.15 ≈ 1.133, so a base of 0.15″ becomes about
                // 0.17″.
                t.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(bh * 0.17 / 0.15);
                return t;
            }
            catch { return baseType; }
        }

        // ==================================================================
        // Parameter tools — mirror the cable/conduit ones
        // ==================================================================

        /// <summary>
        /// Status of each SLD definition against the project.
        /// 2 = bound to both Electrical Equipment and Circuits (Fed From / CKT Type),
        /// 1 = exists, 0 = missing.
        /// </summary>
        private static int[] ParamStatus(Document doc)
        {
            // A definition with no binding keeps its default of 0, which means missing.
            var st = new int[SLD_PARAMS.Length];
            var cE = doc.Settings.Categories[BuiltInCategory.OST_ElectricalEquipment];
            var cC = doc.Settings.Categories[BuiltInCategory.OST_ElectricalCircuit];
            var std = CableConduitCommand.StdCategories(doc);
            var it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                string nm = it.Key?.Name;
                // A binding is matched to a definition by its name alone.
                int i = System.Array.FindIndex(SLD_PARAMS, p => p.Name == nm);
                if (i < 0) continue;
                if (!(it.Current is ElementBinding eb)) continue;
                var d = SLD_PARAMS[i];
                // A definition that does not ask for a category passes that test. One that does
                // ask needs the category to exist in the document and to be in the binding.
                bool both = (!d.Equip || (cE != null && eb.Categories.Contains(cE)))
                         && (!d.Circuit || (cC != null && eb.Categories.Contains(cC)));
                if (both && d.Circuit)
                    both = std.All(cc => eb.Categories.Contains(cc));
                st[i] = both ? 2 : 1;
            }
            return st;
        }

        /// Create each listed SLD parameter (missing ones only), bound to Electrical Equipment +
        /// Circuits. Returns the names that could not be created.
        private static List<string> AddParams(Document doc, List<SldParamDef> defs)
        {
            var failed = new List<string>();
            using (var t = new Transaction(doc, "DRABEBEX – SLD parameters"))
            {
                t.Start();
                foreach (var d in defs)
                {
                    bool ok = false;
                    // One definition that fails does not stop the others. A thrown error is
                    // counted as a failure.
                    try { ok = EnsureSldParam(doc, d); } catch { }
                    if (!ok) failed.Add(d.Name);
                }
                // The transaction is committed even when some definitions failed, so the ones that
                // succeeded are kept.
                t.Commit();
            }
            return failed;
        }

        /// Stable GUID for a (parameter, group) so re-importing updates rather than duplicates.
        private static string DerivedGuid(string baseGuid, string name)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            // The same base GUID and the same name, trimmed and compared without case, always give
            // the same 16-byte hash. That hash becomes the GUID, so a given pair always maps to
            // one GUID.
            var h = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(baseGuid + "|" + (name ?? "").Trim().ToLowerInvariant()));
            return new System.Guid(h).ToString();
        }

        /// <summary>
        /// Find every project ParameterElement whose NAME matches (any binding state — bound to the wrong
        /// category, or the definition's GUID now differs) and delete it. Returns how many were deleted.
        /// </summary>
        private static int DeleteParamsByName(Document doc, List<string> names)
        {
            int n = 0;
            try
            {
                using (var t = new Transaction(doc, "DRABEBEX – delete old SLD parameters"))
                {
                    t.Start();
                    foreach (var nm in names)
                    {
                        var pes = new FilteredElementCollector(doc).OfClass(typeof(ParameterElement))
                                  .Cast<ParameterElement>().Where(p => p.Name == nm).ToList();
                        foreach (var pe in pes)
                        {
                            // Deletes that fail are skipped and not counted, so the number
                            // returned counts only the parameters actually removed.
                            try { doc.Delete(pe.Id); n++; } catch { }
                        }
                    }
                    t.Commit();
                }
            }
            catch { }
            return n;
        }

        /// <summary>
        /// Copy values from the old parameter name to the new one (on Electrical Equipment and/or Circuits), so
        /// text the user typed into the old parameter is not lost. Only fills the new parameter when it is still
        /// empty; existing values win; safe to run repeatedly. Returns how many values were copied.
        /// </summary>
        private static int CopyParamValues(Document doc, List<System.Collections.Generic.KeyValuePair<string, SldParamDef>> pairs)
        {
            int n = 0;
            try
            {
                // copy from the OLD parameter into the NEW one — only into it when the new one is still empty
                // (with two candidate source names, a second pair could otherwise overwrite one that already had data)
                using (var t = new Transaction(doc, "DRABEBEX – copy SLD parameter values"))
                {
                    t.Start();
                    foreach (var kv in pairs)
                    {
                        string oldName = kv.Key; var d = kv.Value;
                        var els = new System.Collections.Generic.List<Element>();
                        if (d.Equip) els.AddRange(new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_ElectricalEquipment).WhereElementIsNotElementType().ToElements());
                        if (d.Circuit) els.AddRange(new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_ElectricalCircuit).WhereElementIsNotElementType().ToElements());
                        foreach (var el in els)
                        {
                            try
                            {
                                var src = el.LookupParameter(oldName);
                                var dst = el.LookupParameter(d.Name);
                                // This is skipped when either name is missing on the element, when
                                // the target is read-only, or when the storage types differ.
                                if (src == null || dst == null || dst.IsReadOnly) continue;
                                if (!src.HasValue || src.StorageType != dst.StorageType) continue;
                                switch (src.StorageType)
                                {
                                    case StorageType.String:
                                    {
                                        var sv = src.AsString();
                                        // The value is copied only from a non-empty source into an
                                        // empty target. For integers and doubles, zero counts as
                                        // empty.
                                        if (!string.IsNullOrEmpty(sv) && string.IsNullOrEmpty(dst.AsString()) && dst.Set(sv)) n++;
                                        break;
                                    }
                                    case StorageType.Integer:
                                    {
                                        int iv = src.AsInteger();
                                        if (iv != 0 && dst.AsInteger() == 0 && dst.Set(iv)) n++;
                                        break;
                                    }
                                    case StorageType.Double:
                                    {
                                        double dv = src.AsDouble();
                                        // Values smaller than 1e-12 are treated as zero, both when
                                        // deciding whether there is a source value and when
                                        // deciding whether the target is empty.
                                        if (System.Math.Abs(dv) > 1e-12 && System.Math.Abs(dst.AsDouble()) < 1e-12 && dst.Set(dv)) n++;
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    t.Commit();
                }
            }
            catch { }
            return n;
        }

        /// <summary>
        /// Get the chosen circuit SLD parameters' values onto the model elements of each circuit:
        ///   1. bind each parameter to the standard element categories if it isn't already;
        ///   2. copy each circuit's non-empty string value to every element on that circuit that differs.
        /// Returns how many values it copied. Run it before a redraw so the diagram shows what's current.
        /// </summary>
        internal static int SyncCircuitParamsToElements(Document doc, System.Collections.Generic.List<SldParamDef> defs)
        {
            int n = 0;
            var fc = defs.Where(d => d.Circuit).ToList();
            if (fc.Count == 0) return 0;
            var std = CableConduitCommand.StdCategories(doc);
            // Binding is done in a transaction of its own and committed before the copy, so the
            // elements have the parameters when the copy looks them up.
            using (var t = new Transaction(doc, "DRABEBEX – SLD parameters on the elements"))
            {
                t.Start();
                foreach (var d in fc)
                {
                    try { CableConduitCommand.EnsureBoundTo(doc, d.Name, std); } catch { }
                }
                t.Commit();
            }
            using (var t = new Transaction(doc, "DRABEBEX – copy SLD values to the elements"))
            {
                t.Start();
                // The collector is turned into a list before any values are written inside the
                // transaction.
                foreach (var sys in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>().ToList())
                {
                    var els = new System.Collections.Generic.List<Element>();
                    try { foreach (Element e in sys.Elements) if (e != null) els.Add(e); } catch { }
                    if (els.Count == 0) continue;
                    foreach (var d in fc)
                    {
                        try
                        {
                            var psys = ((Element)sys).LookupParameter(d.Name);
                            if (psys == null || psys.StorageType != StorageType.String) continue;
                            string v = psys.AsString();
                            // An empty circuit value never clears the elements' own values.
                            if (string.IsNullOrEmpty(v)) continue;
                            foreach (var el in els)
                            {
                                var pe = el.LookupParameter(d.Name);
                                if (pe == null || pe.IsReadOnly || pe.StorageType != StorageType.String) continue;
                                // Elements that already hold the value are skipped, so the count
                                // covers only the values that actually changed.
                                if (pe.AsString() == v) continue;
                                if (pe.Set(v)) n++;
                            }
                        }
                        catch { }
                    }
                }
                t.Commit();
            }
            return n;
        }

        /// SLD text/title parameters are plain STRING fields. Silent fallback binding — never opens a dialog.
        internal static bool EnsureSldParam(Document doc, SldParamDef d)
        {
            LastSldError = "";
            var roots = new System.Collections.Generic.List<string>();
            // The shared roots are tried first and the per-user AppData roots after. The first
            // root that binds wins.
            roots.Add(@"C:\ProgramData\DRABEBEX");
            roots.Add(System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "DRABEBEX"));
            foreach (var root in roots)
            {
                try
                {
                    if (EnsureSldParamIn(doc, d, root)) { LastSldError = ""; return true; }
                }
                catch (System.Exception ex)
                {
                    // Only the most recent exception is kept in the message.
                    LastSldError = d.Name + ": " + ex.GetType().Name + " - " + ex.Message;
                }
            }
            // When every root returned false without throwing, a general message is used instead
            // of an empty one.
            if (LastSldError.Length == 0) LastSldError = d.Name + ": Revit would not bind the parameter";
            return false;
        }
    }
}
