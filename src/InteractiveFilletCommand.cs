/*
 * Runs an interactive fillet between pairs of detail lines in the active view, replacing the two
 * lines with shortened copies joined by a tangent arc of a chosen radius. The radius lives in
 * static fields that both commands here read and write, so it persists between runs. FILLET asks
 * for it through the dialog only until a radius has been stored. After that it loops: it picks two
 * lines, finds where they would meet, and works out which end of each faces that point. It then
 * builds the new geometry in its own transaction, committing or rolling back.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    // ============================================================
    // DRABEBEX — Interactive Fillet (FILLET)
    //
    // Fillet radius is stored in mm display units.
    //
    // FILLET command:
    //   • On first use — popup to set radius (mm)
    //   • After OK — mouse directly on Revit canvas
    //   • Radius stored as field and passed into the loop
    //
    // FILLETRADIUS command:
    //   • Can be run any time, changes stored radius directly
    //   • Next FILLET session uses the updated value
    //
    // Rules:
    //   - Always inside a Transaction
    //   - Catch OperationCanceledException → return Cancelled
    // ============================================================

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class InteractiveFilletCommand : IExternalCommand
    {
        // ---- Sticky state — shared across both commands in same session ----
        internal static double _lastRadiusMm  = 50.0;   // default 50mm
        /// <summary>
        /// Once true, FILLET skips the dialog and goes straight to picking; the radius command also
        /// sets it, so running that first means FILLET never prompts.
        /// </summary>
        internal static bool   _hasAskedOnce  = false;

        /// <summary>
        /// Esc raised outside the pick loop becomes Cancelled, and any other exception is handed to
        /// DrabebexSafe.Fail, so nothing escapes to Revit.
        /// </summary>
        public Result Execute(ExternalCommandData commandData,
                              ref string message, ElementSet elements)
        {
            try
            {
                return ExecuteCore(commandData, ref message, elements);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)               { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        // The corner tolerance in feet (20mm = 0.065616798 ft) — fixed, not a variable.
        private const double CORNER_TOL_FT = 20.0 / 304.8;

        /// <summary>
        /// Gets the radius, then repeats pick, pick, fillet until Esc is pressed on either pick.
        /// </summary>
        private Result ExecuteCore(ExternalCommandData commandData,
                                   ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document   doc   = uidoc.Document;
            View       view  = doc.ActiveView;

            // ---- Radius: ask only once ----
            double currentRadiusMm = _lastRadiusMm;   // if already set, use it directly

            // A dialog cancelled here returns before any state changes, so the next run prompts
            // again.
            if (!_hasAskedOnce)
            {
                // First time — prompt the user
                var dlg    = new InteractiveFilletRadiusDialog(_lastRadiusMm);
                bool? res  = dlg.ShowDialog();
                if (!res.HasValue || !res.Value) return Result.Cancelled;

                currentRadiusMm   = dlg.RadiusMm;
                _lastRadiusMm     = currentRadiusMm;
                _hasAskedOnce     = true;
            }
            // Second time onwards — skip dialog, go straight to pick

            // Convert to internal feet
            double currentRadiusFt = currentRadiusMm / 304.8;
            // Counts committed fillets only; it decides the final result.
            int    filleted = 0;

            // Each pass handles one pair; invalid pairs fall through to continue and the user
            // starts again from the first pick.
            while (true)
            {
                Reference refA;
                try
                {
                    refA = uidoc.Selection.PickObject(
                        ObjectType.Element, new DetailLineFilter(),
                        $"FILLET r={currentRadiusMm:0.#}mm — Pick first Detail Line  [Esc to exit — use Fillet Radius button to change radius]");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }

                // The element is cast to DetailLine and anything else restarts the pair silently.
                DetailLine lA = doc.GetElement(refA.ElementId) as DetailLine;
                if (lA == null) continue;

                Reference refB;
                try
                {
                    refB = uidoc.Selection.PickObject(
                        ObjectType.Element, new DetailLineFilter(),
                        $"FILLET r={currentRadiusMm:0.#}mm — Pick second Detail Line  [Esc to cancel this pair]");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }

                DetailLine lB = doc.GetElement(refB.ElementId) as DetailLine;
                if (lB == null) continue;

                // Picking one line twice would give no corner.
                if (lA.Id == lB.Id)
                {
                    DrabebexMsg.Task("Fillet Pick", "You picked the same line twice — try again.");
                    continue;
                }

                // Find corner
                XYZ? corner = FindCorner(lA, lB);
                // FindCorner returns null only for missing line geometry or near-parallel lines.
                if (corner == null)
                {
                    DrabebexMsg.Task("Fillet Pick",
                        "Cannot find an intersection between the two lines.\n" +
                        "Make sure the lines are not parallel.");
                    continue;
                }

                // Each index is the end nearest the corner; ApplyFillet keeps the opposite end and
                // trims this one back to the tangent point.
                int endA = ResolveEnd(lA, corner);
                int endB = ResolveEnd(lB, corner);

                // One transaction per pair makes each fillet a separate undo step, and a failed
                // pair leaves the model untouched.
                using (Transaction t = new Transaction(doc, $"Fillet r={currentRadiusMm:0.#}mm"))
                {
                    t.Start();
                    try
                    {
                        bool ok = ApplyFillet(doc, view,
                                              lA, endA,
                                              lB, endB,
                                              corner, currentRadiusFt,
                                              out DetailLine newLA, out DetailLine newLB,
                                              out bool tooBig);
                        if (ok) { t.Commit(); filleted++; }
                        else
                        {
                            t.RollBack();
                            // tooBig is true only when the tangent distance would reach or pass a
                            // line's far end; other failures get the generic text.
                            string msg2 = tooBig
                                ? $"Radius {currentRadiusMm:0.#} mm is too large for one of the selected lines.\n" +
                                  "Use a smaller radius or pick longer lines."
                                : "Could not create fillet (lines may be parallel or collinear).";
                            DrabebexMsg.Fail("Fillet Pick", msg2);
                        }
                    }
                    catch (Exception ex)
                    { t.RollBack(); DrabebexMsg.Task("Fillet Pick", $"Error:\n{ex.Message}"); }
                }
            }

            // A session that exits without committing anything reports Cancelled.
            return filleted > 0 ? Result.Succeeded : Result.Cancelled;
        }

        /// <summary>
        /// Intersects the two lines as unbounded lines in plan (X and Y only), so the corner may
        /// lie beyond either segment. The result takes the Z of line A's start. Example: A from
        /// (0,0) to (10,0) and B from (5,1) to (5,5) give a corner at (5,0), off the end of B.
        /// </summary>
        private XYZ? FindCorner(DetailLine lA, DetailLine lB)
        {
            Autodesk.Revit.DB.Line? la = lA.GeometryCurve as Autodesk.Revit.DB.Line;
            Autodesk.Revit.DB.Line? lb = lB.GeometryCurve as Autodesk.Revit.DB.Line;
            if (la == null || lb == null) return null;

            double x1 = la.GetEndPoint(0).X, y1 = la.GetEndPoint(0).Y;
            double x2 = la.GetEndPoint(1).X, y2 = la.GetEndPoint(1).Y;
            double x3 = lb.GetEndPoint(0).X, y3 = lb.GetEndPoint(0).Y;
            double x4 = lb.GetEndPoint(1).X, y4 = lb.GetEndPoint(1).Y;

            double denom = (x2-x1)*(y4-y3) - (y2-y1)*(x4-x3);
            // The denominator is the 2D cross product of the two directions, and it is near zero
            // when they are parallel.
            if (Math.Abs(denom) < 1e-12) return null;

            // t2 is the parameter along A, with 0 at A's start and 1 at its end; values outside
            // that range are kept, which extends A.
            double t2 = ((x3-x1)*(y4-y3) - (y3-y1)*(x4-x3)) / denom;
            return new XYZ(x1 + t2*(x2-x1), y1 + t2*(y2-y1), la.GetEndPoint(0).Z);
        }

        /// <summary>
        /// Distance to each endpoint; on a tie the start (0) wins.
        /// </summary>
        private static int ResolveEnd(DetailLine line, XYZ corner)
        {
            var geo = line.GeometryCurve;
            double d0 = geo.GetEndPoint(0).DistanceTo(corner);
            double d1 = geo.GetEndPoint(1).DistanceTo(corner);
            return d0 <= d1 ? 0 : 1;
        }

        /// <summary>
        /// Computes the tangent points and the arc in plan at the corner's Z. Inside the caller's
        /// transaction it creates two trimmed lines and the arc, then deletes the originals. It
        /// returns false on any failure, and radiusTooLarge tells the caller which message to show.
        /// </summary>
        private static bool ApplyFillet(Document doc, View view,
            DetailLine lA, int endA, DetailLine lB, int endB,
            XYZ corner, double radiusFt,
            out DetailLine? newLA, out DetailLine? newLB,
            out bool radiusTooLarge)
        {
            newLA = null; newLB = null; radiusTooLarge = false;
            try
            {
                Autodesk.Revit.DB.Line? la = lA.GeometryCurve as Autodesk.Revit.DB.Line;
                Autodesk.Revit.DB.Line? lb = lB.GeometryCurve as Autodesk.Revit.DB.Line;
                if (la == null || lb == null) return false;

                double fz = corner.Z;
                // Vectors run from the corner toward each kept far end and are flattened to XY
                // before normalising.
                XYZ dA = (endA == 1 ? la.GetEndPoint(0) : la.GetEndPoint(1)) - corner;
                XYZ dB = (endB == 1 ? lb.GetEndPoint(0) : lb.GetEndPoint(1)) - corner;
                XYZ uA = new XYZ(dA.X, dA.Y, 0).Normalize();
                XYZ uB = new XYZ(dB.X, dB.Y, 0).Normalize();

                // The dot product is clamped to [-1, 1] so rounding cannot push Acos out of range.
                // Half the angle between the lines sets the trim: perpendicular lines give 45°.
                double halfAngle = Math.Acos(Math.Max(-1, Math.Min(1, uA.DotProduct(uB)))) / 2.0;
                if (halfAngle < 0.0001 || halfAngle > Math.PI - 0.0001) return false;

                double tangent = Math.Tan(halfAngle);
                if (Math.Abs(tangent) < 1e-9) return false;

                // Distance from the corner to each tangent point is r / tan(half angle); for r =
                // 50 mm at 90° it is 50 mm, and at 60° it is 50 / tan 30° ≈ 86.6 mm.
                double tangentDist = radiusFt / tangent;

                // Reject radius too large for the shorter line — if not caught here,
                // pts[0] would land beyond the far endpoint and the fillet arc gets
                // anchored there, causing the user's line to be deleted unexpectedly.
                // Reject radius too large — caller shows specific message
                XYZ farA = endA == 1 ? la.GetEndPoint(0) : la.GetEndPoint(1);
                XYZ farB = endB == 1 ? lb.GetEndPoint(0) : lb.GetEndPoint(1);
                double lenA = corner.DistanceTo(farA);
                double lenB = corner.DistanceTo(farB);
                // Both lines are tested against the same tangent distance, and 1e-6 ft of slack
                // treats a point exactly at the far end as too far.
                if (tangentDist >= lenA - 1e-6 || tangentDist >= lenB - 1e-6)
                {
                    radiusTooLarge = true;
                    return false;
                }

                // The tangent points lie along each line's direction from the corner, at equal
                // distances.
                XYZ pA = new XYZ(corner.X + uA.X * tangentDist, corner.Y + uA.Y * tangentDist, fz);
                XYZ pB = new XYZ(corner.X + uB.X * tangentDist, corner.Y + uB.Y * tangentDist, fz);
                // The centre sits on the angle bisector at r / sin(half angle); for r = 50 mm at
                // 90° that is about 70.71 mm from the corner.
                XYZ bis = new XYZ(uA.X + uB.X, uA.Y + uB.Y, 0).Normalize();
                double centreDist = radiusFt / Math.Sin(halfAngle);
                XYZ centre = new XYZ(corner.X + bis.X * centreDist, corner.Y + bis.Y * centreDist, fz);
                // The arc midpoint lies on the bisector, r back from the centre toward the corner,
                // about 20.71 mm from the corner in the 90° case. Passing it to Arc.Create picks
                // the short arc facing the corner.
                XYZ fn = new XYZ(corner.X - centre.X, corner.Y - centre.Y, 0).Normalize();
                XYZ mid = new XYZ(centre.X + fn.X * radiusFt, centre.Y + fn.Y * radiusFt, fz);

                // Arc built and validated inside this transaction
                Autodesk.Revit.DB.Arc? arc;
                // Arc.Create throws on degenerate points, such as coincident tangent points, and
                // that is turned into a plain failure.
                try { arc = Autodesk.Revit.DB.Arc.Create(pA, pB, mid); }
                catch { return false; }
                if (arc == null) return false;

                // Sanity check: arc length must be positive
                if (arc.Length < 1e-9) return false;

                // Sanity check: neither shortened line may collapse to under 1mm
                XYZ origAEndpoint = new XYZ(
                    (endA == 1 ? la.GetEndPoint(0).X : la.GetEndPoint(1).X),
                    (endA == 1 ? la.GetEndPoint(0).Y : la.GetEndPoint(1).Y), fz);
                XYZ origBEndpoint = new XYZ(
                    (endB == 1 ? lb.GetEndPoint(0).X : lb.GetEndPoint(1).X),
                    (endB == 1 ? lb.GetEndPoint(0).Y : lb.GetEndPoint(1).Y), fz);
                // The kept part of each line must be at least 1 mm (1/304.8 ft) long.
                if (origAEndpoint.DistanceTo(pA) < 1.0 / 304.8) return false;
                if (origBEndpoint.DistanceTo(pB) < 1.0 / 304.8) return false;

                // Preserve line style
                ElementId styleId  = lA.LineStyle?.Id;
                // Only line A's style is read; it is applied to all three new curves, so line B's
                // style is not kept.
                GraphicsStyle? style = styleId != null && styleId != ElementId.InvalidElementId
                    ? doc.GetElement(styleId) as GraphicsStyle : null;

                Autodesk.Revit.DB.Line? oldLine;
                Autodesk.Revit.DB.Line? newLine;
                try
                {
                    // Despite the names, oldLine is the trimmed copy of A (far end to pA) and
                    // newLine is the trimmed copy of B (far end to pB).
                    oldLine = Autodesk.Revit.DB.Line.CreateBound(
                        new XYZ(endA == 1 ? la.GetEndPoint(0).X : la.GetEndPoint(1).X,
                                endA == 1 ? la.GetEndPoint(0).Y : la.GetEndPoint(1).Y, fz), pA);
                    newLine = Autodesk.Revit.DB.Line.CreateBound(
                        new XYZ(endB == 1 ? lb.GetEndPoint(0).X : lb.GetEndPoint(1).X,
                                endB == 1 ? lb.GetEndPoint(0).Y : lb.GetEndPoint(1).Y, fz), pB);
                }
                catch { return false; }

                // New curves are created before any deletion, so a failure here never leaves the
                // corner without lines.
                DetailLine? createdLA = doc.Create.NewDetailCurve(view, oldLine) as DetailLine;
                DetailLine? createdLB = doc.Create.NewDetailCurve(view, newLine) as DetailLine;
                DetailCurve? createdArc = doc.Create.NewDetailCurve(view, arc);

                // If any creation fails, the curves already made are deleted one by one; each
                // delete error is ignored, and the caller's rollback removes the rest.
                if (createdLA == null || createdLB == null || createdArc == null)
                {
                    if (createdLA != null) try { doc.Delete(createdLA.Id); } catch { }
                    if (createdLB != null) try { doc.Delete(createdLB.Id); } catch { }
                    if (createdArc != null) try { doc.Delete(createdArc.Id); } catch { }
                    return false;
                }

                if (style != null)
                {
                    createdLA.LineStyle = style;
                    createdLB.LineStyle = style;
                    createdArc.LineStyle = style;
                }

                // Originals are removed only after all three replacements exist and are styled.
                doc.Delete(lA.Id);
                doc.Delete(lB.Id);
                newLA = createdLA; newLB = createdLB;
                return true;
            }
            catch { return false; }
        }
    }

    // ============================================================
    // Radius dialog — shown once only on first FILLET run
    // ============================================================

    public class InteractiveFilletRadiusDialog : Window
    {
        private System.Windows.Controls.TextBox _tbRadius;

        /// <summary>
        /// Set only by OnOk after parsing succeeds; it stays 0 when the dialog is cancelled.
        /// </summary>
        public double RadiusMm { get; private set; }

        /// <summary>
        /// lastRadius fills the text box. A fixed-width, topmost window centred on screen keeps it
        /// visible over Revit.
        /// </summary>
        public InteractiveFilletRadiusDialog(double lastRadius)
        {
            Title                 = "Fillet Pick";
            Width                 = 320;
            SizeToContent         = SizeToContent.Height;
            ResizeMode            = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost               = true;
            Background            = BG_DARK;
            BuildUI(lastRadius);
        }

        private void BuildUI(double lastRadius)
        {
            var panel = new StackPanel { Margin = new Thickness(16, 14, 16, 14), Background = BG_DARK };

            panel.Children.Add(new TextBlock {
                Text       = "FILLET RADIUS (mm)",
                Foreground = FG_GREY, FontSize = 10,
                Margin     = new Thickness(0, 0, 0, 4) });

            _tbRadius = new System.Windows.Controls.TextBox {
                Text              = lastRadius.ToString("0.#"),
                Background        = BG_INPUT,
                Foreground        = FG_WHITE,
                CaretBrush        = FG_WHITE,
                BorderBrush       = BG_MID,
                Padding           = new Thickness(6, 4, 6, 4),
                FontSize          = 16 };
            // The text is selected so that typing replaces the old radius outright.
            _tbRadius.SelectAll();
            // Focus is set on Loaded because the box is not yet in a live window while the
            // constructor runs.
            _tbRadius.Loaded += (s, e) => _tbRadius.Focus();
            panel.Children.Add(_tbRadius);

            panel.Children.Add(new TextBlock {
                Text       = "Then pick pairs of Detail Lines — press Esc to stop.",
                Foreground = FG_GREY, FontSize = 10,
                Margin     = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap });

            var btnRow = new StackPanel {
                Orientation        = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin             = new Thickness(0, 14, 0, 0) };

            // IsDefault lets Enter trigger OnOk.
            var ok = new Button { Content = "OK",
                Background = ACCENT, Foreground = FG_WHITE,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(18, 6, 18, 6), FontSize = 13,
                IsDefault = true };
            ok.Click += OnOk;

            // IsCancel lets Esc close the dialog with a false result.
            var cancel = new Button { Content = "Cancel",
                Background = BTN_CAN, Foreground = FG_WHITE,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(18, 6, 18, 6), FontSize = 13,
                IsCancel = true };
            cancel.Click += (s, e) => { DialogResult = false; };

            btnRow.Children.Add(ok);
            btnRow.Children.Add(new Border { Background = System.Windows.Media.Brushes.Transparent, Width = 8 });
            btnRow.Children.Add(cancel);
            panel.Children.Add(btnRow);

            Content = Util.WrapWithLogo(panel, true);
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // Parsing uses the current culture, and zero or negative values keep the dialog open
            // after a warning.
            if (!double.TryParse(_tbRadius.Text.Trim(), out double mm) || mm <= 0)
            {
                DrabebexMsg.Box("Enter a valid positive radius.", "Invalid",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            RadiusMm = mm;
            // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
            DialogResult = true;
        }  // no Close() — DialogResult closes dialog, Close() would double-close

        /// <summary>
        /// Static brushes are shared by every dialog instance.
        /// </summary>
        private static readonly SolidColorBrush BG_DARK = new(System.Windows.Media.Color.FromRgb(30,  30,  30));
        private static readonly SolidColorBrush BG_INPUT= new(System.Windows.Media.Color.FromRgb(55,  55,  55));
        private static readonly SolidColorBrush BG_MID  = new(System.Windows.Media.Color.FromRgb(45,  45,  45));
        private static readonly SolidColorBrush FG_WHITE= new(System.Windows.Media.Color.FromRgb(230, 230, 230));
        private static readonly SolidColorBrush FG_GREY = new(System.Windows.Media.Color.FromRgb(150, 150, 150));
        private static readonly SolidColorBrush ACCENT  = new(System.Windows.Media.Color.FromRgb(0,   150, 136));
        private static readonly SolidColorBrush BTN_CAN = new(System.Windows.Media.Color.FromRgb(70,  70,  70));
    }

    // ============================================================
    // SetFilletRadius — changes stored radius without picking
    // Run this to update size, then run FILLET
    // ============================================================

    [Transaction(TransactionMode.Manual)]
    public class SetFilletRadiusCommand : IExternalCommand
    {
        /// <summary>
        /// Same wrapping as the FILLET command: Esc becomes Cancelled and other errors go to
        /// DrabebexSafe.Fail.
        /// </summary>
        public Result Execute(ExternalCommandData commandData,
                              ref string message, ElementSet elements)
        {
            try { return ExecuteCore(commandData, ref message, elements); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)               { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        private Result ExecuteCore(ExternalCommandData commandData,
                                   ref string message, ElementSet elements)
        {
            // The dialog opens pre-filled with the stored radius; a null or false result counts as
            // cancelled and stores nothing.
            var dlg = new InteractiveFilletRadiusDialog(InteractiveFilletCommand._lastRadiusMm);
            if (!dlg.ShowDialog().GetValueOrDefault()) return Result.Cancelled;

            InteractiveFilletCommand._lastRadiusMm  = dlg.RadiusMm;
            // Marking the radius as asked means the next FILLET run skips its own prompt and uses
            // this value.
            InteractiveFilletCommand._hasAskedOnce   = true;

            return Result.Succeeded;
        }
    }
}
