using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public partial class DrawCableTrayCommand : IExternalCommand
{
    public const string IconBase64 =
"iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAFV0lEQVR42u2XXWwUVRTH/+fOzH6WdvsldFsM+NCHYiKB8qJiIUrShLLCwy6JMSYqUq2JxBiNiMnsJorRFxPF0kXkwQjRnQdiiwnxAbpBwwsgEK2GRJNCP7YtbbdN93Nm7vFhu9CSLi0NRB84bzOZO3Pu//zP79wh3FMwBWMQAGCEIAHixVYEY6w0/QEGgL51ICNENpYVzLSke/e4Rl3qzkHELfpZtXr1+s0AMH7j8rk4kQUwLagEF9a0dV5/QXV6OgDAyqU7TxGdgK4LRCISQEHOu4auCzCwKzpa52tYd16r8J3RKnxnfA3rzge+7PfrOgi6Lu6UHUTc1jWw21vTcFxa5iZpmZu8NQ3H27oGdiMSkcEYK0tKoAVbRNAwhMXmRy5fTXNmYvhgZmLwoMtX2wxV0SMRkq1VYa2gBFMwxso/kxDBWEwRoHfyqeS0yNt+kbf9+VRymki8DQBFX4iFjcZKMMZKsV5GKGQD2JiZHBnrbvcf6G5vOJCeGB4iVdsWOPrnitP7KFcoA7ERIvtiO5lGKGQzOMvMQPmKkhtUF6qbEcItp8YB6/no4E5SnauIqDbQNfApAKhOr59ZQtrVl3Yeu3kopZpHn/x7VebymuRWmOk8GNWkOhpVh6s8P5NMwKFIt9fnMHNDnxc7AgBontEwa7S16zfbZpbNnPhL0cz9qsP7lqI5kZuZzLoqVroUTUF6fPgqsyx3V9avAUtkkolrRMh4qv1P2KaNfGoCqtOLfGryCogmFdXtsHIzX53qeHSeCdVbRguDdx0ZrZMC3Y4yX7Nt2ZByZMrh8VUAhHwqGZNS2Z+ZHl2taW7FWVkXx+RkWW5moh3S7lBd3kYCIX1z8DMiIYXT866Znekzc+lnTu9rnL5DZVm8pKJrjRDZO6IDX3uq/HtSN4cOCoKqODzvsbSTzPb7P762Klqqjts7+ysVzX2JpeXoaffXA0DgSGKUpT3Q83r9hiKMFgKRCgBGELKQjXg6M5EYOfVGwwEACESHX2bIRE97fVRnFgjfrp0RggQDrV/A8VMHTbYdHvjZW1O/NxAd+BgQcFc+UpseT/SAmUbDvWREttolTRg0IAzABstfPbX1r+44PPAJCSHdVStrMxOJ7mCMld4wKB4ha95qAk7ruqnrLH6zrkeyybEN7qr6DwAgmxy7oJL6YcHIvRLM1BLuVeLhLTboNrhoLh5bjw3XOKVywlle8xwJgWxy7IKQCJzcW5tAOExF4yxIylkDV6x+fDMATN34/Vw8stVajDN0+wVA8NCoFz5PIJ/J2Ew0Omj3/3KxvdksidsFWnhB7hPx9s7+So+vdpuVnOo92VE3WnxeFJoABBBnNft7razsONvmi917as9ebN9kFjC7+NQrfHwOxGbnhx6e7Xehfqt53T9YijSCMVYQDs/hAAFgIBAduqq5y5vymanxCrd47LuX6lJL2v3dFWaAKdA1fE31lK+10tPXp4brGmf9RAUUy1sjMkVCKMTIKHZ2mXO7RIXAeSGEIsHpuWa+cxaIWTkJ9z+Kkoui55Y2jh9wPEzgYQIlD6Xj+XEBXRfoMwhN+vI40NdHaGpi9BkEPHUvCTBvHOrJnirJ/mXEs4O8aAJEYIABkHrF/8ra1iN7ctIkEhovSwFpZkloLpYmEYg0MAMkuGQCkqHaZt4CUGNDu6wxF57gZXJJ9RT2owIEaLaZtSBZhQ5CpHAqnq8As8vh9ammUFRSVOf9xKG0LaguL2xzxNUCiHhBjkICehgUARigjnwq+aadz6qABPP9QTLRbAmZbSL+Jh4hS9dZRCKQ/3UXgub/hbEonvkeXBjFH53/R/wLs2iPE+clJgIAAAAASUVORK5CYII=";

/// Millimetre to feet Revit API unit conversion factor (1 mm = 1/304.8 ft).
internal const double MMF = 1.0/304.8;

/// Maximum sane fillet radius (mm). Beyond this an Arc is a room's curved WALL,
/// which belongs in the hole filter, NOT braced around.
private const double FilletMaxMm = 1500;

private const double FitRoomMm = 300;

private static List<Tuple<Element, double[], long>> _eqAll;   // (elem, bbox, id)
private static HashSet<long> _eqIgnore;
private static HashSet<long> _trayIgnore;
private static List<Tuple<string, XYZ, long>> _netPanels;
private static HashSet<int> _netCut;
private static int _stTrays, _stFit, _stFail, _stAvoid;
private static double _stLenFt;
private static DrawCableTrayWindow _openWin;

/// Sets a length parameter given in millimetres, if it is writable.
internal static void SetMm(Element e, BuiltInParameter bip, double mm)
{
    try
    {
        var p = e.get_Parameter(bip);
        if (p != null && !p.IsReadOnly) p.Set(mm * MMF);
    }
    catch { }
}
private static void AddPts(List<XYZ> pts, List<XYZ[]> segs)
{
    for (int i = 0; i + 1 < pts.Count; i++) segs.Add(new[] { pts[i], pts[i + 1] });
}

/// Replaces a small plan fillet arc (~10..170deg) by its sharp corner: start point,
/// tangent intersection, end point. Null when the arc is not a clean fillet.
private static List<XYZ> FilletCorner(Arc arc)
{
    try
    {
        if (arc == null || !arc.IsBound) return null;
        if (Math.Abs(arc.Normal.Z) < 0.999) return null;          // plan-level only
        double sweep = Math.Abs(arc.GetEndParameter(1) - arc.GetEndParameter(0));
        if (sweep < 10.0 * Math.PI / 180.0 || sweep > 170.0 * Math.PI / 180.0) return null;     // ~10..170deg fillet
        // 4.921259842519685 ft is 1500 mm (1500 / 304.8), the same limit as FilletMaxMm; a larger
        // radius is treated as a curved wall edge and is kept as an arc.
        if (arc.Radius > 4.921259842519685) return null;          // >1500mm: room curved WALL, leave it for the hole filter
        XYZ s = arc.GetEndPoint(0), e = arc.GetEndPoint(1);
        // Derivatives are taken at the normalized ends 0 and 1, so t0 and t1 are the travel
        // directions at the start and the end of the arc.
        XYZ t0 = arc.ComputeDerivatives(0, true).BasisX;
        XYZ t1 = arc.ComputeDerivatives(1, true).BasisX;
        XYZ d0 = new XYZ(t0.X, t0.Y, 0), d1 = new XYZ(t1.X, t1.Y, 0);
        if (d0.GetLength() < 1e-9 || d1.GetLength() < 1e-9) return null;
        d0 = d0.Normalize(); d1 = d1.Normalize();
        // Each tangent length from an end point to the corner is R·tan(sweep/2); for a 90° fillet
        // of radius 1 ft the corner lies 1 ft along each end tangent.
        double tOut = arc.Radius * Math.Tan(sweep / 2);
        XYZ T = new XYZ(s.X + d0.X * tOut, s.Y + d0.Y * tOut, s.Z);
        // Tangent lines must meet; a bigger gap means not a corner.
        double gx = (e.X - d1.X * tOut) - T.X, gy = (e.Y - d1.Y * tOut) - T.Y;
        if (gx * gx + gy * gy > 0.0001) return null;              // tangent lines meet within 0.01 ft
        // The end point is flattened to the start's Z so that all three corner points share one
        // level.
        return new List<XYZ> { s, T, new XYZ(e.X, e.Y, s.Z) };
    }
    catch { return null; }
}

private static List<XYZ> CurvePts(Curve c)
{
    var r = new List<XYZ>();
    if (c == null) return r;
    if (c is Line) { if (c.IsBound) { r.Add(c.GetEndPoint(0)); r.Add(c.GetEndPoint(1)); } return r; }
    if (!c.IsBound) return r;
    var a = c as Arc;
    if (a != null)
    {
        var fc = FilletCorner(a);                                 // small fillet -> sharp corner
        if (fc != null) return fc;
        double sweep = Math.Abs(a.GetEndParameter(1) - a.GetEndParameter(0));
        // Arcs that are not fillets are sampled every ArcStepDeg degrees, with at least two spans;
        // a 90° arc at a 15° step gives 6 spans and 7 points.
        int n = Math.Max(2, (int)Math.Ceiling(sweep * 180.0 / Math.PI / ArcStepDeg));
        for (int i = 0; i <= n; i++) r.Add(c.Evaluate((double)i / n, true));
    }
    else
        foreach (var p in c.Tessellate()) r.Add(p);
    return r;
}

/// Collapses runs of small same-direction bends with even legs into one corner vertex.
private static List<XYZ> FilletizePoly(List<XYZ> p)
{
    try
    {
        int n = p.Count;
        if (n < 5) return p;
        const double thLo = 0.5 * Math.PI / 180.0, thHi = 60.0 * Math.PI / 180.0;
        double[] turn = new double[n];
        for (int i = 1; i < n - 1; i++)
        {
            double ax = p[i].X - p[i - 1].X, ay = p[i].Y - p[i - 1].Y;
            double bx = p[i + 1].X - p[i].X, by = p[i + 1].Y - p[i].Y;
            if (ax * ax + ay * ay < 1e-12 || bx * bx + by * by < 1e-12) continue;
            // Signed turn angle at vertex i, from the cross and dot products of the incoming and
            // outgoing legs; positive means a left turn. A zero-length leg leaves the turn at 0,
            // which is not a bend.
            turn[i] = Math.Atan2(ax * by - ay * bx, ax * bx + ay * by);
        }
        // Only turns between 0.5° and 60° count as micro-bends; sharp corners and straight
        // vertices split the groups.
        Func<int, bool> isBend = i => i >= 1 && i <= n - 2 && Math.Abs(turn[i]) >= thLo && Math.Abs(turn[i]) <= thHi;
        var outp = new List<XYZ>(n);
        int next = 0, k = 1;
        bool any = false;
        while (k <= n - 2)
        {
            if (!isBend(k)) { k++; continue; }
            int s = k;
            int e = k;
            while (isBend(e + 1) && Math.Sign(turn[e + 1]) == Math.Sign(turn[s])) e++;
            k = e + 1;                                             // resume just after this bend group
            if (e - s < 2) continue;                               // a zigzag needs >=3 micro-bends
            double total = 0;
            for (int i = s; i <= e; i++) total += turn[i];
            double at = Math.Abs(total);
            // Only the same 10°–170° total turn that FilletCorner accepts is collapsed; a smaller
            // total reads as noise and a larger one as a U-turn.
            if (at < 10.0 * Math.PI / 180.0 || at > 170.0 * Math.PI / 180.0) continue;
            double seMin = double.MaxValue, seMax = 0;
            for (int i = s; i < e; i++)
            {
                double L = p[i].DistanceTo(p[i + 1]);
                seMin = Math.Min(seMin, L); seMax = Math.Max(seMax, L);
            }
            if (seMin < 1e-9 || seMax > 1.6 * seMin) continue;      // legs must be uniform
            double ax2 = p[s].X - p[s - 1].X, ay2 = p[s].Y - p[s - 1].Y;
            double bx2 = p[e + 1].X - p[e].X, by2 = p[e + 1].Y - p[e].Y;
            double lenA = Math.Sqrt(ax2 * ax2 + ay2 * ay2), lenB = Math.Sqrt(bx2 * bx2 + by2 * by2);
            // The straight legs before and after the group must be at least half a chord long, or
            // there is no clear corner to extend them to.
            if (lenA < 0.5 * seMax || lenB < 0.5 * seMax) continue;
            ax2 /= lenA; ay2 /= lenA; bx2 /= lenB; by2 /= lenB;
            double den = ax2 * by2 - ay2 * bx2;
            if (Math.Abs(den) < 0.15) continue;                    // near-parallel legs: no corner
            double cex = p[e].X - p[s].X, cey = p[e].Y - p[s].Y;
            // These are the solutions of p[s] + tIn·a = p[e] + tOut·b, which place the meeting
            // point of the two leg lines. tOut comes out negative when the corner lies behind p[e]
            // along the outgoing direction.
            double tIn = (cex * by2 - cey * bx2) / den;
            double tOut = (cex * ay2 - cey * ax2) / den;
            double tA = tIn, tB = -tOut;                           // tangent distances along each leg
            // A symmetric fillet gives equal tangent lengths; up to 6 % plus 1 mm of mismatch is
            // allowed.
            if (tA <= 0 || tB <= 0 || Math.Abs(tA - tB) > 0.06 * Math.Max(tA, tB) + MMF) continue;
            // The tangent length divided by tan(half turn) is the equivalent fillet radius; the
            // same 1500 mm limit applies here as for arcs.
            if (tA / Math.Tan(at / 2) > 4.921259842519685) continue; // >1500mm: a wall/room edge, leave it raw
            var V = new XYZ(p[s].X + ax2 * tA, p[s].Y + ay2 * tA, p[s].Z);
            // Points from the last emitted index up to the group start are copied. The group's
            // inner vertices are dropped and replaced by the single corner V.
            for (int i = next; i < s; i++) outp.Add(p[i]);          // prefix, then the corner, then suffix
            outp.Add(V);
            next = e + 1;
            any = true;
        }
        // When nothing was collapsed, the input list itself is returned rather than a copy.
        if (!any) return p;
        for (int i = next; i < n; i++) outp.Add(p[i]);
        return outp;
    }
    catch { return p; }
}

/// Points of one CAD polyline or curve.
private static List<XYZ> ObjPts(GeometryObject o)
{
    var pl = o as PolyLine;
    if (pl != null) return FilletizePoly(pl.GetCoordinates().ToList());
    return CurvePts(o as Curve);
}
private static void WalkGeom(GeometryElement ge, List<GeometryObject> res)
{
    if (ge == null) return;
    foreach (GeometryObject g in ge)
    {
        var gi = g as GeometryInstance;
        if (gi != null) WalkGeom(gi.GetInstanceGeometry(), res);   // block / nested import
        else if (g is Curve || g is PolyLine) res.Add(g);
    }
}

/// Plan distance from p to the segment a-b.
private static double DistXY(XYZ p, XYZ a, XYZ b)
{
    double dx = b.X - a.X, dy = b.Y - a.Y;
    double len2 = dx * dx + dy * dy;
    double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
    double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
    return Math.Sqrt(ex * ex + ey * ey);
}

/// CAD objects of one import, cached by element id until refreshed.
private static List<CadObj> CadObjsCached(ImportInstance imp, bool refresh)
{
    long k = Util.EidVal(imp.Id);
    List<CadObj> v;
    // The cache key is the numeric element id, so a refresh is the only way to pick up changes to
    // the import.
    if (!refresh && _cadLayerCache.TryGetValue(k, out v)) return v;
    v = CadObjs(imp);
    _cadLayerCache[k] = v;
    return v;
}
private static List<CadObj> CadObjs(ImportInstance imp)
{
    var res = new List<GeometryObject>();
    View view = null;
    try
    {
        if (imp.OwnerViewId != null && imp.OwnerViewId != ElementId.InvalidElementId)
            view = imp.Document.GetElement(imp.OwnerViewId) as View;
    }
    catch { }
    if (view == null)
    // activeView fallback
    try { view = imp.Document.ActiveView; } catch { }
    // Options are tried in order: visible model geometry, then visible geometry in the view, then
    // hidden geometry, then hidden geometry in the view. The first set that yields any curve wins.
    var opts = new List<Options>
    {
new Options { ComputeReferences = false, IncludeNonVisibleObjects = false }
    };
    if (view != null) opts.Add(new Options { ComputeReferences = false, IncludeNonVisibleObjects = false, View = view });
    opts.Add(new Options { ComputeReferences = false, IncludeNonVisibleObjects = true });
    if (view != null) opts.Add(new Options { ComputeReferences = false, IncludeNonVisibleObjects = true, View = view });
    foreach (var op in opts)
    {
        res.Clear();
        try { WalkGeom(imp.get_Geometry(op), res); } catch { }
        if (res.Count > 0) break; }
var cs = new List<CadObj>(res.Count);
    foreach (var g in res)
    {
        var pts = ObjPts(g);
        // Objects with fewer than two points cannot form a segment and are skipped.
        if (pts.Count < 2) continue;
        var o = new CadObj { P = pts, Style = Util.EidVal(g.GraphicsStyleId),
X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue };
foreach (var p in pts)
        {
            if (p.X < o.X0) o.X0 = p.X;
            if (p.X > o.X1) o.X1 = p.X;
            if (p.Y < o.Y0) o.Y0 = p.Y;
            if (p.Y > o.Y1) o.Y1 = p.Y; }
        cs.Add(o); }
    return cs; }

/// Adds the CAD object nearest the click, or with wholeLayer every object sharing
/// its graphic style (Revit's CAD layers are graphic subcategories, so style == layer).
/// Returns the number of objects added, 0 when already added, -1 when there is none.
private static int AddCad(ImportInstance imp, XYZ click, bool wholeLayer,
                          List<XYZ[]> segs, HashSet<string> layersDone,
                          Dictionary<ElementId, List<CadObj>> cache,
                          List<string> segNames = null)
{
    List<CadObj> list;
    if (!cache.TryGetValue(imp.Id, out list)) { list = CadObjs(imp); cache[imp.Id] = list; }
CadObj clicked = null; double best = double.MaxValue; int bi = -1, oi = -1;
    foreach (var o in list)
    {
        oi++;
        // bbox lower-bound prune
        double bx = Math.Max(Math.Max(o.X0 - click.X, 0), click.X - o.X1);
        double by = Math.Max(Math.Max(o.Y0 - click.Y, 0), click.Y - o.Y1);
        if (clicked != null && (bx * bx + by * by) >= best * best) continue;
        var p = o.P;
        for (int k = 0; k + 1 < p.Count; k++)
        {
            double d = DistXY(click, p[k], p[k + 1]);
            if (d < best) { best = d; clicked = o; bi = oi; }
        }
    }
if (clicked == null) return -1;
if (!wholeLayer)
    {
        // One line only: dedupe by object identity (the occurrence found above).
        string onceKey = imp.Id.ToString() + "|#" + bi;
        if (!layersDone.Add(onceKey)) return 0;
        AddPts(clicked.P, segs); FillNm(segNames, segs.Count, StyleNm(imp.Document, clicked.Style)); return 1;
    }
    // Layer import: every object sharing the clicked layer, deduped by graphic
    // style so a re-click doesn't draw the layer twice.
    string layKey = imp.Id.ToString() + "|" + clicked.Style;
    if (!layersDone.Add(layKey)) return 0;
    int added = 0;
    foreach (var o in list)
    {
        if (o.Style == clicked.Style) { AddPts(o.P, segs); added++; }
    }
    // FillNm receives the segment count after all the additions, so the layer name covers every
    // segment added here.
    FillNm(segNames, segs.Count, StyleNm(imp.Document, clicked.Style));
    return added;
}

private static long CellKey(int cx, int cy)
{
    // The X cell goes in the high 32 bits and the Y cell in the low 32. The uint cast keeps a
    // negative cy from sign-extending over cx.
    return (long)cx << 32 | (uint)cy;
}

}
}
