/*
 * Drives the conduit-editing window: it reads or picks a set of conduits and conduit fittings,
 * reports their diameters and bottom heights, and then changes their size or re-routes them at a
 * new height. Every re-route ends in EditRebuild, which reads type, level, workset and comment
 * from a template conduit, deletes the old elements, draws straight pieces through a point list,
 * and joins them to each other and to the outside elements the old ends were connected to.
 * EditChain moves a whole unbranched horizontal run, EditDip puts a down-and-up (or up-and-down)
 * detour into one conduit, and EditStep moves one end of a conduit to a new height from a clicked
 * spot. EditRun selects the action from the window's Mode string. It wraps each geometry edit in
 * one transaction that is committed on success and rolled back on failure, then refreshes the
 * window's selection from the ids the edit produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    /// <summary>
    /// EDIT a conduit run: change its size and/or its (bottom) level, or take it
    /// OVER / UNDER a crossing conduit or equipment.
    /// </summary>
    internal static class EditConduitEngine
    {
        /// <summary>
        /// Millimetres-to-feet factor, since Revit's internal length unit is the foot; for example
        /// 300.0 * MMF is 300 mm expressed in feet (about 0.984 ft), and dividing a foot value by
        /// MMF gives millimetres.
        /// </summary>
        private const double MMF = 1.0 / 304.8;

        /// <summary>
        /// Formats a millimetre value for messages with at most one decimal and a
        /// culture-independent point, e.g. 12.34 gives "12.3" and 12.0 gives "12".
        /// </summary>
        private static string F1(double v)
        {
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True only for a family instance whose category id matches the conduit-fitting built-in
        /// category; any exception while reading the category is treated as "not a fitting".
        /// </summary>
        private static bool IsCondFit(Element e)
        {
            try
            {
                return e is FamilyInstance
                    && e.Category != null
                    && Util.EidVal(e.Category.Id) == (long)BuiltInCategory.OST_ConduitFitting;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the two end points of a conduit whose location curve is a straight Line; for any
        /// other location (no curve, an arc, etc.) both outputs stay null and the result is false,
        /// which callers treat as "not a straight conduit".
        /// </summary>
        private static bool EditLine(Conduit t, out XYZ p0, out XYZ p1)
        {
            p0 = null;
            p1 = null;
            Line ln = (t.Location as LocationCurve)?.Curve as Line;
            if (ln == null)
            {
                return false;
            }
            p0 = ln.GetEndPoint(0);
            p1 = ln.GetEndPoint(1);
            return true;
        }

        /// <summary>
        /// Rebuilds the window's selection state from a list of ids. Only conduits and conduit
        /// fittings that still exist are kept, and the window gets a summary text, the first
        /// distinct diameter and bottom, and flags that say whether several different values were
        /// found.
        /// </summary>
        private static void EditSetSel(UIDocument uidoc, Document doc, EditConduitWindow win,
            List<ElementId> ids, Level lvl)
        {
            // Ids whose element was deleted, and elements of other categories, are dropped here,
            // so a stale or mixed selection shrinks to what can actually be edited.
            List<Element> els = ids
                .Select(i => doc.GetElement(i))
                .Where(e => e != null && (e is Conduit || IsCondFit(e)))
                .ToList();
            // The filtered ids are stored even when the list is empty, so a later Apply sees an
            // empty selection rather than the previous one.
            win.Sel = els.Select(e => e.Id).ToList();
            if (els.Count == 0)
            {
                win.SetSel("Nothing selected - select conduits / conduit fittings.", double.NaN, double.NaN, false, false);
                return;
            }
            try
            {
                // Highlighting in Revit is only a convenience; a failure to set the UI selection
                // is ignored and the summary is still shown.
                uidoc.Selection.SetElementIds(win.Sel);
            }
            catch
            {
            }
            List<Conduit> conds = els.OfType<Conduit>().ToList();
            // Everything that passed the filter and is not a Conduit is a fitting, so the fitting
            // count is the remainder.
            int nFit = els.Count - conds.Count;
            string txt = conds.Count + " conduit" + (conds.Count == 1 ? "" : "s")
                + ", " + nFit + " fitting" + (nFit == 1 ? "" : "s") + " selected.";
            double d = double.NaN, b = double.NaN;
            bool dMany = false, bMany = false;
            if (conds.Count > 0)
            {
                // Diameters are converted from feet to millimetres and rounded to 0.1 mm before
                // Distinct, so values that differ only by floating-point noise count as one size;
                // e.g. 0.0820 ft gives 24.99 mm, which rounds to 25.0 mm.
                List<double> ds = conds.Select(c => Math.Round(
                    DrawCableTrayCommand.ParamFt(c, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM) * 304.8, 1))
                    .Distinct().ToList();
                // The first distinct diameter becomes the value shown in the window, and dMany
                // signals that the selection mixes sizes.
                d = ds[0];
                dMany = ds.Count > 1;
                txt += "\nDIAMETER " + string.Join(" / ", ds.Select(x => F1(x))) + " mm";
                List<double> bs = new List<double>();
                bool vert = false;
                foreach (Conduit c in conds)
                {
                    XYZ p0, p1;
                    // Conduits that are not straight lines, or that rise by 1 mm or more end to
                    // end, are left out of the bottom calculation and only raise the "vertical /
                    // sloped" note.
                    if (!EditLine(c, out p0, out p1))
                    {
                        vert = true;
                        continue;
                    }
                    if (Math.Abs(p0.Z - p1.Z) * 304.8 >= 1.0)
                    {
                        vert = true;
                        continue;
                    }
                    double dft = DrawCableTrayCommand.ParamFt(c, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                    // The bottom is the axis height at the first end minus half the diameter,
                    // measured from the level's elevation and rounded to whole mm; e.g. an axis
                    // 2650 mm above the level with a 100 mm diameter gives a bottom of 2600.
                    bs.Add(Math.Round((p0.Z - dft / 2.0 - lvl.ProjectElevation) * 304.8, 0));
                }
                // Duplicate bottoms collapse, so a run at one height reports a single value and
                // bMany is set only for mixed heights.
                bs = bs.Distinct().ToList();
                if (bs.Count > 0)
                {
                    b = bs[0];
                    bMany = bs.Count > 1;
                    txt += ",  BOTTOM " + string.Join(" / ", bs.Select(x => F1(x))) + " mm above \""
                        + lvl.Name + "\"";
                }
                if (vert)
                {
                    txt += "\n(the part has vertical / sloped conduits)";
                }
            }
            // When no conduit is selected, d and b stay NaN, which the window receives as "no
            // value".
            win.SetSel(txt, d, b, dMany, bMany);
        }

        /// <summary>
        /// Sets one diameter on every picked conduit and fitting inside a single transaction, then
        /// counts the fittings whose diameter did not take the new value.
        /// </summary>
        private static void EditSize(UIDocument uidoc, Document doc, EditConduitWindow win, List<Element> els)
        {
            // nC and nF count every conduit and fitting visited, even when DoD is off and nothing
            // is written; kept counts fittings that stayed at another size.
            int nC = 0, nF = 0, kept = 0;
            using (Transaction tx = DrawCableTrayCommand.EditTx(doc, "DRABEBEX Edit Conduit size"))
            {
                foreach (Element e in els)
                {
                    // Elements that are neither conduits nor conduit fittings are skipped and do
                    // not appear in either count.
                    bool c = e is Conduit;
                    if (!(c || IsCondFit(e)))
                    {
                        continue;
                    }
                    if (win.DoD)
                    {
                        DrawCableTrayCommand.SetMm(e, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, win.DMm);
                    }
                    if (c)
                    {
                        nC++;
                    }
                    else
                    {
                        nF++;
                    }
                }
                // The model is regenerated before reading the diameters back, so the check below
                // sees the values after the fitting families have applied their own size rules.
                doc.Regenerate();
                foreach (Element e in els)
                {
                    if (!IsCondFit(e))
                    {
                        continue;
                    }
                    double cur = DrawCableTrayCommand.ParamFt(e, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM) * 304.8;
                    // A fitting counts as keeping its own size when it reports a positive diameter
                    // more than 0.6 mm away from the requested one; e.g. a request for 32 mm that
                    // reads back 25 mm is counted, while 31.8 mm is not.
                    if (win.DoD && cur > 0 && Math.Abs(cur - win.DMm) > 0.6)
                    {
                        kept++;
                    }
                }
                // The size change is committed even when some fittings kept their size; only the
                // message reports them.
                tx.Commit();
            }
            string msg = "Size changed: " + nC + " conduit" + (nC == 1 ? "" : "s")
                + ", " + nF + " fitting" + (nF == 1 ? "" : "s") + ".";
            if (kept > 0)
            {
                msg += "\n" + kept + " fitting(s) kept their own size (the family does not allow it)"
                    + " - tick BOTTOM too to redraw the part, or change the fitting in Revit.";
            }
            win.SetStatus(msg);
            // The window's summary is refreshed from the stored ids using the level taken from the
            // active plan view, or the lowest level when the view is not a plan.
            EditSetSel(uidoc, doc, win, win.Sel, ConnectLevel(doc, doc.ActiveView as ViewPlan));
        }

        /// <summary>
        /// Deletes <paramref name="del"/>, draws the conduits through <paramref name="pts"/>
        /// (the first/last point may sit on an existing fitting / accessory where
        /// the run joins and gets connected) and joins them with fittings.
        /// </summary>
        private static bool EditRebuild(Document doc, List<Element> del, List<XYZ> pts,
            Conduit tmpl, double dFt, ElementId outAId, XYZ outAPt, ElementId outBId, XYZ outBPt,
            List<ElementId> createdIds, out int fitFail, out string err)
        {
            // Points closer than 10 mm to the previously kept point are dropped first, so a
            // zero-length slope (e.g. at a slope angle of 89.5° or more) or a duplicated end does
            // not produce a piece too short to draw.
            err = null;
            fitFail = 0;
            List<XYZ> q = new List<XYZ>();
            foreach (XYZ p in pts)
            {
                if (q.Count == 0 || q[q.Count - 1].DistanceTo(p) * 304.8 >= 10.0)
                {
                    q.Add(p);
                }
            }
            // Fewer than two remaining points means no piece can be drawn; nothing has been
            // deleted yet at this point.
            if (q.Count < 2)
            {
                err = "The new route is too short.";
                return false;
            }
            // Type, level, workset and comment are read from the template before anything is
            // deleted, because callers pass the template inside the delete list (EditDip and
            // EditStep delete T itself, and EditChain's T0 is part of the chain).
            ElementId typeId = tmpl.GetTypeId();
            ElementId lvL = Util.GetLevelIdFromElement(doc, tmpl, q[0]);
            WorksetId wsO = tmpl.WorksetId;
            string comment = null;
            // A comment that cannot be read is treated like no comment; only a non-null value is
            // copied to the new pieces.
            try
            {
                Parameter pc = tmpl.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (pc != null && pc.HasValue)
                {
                    comment = pc.AsString();
                }
            }
            catch
            {
            }
            // Elements already gone (for example deleted together with an element earlier in the
            // list) are skipped, and delete failures are ignored so the rebuild carries on.
            foreach (Element o in del)
            {
                try
                {
                    if (doc.GetElement(o.Id) != null)
                    {
                        doc.Delete(o.Id);
                    }
                }
                catch
                {
                }
            }
            // Regeneration after deletion makes the anchor elements' connectors, which were joined
            // to the deleted ends, available for the joins below.
            doc.Regenerate();
            List<Conduit> made = new List<Conduit>();
            // One conduit is created for each consecutive point pair, so n kept points give n - 1
            // pieces, and made[i] runs from q[i] to q[i + 1].
            for (int i = 0; i + 1 < q.Count; i++)
            {
                try
                {
                    Conduit c = Conduit.Create(doc, typeId, q[i], q[i + 1], lvL);
                    // A positive dFt gives every new piece that diameter; SetMm is passed
                    // millimetres, hence dFt / MMF.
                    if (dFt > 0)
                    {
                        DrawCableTrayCommand.SetMm(c, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, dFt / MMF);
                    }
                    Util.SetWorkset(c, wsO);
                    if (comment != null)
                    {
                        Util.SetComment(c, comment);
                    }
                    made.Add(c);
                }
                catch (Exception ex)
                {
                    // The first piece that cannot be created stops the rebuild with false; the
                    // caller then rolls its transaction back, which also undoes the deletions
                    // above.
                    err = "A conduit piece could not be drawn: " + ex.Message;
                    return false;
                }
            }
            doc.Regenerate();
            // Neighbouring pieces are joined at the point they share, q[i + 1], using the
            // connector on each piece nearest that point; each join that returns false counts as a
            // junction without a fitting.
            for (int i = 0; i + 1 < made.Count; i++)
            {
                // Join's result decides whether fitFail grows; the pieces stay in the model either
                // way.
                if (!DrawCableTrayCommand.Join(doc, DrawCableTrayCommand.NearestFree(made[i], q[i + 1]),
                    DrawCableTrayCommand.NearestFree(made[i + 1], q[i + 1])))
                {
                    fitFail++;
                }
            }
            // The start anchor is looked up again by id, and its connector is chosen as the one
            // nearest the point the old end was joined at; it is then joined to the first piece's
            // connector at q[0].
            if (outAId != null)
            {
                Element o = doc.GetElement(outAId);
                Connector oc = o == null ? null : DrawCableTrayCommand.NearestFree(o, outAPt);
                // A missing anchor element, no free connector on it, or a failed join each count
                // as one junction without a fitting, not as a failure of the rebuild.
                if (oc == null || !DrawCableTrayCommand.Join(doc, DrawCableTrayCommand.NearestFree(made[0], q[0]), oc))
                {
                    fitFail++;
                }
            }
            // The end anchor is treated the same way, against the last piece's connector at the
            // last kept point.
            if (outBId != null)
            {
                Element o = doc.GetElement(outBId);
                Connector oc = o == null ? null : DrawCableTrayCommand.NearestFree(o, outBPt);
                if (oc == null || !DrawCableTrayCommand.Join(doc, DrawCableTrayCommand.NearestFree(made[made.Count - 1], q[q.Count - 1]), oc))
                {
                    fitFail++;
                }
            }
            // New ids are appended to the caller's list only after every piece was drawn, so a
            // failed rebuild leaves that list unchanged.
            foreach (Conduit c in made)
            {
                createdIds.Add(c.Id);
            }
            return true;
        }

        /// <summary>a STRAIGHT HORIZONTAL run (no branches, gaps or loops), drawn one way or the
        /// other - the whole part is re-drawn at the new bottom, the ends joined with the original fittings</summary>
        private static bool EditChain(Document doc, List<Element> els, EditConduitWindow win,
            Level lvl, List<ElementId> made, out int fitFail, out string msg)
        {
            // Elements are indexed by their id value, so the same element passed twice counts once
            // in the graph.
            fitFail = 0;
            msg = null;
            Dictionary<long, Element> bi = new Dictionary<long, Element>();
            foreach (Element e in els)
            {
                bi[Util.EidVal(e.Id)] = e;
            }
            // adjacency of the picked elements only (connections to elements outside the
            // picked group are not followed)
            Dictionary<long, List<long>> adj = new Dictionary<long, List<long>>();
            // Each element's neighbour list holds the distinct picked elements reachable through
            // its connectors, as returned by EditOthers; an element joined to the same neighbour
            // by two connectors still lists it once.
            foreach (Element e in bi.Values)
            {
                List<long> l = new List<long>();
                foreach (Connector cc in Util.GetConnectors(e))
                {
                    foreach (Connector oc in DrawCableTrayCommand.EditOthers(cc, e))
                    {
                        long k = Util.EidVal(oc.Owner.Id);
                        if (bi.ContainsKey(k) && !l.Contains(k))
                        {
                            l.Add(k);
                        }
                    }
                }
                adj[Util.EidVal(e.Id)] = l;
            }
            List<Element> chain = new List<Element>();
            // A single picked element is its own chain, and the graph checks are skipped for it.
            if (bi.Count == 1)
            {
                chain.Add(bi.Values.First());
            }
            else
            {
                // An open run has exactly two elements with one picked neighbour; none means a
                // loop, and more than two means a branch or separate pieces.
                List<Element> ends = bi.Values.Where(e => adj[Util.EidVal(e.Id)].Count == 1).ToList();
                bool bad = ends.Count != 2;
                foreach (Element e in bi.Values)
                {
                    int c = adj[Util.EidVal(e.Id)].Count;
                    // A degree of 0 is an isolated element (a gap in the selection); a degree
                    // above 2 is a branch inside the picked group.
                    if (c == 0 || c > 2)
                    {
                        bad = true;
                    }
                }
                if (bad)
                {
                    msg = "BOTTOM works on ONE continuous run (no branches, no gaps, no loops): select"
                        + " the conduits and fittings of one run, or untick BOTTOM to change only the size.";
                    return false;
                }
                // The walk starts at one end and always takes the neighbour it did not come from;
                // -1 marks "no previous element" because it is not used as an id value here.
                long prv = -1;
                long cur = Util.EidVal(ends[0].Id);
                while (true)
                {
                    chain.Add(bi[cur]);
                    long nxt = -1;
                    foreach (long nb in adj[cur])
                    {
                        if (nb != prv)
                        {
                            nxt = nb;
                            break;
                        }
                    }
                    // The walk stops at the far end, where the only neighbour is the one just
                    // left; the count guard stops it if it ever revisits elements.
                    if (nxt == -1 || chain.Count > bi.Count)
                    {
                        break;
                    }
                    prv = cur;
                    cur = nxt;
                }
                // A shorter walk means the picked elements include a part not reached from this
                // end, e.g. an open run plus a separate closed loop: the loop's elements all have
                // degree 2 and pass the checks above, but they are never reached.
                if (chain.Count != bi.Count)
                {
                    msg = "The picked conduits / fittings are not one connected run.";
                    return false;
                }
            }
            // the run proper = from the first to the last CONDUIT
            while (chain.Count > 0 && !(chain[0] is Conduit))
            {
                // Leading and trailing fittings are trimmed so that both ends of the chain are
                // conduits; their old connectors supply the outside anchors.
                chain.RemoveAt(0);
            }
            while (chain.Count > 0 && !(chain[chain.Count - 1] is Conduit))
            {
                chain.RemoveAt(chain.Count - 1);
            }
            // A selection of fittings only is empty after trimming.
            if (chain.Count == 0)
            {
                msg = "The picked part has no conduit.";
                return false;
            }
            // a TEE / CROSS inside the run - a single-end change would lose its other branches
            foreach (Element e in chain)
            {
                // Any fitting left inside the chain with more than two connectors has branches
                // outside the run, which the rebuild would delete without reconnecting.
                if (!(e is Conduit) && Util.GetConnectors(e).Count > 2)
                {
                    msg = "A tee / cross is inside the part. BOTTOM works on a run without branches"
                        + " - pick the part on one side of it.";
                    return false;
                }
            }
            // Every conduit in the chain must be a straight line level within 1 mm, because the
            // rebuild draws a single horizontal axis through the corners.
            List<Conduit> conds = chain.OfType<Conduit>().ToList();
            List<Line> cln = new List<Line>();
            foreach (Conduit c in conds)
            {
                Line ln = (c.Location as LocationCurve)?.Curve as Line;
                if (ln == null || Math.Abs(ln.GetEndPoint(0).Z - ln.GetEndPoint(1).Z) * 304.8 >= 1.0)
                {
                    msg = "BOTTOM works on horizontal straight conduits only - the part has a vertical"
                        + " / sloped / curved conduit. Pick the horizontal part.";
                    return false;
                }
                cln.Add(ln);
            }
            // the two ends: the first/last conduit's end that reaches OUT of the part - it may be
            // free or connected to an element outside the part (then it is used as an anchor and
            // joined back to the re-drawn conduits)
            Connector[] fa = new Connector[chain.Count], ft = new Connector[chain.Count];
            // For each conduit, ft is the connector facing the next chain element and fa the
            // opposite one, so fa of the first conduit and ft of the last are the run's outer
            // ends. Fittings are skipped, and after trimming neither end of the chain is a
            // fitting.
            for (int i = 0; i < chain.Count; i++)
            {
                if (!(chain[i] is Conduit c))
                {
                    continue;
                }
                List<Connector> cs = Util.GetConnectors(c);
                // Exactly two connectors are needed to tell the inner end from the outer end.
                if (cs.Count != 2)
                {
                    msg = "A conduit with an unexpected number of connectors.";
                    return false;
                }
                // EditConnTo supplies the connector of this conduit that meets the neighbour; the
                // first conduit has no previous element, and the last has no next one.
                Connector tw = i + 1 < chain.Count ? DrawCableTrayCommand.EditConnTo(chain[i], chain[i + 1]) : null;
                Connector fr = i > 0 ? DrawCableTrayCommand.EditConnTo(chain[i], chain[i - 1]) : null;
                // When the next element is known, its side fixes ft and EditFar supplies fa from
                // the two connectors; otherwise the previous element fixes fa.
                if (tw != null)
                {
                    ft[i] = tw;
                    fa[i] = DrawCableTrayCommand.EditFar(cs, tw);
                }
                else if (fr != null)
                {
                    fa[i] = fr;
                    ft[i] = DrawCableTrayCommand.EditFar(cs, fr);
                }
                else
                {
                    // A one-conduit chain has no neighbour on either side, so its two connectors
                    // are used in stored order.
                    fa[i] = cs[0];
                    ft[i] = cs[1];
                }
            }
            // outA and outB are where the old run reached out of the part, and their origins are
            // the start and end of the new route.
            int last = chain.Count - 1;
            Connector outA = fa[0];
            Connector outB = ft[last];
            if (outA == null || outB == null)
            {
                msg = "Could not read the ends of the part.";
                return false;
            }
            // the anchor on each side = the connector the part's END is joined to outside the
            // part. The part is re-drawn at the new level (slope at each outside anchor) and
            // joined back to the anchor.
            Connector kP = DrawCableTrayCommand.EditOthers(outA, chain[0]).FirstOrDefault();
            // kP and kQ are the first outside connectors found at those ends; null means the end
            // was free, and then the new end is simply placed on the new axis height.
            Connector kQ = DrawCableTrayCommand.EditOthers(outB, chain[last]).FirstOrDefault();
            // Only a connected end needs a slope, because only there must the new axis return to
            // the old height of the outside element.
            bool kPx = kP != null;
            bool kQx = kQ != null;
            XYZ o = outA.Origin;
            XYZ t = outB.Origin;
            Conduit T0 = conds[0];
            // The new diameter is the window's value when DIAMETER is ticked, otherwise the first
            // conduit's current one.
            double dFt = win.DoD ? win.DMm * MMF : DrawCableTrayCommand.ParamFt(T0, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            // the run path axis: BOTTOM + half the DIAMETER above the level's datum
            double rB = lvl.ProjectElevation + win.BMm * MMF + dFt / 2.0;
            // Slope angle in degrees; its tangent converts a height difference into the horizontal
            // length of a slope.
            double ang = win.AngDeg;
            double tanA = Math.Tan(ang * Math.PI / 180.0);
            // Vertical distance from each anchored end to the new axis; e.g. an anchor at 3000 mm
            // and a new axis at 2600 mm give 400 mm.
            double dve = kPx ? Math.Abs(o.Z - rB) : 0.0;
            double dvw = kQx ? Math.Abs(t.Z - rB) : 0.0;
            // Height changes under 1 mm are ignored, so the end stays flat.
            bool snE = dve * 304.8 >= 1.0;
            bool snW = dvw * 304.8 >= 1.0;
            // Horizontal run of each slope = height change / tan(angle); 400 mm at 45° needs 400
            // mm, at 30° about 693 mm. An angle of 89.5° or more is treated as a vertical drop
            // with zero run.
            double seS = (snE && ang < 89.5) ? dve / tanA : 0.0;
            double seW = (snW && ang < 89.5) ? dvw / tanA : 0.0;
            // the run's corners on the new level (the conduits between the two anchors)
            List<XYZ> cor = new List<XYZ>();
            // One corner per pair of consecutive conduits, lifted to the new axis height; pairs
            // for which EditCorner returns null add no corner.
            for (int i = 0; i + 1 < cln.Count; i++)
            {
                XYZ c = DrawCableTrayCommand.EditCorner(cln[i], cln[i + 1]);
                if (c == null)
                {
                    continue;
                }
                cor.Add(new XYZ(c.X, c.Y, rB));
            }
            // the first straight stretch from each end, measured OUTWARDS from that end
            XYZ efE = cor.Count > 0 ? cor[0] : t;
            // With corners, each end's first stretch runs to its nearest corner; without corners,
            // both stretches are the whole part from o to t.
            XYZ efS = cor.Count > 0 ? cor[cor.Count - 1] : o;
            // Only plan (X, Y) distances are measured, since the slopes change only height.
            XYZ vE = new XYZ(efE.X - o.X, efE.Y - o.Y, 0.0);
            XYZ vW = new XYZ(efS.X - t.X, efS.Y - t.Y, 0.0);
            double lE = vE.GetLength();
            double lW = vW.GetLength();
            // An end stretch under 10 mm gives no direction to slope along.
            if (lE * 304.8 < 10.0 || lW * 304.8 < 10.0)
            {
                msg = "The part is too short.";
                return false;
            }
            // Unit plan directions pointing inward from each end, used to place where each slope
            // reaches the new axis.
            XYZ ueE = vE.Normalize();
            XYZ ueW = vW.Normalize();
            // The 300 mm gap keeps room for the fitting at the corner after the slope.
            double gC = 300.0 * MMF; // the slope pieces stop this far from the run's corner
            if (cor.Count == 0)
            {
                // a single slope between the two ends - it must fit, else tell how much is missing
                if ((snE || snW) && lE < seS + seW + 200.0 * MMF)
                {
                    // Example: a 900 mm part with two 400 mm slopes needs 400 + 400 + 200 = 1000
                    // mm, so it is refused and both numbers are reported.
                    msg = "No room for the slope(s) on this part: it is " + F1(lE * 304.8)
                        + " mm long and needs at least " + F1((seS + seW + 200.0 * MMF) * 304.8)
                        + " mm. Select a longer part, or use a steeper SLOPE.";
                    return false;
                }
            }
            else
            {
                // With corners, each end is checked on its own stretch; e.g. a 400 mm slope needs
                // a first conduit of at least 700 mm.
                if (snE && lE < seS + gC)
                {
                    msg = "No room for the slope at the start: the first conduit is " + F1(lE * 304.8)
                        + " mm, it needs " + F1((seS + gC) * 304.8) + " mm. Select more of the run,"
                        + " or use a steeper SLOPE.";
                    return false;
                }
                // Same test at the far end, using the last stretch and its slope.
                if (snW && lW < seW + gC)
                {
                    msg = "No room for the slope at the end: the last conduit is " + F1(lW * 304.8)
                        + " mm, it needs " + F1((seW + gC) * 304.8) + " mm. Select more of the run,"
                        + " or use a steeper SLOPE.";
                    return false;
                }
            }
            List<XYZ> cX = new List<XYZ>();
            // A connected end starts exactly at the old end point (old height), so it can be
            // joined back to the anchor; a free end starts directly on the new axis.
            cX.Add(kPx ? o : new XYZ(o.X, o.Y, rB));
            // The slope ends seS along the run, already at the new axis height, so the piece from
            // the end point to here is the slope.
            if (snE)
            {
                cX.Add(new XYZ(o.X + ueE.X * seS, o.Y + ueE.Y * seS, rB));
            }
            // Corners follow in run order, then the far slope end and the far end point, mirroring
            // the start.
            cX.AddRange(cor);
            if (snW)
            {
                cX.Add(new XYZ(t.X + ueW.X * seW, t.Y + ueW.Y * seW, rB));
            }
            cX.Add(kQx ? t : new XYZ(t.X, t.Y, rB));
            string rmsg;
            // The trimmed chain is deleted and redrawn through cX with T0 as template; the
            // anchors' owner ids and origins let EditRebuild find and join them again.
            bool ok = EditRebuild(doc, new List<Element>(chain), cX, T0, dFt,
                kPx ? kP.Owner.Id : null, kPx ? kP.Origin : null,
                kQx ? kQ.Owner.Id : null, kQx ? kQ.Origin : null,
                made, out fitFail, out rmsg);
            if (!ok)
            {
                msg = rmsg;
                return false;
            }
            // made was filled by EditRebuild, so its count is the number of new pieces.
            msg = "Part redrawn: " + made.Count + " conduit" + (made.Count == 1 ? "" : "s")
                + ", BOTTOM " + F1(win.BMm) + " mm above \"" + lvl.Name + "\", DIAMETER " + F1(dFt * 304.8) + " mm"
                + ((snE || snW) ? (", " + F1(ang) + "° slope(s)") : "") + ".";
            if (fitFail > 0)
            {
                msg += "\n" + fitFail + " junction(s) WITHOUT a fitting (check the Routing Preferences of the conduit type).";
            }
            return true;
        }

        /// <summary>
        /// A slope DOWN then UP around a given position (e.g. to go UNDER / OVER another
        /// conduit or any equipment), resuming at the original level.
        /// </summary>
        private static bool EditDip(Document doc, Conduit T, double s, double halfFlat,
            double nz, double angDeg, List<ElementId> created, out int fitFail, out string err)
        {
            // Checks that the conduit is straight, horizontal, not already at the target height
            // and long enough. It builds six points along its axis (old end, slope start, flat
            // start, flat end, slope end, old end) and rebuilds the conduit through them, joined
            // back to whatever its two ends were connected to.
            err = null;
            fitFail = 0;
            XYZ p0, p1;
            if (!EditLine(T, out p0, out p1))
            {
                err = "This conduit is not a straight conduit.";
                return false;
            }
            // A rise of 1 mm or more between the ends counts as sloped or vertical and is refused.
            if (Math.Abs(p0.Z - p1.Z) * 304.8 >= 1.0)
            {
                err = "This conduit is not horizontal (it is a rise / drop / slope). Pick a horizontal conduit.";
                return false;
            }
            double z0 = p0.Z;
            // d is the height the detour must climb or drop, in feet; nz above or below z0 gives
            // the same slope lengths.
            double d = Math.Abs(nz - z0);
            if (d * 304.8 < 1.0)
            {
                err = "The conduit is already at that elevation.";
                return false;
            }
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Conduits with a plan length under 100 mm are refused outright.
            if (len * 304.8 < 100.0)
            {
                err = "The conduit is too short.";
                return false;
            }
            // Unit plan direction from p0 to p1; positions along the conduit (s, sA, eB) are
            // distances from p0 in this direction.
            double ux = dx / len;
            double uy = dy / len;
            // Horizontal length of each slope; e.g. 200 mm of height at 45° gives 200 mm, and
            // 89.5° or more gives a vertical step.
            double sp = angDeg >= 89.5 ? 0.0 : d / Math.Tan(angDeg * Math.PI / 180.0);
            double ep = 300.0 * MMF;
            // sA and eB are where the slopes leave and rejoin the original height, the flat part
            // lying symmetrically about s.
            double sA = s - halfFlat - sp;
            double eB = s + halfFlat + sp;
            // Both slope feet must stay 300 mm from the conduit ends; e.g. len 5000, s 2500,
            // halfFlat 300, sp 200 gives sA 2000 and eB 3000, which fits, while s 600 would put sA
            // at 100 and be refused.
            if (sA < ep || eB > len - ep)
            {
                // The reported minimum is twice (half flat + slope) plus 300 mm at each end, the
                // length a dip centred mid-conduit would need.
                double need = (2.0 * (halfFlat + sp) + 2.0 * ep) * 304.8;
                err = "No room on this conduit: it is " + F1(len * 304.8) + " mm long, the dip"
                    + " needs at least " + F1(need) + " mm (slope + flat part + 300 mm each side"
                    + " for the fittings) and must be centred on the spot. Use a steeper"
                    + " SLOPE, a shorter FLAT LENGTH, or a different conduit.";
                return false;
            }
            // the two outside ends = whatever the conduit's end connectors are joined to;
            // the re-drawn pieces are joined back to them
            List<Connector> toss = Util.GetConnectors(T);
            // The conduit's connectors nearest each end point stand for its two ends, and the
            // first element joined to each becomes an anchor for the rebuild.
            Connector cAs = Util.NearestConn(toss, p0).Item1;
            Connector cBt = Util.NearestConn(toss, p1).Item1;
            Connector fAx = cAs == null ? null : DrawCableTrayCommand.EditOthers(cAs, T).FirstOrDefault();
            Connector fBx = cBt == null ? null : DrawCableTrayCommand.EditOthers(cBt, T).FirstOrDefault();
            // The rebuilt pieces keep the original diameter.
            double nDia = DrawCableTrayCommand.ParamFt(T, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            // Maps a distance along the axis and a height to a 3D point on the conduit's plan
            // line.
            System.Func<double, double, XYZ> up = (sv, zv) => new XYZ(
                p0.X + ux * sv, p0.Y + uy * sv, zv);
            // Six points give five pieces: flat, slope, flat at nz, slope, flat; EditRebuild drops
            // any point within 10 mm of the previous one.
            List<XYZ> pts = new List<XYZ> { p0, up(sA, z0), up(s - halfFlat, nz), up(s + halfFlat, nz), up(eB, z0), p1 };
            // T is both the template and the only element deleted; its outputs, including fitFail
            // and err, come straight from EditRebuild.
            return EditRebuild(doc, new List<Element> { T }, pts, T, nDia,
                fAx != null ? fAx.Owner.Id : null, fAx != null ? fAx.Origin : null,
                fBx != null ? fBx.Owner.Id : null, fBx != null ? fBx.Origin : null,
                created, out fitFail, out err);
        }

        /// <summary>
        /// Slope the clicked conduit to a new level from the clicked spot: the conduit is cut
        /// at the spot, a slope starts there and the rest of it is drawn at the new level.
        /// Only when the end that changes level (the one nearer the spot) is free.
        /// </summary>
        private static bool EditStep(Document doc, Conduit T, double s, double nz, double angDeg,
            List<ElementId> created, out int fitFail, out string err)
        {
            // Cuts the conduit at distance s and moves the part on the side nearer the spot to
            // height nz, with a slope starting at the spot. The conduit is refused when that
            // side's end is connected, because it could not be joined back at a different height.
            err = null;
            fitFail = 0;
            XYZ p0, p1;
            if (!EditLine(T, out p0, out p1))
            {
                err = "This conduit is not a straight conduit.";
                return false;
            }
            if (Math.Abs(p0.Z - p1.Z) * 304.8 >= 1.0)
            {
                err = "This conduit is not horizontal (it is a rise / drop / slope). Pick a horizontal conduit.";
                return false;
            }
            double z0 = p0.Z;
            // Target heights within 1 mm of the current axis count as "already there".
            if (Math.Abs(nz - z0) * 304.8 < 1.0)
            {
                err = "The conduit is already at that level.";
                return false;
            }
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len * 304.8 < 100.0)
            {
                err = "The conduit is too short.";
                return false;
            }
            double ux = dx / len;
            double uy = dy / len;
            // Horizontal slope length for the height change, zero when the angle is 89.5° or more.
            double sp = angDeg >= 89.5 ? 0.0 : Math.Abs(nz - z0) / Math.Tan(angDeg * Math.PI / 180.0);
            double ep = 300.0 * MMF;
            // A spot at or past mid-length moves the p1 side; otherwise the p0 side moves.
            bool atEnd = s >= len / 2.0; // the spot nearer the END: change the end from s
            // chk is the distance from the spot to the end that moves; the slope plus 300 mm must
            // fit in it.
            double chk = atEnd ? len - s : s;
            // Example: len 3000, s 2400, slope 400 mm: atEnd, chk 600, and 600 < 700 is refused;
            // with s 2200, chk 800 passes.
            if (s < ep || s > len - ep || chk < sp + ep)
            {
                err = "No room on this conduit: from the clicked point to the end it needs at least "
                    + F1((sp + ep) * 304.8) + " mm (slope + 300 mm for the fitting), and the point"
                    + " must be 300 mm away from both ends. Click farther from the end, use a"
                    + " steeper SLOPE, or pick a longer conduit.";
                return false;
            }
            // the two ends = whatever the conduit's end connectors are joined to. The END
            // that must change level has to be FREE.
            List<Connector> toss = Util.GetConnectors(T);
            Connector cA = Util.NearestConn(toss, p0).Item1;
            Connector cB = Util.NearestConn(toss, p1).Item1;
            Connector fA = cA == null ? null : DrawCableTrayCommand.EditOthers(cA, T).FirstOrDefault();
            Connector fB = cB == null ? null : DrawCableTrayCommand.EditOthers(cB, T).FirstOrDefault();
            // The moving end must be free; the fixed end may be connected and is joined back by
            // EditRebuild.
            if ((atEnd && fB != null) || (!atEnd && fA != null))
            {
                err = "The end of the conduit that must change level is connected to another conduit"
                    + " / fitting. Use step 1-2 instead: Select part (this conduit and the ones"
                    + " after it), type the new BOTTOM and press Apply.";
                return false;
            }
            double nDia = DrawCableTrayCommand.ParamFt(T, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            System.Func<double, double, XYZ> up = (sv, zv) => new XYZ(
                p0.X + ux * sv, p0.Y + uy * sv, zv);
            List<XYZ> pts;
            // Moving the p1 side: flat at the old height to s, slope to s + sp, then flat at nz to
            // p1's plan position.
            if (atEnd)
            {
                pts = new List<XYZ> { p0, up(s, z0), up(s + sp, nz), new XYZ(p1.X, p1.Y, nz) };
            }
            else
            {
                // Moving the p0 side: start at p0's plan position at nz, flat to s - sp, slope up
                // or down to s, then flat at the old height to p1.
                pts = new List<XYZ> { new XYZ(p0.X, p0.Y, nz), up(s - sp, nz), up(s, z0), p1 };
            }
            return EditRebuild(doc, new List<Element> { T }, pts, T, nDia,
                fA != null ? fA.Owner.Id : null, fA != null ? fA.Origin : null,
                fB != null ? fB.Owner.Id : null, fB != null ? fB.Origin : null,
                created, out fitFail, out err);
        }

        /// <summary>
        /// Prefers the level the plan view is generated from; otherwise returns the level with the
        /// lowest project elevation, or null when the project has no levels.
        /// </summary>
        private static Level ConnectLevel(Document doc, ViewPlan plan)
        {
            if (plan != null && plan.GenLevel != null)
            {
                return plan.GenLevel;
            }
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.ProjectElevation).FirstOrDefault();
        }

        /// <summary>
        /// Entry point for one window action. It resolves the working level, then runs the branch
        /// for win.Mode: "select" (pick in the model), "selection" (take the current Revit
        /// selection), "apply" (size or bottom change), or "dipx", "dipe" and "step" (detours and
        /// level steps on a single clicked conduit).
        /// </summary>
        internal static void EditRun(UIDocument uidoc, Document doc, EditConduitWindow win)
        {
            ViewPlan pv = doc.ActiveView as ViewPlan;
            // A plan view without a generating level is treated like a non-plan view, so the
            // lowest level is used.
            if (pv != null && pv.GenLevel == null)
            {
                pv = null;
            }
            Level lvl = ConnectLevel(doc, pv);
            if (lvl == null)
            {
                win.SetErr("No level found in the project.");
                return;
            }
            win.SetLevel(lvl.Name);
            // Picking is interactive; cancelling with Esc ends the action quietly without changing
            // the stored selection.
            if (win.Mode == "select")
            {
                IList<Reference> refs;
                try
                {
                    refs = uidoc.Selection.PickObjects(ObjectType.Element, new CondOrFitFilter(),
                        "Select the PART of the conduit (conduits and fittings): click or drag a rectangle, then press Finish");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return;
                }
                EditSetSel(uidoc, doc, win, refs.Select(r => r.ElementId).ToList(), lvl);
                return;
            }
            if (win.Mode == "selection")
            {
                // Uses whatever is already selected in Revit, filtered the same way as picked
                // elements.
                EditSetSel(uidoc, doc, win, uidoc.Selection.GetElementIds().ToList(), lvl);
                return;
            }
            if (win.Mode == "apply")
            {
                // The stored ids are resolved again because elements may have been deleted since
                // they were selected.
                List<Element> pick = win.Sel.Select(id => doc.GetElement(id))
                    .Where(e => e != null && (e is Conduit || IsCondFit(e))).ToList();
                if (pick.Count == 0)
                {
                    win.SetErr("Select the part of the conduit first (step 1) - the old selection no longer exists.");
                    return;
                }
                // Without BOTTOM ticked, only sizes change and no geometry is rebuilt.
                if (!win.DoB)
                {
                    EditSize(uidoc, doc, win, pick);
                    return;
                }
                List<ElementId> made = new List<ElementId>();
                int fitFail;
                string msg;
                bool ok;
                // The whole chain rebuild is one transaction, so a refusal or a failed piece rolls
                // back every deletion and every new piece.
                using (Transaction tx = DrawCableTrayCommand.EditTx(doc, "DRABEBEX Edit Conduit"))
                {
                    ok = EditChain(doc, pick, win, lvl, made, out fitFail, out msg);
                    if (ok)
                    {
                        tx.Commit();
                    }
                    else
                    {
                        tx.RollBack();
                    }
                }
                if (!ok)
                {
                    win.SetErr(msg);
                    return;
                }
                // The new pieces become the selection, so the window shows the new bottom and
                // diameter and a further Apply works on them.
                EditSetSel(uidoc, doc, win, made, lvl);
                win.SetStatus(msg);
                return;
            }
            if (win.Mode == "dipx" || win.Mode == "dipe" || win.Mode == "step")
            {
                // the spot: a point on a conduit, or where it crosses a conduit / equipment
                bool click = win.Mode == "dipx" || win.Mode == "dipe"; // pick first, then the member
                // "dipx" crosses another conduit, found near the click; "dipe" crosses an
                // equipment element picked in a second click; "step" changes level from the
                // clicked spot.
                bool anyModel = win.Mode == "dipe";
                Reference pr;
                try
                {
                    pr = uidoc.Selection.PickObject(ObjectType.Element, new CondPickFilter(),
                        click
                            ? (anyModel
                                ? "Click the conduit that must go OVER / UNDER the equipment (then you click the equipment)"
                                : "Click the conduit that must go OVER / UNDER, close to the crossing (the conduit it crosses is found automatically)")
                            : "Click the conduit where the slope must START, on the side that must change level");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return;
                }
                // The picked element must be a conduit with a straight line location; the
                // plan-length test below then rejects a purely vertical one.
                Conduit T = doc.GetElement(pr.ElementId) as Conduit;
                XYZ p0a, p1a;
                if (T == null || !EditLine(T, out p0a, out p1a))
                {
                    win.SetErr("Pick a straight conduit.");
                    return;
                }
                double dx = p1a.X - p0a.X;
                double dy = p1a.Y - p0a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9)
                {
                    win.SetErr("This conduit is vertical - pick a horizontal conduit.");
                    return;
                }
                double ux = dx / len;
                double uy = dy / len;
                // The moving conduit's diameter, in feet, is used for the clearance heights and
                // the equipment search.
                double nDia = DrawCableTrayCommand.ParamFt(T, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                double s, halfFlat, nz;
                if (click)
                {
                    Conduit T2 = null;
                    Element modEl = null; // a model element to cross: equipment or a linked element
                    BoundingBoxXYZ modBox = null;
                    // In "dipe" the second pick skips the moving conduit, and EquipBoxForPick
                    // turns the picked element and click point into a box, or null with a message
                    // to show.
                    if (anyModel)
                    {
                        Reference rf;
                        try
                        {
                            rf = uidoc.Selection.PickObject(ObjectType.Element, new CtEquipPickFilter { Skip = T.Id },
                                "Now click the EQUIPMENT (electrical / mechanical / speciality, or a linked model) the conduit must go "
                                + (win.DipOver ? "OVER" : "UNDER"));
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            return;
                        }
                        Element rfEl = doc.GetElement(rf.ElementId);
                        string rmsg;
                        modBox = DrawCableTrayCommand.EquipBoxForPick(rfEl, rf.GlobalPoint, out rmsg);
                        if (modBox == null)
                        {
                            win.SetErr(rmsg);
                            return;
                        }
                        modEl = rfEl;
                    }
                    // the other conduit = the one CROSSING the clicked conduit nearest to the click
                    XYZ ck = pr.GlobalPoint;
                    double bestD = double.MaxValue;
                    // In "dipx", every straight conduit in the document is tested for a plan
                    // crossing with the clicked one, and the crossing nearest the click point
                    // wins.
                    if (!anyModel)
                    {
                        foreach (Conduit t in new FilteredElementCollector(doc)
                            .OfClass(typeof(Conduit)).Cast<Conduit>())
                        {
                            XYZ q0, q1;
                            if (t.Id == T.Id || !EditLine(t, out q0, out q1))
                            {
                                continue;
                            }
                            double vx = q1.X - q0.X;
                            double vy = q1.Y - q0.Y;
                            double vl = Math.Sqrt(vx * vx + vy * vy);
                            if (vl < 1e-9)
                            {
                                continue;
                            }
                            // den is the 2D cross product of the two directions; divided by both
                            // lengths it is the sine of the crossing angle, and under 0.05 (about
                            // 3°) the pair counts as parallel.
                            double den = dx * vy - dy * vx;
                            if (Math.Abs(den) / (len * vl) < 0.05)
                            {
                                continue; // parallel / nearly so
                            }
                            // Solves p0a + u1*(dx, dy) = q0 + v1*(vx, vy) by Cramer's rule: u1 is
                            // the fraction along the clicked conduit and v1 the fraction along the
                            // other one.
                            double u1 = ((q0.X - p0a.X) * vy - (q0.Y - p0a.Y) * vx) / den;
                            double v1 = ((q0.X - p0a.X) * dy - (q0.Y - p0a.Y) * dx) / den;
                            // The crossing must lie within the other conduit and between 2% and
                            // 98% of the clicked one, so a conduit that only touches near an end,
                            // such as a tee branch, is ignored.
                            if (u1 < 0.02 || u1 > 0.98 || v1 < 0.0 || v1 > 1.0)
                            {
                                continue; // not actually crossing (a tee / a run's end / no overlap)
                            }
                            double ix = p0a.X + dx * u1;
                            double iy = p0a.Y + dy * u1;
                            // Plan distance from the crossing to the clicked point; with no click
                            // point every crossing scores 0, so the first one found is kept.
                            double d = ck == null ? 0.0
                                : Math.Sqrt((ix - ck.X) * (ix - ck.X) + (iy - ck.Y) * (iy - ck.Y));
                            if (d < bestD)
                            {
                                bestD = d;
                                T2 = t;
                            }
                        }
                    }
                    // A crossing more than 2000 mm from the click is not used.
                    if (T2 != null && bestD > 2000.0 * MMF)
                    {
                        T2 = null;
                    }
                    if (!anyModel)
                    {
                        // if an equipment element crosses the clicked conduit closer, use IT
                        double ed;
                        BoundingBoxXYZ eb;
                        // Equipment along the clicked conduit is also searched, using its axis,
                        // diameter, mid height and the window's clearance; it replaces the conduit
                        // crossing when there was none or when it lies closer to the click.
                        Element ee = DrawCableTrayCommand.FindEquipmentInWay(doc, p0a, ux, uy, len, nDia, nDia,
                            (p0a.Z + p1a.Z) / 2.0, win.ClearMm * MMF, ck, out ed, out eb);
                        if (ee != null && (T2 == null || ed < bestD))
                        {
                            T2 = null;
                            modEl = ee;
                            modBox = eb;
                        }
                    }
                    // modUse is the element whose box is used; it may still be replaced by a
                    // manual pick below.
                    Element modUse = modEl;
                    if (T2 == null)
                    {
                        if (modUse == null)
                        {
                            // no crossing conduit or equipment found near the click: ask which
                            // element the conduit must go under / over
                            try
                            {
                                // When nothing was found, the user picks any model element except
                                // the moving conduit; if that is a conduit, the conduit-crossing
                                // branch is used for it.
                                Reference ma = uidoc.Selection.PickObject(ObjectType.Element, new CtAnyModelPickFilter { Skip = T.Id },
                                    "No crossing conduit or equipment found near the click - click the pipe / duct / equipment / tray / conduit it must go " + (win.DipOver ? "OVER" : "UNDER"));
                                modUse = doc.GetElement(ma.ElementId);
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                                return;
                            }
                        }
                        T2 = modUse as Conduit;
                    }
                    if (T2 == null)
                    {
                        // A box from EquipBoxForPick or FindEquipmentInWay is preferred; otherwise
                        // the element's model bounding box is used.
                        BoundingBoxXYZ bb = modBox ?? (modUse == null ? null : modUse.get_BoundingBox(null));
                        if (bb == null)
                        {
                            win.SetErr("Could not read the size of that element.");
                            return;
                        }
                        double pMin = double.MaxValue;
                        double pMax = double.MinValue;
                        // i & 1 and i & 2 pick each plan corner of the box, and each corner is
                        // projected onto the conduit axis to find the span the element covers
                        // along it.
                        for (int i = 0; i < 8; i++)
                        {
                            double px = (i & 1) == 0 ? bb.Min.X : bb.Max.X;
                            double py = (i & 2) == 0 ? bb.Min.Y : bb.Max.Y;
                            double pf = (px - p0a.X) * ux + (py - p0a.Y) * uy;
                            if (pf < pMin)
                            {
                                pMin = pf;
                            }
                            if (pf > pMax)
                            {
                                pMax = pf;
                            }
                        }
                        // A span wholly before the start or past the end of the conduit means the
                        // element is not alongside it.
                        if (pMax < 0 || pMin > len)
                        {
                            win.SetErr("That element is not along this conduit.");
                            return;
                        }
                        double clr = win.ClearMm * MMF;
                        double mz0 = (p0a.Z + p1a.Z) / 2.0;
                        // The dip is centred on the covered span, and the flat part covers it with
                        // 150 mm spare on each side; e.g. a span from 2000 to 2600 mm gives s 2300
                        // and halfFlat 450 mm.
                        s = (pMin + pMax) / 2.0;
                        halfFlat = (pMax - pMin) / 2.0 + 150.0 * MMF;
                        // Over: axis = box top + clearance + half diameter; e.g. top 3000,
                        // clearance 50, diameter 100 gives 3100 mm. Under uses the box bottom
                        // minus the same amounts.
                        nz = win.DipOver
                            ? bb.Max.Z + clr + nDia / 2.0
                            : bb.Min.Z - clr - nDia / 2.0;
                        // The move must change the axis by more than 1 mm in the requested
                        // direction; otherwise there is nothing to cross.
                        if (win.DipOver && nz <= mz0 + 1.0 * MMF)
                        {
                            win.SetErr("The conduit is already above that element.");
                            return;
                        }
                        if (!win.DipOver && nz >= mz0 - 1.0 * MMF)
                        {
                            win.SetErr("The conduit is already below that element.");
                            return;
                        }
                    }
                    else
                    {
                        // The second conduit must be straight and different from the moving one.
                        if (T2 == null || !EditLine(T2, out XYZ q0b, out XYZ q1b))
                        {
                            win.SetErr("Pick a straight conduit as the second conduit.");
                            return;
                        }
                        if (T2.Id == T.Id)
                        {
                            win.SetErr("Pick TWO different conduits: the one that moves, then the one it crosses.");
                            return;
                        }
                        double tx = q1b.X - q0b.X;
                        double ty = q1b.Y - q0b.Y;
                        double tl = Math.Sqrt(tx * tx + ty * ty);
                        // A zero cross product means the axes are parallel and never cross in
                        // plan; tl near zero means the second conduit is vertical.
                        double den2 = dx * ty - dy * tx;
                        if (tl < 1e-9 || Math.Abs(den2) < 1e-12)
                        {
                            win.SetErr("The two conduits are parallel (or the second one is vertical) - they do not cross.");
                            return;
                        }
                        // the clicked conduit's dip = at the crossing (where the two axes meet)
                        double u2 = ((q0b.X - p0a.X) * ty - (q0b.Y - p0a.Y) * tx) / den2;
                        // Same Cramer solution as the search above, but any crossing within both
                        // conduits, ends included, is accepted.
                        double v2 = ((q0b.X - p0a.X) * dy - (q0b.Y - p0a.Y) * dx) / den2;
                        if (u2 < 0.0 || u2 > 1.0 || v2 < 0.0 || v2 > 1.0)
                        {
                            win.SetErr("The two conduits do not cross in plan (one ends before the other).");
                            return;
                        }
                        // the second conduit's dia; its angle to the clicked one (a run crossing at
                        // a sharp angle needs a longer dip)
                        double dia2 = DrawCableTrayCommand.ParamFt(T2, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                        // The value is the absolute 2D cross product of the two unit directions,
                        // i.e. the sine of the crossing angle, floored at 0.3. Crossing at 90°
                        // gives 1; at 30° it gives 0.5 and doubles the flat length.
                        double cosT = Math.Max(0.3, Math.Abs(ux * (ty / tl) - uy * (tx / tl)));
                        // The dip is centred where the axes cross, as a distance from p0a.
                        s = u2 * len;
                        // Example: diameters of 25 and 32 mm crossing square give 28.5 + 150 =
                        // 178.5 mm half flat; at 30° the first term becomes 57 mm.
                        halfFlat = (dia2 + nDia) / 2.0 / cosT + 150.0 * MMF;
                        double clr2 = win.ClearMm * MMF;
                        double me = (p0a.Z + p1a.Z) / 2.0;
                        // The second conduit's top and bottom are taken from its higher and lower
                        // end, so a sloped conduit is cleared over its whole height range.
                        double tcz = Math.Max(q0b.Z, q1b.Z) + dia2 / 2.0;
                        double tbz = Math.Min(q0b.Z, q1b.Z) - dia2 / 2.0;
                        // The new axis clears the other conduit's top (over) or bottom (under) by
                        // the clearance plus half the moving conduit's diameter.
                        nz = win.DipOver ? tcz + clr2 + nDia / 2.0 : tbz - clr2 - nDia / 2.0;
                        if (win.DipOver && nz <= me + 1.0 * MMF)
                        {
                            win.SetErr("The first conduit is already above the second one.");
                            return;
                        }
                        if (!win.DipOver && nz >= me - 1.0 * MMF)
                        {
                            win.SetErr("The first conduit is already below the second one.");
                            return;
                        }
                    }
                }
                else
                {
                    // spot height: the level's datum + BOTTOM + half the CONDUIT diameter
                    XYZ cp = pr.GlobalPoint;
                    // Without a click point the spot along the conduit is unknown.
                    if (cp == null)
                    {
                        win.SetErr("Could not read the clicked point.");
                        return;
                    }
                    // The click is projected onto the conduit's axis to give the distance of the
                    // spot from p0a.
                    s = (cp.X - p0a.X) * ux + (cp.Y - p0a.Y) * uy;
                    halfFlat = win.FlatMm < 0.0 ? DrawCableTrayCommand.ParamFt(T, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM) / 2.0 + 150.0 * MMF : win.FlatMm * MMF / 2.0;
                    // Target axis = level elevation + requested bottom + half the diameter; e.g.
                    // bottom 2400 mm with a 50 mm conduit puts the axis at 2425 mm above the
                    // level.
                    nz = lvl.ProjectElevation + win.SpotBottomMm * MMF + nDia / 2.0;
                    if (win.Mode == "step")
                    {
                        // the dip-less step: the conduit is cut at the spot
                        // (a slope + a new piece), going to BOTTOM with the given SLOPE
                        List<ElementId> madeS = new List<ElementId>();
                        int psFS;
                        string psMs;
                        bool psOks;
                        // The step runs in its own transaction and is rolled back when EditStep
                        // refuses or a piece fails.
                        using (Transaction tx = DrawCableTrayCommand.EditTx(doc, "DRABEBEX Edit Conduit level"))
                        {
                            psOks = EditStep(doc, T, s, nz, win.AngDeg, madeS, out psFS, out psMs);
                            if (psOks)
                            {
                                tx.Commit();
                            }
                            else
                            {
                                tx.RollBack();
                            }
                        }
                        if (!psOks)
                        {
                            win.SetErr(psMs);
                            return;
                        }
                        // The new pieces become the stored selection before the status text is
                        // set, so the summary reflects the rebuilt conduit.
                        EditSetSel(uidoc, doc, win, madeS, lvl);
                        win.SetStatus("The conduit now goes to BOTTOM " + F1(win.SpotBottomMm) + " mm and stays there ("
                            + madeS.Count + " pieces, " + F1(win.AngDeg) + "° slope)."
                            + (psFS > 0 ? "\n" + psFS + " junction(s) WITHOUT a fitting (check the Routing Preferences of the conduit type)." : ""));
                        return;
                    }
                }
                List<ElementId> made = new List<ElementId>();
                int fitFail;
                string msg;
                bool ok;
                // The detour is one transaction; a refusal from EditDip or a failed piece rolls
                // back the deletion of T.
                using (Transaction tx = DrawCableTrayCommand.EditTx(doc, "DRABEBEX Edit Conduit dip"))
                {
                    ok = EditDip(doc, T, s, halfFlat, nz, win.AngDeg, made, out fitFail, out msg);
                    if (ok)
                    {
                        tx.Commit();
                    }
                    else
                    {
                        tx.RollBack();
                    }
                }
                if (!ok)
                {
                    win.SetErr(msg);
                    return;
                }
                // Selecting the new pieces lets the window show their new heights right away.
                EditSetSel(uidoc, doc, win, made, lvl);
                win.SetStatus(
                    (click
                        ? (win.DipOver
                            ? (anyModel ? "The conduit now goes OVER the equipment" : "The conduit now goes OVER the other one")
                            : (anyModel ? "The conduit now goes UNDER the equipment" : "The conduit now goes UNDER the other one"))
                        : "The conduit now goes to BOTTOM " + F1(win.SpotBottomMm) + " mm at the spot")
                    + " (" + made.Count + " pieces, " + F1(win.AngDeg) + "° slopes)."
                    + (fitFail > 0 ? "\n" + fitFail + " junction(s) WITHOUT a fitting (check the Routing Preferences of the conduit type)." : ""));
            }
        }
    }
}
