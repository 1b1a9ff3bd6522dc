using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    public partial class DrawCableTrayCommand : IExternalCommand
    {
        // "Connect element": un click en cada elemento (o los preseleccionados) y se conecta con ConnectOne.
        //  Los problemas que no se pudieron resolver se dan como mensaje al final.
        private static void ConnectPick(UIDocument uidoc, Document doc, ViewPlan plan, DrawCableTrayWindow win)
        {
            // origen y destino: si llegaron preseleccionados se usan y NO se pregunta nada
            bool pickTray = win.ConnectOp != "el";
            // Counters are cleared before anything is picked, so the "Drawn:" status shows only
            // this command's results.
            StatReset();
            Element selA, selB;
            PreSel(uidoc, doc, pickTray, out selA, out selB);

            // modo cadena (solo con elementos): se delega en ConnectChainRun
            if (!pickTray && win.ConnectChain != "off") { ConnectChainRun(uidoc, doc, plan, win, selA, selB); return; }

            try
            {
                // origen: una bandeja existente o un elemento cualquiera
                if (selA == null)
                {
                    Reference ref1 = pickTray
                        ? uidoc.Selection.PickObject(ObjectType.Element, new CtTrayPickFilter(), "Pick the CABLE TRAY to extend (its free end is used)")
                        : uidoc.Selection.PickObject(ObjectType.Element, new AnyFilter(), "Pick ELEMENT A (start)");
                    selA = doc.GetElement(ref1.ElementId);
                }

                // destino
                if (selB == null)
                {
                    Reference ref2 = uidoc.Selection.PickObject(ObjectType.Element, new AnyFilter(),
                        pickTray ? "Pick the TARGET element" : "Pick ELEMENT B (end)");
                    selB = doc.GetElement(ref2.ElementId);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }

            if (selA == null || selB == null) return;
            // The same element picked twice is rejected before ConnectOne is called.
            if (selA.Id == selB.Id) { DrabebexMsg.Task("DRABEBEX - Connect Cable Tray", "Pick two different elements."); return; }

            // ---- un solo par (con su ventana y sus mensajes) ----
            string problemsMsg = null;
            int altsNonMatch = 0;
            bool draw1 = false;
            bool userCancel = false;
            try { draw1 = ConnectOne(uidoc, doc, selA, selB, pickTray, plan, win, out problemsMsg, out altsNonMatch, out userCancel); }
            catch (Exception ex2) { draw1 = false; problemsMsg = ex2.Message; }

            if (userCancel) return; // se cerro la ventana de configuracion: no se dibuja nada
            if (draw1) win.SetStatus(StatText("Drawn: "));

            var msg = new System.Text.StringBuilder();
            // When the failure gives no text, a generic message is used, so the user always sees
            // why nothing was drawn.
            if (!draw1) msg.AppendLine(problemsMsg ?? "The cable tray could not be drawn.");
            else if (altsNonMatch > 0)
                msg.AppendLine(altsNonMatch + " junction(s) were left without a fitting (angle / size not supported by the fitting family) - connect them by hand.");
            if (msg.Length > 0) DrabebexMsg.Task("DRABEBEX - Connect Cable Tray", msg.ToString().TrimEnd());
        }


        // ---- equipos que tapan el tramo a..a+len (direccion ux,uy en planta): cajas AABB (pies)
        //  que pisan el ancho de la bandeja y su altura (con margen vertical clearFt).
        //  elA/elB y los ids de _eqIgnore nunca cuentan.
        private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Autodesk.Revit.DB.BoundingBoxXYZ>>
            EquipBoxesInWay(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.XYZ a, double ux, double uy, double len,
                double wFt, double hFt, double zc, double clearFt, Autodesk.Revit.DB.Element elA, Autodesk.Revit.DB.Element elB)
        {
            var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Autodesk.Revit.DB.BoundingBoxXYZ>>();
            // Without the cache, every piece tested runs a new collection of equipment boxes.
            var all = _eqAll ?? EquipBoxesAll(doc); // cache del apartado (sin él: una coleccion por llamada)
            foreach (var e in all)
            {
                try
                {
                    long eqid = e.Item3;
                    // Negative ids never match A, B or the ignore set, so such boxes are always
                    // checked.
                    if (eqid >= 0 && ((elA != null && eqid == Util.EidVal(elA.Id)) || (elB != null && eqid == Util.EidVal(elB.Id)))) continue;
                    if (eqid >= 0 && _eqIgnore != null && _eqIgnore.Contains(eqid)) continue; // ramales del panel destino: se ignoran
                    double lx = e.Item2[0], ly = e.Item2[1], lz = e.Item2[2], hx = e.Item2[3], hy = e.Item2[4], hz = e.Item2[5];
                    double minDot = double.MaxValue, maxDot = double.MinValue, minPer = double.MaxValue, maxPer = double.MinValue;
                    for (int c = 0; c < 4; c++)
                    {
                        double cx = (c & 1) == 0 ? lx : hx, cy = (c & 2) == 0 ? ly : hy;
                        // dot is the distance along the run from a and per is the signed offset to
                        // the left of it. The box is kept only if its four plan corners overlap
                        // both the length range 0..len and the width band.
                        double dot = (cx - a.X) * ux + (cy - a.Y) * uy, per = -(cx - a.X) * uy + (cy - a.Y) * ux;
                        if (dot < minDot) minDot = dot;
                        if (dot > maxDot) maxDot = dot;
                        if (per < minPer) minPer = per;
                        if (per > maxPer) maxPer = per;
                    }
                    if (maxDot < 0 || minDot > len) continue;                       // fuera del tramo
                    if (maxPer < -wFt / 2 || minPer > wFt / 2) continue;            // a los lados
                    // Vertically the box gets clearFt of margin against the tray band zc ± hFt/2;
                    // a box that only touches at exactly that gap does not count.
                    if (hz + clearFt <= zc - hFt / 2 || lz - clearFt >= zc + hFt / 2) continue; // otra altura
                    string nm = "";
                    try { nm = e.Item1.Name; } catch { }
                    list.Add(new System.Collections.Generic.KeyValuePair<string, Autodesk.Revit.DB.BoundingBoxXYZ>(nm,
                        new Autodesk.Revit.DB.BoundingBoxXYZ { Min = new Autodesk.Revit.DB.XYZ(lx, ly, lz), Max = new Autodesk.Revit.DB.XYZ(hx, hy, hz) }));
                }
                catch { }
            }
            return list;
        }

        // ---- saltos por ENCIMA (over=true) o DEBAJO (over=false) de equipos del tramo:
        //  cada salto sube/baja con rampa (desnivel / _dipTan) hasta la cara del equipo
        //  +- clearFt, recorre el equipo con 0.15 m de sobra a cada lado y vuelve a zc.
        //  Las rampas deben quedar a 0.3 m o mas de los extremos del tramo y no solaparse.
        //  Devuelve 0 = no chocaba, 1 = ok (outPts), 2 = choca pero no cabe,
        //  3 = choca y skipMode. eqName = nombre del primer equipo que estorba.
        private static int AvoidEquipDips(Autodesk.Revit.DB.Document doc, System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> pts, double zc,
            double wFt, double hFt, Autodesk.Revit.DB.Element elA, Autodesk.Revit.DB.Element elB, bool over, bool skipMode,
            out System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> outPts, out string eqName)
        {
            outPts = null; eqName = null;
            double clearFt = _dipClearFt, tan = _dipTan;
            const double endStraight = 0.984251968503937; // 0.3 m minimos de recto en cada extremo del tramo
            // tramo horizontal a la cota zc (±1 mm) y de mas de 10 mm
            Func<int, bool> seg = i => System.Math.Abs(pts[i].Z - pts[i + 1].Z) * 304.8 < 1 && System.Math.Abs(pts[i].Z - zc) * 304.8 < 1 && pts[i].DistanceTo(pts[i + 1]) * 304.8 > 10;
            var outPts2 = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
            bool hit = false, fail = false;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                outPts2.Add(pts[i]);
                if (!seg(i)) continue;
                var a = pts[i]; var b = pts[i + 1];
                double len = System.Math.Sqrt(((b.X - a.X) * (b.X - a.X)) + ((b.Y - a.Y) * (b.Y - a.Y)));
                double ux = (b.X - a.X) / len, uy = (b.Y - a.Y) / len; // direccion de marcha en planta
                var g = EquipBoxesInWay(doc, a, ux, uy, len, wFt, hFt, zc, clearFt, elA, elB);
                if (g.Count == 0) continue;
                hit = true;
                if (eqName == null) eqName = g[0].Key;
                if (skipMode) return 3; // Ignorar: solo se avisa
                var cs = new System.Collections.Generic.List<double[]>();
                foreach (var c0 in g)
                {
                    var box = c0.Value;
                    double minDot = double.MaxValue, maxDot = double.MinValue; // extensión del equipo proyectada en el sentido de la marcha
                    for (int cx = 0; cx < 4; cx++)
                    { double x = (cx & 1) == 0 ? box.Min.X : box.Max.X, y = (cx & 2) == 0 ? box.Min.Y : box.Max.Y, d = (x - a.X) * ux + (y - a.Y) * uy; if (d < minDot) minDot = d; if (d > maxDot) maxDot = d; }
                    double end = over ? box.Max.Z + clearFt + hFt / 2 : box.Min.Z - clearFt - hFt / 2; // cota del eje de la bandeja, arriba o abajo segun over
                    double holgura = System.Math.Abs(end - zc);
                    if (holgura * 304.8 < 1) continue; // ya pasa a la altura del tramo: no hace falta dip.
                    // Each entry is { centre along the piece, half length plus 0.15 m, ramp
                    // length, dip height }. Example: a box 2 ft long along the run with a 1 ft
                    // height gap and tan 0.5 gives half length 1.49 ft and ramp 2 ft.
                    cs.Add(new double[] { (minDot + maxDot) / 2, (maxDot - minDot) / 2 + 0.4921259842519685, holgura / tan, end }); // { centro, semilongitud + 0.15 m, largo de rampa, cota del dip }
                }
                cs.Sort((p, q) => p[0].CompareTo(q[0])); // desde el origen
                double prevEnd = 0;
                for (int j = 0; j < cs.Count; j++)
                {
                    var cur = cs[j];
                    double xa = cur[0] - cur[1] - cur[2], xb = cur[0] + cur[1] + cur[2];
                    // The whole dip, ramps included, must leave 0.3 m of straight at both ends and
                    // start after the previous dip ends; otherwise the piece fails with code 2.
                    if (xa < endStraight || xb > len - endStraight || (j > 0 && xa < prevEnd)) { fail = true; break; }
                    prevEnd = xb;
                    Func<double, double, Autodesk.Revit.DB.XYZ> P = (sv, zv) => new Autodesk.Revit.DB.XYZ(a.X + ux * sv, a.Y + uy * sv, zv);
                    outPts2.Add(P(xa, zc)); // 1: inicio de rampa
                    outPts2.Add(P(cur[0] - cur[1], cur[3])); // 2
                    outPts2.Add(P(cur[0] + cur[1], cur[3])); // 3
                    outPts2.Add(P(xb, zc)); // 4: fin de rampa
                }
                if (fail) break; // ya sabemos que no cabe
            }
            if (!hit) return 0;
            if (fail) return 2;
            // Each piece adds only its start point, so the last point is added once here; it is
            // skipped on failure because outPts stays null.
            outPts2.Add(pts[pts.Count - 1]);
            outPts = outPts2;
            return 1;
        }

        // AvoidZ: finds other cable trays crossing the horizontal pieces at height zc. If any,
        // computes in nz the height that clears all of them (over or under, + clearance).
        // Returns true only if nz differs from zc by more than 1 mm.
        private static bool AvoidZ(Autodesk.Revit.DB.Document doc, System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> pts, double zc,
            double wFt, double hFt, Autodesk.Revit.DB.Element elA, Autodesk.Revit.DB.Element elB, bool over, out double nz)
        {
            nz = zc;
            double clearFt = _dipClearFt;
            var segs = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ[]>();
            for (int i = 0; i + 1 < pts.Count; i++)
                if (System.Math.Abs(pts[i].Z - pts[i + 1].Z) * 304.8 < 1 && System.Math.Abs(pts[i].Z - zc) * 304.8 < 1 && pts[i].DistanceTo(pts[i + 1]) * 304.8 > 10)
                    segs.Add(new[] { pts[i], pts[i + 1] });
            if (segs.Count == 0) return false;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var sg in segs) foreach (var sp in sg)
                { minX = System.Math.Min(minX, sp.X); minY = System.Math.Min(minY, sp.Y); maxX = System.Math.Max(maxX, sp.X); maxY = System.Math.Max(maxY, sp.Y); }
            double marg = wFt + 2; // line width + 2 ft search margin
            // The ±3000 ft Z range limits the search in plan only; height is checked per tray
            // afterwards.
            var outline = new Outline(new Autodesk.Revit.DB.XYZ(minX - marg, minY - marg, -3000), new Autodesk.Revit.DB.XYZ(maxX + marg, maxY + marg, 3000));
            double topV = double.MinValue, botV = double.MaxValue;
            bool found = false;
            foreach (Element oe in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Electrical.CableTray)).WherePasses(new BoundingBoxIntersectsFilter(outline)))
            {
                if (elA != null && oe.Id == elA.Id) continue;
                if (elB != null && oe.Id == elB.Id) continue;
                if (_trayIgnore != null && _trayIgnore.Contains(Util.EidVal(oe.Id))) continue; // bandejas a ignorar: no cuentan
                var lc = oe.Location as Autodesk.Revit.DB.LocationCurve;
                if (lc == null) continue;
                var q = lc.Curve.GetEndPoint(0); var s = lc.Curve.GetEndPoint(1);
                double oWd = ParamFt(oe, Autodesk.Revit.DB.BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM), oHt = ParamFt(oe, Autodesk.Revit.DB.BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                double oz0 = System.Math.Min(q.Z, s.Z) - oHt / 2, oz1 = System.Math.Max(q.Z, s.Z) + oHt / 2;
                // Trays whose vertical extent stays more than half the clearance clear of this
                // tray's band are ignored; the other tray is treated as a solid box from its
                // lowest to its highest end point.
                if (oz1 < zc - hFt / 2 - clearFt * 0.5 || oz0 > zc + hFt / 2 + clearFt * 0.5) continue; // far from height
                double tol = (oWd + wFt) / 2;
                foreach (var sg in segs)
                {
                    if (SegDist2D(sg[0], sg[1], q, s) < tol)
                    {
                        found = true;
                        if (oz1 > topV) topV = oz1;
                        if (oz0 < botV) botV = oz0;
                        break;
                    }
                }
            }
            if (!found) return false;
            // One height clears every crossing tray at once: above the highest top or below the
            // lowest bottom, plus clearance and half this tray's height.
            nz = over ? topV + clearFt + hFt / 2 : botV - clearFt - hFt / 2;
            // Differences of 1 mm or less count as no change, so the caller keeps zc.
            return System.Math.Abs(nz - zc) * 304.8 > 1;
        }

        // [Network] avoidance over the whole node network (pairs of node indices).
        //  - Pieces of 10 mm or less are kept as they are.
        //  - Every other piece is checked against other cable trays (ConnectAvoid) and against
        //    equipment (EquipAvoid); a piece with dips is split at the dip points (new nodes).
        //  - If an avoidance fails, that piece is NOT drawn; the message goes to problems.
        //    With panels (_netPanels) only the component reaching most panels is kept; the ends
        //    of lost pieces go to _netCut.
        private static System.Collections.Generic.List<int[]> AvoidNetwork(Autodesk.Revit.DB.Document doc, System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> nodes,
            System.Collections.Generic.List<int[]> pairs, double zc, double wFt, double hFt, DrawCableTrayWindow win, out System.Collections.Generic.List<string> problems)
        {
            problems = new System.Collections.Generic.List<string>();
            bool handle = win.ConnectAvoid == "over" || win.ConnectAvoid == "under";
            string eqMode = win.EquipAvoid ?? "off";
            bool equip = eqMode == "over" || eqMode == "under" || eqMode == "skip";
            if (!handle && !equip) return pairs;
            int N = nodes.Count;
            const double tolPanel = 0.2 / 0.3048; // stub -> trunk ends
            var kept = new System.Collections.Generic.List<int[]>();
            var bad = new System.Collections.Generic.List<int[]>();
            Func<Autodesk.Revit.DB.XYZ, string> ftTxt = q0 => (q0.X * 0.3048).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ", " + (q0.Y * 0.3048).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            Func<Autodesk.Revit.DB.XYZ, string> panelOf = q1 =>
            {
                if (_netPanels == null) return null;
                foreach (var pq in _netPanels)
                    if (System.Math.Abs(pq.Item2.X - q1.X) < tolPanel && System.Math.Abs(pq.Item2.Y - q1.Y) < tolPanel) return pq.Item1;
                return null;
            };
            try
            {
                // The equipment cache and the ignore sets are shared static state; the finally
                // block clears them so a later single connection does not reuse network data.
                if (equip) _eqAll = EquipBoxesAll(doc);
                foreach (var p in pairs)
                {
                    var pa = nodes[p[0]]; var pb = nodes[p[1]];
                    // Pieces of 10 mm or less are kept without checking; the dip routines also
                    // skip such pieces, so checking them would gain nothing.
                    if (pa.DistanceTo(pb) * 304.8 <= 10) { kept.Add(p); continue; } // rule: only pieces > 10 mm are checked
                    var ignore = new System.Collections.Generic.HashSet<long>();
                    if (_netPanels != null) foreach (var pq in _netPanels)
                        foreach (var pe in new[] { pa, pb })
                            if (System.Math.Abs(pq.Item2.X - pe.X) < tolPanel && System.Math.Abs(pq.Item2.Y - pe.Y) < tolPanel) ignore.Add(pq.Item3);
                    _eqIgnore = ignore;
                    var sub = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> { pa, pb };
                    string prob = null;
                    bool geomMod = false;
                    if (handle)
                    {
                        int rcr = AvoidDips(doc, sub, zc, wFt, hFt, null, null, (win.ConnectAvoid == "over"), out var pd);
                        // Trays are avoided first; when that fails, the equipment check is skipped
                        // and the tray message is the one reported.
                        if (rcr == 2) prob = "another cable tray is in the way and a dip " + (win.ConnectAvoid == "over" ? "over" : "under") + " it does not fit (not enough room)";
                        else if (rcr == 1) { sub = pd; geomMod = true; }
                    }
                    if (prob == null && equip)
                    {
                        string nm;
                        // The equipment check runs on the path that may already hold tray dips.
                        // Its dips are placed only on the flat parts at zc, so ramps from tray
                        // dips are left as they are.
                        int r = AvoidEquipDips(doc, sub, zc, wFt, hFt, null, null, eqMode == "over", eqMode == "skip", out var pd2, out nm);
                        if (r == 3) prob = "equipment \"" + nm + "\" is in the way - skipped";
                        else if (r == 2) prob = "equipment \"" + nm + "\" is in the way and a dip does not fit (not enough room)";
                        else if (r == 1) { sub = pd2; geomMod = true; }
                    }
                    if (prob != null)
                    {
                        bad.Add(p);
                        string bp = panelOf(pa) ?? panelOf(pb);
                        problems.Add((bp != null ? "Branch to " + bp + " " : (_netPanels != null ? "Trunk piece " : "Line piece ")) + "(" + ftTxt(pa) + " > " + ftTxt(pb) + " m): " + prob);
                        continue;
                    }
                    if (!geomMod) { kept.Add(p); continue; } // free path: drawn as-is
                    // piece with dips: split into pairs through the new intermediate nodes
                    int q = p[0];
                    // Dip points are appended as new nodes after index N-1, so indices below N are
                    // always original nodes; the panel matching further down relies on this.
                    for (int i = 1; i + 1 < sub.Count; i++) { nodes.Add(sub[i]); kept.Add(new[] { q, nodes.Count - 1 }); q = nodes.Count - 1; }
                    kept.Add(new[] { q, p[1] });
                }
            }
            finally { _eqAll = null; _eqIgnore = null; _trayIgnore = null; }
            if (bad.Count == 0) return kept;
            if (_netPanels == null)
            {
                // without panels: the ends of the pieces not drawn are cut marks
                var cutH = new System.Collections.Generic.HashSet<int>();
                foreach (var p in bad) { cutH.Add(p[0]); cutH.Add(p[1]); }
                _netCut = cutH;
                // Every end of a failed piece is marked as cut, even when another kept piece still
                // uses that node.
                return kept.Count > 0 ? MergeCollinear(nodes, kept) : kept;
            }
            // with panels: connected components of the kept pieces (union-find)
            var parent = new System.Collections.Generic.Dictionary<int, int>();
            System.Func<int, int> find = null;
            find = x0 =>
            {
                if (!parent.TryGetValue(x0, out int pp)) { parent[x0] = x0; return x0; }
                if (pp == x0) return x0;
                // Path compression rewrites each visited node to point at the root; the recursion
                // depth is bounded by the length of the chain.
                int rt = find(pp); parent[x0] = rt; return rt;
            };
            // Only nodes that appear in kept pieces get a parent entry, so nodes of failed pieces
            // that belong to no kept piece are not part of any component.
            foreach (var p in kept) { int ra = find(p[0]), rb = find(p[1]); if (ra != rb) parent[ra] = rb; }
            var comps = parent.Keys.ToList();
            var panelIdx = new System.Collections.Generic.Dictionary<string, int>();
            if (_netPanels != null) foreach (var pq in _netPanels)
                {
                    // A panel is linked to the nearest original node in a kept piece within 0.2 m;
                    // panels with no such node end up unconnected.
                    int best = -1; double bd = tolPanel; foreach (var c0 in comps) if (c0 < N) { double dx = nodes[c0].X - pq.Item2.X, dy = nodes[c0].Y - pq.Item2.Y, d = System.Math.Sqrt(dx * dx + dy * dy); if (d < bd) { bd = d; best = c0; } }
                    if (best >= 0) panelIdx[pq.Item1] = find(best);
                }
            var cnt = new System.Collections.Generic.Dictionary<int, int>();
            foreach (var rootPair in panelIdx) { cnt.TryGetValue(rootPair.Value, out int cpc); cnt[rootPair.Value] = cpc + 1; }
            // Principal = component that reaches most panels; longest at equal panels.
            var lengthBy = new System.Collections.Generic.Dictionary<int, double>();
            foreach (var p in kept) { int r0 = find(p[0]); lengthBy.TryGetValue(r0, out double lp); lengthBy[r0] = lp + nodes[p[0]].DistanceTo(nodes[p[1]]); }
            int mainRoot = -1, bestCn = -1; double bestLn = -1;
            // The main component reaches the most panels, with ties broken by total length. With
            // no panels every count is 0, so the longest component wins.
            foreach (var c2 in lengthBy) { cnt.TryGetValue(c2.Key, out int cn); if (cn > bestCn || (cn == bestCn && c2.Value > bestLn)) { bestCn = cn; bestLn = c2.Value; mainRoot = c2.Key; } }
            var km = new System.Collections.Generic.List<int[]>(); var cutNodes = new System.Collections.Generic.HashSet<int>();
            // Pieces outside the main component are dropped and their ends are marked as cuts,
            // just like failed pieces.
            foreach (var p in kept) { if (find(p[0]) == mainRoot) km.Add(p); else { cutNodes.Add(p[0]); cutNodes.Add(p[1]); } }
            foreach (var p in bad) { cutNodes.Add(p[0]); cutNodes.Add(p[1]); }
            if (_netPanels != null) foreach (var pq in _netPanels)
                    if (!panelIdx.TryGetValue(pq.Item1, out int ri) || ri != mainRoot)
                    {
                        string pre = "Branch to " + pq.Item1 + " ";
                        // A panel already reported by a "Branch to" message is not reported a
                        // second time.
                        if (!System.Linq.Enumerable.Any(problems, t0 => t0.StartsWith(pre, System.StringComparison.Ordinal)))
                            problems.Add("Panel " + pq.Item1 + ": not connected - a piece in front of it was not drawn.");
                    }
            _netCut = cutNodes;
            return km.Count > 0 ? MergeCollinear(nodes, km) : km;
        }

        // AvoidDips: finds other cable trays crossing the horizontal pieces at height zc and
        // computes a dip over/under each crossing. Returns 0 = no crossing, 1 = ok (outPts),
        // 2 = a crossing that cannot be dipped. No messages: the caller decides.
        private static int AvoidDips(Autodesk.Revit.DB.Document doc, System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> pts, double zc,
            double wFt, double hFt, Autodesk.Revit.DB.Element elA, Autodesk.Revit.DB.Element elB, bool over,
            out System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> outPts)
        {
            outPts = null;
            double clearFt = _dipClearFt, tan = _dipTan;
            Func<int, bool> seg = i => System.Math.Abs(pts[i].Z - pts[i + 1].Z) * 304.8 < 1 && System.Math.Abs(pts[i].Z - zc) * 304.8 < 1 && pts[i].DistanceTo(pts[i + 1]) * 304.8 > 10;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            bool any = false;
            for (int i = 0; i + 1 < pts.Count; i++)
                if (seg(i))
                {
                    any = true;
                    foreach (var p in new[] { pts[i], pts[i + 1] })
                    { minX = System.Math.Min(minX, p.X); minY = System.Math.Min(minY, p.Y); maxX = System.Math.Max(maxX, p.X); maxY = System.Math.Max(maxY, p.Y); }
                }
            if (!any) return 0;
            double marg = wFt + 2;
            var outline = new Autodesk.Revit.DB.Outline(new Autodesk.Revit.DB.XYZ(minX - marg, minY - marg, -3000), new Autodesk.Revit.DB.XYZ(maxX + marg, maxY + marg, 3000));
            var boxes = new System.Collections.Generic.List<double[]>(); // { q.X, q.Y, s.X, s.Y, z0o, z1o, anchoO }
            foreach (Element oe in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Electrical.CableTray)).WherePasses(new Autodesk.Revit.DB.BoundingBoxIntersectsFilter(outline)))
            {
                if (elA != null && oe.Id == elA.Id) continue;
                if (elB != null && oe.Id == elB.Id) continue;
                if (_trayIgnore != null && _trayIgnore.Contains(Util.EidVal(oe.Id))) continue; // bandejas a ignorar: no cuentan
                var lc = oe.Location as Autodesk.Revit.DB.LocationCurve;
                if (lc == null) continue;
                var q = lc.Curve.GetEndPoint(0); var s = lc.Curve.GetEndPoint(1);
                double oWd = ParamFt(oe, Autodesk.Revit.DB.BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM), oHt = ParamFt(oe, Autodesk.Revit.DB.BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                double oz0 = System.Math.Min(q.Z, s.Z) - oHt / 2, oz1 = System.Math.Max(q.Z, s.Z) + oHt / 2;
                if (oz1 < zc - hFt / 2 - clearFt * 0.5 || oz0 > zc + hFt / 2 + clearFt * 0.5) continue; // far from height: not our problem
                boxes.Add(new[] { q.X, q.Y, s.X, s.Y, oz0, oz1, oWd });
            }
            var outPts2 = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
            bool crossed = false, dipTrouble = false;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                outPts2.Add(pts[i]);
                if (!seg(i)) continue;
                var a = pts[i];
                var b = pts[i + 1];
                double len = System.Math.Sqrt(((b.X - a.X) * (b.X - a.X)) + ((b.Y - a.Y) * (b.Y - a.Y)));
                double ux = (b.X - a.X) / len, uy = (b.Y - a.Y) / len;
                var cuts = new System.Collections.Generic.List<double[]>();
                foreach (var bx in boxes)
                {
                    var o0 = new Autodesk.Revit.DB.XYZ(bx[0], bx[1], 0);
                    var o1 = new Autodesk.Revit.DB.XYZ(bx[2], bx[3], 0);
                    if (SegDist2D(a, b, o0, o1) >= (bx[6] + wFt) / 2) continue; // no toca en planta
                    crossed = true;
                    double cx = o1.X - o0.X, cy = o1.Y - o0.Y, cL = System.Math.Sqrt(cx * cx + cy * cy), cd = (b.X - a.X) * cy - (b.Y - a.Y) * cx;
                    // A crossing that is parallel or has zero length has no single crossing point,
                    // so it marks the piece as not fixable and no dip is placed.
                    if (cL < 1e-9 || System.Math.Abs(cd) < 1e-12) { dipTrouble = true; continue; } // paralela o degenerada: no se puede saltar
                    double tS = ((o0.X - a.X) * cy - (o0.Y - a.Y) * cx) / cd, tU = ((o0.X - a.X) * (b.Y - a.Y) - (o0.Y - a.Y) * (b.X - a.X)) / cd;
                    // A crossing with an intersection point outside either segment touches only by
                    // width, with no point to centre a dip on, so the piece is marked as failing.
                    if (tS < 0 || tS > 1 || tU < 0 || tU > 1) { dipTrouble = true; continue; } // no se cruzan dentro de ambos tramos
                    // The dip covers the other tray's footprint measured along this run, which is
                    // (other width + own width) / 2 divided by the sine of the crossing angle. The
                    // floor of 0.3 caps that length at about 3.3 times the plain footprint for
                    // shallow crossings.
                    double half = System.Math.Max(0.3, System.Math.Abs(ux * (cy / cL) - uy * (cx / cL))); // seno del angulo de cruce (minimo 0.3)
                    double tHc = over ? bx[5] + clearFt + hFt / 2 : bx[4] - clearFt - hFt / 2; double holgY = System.Math.Abs(tHc - zc);
                    if (holgY * 304.8 < 1) continue;
                    // Example: widths 1 ft and 1 ft with a square crossing give a half length of 1
                    // + 0.49 = 1.49 ft, so a 1 ft gap at tan 0.5 needs 2 ft of ramp on each side.
                    cuts.Add(new[] { tS * len, (bx[6] + wFt) / 2 / half + 0.4921259842519685, holgY / tan, tHc }); // { pies desde el inicio, semilongitud + 0.15 m, largo de rampa, cota del dip }
                }
                cuts.Sort((p, q0) => p[0].CompareTo(q0[0]));
                double prevEnd = 0;
                for (int j = 0; j < cuts.Count; j++)
                {
                    var cur = cuts[j];
                    double xa = cur[0] - cur[1] - cur[2], xb = cur[0] + cur[1] + cur[2];
                    // A dip that sits too near an end or overlaps the previous dip stops the
                    // search; any dips already added are thrown away because the method then
                    // returns 2.
                    if (xa < 0.984251968503937 || xb > len - 0.984251968503937 || (j > 0 && xa < prevEnd)) { dipTrouble = true; break; } // 0.3 m of straight at both ends, no overlapping dips
                    prevEnd = xb;
                    System.Func<double, double, Autodesk.Revit.DB.XYZ> P = (sv, zv) => new Autodesk.Revit.DB.XYZ(a.X + ux * sv, a.Y + uy * sv, zv);
                    outPts2.Add(P(xa, zc)); // 1
                    outPts2.Add(P(cur[0] - cur[1], cur[3])); // 2
                    outPts2.Add(P(cur[0] + cur[1], cur[3])); // 3
                    outPts2.Add(P(xb, zc)); // 4
                }
                if (dipTrouble) break; // problem found: abandon
            }
            if (!crossed) return 0;
            if (dipTrouble) return 2;
            outPts2.Add(pts[pts.Count - 1]);
            outPts = outPts2;
            return 1;
        }

        // [fittings] is the element a cable tray fitting instance?
        private static bool IsTrayFit(Element e)
        {
            try { return e is FamilyInstance && e.Category != null && Util.EidVal(e.Category.Id) == (long)BuiltInCategory.OST_CableTrayFitting; }
            catch { return false; }
        }
        private static string F1(double v) { return v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture); }

        // Connectors joined to c that belong to other elements (not self).
        internal static System.Collections.Generic.List<Autodesk.Revit.DB.Connector> EditOthers(Autodesk.Revit.DB.Connector c, Autodesk.Revit.DB.Element self)
        {
            var r = new System.Collections.Generic.List<Autodesk.Revit.DB.Connector>();
            // Errors from AllRefs are swallowed, so a connector that cannot be read gives an empty
            // list.
            try { foreach (Autodesk.Revit.DB.Connector x in c.AllRefs) if (x.Owner != null && x.Owner.Id != self.Id) r.Add(x); } catch { }
            return r;
        }
    }
}
