/*
 * Opens one modeless HUD window in a plan, section or drafting view and routes its pick and draw
 * requests through a Revit external event, so the work runs on Revit's main thread. The HUD
 * handler later calls RunDraw or RunDrawTee. Each classifies the curves touching the guide path as
 * right or left branches by their arc-length position, then draws offset parallel strands in one
 * transaction. In the same transaction it fillets the corners, restyles the new curves and deletes
 * the guide. The offset and fillet values live in static fields, are loaded from user settings on
 * first use and are saved again when the HUD closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    [Transaction(TransactionMode.Manual)]
    public class HomeRunCommand : IExternalCommand
    {
        internal static readonly ObjectSnapTypes SnapMask =
            ObjectSnapTypes.Endpoints | ObjectSnapTypes.Midpoints | ObjectSnapTypes.Nearest | ObjectSnapTypes.Intersections;

        // Remembered between runs and restored from the user settings.
        internal static double? _lastOffsetMm;
        /// <summary>
        /// Null means nothing is loaded yet. ExecuteCore only fills these from settings when the
        /// stored value is positive, so a stored zero leaves them null.
        /// </summary>
        internal static double? _lastFilletMm;

        // Single instance: a second click focuses this instead of opening another window.
        internal static HomeRunHud ActiveWindow;

        /// <summary>Remember the offset and corner fillet between runs.</summary>
        internal static void SaveRemembered()
        {
            // Settings failures are swallowed, so the HUD's Closed handler cannot throw from here.
            try
            {
                // The offset is stored only when it is positive, so a missing or zero offset keeps
                // the previously saved value. The fillet is always written, as zero when it is
                // null, so clearing it persists.
                if (_lastOffsetMm.HasValue && _lastOffsetMm.Value > 0)
                    DrabebexUserSettings.Set("HomeRun_OffsetMm", _lastOffsetMm.Value);
                DrabebexUserSettings.Set("HomeRun_FilletMm", _lastFilletMm ?? 0.0);
            }
            catch { }
        }

        /// <summary>3D views, schedules and sheets have no plan view to trace.</summary>
        internal static bool ViewOk(View v)
        {
            // A null view is rejected as well as 3D views, schedules and sheets.
            if (v == null) return false;
            return v.ViewType != ViewType.ThreeD
                && v.ViewType != ViewType.Schedule
                && v.ViewType != ViewType.DrawingSheet;
        }

        /// <summary>
        /// Maps a user cancel from any pick to Cancelled, and hands every other exception to
        /// DrabebexSafe.Fail, which fills msg.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            try
            {
                return ExecuteCore(cd, ref msg, els);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                return DrabebexSafe.Fail(GetType().Name, ex, ref msg);
            }
        }

        private Result ExecuteCore(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // With a HUD already open, the command only brings it forward and reports success; a
            // failed Activate is ignored.
            if (ActiveWindow != null) { try { ActiveWindow.Activate(); } catch { } return Result.Succeeded; }
            UIApplication app = cd.Application;
            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null) return Result.Cancelled;
            if (!ViewOk(uidoc.ActiveView))
            {
                DrabebexMsg.Task("Home Run", "Run this command in a Plan, Section, or Drafting view.");
                return Result.Cancelled;
            }
            // Load remembered values so the controls and the run agree.
            if (!_lastOffsetMm.HasValue)
            {
                // Values of zero or less count as unset, so the HUD receives null for them.
                double o = DrabebexUserSettings.GetDouble("HomeRun_OffsetMm");
                if (o > 0.0) _lastOffsetMm = o;
            }
            if (!_lastFilletMm.HasValue)
            {
                double f = DrabebexUserSettings.GetDouble("HomeRun_FilletMm");
                if (f > 0.0) _lastFilletMm = f;
            }

            // Create the external event and HUD up front so we can wire the handler to the HUD.
            HomeRunHandler  handler = new HomeRunHandler();
            // The handler object is shared by the event and the HUD callbacks below; the mode each
            // callback sets on it is the shared state the raised event acts on.
            ExternalEvent   ev      = ExternalEvent.Create(handler);
            HomeRunHud      hud     = new HomeRunHud(HRUtil.CollectLineStyles(uidoc.Document), _lastOffsetMm, _lastFilletMm);
            handler.Hud = hud;

            // Each request stores its mode on the handler before raising the event, because the
            // handler runs later on Revit's thread, not inside this callback.
            hud.PickGuideRequested += () => { handler.Op = HomeRunHandler.Mode.PickGuide; ev.Raise(); };
            hud.PickStartRequested += () => { handler.Op = HomeRunHandler.Mode.PickStart; ev.Raise(); };
            hud.DrawRequested      += () => { handler.Op = HomeRunHandler.Mode.Draw;      ev.Raise(); };
            // ActiveWindow is cleared only if it still points at this HUD, so a newer window is
            // not forgotten.
            hud.Closed             += (s, e) => { SaveRemembered(); if (ReferenceEquals(ActiveWindow, hud)) ActiveWindow = null; };

            // Owning the HUD by Revit's main window keeps it tied to Revit; when the handle is
            // zero, no owner is set.
            IntPtr hwnd = app.MainWindowHandle;
            if (hwnd != IntPtr.Zero)
                new WindowInteropHelper(hud).Owner = hwnd;

            ActiveWindow = hud;
            hud.Show();

            return Result.Succeeded;
        }

        /// <summary>
        /// Draw the finished run between all branches detected in the HUD.
        /// Called by HomeRunHandler on the Revit main thread.
        /// </summary>
        internal static Result RunDraw(
            UIDocument uidoc,
            List<Curve> chain,
            HashSet<ElementId> guideIds,
            XYZ startPt,
            double offsetMm,
            double filletMm,
            string styleName)
        {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            // Millimetres to Revit's internal feet (304.8 mm per foot); for example, 50 mm becomes
            // about 0.164 ft.
            double spacing = offsetMm / 304.8;
            GraphicsStyle style = HRUtil.ResolveStyle(doc, styleName);
            XYZ viewNormal = view.ViewDirection;
            // ProjectOnPath returns the projected point and its arc length along the chain. When
            // the start pick lies in the first half, the chain is reversed so the start ends up in
            // the far half. For example, with a total of 10 ft and startS 2, the start moves to
            // about s = 8 after reversal.
            double startS = HRUtil.ProjectOnPath(chain, startPt).Item2;
            double totalLen = chain.Sum((Curve cv) => cv.Length);
            if (startS < totalLen * 0.5)
            {
                List<Curve> reversed = new List<Curve>();
                for (int i = chain.Count - 1; i >= 0; i--)
                    reversed.Add(chain[i].CreateReversed());
                chain = reversed;
            }
            List<(double S, XYZ AttachPt)> rightPicks = new List<(double, XYZ)>();
            List<(double S, XYZ AttachPt)> leftPicks  = new List<(double, XYZ)>();
            List<DetailLine> sourceLines = new List<DetailLine>();
            // Every curve element in the view except the guide's own elements is a branch
            // candidate.
            List<CurveElement> allCurveEls = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(CurveElement))
                .OfType<CurveElement>()
                .Where((CurveElement ce) => ce != null && !guideIds.Contains(ce.Id))
                .ToList();
            List<(double S, XYZ Pt)> allGuidePicks = new List<(double, XYZ)>();
            foreach (CurveElement ce in allCurveEls)
            {
                Curve branchCurve = ce.GeometryCurve;
                if (branchCurve == null || !branchCurve.IsBound)
                    continue;
                // Per candidate: how many samples touch the path, the arc-length span they cover,
                // the attach point at the lowest touching s, and the side of the farthest off-path
                // sample.
                int touchCount = 0;
                double minS = double.MaxValue;
                double maxS = double.MinValue;
                XYZ bestAttach = null;
                double maxDist = 0.0;
                int dir = 0;
                // Samples 26 points (i = 0 to 25) at normalized parameters. Points within 0.02 ft
                // of the path count as touching.
                for (int i = 0; i <= 25; i++)
                {
                    XYZ ps = branchCurve.Evaluate((double)i / 25.0, true);
                    (XYZ proj, double s) tuple = HRUtil.ProjectOnPath(chain, ps);
                    XYZ item = tuple.proj;
                    double pathS = tuple.s;
                    double dist = item.DistanceTo(ps);
                    if (dist <= 0.02)
                    {
                        touchCount++;
                        if (pathS < minS)
                        {
                            minS = pathS;
                            bestAttach = item;
                        }
                        if (pathS > maxS)
                            maxS = pathS;
                    }
                    else if (dist > maxDist)
                    {
                        maxDist = dist;
                        XYZ t    = HRUtil.TangentAtS(chain, pathS);
                        // The tangent crossed with the view normal gives the path's right-hand
                        // perpendicular. A positive or zero dot product marks the right side (1),
                        // otherwise the left (-1).
                        XYZ perp = t.CrossProduct(viewNormal).Normalize();
                        XYZ v    = new XYZ(ps.X - item.X, ps.Y - item.Y, 0.0);
                        dir = (v.DotProduct(perp) >= 0.0) ? 1 : -1;
                    }
                }
                // A line running along the guide has at least 3 touching samples spread over more
                // than 0.1 ft of path. If none of its samples leaves the path (dir 0), its side is
                // decided later from its neighbours.
                if (touchCount >= 3 && bestAttach != null && maxS - minS > 0.1)
                {
                    if (dir == 0)
                        allGuidePicks.Add((minS, bestAttach));
                    else if (dir > 0)
                        rightPicks.Add((minS, bestAttach));
                    else
                        leftPicks.Add((minS, bestAttach));
                    // Only DetailLine instances are kept as sources for the branch fillets at the
                    // end.
                    if (ce is DetailLine dl)
                        sourceLines.Add(dl);
                    // A run-along line is handled here and never reaches the endpoint test below.
                    continue;
                }
                // Otherwise one endpoint must touch the path. End 0 is tested first, so it wins
                // when both touch; when neither touches, the curve is skipped.
                XYZ ep0 = branchCurve.GetEndPoint(0);
                XYZ ep1 = branchCurve.GetEndPoint(1);
                (XYZ proj, double s) tuple2 = HRUtil.ProjectOnPath(chain, ep0);
                XYZ proj0 = tuple2.proj;
                double s0 = tuple2.s;
                (XYZ proj, double s) tuple3 = HRUtil.ProjectOnPath(chain, ep1);
                XYZ proj1 = tuple3.proj;
                double s1 = tuple3.s;
                XYZ attachPt;
                XYZ otherEnd;
                double attachS;
                if (proj0.DistanceTo(ep0) <= 0.02)
                {
                    attachPt = proj0;
                    otherEnd = ep1;
                    attachS  = s0;
                }
                else
                {
                    if (!(proj1.DistanceTo(ep1) <= 0.02))
                        continue;
                    attachPt = proj1;
                    otherEnd = ep0;
                    attachS  = s1;
                }
                // The direction from the attach point to the free end picks the side; a zero dot
                // product counts as right.
                XYZ v2      = (otherEnd - attachPt).Normalize();
                XYZ tangent = HRUtil.TangentAtS(chain, attachS);
                XYZ perp2   = tangent.CrossProduct(viewNormal).Normalize();
                if (v2.DotProduct(perp2) >= 0.0)
                    rightPicks.Add((attachS, attachPt));
                else
                    leftPicks.Add((attachS, attachPt));
                if (ce is DetailLine branchLine)
                    sourceLines.Add(branchLine);
            }
            // Each on-guide line takes the side of the last classified pick at or before its s, or
            // left if none precedes it. Example: right at s = 2 and left at s = 5 give a guide
            // pick at s = 3 the right side, and one at s = 1 the left side.
            if (allGuidePicks.Count > 0)
            {
                List<(double S, bool IsRight)> ordered = new List<(double, bool)>();
                foreach (var item in rightPicks)
                    ordered.Add((item.S, true));
                foreach (var item in leftPicks)
                    ordered.Add((item.S, false));
                ordered.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                foreach ((double gS, XYZ gPt) in allGuidePicks)
                {
                    bool assignRight = false;
                    foreach (var item in ordered)
                    {
                        if (item.Item1 <= gS + 1E-09)
                            assignRight = item.Item2;
                        else
                            break;
                    }
                    if (assignRight)
                        rightPicks.Add((gS, gPt));
                    else
                        leftPicks.Add((gS, gPt));
                }
            }
            // Nothing found means no transaction is opened at all.
            if (rightPicks.Count == 0 && leftPicks.Count == 0)
            {
                DrabebexMsg.Task("Home Run", "No Detail Lines found touching the guide.\nMake sure branch lines touch or nearly touch the guide path.");
                return Result.Cancelled;
            }
            // Sorting by s gives the lowest-s branch on each side the innermost strand.
            rightPicks.Sort((a, b) => a.S.CompareTo(b.S));
            leftPicks.Sort((a, b) => a.S.CompareTo(b.S));
            double filletFt = filletMm / 304.8;
            // This snapshot lets ApplyStyleToNew restyle only the curves this transaction creates,
            // fillet arcs included.
            HashSet<ElementId> beforeIds = HRUtil.CurveIdsInView(doc, view);
            using (Transaction tx = new Transaction(doc, "DRABEBEX Home Run"))
            {
                tx.Start();
                List<DetailLine> drawnBranches = new List<DetailLine>();
                for (int bi = 0; bi < rightPicks.Count; bi++)
                {
                    // Offsets step outward from half a spacing. With spacing 0.2 ft they are 0.1,
                    // 0.3, 0.5 ft and so on; each side counts independently.
                    double dist  = spacing * (bi + 0.5);
                    (double S, XYZ AttachPt) tup = rightPicks[bi];
                    List<DetailLine> drawn = HRUtil.DrawParallelBranch(doc, view, chain, tup.S, dist, isRight: true, viewNormal, style, -1, false, 0.0);
                    // Corners are filleted only when the fillet exceeds 1e-6 ft and the strand has
                    // at least two segments to join.
                    if (filletFt > 1E-06 && drawn.Count >= 2)
                        drawn = HRUtil.FilletChainCorners(doc, view, drawn, filletFt, style);
                    drawnBranches.AddRange(drawn);
                }
                for (int li = 0; li < leftPicks.Count; li++)
                {
                    double dist = spacing * (li + 0.5);
                    (double S, XYZ AttachPt) tup = leftPicks[li];
                    List<DetailLine> drawn = HRUtil.DrawParallelBranch(doc, view, chain, tup.S, dist, isRight: false, viewNormal, style, -1, false, 0.0);
                    if (filletFt > 1E-06 && drawn.Count >= 2)
                        drawn = HRUtil.FilletChainCorners(doc, view, drawn, filletFt, style);
                    drawnBranches.AddRange(drawn);
                }
                // Joins the drawn strands to the original branch lines, using the same fillet
                // radius.
                if (drawnBranches.Count > 0 && sourceLines.Count > 0)
                    HRUtil.FilletParallelAtBranches(doc, view, drawnBranches, sourceLines, filletFt, style);
                HRUtil.ApplyStyleToNew(doc, view, beforeIds, style);
                // Deleting the guide in the same transaction means one undo restores it together
                // with removing the run.
                foreach (ElementId gId in guideIds)
                    doc.Delete(gId);
                tx.Commit();
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Draw the finished run for a Tee: both arms and both seams in one
        /// transaction. Called by HomeRunHandler on the Revit main thread.
        /// </summary>
        internal static Result RunDrawTee(
            UIDocument uidoc,
            HRTee tee,
            HashSet<ElementId> guideIds,
            double offsetMm,
            double filletMm,
            string styleName)
        {
            Document doc     = uidoc.Document;
            View     view    = doc.ActiveView;

            double   spacing = offsetMm / 304.8;
            double   filletFt = filletMm / 304.8;
            GraphicsStyle style = HRUtil.ResolveStyle(doc, styleName);
            XYZ viewNormal = view.ViewDirection;

            // The same set and sources list are passed to all three detection calls, the two arm
            // scans and the trunk scan.
            HashSet<ElementId> used = new HashSet<ElementId>();
            List<DetailLine> sources = new List<DetailLine>();
            HRTeeArm[] arms = { tee.A, tee.B };
            int total = 0;

            foreach (HRTeeArm arm in arms)
            {
                List<(double S, XYZ Pt)> right = new List<(double, XYZ)>();
                List<(double S, XYZ Pt)> left  = new List<(double, XYZ)>();
                // Each arm scan reaches only the arm length plus the 0.02 ft touch tolerance.
                HRUtil.DetectBranches(doc, view, arm.Chain, guideIds, viewNormal,
                    arm.ArmLen + 0.02, used, right, left, sources);

                // which side of the arm the trunk lies
                XYZ tE = HRUtil.TangentAtS(arm.Chain, Math.Max(0.0, arm.ArmLen - 0.0001)).Negate();
                XYZ tP = HRUtil.TangentAtS(arm.Chain, arm.ArmLen + 0.0001).CrossProduct(viewNormal).Normalize();
                arm.TrunkLeft = tE.DotProduct(tP) >= 0.0;

                foreach ((double S, XYZ Pt) p in right) arm.Picks.Add(new HRTeePick { S = p.S, Left = true });
                foreach ((double S, XYZ Pt) p in left)  arm.Picks.Add(new HRTeePick { S = p.S, Left = false });

                total += arm.Picks.Count;

                var branchSide = arm.Picks.Where(p => p.Left == arm.TrunkLeft).OrderBy(p => p.S).ToList();
                var otherSide  = arm.Picks.Where(p => p.Left != arm.TrunkLeft).OrderBy(p => p.S).ToList();
                // D is each pick's offset from its arm, counted per side from half a spacing.
                for (int n = 0; n < branchSide.Count; n++) branchSide[n].D = spacing * (n + 0.5);
                for (int n = 0; n < otherSide.Count;  n++) otherSide[n].D  = spacing * (n + 0.5);

                int j = 0;
                // W numbers picks across both sides: the other side from highest s down first,
                // then the trunk side upward. Example: two other-side picks and one trunk-side
                // pick get W = 1.5, 0.5 and 2.5 spacings, the first two in s order.
                for (int n = otherSide.Count - 1; n >= 0; n--) otherSide[n].W = spacing * (j++ + 0.5);
                for (int n = 0; n < branchSide.Count; n++)     branchSide[n].W = spacing * (j++ + 0.5);
            }

            List<(double S, XYZ Pt)> trunkRight = new List<(double, XYZ)>();
            List<(double S, XYZ Pt)> trunkLeft  = new List<(double, XYZ)>();
            // Scan the whole trunk, with no distance limit.
            HRUtil.DetectBranches(doc, view, tee.A.Chain, guideIds, viewNormal,
                double.MaxValue, used, trunkRight, trunkLeft, sources);
            foreach ((double S, XYZ Pt) p in trunkRight) tee.TrunkPicks.Add(new HRTeePick { S = p.S, Left = true });
            foreach ((double S, XYZ Pt) p in trunkLeft)  tee.TrunkPicks.Add(new HRTeePick { S = p.S, Left = false });
            total += tee.TrunkPicks.Count;
            foreach (bool side in new[] { true, false })
            {
                // The trunk crossing sits after the stacked arm branches on its side.
                int armCount = 0;
                foreach (HRTeeArm arm in arms)
                    if (arm.TrunkLeft == side) armCount += arm.Picks.Count;
                var sameSide = tee.TrunkPicks.Where(p => p.Left == side).OrderBy(p => p.S).ToList();
                // Trunk picks continue the W numbering after all arm picks on the same side.
                // Example: 3 arm picks on the left start the first left trunk pick at 3.5
                // spacings.
                for (int n = 0; n < sameSide.Count; n++) sameSide[n].W = spacing * (armCount + n + 0.5);
            }

            // Counts arm and trunk picks together, so any single pick is enough to draw.
            if (total == 0)
            {
                DrabebexMsg.Task("Home Run", "No Detail Lines found touching the guide.\n"
                    + "Make sure branch lines touch or nearly touch the guide path.");
                return Result.Cancelled;
            }

            HashSet<ElementId> beforeIds = HRUtil.CurveIdsInView(doc, view);
            using (Transaction tx = new Transaction(doc, "DRABEBEX Home Run"))
            {
                tx.Start();
                List<DetailLine> drawnBranches = new List<DetailLine>();

                foreach (HRTeeArm arm in arms)
                    foreach (HRTeePick pk in arm.Picks)
                    {
                        // Arm strands are offset by D and, from the arm's TrunkFrom point,
                        // continue at width W on the trunk side.
                        List<DetailLine> drawn = HRUtil.DrawParallelBranch(doc, view, arm.Chain,
                            pk.S, pk.D, pk.Left, viewNormal, style, arm.TrunkFrom, arm.TrunkLeft, pk.W);
                        if (filletFt > 1.0e-6 && drawn.Count >= 2)
                            drawn = HRUtil.FilletChainCorners(doc, view, drawn, filletFt, style);
                        drawnBranches.AddRange(drawn);
                    }

                foreach (HRTeePick pk in tee.TrunkPicks)
                {
                    // Trunk strands use W both as their offset and as their continuation width,
                    // starting from trunk position 0.
                    List<DetailLine> drawn = HRUtil.DrawParallelBranch(doc, view, tee.A.Chain,
                        pk.S, pk.W, pk.Left, viewNormal, style, 0, pk.Left, pk.W);
                    if (filletFt > 1.0e-6 && drawn.Count >= 2)
                        drawn = HRUtil.FilletChainCorners(doc, view, drawn, filletFt, style);
                    drawnBranches.AddRange(drawn);
                }

                // Sources gathered from both arms and the trunk are filleted against every drawn
                // strand in one pass.
                if (drawnBranches.Count > 0 && sources.Count > 0)
                    HRUtil.FilletParallelAtBranches(doc, view, drawnBranches, sources, filletFt, style);

                HRUtil.ApplyStyleToNew(doc, view, beforeIds, style);
                foreach (ElementId gId in guideIds) doc.Delete(gId);
                tx.Commit();
            }

            return Result.Succeeded;
        }
    }
}
