using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DRABEBEX
{
    internal static class CableTrayAuto
    {
        // normalise a section description / product string so the catalog size keys can match it
        private static string Norm(string s) => (s ?? "").ToUpperInvariant()
            .Replace("\u00B2", "2").Replace("\u00D7", "X").Replace(" ", "").Replace("{","").Replace("}","");
        // "4 x 16mm² LSZHPE" -> "16mm² LSZHPE" (the parallel count is a label, not part of the cable)
        private static string StripParallel(string s) => CableTrayCalc.StripQty(s);
        private static List<string> Names(string s) => (s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        // the SAME panel as far as From/To matching is concerned: names equal, ignoring case and surrounding blanks
        private static bool Eq(string a, string b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        // build the cable tray sections of every feeder run: the cables of a supplying panel are walked along the tray
        // from panel to panel, a new section is made each time cables leave, and cables that turn away from the tray
        // direction branch off into a tray of their own. Each section's width comes from the catalog cable Ø.
        internal static ViewDrafting Run(Document doc, double gap, double side, bool ladder, List<double> std,
            bool separateViews, out string report, List<CtPlanSeg> planOut = null, bool alsoSections = false)
        {
            var noate = new List<string>();                                  // a suggestion with no cable text / no Ø yet
            var failed = new List<string>();
            if (std == null || std.Count == 0)
                std = CableTrayCalc.ParseWidths("100, 200, 300, 400, 500, 600, 700, 800, 900, 1000");
            double maxStd = std.Max();
            var rows = CtData.Load(doc);

            var byKey = new Dictionary<string, CcCableDef>();
            try
            {
                foreach (var q in CableConduitCatalogStore.Load().Cables)
                {
                    if (string.IsNullOrWhiteSpace(q.Size)) continue;          // only cable entries, and never a blank "Size" (that would match every product)
                    string key = Norm(q.Display);
                    if (key.Length == 0) continue;
                    if (!byKey.TryGetValue(key, out var exG) || (exG.OverallDiaMm <= 0 && q.OverallDiaMm > 0)) byKey[key] = q;  // duplicates: prefer one WITH an overall Ø
                }
            }
            catch { }

            CcCableDef FindSpec(string desc)
            {
                string key = Norm(StripParallel(desc));                        // "4 x 16mm² LSZHPE" -> find the 16mm² group
                if (key.Length == 0) return null;
                if (byKey.TryGetValue(key, out var d0)) return d0;
                var hit = byKey.Where(q => key.Contains(q.Key)).OrderBy(q => key.IndexOf(q.Key, StringComparison.Ordinal)).ThenByDescending(q => q.Key.Length)
                               .Select(q => q.Value).FirstOrDefault();          // the cable found in the text (longest key)
                return hit ?? CableTrayPanelSuggest.FindLoose(byKey.Values, desc); // "5.0xC{0.752}": match by the mm² number when the punctuation blocked the key
            }

            // every panel's plan position - from the placed panel LOCATION (looked up by panel name), the same one the schematic uses.
            // The supplying-panel relations are NOT looked up here in Revit: they come from the Circuit Table (CtData).
            // Each panel is stored under its per-instance key as well, so two panels sharing a name keep their own positions.
            var pos = new Dictionary<string, XYZ>(StringComparer.OrdinalIgnoreCase);
            var duplicateNames = CableTrayPanelSuggest.DuplicatePanelNames(doc);
            try
            {
                foreach (var inst in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                    .WhereElementIsNotElementType().OfType<FamilyInstance>())
                {
                    try
                    {
                        var pnp = inst.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                        string name = pnp != null && pnp.HasValue ? (pnp.AsString() ?? "").Trim() : "";
                        if (name.Length == 0) continue;
                        XYZ pt = null;
                        if (inst.Location is LocationPoint lp) pt = lp.Point;
                        else { var bb = inst.get_BoundingBox(null); if (bb != null) pt = (bb.Min + bb.Max) * 0.5; }
                        if (pt == null) continue;
                        pos[CableTrayPanelSuggest.PanelKey(name, inst.Id, duplicateNames)] = pt;   // the SAME per-instance key the popup's From/To values carry
                        if (!pos.ContainsKey(name)) pos[name] = pt;
                    }
                    catch { }
                }
            }
            catch { }

            // order a section's cables left -> right by position - defined ONCE: it drives BOTH the section drawing AND each cable's load path,
            // so the source-ward chain and the drawn order always agree
            Func<string, List<AItem>, List<CableTrayRow>> orderBySide = (src, grpItems) =>
            {
                // Fallback order when positions are missing: panels sorted by name, so the result
                // is stable even without geometry.
                var its = grpItems.OrderBy(i => i.Panel, StringComparer.OrdinalIgnoreCase).ToList();
                if (!pos.TryGetValue(src, out var sp)) return its.Select(i => i.Row).ToList();
                var kd = new List<Tuple<AItem, double, double>>();
                double fwX = 0, fwY = 0, mag = 0, unitX = 0, unitY = 0, far = -1, farX = 0, farY = 0;
                foreach (var i in its)
                {
                    // One panel without a position drops the whole section back to name order,
                    // since a partial projection would mix sorted and unsorted cables.
                    if (!pos.TryGetValue(i.Panel, out var pp)) return its.Select(x => x.Row).ToList();
                    double vx = pp.X - sp.X, vy = pp.Y - sp.Y;
                    double dd = Math.Sqrt(vx * vx + vy * vy);
                    // Coincident panels (within 1e-6) add no direction, so a panel placed on the
                    // source does not skew the spread direction.
                    if (dd > 1e-6) { fwX += vx / dd; fwY += vy / dd; }          // sum of the unit directions to the panels
                    if (dd > far) { far = dd; farX = vx; farY = vy; }           // and the farthest panel's direction
                }
                mag = Math.Sqrt(fwX * fwX + fwY * fwY);
                // The sum of unit vectors has length up to the cable count. Below 0.2 the
                // directions have largely cancelled, e.g. one panel due east and one due west give
                // a sum near zero.
                if (mag > 0.2) { unitX = fwX; unitY = fwY; }                   // the run's spread direction (vectors may CANCEL when cables fan out the other way)
                else { mag = far; unitX = farX; unitY = farY; }                // cancelled -> use the farthest panel's direction
                // Every panel sits on the source (farthest distance 0), so there is no direction
                // to project onto and name order is kept.
                if (mag < 1e-6) return its.Select(i => i.Row).ToList();
                foreach (var i in its)
                {
                    var pp = pos[i.Panel];
                    double dx = pp.X - sp.X, dy = pp.Y - sp.Y;
                    // Dividing by mag turns the summed vector into a unit one. Lateral is the
                    // cross product, so a panel 3 ft to the left of a due-east run gives +3.
                    double lateral = (unitX * dy - unitY * dx) / mag;       // + = one side, - = the other
                    // The rise is added as an absolute value, so a panel 2 ft away and 10 ft up
                    // sorts as 12 along the tray.
                    double dist = (unitX * dx + unitY * dy) / mag + Math.Abs(pp.Z - sp.Z);   // along-tray distance projected, plus the rise
                    kd.Add(Tuple.Create(i, lateral, dist));
                }
                // two groups by side of the tray line: the cables on one side, nearest first,
                // then those on the other side, farthest first
                var ahead = kd.Where(t => t.Item2 > 0.5).OrderBy(t => Math.Round(t.Item3)).ThenBy(t => Math.Abs(t.Item2)).ThenBy(t => t.Item1.Panel, StringComparer.OrdinalIgnoreCase);
                // Distances are rounded to whole feet before sorting, so panels at 4.2 and 4.4 tie
                // and fall to the lateral offset, then the name.
                var back = kd.Where(t => t.Item2 <= 0.5).OrderByDescending(t => Math.Round(t.Item3)).ThenBy(t => Math.Abs(t.Item2)).ThenBy(t => t.Item1.Panel, StringComparer.OrdinalIgnoreCase);
                return ahead.Concat(back).Select(t => t.Item1.Row).ToList();
            };
            // identify a popup key for the sampled log: "name #elementid" when the key carries one, with the panel's STORED name (not the raw key)
            Func<string, string> panelIdForName = kk =>
            {
                string st = CableTrayPanelSuggest.KeyName(kk ?? "");
                // A per-instance key carries the element id after a U+0001 separator. A plain name
                // has none.
                int hp = (kk ?? "").IndexOf('\u0001');
                if (hp < 0) return st + " (not identified - first panel with this name used)";
                // Internal feet are converted to metres (×0.3048) only for the log text.
                return st + " id " + kk.Substring(hp + 1) + (pos.TryGetValue(kk, out var zip) ? " at (" + (zip.X * 0.3048).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ", " + (zip.Y * 0.3048).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ") m" : "");
            };
            // each panel's level from the Circuit Table
            var levelOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r0 in rows.Where(r => r.IsPanel))
            {
                string l0 = (r0.Level ?? "").Trim();
                // Level text that starts with "(" is skipped as a placeholder. The first real
                // level found for a name is kept.
                if (l0.Length > 0 && !l0.StartsWith("(") && !levelOf.ContainsKey(r0.PanelName)) levelOf[r0.PanelName] = l0;
            }
            string LevelOf(string zn)
            {
                if (!levelOf.TryGetValue((zn ?? "").Trim(), out var zlv)) return "";
                return zlv;
            }

            var items = new List<AItem>();
            var dupNotes = new List<string>();                               // cables whose supplying panel or panel shares its name with another panel
            var panelsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var suggestions = CableTrayPanelSuggest.Load(doc);
            foreach (var nf in CableTrayPanelSuggest.NoFeederNotes) noate.Add(nf);
            foreach (var sg in suggestions)
            {
                if (string.IsNullOrEmpty(sg.Desc)) { noate.Add(sg.Src + " > " + sg.Panel + " (no cable text)"); continue; }
                // A cable with no catalogue diameter cannot size a tray, so it goes to the skipped
                // list instead of counting as zero width.
                if (sg.Dia <= 0) { noate.Add(sg.Src + " > " + sg.Panel + "  " + sg.Desc + " (no Overall Ø in the catalog)"); continue; }  // strict Ø: a blank Overall Ø SKIPS the cable entirely
                items.Add(new AItem { Src = sg.SrcKey.Length > 0 ? sg.SrcKey : sg.Src, Panel = sg.PanelKey.Length > 0 ? sg.PanelKey : sg.Panel,   // the cable goes to the SPECIFIC panel instance the popup resolved (not the first panel sharing the name)
                    Row = new CableTrayRow { Desc = sg.Desc, Dia = sg.Dia, Earth = sg.Earth,
                        From = sg.From, To = sg.To, Layer = 1, EarthName = sg.EarthName } });
                panelsSeen.Add(sg.Panel);
                bool srcDup = duplicateNames.Contains((sg.Src ?? "").Trim());
                bool panelDup = duplicateNames.Contains((sg.Panel ?? "").Trim());
                if (srcDup || panelDup)
                    dupNotes.Add(sg.Desc + ":  " + (srcDup ? panelIdForName(sg.SrcKey) : sg.Src) + "  >  " + (panelDup ? panelIdForName(sg.PanelKey) : sg.Panel));
            }
            // Counted by plain panel name, so two instances sharing a name count once here.
            int hosts = panelsSeen.Count;                                     // panels that will actually receive a run
            if (items.Count == 0)
            {
                report = "Nothing to draw: no panel with a supplying panel and a feeder cable was found."
                       + (noate.Count > 0 ? "\n\nSkipped:\n" + string.Join("\n", noate.Take(15)) : "")
                       + "\n\nCheck the feeder circuits in the Circuit Table (Cable column) and the Fed From of the panels.";
                return null;
            }

            // Required width of one ladder level: the cables are expanded (parallel counts), then
            // the gap and side margins are applied.
            Func<List<CableTrayRow>, double> req = lr => CableTrayCalc.RequiredRows(CableTrayCalc.Expand(lr), gap, side);
            ViewDrafting view = null;
            int made = 0;
            var lines = new List<string>();
            // All sections plus the view rename run inside one group. The group is assimilated
            // into a single undo step, or rolled back if nothing was drawn.
            using (var tg = new TransactionGroup(doc, "DRABEBEX - Cable Tray (all sections)"))
            {
                tg.Start();
            // group by SUPPLYING PANEL (never by product): each feeder panel gets ONE run of tray covering all the cables it serves
            var bySrc = new Dictionary<string, List<AItem>>(StringComparer.OrdinalIgnoreCase);
            foreach (var i in items) { if (!bySrc.TryGetValue(i.Src, out var gv)) { gv = new List<AItem>(); bySrc[i.Src] = gv; } gv.Add(i); }
            // panel name -> its Fed From (the first row for a name wins)
            var fedMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows.Where(r => r.IsPanel))
                if (!fedMap.ContainsKey(r.PanelName)) fedMap[r.PanelName] = r.FedFrom ?? "";
            Func<string, int> fedDepth = znm =>
            {
                int depth = 0; string cur = CableTrayPanelSuggest.KeyName(znm);
                // Capped at 25 steps, so a Fed From cycle in the table ends instead of looping
                // forever.
                while (depth < 25 && fedMap.TryGetValue(cur, out var zup) && !string.IsNullOrWhiteSpace(zup))
                { depth++; cur = zup.Trim(); }            // climbs to the TOP panel, whose name is not another row
                return depth;
            };
            // walk the whole FEED TREE: start at every TOP run (fed by no other run) and visit every run whose cable goes to a panel that IS another run
            var srcOrder = new List<string>();
            {
                var zoKids = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);   // parent run -> child runs
                var zoFed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var zk in bySrc.Keys.ToList())
                {
                    var zkids = new List<string>();
                    foreach (var zoi in bySrc[zk])
                        if (bySrc.ContainsKey(zoi.Panel) && !Eq(zoi.Panel, zk) && !zkids.Any(zq => Eq(zq, zoi.Panel))) { zkids.Add(zoi.Panel); zoFed.Add(zoi.Panel); }
                    zoKids[zk] = zkids;
                }
                Func<string, int> zoHeight = zor =>                  // number of runs reachable DOWN from this one (cycle-safe)
                {
                    var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { zor };
                    var stack = new Stack<string>(); stack.Push(zor);
                    while (stack.Count > 0)
                    {
                        string x = stack.Pop();
                        if (!zoKids.TryGetValue(x, out var xk)) continue;
                        foreach (var c in xk) if (visited.Add(c)) stack.Push(c);
                    }
                    // Height counts the runs reachable downward, including this one, so a leaf run
                    // scores 1.
                    return visited.Count;                           // the run itself counts as 1
                };
                var zoVis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Action<string> zoDfs = null;                        // depth-first walk (children sorted for a stable walk)
                zoDfs = zon =>
                {
                    // The visited set stops a cycle from recursing forever and keeps each run in
                    // srcOrder exactly once.
                    if (!zoVis.Add(zon)) return;
                    srcOrder.Add(zon);
                    bool zhp = pos.TryGetValue(zon, out var zpk);   // nearest child first - deterministic along the branch
                    // Children whose position is unknown sort last (double.MaxValue), then by
                    // name.
                    foreach (var zd in zoKids[zon].OrderBy(zc2 => zhp && pos.TryGetValue(zc2, out var zpc) ? zpk.DistanceTo(zpc) : double.MaxValue).ThenBy(zc3 => zc3, StringComparer.OrdinalIgnoreCase).ToList())
                        zoDfs(zd);
                };
                // top runs: the largest feed trees FIRST, then the rest
                foreach (var zk2 in bySrc.Keys.OrderByDescending(zh => zoHeight(zh)).ThenBy(fedDepth).ThenBy(zk3 => zk3, StringComparer.OrdinalIgnoreCase).Where(zke => !zoFed.Contains(zke)).ToList())
                    zoDfs(zk2);
                foreach (var zd in bySrc.Keys.OrderBy(fedDepth).ThenBy(zk3 => zk3, StringComparer.OrdinalIgnoreCase).ToList())
                    zoDfs(zd);                                  // a feed cycle (bad data) can leave runs unvisited - draw them too
            }
            // severed branches queue - each one is a BRANCH of the MAIN, taken off at the section that ends it
            var zBranchQ = new Queue<KeyValuePair<string, List<AItem>>>();   // FIFO
            // PLAN - every section to build, drawn in plan order after the whole walk
            var zJobs = new List<Action>();
            int zPlan = 0;
            // Declared first and assigned afterwards, so the lambda can refer to the shared queue
            // and job list. It only queues branches and does not call itself.
            Action<string, List<AItem>, bool> build = null;
            build = (srcName, firstItems, zIsBranch) =>
            {
                if (firstItems == null || firstItems.Count == 0) return;
                // 1) STATES - the cables thin out along the tray line: at each stop panel its own cables leave the tray,
                //    and every remaining set of cables is one state (one section)
                var states = new List<List<AItem>>();
                var current = new List<AItem>(firstItems);
                states.Add(new List<AItem>(current));
                bool haveSp = pos.TryGetValue(srcName, out var sp);           // the cables fan out from the SUPPLYING panel
                // Distance along the run is the plan distance plus the absolute rise. Unknown
                // panels get MaxValue, so they become the last stops.
                Func<string, double> pdist = zn =>
                {
                    if (!haveSp || !pos.TryGetValue(zn, out var zpd)) return double.MaxValue;
                    double zvx = zpd.X - sp.X, zvy = zpd.Y - sp.Y;
                    return Math.Sqrt(zvx * zvx + zvy * zvy) + Math.Abs(zpd.Z - sp.Z);
                };
                var doneStops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var stops = new List<string>();                               // this run's stop panels, plan order
                // The cap of 200 stops bounds the loop. Normally it ends when every cable has
                // left.
                for (int zg = 0; zg < 200 && current.Count > 0; zg++)
                {
                    var zstop = current.Select(i => i.Panel).Where(n => !doneStops.Contains(n)).Distinct(StringComparer.OrdinalIgnoreCase)
                                       .OrderBy(pdist).ThenBy(n => n, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                    if (zstop == null) break;
                    doneStops.Add(zstop);
                    stops.Add(zstop);
                    // A panel's own cables leave the tray at its stop, so the state after this
                    // stop is one cable fewer per cable that ended here.
                    current.RemoveAll(i => Eq(i.Panel, zstop));
                    // THROUGH-HOME: when the tray reaches a run's own panel, that run's cables that are STILL AHEAD (farther along the tray)
                    // join this tray; its remaining cables stay with their own run
                    if (haveSp && !Eq(zstop, srcName)
                        && bySrc.TryGetValue(zstop, out var zbn) && pos.TryGetValue(zstop, out var zph))
                    {
                        var fwd = new List<AItem>();
                        // Direction from the supplying panel to the home panel, in 3D. It is
                        // compared with each of the home run's own cables below.
                        double zhx = zph.X - sp.X, zhy = zph.Y - sp.Y, zhz = zph.Z - sp.Z, zhd = Math.Sqrt(zhx * zhx + zhy * zhy + zhz * zhz);
                        foreach (var zi2 in zbn)
                        {
                            if (zhd < 1e-6 || !pos.TryGetValue(zi2.Panel, out var zp2)) continue;
                            double zhx2 = zp2.X - zph.X, zhy2 = zp2.Y - zph.Y, zhz2 = zp2.Z - zph.Z, zhd2 = Math.Sqrt(zhx2 * zhx2 + zhy2 * zhy2 + zhz2 * zhz2);
                            if (zhd2 < 1e-6) continue;
                            // A cosine of 0.7 or more (within about 45°) counts as continuing
                            // along the same tray line.
                            if ((zhx * zhx2 + zhy * zhy2 + zhz * zhz2) / (zhd * zhd2) >= 0.7) fwd.Add(zi2);   // ahead of the home panel, along the tray
                        }
                        if (fwd.Count > 0)
                        {
                            current.AddRange(fwd);
                            var zrest = zbn.Where(kd => !fwd.Contains(kd)).ToList();
                            // Cables taken onto this tray are removed from their own run, so they
                            // are not drawn twice when that run is built.
                            if (zrest.Count == 0) bySrc.Remove(zstop); else bySrc[zstop] = zrest;     // nothing left to drive the branch from this panel
                        }
                    }
                    // BRANCH OFF the MAIN: cables whose panel turns OFF the source-to-stop direction leave the MAIN here, hung off the stop panel (`zstop`),
                    // together with that panel's own run; the other cables stay on the main tray
                    if (haveSp && !Eq(zstop, srcName) && current.Count > 0 && pos.TryGetValue(zstop, out var zend))
                    {
                        double zax = zend.X - sp.X, zay = zend.Y - sp.Y, zaz = zend.Z - sp.Z;
                        double zad = Math.Sqrt(zax * zax + zay * zay + zaz * zaz);
                        var zDiv = new List<AItem>();
                        if (zad > 1e-6)
                            foreach (var zab in current)
                            {
                                if (!pos.TryGetValue(zab.Panel, out var zpab)) continue;
                                double zbx = zpab.X - zend.X, zby = zpab.Y - zend.Y, zbz = zpab.Z - zend.Z;
                                double zbd = Math.Sqrt(zbx * zbx + zby * zby + zbz * zbz);
                                if (zbd < 1e-6) continue;
                                // A cosine below 0.5 (more than about 60° off the source-to-stop
                                // direction) means the cable turns away here.
                                if ((zax * zbx + zay * zby + zaz * zbz) / (zad * zbd) < 0.5) zDiv.Add(zab);   // a cable HEADING AWAY from the tray direction: it leaves the MAIN here
                            }
                        // The queue is capped at 200 branches. Past that, turning cables stay on
                        // the main tray rather than branching.
                        if (zDiv.Count > 0 && zBranchQ.Count < 200)
                        {
                            current.RemoveAll(zDiv.Contains);
                            // The stop panel's own run is merged into the branch and removed from
                            // bySrc, so srcOrder later skips it as empty.
                            if (bySrc.TryGetValue(zstop, out var zDiv2)) { zDiv.AddRange(zDiv2); bySrc.Remove(zstop); }   // the run's own cables ride the SAME branch
                            zBranchQ.Enqueue(new KeyValuePair<string, List<AItem>>(zstop, zDiv));   // the branch takes off at the stop panel (`zstop`)
                        }
                    }
                    // A state is added only while cables remain. The last stop with nothing left
                    // adds no empty section.
                    if (current.Count > 0) states.Add(new List<AItem>(current));
                }
                // BUILD LATER, in plan order, once the whole plan has been described.
                // An exception while building ABORTS that one state (recorded) - never a stop.
                zPlan += states.Count;
                // Building is deferred: the whole plan (including branches) is described first, so
                // PlanTotal is known before any section is drawn.
                zJobs.Add(() =>
                {
                    int zns = 0;
                    foreach (var brs in states)
                    {
                        zns++;
                        try
                        {
                            var ordered = orderBySide(srcName, brs);                       // cables ordered across the tray
                            // split into ladder-levels so every cable has one whole row (a cable never rides two levels)
                            var zrows = new List<List<CableTrayRow>> { new List<CableTrayRow>() };
                            foreach (var r in ordered)
                            {
                                var last = zrows[zrows.Count - 1];
                                last.Add(r);
                                // A single cable always stays on its level even if it alone
                                // exceeds the widest tray. Only a second cable pushes the overflow
                                // to a new level.
                                if (last.Count > 1 && req(last) > maxStd)                 // this level won't fit in the widest tray - to the next
                                {
                                    last.RemoveAt(last.Count - 1);
                                    zrows.Add(new List<CableTrayRow> { r });
                                }
                                // The level is written onto the row itself, so the section drawing
                                // reads it. Layers are numbered from 1.
                                r.Layer = zrows.Count;                                    // level number
                            }
                            // ONE width for the whole section - the widest level
                            double zneed = zrows.Max(l => req(l));
                            // If no catalogue width fits, zw falls back to rounding up to the next
                            // 100 mm, e.g. 1130 -> 1200.
                            double zw = CableTrayCalc.Standard(zneed, std);
                            if (zw <= 0) zw = Math.Ceiling(zneed / 100.0) * 100.0;
                            if (CableTrayState.AutoMinWidthMm > zw) zw = CableTrayState.AutoMinWidthMm;   // never below the configured minimum width
                            // Without separate views, every section after the first is drawn into
                            // the first created view.
                            var v = (planOut == null || alsoSections) ? CableTraySection.Create(doc, ordered, zw, gap, side, ladder, separateViews ? null : view) : null;   // sections are drawn unless only the plan is wanted
                            if (view == null) view = v;
                            // creation stays SILENT - the report lists every section at the end
                            made++;
                            if (planOut != null)
                            {
                                // IndexOf works because each state is a distinct list instance.
                                // State 0 starts at the source, state k at stop k-1.
                                int zsi = states.IndexOf(brs);
                                // This end matches the stop list: state k runs from stop k-1
                                // toward stop k.
                                string zfm = zsi == 0 ? srcName : (zsi - 1 < stops.Count ? stops[zsi - 1] : null);
                                string zto = zsi < stops.Count ? stops[zsi] : null;
                                XYZ zdp = null;
                                if (zto == null && zfm != null && pos.TryGetValue(zfm, out zdp))   // a branch with no further mapped panel ends at its FARTHEST cable
                                {
                                    double zdm = -1;
                                    foreach (var zct in brs) if (pos.TryGetValue(zct.Panel, out var zcp)) { double zdd = zcp.DistanceTo(zdp); if (zdd > zdm) { zdm = zdd; zto = zct.Panel; } }
                                }
                                // Segments whose two ends are the same panel are dropped, since
                                // they have no length.
                                if (zfm != null && zto != null && !Eq(zfm, zto))
                                {
                                    var seg = new CtPlanSeg { From = zfm, To = zto, WidthMm = zw,
                                        Branch = zIsBranch, No = alsoSections ? CableTraySection.LastNo : 0 };
                                    // each cable's name, FROM and TO go with the segment
                                    foreach (var zct in ordered) seg.Cables.Add(new[] { zct.Desc ?? "", zct.From ?? "", zct.To ?? "" });
                                    planOut.Add(seg);
                                }
                            }
                            // the same run recorded as a ROUTE (CableTrayState.Routes) when no plan is requested
                            try
                            {
                                XYZ zpa = null, zpb = null;
                                // The same start/end rule as the plan segment, but with positions
                                // instead of panel keys.
                                int zsi = states.IndexOf(brs);
                                if (haveSp)
                                {
                                    if (zsi == 0) zpa = sp;
                                    else if (zsi - 1 < stops.Count && pos.TryGetValue(stops[zsi - 1], out var zseg)) zpa = zseg;
                                    if (zsi < stops.Count && pos.TryGetValue(stops[zsi], out var zsg)) zpb = zsg;
                                    else if (zpa != null)   // a branch with no further mapped panel ends at its FARTHEST cable
                                    {
                                        double zdm = -1;
                                        foreach (var zct in brs) if (pos.TryGetValue(zct.Panel, out var zcp)) { double zdd = zcp.DistanceTo(zpa); if (zdd > zdm) { zdm = zdd; zpb = zcp; } }
                                    }
                                }
                                // Routes are recorded only when no plan output was requested, so
                                // the same run is not kept twice.
                                if (planOut == null && zpa != null && zpb != null)
                                {
                                    var rt = new CtRoute { No = CableTraySection.LastNo };
                                    rt.Segs.Add(new[] { zpa, zpb });
                                    rt.WidthMm = zw;
                                    foreach (var zrt in ordered) rt.Cables.Add(new[] { zrt.Desc ?? "", zrt.From ?? "", zrt.To ?? "" });  // the cables on the tray
                                    CableTrayState.Routes.Add(rt);
                                }
                            }
                            catch { }      // routes are an enhancement - never block the drawn tray
                            // Widths are kept in mm and reported in cm, e.g. 300 -> "30cm".
                            lines.Add((zIsBranch ? "BRANCH at " : "") + CableTrayPanelSuggest.KeyName(srcName) + " #" + zns + ": " + ordered.Count + " cable(s), tray "
                                      + (zw / 10.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "cm x 10cm"
                                      + (zrows.Count > 1 ? ", " + zrows.Count + " layers" : ""));
                        }
                        catch (Exception ex) { failed.Add(CableTrayPanelSuggest.KeyName(srcName) + " #" + zns + ": " + ex.Message); }
                    }
                });
                };   // end build = states of ONE run
                // ── WALK the whole plan now: each run in feed-tree order, each followed by the branches it cut loose ──
                foreach (var src in srcOrder)
                {
                    // A run that was merged into a branch or emptied by through-home was removed
                    // from bySrc and is skipped here.
                    if (!bySrc.TryGetValue(src, out var b0) || b0.Count == 0) continue;
                    build(src, b0, false);
                    // Each run's branches are described right after it (FIFO), so the branches cut
                    // from branches follow in plan order.
                    while (zBranchQ.Count > 0)
                    {
                        var br = zBranchQ.Dequeue();
                        build(br.Key, br.Value, true);
                    }
                }
                CableTrayState.PlanTotal = zPlan;         // progress total
                // PlanTotal is reset in finally, so an exception escaping a job does not leave a
                // stale progress total.
                try { foreach (var zjob in zJobs) zjob(); }                   // ONE section at a time, plan order
                finally { CableTrayState.PlanTotal = 0; }
                if (made > 0 && view != null)
                {
                    // the shared drafting view gets a free "CABLE TRAY SECTIONS" / "CABLE LADDER SECTIONS" name
                    try { if (!separateViews) using (var tx = new Transaction(doc, "DRABEBEX - rename Cable Tray view")) { tx.Start(); var used = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(q => q.Name)); string want = ladder ? "CABLE LADDER SECTIONS" : "CABLE TRAY SECTIONS", name = want; for (int i = 2; used.Contains(name); i++) name = want + " (" + i + ")"; view.Name = name; tx.Commit(); } } catch { }
                    // Assimilate keeps the group only when a view exists. With plan-only output
                    // nothing is drawn, so the group is rolled back.
                    tg.Assimilate();
                }
                else
                    tg.RollBack();                                            // nothing was drawn
            }
            var zsb = new StringBuilder();                                   // the whole-drawing summary
            zsb.AppendLine(made + " section(s) created from " + hosts + " panel(s) "
                + (separateViews ? "- each section in its own Drafting View:" : "in one Drafting View:"));
            foreach (var l in lines) zsb.AppendLine("   " + l);
            if (noate.Count > 0) { zsb.AppendLine().AppendLine("Skipped (" + noate.Count + ") - fix the cable text or fill its Overall Ø in the Cable & Conduit catalog:"); foreach (var l in noate.Take(12)) zsb.AppendLine("   " + l); if (noate.Count > 12) zsb.AppendLine("   ..."); }
            if (failed.Count > 0) { zsb.AppendLine().AppendLine("Failed:"); foreach (var l in failed.Take(8)) zsb.AppendLine("   " + l); }
            if (dupNotes.Count > 0)
            {
                zsb.AppendLine().AppendLine("DUPLICATE PANEL NAMES (" + dupNotes.Count + " cable(s)) - the panel element used for each cable (from its feeder circuit):");
                foreach (var zv in dupNotes.Take(30)) zsb.AppendLine("   " + zv);
                if (dupNotes.Count > 30) zsb.AppendLine("   ... +" + (dupNotes.Count - 30));
            }
            zsb.AppendLine().AppendLine("The tray leaves the MAIN and branches to the rest: a new section is made every time the number of cables changes (a cable leaves or joins), and a BRANCH tray starts where cables turn away from the tray direction.")
                .AppendLine("Cables are ordered left -> right by the position of their panels, seen from the supplying panel.");
            zsb.Append("FROM / TO = the supplying panel / the panel. To change one, write it in the From / To columns of the Circuit Table (it is used instead of the default).");
            report = zsb.ToString();
            return view;
        }

        private sealed class AItem
        {
            public string Src;
            public string Panel;
            public CableTrayRow Row;
        }
    }
}
