/*
 * Draws the single-line diagrams of several panels into one drafting view, either as a grid or, in
 * tree mode, as a feed tree. DrawMerged finds the drafting view type and text types, using the
 * `_batch` cache when it is set. It decides whether to rebuild a view of the same name, sizes grid
 * cells from SldExtent and draws each panel with its own Sketch inside one transaction. It then
 * calls RealignTree or RealignMerged and records every drawn id in the view. In tree mode, `par`
 * and `feedIdx` link each panel to the panel feeding it and to the feeder on that parent.
 * RealignTree uses them to lay out rows by depth, moves each panel group once, resets curves with
 * SnapCurves and RestoreCurves, then draws the joins.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using UI = Autodesk.Revit.UI;

namespace DRABEBEX
{
    public partial class PanelSLDCommand : IExternalCommand
    {
        /// <summary>One combined layout: every panel in a grid in one Drafting View, with
        /// everything drawn recorded in the view.
        /// tree = pipe-list merged mode: each panel is hung below the panel it is fed from
        /// and joined to the feeder that leads to it.
        /// </summary>
        private static Result DrawMerged(UIApplication app, List<KeyValuePair<FamilyInstance, SldPanel>> items, out ViewDrafting resultView, ref string message, bool tree = false)
        {
            // Cleared first so the caller sees null on every cancel or failure return.
            resultView = null;
            var uidoc = app.ActiveUIDocument; var doc = uidoc.Document;
            var batch = _batch;
            // A cached type from the batch wins; otherwise the first ViewFamilyType whose family
            // is Drafting is used.
            var vft = (batch != null && batch.Vft != null) ? batch.Vft
                : new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>().FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting);
            // The cache is written only with a non-null type, so a failed lookup never replaces a
            // good cached value.
            if (batch != null && vft != null) batch.Vft = vft;            // warm — but NEVER over an invalid cache
            // Without a drafting view type no view can be created, so the command cancels before
            // opening a transaction.
            if (vft == null) { DrabebexMsg.Task("DRABEBEX – Panel SLD", "No Drafting View type found."); return Result.Cancelled; }
            // a drafting view ALWAYS needs a text note type
            var tnt = (batch != null && batch.Tnt != null) ? batch.Tnt
                : (TextNoteType)new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).FirstElement();
            if (batch != null && tnt != null) batch.Tnt = tnt;            // warm — never an invalid cache
            if (tnt == null) { DrabebexMsg.Task("DRABEBEX – Panel SLD", "No Text Note type found."); return Result.Cancelled; }
            // The name match uses plain string equality, so it is case-sensitive, unlike the
            // panel-name matching further down.
            var existing = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                .FirstOrDefault(v => v.Name == _multiName);
            bool replace = false;
            // A non-negative MultiReplaceMode skips the prompt: 0 means replace, and any other
            // non-negative value means draw a new copy.
            if (existing != null && MultiReplaceMode >= 0) replace = (MultiReplaceMode == 0);   // remembered choice
            else if (existing != null)
            {
                // Ask returns the index of the pressed button: 0 is Replace, 1 is New copy, and
                // anything else, Cancel included, ends the command.
                int ans = DrabebexMsg.Ask("DRABEBEX - Panel SLD",
                    "A view named \"" + _multiName + "\" already exists.",
                    "Replace it with the new diagrams, or draw a new copy?\n" +
                    "(Replace removes only what DRABEBEX drew in that view - anything you added by hand stays.)",
                    DrabebexMsgKind.Question, "Replace", "New copy", "Cancel");
                if (ans == 0) replace = true;
                else if (ans != 1) return Result.Cancelled;                    // Cancel
            }

            // The grid is close to square. For example, n = 7 gives cols = ceil(2.65) = 3 and rows
            // = ceil(7/3) = 3.
            int n = items.Count, cols = (int)Math.Ceiling(Math.Sqrt(n));
            int rows = (int)Math.Ceiling(n / (double)cols);
            var ew = new double[n]; var eh = new double[n];
            var colW = new double[cols]; var rowH = new double[rows];
            for (int k = 0; k < n; k++)
            {
                SldExtent(items[k].Value, out ew[k], out eh[k]);   // the FULL sketch
                // Panel k sits in column k % cols and row k / cols. Each column takes the widest
                // sketch in it and each row the tallest, so every cell fits its largest panel;
                // with cols = 3, panel 4 is in column 1, row 1.
                colW[k % cols] = Math.Max(colW[k % cols], ew[k]);
                rowH[k / cols] = Math.Max(rowH[k / cols], eh[k]);
            }
                // tree mode: each panel -> the panel that feeds it (-1 = spine panel)
                var par = new int[n]; var feedIdx = new int[n];
                // -1 means no parent, or no matching feeder on the parent.
                for (int k = 0; k < n; k++) { par[k] = -1; feedIdx[k] = -1; }
                if (tree)
                {
                    // Trimmed names map case-insensitively to the first panel carrying them. Blank
                    // names are skipped, and a duplicate name resolves to its earliest panel.
                    var named = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (int k = 0; k < n; k++) { string nm = (items[k].Value.Name ?? "").Trim(); if (nm.Length > 0 && !named.ContainsKey(nm)) named[nm] = k; }
                    for (int k = 0; k < n; k++)
                    {
                        string from = (PanelFedFrom(doc, items[k].Key) ?? "").Trim();
                        // The parent is the panel whose name equals this panel's fed-from value; a
                        // panel naming itself is ignored.
                        if (from.Length > 0 && named.TryGetValue(from, out int up) && up != k) par[k] = up;
                    }
                    // a panel on a fed-from loop becomes a spine panel
                    for (int k = 0; k < n; k++) { int c = k, g = 0; while (par[c] >= 0 && g <= n) { c = par[c]; g++; } if (g > n) par[k] = -1; }
                    for (int k = 0; k < n; k++)
                    {
                        // Spine panels have no feeder to find.
                        if (par[k] < 0) continue;                                  // children only
                        string nm = (items[k].Value.Name ?? "").Trim();
                        // feedIdx[k] becomes the position, in the parent's Outgoing list, of the
                        // first panel feeder whose trimmed name matches the child's name, ignoring
                        // case.
                        var outg = items[par[k]].Value.Outgoing;
                        for (int o = 0; o < outg.Count; o++)
                        {
                            if (!outg[o].IsPanel) continue;
                            if (string.Equals((outg[o].Name ?? "").Trim(), nm, StringComparison.OrdinalIgnoreCase)) { feedIdx[k] = o; break; }
                        }
                    }
                }
            var offX = new double[n]; var offY = new double[n];
            Sketch lastSk = null;     // its flip orientation steers the tree layout
            // All deletions, creations and moves share one transaction, so a rollback in the catch
            // undoes the whole run.
            using (var t = new Transaction(doc, "DRABEBEX – Panel SLD (one view)"))
            {
                // The failures preprocessor is best effort; if setting it throws, the run goes on
                // without it.
                try { var fho = t.GetFailureHandlingOptions(); fho.SetFailuresPreprocessor(new SuppressAllWarningsPreprocessor()); t.SetFailureHandlingOptions(fho); } catch { }
                t.Start();
                try
                {
                    ViewDrafting view; double textMM;
                    // Replacing needs both the user's choice and an existing view; otherwise a new
                    // view is created.
                    bool replacing = replace && existing != null;
                    if (replacing)
                    {
                        // Rebuild: remove ONLY what DRABEBEX drew previously -- anything the
                        // designer added by hand survives.  Falls back to the view's own
                        // elements when no record exists.
                        view = existing;
                        var gone = new List<ElementId>();
                        // Only recorded ids that still resolve are deleted. Without a record,
                        // every non-type element owned by the view is removed instead.
                        var made = ReadSldItemIds(existing);
                        if (made.Count > 0) gone.AddRange(made.Where(iid => doc.GetElement(iid) != null));
                        else gone.AddRange(new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType()
                            .ToElements().Where(el => el.OwnerViewId == view.Id).Select(el => el.Id));
                        // A bulk delete that throws falls back to one-by-one deletes, skipping ids
                        // already gone and swallowing single failures.
                        if (gone.Count > 0) try { doc.Delete(gone); } catch { foreach (var ig in gone) try { if (doc.GetElement(ig) != null) doc.Delete(ig); } catch { } }
                    }
                    else
                    {
                        view = ViewDrafting.Create(doc, vft.Id);
                        // UniqueViewName supplies the name, so the new copy can sit beside the
                        // existing view.
                        view.Name = UniqueViewName(doc, _multiName);
                    }
                    // Text height from the type, times the view scale. Divided by 0.15, it becomes
                    // the factor that maps sketch units to model units here and in RealignTree.
                    textMM = tnt.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble()
                             * view.Scale;
                    // text types: cached for the batch, else derived from the text note type
                    ElementId tT, tBig, tName;
                    // The three text type ids are derived once per batch and reused by later
                    // panels of the same batch.
                    if (batch != null && batch.TextT != null)
                    { tT = batch.TextT; tBig = batch.TextBig; tName = batch.TextName; }
                    else
                    {
                        var widgetTnt = SldTextType(doc, tnt);
                        tT = widgetTnt.Id;
                        tBig = LargeTextType(doc, widgetTnt).Id;
                        tName = PanelNameTextType(doc, widgetTnt).Id;
                        if (batch != null) { batch.TextT = tT; batch.TextBig = tBig; batch.TextName = tName; }
                    }

                    // Gaps are in millimetres, converted to feet and scaled by the view, then
                    // divided by the text factor. With textMM / 0.15 = 2, both gaps are halved.
                    double gap = (PanelGapX / 304.8) * view.Scale / (textMM / 0.15),   // gap tracks the chosen text size
                           gapY = (PanelGapY / 304.8) * view.Scale / (textMM / 0.15);
                    var shapeIds = new List<ElementId>(); var textIds = new List<ElementId>(); var panelIds = new List<List<ElementId>>();
                    for (int k = 0; k < n; k++)
                    {
                        int col = k % cols, row = k / cols;
                        // A panel's left edge is the sum of the earlier column widths plus one gap
                        // each: column 2 starts at colW[0] + colW[1] + 2 * gap. Rows step
                        // downward, so oy is negative.
                        double ox = 0; for (int c2 = 0; c2 < col; c2++) ox += colW[c2] + gap;
                        double oy = 0; for (int r = 0; r < row; r++) oy -= rowH[r] + gapY;
                        var it = items[k].Value;
                        // In tree mode the title is dropped, child panels hide their source, and
                        // TreeFeeds holds the feeder indices of this panel that lead to its
                        // children.
                        var sk = new Sketch(doc, view, tT, tBig, textMM, tName) { Ox = ox, Oy = oy - TopExt,
                            Title = tree ? "" : it.Name, HideSource = tree && par[k] >= 0,
                            Flip = SldUp,
                            // the feeders that lead to a child panel of this one
                            TreeFeeds = tree ? new HashSet<int>(Enumerable.Range(0, n).Where(j => par[j] == k && feedIdx[j] >= 0).Select(j => feedIdx[j])) : null };
                        // The offsets are kept so RealignTree can turn sketch coordinates into
                        // model coordinates. Every sketch gets Flip = SldUp, so the last one
                        // speaks for all of them.
                        offX[k] = ox; offY[k] = oy - TopExt; lastSk = sk;
                        sk.Draw(it);
                        textIds.AddRange(sk.TextIds); shapeIds.AddRange(sk.ShapeIds);
                        // Each panel's shapes and texts form one group, so later layout steps move
                        // the panel as a unit.
                        var driven = new List<ElementId>(sk.ShapeIds); driven.AddRange(sk.TextIds);
                        panelIds.Add(driven);
                    }
                    // Tree mode: hang each child below its parent, after placement, on the
                    // FINAL geometry, so the diagram reads as a family tree, not a row.
                    List<ElementId> joins = null;
                    // The same text factor used to draw the sketches is passed so the join
                    // endpoints land on the drawn terminals.
                    if (tree) joins = RealignTree(doc, view, panelIds, items, par, feedIdx, offX, offY, textMM / 0.15, lastSk);
                    else RealignMerged(doc, view, panelIds, cols);   // line-up rows + unit minimum gap
                    // The view is tagged and every drawn id is recorded, joins included, so a
                    // later Replace deletes exactly this run's output.
                    WriteSldMeta(view, "MULTI", "", textIds); // group id for the whole run
                    var allIds = new List<ElementId>(shapeIds); allIds.AddRange(textIds);
                    if (joins != null) allIds.AddRange(joins);   // join sketches: deleted on replace
                    WriteSldItems(view, allIds);
                // The view is reported to the caller only after the commit succeeds.
                t.Commit(); resultView = view; LastViewId = view.Id;
                LiveMsg = "Drawn: " + view.Name; return Result.Succeeded;
                }
                catch (Exception ex) { t.RollBack(); var stk = string.Join("\n", (ex.StackTrace ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Take(6).Select(l => l.Trim()));
                    message = ex.GetType().Name + ": " + ex.Message + "\n" + stk; return Result.Failed; }
            }
        }

        /// <summary>
        /// True when a panel's fed-from names another panel of the run - i.e. the run is
        /// a tree, not one straight row.
        /// </summary>
        private static bool HasPanelHierarchy(Document doc, List<KeyValuePair<FamilyInstance, SldPanel>> items)
        {
            // Any exception, for example from reading fed-from, makes the answer false.
            try
            {
                // Blank names may enter the set, but they can never match, because the fed-from
                // value must be non-empty.
                var names = new HashSet<string>(items.Select(kv => (kv.Value.Name ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
                foreach (var kv in items)
                {
                    string from = (PanelFedFrom(doc, kv.Key) ?? "").Trim();
                    // A fed-from equal to the panel's own name does not count as hierarchy, which
                    // matches the self-parent rule in DrawMerged.
                    if (from.Length > 0 && names.Contains(from)
                        && !string.Equals(from, (kv.Value.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }
        private static Dictionary<ElementId, Curve> SnapCurves(Document doc, List<List<ElementId>> panelIds)
        {
            // Records the curve of every CurveElement in the groups before any move, so
            // RestoreCurves can rebuild it; elements that fail to read are left out.
            var snap = new Dictionary<ElementId, Curve>();
            foreach (var grp in panelIds)
                foreach (var eid in grp)
                    try { if (doc.GetElement(eid) is CurveElement ce && ce.GeometryCurve != null) snap[eid] = ce.GeometryCurve; } catch { }
            return snap;
        }
        private static int RestoreCurves(Document doc, List<List<ElementId>> panelIds, XYZ[] applied, Dictionary<ElementId, Curve> snap)
        {
            int fixedCount = 0;
            // Up to three passes. Each pass resets every curve whose endpoints sit 1e-4 or more
            // from its snapshot shifted by its panel's move, and the loop stops early after a pass
            // that changes nothing.
            for (int pass = 0; pass < 3; pass++)
            {
                int done = 0;
                for (int k = 0; k < panelIds.Count; k++)
                {
                    // A panel that was not moved has a null entry, so its curves are compared with
                    // their unshifted snapshot.
                    var d = applied[k] ?? XYZ.Zero;
                    foreach (var eid in panelIds[k])
                    {
                        if (!snap.TryGetValue(eid, out var orig)) continue;
                        try
                        {
                            if (!(doc.GetElement(eid) is CurveElement ce)) continue;
                            var want = orig.CreateTransformed(Transform.CreateTranslation(d));
                            var cur = ce.GeometryCurve;
                            // Curves already in place are skipped, so a pass that resets nothing
                            // ends the loop.
                            if (cur.GetEndPoint(0).DistanceTo(want.GetEndPoint(0)) < 1e-4 && cur.GetEndPoint(1).DistanceTo(want.GetEndPoint(1)) < 1e-4) continue;
                            ce.SetGeometryCurve(want, true); done++;
                        }
                        catch { }
                    }
                }
                fixedCount += done;
                if (done == 0) break;
            }
            // The total number of resets over all passes.
            return fixedCount;
        }
        /// <summary>
        /// Tree layout: every child panel is moved below the panel that feeds it, siblings
        /// side by side and centred under their parent, one row per depth.  Each child is
        /// then joined to its feeder by an orthogonal drop (down, across, down), drawn in
        /// absolute coordinates by the given sketch.  Returns the ids of those joins.
        /// </summary>
        private static List<ElementId> RealignTree(Document doc, View view, List<List<ElementId>> panelIds,
            List<KeyValuePair<FamilyInstance, SldPanel>> items, int[] par, int[] feedIdx,
            double[] skOx, double[] skOy, double k, Sketch sk)
        {
            var joins = new List<ElementId>();
            try
            {
                int n = panelIds.Count;
                // With no panels or no sketch there is nothing to place, and no joins are
                // returned.
                if (n == 0 || sk == null) return joins;
                bool flip = sk.Flip;
                // Regenerating first makes the bounding boxes reflect the elements just drawn.
                doc.Regenerate();
                var minX = new double[n]; var maxX = new double[n]; var minY = new double[n]; var maxY = new double[n];
                var has = new bool[n];
                for (int p = 0; p < n; p++)
                {
                    double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
                    foreach (var eid in panelIds[p])
                    {
                        BoundingBoxXYZ bb = null;
                        try { var el = doc.GetElement(eid); if (el != null) bb = el.get_BoundingBox(view); } catch { }
                        if (bb == null) continue;
                        mnx = Math.Min(mnx, bb.Min.X); mny = Math.Min(mny, bb.Min.Y);
                        mxx = Math.Max(mxx, bb.Max.X); mxy = Math.Max(mxy, bb.Max.Y);
                    }
                    // A panel counts as measured only if its extent has positive width and height.
                    if (mnx < mxx && mny < mxy) { minX[p] = mnx; maxX[p] = mxx; minY[p] = mny; maxY[p] = mxy; has[p] = true; }
                }
                // If any panel cannot be measured, the layout is abandoned and nothing is moved.
                if (has.Any(h => !h)) return joins;
                // The horizontal gap here is not divided by the text factor, unlike the grid gap
                // in DrawMerged.
                double gx = (PanelGapX / 304.8) * view.Scale;

                var kids = new List<int>[n];
                for (int p = 0; p < n; p++) kids[p] = new List<int>();
                var roots = new List<int>();
                // Spine panels (par -1) become roots; every other panel is listed under its
                // parent.
                for (int p = 0; p < n; p++) { if (par[p] >= 0) kids[par[p]].Add(p); else roots.Add(p); }
                // siblings in the order of the parent's feeders; unmatched ones last
                Comparison<int> byFeeder = (a, b) =>
                {
                    // Siblings are ordered by feeder position, children without a matched feeder
                    // go last, and ties fall back to panel index, so the order is deterministic.
                    int fa = feedIdx[a] < 0 ? int.MaxValue : feedIdx[a];
                    int fb = feedIdx[b] < 0 ? int.MaxValue : feedIdx[b];
                    int cmp = fa.CompareTo(fb);
                    return cmp == 0 ? a.CompareTo(b) : cmp;
                };
                for (int p = 0; p < n; p++) kids[p].Sort(byFeeder);

                var wd = new double[n]; var ht = new double[n]; var sw = new double[n]; var depth = new int[n];
                for (int p = 0; p < n; p++) { wd[p] = maxX[p] - minX[p]; ht[p] = maxY[p] - minY[p]; }
                // sw = width of a panel's whole subtree
                Func<int, double> span = null;
                // A subtree's width is the larger of the panel's own width and its children's
                // widths plus gaps. A parent 10 wide with subtrees of 6 and 8 and a gap of 1 gets
                // 15.
                span = i =>
                {
                    double sum = 0;
                    foreach (int ch in kids[i]) sum += span(ch);
                    if (kids[i].Count > 1) sum += gx * (kids[i].Count - 1);
                    sw[i] = Math.Max(wd[i], sum);
                    return sw[i];
                };
                Action<int, int> setDepth = null;
                setDepth = (i, d) =>
                {
                    depth[i] = d;
                    foreach (int ch in kids[i]) setDepth(ch, d + 1);
                };
                // Since DrawMerged cut every fed-from loop, each panel's chain ends at a root, so
                // these calls reach every panel.
                foreach (int root in roots) { span(root); setDepth(root, 0); }

                int maxDepth = depth.Max();
                // Two extra slots let levelY[d + 1] hold the line below the deepest row.
                var levelH = new double[maxDepth + 2]; var levelKids = new int[maxDepth + 2]; var levelY = new double[maxDepth + 2];
                for (int p = 0; p < n; p++)
                {
                    levelH[depth[p]] = Math.Max(levelH[depth[p]], ht[p]);
                    levelKids[depth[p]] = Math.Max(levelKids[depth[p]], kids[p].Count);
                }
                for (int d = 0; d <= maxDepth; d++)
                {
                    // the band between two rows holds one lane per child drop
                    double band = Math.Max(PanelGapY, (levelKids[d] + 1) * 4.0);
                    // Row 0 starts at y = 0; later rows climb when flipped and descend otherwise.
                    if (flip) levelY[d + 1] = levelY[d] + levelH[d] + band / 304.8 * view.Scale;
                    else levelY[d + 1] = levelY[d] - levelH[d] - band / 304.8 * view.Scale;
                }

                var nodeLeft = new double[n];
                Action<int, double> place = null;
                place = (i, xLeft) =>
                {
                    // Each panel is centred in its subtree slot, and its children's block is
                    // centred in the same slot. With a slot 15 wide, a panel 10 wide and xLeft 0,
                    // the panel starts at 2.5.
                    nodeLeft[i] = xLeft + (sw[i] - wd[i]) / 2.0;
                    double sum = 0;
                    foreach (int ch in kids[i]) sum += sw[ch];
                    if (kids[i].Count > 1) sum += gx * (kids[i].Count - 1);
                    double x = xLeft + (sw[i] - sum) / 2.0;
                    foreach (int ch in kids[i]) { place(ch, x); x += sw[ch] + gx; }
                };
                double left = 0;
                // Roots sit side by side from x = 0, one gap apart.
                foreach (int root in roots) { place(root, left); left += sw[root] + gx; }

                // read first, move once, then restore curves the move dragged along
                var snap = SnapCurves(doc, panelIds);
                var applied = new XYZ[n];
                var dx = new double[n]; var dy = new double[n];
                for (int p = 0; p < n; p++)
                {
                    // The move brings the panel's left edge to its slot and its top edge, or its
                    // bottom edge when flipped, to its row line.
                    dx[p] = nodeLeft[p] - minX[p];
                    dy[p] = flip ? levelY[depth[p]] - minY[p] : levelY[depth[p]] - maxY[p];
                    var d = new XYZ(dx[p], dy[p], 0);
                    // Near-zero moves are skipped, and their applied entry stays null.
                    if (d.GetLength() < 1e-6) continue;
                    ElementTransformUtils.MoveElements(doc, panelIds[p], d);
                    applied[p] = d;
                }
                // Moving elements can drag curves out of shape, so each curve is reset to its
                // snapshot plus its panel's offset.
                RestoreCurves(doc, panelIds, applied, snap);

                // joins: feeder terminal -> lane in the band -> child's incoming terminal
                var segs = new List<double[]>();
                for (int p = 0; p < n; p++)
                {
                    int cnt = kids[p].Count;
                    if (cnt == 0) continue;
                    var pan = items[p].Value;
                    // The parent's lower boundary after the move, or its upper boundary when
                    // flipped, where the drops begin.
                    double edge = (flip ? maxY[p] : minY[p]) + dy[p];
                    double nextRow = levelY[depth[p] + 1];
                    var fromX = new double[n]; var fromY = new double[n];
                    var toX = new double[n]; var toY = new double[n];
                    double drop = SldDrop(pan);
                    foreach (int ch in kids[p])
                    {
                        if (feedIdx[ch] >= 0)
                        {
                            _ = pan.Outgoing[feedIdx[ch]];
                            // Feeder o sits (o + 1) * 2.5 sketch units right of the sketch origin;
                            // for example, o = 1, origin 0 and factor 1 give x = 5. The start
                            // height is the feeder's drop end, held no further out than the edge.
                            fromX[ch] = ((feedIdx[ch] + 1) * 2.5 + skOx[p]) * k + dx[p];
                            if (flip) fromY[ch] = Math.Min((drop + skOy[p]) * k + dy[p], edge);
                            else fromY[ch] = Math.Max((-drop + skOy[p]) * k + dy[p], edge);
                        }
                        else
                        {
                            // Without a matched feeder, the join starts at the parent's horizontal
                            // centre on the edge.
                            fromX[ch] = (minX[p] + maxX[p]) / 2.0 + dx[p];
                            fromY[ch] = edge;
                        }
                        // The child's incoming terminal is taken at the middle of an estimated
                        // width of (outgoing + 1) * 2.5, at least 10 sketch units, at a fixed
                        // height offset from the child's sketch origin.
                        double childW = Math.Max((items[ch].Value.Outgoing.Count + 1) * 2.5, 10.0);
                        toX[ch] = (childW / 2.0 + skOx[ch]) * k + dx[ch];
                        toY[ch] = flip ? (skOy[ch] - 7.277) * k + dy[ch] : (7.277 + skOy[ch]) * k + dy[ch];
                    }
                    // lanes: drops heading right stack from the last child, drops heading
                    // left from the first, so no two cross
                    var order = new List<int>();
                    var lane = new Dictionary<int, int>();
                    int rightLane = 0, leftLane = 0;
                    // Right-heading drops get lanes counted from the last child and left-heading
                    // drops from the first, so no two crossings overlap.
                    for (int i = cnt - 1; i >= 0; i--)
                    {
                        int ch = kids[p][i];
                        if (toX[ch] >= fromX[ch] - 1e-9) { order.Add(ch); lane[ch] = rightLane++; }
                    }
                    for (int i = 0; i < cnt; i++)
                    {
                        int ch = kids[p][i];
                        if (toX[ch] < fromX[ch] - 1e-9) { order.Add(ch); lane[ch] = leftLane++; }
                    }
                    foreach (int ch in order)
                    {
                        // The band between the edge and the next row is split into cnt + 1 equal
                        // parts, with lane 0 nearest the edge. With the edge at 0, the next row at
                        // -10 and cnt = 3, lane 0 is at -2.5 and lane 1 at -5.
                        double laneY = edge - (lane[ch] + 1) * (edge - nextRow) / (cnt + 1.0);
                        // Each join is three segments: down to the lane, across, then down to the
                        // child.
                        segs.Add(new[] { fromX[ch], fromY[ch], fromX[ch], laneY });
                        segs.Add(new[] { fromX[ch], laneY, toX[ch], laneY });
                        segs.Add(new[] { toX[ch], laneY, toX[ch], toY[ch] });
                    }
                }
                // The returned ids are the ones DrawMerged records so a Replace removes them.
                joins = sk.DrawAbs(segs);
            }
            catch { }
            // If any step throws, the joins list is returned empty, because it is only filled by
            // the last call.
            return joins;
        }
    }
}
