/*
 * Splits straight detail lines where they cross other chosen detail lines, leaving a gap of a
 * user-set width around each crossing and optionally drawing short perpendicular ticks at the gap
 * edges. Execute wraps ExecuteCore, which collects the lines, asks for settings, tests every pair
 * with LineIntersect2D and ParameterOnLine to plan cuts, and groups the cuts by target line. In
 * one transaction it then deletes each target and redraws the pieces between gaps. Static fields
 * carry the dialog values from one run to the next.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    /// <summary>
    /// Cuts gaps into detail lines where they cross other selected detail lines.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class LineCutterCommand : IExternalCommand
    {
        /// <summary>
        /// ESC during picking ends as Cancelled; any other exception goes to DrabebexSafe.Fail with
        /// the class name and the message reference.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try { return ExecuteCore(commandData, ref message, elements); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            { return Result.Cancelled; }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        // Session memory
        private static double _lastCuttingWidthMm = 200.0;
        /// <summary>
        /// Values are in millimetres and live in static fields, so they persist between runs for as
        /// long as the class stays loaded; the stick length is the full tick length, which
        /// DrawBreakTick centres on the gap edge (150 gives 75 mm on each side).
        /// </summary>
        private static double _lastStickLengthMm  = 150.0;
        private static bool   _lastAddBreakTicks  = true;

        // -----------------------------------------------------------------
        // Orchestrator
        // -----------------------------------------------------------------
        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            // New segments and ticks are drawn in the active view, not in the view that owns the
            // original line.
            View view = doc.ActiveView;

            List<(DetailLine line, Line geom)> allLines = new List<(DetailLine line, Line geom)>();
            // Ensures each element is used at most once, so a duplicate id cannot produce a
            // zero-length pairing with itself.
            HashSet<ElementId> seenIds = new HashSet<ElementId>();

            // Preselect
            foreach (ElementId id in uidoc.Selection.GetElementIds())
            {
                // Only detail lines whose curve is a straight Line are kept; arcs and other curves
                // are silently ignored.
                if (!(doc.GetElement(id) is DetailLine dl)) continue;
                if (!(dl.GeometryCurve is Line ln)) continue;
                if (!seenIds.Add(id)) continue;
                allLines.Add((dl, ln));
            }

            // With fewer than two usable preselected lines, the preselection is dropped entirely
            // and the user picks the whole set afresh.
            if (allLines.Count < 2)
            {
                allLines.Clear(); seenIds.Clear();
                try
                {
                    // Picked references are still checked below for being straight detail lines,
                    // since the filter's acceptance is not relied on here.
                    IList<Reference> refs = uidoc.Selection.PickObjects(
                        ObjectType.Element, new DetailLineFilter(),
                        "LINE CUTTER — box-select ALL lines (cutter + targets)  →  Finish / Enter  |  ESC to cancel");
                    foreach (Reference r in refs)
                    {
                        if (!seenIds.Add(r.ElementId)) continue;
                        if (!(doc.GetElement(r.ElementId) is DetailLine dl)) continue;
                        if (!(dl.GeometryCurve is Line ln)) continue;
                        allLines.Add((dl, ln));
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            }

            // Reached either after a pick that yielded too few usable lines or when the
            // preselection was discarded and picking found too few.
            if (allLines.Count < 2)
            {
                DrabebexMsg.Task("Line Cutter", "Select at least 2 Detail Lines.");
                return Result.Cancelled;
            }

            LineCutterSettingsDialog settingsDlg = new LineCutterSettingsDialog(
                _lastCuttingWidthMm, _lastStickLengthMm, _lastAddBreakTicks);
            // A closed or cancelled dialog leaves the remembered values unchanged, because they
            // are stored only after OK.
            if (!settingsDlg.ShowDialog().GetValueOrDefault()) return Result.Cancelled;

            _lastCuttingWidthMm = settingsDlg.CuttingWidthMm;
            _lastStickLengthMm  = settingsDlg.StickLengthMm;
            _lastAddBreakTicks  = settingsDlg.AddBreakTicks;

            // Converts millimetres to Revit's internal feet (304.8 mm per foot): a 200 mm width
            // gives a half width of 100 mm, about 0.328 ft.
            double halfWidthFt = _lastCuttingWidthMm / 2.0 / 304.8;
            double stickHalfFt = _lastStickLengthMm / 304.8;

            // Find all intersections
            List<(ElementId targetId, Line cutter, XYZ point)> plannedCuts = new List<(ElementId, Line, XYZ)>();

            // Each unordered pair is tested once because j starts after i; the plan uses the
            // geometry as it is before any line is changed.
            for (int i = 0; i < allLines.Count; i++)
            {
                Line ai = allLines[i].geom;
                XYZ ai0 = ai.GetEndPoint(0);
                XYZ ai1 = ai.GetEndPoint(1);
                double aiLen = ai0.DistanceTo(ai1);

                for (int j = i + 1; j < allLines.Count; j++)
                {
                    Line bj = allLines[j].geom;
                    XYZ bj0 = bj.GetEndPoint(0);
                    XYZ bj1 = bj.GetEndPoint(1);
                    double bjLen = bj0.DistanceTo(bj1);

                    XYZ ip = LineIntersect2D(ai, bj);
                    if (ip == null) continue;

                    double aiT = ParameterOnLine(ai0, ai1, ip);
                    double bjT = ParameterOnLine(bj0, bj1, ip);

                    // The crossing must lie strictly inside both lines; LineIntersect2D works on
                    // infinite lines, so a parameter such as 1.2 (beyond the end) or a touch at an
                    // endpoint is skipped.
                    if (aiT <= 1e-6 || aiT >= 0.999999) continue;
                    if (bjT <= 1e-6 || bjT >= 0.999999) continue;

                    // The SHORTER line is cut by the longer one
                    if (aiLen < bjLen)
                    {
                        // The shorter line of the pair becomes the target; with equal lengths the
                        // else branch makes line j the target. A line can be a target in one pair
                        // and a cutter in another.
                        plannedCuts.Add((allLines[i].line.Id, bj, ip));
                    }
                    else
                    {
                        plannedCuts.Add((allLines[j].line.Id, ai, ip));
                    }
                }
            }

            // Group by targetId
            Dictionary<ElementId, List<(Line cutter, XYZ point)>> targetGroups = 
                new Dictionary<ElementId, List<(Line, XYZ)>>();

            // Collects all crossing points per target so that each target is deleted and rebuilt
            // only once, however many lines cross it.
            foreach (var cutInfo in plannedCuts)
            {
                ElementId tid = cutInfo.targetId;
                if (!targetGroups.ContainsKey(tid))
                {
                    targetGroups[tid] = new List<(Line, XYZ)>();
                }
                targetGroups[tid].Add((cutInfo.cutter, cutInfo.point));
            }

            // Execute cuts
            int cutCount = 0;
            int skipped = 0;

            // All deletions and creations share one transaction, so a failure anywhere rolls back
            // every target.
            using (Transaction tx = new Transaction(doc, $"Line Cutter ({targetGroups.Count} lines, {plannedCuts.Count} cuts)"))
            {
                tx.Start();
                try
                {
                    foreach (var group in targetGroups)
                    {
                        ElementId targetId = group.Key;
                        List<(Line cutter, XYZ point)> cuts = group.Value;

                        // A target that no longer resolves to a straight detail line is counted as
                        // skipped and left untouched.
                        DetailLine target = doc.GetElement(targetId) as DetailLine;
                        if (target == null) { skipped++; continue; }

                        Line tline = target.GeometryCurve as Line;
                        if (tline == null) { skipped++; continue; }

                        XYZ p0 = tline.GetEndPoint(0);
                        XYZ p1 = tline.GetEndPoint(1);
                        double fullLen = p0.DistanceTo(p1);
                        // Direction is flattened to the XY plane and every new point uses the
                        // start point's Z, so all pieces lie at the target's start height.
                        XYZ dir = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0).Normalize();
                        double targetZ = p0.Z;

                        GraphicsStyle targetStyle = null;
                        // The style is read before the target is deleted, so the new pieces can
                        // reuse it.
                        ElementId styleId = target.LineStyle?.Id;
                        if (styleId != null && styleId != ElementId.InvalidElementId)
                        {
                            targetStyle = doc.GetElement(styleId) as GraphicsStyle;
                        }

                        // Sort cut locations
                        List<double> cutLocations = new List<double>();
                        foreach (var cut in cuts)
                        {
                            XYZ ip = cut.point;
                            // Parameters are recomputed against this target's endpoints and sorted
                            // so the gaps come out in order along the line.
                            double t = ParameterOnLine(p0, p1, ip);
                            cutLocations.Add(t);
                        }
                        cutLocations.Sort();

                        // Calculate gaps WITHIN target
                        double gapHalf = (fullLen > 1e-9) ? (halfWidthFt / fullLen) : 0.0;
                        List<(double start, double end)> gaps = new List<(double, double)>();

                        foreach (double ipT in cutLocations)
                        {
                            double gapStart = Math.Max(0.0, ipT - gapHalf);
                            double gapEnd = Math.Min(1.0, ipT + gapHalf);
                            if (gapEnd > gapStart)
                            {
                                gaps.Add((gapStart, gapEnd));
                            }
                        }

                        // Merge overlaps
                        gaps.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                        // Merging needs the gaps sorted by start, because each gap is compared
                        // only with the last merged one; [0.1, 0.2] and [0.15, 0.3] become [0.1,
                        // 0.3], and gaps that just touch are merged too.
                        List<(double start, double end)> merged = new List<(double, double)>();

                        foreach (var gap in gaps)
                        {
                            if (merged.Count > 0 && gap.Item1 <= merged[merged.Count - 1].Item2)
                            {
                                var last = merged[merged.Count - 1];
                                merged[merged.Count - 1] = (last.Item1, Math.Max(last.Item2, gap.Item2));
                            }
                            else
                            {
                                merged.Add(gap);
                            }
                        }

                        // Delete target
                        doc.Delete(target.Id);

                        // Create segments
                        double segStart = 0.0;
                        // segStart holds the parameter where the previous gap ended, starting at 0
                        // for the line's first point.
                        foreach (var gap in merged)
                        {
                            double gapBeginT = gap.Item1;
                            double gapEndT = gap.Item2;

                            // Segment BEFORE gap
                            if ((gapBeginT - segStart) > 1.0 / 304.8 / fullLen)
                            {
                                // A piece is drawn only if it is longer than 1 mm, checked first
                                // in parameter units and again as a real distance, so slivers left
                                // between close gaps are dropped.
                                XYZ segP0 = new XYZ(
                                    p0.X + (p1.X - p0.X) * segStart,
                                    p0.Y + (p1.Y - p0.Y) * segStart,
                                    targetZ);
                                XYZ segP1 = new XYZ(
                                    p0.X + (p1.X - p0.X) * gapBeginT,
                                    p0.Y + (p1.Y - p0.Y) * gapBeginT,
                                    targetZ);
                                if (segP0.DistanceTo(segP1) > 1.0 / 304.8)
                                {
                                    Line segLine = Line.CreateBound(segP0, segP1);
                                    DetailLine newDL = doc.Create.NewDetailCurve(view, segLine) as DetailLine;
                                    if (newDL != null && targetStyle != null)
                                    {
                                        // Without a resolvable style the new line keeps the
                                        // default style that NewDetailCurve gives it.
                                        newDL.LineStyle = targetStyle;
                                    }
                                }
                            }

                            // Break ticks (optional)
                            if (_lastAddBreakTicks)
                            {
                                // Ticks go at both edges of every merged gap, even where the
                                // neighbouring piece was too short to draw; a gap clamped at t = 0
                                // puts a tick on the line's original end.
                                XYZ anchorAtGap = new XYZ(
                                    p0.X + (p1.X - p0.X) * gapBeginT,
                                    p0.Y + (p1.Y - p0.Y) * gapBeginT,
                                    targetZ);
                                XYZ anchorAtGapEnd = new XYZ(
                                    p0.X + (p1.X - p0.X) * gapEndT,
                                    p0.Y + (p1.Y - p0.Y) * gapEndT,
                                    targetZ);

                                DrawBreakTick(doc, view, anchorAtGap, dir, stickHalfFt, targetStyle);
                                DrawBreakTick(doc, view, anchorAtGapEnd, dir, stickHalfFt, targetStyle);
                            }

                            // The next piece starts where this gap ends.
                            segStart = gapEndT;
                        }

                        // Final segment AFTER last gap
                        if ((1.0 - segStart) > 1.0 / 304.8 / fullLen)
                        {
                            // The last piece runs from the end of the final gap to the original
                            // end point.
                            XYZ segP0 = new XYZ(
                                p0.X + (p1.X - p0.X) * segStart,
                                p0.Y + (p1.Y - p0.Y) * segStart,
                                targetZ);
                            XYZ segP1 = new XYZ(p1.X, p1.Y, targetZ);
                            if (segP0.DistanceTo(segP1) > 1.0 / 304.8)
                            {
                                Line segLine = Line.CreateBound(segP0, segP1);
                                DetailLine newDL = doc.Create.NewDetailCurve(view, segLine) as DetailLine;
                                if (newDL != null && targetStyle != null)
                                {
                                    newDL.LineStyle = targetStyle;
                                }
                            }
                        }

                        // Counts rebuilt target lines, not individual cuts.
                        cutCount++;
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception undoes every deletion and creation made so far, then shows the
                    // message and returns Failed.
                    tx.RollBack();
                    DrabebexMsg.Task("Line Cutter", "Error:\n" + ex.Message);
                    return Result.Failed;
                }
            }

            // When no target was rebuilt, for example because no pair crossed, the command reports
            // Cancelled rather than Succeeded.
            if (cutCount <= 0) return Result.Cancelled;
            return Result.Succeeded;
        }

        // -----------------------------------------------------------------
        // Geometry helpers (2D)
        // -----------------------------------------------------------------
        private static XYZ LineIntersect2D(Line a, Line b, double angleTolDeg = 1.0)
        {
            // Works only in XY, ignoring Z, and finds where the two infinite lines meet, not the
            // bounded segments.
            double x1 = a.GetEndPoint(0).X, y1 = a.GetEndPoint(0).Y;
            double x2 = a.GetEndPoint(1).X, y2 = a.GetEndPoint(1).Y;
            double x3 = b.GetEndPoint(0).X, y3 = b.GetEndPoint(0).Y;
            double x4 = b.GetEndPoint(1).X, y4 = b.GetEndPoint(1).Y;

            double dx1 = x2 - x1, dy1 = y2 - y1;
            double dx2 = x4 - x3, dy2 = y4 - y3;
            double len1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
            double len2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
            if (len1 < 1e-12 || len2 < 1e-12) return null;

            // The cross product divided by both lengths is the sine of the angle between the
            // lines; below sin(1°), about 0.0175, they count as parallel and null is returned.
            double cross = dx1 * dy2 - dy1 * dx2;
            double crossAbs = Math.Abs(cross) / (len1 * len2);

            double angleTolRad = angleTolDeg * Math.PI / 180.0;
            double sinTol = Math.Sin(angleTolRad);
            if (crossAbs < sinTol) return null;

            // t is the position along line a measured in multiples of a's length; the point takes
            // a's start Z.
            double t = ((x3 - x1) * dy2 - (y3 - y1) * dx2) / cross;
            return new XYZ(x1 + t * dx1, y1 + t * dy1, a.GetEndPoint(0).Z);
        }

        /// <summary>
        /// Projects p onto the XY direction from a to b: 0 at a, 1 at b, possibly outside that
        /// range. For a = (0,0), b = (10,0), p = (4,3) it gives 40 / 100 = 0.4; a zero-length line
        /// returns 0.
        /// </summary>
        private static double ParameterOnLine(XYZ a, XYZ b, XYZ p)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y;
            double len2 = vx * vx + vy * vy;
            if (len2 < 1e-24) return 0.0;
            return ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2;
        }

        private static void DrawBreakTick(Document doc, View view, XYZ anchor,
            XYZ lineDir, double stickFt, GraphicsStyle style)
        {
            // Rotates the line direction 90 degrees in the XY plane, so the tick is centred on the
            // anchor and runs across the line.
            XYZ perp = new XYZ(-lineDir.Y, lineDir.X, 0);
            double half = stickFt / 2.0;
            double z = anchor.Z;
            XYZ p1 = new XYZ(anchor.X - perp.X * half, anchor.Y - perp.Y * half, z);
            XYZ p2 = new XYZ(anchor.X + perp.X * half, anchor.Y + perp.Y * half, z);

            try
            {
                // Ticks shorter than 1 mm are not drawn, and any error while creating a tick is
                // swallowed so it cannot roll back the whole transaction.
                if (p1.DistanceTo(p2) < 1.0 / 304.8) return;
                Line tickLine = Line.CreateBound(p1, p2);
                DetailLine newDL = doc.Create.NewDetailCurve(view, tickLine) as DetailLine;
                if (newDL != null && style != null)
                {
                    newDL.LineStyle = style;
                }
            }
            catch { }
        }
    }
}
