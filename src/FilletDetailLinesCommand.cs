/*
 * Adds or resizes tangent arc fillets where detail lines meet in the active Revit view. Execute
 * wraps ExecuteCore, which collects the selected lines and arcs (prompting only when nothing was
 * pre-selected), reads a radius and an optional line-style filter from a dialog, and then runs one
 * transaction with two passes. In the first pass, EditOneFillet rebuilds each selected arc whose
 * radius differs from the target, replacing the arc and its adjoining stub lines. In the second
 * pass, AddNewFillets pairs free line endpoints that lie within 20 mm of each other, and
 * ApplyFillet trims both lines and inserts an arc. Both passes replace elements as they go, and
 * later steps look them up again, so geometry changed earlier in the run is what later corners
 * see. The counts from both passes are shown in one summary after commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    /// <summary>
    /// Fillet Detail Lines — adds arc fillets at the corners shared by the selected Detail Lines.
    /// Re-running the command on lines that already have a fillet EDITS the existing fillet
    /// to the new radius instead of skipping or doubling up.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FilletDetailLinesCommand : IExternalCommand
    {
        /// <summary>
        /// 20 / 304.8 ≈ 0.0656 ft. This is the single distance used to decide that two endpoints
        /// form one corner, that an endpoint touches an arc, or that a line attaches to a stub's
        /// free end. It is also the sideways offset ContinuesStub accepts.
        /// </summary>
        private const double CORNER_TOL_FT = 20.0 / 304.8; // 20mm in internal units (ft)

        /// <summary>
        /// Revit entry point. A user cancel raised anywhere inside maps to Cancelled; any other
        /// exception is passed to DrabebexSafe.Fail, whose return value becomes the command result.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                return ExecuteCore(commandData, ref message, elements);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                return DrabebexSafe.Fail(GetType().Name, ex, ref message);
            }
        }

        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            // New curves are drawn in this view, and every element search below is limited to it.
            View view = doc.ActiveView;

            // Use the pre-selected Detail Lines and Detail Arcs.
            // Re-run the command to edit existing arcs with a new radius.
            ICollection<ElementId> selectedIds = uidoc.Selection.GetElementIds();
            // The selection is scanned once per element type; selected elements of any other kind
            // are ignored.
            List<DetailLine> selectedLines = selectedIds
                .Select(id => doc.GetElement(id))
                .OfType<DetailLine>()
                .ToList();
            List<DetailArc> selectedArcs = selectedIds
                .Select(id => doc.GetElement(id))
                .OfType<DetailArc>()
                .ToList();

            // Fallback: if nothing was pre-selected, prompt the user.
            if (selectedLines.Count == 0 && selectedArcs.Count == 0)
            {
                // The prompt only appears when neither lines nor arcs were pre-selected. A
                // pre-selection of arcs alone skips it and is then rejected by the line check
                // below.
                try
                {
                    var refs = uidoc.Selection.PickObjects(
                        ObjectType.Element,
                        new DetailLineOrArcFilter(),
                        "Select Detail Lines / Arc fillets — Finish when done");

                    foreach (Reference r in refs)
                    {
                        Element el = doc.GetElement(r.ElementId);
                        if (el is DetailLine dl) selectedLines.Add(dl);
                        else if (el is DetailArc da) selectedArcs.Add(da);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            }

            // Arcs alone are not enough: editing an existing fillet's radius also needs at least
            // one detail line in the selection.
            if (selectedLines.Count == 0)
            {
                DrabebexMsg.Task("Fillet Lines", "Please select at least one Detail Line.");
                return Result.Cancelled;
            }

            // ── Gather unique line style names present in selection ──────────────
            SortedSet<string> styleNames = new SortedSet<string>();
            // The SortedSet drops duplicate style names and orders them alphabetically for the
            // dialog; elements with no line style add no name.
            foreach (DetailLine l in selectedLines)
            {
                string? ns = l.LineStyle?.Name;
                if (ns != null) styleNames.Add(ns);
            }
            foreach (DetailArc a in selectedArcs)
            {
                string? ns = a.LineStyle?.Name;
                if (ns != null) styleNames.Add(ns);
            }

            // ShowDialog returns a nullable bool, so closing the window (null) cancels just as
            // false does.
            var dlg = new FilletOptionsDialog(styleNames.ToList());
            if (dlg.ShowDialog() != true) return Result.Cancelled;

            // Dialog millimetres are converted to Revit's internal feet, e.g. 50 mm → 0.164 ft.
            double rFt = dlg.RadiusMm / 304.8;

            // ── Apply style filter ────────────────────────────────────────────────
            var filterStyles = dlg.SelectedStyles;
            List<DetailLine> filteredLines;
            List<DetailArc> filteredArcs;
            // A null or empty style choice means no filtering, and the full selection is used.
            if (filterStyles == null || filterStyles.Count == 0)
            {
                filteredLines = selectedLines;
                filteredArcs = selectedArcs;
            }
            else
            {
                // A curve with no line style is tested as the empty name, so it survives only if
                // the filter contains an empty entry.
                filteredLines = selectedLines.Where(l => filterStyles.Contains(l.LineStyle?.Name ?? "")).ToList();
                filteredArcs = selectedArcs.Where(a => filterStyles.Contains(a.LineStyle?.Name ?? "")).ToList();
            }

            // Matching arcs alone do not let the command continue; at least one line must pass the
            // filter.
            if (filteredLines.Count == 0)
            {
                DrabebexMsg.Task("Fillet Lines", "No lines match the selected style filter.");
                return Result.Cancelled;
            }

            // Per-result counters fed by both passes; the report prints only the ones that are
            // nonzero.
            int filleted = 0;
            int edited = 0;
            int skipped = 0;
            int tooLarge = 0;

            // ── Iteration debug log ───────────────────────────────────────────────
            StringBuilder dbgErrors = new StringBuilder();

            // Both passes run in one transaction, so every created and deleted element commits or
            // rolls back together and appears as a single undo step.
            using (Transaction t = new Transaction(doc, "Fillet Detail Lines"))
            {
                t.Start();
                try
                {
                    // All detail lines in the view; arc edits update this pool as they go,
                    // so later arcs see the new stubs.
                    List<DetailLine> viewLines = new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(CurveElement))
                        .OfType<DetailLine>()
                        .ToList();

                    // ── Pass 1: edit existing arcs ────────────────────────────────
                    List<DetailLine> newStubs = new List<DetailLine>();
                    // Iterates a copy of the filtered arc list. The stubs for each arc are looked
                    // up in viewLines, which holds every detail line in the view, so they need not
                    // be selected. Arcs already removed are skipped by the validity checks.
                    foreach (DetailArc arcEl in filteredArcs.ToList())
                    {
                        if (!arcEl.IsValidObject) continue;
                        if (doc.GetElement(arcEl.Id) == null) continue;

                        Arc? arcCurve = arcEl.GeometryCurve as Arc;
                        // A curve that is not a bounded Arc cannot be rebuilt and is counted as
                        // skipped.
                        if (arcCurve == null || !arcCurve.IsBound) { skipped++; continue; }

                        // The comparison below uses a 0.5 mm tolerance. For example, an existing
                        // 49.8 mm arc with a 50 mm target is left alone and is not counted in any
                        // total.
                        double existingR = arcCurve.Radius;

                        // Skip arcs that already have the correct radius
                        if (Math.Abs(existingR - rFt) < (0.5 / 304.8)) continue;

                        dbgErrors.AppendLine($"--- Arc (existing r={existingR * 304.8:F1}mm, target={dlg.RadiusMm:F1}mm) ---");
                        bool ok = EditOneFillet(doc, view, arcEl,
                            viewLines, rFt,
                            out DetailLine? nlA, out DetailLine? nlB,
                            debugLines: dbgErrors);
                        // The two rebuilt stubs are kept so that pass 2 can also fillet their free
                        // ends against other lines.
                        if (ok) { edited++; if (nlA != null) newStubs.Add(nlA); if (nlB != null) newStubs.Add(nlB); }
                        else skipped++;
                    }

                    // ── Pass 2: add new fillets at corners not yet consumed ───────
                    // Use the selected lines that are still valid plus the stubs rebuilt by
                    // pass 1; endpoints meeting an arc are skipped, so we don't double-fillet.
                    List<DetailLine> allLines = filteredLines
                        .Concat(newStubs)
                        .Where(l => l.IsValidObject)
                        .ToList();

                    // Pass 2 sees the surviving selected lines plus the new stubs. Endpoints
                    // touching any arc in the view, including arcs just rebuilt, are excluded
                    // there.
                    var (f, s, tl) = AddNewFillets(doc, view, allLines, rFt);
                    filleted += f; skipped += s; tooLarge += tl;

                    // Nothing is committed until both passes finish without an exception escaping.
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Rolling back also discards the arc edits already made in pass 1.
                    t.RollBack();
                    DrabebexMsg.Task("Fillet Lines", "Error:\n" + ex.Message);
                    return Result.Failed;
                }
            }

            // When every count is zero, the "nothing to do" line is shown. This also covers a
            // selection in which no corners were found at all.
            var report = new StringBuilder();
            if (filleted > 0) report.AppendLine($"New fillets added:       {filleted}");
            if (edited > 0) report.AppendLine($"Existing fillets edited: {edited}");
            if (skipped > 0) report.AppendLine($"Skipped (other):         {skipped}");
            if (tooLarge > 0) report.AppendLine($"Skipped (radius too large for line): {tooLarge}\n" +
                                                                       $"→ Try a smaller radius, or select longer lines.");
            if (report.Length == 0) report.AppendLine("Nothing to do — all corners already have the correct radius.");
            DrabebexMsg.Task("Fillet Lines", report.ToString().Trim());

            return Result.Succeeded;
        }

        private (int filleted, int skipped, int tooLarge) AddNewFillets(
            Document doc, View view, List<DetailLine> lines, double radiusFt)
        {
            // Fewer than two lines cannot share a corner.
            if (lines.Count < 2) return (0, 0, 0);

            // Endpoints that meet a detail arc are fillet tangent points, not corners.
            List<XYZ> arcEnds = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(CurveElement))
                .OfType<DetailArc>()
                .Select(a => a.GeometryCurve)
                .Where(ac => ac != null && ac.IsBound)
                .SelectMany(ac => new[] { ac.GetEndPoint(0), ac.GetEndPoint(1) })
                .ToList();

            // Endpoints record an index into lines rather than an element id, so a line replaced
            // by a fillet can be remapped without rebuilding this list.
            var endpoints = new List<(int lineIdx, int end, XYZ pt)>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (!lines[i].IsValidObject) continue;
                Curve? c = lines[i].GeometryCurve;
                if (c == null) continue;
                XYZ e0 = c.GetEndPoint(0);
                XYZ e1 = c.GetEndPoint(1);
                if (!arcEnds.Any(p => p.DistanceTo(e0) <= CORNER_TOL_FT)) endpoints.Add((i, 0, e0));
                if (!arcEnds.Any(p => p.DistanceTo(e1) <= CORNER_TOL_FT)) endpoints.Add((i, 1, e1));
            }

            var corners = new List<(int lineA, int endA, int lineB, int endB, XYZ corner)>();
            var cornerUsed = new HashSet<int>();
            // Greedy pairing in index order. Each endpoint joins at most one corner, with the
            // first later endpoint within tolerance. For example, two lines meeting in an L give
            // four endpoints and exactly one corner.
            for (int i = 0; i < endpoints.Count; i++)
            {
                if (cornerUsed.Contains(i)) continue;
                for (int j = i + 1; j < endpoints.Count; j++)
                {
                    if (cornerUsed.Contains(j)) continue;
                    // The two ends of the same line never pair, which keeps a line shorter than 20
                    // mm from forming a corner with itself.
                    if (endpoints[i].lineIdx == endpoints[j].lineIdx) continue;
                    if (endpoints[i].pt.DistanceTo(endpoints[j].pt) <= CORNER_TOL_FT)
                    {
                        // The corner point is endpoint i's position; endpoint j may sit up to 20
                        // mm away, and ApplyFillet measures both lines from this point.
                        corners.Add((endpoints[i].lineIdx, endpoints[i].end,
                                     endpoints[j].lineIdx, endpoints[j].end,
                                     endpoints[i].pt));
                        cornerUsed.Add(i); cornerUsed.Add(j);
                        break;
                    }
                }
            }

            int filleted = 0, skipped = 0, tooLarge = 0;

            // Map each line index to its current ElementId; lines replaced by a fillet
            // get their new id so later corners on the same line use the shortened line.
            var idToIdx = lines.Select((l, i) => (i, l.Id)).ToDictionary(x => x.i, x => x.Id);

            // A line with a corner at each end is visited twice. On the second visit its index
            // already points to the shortened replacement. Replacements are built from their far
            // end to the tangent point, so their end numbering can differ, which is why ResolveEnd
            // finds the corner end again.
            foreach (var (aIdx, aEnd, bIdx, bEnd, corner) in corners)
            {
                DetailLine? lnA = doc.GetElement(idToIdx[aIdx]) as DetailLine;
                DetailLine? lnB = doc.GetElement(idToIdx[bIdx]) as DetailLine;
                // The corner is skipped when either stored id no longer resolves to a detail line.
                if (lnA == null || lnB == null) { skipped++; continue; }

                int endA_actual = ResolveEnd(lnA, corner);
                int endB_actual = ResolveEnd(lnB, corner);
                // ResolveEnd returns -1 when neither endpoint is within tolerance of the stored
                // corner.
                if (endA_actual < 0 || endB_actual < 0) { skipped++; continue; }

                if (ApplyFillet(doc, view, lnA, endA_actual, lnB, endB_actual,
                                corner, radiusFt,
                                out DetailLine? newA, out DetailLine? newB,
                                out bool tooLargeFlag))
                {
                    // Regenerate after each fillet
                    try { doc.Regenerate(); }
                    catch { skipped++; continue; }
                    // The regeneration above runs before the next corner reads geometry, so
                    // replaced lines report their new endpoints.
                    filleted++;
                    // Track new line IDs for subsequent corners in this pass
                    if (newA != null) idToIdx[aIdx] = newA.Id;
                    if (newB != null) idToIdx[bIdx] = newB.Id;
                }
                else
                {
                    // A radius that does not fit is counted separately so the report can suggest a
                    // smaller radius; every other refusal counts as skipped.
                    if (tooLargeFlag) tooLarge++;
                    else skipped++;
                }
            }

            return (filleted, skipped, tooLarge);
        }

        /// <summary>
        /// Edit an existing Detail Arc to a new radius.
        ///
        /// Geometry logic:
        ///   - The stub lines touching the arc's endpoints give each line's direction (toward its free end).
        ///   - The corner is reconstructed from the arc's tangent points and radius; if the
        ///     reconstructions from both tangents disagree, the intersection of the two lines is used.
        ///   - newT = newRadius / tan(halfAngle); the edit is skipped when newT does not fit within
        ///     the stub plus the adjoining full line on either side.
        ///   - firstTangent = corner + inwardA * newT
        ///   - secondTangent = corner + inwardB * newT
        ///   - arcCenter = corner + bisector * (newRadius / sin(halfAngle)); the arc mid-point lies
        ///     newRadius from the center toward the corner.
        /// </summary>
        private bool EditOneFillet(Document doc, View view,
            DetailArc arcEl, List<DetailLine> pool, double newRadiusFt,
            out DetailLine? outLA, out DetailLine? outLB,
            StringBuilder? debugLines = null)
        {
            // Outputs are cleared first so that every false return leaves them null.
            outLA = null; outLB = null;
            try
            {
                // Drop lines that are no longer valid (e.g. deleted by an earlier arc edit)
                pool.RemoveAll(l => l == null || !l.IsValidObject);

                // The arc may have been deleted by an earlier edit that consumed a shared line.
                if (!arcEl.IsValidObject) { debugLines?.AppendLine("SKIP: arcEl no longer valid"); return false; }

                Arc? arcCurve = arcEl.GeometryCurve as Arc;
                if (arcCurve == null || !arcCurve.IsBound) { debugLines?.AppendLine("SKIP: arcCurve is null or unbound"); return false; }

                XYZ tA = arcCurve.GetEndPoint(0); // first tangent
                XYZ tB = arcCurve.GetEndPoint(1); // second tangent
                // The first tangent's Z is reused for every rebuilt point; all directions are
                // computed in XY only.
                double Z = tA.Z;
                debugLines?.AppendLine($"Arc radius={arcCurve.Radius * 304.8:F1}mm  tA=({tA.X * 304.8:F0},{tA.Y * 304.8:F0})  tB=({tB.X * 304.8:F0},{tB.Y * 304.8:F0})");

                // Find stubs and compute CORNER from actual geometry
                DetailLine? stubA = FindStubLine(pool, tA);
                // Each tangent point is matched to the pool line with the nearest endpoint within
                // 20 mm. The pool already reflects earlier arc edits in this pass.
                DetailLine? stubB = FindStubLine(pool, tB);
                if (stubA == null) { debugLines?.AppendLine("SKIP: stubA not found"); return false; }
                if (stubB == null) { debugLines?.AppendLine("SKIP: stubB not found"); return false; }

                // The free end is the stub's endpoint away from the arc, that is, the end not
                // touching the tangent point.
                XYZ freeA = GetFreeEnd(stubA, tA);
                XYZ freeB = GetFreeEnd(stubB, tB);
                if (freeA == null || freeB == null) { debugLines?.AppendLine("SKIP: freeA/freeB null"); return false; }

                // Unit directions from each tangent point along its stub, pointing away from the
                // corner.
                XYZ unitAtoFree = new XYZ(freeA.X - tA.X, freeA.Y - tA.Y, 0.0).Normalize();
                XYZ unitBtoFree = new XYZ(freeB.X - tB.X, freeB.Y - tB.Y, 0.0).Normalize();

                // Angle between the two lines (set here — needed to compute corner)
                double dotLines = unitAtoFree.DotProduct(unitBtoFree);
                // The clamp keeps rounding error from pushing the dot product outside Acos's
                // domain. For a 90° corner, dot = 0 and halfAngle = π/4, so tanHalf = 1.
                double halfAngle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dotLines))) / 2.0;
                // Directions that nearly coincide give a half angle near zero, where the tangent
                // distance R/tan(half) would blow up.
                if (halfAngle < 1e-4 || halfAngle > Math.PI - 1e-4) { debugLines?.AppendLine($"SKIP: bad angle half={halfAngle:F4}"); return false; }
                double tanHalf = Math.Tan(halfAngle);
                if (Math.Abs(tanHalf) < 1e-9) { debugLines?.AppendLine("SKIP: tanHalf~0"); return false; }

                // T for reconstructing CORNER from arc's own tangents
                double reconT = arcCurve.Radius / tanHalf;
                // The corner is found by stepping back from each tangent point by the old arc's
                // tangent length R/tan(half). At 90° with R = 50 mm, that is 50 mm from each
                // tangent point.
                XYZ corner = new XYZ(tA.X - unitAtoFree.X * reconT, tA.Y - unitAtoFree.Y * reconT, Z);
                XYZ cornerFromB = new XYZ(tB.X - unitBtoFree.X * reconT, tB.Y - unitBtoFree.Y * reconT, Z);

                // Sanity: the corner reconstructed from each tangent must agree within 1mm
                double sanity = corner.DistanceTo(cornerFromB);
                // The two reconstructions disagree when the stubs are not exactly tangent to the
                // arc. In that case the corner is taken as the intersection of the two stub lines
                // through their free ends.
                if (sanity > (1.0 / 304.8))
                {
                    XYZ? corner2 = LineLineIntersect2D(freeA, unitAtoFree, freeB, unitBtoFree, Z);
                    if (corner2 == null) { debugLines?.AppendLine("SKIP: lines parallel, no intersection"); return false; }
                    corner = corner2;
                }
                debugLines?.AppendLine($"corner=({corner.X * 304.8:F0},{corner.Y * 304.8:F0})  sanity={sanity * 304.8:F2}mm");

                // The tangent length for the target radius, measured from the corner. At 90° with
                // 100 mm, each new tangent point lies 100 mm along each line.
                double newT = newRadiusFt / tanHalf;
                // Straight length available from the corner within each stub: the stub's own
                // length plus the old tangent distance.
                double distCornerToA = corner.DistanceTo(new XYZ(freeA.X, freeA.Y, Z));
                double distCornerToB = corner.DistanceTo(new XYZ(freeB.X, freeB.Y, Z));

                DetailLine? fullLineA = FindFullLine(pool, new XYZ(freeA.X, freeA.Y, Z), stubA.Id);
                DetailLine? fullLineB = FindFullLine(pool, new XYZ(freeB.X, freeB.Y, Z), stubB.Id);
                // A line attached at the free end counts only when it carries on straight. A line
                // that turns there, such as the next side of a rectangle, is dropped and adds no
                // length.
                if (fullLineA != null && !ContinuesStub(fullLineA, freeA, unitAtoFree)) fullLineA = null;
                if (fullLineB != null && !ContinuesStub(fullLineB, freeB, unitBtoFree)) fullLineB = null;
                double fullLenA = fullLineA != null ? fullLineA.GeometryCurve.Length : 0.0;
                double fullLenB = fullLineB != null ? fullLineB.GeometryCurve.Length : 0.0;
                // When no continuing line exists, lenA equals the stub reach alone, so the new
                // tangent can never land beyond the stub.
                double lenA = distCornerToA + fullLenA;
                double lenB = distCornerToB + fullLenB;

                debugLines?.AppendLine($"newT={newT * 304.8:F1}mm  stubA={distCornerToA * 304.8:F1}mm+fullA={fullLenA * 304.8:F1}mm=lenA={lenA * 304.8:F1}mm  stubB={distCornerToB * 304.8:F1}mm+fullB={fullLenB * 304.8:F1}mm=lenB={lenB * 304.8:F1}mm");

                // The 1e-6 ft margin rejects a tangent that would land exactly on the far end,
                // which would leave a zero-length segment.
                if (newT >= lenA - 1e-6 || newT >= lenB - 1e-6)
                {
                    debugLines?.AppendLine($"SKIP: newT={newT * 304.8:F1}mm too large for lenA={lenA * 304.8:F1}mm / lenB={lenB * 304.8:F1}mm");
                    return false;
                }

                // New tangent points
                XYZ newFirstTangent = new XYZ(corner.X + unitAtoFree.X * newT, corner.Y + unitAtoFree.Y * newT, Z);
                // Both new tangent points lie newT from the corner along their lines, so they stay
                // tangent to a circle of the new radius.
                XYZ newSecondTangent = new XYZ(corner.X + unitBtoFree.X * newT, corner.Y + unitBtoFree.Y * newT, Z);

                // Arc mid-point
                XYZ bisector = new XYZ(unitAtoFree.X + unitBtoFree.X, unitAtoFree.Y + unitBtoFree.Y, 0.0).Normalize();
                // The center sits R/sin(half) from the corner along the bisector. At 90° with 100
                // mm, that is 141.4 mm. The mid-point, R back toward the corner, is therefore 41.4
                // mm from it.
                double arcCenterDist = newRadiusFt / Math.Sin(halfAngle);
                XYZ arcCenter = new XYZ(corner.X + bisector.X * arcCenterDist, corner.Y + bisector.Y * arcCenterDist, Z);
                XYZ insideDir = new XYZ(corner.X - arcCenter.X, corner.Y - arcCenter.Y, 0.0).Normalize();
                XYZ arcMid = new XYZ(arcCenter.X + insideDir.X * newRadiusFt,
                                     arcCenter.Y + insideDir.Y * newRadiusFt, Z);

                debugLines?.AppendLine($"center=({arcCenter.X * 304.8:F0},{arcCenter.Y * 304.8:F0})  newTA=({newFirstTangent.X * 304.8:F0},{newFirstTangent.Y * 304.8:F0})  newTB=({newSecondTangent.X * 304.8:F0},{newSecondTangent.Y * 304.8:F0})  |c-newTA|={arcCenter.DistanceTo(newFirstTangent) * 304.8:F1}mm  |c-newTB|={arcCenter.DistanceTo(newSecondTangent) * 304.8:F1}mm");
                debugLines?.AppendLine($"freeA=({freeA.X * 304.8:F0},{freeA.Y * 304.8:F0})  freeB=({freeB.X * 304.8:F0},{freeB.Y * 304.8:F0})  arcMid=({arcMid.X * 304.8:F0},{arcMid.Y * 304.8:F0})");

                // Create new arc
                Arc? newArc;
                // Arc.Create takes two end points and a point on the arc; the mid-point fixes
                // which side the arc bulges toward.
                try { newArc = Arc.Create(newFirstTangent, newSecondTangent, arcMid); }
                catch (Exception arcEx) { debugLines?.AppendLine("SKIP: Arc.Create threw: " + arcEx.Message); return false; }
                if (newArc == null || newArc.Length < 1e-9) { debugLines?.AppendLine("SKIP: newArc null or zero-length"); return false; }
                debugLines?.AppendLine($"newArc: center=({newArc.Center.X * 304.8:F0},{newArc.Center.Y * 304.8:F0})  radius={newArc.Radius * 304.8:F1}mm  p0=({newArc.GetEndPoint(0).X * 304.8:F0},{newArc.GetEndPoint(0).Y * 304.8:F0})  p1=({newArc.GetEndPoint(1).X * 304.8:F0},{newArc.GetEndPoint(1).Y * 304.8:F0})");

                // Create new stubs
                ElementId? styleId = arcEl.LineStyle?.Id;
                // The new stubs take the arc's style, even if the old stubs had a different one.
                GraphicsStyle? style = (styleId != null && styleId != ElementId.InvalidElementId)
                    ? doc.GetElement(styleId) as GraphicsStyle : null;

                XYZ stubFreeA = new XYZ(freeA.X, freeA.Y, Z);
                XYZ stubFreeB = new XYZ(freeB.X, freeB.Y, Z);

                // True when the new tangent lies beyond the stub, on the adjoining full line
                bool stubAHasEnd = newT > distCornerToA + 1e-6;
                bool stubBHasEnd = newT > distCornerToB + 1e-6;
                // By default each new segment starts at the old stub's free end, so a continuing
                // full line is kept and the new segment meets it where the old stub did.
                XYZ newStubAEnd = stubFreeA;
                XYZ newStubBEnd = stubFreeB;
                // In that case the new segment runs from the far end of the full line to the new tangent.
                if (stubAHasEnd && fullLineA != null)
                {
                    // Because of the fit check, newT can pass the stub only when a continuing full
                    // line was counted, so the new segment spans that line's far end instead and
                    // absorbs it.
                    XYZ liveFreeA = GetFreeEnd(fullLineA, stubFreeA);
                    newStubAEnd = new XYZ(liveFreeA.X, liveFreeA.Y, Z);
                }
                if (stubBHasEnd && fullLineB != null)
                {
                    XYZ liveFreeB = GetFreeEnd(fullLineB, stubFreeB);
                    newStubBEnd = new XYZ(liveFreeB.X, liveFreeB.Y, Z);
                }
                // Each new segment must be at least 1 mm long. For example, a new tangent 0.4 mm
                // from the free end is refused.
                if (newStubAEnd.DistanceTo(newFirstTangent) < (1.0 / 304.8))
                {
                    debugLines?.AppendLine($"SKIP: segA too short {newStubAEnd.DistanceTo(newFirstTangent) * 304.8:F2}mm");
                    return false;
                }
                if (newStubBEnd.DistanceTo(newSecondTangent) < (1.0 / 304.8))
                {
                    debugLines?.AppendLine($"SKIP: segB too short {newStubBEnd.DistanceTo(newSecondTangent) * 304.8:F2}mm");
                    return false;
                }

                Line newSA;
                Line newSB;
                try
                {
                    newSA = Line.CreateBound(newStubAEnd, newFirstTangent);
                    newSB = Line.CreateBound(newStubBEnd, newSecondTangent);
                }
                catch (Exception lineEx)
                {
                    debugLines?.AppendLine("SKIP: Line.CreateBound threw: " + lineEx.Message);
                    return false;
                }

                // All three curves are created before anything old is deleted, so a failure can be
                // undone without touching the existing fillet.
                DetailLine? lA = doc.Create.NewDetailCurve(view, newSA) as DetailLine;
                DetailLine? lB = doc.Create.NewDetailCurve(view, newSB) as DetailLine;
                DetailCurve? aC = doc.Create.NewDetailCurve(view, newArc);
                // If any creation fails, the partial results are removed and the old arc and stubs
                // stay as they were.
                if (lA == null || lB == null || aC == null)
                {
                    if (lA != null) try { doc.Delete(lA.Id); } catch { }
                    if (lB != null) try { doc.Delete(lB.Id); } catch { }
                    if (aC != null) try { doc.Delete(aC.Id); } catch { }
                    debugLines?.AppendLine("SKIP: NewDetailCurve returned null");
                    return false;
                }

                // Only set LineStyle if we actually resolved one; otherwise keep
                // whatever style the new curves were created with.
                if (style != null)
                {
                    lA.LineStyle = style;
                    lB.LineStyle = style;
                    aC.LineStyle = style;
                }

                // Capture IDs BEFORE deletion
                ElementId arcId = arcEl.Id;
                ElementId stubAId = stubA.Id;
                ElementId stubBId = stubB.Id;
                ElementId? fullAId = fullLineA?.Id;
                ElementId? fullBId = fullLineB?.Id;

                // Delete the old arc, then the old stubs
                try { doc.Delete(arcId); }
                catch (Exception delEx) { debugLines?.AppendLine("WARN: delete arc failed: " + delEx.Message); }

                // IsValidObject turns false once an element has been deleted, so an element
                // already removed earlier in this call, such as one line returned for both
                // tangents, is not deleted again.
                if (stubA.IsValidObject)
                {
                    try { doc.Delete(stubAId); }
                    catch (Exception de) { debugLines?.AppendLine("WARN: delete stubA failed: " + de.Message); }
                }
                if (stubB.IsValidObject)
                {
                    try { doc.Delete(stubBId); }
                    catch (Exception de) { debugLines?.AppendLine("WARN: delete stubB failed: " + de.Message); }
                }
                // A full line is deleted only when the new segment absorbed it; otherwise it stays
                // as the continuation.
                if (stubAHasEnd && fullLineA != null && fullLineA.IsValidObject)
                {
                    try { doc.Delete(fullAId); }
                    catch (Exception de) { debugLines?.AppendLine("WARN: delete fullA failed: " + de.Message); }
                    pool.Remove(fullLineA);
                }
                if (stubBHasEnd && fullLineB != null && fullLineB.IsValidObject)
                {
                    try { doc.Delete(fullBId); }
                    catch (Exception de) { debugLines?.AppendLine("WARN: delete fullB failed: " + de.Message); }
                    pool.Remove(fullLineB);
                }

                // Replaced lines leave the pool and the new stubs join it, so later arcs that
                // share these lines find the current geometry.
                pool.Remove(stubA);
                pool.Remove(stubB);
                pool.Add(lA);
                pool.Add(lB);

                // The caller forwards these stubs to pass 2.
                outLA = lA; outLB = lB;
                return true;
            }
            catch (Exception ex)
            {
                // Only the first stack frame is recorded. Changes made before the exception stay
                // in the transaction.
                debugLines?.AppendLine("SKIP: exception: " + ex.GetType().Name + ": " + ex.Message);
                debugLines?.AppendLine("  at: " + ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
                outLA = null; outLB = null;
                return false;
            }
        }

        // Returns the detail line in pool whose endpoint is closest to pt,
        // or null if none is within CORNER_TOL_FT.
        private DetailLine? FindStubLine(List<DetailLine> pool, XYZ pt, ElementId? excludeId = null)
        {
            // Ties keep the first pool line, because a line replaces the best match only when
            // strictly closer.
            DetailLine? best = null;
            double minDist = double.MaxValue;
            foreach (DetailLine l in pool)
            {
                if (excludeId != null && l.Id == excludeId) continue;
                if (!l.IsValidObject) continue;
                Curve? c = l.GeometryCurve;
                if (c == null) continue;
                double d = Math.Min(c.GetEndPoint(0).DistanceTo(pt), c.GetEndPoint(1).DistanceTo(pt));
                if (d <= CORNER_TOL_FT && d < minDist) { minDist = d; best = l; }
            }
            return best;
        }

        // Finds the full line that connects to a stub at the given free end point.
        private DetailLine? FindFullLine(List<DetailLine> pool, XYZ stubFreeEnd, ElementId stubId)
        {
            DetailLine? best = null;
            double minDist = double.MaxValue;
            foreach (DetailLine l in pool)
            {
                // The stub itself is excluded, since its own free end would otherwise match at
                // zero distance.
                if (l.Id == stubId) continue;
                if (!l.IsValidObject) continue;
                Curve? c = l.GeometryCurve;
                if (c == null) continue;
                double d = Math.Min(c.GetEndPoint(0).DistanceTo(stubFreeEnd), c.GetEndPoint(1).DistanceTo(stubFreeEnd));
                if (d <= CORNER_TOL_FT && d < minDist) { minDist = d; best = l; }
            }
            return best;
        }

        // True when the line carries on straight past the stub's free end, in the stub's direction.
        private static bool ContinuesStub(DetailLine line, XYZ stubFreeEnd, XYZ dir)
        {
            // The far end comes from GetFreeEnd relative to the stub's free end. The cross product
            // with the unit direction gives the sideways offset, which must be within 20 mm, and
            // the positive dot product requires the line to go onward rather than back. For
            // example, with dir (1,0) and a far end 2 ft ahead and 0.01 ft aside, the result is
            // true.
            XYZ far = GetFreeEnd(line, stubFreeEnd);
            double dx = far.X - stubFreeEnd.X, dy = far.Y - stubFreeEnd.Y;
            return Math.Abs(dx * dir.Y - dy * dir.X) <= CORNER_TOL_FT && dx * dir.X + dy * dir.Y > 0;
        }

        // Returns the line's endpoint farther from the given touch point.
        private static XYZ GetFreeEnd(DetailLine line, XYZ touchPt)
        {
            Curve c = line.GeometryCurve!;
            XYZ p0 = c.GetEndPoint(0);
            XYZ p1 = c.GetEndPoint(1);
            // When both ends are equally distant, p1 is returned.
            return p0.DistanceTo(touchPt) <= p1.DistanceTo(touchPt) ? p1 : p0;
        }

        // Intersection of two infinite 2D lines in XY plane, result at given z.
        private static XYZ? LineLineIntersect2D(XYZ pA, XYZ dA, XYZ pB, XYZ dB, double z)
        {
            // Solves pA + t·dA = pB + s·dB with Cramer's rule. det is the negated cross product of
            // the directions and is zero for parallel lines, which returns null.
            double det = dA.X * (-dB.Y) - dA.Y * (-dB.X);
            if (Math.Abs(det) < 1e-10) return null;
            double dx = pB.X - pA.X, dy = pB.Y - pA.Y;
            double t = (dx * (-dB.Y) - dy * (-dB.X)) / det;
            return new XYZ(pA.X + dA.X * t, pA.Y + dA.Y * t, z);
        }
        // ── Shared helpers ────────────────────────────────────────────────────

        private static int ResolveEnd(DetailLine line, XYZ corner)
        {
            // Returns the end nearer the corner (0 on a tie), or -1 when neither end is within 20
            // mm.
            Curve c = line.GeometryCurve!;
            double d0 = c.GetEndPoint(0).DistanceTo(corner);
            double d1 = c.GetEndPoint(1).DistanceTo(corner);
            if (Math.Min(d0, d1) > CORNER_TOL_FT) return -1;
            return d0 <= d1 ? 0 : 1;
        }

        /// <summary>
        /// Apply a fillet between lineA (at endA) and lineB (at endB) sharing corner.
        /// Returns true if fillet was created; false with tooLarge=true if radius exceeds
        /// remaining line length; false with tooLarge=false for other geometry failures.
        /// The new lines are returned in newLA/newLB.
        /// </summary>
        private static bool ApplyFillet(Document doc, View view,
            DetailLine lA, int endA, DetailLine lB, int endB,
            XYZ corner, double radiusFt,
            out DetailLine? newLA, out DetailLine? newLB, out bool radiusTooLarge)
        {
            // Outputs are cleared first so every failure path returns them null and not too large.
            newLA = null; newLB = null; radiusTooLarge = false;
            try
            {
                Line? lineA = lA.GeometryCurve as Line;
                Line? lineB = lB.GeometryCurve as Line;
                if (lineA == null || lineB == null) return false;

                double cornerZ = corner.Z;
                // endA is the corner end, so the other endpoint is the far end; both directions
                // point from the corner toward the far ends.
                XYZ vA = (endA == 1 ? lineA.GetEndPoint(0) : lineA.GetEndPoint(1)) - corner;
                XYZ vB = (endB == 1 ? lineB.GetEndPoint(0) : lineB.GetEndPoint(1)) - corner;

                XYZ dA = new XYZ(vA.X, vA.Y, 0).Normalize();
                XYZ dB = new XYZ(vB.X, vB.Y, 0).Normalize();

                // Despite its name, this holds the half angle between the lines. At a 60° angle,
                // half = 30°, so with R = 100 mm, T = 100 / 0.577 = 173.2 mm and the center lies
                // 200 mm from the corner.
                double dot = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dA.DotProduct(dB)))) / 2.0;
                if (dot < 1e-4 || dot > Math.PI - 1e-4) return false;
                double tanHalf = Math.Tan(dot);
                if (Math.Abs(tanHalf) < 1e-9) return false;

                double T = radiusFt / tanHalf;

                // Check T fits on both lines BEFORE creating anything
                XYZ farEndA = endA == 1 ? lineA.GetEndPoint(0) : lineA.GetEndPoint(1);
                XYZ farEndB = endB == 1 ? lineB.GetEndPoint(0) : lineB.GetEndPoint(1);
                double maxT = corner.DistanceTo(farEndA);
                double maxT_B = corner.DistanceTo(farEndB);
                XYZ P1 = new XYZ(corner.X + dA.X * T, corner.Y + dA.Y * T, cornerZ);
                XYZ P2 = new XYZ(corner.X + dB.X * T, corner.Y + dB.Y * T, cornerZ);

                // Nothing has been created yet when this check fails, and radiusTooLarge lets
                // AddNewFillets count it separately from other refusals.
                if (T >= maxT - 1e-6 || T >= maxT_B - 1e-6)
                {
                    radiusTooLarge = true;
                    return false;
                }

                XYZ bisector = new XYZ(dA.X + dB.X, dA.Y + dB.Y, 0).Normalize();
                double centerDist = radiusFt / Math.Sin(dot);
                XYZ arcCenter = new XYZ(
                    corner.X + bisector.X * centerDist,
                    corner.Y + bisector.Y * centerDist, cornerZ);
                XYZ insideDir = new XYZ(corner.X - arcCenter.X, corner.Y - arcCenter.Y, 0).Normalize();
                XYZ arcMidPt = new XYZ(
                    arcCenter.X + insideDir.X * radiusFt,
                    arcCenter.Y + insideDir.Y * radiusFt, cornerZ);

                Arc? ac;
                try { ac = Arc.Create(P1, P2, arcMidPt); }
                catch { return false; }
                if (ac == null || ac.Length < 1e-9) return false;

                ElementId? styleId = lA.LineStyle?.Id;
                GraphicsStyle? style = (styleId != null && styleId != ElementId.InvalidElementId)
                    ? doc.GetElement(styleId) as GraphicsStyle : null;

                XYZ start = new XYZ(
                    endA == 1 ? lineA.GetEndPoint(0).X : lineA.GetEndPoint(1).X,
                    endA == 1 ? lineA.GetEndPoint(0).Y : lineA.GetEndPoint(1).Y, cornerZ);
                XYZ end = new XYZ(
                    endB == 1 ? lineB.GetEndPoint(0).X : lineB.GetEndPoint(1).X,
                    endB == 1 ? lineB.GetEndPoint(0).Y : lineB.GetEndPoint(1).Y, cornerZ);

                // A remaining segment under 1 mm returns false without setting radiusTooLarge, so
                // it is counted as skipped, not as too large.
                if (start.DistanceTo(P1) < (1.0 / 304.8)) { return false; }
                if (end.DistanceTo(P2) < (1.0 / 304.8)) { return false; }

                Line newL_A, newL_B;
                try
                {
                    // New lines run from each far end to its tangent point, flattened to the
                    // corner's Z.
                    newL_A = Line.CreateBound(start, P1);
                    newL_B = Line.CreateBound(end, P2);
                }
                catch { return false; }

                DetailLine? nA = doc.Create.NewDetailCurve(view, newL_A) as DetailLine;
                DetailLine? nB = doc.Create.NewDetailCurve(view, newL_B) as DetailLine;
                DetailCurve? aC = doc.Create.NewDetailCurve(view, ac);
                // If any of the three curves fails to appear, the ones that did are removed, and
                // the original lines are left in place.
                if (nA == null || nB == null || aC == null)
                {
                    if (nA != null) try { doc.Delete(nA.Id); } catch { }
                    if (nB != null) try { doc.Delete(nB.Id); } catch { }
                    if (aC != null) try { doc.Delete(aC.Id); } catch { }
                    return false;
                }

                // Both lines and the arc take lA's style, so lB's own style is replaced.
                if (style != null)
                {
                    nA.LineStyle = style;
                    nB.LineStyle = style;
                    aC.LineStyle = style;
                }

                // The originals are deleted only after all three replacements exist; the caller
                // then remaps the line indices to nA and nB.
                doc.Delete(lA.Id);
                doc.Delete(lB.Id);

                newLA = nA; newLB = nB;
                return true;
            }
            catch { return false; }
        }
    }
}
