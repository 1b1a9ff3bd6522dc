using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX;

internal static class CableTrayRoutes
{
    // Tags a tray at the head position, with its leader ending on the tray and bent at the
    // elbow. Returns false when the tag could not be created.
    private static bool TryTag(Document doc, View v, Element tray, ElementId tagTypeId,
                               XYZ onTray, XYZ elbow, XYZ head)
    {
        try
        {
            IndependentTag tg = IndependentTag.Create(doc, v.Id, new Reference(tray), true,
                                                      TagMode.TM_ADDBY_CATEGORY,
                                                      TagOrientation.Horizontal, head);
            if (tg == null) return false;
            try
            {
                // ChangeTypeId runs only when a type is given and differs from the current one.
                if (tagTypeId != ElementId.InvalidElementId && tg.GetTypeId() != tagTypeId)
                    tg.ChangeTypeId(tagTypeId);
            }
            catch { }
            try { tg.TagHeadPosition = head; } catch { }
            try
            {
                if (tg.HasLeader)
                {
                    Reference lr = LeaderAlignCore.GetLeaderRef(tg, doc);
                    if (lr != null)
                    {
                        // Each optional member is used only when LeaderAlignCore found it. Each is
                        // tried on its own, so a failure in one does not stop the next.
                        try { if (LeaderAlignCore.s_piLEC != null) LeaderAlignCore.s_piLEC.SetValue(tg, Enum.ToObject(LeaderAlignCore.s_piLEC.PropertyType, 1)); } catch { }
                        try { if (LeaderAlignCore.s_miSetEnd != null) LeaderAlignCore.s_miSetEnd.Invoke(tg, new object[] { lr, onTray }); } catch { }
                        try { if (LeaderAlignCore.s_miSetElbow != null) LeaderAlignCore.s_miSetElbow.Invoke(tg, new object[] { lr, elbow }); } catch { }
                    }
                }
            }
            catch { }
            // Once the tag exists this returns true even if the type, head or leader steps failed.
            return true;
        }
        catch { return false; }
    }

    // One label text for a section: a line per cable (its code, then FROM/TO), then the
    // tray size and the tray's bottom height in millimetres. A section with nothing to
    // list yields a plain "SECTION n-n". Lines are separated by '\r'.
    internal static string LabelText(CtRoute r)
    {
        List<string> lines = new List<string>();
        foreach (string[] cb in r.Cables)
        {
            // Line breaks inside a cable code are flattened so one cable stays on one label line.
            string code = string.IsNullOrWhiteSpace(cb[0]) ? "" : cb[0].Replace("\r", " ").Replace("\n", " ").Trim();
            // For example, cable {"C1","DB-1","MCC"} on a 300x100 tray with bottom 2972 gives "C1
            // FROM (DB-1) TO (MCC)\rAT CABLE TRAY (300x100)\rBOT: 2972 mm".
            lines.Add((code.Length > 0 ? code + "  " : "") + "FROM (" + cb[1] + ") TO (" + cb[2] + ")");
        }
        // The height is printed as given, so it shows 0 when unknown and the width is known.
        if (r.WidthMm > 0)
            lines.Add("AT CABLE TRAY (" + r.WidthMm.ToString("0", CultureInfo.InvariantCulture) + "x"
                      + r.HeightMm.ToString("0", CultureInfo.InvariantCulture) + ")");
        if (r.HasTray && !double.IsNaN(r.BotMm))
            lines.Add("BOT: " + r.BotMm.ToString("0", CultureInfo.InvariantCulture) + " mm");
        if (lines.Count == 0)
            lines.Add("SECTION " + r.No + "-" + r.No);
        return string.Join("\r", lines);
    }

    /// <summary>The tray's height in millimetres, 0 when unknown.</summary>
    internal static double HeightMm(Document doc, ElementId id)
    {
        try
        {
            Element el = doc.GetElement(id);
            Parameter ph = el == null ? null : el.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
            // Revit stores lengths in feet; 304.8 converts them to millimetres.
            return ph == null ? 0 : ph.AsDouble() * 304.8;
        }
        catch { return 0; }
    }

    /// <summary>
    /// The tray's bottom height above its level in millimetres: the bottom elevation
    /// parameter if set, else the centre line minus half the height. NaN when unknown.
    /// </summary>
    internal static double BotMm(Document doc, ElementId id)
    {
        try
        {
            Element el = doc.GetElement(id);
            try
            {
                Parameter pb = el == null ? null : el.get_Parameter(BuiltInParameter.RBS_CTC_BOTTOM_ELEVATION);
                // The parameter value is used as it is. Only the fallback below is rounded to
                // whole millimetres.
                if (pb != null && pb.HasValue) return pb.AsDouble() * 304.8;
            }
            catch { }
            LocationCurve lc = el == null ? null : el.Location as LocationCurve;
            if (lc == null) return double.NaN;
            double zMid = (lc.Curve.GetEndPoint(0).Z + lc.Curve.GetEndPoint(1).Z) / 2;
            double hgt = 0;
            try
            {
                Parameter ph = el.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                if (ph != null) hgt = ph.AsDouble();
            }
            catch { }
            double lvlZ = 0;
            try
            {
                Parameter pl = el.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM);
                Level lv = pl == null ? null : doc.GetElement(pl.AsElementId()) as Level;
                if (lv != null) lvlZ = lv.Elevation;
            }
            catch { }
            // For example, ends at 10 ft, a 0.5 ft tray and a level at 0 give (10 − 0.25) × 304.8
            // = 2971.8, rounded to 2972. Without a level the height is measured from Z 0.
            return Math.Round((zMid - hgt / 2 - lvlZ) * 304.8);
        }
        catch { return double.NaN; }
    }

    /// <summary>When set, the next Draw() on a plan first removes the marks drawn earlier on that plan.</summary>
    internal static bool ClearOld;

    /// <summary>
    /// When set, the next Draw() marks the given view as it is, without splitting the
    /// routes by level and without clearing old marks.
    /// </summary>
    internal static bool ForceView;

    /// <summary>The Revit UI document - used to prefer plan views that are already open.</summary>
    internal static UIDocument UiDoc;

    // When on, a riser's cables are also labelled on the upper storeys their heights reach.
    private static readonly bool SpreadRiserLabelAcrossFloors = false;

    // Marks the routes. Views other than plans are marked as they are. On a plan every
    // route piece is assigned to the storey of its height (a vertical piece to its lower
    // end, a route made only of vertical pieces wholly to one storey); the plan gets the
    // pieces of its own level. Without a level on the view, each storey's pieces go to a
    // plan of that storey.
    internal static string Draw(Document doc, View v, List<CtRoute> routes)
    {
        // Both switches are read and reset before anything else, so they apply to one call only,
        // even when this call returns early.
        bool clear = ClearOld; ClearOld = false;
        bool force = ForceView; ForceView = false;
        if (routes == null || routes.Count == 0) return "";

        if (!(v is ViewPlan)) return DrawOneTimed(doc, v, routes);
        if (force) return DrawOneTimed(doc, v, routes);

        // Clear first so the level distribution below never sees the old mark lines.
        if (clear) ClearOldMarks(doc, v);

        try
        {
            List<Level> zlevels = new FilteredElementCollector(doc).OfClass(typeof(Level))
                                  .Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
            if (zlevels.Count < 2) return DrawOneTimed(doc, v, routes);
            // The level a height belongs to: the highest level at or below it, with 0.5 ft
            // slack so a piece sitting on its own level's slab still counts as that level.
            Level groupZ(double z)
            {
                Level dg = zlevels[0];
                // Levels are sorted by elevation, so the loop stops at the first level above z +
                // 0.5. A piece at 9.6 ft still belongs to a level at 10.0 ft. A height below every
                // level falls to the lowest one.
                foreach (Level dl in zlevels)
                {
                    if (!(dl.ProjectElevation <= z + 0.5)) break;
                    dg = dl;
                }
                return dg;
            }

            // a vertical piece: rises more than 0.5 ft with almost no horizontal travel
            Func<XYZ[], bool> vert = q => q != null && q.Length >= 2 &&
                Math.Abs(q[1].Z - q[0].Z) > 0.5 &&
                Math.Sqrt((q[1].X - q[0].X) * (q[1].X - q[0].X) + (q[1].Y - q[0].Y) * (q[1].Y - q[0].Y)) < 0.05;
            Dictionary<long, Dictionary<int, CtRoute>> zLevels = new();
            Dictionary<long, Level> zLevelObj = new();
            List<long> zOrder = new();
            foreach (CtRoute r in routes)
            {
                // Tray ids are copied per piece only when there is exactly one id per piece.
                // Otherwise the copies get none, so an index into Segs never reads the wrong tray.
                bool keyed = r.TrayEids != null && r.TrayEids.Count == r.Segs.Count;  // per-section tray keys kept in step
                bool znRoute = r.Segs.Count > 0 && r.Segs.All(vert);
                // A route made only of vertical pieces goes wholly to the storey of its lowest
                // point. This keeps a riser from being split across floors.
                Level znLvl = znRoute ? groupZ(r.Segs.Min(q => Math.Min(q[0].Z, q[1].Z))) : null;
                // a riser that passes this view's level is drawn on this view's level
                try
                {
                    // A riser whose span reaches this plan's level (within 0.5 ft either way) is
                    // moved to this plan's level. Otherwise it would go to its lowest storey and
                    // never show on the plan being drawn.
                    Level genL = ((ViewPlan)v).GenLevel;
                    if (znRoute && genL != null)
                    {
                        double zlo = r.Segs.Min(q => Math.Min(q[0].Z, q[1].Z));
                        double zhi = r.Segs.Max(q => Math.Max(q[0].Z, q[1].Z));
                        if (genL.ProjectElevation >= zlo - 0.5 && genL.ProjectElevation <= zhi + 0.5)
                            znLvl = genL;
                    }
                }
                catch { }
                for (int gi = 0; gi < r.Segs.Count; gi++)
                {
                    XYZ[] z2 = r.Segs[gi];
                    if (z2 == null || z2.Length < 2) continue;
                    // a vertical piece belongs to its lower end's level, any other piece to its midpoint's
                    double zAt = vert(z2) ? Math.Min(z2[0].Z, z2[1].Z) : (z2[0].Z + z2[1].Z) / 2;
                    Level lvl = znRoute ? znLvl : groupZ(zAt);
                    long key = Util.EidVal(lvl.Id);
                    if (!zLevels.TryGetValue(key, out var zm)) { zm = new Dictionary<int, CtRoute>(); zLevels[key] = zm; zLevelObj[key] = lvl; zOrder.Add(key); }
                    if (!zm.TryGetValue(r.No, out var cp))
                    {
                        // Each storey gets its own copy of the section with only the pieces on
                        // that storey. The cable arrays and piece arrays are shared with the
                        // original route, not copied.
                        cp = new CtRoute { No = r.No, WidthMm = r.WidthMm, HasTray = r.HasTray, BotMm = r.BotMm, HeightMm = r.HeightMm };
                        foreach (string[] cb in r.Cables) cp.Cables.Add(cb);
                        zm[r.No] = cp;
                    }
                    cp.Segs.Add(z2);
                    if (keyed) cp.TrayEids.Add(r.TrayEids[gi]);
                }
                // riser labels on the storeys its cables reach: the riser's own level loses
                // the section, every reached level gets it with the cables that reach it
                if (SpreadRiserLabelAcrossFloors && znRoute && znLvl != null && r.Cables.Count > 0 && r.CableZ.Count == r.Cables.Count)
                {
                    try
                    {
                        Dictionary<long, List<int>> wings = new();
                        Dictionary<long, Level> wObj = new();
                        for (int ci = 0; ci < r.Cables.Count; ci++)
                            foreach (double zc in r.CableZ[ci])
                            {
                                if (double.IsNaN(zc)) continue;
                                Level lc = groupZ(zc);
                                long lk = Util.EidVal(lc.Id);
                                if (!wings.TryGetValue(lk, out var wl)) { wl = new List<int>(); wings[lk] = wl; wObj[lk] = lc; }
                                if (!wl.Contains(ci)) wl.Add(ci);
                            }
                        if (wings.Count > 0)
                        {
                            if (zLevels.TryGetValue(Util.EidVal(znLvl.Id), out var sameLvl)) sameLvl.Remove(r.No);
                            foreach (var kvw in wings)
                            {
                                if (!zLevels.TryGetValue(kvw.Key, out var wm)) { wm = new Dictionary<int, CtRoute>(); zLevels[kvw.Key] = wm; zLevelObj[kvw.Key] = wObj[kvw.Key]; zOrder.Add(kvw.Key); }
                                CtRoute wp = new() { No = r.No, WidthMm = r.WidthMm, HasTray = r.HasTray, BotMm = r.BotMm, HeightMm = r.HeightMm };
                                foreach (int ci in kvw.Value) wp.Cables.Add(r.Cables[ci]);
                                foreach (XYZ[] s in r.Segs) wp.Segs.Add(s);
                                if (keyed) wp.TrayEids.AddRange(r.TrayEids);
                                wm[r.No] = wp;
                            }
                        }
                    }
                    catch { }
                }
            }
            // A plan with a level gets only the sections on its own storey.
            try
            {
                Level cur = ((ViewPlan)v).GenLevel;
                if (cur != null)
                {
                    List<CtRoute> here = zLevels.TryGetValue(Util.EidVal(cur.Id), out var cm)
                        ? cm.Values.OrderBy(x => x.No).ToList() : new List<CtRoute>();
                    if (here.Count == 0) return "";   // nothing of these routes on this storey
                    return DrawOneTimed(doc, v, here);
                }
            }
            catch { }
            // When every piece lands on one storey, all routes go to that storey's plan unsplit.
            // If no plan can be found or made, they are drawn on the given view.
            if (zLevels.Count <= 1 && zOrder.Count > 0)   // one storey only: its plan gets everything
            {
                Level lvl = zLevelObj[zOrder[0]];
                ViewPlan tgt = FindPlanForLevel(doc, (ViewPlan)v, lvl);
                return DrawOneTimed(doc, tgt ?? v, routes);
            }
            string txt0 = "";
            foreach (long k in zOrder.OrderBy(kl => zLevelObj[kl].ProjectElevation))
            {
                Level lvl = zLevelObj[k];
                List<CtRoute> here = zLevels[k].Values.OrderBy(x => x.No).ToList();
                if (here.Count == 0) continue;
                ViewPlan tgt = FindPlanForLevel(doc, (ViewPlan)v, lvl);
                // A storey without a plan is reported in the returned text instead of failing the
                // whole run.
                if (tgt == null) { txt0 += "\n\nNo plan view for level \"" + lvl.Name + "\" - its " + here.Count + " section(s) were not marked."; continue; }
                txt0 += DrawOneTimed(doc, tgt, here);
            }
            return txt0;
        }
        catch { return DrawOneTimed(doc, v, routes); }   // no level info - just draw on this
    }


    private static string DrawOneTimed(Document doc, View v, List<CtRoute> routes)
    {
        // The label sync is held back while drawing; each run's duration is logged.
        System.Diagnostics.Stopwatch zwr0 = System.Diagnostics.Stopwatch.StartNew();
        // The previous Suspend value is restored, not false, so a caller that had already
        // suspended the sync keeps it suspended.
        bool zwsusp = CtLabelSync.Suspend; CtLabelSync.Suspend = true;
        try { return DrawOne(doc, v, routes); }
        finally { CtLabelSync.Suspend = zwsusp;
            // The log line is written even when drawing throws, and logging failures are swallowed
            // so they never hide the drawing result.
            try { System.IO.Directory.CreateDirectory(@"C:\ProgramData\DRABEBEX");
                  System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\cabletray_draw_timing.log",
                      System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | view: " + (v==null?"?":v.Name) + " | sections: " + (routes == null ? 0 : routes.Count) + " | " + zwr0.ElapsedMilliseconds + " ms" + "\r\n"); } catch { } } }

    /// <summary>
    /// The plan view for a given level: the active one if it is on that level, otherwise
    /// the existing plan of that level whose name best matches the active view's name
    /// (then open ones, then ones of the active view's type), otherwise a new one.
    /// </summary>
    private static ViewPlan FindPlanForLevel(Document doc, ViewPlan active, Level lvl)
    {
        try
        {
            // The active plan is reused when it is already on the wanted level.
            if (active?.GenLevel != null && active.GenLevel.Id == lvl.Id) return active;
            string want = "";
            try
            {
                string an = active?.Name ?? "";
                int di = an.LastIndexOf(" - ", StringComparison.Ordinal);
                // For example, "LEVEL 1 - POWER" gives "POWER". A name without " - " is used
                // whole.
                want = (di >= 0 ? an.Substring(di + 3) : an).Trim().ToUpperInvariant();  // the name tail after the last " - "
            }
            catch { }
            HashSet<long> openIds = new HashSet<long>();
            try
            {
                if (UiDoc != null && UiDoc.Document.Equals(doc))
                    foreach (UIView uv in UiDoc.GetOpenUIViews()) openIds.Add(Util.EidVal(uv.ViewId));
            }
            catch { }
            ViewPlan best = null;
            int bScore = int.MaxValue, bOpen = 1, bType = 1;
            string bName = "";
            foreach (ViewPlan vp in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>())
            {
                if (vp.IsTemplate || vp.GenLevel == null || vp.GenLevel.Id != lvl.Id) continue;
                if (vp.ViewType == ViewType.CeilingPlan || vp.ViewType == ViewType.AreaPlan) continue;
                // an exact name tail wins over a "MASTER" plan containing it, which wins over
                // any plan merely containing it
                string wn = (vp.Name ?? "").ToUpperInvariant();
                // With the wanted name "POWER": "LEVEL 2 - POWER" scores 0, "MASTER POWER PLAN" 1,
                // "POWER DETAIL" 2. With no wanted name every plan scores 3.
                int sc = want.Length == 0 ? 3
                       : (wn.EndsWith(" - " + want, StringComparison.Ordinal) || wn == want) ? 0
                       : (wn.Contains(want) && wn.Contains("MASTER")) ? 1
                       : wn.Contains(want) ? 2 : 3;
                int open = openIds.Contains(Util.EidVal(vp.Id)) ? 0 : 1;
                int ty = active != null && vp.ViewType == active.ViewType ? 0 : 1;
                // Ties are broken by open plans first, then the active view's type, then the name
                // in ordinal order, so the choice does not depend on collector order.
                if (best == null || sc < bScore
                    || (sc == bScore && (open < bOpen || (open == bOpen && (ty < bType || (ty == bType && string.CompareOrdinal(wn, bName) < 0))))))
                { best = vp; bScore = sc; bOpen = open; bType = ty; bName = wn; }
            }
            if (best != null) return best;
            if (active == null) return null;
            using Transaction t = new Transaction(doc, "DRABEBEX - plan view for " + lvl.Name);
            // The new plan is committed here, before the drawing transaction is opened on it.
            t.Start();
            try
            {
                ViewPlan newPlan = ViewPlan.Create(doc, active.GetTypeId(), lvl.Id);
                // The new plan takes the active plan's scale and template so labels come out the
                // same size.
                try { if (newPlan != null && active.Scale > 0) newPlan.Scale = active.Scale; } catch { }
                try { if (newPlan != null && active.ViewTemplateId != ElementId.InvalidElementId) newPlan.ViewTemplateId = active.ViewTemplateId; } catch { }
                t.Commit();
                return newPlan;
            }
            catch { try { t.RollBack(); } catch { } return null; }
        }
        catch { return null; }
    }

    // Remove the route marks drawn by a previous run: detail lines in the DRABEBEX-CT-ROUTE
    // line style and text notes of the DRABEBEX-CT-ROUTE- types. Scoped to ONE view when given.
    private static void ClearOldMarks(Document doc, View onlyView = null)
    {
        // Deleting raises tag-removal events in the label sync; this is only tidying up
        // before a redraw, so the sync is held back.
        bool zd135p = CtLabelSync.Suspend; CtLabelSync.Suspend = true;
        try
        {
            List<ElementId> del = new List<ElementId>();
            // The whole document is scanned and filtered by owner view. With no view given, marks
            // on every view are removed.
            foreach (CurveElement cv in new FilteredElementCollector(doc).OfClass(typeof(CurveElement)).Cast<CurveElement>())
            {
                try
                {
                    if (!(cv is DetailCurve)) continue;
                    if (onlyView != null && cv.OwnerViewId != onlyView.Id) continue;
                    Element gs = cv.LineStyle;
                    if (gs != null && gs.Name == "DRABEBEX-CT-ROUTE") del.Add(cv.Id);
                }
                catch { }
            }
            foreach (TextNote tn in new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>())
            {
                try
                {
                    if (onlyView != null && tn.OwnerViewId != onlyView.Id) continue;   // only this view's marks
                    Element tt = doc.GetElement(tn.GetTypeId());
                    // Only text types named with the DRABEBEX-CT-ROUTE- prefix count, so users' own
                    // notes are kept.
                    if (tt != null && tt.Name.StartsWith("DRABEBEX-CT-ROUTE-", StringComparison.Ordinal)) del.Add(tn.Id);
                }
                catch { }
            }
            // Nothing to delete means no transaction is opened.
            if (del.Count == 0) return;
            try
            {
                // one transaction around the whole clear
                using Transaction dt = new Transaction(doc, "DRABEBEX - clear old Cable Tray route marks");
                dt.Start();
                try { doc.Delete(del); dt.Commit(); }
                catch { try { dt.RollBack(); } catch { } }
            }
            catch { }
        }
        finally { CtLabelSync.Suspend = zd135p; }
    }

    private static string DrawOne(Document doc, View v, List<CtRoute> routes)
    {
        if (routes == null || routes.Count == 0) return "";
        bool z3d = v is View3D;
        if (!(v is ViewPlan) && !z3d) return "";
        try
        {
            FamilySymbol textTag = null;
            if (!z3d)
            {
                // Trays need the info parameter in place before labels write to it.
                if (routes.Any(zq0 => zq0.HasTray)) { try { CtInfoParam.EnsureTx(doc); } catch { } }
            }

            using Transaction t = new Transaction(doc, "DRABEBEX - Cable Tray routes");
            t.Start();
            try { if (textTag != null && !textTag.IsActive) textTag.Activate(); } catch { }
            GraphicsStyle gsRoute = null;
            try
            {
                Category kat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                Category sub = null;
                foreach (Category k in kat.SubCategories) if (k.Name == "DRABEBEX-CT-ROUTE") { sub = k; break; }
                if (sub == null) sub = doc.Settings.Categories.NewSubcategory(kat, "DRABEBEX-CT-ROUTE");
                // Colour and weight are set again on every run. Each section's own colour comes
                // from the per-element override.
                sub.LineColor = new Color(0xFF, 0x00, 0x00);
                // heavier than the lines around it so the route stands out
                sub.SetLineWeight(4, GraphicsStyleType.Projection);
                gsRoute = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            catch { }
            // the leader arrowhead of the first text type that has one
            var allT = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))
                       .Cast<TextNoteType>().ToList();
            ElementId zArrow = ElementId.InvalidElementId;
            // If no type has an arrowhead set, zArrow stays invalid and the mark type's arrowhead
            // is left as it is.
            foreach (TextNoteType k in allT)
            {
                try
                {
                    Parameter pa = k.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD);
                    if (pa != null) { ElementId i = pa.AsElementId(); if (i != null && i != ElementId.InvalidElementId) { zArrow = i; break; } }
                }
                catch { }
            }
            // the text type of the marks (made once; left in the project)
            var tntCache = new Dictionary<int, TextNoteType>();
            TextNoteType Tnt(int ci, double zsz)
            {
                // With a constant key, every call after the first returns the same type, whatever
                // its arguments.
                const int key = 0;  // ONE type for every mark in the project
                if (tntCache.TryGetValue(key, out TextNoteType zc0)) return zc0;
                zc0 = null;
                try
                {
                    const string nm = "DRABEBEX-CT-ROUTE-TXT";
                    zc0 = allT.FirstOrDefault(x => x.Name == nm);
                    // The mark type is copied from the first text type in the project. If the
                    // project has none, this yields null and no labels are made.
                    if (zc0 == null && allT.Count > 0) zc0 = allT[0].Duplicate(nm) as TextNoteType;
                    if (zc0 != null)
                    {
                        int[] c3 = new int[3];
                        // 2.5 mm text, black
                        try { zc0.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(2.5 / 304.8); } catch { }
                        try { Parameter pc = zc0.get_Parameter(BuiltInParameter.TEXT_BACKGROUND); if (pc != null) pc.Set(1.0); } catch { }
                        try { Parameter pq = zc0.get_Parameter(BuiltInParameter.LINE_COLOR) ?? zc0.LookupParameter("Color"); if (pq != null && !pq.IsReadOnly) pq.Set(c3[0] + c3[1] * 256 + c3[2] * 65536); } catch { }
                        try { zc0.get_Parameter(BuiltInParameter.TEXT_BOX_VISIBILITY).Set(0); } catch { }
                        try { zc0.get_Parameter(BuiltInParameter.TEXT_DISPLAY_LEADER_LINE_STYLE_FLAG).Set(0); } catch { }
                        try { zc0.get_Parameter(BuiltInParameter.LEADER_LINE_VISIBILITY).Set(1); } catch { }
                        try
                        {
                            if (zArrow != ElementId.InvalidElementId) { Parameter pi = zc0.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD); if (pi != null && !pi.IsReadOnly) pi.Set(zArrow); }
                        }
                        catch { }
                    }
                }
                catch { }
                // A null result is cached too, so later calls do not retry the duplicate.
                tntCache[key] = zc0;
                return zc0;
            }
            XYZ nrm = v.ViewDirection, org = v.Origin;
            // On a plan every point is projected along the view direction onto the plane through
            // the view origin, because detail lines must lie in the view's plane. A 3D view keeps
            // the model points.
            Func<XYZ, XYZ> flat = z3d ? (Func<XYZ, XYZ>)(p => p)
                                      : (p => p - nrm * (p - org).DotProduct(nrm));
            // paper millimetres to model feet at the view scale
            double zscale = 1.0;
            try { zscale = Math.Max(1, v.Scale); } catch { }
            // Paper millimetres times zs gives model feet. At 1:100, 1 mm on paper is 100 / 304.8
            // ≈ 0.328 ft.
            double zs = zscale / 304.8;
            List<double[]> placed = new(); // x0,x1,y0,y1 of text already on this view (view axes)
            // boxes of the text notes already on this plan, in view coordinates - our labels avoid them
            try
            {
                if (!z3d)
                {
                    XYZ rv = v.RightDirection, uv = v.UpDirection;   // unit vectors
                    foreach (TextNote etn in new FilteredElementCollector(doc, v.Id).OfClass(typeof(TextNote)).Cast<TextNote>())
                    {
                        BoundingBoxXYZ bb = etn.get_BoundingBox(v);
                        if (bb == null) continue;
                        double u0 = double.MaxValue, u1 = double.MinValue, w0 = double.MaxValue, w1 = double.MinValue;
                        // Each existing note's box corners are projected onto the view's right and
                        // up axes.
                        foreach (double bx in new[] { bb.Min.X, bb.Max.X })
                            foreach (double by in new[] { bb.Min.Y, bb.Max.Y })
                            {
                                XYZ p = new XYZ(bx, by, 0);
                                double pu = p.DotProduct(rv), pw = p.DotProduct(uv);
                                u0 = Math.Min(u0, pu); u1 = Math.Max(u1, pu); w0 = Math.Min(w0, pw); w1 = Math.Max(w1, pw);
                            }
                        placed.Add(new[] { u0, u1, w0, w1 });
                    }
                }
            }
            catch { }
            // One sketch plane per distinct plane through a piece, for the 3D model lines.
            Dictionary<string, SketchPlane> zPlanes = new Dictionary<string, SketchPlane>();
            Func<XYZ, XYZ, SketchPlane> zpf = (zp1, zp2) =>
            {
                XYZ zd = (zp2 - zp1).Normalize();
                XYZ zny;
                // A horizontal piece gets a horizontal plane. A sloped one gets the vertical plane
                // containing it. A straight vertical piece has a zero cross product with Z and
                // takes the plane with normal X, which also contains it.
                if (Math.Abs(zd.Z) < 1e-6) { zny = XYZ.BasisZ; }
                else { zny = zd.CrossProduct(XYZ.BasisZ); if (zny.GetLength() < 1e-6) zny = XYZ.BasisX; else zny = zny.Normalize(); }
                // Planes with the same rounded normal and offset share one sketch plane, so
                // repeated pieces do not create a new plane each time.
                string zkey = System.Math.Round(zny.X, 4).ToString() + "|" + System.Math.Round(zny.Y, 4).ToString() + "|" + System.Math.Round(zny.Z, 4).ToString() + "|" + System.Math.Round(zp1.DotProduct(zny), 3).ToString();
                if (!zPlanes.TryGetValue(zkey, out SketchPlane zr)) { zr = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(zny, zp1)); zPlanes[zkey] = zr; }
                return zr;
            };
            // Split any segment that goes up+across in one step into two axis-aligned
            // pieces (across at the start height first, then up).
            Func<XYZ, XYZ, List<XYZ[]>> zOrtho = (zp1, zp2) =>
            {
                List<XYZ[]> pcs = new List<XYZ[]>();
                double dz = Math.Abs(zp2.Z - zp1.Z);
                double dxy = Math.Sqrt((zp2.X - zp1.X) * (zp2.X - zp1.X) + (zp2.Y - zp1.Y) * (zp2.Y - zp1.Y));
                // A piece with less than 0.05 ft (about 15 mm) of rise or of horizontal travel is
                // kept as one line.
                if (dz < 0.05 || dxy < 0.05) { pcs.Add(new XYZ[] { zp1, zp2 }); return pcs; }
                XYZ zm = new XYZ(zp2.X, zp2.Y, zp1.Z);   // across at the start height, then up/down to the end
                pcs.Add(new XYZ[] { zp1, zm });
                pcs.Add(new XYZ[] { zm, zp2 });
                return pcs;
            };
            // On a plan, the labels are stacked in one column to the right of the routes,
            // starting at their top edge: each section's label below the previous one.
            // Every stack slot is reserved so the other labels avoid it.
            Dictionary<int, int> ziCol = new Dictionary<int, int>();
            Dictionary<int, double> ziYPos = new Dictionary<int, double>(), zaYPos = new Dictionary<int, double>();
            double zxTop = 0, zyAreaTop = 0;
            if (!z3d)
            {
                try
                {
                    int zci = 0;
                    foreach (CtRoute r in routes.OrderBy(q => q.No))
                        if (!ziCol.ContainsKey(r.No)) ziCol[r.No] = zci++;
                    XYZ zru = v.RightDirection, zuu = v.UpDirection;
                    // the right and top edge of the routes, in view coordinates
                    double zrx = double.MinValue, zuy = double.MinValue;
                    foreach (CtRoute r in routes)
                        foreach (XYZ[] sg in r.Segs) foreach (XYZ p in new[] { sg[0], sg[1] })
                        { XYZ fp = flat(p); zrx = Math.Max(zrx, fp.DotProduct(zru)); zuy = Math.Max(zuy, fp.DotProduct(zuu)); }
                    // Base text height in paper mm by scale: for example 2.5 at 1:100 and 1.6
                    // beyond 1:200.
                    double tsz = zscale <= 25 ? 3.5 : zscale <= 50 ? 3.0 : zscale <= 100 ? 2.5 : zscale <= 200 ? 2.0 : 1.6;
                    // The stack column starts 25 paper mm right of the rightmost route point and
                    // at the routes' top edge. If no points are found it stays at 0.
                    if (zrx > double.MinValue) { zxTop = zrx + 25 * zs; zyAreaTop = zuy; }
                    double zyBase = zyAreaTop;
                    foreach (CtRoute r in routes.OrderBy(q => q.No))
                    {
                        if (ziYPos.ContainsKey(r.No)) continue;   // already stacked
                        double zw = 0;   // tray height, mm
                        try
                        {
                            Element tr = r.TrayEids.Count > 0 ? doc.GetElement(r.TrayEids[0]) : null;
                            Parameter pw = tr == null ? null : tr.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                            if (pw != null) zw = pw.AsDouble() * 304.8;
                        }
                        catch { }
                        // text size, a step larger for wide or high trays
                        double zH = tsz + (r.WidthMm >= 600 ? 1.0 : r.WidthMm >= 300 ? 0.5 : 0) + (zw >= 150 ? 0.5 : 0);

                        double zgp = zH + 0.5;
                        double zfYs = zH / 2.5;
                        string[] zln = LabelText(r).Split('\r');
                        // Each line takes about 3.4 mm at 2.5 mm text, plus 10% slack. Three lines
                        // at zH 2.5 and 1:100 take 3 × 3.4 × 1.1 ≈ 11.2 mm ≈ 3.7 ft.
                        double zdy = zln.Length * 3.4 * zs * zfYs * 1.1;
                        // widest line ~1.9 mm per character at 2.5 mm text, plus 4 mm padding
                        double zRdx = (zln.Max(zq => zq.Length) * 1.9 * zfYs + 4) * zs;
                        // gap above each label
                        double zGdy = 3.4 * zs * (zgp / 2.5) * 1.5;

                        // This matches 11 characters at 1.9 mm each plus 4 mm padding, scaled with
                        // the text size. A short label still reserves the width of its section
                        // number.
                        double zaddx = (20.9 * (zgp / 2.5) + 4) * zs;
                        // ziYPos is the top of the slot, where the section number goes. zaYPos is
                        // the label one gap lower, so each number sits above its own label.
                        ziYPos[r.No] = zyBase;
                        zaYPos[r.No] = zyBase - zGdy;
                        double zxText = Math.Max(zRdx, zaddx);
                        double zdyStack = zGdy + zdy;
                        double zx0 = zxTop;
                        double zx1 = zx0 + zxText;
                        double zy1 = zyBase;                   // view Y is up, lower labels have smaller Y
                        double zy0 = zyBase - zdyStack;
                        placed.Add(new[] { zx0, zx1, zy0, zy1 });   // reserved - other labels avoid it
                        // The next slot starts below this one plus 6 paper mm, so slots never
                        // overlap. Labels are stacked in section-number order.
                        zyBase -= zdyStack + 6 * zs;
                    }
                }
                catch { ziCol.Clear(); ziYPos.Clear(); zaYPos.Clear(); }
            }

            int made = 0, marks = 0, n = 0;
            foreach (CtRoute r in routes)
            {
                // Colours cycle through Pal, so the ninth section reuses the first colour.
                int ci = (n++) % Pal.Length;
                int[] c = Pal[ci];
                OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                try { ogs.SetProjectionLineColor(new Color((byte)c[0], (byte)c[1], (byte)c[2])); } catch { }

                // Draw every piece; the label goes on the LONGEST one drawn.
                XYZ[] best = null; double bestL = 0;
                ElementId bestTray = null;
                int bestGi = -1;
                foreach (XYZ[] g in r.Segs)
                {
                    // bestGi is advanced before the length check, so it stays the index into
                    // r.Segs and r.TrayEids even when short or failed pieces are skipped.
                    bestGi++;
                    XYZ p1 = flat(g[0]), p2 = flat(g[1]);
                    double L = p1.DistanceTo(p2);
                    if (L < 0.01) continue;
                    try
                    {
                        if (z3d)
                        {
                            // model lines, a piece going up and across split in two; the
                            // section number goes into the Comments of each line
                            foreach (XYZ[] zpc3 in zOrtho(p1, p2))
                            {
                            ModelCurve mc = doc.Create.NewModelCurve(Line.CreateBound(zpc3[0], zpc3[1]), zpf(zpc3[0], zpc3[1]));
                            if (gsRoute != null) try { mc.LineStyle = gsRoute; } catch { }
                            try { v.SetElementOverrides(mc.Id, ogs); } catch { }
                            try { Parameter pm = mc.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                                  // A 3D view has no text, so the section number goes into each
                                  // line's Comments.
                                  if (pm != null && !pm.IsReadOnly) pm.Set("SECTION " + r.No + "-" + r.No); } catch { }
                            made++;
                            }
                        }
                        else
                        {
                            DetailCurve dc = doc.Create.NewDetailCurve(v, Line.CreateBound(p1, p2));
                            if (gsRoute != null) dc.LineStyle = gsRoute;
                            try { v.SetElementOverrides(dc.Id, ogs); } catch { }
                            made++;
                        }
                    }
                    catch { continue; }
                    if (L > bestL) { bestL = L; best = new[] { p1, p2 }; bestTray = bestGi < r.TrayEids.Count ? r.TrayEids[bestGi] : null; }
                }
                // last resort on a plan: a section that drew nothing (all its pieces
                // are vertical or failed) is labelled at its lowest piece rather than dropped.
                if (best == null && !z3d && r.Segs.Count > 0)
                {
                    try
                    {
                        int zbi = 0; double zbz = double.MaxValue;
                        for (int bi = 0; bi < r.Segs.Count; bi++)
                        {
                            double bz = Math.Min(r.Segs[bi][0].Z, r.Segs[bi][1].Z);
                            if (bz < zbz) { zbz = bz; zbi = bi; }
                        }
                        XYZ zbp = flat(r.Segs[zbi][0]);
                        best = new[] { zbp, zbp + v.RightDirection * 0.5 };
                        bestTray = zbi < r.TrayEids.Count ? r.TrayEids[zbi] : null;
                    }
                    catch { best = null; }
                }
                // A section with no drawable piece is skipped and not counted in marks.
                if (best == null) continue;
                // A 3D view gets no text notes, so marks counts the routes that got any line.
                if (z3d) { marks++; continue; }
                try
                {
                    double szText = 2.5;
                    double h = szText;
                    TextNoteType nt = Tnt(ci, szText);
                    if (best != null && nt != null)
                    {
                        XYZ dlg = (best[1] - best[0]).Normalize();
                        XYZ zrR = v.RightDirection, zuU = v.UpDirection;  // view's own axes
                        bool zhzAlong = Math.Abs(dlg.DotProduct(zrR)) >= Math.Abs(dlg.DotProduct(zuU)); // piece mostly along view-x
                        // (n − 1) mod 5 gives the fractions 0.26, 0.38, 0.50, 0.62 and 0.74 along
                        // the piece. Five sections in a row point at different spots. n was
                        // already incremented for this route.
                        double zalong = 0.5 + (((n - 1) % 5) - 2) * 0.12;   // spread neighbouring sections along the piece - 5 spots instead of one shared midpoint
                        XYZ mid = best[0] + (best[1] - best[0]) * zalong;
                        string txt = LabelText(r);
                        if (r.HasTray)
                        {
                            // The stored copy uses '\n' line breaks, where the text note uses
                            // '\r'.
                            CtInfoParam.Write(doc, r.TrayEids, txt.Replace("\r", "\n"),
                                              "SECTION " + r.No + "-" + r.No);
                        }
                        // every line costs ~3.4 mm of height and each character ~1.9 mm of
                        // width at 2.5 mm text
                        string[] zlines = txt.Split('\r');
                        double zfY = szText / 2.5;
                        double thtc = zlines.Length * 3.4 * zs * zfY;              // vertical stack height (incl. gap)
                        double twdc = (zlines.Max(zq => zq.Length) * 1.9 * zfY + 4) * zs;  // widest line width + small padding
                        double dir = (n - 1) % 2 == 0 ? 1.0 : -1.0;
                        double stack = 8 * zs;
                        double zstep = Math.Max(10 * zs, thtc * 0.55);
                        XYZ zh = mid, zt = mid;
                        double dir0 = dir;
                        bool zinStack = zaYPos.TryGetValue(r.No, out double zayy);
                        // free spot near the piece: step away on alternating sides until
                        // the text overlaps nothing placed before
                        for (int k = 0; k < 40 && !zinStack; k++)
                        {
                            dir = (k % 2 == 0) ? dir0 : -dir0;
                            stack = 8 * zs + (k / 2) * zstep;
                            // below a piece along view-x, beside a piece along view-y
                            if (zhzAlong) { zh = mid - zuU * stack; }
                            else { zh = mid + zrR * (dir * stack); }
                            zt = zh + zrR * (dir * (2 * zs));
                            double tx = zt.DotProduct(zrR), ty = zt.DotProduct(zuU);
                            // The text box hangs below its insertion point. It extends right from
                            // it when dir > 0 and left otherwise, matching the alignment set
                            // below.
                            double[] cand = new[] { dir > 0 ? tx : tx - twdc, dir > 0 ? tx + twdc : tx,
                                                    ty - thtc, ty };
                            bool zIncln = false;
                            foreach (double[] pz in placed)
                            {
                                // Boxes are compared in view coordinates and overlap only when
                                // they intersect on both axes. Touching edges do not count.
                                if (cand[0] < pz[1] && cand[1] > pz[0] && cand[2] < pz[3] && cand[3] > pz[2]) { zIncln = true; break; }
                            }
                            if (!zIncln || k == 39) { placed.Add(cand); break; }
                        }
                        if (zinStack)
                        {
                            // the label goes into its slot in the stack beside the routes
                            dir = 1; zt = mid + zrR * (zxTop - mid.DotProduct(zrR)) + zuU * (zayy - mid.DotProduct(zuU));
                            zh = mid + zuU * (zayy - mid.DotProduct(zuU));
                        }
                        bool zltd = false;
                        if (textTag != null && r.HasTray && bestTray != null)
                        {
                            Element trayEl = doc.GetElement(bestTray);
                            if (trayEl != null) zltd = TryTag(doc, v, trayEl, textTag.Id, mid, zh, zt);
                        }
                        if (!zltd)
                        {
                            TextNoteOptions o = new TextNoteOptions(nt.Id);
                            o.HorizontalAlignment = dir > 0 ? HorizontalTextAlignment.Left : HorizontalTextAlignment.Right;
                            TextNote tn = TextNote.Create(doc, v.Id, zt, txt, o);
                            CtLabelSync.Mark(tn, r.No, "I", bestTray);
                            // leader from the text to the piece
                            bool zld = false;
                            try
                            {
                                tn.AddLeader(dir > 0 ? TextNoteLeaderTypes.TNLT_STRAIGHT_L : TextNoteLeaderTypes.TNLT_STRAIGHT_R);
                                IList<Leader> zls = tn.GetLeaders();
                                if (zls != null && zls.Count > 0)
                                {
                                    // move the note so the leader's anchor sits on the text position
                                    try
                                    {
                                        // AddLeader may leave the leader anchor away from the
                                        // insertion point. The note is moved by the difference,
                                        // limited to the view plane so it never leaves the plan.
                                        XYZ aa = zls[0].Anchor; XYZ mv = zt - aa;
                                        mv = zrR * (mv.DotProduct(zrR)) + zuU * (mv.DotProduct(zuU));   // in the view plane only
                                        if (mv.GetLength() > 1e-6) { ElementTransformUtils.MoveElement(doc, tn.Id, mv); zls = tn.GetLeaders(); }
                                    }
                                    catch { }
                                    try { zls[0].Elbow = zh; } catch { }
                                    // The leader ends on the piece and bends at zh, so it points
                                    // at the same spot as the fallback line would.
                                    zls[0].End = mid;
                                    zld = true;
                                }
                            }
                            catch { zld = false; }
                            if (!zld)
                            {
                                // no leader available: draw a line from the piece to the
                                // text, with an arrowhead at the piece
                                try
                                {
                                    DetailCurve lcv = doc.Create.NewDetailCurve(v, Line.CreateBound(mid, zt));
                                    if (gsRoute != null) lcv.LineStyle = gsRoute;
                                    try { v.SetElementOverrides(lcv.Id, ogs); } catch { }
                                    XYZ zud = (zt - mid).Normalize();
                                    XYZ zpn = nrm.CrossProduct(zud).Normalize();
                                    // The fallback arrowhead is two lines 2 paper mm long from the
                                    // piece towards the text, spread sideways by 35% of their
                                    // length.
                                    double aw = 2 * zs;
                                    foreach (double zsgn in new[] { 1.0, -1.0 })
                                    {
                                        DetailCurve lw = doc.Create.NewDetailCurve(v, Line.CreateBound(mid,
                                            mid + zud * aw + zpn * (zsgn * aw * 0.35)));
                                        if (gsRoute != null) lw.LineStyle = gsRoute;
                                        try { v.SetElementOverrides(lw.Id, ogs); } catch { }
                                    }
                                }
                                catch { }
                            }
                        }
                        try
                        {
                            TextNoteType sta = Tnt(100 + ci, h);
                            if (sta != null)
                            {
                                // the section number points at another spot of the piece
                                double zfX = zalong > 0.5 ? zalong - 0.22 : zalong + 0.22;
                                XYZ zat0 = best[0] + (best[1] - best[0]) * zfX;
                                double zss = zhzAlong ? 1 : -dir;
                                XYZ so = zhzAlong ? zat0 + zuU * (12 * zs) + zrR * (3 * zs) : zat0 + zrR * (zss * 14 * zs);
                                bool zrsd = zhzAlong || zss > 0;
                                if (ziCol.TryGetValue(r.No, out int zacn))
                                {
                                    double day = ziYPos.ContainsKey(r.No) ? ziYPos[r.No] : zyAreaTop - zacn * 3 * zs;
                                    // A stacked section number sits at the top of its slot.
                                    // Without a slot it falls back to 3 paper mm per column below
                                    // the stack top.
                                    so = zat0 + zrR * (zxTop - zat0.DotProduct(zrR)) + zuU * (day - zat0.DotProduct(zuU));
                                    zrsd = true;
                                }
                                TextNoteOptions os = new TextNoteOptions(sta.Id);
                                os.HorizontalAlignment = zrsd ? HorizontalTextAlignment.Left : HorizontalTextAlignment.Right;
                                TextNote st = TextNote.Create(doc, v.Id, so, "SECTION " + r.No + "-" + r.No, os);
                                CtLabelSync.Mark(st, r.No, "S", bestTray);
                                // leader ends AT the spot it labels
                                try
                                {
                                    st.AddLeader(zrsd ? TextNoteLeaderTypes.TNLT_STRAIGHT_L : TextNoteLeaderTypes.TNLT_STRAIGHT_R);
                                    IList<Leader> zmr = st.GetLeaders();
                                    if (zmr != null && zmr.Count > 0) zmr[0].End = zat0;
                                }
                                catch { }
                            }
                        }
                        catch { }
                        marks++;
                    }
                }
                catch { }
            }
            t.Commit();
            if (z3d)
                return "\n\nRoutes marked in the 3D view \"" + v.Name + "\": " + made + " model line(s) for " + marks
                       + " route(s) - every section has its own colour; the section number is in the Comments of its lines (line style DRABEBEX-CT-ROUTE, a 3D view has no text notes).";
            return "\n\nRoutes marked on the plan view \"" + v.Name + "\": " + made + " detail line(s), "
                   + marks + " section number(s) - every section has its own colour and a leader to its route.";
        }
        catch (Exception ex) { return "\n\nThe routes could not be marked: " + ex.Message; }
    }

    private static readonly int[][] Pal = {
        new[]{220,0,0}, new[]{0,110,230}, new[]{0,150,60}, new[]{230,120,0},
        new[]{150,0,200}, new[]{0,150,170}, new[]{170,90,0}, new[]{200,0,120}};
}
