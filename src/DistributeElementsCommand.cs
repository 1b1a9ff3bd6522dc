/*
 * Provides a modeless tool that arranges selected point-placed elements into a Rows×Cols grid
 * inside a picked rectangle, optionally rotated to an angle. The command keeps one window alive.
 * The window fills the handler's properties, sets PendingRequest and raises the external event,
 * and the handler then either picks two points to measure an angle or picks the boundary and moves
 * and rotates the elements in one transaction. Results come back through the OnComplete and
 * OnAnglePicked callbacks. DistributeSelectionAnalyzer suggests a row and column count and an
 * offset from element centres, using their principal axis and the spacing of their projections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using DRABEBEX.UI.Theme;

namespace DRABEBEX
{
    // ── IExternalCommand ──────────────────────────────────────────────────

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DistributeElementsCommand : IExternalCommand
    {
        /// <summary>
        /// Static so that a second run of the command activates the open window instead of creating
        /// another one.
        /// </summary>
        private static DistributeModelessWindow? _liveWindow;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try { return ExecuteCore(commandData, ref message, elements); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (System.Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument    uidoc = uiApp.ActiveUIDocument;
            nint          revitHwnd = uiApp.MainWindowHandle;

            if (_liveWindow != null && _liveWindow.IsVisible)
            {
                _liveWindow.Activate();
                return Result.Succeeded;
            }

            // The starting angle comes from the shared UCS state. For example, a UCS x axis of
            // (0,1,0) gives atan2(1,0), which is 90°.
            double ucsAngle = 0;
            bool ucsToggleDefault = ConnectByBoundaryPanel.UcsActive;
            if (ucsToggleDefault)
            {
                XYZ ucsX = ConnectByBoundaryPanel.GetUcsX();
                ucsAngle = Math.Atan2(ucsX.Y, ucsX.X) * 180.0 / Math.PI;
            }
            // Each new window gets its own handler and external event.
            var handler  = new DistributeExternalEventHandler();
            var extEvent = ExternalEvent.Create(handler);
            _liveWindow  = new DistributeModelessWindow(uidoc, extEvent, handler, ucsAngle, ucsToggleDefault);
            // Making Revit's main window the owner keeps this window tied to it. This is skipped
            // when no handle is available.
            if (revitHwnd != IntPtr.Zero)
                new System.Windows.Interop.WindowInteropHelper(_liveWindow).Owner = revitHwnd;
            // Clearing the static reference on close lets the next run build a fresh window.
            _liveWindow.Closed += (s, e) => _liveWindow = null;
            _liveWindow.Show();
            return Result.Succeeded;
        }
    }

    // ── IExternalEventHandler ─────────────────────────────────────────────

    internal class DistributeExternalEventHandler : IExternalEventHandler
    {
        public enum RequestType { None, PickAngle, PickBoundaryAndDistribute }

        /// <summary>
        /// The window sets this before raising the event, and Execute resets it to None in finally,
        /// so a request never runs twice.
        /// </summary>
        public RequestType PendingRequest { get; set; } = RequestType.None;
        /// <summary>
        /// Rows × Cols must equal the number of SelectedIds, or the distribution is refused.
        /// </summary>
        public int    Rows       { get; set; }
        public int    Cols       { get; set; }
        public double AngleDeg   { get; set; }
        public double OffsetFt   { get; set; }
        public List<ElementId> SelectedIds { get; set; } = new();

        public double ComputedAngle { get; private set; }
        public string? LastError    { get; private set; }
        /// <summary>
        /// Callbacks run on Revit's API thread inside Execute. OnComplete reports success or
        /// failure with a message, and OnAnglePicked passes the measured angle in degrees.
        /// </summary>
        public Action<bool, string>? OnComplete;
        public Action<double>?       OnAnglePicked;

        public string GetName() => "DistributeElements";

        public void Execute(UIApplication app)
        {
            LastError = null;
            UIDocument uidoc = app.ActiveUIDocument;
            Document   doc   = uidoc.Document;
            try
            {
                // None, or any other value, does nothing.
                switch (PendingRequest)
                {
                    case RequestType.PickAngle:
                        ExecutePickAngle(uidoc);
                        break;
                    case RequestType.PickBoundaryAndDistribute:
                        ExecuteDistribute(uidoc, doc);
                        break;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // User cancelled — silent, no message
            }
            catch (System.Exception ex)
            {
                // Any non-cancel exception is kept in LastError and also reported through
                // OnComplete.
                LastError = ex.Message;
                OnComplete?.Invoke(false, "Error: " + ex.Message);
            }
            finally
            {
                PendingRequest = RequestType.None;
            }
        }

        private void ExecutePickAngle(UIDocument uidoc)
        {
            ObjectSnapTypes snap = ObjectSnapTypes.Endpoints | ObjectSnapTypes.Midpoints | ObjectSnapTypes.Intersections | ObjectSnapTypes.Nearest;
            // ESC throws OperationCanceledException, which Execute catches, so a cancelled angle
            // pick sends no callback.
            XYZ p1 = uidoc.Selection.PickPoint(snap, "Angle — Pick first point  (ESC to cancel)");
            XYZ p2 = uidoc.Selection.PickPoint(snap, "Angle — Pick second point  (ESC to cancel)");
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            // Only the XY difference is used, so points that differ only in height also count as
            // identical.
            if (new XYZ(dx, dy, 0).GetLength() < 1e-9)
            { OnComplete?.Invoke(false, "Points are identical — angle unchanged."); return; }
            // The result lies in (−180°, 180°]. For example, p1 (0,0) and p2 (1,1) give 45°.
            ComputedAngle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            OnAnglePicked?.Invoke(ComputedAngle);
        }

        private void ExecuteDistribute(UIDocument uidoc, Document doc)
        {
            List<ElementId> ids = SelectedIds;
            if (ids == null || ids.Count == 0)
            { OnComplete?.Invoke(false, "No elements selected. Select elements in the model first."); return; }

            // For example, a 2×3 grid has 6 slots, so 5 selected elements give "missing 1" and 8
            // give "2 too many".
            int slots = Rows * Cols;
            int count = ids.Count;
            if (count != slots)
            {
                int diff = slots - count;
                string msg = diff > 0
                    ? $"Grid is {Rows}×{Cols} = {slots} slots. You have {count} — missing {diff} element(s)."
                    : $"Grid is {Rows}×{Cols} = {slots} slots. You have {count} — {-diff} too many.";
                OnComplete?.Invoke(false, msg);
                return;
            }

            double angleRad = AngleDeg * (Math.PI / 180.0);
            // ax and ay are the unit x and y axes of the grid frame, rotated by AngleDeg about Z.
            XYZ ax = new XYZ( Math.Cos(angleRad),  Math.Sin(angleRad), 0);
            XYZ ay = new XYZ(-Math.Sin(angleRad),  Math.Cos(angleRad), 0);
            // Multiples of 360°, such as 0 or 720, count as no rotation, and the grid is then
            // built directly in world coordinates.
            bool rotateElements = Math.Abs(AngleDeg % 360) > 1e-6;

            // ── Pick boundary rectangle ──
            XYZ c1Raw, c2Raw;
            // Unlike the angle pick, a cancel here reports a message through OnComplete.
            try
            {
                c1Raw = uidoc.Selection.PickPoint("Pick first corner of boundary rectangle");
                c2Raw = uidoc.Selection.PickPoint("Pick second corner of boundary rectangle");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            { OnComplete?.Invoke(false, "Boundary pick cancelled."); return; }

            // Mapping the corners into the rotated frame makes the picked rectangle axis-aligned
            // in that frame.
            XYZ c1 = rotateElements ? ToLocal(c1Raw, ax, ay) : c1Raw;
            XYZ c2 = rotateElements ? ToLocal(c2Raw, ax, ay) : c2Raw;

            double minX = Math.Min(c1.X, c2.X), maxX = Math.Max(c1.X, c2.X);
            double minY = Math.Min(c1.Y, c2.Y), maxY = Math.Max(c1.Y, c2.Y);
            double w = maxX - minX, h = maxY - minY;
            // spX and spY are half a cell, so cell centres fall at odd multiples. For example, w =
            // 6 with Cols = 3 gives spX = 1 and centres at minX + 1, 3 and 5.
            double spX = w / (2.0 * Cols), spY = h / (2.0 * Rows);

            List<XYZ> targetLocs = new List<XYZ>();
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Cols; c++)
                {
                    double tx = minX + spX * (1 + 2 * c);
                    // Rows are filled from the top edge downward and columns from left to right,
                    // so slot index r·Cols + c receives ids at that same index.
                    double ty = maxY - spY * (1 + 2 * r);
                    targetLocs.Add(rotateElements
                        ? ToWorldFrom(new XYZ(tx, ty, 0), ax, ay)
                        : new XYZ(tx, ty, 0));
                }

            double angleRadTarget = AngleDeg * (Math.PI / 180.0);
            using var tx2 = new Transaction(doc, "Distribute Elements");
            tx2.Start();
            for (int i = 0; i < ids.Count; i++)
            {
                Element? el  = doc.GetElement(ids[i]);
                // An element without a LocationPoint is skipped, and its slot stays empty.
                if (el?.Location is not LocationPoint lp) continue;

                XYZ origin = lp.Point;
                // The element keeps its own elevation, and only X and Y change.
                XYZ target = new XYZ(targetLocs[i].X, targetLocs[i].Y, origin.Z);
                ElementTransformUtils.MoveElement(doc, el.Id, target - origin);

                if (rotateElements)
                {
                    // Rotation is relative to the element's current LocationPoint rotation, about
                    // a vertical axis through its new position. For example, AngleDeg 90 with a
                    // current rotation of 0 turns it by π/2.
                    double delta = angleRadTarget - lp.Rotation;
                    if (Math.Abs(delta) > 1e-9)
                    {
                        Line rotAxis = Line.CreateBound(target, target + XYZ.BasisZ);
                        el.Location.Rotate(rotAxis, delta);
                    }
                }
            }
            // All moves and rotations are committed as one undoable transaction.
            tx2.Commit();
            OnComplete?.Invoke(true, $"✓  Distributed {ids.Count} element(s) in a {Rows}×{Cols} grid.");
        }

        // World → UCS local (localX = p·ax, localY = p·ay)
        private static XYZ ToLocal(XYZ p, XYZ ax, XYZ ay)
            => new XYZ(p.X * ax.X + p.Y * ax.Y, p.X * ay.X + p.Y * ay.Y, p.Z);

        // UCS local → World (inverse: worldX = lx·ax + ly·ay)
        private static XYZ ToWorldFrom(XYZ p, XYZ ax, XYZ ay)
            => new XYZ(p.X * ax.X + p.Y * ay.X, p.X * ax.Y + p.Y * ay.Y, p.Z);
    }

    // ── Static analyzer ───────────────────────────────────────────────────

    internal static class DistributeSelectionAnalyzer
    {
        public struct Suggestion
        {
            public int    Rows;
            public int    Cols;
            public string Hint;
        }

        /// <summary>
        /// Suggests a grid by finding the principal axis of the centres from their XY covariance,
        /// projecting onto that axis (u) and its perpendicular (v), and then choosing rows and
        /// columns from the spreads and from clusters of distinct positions.
        /// </summary>
        public static Suggestion Analyse(List<XYZ> centres)
        {
            int n = centres.Count;
            if (n == 0) return new Suggestion { Rows = 1, Cols = 1, Hint = "" };
            if (n == 1) return new Suggestion { Rows = 1, Cols = 1, Hint = "1 element" };

            double meanX = 0, meanY = 0;
            foreach (var p in centres) { meanX += p.X; meanY += p.Y; }
            meanX /= n; meanY /= n;

            double sxx = 0, sxy = 0, syy = 0;
            foreach (var p in centres)
            {
                double dx = p.X - meanX, dy = p.Y - meanY;
                sxx += dx * dx; sxy += dx * dy; syy += dy * dy;
            }

            // This is the principal-axis angle of the covariance. Points along y = x give sxx =
            // syy and sxy > 0, so atan2(+, 0) = 90° and the axis is 45°.
            double principalDeg = 0.5 * Math.Atan2(2 * sxy, sxx - syy) * 180.0 / Math.PI;
            // Folds the angle into (−90°, 90°].
            principalDeg = ((principalDeg % 180.0) + 180.0) % 180.0;
            if (principalDeg > 90.0) principalDeg -= 180.0;

            double pr = principalDeg * Math.PI / 180.0;
            XYZ pAx = new XYZ(Math.Cos(pr),  Math.Sin(pr), 0);
            XYZ pAy = new XYZ(-Math.Sin(pr), Math.Cos(pr), 0);

            var uVals = centres.Select(p => pAx.DotProduct(p - new XYZ(meanX, meanY, 0))).ToList();
            var vVals = centres.Select(p => pAy.DotProduct(p - new XYZ(meanX, meanY, 0))).ToList();

            double spreadU  = uVals.Max() - uVals.Min();
            double spreadV  = vVals.Max() - vVals.Min();
            int    distinctU = CountDistinct(uVals);
            int    distinctV = CountDistinct(vVals);

            // Row/col semantics (per UCS): row=Y (v axis), col=X (u axis)
            bool isLinear    = spreadU > 2.5 * spreadV;            // nearly all variation along u
            bool isLinearInV = spreadV > 2.5 * spreadU;            // nearly all variation along v

            int rows, cols;
            // In a mostly-u layout, if the distinct u positions divide n evenly, the layout is
            // treated as repeated columns. For example, n = 6 with distinctU = 3 gives 2 rows × 3
            // cols; otherwise it stays as 1 row.
            if (isLinear)
            {
                rows = 1; cols = n;
                if (distinctU > 1 && distinctU <= n && n % distinctU == 0)
                { rows = n / distinctU; cols = distinctU; }
            }
            else if (isLinearInV)
            {
                rows = n; cols = 1;
                if (distinctV > 1 && distinctV <= n && n % distinctV == 0)
                { rows = distinctV; cols = n / distinctV; }
            }
            else
            {
                (rows, cols) = BestGrid(n, distinctV, distinctU, spreadU, spreadV);
            }

            string hint = $"Suggested from {n} elements ({rows}×{cols})";
            return new Suggestion { Rows = rows, Cols = cols, Hint = hint };
        }

        /// <summary>
        /// Returns the median nearest-neighbour distance, rounded to 0.1 with a floor of 0.1. It
        /// compares every pair of centres, so the work grows with n².
        /// </summary>
        public static double SuggestOffset(List<XYZ> centres)
        {
            // Zero or one centre has no neighbour, so 0 is returned.
            if (centres.Count < 2) return 0;
            var minDists = new List<double>(centres.Count);
            for (int i = 0; i < centres.Count; i++)
            {
                double best = double.MaxValue;
                for (int j = 0; j < centres.Count; j++)
                {
                    if (i == j) continue;
                    double d = centres[i].DistanceTo(centres[j]);
                    if (d < best) best = d;
                }
                minDists.Add(best);
            }
            minDists.Sort();
            // Count / 2 takes the upper middle value when the count is even. For example, sorted
            // [1.0, 1.04, 2.0] gives 1.04, which rounds to 1.0.
            double median = minDists[minDists.Count / 2];
            return Math.Max(0.1, Math.Round(median * 10) / 10);
        }

        /// <summary>
        /// Counts clusters among the sorted values, where a gap larger than 2.5 times the median
        /// gap starts a new cluster. For example, [0, 0.01, 0.02, 5, 5.01, 5.02] has a median gap
        /// of 0.01 and a threshold of 0.025, so one gap splits it into 2.
        /// </summary>
        private static int CountDistinct(List<double> proj)
        {
            if (proj.Count == 0) return 0;
            var sorted = proj.OrderBy(v => v).ToList();
            // Values that are all within 1e-6 of each other form one cluster, and the gap
            // calculation is skipped.
            if (sorted.Last() - sorted.First() < 1e-6) return 1;
            var gaps = new List<double>();
            for (int i = 1; i < sorted.Count; i++) gaps.Add(sorted[i] - sorted[i - 1]);
            gaps.Sort();
            double threshold = gaps[gaps.Count / 2] * 2.5;
            int count = 1;
            for (int i = 1; i < sorted.Count; i++)
                if (sorted[i] - sorted[i - 1] > threshold) count++;
            return count;
        }

        /// <summary>
        /// Scores each factor pair (r, c) of n by how far r/c is from spreadV/spreadU, adding 0.3
        /// unless r matches hintR or c matches hintC. On a tie the earlier pair with fewer rows
        /// wins. For example, n = 6, spreadU = 3 and spreadV = 2 give a target of 0.667, so (2, 3)
        /// scores closest.
        /// </summary>
        private static (int rows, int cols) BestGrid(int n, int hintR, int hintC,
                                                      double spreadU, double spreadV)
        {
            var candidates = new List<(int r, int c)>();
            for (int i = 1; i <= n; i++)
                if (n % i == 0) candidates.Add((i, n / i));

            // There is a single factor pair only when n is 1.
            if (candidates.Count == 1) return candidates[0];

            double targetRatio = spreadU > 1e-6 ? (double)spreadV / spreadU : 1.0;

            var best = candidates[0]; double bestScore = double.MaxValue;
            foreach (var (r, c) in candidates)
            {
                double ratio       = c > 0 ? (double)r / c : double.MaxValue;
                double ratioDist   = Math.Abs(ratio - targetRatio);
                double hintBonus   = (r == hintR || c == hintC) ? 0.0 : 0.3;
                double score       = ratioDist + hintBonus;
                if (score < bestScore) { bestScore = score; best = (r, c); }
            }
            return best;
        }
    }
}
