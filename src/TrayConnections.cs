using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using Form = System.Windows.Forms.Form;
using Button = System.Windows.Forms.Button;
using TextBox = System.Windows.Forms.TextBox;
using Label = System.Windows.Forms.Label;


namespace DRABEBEX
{
    /// <summary>
    /// Centerline data of one cable tray or conduit run: its element, width, length and end points.
    /// </summary>
    internal sealed class CtTrayInfo
    {
        public long Id; // element id value
        public ElementId Eid;
        public double WidthFt;
        public double LenFt;
        public XYZ P0, P1, Mid;
    }

    /// <summary>
    /// Connection graph over cable trays, tray fittings, conduits and conduit fittings. Nodes are element connectors
    /// plus the riser and tap nodes added while building; links join the connectors of one element, bound connector
    /// pairs, ends that just touch, riser attachments and conduit taps onto trays.
    /// </summary>
    internal sealed class CtTrayGraph
    {
        // Conduit taps onto trays: free gap, search reach, penalty for the distance beyond the free gap, and the
        // cost factor of links between two conduit nodes.
        private const double CondTapGapFt = 1.0, CondTapMaxFt = 16.4, CondGapPenalty = 3.0, CondPenalty = 2.0;

        public readonly List<Node> Nodes = new List<Node>();

        public readonly Dictionary<long, CtTrayInfo> Trays = new Dictionary<long, CtTrayInfo>(); // by element id value
        public readonly Dictionary<long, List<int>> NodesOf = new Dictionary<long, List<int>>(); // by element id value
        public readonly HashSet<long> CondOwners = new HashSet<long>();

        // Conduit runs by element id value.
        public readonly Dictionary<long, CtTrayInfo> Conduits = new Dictionary<long, CtTrayInfo>();

        // Indices of the nodes owned by conduits and conduit fittings.
        public readonly List<int> CondNodeIdx = new List<int>();

        public Dictionary<string, int> ConnIdx = new Dictionary<string, int>();

        public int FittingCount, MatedLinks, NearLinks;

        public int ConduitCount, ConduitFittingCount, ConduitTaps;

        internal sealed class Node
        {
            public long Owner;
            public XYZ P;
            public List<int> To = new List<int>();
            public List<double> W = new List<double>();
        }

        private void Link(int a, int b, double w)
        {
            // A link between two conduit nodes costs double, so routes prefer the trays.
            if (CondOwners.Count > 0 && CondOwners.Contains(Nodes[a].Owner) && CondOwners.Contains(Nodes[b].Owner))
                w *= 2.0;
            Nodes[a].To.Add(b); Nodes[a].W.Add(w);
            Nodes[b].To.Add(a); Nodes[b].W.Add(w);
        }

        internal static CtTrayGraph Build(Document doc, double tolFt,
            System.Collections.Generic.IEnumerable<XYZ[]> panelBoxes = null, double panelReachFt = 0)
        {
            var g = new CtTrayGraph();

            var items = new List<Element>();
            items.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_CableTray).WhereElementIsNotElementType().ToElements());
            items.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_CableTrayFitting).WhereElementIsNotElementType().ToElements());

            // Conduits and conduit fittings are appended after the trays and remembered as conduit owners.
            var condIds = new HashSet<long>();
            try
            {
                foreach (var bic in new[] { BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting })
                    foreach (var e in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().ToElements())
                    { condIds.Add(Util.EidVal(e.Id)); items.Add(e); }
            }
            catch { }

            var ci = g.ConnIdx; var conns = new List<Connector>();
            foreach (Element e in items)
            {
                try
                {
                    ConnectorManager cm = null;
                    MEPCurve mc = e as MEPCurve;
                    if (mc != null) cm = mc.ConnectorManager;
                    else { FamilyInstance fi = e as FamilyInstance; if (fi != null && fi.MEPModel != null) cm = fi.MEPModel.ConnectorManager; }
                    if (cm == null) continue;

                    long oid = Util.EidVal(e.Id);
                    bool isCond = condIds.Contains(oid);
                    if (isCond) g.CondOwners.Add(oid);
                    var start = new List<int>();
                    foreach (Connector c in cm.Connectors)
                    {
                        if (c.ConnectorType == ConnectorType.Reference) continue;
                        // Key is owner id and connector id; a connector listed twice for one
                        // element yields one node.
                        string key = oid + ":" + c.Id;
                        if (!ci.ContainsKey(key))
                        {
                            // conns grows together with Nodes here, so conns[i] is the connector
                            // of node i. Nodes added later for risers and taps have no connector,
                            // and passes that read conns stay within this range.
                            g.Nodes.Add(new Node { Owner = oid, P = c.Origin });
                            conns.Add(c);
                            int ni = g.Nodes.Count - 1;
                            ci[key] = ni;
                            start.Add(ni);
                        }
                    }
                    if (start.Count == 0) continue;

                    g.NodesOf[oid] = start;
                    if (isCond) g.CondNodeIdx.AddRange(start);
                    for (int a = 0; a < start.Count; a++)
                        for (int b = a + 1; b < start.Count; b++)
                            g.Link(start[a], start[b], Math.Max(1e-3, g.Nodes[start[a]].P.DistanceTo(g.Nodes[start[b]].P)));

                    // a tray, or a conduit run, with two reachable ends
                    if (mc != null && start.Count >= 2)
                    {
                        var ti = new CtTrayInfo
                        {
                            Id = oid, Eid = e.Id,
                            P0 = g.Nodes[start[0]].P, P1 = g.Nodes[start[1]].P,
                        };
                        ti.Mid = (ti.P0 + ti.P1) * 0.5;
                        ti.LenFt = ti.P0.DistanceTo(ti.P1);
                        // Conduit runs are kept apart from Trays, so tray lookups, riser detection
                        // and taps never consider conduits.
                        if (isCond) { g.Conduits[oid] = ti; g.ConduitCount++; continue; }
                        double w = 0;
                        // When the Width property throws or is not positive, the tray width
                        // parameter is read instead; if that fails too, width stays 0.
                        try { w = mc.Width; } catch { }
                        if (w <= 0)
                        {
                            try
                            {
                                Parameter pw = e.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                                if (pw != null && pw.HasValue) w = pw.AsDouble();
                            }
                            catch { }
                        }
                        ti.WidthFt = w;
                        g.Trays[oid] = ti;
                    }
                    else if (isCond) g.ConduitFittingCount++;
                    else g.FittingCount++;
                }
                catch { }
            }

            // 1) real connection pairs: two members' connectors physically bound to each other (AllRefs)
            var mated = new bool[g.Nodes.Count];
            for (int i = 0; i < g.Nodes.Count; i++)
            {
                try
                {
                    foreach (Connector r in conns[i].AllRefs)
                    {
                        if (r == null || r.Owner == null) continue;
                        if (!ci.TryGetValue(Util.EidVal(r.Owner.Id) + ":" + r.Id, out int j) || j == i) continue;
                        if (g.Nodes[j].Owner == g.Nodes[i].Owner) continue;
                        mated[i] = true; mated[j] = true;
                        // A real connection costs almost nothing, so routes pass through bound
                        // pairs freely.
                        if (i < j) { g.Link(i, j, 1e-3); g.MatedLinks++; }
                    }
                }
                catch { }
            }

            // 2) unmated ends that merely touch, within tolerance: a sweep sorted by X, so not every pair is compared
            var order = Enumerable.Range(0, g.Nodes.Count).Where(i => !mated[i]).OrderBy(i => g.Nodes[i].P.X).ToList();
            for (int a = 0; a < order.Count; a++)
            {
                var na = g.Nodes[order[a]];
                for (int b = a + 1; b < order.Count; b++)
                {
                    var nb = g.Nodes[order[b]];
                    // The list is sorted by X, so once the X gap alone exceeds the tolerance no
                    // later node can be within it, and the inner loop stops.
                    if (nb.P.X - na.P.X > tolFt) break;
                    if (na.Owner == nb.Owner) continue;
                    double d = na.P.DistanceTo(nb.P);
                    if (d <= tolFt) { g.Link(order[a], order[b], Math.Max(1e-3, d)); g.NearLinks++; }
                }
            }

            // 3) vertical risers: every unmated node within a riser's plan radius and height range gets its own node
            //    on the riser axis at its height, and those nodes are chained with the riser's ends by height.
            try
            {
                // The tray values are copied, because new nodes are added while iterating and
                // NodesOf lists change.
                foreach (var up in g.Trays.Values.ToList())
                {
                    double dx = up.P1.X - up.P0.X, dy = up.P1.Y - up.P0.Y;
                    // Plan span above 0.5 ft means a sloped or horizontal run.
                    if (Math.Sqrt(dx * dx + dy * dy) > 0.5) continue;               // not vertical
                    if (Math.Abs(up.P1.Z - up.P0.Z) < 0.5) continue;               // too short to be a riser

                    if (!g.NodesOf.TryGetValue(up.Id, out var seed) || seed.Count < 2) continue;
                    double zLo = Math.Min(up.P0.Z, up.P1.Z), zHi = Math.Max(up.P0.Z, up.P1.Z);
                    // Plan reach of the riser is at least 0.5 ft plus tolerance. Example: width
                    // 1.0, tolFt 0.1 gives 1.1 ft.
                    double postR = Math.Max(up.WidthFt, 0.5) + tolFt;

                    var reg = new List<int>();
                    foreach (int ni in order)
                    {
                        var nd = g.Nodes[ni];
                        if (nd.Owner == up.Id) continue;

                        if (nd.P.Z < zLo - tolFt || nd.P.Z > zHi + tolFt) continue;

                        double adx = nd.P.X - up.P0.X, ady = nd.P.Y - up.P0.Y;
                        double dApex = Math.Sqrt(adx * adx + ady * ady);
                        if (dApex > postR) continue;

                        // A node this close to a riser end was already picked up by the near-link
                        // pass, so no extra riser node is made for it.
                        if (nd.P.DistanceTo(g.Nodes[seed[0]].P) <= tolFt || nd.P.DistanceTo(g.Nodes[seed[1]].P) <= tolFt)
                            continue;                                              // already at one of the riser's ends

                        // The new node's height is clamped to the riser's span, for a node up to
                        // tolFt above or below it. Example: riser from Z 10 to 20, node at Z 20.05
                        // with tolFt 0.1 gives apexZ 20.
                        double apexZ = Math.Max(zLo, Math.Min(zHi, nd.P.Z));
                        g.Nodes.Add(new Node
                        {
                            Owner = up.Id,
                            P = new XYZ(up.P0.X, up.P0.Y, apexZ),
                        });
                        int reg0 = g.Nodes.Count - 1;
                        g.Link(reg0, ni, Math.Max(1e-3, dApex));
                        reg.Add(reg0);
                        g.NodesOf[up.Id].Add(reg0);
                        g.NearLinks++;
                    }
                    if (reg.Count == 0) continue;

                    // Chain the new nodes and the riser's own ends by height.
                    var chain = new List<int>(reg); chain.Add(seed[0]); chain.Add(seed[1]);
                    chain = chain.OrderBy(q => g.Nodes[q].P.Z).ToList();
                    for (int ci2 = 0; ci2 + 1 < chain.Count; ci2++)
                        g.Link(chain[ci2], chain[ci2 + 1], Math.Max(1e-3, Math.Abs(g.Nodes[chain[ci2 + 1]].P.Z - g.Nodes[chain[ci2]].P.Z)));
                }
            }
            catch { /* registry is an optimisation; never cost the build */ }

            // Conduit taps: an unmated conduit end that touches no tray, is not connected and is not at a panel gets
            // a tap onto the nearest tray within reach; distance beyond the free gap is penalised.
            try
            {
                if (g.CondOwners.Count > 0 && g.Trays.Count > 0)
                {
                    var codrop = new Dictionary<long, List<int>>();
                    {
                        // Only the nodes present before riser nodes were added are scanned, since
                        // mated has that length; riser nodes are never tap candidates.
                        int mn = mated.Length;
                        for (int i = 0; i < mn; i++)
                        {
                            if (mated[i]) continue;
                            var nd = g.Nodes[i];
                            if (!g.CondOwners.Contains(nd.Owner)) continue;

                            bool touch = false;
                            foreach (int ti in nd.To)
                                if (g.Trays.ContainsKey(g.Nodes[ti].Owner)) { touch = true; break; }

                            // A connector bound to any element counts as served, even if no bound
                            // partner is in the graph.
                            if (!touch)
                                try { if (conns[i].IsConnected) touch = true; } catch { }

                            // a conduit end at a panel needs no tap
                            if (!touch && panelBoxes != null && AtPanelBox(nd.P, panelBoxes, panelReachFt)) touch = true;
                            if (touch) continue;

                            CtTrayInfo best = null; double bd = double.MaxValue;
                            foreach (var t in g.Trays.Values)
                            {
                                double dd = DistToSeg(nd.P, t.P0, t.P1);
                                // Search reach grows with tray width: half the width (at least
                                // 0.25 ft) plus 16.4 ft. Example: a 2 ft tray gives 17.4 ft.
                                if (dd < bd && dd <= Math.Max(t.WidthFt * 0.5, 0.25) + CondTapMaxFt)
                                { bd = dd; best = t; }
                            }
                            if (best == null) continue;

                            XYZ d = best.P1 - best.P0; double dl = d.DotProduct(d);
                            // The tap point is the conduit end projected onto the tray axis and
                            // clamped to its ends; a zero-length tray puts it at P0.
                            double tpar = dl < 1e-12 ? 0 : Math.Max(0.0, Math.Min(1.0, (nd.P - best.P0).DotProduct(d) / dl));

                            g.Nodes.Add(new Node { Owner = best.Id, P = best.P0 + d * tpar });
                            int apex = g.Nodes.Count - 1;
                            double cw = Math.Max(1e-3, bd);
                            // Distance up to half the width (at least 0.25) plus 1 ft costs its
                            // length; beyond that each extra foot costs 3. Example: 1 ft tray, gap
                            // 3 ft: free 1.5, cost 1.5 + 1.5 * 3 = 6.
                            double free = Math.Max(best.WidthFt * 0.5, 0.25) + CondTapGapFt;
                            if (bd > free) cw = free + (bd - free) * CondGapPenalty;
                            g.Link(apex, i, cw);
                            if (!codrop.TryGetValue(best.Id, out var dl2)) codrop[best.Id] = dl2 = new List<int>();
                            dl2.Add(apex);
                            // The tap node joins the tray's node list so the re-chain below can
                            // order it along the axis.
                            if (g.NodesOf.TryGetValue(best.Id, out var nds)) nds.Add(apex);
                            g.ConduitTaps++;
                        }
                    }

                    // Re-chain each tapped tray's nodes along its axis so the taps are reachable along the tray.
                    foreach (var (rid, drops) in codrop)
                    {
                        if (!g.NodesOf.TryGetValue(rid, out var nds2) || nds2.Count < 2) continue;
                        var tray = g.Trays[rid]; var d = tray.P1 - tray.P0; double dl = d.DotProduct(d);
                        // Zero-length trays have no axis to order along.
                        if (dl < 1e-12) continue;
                        // Nodes are ordered by their position along the axis, from 0 at P0 to 1 at
                        // P1. Neighbours get linked again even where a link already exists, which
                        // leaves parallel links of equal cost.
                        var chain = nds2.Distinct().OrderBy(q => (g.Nodes[q].P - tray.P0).DotProduct(d) / dl).ToList();
                        for (int ci2 = 0; ci2 + 1 < chain.Count; ci2++)
                            g.Link(chain[ci2], chain[ci2 + 1], Math.Max(1e-3, g.Nodes[chain[ci2]].P.DistanceTo(g.Nodes[chain[ci2 + 1]].P)));
                    }
                }
            }
            catch { /* same: registry/drops are an optimisation of the routing universe, never a build failure */ }
            return g;
        }

        // Conduit nodes whose connectors are bound to the connectors of the given instance.
        internal List<int> ConduitNodesTouching(FamilyInstance fi)
        {
            var outN = new List<int>();
            if (fi == null || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null) return outN;
            foreach (Connector mine in fi.MEPModel.ConnectorManager.Connectors)
            {
                if (mine.ConnectorType == ConnectorType.Reference) continue;
                try
                {
                    foreach (Connector r in mine.AllRefs)
                    {
                        if (r == null || r.Owner == null) continue;
                        long oid = Util.EidVal(r.Owner.Id);
                        if (!CondOwners.Contains(oid)) continue;
                        if (ConnIdx.TryGetValue(oid + ":" + r.Id, out int ni) && !outN.Contains(ni)) outN.Add(ni);
                    }
                }
                catch { }
            }
            return outN;
        }

        internal List<int> TrayNodesTouching(FamilyInstance fi)
        {
            var outN = new List<int>();
            if (fi == null || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null) return outN;
            foreach (Connector mine in fi.MEPModel.ConnectorManager.Connectors)
            {
                if (mine.ConnectorType == ConnectorType.Reference) continue;
                try
                {
                    foreach (Connector r in mine.AllRefs)
                    {
                        if (r == null || r.Owner == null) continue;
                        long oid = Util.EidVal(r.Owner.Id);
                        if (CondOwners.Contains(oid)) continue;
                        if (!NodesOf.ContainsKey(oid)) continue;
                        var cat = r.Owner.Category;
                        if (cat == null) continue;
                        long cv = Util.EidVal(cat.Id);
                        // Only owners in these two categories are taken, and conduit owners were
                        // already skipped above.
                        if (cv != -2008130L && cv != -2008126L) continue;
                        if (ConnIdx.TryGetValue(oid + ":" + r.Id, out int ni) && !outN.Contains(ni)) outN.Add(ni);
                    }
                }
                catch { }
            }
            return outN;
        }

        // The tray owning the node, or else a tray linked to any node of the node's owner; -1 when there is none.
        internal long TrayIdOfNode(int ni)
        {
            long oid = Nodes[ni].Owner;
            if (Trays.ContainsKey(oid)) return oid;
            if (!NodesOf.TryGetValue(oid, out var nodes)) return -1;
            foreach (int v in nodes)
                foreach (int w in Nodes[v].To)
                    if (Trays.ContainsKey(Nodes[w].Owner)) return Nodes[w].Owner;
            return -1;
        }

        // True when p lies within reachFt of any box given as (min, max).
        static bool AtPanelBox(XYZ p, System.Collections.Generic.IEnumerable<XYZ[]> boxes, double reachFt)
        {
            foreach (var b in boxes)
            {
                if (b == null || b.Length < 2) continue;
                // Per-axis distance outside the box, zero inside, so a point inside a box has
                // distance 0.
                double dx = Math.Max(Math.Max(b[0].X - p.X, 0), p.X - b[1].X);
                double dy = Math.Max(Math.Max(b[0].Y - p.Y, 0), p.Y - b[1].Y);
                double dz = Math.Max(Math.Max(b[0].Z - p.Z, 0), p.Z - b[1].Z);
                if (Math.Sqrt(dx * dx + dy * dy + dz * dz) <= reachFt) return true;
            }
            return false;
        }

        // True when the solved distances reach ANY node owned by a cable-tray element.
        internal bool ReachesTray(double[] dist)
        {
            if (dist == null) return false;
            for (int i = 0; i < Nodes.Count; i++)
                if (dist[i] != double.MaxValue && Trays.ContainsKey(Nodes[i].Owner)) return true;
            return false;
        }

        // Nodes of every conduit run within maxFt of p.
        internal List<int> ConduitNodesNear(XYZ p, double maxFt)
        {
            var outN = new List<int>();
            foreach (var t in Conduits.Values)
            {
                if (DistToSeg(p, t.P0, t.P1) > maxFt) continue;
                if (NodesOf.TryGetValue(t.Id, out var ns)) outN.AddRange(ns);
            }
            return outN;
        }

        internal void Dijkstra(List<KeyValuePair<int, double>> starts, out double[] dist, out int[] prev)
        {
            int n = Nodes.Count;
            dist = new double[n]; prev = new int[n];
            for (int i = 0; i < n; i++) { dist[i] = double.MaxValue; prev[i] = -1; }

            var pq = new SortedSet<Tuple<double, int>>();
            // Several starts may name the same node with different offsets; only the lowest offset
            // is kept.
            foreach (var s in starts) if (s.Value < dist[s.Key]) { dist[s.Key] = s.Value; pq.Add(Tuple.Create(s.Value, s.Key)); }
            while (pq.Count > 0)
            {
                var top = pq.Min; pq.Remove(top);
                int u = top.Item2;
                // A stale queue entry left from before a shorter distance was found; skipping it
                // keeps each node settled only at its final distance.
                if (top.Item1 > dist[u]) continue;
                var nu = Nodes[u];
                for (int k = 0; k < nu.To.Count; k++)
                {
                    int v = nu.To[k];
                    double nd = dist[u] + nu.W[k];
                    if (nd < dist[v])
                    {
                        // The set is keyed by (distance, node), so the old entry must be removed
                        // with exactly its old distance before the new one is added.
                        if (dist[v] != double.MaxValue) pq.Remove(Tuple.Create(dist[v], v));
                        dist[v] = nd; prev[v] = u; pq.Add(Tuple.Create(nd, v));
                    }
                }
            }
        }

        private static double DistToSeg(XYZ p, XYZ a, XYZ b)
        {
            XYZ d = b - a; double dl = d.DotProduct(d);
            double t = dl < 1e-12 ? 0.0 : Math.Max(0.0, Math.Min(1.0, (p - a).DotProduct(d) / dl));
            return p.DistanceTo(a + d * t);
        }

        internal long Nearest(XYZ p, double maxFt, out double dist)
        {
            long best = -1; dist = double.MaxValue;
            foreach (var ti in Trays.Values) { double d = DistToSeg(p, ti.P0, ti.P1); if (d < dist) { dist = d; best = ti.Id; } }
            // With no trays best stays -1 and dist stays double.MaxValue.
            return dist <= maxFt ? best : -1;
        }

        /// <summary>
        /// Nearest vertical tray (riser) to a box, measured in plan, among the risers whose height range overlaps
        /// the box's with 1 ft slack. A tray counts as vertical when its plan span is at most 0.5 ft and its height
        /// at least 0.5 ft. Returns -1 when the nearest one is farther than padFt.
        /// </summary>
        internal long NearestRiser(XYZ bmin, XYZ bmax, double padFt, out double dist)
        {
            long best = -1; dist = double.MaxValue;
            foreach (var ti in Trays.Values)
            {
                double dx = ti.P1.X - ti.P0.X, dy = ti.P1.Y - ti.P0.Y, dz = Math.Abs(ti.P1.Z - ti.P0.Z);
                if (Math.Sqrt(dx * dx + dy * dy) > 0.5) continue;
                if (dz < 0.5) continue;
                double zLo = Math.Min(ti.P0.Z, ti.P1.Z);
                // Riser and box height ranges must overlap with 1 ft slack on each side.
                if (Math.Max(ti.P0.Z, ti.P1.Z) < bmin.Z - 1.0 || zLo > bmax.Z + 1.0) continue;
                // Plan distance is from the riser's P0 to the box, zero when P0 lies over the box.
                double rx = Math.Max(Math.Max(bmin.X - ti.P0.X, 0), ti.P0.X - bmax.X);
                double ry = Math.Max(Math.Max(bmin.Y - ti.P0.Y, 0), ti.P0.Y - bmax.Y);
                double pd = Math.Sqrt(rx * rx + ry * ry);
                if (pd < dist) { dist = pd; best = ti.Id; }
            }
            return dist <= padFt ? best : -1;
        }
    }

    /// <summary>
    /// One connection suggestion as it sits on the plan: the component it explains, and the two points a line is drawn
    /// between - the component's real location, and where the tray network actually reaches for it.
    /// </summary>
    internal sealed class CtDrawnItem
    {
        public CtSuggestion S;
        public XYZ SrcPos, DestPos;

        public double ConduitFt;
        public System.Collections.Generic.List<long> Trays = new System.Collections.Generic.List<long>();
        public System.Collections.Generic.Dictionary<long, XYZ> Dir = new System.Collections.Generic.Dictionary<long, XYZ>();
        public List<long> Conduits = new List<long>();
    }

    internal sealed class CtDrawnAnalysis
    {
        public CtTrayGraph Graph;
        public System.Collections.Generic.List<CtDrawnItem> Items = new System.Collections.Generic.List<CtDrawnItem>();
        public System.Collections.Generic.List<string> Skipped = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> DupNotes = new System.Collections.Generic.List<string>();
    }

    public class CtTrayPickFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Only cable tray runs can be picked; tray fittings are in another category.
            try { return elem != null && elem.Category != null && Util.EidVal(elem.Category.Id) == (long)BuiltInCategory.OST_CableTray; }
            catch { return false; }
        }
        public bool AllowReference(Reference r, XYZ pt) { return false; }
    }

    /// <summary>
    /// Allows electrical equipment only.
    /// </summary>
    public class CtPanelPickFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            try { return elem != null && elem.Category != null && Util.EidVal(elem.Category.Id) == -2001040L; }
            catch { return false; }
        }
        public bool AllowReference(Reference r, XYZ pt) { return false; }
    }

    /// <summary>
    /// Allows linked models and electrical, mechanical and specialty equipment, except the Skip element.
    /// </summary>
    public class CtEquipPickFilter : ISelectionFilter
    {
        // Element that may not be picked.
        public ElementId Skip = ElementId.InvalidElementId;
        public bool AllowElement(Element elem)
        {
            try
            {
                if (elem == null || elem.Id == Skip) return false;
                if (elem is RevitLinkInstance) return true;
                if (elem.Category == null) return false;
                long c = Util.EidVal(elem.Category.Id);
                return c == -2001040L || c == -2001140L || c == -2001350L;
            }
            catch { return false; }
        }
        public bool AllowReference(Reference r, XYZ pt) { return false; }
    }

    public class CtAnyModelPickFilter : ISelectionFilter
    {
        // Element that may not be picked.
        public ElementId Skip = ElementId.InvalidElementId;
        public bool AllowElement(Element elem)
        {
            try
            {
                if (elem == null || elem.Id == Skip) return false;
                // Only model elements with a bounding box in the model can be picked.
                return elem.Category != null
                    && elem.Category.CategoryType == CategoryType.Model
                    && elem.get_BoundingBox(null) != null;
            }
            catch { return false; }
        }
        public bool AllowReference(Reference r, XYZ pt) { return false; }
    }
}
