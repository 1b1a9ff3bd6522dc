/*
 * Edits existing straight, horizontal cable trays from the Edit Cable Tray window. EditRun reads
 * the window's Mode, runs the needed picks, and hands off to selection handling, the size / bottom
 * change, a dip, or a level step. A dip or step places points along the tray in plan, measured in
 * feet from the start point p0 along its unit direction. It checks that the slopes and 300 mm
 * straights fit, then passes the points and the neighbours' connector data to EditRebuild inside a
 * transaction that is rolled back on failure. After a width change, SectionsOfTrays finds "SECTION
 * n-n" notes whose leaders end on the new trays, and AskSectionUpdate offers to draw them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    public partial class DrawCableTrayCommand : IExternalCommand
    {
        // ===================== EDIT EXISTING CABLE TRAYS =====================

        /// <summary>Dips one straight horizontal tray to a new level around a spot:
        /// slope down / up, a flat part at the new level, and a slope back.</summary>
        private static bool EditDip(Document doc, CableTray T, double s, double halfFlat, double nz,
            double angDeg, List<ElementId> created, out int fitFail, out string err)
        {
            // Both out values are set first, so every early return leaves them defined.
            err = null; fitFail = 0;
            XYZ p0, p1;
            if (!EditLine(T, out p0, out p1)) { err = "This tray is not a straight tray."; return false; }
            // Coordinates are in feet and 304.8 turns them into mm, so the tray counts as
            // horizontal only when its ends differ in height by less than 1 mm.
            if (Math.Abs(p0.Z - p1.Z) * 304.8 >= 1)
            { err = "This tray is not horizontal (it is a rise / drop / slope). Pick a horizontal tray."; return false; }
            // oz is the original centreline height; p0 alone is enough because both ends match.
            double oz = p0.Z;
            double dz = Math.Abs(nz - oz);
            if (dz * 304.8 < 1) { err = "The tray is already at that elevation."; return false; }
            double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
            double L = Math.Sqrt(dx * dx + dy * dy);
            if (L * 304.8 < 100) { err = "The tray is too short."; return false; }
            // ux, uy is the unit direction in plan; with pt below, a distance sv from p0 maps to a
            // point on the tray's plan line.
            double ux = dx / L, uy = dy / L;
            // The run is the horizontal length of one slope, dz / tan(angle): dz 0.5 ft at 45°
            // gives 0.5 ft, and at 30° about 0.866 ft. Angles of 89.5° or more count as vertical,
            // with no run.
            double runL = (angDeg >= 89.5) ? 0 : dz / Math.Tan(angDeg * Math.PI / 180.0);   // slope run (ft)
            double c = 0.984251968503937;   // 300 mm straight each side for the fittings
            // aL and aR are where the slopes leave the old level; the flat part spans s ±
            // halfFlat. Example: s 10 ft, halfFlat 1, runL 0.5 gives aL 8.5 and aR 11.5.
            double aL = s - halfFlat - runL, aR = s + halfFlat + runL;   // the dip needs this much
            // Each slope must leave at least c of straight tray to its end. With L 12 ft, aR 11.5
            // is more than 12 - 0.984 = 11.016, so the dip is refused.
            if (aL < c || aR > L - c)
            {
                // gapM is the total length needed in mm: two slopes, the flat part, and 300 mm
                // each side.
                double gapM = (2.0 * (halfFlat + runL) + 2.0 * c) * 304.8;
                err = "No room on this tray: it is " + F1(L * 304.8) + " mm long, the dip needs at least " + F1(gapM) +
                      " mm (slope + flat part + 300 mm each side for the fittings) and must be centred on the spot. Use a steeper SLOPE, a shorter FLAT LENGTH, or a different tray.";
                return false;
            }
            var cons = Util.GetConnectors(T);
            // The connectors nearest each end point are used. The first element joined to each of
            // them has its owner id and connector origin handed to EditRebuild.
            Connector m0 = Util.NearestConn(cons, p0).Item1, m1 = Util.NearestConn(cons, p1).Item1;
            Connector other0 = m0 == null ? null : EditOthers(m0, T).FirstOrDefault();
            Connector other1 = m1 == null ? null : EditOthers(m1, T).FirstOrDefault();
            double keepW = ParamFt(T, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
            double keepH = ParamFt(T, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
            Func<double, double, XYZ> pt = (sv, zv) => new XYZ(p0.X + ux * sv, p0.Y + uy * sv, zv);
            // Six points give five pieces: old level, a slope to the flat start, the flat part at
            // nz, a slope back, and old level to p1. The original end points are kept.
            var pts = new List<XYZ> { p0, pt(aL, oz), pt(s - halfFlat, nz), pt(s + halfFlat, nz), pt(aR, oz), p1 };
            return EditRebuild(doc, new List<Element> { T }, pts,
                T, keepW, keepH, other0?.Owner.Id, other0?.Origin, other1?.Owner.Id, other1?.Origin, created,
                out fitFail, out err);
        }

        /// <summary>Level step: the tray steps at the clicked point; the shorter side
        /// from there runs at the new level, with an angled step between them.</summary>
        private static bool EditStep(Document doc, CableTray T, double s, double nz,
            double angDeg, List<ElementId> created, out int fitFail, out string err)
        {
            err = null; fitFail = 0;
            XYZ p0, p1;
            if (!EditLine(T, out p0, out p1)) { err = "This tray is not a straight tray."; return false; }
            if (Math.Abs(p0.Z - p1.Z) * 304.8 >= 1)
            { err = "This tray is not horizontal (it is a rise / drop / slope). Pick a horizontal tray."; return false; }
            double oz = p0.Z;
            double dz = Math.Abs(nz - oz);
            if (dz * 304.8 < 1) { err = "The tray is already at that level."; return false; }
            double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
            double L = Math.Sqrt(dx * dx + dy * dy);
            if (L * 304.8 < 100) { err = "The tray is too short."; return false; }
            double ux = dx / L, uy = dy / L;
            // h is the slope run, worked out like runL in EditDip.
            double h = (angDeg >= 89.5) ? 0 : dz / Math.Tan(angDeg * Math.PI / 180.0);   // slope run (0 for a vertical step)
            double c = 0.984251968503937;   // 300 mm straight for the fitting
            bool atEnd = (s >= L / 2.0);          // the end nearer the spot changes level
            // Example: L 20 ft and s 14 gives atEnd, so the 6 ft from the spot to p1 moves to the
            // new level. s 5 would instead move the 5 ft from p0.
            double len = atEnd ? (L - s) : s;     // from the step to this part's end
            // The spot must be c from both ends, and the moving part must hold the slope run plus
            // c of straight tray.
            if (s < c || s > L - c || len < h + c)
            {
                double gapM = (h + c) * 304.8;
                err = "No room on this tray: from the clicked point to the end it needs at least " + F1(gapM) +
                      " mm (slope + 300 mm for the fitting), and the point must be 300 mm away from both ends. Click farther from the end, use a steeper SLOPE, or pick a longer tray.";
                return false;
            }
            var cons = Util.GetConnectors(T);
            Connector m0 = Util.NearestConn(cons, p0).Item1, m1 = Util.NearestConn(cons, p1).Item1;
            Connector other0 = m0 == null ? null : EditOthers(m0, T).FirstOrDefault();
            Connector other1 = m1 == null ? null : EditOthers(m1, T).FirstOrDefault();
            // Only the end that stays at the old level may have a neighbour; the end that moves
            // must be free.
            if ((atEnd && other1 != null) || (!atEnd && other0 != null))
            { err = "The end of the tray that must change level is connected to another tray / fitting. Use step 1-2 instead: Select part (this tray and the ones after it), type the new BOTTOM and press Apply."; return false; }
            double keepW = ParamFt(T, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
            double keepH = ParamFt(T, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
            Func<double, double, XYZ> pt = (sv, zv) => new XYZ(p0.X + ux * sv, p0.Y + uy * sv, zv);
            var pts = new List<XYZ>();
            // atEnd: old level p0 to s, slope from s to s + h, then the new level out to p1's plan
            // position. Otherwise the mirror: new level from p0's plan position to s - h, a slope
            // to s, then old level to p1.
            if (atEnd) { pts.Add(p0); pts.Add(pt(s, oz)); pts.Add(pt(s + h, nz)); pts.Add(new XYZ(p1.X, p1.Y, nz)); }
            else { pts.Add(new XYZ(p0.X, p0.Y, nz)); pts.Add(pt(s - h, nz)); pts.Add(pt(s, oz)); pts.Add(p1); }
            return EditRebuild(doc, new List<Element> { T }, pts, T, keepW, keepH,
                other0?.Owner.Id, other0?.Origin, other1?.Owner.Id, other1?.Origin, created,
                out fitFail, out err);
        }

        /// <summary>Runs one action of the Edit Cable Tray window: pick a part, take the
        /// current selection, apply the new size / bottom, or dip / step a tray.</summary>
        internal static void EditRun(UIDocument uidoc, Document doc, EditCableTrayWindow win)
        {
            // Only a plan view with a generating level is passed to ConnectLevel; any other view
            // passes null.
            ViewPlan plan = doc.ActiveView as ViewPlan;
            if (plan != null && plan.GenLevel == null) plan = null;
            Level lvl = ConnectLevel(doc, plan, null);
            if (lvl == null) { win.SetErr("No level found in the project."); return; }
            win.SetLevel(lvl.Name);

            // Each Mode branch ends with return, so only one action runs per call.
            if (win.Mode == "select")
            {
                IList<Reference> refs;
                // Escape during a pick throws OperationCanceledException, which ends the action
                // with no message.
                try
                {
                    refs = uidoc.Selection.PickObjects(ObjectType.Element, new CtTrayOrFitFilter(),
                        "Select the PART of the tray (trays and fittings): click or drag a rectangle, then press Finish");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                EditSetSel(uidoc, doc, win, refs.Select(r => r.ElementId).ToList(), lvl);
                return;
            }
            if (win.Mode == "selection")
            {
                EditSetSel(uidoc, doc, win, uidoc.Selection.GetElementIds().ToList(), lvl);
                return;
            }
            if (win.Mode == "apply")
            {
                // The stored ids are resolved again; deleted elements and anything that is not a
                // tray or tray fitting are dropped.
                List<Element> part = win.Sel.Select(id => doc.GetElement(id))
                    .Where(e => e != null && (e is CableTray || IsTrayFit(e))).ToList();
                if (part.Count == 0) { win.SetErr("Select the part of the tray first (step 1) - the old selection no longer exists."); return; }
                // When the bottom is not being changed, EditSize handles the size alone. Otherwise
                // EditChain runs in one transaction that commits only on success, so a failed edit
                // leaves the model as it was.
                if (!win.DoB) { EditSize(uidoc, doc, win, part); return; }
                var made = new List<ElementId>();
                int fitFail;
                string msg;
                bool ok;
                using (Transaction tx = EditTx(doc, "DRABEBEX Edit Cable Tray"))
                {
                    ok = EditChain(doc, part, win, lvl, made, out fitFail, out msg);
                    if (ok) tx.Commit(); else tx.RollBack();
                }
                if (!ok) { win.SetErr(msg); return; }
                // The new pieces go to EditSetSel as the current part. The section redraw report
                // is then added after EditChain's message.
                EditSetSel(uidoc, doc, win, made, lvl);
                msg += AskSectionUpdate(uidoc, doc, win, made.Select(id => doc.GetElement(id)).Where(e => e != null).ToList());
                win.SetStatus(msg);
                return;
            }
            if (win.Mode == "dipx" || win.Mode == "dipe" || win.Mode == "dipp" || win.Mode == "step")
            {
                // dipx crosses a tray or equipment found near the click, dipe asks for the
                // equipment, dipp dips at the clicked spot, and step makes a level step.
                bool cross = win.Mode == "dipx" || win.Mode == "dipe";
                bool equip = win.Mode == "dipe";
                Reference pick;
                try
                {
                    pick = uidoc.Selection.PickObject(ObjectType.Element, new CtTrayPickFilter(),
                        cross
                            ? (equip
                                ? "Click the cable tray that must go OVER / UNDER the equipment (then you click the equipment)"
                                : "Click the cable tray that must go OVER / UNDER, close to the crossing (the tray it crosses is found automatically)")
                            : (win.Mode == "step"
                                ? "Click the cable tray where the slope must START, on the side that must change level"
                                : "Click the cable tray at the SPOT where it must go down / up"));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                CableTray T = doc.GetElement(pick.ElementId) as CableTray;
                XYZ p0, p1;
                if (T == null || !EditLine(T, out p0, out p1)) { win.SetErr("Pick a straight cable tray."); return; }
                double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
                double L = Math.Sqrt(dx * dx + dy * dy);
                // Ends with the same plan position mean a vertical tray; L would be zero in the
                // divisions below.
                if (L < 1e-9) { win.SetErr("This tray is vertical - pick a horizontal tray."); return; }
                double ux = dx / L, uy = dy / L;
                double trayH = ParamFt(T, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                double trayW = ParamFt(T, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                double spot, halfFlat, nz;
                if (cross)
                {
                    CableTray other = null;
                    Element obstacle = null;
                    BoundingBoxXYZ obstacleBox = null;
                    XYZ click = pick.GlobalPoint;
                    // best keeps the plan distance from the click to the nearest crossing found so
                    // far.
                    double best = double.MaxValue;
                    if (equip)
                    {
                        Reference eqRef;
                        try
                        {
                            eqRef = uidoc.Selection.PickObject(ObjectType.Element, new CtEquipPickFilter { Skip = T.Id },
                                "Now click the EQUIPMENT (electrical / mechanical / speciality, or a linked model) the tray must go " + (win.DipOver ? "OVER" : "UNDER"));
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                        Element eq = doc.GetElement(eqRef.ElementId);
                        string boxErr;
                        obstacleBox = EquipBoxForPick(eq, eqRef.GlobalPoint, out boxErr);
                        // EquipBoxForPick returns null with its own message when no box can be
                        // read.
                        if (obstacleBox == null) { win.SetErr(boxErr); return; }
                        obstacle = eq;
                    }
                    // the crossing tray nearest to the click
                    foreach (CableTray ct in equip ? Enumerable.Empty<CableTray>() : new FilteredElementCollector(doc).OfClass(typeof(CableTray)).Cast<CableTray>())
                    {
                        XYZ q0, q1;
                        if (ct.Id == T.Id || !EditLine(ct, out q0, out q1)) continue;
                        double ex = q1.X - q0.X, ey = q1.Y - q0.Y;
                        double len2 = Math.Sqrt(ex * ex + ey * ey);
                        if (len2 < 1e-9) continue;
                        // den is the plan cross product of the two directions. Divided by both
                        // lengths it is the sine of the angle between them, so trays within about
                        // 3° of parallel are skipped.
                        double den = dx * ey - dy * ex;
                        if (Math.Abs(den) / (L * len2) < 0.05) continue;   // (nearly) parallel
                        // ta and tb are the positions of the plan intersection along this tray and
                        // the other, 0 at the start and 1 at the end. ta must stay between 0.02
                        // and 0.98, clear of this tray's ends; tb only needs to lie on the other
                        // tray.
                        double ta = ((q0.X - p0.X) * ey - (q0.Y - p0.Y) * ex) / den;
                        double tb = ((q0.X - p0.X) * dy - (q0.Y - p0.Y) * dx) / den;
                        if (ta < 0.02 || ta > 0.98 || tb < 0 || tb > 1) continue;
                        double ix = p0.X + dx * ta, iy = p0.Y + dy * ta;
                        // With no clicked point every crossing scores 0, so the first valid one is
                        // kept.
                        double dist = click == null ? 0 : Math.Sqrt((ix - click.X) * (ix - click.X) + (iy - click.Y) * (iy - click.Y));
                        if (dist < best) { best = dist; other = ct; }
                    }
                    if (other != null && best > 6.561679790026247) other = null;   // more than 2 m from the click
                    if (!equip)
                    {
                        double eqDist;
                        BoundingBoxXYZ eqBox;
                        // Equipment in the tray's way wins over a crossing tray when none was
                        // found or the equipment is closer to the click.
                        Element inWay = FindEquipmentInWay(doc, p0, ux, uy, L, trayW, trayH, (p0.Z + p1.Z) / 2.0,
                            win.ClearMm * MMF, click, out eqDist, out eqBox);
                        if (inWay != null && (other == null || eqDist < best))
                        {
                            other = null;
                            obstacle = inWay;
                            obstacleBox = eqBox;
                        }
                    }
                    Element target = null;
                    // With no tray to cross, the obstacle is used. If there is none either, the
                    // user picks any model element, and a picked cable tray is then handled as the
                    // crossing tray.
                    if (other == null)
                    {
                        target = obstacle;
                        if (target == null)
                        {
                            try
                            {
                                Reference anyRef = uidoc.Selection.PickObject(ObjectType.Element, new CtAnyModelPickFilter { Skip = T.Id },
                                    "No crossing tray or equipment found near the click - click the pipe / duct / equipment / tray it must go " + (win.DipOver ? "OVER" : "UNDER"));
                                target = doc.GetElement(anyRef.ElementId);
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                        }
                        other = target as CableTray;
                    }
                    if (other == null)
                    {
                        // The box from the equipment pick is preferred; otherwise the target's
                        // model bounding box is used.
                        BoundingBoxXYZ box = obstacleBox ?? (target == null ? null : target.get_BoundingBox(null));
                        if (box == null) { win.SetErr("Could not read the size of that element."); return; }
                        double sMin = double.MaxValue, sMax = double.MinValue;
                        // Bits 0 and 1 of k choose the four plan corners, each visited twice.
                        // Projecting them on the tray axis gives the range the element covers
                        // along the tray.
                        for (int k = 0; k < 8; k++)
                        {
                            double bx = (k & 1) == 0 ? box.Min.X : box.Max.X;
                            double by = (k & 2) == 0 ? box.Min.Y : box.Max.Y;
                            double sv = (bx - p0.X) * ux + (by - p0.Y) * uy;
                            if (sv < sMin) sMin = sv;
                            if (sv > sMax) sMax = sv;
                        }
                        // The element's range must overlap the tray's 0..L span.
                        if (sMax < 0 || sMin > L) { win.SetErr("That element is not along this tray."); return; }
                        double clear = win.ClearMm * MMF;
                        double midZ = (p0.Z + p1.Z) / 2.0;
                        // Example: a box projecting from 4 to 6 ft along the tray gives spot 5 and
                        // halfFlat 1 + 0.492 = 1.492 ft.
                        spot = (sMin + sMax) / 2.0;
                        halfFlat = (sMax - sMin) / 2.0 + 0.4921259842519685;   // + 150 mm each side
                        // nz is the new centreline height: over = box top + clearance + half the
                        // tray height; under = box bottom - clearance - half the height.
                        nz = win.DipOver ? box.Max.Z + clear + trayH / 2.0 : box.Min.Z - clear - trayH / 2.0;
                        // The dip must move the tray by more than MMF in the asked direction, or
                        // there is nothing to do.
                        if (win.DipOver && nz <= midZ + MMF) { win.SetErr("The tray is already above that element."); return; }
                        if (!win.DipOver && nz >= midZ - MMF) { win.SetErr("The tray is already below that element."); return; }
                    }
                    else
                    {
                        XYZ q0, q1;
                        if (!EditLine(other, out q0, out q1)) { win.SetErr("Pick a straight cable tray as the second tray."); return; }
                        if (other.Id == T.Id) { win.SetErr("Pick TWO different trays: the one that moves, then the one it crosses."); return; }
                        double ex = q1.X - q0.X, ey = q1.Y - q0.Y;
                        double len2 = Math.Sqrt(ex * ex + ey * ey);
                        double den = dx * ey - dy * ex;
                        // A zero cross product means parallel trays, and ta and tb below would
                        // divide by zero.
                        if (len2 < 1e-9 || Math.Abs(den) < 1e-12)
                        { win.SetErr("The two trays are parallel (or the second one is vertical) - they do not cross."); return; }
                        double ta = ((q0.X - p0.X) * ey - (q0.Y - p0.Y) * ex) / den;
                        double tb = ((q0.X - p0.X) * dy - (q0.Y - p0.Y) * dx) / den;
                        // Unlike the automatic search, any crossing within both trays, ends
                        // included, is accepted here.
                        if (ta < 0 || ta > 1 || tb < 0 || tb > 1)
                        { win.SetErr("The two trays do not cross in plan (one ends before the other)."); return; }
                        double otherW = ParamFt(other, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                        double otherH = ParamFt(other, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                        // sinA is the sine of the crossing angle, kept at 0.3 or more so shallow
                        // crossings do not give a huge flat part. At an angle, the footprint along
                        // this tray is (both widths) / sinA. Example: at 90° with widths 1 ft and
                        // 0.5 ft, halfFlat = 0.75 + 0.492 = 1.242 ft.
                        double sinA = Math.Max(0.3, Math.Abs(ux * (ey / len2) - uy * (ex / len2)));
                        spot = ta * L;
                        halfFlat = (otherW + trayW) / 2.0 / sinA + 0.4921259842519685;   // + 150 mm each side
                        double clear = win.ClearMm * MMF;
                        double midZ = (p0.Z + p1.Z) / 2.0;
                        // The higher end sets the top and the lower end the bottom, so a sloped
                        // crossing tray is cleared at its extreme.
                        double otherTop = Math.Max(q0.Z, q1.Z) + otherH / 2.0;
                        double otherBottom = Math.Min(q0.Z, q1.Z) - otherH / 2.0;
                        nz = win.DipOver ? otherTop + clear + trayH / 2.0 : otherBottom - clear - trayH / 2.0;
                        if (win.DipOver && nz <= midZ + MMF) { win.SetErr("The first tray is already above the second one."); return; }
                        if (!win.DipOver && nz >= midZ - MMF) { win.SetErr("The first tray is already below the second one."); return; }
                    }
                }
                else
                {
                    XYZ at = pick.GlobalPoint;
                    if (at == null) { win.SetErr("Could not read the clicked point."); return; }
                    // The spot is the clicked point projected on the tray axis, in feet from p0.
                    spot = (at.X - p0.X) * ux + (at.Y - p0.Y) * uy;
                    // A negative FlatMm means automatic: half the tray width plus 150 mm;
                    // otherwise half the given length.
                    halfFlat = win.FlatMm < 0 ? trayW / 2.0 + 0.4921259842519685 : win.FlatMm * MMF / 2.0;
                    // SpotBottomMm is the tray bottom above the level, so half the tray height is
                    // added to reach the centreline.
                    nz = lvl.ProjectElevation + win.SpotBottomMm * MMF + trayH / 2.0;
                    // A step uses its own transaction and returns; dipp and both cross modes fall
                    // through to the dip below.
                    if (win.Mode == "step")
                    {
                        var stepMade = new List<ElementId>();
                        int stepFail;
                        string stepErr;
                        bool stepOk;
                        using (Transaction stepTx = EditTx(doc, "DRABEBEX Edit Cable Tray level"))
                        {
                            stepOk = EditStep(doc, T, spot, nz, win.AngDeg, stepMade, out stepFail, out stepErr);
                            if (stepOk) stepTx.Commit(); else stepTx.RollBack();
                        }
                        if (!stepOk) { win.SetErr(stepErr); return; }
                        EditSetSel(uidoc, doc, win, stepMade, lvl);
                        win.SetStatus("The tray now goes to BOTTOM " + F1(win.SpotBottomMm) + " mm and stays there (" +
                            stepMade.Count + " pieces, " + F1(win.AngDeg) + "° slope)." +
                            (stepFail > 0 ? "\n" + stepFail + " junction(s) WITHOUT a fitting (check the Routing Preferences of the tray type)." : ""));
                        return;
                    }
                }
                // The dip is made in one transaction that is committed only when EditDip succeeds.
                var dipMade = new List<ElementId>();
                int dipFail;
                string dipErr;
                bool dipOk;
                using (Transaction dipTx = EditTx(doc, "DRABEBEX Edit Cable Tray dip"))
                {
                    dipOk = EditDip(doc, T, spot, halfFlat, nz, win.AngDeg, dipMade, out dipFail, out dipErr);
                    if (dipOk) dipTx.Commit(); else dipTx.RollBack();
                }
                if (!dipOk) { win.SetErr(dipErr); return; }
                EditSetSel(uidoc, doc, win, dipMade, lvl);
                // The status text depends on the mode and on DipOver.
                string what = cross
                    ? (win.DipOver
                        ? (equip ? "The tray now goes OVER the equipment" : "The tray now goes OVER the other one")
                        : (equip ? "The tray now goes UNDER the equipment" : "The tray now goes UNDER the other one"))
                    : "The tray now goes to BOTTOM " + F1(win.SpotBottomMm) + " mm at the spot";
                win.SetStatus(what + " (" + dipMade.Count + " pieces, " + F1(win.AngDeg) + "° slopes)." +
                    (dipFail > 0 ? "\n" + dipFail + " junction(s) WITHOUT a fitting (check the Routing Preferences of the tray type)." : ""));
                return;
            }
        }

        /// <summary>Numbers of the "SECTION n-n" notes (outside drafting views) whose
        /// leader ends on one of the given trays in plan.</summary>
        private static List<int> SectionsOfTrays(Document doc, List<Element> trays)
        {
            // The SortedSet drops repeated numbers and keeps them in ascending order.
            var found = new SortedSet<int>();
            var segs = new List<XYZ[]>();
            foreach (Element e in trays)
            {
                // Only elements with a straight location line are used; fittings and curved pieces
                // give no segment.
                LocationCurve lc = e == null ? null : e.Location as LocationCurve;
                Line line = lc == null ? null : lc.Curve as Line;
                if (line != null) segs.Add(new[] { line.GetEndPoint(0), line.GetEndPoint(1) });
            }
            if (segs.Count == 0) return new List<int>();
            // The pattern matches "SECTION" and two numbers joined by a hyphen, capturing only the
            // first: "SECTION 3-3" gives 3, and so does "SECTION 3-4".
            var rx = new Regex(@"^\s*SECTION\s+(\d+)-\s*\d+");
            foreach (TextNote note in new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>())
            {
                Match mt = rx.Match(note.Text ?? "");
                if (!mt.Success) continue;
                View v = doc.GetElement(note.OwnerViewId) as View;
                // Notes in drafting views, or whose view cannot be read, are skipped.
                if (v == null || v is ViewDrafting) continue;
                IList<Leader> leaders = null;
                // If reading the leaders or a leader end throws, that note or leader is skipped
                // instead of stopping the search.
                try { leaders = note.GetLeaders(); } catch { }
                int num;
                if (leaders == null || !int.TryParse(mt.Groups[1].Value, out num)) continue;
                foreach (Leader ld in leaders)
                {
                    XYZ end = null;
                    try { end = ld.End; } catch { }
                    if (end == null) continue;
                    foreach (XYZ[] sg in segs)
                    {
                        // One close tray is enough for a leader; later leaders of the same note
                        // add nothing new to the set.
                        if (PtSegDist2D(end, sg[0], sg[1]) <= 0.8202099737532809)   // within 250 mm
                        {
                            found.Add(num);
                            break;
                        }
                    }
                }
            }
            return found.ToList();
        }

        /// <summary>After a width change, asks whether the sections drawn for the tray
        /// must be drawn again at the new width; returns the report text for the status.</summary>
        private static string AskSectionUpdate(UIDocument uidoc, Document doc, EditCableTrayWindow win, List<Element> trays)
        {
            try
            {
                // Nothing is asked unless a width change with a positive width was requested.
                if (!win.DoW || win.WMm <= 0) return "";
                List<int> sections = SectionsOfTrays(doc, trays);
                if (sections.Count == 0) return "";
                string sn = string.Join(", ", sections.Select(n => "SECTION " + n + "-" + n));
                string what = sections.Count == 1 ? "the section" : "the sections";
                string text = sn + (sections.Count == 1 ? " is" : " are") + " drawn for this tray." +
                    "\n\nThe tray width is now " + F1(win.WMm / 10.0) + " cm." +
                    "\n\nYes = draw " + what + " again with this width (same cables, same place, same number)" +
                    "\nNo = leave " + what + " as " + (sections.Count == 1 ? "it is" : "they are");
                // Any answer but Yes, including closing the dialog, leaves the sections as they
                // are.
                if (DrabebexMsg.Task("DRABEBEX - Edit Cable Tray", text,
                        TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No, TaskDialogResult.Yes) != TaskDialogResult.Yes)
                    return "";
                int reDrawn = 0;
                var failed = new List<int>();
                foreach (int num in sections)
                {
                    bool ok = false;
                    // An exception from UpdateWidth counts as a failure for that section number.
                    try { ok = CableTrayEdit.UpdateWidth(uidoc, num, win.WMm); } catch { }
                    if (ok) reDrawn++; else failed.Add(num);
                }
                return "\n" + reDrawn + " section(s) drawn again at " + F1(win.WMm / 10.0) + " cm." +
                       (failed.Count > 0 ? "\nNot changed (not found / table not read): SECTION " + string.Join(", ", failed) : "");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Plan distance from point p to the segment a-b.</summary>
        private static double PtSegDist2D(XYZ p, XYZ a, XYZ b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // t is the projection of p on a-b, clamped to 0..1 so the nearest point stays on the
            // segment; a zero-length segment uses a. Example: a (0,0), b (10,0), p (12,3) gives t
            // 1 and distance √(4 + 9) ≈ 3.606.
            double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
            double ox = a.X + t * dx - p.X;
            double oy = a.Y + t * dy - p.Y;
            return Math.Sqrt(ox * ox + oy * oy);
        }
    }
}
