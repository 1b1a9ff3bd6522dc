/*
 * Runs an interactive loop in Revit that draws connection lines, in the active view, between
 * fixtures, devices or free points that the user picks. Each pass reads its settings from
 * FloatingWindow and picks two ends by element or by point. It turns those into two planar
 * endpoints, p1 and result1, in UCS coordinates, then checks whether view curves already end at
 * either port. From the shape mode and those occupancy flags it picks a drawing routine and runs
 * it in one transaction. ESC at a first pick ends the loop; ESC at a later pick restarts the pair.
 * Any other exception also stops the loop and shows its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace DRABEBEX
{
    public partial class ConnectByBoundaryPanel : System.Windows.Controls.UserControl
    {
        // ── Main action ──────────────────────────────────────────────

        internal void OnPickAndConnect(object sender, RoutedEventArgs e)
        {
            // Loop — after each draw restarts pick so user can draw multiple segments.
            // Exits only when the user presses ESC at either pick step.
            if (_uiapp == null) { SetStatus("Not initialised.", true); return; }
            UIDocument uidoc = _uiapp.ActiveUIDocument;
            if (uidoc == null) { SetStatus("No active document.", true); return; }
            Document doc = uidoc.Document;

            // ── Populate Line Style combo ────
            if (FloatingWindow != null)
            {
                // Lists the document's projection graphics styles whose category's parent is the
                // Lines category, sorted by name, as (name, id) pairs for the line style combo.
                // This runs once per click, before the loop starts.
                var styles = new FilteredElementCollector(doc)
                    .OfClass(typeof(GraphicsStyle))
                    .Cast<GraphicsStyle>()
                    .Where(gs => gs.GraphicsStyleType == GraphicsStyleType.Projection &&
                                 gs.GraphicsStyleCategory?.Parent?.Id ==
                                 new ElementId(BuiltInCategory.OST_Lines))
                    .OrderBy(gs => gs.Name)
                    .Select(gs => (gs.Name, gs.Id));
                // The combo is filled before any drawing so that SelectedLineStyleId, read later
                // in each pass, can point at one of these styles.
                FloatingWindow.SetLineStyles(styles);
            }

            // keepGoing only turns false when a first pick is cancelled or an exception reaches
            // the outer catches. Every other continue restarts the loop with a fresh pair.
            bool keepGoing = true;
            while (keepGoing)
            {
                // An OperationCanceledException not caught by an inner pick handler lands in the
                // outer catch below, which stops the loop and resets the status to Ready. Any
                // other exception also stops the loop and shows its message.
                try
                {
                    // Settings are read again on every pass, so changes made in the floating
                    // window apply to the next pair. With no window, the defaults are Elem↔Elem
                    // (0), connect-based mode (0) and one S-AUTO point.
                    int    connType  = FloatingWindow?.ConnectionType ?? 0;
                    int    connMode  = FloatingWindow?.ConnectionMode ?? 0;
                    int    sAutoPts  = FloatingWindow?.SAutoPoints ?? 1;
                    SetStatus("Pick first fixture/device…", false);
                    FloatingWindow?.SetStatus("Pick first fixture/device…", false);
                    // Every pass starts with these locals reset, so nothing from a previous pair
                    // leaks into its bounding boxes, elements, custom-pin candidates or centers.
                    BoundingBoxXYZ bb1 = null, bb2 = null;
                    Autodesk.Revit.DB.Element elem1 = null, elem2 = null;
                    List<XYZ> candidates1 = null, candidates2 = null;
                    XYZ center1 = null, center2 = null;
                    XYZ p1 = null;

                    View activeView = doc.ActiveView;

                    XYZ result1;

                    // The same snap set is used for every PickPoint call in this pass, including
                    // the S-AUTO direction picks.
                    Autodesk.Revit.UI.Selection.ObjectSnapTypes _snapTypes =
                        Autodesk.Revit.UI.Selection.ObjectSnapTypes.Endpoints
                      | Autodesk.Revit.UI.Selection.ObjectSnapTypes.Midpoints
                      | Autodesk.Revit.UI.Selection.ObjectSnapTypes.Intersections
                      | Autodesk.Revit.UI.Selection.ObjectSnapTypes.Nearest
                      | Autodesk.Revit.UI.Selection.ObjectSnapTypes.Centers;

                    // connType 2 is Pt↔Pt, 1 is Elem→Pt, and any other value falls through to
                    // Elem↔Elem.
                    if (connType == 2)
                    {
                        // ── Pt↔Pt: two arbitrary points ───────────────────
                        XYZ raw1;
                        // ESC on the first point sets keepGoing false, so the continue leaves the
                        // loop.
                        try { raw1 = uidoc.Selection.PickPoint(_snapTypes, "Pt\u2192Pt: Pick first point — ESC to exit"); }
                        catch (OperationCanceledException) { keepGoing = false; continue; }

                        SetStatus("Pick second point…", false);
                        FloatingWindow?.SetStatus("Pick second point…", false);
                        XYZ raw2;
                        // ESC on the second point leaves keepGoing true, so the continue restarts
                        // the pair from the first point.
                        try { raw2 = uidoc.Selection.PickPoint(_snapTypes, "Pt\u2192Pt: Pick second point — ESC to restart"); }
                        catch (OperationCanceledException)
                        {
                            SetStatus("Second pick cancelled — pick first point again.", false);
                            FloatingWindow?.SetStatus("Second pick cancelled.", false);
                            continue;
                        }

                        // Both raw points are put on the first point's Z before ToUCS, and Z is
                        // set back to that value afterwards. This way both ends lie on one plane
                        // whatever the UCS transform does to Z.
                        double ptPlaneZ = raw1.Z;
                        XYZ p1ucs = ToUCS(new XYZ(raw1.X, raw1.Y, ptPlaneZ));
                        XYZ p2ucs = ToUCS(new XYZ(raw2.X, raw2.Y, ptPlaneZ));
                        p1 = new XYZ(p1ucs.X, p1ucs.Y, ptPlaneZ);
                        result1 = new XYZ(p2ucs.X, p2ucs.Y, ptPlaneZ);
                        elem1 = null; elem2 = null;
                    }
                    else if (connType == 1)
                    {
                        // ── Elem→Pt: one element + arbitrary point ────────
                        Reference ref1a;
                        // Elem→Pt ends the loop on ESC at the element pick, just as the Pt↔Pt
                        // first pick does.
                        try { ref1a = uidoc.Selection.PickObject(ObjectType.Element, new FixtureDeviceFilter(), "Elem\u2192Pt: Select fixture/device"); }
                        catch (OperationCanceledException) { keepGoing = false; continue; }

                        elem1 = doc.GetElement(ref1a);
                        bb1 = elem1?.get_BoundingBox(activeView);
                        // Element-size values are taken from the element's bounding box in the
                        // active view. An element with none restarts the pair with an error
                        // status.
                        if (bb1 == null) { SetStatus("Element has no visible geometry.", true); continue; }
                        bb1 = BboxToUCS(bb1);

                        SetStatus("Pick destination point…", false);
                        FloatingWindow?.SetStatus("Pick destination point…", false);
                        XYZ rawPt;
                        try { rawPt = uidoc.Selection.PickPoint(_snapTypes, "Elem\u2192Pt: Pick destination point — ESC to restart"); }
                        catch (OperationCanceledException)
                        {
                            SetStatus("Point pick cancelled — pick element again.", false);
                            FloatingWindow?.SetStatus("Point pick cancelled.", false);
                            continue;
                        }
                        // Both bb1 and the destination point are now in UCS, so every later
                        // comparison between them is made in the same frame.
                        rawPt = ToUCS(rawPt);

                        // The box center gives the plane height planarZ and is the start point in
                        // Plain mode.
                        XYZ elemCenter = (bb1.Min + bb1.Max) * 0.5;
                        double planarZ = elemCenter.Z;

                        if (connMode == 1)
                        {
                            // Plain: element center → destination point (star shape)
                            p1 = new XYZ(elemCenter.X, elemCenter.Y, planarZ);
                        }
                        else if (connMode == 2)
                        {
                            // Custom Pins: per-family stored candidate points
                            BoundingBoxXYZ ptBb = new BoundingBoxXYZ();
                            // The destination point is wrapped in a box 0.01 on each side so that
                            // helpers taking two boxes can treat it as the second element.
                            ptBb.Min = new XYZ(rawPt.X - 0.01, rawPt.Y - 0.01, rawPt.Z - 0.01);
                            ptBb.Max = new XYZ(rawPt.X + 0.01, rawPt.Y + 0.01, rawPt.Z + 0.01);
                            // If PickBestByDirection returns null for the candidate list, the
                            // first candidate is used.
                            var customPts = BuildCandidatePoints(GetFamilyTypeName(elem1), elemCenter, bb1, ptBb, elem1);
                            if (customPts != null && customPts.Count > 0)
                                p1 = PickBestByDirection(customPts, elemCenter, rawPt) ?? customPts[0];
                            else
                            {
                                // Fallback if no pins defined
                                BoundingBoxXYZ ptBb2 = new BoundingBoxXYZ();
                                ptBb2.Min = new XYZ(rawPt.X - 0.01, rawPt.Y - 0.01, rawPt.Z - 0.01);
                                ptBb2.Max = new XYZ(rawPt.X + 0.01, rawPt.Y + 0.01, rawPt.Z + 0.01);
                                // With no custom pins for this family type, the end falls back to
                                // the point on bb1's boundary nearest the tiny destination box,
                                // lifted to the center's Z.
                                GetClosestBoundaryPoints(bb1, ptBb2, out XYZ fb1, out _);
                                p1 = new XYZ(fb1.X, fb1.Y, planarZ);
                            }
                        }
                        else
                        {
                            // Connect-based: raw bbox boundary → nudge toward connector direction
                            BoundingBoxXYZ ptBb = new BoundingBoxXYZ();
                            ptBb.Min = new XYZ(rawPt.X - 0.01, rawPt.Y - 0.01, rawPt.Z - 0.01);
                            ptBb.Max = new XYZ(rawPt.X + 0.01, rawPt.Y + 0.01, rawPt.Z + 0.01);
                            // The nearest boundary point and the destination point are both
                            // flattened to planarZ before being handed to GetConnectorBasedPoint.
                            GetClosestBoundaryPoints(bb1, ptBb, out XYZ rawBP1, out _);
                            XYZ connT1 = new XYZ(rawBP1.X, rawBP1.Y, planarZ);
                            XYZ connO1 = new XYZ(rawPt.X, rawPt.Y, planarZ);
                            p1 = GetConnectorBasedPoint(elem1, bb1, connT1, connO1, planarZ);
                        }

                        // The destination point keeps its picked X and Y but takes p1's height, so
                        // the line stays planar.
                        result1 = new XYZ(rawPt.X, rawPt.Y, p1.Z);
                        elem2 = null;
                    }
                    else
                    {
                        // ── Elem↔Elem: two fixtures/devices (default) ─────

                    Reference ref1;
                    // Elem↔Elem ends the loop on ESC at the first element and restarts the pair on
                    // ESC at the second.
                    try { ref1 = uidoc.Selection.PickObject(ObjectType.Element, new FixtureDeviceFilter(), "Select first fixture/device"); }
                    catch (OperationCanceledException) { keepGoing = false; continue; }

                    elem1 = doc.GetElement(ref1);
                    SetStatus("Pick second fixture/device…", false);
                    FloatingWindow?.SetStatus("Pick second fixture/device…", false);
                    Reference ref2;
                    try { ref2 = uidoc.Selection.PickObject(ObjectType.Element, new FixtureDeviceFilter(), "Select second fixture/device"); }
                    catch (OperationCanceledException)
                    {
                        SetStatus("Second pick cancelled — pick first fixture again.", false);
                        FloatingWindow?.SetStatus("Second pick cancelled — pick first again.", false);
                        continue;
                    }

                    elem2 = doc.GetElement(ref2);
                    // If either reference fails to resolve to an element, the pair restarts with
                    // an error status rather than ending the loop.
                    if (elem1 == null || elem2 == null) { SetStatus("Could not resolve elements.", true); continue; }

                    bb1 = elem1.get_BoundingBox(activeView);
                    bb2 = elem2.get_BoundingBox(activeView);

                    if (bb1 == null || bb2 == null)
                    { SetStatus("Elements have no visible geometry in active view.", true); continue; }

                    // From here on both boxes are in UCS, and every center, side and axis test
                    // below uses these converted boxes.
                    bb1 = BboxToUCS(bb1);
                    bb2 = BboxToUCS(bb2);

                    // Picking the same element twice draws across its own box, from the middle of
                    // its min-X side to the middle of its max-X side, at the box's mid height.
                    if (elem1.Id == elem2.Id)
                    {
                        // Single-element mode: connect middle-left to middle-right of the same element
                        double midY = (bb1.Min.Y + bb1.Max.Y) * 0.5;
                        double midZ = (bb1.Min.Z + bb1.Max.Z) * 0.5;
                        p1      = new XYZ(bb1.Min.X, midY, midZ);
                        result1 = new XYZ(bb1.Max.X, midY, midZ);
                    }
                    else if (connMode == 1)
                    {
                        // Plain: BB center to BB center — clean diagonal with no offset nudging
                        p1      = (bb1.Min + bb1.Max) * 0.5;
                        // Plain mode draws from the center of one box to the center of the other.
                        // Axis snapping further down may still square the line up.
                        result1 = (bb2.Min + bb2.Max) * 0.5;
                    }
                    else if (connMode == 2)
                    {
                        // Custom Pins: snap each end to the nearest family-defined connection point.
                        XYZ c1 = (bb1.Min + bb1.Max) * 0.5;
                        XYZ c2 = (bb2.Min + bb2.Max) * 0.5;
                        // Each element's candidates are built from its own family type name and
                        // center, with the other element's box passed as the target.
                        candidates1 = BuildCandidatePoints(GetFamilyTypeName(elem1), c1, bb1, bb2, elem1);
                        candidates2 = BuildCandidatePoints(GetFamilyTypeName(elem2), c2, bb2, bb1, elem2);
                        // Keep centers for direction-based picking in snap step
                        center1 = c1;
                        center2 = c2;
                        double cdX = c2.X - c1.X, cdY = c2.Y - c1.Y;
                        double cAbsX = Math.Abs(cdX), cAbsY = Math.Abs(cdY);

                        // Two centers count as aligned when the smaller offset is under the larger
                        // of this fixed tolerance and 5% of the larger offset. For example, with
                        // dx 10 and dy 0.3, the limit is 0.5, so the pair counts as aligned on X.
                        const double alignCustom = 0.016404199475065617;
                        if (cAbsY < Math.Max(alignCustom, cAbsX * 0.05) ||
                            cAbsX < Math.Max(alignCustom, cAbsY * 0.05))
                        {
                            // Panels are aligned on one axis — find the perfectly opposite pair
                            // (both ports on the same horizontal or vertical line between centers)
                            var (srcAlign, tgtAlign) = PickBestPair(candidates1, candidates2);
                            // PickBestPair chooses both ports together for aligned elements,
                            // instead of choosing each end on its own.
                            p1      = srcAlign;
                            result1 = tgtAlign;
                        }
                        else
                        {
                            // Panels are offset — pick each port in the direction of the other panel
                            XYZ srcDir;
                            XYZ tgtDir;
                            // When X dominates, the source port is chosen facing toward the target
                            // along X, and the target port facing back toward the source along Y.
                            // When Y dominates, the roles swap. Math.Sign of a zero difference
                            // gives a zero axis.
                            if (cAbsX >= cAbsY)
                            {
                                srcDir = new XYZ(Math.Sign(cdX), 0.0, 0.0);   // primarily horizontal
                                tgtDir = new XYZ(0.0, Math.Sign(-cdY), 0.0);
                            }
                            else
                            {
                                srcDir = new XYZ(0.0, Math.Sign(cdY), 0.0);   // primarily vertical
                                tgtDir = new XYZ(Math.Sign(-cdX), 0.0, 0.0);
                            }
                            // PickBestByDirection is given a probe point one unit from the center
                            // in the chosen direction, so the direction alone drives the choice.
                            var bestSrc = PickBestByDirection(candidates1, c1, new XYZ(c1.X + srcDir.X, c1.Y + srcDir.Y, c1.Z));
                            // If no candidate is returned, that end falls back to its side of the
                            // closest pair of boundary points between the two boxes.
                            if (bestSrc == null) { GetClosestBoundaryPoints(bb1, bb2, out bestSrc, out _); }
                            p1 = bestSrc;

                            var bestTgt = PickBestByDirection(candidates2, c2, new XYZ(c2.X + tgtDir.X, c2.Y + tgtDir.Y, c2.Z));
                            if (bestTgt == null) { GetClosestBoundaryPoints(bb1, bb2, out _, out bestTgt); }
                            result1 = bestTgt;
                        }
                    }
                    else
                    {
                        // Connect-based: snap to nearest bbox points then nudge toward connector direction
                        GetClosestBoundaryPoints(bb1, bb2, out XYZ rawP1, out XYZ rawResult1);
                        XYZ center1a = (bb1.Min + bb1.Max) * 0.5;
                        XYZ center2a = (bb2.Min + bb2.Max) * 0.5;
                        // Both ends use the first boundary point's Z. Each end is nudged by
                        // GetConnectorBasedPoint toward the other element's center.
                        double planarZ = rawP1.Z;
                        // Nudge boundary points toward the nearest connector
                        p1      = GetConnectorBasedPoint(elem1, bb1, rawP1,      center2a, planarZ);
                        result1 = GetConnectorBasedPoint(elem2, bb2, rawResult1, center1a, planarZ);
                    }
                    }   // end else (Elem↔Elem)

                    // Planar Alignment — flatten both points to the same Z
                    double flatZ = p1.Z;
                    // Every connection type meets here. Both ends are forced onto p1's Z before
                    // the axis checks and routing.
                    p1      = new XYZ(p1.X,      p1.Y,      flatZ);
                    result1 = new XYZ(result1.X, result1.Y, flatZ);

                    // Axis-align non-Custom mode (custom handles axis snapping itself)
                    if (connMode != 2)
                    {
                        // Axis snapping is skipped for Custom Pins because that mode already chose
                        // its ports by axis.
                        const double alignTol = 0.016404199475065617;
                        double absX, absY;
                        // The offsets come from the two box centers for Elem↔Elem, from bb1's
                        // center to the point for Elem→Pt, and from the two points for Pt↔Pt.
                        if (bb1 != null && bb2 != null)
                        {
                            XYZ axC1 = (bb1.Min + bb1.Max) * 0.5;
                            XYZ axC2 = (bb2.Min + bb2.Max) * 0.5;
                            absX = Math.Abs(axC2.X - axC1.X);
                            absY = Math.Abs(axC2.Y - axC1.Y);
                        }
                        else if (bb1 != null)
                        {
                            XYZ axC1 = (bb1.Min + bb1.Max) * 0.5;
                            absX = Math.Abs(result1.X - axC1.X);
                            absY = Math.Abs(result1.Y - axC1.Y);
                        }
                        else
                        {
                            absX = Math.Abs(result1.X - p1.X);
                            absY = Math.Abs(result1.Y - p1.Y);
                        }
                        // For example, offsets dx 2 and dy 0.05 give relTol = max(tol, 0.1) = 0.1.
                        // dy is below that while dx is above tol, so result1 takes p1's Y and the
                        // line becomes horizontal.
                        double relTol = Math.Max(alignTol, Math.Max(absX, absY) * 0.05);
                        if (absY < relTol && absX > alignTol)
                            result1 = new XYZ(result1.X, p1.Y, flatZ);
                        else if (absX < relTol && absY > alignTol)
                            result1 = new XYZ(p1.X, result1.Y, flatZ);
                        else
                        {
                            // When the center offsets are not near an axis, the endpoints
                            // themselves are still squared if one of their deltas is under the
                            // fixed tolerance alone.
                            double ptAbsX = Math.Abs(result1.X - p1.X);
                            double ptAbsY = Math.Abs(result1.Y - p1.Y);
                            if (ptAbsY < alignTol && ptAbsX > alignTol)
                                result1 = new XYZ(result1.X, p1.Y, flatZ);
                            else if (ptAbsX < alignTol && ptAbsY > alignTol)
                                result1 = new XYZ(p1.X, result1.Y, flatZ);
                        }
                    }

                    // Near-identical ends restart the pair with an error instead of ending the
                    // loop.
                    if (p1.DistanceTo(result1) < 1e-6)
                    { SetStatus("Elements overlap — cannot draw line.", true); continue; }

                    // ── 6-shape routing ─────────────────────────────────
                    double radius1Mm = FloatingWindow?.Radius1Mm ?? 0;
                    // These routing settings default to zero when there is no window, and shape
                    // mode 0 falls through to the automatic dispatch.
                    double diagMm    = FloatingWindow?.DiagMm    ?? 0;
                    double radius2Mm = FloatingWindow?.Radius2Mm ?? 0;
                    int    shapeMode = FloatingWindow?.ShapeMode ?? 0;

                    // Manual 1/2-point selection for Direction Only.
                    XYZ sautoA = null;   // L-corner-direction pick (UCS)
                    XYZ sautoB = null;   // 2nd point pick — only used when sAutoPts == 2
                    bool? sautoHFirst = null;  // captured by the 1-point decision (used by end-adjust)
                    // Shape 5 (S-AUTO) asks for one or two extra points. These only steer the
                    // direction of the corners and are never line vertices themselves.
                    if (shapeMode == 5)
                    {
                        try
                        {
                            string prompt1 = sAutoPts == 1
                                ? "S-AUTO: Pick a point to set the L-corner DIRECTION — ESC to restart"
                                : "S-AUTO: Pick 1st point = L direction on the P1 side — ESC to restart";
                            SetStatus(prompt1, false);
                            FloatingWindow?.SetStatus(prompt1, false);
                            XYZ rawA = uidoc.Selection.PickPoint(_snapTypes, prompt1);
                            // Each direction pick is put on p1's Z before and after ToUCS, so it
                            // compares in 2D with the UCS endpoints.
                            XYZ ptA = ToUCS(new XYZ(rawA.X, rawA.Y, p1.Z));
                            sautoA = new XYZ(ptA.X, ptA.Y, p1.Z);
                            if (sAutoPts == 2)
                            {
                                string prompt2 = "S-AUTO: Pick 2nd point = L direction on the P2 side — ESC to restart";
                                SetStatus(prompt2, false);
                                FloatingWindow?.SetStatus(prompt2, false);
                                XYZ rawB = uidoc.Selection.PickPoint(_snapTypes, prompt2);
                                XYZ ptB = ToUCS(new XYZ(rawB.X, rawB.Y, p1.Z));
                                sautoB = new XYZ(ptB.X, ptB.Y, p1.Z);
                            }

                            // ── S-AUTO point-pick DIAGNOSTIC ─────────────
                            WiringDiagLog($"  [S-AUTO] points selected = {sAutoPts} | connType={connType} connMode={connMode} UcsActive={UcsActive}");
                            // The diagnostic log records the picks in both world and UCS form,
                            // which lets a wrong corner choice be traced.
                            WiringDiagLog($"  [S-AUTO] p1 (UCS) = ({p1.X:F6}, {p1.Y:F6}) | p2 (UCS) = ({result1.X:F6}, {result1.Y:F6})");
                            WiringDiagLog($"  [S-AUTO] pointA world = ({rawA.X:F6}, {rawA.Y:F6}) | UCS = ({sautoA.X:F6}, {sautoA.Y:F6})");
                            if (sautoB != null)
                                WiringDiagLog($"  [S-AUTO] pointB world = ({sautoB2World(sautoB).X:F6}, {sautoB2World(sautoB).Y:F6}) | UCS = ({sautoB.X:F6}, {sautoB.Y:F6})");
                        }
                        catch (OperationCanceledException)
                        {
                            // ESC during an S-AUTO pick restarts the whole pair; the loop is not
                            // stopped.
                            WiringDiagLog(@"  [S-AUTO] point pick CANCELLED (ESC) → restart pair");
                            SetStatus("S-AUTO point pick cancelled — pick again.", false);
                            FloatingWindow?.SetStatus("S-AUTO point pick cancelled.", false);
                            continue;   // re-pick this pair
                        }
                    }

                    // ── S-AUTO 2-POINT: the first point belongs to the P1 side —
                    //    swap when the picks lie closer the other way round.
                    if (shapeMode == 5 && sAutoPts == 2 && sautoA != null && sautoB != null)
                    {
                        // The box centers are used when set (Custom Pins Elem↔Elem), and the
                        // endpoints otherwise. If A is nearer P2 and B nearer P1, then dB < dA and
                        // the picks swap, so A always belongs to P1's side.
                        XYZ snapP1n = center1 ?? p1, snapP2n = center2 ?? result1;
                        double dA = Dist2D(sautoA, snapP1n) + Dist2D(sautoB, snapP2n);
                        double dB = Dist2D(sautoA, snapP2n) + Dist2D(sautoB, snapP1n);
                        if (dB < dA) { var tmp = sautoA; sautoA = sautoB; sautoB = tmp;
                            WiringDiagLog(@"  [S-AUTO] 2 points swapped (nearest-to-P1 pick = L on P1 side)"); }
                    }

                    // Custom Pins: re-pick the line's endpoints ON the L-corner's two sides.
                    if (connMode == 2 && shapeMode == 5 && sautoA != null
                        && candidates1 != null && candidates2 != null
                        && center1 != null && center2 != null
                        && elem1 != null && elem2 != null
                        && elem1.Id != elem2.Id)
                    {
                        // This runs only for Custom Pins with two different elements and S-AUTO.
                        // It chooses new ports so each end leaves on the side of the L-corner that
                        // the picks point to.
                        XYZ a1 = center1, a2 = center2;
                        // A tie counts as positive, so two centers sharing X give sgnX = 1.
                        double sgnX = a2.X >= a1.X ? 1.0 : -1.0;
                        double sgnY = a2.Y >= a1.Y ? 1.0 : -1.0;
                        bool firstH, lastH;
                        // With one point, the first leg is horizontal when A is at least as close
                        // to corner (a2.X, a1.Y) as to (a1.X, a2.Y). The last leg then takes the
                        // other axis.
                        if (sAutoPts == 1)
                        {
                            // Straight distance to each corner candidate
                            firstH = Dist2D(sautoA,
                                        new XYZ(a2.X, a1.Y, p1.Z)) <=
                                     Dist2D(sautoA,
                                        new XYZ(a1.X, a2.Y, p1.Z));
                            lastH = !firstH;
                        }
                        else
                        {
                            // With two points, the corners are measured at the midpoint between
                            // the centers. A decides the first leg's axis and B decides the last
                            // leg's axis on their own, and a missing B makes the last leg
                            // horizontal.
                            XYZ cornerH2 = new XYZ((a1.X + a2.X) * 0.5,
                                                   (a1.Y + a2.Y) * 0.5, p1.Z);
                            firstH = Dist2D(sautoA, new XYZ(cornerH2.X, a1.Y, p1.Z)) <=
                                     Dist2D(sautoA, new XYZ(a1.X, cornerH2.Y, p1.Z));
                            lastH  = !(sautoB != null
                                       && Dist2D(sautoB, new XYZ(a2.X, cornerH2.Y, p1.Z)) <=
                                          Dist2D(sautoB, new XYZ(cornerH2.X, a2.Y, p1.Z)));
                        }

                        // aH points from element 1 toward element 2 along the first-leg axis, and
                        // aV points from element 2 back toward element 1 along the last-leg axis.
                        XYZ aH = firstH ? new XYZ(sgnX, 0, 0)  : new XYZ(0, sgnY, 0);
                        XYZ aV = lastH  ? new XYZ(-sgnX, 0, 0) : new XYZ(0, -sgnY, 0);

                        XYZ nP1 = PickBestByDirection(candidates1, a1,
                                    new XYZ(a1.X + aH.X, a1.Y + aH.Y, a1.Z));
                        XYZ nP2 = PickBestByDirection(candidates2, a2,
                                    new XYZ(a2.X + aV.X, a2.Y + aV.Y, a2.Z));
                        // A null result keeps the port chosen earlier. The new ports take p1's Z
                        // so the pair stays planar.
                        if (nP1 != null) p1      = new XYZ(nP1.X, nP1.Y, p1.Z);
                        if (nP2 != null) result1 = new XYZ(nP2.X, nP2.Y, p1.Z);
                        WiringDiagLog($"  [S-AUTO] re-picked ports | firstH={firstH} lastH={lastH} | p1=({p1.X:F6},{p1.Y:F6}) p2=({result1.X:F6},{result1.Y:F6})");
                    }

                    // Resolve selected line style
                    GraphicsStyle selectedStyle = null;
                    // When no style is selected, selectedStyle stays null and the null is passed
                    // to every drawing call.
                    var selId = FloatingWindow?.SelectedLineStyleId ?? ElementId.InvalidElementId;
                    if (selId != ElementId.InvalidElementId)
                        selectedStyle = doc.GetElement(selId) as GraphicsStyle;

                    // ── DIAGNOSTIC: Custom Pins candidate snap audit ─────
                    if (connMode == 2)
                    {
                        // The Custom Pins audit only writes to the log, recording each element's
                        // family type, rotation, stored offsets and world candidates next to the
                        // chosen ends.
                        if (elem1 != null)
                        {
                            string fn1 = GetFamilyTypeName(elem1);
                            double bAngle1 = 0;
                            if (elem1 is FamilyInstance fi1)
                            {
                                XYZ bx = fi1.GetTransform().BasisX;
                                // The block angle is the direction of the instance transform's X
                                // basis in the XY plane, logged in degrees.
                                bAngle1 = Math.Atan2(bx.Y, bx.X);
                            }
                            WiringDiagLog($"  [CUSTOM] elem1 type='{fn1}' id={elem1.Id} blockAngle={bAngle1 * 180.0 / Math.PI:F2}°");
                            // Stored offsets are logged in millimetres, with [0] and [1] as the
                            // two plane components, straight from CustomPointsStore for the type
                            // name.
                            var off1 = CustomPointsStore.GetPoints(fn1);
                            if (off1 != null)
                                for (int i = 0; i < off1.Count; i++)
                                    WiringDiagLog($"  [CUSTOM] elem1 storedOffset[{i}] = ({off1[i][0]:F3}, {off1[i][1]:F3}) mm");
                            if (candidates1 != null)
                                for (int i = 0; i < candidates1.Count; i++)
                                    WiringDiagLog($"  [CUSTOM] elem1 candidateWorld[{i}] = ({candidates1[i].X:F6}, {candidates1[i].Y:F6})");
                        }
                        if (elem2 != null)
                        {
                            string fn2 = GetFamilyTypeName(elem2);
                            double bAngle2 = 0;
                            if (elem2 is FamilyInstance fi2)
                            {
                                XYZ bx = fi2.GetTransform().BasisX;
                                bAngle2 = Math.Atan2(bx.Y, bx.X);
                            }
                            WiringDiagLog($"  [CUSTOM] elem2 type='{fn2}' id={elem2.Id} blockAngle={bAngle2 * 180.0 / Math.PI:F2}°");
                            var off2 = CustomPointsStore.GetPoints(fn2);
                            if (off2 != null)
                                for (int i = 0; i < off2.Count; i++)
                                    WiringDiagLog($"  [CUSTOM] elem2 storedOffset[{i}] = ({off2[i][0]:F3}, {off2[i][1]:F3}) mm");
                            if (candidates2 != null)
                                for (int i = 0; i < candidates2.Count; i++)
                                    WiringDiagLog($"  [CUSTOM] elem2 candidateWorld[{i}] = ({candidates2[i].X:F6}, {candidates2[i].Y:F6})");
                        }
                        WiringDiagLog($"  [CUSTOM] selected p1 = ({p1.X:F6}, {p1.Y:F6}) | p2 = ({result1.X:F6}, {result1.Y:F6})");
                    }

                    // ── DIAGNOSTIC: full pair snapshot ───────────────────
                    WiringDiagLog($"=== PAIR START | View: \"{activeView.Name}\" | connMode={connMode} | shapeMode={shapeMode}");
                    // These snapshot lines record the final endpoints before occupancy and routing
                    // change any leg starts.
                    WiringDiagLog($"  p1 (UCS) = ({p1.X:F6}, {p1.Y:F6}, {p1.Z:F6})");
                    WiringDiagLog($"  p2 (UCS) = ({result1.X:F6}, {result1.Y:F6}, {result1.Z:F6})");
                    WiringDiagLog($"  p1-p2 dist (ft) = {p1.DistanceTo(result1):F6}");
                    WiringDiagLog($"  bb1 null? {bb1 == null} | bb2 null? {bb2 == null}");

                    // Initial bend — computed before occupancy check.
                    XYZ bend     = GetLShapeBendPoint(p1, result1);
                    // The corner fillet arm is capped at 99% of the shorter L leg, in mm, then
                    // turned into feet. For example, legs of 2 and 1 give a cap of 0.99 in mm
                    // terms, so a larger radius1Mm is clamped to it. If bend is null, the cap is
                    // 0, so arm is 0.
                    double maxControlArmMm = 0.0;
                    if (bend != null)
                    {
                        double hSegMm = Math.Min(p1.DistanceTo(bend), bend.DistanceTo(result1)) * 0.99 * FeetToMm;
                        maxControlArmMm = hSegMm;
                    }
                    double arm       = Math.Max(0.0, Math.Min(
                                           radius1Mm, maxControlArmMm)) * MmToFeet;

                    // existingCurves — view-scoped only (model-site lines excluded)
                    var existingCurves = new FilteredElementCollector(doc, activeView.Id)
                        .OfClass(typeof(CurveElement))
                        .Cast<CurveElement>()
                        .ToList();

                    // The occupancy tolerance is logged in both units so that port matches can be
                    // checked against it.
                    WiringDiagLog($"  OccupiedTolFt = {OccupiedTolFt:F6} ({OccupiedTolMm:F1} mm)");
                    WiringDiagLog($"  existingCurves count in view = {existingCurves.Count}");

                    // A port is occupied when an existing curve in the view ends at it. In that
                    // case the leg start moves to that curve's endpoint.
                    bool   p1Occupied = false;
                    XYZ    legP1      = p1;
                    bool   p2Occupied = false;
                    XYZ    legP2      = result1;

                    // dragNorm is the unit direction from p1 to p2 in UCS. The overlap check above
                    // ensures its length is not zero here.
                    XYZ dragDir = result1 - p1;
                    double dragLen = dragDir.GetLength();
                    XYZ dragNorm = dragLen > 1e-9 ? dragDir.Divide(dragLen) : XYZ.Zero;

                    WiringDiagLog($"  UcsActive={UcsActive}");
                    if (UcsActive)
                    {
                        XYZ p1w = ToWorld(p1);
                        XYZ p2w = ToWorld(result1);
                        WiringDiagLog($"  p1 world = ({p1w.X:F6},{p1w.Y:F6},{p1w.Z:F6})");
                        WiringDiagLog($"  p2 world = ({p2w.X:F6},{p2w.Y:F6},{p2w.Z:F6})");
                        WiringDiagLog($"  _ucsX = ({GetUcsX().X:F6},{GetUcsX().Y:F6})");
                    }

                    // Scan each visible curve near the ports;
                    // use its matching endpoint as the occupied port.
                    foreach (CurveElement ce2 in existingCurves)
                    {
                        // Unbound or null curves have no endpoints and are skipped.
                        var curve = ce2.GeometryCurve;
                        if (curve == null || !curve.IsBound) continue;

                        XYZ cep0 = curve.GetEndPoint(0), cep1 = curve.GetEndPoint(1);
                        // Curve endpoints are turned into UCS so they can be compared with p1 and
                        // result1, which are already in UCS.
                        XYZ ep0ucs = ToUCS(cep0), ep1ucs = ToUCS(cep1);

                        // Step 1: direction test — does this curve run along the drag axis?
                        XYZ curveDir  = ep1ucs - ep0ucs;
                        // An absolute dot product of at least 0.5 means the curve is within 60
                        // degrees of the drag axis, in either direction.
                        double curveLen = curveDir.GetLength();
                        XYZ curveNorm = curveLen > 1e-9 ? curveDir.Divide(curveLen) : XYZ.Zero;
                        double dot    = Math.Abs(dragNorm.DotProduct(curveNorm));
                        bool sameDir  = dot >= 0.5;

                        WiringDiagLog($"  CURVE id={ce2.Id} | sameDir={sameDir} (dot={dot:F3}) | "
                            + $"2D ep0-p1={Dist2D(ep0ucs, p1)*FeetToMm:F1}mm ep1-p1={Dist2D(ep1ucs, p1)*FeetToMm:F1}mm | "
                            + $"2D ep0-p2={Dist2D(ep0ucs, result1)*FeetToMm:F1}mm ep1-p2={Dist2D(ep1ucs, result1)*FeetToMm:F1}mm");

                        // Step 2: p1 only accepts a curve collinear with the drag direction
                        if (!p1Occupied && sameDir && Dist2D(ep0ucs, p1) < OccupiedTolFt)
                        { p1Occupied = true; legP1 = ep0ucs; WiringDiagLog($"    >> p1 OCCUPIED via ep0 | legP1=({legP1.X:F6},{legP1.Y:F6})"); }
                        else if (!p1Occupied && sameDir && Dist2D(ep1ucs, p1) < OccupiedTolFt)
                        { p1Occupied = true; legP1 = ep1ucs; WiringDiagLog($"    >> p1 OCCUPIED via ep1 | legP1=({legP1.X:F6},{legP1.Y:F6})"); }

                        // p2 only needs an endpoint within the tolerance, with no direction test.
                        // The first matching curve fixes each port, and later curves are not
                        // looked at for it.
                        if (!p2Occupied && Dist2D(ep0ucs, result1) < OccupiedTolFt)
                        { p2Occupied = true; legP2 = ep0ucs; WiringDiagLog($"    >> p2 OCCUPIED via ep0 | legP2=({legP2.X:F6},{legP2.Y:F6})"); }
                        else if (!p2Occupied && Dist2D(ep1ucs, result1) < OccupiedTolFt)
                        { p2Occupied = true; legP2 = ep1ucs; WiringDiagLog($"    >> p2 OCCUPIED via ep1 | legP2=({legP2.X:F6},{legP2.Y:F6})"); }

                        // The scan stops early once both ports have a curve.
                        if (p1Occupied && p2Occupied) break;
                    }

                    WiringDiagLog($"  OCCUPANCY RESULT | p1Occupied={p1Occupied} | p2Occupied={p2Occupied}");
                    WiringDiagLog($"  legP1 after loop = ({legP1.X:F6},{legP1.Y:F6},{legP1.Z:F6})");
                    WiringDiagLog($"  legP2 after loop = ({legP2.X:F6},{legP2.Y:F6},{legP2.Z:F6})");

                    // Custom Pins: a free port keeps the picked point as its leg start.
                    if (connMode == 2)
                    {
                        // Custom Pins keeps each free port's leg start exactly at its chosen pin.
                        if (!p1Occupied) legP1 = p1;
                        if (!p2Occupied) legP2 = result1;
                    }

                    // Compute approach direction from element midpoints.
                    bool? approachVertical = null;
                    // approachVertical is only set when both boxes exist, so it stays null for
                    // Elem→Pt and Pt↔Pt.
                    if (bb1 != null && bb2 != null)
                    {
                        // When X separation is at least Y separation, the bend goes at (p2.X,
                        // p1.Y): horizontal first, vertical last. For example, center offsets dx 5
                        // and dy 2 give true.
                        XYZ c1f = (bb1.Min + bb1.Max) * 0.5;
                        XYZ c2f = (bb2.Min + bb2.Max) * 0.5;
                        approachVertical = Math.Abs(c2f.X - c1f.X) >= Math.Abs(c2f.Y - c1f.Y);
                        // Recompute bend + arm with approach info
                        bend = approachVertical.Value
                            ? new XYZ(result1.X, p1.Y, p1.Z)
                            : new XYZ(p1.X, result1.Y, p1.Z);
                        // The arm is recomputed against the new bend using the same 99% cap as the
                        // first estimate.
                        maxControlArmMm = Math.Min(p1.DistanceTo(bend), bend.DistanceTo(result1)) * 0.99 * FeetToMm;
                        arm = Math.Max(0.0, Math.Min(radius1Mm, maxControlArmMm)) * MmToFeet;
                    }

                    // ── S-AUTO 1-POINT: derive the L-shape from the picked point alone ──
                    // Whichever of the two L-corner candidates is closer to the pick wins.
                    // This overrides the automatic approach direction.
                    if (shapeMode == 5 && sAutoPts == 1 && sautoA != null)
                    {
                        // cornerH gives a horizontal first leg and a vertical last one; cornerV
                        // gives the opposite.
                        XYZ cornerH = new XYZ(result1.X, p1.Y, p1.Z);  // last seg VERTICAL
                        XYZ cornerV = new XYZ(p1.X, result1.Y, p1.Z);  // last seg HORIZONTAL
                        // A tie between the two corner distances chooses H-first.
                        bool hFirst = Dist2D(sautoA, cornerH) <= Dist2D(sautoA, cornerV);
                        WiringDiagLog($"  [S-AUTO] 1-POINT | cornerH(H-first)=({cornerH.X:F6},{cornerH.Y:F6}) dist={Dist2D(sautoA, cornerH)*FeetToMm:F1}mm");
                        WiringDiagLog($"  [S-AUTO] 1-POINT | cornerV(V-first)=({cornerV.X:F6},{cornerV.Y:F6}) dist={Dist2D(sautoA, cornerV)*FeetToMm:F1}mm");
                        WiringDiagLog($"  [S-AUTO] 1-POINT | DECISION = {(hFirst ? "H-first (last seg vertical)" : "V-first (last seg horizontal)")} | Automatic would have chosen approachVertical={approachVertical?.ToString() ?? "null"} → OVERRIDDEN");
                        // sautoHFirst is set only here. The occupied-port moves and the double
                        // diagonal read it in place of the center comparison.
                        sautoHFirst    = hFirst;
                        approachVertical = hFirst;
                        bend           = hFirst ? cornerH : cornerV;
                        double hSegMm2 = Math.Min(p1.DistanceTo(bend), bend.DistanceTo(result1)) * 0.99 * FeetToMm;
                        arm = Math.Max(0.0, Math.Min(radius1Mm, hSegMm2)) * MmToFeet;
                    }

                    // ── p1 occupied: move the p2 leg start to the side of element 2
                    //    that faces element 1.
                    if (p1Occupied && bb1 != null && bb2 != null)
                    {
                        // The p2 leg start moves to the midpoint of bb2's side facing element 1.
                        // That is an X side when the approach is vertical and a Y side otherwise,
                        // at legP1's Z.
                        XYZ c1f = (bb1.Min + bb1.Max) * 0.5;
                        XYZ c2f = (bb2.Min + bb2.Max) * 0.5;
                        double bb2CX   = (bb2.Min.X + bb2.Max.X) * 0.5;
                        double bb2CY   = (bb2.Min.Y + bb2.Max.Y) * 0.5;
                        // If S-AUTO made a 1-point decision it wins; otherwise X separation at
                        // least as large as Y separation selects the X sides.
                        bool   fix2Vert2 = sautoHFirst
                            ?? (Math.Abs(c2f.X - c1f.X) >= Math.Abs(c2f.Y - c1f.Y));
                        if (fix2Vert2)
                            legP2 = (c1f.X > c2f.X)
                                ? new XYZ(bb2.Max.X, bb2CY, legP1.Z)
                                : new XYZ(bb2.Min.X, bb2CY, legP1.Z);
                        else
                            legP2 = (c1f.Y > c2f.Y)
                                ? new XYZ(bb2CX, bb2.Max.Y, legP1.Z)
                                : new XYZ(bb2CX, bb2.Min.Y, legP1.Z);
                    }

                    // ── only p2 occupied: move the p1 leg start to the boundary
                    //    side of element 1 chosen by the approach direction.
                    if (p2Occupied && !p1Occupied && bb1 != null && bb2 != null)
                    {
                        // This runs only when p2 alone is occupied. The p1 leg start moves to the
                        // midpoint of bb1's side toward element 2, at result1's Z, which equals
                        // p1's Z after flattening.
                        XYZ c1f = (bb1.Min + bb1.Max) * 0.5;
                        XYZ c2f = (bb2.Min + bb2.Max) * 0.5;
                        double bb1CX = (bb1.Min.X + bb1.Max.X) * 0.5;
                        double bb1CY = (bb1.Min.Y + bb1.Max.Y) * 0.5;
                        bool fix2Vert1 = sautoHFirst
                            ?? (Math.Abs(c2f.X - c1f.X) >= Math.Abs(c2f.Y - c1f.Y));
                        // In the Y case, element 1 above element 2 uses bb1's bottom side, and
                        // below uses its top.
                        if (fix2Vert1)
                            legP1 = (c1f.X < c2f.X)
                                ? new XYZ(bb1.Max.X, bb1CY, result1.Z)
                                : new XYZ(bb1.Min.X, bb1CY, result1.Z);
                        else
                            legP1 = (c1f.Y > c2f.Y)
                                ? new XYZ(bb1CX, bb1.Min.Y, result1.Z)
                                : new XYZ(bb1CX, bb1.Max.Y, result1.Z);
                    }

                    // anyOccupied is only logged. Dispatch tests the two flags one by one.
                    bool anyOccupied = p1Occupied || p2Occupied;

                    WiringDiagLog($"  approachVertical = {approachVertical?.ToString() ?? "null (no bb)"}");
                    WiringDiagLog($"  legP1 FINAL = ({legP1.X:F6},{legP1.Y:F6},{legP1.Z:F6})");
                    WiringDiagLog($"  legP2 FINAL = ({legP2.X:F6},{legP2.Y:F6},{legP2.Z:F6})");
                    WiringDiagLog($"  anyOccupied = {anyOccupied}");
                    WiringDiagLog($"  bend = {(bend == null ? "null" : $"({bend.X:F6},{bend.Y:F6})")}");

                    // Every line for the pair is created in this one transaction. An exception
                    // before Commit leaves the using block, and disposing an uncommitted Revit
                    // transaction rolls it back.
                    using (Transaction tx = new Transaction(doc, "Connect Fixtures by Detail Lines"))
                    {
                        tx.Start();

                        // The radius2 setting is the corner radius for the diagonal and polyline
                        // routines.
                        double radius2Ft = radius2Mm * MmToFeet;
                        // LastLegClamped is reset for each pair, and the done status reads it
                        // after the commit.
                        LastLegClamped   = false;

                        // Snapshot of the final endpoints, both on p1's Z.
                        var snapP1 = new XYZ(p1.X, p1.Y, p1.Z);
                        // These copies fix both final ends on p1's Z for the lambdas below.
                        var snapP2 = new XYZ(result1.X, result1.Y, p1.Z);

                        // Diagonal leg at p1's port: legP1 → p2, direction from start to end,
                        // H/V order from approachVertical.
                        System.Action diagP1LegD = () =>
                        {
                            // The lambdas capture legP1 and legP2 as variables, not as values, so
                            // changes made in the dispatch before the call are seen.
                            var fs = new XYZ(legP1.X, legP1.Y, snapP1.Z);
                            var fe = new XYZ(snapP2.X, snapP2.Y, snapP1.Z);
                            double fdx2 = fe.X - fs.X;
                            double fdy2 = fe.Y - fs.Y;
                            // A zero delta counts as positive, so each sign is always +1 or -1.
                            double ss1x = fdx2 >= 0 ? 1.0 : -1.0;
                            double ss1y = fdy2 >= 0 ? 1.0 : -1.0;
                            // With no diagonal setting, the diagonal is 0.3 × the larger delta ×
                            // √2. For example, dx 10 and dy 4 give about 4.24 ft.
                            double leg1 = Math.Max(Math.Abs(fdx2), Math.Abs(fdy2)) * 0.3 * Math.Sqrt(2);
                            double legDist1 = diagMm > 0 ? diagMm * MmToFeet : leg1;
                            // A collinear run is drawn as one straight line, and the diagonal
                            // routine only runs when that helper reports it did not draw.
                            if (!TryDrawStraightIfCollinear(doc, activeView, fs, fe, selectedStyle))
                                DrawLegDiagonal(doc, activeView, fs, fe,
                                    ss1x, ss1y, legDist1,
                                    radius2Ft, selectedStyle, approachVertical);
                        };
                        // Diagonal leg at p2's port: legP2 → p1, with the H/V order reversed.
                        System.Action diagP2LegD = () =>
                        {
                            // The mirror of the p1 leg: it starts at legP2 and runs to p1.
                            var fs2 = new XYZ(legP2.X, legP2.Y, snapP1.Z);
                            var fe2 = new XYZ(snapP1.X, snapP1.Y, snapP1.Z);
                            double sdx2 = fe2.X - fs2.X;
                            double sdy2 = fe2.Y - fs2.Y;
                            double ss2x = sdx2 >= 0 ? 1.0 : -1.0;
                            double ss2y = sdy2 >= 0 ? 1.0 : -1.0;
                            double leg2 = Math.Max(Math.Abs(sdx2), Math.Abs(sdy2)) * 0.3 * Math.Sqrt(2);
                            double legDist2 = diagMm > 0 ? diagMm * MmToFeet : leg2;
                            // Walking the same L in reverse swaps the order of horizontal and
                            // vertical, so the flag is inverted. Null stays null.
                            bool? hFirstArg = approachVertical == null ? (bool?)null : !approachVertical.Value;
                            if (!TryDrawStraightIfCollinear(doc, activeView, fs2, fe2, selectedStyle))
                                DrawLegDiagonal(doc, activeView, fs2, fe2,
                                    ss2x, ss2y, legDist2,
                                    radius2Ft, selectedStyle, hFirstArg);
                        };
                        // Diagonal at BOTH ports (shape mode 4): legP1 → legP2.
                        System.Action diagBothLegsD = () =>
                        {
                            // Both diagonals run between the two leg starts on p1's plane.
                            double by1 = p1.Z;
                            var ds = new XYZ(legP1.X, legP1.Y, by1);
                            var de = new XYZ(legP2.X, legP2.Y, by1);
                            double dDx = de.X - ds.X;
                            double dDy = de.Y - ds.Y;
                            double bLeg = Math.Max(Math.Abs(dDx), Math.Abs(dDy)) * 0.3 * Math.Sqrt(2);
                            double bLegDist = diagMm > 0 ? diagMm * MmToFeet : bLeg;
                            double sd1x, sd1y;
                            // If one delta is under one millimetre, its sign is set to +1. That
                            // keeps the diagonal direction defined when the leg starts share an
                            // axis.
                            if (Math.Abs(dDx) < MmToFeet)
                            {
                                sd1x = 1.0;
                                sd1y = dDy >= 0 ? 1.0 : -1.0;
                            }
                            else if (Math.Abs(dDy) < MmToFeet)
                            {
                                sd1x = dDx >= 0 ? 1.0 : -1.0;
                                sd1y = 1.0;
                            }
                            else
                            {
                                sd1x = dDx >= 0 ? 1.0 : -1.0;
                                sd1y = dDy >= 0 ? 1.0 : -1.0;
                            }
                            // The double diagonal receives sautoHFirst rather than
                            // approachVertical, so it is null except after an S-AUTO 1-point
                            // decision.
                            DrawBothLegsDiagonal(doc, activeView, ds, de,
                                sd1x, sd1y, bLegDist, radius2Ft, selectedStyle, sautoHFirst);
                        };

                        // WiringPairLines is cleared before any drawing for this pair.
                        // MergeCollinearPairLines runs after all drawing, inside the same
                        // transaction.
                        WiringPairLines.Clear();

                        // Shapes 1 to 4 are drawn as chosen with no occupancy logic, apart from
                        // resetting free ports to their endpoints.
                        if (shapeMode == 1)
                        {
                            // ── Shape 1: L-Shape — always 3 points (p1, bend, p2) ──
                            WiringDiagLog($"  DISPATCH → shapeMode=1 (L-shape always)");
                            DrawLShapeLine(doc, activeView, p1, result1, bend, arm, selectedStyle);
                        }
                        else if (shapeMode == 2)
                        {
                            // ── Shape 2: Diagonal P1 ──
                            WiringDiagLog($"  DISPATCH → shapeMode=2 (DiagP1) | p1Occupied={p1Occupied}");
                            // A free p1 starts its leg at p1; an occupied one keeps the curve
                            // endpoint found in the scan.
                            if (!p1Occupied) legP1 = p1;
                            diagP1LegD();
                        }
                        else if (shapeMode == 3)
                        {
                            // ── Shape 3: Diagonal P2 ──
                            WiringDiagLog($"  DISPATCH → shapeMode=3 (DiagP2) | p2Occupied={p2Occupied}");
                            // A free p2 starts its leg at result1, just as shape 2 does for p1.
                            if (!p2Occupied) legP2 = result1;
                            diagP2LegD();
                        }
                        else if (shapeMode == 4)
                        {
                            // ── Shape 4: Dual Diagonal (double diagonal) ──
                            WiringDiagLog($"  DISPATCH → shapeMode=4 (DiagBoth) | p1Occupied={p1Occupied} p2Occupied={p2Occupied}");
                            // Each free port is reset to its endpoint before the double diagonal
                            // runs.
                            if (!p1Occupied) legP1 = p1;
                            if (!p2Occupied) legP2 = result1;
                            diagBothLegsD();
                        }
                        else if (shapeMode == 5 && sAutoPts == 2
                                 && sautoA != null && sautoB != null)
                        {
                            // ── Direction Only, 2 points ──
                            // The picked points only set the direction of each corner.
                            WiringDiagLog($"  DISPATCH → S-AUTO 2 points (direction only)");
                            // The 2-point S-AUTO route is a polyline. It runs through the start, a
                            // corner toward A, the midpoint, a corner toward B, and the end, with
                            // fillets of radius2.
                            double zBend = p1.Z;
                            var sxp = new System.Collections.Generic.List<XYZ>();
                            XYZ snapIn, snapOut;
                            var antiStubs = new System.Collections.Generic.List<XYZ>();
                            // When both ports are occupied, the run starts at the first curve's
                            // end and leaves it diagonally. It then goes back along the same
                            // diagonal to reach the second curve's end.
                            if (p1Occupied && p2Occupied)
                            {
                                XYZ o1 = new XYZ(legP1.X, legP1.Y, zBend);
                                XYZ o2 = new XYZ(legP2.X, legP2.Y, zBend);
                                double ddx = o2.X - o1.X, ddy = o2.Y - o1.Y;
                                double ldiag = diagMm > 0 ? diagMm * MmToFeet
                                             : Math.Max(Math.Abs(ddx), Math.Abs(ddy)) * 0.3 * Math.Sqrt(2);
                                // sStart is the normalized (±1, ±1) diagonal. For example, ddx 6
                                // and ddy -2 with no diagonal setting give ldiag ≈ 2.55 along
                                // (0.707, -0.707).
                                XYZ sStart = new XYZ(ddx >= 0 ? 1.0 : -1.0, ddy >= 0 ? 1.0 : -1.0, 0).Normalize();
                                sxp.Add(o1);
                                snapIn  = o1 + sStart * ldiag;
                                snapOut = o2 - sStart * ldiag;
                                // o2 is added after snapOut, so the chain ends with a short
                                // straight stub into the occupied end.
                                antiStubs.Add(o2);  // arrival stub straight along sStart
                            }
                            else if (p1Occupied)
                            {
                                // With only p1 occupied, the run starts at the curve's end and
                                // steps diagonally out, then ends right at the p2 endpoint.
                                XYZ o1 = new XYZ(legP1.X, legP1.Y, zBend);
                                double ddx = snapP2.X - o1.X, ddy = snapP2.Y - o1.Y;
                                double ldiag = diagMm > 0 ? diagMm * MmToFeet
                                             : Math.Max(Math.Abs(ddx), Math.Abs(ddy)) * 0.3 * Math.Sqrt(2);
                                XYZ sStart = new XYZ(ddx >= 0 ? 1.0 : -1.0, ddy >= 0 ? 1.0 : -1.0, 0).Normalize();
                                sxp.Add(o1);
                                snapIn  = o1 + sStart * ldiag;
                                snapOut = snapP2;
                            }
                            else if (p2Occupied)
                            {
                                // With only p2 occupied, the diagonal is worked out from o2 toward
                                // p1, and snapOut sits that far out from o2.
                                XYZ o2 = new XYZ(legP2.X, legP2.Y, zBend);
                                double ddx = snapP1.X - o2.X, ddy = snapP1.Y - o2.Y;
                                double ldiag = diagMm > 0 ? diagMm * MmToFeet
                                             : Math.Max(Math.Abs(ddx), Math.Abs(ddy)) * 0.3 * Math.Sqrt(2);
                                XYZ sStart = new XYZ(ddx >= 0 ? 1.0 : -1.0, ddy >= 0 ? 1.0 : -1.0, 0).Normalize();
                                snapIn  = snapP1;
                                // The stub to o2 is still appended after the corners.
                                snapOut = o2 + sStart * ldiag;
                                antiStubs.Add(o2);
                            }
                            else
                            {
                                // With neither port occupied, the corners and midpoint span the
                                // two final endpoints directly.
                                snapIn  = p1;
                                snapOut = result1;
                            }
                            // The midpoint divides the run into two halves, and each half gets its
                            // own corner.
                            XYZ mid   = new XYZ((snapIn.X + snapOut.X) * 0.5, (snapIn.Y + snapOut.Y) * 0.5, zBend);
                            sxp.Add(snapIn);
                            // Each SAutoCorner call takes one half of the run and one picked
                            // point. A shapes the P1 half and B shapes the P2 half.
                            sxp.Add(SAutoCorner(snapIn, mid, sautoA));
                            sxp.Add(mid);
                            sxp.Add(SAutoCorner(mid, snapOut, sautoB));
                            sxp.Add(snapOut);
                            sxp.AddRange(antiStubs);   // arrival dash after the corners
                            WiringDiagLog($"  [S-AUTO] 2-POINT | p1Occupied={p1Occupied} p2Occupied={p2Occupied} | run S=({snapIn.X:F6},{snapIn.Y:F6}) E=({snapOut.X:F6},{snapOut.Y:F6}) mid=({mid.X:F6},{mid.Y:F6})");
                            for (int zz = 0; zz < sxp.Count; zz++)
                                WiringDiagLog($"  [S-AUTO] 2-POINT | chain[{zz}] = ({sxp[zz].X:F6},{sxp[zz].Y:F6})");
                            // The whole chain is drawn as one filleted polyline, including any
                            // start point and stub.
                            DrawPolylineFillet(doc, activeView, sxp, radius2Ft, selectedStyle);
                        }
                        else
                        {
                        // ── Shape 5: Automatic ──
                        if (shapeMode == 5)
                            WiringDiagLog($"  [S-AUTO] 1-POINT | running Automatic logic | p1Occupied={p1Occupied} p2Occupied={p2Occupied} | sautoHFirst={sautoHFirst?.ToString() ?? "null"} | bend={(bend == null ? "null" : $"({bend.X:F6},{bend.Y:F6})")}");
                        // Automatic routing handles shape 0, any shape value not matched above,
                        // and S-AUTO with one point. An occupied pair is drawn straight if
                        // collinear, and with diagonals otherwise.
                        if (p1Occupied && p2Occupied)
                        {
                            // A collinear pair is drawn straight; otherwise diagonals at both ports.
                            bool r = TryDrawStraightIfCollinear(doc, activeView, snapP1, snapP2, selectedStyle);
                            WiringDiagLog($"  DISPATCH → AUTO: both occupied | TryDrawStraightIfCollinear={r}");
                            // The double diagonal is only drawn when the straight attempt
                            // declined.
                            if (!r) diagBothLegsD();
                        }
                        else if (p1Occupied)
                        {
                            bool r = TryDrawStraightIfCollinear(doc, activeView, snapP1, snapP2, selectedStyle);
                            WiringDiagLog($"  DISPATCH → AUTO: p1 occupied only | TryDrawStraightIfCollinear={r}");
                            if (!r) diagP1LegD();
                        }
                        else if (p2Occupied)
                        {
                            bool r = TryDrawStraightIfCollinear(doc, activeView, snapP1, snapP2, selectedStyle);
                            WiringDiagLog($"  DISPATCH → AUTO: p2 occupied only | TryDrawStraightIfCollinear={r}");
                            if (!r) diagP2LegD();
                        }
                        else
                        {
                            WiringDiagLog($"  DISPATCH → AUTO: neither occupied → L-shape");
                            // With no occupied port, the route is an L through the bend, which may
                            // come from the approach direction or from the S-AUTO pick, with arm
                            // as the corner size.
                            DrawLShapeLine(doc, activeView, p1, result1, bend, arm, selectedStyle);
                        }
                        }

                        // Collinear pieces created for this pair are merged before the commit, so
                        // the merge is part of the same undo step.
                        MergeCollinearPairLines(doc, activeView);
                        // After the commit, the pair's lines are part of the document.
                        tx.Commit();
                    }
                    // The log marks the end of the pair and whether a diagonal was shortened.
                    WiringDiagLog($"=== PAIR END | LastLegClamped={LastLegClamped}{Environment.NewLine}");

                    // The status says when a drawing routine had to shorten a diagonal to make it
                    // fit.
                    string doneStatus = LastLegClamped
                        ? "✔ Done (diagonal shortened to fit) — pick next pair or ESC to stop."
                        : "✔ Done — pick next pair or ESC to stop.";
                    // The loop goes straight back to the first pick of the next pair.
                    SetStatus(doneStatus, false);
                    FloatingWindow?.SetStatus(doneStatus, false);
                    // Auto-save current panel values after successful draw
                    FloatingWindow?.SaveValues();
                }
                catch (OperationCanceledException) { keepGoing = false; SetStatus("Ready.", false); FloatingWindow?.SetStatus("Ready — click Pick & Connect to start.", false); }
                catch (Exception ex) { keepGoing = false; SetStatus($"Error: {ex.Message}", true); FloatingWindow?.SetStatus($"Error: {ex.Message}", true); }
            } // end while (keepGoing)
        }
    }
}
