using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    public partial class DrawCableTrayCommand : IExternalCommand
    {
        /// <summary>Roll every generated VERTICAL riser to match the nearest horizontal leg, so consecutive
        /// vertical risers don't alternate 90°. Only if there's no horizontal leg, the hint connector's orientation is used.</summary>
        private static void AlignVerticalLegs(Document doc, List<CableTray> created, List<XYZ> pts, Connector hint)
        {
            try
            {
                for (int i = 0; i < created.Count; i++)
                {
                    // pts holds one more point than created: created[i] runs from pts[i] to pts[i
                    // + 1].
                    XYZ v = pts[i + 1] - pts[i];
                    // Only legs within about 0.8° of vertical (|Z| of at least 0.9999) are rolled;
                    // zero-length legs are skipped so Normalize never sees a null vector.
                    if (v.GetLength() < 1e-9 || Math.Abs(v.Normalize().Z) < 0.9999) continue;
                    XYZ want = null;
                    // Searches outward by distance d, so the nearest horizontal leg wins; at equal
                    // distance the earlier leg (i - d) is tried first.
                    for (int d = 1; d < created.Count && want == null; d++)
                    {
                        foreach (int j in new[] { i - d, i + d })
                        {
                            if (j < 0 || j >= created.Count) continue;
                            XYZ w = pts[j + 1] - pts[j]; XYZ hw = new XYZ(w.X, w.Y, 0);
                            // A leg counts as horizontal when |Z| is below 0.01. The wanted axis
                            // is Z crossed with the in-plan direction, a 90° turn in plan: a leg
                            // along +X gives +Y, a leg along +Y gives -X.
                            if (hw.GetLength() > 1e-6 && Math.Abs(w.Normalize().Z) < 0.01) { want = XYZ.BasisZ.CrossProduct(hw.Normalize()); break; }
                        }
                    }
                    // Used only when no created leg is horizontal, such as a run made of risers
                    // alone.
                    if (want == null) want = WantFromConn(hint);
                    RollTo(doc, created[i], pts[i], want);
                }
            }
            catch { }
        }

        /// <summary>Same for each run of an existing network: a VERTICAL riser copies the in-plan run direction
        /// of the horizontal run that shares one of its nodes.</summary>
        private static void AlignVerticalMade(Document doc, List<Tuple<Element, int, int>> made, List<XYZ> nodes)
        {
            try
            {
                foreach (var m in made)
                {
                    // Item2 and Item3 are indexes into nodes for the run's start and end.
                    XYZ v = nodes[m.Item3] - nodes[m.Item2];
                    if (v.GetLength() < 1e-9 || Math.Abs(v.Normalize().Z) < 0.9999) continue;
                    XYZ want = null;
                    foreach (var m2 in made)
                    {
                        if (m2.Item1.Id == m.Item1.Id) continue;
                        // Only runs that share a node index with this riser count as neighbours;
                        // the first horizontal one found sets the roll.
                        if (m2.Item2 != m.Item2 && m2.Item2 != m.Item3 && m2.Item3 != m.Item2 && m2.Item3 != m.Item3) continue;
                        XYZ w = nodes[m2.Item3] - nodes[m2.Item2]; XYZ hw = new XYZ(w.X, w.Y, 0);
                        if (hw.GetLength() > 1e-6 && Math.Abs(w.Normalize().Z) < 0.01) { want = XYZ.BasisZ.CrossProduct(hw.Normalize()); break; }
                    }
                    // want stays null when no neighbouring run is horizontal, and it is handed to
                    // RollTo as it is.
                    RollTo(doc, m.Item1, nodes[m.Item2], want);
                }
            }
            catch { }
        }

        /// <summary>True if the two connector Z axes point apart (dot below the threshold).</summary>
        private static bool Opp(Connector a, Connector b, double dot)
        {
            // A threshold such as -0.9 accepts only connectors facing nearly opposite ways; 0
            // accepts any pair more than 90° apart.
            return a.CoordinateSystem.BasisZ.DotProduct(b.CoordinateSystem.BasisZ) < dot;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            try
            {
                // Only one window is kept open. If Activate throws, the window has been closed, so
                // the reference is dropped and a new one is built.
                if (_openWin != null)
                {
                    try { _openWin.Activate(); return Result.Succeeded; }
                    catch { _openWin = null; /* the old window is gone - open a fresh one */ }
                }
                CableTrayState.LoadPrefs();
                ViewPlan plan = doc.ActiveView as ViewPlan;
                string lvl = null;
                if (plan != null && plan.GenLevel != null)
                {
                    lvl = plan.GenLevel.Name;
                }
                else
                {
                    // Without a plan level, the level whose elevation is closest to zero is used.
                    var lvls = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => Math.Abs(l.Elevation)).ToList();
                    if (lvls.Count == 0)
                    {
                        DrabebexMsg.Task("DRABEBEX - Draw Cable Tray", "This project has no levels. Create a level, then run Draw Cable Tray again.");
                        return Result.Cancelled;
                    }
                    lvl = lvls[0].Name;
                }
                var types = new FilteredElementCollector(doc).OfClass(typeof(CableTrayType)).Cast<CableTrayType>()
                    .OrderBy(t => DrawCableTrayWindow.LabelOf(t)).ToList();
                if (types.Count == 0)
                {
                    DrabebexMsg.Task("DRABEBEX - Draw Cable Tray", "There is no Cable Tray type in this project. Load / create one first, then run Draw Cable Tray again.");
                    return Result.Cancelled;
                }
                // Fit questions already answered belong to one window session, so they are cleared
                // for each new one.
                _fitAsked.Clear();
                DrawCableTrayWindow win = new DrawCableTrayWindow(types, lvl, CableTrayState.LastWidthMm);
                CtRunHandler handler = new CtRunHandler { Win = win, DocTitle = doc.Title };
                // The window is modeless, so model changes are sent through an ExternalEvent; its
                // handler runs where the Revit API allows edits.
                ExternalEvent ev = ExternalEvent.Create(handler);
                win.RunRequested = () => ev.Raise();
                // Closing the window resets the single-window slot and the CAD layer cache, and
                // frees the event so no stale handler is left behind.
                win.Closed += (o, e) => { _openWin = null; _cadLayerCache.Clear(); try { ev.Dispose(); } catch { } };
                // Revit owns the window, so it stays above the main window and minimises with it.
                new WindowInteropHelper(win).Owner = commandData.Application.MainWindowHandle;
                win.MainWindowHandle = commandData.Application.MainWindowHandle;
                _openWin = win;
                win.Show();
                return Result.Succeeded;
            }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        /// <summary>DWG pick: lists EVERY layer of the picked DWG with its number of lines in the window, so
        /// you pick from an unambiguous list (and can see if a style is missing rather than guessing).</summary>
        private static void PickDwg(UIDocument uidoc, Document doc, DrawCableTrayWindow win)
        {
            ImportInstance imp;
            try
            {
                Reference r = uidoc.Selection.PickObject(ObjectType.Element, new CtDwgFilter(),
                    "Pick the DWG - its layers are listed in the window");
                imp = doc.GetElement(r.ElementId) as ImportInstance;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
            if (imp == null) return;
            // One entry per graphics style id, with its line count, so each layer is listed once
            // however many lines it has.
            List<Tuple<long, string, int>> layers = CadObjsCached(imp, true).GroupBy(o => o.Style)
                .Select(g =>
                {
                    string nm = "";
                    try
                    {
                        GraphicsStyle gs = doc.GetElement(Util.MakeEid(g.Key)) as GraphicsStyle;
                        if (gs != null)
                        {
                            string sub = null;
                            try { sub = gs.GraphicsStyleCategory == null ? null : gs.GraphicsStyleCategory.Name; } catch { }
                            // The style's category name comes first; the style's own name is used
                            // only when the category is missing or unnamed.
                            nm = string.IsNullOrEmpty(sub) ? gs.Name : sub;   // the layer (style category) name first, else the style's own name
                        }
                    }
                    catch { }
                    // Keeps the list from showing blank rows.
                    if (nm.Length == 0) nm = "(no layer name)";
                    return Tuple.Create(g.Key, nm, g.Count());
                })
                .OrderBy(t => t.Item2, StringComparer.OrdinalIgnoreCase).ToList();
            string nmImp = "";
            try { nmImp = imp.Name; } catch { }
            if (layers.Count == 0)
            {
                bool lnk = false, vs = false;
                try { lnk = imp.IsLinked; } catch { }
                try { vs = imp.ViewSpecific; } catch { }
                DrabebexMsg.Task("DRABEBEX - Draw layers",
                    "No lines were found in the DWG \"" + nmImp + "\" (" + (lnk ? "linked" : "imported") + (vs ? ", view-specific" : "") +
                    ").\n\nCheck that the DWG layers are visible in this view (Visibility/Graphics > Imported Categories), then pick it again.");
            }
            // Runs even when no layers were found, so the window's list matches the DWG just
            // picked.
            win.SetLayers(Util.EidVal(imp.Id), nmImp, layers);
        }

        /// <summary>Auto - Connect: sets up a batch Draw Cable Tray window from the saved settings (first tray type
        /// or the saved one, connect elevation, avoidance, clearance, slope) and runs the automatic sections on it.
        /// Returns false when the host isn't a plan view with a level or there is no cable tray type.</summary>
        internal static bool AutoLikeConnect(UIDocument uidoc, Document doc, ViewPlan plan)
        {
            CableTrayRoutes.UiDoc = uidoc;
            if (plan == null || plan.GenLevel == null) return false;
            CableTrayState.LoadPrefs();
            var types = new FilteredElementCollector(doc).OfClass(typeof(CableTrayType)).Cast<CableTrayType>()
                .OrderBy(t => DrawCableTrayWindow.LabelOf(t)).ToList();
            if (types.Count == 0) return false;
            // The saved type is matched by its label; if no label matches, the first type in label
            // order is used.
            CableTrayType type = types.FirstOrDefault(t => DrawCableTrayWindow.LabelOf(t) == CableTrayState.DrawTypeName) ?? types[0];
            _fitAsked.Clear();
            DrawCableTrayWindow win = new DrawCableTrayWindow(types, plan.GenLevel.Name, CableTrayState.LastWidthMm);
            win.ConnectElevMm = CableTrayState.ConnectElevMm;
            win.ConnectTrayElev = false;
            win.ConnectPreview = false;                         // Auto - Connect only auto-draws (no preview step)
            win.ConnectChain = "off";
            win.ConnectAvoid = CableTrayState.AutoAvoidTray;
            win.EquipAvoid = CableTrayState.AutoAvoidEquip;
            win.AutoClearMm = CableTrayState.AutoClearMm;
            win.AutoSlopeDeg = CableTrayState.AutoSlopeDeg;
            win.WidthMm = 0;
            win.HeightMm = CableTrayState.DrawHeightMm > 0 ? CableTrayState.DrawHeightMm : 100;   // height from the Draw Height setting (mm), default 100
            win.TypeId = type.Id;
            win.TypeLabel = DrawCableTrayWindow.LabelOf(type);
            win.ConnectOp = "el";
            win.ConnectRoute = CableTrayState.ConnectRoute;
            win.Mode = "auto";
            try { AutoFromSections(uidoc, doc, plan, win); }
            finally { try { win.Close(); } catch { } }        // a one-shot batch window - closes when done
            return true;
        }

        /// <summary>Auto - Connect: takes the slope and the clearance over equipment from the window, runs the
        /// automatic calculation and drawing, then restores the default slope and clearance.</summary>
        private static void AutoFromSections(UIDocument uidoc, Document doc, ViewPlan plan, DrawCableTrayWindow win)
        {
            // slope clamped to 5°..85°
            _dipTan = Math.Tan(Math.Min(85.0, Math.Max(5.0, win.AutoSlopeDeg)) * Math.PI / 180.0);
            // clearance over equipment
            _dipClearFt = Math.Max(0.0, win.AutoClearMm) * MMF;
            try { AutoFromSectionsCore(uidoc, doc, plan, win); }
            finally { _dipClearFt = 0.16404199475065617; _dipTan = 0.5773502691896257; }   // 50 mm, tan 30°
        }

        private static void AutoFromSectionsCore(UIDocument uidoc, Document doc, ViewPlan plan, DrawCableTrayWindow win)
        {
            // if the model ALREADY has cable trays, the automatic calculation is OPTIONAL -
            // offer to make the sections from what's ALREADY drawn
            bool estimate = false;
            int existing = 0;
            // If the count fails, existing stays 0 and the run goes on as if the model had no
            // trays.
            try { existing = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_CableTray).WhereElementIsNotElementType().GetElementCount(); } catch { }
            if (existing > 0)
            {
                var ask = DrabebexMsg.Task("DRABEBEX - Auto sections",
                    "The model already has " + existing + " cable tray(s).\n\n" +
                    "Yes = use them: make the sections from the drawn trays (like Auto - From drawn tray) - nothing is drawn\n" +
                    "No = ignore them and draw a NEW network along the estimated route, then make the sections\n" +
                    "Cancel = stop",
                    TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No | TaskDialogCommonButtons.Cancel, TaskDialogResult.Yes);
                if (ask == TaskDialogResult.Yes) { AutoSectionsFromDrawn(uidoc, doc); return; }
                // Cancel, or closing the dialog, stops here without drawing.
                if (ask != TaskDialogResult.No) return;
                estimate = true;   // "No" builds a NEW estimated network and still makes sections
            }
            List<CtPlanSeg> segs = new List<CtPlanSeg>();
            string report;
            CableTrayAuto.Run(doc, CableTrayState.Gap, CableTrayState.Side, CableTrayState.Ladder,
                CableTrayCalc.ParseWidths(CableTrayState.Widths), false, out report, segs);
            if (segs.Count == 0) { DrabebexMsg.Task("DRABEBEX - Auto sections", report ?? "Nothing to draw."); return; }
            if (!estimate)
            {
                // Widths are kept in mm and shown in cm: 250 mm shows as "25 cm". At most 25 rows
                // are listed, and "..." marks the rest.
                List<string> lines = segs.Take(25).Select(z => CableTrayPanelSuggest.KeyName(z.From) + " > " + CableTrayPanelSuggest.KeyName(z.To) + ":  " +
                    (z.WidthMm / 10.0).ToString("0.#", CultureInfo.InvariantCulture) + " cm").ToList();
                var ask = DrabebexMsg.Task("DRABEBEX - Auto sections",
                    "Draw " + segs.Count + " cable tray run(s), each with the width of its section?\n\n" +
                    string.Join("\n", lines) + (segs.Count > 25 ? "\n..." : "") +
                    "\n\nYes = draw the trays, then make the sections\nNo = do NOT draw; make the sections from the trays already drawn (like Auto - From drawn tray)\nCancel = stop",
                    TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No | TaskDialogCommonButtons.Cancel, TaskDialogResult.Yes);
                if (ask == TaskDialogResult.No) { AutoSectionsFromDrawn(uidoc, doc); return; }
                if (ask != TaskDialogResult.Yes) return;
            }
            // Panels of the sections, keyed by their panel name
            var panels = new Dictionary<string, Element>(StringComparer.OrdinalIgnoreCase);
            // Panels with a duplicated name get a unique key, so a lookup by that name doesn't hit the wrong panel
            HashSet<string> dup = CableTrayPanelSuggest.DuplicatePanelNames(doc);
            foreach (FamilyInstance f in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment).WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                try
                {
                    Parameter pm = f.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                    string mark = (pm != null && pm.HasValue) ? (pm.AsString() ?? "").Trim() : "";
                    if (mark.Length == 0) continue;
                    // The canonical key is always written, so a panel with a duplicated name still
                    // resolves to its own element.
                    panels[CableTrayPanelSuggest.PanelKey(mark, f.Id, dup)] = f;   // canonical key: guaranteed match for the sections' panels
                    // The bare name maps to the first panel seen with it; later panels with the
                    // same name do not overwrite it.
                    if (!panels.ContainsKey(mark)) panels[mark] = f;   // the bare name too, unless already taken
                }
                catch { }
            }
            if (AutoDrawNetwork(uidoc, doc, plan, win, segs, panels))
                AutoSectionsFromDrawn(uidoc, doc);   // the just-drawn trays are used directly
        }

        /// <summary>Draw a NEW network along the estimated route: ONE spine through the panels (a column at the
        /// median X or a row at the median Y, whichever is shorter) plus one branch from the spine to each panel
        /// that lies off it. The window's draw settings are restored afterwards.</summary>
        private static bool AutoDrawNetwork(UIDocument uidoc, Document doc, ViewPlan plan, DrawCableTrayWindow win,
                                            List<CtPlanSeg> segs, Dictionary<string, Element> panels)
        {
            var nodes = new List<XYZ>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var panelIds = new HashSet<long>();
            var connSet = new List<Tuple<string, XYZ, long>>();   // the panels of the network with their point + panel name — for the Connect action
            foreach (CtPlanSeg z in segs)   // VERTICES are the PANELS of the sections (each panel = ONE vertex, in the order discovered)
            {
                foreach (string key in new[] { z.From, z.To })
                {
                    Element pe;
                    // seen skips a key already handled, and panelIds below skips one element
                    // reached through two different keys, so each panel becomes exactly one node.
                    if (string.IsNullOrEmpty(key) || !seen.Add(key) || !panels.TryGetValue(key, out pe)) continue;
                    XYZ c = null;
                    try { LocationPoint lp = pe.Location as LocationPoint; if (lp != null) c = lp.Point; } catch { }
                    if (c == null) { try { c = Util.BBoxCenter(pe); } catch { } }
                    if (c == null) continue;
                    if (panelIds.Add(Util.EidVal(pe.Id)))
                    {
                        // Nodes are flattened to Z 0; the height comes from the drawing offset set
                        // later.
                        nodes.Add(new XYZ(c.X, c.Y, 0));
                        connSet.Add(Tuple.Create(CableTrayPanelSuggest.KeyName(key), new XYZ(c.X, c.Y, 0), Util.EidVal(pe.Id)));
                    }
                }
            }
            if (nodes.Count < 2) { DrabebexMsg.Task("DRABEBEX - Auto sections", "Fewer than two panels of the sections were found in the model."); return false; }
            // With an even count this takes the upper middle value: for 1, 2, 3, 4 it picks 3.
            Func<List<double>, double> med = l => { var s = l.OrderBy(v => v).ToList(); return s[s.Count / 2]; };
            double mx = med(nodes.Select(p => p.X).ToList()), my = med(nodes.Select(p => p.Y).ToList());
            double minx = nodes.Min(p => p.X), maxx = nodes.Max(p => p.X), miny = nodes.Min(p => p.Y), maxy = nodes.Max(p => p.Y);
            // Cost of a column spine = the branch lengths to the median X plus the spine length
            // from min to max Y. Example: panels at X 0, 10, 20 spread over Y 0..30 cost 10 + 0 +
            // 10 + 30 = 50.
            double ccost = nodes.Sum(p => Math.Abs(p.X - mx)) + (maxy - miny);
            double rcost = nodes.Sum(p => Math.Abs(p.Y - my)) + (maxx - minx);
            // A tie picks the column spine.
            bool colIsVert = ccost <= rcost;
            double tol = 0.4921259842519685;   // 150 mm: a panel closer than this to the spine gets no branch
            var specs = new List<XYZ[]>();
            if (colIsVert)
            {
                // The spine spans every panel along its axis, so every branch ends on it.
                specs.Add(new[] { new XYZ(mx, miny, 0), new XYZ(mx, maxy, 0) });
                foreach (XYZ n in nodes)
                {
                    if (Math.Abs(n.X - mx) > tol) specs.Add(new[] { new XYZ(mx, n.Y, 0), new XYZ(n.X, n.Y, 0) });
                }
            }
            else
            {
                specs.Add(new[] { new XYZ(minx, my, 0), new XYZ(maxx, my, 0) });
                foreach (XYZ n in nodes)
                {
                    if (Math.Abs(n.Y - my) > tol) specs.Add(new[] { new XYZ(n.X, my, 0), new XYZ(n.X, n.Y, 0) });
                }
            }
            // The window's own draw settings are saved here and put back in finally, so the batch
            // overrides never leak into them.
            double wm = win.WidthMm, offM = win.OffsetMm;
            bool ae = win.AutoEl, ac = win.AutoCut, dp = win.DrawPreview, ro = win.ReplaceOld;
            string cm = win.CrossMode;
            try
            {
                // The whole network takes the width of the widest section.
                win.WidthMm = segs.Max(z => z.WidthMm);
                win.OffsetMm = win.ConnectElevMm;
                win.AutoEl = true;
                win.AutoCut = true;
                win.DrawPreview = false;  // Auto - Connect: draw straight into the model, no confirmation
                win.ReplaceOld = false;   // ...and ALONGSIDE the existing trays
                win.CrossMode = "cross";
                _netPanels = connSet;     // the Connect-to-panels list for the batch applier
                _netCut = null;
                // _netPanels is static and cleared in finally, so only this draw sees the Connect
                // list.
                return DoDraw(uidoc, doc, plan, win, specs) == Result.Succeeded;
            }
            finally
            {
                _netPanels = null; _netCut = null;
                win.WidthMm = wm; win.OffsetMm = offM; win.AutoEl = ae; win.AutoCut = ac; win.DrawPreview = dp; win.ReplaceOld = ro; win.CrossMode = cm;
            }
        }

        /// <summary>Auto - From drawn tray: make the sections from the cable trays ALREADY drawn -
        /// nothing is deleted.</summary>
        private static void AutoSectionsFromDrawn(UIDocument uidoc, Document doc)
        {
            try
            {
                CableTrayRoutes.UiDoc = uidoc;
                View activeViewBefore = uidoc.ActiveView;
                // Routes is shared state; clearing it makes this report cover only the sections
                // found now.
                CableTrayState.Routes.Clear();   // Auto must report ALL THE SECTIONS, never carry over an earlier route
                string report;
                View vd = CableTrayDrawn.Run(doc, CableTrayState.Gap, CableTrayState.Side, CableTrayState.Ladder,
                    CableTrayCalc.ParseWidths(CableTrayState.Widths), CableTrayState.SeparateViews, out report);
                // Set before Draw so the routes drawn earlier are replaced rather than stacked.
                CableTrayRoutes.ClearOld = true;
                report += CableTrayRoutes.Draw(doc, activeViewBefore, CableTrayState.Routes);
                // show the view with the result
                if (vd != null) { try { uidoc.ActiveView = vd; } catch { } }
                // The report is shown only when no view was made or something failed; a clean run
                // just switches to the result view.
                if (vd == null || report.Contains("Failed") || report.Contains("could not be marked"))
                    DrabebexMsg.Task("DRABEBEX - Cable Tray (drawn trays)", report);
            }
            catch (Exception ex) { DrabebexMsg.Task("DRABEBEX - Auto sections", "The sections could not be made: " + ex.Message); }
        }

        private static void TagEl(Element e, string tag)
        {
            // Read-only or missing Comments parameters are skipped silently, as are any errors.
            try { Parameter p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS); if (p != null && !p.IsReadOnly) p.Set(tag); } catch { }
        }

        private static string StyleNm(Document doc, long styleId)
        {
            try { GraphicsStyle g = doc.GetElement(Util.MakeEid(styleId)) as GraphicsStyle; return g == null ? "" : (g.Name ?? ""); }
            catch { return ""; }
        }

        private static string CurveNm(CurveElement ce)
        {
            try { Element ls = ce.LineStyle; return ls == null ? "" : (ls.Name ?? ""); }
            catch { return ""; }
        }

        private static void FillNm(List<string> names, int count, string nm)
        {
            // Pads with the given name until the list has count entries; a list that is already
            // long enough is left unchanged.
            if (names == null) return;
            while (names.Count < count) names.Add(nm ?? "");
        }
    }
}
