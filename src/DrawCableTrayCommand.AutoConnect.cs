/*
 * Works on the nodes and node-index pairs of a drawn cable-tray network. PairNames labels each
 * pair with the name of the nearest raw source segment, using a coarse grid index with fallbacks.
 * DeleteTagged removes trays and fittings by Comments tag. AutoConnectEnds finds tray ends used by
 * one pair, picks the closest electrical equipment or fixture in reach, may shorten the tray, and
 * connects it. While it runs it sets the shared static join state, then restores that state and
 * the session counters.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRABEBEX
{
    public partial class DrawCableTrayCommand : IExternalCommand
    {
        /// <summary>
        /// Returns one name per pair, taken from the raw segment nearest the pair's midpoint; names
        /// is parallel to raw.
        /// </summary>
        private static string[] PairNames(System.Collections.Generic.List<XYZ[]> raw,
            System.Collections.Generic.List<string> names,
            System.Collections.Generic.List<XYZ> nodes,
            System.Collections.Generic.List<int[]> pairs)
        {
            var res = new string[pairs.Count];
            // On missing, empty or mismatched input the result is all nulls, one per pair.
            if (names == null || raw.Count == 0 || names.Count != raw.Count) return res;
            bool any = false;
            foreach (var nm in names) if (!string.IsNullOrEmpty(nm)) { any = true; break; }
            if (!any) return res;
            // cs is the grid cell edge; tol widens each segment's box so that any segment within
            // tol of a point is registered in that point's cell.
            double tol = SnapFt + 2 * MMF; double cs = 10.0; // index reach: snap + 2 mm
            var grid = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<int>>();
            var big = new System.Collections.Generic.List<int>();
            for (int k = 0; k < raw.Count; k++)
            {
                XYZ a = raw[k][0], b = raw[k][1];
                int i0 = (int)System.Math.Floor((Math.Min(a.X, b.X) - tol) / cs), i1 = (int)System.Math.Floor((Math.Max(a.X, b.X) + tol) / cs);
                int j0 = (int)System.Math.Floor((Math.Min(a.Y, b.Y) - tol) / cs), j1 = (int)System.Math.Floor((Math.Max(a.Y, b.Y) + tol) / cs);
                // Segments whose widened box spans more than 400 cells go to big instead; e.g. 30
                // × 15 cells = 450 is too many.
                if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) > 400) { big.Add(k); continue; }
                for (int i = i0; i <= i1; i++) for (int j = j0; j <= j1; j++)
                {
                    List<int> l; long ck = CellKey(i, j);
                    if (!grid.TryGetValue(ck, out l)) { l = new List<int>(); grid[ck] = l; }
                    l.Add(k);
                }
            }
            for (int p = 0; p < pairs.Count; p++)
            {
                XYZ pa = nodes[pairs[p][0]], pb = nodes[pairs[p][1]];
                // Z is dropped, so matching is by plan position only.
                XYZ mid = new XYZ((pa.X + pb.X) / 2, (pa.Y + pb.Y) / 2, 0);
                double best = double.MaxValue; int bi = -1;
                List<int> cand;
                // Only the midpoint's own cell is searched; the widening at registration is what
                // makes that enough for matches within tol.
                if (grid.TryGetValue(CellKey((int)System.Math.Floor(mid.X / cs), (int)System.Math.Floor(mid.Y / cs)), out cand))
                {
                    foreach (int ck in cand)
                    {
                        double si = DistXY(mid, raw[ck][0], raw[ck][1]);
                        // Under 2 mm counts as the segment itself, so the scan stops early.
                        if (si < best) { best = si; bi = ck; if (si < 2 * MMF) break; }
                    }
                }
                // Oversized segments are scanned only when the grid gave no near-exact hit.
                if (best >= 2 * MMF)
                {
                    foreach (int ck in big)
                    {
                        double si = DistXY(mid, raw[ck][0], raw[ck][1]);
                        if (si < best) { best = si; bi = ck; if (si < 2 * MMF) break; }
                    }
                }
                // Full linear scan as a last resort, so a non-empty raw always yields some
                // segment, even one farther than tol.
                if (bi < 0 || best > tol)
                    for (int ck = 0; ck < raw.Count; ck++)
                    {
                        double si = DistXY(mid, raw[ck][0], raw[ck][1]);
                        if (si < best) { best = si; bi = ck; if (si < 2 * MMF) break; }
                    }
                res[p] = bi >= 0 ? names[bi] : null;
            }
            return res;
        }

        /// <summary>
        /// Appends nm to the node's list once; null or empty names are ignored.
        /// </summary>
        private static void AddNodeNm(System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<string>> d, int node, string nm)
        { if (string.IsNullOrEmpty(nm)) return; List<string> l; if (!d.TryGetValue(node, out l)) { l = new List<string>(); d[node] = l; } if (!l.Contains(nm)) l.Add(nm); }
        private static int DeleteTagged(Document doc, string tag)
        {
            return DeleteTagged(doc, new System.Collections.Generic.HashSet<string> { tag });
        }

        /// <summary>
        /// Deletes cable trays and fittings whose Comments value exactly equals one of tags and
        /// returns how many were deleted.
        /// </summary>
        private static int DeleteTagged(Document doc, System.Collections.Generic.ICollection<string> tags)
        {
            var ids = new List<ElementId>();
            try
            {
                var f = new ElementMulticategoryFilter(new System.Collections.Generic.List<BuiltInCategory> { BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting });
                foreach (Element e in new FilteredElementCollector(doc).WherePasses(f).WhereElementIsNotElementType())
                {
                    // Tags live in the instance Comments parameter.
                    var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    var s = p?.AsString();
                    if (s != null && tags.Contains(s)) ids.Add(e.Id);
                }
            }
            catch { }
            // A failure while collecting is swallowed, and the ids gathered so far are still
            // processed.
            int n = 0;
            foreach (ElementId id in ids)
            {
                // The existence check skips elements that an earlier delete already removed, so n
                // counts only real deletions.
                try { if (doc.GetElement(id) != null) { doc.Delete(id); n++; } }
                catch { /* skip undeletable */ }
            }
            return n;
        }

        // ------------------------------------------------------------------
        // Final step: connect each free drawn-tray end (a node used by one
        // tray only) that lies near electrical equipment or a fixture. The
        // target is the nearest one by horizontal bounding-box distance. When
        // the tray can't reach the target at its width, the run is cut back
        // (Auto Cut) before connecting. Each connect runs in a sub-transaction
        // so a failure leaves its tray unchanged. Trays/fittings made here are
        // reported through the out counters, not the session totals.
        // ------------------------------------------------------------------
        private static void AutoConnectEnds(Document doc, ViewPlan plan, DrawCableTrayWindow win,
            System.Collections.Generic.List<XYZ> nodes, System.Collections.Generic.List<int[]> pairs,
            System.Collections.Generic.List<Tuple<Element, int, int>> made, string tag,
            out int okN, out int failN, out int exT, out int exFit, out int exX, out double exL)
        {
            // The early returns below happen before the try, so in those cases every out value
            // stays 0.
            okN = 0; failN = 0; exT = 0; exFit = 0; exX = 0; exL=0;
            var deg = new System.Collections.Generic.Dictionary<int, int>();
            // deg counts how many pairs use each node; a count of 1 marks an open end of the
            // network.
            foreach (int[] p in pairs) foreach (int i in p) { int c; deg.TryGetValue(i, out c); deg[i] = c + 1; }
            var ends = new List<Tuple<Element, int>>();
            foreach (Tuple<Element, int, int> m in made)
            {
                // Each made entry is (tray, start node, end node); either node may qualify, and
                // nodes in _netCut are excluded.
                int dA; if (deg.TryGetValue(m.Item2, out dA) && dA == 1 && (_netCut == null || !_netCut.Contains(m.Item2))) ends.Add(Tuple.Create(m.Item1, m.Item2));
                int dB; if (deg.TryGetValue(m.Item3, out dB) && dB == 1 && (_netCut == null || !_netCut.Contains(m.Item3))) ends.Add(Tuple.Create(m.Item1, m.Item3));
            }
            if (ends.Count == 0) return;
            var tgt = new System.Collections.Generic.List<Tuple<Element, BoundingBoxXYZ>>();
            try
            {
                // Target set: electrical equipment and fixtures visible in the plan, indexed by bounding box.
                var hf = new ElementMulticategoryFilter(new System.Collections.Generic.List<BuiltInCategory> { BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalFixtures });
                // Targets are gathered from the given plan, or from the active view when plan is
                // null.
                foreach (Element e in new FilteredElementCollector(doc, plan != null ? plan.Id : doc.ActiveView.Id).WherePasses(hf).WhereElementIsNotElementType())
                {
                    BoundingBoxXYZ bb = e.get_BoundingBox(null);
                    if (bb != null) tgt.Add(Tuple.Create(e, bb));
                }
            }
            catch { }
            if (tgt.Count == 0) return;
            // A positive AutoElMm from the window fixes the reach and overrides the computed one.
            double userWin = win.AutoElMm > 0 ? win.AutoElMm * MMF : 0;
            // Session counters are snapshotted here so that the finally block can measure and undo
            // this method's share.
            int cTs = _stTrays, cFs = _stFit, cFl = _stFail;
            double cL = _stLenFt; _joinTag = tag; double parMin = MinSegMm; _dropFirst = true;
            try {
            foreach (Tuple<Element, int> it in ends)
            {
                XYZ bn = nodes[it.Item2];
                Connector cc = NearestFree(it.Item1, bn);
                // The tray must have a free connector within 5 mm of the end node, otherwise the
                // end is skipped without counting a failure.
                if (cc == null || cc.Origin.DistanceTo(bn) > 5 * MMF) continue;
                    Element el = null; double bd = double.MaxValue;
                    foreach (var pr in tgt)
                    {
                        BoundingBoxXYZ bb = pr.Item2;
                        // dx and dy are zero when the node lies inside the box's plan extent,
                        // giving the horizontal distance from point to box.
                        double dx = Math.Max(Math.Max(bb.Min.X - bn.X, 0), bn.X - bb.Max.X);
                        double dy = Math.Max(Math.Max(bb.Min.Y - bn.Y, 0), bn.Y - bb.Max.Y);
                        double d = Math.Sqrt(dx * dx + dy * dy);
                        // For example, with no window value and dz = 2 ft, the reach is max(4.92,
                        // 5.28) = 5.28 ft.
                        double dz = Math.Max(Math.Max(bb.Min.Z - bn.Z, 0), bn.Z - bb.Max.Z);
                        // Reach: 1.5 m, or 1 m beyond the vertical gap to the target
                        double reach = userWin > 0 ? userWin : Math.Max(4.921259842519685, dz + 3.2808398950131235);
                        if (d <= reach && d < bd) { bd = d; el = pr.Item1; }
                    }
                    if (el == null) continue;
                    {
                        // The tray must fit by 300 mm at minimum, or by its own width when wider.
                        LocationCurve fcu = it.Item1.Location as LocationCurve; Line cutLine = null;
                        // hostW is in mm: the tray width, raised to FitRoomMm when the tray is
                        // narrower.
                        double hostW = Math.Max(FitRoomMm, ParamFt(it.Item1, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM) / MMF);
                        double runMm = 0; try { LocationCurve rlc2 = it.Item1.Location as LocationCurve; if (rlc2 != null) runMm = rlc2.Curve.Length / MMF; } catch { }
                        // A run shorter than hostW cannot keep hostW after any cut, so it fails at
                        // once.
                        if (runMm < hostW) { failN++; continue; }
                        // MinSegMm is restored to parMin in the finally block.
                        MinSegMm = hostW;
                        try
                        {
                            XYZ np = cc.Origin; XYZ qp = Util.NearestSurfacePt(el, np);
                            // Cut-back is tried only for straight runs whose target sits at
                            // least hostW above or below the connector.
                            if (qp != null && fcu != null && fcu.Curve is Line && Math.Abs(qp.Z - np.Z) / MMF >= hostW)
                            {
                            double horiz = Math.Sqrt((qp.X - np.X) * (qp.X - np.X) + (qp.Y - np.Y) * (qp.Y - np.Y));
                            // Gaps under 10 mm or of at least hostW are connected as they are;
                            // only gaps in between need a cut.
                            if (horiz / MMF >= 10.0 && horiz / MMF < hostW)
                            {
                                // Cut-back needs Auto Cut checked (default) — unchecked = leave it for manual reroute
                                if (!win.AutoCut) { failN++; continue; }
                                Curve cv = fcu.Curve;
                                // The endpoint nearer the connector moves and the other stays
                                // fixed.
                                XYZ c0 = cv.GetEndPoint(0), c1 = cv.GetEndPoint(1); bool anchor1 = c1.DistanceTo(np) <= c0.DistanceTo(np);
                                XYZ anc = anchor1 ? c0 : c1, mov = anchor1 ? c1 : c0; XYZ un = (mov - anc).Normalize();
                                // Step the moving end back in 10 mm steps until it clears the target by the tray width
                                bool okc = false; XYZ nm = mov;
                                // The cap keeps at least hostW of tray; e.g. runMm 1000 and hostW
                                // 300 allow steps up to 700 mm. If the tray points straight at a
                                // target 120 mm away, stepping 180 mm reaches 300.
                                for (double tryMm = 10.0; tryMm <= runMm - hostW; tryMm += 10.0)
                                {
                                    nm = mov - un * (tryMm * MMF);
                                    if (Math.Sqrt((qp.X - nm.X) * (qp.X - nm.X) + (qp.Y - nm.Y) * (qp.Y - nm.Y)) / MMF >= hostW) { okc = true; break; }
                                }
                                    if (!okc) { failN++; continue; }
                                    // The cut is only built here; it is applied inside the
                                    // sub-transaction below.
                                    cutLine = Line.CreateBound(anc, nm);
                                }
                            }
                        }
                        catch { failN++; continue; }
                    // Cut + connect in a sub-transaction: a failed connect rolls back the cut
                    // too, so failures leave their tray unchanged for the user to re-route.
                    string jTag2 = null; int jPts2 = 0;
                    bool okc2 = false;
                    using (SubTransaction jsub2 = new SubTransaction(doc))
                    { jsub2.Start();
                    // Regenerate updates the geometry after shortening so that ConnectTrays sees
                    // the moved end.
                    try { if (cutLine != null) { fcu.Curve = cutLine; doc.Regenerate(); } okc2 = ConnectTrays(doc, it.Item1, el, true, plan, win, out jTag2, out jPts2); }
                    catch { okc2 = false; }
                    if (okc2) jsub2.Commit(); else jsub2.RollBack(); }
                    // okN and failN count ends; ends without a free connector or a target in reach
                    // count in neither.
                    if (okc2) okN++; else failN++;
                    }
                }
            } finally { _joinTag = null; _dropFirst = false; MinSegMm = parMin;
                    // The growth of each session counter during this method goes to the out
                    // values, and the counters are then reset to the snapshot.
                    exT = _stTrays - cTs; exFit = _stFit - cFs; exX = _stFail - cFl; exL = _stLenFt-cL;
                    _stTrays = cTs; _stFit = cFs; _stFail = cFl; _stLenFt=cL; }
        }
    }
}
