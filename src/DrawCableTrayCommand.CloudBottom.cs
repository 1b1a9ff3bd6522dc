/*
 * Reads picked cable trays and fittings into the edit window, resizes them, and redraws one picked
 * horizontal run at a new bottom height. EditSetSel filters the pick and reports sizes and bottoms
 * in mm (feet × 304.8). EditSize writes the sizes in a warning-suppressed transaction from EditTx
 * and then refreshes the window through EditSetSel. EditChain orders the pick into one run without
 * branches and builds a route of points: a slope down from each continuing old route, the
 * crossings from EditCorner, then a level stretch at BOTTOM. It passes that route to EditRebuild,
 * which deletes the run, draws one tray per segment and joins the pieces to each other and to the
 * old routes. EditChain and EditRebuild change the model, so they run inside a transaction the
 * caller opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    public partial class DrawCableTrayCommand : IExternalCommand
    {
        //connector of a that touches b
        internal static Connector EditConnTo(Element a, Element b)
        {
            // Checks each connector of a against the connectors EditOthers reports for it and
            // returns the first one whose partner belongs to b, or null when a and b do not touch.
            foreach (var c in Util.GetConnectors(a))
                foreach (var o in EditOthers(c, a))
                    if (o.Owner.Id == b.Id) return c;
            return null;
        }
        //the end of cs that is farthest away from c
        internal static Connector EditFar(List<Connector> cs, Connector c)
        {
            // For a tray with two connectors, passing one end returns the other end, because the
            // end itself is at distance zero; an empty list makes First throw.
            return cs.OrderByDescending(x => x.Origin.DistanceTo(c.Origin)).First();
        }
        //the horizontal crossing of the centrelines of two passing pieces
        internal static XYZ EditCorner(Line a, Line b)
        {
            // Finds the closest points of the two unbounded lines, each given by its start and
            // unit direction, and returns their midpoint; when the lines really cross, both points
            // are the same.
            XYZ p1 = a.GetEndPoint(0), p2 = b.GetEndPoint(0);
            XYZ d1 = (a.GetEndPoint(1) - p1).Normalize(), d2 = (b.GetEndPoint(1) - p2).Normalize();
            XYZ w = p1 - p2;
            double f = d1.DotProduct(d2), g = d1.DotProduct(w), h = d2.DotProduct(w);
            // den is 1 minus the squared cosine of the angle between the lines, so parallel or
            // almost parallel trays (den below 1e-6) have no crossing and give null.
            double den = 1.0 - f * f;
            if (den < 1e-6) return null;
            // Example: a from (0,0,0) to (1,0,0) and b from (5,-3,0) to (5,-1,0) give f=0,
            // w=(-5,3,0), g=-5, h=3, so s=5 and t=3, and both points are (5,0,0).
            double s = (f * h - g) / den, t = (h - f * g) / den;
            return ((p1 + d1 * s) + (p2 + d2 * t)) * 0.5;
        }

        //a straight tray: the two end points
        static bool EditLine(CableTray t, out XYZ p0, out XYZ p1)
        {
            // Both outputs are cleared first so that a false return leaves them null; only a tray
            // whose location is a straight line counts.
            p0 = p1 = null;
            var lc = t.Location as LocationCurve; Line l = lc == null ? null : lc.Curve as Line;
            if (l == null) return false;
            p0 = l.GetEndPoint(0); p1 = l.GetEndPoint(1);
            return true;
        }
        //transaction that does not pop the Revit warning dialogs
        internal static Transaction EditTx(Document doc, string name)
        {
            // The transaction comes back already started, with warnings suppressed; the caller
            // owns it and must commit it, because disposing it uncommitted rolls the changes back.
            Transaction tx = new Transaction(doc, name);
            tx.Start();
            FailureHandlingOptions o = tx.GetFailureHandlingOptions();
            o.SetFailuresPreprocessor(new SuppressAllWarningsPreprocessor());
            tx.SetFailureHandlingOptions(o);
            return tx;
        }
        //keep the trays and fittings of the pick, highlight them in Revit and show their size and bottom
        static void EditSetSel(UIDocument uidoc, Document doc, EditCableTrayWindow win, List<ElementId> ids, Level lvl)
        {
            // Elements that no longer exist or are neither trays nor tray fittings are dropped,
            // and win.Sel is replaced with what is left even when nothing is.
            List<Element> els = ids.Select(i => doc.GetElement(i)).Where(e =>
                e != null && (e is CableTray || IsTrayFit(e))).ToList();
            win.Sel = els.Select(e => e.Id).ToList();
            if (els.Count == 0) { win.SetSel("Nothing selected - select cable trays / cable tray fittings.", double.NaN, double.NaN, double.NaN, false, false, false); return; }
            // A failure to highlight the pick in Revit is ignored, and the window still gets the
            // info.
            try { uidoc.Selection.SetElementIds(win.Sel); } catch { }
            var trs = els.OfType<CableTray>().ToList();
            int nf = els.Count - trs.Count;
            string info = trs.Count + " tray" + (trs.Count == 1 ? "" : "s") + ", " + nf + " fitting" + (nf == 1 ? "" : "s") + " selected.";
            double w = double.NaN, h = double.NaN, b = double.NaN;
            bool mw = false, mh = false, mb = false;
            if (trs.Count > 0)
            {
                // Sizes are rounded to 0.1 mm so that nearly equal values count as one; the window
                // gets the first value plus a flag when there are several.
                List<double> ws = trs.Select(t => Math.Round(ParamFt(t, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM) * 304.8, 1)).Distinct().ToList();
                List<double> hs = trs.Select(t => Math.Round(ParamFt(t, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM) * 304.8, 1)).Distinct().ToList();
                w = ws[0]; h = hs[0]; mw = ws.Count > 1; mh = hs.Count > 1;
                info += "\nWIDTH " + string.Join(" / ", ws.Select(x => F1(x))) + " mm,  HEIGHT "
                      + string.Join(" / ", hs.Select(x => F1(x))) + " mm";
                //bottom: centre of the bottom face = level + BOTTOM, per tray
                List<double> bs = new List<double>(); bool tilt = false;
                foreach (CableTray t in trs)
                {
                    XYZ a, b2;
                    if (!EditLine(t, out a, out b2)) { tilt = true; continue; }
                    // A tray whose ends differ in height by 1 mm or more adds no bottom, only the
                    // sloped note.
                    if (Math.Abs(a.Z - b2.Z) * 304.8 >= 1.0) { tilt = true; continue; }  //a sloped / vertical tray has no single bottom
                    double fh = ParamFt(t, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                    // Example: a centreline at 10 ft, a height of 0.5 ft and a level at 0 give
                    // 9.75 ft = 2971.8 mm, rounded to 2972.
                    bs.Add(Math.Round((a.Z - fh / 2.0 - lvl.ProjectElevation) * 304.8, 0));
                }
                bs = bs.Distinct().ToList();
                if (bs.Count > 0)
                {
                    // When no tray gave a bottom, for example when all of them are sloped, b stays
                    // NaN.
                    b = bs[0]; mb = bs.Count > 1;
                    info += ",  BOTTOM " + string.Join(" / ", bs.Select(x => F1(x))) + " mm above \"" + lvl.Name + "\"";
                }
                if (tilt) info += "\n(the part has vertical / sloped trays)";
            }
            win.SetSel(info, w, h, b, mw, mh, mb);
        }

        //resize trays and fittings, count the fittings that kept their own size
        static void EditSize(UIDocument uidoc, Document doc, EditCableTrayWindow win, List<Element> els)
        {
            // nT and nF count every tray and fitting that was handled, whether or not its size
            // really changed.
            int nT = 0, nF = 0, kept = 0;
            using (Transaction tx = EditTx(doc, "DRABEBEX Edit Cable Tray size"))
            {
                foreach (Element el in els)
                {
                    bool isT = el is CableTray;
                    if (!isT && !IsTrayFit(el)) continue;
                    if (win.DoW) SetMm(el, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, win.WMm);
                    if (win.DoH) SetMm(el, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, win.HMm);
                    if (isT) nT++; else nF++;
                }
                // Regenerating before reading back makes the fittings report the size Revit
                // actually gave them, not the values just written.
                doc.Regenerate();
                foreach (Element el in els)
                {
                    if (!IsTrayFit(el)) continue;
                    double w = ParamFt(el, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM) * 304.8;
                    double h = ParamFt(el, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM) * 304.8;
                    // A fitting whose reading is more than 0.6 mm away from the requested size
                    // kept its own size; a reading of zero or less is not counted.
                    if ((win.DoW && w > 0 && Math.Abs(w - win.WMm) > 0.6)
                     || (win.DoH && h > 0 && Math.Abs(h - win.HMm) > 0.6)) kept++;
                }
                tx.Commit();
            }
            string msg = "Size changed: " + nT + " tray" + (nT == 1 ? "" : "s") + ", " + nF + " fitting" + (nF == 1 ? "" : "s") + ".";
            if (kept > 0) msg += "\n" + kept + " fitting(s) kept their own size (the family does not allow it) - tick BOTTOM too to redraw the part, or change the fitting in Revit.";
            // The section update is asked after the commit, and its text is added to the status.
            msg += AskSectionUpdate(uidoc, doc, win, els);
            win.SetStatus(msg);
            // Refreshes the window from the stored pick so that it shows the new sizes, using the
            // level found for the active plan view.
            EditSetSel(uidoc, doc, win, win.Sel, ConnectLevel(doc, doc.ActiveView as ViewPlan, null));
        }

        //delete the run and draw a new one through the points, return false when a piece cannot be drawn
        static bool EditRebuild(Document doc, List<Element> del, List<XYZ> pts, CableTray tmpl,
            double wFt, double hFt, ElementId outAId, XYZ outAPt, ElementId outBId, XYZ outBPt,
            List<ElementId> createdIds, out int fitFail, out string err)
        {
            err = null; fitFail = 0;
            //clean points
            List<XYZ> pe = new List<XYZ>();
            // Points closer than 10 mm to the last kept point are skipped, so repeated corners or
            // slope feet do not make zero-length pieces.
            foreach (XYZ p in pts)
                if (pe.Count == 0 || pe[pe.Count - 1].DistanceTo(p) * 304.8 >= 10.0) pe.Add(p);   // >= 1 cm
            if (pe.Count < 2) { err = "The new route is too short."; return false; }
            // Type, level, workset and comment are read before the delete, because EditChain
            // passes its first tray as the template and that tray is also in the delete list.
            ElementId typId = tmpl.GetTypeId(), lvl = Util.GetLevelIdFromElement(doc, tmpl, pe[0]);
            WorksetId ws = tmpl.WorksetId; string comment = null;
            try { Parameter cp = tmpl.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS); if (cp != null && cp.HasValue) comment = cp.AsString(); } catch { }

            // Each element is looked up again before deletion because it may already be gone; a
            // failed delete is ignored.
            foreach (Element d in del) try { if (doc.GetElement(d.Id) != null) doc.Delete(d.Id); } catch { }
            doc.Regenerate();

            List<CableTray> nt = new List<CableTray>();
            for (int i = 0; i + 1 < pe.Count; i++)
            {
                try
                {
                    // Each pair of neighbouring points gets one straight tray; the first failure
                    // stops the rebuild and returns the Revit message.
                    CableTray t = CableTray.Create(doc, typId, pe[i], pe[i + 1], lvl);
                    // Sizes arrive in the units ParamFt returns, and dividing by MMF undoes
                    // EditChain's multiplication by MMF for SetMm; a zero size keeps the type's
                    // size.
                    if (wFt > 0) SetMm(t, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, wFt / MMF);
                    if (hFt > 0) SetMm(t, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, hFt / MMF);
                    Util.SetWorkset(t, ws);
                    if (comment != null) Util.SetComment(t, comment);
                    nt.Add(t);
                }
                catch (Exception ex) { err = "A tray piece could not be drawn: " + ex.Message; return false; }
            }
            doc.Regenerate();

            //how the new run meets the old routes at the two ends (the nearest free ends)
            Connector eA = null;
            // The free end on the old route at A, or at B when A has none, is the reference
            // AlignVerticalLegs gets for the new pieces.
            try { Element rA = outAId != null ? doc.GetElement(outAId) : null; if (rA != null) eA = NearestFree(rA, outAPt); } catch { }
            if (eA == null) try { Element rB = outBId != null ? doc.GetElement(outBId) : null; if (rB != null) eA = NearestFree(rB, outBPt); } catch { }
            AlignVerticalLegs(doc, nt, pe, eA);

            // Neighbouring pieces are joined at their shared point pe[i+1]; each failed join adds
            // one to fitFail instead of stopping the rebuild.
            for (int i = 0; i + 1 < nt.Count; i++)
                if (!Join(doc, NearestFree(nt[i], pe[i + 1]), NearestFree(nt[i + 1], pe[i + 1]))) fitFail++;
            // The outer ends are tied back to the old routes at the free connector nearest the
            // recorded origin; a missing route connector also counts as a failed join.
            if (outAId != null) { Element r = doc.GetElement(outAId); Connector o = r == null ? null : NearestFree(r, outAPt); if (o == null || !Join(doc, NearestFree(nt[0], pe[0]), o)) fitFail++; }
            if (outBId != null) { Element r = doc.GetElement(outBId); Connector o = r == null ? null : NearestFree(r, outBPt); if (o == null || !Join(doc, NearestFree(nt[nt.Count - 1], pe[pe.Count - 1]), o)) fitFail++; }

            // Ids are added only after every piece was drawn, so a false return adds none.
            foreach (CableTray t in nt) createdIds.Add(t.Id);
            return true;
        }

        //BOTTOM: redraw the picked horizontal run at the BOTTOM height
        static bool EditChain(Document doc, List<Element> els, EditCableTrayWindow win, Level lvl,
            List<ElementId> made, out int fitFail, out string msg)
        {
            fitFail = 0; msg = null;
            //order the trays and fittings from end to end
            Dictionary<long, Element> map = new Dictionary<long, Element>();
            // Keys are id values, and adj lists for each picked element the other picked elements
            // it touches, each one once.
            foreach (Element e in els) map[Util.EidVal(e.Id)] = e;
            Dictionary<long, List<long>> adj = new Dictionary<long, List<long>>();
            foreach (Element e in map.Values)
            {
                List<long> l = new List<long>();
                foreach (Connector c in Util.GetConnectors(e))
                    foreach (Connector o in EditOthers(c, e))
                    {
                        long v = Util.EidVal(o.Owner.Id);
                        if (map.ContainsKey(v) && !l.Contains(v)) l.Add(v);
                    }
                adj[Util.EidVal(e.Id)] = l;
            }
            List<Element> ch = new List<Element>();
            if (map.Count == 1) ch.Add(map.Values.First());
            else
            {
                // A plain run has exactly two ends with one neighbour and no element with none or
                // with more than two; a loop has no ends and a branch has an element with three
                // neighbours.
                List<Element> ends = map.Values.Where(e => adj[Util.EidVal(e.Id)].Count == 1).ToList();
                bool bad = ends.Count != 2;
                foreach (Element e in map.Values) { int k = adj[Util.EidVal(e.Id)].Count; if (k == 0 || k > 2) bad = true; }
                if (bad)
                {
                    msg = "BOTTOM works on ONE continuous run (no branches, no gaps, no loops): select the trays and fittings of one run, or untick BOTTOM to change only the size.";
                    return false;
                }
                // The walk starts at one end and always moves to the neighbour it did not come
                // from; the count guard stops it if it ever comes back around.
                long pr = -1, cu = Util.EidVal(ends[0].Id);
                while (true)
                {
                    ch.Add(map[cu]);
                    long nx = -1;
                    foreach (long o in adj[cu]) if (o != pr) { nx = o; break; }
                    if (nx == -1 || ch.Count > map.Count) break;
                    pr = cu; cu = nx;
                }
                // The neighbour test alone lets a run plus a separate closed loop through; the
                // walk then covers only the run and the counts differ.
                if (ch.Count != map.Count) { msg = "The picked trays / fittings are not one connected run."; return false; }
            }
            //trim the run so that it starts and ends with a tray
            while (ch.Count > 0 && !(ch[0] is CableTray)) ch.RemoveAt(0);
            while (ch.Count > 0 && !(ch[ch.Count - 1] is CableTray)) ch.RemoveAt(ch.Count - 1);
            // Trimming the fittings off both ends leaves nothing when the pick holds only
            // fittings.
            if (ch.Count == 0) { msg = "The picked part has no cable tray."; return false; }
            // A fitting left inside the run may have at most two connectors, because a tee or
            // cross would leave its branch cut off.
            foreach (Element e in ch)
                if (!(e is CableTray) && Util.GetConnectors(e).Count > 2)
                { msg = "A tee / cross is inside the part. BOTTOM works on a run without branches - pick the part on one side of it."; return false; }
            List<CableTray> trs = ch.OfType<CableTray>().ToList();
            //every tray must be horizontal and straight (the centreline carries the new elevation 1:1)
            List<Line> lines = new List<Line>();
            foreach (CableTray t in trs)
            {
                LocationCurve lc = t.Location as LocationCurve; Line l = lc == null ? null : lc.Curve as Line;
                // A tray whose ends differ in height by 1 mm or more counts as sloped, the same
                // test EditSetSel uses.
                if (l == null || Math.Abs(l.GetEndPoint(0).Z - l.GetEndPoint(1).Z) * 304.8 >= 1.0)
                { msg = "BOTTOM works on horizontal straight trays only - the part has a vertical / sloped / curved tray. Pick the horizontal part."; return false; }
                lines.Add(l);
            }
            //the two outer ends of the part and, if the trays go on, the two old routes
            Connector[] cA = new Connector[ch.Count], cB = new Connector[ch.Count];
            // cA[i] is the tray end facing the previous element and cB[i] the end facing the next
            // one; the end that touches a neighbour is found first, and the other is its far end.
            for (int i = 0; i < ch.Count; i++)
            {
                if (!(ch[i] is CableTray)) continue;
                List<Connector> cs = Util.GetConnectors(ch[i]);
                if (cs.Count != 2) { msg = "A tray with an unexpected number of connectors."; return false; }
                Connector gA = i + 1 < ch.Count ? EditConnTo(ch[i], ch[i + 1]) : null;
                Connector gB = i > 0 ? EditConnTo(ch[i], ch[i - 1]) : null;
                if (gA != null) { cB[i] = gA; cA[i] = EditFar(cs, gA); }
                else if (gB != null) { cA[i] = gB; cB[i] = EditFar(cs, gB); }
                else { cA[i] = cs[0]; cB[i] = cs[1]; }
            }
            int last = ch.Count - 1;
            // a1 and b1 are the two outer ends of the run, because trimming made the first and
            // last elements trays.
            Connector a1 = cA[0], b1 = cB[last];
            if (a1 == null || b1 == null) { msg = "Could not read the ends of the part."; return false; }
            // outA and outB are the connectors beyond the run when the trays go on; hasA and hasB
            // decide whether the new route must climb back to them.
            Connector outA = EditOthers(a1, ch[0]).FirstOrDefault();
            Connector outB = EditOthers(b1, ch[last]).FirstOrDefault();
            bool hasA = outA != null, hasB = outB != null;
            XYZ aPt = a1.Origin, bPt = b1.Origin;
            //size and BOTTOM
            CableTray sm = trs[0];
            // A size whose box is not ticked keeps the first tray's width or height.
            double w = win.DoW ? win.WMm * MMF : ParamFt(sm, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
            double h = win.DoH ? win.HMm * MMF : ParamFt(sm, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
            // Example: a level at 0, BOTTOM 150 mm and a height of 100 mm put the new centre at
            // 200 mm.
            double z = lvl.ProjectElevation + win.BMm * MMF + h / 2.0; //centre of the new tray
            double ang = win.AngDeg, tanA = Math.Tan(ang * Math.PI / 180.0);
            // Only an end that goes on into an old route needs a slope; a free end is simply moved
            // to the new height.
            double rA = hasA ? Math.Abs(aPt.Z - z) : 0.0, rB = hasB ? Math.Abs(bPt.Z - z) : 0.0;
            bool sA = rA * 304.8 >= 1.0, sB = rB * 304.8 >= 1.0;
            // A slope's horizontal span is its rise divided by tan(angle): a 300 mm rise needs 300
            // mm at 45° and about 520 mm at 30°; from 89.5° up the slope is vertical and has no
            // span.
            double span = (sA && ang < 89.5) ? rA / tanA : 0.0, spanB = (sB && ang < 89.5) ? rB / tanA : 0.0;
            //horizontal crossings of the centrelines of the trays
            List<XYZ> corners = new List<XYZ>();
            for (int i = 0; i + 1 < lines.Count; i++)
            {
                XYZ c = EditCorner(lines[i], lines[i + 1]);
                // Crossings are set to the new centre height; parallel neighbours give none, so
                // the list can be shorter than the number of lines minus one.
                if (c != null) corners.Add(new XYZ(c.X, c.Y, z));
            }
            // Without crossings the run is one straight line, so the first leg reaches bPt, the
            // last leg starts at aPt, and L1 is the whole length.
            XYZ neck1 = corners.Count > 0 ? corners[0] : bPt;                 // where the first piece ends
            XYZ neck2 = corners.Count > 0 ? corners[corners.Count - 1] : aPt; // where the last piece starts
            XYZ d1 = new XYZ(neck1.X - aPt.X, neck1.Y - aPt.Y, 0.0), d2 = new XYZ(neck2.X - bPt.X, neck2.Y - bPt.Y, 0.0);
            double L1 = d1.GetLength(), L2 = d2.GetLength();
            // Each leg must be at least 10 mm long horizontally, otherwise it has no usable
            // direction.
            if (L1 * 304.8 < 10 || L2 * 304.8 < 10) { msg = "The part is too short."; return false; }
            XYZ u1 = d1.Normalize(), u2 = d2.Normalize();
            const double MR = 300.0 / 304.8;                                  // the minimum straight length at each corner
            if (corners.Count == 0)
            {
                // A straight run must hold both slope spans plus 200 mm between them.
                if ((sA || sB) && L1 < span + spanB + 200.0 / 304.8)
                { msg = "No room for the slope(s) on this part: it is " + F1(L1 * 304.8) + " mm long and needs at least " + F1((span + spanB + 200.0 / 304.8) * 304.8) + " mm. Select a longer part, or use a steeper SLOPE."; return false; }
            }
            else
            {
                // With crossings, each slope must fit on its own end leg and still leave 300 mm
                // before the crossing.
                if (sA && L1 < span + MR) { msg = "No room for the slope at the start: the first tray is " + F1(L1 * 304.8) + " mm, it needs " + F1((span + MR) * 304.8) + " mm. Select more of the run, or use a steeper SLOPE."; return false; }
                if (sB && L2 < spanB + MR) { msg = "No room for the slope at the end: the last tray is " + F1(L2 * 304.8) + " mm, it needs " + F1((spanB + MR) * 304.8) + " mm. Select more of the run, or use a steeper SLOPE."; return false; }
            }
            //the new route: from the old A foot down to BOTTOM, level along the part, back up to the old B foot
            List<XYZ> pts = new List<XYZ>();
            // Example without crossings, with sloping ends at both A and B: old A end, A slope
            // foot at z, B slope foot at z, old B end, which gives three trays; a free end is just
            // moved to z.
            pts.Add(hasA ? aPt : new XYZ(aPt.X, aPt.Y, z));
            if (sA) pts.Add(new XYZ(aPt.X + u1.X * span, aPt.Y + u1.Y * span, z));
            pts.AddRange(corners);
            if (sB) pts.Add(new XYZ(bPt.X + u2.X * spanB, bPt.Y + u2.Y * spanB, z));
            pts.Add(hasB ? bPt : new XYZ(bPt.X, bPt.Y, z));
            //rebuild now
            string err;
            // A copy of the run is the delete list, and its first tray is the template.
            if (!EditRebuild(doc, new List<Element>(ch), pts, sm, w, h,
                hasA ? outA.Owner.Id : null, hasA ? outA.Origin : null,
                hasB ? outB.Owner.Id : null, hasB ? outB.Origin : null,
                made, out fitFail, out err))
            { msg = err; return false; }
            msg = "Part redrawn: " + made.Count + " tray" + (made.Count == 1 ? "" : "s") + ", BOTTOM " + F1(win.BMm)
                + " mm above \"" + lvl.Name + "\", WIDTH " + F1(w * 304.8) + " mm, HEIGHT " + F1(h * 304.8) + " mm"
                + ((sA || sB) ? ", " + F1(ang) + "° slope(s)" : "") + ".";
            // Each join without a fitting is reported here, while the run itself still counts as
            // redrawn.
            if (fitFail > 0) msg += "\n" + fitFail + " junction(s) WITHOUT a fitting (check the Routing Preferences of the tray type).";
            return true;
        }
    }
}
