/*
 * Holds the plan-view geometry helpers and single-route helpers used to draw cable tray networks.
 * A network is a shared `nodes` list plus index pairs into it. `SplitAtJunctions` adds crossing
 * nodes and splits segments at every node lying on them. `RiseOverCrossings` lifts one run of each
 * straight four-way junction over the other, and `MergeCollinear` removes pass-through nodes. The
 * first two append to `nodes` and the last never shrinks it, so earlier indices stay valid.
 * `RoutePts`, `RoutePtsAtZ` and `RoutePtsAtZPick` build orthogonal polylines between end points
 * found by `EndPt` and `EndPtAtZ`, `Join` links two connectors with a fitting, and `PreSel` turns
 * the current selection into preset picks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    public partial class DrawCableTrayCommand : IExternalCommand
    {
        /// <summary>
        /// Returns a new edge list, comparing in plan only (X and Y). Proper crossings between
        /// segments with no shared end become new nodes appended to `nodes`, and every segment is
        /// cut at each node lying within `SnapFt` of its interior. Self-loops and repeated
        /// undirected edges are dropped. An empty `pairs` is returned as the same list object.
        /// </summary>
        private static List<int[]> SplitAtJunctions(List<XYZ> nodes, List<int[]> pairs)
        {
            int count = pairs.Count;
            if (count == 0)
                return pairs;

            double totalLen = 0.0;
            foreach (int[] pr in pairs)
                totalLen += nodes[pr[0]].DistanceTo(nodes[pr[1]]);

            // Cell size is 1.5 times the mean segment length, never below 2 ft. For example, 10
            // segments totalling 40 ft give cs = 6, while 10 segments totalling 5 ft give 0.75,
            // which is clamped to 2.
            double cs = Math.Max(2.0, 1.5 * totalLen / count);
            Func<double, int> cell = v => (int)Math.Floor(v / cs);

            int[] minX = new int[count];
            int[] maxX = new int[count];
            int[] minY = new int[count];
            int[] maxY = new int[count];
            bool[] wide = new bool[count];
            List<int> wideSegs = new List<int>();
            Dictionary<long, List<int>> segGrid = new Dictionary<long, List<int>>();

            for (int s = 0; s < count; s++)
            {
                XYZ p0 = nodes[pairs[s][0]];
                XYZ p1 = nodes[pairs[s][1]];
                // Cell ranges are padded by `SnapFt` so that nodes within snap distance of a
                // segment, including beyond its ends, fall in cells the segment covers.
                minX[s] = cell(Math.Min(p0.X, p1.X) - SnapFt);
                maxX[s] = cell(Math.Max(p0.X, p1.X) + SnapFt);
                minY[s] = cell(Math.Min(p0.Y, p1.Y) - SnapFt);
                maxY[s] = cell(Math.Max(p0.Y, p1.Y) + SnapFt);

                // A segment spanning more than 2500 cells (for example 51 by 50) is kept out of
                // the grid and marked wide, and is then tested against everything. The long cast
                // keeps the area product from overflowing on huge spans.
                if ((long)(maxX[s] - minX[s] + 1) * (maxY[s] - minY[s] + 1) > 2500L)
                {
                    wide[s] = true;
                    wideSegs.Add(s);
                    continue;
                }

                for (int cx = minX[s]; cx <= maxX[s]; cx++)
                {
                    for (int cy = minY[s]; cy <= maxY[s]; cy++)
                    {
                        long key = CellKey(cx, cy);
                        List<int> bucket;
                        if (!segGrid.TryGetValue(key, out bucket))
                        {
                            bucket = new List<int>();
                            segGrid[key] = bucket;
                        }
                        bucket.Add(s);
                    }
                }
            }

            // Crossing points between segments that share no end node
            List<XYZ> crossings = new List<XYZ>();
            HashSet<int> candidates = new HashSet<int>();
            // Each unordered pair is tested once because only candidates with a higher index than
            // s are kept. A wide s takes every later segment, and a non-wide s takes those sharing
            // its cells plus all wide ones, since wide segments are absent from `segGrid`.
            for (int s = 0; s < count; s++)
            {
                candidates.Clear();
                if (wide[s])
                {
                    for (int o = s + 1; o < count; o++)
                        candidates.Add(o);
                }
                else
                {
                    for (int cx = minX[s]; cx <= maxX[s]; cx++)
                    {
                        for (int cy = minY[s]; cy <= maxY[s]; cy++)
                        {
                            List<int> bucket;
                            if (!segGrid.TryGetValue(CellKey(cx, cy), out bucket))
                                continue;
                            foreach (int o in bucket)
                            {
                                if (o > s)
                                    candidates.Add(o);
                            }
                        }
                    }
                    foreach (int o in wideSegs)
                    {
                        if (o > s)
                            candidates.Add(o);
                    }
                }

                if (candidates.Count == 0)
                    continue;

                XYZ a0 = nodes[pairs[s][0]];
                XYZ a1 = nodes[pairs[s][1]];
                double adx = a1.X - a0.X;
                double ady = a1.Y - a0.Y;
                double aLen = Math.Sqrt(adx * adx + ady * ady);

                foreach (int o in candidates)
                {
                    // Segments that share an end node already meet at that node, so they are never
                    // treated as crossing.
                    if (pairs[s][0] == pairs[o][0] || pairs[s][0] == pairs[o][1] ||
                        pairs[s][1] == pairs[o][0] || pairs[s][1] == pairs[o][1])
                        continue;

                    XYZ b0 = nodes[pairs[o][0]];
                    XYZ b1 = nodes[pairs[o][1]];
                    double bdx = b1.X - b0.X;
                    double bdy = b1.Y - b0.Y;
                    double bLen = Math.Sqrt(bdx * bdx + bdy * bdy);
                    // `denom` is the 2D cross product of the two directions. Compared with the
                    // length product, it is the sine of the angle between them, so near-parallel,
                    // collinear or zero-length segments are skipped here.
                    double denom = adx * bdy - ady * bdx;
                    if (Math.Abs(denom) <= 1e-06 * aLen * bLen)
                        continue;

                    double ox = b0.X - a0.X;
                    double oy = b0.Y - a0.Y;
                    // `ta` and `tb` locate the intersection along a and b, and the open interval
                    // rejects touching at ends. Example: a from (0,0) to (2,0) and b from (1,-1)
                    // to (1,1) give denom 4, ta 0.5 and tb 0.5, so the hit is (1,0).
                    double ta = (ox * bdy - oy * bdx) / denom;
                    double tb = (ox * ady - oy * adx) / denom;
                    if (ta <= 0.0 || ta >= 1.0 || tb <= 0.0 || tb >= 1.0)
                        continue;

                    // The crossing takes a0's Z, because intersection is judged in plan and height
                    // differences between the two segments are ignored.
                    XYZ hit = new XYZ(a0.X + ta * adx, a0.Y + ta * ady, a0.Z);
                    // A hit within `SnapFt` of any end is left for the splitting pass below, which
                    // attaches that existing end node instead.
                    if (hit.DistanceTo(a0) <= SnapFt || hit.DistanceTo(a1) <= SnapFt ||
                        hit.DistanceTo(b0) <= SnapFt || hit.DistanceTo(b1) <= SnapFt)
                        continue;

                    crossings.Add(hit);
                }
            }

            // Every node, original or added, sits in exactly one cell of this grid, keyed with the
            // same cell size as the segment grid.
            Dictionary<long, List<int>> nodeGrid = new Dictionary<long, List<int>>();
            Action<int> addNode = ni =>
            {
                long key = CellKey(cell(nodes[ni].X), cell(nodes[ni].Y));
                List<int> bucket;
                if (!nodeGrid.TryGetValue(key, out bucket))
                {
                    bucket = new List<int>();
                    nodeGrid[key] = bucket;
                }
                bucket.Add(ni);
            };
            for (int ni = 0; ni < nodes.Count; ni++)
                addNode(ni);

            // A crossing becomes a node only if no node, including crossings added just before,
            // lies within `SnapFt`. Only the 3 by 3 cells around it are searched, so several
            // segments crossing at one point yield a single node.
            foreach (XYZ pt in crossings)
            {
                bool near = false;
                int cx = cell(pt.X);
                int cy = cell(pt.Y);
                for (int dx = -1; dx <= 1 && !near; dx++)
                {
                    for (int dy = -1; dy <= 1 && !near; dy++)
                    {
                        List<int> bucket;
                        if (!nodeGrid.TryGetValue(CellKey(cx + dx, cy + dy), out bucket))
                            continue;
                        foreach (int ni in bucket)
                        {
                            if (nodes[ni].DistanceTo(pt) <= SnapFt)
                            {
                                near = true;
                                break;
                            }
                        }
                    }
                }
                if (!near)
                {
                    nodes.Add(pt);
                    addNode(nodes.Count - 1);
                }
            }

            List<int[]> res = new List<int[]>();
            HashSet<long> keys = new HashSet<long>();
            // Undirected edge key: the smaller index goes in the upper 32 bits and the larger in
            // the lower, so (5,3) and (3,5) give the same key and only the first orientation is
            // kept.
            Action<int, int> addEdge = (p0, p1) =>
            {
                if (p0 == p1)
                    return;
                long key = (long)Math.Min(p0, p1) << 32 | (uint)Math.Max(p0, p1);
                if (keys.Add(key))
                    res.Add(new int[] { p0, p1 });
            };

            double snapSq = SnapFt * SnapFt;
            List<int> nearNodes = new List<int>();
            // For each original segment, nodes whose projection falls strictly inside it and
            // within `SnapFt` perpendicular distance are collected and chained in order. Crossing
            // nodes added above are found because they were put into `nodeGrid`.
            for (int s = 0; s < count; s++)
            {
                int[] pr = pairs[s];
                XYZ p0 = nodes[pr[0]];
                XYZ p1 = nodes[pr[1]];
                double dx = p1.X - p0.X;
                double dy = p1.Y - p0.Y;
                double lenSq = dx * dx + dy * dy;
                List<KeyValuePair<double, int>> onSeg = new List<KeyValuePair<double, int>>();

                // A zero-length segment skips the search, so it yields only its own edge, or none
                // when both ends are the same index.
                if (lenSq > 1e-12)
                {
                    nearNodes.Clear();
                    if (wide[s])
                    {
                        for (int ni = 0; ni < nodes.Count; ni++)
                            nearNodes.Add(ni);
                    }
                    else
                    {
                        for (int cx = minX[s]; cx <= maxX[s]; cx++)
                        {
                            for (int cy = minY[s]; cy <= maxY[s]; cy++)
                            {
                                List<int> bucket;
                                if (nodeGrid.TryGetValue(CellKey(cx, cy), out bucket))
                                    nearNodes.AddRange(bucket);
                            }
                        }
                    }

                    foreach (int ni in nearNodes)
                    {
                        if (ni == pr[0] || ni == pr[1])
                            continue;
                        XYZ q = nodes[ni];
                        double t = ((q.X - p0.X) * dx + (q.Y - p0.Y) * dy) / lenSq;
                        if (t <= 0.0 || t >= 1.0)
                            continue;
                        double ex = p0.X + t * dx - q.X;
                        double ey = p0.Y + t * dy - q.Y;
                        if (ex * ex + ey * ey > snapSq)
                            continue;
                        onSeg.Add(new KeyValuePair<double, int>(t, ni));
                    }
                }

                // Sorting by t chains the cut points from pr[0] to pr[1]. For example, node 8 at t
                // 0.3 and node 9 at t 0.7 give the edges (pr[0],8), (8,9) and (9,pr[1]).
                onSeg.Sort((x, y) => x.Key.CompareTo(y.Key));

                int prev = pr[0];
                foreach (KeyValuePair<double, int> kv in onSeg)
                {
                    addEdge(prev, kv.Value);
                    prev = kv.Value;
                }
                addEdge(prev, pr[1]);
            }

            return res;
        }

        /// <summary>
        /// True when u and v leave pn in nearly opposite plan directions: a cosine below -0.999
        /// means within about 2.6 degrees of straight. A leg of near-zero length returns false.
        /// </summary>
        private static bool StraightThrough(XYZ pn, XYZ u, XYZ v)
        {
            double ux = u.X - pn.X;
            double uy = u.Y - pn.Y;
            double vx = v.X - pn.X;
            double vy = v.Y - pn.Y;
            double uLen = Math.Sqrt(ux * ux + uy * uy);
            double vLen = Math.Sqrt(vx * vx + vy * vy);
            if (uLen < 1e-09 || vLen < 1e-09)
                return false;
            return (ux * vx + uy * vy) / (uLen * vLen) < -0.999;
        }

        /// <summary>
        /// At each node with exactly four neighbours forming two straight runs, one run is replaced
        /// by the detour n0, lowP, highP, highQ, lowQ, n1. The detour climbs `dzFt` over a
        /// horizontal `run` on each side and crosses above the hub, while the other run stays on
        /// the hub. Four nodes are appended to `nodes` per detour. The result lists each adjacency
        /// edge once, smaller index first.
        /// </summary>
        private static List<int[]> RiseOverCrossings(List<XYZ> nodes, List<int[]> pairs, double dzFt, double dFt, double roomFt, double slopeTan)
        {
            Dictionary<int, HashSet<int>> adj = new Dictionary<int, HashSet<int>>();
            Action<int, int> link = (p0, q0) =>
            {
                HashSet<int> set;
                if (!adj.TryGetValue(p0, out set))
                {
                    set = new HashSet<int>();
                    adj[p0] = set;
                }
                set.Add(q0);
                if (!adj.TryGetValue(q0, out set))
                {
                    set = new HashSet<int>();
                    adj[q0] = set;
                }
                set.Add(p0);
            };
            Action<int, int> unlink = (p0, q0) =>
            {
                HashSet<int> set;
                if (adj.TryGetValue(p0, out set))
                    set.Remove(q0);
                if (adj.TryGetValue(q0, out set))
                    set.Remove(p0);
            };

            foreach (int[] pr in pairs)
                link(pr[0], pr[1]);

            // The key list is a snapshot, so nodes added during the loop are never visited as
            // hubs. The degree is read again because an earlier detour may have changed a later
            // hub.
            foreach (int h in adj.Keys.ToList())
            {
                HashSet<int> nbSet;
                if (!adj.TryGetValue(h, out nbSet) || nbSet.Count != 4)
                    continue;

                List<int> nb = nbSet.ToList();
                XYZ pn = nodes[h];
                int[] runA = null;
                int[] runB = null;

                // `nb[0]` is paired with each other neighbour in turn, and the remaining two must
                // also pass `StraightThrough`. Together these cover all three ways to split four
                // neighbours into two runs, whatever order the set yields.
                for (int k = 1; k < 4 && runA == null; k++)
                {
                    if (!StraightThrough(pn, nodes[nb[0]], nodes[nb[k]]))
                        continue;
                    int kk = k;
                    List<int> rest = Enumerable.Range(1, 3).Where(x => x != kk).ToList();
                    if (StraightThrough(pn, nodes[nb[rest[0]]], nodes[nb[rest[1]]]))
                    {
                        runA = new int[] { nb[0], nb[k] };
                        runB = new int[] { nb[rest[0]], nb[rest[1]] };
                    }
                }

                if (runA == null)
                    continue;

                // The run holding the highest neighbour index is lifted, so the choice depends
                // only on indices, not on set order.
                int[] riser = Math.Max(runA[0], runA[1]) > Math.Max(runB[0], runB[1]) ? runA : runB;
                int n0 = riser[0];
                int n1 = riser[1];
                XYZ p = nodes[n0];
                XYZ q = nodes[n1];
                double lenP = Math.Sqrt((p.X - pn.X) * (p.X - pn.X) + (p.Y - pn.Y) * (p.Y - pn.Y));
                double lenQ = Math.Sqrt((q.X - pn.X) * (q.X - pn.X) + (q.Y - pn.Y) * (q.Y - pn.Y));
                // `run` is the horizontal length for the climb, `Math.Abs(dzFt)` / `slopeTan`.
                // With dz 1, `slopeTan` 0.5, `dFt` 1.5 and `roomFt` 1, both legs must reach 4.5 ft
                // from the hub, or the junction is left flat.
                double run = Math.Abs(dzFt) / slopeTan;
                if (lenP < dFt + run + roomFt || lenQ < dFt + run + roomFt)
                    continue;

                // `along` returns the point `dist` feet from pn toward `to` in plan, at the hub's
                // Z plus `dz`, so the detour heights follow the hub rather than n0 or n1.
                Func<XYZ, double, double, double, XYZ> along = (to, len, dist, dz) =>
                    new XYZ(pn.X + (to.X - pn.X) / len * dist, pn.Y + (to.Y - pn.Y) / len * dist, pn.Z + dz);

                // lowP sits at `dFt` + `run` at hub height and highP at `dFt`, raised by `dzFt`,
                // so the climb spans exactly `run` between them. The same layout is mirrored on
                // the q side.
                nodes.Add(along(p, lenP, dFt + run, 0.0));
                int lowP = nodes.Count - 1;
                nodes.Add(along(p, lenP, dFt, dzFt));
                int highP = nodes.Count - 1;
                nodes.Add(along(q, lenQ, dFt, dzFt));
                int highQ = nodes.Count - 1;
                nodes.Add(along(q, lenQ, dFt + run, 0.0));
                int lowQ = nodes.Count - 1;

                // The hub loses only the lifted run's neighbours and keeps the other run at degree
                // 2.
                unlink(h, n0);
                unlink(h, n1);
                link(n0, lowP);
                link(lowP, highP);
                link(highP, highQ);
                link(highQ, lowQ);
                link(lowQ, n1);
            }

            List<int[]> res = new List<int[]>();
            foreach (KeyValuePair<int, HashSet<int>> kv in adj)
            {
                foreach (int o in kv.Value)
                {
                    if (kv.Key < o)
                        res.Add(new int[] { kv.Key, o });
                }
            }
            return res;
        }

        /// <summary>
        /// Removes a node with exactly two neighbours when it lies strictly between them, within 2
        /// mm of their line in plan and within 2 mm of the height interpolated there. It is
        /// replaced by a direct edge, and the merge is skipped if that edge already exists. `nodes`
        /// is left as is: removed nodes are simply no longer referenced. A merge leaves the degrees
        /// of j and k unchanged, so a neighbour visited later can merge against the new edge.
        /// </summary>
        private static List<int[]> MergeCollinear(List<XYZ> nodes, List<int[]> pairs)
        {
            Dictionary<int, HashSet<int>> adj = new Dictionary<int, HashSet<int>>();
            foreach (int[] pr in pairs)
            {
                HashSet<int> set;
                if (!adj.TryGetValue(pr[0], out set))
                {
                    set = new HashSet<int>();
                    adj[pr[0]] = set;
                }
                set.Add(pr[1]);
                if (!adj.TryGetValue(pr[1], out set))
                {
                    set = new HashSet<int>();
                    adj[pr[1]] = set;
                }
                set.Add(pr[0]);
            }

            // 2 mm tolerance, squared, in feet
            double tolSq = 4.3055641666838885e-05;
            foreach (int h in adj.Keys.ToList())
            {
                HashSet<int> nbSet;
                if (!adj.TryGetValue(h, out nbSet) || nbSet.Count != 2)
                    continue;

                List<int> nb = nbSet.ToList();
                int j = nb[0];
                int k = nb[1];
                XYZ mid = nodes[h];
                XYZ p0 = nodes[j];
                XYZ p1 = nodes[k];
                double dx = p1.X - p0.X;
                double dy = p1.Y - p0.Y;
                double lenSq = dx * dx + dy * dy;
                if (lenSq < 1e-12)
                    continue;

                double t = ((mid.X - p0.X) * dx + (mid.Y - p0.Y) * dy) / lenSq;
                if (t <= 0.0 || t >= 1.0)
                    continue;

                double ex = p0.X + t * dx - mid.X;
                double ey = p0.Y + t * dy - mid.Y;
                if (ex * ex + ey * ey > tolSq)
                    continue;
                // The same 2 mm, in feet, bounds the vertical gap between the node and the
                // neighbours' line at parameter t.
                if (Math.Abs(p0.Z + t * (p1.Z - p0.Z) - mid.Z) > 0.006561679790026247)
                    continue;
                if (adj[j].Contains(k))
                    continue;

                adj[j].Remove(h);
                adj[j].Add(k);
                adj[k].Remove(h);
                adj[k].Add(j);
                adj.Remove(h);
            }

            List<int[]> res = new List<int[]>();
            foreach (KeyValuePair<int, HashSet<int>> kv in adj)
            {
                foreach (int o in kv.Value)
                {
                    if (kv.Key < o)
                        res.Add(new int[] { kv.Key, o });
                }
            }
            return res;
        }

        /// <summary>
        /// Compares the category id read through `Util.EidVal` with the two categories, and treats
        /// any exception as not a tray.
        /// </summary>
        private static bool IsTrayElem(Element e)
        {
            try
            {
                if (e == null || e.Category == null)
                    return false;
                long catId = Util.EidVal(e.Category.Id);
                // cable tray, cable tray fitting
                return catId == -2008130L || catId == -2008126L;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps connectors that report no connection, and counts a connector whose `IsConnected`
        /// throws as free.
        /// </summary>
        private static List<Connector> FreeConns(Element el)
        {
            return Util.GetConnectors(el).Where(c =>
            {
                try
                {
                    return !c.IsConnected;
                }
                catch
                {
                    return true;
                }
            }).ToList();
        }

        /// <summary>
        /// Returns the free connector chosen by `Util.NearestConn` for `pt`, or null when the
        /// element has no free connector.
        /// </summary>
        internal static Connector NearestFree(Element el, XYZ pt)
        {
            List<Connector> free = FreeConns(el);
            if (free.Count == 0)
                return null;
            return Util.NearestConn(free, pt).Item1;
        }

        /// <summary>
        /// For tray elements it gives the nearest free connector and its origin. For anything else
        /// `conn` stays null and `pt` comes from `Util.NearestSurfacePt`. Callers can tell a
        /// non-tray end by the null connector, and false means no point was found.
        /// </summary>
        private static bool EndPt(Element el, XYZ toward, out Connector conn, out XYZ pt)
        {
            conn = null;
            pt = null;
            if (IsTrayElem(el))
            {
                conn = NearestFree(el, toward);
                if (conn == null)
                    return false;
                pt = conn.Origin;
                return true;
            }
            pt = Util.NearestSurfacePt(el, toward);
            return pt != null;
        }

        /// <summary>
        /// Returns null when the ends are under 10 mm apart (304.8 mm per foot). Any mode but
        /// "straight" adds a plan corner at from.Z: "vh" changes Y first and other modes change X
        /// first. With a height change of at least `MinSegMm`, the path runs at from.Z to the point
        /// above `to` and ends with a vertical drop. For example, (0,0,0) to (3,4,1) in "vh" gives
        /// (0,4,0), then (3,4,0), then `to`. Points closer than `MinSegMm` to their neighbour are
        /// left out.
        /// </summary>
        private static List<XYZ> RoutePts(XYZ from, XYZ to, string mode)
        {
            if (from.DistanceTo(to) * 304.8 < 10.0)
                return null;

            List<XYZ> pts = new List<XYZ> { from };
            if (mode != "straight")
            {
                XYZ corner = mode == "vh" ? new XYZ(from.X, to.Y, from.Z) : new XYZ(to.X, from.Y, from.Z);
                if (Math.Abs(to.Z - from.Z) * 304.8 >= MinSegMm)
                {
                    XYZ above = new XYZ(to.X, to.Y, from.Z);
                    if (corner.DistanceTo(from) * 304.8 >= MinSegMm)
                        pts.Add(corner);
                    if (above.DistanceTo(corner) * 304.8 >= MinSegMm)
                        pts.Add(above);
                }
                else if (corner.DistanceTo(from) * 304.8 >= MinSegMm && corner.DistanceTo(to) * 304.8 >= MinSegMm)
                {
                    pts.Add(corner);
                }
            }
            pts.Add(to);
            return pts;
        }

        /// <summary>
        /// Tray elements defer to `EndPt`, whatever `z` is. For other elements with no bounding box
        /// it returns `Util.BBoxCenter` with a null connector.
        /// </summary>
        private static bool EndPtAtZ(Element el, XYZ toward, double z, out Connector conn, out XYZ pt)
        {
            conn = null;
            pt = null;
            if (IsTrayElem(el))
                return EndPt(el, toward, out conn, out pt);

            BoundingBoxXYZ bb = el.get_BoundingBox(null);
            if (bb == null)
            {
                pt = Util.BBoxCenter(el);
                return true;
            }

            // If `z` is at least `MinSegMm` above the box top, the point is the top centre. If it
            // is that far below the bottom, the point is the bottom centre, since ptZ clamps to
            // the minimum Z. Otherwise `toward` is clamped into the box in plan and `z` is clamped
            // to the box height.
            bool above = (z - bb.Max.Z) * 304.8 >= MinSegMm;
            double ptZ = above ? bb.Max.Z : Math.Max(bb.Min.Z, Math.Min(bb.Max.Z, z));
            if (above || (bb.Min.Z - z) * 304.8 >= MinSegMm)
            {
                pt = new XYZ((bb.Min.X + bb.Max.X) / 2.0, (bb.Min.Y + bb.Max.Y) / 2.0, ptZ);
            }
            else
            {
                pt = new XYZ(Math.Max(bb.Min.X, Math.Min(bb.Max.X, toward.X)),
                             Math.Max(bb.Min.Y, Math.Min(bb.Max.Y, toward.Y)),
                             ptZ);
            }
            return true;
        }

        /// <summary>
        /// Builds a path that goes vertically from ptA to height `z`, runs in plan at `z` with at
        /// most one corner, then goes vertically to ptB. A non-connector end within `MinSegMm` of
        /// `z` is first moved to `z`, which avoids a stub riser, while connector ends keep their
        /// exact position.
        /// </summary>
        private static List<XYZ> RoutePtsAtZ(XYZ ptA, Connector cA, XYZ ptB, Connector cB, double z, string mode)
        {
            if (cA == null && Math.Abs(ptA.Z - z) * 304.8 < MinSegMm)
                ptA = new XYZ(ptA.X, ptA.Y, z);
            if (cB == null && Math.Abs(ptB.Z - z) * 304.8 < MinSegMm)
                ptB = new XYZ(ptB.X, ptB.Y, z);

            XYZ startAtZ = new XYZ(ptA.X, ptA.Y, z);
            XYZ endAtZ = new XYZ(ptB.X, ptB.Y, z);
            List<XYZ> pts = new List<XYZ> { ptA };
            if (startAtZ.DistanceTo(ptA) * 304.8 >= MinSegMm)
                pts.Add(startAtZ);

            if (mode != "straight")
            {
                XYZ corner = mode == "vh" ? new XYZ(startAtZ.X, endAtZ.Y, z) : new XYZ(endAtZ.X, startAtZ.Y, z);
                if (corner.DistanceTo(startAtZ) * 304.8 >= MinSegMm && corner.DistanceTo(endAtZ) * 304.8 >= MinSegMm)
                    pts.Add(corner);
            }

            if (endAtZ.DistanceTo(ptB) * 304.8 >= MinSegMm)
                pts.Add(endAtZ);
            pts.Add(ptB);

            // Any point within 10 mm of the last kept point is dropped. If that point is the final
            // one, it replaces the last kept point so the route still ends at ptB. For example, A,
            // A2 and B, with A2 5 mm from B, give A and B. When only the start would remain, null
            // is returned.
            List<XYZ> clean = new List<XYZ>();
            for (int i = 0; i < pts.Count; i++)
            {
                if (clean.Count > 0 && clean[clean.Count - 1].DistanceTo(pts[i]) * 304.8 < 10.0)
                {
                    if (i == pts.Count - 1 && clean.Count > 1)
                        clean[clean.Count - 1] = pts[i];
                }
                else
                {
                    clean.Add(pts[i]);
                }
            }
            if (clean.Count < 2)
                return null;
            return clean;
        }

        /// <summary>
        /// Here the pick replaces the mode. If the pick is farther from the start in X than in Y,
        /// the path runs along X to pick.X, crosses in Y there, then continues to the end;
        /// otherwise the same happens with the axes swapped. For example, start (0,0), end (10,4)
        /// and pick (5,1) give (5,0), (5,4), (10,4). Each corner is kept only if it is at least
        /// `MinSegMm` from the previous point and from `endAtZ`.
        /// </summary>
        private static List<XYZ> RoutePtsAtZPick(XYZ ptA, Connector cA, XYZ ptB, Connector cB, double z, XYZ pick)
        {
            if (cA == null && Math.Abs(ptA.Z - z) * 304.8 < MinSegMm)
                ptA = new XYZ(ptA.X, ptA.Y, z);
            if (cB == null && Math.Abs(ptB.Z - z) * 304.8 < MinSegMm)
                ptB = new XYZ(ptB.X, ptB.Y, z);

            XYZ startAtZ = new XYZ(ptA.X, ptA.Y, z);
            XYZ endAtZ = new XYZ(ptB.X, ptB.Y, z);
            List<XYZ> pts = new List<XYZ> { ptA };
            if (startAtZ.DistanceTo(ptA) * 304.8 >= MinSegMm)
                pts.Add(startAtZ);

            bool alongX = Math.Abs(pick.X - startAtZ.X) >= Math.Abs(pick.Y - startAtZ.Y);
            XYZ first = alongX ? new XYZ(pick.X, startAtZ.Y, z) : new XYZ(startAtZ.X, pick.Y, z);
            XYZ second = alongX ? new XYZ(pick.X, endAtZ.Y, z) : new XYZ(endAtZ.X, pick.Y, z);
            foreach (XYZ corner in new XYZ[] { first, second })
            {
                XYZ last = pts[pts.Count - 1];
                if (corner.DistanceTo(last) * 304.8 >= MinSegMm && corner.DistanceTo(endAtZ) * 304.8 >= MinSegMm)
                    pts.Add(corner);
            }

            if (endAtZ.DistanceTo(ptB) * 304.8 >= MinSegMm)
                pts.Add(endAtZ);
            pts.Add(ptB);

            List<XYZ> clean = new List<XYZ>();
            for (int i = 0; i < pts.Count; i++)
            {
                if (clean.Count > 0 && clean[clean.Count - 1].DistanceTo(pts[i]) * 304.8 < 10.0)
                {
                    if (i == pts.Count - 1 && clean.Count > 1)
                        clean[clean.Count - 1] = pts[i];
                }
                else
                {
                    clean.Add(pts[i]);
                }
            }
            if (clean.Count < 2)
                return null;
            return clean;
        }

        /// <summary>
        /// Refuses null connectors, connectors already connected, or origins over 100 mm apart. If
        /// `IsConnected` throws, that check is skipped. Facing connectors (BasisZ dot below
        /// -0.9999) get a union and, if that throws, a transition. Any other pair gets only an
        /// elbow attempt. A created fitting is tagged when `_joinTag` is set and given the
        /// `_joinWs` workset. It creates elements, so the document must have an open transaction.
        /// </summary>
        internal static bool Join(Document doc, Connector connA, Connector connB)
        {
            if (connA == null || connB == null)
                return false;
            try
            {
                if (connA.IsConnected || connB.IsConnected)
                    return false;
            }
            catch
            {
            }

            // 100 mm in feet
            if (connA.Origin.DistanceTo(connB.Origin) > 0.32808398950131235)
                return false;

            bool opposed = connA.CoordinateSystem.BasisZ.DotProduct(connB.CoordinateSystem.BasisZ) < -0.9999;
            try
            {
                FamilyInstance fitting = opposed ? doc.Create.NewUnionFitting(connA, connB) : doc.Create.NewElbowFitting(connA, connB);
                if (_joinTag != null)
                    TagEl(fitting, _joinTag);
                Util.SetWorkset(fitting, _joinWs);
                return true;
            }
            catch
            {
            }

            if (opposed)
            {
                try
                {
                    FamilyInstance transition = doc.Create.NewTransitionFitting(connA, connB);
                    if (_joinTag != null)
                        TagEl(transition, _joinTag);
                    Util.SetWorkset(transition, _joinWs);
                    return true;
                }
                catch
                {
                }
            }

            // The last resort joins the connectors directly, and only when their origins are
            // within 2 mm. True is returned only when a fitting or a direct connection succeeded.
            try
            {
                // 2 mm in feet
                if (connA.Origin.DistanceTo(connB.Origin) <= 0.006561679790026247)
                {
                    connA.ConnectTo(connB);
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Returns the parameter's raw double in Revit internal units, or 0 when the parameter is
        /// missing or reading it throws, so a missing value looks like zero.
        /// </summary>
        internal static double ParamFt(Element e, BuiltInParameter bip)
        {
            try
            {
                Parameter p = e.get_Parameter(bip);
                return p != null ? p.AsDouble() : 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Takes one or two selected elements that have a category and are not views as preset
        /// picks, and does nothing for zero or more than two. In tray mode the first tray found
        /// becomes `first` and the other element becomes `second`, whatever its category. Otherwise
        /// selection order is used. The selection is cleared only when picks are accepted, and any
        /// failure there is ignored.
        /// </summary>
        private static void PreSel(UIDocument uidoc, Document doc, bool trayMode, out Element first, out Element second)
        {
            first = null;
            second = null;
            List<Element> picked = new List<Element>();
            foreach (ElementId id in uidoc.Selection.GetElementIds())
            {
                Element el = doc.GetElement(id);
                if (el != null && el.Category != null && !(el is View))
                    picked.Add(el);
            }
            if (picked.Count == 0 || picked.Count > 2)
                return;

            if (trayMode)
            {
                Element tray = picked.FirstOrDefault(e => IsTrayElem(e));
                if (tray == null)
                    return;
                first = tray;
                if (picked.Count == 2)
                    second = picked.First(e => e.Id != tray.Id);
            }
            else
            {
                first = picked[0];
                if (picked.Count == 2)
                    second = picked[1];
            }

            try
            {
                uidoc.Selection.SetElementIds(new List<ElementId>());
            }
            catch
            {
            }
        }
    }
}
