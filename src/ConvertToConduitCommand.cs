/*
 * Turns Revit detail lines and CAD lines found in plan views into horizontal conduits, with elbows
 * at fillet corners and vertical risers where styles at different heights meet in plan. Execute
 * collects the plan views, per-view line counts, line-style and layer names, conduit types and
 * worksets, and opens a modeless dialog that is given an ExternalEvent and its
 * ConvertExecuteHandler. RunConversion performs the conversion inside one transaction. For each
 * view it resolves a level, pairs arcs with their neighbouring lines into elbows, and builds
 * straight conduits from the remaining lines. It then records every straight conduit per style so
 * that a second pass can join styles with risers, and ends with a summary message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace DRABEBEX;

// ════════════════════════════════════════════════════════════════════
// REVIT COMMANDS
// ════════════════════════════════════════════════════════════════════

[Transaction(TransactionMode.Manual)]
public class ConvertToConduitCommand : IExternalCommand
{
    /// <summary>
    /// Largest plan distance, 600 mm converted to feet (Revit's internal length unit, 304.8 mm per
    /// foot), at which an arc end still counts as touching a line. The same tolerance is used for
    /// detail-line fillet chains and for CAD arc legs.
    /// </summary>
    private const double ChainTolFt = 600.0 / 304.8;

    /// <summary>
    /// Eight RGB colours handed out to styles in order of first use by GetStyleColor. Index
    /// arithmetic wraps, so the ninth style receives the first colour again.
    /// </summary>
    private static readonly (byte r, byte g, byte b)[] Palette = new (byte r, byte g, byte b)[] {
        (255,100,100), (100,180,255), (100,220,100), (255,200, 60),
        (200,100,255), (255,150, 50), ( 80,220,200), (220,100,180)
    };

    /// <summary>
    /// Revit's entry point for the command; it delegates all work to ExecuteCore and only maps that
    /// method's exceptions to a Result.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A user cancel inside Revit is reported as Cancelled rather than as a failure; every
        // other exception is passed to DrabebexSafe.Fail with this command's name.
        try { return ExecuteCore(commandData, ref message, elements); }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
    }

    /// <summary>
    /// Gathers everything the dialog needs and shows it without converting anything itself, so
    /// Succeeded here only means the window was opened. Each early exit shows a task dialog and
    /// returns Cancelled.
    /// </summary>
    private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiApp = commandData.Application;
        UIDocument uiDoc = uiApp.ActiveUIDocument;
        Document doc = uiDoc.Document;

        // Keeps non-template floor, ceiling and engineering plans, sorted by name for the dialog's
        // list.
        List<View> floorPlanViews = new FilteredElementCollector(doc)
            .OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate && (v.ViewType == ViewType.FloorPlan ||
                                          v.ViewType == ViewType.CeilingPlan ||
                                          v.ViewType == ViewType.EngineeringPlan))
            .OrderBy(v => v.Name).ToList();

        if (!floorPlanViews.Any())
        {
            DrabebexMsg.Task("DRABEBEX", "No Floor Plan Views found!");
            return Result.Cancelled;
        }

        Dictionary<string, int> viewLineCount = new();
        List<CurveElement> allViewLines = new();
        var linksWithLayers = new HashSet<string>();

        // For each view, the count is its detail curves plus the CAD lines reported by
        // Util.CountCadLinesAndLayers. That helper also adds CAD layer names to the
        // linksWithLayers set, which is shared across all views.
        foreach (View view in floorPlanViews)
        {
            int count = 0;
            // OfClass(CurveElement) can return other curve elements besides detail lines; only
            // DetailCurve instances are kept and counted.
            var allInView = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(CurveElement)).ToElements();
            foreach (Element elem in allInView)
            {
                if (elem is DetailCurve)
                { allViewLines.Add((CurveElement)elem); count++; }
            }
            count += Util.CountCadLinesAndLayers(doc, view, linksWithLayers);
            viewLineCount[view.Name] = count;
        }

        // Merges detail-line style names with CAD layer names. Empty style names are dropped, then
        // the union is de-duplicated case-insensitively and sorted, so a style "Power" and a layer
        // "POWER" appear as one entry in the dialog.
        List<string> allLayerNames = allViewLines
            .Select(dl => dl.LineStyle?.Name ?? "")
            .Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList()
            .Concat(linksWithLayers.OrderBy(n => n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n).ToList();

        // Nothing to configure when neither detail-line styles nor CAD layers were found, so the
        // command stops before any dialog is built.
        if (!allLayerNames.Any())
        {
            DrabebexMsg.Task("DRABEBEX - No Lines Found",
                "No lines found in any Floor Plan view.\n\n"
                + "DRABEBEX can convert both:\n"
                + "  • Detail Lines drawn in Revit\n"
                + "  • Lines from imported/linked CAD files (LINE & POLYLINE)\n\n"
                + "Please draw detail lines or import/link a CAD file into a Floor Plan view first.");
            return Result.Cancelled;
        }

        // Grouping by the element id value keeps a single ConduitType per id.
        List<ConduitType> conduitTypes = new FilteredElementCollector(doc)
            .OfClass(typeof(ConduitType)).Cast<ConduitType>()
            .GroupBy(ct => Util.EidVal(ct.Id)).Select(g => g.First()).ToList();
        if (!conduitTypes.Any())
        {
            DrabebexMsg.Task("DRABEBEX", "No Conduit Types in project!");
            return Result.Cancelled;
        }

        // "< Default >" is listed first and has no entry in wsIdMap. User worksets are read only
        // for workshared documents, so a non-workshared model offers just that one choice.
        List<string> worksetNames = new() { "< Default >" };
        Dictionary<string, WorksetId> wsIdMap = new();
        if (doc.IsWorkshared)
            foreach (Workset ws in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
            { worksetNames.Add(ws.Name); wsIdMap[ws.Name] = ws.Id; }

        // The handler and its ExternalEvent are created here, while Execute runs in Revit's API
        // context, and are handed to the dialog. A modeless window can then raise the event to get
        // work run back inside the API context.
        var handler = new ConvertExecuteHandler(doc, uiDoc);
        var exEvent = ExternalEvent.Create(handler);

        var win = new ConvertDialog(floorPlanViews, viewLineCount, allLayerNames,
                                    conduitTypes, worksetNames, doc, exEvent, handler);

        // The WPF window is owned by Revit's main window when that handle is non-zero; otherwise
        // it is shown unowned. Show keeps it modeless, so Execute returns Succeeded while the
        // window stays open.
        IntPtr mainHwnd = uiApp.MainWindowHandle;
        if (mainHwnd != IntPtr.Zero) new WindowInteropHelper(win) { Owner = mainHwnd };
        win.Show();
        return Result.Succeeded;
    }

    // ── Core conversion (called from event) ──────────────────────────
    public static Result RunConversion(Document doc, UIDocument uiDoc, ConvertDialogResult result)
    {
        // Runs the whole conversion for the dialog's result. It first copies every style config
        // into SessionMemory.LastConfig by style name; this happens before the transaction, so it
        // persists even when the conversion later fails.
        foreach (var kv in result.StyleConfig) SessionMemory.LastConfig[kv.Key] = kv.Value;

        // Build view lines map from DetailCurves whose line style is configured
        var viewLinesMap = new Dictionary<long, List<CurveElement>>();
        // Every selected view gets an entry keyed by its id value, even when no detail curve
        // matches and the list stays empty. Matching is by the curve's line style name being a
        // StyleConfig key.
        foreach (View view in result.Views)
        {
            var lines = new List<CurveElement>();
            foreach (Element elem in new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(CurveElement)).ToElements())
            {
                if (elem is DetailCurve)
                {
                    var dl = (CurveElement)elem;
                    if (dl.LineStyle != null && result.StyleConfig.ContainsKey(dl.LineStyle.Name))
                        lines.Add(dl);
                }
            }
            viewLinesMap[Util.EidVal(view.Id)] = lines;
        }

        // Pre-extract CAD segments from Linked CADs AND Imported CADs
        var viewCadSegsMap = new Dictionary<long, List<Util.CadSegment>>();
        foreach (View view in result.Views)
        {
            // Only CAD segments whose layer is a configured style are kept; a null layer name is
            // looked up as the empty string.
            var segs = Util.ExtractCadSegments(doc, view, null)
                .Where(s => result.StyleConfig.ContainsKey(s.LayerName ?? "")).ToList();
            viewCadSegsMap[Util.EidVal(view.Id)] = segs;
        }

        // Views with neither a matching detail curve nor a matching CAD segment are listed in the
        // report as skipped. The main loop still visits them, but they produce nothing.
        List<string> skippedViews = result.Views
            .Where(v => {
                var lines = viewLinesMap.TryGetValue(Util.EidVal(v.Id), out var l) ? l : new List<CurveElement>();
                var cad   = viewCadSegsMap.TryGetValue(Util.EidVal(v.Id), out var c) ? c : new List<Util.CadSegment>();
                return lines.Count == 0 && cad.Count == 0;
            })
            .Select(v => v.Name).ToList();

        // Tallies for the final report; noLevelCount counts views for which GetGenLevel found no
        // level.
        int conduitCount = 0, chainCount = 0, fittingCount = 0, vertCount = 0, noLevelCount = 0;
        var fittingErrors = new List<string>();
        var deleteList = new List<ElementId>();
        // One list per configured style, filled with the straight conduits this run creates; the
        // riser pass after the view loop reads only these lists. Pieces made from segmented
        // leftover arcs are never added, so they take no part in riser matching.
        var createdByStyle = result.StyleConfig.Keys.ToDictionary(k => k, _ => new List<CreatedInfo>());
        var styleColorMap = new Dictionary<string, Autodesk.Revit.DB.Color>();
        int paletteIdx = 0;

        // ── Deterministic colour per style, in order of first use ───
        Autodesk.Revit.DB.Color GetStyleColor(string sname)
        {
            // Example: the first style asked for gets Palette[0] (255,100,100) and the second gets
            // Palette[1]; a ninth distinct style gets Palette[0] again because paletteIdx is taken
            // modulo 8.
            if (!styleColorMap.ContainsKey(sname))
            {
                var (r, g, b) = Palette[paletteIdx++ % Palette.Length];
                styleColorMap[sname] = new Autodesk.Revit.DB.Color(r, g, b);
            }
            return styleColorMap[sname];
        }

        // All model changes of the run share this one transaction. An exception that reaches the
        // outer catch rolls back every view's conduits, while most per-element failures are
        // swallowed by inner catch blocks and never get that far.
        using var tx = new Transaction(doc, "DRABEBEX - Detail Lines to Conduit");
        tx.Start();
        try
        {
            foreach (View view in result.Views)
            {
                // A view without a resolvable level is skipped completely, including its CAD
                // segments.
                Level internalLevel = GetGenLevel(doc, view);
                if (internalLevel == null) { noLevelCount++; continue; }

                // Conduit height is the level's project elevation plus the style's offset.
                // Example: level at 3.0 ft with an offset of 0.5 ft gives z = 3.5 ft.
                double genElev = GetInternalLevelElevation(doc, internalLevel);

                // Splits the view's matching curves into line–arc–line chains and leftovers.
                // chainCount counts chains found, including those later skipped for length or
                // errors.
                var (chainGroups, leftover) = GroupChains(
                    viewLinesMap.TryGetValue(Util.EidVal(view.Id), out var vl) ? vl : new List<CurveElement>());

                chainCount += chainGroups.Count;

                // ── DetailCurve chains (line + fillet arc + line) ─────────────
                var conduitMap = new Dictionary<long, Conduit>();
                // Keyed by the detail line's id value, so a straight line shared by two chains
                // becomes a single conduit that the second chain reuses and re-snaps.
                foreach (var (dLine, arcEl, stubH) in chainGroups)
                {
                    // A chain's style, elevation and colour come from its first line only; the arc
                    // and the second line are not checked against StyleConfig here.
                    Element lsEl = dLine.LineStyle;
                    if (lsEl == null || !result.StyleConfig.ContainsKey(lsEl.Name)) continue;

                    StyleConfig cfg = result.StyleConfig[lsEl.Name];
                    double z = genElev + cfg.ElevationFt;

                    XYZ h3S = dLine.GeometryCurve.GetEndPoint(0); XYZ h3E = dLine.GeometryCurve.GetEndPoint(1);
                    XYZ hs1 = stubH.GeometryCurve.GetEndPoint(0); XYZ hs2 = stubH.GeometryCurve.GetEndPoint(1);
                    XYZ arcS = arcEl.GeometryCurve.GetEndPoint(0); XYZ arcE = arcEl.GeometryCurve.GetEndPoint(1);

                    // For each line, the end closer to either arc end is the one replaced by the
                    // junction, and the other end is kept as the conduit's outer end. Example:
                    // line (0,0)–(10,0) with an arc starting at (10.2,0.1) gives h3Near=(10,0) and
                    // h3Far=(0,0).
                    bool h3InvS1 = Math.Min(Util.Dist2D(h3S, arcS), Util.Dist2D(h3S, arcE))
                                 < Math.Min(Util.Dist2D(h3E, arcS), Util.Dist2D(h3E, arcE));
                    XYZ h3Far = h3InvS1 ? h3E : h3S, h3Near = h3InvS1 ? h3S : h3E;
                    bool hsInvS1 = Math.Min(Util.Dist2D(hs1, arcS), Util.Dist2D(hs1, arcE))
                                 < Math.Min(Util.Dist2D(hs2, arcS), Util.Dist2D(hs2, arcE));
                    XYZ hsInv = hsInvS1 ? hs1 : hs2, hsExt = hsInvS1 ? hs2 : hs1;

                    // The junction is where the two lines, extended, cross: the sharp corner that
                    // the fillet rounds off. Example: lines along y=0 and x=12 meet at (12,0) even
                    // though both stop short of it. Parallel lines give null, and the midpoint of
                    // the two near ends is used instead.
                    XYZ junc = IntersectLines2D(h3Far, h3Near, hsExt, hsInv)
                               ?? new XYZ((h3Near.X + hsInv.X) / 2, (h3Near.Y + hsInv.Y) / 2, 0);

                    try
                    {
                        XYZ junc3 = new XYZ(junc.X, junc.Y, z);
                        // A leg shorter than 5 mm from its outer end to the junction skips the
                        // whole chain; CreateConduit would throw for such a leg anyway.
                        if (Util.Dist2D(h3Far, junc) * 304.8 < 5) continue;
                        if (Util.Dist2D(hsExt, junc) * 304.8 < 5) continue;
                        // An existing conduit for this line from an earlier chain is reused. Both
                        // legs are stored afterwards so that a later chain can reuse either one.
                        bool h3New = !conduitMap.TryGetValue(Util.EidVal(dLine.Id), out var h3Cond);
                        if (h3New) h3Cond = CreateConduit(doc, h3Far, junc, z, cfg, internalLevel.Id);
                        bool hsNew = !conduitMap.TryGetValue(Util.EidVal(stubH.Id), out var hsCond);
                        if (hsNew) hsCond = CreateConduit(doc, hsExt, junc, z, cfg, internalLevel.Id);
                        conduitMap[Util.EidVal(dLine.Id)] = h3Cond;
                        conduitMap[Util.EidVal(stubH.Id)] = hsCond;
                        // Snapping moves whichever end of the conduit lies nearer the junction
                        // onto it. A line shared by two chains therefore ends up running from one
                        // junction to the other.
                        SnapConduitEnd(h3Cond, junc3);
                        SnapConduitEnd(hsCond, junc3);
                        // The connector nearest the junction on each leg is the pair given to
                        // NewElbowFitting; when either conduit returns no connector, no elbow is
                        // attempted.
                        Connector c1 = Util.GetConnectors(h3Cond).OrderBy(c => Util.Dist(c.Origin, junc3)).FirstOrDefault();
                        Connector c2 = Util.GetConnectors(hsCond).OrderBy(c => Util.Dist(c.Origin, junc3)).FirstOrDefault();
                        if (c1 != null && c2 != null)
                        {
                            try
                            {
                                // A failed elbow does not undo the legs. Its message, cut to 120
                                // characters, is collected, and the first three appear in the
                                // report.
                                FamilyInstance ef = doc.Create.NewElbowFitting(c1, c2);
                                Util.SetWorkset(ef, cfg.WorksetId);
                                Util.SetComment(ef, cfg.StyleName);
                                fittingCount++;
                            }
                            catch (Exception efEx) { fittingErrors.Add(efEx.Message.Length > 120 ? efEx.Message.Substring(0, 120) : efEx.Message); }
                        }
                        // The colour override applies only in the current view, and both legs get
                        // the style's palette colour.
                        if (cfg.ApplyColor) { var sc = GetStyleColor(lsEl.Name); Util.ApplyColorOverride(h3Cond, view, sc); Util.ApplyColorOverride(hsCond, view, sc); }
                        // Only newly created conduits are counted and recorded for riser matching.
                        // CreatedInfo stores the outer end and the junction flattened to z=0, the
                        // style offset, the level elevation and the level id.
                        if (h3New) { createdByStyle[lsEl.Name].Add(new CreatedInfo(h3Cond, new XYZ(h3Far.X, h3Far.Y, 0), junc, cfg.ElevationFt, genElev, internalLevel.Id)); conduitCount++; }
                        if (hsNew) { createdByStyle[lsEl.Name].Add(new CreatedInfo(hsCond, new XYZ(hsExt.X, hsExt.Y, 0), junc, cfg.ElevationFt, genElev, internalLevel.Id)); conduitCount++; }
                        // Source curves are only queued here and deleted after all views are done.
                        // A line shared by several chains therefore stays readable until every
                        // chain has used it.
                        if (result.DeleteAfter)
                            foreach (var el in new[] { dLine, arcEl, stubH }) deleteList.Add(el.Id);
                    }
                    catch { }
                }
                // Curves outside any chain: straight lines become one conduit each, bound arcs
                // become a run of short straight pieces, and every other curve kind is ignored.
                foreach (CurveElement dl in leftover)
                {
                    Element lsEl = dl.LineStyle;
                    if (lsEl == null || !result.StyleConfig.ContainsKey(lsEl.Name)) continue;

                    StyleConfig cfg = result.StyleConfig[lsEl.Name];
                    double z = genElev + cfg.ElevationFt;
                    Curve crv = dl.GeometryCurve;

                    if (crv is Line lineCrv)
                    {
                        XYZ s2d = lineCrv.GetEndPoint(0), e2d = lineCrv.GetEndPoint(1);
                        // Lines under 5 mm are skipped before CreateConduit can throw for them.
                        if (Util.Dist(s2d, e2d) * 304.8 < 5) continue;
                        try
                        {
                            // Leftover straight conduits are not joined to any neighbour; they are
                            // only coloured, recorded and counted.
                            Conduit c = CreateConduit(doc, s2d, e2d, z, cfg, internalLevel.Id);
                            if (cfg.ApplyColor) Util.ApplyColorOverride(c, view, GetStyleColor(lsEl.Name));
                            createdByStyle[lsEl.Name].Add(new CreatedInfo(c,
                                new XYZ(s2d.X, s2d.Y, 0), new XYZ(e2d.X, e2d.Y, 0), cfg.ElevationFt, genElev, internalLevel.Id));
                            conduitCount++;
                            if (result.DeleteAfter) deleteList.Add(dl.Id);
                        }
                        catch { }
                    }
                    else if (crv is Autodesk.Revit.DB.Arc arc && arc.IsBound)
                    {
                        // The arc is cut into pieces of about 15 degrees, with at least 6 pieces.
                        // The swept angle is length/radius in radians, converted to degrees,
                        // divided by 15 and truncated. Example: a 180° arc gives 12 pieces, while
                        // a 30° arc gives 2, raised to 6.
                        int segs = Math.Max((int)(Math.Abs(arc.Length / arc.Radius) * (180 / Math.PI) / 15), 6);
                        // Evaluate with normalized=true treats parameters 0..1 as the whole arc,
                        // so the segs+1 points include both arc ends.
                        var pts = Enumerable.Range(0, segs + 1)
                            .Select(i => arc.Evaluate((double)i / segs, true)).ToList();
                        Conduit prev = null;
                        for (int k = 0; k < pts.Count - 1; k++)
                        {
                            // Pieces under 5 mm are skipped, and prev is then left unchanged, so
                            // the next piece is passed to ConnectNearest with the last piece
                            // actually built.
                            if (Util.Dist(pts[k], pts[k + 1]) * 304.8 < 5) continue;
                            try
                            {
                                Conduit c = CreateConduit(doc, pts[k], pts[k + 1], z, cfg, internalLevel.Id);
                                if (cfg.ApplyColor) Util.ApplyColorOverride(c, view, GetStyleColor(lsEl.Name));
                                if (prev != null) Util.ConnectNearest(prev, c, 2.0);
                                prev = c;
                            }
                            catch { }
                        }
                        // The whole arc adds one to the conduit count, however many pieces were
                        // built.
                        conduitCount++;
                        if (result.DeleteAfter) deleteList.Add(dl.Id);
                    }
                }

                // ── CAD segments ──
                if (viewCadSegsMap.TryGetValue(Util.EidVal(view.Id), out var cadSegs))
                {
                    // Drop duplicates: same kind, same ends (either direction) within 2 mm
                    const double dupTolFt = 2.0 / 304.8;
                    // Quadratic scan over the view's segments that keeps the first member of each
                    // duplicate set. Comparison uses plan coordinates only, and a line is never
                    // compared with an arc.
                    var uniqueSegs = new List<Util.CadSegment>();
                    foreach (var seg in cadSegs)
                    {
                        bool isDup = false;
                        foreach (var kept in uniqueSegs)
                        {
                            if (kept.IsArc != seg.IsArc) continue;
                            XYZ keptS = new XYZ(kept.Start.X, kept.Start.Y, 0), keptE = new XYZ(kept.End.X, kept.End.Y, 0);
                            XYZ segS = new XYZ(seg.Start.X, seg.Start.Y, 0), segE = new XYZ(seg.End.X, seg.End.Y, 0);
                            if (Util.Dist(keptS, segS) < dupTolFt && Util.Dist(keptE, segE) < dupTolFt) { isDup = true; break; }
                            if (Util.Dist(keptS, segE) < dupTolFt && Util.Dist(keptE, segS) < dupTolFt) { isDup = true; break; }
                        }
                        if (!isDup) uniqueSegs.Add(seg);
                    }

                    var cadArcs  = uniqueSegs.Where(s => s.IsArc).ToList();
                    var cadLines = uniqueSegs.Where(s => !s.IsArc).ToList();
                    // Indices of CAD lines taken as arc legs; the straight-line pass further down
                    // skips them.
                    var usedLineIdx = new HashSet<int>();
                    // Conduit already built for a line index, so a line shared by two arcs is
                    // built once and only re-snapped for the second arc.
                    var cadCondMap = new Dictionary<int, Conduit>();

                    // Each CAD arc with a nearby line at both ends becomes an elbow at the lines' intersection
                    foreach (var arcSeg in cadArcs)
                    {
                        // An arc with a missing end or an unconfigured layer is skipped. The arc's
                        // layer config then governs both legs, whatever layers the legs are on.
                        if (arcSeg.Start == null || arcSeg.End == null) continue;
                        if (!result.StyleConfig.TryGetValue(arcSeg.LayerName ?? "", out var arcCfg)) continue;
                        XYZ arcS = new XYZ(arcSeg.Start.X, arcSeg.Start.Y, 0);
                        XYZ arcE = new XYZ(arcSeg.End.X, arcSeg.End.Y, 0);

                        // Picks the configured line nearest the arc's start, measured to the whole
                        // line segment rather than only its ends, and only within ChainTolFt.
                        int idx1 = -1; double bd1 = double.MaxValue;
                        for (int li = 0; li < cadLines.Count; li++)
                        {
                            var ln = cadLines[li];
                            if (ln.Start == null || ln.End == null) continue;
                            if (!result.StyleConfig.ContainsKey(ln.LayerName ?? "")) continue;
                            double d = DistPointToSegment2D(arcS, new XYZ(ln.Start.X, ln.Start.Y, 0), new XYZ(ln.End.X, ln.End.Y, 0));
                            if (d < ChainTolFt && d < bd1) { bd1 = d; idx1 = li; }
                        }
                        int idx2 = -1; double bd2 = double.MaxValue;
                        for (int li = 0; li < cadLines.Count; li++)
                        {
                            // The second leg must be a different line, but it may already be a leg
                            // of another arc. Such a line then shares one conduit between both arcs.
                            if (li == idx1) continue;
                            var ln = cadLines[li];
                            if (ln.Start == null || ln.End == null) continue;
                            if (!result.StyleConfig.ContainsKey(ln.LayerName ?? "")) continue;
                            double d = DistPointToSegment2D(arcE, new XYZ(ln.Start.X, ln.Start.Y, 0), new XYZ(ln.End.X, ln.End.Y, 0));
                            if (d < ChainTolFt && d < bd2) { bd2 = d; idx2 = li; }
                        }
                        // Both arc ends need a leg; otherwise the arc yields nothing and its
                        // nearby lines remain available to the straight pass.
                        if (idx1 < 0 || idx2 < 0) continue;

                        var ln1 = cadLines[idx1];
                        var ln2 = cadLines[idx2];
                        usedLineIdx.Add(idx1);
                        usedLineIdx.Add(idx2);
                        try
                        {
                            double z = genElev + arcCfg.ElevationFt;
                            XYZ l1S = new XYZ(ln1.Start.X, ln1.Start.Y, 0), l1E = new XYZ(ln1.End.X, ln1.End.Y, 0);
                            XYZ l2S = new XYZ(ln2.Start.X, ln2.Start.Y, 0), l2E = new XYZ(ln2.End.X, ln2.End.Y, 0);
                            // Same near/far rule as for detail-line chains: each line's end closer
                            // to the arc is replaced by the junction.
                            bool l1InvS = Math.Min(Util.Dist2D(l1S, arcS), Util.Dist2D(l1S, arcE))
                                        < Math.Min(Util.Dist2D(l1E, arcS), Util.Dist2D(l1E, arcE));
                            XYZ l1Far = l1InvS ? l1E : l1S, l1Near = l1InvS ? l1S : l1E;
                            bool l2InvS = Math.Min(Util.Dist2D(l2S, arcS), Util.Dist2D(l2S, arcE))
                                        < Math.Min(Util.Dist2D(l2E, arcS), Util.Dist2D(l2E, arcE));
                            XYZ l2Near = l2InvS ? l2S : l2E, l2Far = l2InvS ? l2E : l2S;

                            // The order of points within each pair does not affect the crossing
                            // point. Parallel legs fall back to the midpoint of their near ends.
                            XYZ junc = IntersectLines2D(l1Far, l1Near, l2Far, l2Near)
                                       ?? new XYZ((l1Near.X + l2Near.X) / 2, (l1Near.Y + l2Near.Y) / 2, 0);
                            XYZ junc3 = new XYZ(junc.X, junc.Y, z);
                            // This continue moves on to the next arc, leaving both legs marked as
                            // used.
                            if (Util.Dist2D(l1Far, junc) * 304.8 < 5) continue;
                            if (Util.Dist2D(l2Far, junc) * 304.8 < 5) continue;

                            // A line already built for an earlier arc is reused and only
                            // re-snapped to this junction.
                            bool n1 = !cadCondMap.TryGetValue(idx1, out var cond1);
                            if (n1) cond1 = CreateConduit(doc, l1Far, junc, z, arcCfg, internalLevel.Id);
                            bool n2 = !cadCondMap.TryGetValue(idx2, out var cond2);
                            if (n2) cond2 = CreateConduit(doc, l2Far, junc, z, arcCfg, internalLevel.Id);
                            cadCondMap[idx1] = cond1;
                            cadCondMap[idx2] = cond2;
                            SnapConduitEnd(cond1, junc3);
                            SnapConduitEnd(cond2, junc3);
                            Connector k1 = Util.GetConnectors(cond1).OrderBy(c => Util.Dist(c.Origin, junc3)).FirstOrDefault();
                            Connector k2 = Util.GetConnectors(cond2).OrderBy(c => Util.Dist(c.Origin, junc3)).FirstOrDefault();
                            if (k1 != null && k2 != null)
                            {
                                try
                                {
                                    FamilyInstance ef = doc.Create.NewElbowFitting(k1, k2);
                                    Util.SetWorkset(ef, arcCfg.WorksetId);
                                    Util.SetComment(ef, arcCfg.StyleName);
                                    fittingCount++;
                                }
                                catch (Exception efEx) { fittingErrors.Add(efEx.Message.Length > 120 ? efEx.Message.Substring(0, 120) : efEx.Message); }
                            }
                            // arcSeg.LayerName passed the TryGetValue check above, so it is a
                            // configured key for the colour and for the createdByStyle list.
                            if (arcCfg.ApplyColor) { var sc = GetStyleColor(arcSeg.LayerName); Util.ApplyColorOverride(cond1, view, sc); Util.ApplyColorOverride(cond2, view, sc); }
                            if (n1) createdByStyle[arcSeg.LayerName].Add(new CreatedInfo(cond1, new XYZ(l1Far.X, l1Far.Y, 0), junc, arcCfg.ElevationFt, genElev, internalLevel.Id));
                            if (n2) createdByStyle[arcSeg.LayerName].Add(new CreatedInfo(cond2, new XYZ(l2Far.X, l2Far.Y, 0), junc, arcCfg.ElevationFt, genElev, internalLevel.Id));
                            // Only newly built legs are added to the count.
                            conduitCount += (n1 ? 1 : 0) + (n2 ? 1 : 0);
                        }
                        catch { }
                    }

                    // Remaining CAD lines become straight conduits
                    for (int li = 0; li < cadLines.Count; li++)
                    {
                        // Lines taken as arc legs are excluded; every other configured line of at
                        // least 5 mm becomes one conduit.
                        if (usedLineIdx.Contains(li)) continue;
                        var ln = cadLines[li];
                        if (!result.StyleConfig.TryGetValue(ln.LayerName ?? "", out var cfg) || ln.Start == null || ln.End == null) continue;
                        XYZ s2d = new XYZ(ln.Start.X, ln.Start.Y, 0);
                        XYZ e2d = new XYZ(ln.End.X, ln.End.Y, 0);
                        if (Util.Dist(s2d, e2d) * 304.8 < 5) continue;
                        double z = genElev + cfg.ElevationFt;
                        try
                        {
                            Conduit c = CreateConduit(doc, s2d, e2d, z, cfg, internalLevel.Id);
                            if (cfg.ApplyColor) Util.ApplyColorOverride(c, view, GetStyleColor(ln.LayerName));
                            // Its recorded ends are the raw CAD ends flattened to z=0, which the
                            // riser pass compares in plan.
                            createdByStyle[ln.LayerName].Add(new CreatedInfo(c,
                                new XYZ(ln.Start.X, ln.Start.Y, 0), new XYZ(ln.End.X, ln.End.Y, 0), cfg.ElevationFt, genElev, internalLevel.Id));
                            conduitCount++;
                        }
                        catch { }
                    }
                }
            }

            // ── Vertical risers where styles at different elevations meet in plan ──
            const double vertTolFt = 10.0 / 304.8;
            // Visits every unordered pair of styles once (ib starts after ia). A pair whose
            // offsets differ by less than 50 mm gets no riser; for example, offsets of 0.5 ft
            // (152.4 mm) and 0.6 ft (182.9 mm) differ by 30.5 mm and are skipped.
            var styleNames = result.StyleConfig.Keys.ToList();
            for (int ia = 0; ia < styleNames.Count; ia++)
            {
                for (int ib = ia + 1; ib < styleNames.Count; ib++)
                {
                    string nameA = styleNames[ia];
                    string nameB = styleNames[ib];
                    double elevA = result.StyleConfig[nameA].ElevationFt;
                    double elevB = result.StyleConfig[nameB].ElevationFt;
                    if (Math.Abs(elevA - elevB) * 304.8 < 50) continue;

                    foreach (CreatedInfo infoA in createdByStyle[nameA])
                    {
                        foreach (CreatedInfo infoB in createdByStyle[nameB])
                        {
                            // Conduits pair only when their level elevations agree within 0.001
                            // ft, which keeps risers on one level.
                            if (Math.Abs(infoA.LevelZ - infoB.LevelZ) > 0.001) continue;

                            XYZ meet = null;
                            // Compares the ends of both conduits in plan within 10 mm. The riser
                            // stands at the midpoint of a close end pair; conduits that share no
                            // close end get no riser.
                            foreach (XYZ pa in new[] { infoA.S2D, infoA.E2D })
                            {
                                foreach (XYZ pb in new[] { infoB.S2D, infoB.E2D })
                                {
                                    if (Util.PtsClose2D(pa, pb, vertTolFt))
                                    {
                                        meet = new XYZ((pa.X + pb.X) / 2, (pa.Y + pb.Y) / 2, 0);
                                        break;
                                    }
                                    if (meet != null) break;
                                }
                            }
                            if (meet == null) continue;

                            // The riser spans from the lower style's height to the higher one at
                            // the meeting point, on infoA's level. Type, diameter, workset and
                            // comment come from the lower style.
                            double baseZ = infoA.LevelZ;
                            double zLow = baseZ + Math.Min(elevA, elevB);
                            double zHigh = baseZ + Math.Max(elevA, elevB);
                            if ((zHigh - zLow) * 304.8 < 50) continue;

                            StyleConfig lowCfg = elevA < elevB ? result.StyleConfig[nameA] : result.StyleConfig[nameB];
                            Conduit lowCond = elevA < elevB ? infoA.Conduit : infoB.Conduit;
                            Conduit highCond = elevA < elevB ? infoB.Conduit : infoA.Conduit;
                            try
                            {
                                Conduit riser = Conduit.Create(doc, lowCfg.ConduitType.Id,
                                    new XYZ(meet.X, meet.Y, zLow), new XYZ(meet.X, meet.Y, zHigh), infoA.LevelId);
                                Util.SetDiam(riser, lowCfg.DiameterFt);
                                Util.SetWorkset(riser, lowCfg.WorksetId);
                                Util.SetComment(riser, lowCfg.StyleName);
                                vertCount++;

                                XYZ ptLow = new XYZ(meet.X, meet.Y, zLow);
                                XYZ ptHigh = new XYZ(meet.X, meet.Y, zHigh);
                                // Picks the riser connector nearest each of its ends, and on each
                                // horizontal conduit the connector nearest the height it shares
                                // with the riser.
                                Connector riserLow = Util.GetConnectors(riser).OrderBy(c => Util.Dist(c.Origin, ptLow)).FirstOrDefault();
                                Connector riserHigh = Util.GetConnectors(riser).OrderBy(c => Util.Dist(c.Origin, ptHigh)).FirstOrDefault();
                                Connector lowConn = Util.GetConnectors(lowCond).OrderBy(c => Util.Dist(c.Origin, ptLow)).FirstOrDefault();
                                Connector highConn = Util.GetConnectors(highCond).OrderBy(c => Util.Dist(c.Origin, ptHigh)).FirstOrDefault();

                                // Tries an elbow between the riser's bottom and the lower conduit,
                                // and falls back to a direct connector join if that fails; a
                                // failed join is also ignored. Riser elbows are not added to
                                // fittingCount.
                                if (riserLow != null && lowConn != null)
                                {
                                    try
                                    {
                                        FamilyInstance ef = doc.Create.NewElbowFitting(riserLow, lowConn);
                                        Util.SetWorkset(ef, lowCfg.WorksetId);
                                        Util.SetComment(ef, lowCfg.StyleName);
                                    }
                                    catch
                                    {
                                        try { riserLow.ConnectTo(lowConn); } catch { }
                                    }
                                }
                                // The upper joint repeats this, with the elbow still taking the
                                // lower style's workset and comment.
                                if (riserHigh != null && highConn != null)
                                {
                                    try
                                    {
                                        FamilyInstance ef = doc.Create.NewElbowFitting(riserHigh, highConn);
                                        Util.SetWorkset(ef, lowCfg.WorksetId);
                                        Util.SetComment(ef, lowCfg.StyleName);
                                    }
                                    catch
                                    {
                                        try { riserHigh.ConnectTo(highConn); } catch { }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }

            // Deletes the queued source curves just before commit; an id that cannot be deleted is
            // ignored without affecting the rest.
            foreach (var elemId in deleteList)
                try { doc.Delete(elemId); } catch { }

            tx.Commit();
        }
        catch (Exception ex)
        {
            // Rolls back everything this run created in every view, then shows the message with
            // its stack trace.
            tx.RollBack();
            DrabebexMsg.Task("DRABEBEX Error", ex.Message + "\n\n" + ex.StackTrace);
            return Result.Failed;
        }

        // Summary of the committed run. ElevationMm is cast to int, which truncates, so 152.9 mm
        // prints as 152.
        var sb = new StringBuilder();
        sb.AppendLine("DRABEBEX - Complete\n");
        sb.AppendLine($"Conduits created:        {conduitCount}");
        sb.AppendLine($"Fillet chains detected:  {chainCount}");
        sb.AppendLine($"Elbow fittings added:    {fittingCount}");
        sb.AppendLine($"Vertical connectors:     {vertCount}");
        if (skippedViews.Any())
        {
            sb.AppendLine("\nViews with zero matching lines (skipped):");
            foreach (string n in skippedViews) sb.AppendLine("  - " + n);
        }
        if (fittingErrors.Any())
        {
            sb.AppendLine("\n--- Elbow Errors (first 3) ---");
            foreach (string e in fittingErrors.Take(3)) sb.AppendLine("  " + e);
        }
        // Reports the number of ids queued for deletion.
        if (result.DeleteAfter) sb.AppendLine($"Lines deleted:           {deleteList.Count}");
        if (noLevelCount > 0) sb.AppendLine($"Skipped (no level):      {noLevelCount}");
        sb.AppendLine("\n--- Converted Styles ---");
        foreach (var kv in result.StyleConfig)
            sb.AppendLine($"  [{kv.Key}]  {kv.Value.ConduitTypeName}  {kv.Value.DiameterStr}  {(int)kv.Value.ElevationMm}mm" + (kv.Value.ApplyColor ? " [colored]" : ""));

        DrabebexMsg.Task("DRABEBEX", sb.ToString());
        return Result.Succeeded;
    }

    /// <summary>
    /// Puts both plan points at height z and rejects runs under 5 mm with an
    /// InvalidOperationException, which callers catch and ignore. Example: points 0.01 ft apart are
    /// 3.048 mm long and throw. A valid conduit gets the style's type, diameter, workset and
    /// comment.
    /// </summary>
    private static Conduit CreateConduit(Document doc, XYZ s2d, XYZ e2d, double z, StyleConfig cfg, ElementId levelId)
    {
        XYZ start = new XYZ(s2d.X, s2d.Y, z);
        XYZ end = new XYZ(e2d.X, e2d.Y, z);
        double lenMm = Util.Dist(start, end) * 304.8;
        if (lenMm < 5)
            throw new InvalidOperationException($"Conduit too short: {lenMm:F4}mm  start=({start.X:F6},{start.Y:F6},{start.Z:F6})  end=({end.X:F6},{end.Y:F6},{end.Z:F6})");
        Conduit conduit = Conduit.Create(doc, cfg.ConduitType.Id, start, end, levelId);
        Util.SetDiam(conduit, cfg.DiameterFt);
        Util.SetWorkset(conduit, cfg.WorksetId);
        Util.SetComment(conduit, cfg.StyleName);
        return conduit;
    }

    /// <summary>
    /// Tries level sources in a fixed order and returns the first level found. The order is the
    /// view's GenLevel read by reflection, the PLAN_VIEW_LEVEL parameter, the view range's top clip
    /// level and then its cut plane level, the VIEW_BASE_LEVEL parameter, and finally any level in
    /// the model. Each step has its own catch, so a failure falls through to the next step.
    /// </summary>
    private static Level GetGenLevel(Document doc, View view)
    {
        try
        {
            var gl = view.GetType().GetProperty("GenLevel")?.GetValue(view) as Level;
            if (gl != null) return gl;
        }
        catch { }
        try
        {
            var p = view.get_Parameter(BuiltInParameter.PLAN_VIEW_LEVEL);
            if (p != null) { var lid = p.AsElementId(); if (lid != ElementId.InvalidElementId) { var lv = doc.GetElement(lid) as Level; if (lv != null) return lv; } }
        }
        catch { }
        try
        {
            if (view is ViewPlan planView)
            {
                PlanViewRange range = planView.GetViewRange();
                if (range != null)
                {
                    ElementId top = range.GetLevelId(PlanViewPlane.TopClipPlane);
                    if (top != ElementId.InvalidElementId) { var lv = doc.GetElement(top) as Level; if (lv != null) return lv; }
                    ElementId cut = range.GetLevelId(PlanViewPlane.CutPlane);
                    if (cut != ElementId.InvalidElementId) { var lv = doc.GetElement(cut) as Level; if (lv != null) return lv; }
                }
            }
        }
        catch { }
        try
        {
            var p = view.get_Parameter(BuiltInParameter.VIEW_BASE_LEVEL);
            if (p != null) { var did = p.AsElementId(); if (did != null && did != ElementId.InvalidElementId) { var lv = doc.GetElement(did) as Level; if (lv != null) return lv; } }
        }
        catch { }
        try
        {
            var allLv = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            // Last resort: the level whose elevation is nearest zero. Example: levels at -3, 0.5
            // and 10 ft give 0.5. The method returns null only when the model has no level or
            // every step failed.
            if (allLv.Any()) return allLv.OrderBy(l => Math.Abs(l.Elevation)).First();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns ProjectElevation, the level's height relative to the project base point, which all
    /// conduit z values are built on.
    /// </summary>
    private static double GetInternalLevelElevation(Document doc, Level level)
    {
        return level.ProjectElevation;
    }

    /// <summary>
    /// Detects line–arc–line fillets among bound lines and arcs. For each arc it takes the line
    /// nearest its start within ChainTolFt, then a different line nearest its end, and records both
    /// lines around the arc. Lines are never reserved, so one line can serve several chains.
    /// Leftovers are all input curves, in input order, that belong to no chain, including unmatched
    /// arcs and curves that are neither bound lines nor bound arcs.
    /// </summary>
    private static (List<(CurveElement, CurveElement, CurveElement)> chains, List<CurveElement> leftover)
        GroupChains(List<CurveElement> all)
    {
        var arcs  = all.Where(dl => dl.GeometryCurve is Autodesk.Revit.DB.Arc && dl.GeometryCurve.IsBound).ToList();
        var lines = all.Where(dl => dl.GeometryCurve is Autodesk.Revit.DB.Line && dl.GeometryCurve.IsBound).ToList();
        var chains = new List<(CurveElement, CurveElement, CurveElement)>();
        var candidates = new List<(CurveElement arc, CurveElement stub1, CurveElement stub2)>();
        const double TOL = ChainTolFt;
        foreach (var dLine in arcs)
        {
            var p0 = dLine.GeometryCurve.GetEndPoint(0);
            var p1 = dLine.GeometryCurve.GetEndPoint(1);
            CurveElement best = null; double bestDist = double.MaxValue;
            foreach (var dl in lines)
            {
                var d = DistPointToSegment2D(p0, dl.GeometryCurve.GetEndPoint(0), dl.GeometryCurve.GetEndPoint(1));
                if (d < TOL && d < bestDist) { bestDist = d; best = dl; }
            }
            // The second search runs only when the first found a line, and it excludes that same
            // line.
            CurveElement best2 = null; bestDist = double.MaxValue;
            foreach (var dl in lines)
            {
                if (best == null || dl.Id == best.Id) continue;
                var d = DistPointToSegment2D(p1, dl.GeometryCurve.GetEndPoint(0), dl.GeometryCurve.GetEndPoint(1));
                if (d < TOL && d < bestDist) { bestDist = d; best2 = dl; }
            }
            if (best != null && best2 != null)
                candidates.Add((dLine, best, best2));
        }
        var usedIds = new HashSet<long>();
        foreach (var (arc, s1, s2) in candidates)
        {
            if (!usedIds.Contains(Util.EidVal(arc.Id)))
            {
                // Tuple order is (first line, arc, second line), matching how RunConversion
                // destructures it.
                chains.Add((s1, arc, s2)); // (line, arc, stub)
                usedIds.Add(Util.EidVal(arc.Id));
            }
            // DO NOT mark stub as used — it may serve as stub for another arc
        }
        // Lines that belong to a chain are not leftovers
        foreach (var (s1, _, s2) in chains)
        {
            usedIds.Add(Util.EidVal(s1.Id));
            usedIds.Add(Util.EidVal(s2.Id));
        }
        // Chain lines and arcs are excluded by id; everything else, in input order, is returned
        // for straight or segmented conversion.
        var leftover = all.Where(dl => !usedIds.Contains(Util.EidVal(dl.Id))).ToList();
        return (chains, leftover);
    }

    /// <summary>
    /// Replaces whichever curve end is nearer snapTo with snapTo, keeping the other end; on a tie
    /// the second end is replaced. It returns false, leaving the curve unchanged, when there is no
    /// location curve, the result would be under 5 mm, or setting the curve throws.
    /// </summary>
    private static bool SnapConduitEnd(Autodesk.Revit.DB.Electrical.Conduit conduit, XYZ snapTo) {
        try {
            var loc = conduit.Location as LocationCurve;
            if (loc == null) return false;
            var s=loc.Curve.GetEndPoint(0); var e=loc.Curve.GetEndPoint(1);
            var nL = Util.Dist(s,snapTo)<Util.Dist(e,snapTo) ? Autodesk.Revit.DB.Line.CreateBound(snapTo,e) : Autodesk.Revit.DB.Line.CreateBound(s,snapTo);
            if ((nL.Length)*304.8 < 5) return false;
            loc.Curve = nL; return true;
        } catch { return false; }
    }
    /// <summary>
    /// Plan distance from p to segment ab, ignoring Z. p is projected onto ab, the parameter is
    /// clamped to 0..1, and the result is the distance to that point. Example: p=(5,3) on
    /// (0,0)–(10,0) gives t=0.5 and distance 3, while p=(12,0) clamps to t=1 and gives 2. A
    /// near-zero segment measures to a.
    /// </summary>
    private static double DistPointToSegment2D(XYZ p, XYZ a, XYZ b) {
        double dx=b.X-a.X,dy=b.Y-a.Y,len2=dx*dx+dy*dy;
        if(len2<1e-12) return Math.Sqrt((p.X-a.X)*(p.X-a.X)+(p.Y-a.Y)*(p.Y-a.Y));
        double t=Math.Max(0,Math.Min(1,((p.X-a.X)*dx+(p.Y-a.Y)*dy)/len2));
        double ex=p.X-(a.X+t*dx),ey=p.Y-(a.Y+t*dy);
        return Math.Sqrt(ex*ex+ey*ey);
    }
    /// <summary>
    /// Crossing point of the infinite plan lines p1p2 and p3p4, which may lie beyond either
    /// segment; Z is returned as 0. Returns null when the cross product is near zero (parallel or
    /// degenerate lines). Example: (0,0)–(10,0) against (12,5)–(12,1) gives det=-40 and t=1.2, so
    /// the result is (12,0).
    /// </summary>
    private static XYZ IntersectLines2D(XYZ p1,XYZ p2,XYZ p3,XYZ p4) {
        double ax=p2.X-p1.X,ay=p2.Y-p1.Y,bx=p4.X-p3.X,by=p4.Y-p3.Y;
        double det=ax*by-ay*bx;
        if(Math.Abs(det)<1e-9) return null;
        double t=((p3.X-p1.X)*by-(p3.Y-p1.Y)*bx)/det;
        return new XYZ(p1.X+t*ax, p1.Y+t*ay, 0);
    }
}
