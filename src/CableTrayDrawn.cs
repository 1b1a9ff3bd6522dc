/*
 * Routes each feeder cable (source panel to sub-panel) along the cable trays and conduits drawn in
 * the Revit model, then turns the result into cable tray cross-section drafting views. Analyze
 * first reloads stored riser assignments. It then builds a CtTrayGraph from the trays and
 * conduits, attaches every panel to a tray or to conduit nodes, and runs Dijkstra from each
 * source. Walking the parent chain back from the best panel node gives the ordered trays and
 * conduits each cable uses. Run groups trays by the exact set of cables they carry, orders and
 * sizes each group, and creates its section inside one transaction group; it can also resize the
 * drawn trays, risers and fittings to the section width. PickRiserFor and PickRiserOne write
 * CableTrayState.RiserFor, which Analyze consults before any geometric attachment, and PickAndFill
 * reruns Analyze to load one picked tray's section into the grid state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX {
    // ==========================================================================
    // CableTrayDrawn -- AUTO - FROM DRAWN TRAY.
    //
    // The user draws the Cable Tray(s); this reads them, takes each FEEDER cable
    // (source -> sub-panel) from the circuit table and puts it on the route:
    // attach each PANEL to a tray (picked riser, touching tray, nearby riser or
    // nearest tray end), build a GRAPH on the trays + the conduits, shortest-path
    // (Dijkstra) source -> panel, and the trays used ARE the route - a new section
    // where the set of cables on a tray changes.
    // ==========================================================================
    static class CableTrayDrawn {
        /// <summary>
        /// Feet-to-metres factor used only to format report text; all geometry in this class stays
        /// in Revit's internal feet.
        /// </summary>
        const double FT2M               = 0.3048;
        /// <summary>
        /// Passed to CtTrayGraph.Build together with the panel boxes and the conduit panel reach;
        /// the graph it builds is shared by every lookup in Analyze.
        /// </summary>
        const double TolFt              = 1.0;    // graph merge tolerance (ft)
        // Panel attachment: widen by 5 ft from 30 to 50 ft, never go past 50 ft.
        const double AttachWidenStepFt  = 5.0;
        /// <summary>
        /// attachOf first tries AttachMaxFt and only then runs the widening loop from 30 ft, so the
        /// radii tried in turn are 25, 30, 35, 40, 45 and 50 ft.
        /// </summary>
        const double AttachWidenMaxFt   = 50.0;
        /// <summary>
        /// First search radius for the nearest tray; the report prints it as 25 × 0.3048 = 7.62,
        /// shown as "7.6" m.
        /// </summary>
        const double AttachMaxFt        = 25.0;  // feet
        // PANEL connection to the conduit network, two tolerances in feet.
        //   PanelReach: the conduit is inside/attached to the panel (about 0.5 m).
        //   NearReach:  conduit near the panel (about 2 m), used by the loose pass.
        const double CondPanelReachFt = 1.64;
        /// <summary>
        /// 1.64 ft prints as "0.5" m and 6.56 ft as "2" m in the report text, because F1 keeps at
        /// most one decimal.
        /// </summary>
        const double CondNearFt       = 6.56;
        // A further tray is a source seed when one of its ends is within about 1 m of the source box.
        const double SrcMultiReachFt = 3.3;

        /// <summary>
        /// Uses the invariant culture so the decimal separator is always "." whatever the Windows
        /// locale; for example 7.62 becomes "7.6" and 2.0 becomes "2".
        /// </summary>
        static string F1(double v) {
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Euclidean distance from p to the axis-aligned box: an axis adds nothing while p lies
        /// inside that slab, otherwise it adds the gap to the nearer face. Example: box
        /// (0,0,0)-(2,2,2) and p (5,1,-1) give dx 3, dy 0, dz 1, so the distance is √10 ≈ 3.16 ft.
        /// </summary>
        static double BoxDistFt(XYZ mn, XYZ mx, XYZ p) {
            double dx = Math.Max(Math.Max(mn.X - p.X, 0.0), p.X - mx.X);
            double dy = Math.Max(Math.Max(mn.Y - p.Y, 0.0), p.Y - mx.Y);
            double dz = Math.Max(Math.Max(mn.Z - p.Z, 0.0), p.Z - mx.Z);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // panel name -> the panel element's X,Y,Z (placement point, else the box centre).
        // A duplicated panel name is also keyed by its element id.
        static Dictionary<string, XYZ> PanelPositions(Document doc) {
            // Keys ignore case, so a circuit table name and the element's Panel Name match even
            // when their capitals differ.
            var pos = new Dictionary<string, XYZ>(StringComparer.OrdinalIgnoreCase);
            // The duplicated-name set goes into PanelKey so that each element with a shared name
            // gets its own entry.
            var panelMerge = CableTrayPanelSuggest.DuplicatePanelNames(doc);
            try {
                // The inner try skips one unreadable element without losing the others; the outer
                // try still returns whatever was collected before a collector failure.
                foreach (FamilyInstance p in new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ElectricalEquipment).WhereElementIsNotElementType()
                    .OfType<FamilyInstance>()) {
                    try {
                        Parameter pn = p.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                        // A missing or empty Panel Name gives an empty string, and that element is
                        // skipped, because nothing could look it up.
                        string nm = (pn != null && pn.HasValue) ? (pn.AsString() ?? "").Trim() : "";
                        if (nm.Length == 0) continue;
                        XYZ pt = null;
                        LocationPoint lp = p.Location as LocationPoint;
                        // Point-based families use their insertion point; any other family falls
                        // back to the bounding-box centre, and an element with neither is left
                        // out.
                        if (lp != null) pt = lp.Point;
                        else {
                            BoundingBoxXYZ bb = p.get_BoundingBox(null);
                            if (bb != null) pt = (bb.Min + bb.Max) * 0.5;
                        }
                        if (pt == null) continue;
                        // With duplicated names, the bare-name entry below is written only once,
                        // so the first element the collector returns wins plain-name lookups.
                        string pkey = CableTrayPanelSuggest.PanelKey(nm, p.Id, panelMerge);
                        pos[pkey] = pt;                                 // keeper id or merged id
                        if (!pos.ContainsKey(nm)) pos[nm] = pt;          // legacy/name lookups
                    } catch { }
                }
            } catch { }
            return pos;
        }

        // panel name -> its 3D bounding box, keyed the same way as PanelPositions.
        // Used to look for conduits around the whole panel body, not only its placement point.
        static Dictionary<string, XYZ[]> PanelBoxes(Document doc) {
            // Keyed exactly as PanelPositions so one key string finds both the panel's point and
            // its box; index 0 holds Min and index 1 holds Max throughout.
            var pb = new Dictionary<string, XYZ[]>(StringComparer.OrdinalIgnoreCase);
            var panelMerge = CableTrayPanelSuggest.DuplicatePanelNames(doc);
            try {
                foreach (FamilyInstance p in new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ElectricalEquipment).WhereElementIsNotElementType()
                    .OfType<FamilyInstance>()) {
                    try {
                        Parameter pn = p.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                        string nm = (pn != null && pn.HasValue) ? (pn.AsString() ?? "").Trim() : "";
                        if (nm.Length == 0) continue;
                        BoundingBoxXYZ bb = p.get_BoundingBox(null);
                        // Without a box, a panel can still have a position here; condOf then
                        // searches a 2 ft cube around that point instead.
                        if (bb == null) continue;
                        string pkey = CableTrayPanelSuggest.PanelKey(nm, p.Id, panelMerge);
                        pb[pkey] = new[] { bb.Min, bb.Max };            // keeper id or merged id
                        if (!pb.ContainsKey(nm)) pb[nm] = new[] { bb.Min, bb.Max }; // legacy lookups
                    } catch { }
                }
            } catch { }
            return pb;
        }

        // index of the level at or just below z (levels, sorted ascending)
        static int FloorIdx(List<double> lv, double z) {
            // Returns the last index whose elevation is at most z + 0.1 ft, which relies on lv
            // being sorted ascending; it returns -1 below every level. Example with levels [0, 12,
            // 24]: z = 11.95 gives 1, because a point 0.05 ft under a level counts as on it.
            int b = -1;
            for (int i = 0; i < lv.Count; i++)
                if (lv[i] <= z + 0.1) b = i;
            return b;
        }

        // A vertical riser tray whose travelled part starts and ends on the same floor
        // is not really travelled by the cable.
        static bool RiserNotTravelled(CtTrayInfo t, XYZ a, XYZ b, List<double> lv) {
            // With fewer than two levels, floors cannot be told apart, so no riser is ever
            // dropped.
            if (t == null || a == null || b == null || lv == null || lv.Count < 2) return false;
            double dz = Math.Abs(t.P1.Z - t.P0.Z);
            double dxy = Math.Sqrt((t.P1.X - t.P0.X) * (t.P1.X - t.P0.X)
                                   + (t.P1.Y - t.P0.Y) * (t.P1.Y - t.P0.Y));
            // Only a near-vertical tray qualifies: at least 0.5 ft of rise and no more than 0.5 ft
            // of plan run; any other tray always counts as travelled.
            if (dz < 0.5 || dxy > 0.5) return false;
            // -1 = below the lowest level -> same column
            return FloorIdx(lv, a.Z) == FloorIdx(lv, b.Z);
        }

        // orient a drawn tray segment to the cable direction (refv); no refv = stored direction.
        static void AddTray(CtDrawnItem item, CtTrayInfo t, XYZ refv) {
            // A zero-length tray has no direction, so it is neither added nor given a direction.
            XYZ v = t.P1 - t.P0;
            if (v.GetLength() < 1e-9) return;
            // Flips the drawn vector when it points against the cable; a perpendicular refv (dot
            // product 0) keeps the drawn direction.
            if (refv != null && v.DotProduct(refv) < 0) v = v.Negate();
            // Trays keeps first-seen path order with no duplicates, but Dir is overwritten, so a
            // tray met twice keeps its last orientation.
            if (!item.Trays.Contains(t.Id)) item.Trays.Add(t.Id);
            item.Dir[t.Id] = v.Normalize();
        }

        // ---------------------------------------------------------------------------
        // The DRAWN trays drive the route.
        // ---------------------------------------------------------------------------
        internal static CtDrawnAnalysis Analyze(Document doc) {
            // Restore persisted riser assignments (set in earlier runs).
            try { CtRiserStore.Load(doc); } catch { }
            // Holds the routed items, the skip reasons, the duplicate-name notes and the graph
            // that Run and PickAndFill reuse.
            var an = new CtDrawnAnalysis();
            // If levels cannot be read the list stays empty, and RiserNotTravelled then never
            // drops a riser.
            List<double> lvEl = new List<double>();
            try {
                lvEl = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .Select(l0 => l0.ProjectElevation).OrderBy(e0 => e0).ToList();
            } catch { }
            var suggs = new List<CtSuggestion>();
            // Saved suggestions are sorted three ways: no cable text or no catalog diameter goes
            // to Skipped with its reason, and only the rest is routed.
            var savedSuggs = CableTrayPanelSuggest.Load(doc);
            foreach (string nc in CableTrayPanelSuggest.NoFeederNotes) an.Skipped.Add(nc);
            foreach (CtSuggestion s in savedSuggs) {
                if (s.Desc.Length == 0) an.Skipped.Add(s.Src + " > " + s.Panel + "  (no feeder cable)");
                else if (s.Dia <= 0)    an.Skipped.Add(s.Src + " > " + s.Panel + "  " + s.Desc + "  (no Overall Ø in the catalog)");
                else suggs.Add(s);
            }

            // The same panel boxes serve the graph build, the riser search near a panel and the
            // conduit search around a panel body.
            var pboxes = PanelBoxes(doc);
            var g = CtTrayGraph.Build(doc, TolFt, pboxes.Values, CondPanelReachFt);
            an.Graph = g;
            // With no trays the analysis returns with Graph set and no items; callers test
            // Graph.Trays.Count before using anything else.
            if (g.Trays.Count == 0) return an;

            Dictionary<string, XYZ> pos = PanelPositions(doc);
            // panel NAME -> the element, for the attach checks below
            var pInst = new Dictionary<string, FamilyInstance>(StringComparer.OrdinalIgnoreCase);
            // pInst is keyed the same way as the position and box maps, so one cable key resolves
            // to the element used for touch tests.
            var panelMergeDup = CableTrayPanelSuggest.DuplicatePanelNames(doc);
            try {
                foreach (FamilyInstance p in new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ElectricalEquipment).WhereElementIsNotElementType()
                    .OfType<FamilyInstance>()) {
                    Parameter pn = p.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                    string nm = (pn != null && pn.HasValue) ? (pn.AsString() ?? "").Trim() : "";
                    if (nm.Length != 0) {
                        string pkey = CableTrayPanelSuggest.PanelKey(nm, p.Id, panelMergeDup);
                        pInst[pkey] = p;
                        if (!pInst.ContainsKey(nm)) pInst[nm] = p;
                    }
                }
            } catch { }

            // REPORT (never decides): each cable whose source or panel name exists on
            // TWO panel elements, with the element that is used.
            try {
                Func<string, string> pTag = nm0 => {
                    string keyOnly = nm0 ?? "";
                    string ns      = CableTrayPanelSuggest.KeyName(keyOnly);
                    if (keyOnly.IndexOf('\u0001') < 0)
                        return ns + " (not identified - first panel with this name used)";
                    XYZ pp;
                    return ns + " id " + keyOnly.Substring(keyOnly.IndexOf('\u0001') + 1) + (pos.TryGetValue(keyOnly, out pp)
                        ? " at (" + F1(pp.X * FT2M) + ", " + F1(pp.Y * FT2M) + ") m" : "");
                };
                foreach (CtSuggestion s in suggs) {
                    // Names are trimmed before the duplicate check because the saved source and
                    // panel text may carry spaces.
                    bool dupSrc = panelMergeDup.Contains((s.Src ?? "").Trim());
                    bool dupPnl = panelMergeDup.Contains((s.Panel ?? "").Trim());
                    if (dupSrc || dupPnl)
                        an.DupNotes.Add(s.Desc + ":  " + (dupSrc ? pTag(s.SrcKey) : s.Src)
                            + "  >  " + (dupPnl ? pTag(s.PanelKey) : s.Panel));
                }
            } catch { }

            // memoised lookups: the tray a panel is attached to, and the conduit nodes
            // a panel (or source) is connected to.
            var attach  = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);   // -1 = failed
            // Nodes of a tray that physically touches a panel; they are later used as Dijkstra
            // seeds or targets at zero extra cost.
            var attNodes = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            // Reason text for a failed attachment, read back by whyT when a cable is skipped.
            var why      = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Resolves a panel key to a tray id, trying in order: a stored riser assignment, a
            // tray touching the element, a riser within 4 ft of its box, then the nearest tray out
            // to 50 ft. Every result, including the -1 failure, is memoised, so each panel is
            // resolved once per Analyze.
            Func<string, long> attachOf = name => {
                long ex;
                if (attach.TryGetValue(name, out ex)) return ex;
                XYZ ap;
                // Without a position none of the checks can run, so the panel fails at once with a
                // reason.
                if (!pos.TryGetValue(name, out ap)) {
                    why[name] = "panel " + CableTrayPanelSuggest.KeyName(name) + " has no position";
                    attach[name] = -1; return -1;
                }
                double ad;
                long raId;
                // The stored riser is looked up by the full key and then by the bare name, and is
                // used only if that tray is still in the graph; otherwise the geometric checks
                // run.
                if (CableTrayState.RiserFor.TryGetValue(name, out raId)
                    || CableTrayState.RiserFor.TryGetValue(CableTrayPanelSuggest.KeyName(name), out raId)) {
                    if (g.Trays.ContainsKey(raId)) { attach[name] = raId; return raId; }
                }
                // a tray that touches the panel wins over the nearest-tray search
                FamilyInstance pinAt;
                if (pInst.TryGetValue(name, out pinAt)) {
                    try {
                        // The first touching node decides the tray, and all touching nodes are
                        // kept in attNodes for seeding and ending the route.
                        List<int> tn = g.TrayNodesTouching(pinAt);
                        if (tn.Count > 0) {
                            long tId = g.TrayIdOfNode(tn[0]);
                            if (tId >= 0) { attNodes[name] = tn; attach[name] = tId; return tId; }
                        }
                    } catch { }
                }
                // a riser tray near the panel box (4 ft)
                XYZ[] apb;
                if (pboxes.TryGetValue(name, out apb)) {
                    // A riser next to the box wins over the nearest-point search, which could
                    // otherwise pick a horizontal tray that runs past the panel.
                    long rz = g.NearestRiser(apb[0], apb[1], 4.0, out ad);
                    if (rz >= 0) { attach[name] = rz; return rz; }
                }
                // ad only receives the distance and is not used afterwards; the result is -1 until
                // some radius finds a tray.
                ex = g.Nearest(ap, AttachMaxFt, out ad);
                for (double wi = 30.0; ex < 0 && wi <= AttachWidenMaxFt + 1e-6; wi += AttachWidenStepFt) {
                    ex = g.Nearest(ap, wi, out ad);
                }
                // The message quotes the widest radius, 50 × 0.3048 = 15.24, printed as "15.2" m.
                if (ex < 0) why[name] = "no drawn tray within " + F1(AttachWidenMaxFt * FT2M) + " m of " + CableTrayPanelSuggest.KeyName(name);
                attach[name] = ex;
                return ex;
            };
            // The conduit a panel (or source) is connected to: (1) a conduit touching the
            // panel, (2) conduit ends within the panel reach of its box, then (loose) the
            // conduits near the panel, or (strict) the closest conduit end within 8.2 ft.
            var condCache = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            // Returns graph conduit nodes linked to a panel, trying in order: conduits touching
            // the element, then conduit nodes within CondPanelReachFt of its box, then a loose or
            // strict fallback. The loose flag is part of the cache key, so the strict and loose
            // results for one panel are cached apart.
            Func<string, bool, List<int>> condOf = (cname, loose) => {
                List<int> cached;
                string cckey = cname + (loose ? "|L" : "");
                if (condCache.TryGetValue(cckey, out cached)) return cached;
                FamilyInstance pinEl;
                if (pInst.TryGetValue(cname, out pinEl)) {
                    try {
                        // Conduits that physically touch the panel are returned alone, and no
                        // distance search runs.
                        List<int> real = g.ConduitNodesTouching(pinEl);
                        if (real.Count > 0) { condCache[cckey] = real; return real; }
                    } catch { }
                }
                List<int> found = new List<int>();
                try {
                    XYZ ap;
                    // With no conduit nodes in the graph, or no position for the panel, the result
                    // is an empty list.
                    if (g.CondNodeIdx.Count > 0 && pos.TryGetValue(cname, out ap)) {
                        XYZ bM, bX;
                        XYZ[] abc;
                        if (pboxes.TryGetValue(cname, out abc)) { bM = abc[0]; bX = abc[1]; }
                        else { bM = ap - new XYZ(1.0, 1.0, 1.0); bX = ap + new XYZ(1.0, 1.0, 1.0); }
                        foreach (int ni in g.CondNodeIdx) {
                            XYZ np = g.Nodes[ni].P;
                            double ddx = Math.Max(Math.Max(bM.X - np.X, 0.0), np.X - bX.X);
                            double ddy = Math.Max(Math.Max(bM.Y - np.Y, 0.0), np.Y - bX.Y);
                            double ddz = Math.Max(Math.Max(bM.Z - np.Z, 0.0), np.Z - bX.Z);
                            // The distance is the same box distance as BoxDistFt and is 0 for a
                            // node inside the box; for example a node 0.4 ft outside one face
                            // (about 0.12 m) is kept.
                            if (Math.Sqrt(ddx * ddx + ddy * ddy + ddz * ddz) <= CondPanelReachFt)
                                found.Add(ni);
                        }
                        // The loose pass, used only for a panel with no tray, accepts every
                        // conduit node within 6.56 ft of the panel point.
                        if (found.Count == 0 & loose) found = g.ConduitNodesNear(ap, CondNearFt);
                        // The strict pass keeps at most one node: the closest conduit node within
                        // 8.2 ft (about 2.5 m) of the box.
                        if (found.Count == 0 && !loose) {
                            int bestI = -1; double bestD = double.MaxValue;
                            foreach (int ni in g.CondNodeIdx) {
                                XYZ np = g.Nodes[ni].P;
                                double ddx = Math.Max(Math.Max(bM.X - np.X, 0.0), np.X - bX.X);
                                double ddy = Math.Max(Math.Max(bM.Y - np.Y, 0.0), np.Y - bX.Y);
                                double ddz = Math.Max(Math.Max(bM.Z - np.Z, 0.0), np.Z - bX.Z);
                                double dd = Math.Sqrt(ddx * ddx + ddy * ddy + ddz * ddz);
                                if (dd < bestD && dd <= 8.2) { bestD = dd; bestI = ni; }
                            }
                            if (bestI >= 0) found.Add(bestI);
                        }
                    }
                } catch { }
                // An empty result is cached too, so a panel with no conduit is not searched again.
                condCache[cckey] = found;
                return found;
            };

            // Default reason for a panel that attached but could not be used, since attachOf
            // records a reason only on failure.
            var whyT = new Func<string, string>(wn => {
                string wv;
                return why.TryGetValue(wn, out wv) ? wv : "no drawn tray near " + wn;
            });

            // ----- route each cable along the DRAWN trays -----
            foreach (var cg in suggs.GroupBy(s =>
                         s.SrcKey.Length > 0 ? s.SrcKey : s.Src,   // source NODE (merged id) -> one route
                         StringComparer.OrdinalIgnoreCase)) {
                // Cables are grouped by source key, so each source gets one Dijkstra run shared by
                // all the panels it feeds.
                string srcN  = cg.Key;
                long src0 = attachOf(srcN);
                // Conduits are searched loosely only when the source has no tray of its own.
                List<int> srcConds = condOf(srcN, src0 < 0);   // src0<0 = LOOSE pass
                // A source with neither a tray nor a conduit skips every cable in its group.
                if (src0 < 0 && srcConds.Count == 0) {
                    foreach (CtSuggestion s in cg) an.Skipped.Add(s.Src + " > " + s.Panel + "  (" + whyT(srcN) + ")");
                    continue;
                }
                // Source position; it sets the seed costs and the direction of the first path
                // section.
                XYZ srcPos = pos[srcN];
                double[] sdist = null; int[] spar = null;
                bool srcReaches = false;
                if (srcConds.Count > 0) {
                    var seeds0 = new List<KeyValuePair<int, double>>();
                    // Each conduit seed starts with the straight-line distance from the source
                    // point, so closer conduit ends are preferred.
                    foreach (int so in srcConds) seeds0.Add(new KeyValuePair<int, double>(so, srcPos.DistanceTo(g.Nodes[so].P)));
                    g.Dijkstra(seeds0, out sdist, out spar);
                    // The conduit-seeded run is kept only if it reaches some tray; otherwise the
                    // route restarts from the source's tray below.
                    srcReaches = g.ReachesTray(sdist);
                }
                if (!srcReaches) {
                    // A source reachable only through conduits that lead to no tray cannot be
                    // routed, so its whole group is skipped.
                    if (src0 < 0) { foreach (CtSuggestion sc in cg) an.Skipped.Add(sc.Src + " > " + sc.Panel + "  (" + whyT(srcN) + "; the conduit near it does not reach a tray)"); continue; }
                    var seeds0 = new List<KeyValuePair<int, double>>();
                    List<int> ossrc;
                    // Touching nodes are seeded at cost 0; otherwise every node of the attached
                    // tray is seeded with its distance from the source point.
                    bool srcMulti = attNodes.TryGetValue(srcN, out ossrc);
                    foreach (int so in srcMulti ? ossrc : g.NodesOf[src0])
                        seeds0.Add(new KeyValuePair<int, double>(so, srcMulti ? 0.0 : srcPos.DistanceTo(g.Nodes[so].P)));
                    // further trays whose end is close to the source box are seeds too
                    try {
                        XYZ[] spb;
                        if (pboxes.TryGetValue(srcN, out spb)) {
                            foreach (var kv in g.Trays) {
                                // Other trays with an end within 3.3 ft of the source box are
                                // seeded as well. For example, a second tray leaving the same
                                // switchboard 2 ft from its side also starts routes.
                                if (kv.Key == src0) continue;
                                CtTrayInfo tt = kv.Value;
                                if (Math.Min(BoxDistFt(spb[0], spb[1], tt.P0),
                                             BoxDistFt(spb[0], spb[1], tt.P1)) > SrcMultiReachFt) continue;
                                foreach (int so in g.NodesOf[kv.Key])
                                    seeds0.Add(new KeyValuePair<int, double>(so, srcPos.DistanceTo(g.Nodes[so].P)));
                            }
                        }
                    } catch { }
                    // This run replaces any conduit-seeded result, so sdist and spar always belong
                    // to the seeds actually used.
                    g.Dijkstra(seeds0, out sdist, out spar);
                }

                foreach (CtSuggestion s in cg) {
                    // The merged key picks the exact panel element when names are duplicated; it
                    // falls back to the plain name.
                    string panN = s.PanelKey.Length > 0 ? s.PanelKey : s.Panel; // exact merged panel node
                    long dst0 = attachOf(panN);
                    // As for the source, the loose conduit pass is used only when the panel has no
                    // tray.
                    List<int> panConds = condOf(panN, dst0 < 0);
                    if (dst0 < 0 && panConds.Count == 0) {
                        an.Skipped.Add(s.Src + " > " + s.Panel + "  (" + whyT(panN) + ")");
                        continue;
                    }
                    XYZ dstPos = pos[panN];
                    var it = new CtDrawnItem { S = s, SrcPos = srcPos, DestPos = dstPos };
                    // best destination node: minimum over panel conduit nodes of Dijkstra
                    // distance plus the distance to the panel
                    int bestNode = -1; double bestTotal = double.MaxValue;
                    // Picks the conduit node with the least path cost plus the straight distance
                    // to the panel. For example, 40 + 3 = 43 ft beats 38 + 6 = 44 ft.
                    foreach (int o0 in panConds) {
                        // double.MaxValue marks a node Dijkstra never reached.
                        if (sdist[o0] == double.MaxValue) continue;
                        double tot = sdist[o0] + dstPos.DistanceTo(g.Nodes[o0].P);
                        if (tot < bestTotal) { bestTotal = tot; bestNode = o0; }
                    }
                    bool panReaches = bestNode >= 0;
                    // When neither end routed through conduits and both panels attach to the same
                    // tray, the cable uses only that tray, pointed from source to panel, and no
                    // path walk is needed.
                    if (!panReaches && !srcReaches && dst0 == src0) {
                        // both panels on the same tray
                        if (!RiserNotTravelled(g.Trays[src0], srcPos, dstPos, lvEl))
                            AddTray(it, g.Trays[src0], dstPos - srcPos);
                    } else {
                        if (!panReaches) {
                            // A panel with only conduits, none reached from the source, cannot be
                            // ended anywhere.
                            if (dst0 < 0) {
                                an.Skipped.Add(s.Src + " > " + s.Panel + "  (" + whyT(panN) + "; the conduit near it does not reach the route)");
                                continue;
                            }
                            // attached to a tray: end the route on that tray's nodes
                            bestTotal = double.MaxValue;
                            // Same cost rule as the source side: touching nodes cost 0, and the
                            // other nodes of the attached tray add their distance to the panel.
                            List<int> asdst; bool panMulti = attNodes.TryGetValue(panN, out asdst);
                            foreach (int o0 in panMulti ? asdst : g.NodesOf[dst0]) {
                                if (sdist[o0] == double.MaxValue) continue;
                                double tot = sdist[o0] + (panMulti ? 0.0 : dstPos.DistanceTo(g.Nodes[o0].P));
                                if (tot < bestTotal) { bestTotal = tot; bestNode = o0; }
                            }
                        }
                        // Neither the conduit nodes nor the tray nodes of the panel were reached
                        // from the source.
                        if (bestNode < 0) {
                            an.Skipped.Add(s.Src + " > " + s.Panel + "  (the trays of the two panels are not connected)");
                            continue;
                        }
                        // Walk back source->panel; each maximal run of nodes owned by one
                        // tray is one drawn tray travelled, with its real drawn direction.
                        List<int> seq = new List<int>();
                        // Follows parent links from the panel node until a negative parent marks
                        // the seed; reversing the list gives source-to-panel order.
                        for (int at = bestNode; at >= 0; at = spar[at]) seq.Add(at);
                        seq.Reverse();
                        int i0 = 0;
                        // Splits the path into maximal runs of consecutive nodes with one owner;
                        // each run is one tray or conduit travelled.
                        while (i0 < seq.Count) {
                            long oid = g.Nodes[seq[i0]].Owner;
                            int j = i0;
                            while (j + 1 < seq.Count && g.Nodes[seq[j + 1]].Owner == oid) j++;
                            CtTrayInfo tt;
                            if (g.Trays.TryGetValue(oid, out tt)) {
                                // direction per PATH SECTION; a single-node run is oriented to the cable direction
                                XYZ ends0 = g.Nodes[seq[i0]].P;
                                XYZ ende0 = g.Nodes[seq[j]].P;
                                // The direction comes from the run's first and last nodes; a
                                // single-node run uses source-to-node at the start, node-to-panel
                                // at the end, and null in the middle so AddTray keeps the drawn
                                // direction.
                                XYZ sdir = ende0 - ends0;
                                if (sdir.GetLength() < 1e-6) sdir = i0 == 0 ? ends0 - srcPos
                                        : (j == seq.Count - 1 ? dstPos - ends0 : (XYZ)null);
                                // a single-node run at a path end uses the panel point itself
                                XYZ aseS = ends0, aseE = ende0;
                                // For a one-node run at either end, the riser test uses the panel
                                // point itself so that the floor is judged at the equipment.
                                if (i0 == j) { if (i0 == 0) aseS = srcPos;
                                    else if (j == seq.Count - 1) aseE = dstPos; }
                                // A riser entered and left on the same floor is not listed for
                                // this cable.
                                if (!RiserNotTravelled(tt, aseS, aseE, lvEl))
                                    AddTray(it, tt, sdir);
                            } else if (g.CondOwners.Contains(oid)) {
                                // Conduit owners are listed once, and their length is the sum of
                                // the straight steps between consecutive path nodes.
                                if (!it.Conduits.Contains(oid)) it.Conduits.Add(oid);
                                for (int k = i0; k < j; k++) it.ConduitFt += g.Nodes[seq[k]].P.DistanceTo(g.Nodes[seq[k + 1]].P);
                            }
                            i0 = j + 1;
                        }
                    }
                    // A route that ends up with conduits only, or only with dropped risers, gives
                    // no section and is reported as skipped.
                    if (it.Trays.Count == 0)
                        an.Skipped.Add(s.Src + " > " + s.Panel + "  (no tray segment on the route"
                            + " - or only a riser it does not travel: both panels on the same floor)");
                    else
                        an.Items.Add(it);
                }
            }
            return an;
        }

        // =================================================================================
        // BUILD + PLACE - one section per group of trays carrying the same cables,
        // ordered by CableTrayOrder and sized from the cables.
        // =================================================================================
        internal static ViewDrafting Run(Document doc, double gap, double side, bool ladder,
            List<double> std, bool separateViews, out string report) {

            // Without usable widths, the standard list runs from 100 to 1000 mm in 100 mm steps.
            if (std == null || std.Count == 0) std = CableTrayCalc.ParseWidths("100, 200, 300, 400, 500, 600, 700, 800, 900, 1000");
            // The widest standard width is the limit above which a new cable layer is started.
            double maxStd = std.Max();
            // Analyze always runs again here, so the sections reflect the model as it is now.
            CtDrawnAnalysis an = Analyze(doc);
            CtTrayGraph g = an.Graph;
            if (g.Trays.Count == 0) {
                report = "No Cable Tray was found in the model. Draw the trays first, or use \"Auto - All Sections\" (estimated route).";
                return null;
            }

            // With nothing routed, the report counts the circuit table data to name the first
            // missing piece: panels, supply links, feeder circuits, then cable text.
            if (an.Items.Count == 0) {
                string diag = "";
                try {
                    List<CtRow> rows0 = CtData.Load(doc);
                    int nPanels  = rows0.Count(r => r.IsPanel);
                    // A panel counts as fed only when its Fed From is set and is not its own name.
                    int nFed     = rows0.Count(r => r.IsPanel && !string.IsNullOrWhiteSpace(r.FedFrom)
                                       && !string.Equals(r.FedFrom, r.PanelName, StringComparison.OrdinalIgnoreCase));
                    int nCirc    = rows0.Count(r => !r.IsPanel && !r.IsSpare);
                    int nFeeders = rows0.Count(r => !r.IsPanel && !r.IsSpare && r.FeedsPanel);
                    int nCable   = rows0.Count(r => !r.IsPanel && !r.IsSpare && r.FeedsPanel && r.GetVal("Cable").Length > 0);
                    diag = "\n\nPanels in the model: " + nPanels + " | panels with a 'Fed From' / Supply From: " + nFed
                        + " | circuits: " + nCirc + " | circuits that feed a panel: " + nFeeders + " | of them with a Cable: " + nCable + ".";
                    if (nPanels == 0)
                        diag += "\n-> No Electrical Equipment panel with a Panel Name was found.";
                    else if (nFed == 0)
                        diag += "\n-> No panel has a supplying panel. Connect the panels with feeder circuits in Revit (Power > Select Panel), or fill the 'Supply From' parameter of each sub-panel with the name of its source panel.";
                    else if (nFeeders > 0 && nCable == 0)
                        diag += "\n-> The feeder circuits have no Cable text. Fill the Cable column of the feeder circuits in the Circuit Table.";
                } catch { }
                // Graph totals are added so that an unconnected tray network can be seen in the
                // message.
                report = "Nothing to draw: no feeder cable could be routed along the drawn trays." + diag
                    + "\n\nModel: " + g.Trays.Count + " tray(s), " + g.FittingCount + " fitting(s), "
                    + g.MatedLinks + " connected, " + g.NearLinks + " joined by distance.";
                return null;
            }

            // trays used by the same set of cables form one section
            var perTray = new Dictionary<long, List<int>>();                // tray -> its items
            // Items are visited in ascending index order, so each tray's list is already sorted
            // and can serve as a key.
            for (int i = 0; i < an.Items.Count; i++)
                foreach (long t in an.Items[i].Trays) {
                    List<int> lst; if (!perTray.TryGetValue(t, out lst)) { lst = new List<int>(); perTray[t] = lst; }
                    lst.Add(i);
                }
            var secG = new Dictionary<string, List<long>>();                // cable set -> its trays
            foreach (var kv in perTray) {
                // The key lists the cable indices, for example "0,2,5"; trays carrying exactly the
                // same cables form one section, and a tray with cables 0,2 is a different section
                // from one with 0,2,5.
                string key = string.Join(",", kv.Value.Select(x => x.ToString(CultureInfo.InvariantCulture)));
                List<long> lst; if (!secG.TryGetValue(key, out lst)) { lst = new List<long>(); secG[key] = lst; }
                lst.Add(kv.Key);
            }

            // Levels are read again for the floor ordering; an empty list puts every section on
            // floor -1.
            List<double> zLvEl = new List<double>();                        // level elevations (ft), sorted
            try { zLvEl = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Select(l0 => l0.ProjectElevation).OrderBy(e0 => e0).ToList(); } catch { }
            // SECTION ORDER: by floor, then by the distance along the first cable's route,
            // then by source name, then more cables first.
            Func<double, int> zFloorOf = z => {
                // Same rule as FloorIdx: the last level at or below z + 0.1 ft.
                int b = -1;
                for (int i = 0; i < zLvEl.Count; i++) if (zLvEl[i] <= z + 0.1) b = i;
                return b;
            };
            var order = secG
                .Select(kv => {
                    // Every tray in a group has the same item list, so the first tray's list gives
                    // the section's cables.
                    var ids = perTray[kv.Value[0]];
                    var tInfos = kv.Value.Select(t0 => g.Trays[t0]).ToList();
                    // Trays whose plan run is more than 0.3 of their length count as runs; risers
                    // set the floor only when a section has no run.
                    var mains = tInfos.Where(t0 => { XYZ vv = t0.P1 - t0.P0; double lenv = vv.GetLength();
                        return lenv > 1e-9 && Math.Sqrt(vv.X * vv.X + vv.Y * vv.Y) / lenv > 0.3; }).ToList();
                    double minz = mains.Count > 0 ? mains.Min(t0 => t0.Mid.Z)
                        : tInfos.Min(t0 => Math.Min(t0.P0.Z, t0.P1.Z));
                    // Dist is the tray length along the first cable's route before it meets this
                    // section. For example, trays A (10 ft) and B (20 ft) and then a section tray
                    // give 30 ft; if no tray matches, the whole length is used.
                    double dist = 0.0, best = double.MaxValue;
                    var idSet = new HashSet<long>(kv.Value);
                    foreach (long t in an.Items[ids[0]].Trays) {
                        if (idSet.Contains(t)) { best = dist; break; }
                        CtTrayInfo ti; if (g.Trays.TryGetValue(t, out ti)) dist += ti.LenFt;
                    }
                    if (best == double.MaxValue) best = dist;
                    return new { Key = kv.Key, Trays = kv.Value, Idx = ids, Floor = zFloorOf(minz), Dist = best };
                })
                .OrderBy(x => x.Floor).ThenBy(x => x.Dist).ThenBy(x => an.Items[x.Idx[0]].S.Src, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(x => x.Idx.Count).ThenBy(x => x.Key, StringComparer.Ordinal).ToList();
            // Required width of a layer, in mm, after the cable rows are expanded, with the gap
            // and side margins passed in by the caller.
            Func<List<CableTrayRow>, double> req = l => CableTrayCalc.RequiredRows(CableTrayCalc.Expand(l), gap, side);

            ViewDrafting view = null;
            // Counts the sections actually created; it decides commit or rollback and whether the
            // view is kept.
            int origNo = 0;                        // sections created
            var lines = new List<string>();
            var fails = new List<string>();
            var wrongWidth = new List<string>();   // drawn tray narrower than its section
            // Section number, differing tray ids, section width in mm, and the text of their drawn
            // widths in cm.
            var mismatches = new List<Tuple<int, List<long>, double, string>>();   // drawn tray width <> section width
            // The group makes all sections and the view rename one undo step, and lets them all be
            // rolled back when nothing was made.
            using (TransactionGroup grp = new TransactionGroup(doc, "DRABEBEX - Cable Tray (drawn trays)")) {
                grp.Start();
                int secNo = 0;
                // Riser-only sections are keyed by plan position, so one shaft is drawn once even
                // when several cable sets use it.
                var seenRiser = new HashSet<string>();   // riser-only sections already drawn (by position)
                CableTrayState.PlanTotal = order.Count;
                // ONE transaction around all the sections (one undo step)
                Transaction tx = null;
                // CableTraySection.Batch is set only once the shared transaction has started; if
                // starting throws, Batch stays false and tx is null.
                try {
                    tx = new Transaction(doc, "DRABEBEX - Cable Tray sections");
                    tx.Start();
                    try {
                        // Warnings are suppressed so that a model warning does not stop the batch.
                        var tOpt = tx.GetFailureHandlingOptions();
                        tOpt.SetFailuresPreprocessor(new SuppressAllWarningsPreprocessor());
                        tx.SetFailureHandlingOptions(tOpt);
                    } catch { }
                    CableTraySection.Batch = true;
                } catch {
                    CableTraySection.Batch = false;
                    try { if (tx != null) tx.Dispose(); } catch { }
                    tx = null;
                }
                foreach (var sec in order) {
                    secNo++;
                    // A failing section is recorded in fails and the loop goes on with the next
                    // one.
                    try {
                        var ids = sec.Idx;
                        var trays = sec.Trays.Select(t => g.Trays[t]).ToList();
                        // tray orientation reference = the longest segment that actually RUNS (along-run > 0.3)
                        var runs = trays.Where(t => { XYZ v = t.P1 - t.P0; double lenv = v.GetLength();
                            return lenv > 1e-9 && Math.Sqrt(v.X * v.X + v.Y * v.Y) / lenv > 0.3; }).ToList();
                        // The longest run tray, or the longest tray when all are risers, sets the
                        // section's reference direction and midpoint.
                        var main = (runs.Count > 0 ? runs : trays).OrderByDescending(t => t.LenFt).First();
                        XYZ refv;
                        // The direction the first cable travelled on that tray is preferred over
                        // the drawn direction.
                        if (!an.Items[ids[0]].Dir.TryGetValue(main.Id, out refv))
                            refv = (main.P1 - main.P0).Normalize();
                        double dxy = Math.Sqrt(refv.X * refv.X + refv.Y * refv.Y);
                        // A riser-only section at an already-seen position (X,Y rounded to 0.01
                        // ft) is skipped; secNo still advances, origNo does not.
                        if (runs.Count == 0) {
                            string rkey = Math.Round(main.Mid.X, 2).ToString(CultureInfo.InvariantCulture) + ","
                                + Math.Round(main.Mid.Y, 2).ToString(CultureInfo.InvariantCulture);
                            if (!seenRiser.Add(rkey)) continue;
                        }
                        XYZ mid = main.Mid;
                        // Signed plan offset of a cable's panel from the line through mid along
                        // refv, positive to the left. For example, refv (1,0,0), mid (0,0) and a
                        // panel at (5,3) give 3 ft.
                        Func<int, double> offsetOf = i2 => {
                            XYZ np = an.Items[i2].DestPos;
                            return (refv.X * (np.Y - mid.Y) - refv.Y * (np.X - mid.X)) / dxy;
                        };
                        // Plan distance from mid plus the height difference, used as a secondary
                        // key for ordering.
                        Func<int, double> distOf = i2 => {
                            XYZ np = an.Items[i2].DestPos;
                            return Math.Sqrt((np.X - mid.X) * (np.X - mid.X) + (np.Y - mid.Y) * (np.Y - mid.Y)) + Math.Abs(np.Z - mid.Z);
                        };
                        // The lambdas capture refv and dxy as variables, so the reassignment here
                        // also changes offsetOf; a non-horizontal main tray then uses RefDir or
                        // the X axis with dxy 1.
                        if (!(dxy > 0.3)) {
                            XYZ rd = CableTrayOrder.RefDir(an, g, ids, main.Id);
                            refv = rd != null ? rd : new XYZ(1.0, 0.0, 0.0);
                            dxy = 1.0;
                        }
                        List<int> ordered = CableTrayOrder.Order(an, g, ids, new HashSet<long>(sec.Trays), offsetOf, distOf);
                        var rows = new List<CableTrayRow>();
                        foreach (int oi in ordered) {
                            CtSuggestion cs = an.Items[oi].S;
                            rows.Add(new CableTrayRow { Desc = cs.Desc, Dia = cs.Dia, Earth = cs.Earth, From = cs.From, To = cs.To, Layer = 1, EarthName = cs.EarthName });
                        }
                        // Greedy layering: rows fill the current layer until adding one pushes its
                        // required width past maxStd, and that row then opens a new layer. A lone
                        // row always stays put. For example, with a 1000 mm limit, a fourth cable
                        // raising 950 to 1050 starts layer 2.
                        var layers = new List<List<CableTrayRow>> { new List<CableTrayRow>() };
                        foreach (CableTrayRow r in rows) {
                            var cur = layers[layers.Count - 1];
                            cur.Add(r);
                            if (cur.Count > 1 && req(cur) > maxStd) {
                                cur.RemoveAt(cur.Count - 1);
                                layers.Add(new List<CableTrayRow> { r });
                            }
                            r.Layer = layers.Count;
                        }
                        // The widest layer sets the width; if no standard width fits, it rounds up
                        // to the next 100 mm (1130 becomes 1200), and the user minimum raises it
                        // further.
                        double need = layers.Max(l2 => req(l2));
                        double w = CableTrayCalc.Standard(need, std);
                        if (w <= 0) w = Math.Ceiling(need / 100.0) * 100.0;
                        if (CableTrayState.AutoMinWidthMm > w) w = CableTrayState.AutoMinWidthMm;
                        // Unless separate views are wanted, every later section goes into the
                        // first section's view.
                        ViewDrafting sv = CableTraySection.Create(doc, rows, w, gap, side, ladder, separateViews ? null : view);
                        if (view == null) view = sv;
                        // The model is regenerated before LastNo is read and the route is
                        // recorded.
                        try { doc.Regenerate(); } catch { }
                        origNo++;
                        try {
                            // The route record is stored in CableTrayState.Routes; a failure here
                            // is swallowed and the section still counts as created.
                            var rt = new CtRoute { No = CableTraySection.LastNo };
                            foreach (long tId in sec.Trays) {
                                CtTrayInfo ti = g.Trays[tId];
                                rt.Segs.Add(new[] { ti.P0, ti.P1 });
                                rt.TrayEids.Add(ti.Eid);
                            }
                            rt.HasTray = true;
                            rt.WidthMm = w;
                            foreach (CableTrayRow r in rows) rt.Cables.Add(new[] { r.Desc ?? "", r.From ?? "", r.To ?? "" });
                            foreach (int oi in ordered) {
                                CtDrawnItem di = an.Items[oi];
                                // Source and panel heights per ordered cable, NaN where a position
                                // is missing.
                                rt.CableZ.Add(new[] { di.SrcPos == null ? double.NaN : di.SrcPos.Z, di.DestPos == null ? double.NaN : di.DestPos.Z });
                            }
                            // Bottom level and height are read from the main tray element only.
                            rt.BotMm = CableTrayRoutes.BotMm(doc, main.Eid);
                            try {
                                double hm = CableTrayRoutes.HeightMm(doc, main.Eid);
                                if (hm > 0) rt.HeightMm = hm;
                            } catch { }
                            CableTrayState.Routes.Add(rt);
                        } catch { }

                        // At most four distinct source names appear in the report line.
                        string srcs = string.Join(", ", ids.Select(i2 => an.Items[i2].S.Src).Distinct(StringComparer.OrdinalIgnoreCase).Take(4));
                        // Drawn widths are converted from feet to mm (× 304.8), rounded, and
                        // listed without zeros or repeats.
                        var drawnW = sec.Trays.Select(t => g.Trays[t].WidthFt * 304.8).Where(x => x > 0)
                            .Select(x => Math.Round(x)).Distinct().OrderBy(x => x).ToList();
                        string line = "#" + secNo + ": " + rows.Count + " cable(s) from " + srcs + ", tray " + F1(w / 10.0) + "cm x 10cm"
                            + (layers.Count <= 1 ? "" : ", " + layers.Count + " layers")
                            + "  -  drawn on " + sec.Trays.Count + " tray segment(s)"
                            + (drawnW.Count > 0 ? " (drawn width " + string.Join(" / ", drawnW.Select(x => F1(x / 10.0))) + " cm)" : "");
                        // Trays more than 1 mm narrower than the section are flagged; up to eight
                        // ids are listed.
                        var narrow = sec.Trays.Select(t => g.Trays[t])
                            .Where(t => t.WidthFt * 304.8 > 0 && t.WidthFt * 304.8 < w - 1.0).ToList();
                        if (narrow.Count > 0) {
                            line += "\n        !! DRAWN TRAY TOO NARROW on " + narrow.Count + " segment(s) - Element Id: "
                                + string.Join(", ", narrow.Take(8).Select(t => t.Id.ToString(CultureInfo.InvariantCulture)))
                                + (narrow.Count > 8 ? ", ..." : "");
                            wrongWidth.Add("#" + secNo);
                        }
                        // Trays differing by more than 1 mm either way are offered for resizing
                        // after all sections are built.
                        var diffW = sec.Trays.Where(t => {
                            double mm = g.Trays[t].WidthFt * 304.8;
                            return mm > 0 && Math.Abs(mm - w) > 1.0;
                        }).ToList();
                        if (diffW.Count > 0)
                            mismatches.Add(Tuple.Create(secNo, diffW, w, string.Join(" / ", diffW
                                .Select(t => Math.Round(g.Trays[t].WidthFt * 304.8)).Distinct().OrderBy(x => x)
                                .Select(x => F1(x / 10.0)))));
                        // Non-horizontal main trays are reported as alphabetical; otherwise the
                        // note from the ordering step is used.
                        string note = dxy > 0.3 ? CableTrayOrder.LastNote
                            : "ALPHABETICAL: the longest tray of the section is not horizontal (dxy=" + dxy.ToString("0.00", CultureInfo.InvariantCulture) + ")";
                        string condNote = "";
                        try {
                            // Cables whose route includes any conduit are listed, up to six
                            // panels, with the longest conduit length in metres.
                            var viaCond = ordered.Where(i2 => an.Items[i2].Conduits.Count > 0).ToList();
                            if (viaCond.Count > 0)
                                condNote = "\n        conduit: " + viaCond.Count + " cable(s) go through conduit between the tray and the panel ("
                                    + string.Join(", ", viaCond.Select(i2 => an.Items[i2].S.Panel).Take(6))
                                    + (viaCond.Count > 6 ? ", ..." : "") + "), longest "
                                    + F1(viaCond.Max(i2 => an.Items[i2].ConduitFt) * FT2M) + " m";
                        } catch { }
                        lines.Add(line + condNote + "\n        order: " + note + "\n        => "
                            + string.Join(", ", ordered.Select(i2 => an.Items[i2].S.Panel)));
                    } catch (Exception ex) {
                        fails.Add("#" + secNo + ": " + ex.Message);
                    }
                }
                // Batch is cleared before commit so later single sections run outside this batch.
                CableTraySection.Batch = false;
                try {
                    if (tx != null) {
                        // The shared transaction is committed only when at least one section
                        // exists, otherwise rolled back.
                        if (tx.HasStarted()) {
                            if (origNo > 0) tx.Commit();
                            else tx.RollBack();
                        }
                        tx.Dispose();
                    }
                } catch { }
                // The plan total is reset once the batch is over.
                CableTrayState.PlanTotal = 0;
                if (origNo > 0 && view != null) {
                    try {
                        if (!separateViews) {
                            using (Transaction tn = new Transaction(doc, "DRABEBEX - rename Cable Tray view")) {
                                tn.Start();
                                // The view gets a unique name: if the base name and "(2)" exist,
                                // "(3)" is used.
                                var names = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View))
                                    .Cast<View>().Select(q => q.Name));
                                string baseName = ladder ? "CABLE LADDER SECTIONS (DRAWN)" : "CABLE TRAY SECTIONS (DRAWN)";
                                string nm = baseName;
                                int n = 2;
                                while (names.Contains(nm)) nm = baseName + " (" + (n++) + ")";
                                view.Name = nm;
                                tn.Commit();
                            }
                        }
                    } catch { }
                    // Assimilate merges the inner transactions into one undo step; with no section
                    // or no view, the group is rolled back instead.
                    grp.Assimilate();
                } else {
                    grp.RollBack();
                }
            } // using (TransactionGroup grp)

            string widthMsg = "", resizeNote = "";
            // The resize question is asked only when sections exist and some drawn width differs.
            if (origNo > 0 && mismatches.Count > 0) {
                int totT = mismatches.Sum(t => t.Item2.Count);
                var tlines = mismatches.Take(20).Select(t =>
                    "#" + t.Item1 + ":  " + t.Item4 + " cm  ->  " + F1(t.Item3 / 10.0) + " cm   (" + t.Item2.Count + " segment(s))").ToList();
                // The dialog defaults to No, so a dismissed prompt leaves the trays unchanged.
                if (DrabebexMsg.Task("DRABEBEX - Cable Tray",
                        "Change the drawn tray width to the width of its section?\n\n"
                        + totT + " tray segment(s) in " + mismatches.Count + " section(s) are not the width of their section:\n\n"
                        + string.Join("\n", tlines) + (mismatches.Count > 20 ? "\n..." : "")
                        + "\n\nYes = change the width (one undo step)\nNo = leave the trays as they are",
                        TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No, TaskDialogResult.No)
                    == TaskDialogResult.Yes) {
                    int okT = 0, badT = 0;
                    try {
                        using (Transaction t = new Transaction(doc, "DRABEBEX - tray width = section width")) {
                            t.Start();
                            { var tOpt = t.GetFailureHandlingOptions();
                              tOpt.SetFailuresPreprocessor(new SuppressAllWarningsPreprocessor());
                              t.SetFailureHandlingOptions(tOpt); }
                            // New widths in feet per tray id; they seed the riser and fitting
                            // propagation.
                            var newW = new Dictionary<long, double>();
                            foreach (var tm in mismatches) {
                                foreach (long tE in tm.Item2) {
                                    try {
                                        Element te = doc.GetElement(Util.MakeEid(tE));
                                        Parameter twp = te?.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                                        // The width is written in feet: for example 500 mm / 304.8
                                        // ≈ 1.64 ft.
                                        if (twp != null && !twp.IsReadOnly) { twp.Set(tm.Item3 / 304.8); newW[tE] = tm.Item3 / 304.8; okT++; }
                                        else badT++;
                                    } catch { badT++; }
                                }
                            }
                            int fitN = 0, risN = 0;
                            // Fitting or riser errors are swallowed so that the tray widths still
                            // commit.
                            try { ResizeFittingsAndRisers(doc, newW, out fitN, out risN); } catch { }
                            resizeNote = fitN + " fitting(s) and " + risN + " riser tray(s) resized.";
                            t.Commit();
                        }
                    } catch (Exception e) { widthMsg = "Tray width NOT changed: " + e.Message; }
                    // The summary counts changed and unchangeable segments.
                    if (widthMsg.Length == 0) widthMsg = "Tray width changed on " + okT + " segment(s)"
                        + (badT > 0 ? "; " + badT + " could not be changed" : "") + ". " + resizeNote;
                } else {
                    widthMsg = "Tray width left as it is (" + mismatches.Count + " section(s) differ).";
                }
            }
            // ---- report ----------------------------------------------------
            var sb = new System.Text.StringBuilder();
            // The report lists created sections, width issues, failures (first eight), duplicate
            // names (first thirty) and model statistics.
            sb.AppendLine(origNo + " section(s) created from " + an.Items.Count + " cable(s) routed along the drawn trays:");
            foreach (string ll1 in lines) sb.AppendLine("   " + ll1);
            if (wrongWidth.Count > 0)
                sb.AppendLine().AppendLine("Sections with a drawn tray narrower than the required width: " + string.Join(", ", wrongWidth));
            if (widthMsg.Length > 0) sb.AppendLine().AppendLine(widthMsg);
            if (fails.Count > 0) { sb.AppendLine().AppendLine("Failed:"); foreach (string ll2 in fails.Take(8)) sb.AppendLine("   " + ll2); }
            if (an.DupNotes.Count > 0) {
                sb.AppendLine().AppendLine("DUPLICATE PANEL NAMES (" + an.DupNotes.Count
                    + " cable(s)) - the panel element used for each cable (from its feeder circuit):");
                foreach (string ll2 in an.DupNotes.Take(30)) sb.AppendLine("  " + ll2);
                if (an.DupNotes.Count > 30) sb.AppendLine("  ... +" + (an.DupNotes.Count - 30));
            }
            sb.AppendLine().AppendLine("Model: " + g.Trays.Count
                + " tray(s), " + g.FittingCount + " fitting(s); " + g.MatedLinks + " connections, " + g.NearLinks
                + " ends joined by distance (<= 0.3 m); " + g.ConduitCount + " conduit(s), " + g.ConduitTaps + " conduit end(s) leaving a tray.");
            // The explanation quotes the attachment and conduit limits from the constants, in
            // metres.
            sb.Append("A panel is attached to its nearest tray (max " + F1(AttachMaxFt * FT2M) + " m); the route is the shortest one along the trays. "
                + "A conduit connected to a panel (<= " + F1(CondPanelReachFt * FT2M) + " m) is followed from the tray to the panel; "
                + "with no tray near a panel the conduits within " + F1(CondNearFt * FT2M) + " m are tried. "
                + "A new section = a cable leaves / joins on the drawn route.");
            report = sb.ToString();
            return view;
        }

        // a tray element that is mostly vertical
        static bool IsVerticalTrayEl(Element e) {
            // Elements that are not curve-based, or have no curve, never count as vertical.
            LocationCurve lc = e.Location as LocationCurve;
            if (lc == null || lc.Curve == null) return false;
            XYZ p0 = lc.Curve.GetEndPoint(0);
            XYZ p1 = lc.Curve.GetEndPoint(1);
            double dz = Math.Abs(p1.Z - p0.Z);
            double dxy = Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
            // dz greater than twice the plan run means steeper than about 63.4 degrees.
            return dz > 2.0 * dxy;
        }

        // After tray widths changed: vertical trays joined to a resized tray (directly or
        // through a two-connector fitting) take the same width, then every fitting on a
        // resized tray is set to the widths of the trays it connects.
        static void ResizeFittingsAndRisers(Document doc, Dictionary<long, double> newW, out int fitN, out int risN) {
            // Breadth-first pass: each resized tray passes its width to vertical trays joined
            // directly or through a two-connector fitting, and those risers are queued in turn.
            fitN = 0;
            risN = 0;
            // Category id used to recognise cable tray fittings in both passes.
            var fitCat = new ElementId(BuiltInCategory.OST_CableTrayFitting);
            // Seeded with every resized tray; risers are added as they change, so a chain of
            // risers takes the width.
            var queue = new Queue<long>(newW.Keys);
            while (queue.Count > 0) {
                long id = queue.Dequeue();
                double wFt = newW[id];
                MEPCurve mc = doc.GetElement(Util.MakeEid(id)) as MEPCurve;
                if (mc == null || mc.ConnectorManager == null) continue;
                foreach (Connector c in mc.ConnectorManager.Connectors) {
                    // Reference connectors are skipped; only physical connections are followed.
                    if (c.ConnectorType == ConnectorType.Reference) continue;
                    foreach (Connector r in c.AllRefs) {
                        if (r == null || r.Owner == null) continue;
                        var next = new List<MEPCurve>();
                        MEPCurve rc = r.Owner as MEPCurve;
                        if (rc != null) {
                            next.Add(rc);
                        } else {
                            FamilyInstance fi = r.Owner as FamilyInstance;
                            // Only cable tray fittings are looked through; other owners end the
                            // search on that connector.
                            if (fi == null || fi.Category == null || fi.Category.Id != fitCat
                                || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null) continue;
                            var fc = fi.MEPModel.ConnectorManager.Connectors.Cast<Connector>()
                                .Where(q => q.ConnectorType != ConnectorType.Reference).ToList();
                            // Only fittings with exactly two physical connectors pass the width on
                            // to a riser.
                            if (fc.Count != 2) continue;
                            foreach (Connector fcc in fc)
                                foreach (Connector s in fcc.AllRefs) {
                                    MEPCurve t = s != null ? s.Owner as MEPCurve : null;
                                    // The fitting's other curves are collected, leaving out the
                                    // tray being processed.
                                    if (t != null && t.Id != mc.Id) next.Add(t);
                                }
                        }
                        foreach (MEPCurve v in next) {
                            long vid = Util.EidVal(v.Id);
                            // A tray already in newW is never revisited, which ends the loop;
                            // non-vertical trays keep their width.
                            if (newW.ContainsKey(vid) || !IsVerticalTrayEl(v)) continue;
                            Parameter wp = v.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                            if (wp == null || wp.IsReadOnly) continue;
                            try {
                                // A riser that takes the width is recorded and queued so its own
                                // neighbours are checked.
                                wp.Set(wFt);
                                newW[vid] = wFt;
                                queue.Enqueue(vid);
                                risN++;
                            } catch { }
                        }
                    }
                }
            }
            // Regenerate so the second pass reads the updated widths.
            doc.Regenerate();

            // Each fitting on a resized tray or riser is collected once.
            var seen = new HashSet<long>();
            var fittings = new List<FamilyInstance>();
            foreach (var kv in newW) {
                MEPCurve mc = doc.GetElement(Util.MakeEid(kv.Key)) as MEPCurve;
                if (mc == null || mc.ConnectorManager == null) continue;
                foreach (Connector c in mc.ConnectorManager.Connectors) {
                    if (c.ConnectorType == ConnectorType.Reference) continue;
                    foreach (Connector r in c.AllRefs) {
                        FamilyInstance fi = r != null ? r.Owner as FamilyInstance : null;
                        if (fi != null && fi.Category != null && fi.Category.Id == fitCat && seen.Add(Util.EidVal(fi.Id)))
                            fittings.Add(fi);
                    }
                }
            }
            foreach (FamilyInstance fi in fittings) {
                try {
                    if (fi.MEPModel == null || fi.MEPModel.ConnectorManager == null) continue;
                    // Connectors are ordered by Id so that they can be paired with numbered width
                    // parameters.
                    var cons = fi.MEPModel.ConnectorManager.Connectors.Cast<Connector>()
                        .Where(q => q.ConnectorType != ConnectorType.Reference).OrderBy(q => q.Id).ToList();
                    var widths = new List<double>();
                    foreach (Connector c in cons) {
                        // A connector takes the width parameter of the first curve joined to it,
                        // or keeps its own width.
                        double cw = c.Width;
                        foreach (Connector r in c.AllRefs) {
                            MEPCurve rc = r != null ? r.Owner as MEPCurve : null;
                            if (rc == null) continue;
                            Parameter wp = rc.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                            if (wp != null && wp.HasValue) { cw = wp.AsDouble(); break; }
                        }
                        widths.Add(cw);
                    }
                    var wParams = new List<KeyValuePair<int, Parameter>>();
                    // Writable double parameters starting with "Tray Width" are collected; the
                    // text after those ten characters is the order key, so "Tray Width 2" gives 2
                    // and a bare "Tray Width" gives 0.
                    foreach (Parameter p in fi.Parameters) {
                        string pn = p.Definition != null ? p.Definition.Name : null;
                        if (pn == null || !pn.StartsWith("Tray Width", StringComparison.OrdinalIgnoreCase)
                            || p.IsReadOnly || p.StorageType != StorageType.Double) continue;
                        int k;
                        if (!int.TryParse(pn.Substring(10).Trim(), out k)) k = 0;
                        wParams.Add(new KeyValuePair<int, Parameter>(k, p));
                    }
                    wParams = wParams.OrderBy(x => x.Key).ToList();
                    bool changed = false;
                    // A single width parameter takes the widest connected tray.
                    if (wParams.Count == 1) {
                        double mx = widths.Count > 0 ? widths.Max() : 0.0;
                        if (mx > 0 && Math.Abs(wParams[0].Value.AsDouble() - mx) > 1e-6) {
                            wParams[0].Value.Set(mx);
                            changed = true;
                        }
                    } else if (wParams.Count > 1 && wParams.Count == widths.Count) {
                        for (int k = 0; k < wParams.Count; k++) {
                            if (widths[k] > 0 && Math.Abs(wParams[k].Value.AsDouble() - widths[k]) > 1e-6) {
                                wParams[k].Value.Set(widths[k]);
                                changed = true;
                            }
                        }
                    } else {
                        // Otherwise the connector widths are set directly, and a connector that
                        // refuses is left alone.
                        for (int k = 0; k < cons.Count; k++) {
                            try {
                                if (Math.Abs(cons[k].Width - widths[k]) > 1e-6) {
                                    cons[k].Width = widths[k];
                                    changed = true;
                                }
                            } catch { }
                        }
                    }
                    // A fitting counts once however many widths changed.
                    if (changed) fitN++;
                } catch { }
            }
            // Regenerate so the fitting geometry follows the new widths before commit.
            doc.Regenerate();
        }

        // Pick a riser tray, then the panels it feeds (picking a panel again removes it).
        internal static void PickRiserFor(UIDocument uidoc) {
            // Stored assignments are loaded first, so a repeated pick is compared with the saved
            // state.
            CtRiserStore.Load(uidoc.Document);
            Reference riserRef;
            try {
                // ESC at the riser pick leaves without saving anything.
                riserRef = uidoc.Selection.PickObject(ObjectType.Element, new CtTrayPickFilter(), "Pick the RISER tray (ESC = back to the window)");
            } catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
                return;
            }
            // Assignments store the riser's element id value.
            long riserId = Util.EidVal(riserRef.ElementId);
            int added = 0, removed = 0;
            while (true) {
                Reference pr;
                try {
                    pr = uidoc.Selection.PickObject(ObjectType.Element, new CtPanelPickFilter(), "Pick a panel fed by this riser (ESC = done; pick again = remove)");
                } catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
                    break;
                }
                Element pe = uidoc.Document.GetElement(pr.ElementId);
                Parameter pn = pe == null ? null : pe.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                string nm = (pn != null && pn.HasValue) ? (pn.AsString() ?? "").Trim() : "";
                // Elements without a Panel Name cannot be keyed, so the user is told and picking
                // goes on.
                if (nm.Length == 0) {
                    DrabebexMsg.Task("DRABEBEX - Cable Tray", "This element has no panel name.");
                    continue;
                }
                long cur;
                // Picking a panel already on this riser removes it; a panel on another riser is
                // moved to this one.
                if (CableTrayState.RiserFor.TryGetValue(nm, out cur) && cur == riserId) {
                    CableTrayState.RiserFor.Remove(nm);
                    removed++;
                } else {
                    CableTrayState.RiserFor[nm] = riserId;
                    added++;
                }
            }
            // Saved once, after ESC, so all toggles of one session persist together.
            CtRiserStore.Save(uidoc.Document);
            DrabebexMsg.Task("DRABEBEX - Cable Tray", added + " panel(s) set to the riser " + riserId
                + (removed > 0 ? ", " + removed + " removed" : "")
                + ".\nAuto - From drawn tray uses it for those panels (instead of the nearest tray).");
        }

        // Pick the riser tray of one panel.
        internal static void PickRiserOne(UIDocument uidoc, string panel) {
            // One pick replaces this panel's riser; ESC changes nothing.
            Reference riserRef;
            try {
                riserRef = uidoc.Selection.PickObject(ObjectType.Element, new CtTrayPickFilter(), "Pick the RISER tray of panel " + panel + " (ESC = back to the window)");
            } catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
                return;
            }
            // The key is the panel string passed in, stored as given; Analyze looks up full keys
            // and bare names.
            CableTrayState.RiserFor[panel] = Util.EidVal(riserRef.ElementId);
            CtRiserStore.Save(uidoc.Document);
        }

        // Pick a drawn tray: the cables of its section fill the grid, and the drawn
        // trays of the section can be set to the section width.
        internal static void PickAndFill(UIDocument uidoc) {
            // Runs a full Analyze for the pick, so the grid reflects the current model.
            Document doc = uidoc.Document;
            Reference picked;
            try {
                picked = uidoc.Selection.PickObject(ObjectType.Element, new CtTrayPickFilter(), "Pick a cable tray in the model (ESC = back to the window)");
            } catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
                return;
            }
            long tid = Util.EidVal(picked.ElementId);
            CtDrawnAnalysis an = Analyze(doc);
            // The pick filter alone does not ensure the element is in the graph.
            if (an.Graph == null || !an.Graph.Trays.ContainsKey(tid)) {
                DrabebexMsg.Task("DRABEBEX - Cable Tray", "The picked element is not a cable tray of the model.");
                return;
            }
            // Cables whose route lists the picked tray.
            var through = an.Items.Where(i => i.Trays.Contains(tid)).ToList();
            if (through.Count == 0) {
                DrabebexMsg.Task("DRABEBEX - Cable Tray", "No feeder cable passes through this tray.\n\nCheck that the trays are connected (or end within 0.3 m of each other) and that every panel is within "
                    + F1(AttachMaxFt * FT2M) + " m of a tray.");
                return;
            }
            CtTrayGraph g0 = an.Graph;
            // The same grouping as Run, so the grid shows the section Run would draw for this
            // tray.
            var perTray = new Dictionary<long, List<int>>();
            for (int i = 0; i < an.Items.Count; i++)
                foreach (long t in an.Items[i].Trays) {
                    List<int> lst; if (!perTray.TryGetValue(t, out lst)) { lst = new List<int>(); perTray[t] = lst; }
                    lst.Add(i);
                }
            string key0 = string.Join(",", perTray[tid].Select(x => x.ToString(CultureInfo.InvariantCulture)));
            var secTrays = perTray.Where(kv => string.Join(",", kv.Value.Select(x => x.ToString(CultureInfo.InvariantCulture))) == key0)
                .Select(kv => kv.Key).ToList();
            List<int> ids = perTray[tid];
            // Widths come from the saved state, with the same 100 to 1000 mm default as Run.
            List<double> std = CableTrayCalc.ParseWidths(CableTrayState.Widths);
            if (std == null || std.Count == 0) std = CableTrayCalc.ParseWidths("100, 200, 300, 400, 500, 600, 700, 800, 900, 1000");
            double maxStd = std.Max();
            // Gap and side margins come from the saved state rather than from parameters.
            Func<List<CableTrayRow>, double> reqF = l1 => CableTrayCalc.RequiredRows(CableTrayCalc.Expand(l1), CableTrayState.Gap, CableTrayState.Side);
            var trays = secTrays.Select(t1 => g0.Trays[t1]).ToList();
            var runs = trays.Where(t1 => { XYZ v = t1.P1 - t1.P0; double lenv = v.GetLength();
                return lenv > 1e-9 && Math.Sqrt(v.X * v.X + v.Y * v.Y) / lenv > 0.3; }).ToList();
            // Same main-tray rule as Run: the longest tray with real plan run, else the longest
            // tray.
            CtTrayInfo main = (runs.Count > 0 ? runs : trays).OrderByDescending(t1 => t1.LenFt).First();
            XYZ d0;
            if (!an.Items[ids[0]].Dir.TryGetValue(main.Id, out d0)) d0 = (main.P1 - main.P0).Normalize();
            double dxy0 = Math.Sqrt(d0.X * d0.X + d0.Y * d0.Y);
            XYZ mid0 = main.Mid;
            Func<int, double> offsetOf = i1 => {
                XYZ np = an.Items[i1].DestPos;
                return (d0.X * (np.Y - mid0.Y) - d0.Y * (np.X - mid0.X)) / dxy0;
            };
            Func<int, double> distOf = i1 => {
                XYZ np = an.Items[i1].DestPos;
                return Math.Sqrt((np.X - mid0.X) * (np.X - mid0.X) + (np.Y - mid0.Y) * (np.Y - mid0.Y)) + Math.Abs(np.Z - mid0.Z);
            };
            List<int> ordered;
            string note;
            // Unlike Run, a non-horizontal main tray is not given a fallback direction; cables are
            // sorted by panel name instead.
            if (dxy0 > 0.3) {
                ordered = CableTrayOrder.Order(an, g0, ids, new HashSet<long>(secTrays), offsetOf, distOf);
                note = CableTrayOrder.LastNote;
            } else {
                ordered = ids.OrderBy(i1 => an.Items[i1].S.Panel, StringComparer.OrdinalIgnoreCase).ToList();
                note = "alphabetical (the longest tray of the section is a riser)";
            }
            var rows = new List<CableTrayRow>();
            foreach (int oi in ordered) {
                CtSuggestion cs = an.Items[oi].S;
                rows.Add(new CableTrayRow { Desc = cs.Desc, Dia = cs.Dia, Earth = cs.Earth, From = cs.From, To = cs.To, Layer = 1, EarthName = cs.EarthName });
            }
            // Same greedy layer split as Run, against the widest standard width.
            var layers = new List<List<CableTrayRow>> { new List<CableTrayRow>() };
            foreach (CableTrayRow r in rows) {
                var cur = layers[layers.Count - 1];
                cur.Add(r);
                if (cur.Count > 1 && reqF(cur) > maxStd) {
                    cur.RemoveAt(cur.Count - 1);
                    layers.Add(new List<CableTrayRow> { r });
                }
                r.Layer = layers.Count;
            }
            double need = layers.Max(l1 => reqF(l1));
            double secW = CableTrayCalc.Standard(need, std);
            // Same fallback as Run, rounding up to 100 mm, but without the user minimum width.
            if (secW <= 0) secW = Math.Ceiling(need / 100.0) * 100.0;

            // Rows with no text and no sizes count as blank and are dropped before any comparison.
            Func<CableTrayState.Saved, bool> isEmpty = r => string.IsNullOrWhiteSpace(r.Desc) && r.Dia <= 0 && r.Earth <= 0
                && string.IsNullOrWhiteSpace(r.From) && string.IsNullOrWhiteSpace(r.To);
            var grid = CableTrayState.Rows.Where(r => !isEmpty(r)).ToList();
            if (grid.Count > 0) {
                // Yes replaces the grid, No appends to it, and Cancel leaves everything unchanged.
                TaskDialogResult ans = DrabebexMsg.Task("DRABEBEX - Cable Tray", "Replace the cables in the grid?\n\n" + through.Count
                    + " cable(s) pass through this tray.\n\nYes = replace the grid with them\nNo = add them to the cables already in the grid",
                    TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No | TaskDialogCommonButtons.Cancel);
                if (ans == TaskDialogResult.Cancel) return;
                if (ans == TaskDialogResult.Yes) grid.Clear();
            }
            // Layers are copied only into an empty grid; rows appended to existing ones start on
            // layer 1.
            bool fresh = grid.Count == 0;
            var existing = new List<CableTrayState.Saved>(grid);
            foreach (CableTrayRow rr in rows) {
                // Rows match on From, To and Desc ignoring case; a matched row is removed from the
                // candidates, so two identical cables need two existing rows.
                CableTrayState.Saved same = existing.FirstOrDefault(r =>
                    string.Equals(r.From ?? "", rr.From ?? "", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(r.To ?? "", rr.To ?? "", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(r.Desc ?? "", rr.Desc ?? "", StringComparison.OrdinalIgnoreCase));
                if (same != null) existing.Remove(same);
                else grid.Add(new CableTrayState.Saved { Desc = rr.Desc, From = rr.From, To = rr.To, Dia = rr.Dia, Earth = rr.Earth,
                    Layer = fresh ? rr.Layer : 1, EarthName = rr.EarthName });
            }
            // The new grid and the picked tray's id and ends are stored in the shared state.
            CableTrayState.Rows = grid;
            try {
                CtTrayInfo pt = an.Graph.Trays[tid];
                CableTrayState.PickedEid = pt.Eid;
                CableTrayState.PickedP0 = pt.P0;
                CableTrayState.PickedP1 = pt.P1;
            } catch { }
            // The section width is forced only for a fresh grid.
            if (fresh) CableTrayState.ForceWidthMm = secW;
            // Drawn width of the picked tray in mm, used if the user declines the resize.
            double drawnMm = an.Graph.Trays[tid].WidthFt * 304.8;

            // Trays of the section more than 1 mm away from the section width.
            var diffW = secTrays.Where(t2 => {
                double mm = g0.Trays[t2].WidthFt * 304.8;
                return mm > 0 && Math.Abs(mm - secW) > 1.0;
            }).ToList();
            if (diffW.Count == 0) return;
            string nowW = string.Join(" / ", diffW.Select(t2 => Math.Round(g0.Trays[t2].WidthFt * 304.8)).Distinct()
                .OrderBy(x => x).Select(x => F1(x / 10.0)));
            string ask = "Required width: " + F1(need) + " mm  ->  standard " + F1(secW / 10.0) + " cm\n\nChange the width of the drawn trays of this section to "
                + F1(secW / 10.0) + " cm?\n" + diffW.Count + " tray segment(s) now: " + nowW
                + " cm.\n\nYes = change the width (one undo step)\nNo = leave the trays as they are";
            // Defaults to No, so closing the dialog counts as declining.
            if (DrabebexMsg.Task("DRABEBEX - Cable Tray", ask, TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No, TaskDialogResult.No)
                != TaskDialogResult.Yes) {
                // Declining forces the picked tray's own drawn width, rounded to the mm, even when
                // the grid was not fresh.
                if (drawnMm > 0) CableTrayState.ForceWidthMm = Math.Round(drawnMm);
                return;
            }
            // Counts of changed and unchangeable trays, reported only when something went wrong.
            int okT = 0, badT = 0;
            string tErr = "";
            try {
                using (Transaction t = new Transaction(doc, "DRABEBEX - tray width = section width")) {
                    t.Start();
                    var tOpt = t.GetFailureHandlingOptions();
                    tOpt.SetFailuresPreprocessor(new SuppressAllWarningsPreprocessor());
                    t.SetFailureHandlingOptions(tOpt);
                    // The same width map feeds the riser and fitting propagation as in Run.
                    var newW = new Dictionary<long, double>();
                    foreach (long tE in diffW) {
                        try {
                            Element te = doc.GetElement(Util.MakeEid(tE));
                            Parameter twp = te?.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                            // The section width in mm is written in feet.
                            if (twp != null && !twp.IsReadOnly) { twp.Set(secW / 304.8); newW[tE] = secW / 304.8; okT++; }
                            else badT++;
                        } catch { badT++; }
                    }
                    int fitN = 0, risN = 0;
                    // Propagation errors are swallowed and the tray changes still commit.
                    try { ResizeFittingsAndRisers(doc, newW, out fitN, out risN); } catch { }
                    t.Commit();
                }
            } catch (Exception e) {
                tErr = "Tray width NOT changed: " + e.Message;
            }
            // The user hears back only on an exception or on trays that could not be changed.
            if (tErr.Length > 0 || badT > 0)
                DrabebexMsg.Task("DRABEBEX - Cable Tray", tErr.Length > 0 ? tErr : badT + " tray segment(s) could not be changed (" + okT + " changed).");
        }
    }
}
