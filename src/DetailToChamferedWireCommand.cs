/*
 * Turns chains of detail lines drawn in one chosen line style into chamfered electrical wires, one
 * wire per chain, in each view picked from a dialog. ExecuteCore collects candidate views, line
 * styles and wire types, and returns Cancelled if any list is empty. It then links each view's
 * line segments end to end, letting detail arcs bridge gaps, and turns each chain into wire
 * vertices with one corner point per joint. Wires are created in one transaction per view, and the
 * source curves are deleted last in a separate transaction if the dialog asks for it.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace DRABEBEX;

[Transaction(TransactionMode.Manual)]
public class DetailToChamferedWireCommand : IExternalCommand
{
    /// <summary>
    /// Distance in Revit internal units (feet) within which two endpoints count as joined, used
    /// both for direct line-to-line links and for arc bridges.
    /// </summary>
    private const double TOL = 0.49212598425196846;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A user cancel inside Revit becomes Result.Cancelled; any other exception goes to
        // DrabebexSafe.Fail, whose result is returned along with the message set through the ref
        // parameter.
        try { return ExecuteCore(commandData, ref message, elements); }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
    }

    private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication  uiApp = commandData.Application;
        Document       doc   = uiApp.ActiveUIDocument.Document;

        // Templates are excluded, and sorting by name fixes the order the dialog shows.
        List<View> views = new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .Cast<View>()
            .Where(v =>
                !v.IsTemplate &&
                (v.ViewType == ViewType.FloorPlan ||
                 v.ViewType == ViewType.CeilingPlan ||
                 v.ViewType == ViewType.DraftingView ||
                 v.ViewType == ViewType.Detail ||
                 v.ViewType == ViewType.EngineeringPlan))
            .OrderBy(v => v.Name)
            .ToList();

        if (!views.Any())
        {
            DrabebexMsg.Task("DRABEBEX", "No suitable views found in this project.");
            return Result.Cancelled;
        }

        // Detail line styles are the projection graphics styles whose category's parent is the
        // built-in Lines category.
        List<GraphicsStyle> lineStyles = new FilteredElementCollector(doc)
            .OfClass(typeof(GraphicsStyle))
            .Cast<GraphicsStyle>()
            .Where(gs =>
                gs.GraphicsStyleType == GraphicsStyleType.Projection &&
                gs.GraphicsStyleCategory?.Parent != null &&
                gs.GraphicsStyleCategory.Parent.Id == new ElementId(BuiltInCategory.OST_Lines))
            .OrderBy(gs => gs.Name)
            .ToList();

        if (!lineStyles.Any())
        {
            DrabebexMsg.Task("DRABEBEX", "No detail line styles found in this project.");
            return Result.Cancelled;
        }

        List<WireType> wireTypes = new FilteredElementCollector(doc)
            .OfClass(typeof(WireType))
            .Cast<WireType>()
            .OrderBy(wt => wt.Name)
            .ToList();

        if (!wireTypes.Any())
        {
            DrabebexMsg.Task("DRABEBEX", "No Wire types found in this project.");
            return Result.Cancelled;
        }

        DetailToChamferedWireDialog dlg = new(
            views.Select(v => v.Name).ToList(),
            lineStyles.Select(gs => gs.Name).ToList(),
            wireTypes.Select(wt => wt.Name).ToList());

        // Giving the WPF dialog Revit's main window as owner keeps it modal over Revit; this is
        // skipped when no handle is available.
        IntPtr hwnd = uiApp.MainWindowHandle;
        if (hwnd != IntPtr.Zero)
            new System.Windows.Interop.WindowInteropHelper(dlg).Owner = hwnd;

        if (dlg.ShowDialog() != true) return Result.Cancelled;

        // Views are matched by name, so several views sharing a selected name are all processed;
        // for styles and wire types, First takes the earliest match in name order.
        List<View>        targetViews   = views.Where(v => dlg.SelectedViewNames.Contains(v.Name)).ToList();
        GraphicsStyle     targetLineStyle = lineStyles.First(gs => gs.Name == dlg.SelectedLineStyleName);
        WireType          targetWireType  = wireTypes.First(wt => wt.Name == dlg.SelectedWireTypeName);

        int totalCreated = 0, totalSkipped = 0, totalChains = 0;
        List<CurveElement> allSourceCurves = new();

        foreach (View view in targetViews)
        {
            // The collector is scoped to the view, so only curves in that view whose line style id
            // equals the chosen style are gathered.
            List<CurveElement> detailCurves = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(CurveElement))
                .Cast<CurveElement>()
                .Where(ce =>
                    (ce is DetailLine || ce is DetailArc) &&
                    ce.LineStyle?.Id == targetLineStyle.Id)
                .ToList();

            if (!detailCurves.Any()) continue;

            // Every matching curve in the view is gathered for optional deletion, including
            // unbound ones and those too short to become segments, once the view has a wire.

            List<(XYZ S, XYZ E)> lineSegs = new();
            List<(XYZ S, XYZ E)> arcBridges = new();

            foreach (CurveElement ce in detailCurves)
            {
                // Curves without geometry or unbounded curves have no endpoints and are ignored.
                Curve gc = ce.GeometryCurve;
                if (gc == null || !gc.IsBound) continue;

                if (ce is DetailArc)
                {
                    // Arcs never become wire segments; only their two endpoints are kept, so the
                    // chaining below can hop across them.
                    arcBridges.Add((gc.GetEndPoint(0), gc.GetEndPoint(1)));
                }
                else if (ce.GeometryCurve is Line dl)
                {
                    // Internal lengths are in feet, and multiplying by 304.8 gives millimetres, so
                    // lines shorter than 1 mm are dropped.
                    if (dl.Length * 304.8 >= 1.0)
                        lineSegs.Add((gc.GetEndPoint(0), gc.GetEndPoint(1)));
                }
            }

            // Each segment index is visited at most once, so every kept line ends up in exactly
            // one chain.
            HashSet<int> visited = new();
            List<List<(XYZ S, XYZ E)>> chains = new();

            for (int start = 0; start < lineSegs.Count; start++)
            {
                if (visited.Contains(start)) continue;

                List<(XYZ S, XYZ E)> chain   = new() { lineSegs[start] };
                List<int>            indices = new() { start };
                visited.Add(start);

                // Greedy forward growth: the unvisited segment endpoint nearest the chain's tail
                // is appended, reversed if its end matched, until nothing lies within TOL.
                while (true)
                {
                    XYZ     tail = chain[chain.Count - 1].E;
                    int     bestI = -1, bestEnd = -1;
                    double  bestD = double.MaxValue;

                    for (int j = 0; j < lineSegs.Count; j++)
                    {
                        if (visited.Contains(j)) continue;
                        double dS = tail.DistanceTo(lineSegs[j].S);
                        double dE = tail.DistanceTo(lineSegs[j].E);
                        // Because the comparisons are strict, a candidate at exactly TOL is
                        // rejected, and on equal distances the earlier index wins.
                        if (dS < TOL && dS < bestD) { bestD = dS; bestI = j; bestEnd = 0; }
                        if (dE < TOL && dE < bestD) { bestD = dE; bestI = j; bestEnd = 1; }
                    }

                    // Arc bridges are tried only when no line touches the tail directly; the score
                    // is tail-to-arc gap plus arc-to-line distance, so the closest total bridge
                    // wins.
                    if (bestI < 0)
                    {
                        foreach (var (bs, be) in arcBridges)
                        {
                            XYZ pt; double gap;
                            if ((gap = tail.DistanceTo(bs)) < TOL) pt = be;
                            else if ((gap = tail.DistanceTo(be)) < TOL) pt = bs;
                            else continue;

                            for (int j = 0; j < lineSegs.Count; j++)
                            {
                                if (visited.Contains(j)) continue;
                                double dS = pt.DistanceTo(lineSegs[j].S);
                                double dE = pt.DistanceTo(lineSegs[j].E);
                                double ts = gap + dS, te = gap + dE;
                                if (dS < TOL && ts < bestD) { bestD = ts; bestI = j; bestEnd = 0; }
                                if (dE < TOL && te < bestD) { bestD = te; bestI = j; bestEnd = 1; }
                            }
                        }
                    }

                    if (bestI < 0) break;
                    var raw = lineSegs[bestI];
                    chain.Add(bestEnd == 0 ? (raw.S, raw.E) : (raw.E, raw.S));
                    indices.Add(bestI);
                    visited.Add(bestI);
                }

                // The backward pass mirrors the forward one at the head, where a match at a
                // segment's end keeps its direction and a match at its start reverses it before
                // inserting it at the front.
                while (true)
                {
                    XYZ     head = chain[0].S;
                    int     bestI = -1, bestEnd = -1;
                    double  bestD = double.MaxValue;

                    for (int j = 0; j < lineSegs.Count; j++)
                    {
                        if (visited.Contains(j)) continue;
                        double dE = head.DistanceTo(lineSegs[j].E);
                        double dS = head.DistanceTo(lineSegs[j].S);
                        if (dE < TOL && dE < bestD) { bestD = dE; bestI = j; bestEnd = 0; }
                        if (dS < TOL && dS < bestD) { bestD = dS; bestI = j; bestEnd = 1; }
                    }

                    if (bestI < 0)
                    {
                        foreach (var (bs, be) in arcBridges)
                        {
                            XYZ pt; double gap;
                            if ((gap = head.DistanceTo(bs)) < TOL) pt = be;
                            else if ((gap = head.DistanceTo(be)) < TOL) pt = bs;
                            else continue;

                            for (int j = 0; j < lineSegs.Count; j++)
                            {
                                if (visited.Contains(j)) continue;
                                double dE = pt.DistanceTo(lineSegs[j].E);
                                double dS = pt.DistanceTo(lineSegs[j].S);
                                double te = gap + dE, ts = gap + dS;
                                if (dE < TOL && te < bestD) { bestD = te; bestI = j; bestEnd = 0; }
                                if (dS < TOL && ts < bestD) { bestD = ts; bestI = j; bestEnd = 1; }
                            }
                        }
                    }

                    if (bestI < 0) break;
                    var raw = lineSegs[bestI];
                    chain.Insert(0, bestEnd == 0 ? (raw.S, raw.E) : (raw.E, raw.S));
                    indices.Insert(0, bestI);
                    visited.Add(bestI);
                }

                chains.Add(chain);
            }

            // Each chain yields its first start point, one corner per joint and its last end
            // point, so n segments give n + 1 vertices.
            List<List<XYZ>> wirePts = new();
            foreach (var chain in chains)
            {
                int n = chain.Count;
                if (n == 0) continue;

                List<XYZ> pts = new();
                pts.Add(chain[0].S);

                for (int k = 0; k < n - 1; k++)
                {
                    var (S1, E1) = chain[k];
                    var (S2, E2) = chain[k + 1];

                    XYZ d1 = E1 - S1;
                    XYZ d2 = E2 - S2;
                    double L1 = d1.GetLength();
                    double L2 = d2.GetLength();

                    // A zero-length direction cannot be normalised, so the segment's end point
                    // stands in as the corner.
                    if (L1 < 1e-9 || L2 < 1e-9)
                    {
                        pts.Add(E1);
                        continue;
                    }

                    d1 = d1.Divide(L1);
                    d2 = d2.Divide(L2);

                    XYZ apex;
                    // Nearly parallel or antiparallel segments have no useful intersection, so the
                    // midpoint between one segment's end and the next one's start is used instead.
                    if (Math.Abs(d1.DotProduct(d2)) > 0.9999)
                    {
                        apex = new XYZ(
                            (E1.X + S2.X) * 0.5,
                            (E1.Y + S2.Y) * 0.5,
                            E1.Z);
                    }
                    else
                    {
                        // The corner is where the two infinite lines cross; for example,
                        // (0,0)→(10,0) followed by (10,1)→(10,10) gives (10,0). If no crossing is
                        // returned, the midpoint is used, and Z is always taken from E1.
                        apex = LineIntersect2D(S1, d1, S2, d2) ??
                               new XYZ((E1.X + S2.X) * 0.5, (E1.Y + S2.Y) * 0.5, E1.Z);
                        apex = new XYZ(apex.X, apex.Y, E1.Z);
                    }

                    pts.Add(apex);
                }

                pts.Add(chain[n - 1].E);
                if (pts.Count >= 2) wirePts.Add(pts);
            }

            totalChains += wirePts.Count;
            int vCreated = 0, vSkipped = 0;

            // Each view gets its own transaction, so a failure rolls back only that view's wires.
            // Wires of a rolled-back view are counted as skipped rather than created.
            using var t = new Transaction(doc, $"DRABEBEX - Detail Lines to Chamfered Wire [{view.Name}]");
            t.Start();
            try
            {
                foreach (List<XYZ> pts in wirePts)
                {
                    if (pts.Count < 2) { vSkipped++; continue; }

                    try
                    {
                        // The two null arguments leave both wire ends unattached to any connector;
                        // a null result or a throw counts as skipped.
                        if (Wire.Create(doc, targetWireType.Id, view.Id,
                            WiringType.Chamfer, pts, null, null) != null)
                            vCreated++;
                        else
                            vSkipped++;
                    }
                    catch
                    {
                        vSkipped++;
                    }
                }

                if (t.Commit() != TransactionStatus.Committed) { vSkipped += vCreated; vCreated = 0; }
            }
            catch (Exception ex)
            {
                vSkipped += vCreated; vCreated = 0;
                t.RollBack();
                DrabebexMsg.Task("DRABEBEX - Error", $"View: {view.Name}\n{ex.Message}");
            }

            totalCreated += vCreated;
            totalSkipped += vSkipped;
            // Curves are queued for deletion only from views where at least one wire was made.
            if (vCreated > 0) allSourceCurves.AddRange(detailCurves);
        }

        // Solves a + t·da = b + u·db in XY by Cramer's rule. It returns null for near-zero
        // determinants and when t or u exceeds the constant below, so distant crossings fall back
        // to the midpoint.
        static XYZ? LineIntersect2D(XYZ a, XYZ da, XYZ b, XYZ db)
        {
            double det = da.X * (-db.Y) - da.Y * (-db.X);
            if (Math.Abs(det) < 1e-10) return null;
            double t = ((b.X - a.X) * (-db.Y) - (b.Y - a.Y) * (-db.X)) / det;
            double u = (da.X * (b.Y - a.Y) - da.Y * (b.X - a.X)) / det;
            const double sqrtMaxFeet = 39.370078740157474;
            if (Math.Abs(t) > sqrtMaxFeet || Math.Abs(u) > sqrtMaxFeet) return null;
            return new XYZ(a.X + t * da.X, a.Y + t * da.Y, a.Z);
        }

        // Both counts are zero when no selected view produced any chain.
        if (totalCreated == 0 && totalSkipped == 0)
        {
            DrabebexMsg.Task("DRABEBEX", $"No Detail Lines/Arcs with style \"{dlg.SelectedLineStyleName}\" found in the selected views.");
            return Result.Cancelled;
        }

        DrabebexMsg.Task("DRABEBEX - Detail → Wire",
            $"Views processed: {targetViews.Count}\n" +
            $"Chains found:    {totalChains}\n" +
            $"Wires created:   {totalCreated}\n" +
            $"Skipped:         {totalSkipped}");

        // Deletion runs only if at least one wire was made. It removes the source curves only of
        // views where at least one wire was created.
        if (dlg.DeleteDetailLines && totalCreated > 0)
        {
            // Exceptions from single deletions are swallowed so one failure does not stop the
            // rest, and the transaction is committed regardless.
            using var t2 = new Transaction(doc, "DRABEBEX - Delete Source Detail Lines");
            t2.Start();
            foreach (CurveElement ce in allSourceCurves)
            {
                try { doc.Delete(ce.Id); } catch { }
            }
            t2.Commit();
        }

        return Result.Succeeded;
    }
}
