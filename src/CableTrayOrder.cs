using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    internal static class CableTrayOrder
    {
        /// <summary>
        /// Holds only the last Order call's trace; static and unsynchronised, so concurrent calls
        /// overwrite each other.
        /// </summary>
        internal static string LastNote = "";
        private const double SideEps = 0.5;
        private const double TurnSin = 0.35;

        // Explicit fallback (logs the reason): the straight-line order.
        private static List<int> FB(string why, List<int> S, CtDrawnAnalysis an, Func<int, double> fbLat, Func<int, double> fbFar)
        {
            // Appends rather than replaces, so a fallback deep in the recursion keeps the route
            // trace gathered up to that point.
            LastNote = LastNote + " [FALLBACK: " + why + "]";
            return Fallback(S, an, fbLat, fbFar);
        }

        internal static List<int> Order(CtDrawnAnalysis an, CtTrayGraph g, List<int> idxs,
            HashSet<long> grpTrays, Func<int, double> fbLat, Func<int, double> fbFar)
        {
            try
            {
                LastNote = "route";
                List<int> outp = Rec(an, g, idxs, 0, fbLat, fbFar);
                // Every index must appear exactly once; a shorter or longer result is dropped in
                // favour of the straight-line order.
                if (outp.Count == idxs.Count) return outp;
                LastNote = LastNote + " [count mismatch " + outp.Count + "/" + idxs.Count + "]";
            }
            catch (Exception ex)
            {
                LastNote = LastNote + " [exception: " + ex.Message + "]";
            }
            LastNote += " [FALLBACK: straight-line rule]";
            return Fallback(idxs, an, fbLat, fbFar);
        }

        // ---------------------------------------------------------------
        // reference direction of the riser: the first non-degenerate
        // direction along the cable trail, walking BACKWARDS, then the trail average
        // ---------------------------------------------------------------
        internal static XYZ RefDir(CtDrawnAnalysis an, CtTrayGraph g, List<int> S, long riserId)
        {
            foreach (int i in S)
            {
                CtDrawnItem it = an.Items[i];
                int ri = it.Trays.IndexOf(riserId);
                if (ri < 0) continue;
                // Walks backwards from the riser to the last tray with a plan length of at least
                // 0.3, i.e. the horizontal tray the cables arrived on.
                for (int j = ri - 1; j >= 0; j--)
                {
                    XYZ d;
                    if (!it.Dir.TryGetValue(it.Trays[j], out d)) continue;
                    double ln = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                    if (ln >= 0.3)
                        return new XYZ(d.X / ln, d.Y / ln, 0);
                }
                // Only the first cable that contains the riser is used, even if it has no usable
                // earlier direction; then the average below is tried.
                break;
            }

            CtTrayInfo R;
            if (!g.Trays.TryGetValue(riserId, out R)) return null;
            double sx = 0, sy = 0;
            foreach (int i in S)
            {
                XYZ dp = an.Items[i].DestPos;
                double vx = dp.X - R.Mid.X, vy = dp.Y - R.Mid.Y;
                double lv = Math.Sqrt(vx * vx + vy * vy);
                // Cables whose destination sits on the riser's midpoint in plan add nothing; if
                // all do, or the unit vectors cancel out, there is no direction.
                if (lv > 1e-6) { sx += vx / lv; sy += vy / lv; }
            }
            double s = Math.Sqrt(sx * sx + sy * sy);
            if (s < 1e-6) return null;
            return new XYZ(sx / s, sy / s, 0);
        }

        // ---------------------------------------------------------------
        // ORDER BY THE ROUTE (no clock, no fixed directions)
        //
        // We walk along the common trays; at each node we split the cables
        // into classes by their direction on the next tray, measured against
        // the direction of arrival:
        //     cross > 0  -> the cable turns LEFT
        //     cross < 0  -> the cable turns RIGHT
        //     cross ≈ 0  -> it goes STRAIGHT ON
        // The order at a node reads as a section at right angles to its travel:
        // lefties first (closest to the entry side) → straight-on → righties.
        // ---------------------------------------------------------------
        private static double ExitPos(CtTrayGraph g, CtTrayInfo T, XYZ dT, long nid)
        {
            CtTrayInfo nx;
            if (!g.Trays.TryGetValue(nid, out nx)) return 0;
            // The entry end is whichever endpoint lies behind the other along dT, so t measures
            // distance travelled from where the cables come in.
            XYZ entry = ((T.P1 - T.P0).DotProduct(dT) >= 0) ? T.P0 : T.P1;
            double t0 = (nx.P0 - entry).DotProduct(dT);
            double t1 = (nx.P1 - entry).DotProduct(dT);
            double d0 = (nx.P0 - entry - dT.Multiply(t0)).GetLength();
            double d1 = (nx.P1 - entry - dT.Multiply(t1)).GetLength();
            // The next tray joins at the endpoint nearer the line of T; its projection, clamped to
            // [0, LenFt], is where the group leaves this tray.
            double t = (d0 <= d1) ? t0 : t1;
            if (t < 0) t = 0;
            if (t > T.LenFt) t = T.LenFt;
            return t;
        }

        // ---------------------------------------------------------------
        // fallback (reason logged by caller): by the panel's actual
        // distance. Left cables first (closest to the tray's entry side),
        // then the right ones.
        // ---------------------------------------------------------------
        private static List<int> Fallback(List<int> S, CtDrawnAnalysis an,
            Func<int, double> fbLat, Func<int, double> fbFar)
        {
            // Left cables go nearest-first and right cables farthest-first, so the two sides meet
            // at the far end; panel name breaks ties without regard to case.
            var left = S.Where(i => fbLat(i) > SideEps)
                        .OrderBy(i => fbFar(i))
                        .ThenBy(i => an.Items[i].S.Panel, StringComparer.OrdinalIgnoreCase);
            var right = S.Where(i => fbLat(i) <= SideEps)
                         .OrderByDescending(i => fbFar(i))
                         .ThenBy(i => an.Items[i].S.Panel, StringComparer.OrdinalIgnoreCase);
            return left.Concat(right).ToList();
        }

        private static List<int> Rec(CtDrawnAnalysis an, CtTrayGraph g, List<int> S, int start,
            Func<int, double> fbLat, Func<int, double> fbFar)
        {
            if (S.Count <= 1) return new List<int>(S);

            // 1) the common prefix
            int m = start;
            while (true)
            {
                bool ok = true; long first = 0; bool any = false;
                foreach (int i in S)
                {
                    var tr = an.Items[i].Trays;
                    // The prefix stops at the shortest trail, so a cable that ends here leaves m
                    // pointing past its last tray.
                    if (tr.Count <= m) { ok = false; break; }
                    if (!any) { first = tr[m]; any = true; }
                    else if (tr[m] != first) { ok = false; break; }
                }
                if (!ok) break;
                m++;
            }
            // m can only be 0 when start is 0; recursive calls pass start = m + 1, where the
            // groups already share tray m.
            if (m == 0) return FB("no common tray at the start (m=0)", S, an, fbLat, fbFar);

            // After the prefix loop every cable shares Trays[m-1], so S[0] stands for the whole
            // set.
            long cur = an.Items[S[0]].Trays[m - 1];
            CtTrayInfo T;
            if (!g.Trays.TryGetValue(cur, out T))
                return FB("last common tray not found in the graph", S, an, fbLat, fbFar);

            // 2) reference direction: the riser's arrival direction
            XYZ dRef = null;
            bool trayIsRiser = false;
            XYZ d0;
            // Only S[0]'s direction is checked; the riser test assumes every cable crosses the
            // shared tray the same way.
            if (an.Items[S[0]].Dir.TryGetValue(cur, out d0) &&
                Math.Sqrt(d0.X * d0.X + d0.Y * d0.Y) < 0.3)
            {
                trayIsRiser = true;
                dRef = RefDir(an, g, S, cur);
                if (dRef == null) return FB("no reference direction for the riser", S, an, fbLat, fbFar);
            }

            // 3) split the cables by their turn on the next tray
            var endLeft = new List<Tuple<int, double>>();
            var endRight = new List<Tuple<int, double>>();
            var endLat = new Dictionary<int, double>();
            var grp = new Dictionary<int, Dictionary<long, List<int>>>
            {
                { 0, new Dictionary<long, List<int>>() },   // left  (class 0)
                { 1, new Dictionary<long, List<int>>() },   // straight on
                { 2, new Dictionary<long, List<int>>() }    // right  (class 2)
            };
            foreach (int i in S)
            {
                CtDrawnItem it = an.Items[i];
                XYZ dT;
                if (!it.Dir.TryGetValue(cur, out dT))
                    return FB("direction missing on the last common tray", S, an, fbLat, fbFar);
                double ldT = Math.Sqrt(dT.X * dT.X + dT.Y * dT.Y);
                XYZ dA = trayIsRiser ? dRef : dT;          // direction of arrival
                double ldA = trayIsRiser ? 1 : ldT;

                if (it.Trays.Count > m)
                {
                    long nx = it.Trays[m];
                    XYZ dN;
                    if (!it.Dir.TryGetValue(nx, out dN))
                        return FB("direction missing on the next tray", S, an, fbLat, fbFar);
                    double ldN = Math.Sqrt(dN.X * dN.X + dN.Y * dN.Y);
                    int k = 1;
                    // A direction shorter than 0.3 in plan is treated as vertical, so no turn can
                    // be measured and the cable stays in class 1 (straight on).
                    if (ldA >= 0.3 && ldN >= 0.3)
                    {
                        // Normalised 2D cross product of arrival and next direction; TurnSin 0.35
                        // means a turn of roughly 20° or more either way, anything flatter counts
                        // as straight on.
                        double cr = (dA.X * dN.Y - dA.Y * dN.X) / (ldA * ldN);
                        k = (cr > TurnSin) ? 0 : (cr < -TurnSin) ? 2 : 1;
                    }
                    List<int> tmp;
                    if (!grp[k].TryGetValue(nx, out tmp)) { tmp = new List<int>(); grp[k][nx] = tmp; }
                    tmp.Add(i);
                }
                else
                {
                    // the cable ends on the last common tray: side, relative to travel
                    XYZ entry = ((T.P1 - T.P0).DotProduct(dT) >= 0) ? T.P0 : T.P1;
                    XYZ dp = it.DestPos;
                    double t = (dp - entry).DotProduct(dT);
                    if (t < 0) t = 0;
                    if (t > T.LenFt) t = T.LenFt;
                    // Signed plan distance of the destination from the line of travel; positive
                    // means left. With ldA near zero every ending cable goes to the right list.
                    double side = (ldA > 1e-9)
                        ? (dA.X * (dp.Y - entry.Y) - dA.Y * (dp.X - entry.X)) / ldA
                        : 0;
                    endLat[i] = Math.Abs(side);
                    // Only more than SideEps (0.5) counts as left, so cables near the centreline
                    // are drawn on the right.
                    if (side > SideEps) endLeft.Add(Tuple.Create(i, t));
                    else endRight.Add(Tuple.Create(i, t));
                }
            }

            // 4) riser: cables going DOWN come out on the same side as the
            //    ones going UP — merge the two classes when only one of them exists
            if (trayIsRiser)
            {
                // pick is 0 or 2 only when exactly one turning side exists; with both sides or
                // neither, the straight-on class is left as it is.
                int pick = (grp[0].Count > 0 && grp[2].Count == 0) ? 0
                         : (grp[2].Count > 0 && grp[0].Count == 0) ? 2 : -1;
                if (pick >= 0)
                {
                    foreach (var kv in grp[1])
                    {
                        List<int> lst;
                        if (grp[pick].TryGetValue(kv.Key, out lst)) lst.AddRange(kv.Value);
                        else grp[pick][kv.Key] = kv.Value;
                    }
                    grp[1].Clear();
                }
                else if (grp[0].Count == 0 && grp[2].Count == 0)
                {
                    LastNote += " [riser: one class]";
                }
            }

            LastNote = LastNote + " {m=" + m + " n=" + S.Count +
                       " left=" + grp[0].Values.Sum(l => l.Count) +
                       " straight=" + grp[1].Values.Sum(l => l.Count) +
                       " right=" + grp[2].Values.Sum(l => l.Count) +
                       " endL=" + endLeft.Count + " endR=" + endRight.Count + "}";

            var oo = new List<int>();
            // cables ENDING along this tray: their own group, on the side they sit
            // (LEFT group first — nearest the entry side — then the RIGHT group)
            foreach (var e in endLeft.OrderBy(x => Math.Round(x.Item2, 2))
                                     .ThenByDescending(x => Math.Round(endLat[x.Item1], 2))
                                     .ThenBy(x => an.Items[x.Item1].S.Panel, StringComparer.OrdinalIgnoreCase))
                oo.Add(e.Item1);
            // then the cables continuing on the turn groups (class 0 = left first, then
            // straight, then class 2 = right) — each group sorted by its exit position
            for (int kk = 0; kk < 3; kk++)
            {
                IEnumerable<KeyValuePair<long, List<int>>> ggs = grp[kk];
                XYZ dRz;
                // Right turns are sorted by descending exit position so the section mirrors the
                // left side; without a direction the groups keep dictionary order.
                if (an.Items[S[0]].Dir.TryGetValue(cur, out dRz) && dRz != null)
                    ggs = (kk == 2)
                        ? grp[kk].OrderByDescending(kq => ExitPos(g, T, dRz, kq.Key)).ToList()
                        : grp[kk].OrderBy(kq => ExitPos(g, T, dRz, kq.Key)).ToList();
                foreach (var gg in ggs)
                    oo.AddRange(Rec(an, g, gg.Value, m + 1, fbLat, fbFar));
            }
            // Right enders run farthest-first, giving the mirror of the left list.
            foreach (var e in endRight.OrderByDescending(x => Math.Round(x.Item2, 2))
                                      .ThenByDescending(x => Math.Round(endLat[x.Item1], 2))
                                      .ThenBy(x => an.Items[x.Item1].S.Panel, StringComparer.OrdinalIgnoreCase))
                oo.Add(e.Item1);
            return oo;
        }
    }
}
