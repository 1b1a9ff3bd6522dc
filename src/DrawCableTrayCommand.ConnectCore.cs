/*
 * Builds a cable tray run between two elements and picks the attempt whose fittings all join.
 * ConnectTraysCore decides whether the run needs shifted tries. If so, it calls ConnectTraysCore1
 * inside a sub-transaction for each shift and rolls back, restoring the run statistics, until one
 * attempt joins every fitting. ConnectTraysCore1 reads the shared _eqShiftFt, _eqNearest and
 * _eqTry flags to bend onto equipment, lays the route, creates one tray per leg, joins neighbours
 * and records lock data. ShiftDropEnd moves a vertical drop end sideways by the shift. RollTo and
 * WantFromConn turn a tray's cross-section about Z to match a connector.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    public partial class DrawCableTrayCommand : IExternalCommand
    {
        /// <summary>
        /// Returns true when a run was drawn; fitFail counts the joins that failed. A run needs
        /// shifted tries when a tray targets a non-tray element without a fixed elevation, or when
        /// either end of an element-to-element run is not a tray. Otherwise a single plain attempt
        /// is made with no shift. When every shifted try fails or no sub-transaction can start, one
        /// last plain attempt is made with all flags cleared. That attempt is accepted even if some
        /// of its fittings fail.
        /// </summary>
        static bool ConnectTraysCore(Document doc,
            Element elA, Element elB, bool trayMode, ViewPlan plan,
            DrawCableTrayWindow win, out string err, out int fitFail)
        {
            err = null;
            fitFail = 0;
            // EQ-OUT targets: an equipment for the tray, or a non-tray element
            // for an element-to-element run - both need the shifted tries.
            bool dosed = (trayMode && elA is CableTray && elB != null && !IsTrayElem(elB) &&
                          !win.ConnectTrayElev) ||
                         (!trayMode && elA != null && elB != null &&
                          (!IsTrayElem(elA) || !IsTrayElem(elB)));
            if (!dosed)
            {
                // Clears any shift left from an earlier run, so ShiftDropEnd and the cross-point
                // maths see zero.
                _eqShiftFt = 0.0;
                return ConnectTraysCore1(doc, elA, elB, trayMode, plan,
                    win, out err, out fitFail);
            }
            // try the run with growing shifts to both sides (in 25 mm steps);
            // the first run whose fittings all join is kept; in tray mode a
            // second pass uses the nearest-spot mode.
            int s0 = _stTrays, s1 = _stFit, s2 = _stFail, s3 = _stAvoid;
            // The tray count, fitting count, fail count, avoid count and length totals are saved
            // here and written back after each rollback. A discarded attempt therefore adds
            // nothing to the totals.
            double s4 = _stLenFt;
            try
            {
                // 24 steps give 49 tries per pass, alternating sides: k=0 gives 0, k=1 gives +25
                // mm, k=2 gives -25 mm, k=3 gives +50 mm, and k=48 gives -600 mm.
                int stp = 24;
                foreach (bool nearest in trayMode && !win.ConnectTrayElev
                             ? new[] { false, true } : new[] { false })
                {
                    // _eqTry lets ConnectTraysCore1 reject partial results that a plain run would
                    // accept. _eqNearest selects the footprint-clipping cross point instead of the
                    // footprint centre.
                    _eqNearest = nearest; _eqTry = true;
                    for (int k = 0; k <= 2 * stp; k++)
                    {
                        int mag = (k + 1) / 2;
                        // mag is 0,1,1,2,2,… so odd k shifts forward and even k shifts back by the
                        // same amount.
                        _eqShiftFt = k == 0 ? 0.0 : ((k % 2 == 1) ? mag : -mag) * 25.0 * MMF;
                        SubTransaction tr = null;
                        // Each attempt runs in its own sub-transaction, so a failed attempt's
                        // trays, trims and joins can be undone.
                        try { tr = new SubTransaction(doc); tr.Start(); }
                        catch { tr = null; }
                        if (tr == null) break;           // no sub-transaction available
                        string e1 = null;
                        int fq = 0;
                        bool ok = false;
                        try { ok = ConnectTraysCore1(doc, elA, elB, trayMode, plan,
                                win, out e1, out fq); }
                        catch (Exception ex) { e1 = ex.Message; }
                        // An attempt is kept only when it succeeded and every fitting joined. The
                        // committed attempt becomes the result and the remaining shifts are
                        // skipped.
                        if (ok && fq == 0)
                        {
                            tr.Commit();                 // full run: stands on top
                            err = null; fitFail = 0;
                            return true;
                        }
                        // Rolling back removes the attempt's elements. The static counters are not
                        // part of the model, so they are restored by hand on the next line.
                        try { tr.RollBack(); } catch { }
                        _stTrays = s0; _stFit = s1; _stFail = s2;
                        _stLenFt = s4; _stAvoid = s3;
                        if (k == 0) err = e1;
                        // In element-to-element mode, a hard failure stops the shifted tries.
                        if (!trayMode && !ok) break;     // zero shift is always tried
                    }
                }
            }
            finally { _eqShiftFt = 0.0; _eqNearest = false; _eqTry = false; }
            // The flags are cleared again so the final plain attempt sees no shift.
            _eqShiftFt = 0.0; _eqNearest = false; _eqTry = false;
            return ConnectTraysCore1(doc, elA, elB, trayMode, plan,
                win, out err, out fitFail);
        }

        // EQ-OUT: shift a simple Z-only drop END parallel to the plan leg by
        // _eqShiftFt, only if it stays over the element's footprint.
        static void ShiftDropEnd(List<XYZ> pts, int iA, int iB, int iC, Element el)
        {
            try
            {
                // Tray ends have connectors to meet, so only non-tray elements get their drop
                // moved.
                if (el == null || IsTrayElem(el)) return;
                XYZ A = pts[iA], B = pts[iB], C = pts[iC];
                if (Math.Abs(A.X - B.X) > 1e-6 || Math.Abs(A.Y - B.Y) > 1e-6 ||
                    Math.Abs(A.Z - B.Z) * 304.8 < MinSegMm) return;
                XYZ o = new XYZ(C.X - B.X, C.Y - B.Y, 0);
                double ol = o.GetLength();
                // The plan leg must be at least 1 mm long and level within 1 mm. Otherwise there
                // is no direction to slide along.
                if (ol * 304.8 < 1.0 || Math.Abs(C.Z - B.Z) * 304.8 > 1.0) return;
                XYZ t = o.Normalize();
                double ex = A.X + t.X * _eqShiftFt, ey = A.Y + t.Y * _eqShiftFt;
                BoundingBoxXYZ b = el.get_BoundingBox(null);
                if (b == null) return;
                // The moved drop must still land within the element's bounding box, widened by one
                // MMF on each side.
                if (ex < b.Min.X - MMF || ex > b.Max.X + MMF ||
                    ey < b.Min.Y - MMF || ey > b.Max.Y + MMF) return;
                // Keeps the plan leg long enough for its fittings. Example: a 200 mm leg with a
                // +150 mm shift leaves 50 mm, which is rejected when MinSegMm exceeds 50.
                if ((ol - _eqShiftFt) * 304.8 < MinSegMm) return;
                pts[iA] = new XYZ(ex, ey, A.Z);
                pts[iB] = new XYZ(ex, ey, B.Z);
            }
            catch { }
        }

        /// <summary>
        /// Draws one attempt of the run and returns false with err set on any routing failure. Tray
        /// mode extends elA toward elB, either by an elevation-plane route, an equipment bend, or
        /// RoutePts. Element mode routes at an elevation with tray and equipment avoidance. The
        /// route points then become CableTray segments that are joined to each other and to the end
        /// connectors.
        /// </summary>
        static bool ConnectTraysCore1(Document doc,
            Element elA, Element elB, bool trayMode, ViewPlan plan,
            DrawCableTrayWindow win, out string err, out int fitFail)
        {
            err = null;
            fitFail = 0;
            Level lvl = ConnectLevel(doc, plan, win);
            if (lvl == null) { err = "No level found in the project."; return false; }

            // tray type, size, workset and comment from the source tray in
            // tray mode; otherwise from the window settings
            ElementId typeId;
            double w, h;
            WorksetId wsd = null;
            string cmtd = null;
            // Cleared first so a failed attempt leaves no lock data behind.
            _pendLock = null;
            if (trayMode)
            {
                typeId = elA.GetTypeId();
                w = ParamFt(elA, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                h = ParamFt(elA, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                try
                {
                    Parameter pw = elA.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    // The partition parameter's integer value is the workset id the new segments
                    // are put into.
                    if (pw != null) wsd = new WorksetId(pw.AsInteger());
                }
                catch { }
                try
                {
                    Parameter pc = elA.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (pc != null) cmtd = pc.AsString();
                }
                catch { }
            }
            else { typeId = win.TypeId; w = win.WidthMm * MMF; h = win.HeightMm * MMF; wsd = _joinWs; }

            // end points and connectors of the run
            Connector cA = null, cB = null;
            XYZ a0 = null, b0 = null;
            List<XYZ> route = null;
            ElementId lvlId = null;

            if (trayMode)
            {
                // End points are resolved in three steps. First A's end is found toward B's box
                // centre, then B's end toward that point, then A's end again toward B's actual
                // end. Each step can pick a different free end.
                if (!EndPt(elA, Util.BBoxCenter(elB), out cA, out a0))
                { err = "This tray has no free end to extend."; return false; }
                if (!EndPt(elB, a0, out cB, out b0))
                { err = "The target tray / fitting has no free end."; return false; }
                if (!EndPt(elA, b0, out cA, out a0))
                { err = "This tray has no free end to extend."; return false; }
                // run at the chosen elevation above the level: the target end is
                // taken at that height and the route is laid in that plane.
                if (win.ConnectTrayElev)
                {
                    // The centre height is the level elevation plus the chosen offset plus half
                    // the tray height. This puts the tray underside at the chosen offset. Example:
                    // level 0, offset 3000 mm and height 100 mm give a centre at 3050 mm.
                    double zSec = lvl.ProjectElevation + win.ConnectElevMm * MMF + h / 2.0;
                    if (!EndPtAtZ(elB, a0, zSec, out cB, out b0))
                    { err = "The target element has no free end."; return false; }
                    if (!EndPt(elA, b0, out cA, out a0))
                    { err = "This tray has no free end to extend."; return false; }
                    route = RoutePtsAtZ(a0, cA, b0, cB, zSec,
                        win.ConnectRoute == "straight" ? "hv" : win.ConnectRoute);
                    if (route == null)
                    { err = "The elements are too close to route a tray."; return false; }
                    lvlId = lvl.Id;
                }
                else
                {
                    // tried records that the cross-point bend was attempted; sc records that it
                    // produced the route and connector.
                    bool tried = false, sc = false;
                    // an element target without a tray connector: move the source
                    // tray's end along its own line to a cross point, then bend
                    // onto the element
                    if (cB == null && !IsTrayElem(elB) &&
                        elA is Autodesk.Revit.DB.Electrical.CableTray)
                    {
                        BoundingBoxXYZ eb = elB.get_BoundingBox(null);
                        var ca = elA.Location as LocationCurve;
                        Line la = ca != null ? ca.Curve as Line : null;
                        if (eb != null && la != null)
                        {
                            // 1: the tray runs above the element, 2: below it, 0: level
                            int below = (a0.Z - eb.Max.Z) * 304.8 >= MinSegMm ? 1
                                : (eb.Min.Z - a0.Z) * 304.8 >= MinSegMm ? 2 : 0;
                            // aNear is the tray end next to a0 and aFar the opposite end. tan
                            // points from far to near, so positive distances along it extend the
                            // tray past its free end.
                            XYZ pA = la.GetEndPoint(0), pB = la.GetEndPoint(1);
                            XYZ aNear = pA.DistanceTo(a0) <= pB.DistanceTo(a0) ? pA : pB;
                            XYZ aFar = ReferenceEquals(aNear, pA) ? pB : pA;
                            XYZ tan = new XYZ(aNear.X - aFar.X, aNear.Y - aFar.Y, 0);
                            // Only a horizontal tray, level within 1 mm, can be slid along its own
                            // line.
                            if (tan.GetLength() > 1e-9 && Math.Abs(aNear.Z - aFar.Z) * 304.8 < 1.0)
                            {
                                tan = tan.Normalize();
                                tried = true;
                                // The footprint centre is taken at the tray's height, so every
                                // distance below is measured in plan.
                                XYZ cen = new XYZ((eb.Min.X + eb.Max.X) / 2.0,
                                    (eb.Min.Y + eb.Max.Y) / 2.0, a0.Z);
                                // clip the extension LINE to B's footprint - it
                                // enters and exits through B's faces
                                bool any = false;
                                double enterT = 0, exitT = 0;
                                {
                                    // This is a slab test of the tray line against the footprint
                                    // rectangle. t0 and t1 are the entry and exit distances along
                                    // tan from a0, in feet, because tan is a unit vector. A
                                    // negative t0 means the footprint starts behind a0.
                                    double[] oo = { a0.X, a0.Y }, dd = { tan.X, tan.Y };
                                    double[] lo = { eb.Min.X, eb.Min.Y }, hi = { eb.Max.X, eb.Max.Y };
                                    double t0 = double.NegativeInfinity, t1 = double.PositiveInfinity;
                                    bool hit = true;
                                    for (int i = 0; i < 2 && hit; i++)
                                    {
                                        if (Math.Abs(dd[i]) < 1e-9) { if (oo[i] < lo[i] || oo[i] > hi[i]) hit = false; continue; }
                                        double ta = (lo[i] - oo[i]) / dd[i], tb = (hi[i] - oo[i]) / dd[i];
                                        if (ta > tb) { double sw = ta; ta = tb; tb = sw; }
                                        t0 = Math.Max(t0, ta); t1 = Math.Min(t1, tb);
                                        if (t0 > t1) hit = false;
                                    }
                                    // A footprint crossing is used only in the nearest-spot pass,
                                    // and only when the chord inside the footprint is at least 50
                                    // mm.
                                    if (hit && _eqNearest && (t1 - t0) * 304.8 >= 50.0) { any = true; enterT = t0; exitT = t1; }
                                }
                                // proj is how far to move the tray end along its line. With a
                                // crossing, a tray above or below stops at the chord's middle,
                                // while a level tray stops MinSegMm before the entry face. Without
                                // one, the end stops at the centre's foot on the line. The shift
                                // is then added. Example: entry at 1.0 ft and exit at 2.0 ft with
                                // the tray above gives proj 1.5 ft.
                                double proj = any ? (below != 0 ? (enterT + exitT) / 2.0 : enterT - MinSegMm * MMF) + _eqShiftFt
                                    : (cen.X - a0.X) * tan.X + (cen.Y - a0.Y) * tan.Y + _eqShiftFt;
                                XYZ cross = new XYZ(a0.X + tan.X * proj, a0.Y + tan.Y * proj, a0.Z);
                                // The cross point must stay at least MinSegMm beyond the far end,
                                // so the trimmed tray keeps a usable length and does not flip
                                // direction.
                                if (((cross.X - aFar.X) * tan.X + (cross.Y - aFar.Y) * tan.Y) * 304.8 >= MinSegMm)
                                {
                                    // from the cross point: the way to the element's
                                    // centre and its part normal to the tray line
                                    double vxC = cen.X - cross.X, vyC = cen.Y - cross.Y;
                                    double vLen = Math.Sqrt(vxC * vxC + vyC * vyC) * 304.8;
                                    XYZ nrm = new XYZ(-tan.Y, tan.X, 0);
                                    // useD is the signed sideways distance from the tray line to
                                    // the footprint centre. target is the centre's foot at that
                                    // distance, placed normal to the line.
                                    double useD = vxC * nrm.X + vyC * nrm.Y;
                                    double useMm = Math.Abs(useD) * 304.8;
                                    XYZ target = new XYZ(cross.X + nrm.X * useD, cross.Y + nrm.Y * useD, a0.Z);
                                    List<XYZ> pts = new List<XYZ> { cross };
                                    bool go = true;
                                    if (below == 0)
                                    {
                                        // level with the element: run on into its footprint
                                        if (any)
                                        {
                                            XYZ enter = new XYZ(a0.X + tan.X * enterT, a0.Y + tan.Y * enterT, a0.Z);
                                            // The leg from the cross point to the entry face must
                                            // reach MinSegMm, with a 0.5 mm tolerance. Otherwise
                                            // this bend is dropped.
                                            if ((enterT - proj) * 304.8 < MinSegMm - 0.5) go = false;
                                            else pts.Add(enter);
                                        }
                                        else if (vLen >= MinSegMm)
                                        {
                                            // Dividing by vLen in feet gives a unit vector toward
                                            // the centre. The slab test below starts at t0 = 0, so
                                            // only the forward ray counts and the point where it
                                            // enters the footprint becomes the end.
                                            double ux = vxC / (vLen / 304.8), uy = vyC / (vLen / 304.8);
                                            double[] oo = { cross.X, cross.Y }, dd = { ux, uy };
                                            double[] lo = { eb.Min.X, eb.Min.Y }, hi = { eb.Max.X, eb.Max.Y };
                                            double t0 = 0.0, t1 = double.MaxValue;
                                            bool hit = true;
                                            for (int i = 0; i < 2 && hit; i++)
                                            {
                                                if (Math.Abs(dd[i]) < 1e-9) { if (oo[i] < lo[i] || oo[i] > hi[i]) hit = false; continue; }
                                                double ta = (lo[i] - oo[i]) / dd[i], tb = (hi[i] - oo[i]) / dd[i];
                                                if (ta > tb) { double sw = ta; ta = tb; tb = sw; }
                                                t0 = Math.Max(t0, ta); t1 = Math.Min(t1, tb);
                                                if (t0 > t1) hit = false;
                                            }
                                            if (!hit || t0 * 304.8 < MinSegMm) go = false;
                                            else pts.Add(new XYZ(cross.X + ux * t0, cross.Y + uy * t0, a0.Z));
                                        }
                                        else go = false;
                                    }
                                    else
                                    {
                                        // A tray below the element rises to its underside; a tray
                                        // above drops to its top.
                                        double zB = below == 2 ? eb.Min.Z : eb.Max.Z;
                                        if (any)
                                        {
                                            // The vertical leg must stand within the footprint,
                                            // widened by one MMF.
                                            if (cross.X < eb.Min.X - MMF || cross.X > eb.Max.X + MMF ||
                                                cross.Y < eb.Min.Y - MMF || cross.Y > eb.Max.Y + MMF)
                                            { err = "EQ-OUT: the vertical leg would leave the equipment."; return false; }
                                            pts.Add(new XYZ(cross.X, cross.Y, zB));
                                        }
                                        else if (useMm >= MinSegMm)
                                        {
                                            // bend at the foot normal to the tray line, then drop
                                            double reach = 2.0 * ElbowArmMm(doc, typeId, w) + 25.0;
                                            bool overFP = target.X >= eb.Min.X - MMF && target.X <= eb.Max.X + MMF &&
                                                          target.Y >= eb.Min.Y - MMF && target.Y <= eb.Max.Y + MMF;
                                            if (_eqTry && !_eqNearest && (useMm < reach || !overFP)) go = false;
                                            else
                                            {
                                                pts.Add(new XYZ(target.X, target.Y, a0.Z));
                                                pts.Add(new XYZ(target.X, target.Y, zB));
                                            }
                                        }
                                        else
                                        {
                                            // the foot is too near for a bend: drop straight
                                            // down / up from the cross point
                                            if (cross.X < eb.Min.X || cross.X > eb.Max.X || cross.Y < eb.Min.Y || cross.Y > eb.Max.Y)
                                            { err = "EQ-OUT: the vertical leg would leave the equipment."; return false; }
                                            pts.Add(new XYZ(cross.X, cross.Y, zB));
                                        }
                                    }
                                    if (go)
                                    {
                                        // The source tray is trimmed or extended only when the
                                        // move is at least 1 mm. The far end is kept, and the
                                        // curve keeps its original start/end order. Connected
                                        // connectors are counted before and after the change.
                                        if (Math.Abs(proj) * 304.8 >= 1.0)
                                        {
                                            int conA = 0;
                                            try { foreach (Connector c2 in Util.GetConnectors(elA)) if (c2.IsConnected) ++conA; } catch { }
                                            bool anchorA = aNear.DistanceTo(pA) < 1e-9;
                                            ca.Curve = anchorA
                                                ? Line.CreateBound(cross, new XYZ(aFar.X, aFar.Y, aFar.Z))
                                                : Line.CreateBound(new XYZ(aFar.X, aFar.Y, aFar.Z), cross);
                                            doc.Regenerate();
                                            if (_eqTry)
                                            {
                                                int conA2 = 0;
                                                try { foreach (Connector c2 in Util.GetConnectors(elA)) if (c2.IsConnected) ++conA2; } catch { }
                                                // In shifted tries, losing any existing connection
                                                // fails the attempt; a plain run accepts the loss.
                                                if (conA2 < conA)
                                                { err = _eqNearest ? "EQ-NET: the tray cannot keep its connection."
                                                    : "EQ-MID: the tray cannot keep its connection at the middle."; return false; }
                                            }
                                        }
                                        Connector cNear = NearestFree(elA, cross);
                                        if (cNear != null)
                                        { cA = cNear; a0 = cross; b0 = pts[pts.Count - 1]; route = pts; sc = true;
                                            lvlId = Util.GetLevelIdFromElement(doc, elA, a0); }
                                    }
                                }
                            }
                        }
                    }
                    // The middle-spot pass fails outright when the bend was attempted but produced
                    // nothing, so the caller can try the next shift.
                    if (!sc && tried && _eqTry && !_eqNearest)
                    { err = "EQ-MID: the middle of the surface cannot be reached."; return false; }
                    // A connector-less target end level with the tray within MinSegMm leaves no
                    // vertical leg. If the two box centres differ in height by at least MinSegMm,
                    // the target becomes the surface point at B's centre height under a0.
                    if (!sc && cB == null && Math.Abs(b0.Z - a0.Z) * 304.8 < MinSegMm)
                    {
                        // the element end is too level with the tray for a bend -
                        // aim at the element's surface at its own centre height
                        // when the centres lie far enough apart in Z
                        double zA = Util.BBoxCenter(elA).Z, zB = Util.BBoxCenter(elB).Z;
                        if (Math.Abs(zB - zA) * 304.8 >= MinSegMm)
                            b0 = Util.NearestSurfacePt(elB, new XYZ(a0.X, a0.Y, zB));
                    }
                    if (!sc)
                        route = RoutePts(a0, b0, cB == null && win.ConnectRoute == "straight" ? "hv" : win.ConnectRoute);
                    // drop first: go vertical from A's end to B's height, then
                    // across to B if that leg is long enough for its fitting
                    if (!sc && _dropFirst && route != null &&
                        Math.Abs(b0.Z - a0.Z) * 304.8 >= MinSegMm)
                    {
                        XYZ stub = new XYZ(a0.X, a0.Y, b0.Z);
                        double stubMm = Math.Sqrt((b0.X - stub.X) * (b0.X - stub.X) +
                            (b0.Y - stub.Y) * (b0.Y - stub.Y)) * 304.8;
                        if (stubMm >= 10.0 && stubMm < MinSegMm)
                        { err = "No room for the fitting between the drop and the equipment (" +
                            stubMm.ToString("0", CultureInfo.InvariantCulture) + " mm)."; return false; }
                        route = new List<XYZ> { a0, stub };
                        if (stubMm >= MinSegMm) route.Add(b0);
                        else route[1] = b0;
                    }
                    if (route == null)
                    { err = "The elements are too close to route a tray (gap " +
                            (a0.DistanceTo(b0) * 304.8).ToString("0.0", CultureInfo.InvariantCulture) + " mm < 10 mm)."; return false; }
                    if (!sc) lvlId = Util.GetLevelIdFromElement(doc, elA, a0);
                }
            }
            else
            {
                // element-to-element run at the chosen elevation above the
                // level; avoiding other trays may move it to another height and
                // route it again (at most 6 attempts).
                double zT = lvl.ProjectElevation + win.ConnectElevMm * MMF + h / 2.0;
                bool avoidAll = false;
                // Each pass recomputes both ends at height zT and routes again. AvoidDips returns
                // 0 when nothing is in the way, or 1 with a detour route. Other results ask AvoidZ
                // for a new height, and the loop repeats with it. The loop runs at most 6 passes.
                for (int az = 0; az < 6; az++)
                {
                    if (!EndPtAtZ(elA, Util.BBoxCenter(elB), zT, out cA, out a0))
                    { err = "Element A has no free cable tray end."; return false; }
                    if (!EndPtAtZ(elB, a0, zT, out cB, out b0))
                    { err = "Element B has no free cable tray end."; return false; }
                    if (!EndPtAtZ(elA, b0, zT, out cA, out a0))
                    { err = "Element A has no free cable tray end."; return false; }
                    route = _routePick != null ? RoutePtsAtZPick(a0, cA, b0, cB, zT, _routePick)
                        : RoutePtsAtZ(a0, cA, b0, cB, zT, win.ConnectRoute == "straight" ? "hv" : win.ConnectRoute);
                    if (route == null)
                    { err = "The elements are too close to route a tray."; return false; }
                    // EQ-OUT: a drop END parallel to a plan leg backs off
                    // along it by the shift - only an end without a tray connector
                    if (_eqShiftFt != 0.0 && route.Count >= 3)
                    {
                        int m0 = route.Count;
                        if (cA == null) ShiftDropEnd(route, 0, 1, 2, elA);
                        if (cB == null && m0 - 2 > 1) ShiftDropEnd(route, m0 - 1, m0 - 2, m0 - 3, elB);
                    }
                    // avoid tray-over / tray-under
                    if (win.ConnectAvoid == "off") break;
                    List<XYZ> bright;
                    int wr = AvoidDips(doc, route, zT, w, h, elA, elB,
                                       win.ConnectAvoid == "over", out bright);
                    if (wr == 0) break;
                    if (wr == 1) { route = bright; avoidAll = true; break; }
                    double zSh;
                    if (!AvoidZ(doc, route, zT, w, h, elA, elB,
                                win.ConnectAvoid == "over", out zSh)) break;
                    zT = zSh; avoidAll = true;
                }
                if (avoidAll) _stAvoid++;
                if (win.EquipAvoid != "off")
                {
                    List<XYZ> brEq;
                    string blocker;
                    // The codes are: 3 means skipping was chosen, 2 means no dip fits, 1 means a
                    // dip route was found, and other values keep the route.
                    int wr = AvoidEquipDips(doc, route, zT, w, h, elA, elB,
                                           win.EquipAvoid == "over", win.EquipAvoid == "skip", out brEq, out blocker);
                    if (wr == 3) { err = "Equipment \"" + blocker + "\" is in the way - run skipped (draw it by hand)."; return false; }
                    if (wr == 2) { err = "Equipment \"" + blocker + "\" is in the way and a dip over / under it does not fit (not enough room) - run not drawn."; return false; }
                    if (wr == 1) { route = brEq; _stAvoid++; }
                }
                lvlId = lvl.Id;
            }
            if (route.Count < 2) { err = "The elements are too close to route a tray."; return false; }

            // tray between consecutive points
            string segErr = null;
            var made = new List<CableTray>();
            // One tray is created per consecutive point pair. Errors are caught per segment, and
            // only the first message is kept.
            for (int k = 0; k + 1 < route.Count; k++)
            {
                try
                {
                    CableTray seg = CableTray.Create(doc, typeId, route[k], route[k + 1], lvlId);
                    if (w > 0) SetMm(seg, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, w / MMF);
                    if (h > 0) SetMm(seg, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, h / MMF);
                    Util.SetWorkset(seg, wsd);        // partition param
                    if (cmtd != null) Util.SetComment(seg, cmtd);
                    made.Add(seg);
                }
                catch (Exception mex) { if (segErr == null) segErr = mex.Message; }
            }
            // The run is refused unless every leg was created. In the shifted path, the rollback
            // removes the legs already made.
            if (made.Count != route.Count - 1)
            { err = "A tray segment could not be drawn" + (segErr != null ? ": " + segErr : "."); return false; }
            doc.Regenerate();
            // Leg geometry is regenerated before the vertical legs are aligned, using the start
            // connector.
            AlignVerticalLegs(doc, made, route, cA);

            _stTrays += made.Count;
            for (int k = 0; k + 1 < route.Count; k++) _stLenFt += route[k].DistanceTo(route[k + 1]);
            Func<Connector, Connector, bool> tryFit = (x, y) =>
            { if (Join(doc, x, y)) { _stFit++; return true; } return false; };
            // Neighbouring legs are joined at their shared route point, then the first and last
            // legs are joined to the end connectors when those exist. Each failed join adds one to
            // fitFail.
            for (int k = 0; k + 1 < made.Count; k++)
                if (!tryFit(NearestFree(made[k], route[k + 1]), NearestFree(made[k + 1], route[k + 1])))
                    fitFail++;
            if (cA != null && !tryFit(NearestFree(made[0], a0), cA)) fitFail++;
            if (cB != null && !tryFit(NearestFree(made[made.Count - 1], b0), cB)) fitFail++;

            // lock data for the drawn run
            try { _pendLock = MakeLock(doc, elA, elB, trayMode, win, lvl, typeId, w, h, made); }
            catch { _pendLock = null; }
            // equipment pass: after regeneration every leg must still lie on
            // its planned line and be long enough for its fittings
            if (_eqTry && trayMode && !win.ConnectTrayElev)
            {
                try
                {
                    doc.Regenerate();
                    for (int mi = 0; mi < made.Count; mi++)
                    {
                        LocationCurve lc = made[mi].Location as LocationCurve;
                        if (lc != null)
                        {
                            XYZ cross = route[mi + 1] - route[mi];
                            XYZ tan = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
                            double legMm = lc.Curve.Length * 304.8;
                            // no end of the tray may leave its own leg line by
                            // more than 3 mm, nor the direction turn away
                            bool offLine = cross.GetLength() > 1e-9 && tan.GetLength() > 1e-9 &&
                                           cross.Normalize().DotProduct(tan.Normalize()) < 0.99;
                            if (!offLine && cross.GetLength() > 1e-9)
                            {
                                XYZ u0 = cross.Normalize();
                                double ln = cross.GetLength();
                                foreach (XYZ ep in new[] { lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1) })
                                {
                                    XYZ rel = ep - route[mi];
                                    double proj = rel.DotProduct(u0);
                                    XYZ perp = rel - u0 * proj;
                                    if (proj < -3.0 * MMF || proj > ln + 3.0 * MMF || perp.GetLength() > 3.0 * MMF)
                                    { offLine = true; break; }
                                }
                            }
                            if (legMm < 10.0 || offLine)
                            { err = (_eqNearest ? "EQ-NEAR" : "EQ-MID") + ": leg " + (mi + 1) +
                                " is too short for its fittings (" + legMm.ToString("0", CultureInfo.InvariantCulture) + " mm left)."; return false; }
                        }
                    }
                }
                catch { }
            }
            // The failed joins are added to the run statistics even when the run succeeds.
            _stFail += fitFail;
            return true;
        }

        // Rotate the tray's connector cross-section to `want` (horizontal unit)
        // about the Z axis through `pt`. Tray width = BasisX, height = BasisY.
        static void RollTo(Document doc, Element tray, XYZ pt, XYZ want)
        {
            try
            {
                if (want == null || want.GetLength() < 1e-9) return;
                MEPCurve mc = tray as MEPCurve; if (mc == null) return;
                Connector c = null;
                foreach (Connector k in mc.ConnectorManager.Connectors)
                    if (k.ConnectorType == ConnectorType.End) { c = k; break; }
                if (c == null) return;
                // if the connector reports the tray's width as its height, the
                // width axis is BasisY
                double w = ParamFt(tray, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                XYZ cur = c.CoordinateSystem.BasisX;
                try { if (w > 0 && Math.Abs(c.Width - w) > 1e-4 && Math.Abs(c.Height - w) < 1e-4)
                          cur = c.CoordinateSystem.BasisY; } catch { }
                cur = new XYZ(cur.X, cur.Y, 0); if (cur.GetLength() < 1e-9) return;
                cur = cur.Normalize();
                want = new XYZ(want.X, want.Y, 0); if (want.GetLength() < 1e-9) return;
                want = want.Normalize();
                double ang = Math.Atan2(cur.X * want.Y - cur.Y * want.X,
                                        cur.X * want.X + cur.Y * want.Y);
                if (ang > Math.PI / 2) ang -= Math.PI;
                else if (ang < -Math.PI / 2) ang += Math.PI;
                if (Math.Abs(ang) < 1e-4) return;
                ElementTransformUtils.RotateElement(doc, tray.Id,
                    Line.CreateBound(new XYZ(pt.X, pt.Y, 0), new XYZ(pt.X, pt.Y, 1)), ang);
                doc.Regenerate();
            }
            catch { }
        }

        // horizontal unit normal of a connector's cross-section (null if vertical)
        static XYZ WantFromConn(Connector c)
        {
            if (c == null) return null;
            try
            {
                XYZ bz = c.CoordinateSystem.BasisZ;
                if (Math.Abs(bz.Z) < 0.01)
                    return XYZ.BasisZ.CrossProduct(
                        new XYZ(bz.X, bz.Y, 0).Normalize());
                XYZ c2 = c.CoordinateSystem.BasisX;   // vertical tray: plan direction
                XYZ hbx = new XYZ(c2.X, c2.Y, 0);
                return hbx.GetLength() > 1e-6 ? hbx.Normalize() : null;
            }
            catch { return null; }
        }
    }
}
