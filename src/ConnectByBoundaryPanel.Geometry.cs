/*
 * Computes where a wire's ends go on two devices and how the wire is drawn between them in XY.
 * Candidate end points come from per-type custom offsets rotated into world space, from connectors
 * on narrow devices, or from the facing sides of the two bounding boxes. Pair and direction
 * pickers then choose among those candidates. DrawLegLine turns a chosen pair into detail curves:
 * a sideways jog for axis-aligned runs, or otherwise a diagonal step, a fillet arc and an L-shaped
 * remainder. The segment, box and clipping tests work in XY only.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    public partial class ConnectByBoundaryPanel
    {
        /// <summary>
        /// Draws one wire from p1 to p2 as styled detail curves. sx and sy give the direction of
        /// the diagonal step and the sign of progress along a straight run. radius2Feet is the
        /// preferred bend radius, and any piece not longer than MinCurveFt is skipped.
        /// </summary>
        private void DrawLegLine(
            Document doc, View view,
            XYZ p1, XYZ p2,
            double sx, double sy,
            double radius2Feet,
            GraphicsStyle lineStyle = null)
        {
            double adx = Math.Abs(p2.X - p1.X);
            double ady = Math.Abs(p2.Y - p1.Y);

            if (adx < 1e-9 && ady < 1e-9) return;

            // A purely horizontal or vertical run is drawn as three pieces, with a sideways jog
            // between 40 % and 60 % of its length.
            if (adx < 1e-9 || ady < 1e-9)
            {
                double winnerDist = adx < 1e-9 ? ady : adx;
                // The jog uses the bend radius when that exceeds MinCurveFt, else 20 % of the run.
                // For example, a 10 ft vertical run with no usable radius and sy = 1 shifts 2 ft
                // toward +X between 4 ft and 6 ft along it.
                double jogR = radius2Feet > MinCurveFt ? radius2Feet : winnerDist * 0.20;

                if (adx < 1e-9)
                {
                    var j1 = new XYZ(p1.X + jogR,         p1.Y + sy * winnerDist * 0.4, p1.Z);
                    var j2 = new XYZ(p1.X + jogR,         p1.Y + sy * winnerDist * 0.6, p1.Z);

                    if (p1.DistanceTo(j1) > MinCurveFt) ApplyStyle(DrawLineW(doc, view, p1, j1), lineStyle);
                    if (j1.DistanceTo(j2) > MinCurveFt) ApplyStyle(DrawLineW(doc, view, j1, j2), lineStyle);
                    if (j2.DistanceTo(p2) > MinCurveFt) ApplyStyle(DrawLineW(doc, view, j2, p2), lineStyle);
                    return;
                }
                else
                {
                    var j1 = new XYZ(p1.X + sx * winnerDist * 0.4, p1.Y + jogR,         p1.Z);
                    var j2 = new XYZ(p1.X + sx * winnerDist * 0.6, p1.Y + jogR,         p1.Z);

                    if (p1.DistanceTo(j1) > MinCurveFt) ApplyStyle(DrawLineW(doc, view, p1, j1), lineStyle);
                    if (j1.DistanceTo(j2) > MinCurveFt) ApplyStyle(DrawLineW(doc, view, j1, j2), lineStyle);
                    if (j2.DistanceTo(p2) > MinCurveFt) ApplyStyle(DrawLineW(doc, view, j2, p2), lineStyle);
                }
                return;
            }

            bool winnerXisLonger = adx >= ady;
            double shortLegDist  = winnerXisLonger ? ady : adx;
            double diagStep = Math.Min(adx, ady) * Math.Sqrt(2) * 0.8;

            // Since √2 × 0.8 ≈ 1.13 exceeds 1, diagStep is always larger than the shorter delta,
            // so stepDist ends up equal to that shorter delta.
            double stepDist = Math.Min(shortLegDist, diagStep);

            var winnerNorm  = new XYZ(sx, sy, 0).Normalize();
            var pMid        = p1 + winnerNorm * stepDist;

            // This is the corner of the L from pMid toward p2. It is set to null when it falls on
            // pMid, in which case the second leg runs straight to p2.
            XYZ pLeg1End = winnerXisLonger
                ? new XYZ(pMid.X, p2.Y, p1.Z)
                : new XYZ(p2.X,  pMid.Y, p1.Z);
            if (Math.Abs(pLeg1End.X - pMid.X) < 1e-9 &&
                Math.Abs(pLeg1End.Y - pMid.Y) < 1e-9)
                pLeg1End = null;

            double leg1Dist = p1.DistanceTo(pMid);
            double leg2Dist = pLeg1End != null
                ? pMid.DistanceTo(pLeg1End)
                : pMid.DistanceTo(p2);

            // The fillet is capped at 45 % of the shorter adjacent leg, so both tangent points
            // stay on their legs.
            double r = Math.Min(radius2Feet, Math.Min(leg1Dist, leg2Dist) * 0.45);

            // When the fillet is too small to draw, the diagonal is drawn straight and
            // DrawLShapeLine handles the rest from pMid.
            if (r < MinCurveFt)
            {
                if (leg1Dist > MinCurveFt) ApplyStyle(DrawLineW(doc, view, p1, pMid), lineStyle);
                DrawLShapeLine(doc, view, pMid, p2, pLeg1End, radius2Feet, lineStyle);
                return;
            }

            var uWinner = winnerNorm;

            var uLeg2 = pLeg1End != null
                ? (pLeg1End - pMid).Normalize()
                : (p2 - pMid).Normalize();

            // The tangent points lie r back along the diagonal and r forward along the next leg,
            // measured from the corner pMid.
            var tStart = pMid - uWinner * r;
            var tEnd   = pMid + uLeg2   * r;

            var uPerp = new XYZ(-uWinner.Y, uWinner.X, 0);
            // The fillet radius follows from tangent length r and turning angle θ as r / tan(θ/2);
            // for a 45° turn with r = 1 ft, rArc ≈ 2.414 ft.
            double rArc = r / Math.Tan(uWinner.AngleTo(uLeg2) / 2);
            var cEnd1 = tStart + uPerp * rArc;
            var cEnd2 = tStart - uPerp * rArc;
            // The centre lies perpendicular to the diagonal at tStart, on whichever side is nearer
            // tEnd, which is the inside of the turn.
            XYZ cCenter = cEnd1.DistanceTo(tEnd) < cEnd2.DistanceTo(tEnd) ? cEnd1 : cEnd2;
            // This gives a third point on the arc toward the corner, so DrawArcW receives a start,
            // an end and a point between them.
            var midArc = cCenter + (pMid - cCenter).Normalize() * rArc;

            if (p1.DistanceTo(tStart) > MinCurveFt)
                ApplyStyle(DrawLineW(doc, view, p1, tStart), lineStyle);
            if (tStart.DistanceTo(tEnd) > MinCurveFt)
                ApplyStyle(DrawArcW(doc, view, tStart, tEnd, midArc), lineStyle);

            // The remainder from the arc's end to p2 is again an L, with its corner set and
            // dropped the same way as pLeg1End.
            XYZ leg3End = winnerXisLonger
                ? new XYZ(tEnd.X, p2.Y, p1.Z)
                : new XYZ(p2.X,  tEnd.Y, p1.Z);
            if (Math.Abs(leg3End.X - tEnd.X) < 1e-9 &&
                Math.Abs(leg3End.Y - tEnd.Y) < 1e-9)
                leg3End = null;

            DrawLShapeLine(doc, view, tEnd, p2, leg3End, radius2Feet, lineStyle);
        }

        /// <summary>
        /// Shows msg in red for errors and grey otherwise, and does nothing while the status
        /// control is absent.
        /// </summary>
        private void SetStatus(string msg, bool isError)
        {
            if (_statusText != null)
            {
                _statusText.Text = msg;
                _statusText.Foreground = isError ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Gray;
            }
        }

        private static XYZ _ucsX = null;
        private static XYZ _ucsY = null;
        private static readonly string WiringDiagLogPath = "C:\\ProgramData\\DRABEBEX\\WiringPro_diag.log";
        private static readonly List<DetailCurve> WiringPairLines = new List<DetailCurve>();

        /// <summary>
        /// Returns the possible wire end points on one device. These are every stored custom offset
        /// for typeName placed around centre or, when none are stored, the single box-side point
        /// from GetClosestBoundaryPoints facing bbOther. Every returned point takes centre's Z.
        /// </summary>
        private List<XYZ> BuildCandidatePoints(
            string typeName, XYZ centre,
            BoundingBoxXYZ bbSelf, BoundingBoxXYZ bbOther,
            Element elem = null)
        {
            /* The instance transform's X axis gives the device's rotation in the world. */
            double worldRotationAngle = 0.0;
            {
                var fi = elem as FamilyInstance;
                if (fi != null)
                {
                    var worldXform = fi.GetTransform();
                    var worldBase  = worldXform.BasisX;
                    // This is the angle of the instance's X axis in XY; it stays 0 when elem is
                    // null or not a FamilyInstance.
                    worldRotationAngle = Math.Atan2(worldBase.Y, worldBase.X);
                }
            }

            double z = centre.Z;

            var stored = CustomPointsStore.GetPoints(typeName);
            if (stored != null && stored.Count > 0)
            {
                /* Stored offsets are in device-local space — apply worldRotationAngle. */
                double cos = Math.Cos(worldRotationAngle);
                double sin = Math.Sin(worldRotationAngle);

                var pts = new List<XYZ>();
                foreach (var off in stored)
                {
                    double offXft = off[0] * MmToFeet;
                    double offYft = off[1] * MmToFeet;

                    /* Device-local → world rotation */
                    double worldX = cos * offXft - sin * offYft;
                    // This is a standard 2-D rotation: at 90° (cos 0, sin 1), an offset of (a, 0)
                    // becomes (0, a).
                    double worldY = sin * offXft + cos * offYft;

                    var pt = new XYZ(centre.X + worldX, centre.Y + worldY, z);
                    pts.Add(pt);
                }
                return pts;
            }
            else
            {
                GetClosestBoundaryPoints(bbSelf, bbOther, out XYZ pRaw, out _);
                return new List<XYZ> { new XYZ(pRaw.X, pRaw.Y, z) };
            }
        }

        /// <summary>
        /// Chooses the candidate whose direction from fromCentre best matches the direction to
        /// towardPt, scoring each by its unit vector dotted with the reference. The reference is
        /// not normalised, which scales every score alike and leaves the ranking unchanged. A
        /// candidate sitting on fromCentre scores 0, ties keep the earlier candidate, and a null or
        /// empty list returns null.
        /// </summary>
        private XYZ PickBestByDirection(
            List<XYZ> candidates, XYZ fromCentre, XYZ towardPt)
        {
            if (candidates == null || candidates.Count == 0) return null;

            double refDX = towardPt.X - fromCentre.X;
            double refDY = towardPt.Y - fromCentre.Y;

            XYZ    best     = candidates[0];
            double bestDot  = double.MinValue;

            foreach (var pt in candidates)
            {
                double dX = pt.X - fromCentre.X;
                double dY = pt.Y - fromCentre.Y;
                double len = Math.Sqrt(dX * dX + dY * dY);
                double dot = len < 1e-9 ? 0.0
                    : (dX / len) * refDX + (dY / len) * refDY;
                if (dot > bestDot) { bestDot = dot; best = pt; }
            }

            return best;
        }

        /// Picks the candidate closest to wireEnd in 3-D
        private XYZ PickBestByProximity(
            List<XYZ> candidates, XYZ wireEnd)
        {
            // Ties keep the earlier candidate; the list must be non-null and non-empty, because
            // the fallback reads element 0.
            XYZ    best = null;
            double minD = double.MaxValue;
            foreach (var pt in candidates)
            {
                double d = pt.DistanceTo(wireEnd);
                if (d < minD) { minD = d; best = pt; }
            }
            return best ?? candidates[0];
        }

        /// <summary>
        /// Compares every pair from the two lists using a 1 mm tolerance. A clearly shorter
        /// distance wins; at equal distance a clearly smaller Y offset wins; and at equal Y offset
        /// a clearly smaller X offset wins. Both lists must be non-empty.
        /// </summary>
        private (XYZ p1, XYZ p2) PickBestPair(
            List<XYZ> cands1, List<XYZ> cands2)
        {
            XYZ   best1 = cands1[0];
            XYZ   best2 = cands2[0];
            double bestDist     = double.MaxValue;
            double bestAlignDy  = double.MaxValue;  // track alignment separately
            double bestAlignDx  = double.MaxValue;

            const double tol = 0.0032808398950131233; // 1 mm in feet

            foreach (var c1 in cands1)
            {
                foreach (var c2 in cands2)
                {
                    double d   = c1.DistanceTo(c2);
                    double adY = Math.Abs(c1.Y - c2.Y);
                    double adX = Math.Abs(c1.X - c2.X);

                    // For example, if the best pair so far is 10.000 ft apart with a 0.5 ft Y
                    // offset, a pair 10.002 ft apart with no Y offset counts as the same distance
                    // and replaces it as better aligned.
                    bool strictlyShorter = d < bestDist - tol;
                    bool sameDist        = !strictlyShorter && (d < bestDist + tol);
                    bool alignedBetter   = sameDist && adY < bestAlignDy - tol;
                    bool alignedTie      = sameDist && !alignedBetter
                                           && adY < bestAlignDy + tol;
                    bool lessOffAxisX    = alignedTie && adX < bestAlignDx - tol;

                    if (strictlyShorter || alignedBetter || lessOffAxisX)
                    {
                        bestDist    = d;
                        bestAlignDy = adY;
                        bestAlignDx = adX;
                        best1       = c1;
                        best2       = c2;
                    }
                }
            }

            return (best1, best2);
        }

        /// <summary>
        /// Gathers the view-specific boxes of non-type elements in the view, skipping the two given
        /// ids, every curve element and any element with no box in that view.
        /// </summary>
        private static List<BoundingBoxXYZ> CollectViewBBoxes(
            Document doc, View view,
            ElementId excludeId1, ElementId excludeId2)
        {
            var result = new List<BoundingBoxXYZ>();
            var all = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElements();
            
            foreach (var el in all)
            {
                if (el.Id == excludeId1 || el.Id == excludeId2 || el is CurveElement) continue;
                var bb = el.get_BoundingBox(view);
                if (bb != null) result.Add(bb);
            }
            return result;
        }

        /// <summary>
        /// Returns the pair with the smallest 3-D distance, with the earliest pair winning ties;
        /// both lists must be non-empty.
        /// </summary>
        private void SelectBestPointPair(
            List<XYZ> cands1,
            List<XYZ> cands2,
            List<BoundingBoxXYZ> allBboxes,
            Document doc, View view,
            out XYZ bestP1, out XYZ bestP2)
        {
            double bestDist = double.MaxValue;
            bestP1 = cands1[0];
            bestP2 = cands2[0];

            foreach (var c1 in cands1)
            {
                foreach (var c2 in cands2)
                {
                    double dist = c1.DistanceTo(c2);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestP1   = c1;
                        bestP2   = c2;
                    }
                }
            }
        }

        /// <summary>
        /// Splits a→b into axis-aligned pieces: one segment when a→b is already horizontal or
        /// vertical, otherwise two pieces that run the longer span first. For example, (0,0) to
        /// (5,2) bends at (5,0), and the bend takes a's Z.
        /// </summary>
        private static List<Tuple<XYZ, XYZ>> LShapeSegments(XYZ a, XYZ b)
        {
            double adx = Math.Abs(b.X - a.X);
            double ady = Math.Abs(b.Y - a.Y);

            if (adx < 1e-9 || ady < 1e-9)
                return new List<Tuple<XYZ, XYZ>> { Tuple.Create(a, b) };

            XYZ bend = (adx >= ady)
                ? new XYZ(b.X, a.Y, a.Z)
                : new XYZ(a.X, b.Y, a.Z);

            return new List<Tuple<XYZ, XYZ>>
            {
                Tuple.Create(a, bend),
                Tuple.Create(bend, b)
            };
        }

        /// <summary>
        /// Returns true only when the segments cross at interior points of both; touching at an
        /// end, within 1e-9 in parameter, does not count.
        /// </summary>
        private static bool SegmentsIntersect2D(XYZ p1, XYZ p2, XYZ p3, XYZ p4)
        {
            // 2-D cross product intersection test in the XY plane.
            double d1x = p2.X - p1.X, d1y = p2.Y - p1.Y;
            double d2x = p4.X - p3.X, d2y = p4.Y - p3.Y;
            double cross  = d1x * d2y - d1y * d2x;
            double dx     = p3.X - p1.X, dy = p3.Y - p1.Y;

            if (Math.Abs(cross) < 1e-12)
            {
                // Parallel — only collinear overlapping segments intersect.
                double cross2 = dx * d1y - dy * d1x;
                if (Math.Abs(cross2) > 1e-9) return false;
                double len2 = d1x * d1x + d1y * d1y;
                // A zero-length first segment never counts as intersecting.
                if (len2 < 1e-18) return false;
                // p3 and p4 are projected onto the first segment as parameters. For example,
                // (0,0)–(1,0) against (2,0)–(3,0) gives t3 = 2 and t4 = 3, so there is no overlap.
                double t3 = (dx * d1x + dy * d1y) / len2;
                double p4x3 = p4.X - p1.X, p4y3 = p4.Y - p1.Y;
                double t4 = (p4x3 * d1x + p4y3 * d1y) / len2;
                double tLo = Math.Min(t3, t4);
                return Math.Max(t3, t4) > 1e-9 && tLo < 1 - 1e-9;
            }

            // This solves p1 + t·d1 = p3 + u·d2 with 2-D cross products.
            double t = (dx * d2y - dy * d2x) / cross;
            double u = (dx * d1y - dy * d1x) / cross;
            return t > 1e-9 && t < 1 - 1e-9 && u > 1e-9 && u < 1 - 1e-9;
        }

        /// <summary>
        /// Clips a→b against the box in XY after shrinking it by 0.01 ft per side, so a segment
        /// running along an edge or just touching it does not count. Returns false when the inset
        /// leaves no area.
        /// </summary>
        private static bool SegmentIntersectsBbox2D(XYZ a, XYZ b, BoundingBoxXYZ bb)
        {
            const double inset = 0.01;

            double minX   = bb.Min.X + inset, maxX   = bb.Max.X - inset;
            double minY   = bb.Min.Y + inset, maxY   = bb.Max.Y - inset;

            if (minX >= maxX || minY >= maxY) return false;

            double p0x = a.X, p0y = a.Y;
            double ex  = b.X, ey  = b.Y;
            double dx  = ex - p0x, dy  = ey - p0y;

            double[] result = { 0.0, 1.0 };

            // Each call applies one side of the box and narrows [result[0], result[1]]. For
            // example, box 0..10 and segment (-5,5)→(15,5) leave 0.2505..0.7495, which is a hit.
            if (!ClipSegment1D(dx, minX - p0x, ref result[0], ref result[1])) return false;
            if (!ClipSegment1D(-dx, p0x - maxX, ref result[0], ref result[1])) return false;
            if (!ClipSegment1D(dy, minY - p0y, ref result[0], ref result[1])) return false;
            if (!ClipSegment1D(-dy, p0y - maxY, ref result[0], ref result[1])) return false;

            return result[0] < result[1];
        }

        /// <summary>
        /// Applies one constraint, denom·t ≥ num. A near-zero denom means the segment is parallel
        /// to that side and passes only if num ≤ 0. A positive denom raises tMin, a negative one
        /// lowers tMax, and false is returned once the range is empty.
        /// </summary>
        private static bool ClipSegment1D(
            double denom, double num, ref double tMin, ref double tMax)
        {
            if (Math.Abs(denom) < 1e-18)
                return num <= 0;

            double t = num / denom;
            if (denom > 0)
            {
                if (t > tMax) return false;
                if (t > tMin) tMin = t;
            }
            else
            {
                if (t < tMin) return false;
                if (t < tMax) tMax = t;
            }
            return true;
        }

        /// <summary>
        /// Returns the connector point facing otherCenter, at routingZ, for devices narrower than
        /// 50 mm in X or Y. Otherwise it returns fallbackPt, as it also does when there are no
        /// connectors or otherCenter sits on the box middle in XY. Connector origins go through
        /// ToUCS, so ucsBb and otherCenter must be in that same frame.
        /// </summary>
        private XYZ GetConnectorBasedPoint(
            Element elem,
            BoundingBoxXYZ ucsBb,
            XYZ fallbackPt,
            XYZ otherCenter,
            double routingZ)
        {
            /* Use connectors only when the box is narrower than 50 mm in X or Y. */
            {
                double dimX = ucsBb.Max.X - ucsBb.Min.X;
                double dimY = ucsBb.Max.Y - ucsBb.Min.Y;
                const double ConnectorThresholdFt = 0.0032808398950131233 * 50; // 50 mm
                if (dimX >= ConnectorThresholdFt && dimY >= ConnectorThresholdFt)
                    return fallbackPt;
            }

            var elecConns = Util.GetConnectors(elem);
            if (elecConns == null || elecConns.Count == 0)
                return fallbackPt;

            var bbMidUCS = (ucsBb.Min + ucsBb.Max) * 0.5;

            double dx = otherCenter.X - bbMidUCS.X;
            double dy = otherCenter.Y - bbMidUCS.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return fallbackPt;
            dx /= len; dy /= len;

            XYZ best      = null;
            double bestDot = double.MinValue;
            foreach (var conn in elecConns)
            {
                var pUCS = ToUCS(conn.Origin);
                double cx  = pUCS.X - bbMidUCS.X;
                double cy  = pUCS.Y - bbMidUCS.Y;
                double clen = Math.Sqrt(cx * cx + cy * cy);
                // The score is the cosine between the connector's direction from the box middle
                // and the direction to otherCenter; a connector at the middle scores 0, and ties
                // keep the earlier connector.
                double dot  = clen < 1e-9 ? 0 : cx / clen * dx + cy / clen * dy;
                if (dot > bestDot) { bestDot = dot; best = pUCS; }
            }

            return best == null ? fallbackPt : new XYZ(best.X, best.Y, routingZ);
        }

        /// <summary>
        /// Places a point on each box's side that faces the other box, at that box's mid height.
        /// Boxes nearly in line horizontally or vertically get points on facing sides along their
        /// own centre lines. Otherwise p1 sits on bb1's side along the dominant axis and p2 on
        /// bb2's side along the other axis, so the two points can be joined by an L.
        /// </summary>
        private void GetClosestBoundaryPoints(
            BoundingBoxXYZ bb1, BoundingBoxXYZ bb2,
            out XYZ p1, out XYZ p2)
        {
            const double tol = 0.0032808398950131233 * 5;

            XYZ midA = (bb1.Min + bb1.Max) * 0.5;
            XYZ midB = (bb2.Min + bb2.Max) * 0.5;

            double dx = Math.Abs(midB.X - midA.X);
            double dy = Math.Abs(midB.Y - midA.Y);

            double zA1   = (bb1.Min.Z + bb1.Max.Z) * 0.5;
            double zA2   = (bb2.Min.Z + bb2.Max.Z) * 0.5;
            double centX = (bb1.Min.X + bb1.Max.X) * 0.5;
            double centX2= (bb2.Min.X + bb2.Max.X) * 0.5;
            double centY = (bb1.Min.Y + bb1.Max.Y) * 0.5;
            double centY2= (bb2.Min.Y + bb2.Max.Y) * 0.5;

            // Boxes count as in line when the cross offset is under 5 mm or under 5 % of the
            // larger offset. For example, centres (0,0) and (10,3) give a 0.5 ft threshold, so
            // they are not in line; p1 then lands on bb1's +X side and p2 on bb2's lower Y side.
            double alignThreshold = Math.Max(tol, Math.Max(dx, dy) * 0.05);

            if (dy < alignThreshold && dx > tol)
            {
                if (midB.X > midA.X)
                {
                    p1 = new XYZ(bb1.Max.X, centY,  zA1);
                    p2 = new XYZ(bb2.Min.X, centY2, zA2);
                }
                else
                {
                    p1 = new XYZ(bb1.Min.X,  centY,  zA1);
                    p2 = new XYZ(bb2.Max.X,  centY2, zA2);
                }
                return;
            }

            if (dx < alignThreshold && dy > tol)
            {
                if (midB.Y > midA.Y)
                {
                    p1 = new XYZ(centX,  bb1.Max.Y, zA1);
                    p2 = new XYZ(centX2, bb2.Min.Y, zA2);
                }
                else
                {
                    p1 = new XYZ(centX,  bb1.Min.Y, zA1);
                    p2 = new XYZ(centX2, bb2.Max.Y, zA2);
                }
                return;
            }

            if (dx >= dy)
            {
                p1 = midB.X > midA.X
                    ? new XYZ(bb1.Max.X, centY,  zA1)
                    : new XYZ(bb1.Min.X,  centY,  zA1);
                p2 = midA.Y > midB.Y
                    ? new XYZ(centX2, bb2.Max.Y, zA2)
                    : new XYZ(centX2, bb2.Min.Y, zA2);
            }
            else
            {
                p1 = midB.Y > midA.Y
                    ? new XYZ(centX, bb1.Max.Y,  zA1)
                    : new XYZ(centX, bb1.Min.Y,  zA1);
                p2 = midA.X > midB.X
                    ? new XYZ(bb2.Max.X, centY2, zA2)
                    : new XYZ(bb2.Min.X, centY2, zA2);
            }
        }

        /// <summary>
        /// Returns the corner of the L from p1 to p2, using the same longer-span-first rule as
        /// LShapeSegments, or null when the points already share an axis line.
        /// </summary>
        private XYZ GetLShapeBendPoint(XYZ p1, XYZ p2)
        {
            double dx = Math.Abs(p2.X - p1.X);
            double dy = Math.Abs(p2.Y - p1.Y);
            if (dx < 1e-9 || dy < 1e-9)
                return null;
            return dx >= dy
                ? new XYZ(p2.X, p1.Y, p1.Z)
                : new XYZ(p1.X, p2.Y, p1.Z);
        }

        /// <summary>
        /// Draws a→b as one line when the points are nearly in line, using the same threshold as
        /// GetClosestBoundaryPoints, after snapping b onto a's row or column and a's Z. For
        /// example, a (0,0) and b (10,0.3) give a line to (10,0). Returns true whenever the points
        /// are in line, even if the line is too short to draw, and false otherwise.
        /// </summary>
        private bool TryDrawStraightIfCollinear(
        Document _doc, View _view,
        XYZ a, XYZ b, GraphicsStyle lineStyle)
        {
            const double tol = 0.0032808398950131233 * 5;

            double dx = Math.Abs(b.X - a.X);
            double dy = Math.Abs(b.Y - a.Y);

            double alignThreshold = Math.Max(tol, Math.Max(dx, dy) * 0.05);

            if (dy < alignThreshold && dx > tol)
                b = new XYZ(b.X, a.Y, a.Z);
            else if (dx < alignThreshold && dy > tol)
                b = new XYZ(a.X, b.Y, a.Z);
            else
                return false;

            if (a.DistanceTo(b) > MinCurveFt)
            {
                var dl = DrawLineW(_doc, _view, a, b) as DetailLine;
                if (dl != null) ApplyStyle(dl, lineStyle);
            }

            return true;
        }

        /// <summary>
        /// Tests containment in XY only, with the box grown by pad on each side; Z is ignored.
        /// </summary>
        private static bool InBox(XYZ pt, BoundingBoxXYZ bb, double pad)
        =>
            pt.X >= bb.Min.X - pad && pt.X <= bb.Max.X + pad &&
            pt.Y >= bb.Min.Y - pad && pt.Y <= bb.Max.Y + pad;

        /// <summary>
        /// Clamps each coordinate into [min, max]; if a min exceeds its max, that coordinate comes
        /// out as the max.
        /// </summary>
        private XYZ Clamp(XYZ pt, XYZ min, XYZ max)
        => new XYZ(
            Math.Min(Math.Max(pt.X, min.X), max.X),
            Math.Min(Math.Max(pt.Y, min.Y), max.Y),
            Math.Min(Math.Max(pt.Z, min.Z), max.Z));
    }
}
