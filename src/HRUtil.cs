/*
 * Geometry helpers for Revit detail views. OrderChain and BuildTee turn loose curves into an
 * ordered path or a T of two tip-to-tip chains. ProjectOnPath and TangentAtS map a point to a
 * distance s along such a path and back to a direction. DetectBranches, DrawParallelBranch and the
 * fillet methods use those distances to classify side branches, draw offset copies and round their
 * corners. The style helpers resolve a line style by name and apply it to curves created after a
 * CurveIdsInView snapshot. Methods that create, change or delete elements need the open
 * transaction the Revit API requires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    internal static class HRUtil
    {
        /// <summary>
        /// Single distance tolerance shared by every method here: chain gaps in OrderChain, node
        /// merging and T-split snapping in BuildTee, and the "on the path" test in DetectBranches.
        /// </summary>
        private const double ChainMaxGap = 0.02;

        /// <summary>
        /// Greedy ordering: starts from curves[0] and, each round, attaches whichever remaining
        /// curve has an end nearest the current head or tail, reversing it when needed so every
        /// curve runs start-to-end along the chain. Returns null as soon as the nearest gap exceeds
        /// ChainMaxGap. maxGap then holds that failing gap; on success it holds the largest gap
        /// accepted. The list must not be empty, because remaining[0] is read unconditionally.
        /// </summary>
        public static List<Curve> OrderChain(List<Curve> curves, out double maxGap)
        {
            maxGap = 0.0;
            // A single curve comes back as the caller's own list instance, not a copy, and its
            // direction is left as is.
            if (curves.Count == 1) return curves;

            var remaining = new List<Curve>(curves);
            var ordered = new List<Curve> { remaining[0] };
            remaining.RemoveAt(0);

            while (remaining.Count > 0)
            {
                // The head is the start of the first ordered curve and the tail is the end of the
                // last one; the orientation invariant makes these the only two open ends.
                XYZ head = ordered[0].GetEndPoint(0);
                XYZ tail = ordered[ordered.Count - 1].GetEndPoint(1);
                int bestIdx = -1;
                bool appendFwd = true, reversed = false;
                double best = double.MaxValue;
                for (int i = 0; i < remaining.Count; i++)
                {
                    var c = remaining[i];
                    XYZ s = c.GetEndPoint(0), e = c.GetEndPoint(1);
                    double dA = s.DistanceTo(tail);
                    double dB = e.DistanceTo(tail);
                    double dA2 = e.DistanceTo(head);
                    double dB2 = s.DistanceTo(head);
                    // Four cases: start at tail appends as is; end at tail appends reversed; end
                    // at head prepends as is; start at head prepends reversed. Strict < keeps the
                    // earlier case on ties, so an exact tie between dA and dB appends forward.
                    if (dA < best) { best = dA; bestIdx = i; appendFwd = true;  reversed = false; }
                    if (dB < best) { best = dB; bestIdx = i; appendFwd = true;  reversed = true;  }
                    if (dA2 < best) { best = dA2; bestIdx = i; appendFwd = false; reversed = false; }
                    if (dB2 < best) { best = dB2; bestIdx = i; appendFwd = false; reversed = true;  }
                }
                // Example: A runs (0,0)-(1,0) and B runs (1.01,0)-(2,0). dA = 0.01 ≤ 0.02, so B is
                // appended and maxGap becomes 0.01. With B starting at (1.05,0), the method
                // returns null with maxGap 0.05.
                if (bestIdx < 0 || best > ChainMaxGap) { maxGap = best; return null; }
                if (best > maxGap) maxGap = best;

                var next = remaining[bestIdx];
                if (reversed) next = next.CreateReversed();
                if (appendFwd) ordered.Add(next);
                else ordered.Insert(0, next);
                remaining.RemoveAt(bestIdx);
            }
            return ordered;
        }

        // Найти Т-стык в наборе кривых: ровно один узел степени 3 и ровно три свободных конца.
        // Возвращает стык и две цепочки: от свободного конца каждого из двух плеч через стык
        // по общему стволу до его свободного конца. null — если это не Т.
        //
        // endPt: если задан — стволом берётся ветвь, чей свободный конец ближе к этой точке в плане.
        public static HRTee BuildTee(List<Curve> curves, XYZ endPt = null)
        {
            // At least two curves are needed for any junction. The list is copied so the split
            // below never alters the caller's list.
            if (curves == null || curves.Count < 2) return null;
            var cs = new List<Curve>(curves);

            // ДОВЯЗКА: если конец одной кривой лежит на другой кривой (не у её концов) —
            // разбиваем ту кривую в точке примыкания. Выполняется не более одного разбиения.
            for (int i = 0; i < cs.Count; i++)
            {
                // Each candidate end must project onto another curve within ChainMaxGap, and the
                // foot of the projection must be more than ChainMaxGap from both ends of that
                // curve. Only then is it a T-contact in mid-curve rather than an ordinary
                // end-to-end joint.
                bool snapped = false;
                for (int e = 0; e < 2 && !snapped; e++)
                {
                    XYZ freeEnd = cs[i].GetEndPoint(e);
                    for (int j = 0; j < cs.Count && !snapped; j++)
                    {
                        if (j == i) continue;
                        Curve ci = cs[j];
                        IntersectionResult ir = ci.Project(freeEnd);
                        if (ir == null) continue;
                        if (ir.XYZPoint.DistanceTo(freeEnd) > ChainMaxGap) continue;
                        if (ir.XYZPoint.DistanceTo(ci.GetEndPoint(0)) <= ChainMaxGap) continue;
                        if (ir.XYZPoint.DistanceTo(ci.GetEndPoint(1)) <= ChainMaxGap) continue;
                        Curve p1, p2;
                        if (!SplitCurveAt(ci, ir.Parameter, ir.XYZPoint, out p1, out p2)) continue;
                        cs.RemoveAt(j);
                        // Inserting p2 and then p1 at the same index leaves the two halves in
                        // place of the original, in order p1, p2.
                        cs.Insert(j, p2); cs.Insert(j, p1);
                        snapped = true;
                    }
                }
                if (snapped) break;
            }

            // Индексируем уникальные точки (допуск ChainMaxGap).
            var nodePts = new List<XYZ>();
            // Linear search: a point joins the first stored node within ChainMaxGap, otherwise it
            // becomes a new node. Node positions are the first endpoint seen, and merging depends
            // on curve order.
            Func<XYZ, int> idx = (p) => {
                for (int k = 0; k < nodePts.Count; k++)
                    if (nodePts[k].DistanceTo(p) <= ChainMaxGap) return k;
                nodePts.Add(p); return nodePts.Count - 1;
            };
            int n = cs.Count;
            // E0[i] and E1[i] are the node indices of curve i's start and end. Every later graph
            // step works on these indices, not on coordinates.
            int[] E0 = new int[n], E1 = new int[n];
            for (int i = 0; i < n; i++)
            {
                E0[i] = idx(cs[i].GetEndPoint(0)); E1[i] = idx(cs[i].GetEndPoint(1));
            }
            int[] deg = new int[nodePts.Count];
            // Node degree counts curve ends. A curve whose two ends merge into one node adds 2 to
            // that node.
            for (int i = 0; i < n; i++) { deg[E0[i]]++; deg[E1[i]]++; }

            int junc = -1, freeCount = 0;
            for (int v = 0; v < deg.Length; v++)
            {
                // A second degree-3 node, or any node of degree 4 or more, rejects the set. Nodes
                // come only from endpoints, so degree 0 cannot occur.
                if (deg[v] == 3) { if (junc >= 0) return null; junc = v; }
                else if (deg[v] == 1) freeCount++;
                else if (deg[v] != 2) return null;
            }
            // Example: three lines meeting at one point give one node of degree 3 and three tips
            // of degree 1, which passes. A single straight chain has no degree-3 node and returns
            // null.
            if (junc < 0 || freeCount != 3) return null;

            // Обходим три ветви от стыка.
            bool[] used = new bool[n];
            var arms = new List<List<Curve>>();
            // Each unused curve touching the junction starts one arm. The walk orients every curve
            // away from the junction and follows degree-2 nodes until it reaches a free end.
            for (int start = 0; start < n; start++)
            {
                if (used[start]) continue;
                if (E0[start] != junc && E1[start] != junc) continue;
                var chain = new List<Curve>();
                int ci0 = start, from = junc;
                while (true)
                {
                    used[ci0] = true;
                    bool fwd = (E0[ci0] == from);
                    chain.Add(fwd ? cs[ci0] : cs[ci0].CreateReversed());
                    int next = fwd ? E1[ci0] : E0[ci0];
                    // Reaching the junction again means the arm loops back. The shape is not a T,
                    // so null is returned.
                    if (next == junc) return null;
                    if (deg[next] != 2) break;
                    int nxt = -1;
                    for (int k = 0; k < n; k++)
                    {
                        if (used[k]) continue;
                        if (E0[k] == next || E1[k] == next) { nxt = k; break; }
                    }
                    if (nxt < 0) break;
                    ci0 = nxt; from = next;
                }
                arms.Add(chain);
            }
            // Exactly three arms must leave the junction, and every curve must belong to one of
            // them. Leftover curves mean a disconnected piece, such as a separate loop of degree-2
            // nodes.
            if (arms.Count != 3) return null;
            for (int i = 0; i < n; i++) if (!used[i]) return null;

            // Ищем пару ветвей, наиболее близкую к встречной (минимальный cos угла). Если cos < -0.9 —
            // стволом берётся третья ветвь, иначе — самая длинная.
            var dirs = new XYZ[3];
            // Arms are oriented away from the junction, so each StartTangent is the plan direction
            // in which the arm leaves it.
            for (int i = 0; i < 3; i++) dirs[i] = StartTangent(arms[i][0]);
            int ta = 0, tb = 1;
            double bestCos = double.MaxValue;
            // Among the three pairs, the one with the smallest dot product is the most nearly
            // opposite pair, i.e. the candidates for a straight run through the junction.
            for (int a = 0; a < 3; a++)
            {
                for (int b = a + 1; b < 3; b++)
                {
                    double c = dirs[a].DotProduct(dirs[b]);
                    if (c < bestCos) { bestCos = c; ta = a; tb = b; }
                }
            }
            int armIdx;
            if (bestCos < -0.9)
            {
                // The arm indices sum to 3, so this picks the remaining arm: pair (0,1) gives 2,
                // (0,2) gives 1, (1,2) gives 0. The -0.9 threshold matches an angle of about 154°
                // between the pair.
                armIdx = 3 - ta - tb;
            }
            else
            {
                armIdx = 0;
                double bestLen = -1;
                for (int i = 0; i < 3; i++)
                {
                    double len = 0;
                    // Length is summed over the arm's curves. Strict > keeps the lowest index on
                    // equal lengths.
                    foreach (var c in arms[i]) len += c.Length;
                    if (len > bestLen) { bestLen = len; armIdx = i; }
                }
            }

            // Если известен конец ветви — стволом берём ветвь, ближайшую к нему.
            if (endPt != null)
            {
                // This overrides both rules above. Distance is measured in plan only, so Z
                // differences are ignored.
                double bestDist = double.MaxValue;
                for (int i = 0; i < 3; i++)
                {
                    // The tip is the end point of the arm's last curve, because arms run from the
                    // junction outward.
                    var tipEnd = arms[i][arms[i].Count - 1].GetEndPoint(1);
                    double d = Math.Sqrt(Math.Pow(tipEnd.X - endPt.X, 2) + Math.Pow(tipEnd.Y - endPt.Y, 2));
                    if (d < bestDist) { bestDist = d; armIdx = i; }
                }
            }

            // The two non-trunk arms follow armIdx cyclically. Each becomes one output chain
            // running from its tip through the junction and along the trunk to the trunk tip.
            int armA = (armIdx + 1) % 3, armB = (armIdx + 2) % 3;
            return new HRTee
            {
                Junction = nodePts[junc],
                A = MakeTeeArm(arms[armA], arms[armIdx]),
                B = MakeTeeArm(arms[armB], arms[armIdx])
            };
        }

        // Плечо от свободного конца до стыка, затем ствол от стыка до своего свободного конца.
        private static HRTeeArm MakeTeeArm(List<Curve> arm, List<Curve> trunk)
        {
            // Walking the arm backwards and reversing each curve turns the junction-outward arm
            // into a tip-to-junction run. The trunk is then appended unchanged, since it already
            // runs away from the junction.
            var chain = new List<Curve>();
            double len = 0;
            for (int i = arm.Count - 1; i >= 0; i--)
            {
                chain.Add(arm[i].CreateReversed());
                len += arm[i].Length;
            }
            chain.AddRange(trunk);
            // TrunkFrom is the index in Chain of the first trunk curve, the same kind of chain
            // index that DrawParallelBranch compares with trunkFrom. ArmLen counts only the arm,
            // not the trunk.
            return new HRTeeArm { Chain = chain, TrunkFrom = arm.Count, ArmLen = len };
        }

        // Разбивает кривую на две по параметру param; отрезок — в точке pt.
        private static bool SplitCurveAt(Curve x, double param, XYZ pt, out Curve c1, out Curve c2)
        {
            // Both outputs stay null on failure. Any exception, including one from
            // Line.CreateBound or MakeBound, is caught and reported as false.
            c1 = c2 = null;
            try
            {
                // A line is rebuilt from its endpoints and pt, so param is ignored here. Other
                // curves are cloned and bounded to [start, param] and [param, end].
                if (x is Line)
                {
                    c1 = Line.CreateBound(x.GetEndPoint(0), pt);
                    c2 = Line.CreateBound(pt, x.GetEndPoint(1));
                    return true;
                }
                double p0 = x.GetEndParameter(0), p1 = x.GetEndParameter(1);
                c1 = x.Clone(); c1.MakeBound(p0, param);
                c2 = x.Clone(); c2.MakeBound(param, p1);
                // For non-line curves the split also fails when either piece is 1e-6 long or
                // shorter.
                return c1.Length > 1e-6 && c2.Length > 1e-6;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the first-derivative direction at the start parameter. If that throws or is near
        /// zero, the chord from start to end is used instead. The Z component is dropped so the
        /// result is a unit vector in plan.
        /// </summary>
        private static XYZ StartTangent(Curve c)
        {
            XYZ t;
            try { t = c.ComputeDerivatives(c.GetEndParameter(0), false).BasisX; }
            catch { t = XYZ.Zero; }
            if (t.GetLength() < 1e-9) t = c.GetEndPoint(1) - c.GetEndPoint(0);
            return new XYZ(t.X, t.Y, 0).Normalize();
        }

        /// <summary>
        /// Ищем ответвления: кривые вида (кроме направляющих и уже занятых), примыкающие к ходу chain
        /// не дальше sMax по его длине. Точки примыкания раскладываются по сторонам в leftPicks /
        /// rightPicks, найденные линии деталей добавляются в detectedBranchLines.
        /// </summary>
        internal static void DetectBranches(
            Document doc, View view,
            List<Curve> chain, HashSet<ElementId> guideIds,
            XYZ viewDir, double sMax, HashSet<ElementId> taken,
            List<(double s, XYZ pt)> leftPicks, List<(double s, XYZ pt)> rightPicks,
            List<DetailLine> detectedBranchLines)
        {
            // Candidate branches are all curve elements in the view except the guides and anything
            // already in taken. The method adds every accepted element to taken, so repeated calls
            // never report one element twice.
            var allCurveElems = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(CurveElement))
                .OfType<CurveElement>()
                .Where(ce => ce != null && !guideIds.Contains(ce.Id) && !taken.Contains(ce.Id))
                .ToList();

            // Collects curves that lie entirely on the path. They show no side by their own
            // geometry, so their side is assigned at the end from neighbouring picks.
            var selectedPicks = new List<(double s, XYZ pt)>();

            foreach (var ce in allCurveElems)
            {
                Curve crv = ce.GeometryCurve;
                if (crv == null || !crv.IsBound) continue;

                int insideCount = 0;
                double minInsS = double.MaxValue;
                double maxInsS = double.MinValue;
                XYZ firstInsPt = null;
                double maxDist = 0;
                int maxDistSign = 0;

                // Семплируем 26 точек по кривой и проверяем, какие из них лежат на ходе.
                for (int i = 0; i <= 25; i++)
                {
                    // The normalized parameters 0, 0.04 … 1.0 give 26 evenly spaced samples, the
                    // two ends included.
                    XYZ pt = crv.Evaluate(i / 25.0, true);
                    var pr = HRUtil.ProjectOnPath(chain, pt);
                    XYZ proj = pr.Item1; double s = pr.Item2;
                    double d = proj.DistanceTo(pt);

                    // A sample within ChainMaxGap of its projection counts as on the path. The
                    // smallest s among such samples, and its projected point, become the branch's
                    // attachment.
                    if (d <= ChainMaxGap)
                    {
                        insideCount++;
                        if (s < minInsS) { minInsS = s; firstInsPt = proj; }
                        if (s > maxInsS) maxInsS = s;
                    }
                    else if (d > maxDist)
                    {
                        maxDist = d;
                        // Only the farthest off-path sample decides the side. Its plan offset is
                        // tested against tangent × viewDir, and a positive or zero dot product
                        // gives +1.
                        XYZ tan = HRUtil.TangentAtS(chain, s).CrossProduct(viewDir).Normalize();
                        XYZ diff = new XYZ(pt.X - proj.X, pt.Y - proj.Y, 0);
                        maxDistSign = (diff.DotProduct(tan) >= 0) ? 1 : -1;
                    }
                }

                // At least three samples on the path, spanning more than 0.1 in s, mean the curve
                // runs along the path rather than merely touching it.
                if (insideCount >= 3 && firstInsPt != null && (maxInsS - minInsS) > 0.1)
                {
                    // This continue also skips the endpoint test below, so an overlapping curve
                    // that starts beyond sMax is dropped entirely.
                    if (minInsS > sMax) continue;
                    // Any off-path sample is farther than ChainMaxGap and therefore farther than
                    // the initial maxDist of 0, so it sets a sign. The sign stays 0 only when all
                    // 26 samples lie on the path.
                    if (maxDistSign == 0)
                        selectedPicks.Add((minInsS, firstInsPt));
                    else if (maxDistSign > 0)
                        leftPicks.Add((minInsS, firstInsPt));
                    else
                        rightPicks.Add((minInsS, firstInsPt));
                    taken.Add(ce.Id);
                    var dlIns = ce as DetailLine;
                    if (dlIns != null) detectedBranchLines.Add(dlIns);
                    continue;
                }

                // Кривая не идёт вдоль хода — ищем её конец, примыкающий к ходу.
                {
                    // Only an end within ChainMaxGap of the path attaches the curve. If both ends
                    // qualify, end 0 wins, and a curve with neither end on the path is ignored.
                    XYZ a0 = crv.GetEndPoint(0), a1 = crv.GetEndPoint(1);
                    var pr0 = HRUtil.ProjectOnPath(chain, a0);
                    var pr1 = HRUtil.ProjectOnPath(chain, a1);
                    XYZ a0Proj = pr0.Item1, a1Proj = pr1.Item1;
                    double s0 = pr0.Item2, s1 = pr1.Item2;
                    XYZ deviationPt, endPt;
                    double deviationS;
                    if (a0Proj.DistanceTo(a0) <= ChainMaxGap)
                    { deviationPt = a0Proj; endPt = a1; deviationS = s0; }
                    else if (a1Proj.DistanceTo(a1) <= ChainMaxGap)
                    { deviationPt = a1Proj; endPt = a0; deviationS = s1; }
                    else continue;

                    if (deviationS > sMax) continue;

                    // The side comes from the direction from the attachment point to the far end,
                    // measured against tangent × viewDir at the attachment. A segment exactly
                    // perpendicular to that direction (dot 0) counts as left.
                    XYZ segDir = (endPt - deviationPt).Normalize();
                    XYZ tanAtDev = HRUtil.TangentAtS(chain, deviationS);
                    XYZ perp = tanAtDev.CrossProduct(viewDir).Normalize();
                    double crossSign = segDir.DotProduct(perp);
                    if (crossSign >= 0)
                        leftPicks.Add((deviationS, deviationPt));
                    else
                        rightPicks.Add((deviationS, deviationPt));
                    taken.Add(ce.Id);

                    var dl = ce as DetailLine;
                    if (dl != null) detectedBranchLines.Add(dl);
                }
            }

            // Ответвления без определённой стороны (selectedPicks) получают сторону ближайшего
            // предыдущего по ходу ответвления; если такого нет — правую.
            if (selectedPicks.Count > 0)
            {
                // Built once, from every entry in leftPicks and rightPicks, including entries the
                // caller already had before this call. Picks assigned in the loop below do not
                // influence one another.
                var combined = new List<(double s, bool left)>();
                foreach (var lp in leftPicks) combined.Add((lp.s, true));
                foreach (var rp in rightPicks) combined.Add((rp.s, false));
                combined.Sort((x, y) => x.s.CompareTo(y.s));

                foreach (var (s, pt) in selectedPicks)
                {
                    bool nearestSaysLeft = false;
                    // combined is sorted by s, so the last entry at or before s (allowing a 1e-9
                    // margin) sets the side. If no such entry exists, the default false sends the
                    // pick to rightPicks.
                    foreach (var (cs, isLeft) in combined)
                    {
                        if (cs > s + 1e-9) break;
                        nearestSaysLeft = isLeft;
                    }
                    if (nearestSaysLeft) leftPicks.Add((s, pt));
                    else rightPicks.Add((s, pt));
                }
            }
        }

        /// <summary>
        /// Returns the nearest projection over all curves, with s equal to the length of the
        /// preceding curves plus the parameter fraction times this curve's length. Example: lines
        /// of length 3 and 4, point above the middle of the second, give s = 3 + 0.5 × 4 = 5. With
        /// no successful projection the result is the chain start and s = 0. The chain must not be
        /// empty.
        /// </summary>
        public static (XYZ point, double sParam) ProjectOnPath(List<Curve> chain, XYZ p)
        {
            double best = double.MaxValue;
            XYZ bestPt = chain[0].GetEndPoint(0);
            double bestS = 0.0;
            double acc = 0.0;
            foreach (var c in chain)
            {
                IntersectionResult r = c.Project(p);
                if (r != null)
                {
                    double d = r.XYZPoint.DistanceTo(p);
                    // Strict < means that at a shared vertex the earlier curve's projection is
                    // kept.
                    if (d < best)
                    {
                        double p0 = c.GetEndParameter(0);
                        double p1 = c.GetEndParameter(1);
                        // The fraction is clamped to [0, 1] and converted linearly from parameter
                        // to length.
                        double local = Math.Max(0.0, Math.Min(1.0, (r.Parameter - p0) / (p1 - p0)));
                        best = d;
                        bestPt = r.XYZPoint;
                        bestS = acc + local * c.Length;
                    }
                }
                acc += c.Length;
            }
            return (bestPt, bestS);
        }

        /// <summary>
        /// Finds the curve containing s and returns the unit derivative direction there. An s
        /// before 0 is clamped to the first curve's start, and an s beyond the total length to the
        /// last curve's end.
        /// </summary>
        public static XYZ TangentAtS(List<Curve> chain, double s)
        {
            double acc = 0.0;
            foreach (var c in chain)
            {
                double len = c.Length;
                // With <=, a point exactly on a joint belongs to the earlier curve. With lengths 3
                // and 4, s = 3 gives the tangent at the end of the first curve.
                if (s <= acc + len || c == chain[chain.Count - 1])
                {
                    double frac = Math.Max(0.0, Math.Min(1.0, (s - acc) / len));
                    double p0 = c.GetEndParameter(0);
                    double p1 = c.GetEndParameter(1);
                    double param = p0 + frac * (p1 - p0);
                    XYZ tan = c.ComputeDerivatives(param, false).BasisX;
                    if (tan.GetLength() < 1e-9) tan = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
                    return tan.Normalize();
                }
                acc += len;
            }
            var last = chain[chain.Count - 1];
            return (last.GetEndPoint(1) - last.GetEndPoint(0)).Normalize();
        }

        /// <summary>
        /// Рисует копию хода chain, начиная с длины startS, со смещением dist в сторону isRight
        /// (участок ствола начиная с кривой trunkFrom — со смещением trunkDist в сторону trunkLeft).
        /// Соседние отрезки стыкуются через пересечение, дуги заменяются углом — результат одна
        /// ломаная. Возвращает созданные линии.
        /// </summary>
        public static List<DetailLine> DrawParallelBranch(Document doc, View view, List<Curve> chain,
            double startS, double dist, bool isRight, XYZ viewDir, GraphicsStyle gs,
            int trunkFrom = -1, bool trunkLeft = false, double trunkDist = 0.0)
        {
            // The method works in stages: trim the chain at startS, offset each line and arc, join
            // neighbouring lines at their intersections, replace a line-arc-line run with a single
            // corner, and then create the detail curves. Only the created DetailLines are
            // returned; arcs are created in the view but not listed.
            var detAdded = new List<DetailLine>();
            var segIndices = new List<int>();
            // segIndices receives, for each trimmed segment, the index of the chain curve it came
            // from. This is what lets the trunk test below use original chain positions after
            // trimming.
            var segs = SubChainFromS(chain, startS, segIndices);
            if (segs == null || segs.Count == 0) return detAdded;

            var pts = new List<(XYZ start, XYZ end, bool isArc, Curve originalCurve, double newRadius, bool isFlatArc)>();
            for (int si = 0; si < segs.Count; si++)
            {
                var s = segs[si];
                // With trunkFrom at its default of -1, no segment is trunk and all segments use
                // isRight and dist.
                bool isTrunk = trunkFrom >= 0 && si < segIndices.Count && segIndices[si] >= trunkFrom;
                bool useLeft = isTrunk ? trunkLeft : isRight;
                double useDist = isTrunk ? trunkDist : dist;
                if (s is Line l)
                {
                    XYZ dir = (l.GetEndPoint(1) - l.GetEndPoint(0)).Normalize();
                    XYZ offDir = dir.CrossProduct(viewDir).Normalize();
                    // A true side value offsets along dir × viewDir, false the opposite way.
                    double distSign = useLeft ? useDist : -useDist;
                    pts.Add((l.GetEndPoint(0) + offDir * distSign, l.GetEndPoint(1) + offDir * distSign, false, l, 0, false));
                }
                else if (s is Arc arc)
                {
                    XYZ center = arc.Center;
                    double origR = arc.Radius;
                    double midParam = (arc.GetEndParameter(0) + arc.GetEndParameter(1)) * 0.5;
                    Transform tfm = arc.ComputeDerivatives(midParam, false);
                    XYZ midPt = tfm.Origin;
                    XYZ midTan = tfm.BasisX.Normalize();
                    XYZ perp = midTan.CrossProduct(viewDir).Normalize();
                    // A positive dot product means the offset direction points away from the
                    // centre at the arc's midpoint. Offsetting to that side grows the radius.
                    // Example: R = 5 and useDist = 1 give 6 on that side and 4 on the other.
                    double dot = (midPt - center).Normalize().DotProduct(perp);
                    double newR;
                    if (useLeft)
                        newR = dot > 0 ? origR + useDist : origR - useDist;
                    else
                        newR = dot > 0 ? origR - useDist : origR + useDist;
                    // A radius below 1e-4 means the offset passes through the centre. The arc
                    // collapses to its centre point and is never drawn.
                    bool isFlatArc = newR < 1e-4;
                    XYZ sArc, eArc;
                    if (!isFlatArc)
                    {
                        XYZ dirA = (arc.GetEndPoint(0) - center).Normalize();
                        XYZ dirB = (arc.GetEndPoint(1) - center).Normalize();
                        // The new end points keep the original radial directions, so the offset
                        // arc spans the same angles as the original.
                        sArc = center + dirA * newR;
                        eArc = center + dirB * newR;
                    }
                    else { sArc = center; eArc = center; }
                    pts.Add((sArc, eArc, true, arc, newR, isFlatArc));
                }
            }

            // стыковка соседних отрезков без дуг
            for (int i = 0; i < pts.Count - 1; i++)
            {
                if (pts[i].isArc || pts[i + 1].isArc) continue;
                var p1 = pts[i]; var p2 = pts[i + 1];
                double ax = p1.end.X - p1.start.X;
                double ay = p1.end.Y - p1.start.Y;
                double bx = p2.end.X - p2.start.X;
                double by = p2.end.Y - p2.start.Y;
                double det = ax * by - ay * bx;
                if (Math.Abs(det) < 1e-9) continue;
                double dx = p2.start.X - p1.start.X;
                double dy = p2.start.Y - p1.start.Y;
                // tInt is the intersection's position along the first segment, with 0 at its start
                // and 1 at its end.
                double tInt = (dx * by - dy * bx) / det;
                double lenI = Math.Sqrt(ax * ax + ay * ay);
                double lenJ = Math.Sqrt(bx * bx + by * by);
                // The tolerance is expressed in units of the first segment's length and allows the
                // corner up to three times the shorter segment's length beyond either end.
                // Example: lenI = 2 and lenJ = 1 give tol = 1.5, so tInt must lie in [-1.5, 2.5].
                double tol = 3.0 * Math.Min(lenI, lenJ) / (lenI < 1e-9 ? 1.0 : lenI);
                if (tInt < -tol || tInt > 1.0 + tol) continue;
                // The corner takes the average Z of the two meeting ends, while X and Y come from
                // the plan intersection.
                double midZ = (p1.end.Z + p2.start.Z) * 0.5;
                var inter = new XYZ(p1.start.X + tInt * ax, p1.start.Y + tInt * ay, midZ);
                pts[i] = (pts[i].start, inter, false, pts[i].originalCurve, 0, false);
                pts[i + 1] = (inter, pts[i + 1].end, false, pts[i + 1].originalCurve, 0, false);
            }

            // отрезки по обе стороны дуги стыкуем через их пересечение, дугу не рисуем
            for (int i = 0; i < pts.Count; i++)
            {
                var pt = pts[i];
                if (!pt.isArc) continue;

                // Only an arc with a line on both sides is replaced by a corner, and unlike the
                // join above, no distance limit is applied to the intersection. Arcs at either end
                // of the run, or next to another arc, keep their offset geometry.
                if (i > 0 && i < pts.Count - 1 && !pts[i - 1].isArc && !pts[i + 1].isArc)
                {
                    var p1 = pts[i - 1]; var p2 = pts[i + 1];
                    double ax = p1.end.X - p1.start.X;
                    double ay = p1.end.Y - p1.start.Y;
                    double bx = p2.end.X - p2.start.X;
                    double by = p2.end.Y - p2.start.Y;
                    double det = ax * by - ay * bx;
                    if (Math.Abs(det) > 1e-9)
                    {
                        double dx = p2.start.X - p1.start.X;
                        double dy = p2.start.Y - p1.start.Y;
                        double tInt = (dx * by - dy * bx) / det;
                        double midZ = (p1.end.Z + p2.start.Z) * 0.5;
                        var inter = new XYZ(p1.start.X + tInt * ax, p1.start.Y + tInt * ay, midZ);
                        pts[i - 1] = (pts[i - 1].start, inter, false, pts[i - 1].originalCurve, 0, false);
                        pts[i + 1] = (inter, pts[i + 1].end, false, pts[i + 1].originalCurve, 0, false);
                        // The corner replaces the arc, so it is set to "flat" and the
                        // arc-drawing branch below skips it. Any other arc is drawn.
                        pts[i] = (pt.start, pt.end, true, pt.originalCurve, pt.newRadius, true);
                    }
                }
            }

            foreach (var pt in pts)
            {
                // Arcs reuse the original centre, end parameters and axes with the new radius.
                // Creation errors are swallowed, so a failed arc just leaves a gap.
                if (pt.isArc && pt.originalCurve is Arc arcSeg)
                {
                    if (pt.isFlatArc) continue;
                    try
                    {
                        Arc newArc = Arc.Create(arcSeg.Center, pt.newRadius,
                            arcSeg.GetEndParameter(0), arcSeg.GetEndParameter(1),
                            arcSeg.XDirection, arcSeg.YDirection);
                        DetailCurve dcArc = doc.Create.NewDetailCurve(view, newArc);
                        if (dcArc != null && gs != null) dcArc.LineStyle = gs;
                    }
                    catch { }
                }
                else
                {
                    // Segments shorter than 1e-6 produce no element and are left out of the
                    // returned list.
                    DetailLine dl = MakeDetailLineReturn(doc, view, pt.start, pt.end, gs);
                    if (dl != null) detAdded.Add(dl);
                }
            }
            return detAdded;
        }

        /// <summary>
        /// То же, что MakeDetailLine, но возвращает созданную линию.
        /// </summary>
        public static DetailLine MakeDetailLineReturn(Document doc, View view, XYZ start, XYZ end, GraphicsStyle gs)
        {
            // Points closer than 1e-6 produce no element and return null. The result is also null
            // when the created curve is not a DetailLine.
            if (start.DistanceTo(end) < 1e-6) return null;
            var dl = doc.Create.NewDetailCurve(view, Line.CreateBound(start, end)) as DetailLine;
            if (dl != null && gs != null) dl.LineStyle = gs;
            return dl;
        }

        /// <summary>
        /// Curves that end at or before s are skipped, the curve containing s is trimmed to start
        /// at s, and later curves are kept whole. Example: lengths 3 and 4 with s = 5 skip the
        /// first curve and keep the second half of the second. s ≤ 0 returns the whole chain, and s
        /// at or beyond the total length returns an empty list.
        /// </summary>
        private static List<Curve> SubChainFromS(List<Curve> chain, double s, List<int> idx = null)
        {
            var result = new List<Curve>();
            double acc = 0.0;
            for (int ci = 0; ci < chain.Count; ci++)
            {
                var c = chain[ci];
                double len = c.Length;
                // Using <= means an s exactly on a joint starts the result at the next curve, with
                // no zero-length piece.
                if (acc + len <= s)
                {
                    acc += len;
                    continue;
                }
                double p0 = c.GetEndParameter(0);
                double p1 = c.GetEndParameter(1);
                if (acc < s)
                {
                    double frac = (s - acc) / len;
                    double splitParam = p0 + frac * (p1 - p0);
                    try
                    {
                        Curve split = c.Clone();
                        split.MakeBound(splitParam, p1);
                        result.Add(split);
                        idx?.Add(ci);
                    }
                    catch { result.Add(c); idx?.Add(ci); }
                }
                else { result.Add(c); idx?.Add(ci); }
                acc += len;
            }
            return result;
        }

        public static void MakeDetailLine(Document doc, View view, XYZ start, XYZ end, GraphicsStyle gs)
        {
            // Same rules as MakeDetailLineReturn, but the created line is not returned.
            if (start.DistanceTo(end) < 1e-6) return;
            var dl = doc.Create.NewDetailCurve(view, Line.CreateBound(start, end)) as DetailLine;
            if (dl != null && gs != null) dl.LineStyle = gs;
        }

        public static List<string> CollectLineStyles(Document doc)
        {
            // Keeps projection styles whose category's parent is the Lines category, i.e. the
            // view's line-style subcategories, sorted by name.
            var names = new FilteredElementCollector(doc)
                .OfClass(typeof(GraphicsStyle))
                .Cast<GraphicsStyle>()
                .Where(gs => gs.GraphicsStyleType == GraphicsStyleType.Projection
                          && (gs.GraphicsStyleCategory?.Parent?.Id == doc.Settings.Categories
                              .get_Item(BuiltInCategory.OST_Lines).Id))
                .Select(gs => gs.Name)
                .OrderBy(n => n)
                .ToList();
            // The placeholder at index 0 is the name ResolveStyle maps back to null.
            names.Insert(0, "<Default>");
            return names;
        }

        /// <summary>
        /// Скругление углов между соседними отрезками цепочки дугой радиуса radiusFt: точки касания
        /// лежат на расстоянии radiusFt / tan(α/2) от вершины. Если отрезок слишком короткий или угол
        /// вырожден — угол остаётся без скругления. Старые линии заменяются обрезанными отрезками и
        /// дугой; возвращает итоговую цепочку отрезков.
        /// </summary>
        public static List<DetailLine> FilletChainCorners(Document doc, View view,
            List<DetailLine> segs, double radiusFt, GraphicsStyle gs)
        {
            // cur carries the running segment between iterations. After a successful fillet it is
            // the newly trimmed second line, so the next corner trims that line again from its far
            // end. The result lists only lines, and arcs are created in the view without being
            // returned. An empty input gives an empty result.
            var result = new List<DetailLine>();
            if (segs.Count == 0) return result;
            var cur = doc.GetElement(segs[0].Id) as DetailLine;
            if (cur == null) return result;

            for (int si = 1; si < segs.Count; si++)
            {
                var nxt = doc.GetElement(segs[si].Id) as DetailLine;
                // A next segment that no longer resolves to a DetailLine stops the walk. The
                // result then ends with cur, and later entries of segs are left out.
                if (nxt == null)
                {
                    result.Add(cur);
                    cur = null;
                    break;
                }
                var la = (cur.GeometryCurve as Line);
                var lb = (nxt.GeometryCurve as Line);
                // Corners with a non-line neighbour are left untouched and the neighbour simply
                // becomes the next cur.
                if (la == null || lb == null)
                {
                    result.Add(cur);
                    cur = nxt;
                    continue;
                }

                XYZ A = la.GetEndPoint(0), B1 = la.GetEndPoint(1);
                XYZ C = lb.GetEndPoint(0), D  = lb.GetEndPoint(1);

                // точка пересечения линий (по их продолжениям) на плоскости
                double ax = B1.X - A.X;
                double ay = B1.Y - A.Y;
                double bx = D.X - C.X;
                double by = D.Y - C.Y;
                double det = ax * by - ay * bx;
                if (Math.Abs(det) < 1e-9)
                {
                    result.Add(cur);
                    cur = nxt;
                    continue;
                }
                double dx = C.X - A.X;
                double dy = C.Y - A.Y;
                double t = (dx * by - dy * bx) / det;
                double zK = (B1.Z + C.Z) * 0.5;
                // P is the corner point in plan, where the two lines or their extensions meet. Its
                // Z is the average of the two meeting ends.
                XYZ P = new XYZ(A.X + t * ax, A.Y + t * ay, zK);

                // единичные векторы вдоль каждой линии от вершины (по направлению хода)
                XYZ uA = (A - P);   // A лежит "до" P
                XYZ uC = (D - P);   // D лежит "после" P
                XYZ uA2 = new XYZ(uA.X, uA.Y, 0).Normalize();
                XYZ uC2 = new XYZ(uC.X, uC.Y, 0).Normalize();

                // ang is half of the angle between the legs at P. Example: a 90° corner gives ang
                // = 45°, tan = 1 and a tangent offset equal to the radius. A value near 0 means
                // the legs fold back onto each other.
                double ang = Math.Acos(Math.Max(-1.0, Math.Min(1.0, uA2.DotProduct(uC2)))) / 2.0;
                if (ang < 1e-4 || ang > Math.PI - 1e-4)
                {
                    result.Add(cur);
                    cur = nxt;
                    continue;
                }

                // смещение точек касания от вершины = радиус / tan(ang)
                double rt = radiusFt / Math.Tan(ang);

                // если касательные зайдут за концы (линия короче rt) — отказ, без филе
                double lengthA = A.DistanceTo(P);
                // Example: radius 1 on a 90° corner needs both legs, measured from P, to be longer
                // than 1. Otherwise the corner stays sharp.
                if (rt >= lengthA - 1e-6)
                {
                    result.Add(cur);
                    cur = nxt;
                    continue;
                }
                double lengthC = D.DistanceTo(P);
                if (rt >= lengthC - 1e-6)
                {
                    result.Add(cur);
                    cur = nxt;
                    continue;
                }

                XYZ T1 = P + uA2 * rt;
                XYZ T2 = P + uC2 * rt;

                // центр дуги: вершина + биссектриса * (радиус / sin(ang))
                XYZ xSum = uA2 + uC2;
                XYZ bis = new XYZ(xSum.X, xSum.Y, 0).Normalize();
                // The centre lies on the bisector at distance radius / sin(ang) from P. For a 90°
                // corner with radius 1 that is about 1.414.
                double h = radiusFt / Math.Sin(ang);
                XYZ center = new XYZ(P.X + bis.X * h, P.Y + bis.Y * h, zK);

                // середина дуги — от центра в сторону вершины
                XYZ cToP = P - center;
                XYZ cToPFlat = new XYZ(cToP.X, cToP.Y, 0).Normalize();
                // The third point of the arc lies on the centre-to-P line at one radius from the
                // centre. That places it on the arc's middle, facing the corner.
                XYZ mid = center + cToPFlat * radiusFt;

                Arc arc;
                try { arc = Arc.Create(T1, T2, mid); }
                catch { result.Add(cur); cur = nxt; continue; }
                if (arc == null || arc.Length < 1e-9) { result.Add(cur); cur = nxt; continue; }

                // оставшиеся отрезки не должны быть короче 1 мм
                if (A.DistanceTo(T1) < 0.0032808398950131233) { result.Add(cur); cur = nxt; continue; }
                if (D.DistanceTo(T2) < 0.0032808398950131233) { result.Add(cur); cur = nxt; continue; }

                // создаём два обрезанных отрезка в стилях исходных линий и дугу
                // (стиль дуги: заданный, иначе стиль первой или второй линии), старые удаляем
                var gsCur = cur.LineStyle as GraphicsStyle;
                var gsNxt = nxt.LineStyle as GraphicsStyle;
                var styleUse = gs ?? gsCur ?? gsNxt;

                // The kept ends are flattened to the corner's Z, so the two trimmed lines and the
                // arc lie at one height.
                var l1 = Line.CreateBound(new XYZ(A.X, A.Y, zK), T1);
                var l2 = Line.CreateBound(T2, new XYZ(D.X, D.Y, zK));
                var dlNew1 = doc.Create.NewDetailCurve(view, l1) as DetailLine;
                var dlNew2 = doc.Create.NewDetailCurve(view, l2) as DetailLine;
                var dlArc  = doc.Create.NewDetailCurve(view, arc);

                // If any of the three elements fails to create, the others are deleted and the
                // corner is left as it was.
                if (dlNew1 == null || dlNew2 == null || dlArc == null)
                {
                    if (dlNew1 != null) { try { doc.Delete(dlNew1.Id); } catch { } }
                    if (dlNew2 != null) { try { doc.Delete(dlNew2.Id); } catch { } }
                    if (dlArc != null) { try { doc.Delete(dlArc.Id); } catch { } }
                    result.Add(cur);
                    cur = nxt;
                    continue;
                }

                if (gsCur != null) dlNew1.LineStyle = gsCur;
                if (gsNxt != null) dlNew2.LineStyle = gsNxt;
                if (styleUse != null) dlArc.LineStyle = styleUse;

                // The originals are deleted only after all three replacements exist. A failed
                // delete is ignored.
                try { doc.Delete(cur.Id); } catch { }
                try { doc.Delete(nxt.Id); } catch { }

                result.Add(dlNew1);
                cur = dlNew2;
            }

            if (cur != null) result.Add(cur);
            return result;
        }

        /// <summary>
        /// Довязка параллельных линий к найденным ответвлениям. Для каждой пары (параллельная линия,
        /// ответвление), у которой пересечение их продолжений лежит у конца параллельной линии и в
        /// пределах ответвления, концы обеих линий протягиваются в точку пересечения, а угол
        /// скругляется радиусом radiusFt (при radiusFt &gt; 0). Пары обрабатываются от ближних к
        /// дальним, каждая линия — не более одного раза.
        /// </summary>
        public static void FilletParallelAtBranches(
            Document doc, View view,
            List<DetailLine> parallels, List<DetailLine> branches,
            double radiusFt, GraphicsStyle gs)
        {
            // Both margins are fractions of a line's own length in its parametric coordinate (0 at
            // the start, 1 at the end). MARGIN is how far an extension may reach past an end.
            // MARGIN_ENDPOINT is how far inside an end an intersection may fall and still count as
            // that end.
            const double MARGIN = 0.15, MARGIN_ENDPOINT = 0.25;

            // --- Поиск пар: пересечение продолжений параллельной линии и ответвления.
            var pairs = new System.Collections.Generic.List<(ElementId parId, ElementId brId, XYZ pt, int parEnd, int brEnd, double distToP1)>();
            foreach (var par in parallels)
            {
                if (par == null) continue;
                DetailLine parDl;
                try { parDl = doc.GetElement(par.Id) as DetailLine; } catch { continue; }
                if (parDl == null) continue;
                var parLine = parDl.GeometryCurve as Line;
                if (parLine == null) continue;
                XYZ pStart = parLine.GetEndPoint(0), pEnd = parLine.GetEndPoint(1);

                foreach (var br in branches)
                {
                    if (br == null) continue;
                    DetailLine brDl;
                    try { brDl = doc.GetElement(br.Id) as DetailLine; } catch { continue; }
                    if (brDl == null) continue;
                    var brLine = brDl.GeometryCurve as Line;
                    if (brLine == null) continue;
                    XYZ bStart = brLine.GetEndPoint(0), bEnd = brLine.GetEndPoint(1);

                    double dx = pEnd.X - pStart.X, dy = pEnd.Y - pStart.Y;
                    double ex = bEnd.X - bStart.X, ey = bEnd.Y - bStart.Y;
                    double det = dx * ey - dy * ex;
                    if (Math.Abs(det) < 1e-9) continue;   // совсем параллельны — пересечения нет
                    double ddx = bStart.X - pStart.X, ddy = bStart.Y - pStart.Y;
                    // t is the intersection's position along the parallel line and u its position
                    // along the branch, both in the 0-to-1 scale of their lines.
                    double t = (ddx * ey - ddy * ex) / det;
                    double u = (ddx * dy - ddy * dx) / det;
                    double zFlat = (pStart.Z + bStart.Z) * 0.5;
                    XYZ pt = new XYZ(pStart.X + t * dx, pStart.Y + t * dy, zFlat);

                    // Near start means t lies in (-0.15, 0.25), near end means t lies in (0.75,
                    // 1.15). The ranges cannot overlap, and anything in the middle of the parallel
                    // is not a candidate.
                    bool nearStart = (t > -MARGIN) && (t < MARGIN_ENDPOINT);
                    bool nearEnd = (t > 1.0 - MARGIN_ENDPOINT) && (t < 1.0 + MARGIN);
                    if (!nearStart && !nearEnd) continue;
                    int parEnd = nearStart ? 0 : 1;
                    // Example: a parallel from (0,0) to (10,0) and a branch from (10.5,-3) to
                    // (10.5,2) meet at (10.5,0). That gives t = 1.05 (near end) and u = 0.6
                    // (within the branch), so the pair is kept with distToP1 = 0.5.
                    if (u < -MARGIN || u > 1.0 + MARGIN) continue;

                    // The branch end nearer the intersection is the one moved, so the far end of
                    // the branch stays fixed.
                    int brEnd = (bStart.DistanceTo(pt) < bEnd.DistanceTo(pt)) ? 0 : 1;
                    double distToP1 = Math.Min(pStart.DistanceTo(pt), pEnd.DistanceTo(pt));
                    pairs.Add((par.Id, br.Id, pt, parEnd, brEnd, distToP1));
                }
            }

            // Сортируем: пересечения ближе к концу параллельной линии — первыми.
            pairs.Sort((a, b) => a.distToP1.CompareTo(b.distToP1));

            var taken = new System.Collections.Generic.HashSet<ElementId>();
            // Pairs are applied in sorted order, and taken makes each parallel and each branch
            // take part in at most one corner, even if later pairs would also match.
            foreach (var (parId, brId, pt, parEnd, brEnd, _) in pairs)
            {
                if (taken.Contains(parId) || taken.Contains(brId)) continue;
                DetailLine parDl, brDl;
                try { parDl = doc.GetElement(parId) as DetailLine; brDl = doc.GetElement(brId) as DetailLine; }
                catch { continue; }
                if (parDl == null || brDl == null) continue;
                SnapEndpointToCorner(doc, parDl, parEnd, pt);
                SnapEndpointToCorner(doc, brDl,  brEnd,  pt);
                // после изменения геометрии перечитываем элементы
                try { parDl = doc.GetElement(parId) as DetailLine; brDl = doc.GetElement(brId) as DetailLine; } catch { continue; }
                if (parDl == null || brDl == null) continue;
                // With no usable radius, the two lines are only extended to meet at a sharp
                // corner.
                if (radiusFt <= 1e-6) { taken.Add(parId); taken.Add(brId); continue; }
                ApplyHRFillet(doc, view, parDl, parEnd, brDl, brEnd, pt, radiusFt, gs);
                taken.Add(parId); taken.Add(brId);
            }
        }

        /// <summary>
        /// Переносит конец endIndex линии в точку snappedPt (XY — из snappedPt,
        /// Z — от другого конца линии).
        /// </summary>
        private static void SnapEndpointToCorner(Document doc, DetailLine dl, int endIndex, XYZ snappedPt)
        {
            // The other end stays fixed. If the moved end would coincide with it, nothing changes,
            // and any API exception is swallowed.
            try
            {
                var cur = dl.GeometryCurve as Line;
                if (cur == null) return;
                XYZ otherEnd = cur.GetEndPoint(endIndex == 0 ? 1 : 0);
                XYZ snapped = new XYZ(snappedPt.X, snappedPt.Y, otherEnd.Z);
                if (otherEnd.DistanceTo(snapped) < 1e-6) return;
                Line nc = (endIndex == 0)
                    ? Line.CreateBound(snapped, otherEnd)
                    : Line.CreateBound(otherEnd, snapped);
                dl.SetGeometryCurve(nc, false);
            }
            catch { }
        }

        /// <summary>
        /// Скругляет угол corner между линиями lA и lB (endA / endB — индексы их концов в углу)
        /// дугой радиуса radiusFt. Исходные линии заменяются отрезками, обрезанными до точек
        /// касания, и дугой в одном стиле: заданном gs или стиле lA. Если дуга не помещается —
        /// ничего не меняется.
        /// </summary>
        private static void ApplyHRFillet(
            Document doc, View view,
            DetailLine lA, int endA,
            DetailLine lB, int endB,
            XYZ corner, double radiusFt, GraphicsStyle gs)
        {
            // endA and endB name the ends lying at the corner. vA and vB therefore point from the
            // corner towards the far ends, and the same half-angle geometry as FilletChainCorners
            // follows from them.
            try
            {
                var newLA = lA.GeometryCurve as Line;
                var newLB = lB.GeometryCurve as Line;
                if (newLA == null || newLB == null) return;

                double zK = corner.Z;
                XYZ vA = (endA == 1) ? (newLA.GetEndPoint(0) - corner) : (newLA.GetEndPoint(1) - corner);
                XYZ vB = (endB == 1) ? (newLB.GetEndPoint(0) - corner) : (newLB.GetEndPoint(1) - corner);
                XYZ uA = new XYZ(vA.X, vA.Y, 0).Normalize();
                XYZ uB = new XYZ(vB.X, vB.Y, 0).Normalize();

                double ang = Math.Acos(Math.Max(-1.0, Math.Min(1.0, uA.DotProduct(uB)))) / 2.0;
                if (ang < 1e-4 || ang > Math.PI - 1e-4) return;
                double tanAng = Math.Tan(ang);
                if (Math.Abs(tanAng) < 1e-9) return;

                double rt = radiusFt / tanAng;

                XYZ origA = (endA == 1) ? newLA.GetEndPoint(0) : newLA.GetEndPoint(1);
                XYZ origB = (endB == 1) ? newLB.GetEndPoint(0) : newLB.GetEndPoint(1);

                // Each leg must be longer, from the corner, than the tangent offset, or the arc
                // would extend past the line's far end.
                if (rt >= corner.DistanceTo(origA) - 1e-6) return;   // точка касания за концом линии
                if (rt >= corner.DistanceTo(origB) - 1e-6) return;

                XYZ T1 = corner + uA * rt;
                XYZ T2 = corner + uB * rt;

                XYZ xSum = uA + uB;
                XYZ bis = new XYZ(xSum.X, xSum.Y, 0).Normalize();
                double h = radiusFt / Math.Sin(ang);
                XYZ center = new XYZ(corner.X + bis.X * h, corner.Y + bis.Y * h, zK);

                XYZ cCorner = corner - center;
                XYZ cCornerFlat = new XYZ(cCorner.X, cCorner.Y, 0).Normalize();
                XYZ mid = center + cCornerFlat * radiusFt;

                Arc arc;
                try { arc = Arc.Create(T1, T2, mid); }
                catch { return; }
                if (arc == null || arc.Length < 1e-9) return;

                XYZ startA = new XYZ(origA.X, origA.Y, zK);
                XYZ startB = new XYZ(origB.X, origB.Y, zK);

                // оставшиеся отрезки не должны быть короче 1 мм
                if (startA.DistanceTo(T1) < 0.0032808398950131233) return;
                if (startB.DistanceTo(T2) < 0.0032808398950131233) return;

                // стиль новых линий: заданный или стиль линии lA
                var newStyleA = gs ?? (lA.LineStyle?.Id != null && lA.LineStyle.Id != ElementId.InvalidElementId
                    ? doc.GetElement(lA.LineStyle.Id) as GraphicsStyle : null);

                Line clA, clB;
                try
                {
                    clA = Line.CreateBound(startA, T1);
                    clB = Line.CreateBound(startB, T2);
                }
                catch { return; }

                var dlNewA = doc.Create.NewDetailCurve(view, clA) as DetailLine;
                var dlNewB = doc.Create.NewDetailCurve(view, clB) as DetailLine;
                var dlArc  = doc.Create.NewDetailCurve(view, arc);
                // If any of the three elements fails to create, the created ones are removed and
                // the original lines stay.
                if (dlNewA == null || dlNewB == null || dlArc == null)
                {
                    if (dlNewA != null) { try { doc.Delete(dlNewA.Id); } catch { } }
                    if (dlNewB != null) { try { doc.Delete(dlNewB.Id); } catch { } }
                    if (dlArc  != null) { try { doc.Delete(dlArc.Id); } catch { } }
                    return;
                }
                if (newStyleA != null)
                {
                    dlNewA.LineStyle = newStyleA;
                    dlNewB.LineStyle = newStyleA;
                    dlArc.LineStyle = newStyleA;
                }
                doc.Delete(lA.Id);
                doc.Delete(lB.Id);
            }
            catch { }
        }

        /// <summary>
        /// Стиль линий по имени ("" / null / "&lt;Default&gt;" → null).
        /// </summary>
        public static GraphicsStyle ResolveStyle(Document doc, string name)
        {
            // The placeholder check runs before trimming, and the comparison ignores case. A name
            // that matches nothing returns null.
            if (string.IsNullOrEmpty(name) || name == "<Default>") return null;
            name = name.Trim();
            var styles = new FilteredElementCollector(doc)
                .OfClass(typeof(GraphicsStyle)).Cast<GraphicsStyle>()
                .Where(gs => gs.GraphicsStyleType == GraphicsStyleType.Projection &&
                             string.Equals(gs.Name, name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var linesCat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            // Предпочитаем стиль из категории линий, иначе — первый с таким именем.
            return styles.FirstOrDefault(gs => gs.GraphicsStyleCategory?.Parent != null
                          && linesCat != null
                          && gs.GraphicsStyleCategory.Parent.Id == linesCat.Id)
                ?? styles.FirstOrDefault();
        }

        /// <summary>Id всех кривых в виде.</summary>
        public static HashSet<ElementId> CurveIdsInView(Document doc, View view)
        {
            // Meant as a before-snapshot: taken ahead of drawing and handed to ApplyStyleToNew
            // afterwards, it lets only the curves added in between be restyled.
            var ids = new HashSet<ElementId>();
            foreach (ElementId eid in new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(CurveElement)).ToElementIds())
                ids.Add(eid);
            return ids;
        }

        /// <summary>
        /// Назначить стиль всем новым (относительно before) кривым в виде.
        /// </summary>
        public static void ApplyStyleToNew(Document doc, View view, HashSet<ElementId> before, GraphicsStyle gs)
        {
            // A null style leaves everything unchanged. Curves already in that style are skipped,
            // and a curve that rejects the style is ignored.
            if (gs == null) return;
            foreach (var ce in new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(CurveElement)).Cast<CurveElement>())
            {
                if (before.Contains(ce.Id)) continue;
                try
                {
                    if (ce.LineStyle != null && ce.LineStyle.Id == gs.Id) continue;
                    ce.LineStyle = gs;
                }
                catch { }
            }
        }
    }
}
