/*
 * Builds cable tray runs in the active plan from 2D line work. The lines come from one of three
 * sources: segments passed in, curves from selected DWG layers, or curve elements the user picks
 * one by one while picked lines are shown in red. The endpoints are snapped into a shared node
 * graph at the tray's centreline elevation. The graph is then cleaned up, optionally rerouted over
 * or under crossings and around obstacles, and given a width per segment. Trays, fittings and
 * optional equipment links are created inside one transaction that a preview dialog can roll back.
 * Static fields such as ArcStepDeg, SnapFt and _trayIgnore are set at the start of a run and read
 * by the helper methods it calls, so they only hold values for the current run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    public partial class DrawCableTrayCommand : IExternalCommand
    {
        /// <summary>
        /// Reset at the start of every DoDraw from the window's arc setting, never below 5 degrees.
        /// </summary>
        private static double ArcStepDeg = 15.0;
        /// <summary>
        /// Snap radius in feet. DoDraw replaces it with the window's join distance in mm, clamped
        /// to at least 0.5 mm and multiplied by MMF.
        /// </summary>
        private static double SnapFt = 0.049212598425196846;

        // ---------- core draw ----------
        private static Result DoDraw(UIDocument uidoc, Document doc, ViewPlan plan, DrawCableTrayWindow win, List<XYZ[]> inject = null)
        {
            ArcStepDeg = Math.Max(5.0, win.ArcDeg);
            // The clamp keeps SnapFt above zero, which matters because nodeId divides by it to
            // find grid cells.
            SnapFt = Math.Max(0.5, win.JoinMm) * MMF;
            double wM = win.WidthMm, hM = win.HeightMm;
            Level level = ConnectLevel(doc, plan, win);
            if (level == null) { DrabebexMsg.Task("DRABEBEX - Draw Cable Tray", "No level found in the project."); return Result.Cancelled; }
            // Z of the tray centreline: level elevation plus the offset in mm plus half the
            // height, converted with MMF. For example, offset 2500 and height 100 put the centre
            // 2550 mm above the level.
            double z = level.ProjectElevation + (win.OffsetMm + hM / 2.0) * MMF;
            // Label such as "200 x 100 mm" used in the pick prompt. Invariant culture keeps a dot
            // as the decimal mark whatever the user's locale is.
            string wh = wM.ToString("0.#", CultureInfo.InvariantCulture) + " x " + hM.ToString("0.#", CultureInfo.InvariantCulture) + " mm";

            // ---- collect raw line segments ----
            List<XYZ[]> raw = new List<XYZ[]>();
            // rawName runs parallel to raw, one entry per raw index. FillNm is passed the new
            // raw.Count after each addition, so PairNames can later name the final segments.
            List<string> rawName = new List<string>();
            // Stops the same curve element from being added twice, once from the pre-selection and
            // again from an interactive pick.
            HashSet<ElementId> seen = new HashSet<ElementId>();
            HashSet<string> layersDone = new HashSet<string>();
            Dictionary<ElementId, List<CadObj>> cadCache = new Dictionary<ElementId, List<CadObj>>();
            // Stays null unless the segments come from DWG layers. The per-segment width step
            // further down runs only when it is not null.
            List<long> rawStyle = null;
            // Injected segments take priority over the window's mode.
            if (inject != null)
            {
                raw.AddRange(inject);
                FillNm(rawName, raw.Count, "DRABEBEX Auto sections");
            }
            else if (win.Mode == "layers")
            {
                rawStyle = new List<long>();
                // LayerDwg holds the id of the import chosen earlier. The instance may have been
                // deleted since then, in which case the run stops.
                var importBase = doc.GetElement(Util.MakeEid(win.LayerDwg)) as ImportInstance;
                if (importBase == null)
                {
                    DrabebexMsg.Task("DRABEBEX - Draw Cable Tray", "The DWG is not in the model any more. Pick it again.");
                    return Result.Cancelled;
                }
                HashSet<long> selSty = new HashSet<long>(win.LayerSel);
                foreach (CadObj ob in CadObjsCached(importBase, false))
                    if (selSty.Contains(ob.Style))
                    {
                        AddPts(ob.P, raw);
                        while (rawStyle.Count < raw.Count) rawStyle.Add(ob.Style);
                        FillNm(rawName, raw.Count, StyleNm(doc, ob.Style));
                    }
            }
            else
            {
                int picked = 0;
                // Curve elements that are already selected are taken first. If any are found, the
                // interactive pick loop below is skipped.
                foreach (ElementId eid in uidoc.Selection.GetElementIds())
                {
                    Element el = doc.GetElement(eid);
                    var cv = el as CurveElement;
                    if (cv != null && seen.Add(eid))
                    {
                        AddPts(CurvePts(cv.GeometryCurve), raw);
                        FillNm(rawName, raw.Count, CurveNm(cv));
                        picked++;
                    }
                }
                CtPickFilter pickFilter = new CtPickFilter();
                string promptBase = "Draw Cable Tray (" + wh + ") - click CAD lines / detail lines";
                // live red highlight of the lines already selected
                Group tmpGrp = null;
                HashSet<ElementId> tmpIds = new HashSet<ElementId>();
                // Highlight lines are detail curves drawn in the active view. tmpOk turns
                // highlighting off in templates and 3D views, where this code does not create
                // them.
                View tmpView = doc.ActiveView;
                bool tmpOk = tmpView != null && !tmpView.IsTemplate && !(tmpView is View3D);
                string tmpErr = null;
                // Removes every highlight line in its own transaction and swallows all errors. It
                // then resets tmpGrp and tmpIds, so it can be called again harmlessly from both
                // the applyPicked failure path and the finally block.
                Action cleanupRed = () =>
                {
                    try
                    {
                        if (tmpGrp != null || tmpIds.Count > 0)
                            using (Transaction hlT = new Transaction(doc, "DRABEBEX pick highlight"))
                            {
                                hlT.Start();
                                // The group is ungrouped before it is deleted, so that its member
                                // lines remain and can be removed by id on the next lines.
                                try { if (tmpGrp != null) { tmpGrp.UngroupMembers(); doc.Delete(tmpGrp.Id); } } catch { }
                                // Only ids that still resolve to an element are passed to Delete.
                                var left = tmpIds.Where(id => doc.GetElement(id) != null).ToList();
                                if (left.Count > 0) doc.Delete(left);
                                hlT.Commit();
                            }
                    }
                    catch { }
                    tmpGrp = null;
                    tmpIds = new HashSet<ElementId>();
                };
                // Fallback look for a highlight line whose line style could not be set: a red
                // per-element override with weight 7.
                System.Func<OverrideGraphicSettings> redOgs = () =>
                {
                    var ogs = new OverrideGraphicSettings();
                    ogs.SetProjectionLineColor(new Color(255, 0, 0));
                    ogs.SetProjectionLineWeight(7);
                    return ogs;
                };
                GraphicsStyle redGs = null;
                bool redGsTried = false;
                // Looks up or creates the red style at most once per pick session. redGsTried
                // stops the search from repeating when it failed. It is called inside
                // applyPicked's transaction, which the subcategory creation needs.
                Func<GraphicsStyle> getRedStyle = () =>
                {
                    if (redGs == null && !redGsTried)
                    {
                        redGsTried = true;
                        string GEN = "Generic Model";
                        // find or create a red line style with weight 7 projection
                        foreach (var nObj in new FilteredElementCollector(doc).OfClass(typeof(CurveElement)))
                        {
                            var gs = nObj as GraphicsStyle;
                            if (gs == null) continue;
                            Color c = gs.GraphicsStyleCategory == null ? null : gs.GraphicsStyleCategory.LineColor;
                            // A style qualifies when its category colour is close to pure red (red
                            // above 200, green and blue below 60) and its category name starts
                            // with "Generic Model", contains no "<" and is at most five characters
                            // longer than that prefix (length under 19).
                            if (c != null && c.Red > 200 && c.Green < 60 && c.Blue < 60 && gs.GraphicsStyleCategory != null && gs.GraphicsStyleCategory.Name.StartsWith(GEN, StringComparison.OrdinalIgnoreCase) && !gs.GraphicsStyleCategory.Name.Contains("<") && gs.GraphicsStyleCategory.Name.Length < GEN.Length + 6)
                            {
                                redGs = gs;
                                break;
                            }
                        }
                        if (redGs == null)
                        {
                            try
                            {
                                Category lsCat = null;
                                foreach (Category cc in doc.Settings.Categories)
                                    if (string.Equals(cc.Name, "Lines", StringComparison.OrdinalIgnoreCase)) { lsCat = cc; break; }
                                Category gen = doc.Settings.Categories.get_Item(BuiltInCategory.OST_GenericModel);
                                if (lsCat != null && gen != null)
                                {
                                    // An existing "Generic Model" subcategory under the Lines
                                    // category is reused, but its projection weight and colour are
                                    // overwritten to 7 and red.
                                    var cat = lsCat.SubCategories.Contains(GEN) ? lsCat.SubCategories.get_Item(GEN) : doc.Settings.Categories.NewSubcategory(lsCat, GEN);
                                    cat.SetLineWeight(7, GraphicsStyleType.Projection);
                                    cat.LineColor = new Color(255, 0, 0);
                                    redGs = cat.GetGraphicsStyle(GraphicsStyleType.Projection);
                                }
                            }
                            catch { }
                        }
                    }
                    return redGs;
                };
                // Draws one highlight detail line, projected to Z = 0, for each raw entry from
                // startIdx onward. Every highlight line, old and new, is then regrouped into a
                // single new group. Any failure removes all highlighting instead of leaving part
                // of it.
                System.Action<int> applyPicked = (int startIdx) =>
                {
                    try
                    {
                        if (!tmpOk) return;
                        using (Transaction hlT = new Transaction(doc, "DRABEBEX pick highlight"))
                        {
                        hlT.Start();
                        var ids = new List<ElementId>();
                        for (int i2 = startIdx; i2 < raw.Count; i2++)
                        {
                            var p0 = raw[i2][0]; var p1 = raw[i2][1];
                            var dl = doc.Create.NewDetailCurve(tmpView, Line.CreateBound(new XYZ(p0.X, p0.Y, 0), new XYZ(p1.X, p1.Y, 0)));
                            var gsr = getRedStyle == null ? null : getRedStyle();
                            bool lineStyled = false;
                            if (gsr != null) { try { dl.LineStyle = gsr; lineStyled = true; } catch { } }
                            if (!lineStyled) tmpView.SetElementOverrides(dl.Id, redOgs());
                            ids.Add(dl.Id);
                        }
                        if (ids.Count > 0)
                        {
                            tmpIds.UnionWith(ids);
                            // The previous group is dissolved before the new group is made from
                            // the full tmpIds set, so only one highlight group exists at a time.
                            if (tmpGrp != null) tmpGrp.UngroupMembers();
                            tmpGrp = null;
                            tmpGrp = doc.Create.NewGroup(tmpIds);
                        }
                        hlT.Commit();
                        }
                    }
                    catch { cleanupRed(); }
                };
                // Returns how many raw entries the pick added. The result is zero when the picked
                // element is not a curve element or was already taken.
                Func<Reference, int> acceptPick = (Reference pr) =>
                {
                    int start = raw.Count;
                    var pc = doc.GetElement(pr) as CurveElement;
                    if (pc != null && seen.Add(pc.Id))
                    {
                        AddPts(CurvePts(pc.GeometryCurve), raw);
                        FillNm(rawName, raw.Count, CurveNm(pc));
                        picked++;
                    }
                    return raw.Count - start;
                };
                // Snapshot of the pre-selection. It is used only to decide whether the selection
                // must be cleared in the finally block.
                var picks = new List<ElementId>();
                try
                {
                    bool skipPick = raw.Count > 0; // already picked
                    // Clears a Finish request left over from an earlier run, so that it cannot end
                    // this pick loop by mistake.
                    win.FinishRequested = false;
                    picks.AddRange(uidoc.Selection.GetElementIds());
                    win.SetPicking(!skipPick);
                    while (!skipPick)
                    {
                        Reference r = null;
                        try
                        {
                            r = uidoc.Selection.PickObject(ObjectType.PointOnElement, pickFilter,
                                promptBase + "  [" + picked + " selected]  -  press \"Finish select and draw\" in the window to draw, Esc = cancel");
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            // Esc and the window's Finish button both end PickObject with a
                            // cancel. The run continues only when Finish was requested and at
                            // least one segment exists. Otherwise the whole command is cancelled.
                            if (win.FinishRequested && raw.Count > 0) break; // Finish & Draw pressed in window
                            return Result.Cancelled;
                        }
                        int before = raw.Count;
                        // Only the entries added by this pick are highlighted, starting at the
                        // count taken before it.
                        if (acceptPick(r) > 0) applyPicked(before);
                    }
                }
                finally
                {
                    // Runs on the cancel returns too, so the window always leaves picking mode and
                    // the red lines never stay in the model.
                    win.SetPicking(false);
                    cleanupRed();
                    try { if (picks.Count > 0) uidoc.Selection.SetElementIds(new List<ElementId>()); } catch { }
                }
            }
            // Nothing collected: the run ends quietly without a message.
            if (raw.Count == 0) return Result.Cancelled;

            // ---- snap endpoints within snap distance ----
            List<XYZ> nodes = new List<XYZ>();
            // Spatial hash with cells SnapFt wide. Any node within SnapFt of a point lies in the
            // point's cell or one of its eight neighbours, so nodeId checks only those 3x3 cells.
            Dictionary<long, List<int>> snapGrid = new Dictionary<long, List<int>>();
            Func<XYZ, int> nodeId = (XYZ p) =>
            {
                // Because every node is moved to height z, the 3D DistanceTo below measures the
                // plan distance.
                p = new XYZ(p.X, p.Y, z);   // every node sits on the run's centreline elevation
                int cx = (int)Math.Floor(p.X / SnapFt), cy = (int)Math.Floor(p.Y / SnapFt);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        List<int> bucket;
                        if (!snapGrid.TryGetValue(CellKey(cx + dx, cy + dy), out bucket)) continue;
                        // The first stored node within SnapFt is returned, not the nearest one,
                        // and it keeps its original position. For example, with SnapFt 0.01 ft, a
                        // point at X 0.025 is in cell 2 and checks cells 1 to 3.
                        foreach (int k in bucket)
                            if (nodes[k].DistanceTo(p) <= SnapFt) return k;
                    }
                int n = nodes.Count;
                nodes.Add(p);
                long kk = CellKey(cx, cy);
                List<int> bb;
                if (!snapGrid.TryGetValue(kk, out bb)) { bb = new List<int>(); snapGrid[kk] = bb; }
                bb.Add(n);
                return n;
            };
            HashSet<long> done = new HashSet<long>();
            List<int[]> segments = new List<int[]>();
            foreach (XYZ[] ab in raw)
            {
                int a = nodeId(ab[0]), b = nodeId(ab[1]);
                // A segment whose two ends snapped to the same node has no length and is dropped.
                if (a == b) continue;
                // Packs the node pair with the smaller index in the upper 32 bits. For example,
                // a=3 and b=1 give (1<<32)|3, so A-B and B-A produce the same key and duplicates
                // are removed.
                long key = (long)Math.Min(a, b) << 32 | (uint)Math.Max(a, b);
                if (!done.Add(key)) continue;
                segments.Add(new int[] { a, b });
            }
            if (segments.Count == 0) return Result.Cancelled;
            segments = SplitAtJunctions(nodes, segments); // T junctions become real segment ends
            segments = MergeCollinear(nodes, segments);   // collinear pieces are re-joined

            // ---- crossings rise over / dip under ----
            if (win.CrossMode == "over" || win.CrossMode == "under")
            {
                // Uses the widest tray that can occur, including the per-layer widths, so the
                // setback is large enough for every segment.
                double maxW_ = wM;
                if (win.Mode == "layers" && win.LayerWidth != null) foreach (double v in win.LayerWidth.Values) maxW_ = Math.Max(maxW_, v);
                // The rise or dip is the tray height plus _dipClearFt. The sign is negated for
                // "under" so that the run goes below the crossing.
                double clearFt_ = hM * MMF + _dipClearFt;
                // Keeps the rise away from segment ends by half the widest tray plus 150 mm. For a
                // 300 mm tray that is 300 mm, converted to feet.
                double endSetbackFt_ = (maxW_ / 2.0 + 150.0) * MMF;
                segments = RiseOverCrossings(nodes, segments, clearFt_ * (win.CrossMode == "under" ? -1.0 : 1.0), endSetbackFt_, 0.9842519685039370, _dipTan);
                // The rise step returns a new segment list, so collinear pieces in it are joined
                // again.
                segments = MergeCollinear(nodes, segments);
            }

            // ---- route around equipment / trays in the way ----
            List<string> avoidLog = null;
            // Avoidance applies only to injected segments and to the draw and layers modes, and
            // only when one of the avoid options asks for over, under or skip.
            if (inject != null || win.Mode == "draw" || win.Mode == "layers")
                if (win.ConnectAvoid == "over" || win.ConnectAvoid == "under" || win.EquipAvoid == "over" || win.EquipAvoid == "under" || win.EquipAvoid == "skip")
                {
                    double maxW = wM;
                    if (win.Mode == "layers" && win.LayerWidth != null) foreach (double v in win.LayerWidth.Values) maxW = Math.Max(maxW, v);
                    // Cleared every run so that a set left from an earlier run is never reused. It
                    // is only filled in replace mode.
                    _trayIgnore = null;
                    // replace: ignore the DRABEBEX trays being replaced
                    if (inject == null && win.ReplaceOld)
                        try
                        {
                            var oldKeys = new HashSet<string>();
                            // The keys are the default Comments tag of this mode plus every
                            // segment name. Trays whose Comments equal one of these keys are the
                            // ones that replace mode deletes later.
                            oldKeys.Add(win.Mode == "layers" ? "DRABEBEX DWG layers " + win.LayerDwg : "DRABEBEX DWG lines");
                            foreach (string nm in PairNames(raw, rawName, nodes, segments))
                                if (!string.IsNullOrEmpty(nm)) oldKeys.Add(nm);
                            var trayIg = new HashSet<long>();
                            foreach (Element t in new FilteredElementCollector(doc).OfClass(typeof(CableTray)))
                            {
                                Parameter cm = t.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                                string cmv = cm == null ? null : cm.AsString();
                                // Collects the ids of those trays into _trayIgnore, which the
                                // existing comment says AvoidNetwork ignores. Any error leaves
                                // _trayIgnore null.
                                if (cmv != null && oldKeys.Contains(cmv)) trayIg.Add(Util.EidVal(t.Id));
                            }
                            _trayIgnore = trayIg;
                        }
                        catch { _trayIgnore = null; }
                    segments = AvoidNetwork(doc, nodes, segments, z, maxW * MMF, hM * MMF, win, out avoidLog);
                    if (segments.Count == 0)
                    {
                        // Shows at most the first 15 entries of the avoid log.
                        DrabebexMsg.Task("DRABEBEX - Auto sections", "No cable tray could be drawn:\n" + string.Join("\n", avoidLog.Take(15)));
                        return Result.Cancelled;
                    }
                }

            // ---- per-segment width ----
            double[] width = null;
            // Widths per segment apply only to DWG layer input that has a width map. In every
            // other case all trays use the window's width.
            if (rawStyle != null && win.LayerWidth != null && win.LayerWidth.Count > 0)
            {
                width = new double[segments.Count];
                // per-cell source buckets; huge sources go to a fallback list
                double epGap = SnapFt + 2.0 * MMF;
                // The grid cells are 10 units of the document's coordinates wide, the same units
                // as the segment points.
                double cell = 10.0;
                var cells = new Dictionary<long, List<int>>();
                var bigIdx = new List<int>();
                for (int q = 0; q < raw.Count; q++)
                {
                    XYZ aa = raw[q][0], bb_ = raw[q][1];
                    int px0 = (int)Math.Floor((Math.Min(aa.X, bb_.X) - epGap) / cell), px1 = (int)Math.Floor((Math.Max(aa.X, bb_.X) + epGap) / cell);
                    int py0 = (int)Math.Floor((Math.Min(aa.Y, bb_.Y) - epGap) / cell), py1 = (int)Math.Floor((Math.Max(aa.Y, bb_.Y) + epGap) / cell);
                    // Each source is registered in every cell that its bounding box, grown by
                    // epGap, covers. A source covering more than 400 cells goes to bigIdx instead.
                    // For example, a 250 by 250 diagonal covers 26 x 26 = 676 cells and is listed
                    // there.
                    if ((long)(px1 - px0 + 1) * (py1 - py0 + 1) > 400) { bigIdx.Add(q); continue; } // huge source
                    for (int cx = px0; cx <= px1; cx++)
                        for (int cy = py0; cy <= py1; cy++)
                        {
                            long ck = CellKey(cx, cy);
                            List<int> lst;
                            if (!cells.TryGetValue(ck, out lst)) { lst = new List<int>(); cells[ck] = lst; }
                            lst.Add(q);
                        }
                }
                // The segments may have been split, merged or rerouted, so each one is matched to
                // the source line nearest its midpoint by geometry, not by index.
                for (int s = 0; s < segments.Count; s++)
                {
                    XYZ p1 = nodes[segments[s][0]], p2 = nodes[segments[s][1]];
                    XYZ mid = new XYZ((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0, 0);
                    double best = double.MaxValue; int bi = -1;
                    List<int> near;
                    long keyS = CellKey((int)Math.Floor(mid.X / cell), (int)Math.Floor(mid.Y / cell));
                    if (cells.TryGetValue(keyS, out near))
                        foreach (int idx in near)
                        {
                            double d = DistXY(mid, raw[idx][0], raw[idx][1]);
                            // Search stops as soon as a source lies within 2 mm, since no other
                            // source can be meaningfully closer.
                            if (d < best) { best = d; bi = idx; if (d < 2.0 * MMF) break; } // can't beat it
                        }
                    if (best >= 2.0 * MMF) // segments whose nearest source is a big one
                        foreach (int idx in bigIdx)
                        {
                            double d = DistXY(mid, raw[idx][0], raw[idx][1]);
                            if (d < best) { best = d; bi = idx; if (d < 2.0 * MMF) break; }
                        }
                    // The full scan runs when neither the cell nor the big sources gave a match
                    // within epGap.
                    if (bi < 0 || best > epGap) // nothing close: scan every source
                        for (int idx = 0; idx < raw.Count; idx++)
                        {
                            double d = DistXY(mid, raw[idx][0], raw[idx][1]);
                            if (d < best) { best = d; bi = idx; if (d < 2.0 * MMF) break; }
                        }
                    double wv;
                    // Uses the width mapped to the best source's layer style. Without a source or
                    // a mapping, the window width is used.
                    width[s] = (bi >= 0 && win.LayerWidth.TryGetValue(rawStyle[bi], out wv)) ? wv : wM;
                }
            }

            // ---- fitting set (tee = 3-way, union = 2-way, cross = 4-way) ----
            Dictionary<int, int> cnt = new Dictionary<int, int>();
            // Counts how many segment ends meet at each node. Two ends need an elbow or union,
            // three a tee, four or more a cross.
            foreach (int[] seg in segments) foreach (int e in seg) { int c; cnt.TryGetValue(e, out c); cnt[e] = c + 1; }
            bool used2 = cnt.Values.Any(v2 => v2 == 2), used3 = cnt.Values.Any(v2 => v2 == 3), used4 = cnt.Values.Any(v2 => v2 >= 4);
            // FittingsOk checks only the junction kinds that actually occur. If it returns false,
            // nothing is drawn.
            if ((used2 || used3 || used4) && !FittingsOk(doc, win.TypeId, used2, used3, used4, false))
                return Result.Cancelled;

            // ---- create trays (+ elbows at corners) ----
            List<Tuple<Element, int, int>> made = new List<Tuple<Element, int, int>>(); // tray, startNode, endNode
            // Nodes left without a fitting. These decide which trays are selected at the end.
            HashSet<int> noFit = new HashSet<int>();
            string[] segNm = PairNames(raw, rawName, nodes, segments);
            Dictionary<int, List<string>> nodeNm = new Dictionary<int, List<string>>(); // junction -> its pieces' names, for fittings
            Func<int, string> fitName = (int node) =>
            {
                List<string> nms;
                // A fitting takes the name of the first segment recorded at its node. Callers fall
                // back to defName when there is none.
                return nodeNm.TryGetValue(node, out nms) && nms.Count > 0 ? nms[0] : null;
            };
            int elN = 0, elFail = 0, elTrays = 0, elFit = 0, elFitFail = 0;
            double elLenFt = 0.0;
            int errs = 0, noFitN = 0, fitN = 0, wipedN = 0;
            string firstErr = null;
            bool rolledBack = false;
            // Comments tag used for trays and fittings without a segment name, and always included
            // in the replace wipe.
            string defName = win.Mode == "layers" ? "DRABEBEX DWG layers " + win.LayerDwg : "DRABEBEX DWG lines";
            bool drawReal = win.DrawReal && (win.Mode == "draw" || win.Mode == "layers" || win.Mode == "auto");
            // Ids of every tray and tray fitting that exist before drawing, so RealLinkDrawnTrays
            // can tell the new ones apart. If the collection fails, the set stays empty.
            HashSet<long> preExisting = new HashSet<long>();
            if (drawReal)
                try
                {
                    foreach (BuiltInCategory bic in new BuiltInCategory[] { BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting })
                        foreach (Element pe in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType())
                            preExisting.Add(Util.EidVal(pe.Id));
                }
                catch { }
            // Deleting the old trays, creating the new ones and placing fittings all share this
            // transaction. A rolled-back preview therefore also restores the deleted trays.
            using (Transaction t = new Transaction(doc, "DRABEBEX Draw Cable Tray"))
            {
                t.Start();
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new SuppressAllWarningsPreprocessor());
                t.SetFailureHandlingOptions(fho);
                // Replace mode deletes the elements tagged with the default name or with any
                // segment name before the new trays are created. The count is reported in the
                // status line.
                if (win.ReplaceOld)
                {
                    HashSet<string> wipe = new HashSet<string>(); // current tool's output names
                    wipe.Add(defName);
                    foreach (string nm in segNm) if (!string.IsNullOrEmpty(nm)) wipe.Add(nm);
                    wipedN = DeleteTagged(doc, wipe);
                }
                for (int i = 0; i < segments.Count; i++)
                {
                    int[] seg = segments[i];
                    // Each segment is created in its own try, so one failure skips only that tray.
                    // The first error message is kept for the report.
                    try
                    {
                        XYZ pa = nodes[seg[0]], pb = nodes[seg[1]];
                        CableTray ct = CableTray.Create(doc, win.TypeId, pa, pb, level.Id);
                        SetMm(ct, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, width != null ? width[i] : wM);
                        SetMm(ct, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, hM);
                        string nm = !string.IsNullOrEmpty(segNm[i]) ? segNm[i] : defName;
                        TagEl(ct, nm);
                        // The segment name is recorded at both end nodes so the fittings there can
                        // reuse it.
                        AddNodeNm(nodeNm, seg[0], segNm[i]);
                        AddNodeNm(nodeNm, seg[1], segNm[i]);
                        made.Add(Tuple.Create((Element)ct, seg[0], seg[1]));
                    }
                    catch (Exception ex) { errs++; if (firstErr == null) firstErr = ex.Message; }
                }
                if (made.Count == 0)
                {
                    // With no tray created, the whole transaction is rolled back, including any
                    // replace deletions.
                    t.RollBack();
                }
                else
                {
                    // Regenerates first, so that the connector origins read below match the
                    // created geometry.
                    doc.Regenerate();
                    // verticals: force them vertical in 3D exactly
                    AlignVerticalMade(doc, made, nodes);

                    // ---- place fittings at junction nodes (elbow / union, tee, cross) ----
                    Dictionary<int, List<Connector>> byNode = new Dictionary<int, List<Connector>>();
                    foreach (var mt in made)
                        foreach (Connector cn in ((MEPCurve)mt.Item1).ConnectorManager.Connectors)
                        {
                            // Each connector is assigned to the nearer of its tray's two end
                            // nodes. byNode then holds every connector that meets at a node.
                            int ne = (cn.Origin.DistanceTo(nodes[mt.Item2]) <= cn.Origin.DistanceTo(nodes[mt.Item3])) ? mt.Item2 : mt.Item3;
                            List<Connector> lst2;
                            if (!byNode.TryGetValue(ne, out lst2)) { lst2 = new List<Connector>(); byNode[ne] = lst2; }
                            lst2.Add(cn);
                        }
                    foreach (KeyValuePair<int, List<Connector>> kv in byNode)
                    {
                        List<Connector> cons = kv.Value;
                        // A single connector is a free end and gets no fitting here.
                        if (cons.Count < 2) continue;
                        try
                        {
                            if (cons.Count == 2)
                            {
                                // A pair that Opp accepts with -0.9999 gets a union as a straight
                                // joint. Any other pair gets an elbow.
                                if (Opp(cons[0], cons[1], -0.9999)) TagEl(doc.Create.NewUnionFitting(cons[0], cons[1]), fitName(kv.Key) ?? defName);
                                else TagEl(doc.Create.NewElbowFitting(cons[0], cons[1]), fitName(kv.Key) ?? defName);
                                fitN++;
                            }
                            else if (cons.Count == 3)
                            {
                                int a = -1, b = -1;
                                // Finds the first pair of connectors that Opp accepts as the
                                // through run. The branch is the index 3-a-b. For example, a=0 and
                                // b=2 leave 1.
                                for (int x = 0; x < 3 && a < 0; x++)
                                    for (int yy = x + 1; yy < 3; yy++)
                                        if (Opp(cons[x], cons[yy], -0.999)) { a = x; b = yy; break; }
                                // If no pair qualifies, as at a Y-shaped junction, the node is
                                // left without a fitting.
                                if (a < 0) { noFitN++; noFit.Add(kv.Key); continue; }
                                TagEl(doc.Create.NewTeeFitting(cons[a], cons[b], cons[3 - a - b]), fitName(kv.Key) ?? defName);
                                fitN++;
                            }
                            else if (cons.Count == 4)
                            {
                                int j1 = -1;
                                // Looks for the partner of connector 0. The other two connectors
                                // must also pass Opp, otherwise no cross is placed. For example,
                                // j1=2 leaves indexes 1 and 3.
                                for (int x = 1; x < 4; x++)
                                    if (Opp(cons[0], cons[x], -0.999)) { j1 = x; break; }
                                if (j1 < 0) { noFitN++; noFit.Add(kv.Key); continue; }
                                var rem = Enumerable.Range(1, 3).Where(x => x != j1).ToList();
                                if (!Opp(cons[rem[0]], cons[rem[1]], -0.999)) { noFitN++; noFit.Add(kv.Key); continue; }
                                TagEl(doc.Create.NewCrossFitting(cons[0], cons[j1], cons[rem[0]], cons[rem[1]]), fitName(kv.Key) ?? defName);
                                fitN++;
                            }
                            else { noFitN++; noFit.Add(kv.Key); }
                        }
                        catch { noFitN++; noFit.Add(kv.Key); }
                    }

                    // ---- auto-connect free tray end-points to electrical equipment ----
                    if (win.AutoEl)
                        try { AutoConnectEnds(doc, plan, win, nodes, segments, made, defName, out elN, out elFail, out elTrays, out elFit, out elFitFail, out elLenFt); }
                        catch { }

                    // ---- preview: accept or roll back ----
                    bool accept = true;
                    // The dialog opens while the transaction is still open, so the user judges
                    // uncommitted elements. The view is refreshed first so that they show.
                    if (win.DrawPreview)
                    {
                        try { uidoc.RefreshActiveView(); } catch { }
                        double len = 0.0;
                        foreach (int[] seg in segments) len += nodes[seg[0]].DistanceTo(nodes[seg[1]]);
                        // Lengths are converted from feet with 0.3048. For example, 32.8084 ft
                        // shows as "10.00 m".
                        string msg = "Drawn: " + made.Count + " tray" + (made.Count == 1 ? "" : "s") + ", "
                            + (len * 0.3048).ToString("0.00", CultureInfo.InvariantCulture) + " m, "
                            + fitN + " fitting" + (fitN == 1 ? "" : "s")
                            + (noFitN > 0 ? ", " + noFitN + " junction(s) WITHOUT a fitting" : "");
                        // Only the Accept button, index 0, commits. Cancel or closing the dialog
                        // rolls back.
                        accept = SpDarkChoice.Show("DRABEBEX - Draw Cable Tray - preview", msg, "Look at the view, then choose.", new string[] { "Accept" }, "Cancel", false) == 0;
                    }
                    if (accept) t.Commit();
                    else
                    {
                        t.RollBack();
                        rolledBack = true;
                    }
                }
            }
            if (rolledBack) return Result.Cancelled;

            // ---- electrical systems: link the drawn trays ----
            string linkMsg = null;
            if (drawReal && made.Count > 0)
            {
                string rl = null;
                try { rl = Util.RealLinkDrawnTrays(doc, plan, preExisting); }
                catch (Exception ex) { rl = "Real connect: " + ex.Message; }
                // Errors from real linking become a message instead of stopping the command.
                if (!string.IsNullOrEmpty(rl)) linkMsg = rl.Replace("\n\n", "\n");
            }
            if (made.Count > 0)
            {
                // The totals also include the trays, length and fittings added by auto-connect.
                double tot = 0; foreach (int[] seg in segments) tot += nodes[seg[0]].DistanceTo(nodes[seg[1]]);
                _stTrays = made.Count + elTrays;
                _stLenFt = tot + elLenFt;
                _stFit = fitN + elFit;
                _stFail = noFitN + elFitFail;
                string selNote = "";
                try
                {
                    // select the new trays, or only those at a junction without a fitting
                    List<ElementId> newTrays = new List<ElementId>();
                    foreach (var mt in made)
                        if (noFit.Count == 0 || noFit.Contains(mt.Item2) || noFit.Contains(mt.Item3)) newTrays.Add(mt.Item1.Id);
                    uidoc.Selection.SetElementIds(newTrays);
                    selNote = noFit.Count <= 0 ? "\nThe new trays are selected." : "\nSelected: the " + newTrays.Count + " tray(s) that end at a junction WITHOUT a fitting.";
                }
                catch { }
                win.SetStatus(StatText("Drawn: ") + (wipedN > 0 ? "   (old tray / fitting elements removed: " + wipedN + ")" : "") + (win.AutoEl ? "\nFree ends joined to electrical equipment: " + elN + (elFail > 0 ? "  (" + elFail + " could not be joined - connect them with CONNECT)" : "") : "") + selNote + (linkMsg != null ? "\n" + linkMsg : ""));
            }
            StringBuilder sb = new StringBuilder();
            // The summary dialog appears only when there is something to report. Succeeded is
            // returned even when no tray was made.
            if (made.Count == 0) sb.AppendLine("No cable tray could be drawn" + (firstErr != null ? ": " + firstErr : "."));
            else if (errs > 0) sb.AppendLine(errs + " segment(s) could not be drawn: " + firstErr);
            if (made.Count > 0 && noFitN > 0)
                sb.AppendLine(noFitN + " junction(s) were left without a fitting (y-shaped / very small angle / not connectable) - connect them by hand (the trays at those junctions are selected).");
            if (avoidLog != null && avoidLog.Count > 0)
            {
                // Lists at most 15 avoid-log entries, with "..." when there are more.
                sb.AppendLine(avoidLog.Count + " problem(s) with equipment / trays in the way (those pieces were NOT drawn):");
                foreach (string s in avoidLog.Take(15)) sb.AppendLine("  " + s);
                if (avoidLog.Count > 15) sb.AppendLine("  ...");
            }
            if (sb.Length > 0) DrabebexMsg.Task("DRABEBEX - Draw Cable Tray", sb.ToString().TrimEnd());
            return Result.Succeeded;
        }

        private static readonly Dictionary<long, List<CadObj>> _cadLayerCache = new Dictionary<long, List<CadObj>>();
        private static double MinSegMm = 100.0;
        private static XYZ _routePick = null;
        private static bool _dropFirst = false;
        private static string _joinTag = null;
        private static WorksetId _joinWs = null;
        private static CtLockData _pendLock = null;
        // crossings: tan of the dip angle (30 deg) and the extra clearance
        private static double _dipTan = 0.5773502691896257;
        /// <summary>
        /// Extra clearance added to the tray height when a run rises over or dips under a crossing.
        /// </summary>
        private static double _dipClearFt = 0.16404199475065617;
        private static readonly HashSet<ElementId> _fitAsked = new HashSet<ElementId>();
        private static readonly Dictionary<int, double> _armCache = new Dictionary<int, double>();
        private static double _eqShiftFt = 0.0;
        private static bool _eqNearest = false;
        private static bool _eqTry = false;

        /// <summary>
        /// One CAD object from a DWG import. P is passed to AddPts, and Style is matched against
        /// the window's layer selection and used as the key into its width map.
        /// </summary>
        private sealed class CadObj
        {
            public List<XYZ> P;
            public long Style;
            public double X0, X1, Y0, Y1;
        }

        private partial class CtRunHandler : IExternalEventHandler
        {
            public DrawCableTrayWindow Win;
            public string DocTitle;
        }
    }
}
