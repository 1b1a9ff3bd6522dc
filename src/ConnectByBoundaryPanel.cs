/*
 * Provides a WPF panel with a Pick & Connect button and status text. It also holds the Revit-side
 * helpers for a user coordinate system (UCS) and for recording custom connection points for each
 * fixture type. Revit work is entered through the Raise* methods, which raise an ExternalEvent
 * when one was supplied and otherwise call the handler directly; the handlers report progress
 * through FloatingWindow. The UCS is held in static axis fields shared by every instance, so
 * OnSetUcs changes how ToUCS, ToWorld and BboxToUCS behave everywhere until ResetUcs clears it.
 * SetApplication must be called before any handler runs, since each one stops with "Not
 * initialised." while _uiapp is null.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WinMessageBox = System.Windows.MessageBox;
using WinReply      = System.Windows.MessageBoxResult;
using WinOptions    = System.Windows.MessageBoxOptions;
using WinButton     = System.Windows.MessageBoxButton;
using WinImage      = System.Windows.MessageBoxImage;

namespace DRABEBEX
{
    public partial class ConnectByBoundaryPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set by SetApplication; every handler checks it for null and stops with an error status
        /// before touching a document.
        /// </summary>
        private Autodesk.Revit.UI.UIApplication _uiapp;
        /// <summary>
        /// Created in BuildUI and starts as gray "Ready." text under the button.
        /// </summary>
        private System.Windows.Controls.TextBlock _statusText;
        /// <summary>
        /// When this is null, RaisePickAndConnect runs the handler directly instead of raising an
        /// event.
        /// </summary>
        private Autodesk.Revit.UI.ExternalEvent   _extEvent;
        /// <summary>
        /// Revit stores lengths in feet internally; these constants convert to and from
        /// millimetres, the unit shown to users and stored for custom points.
        /// </summary>
        private const double FeetToMm   = 304.8;
        private const double MmToFeet   = 1.0 / 304.8;
        // A port counts as taken when an existing line ends within this distance of it.
        private const double OccupiedTolMm = 5.0;
        /// <summary>
        /// 5 mm × (1/304.8) ≈ 0.0164 ft, the same tolerance in Revit's internal units.
        /// </summary>
        private const double OccupiedTolFt = OccupiedTolMm * MmToFeet;



        /// <summary>
        /// Either event may stay null; RaiseDefineCustomPoint and RaiseSetUcs then call their
        /// handlers directly.
        /// </summary>
        private Autodesk.Revit.UI.ExternalEvent _defineExtEvent;
        private Autodesk.Revit.UI.ExternalEvent _ucsExtEvent;



        // ── Lateral tap: minimum line length ─────────────────────────
        private const double MinCurveFt = 0.00328;
        private bool LastLegClamped = false;

        // ── Constructor ───────────────────────────────────────────────

        public ConnectByBoundaryPanel()
        {
            // Building the visual tree in the constructor gives the control content as soon as it
            // is created, before SetApplication is called.
            BuildUI();
        }

        public void SetApplication(UIApplication uiapp)
        {
            _uiapp = uiapp;
        }

        public void SetExternalEvent(ExternalEvent ev)
        {
            _extEvent = ev;
        }

        internal void RaisePickAndConnect()
        {
            // The external event runs the handler later in a Revit API context; without one, the
            // handler runs immediately on the caller's thread.
            if (_extEvent != null)
                _extEvent.Raise();
            else
                OnPickAndConnect(null, null);
        }

        // ── UCS Helpers ───────────────────────────────────────────────

        internal static bool UcsActive => _ucsX != null;

        /// <summary>
        /// Falls back to world X when no UCS is set, so callers get a usable axis either way.
        /// </summary>
        internal static XYZ GetUcsX() => _ucsX ?? XYZ.BasisX;

        internal static XYZ ToUCS(XYZ p)
        {
            // With no UCS the same point object is returned unchanged.
            if (!UcsActive) return p;
            // Each UCS coordinate is the dot product of the XY part with a unit axis, and Z is
            // untouched. For an X' axis at 90°, _ucsX = (0,1) and _ucsY = (-1,0), so world (1,0)
            // becomes (0,-1).
            return new XYZ(
                p.X * _ucsX.X + p.Y * _ucsX.Y,
                p.X * _ucsY.X + p.Y * _ucsY.Y,
                p.Z);
        }

        internal static XYZ ToWorld(XYZ p)
        {
            if (!UcsActive) return p;
            // Inverse of ToUCS: the UCS coordinates scale the two axes and are summed back into
            // world XY. With the same 90° axes, (0,-1) maps back to (1,0); this holds because the
            // axes are unit length and perpendicular.
            return new XYZ(
                p.X * _ucsX.X + p.Y * _ucsY.X,
                p.X * _ucsX.Y + p.Y * _ucsY.Y,
                p.Z);
        }

        internal static BoundingBoxXYZ BboxToUCS(BoundingBoxXYZ bb)
        {
            // Without a UCS the same box object is returned.
            if (!UcsActive) return bb;
            // Project the 4 bottom corners into UCS, then find new AABB
            double z0 = bb.Min.Z, z1 = bb.Max.Z;
            // Only the four bottom corners are needed because the rotation is about Z, so the top
            // corners give the same XY extents and Z passes through.
            var corners = new[]
            {
                ToUCS(new XYZ(bb.Min.X, bb.Min.Y, z0)),
                ToUCS(new XYZ(bb.Max.X, bb.Min.Y, z0)),
                ToUCS(new XYZ(bb.Max.X, bb.Max.Y, z0)),
                ToUCS(new XYZ(bb.Min.X, bb.Max.Y, z0)),
            };
            // The result is the axis-aligned box around the rotated corners, so it can be larger
            // than the original: a 2 × 2 ft box under a 45° UCS becomes about 2.83 × 2.83 ft.
            double xMin = corners.Min(c => c.X), xMax = corners.Max(c => c.X);
            double yMin = corners.Min(c => c.Y), yMax = corners.Max(c => c.Y);
            // Only Min and Max are set on the new box; any transform on the input box is not
            // copied.
            return new BoundingBoxXYZ
            {
                Min = new XYZ(xMin, yMin, z0),
                Max = new XYZ(xMax, yMax, z1)
            };
        }

        /// <summary>
        /// After this, UcsActive is false and every conversion becomes a pass-through.
        /// </summary>
        internal static void ResetUcs()
        {
            _ucsX = null;
            _ucsY = null;
        }

        // ── External event triggers ───────────────────────────────────

        internal void RaiseDefineCustomPoint()
        {
            if (_defineExtEvent != null) _defineExtEvent.Raise();
            else OnDefineCustomPoint();
        }

        internal void RaiseSetUcs()
        {
            if (_ucsExtEvent != null) _ucsExtEvent.Raise();
            else OnSetUcs();
        }

        // ── On Set UCS (run on Revit main thread) ─────────────────────

        internal void OnSetUcs()
        {
            if (_uiapp == null)
            {
                FloatingWindow?.SetStatus("Not initialised.", isError: true);
                return;
            }

            Autodesk.Revit.UI.UIDocument uidoc = _uiapp.ActiveUIDocument;
            if (uidoc == null)
            {
                FloatingWindow?.SetStatus("No active document.", isError: true);
                return;
            }

            // Both picks throw OperationCanceledException on ESC, which the first catch turns into
            // a non-error status.
            try
            {
                FloatingWindow?.SetStatus("Pick first point on edge…", isError: false);
                XYZ p0 = uidoc.Selection.PickPoint(
                    Autodesk.Revit.UI.Selection.ObjectSnapTypes.Endpoints |
                    Autodesk.Revit.UI.Selection.ObjectSnapTypes.Midpoints |
                    Autodesk.Revit.UI.Selection.ObjectSnapTypes.Nearest |
                    Autodesk.Revit.UI.Selection.ObjectSnapTypes.Intersections,
                    "UCS — Pick first point on edge  (ESC to cancel)");

                FloatingWindow?.SetStatus("Pick second point on same edge…", isError: false);
                XYZ p1 = uidoc.Selection.PickPoint(
                    Autodesk.Revit.UI.Selection.ObjectSnapTypes.Endpoints |
                    Autodesk.Revit.UI.Selection.ObjectSnapTypes.Midpoints |
                    Autodesk.Revit.UI.Selection.ObjectSnapTypes.Nearest |
                    Autodesk.Revit.UI.Selection.ObjectSnapTypes.Intersections,
                    "UCS — Pick second point on same edge  (ESC to cancel)");

                // Only the XY difference is used, so picking points at different heights still
                // yields a horizontal axis.
                XYZ dir = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0);
                // Two picks closer than 1e-9 ft give no direction, and the existing UCS is left as
                // it was.
                if (dir.GetLength() < 1e-9)
                {
                    FloatingWindow?.SetStatus("Points are identical — try again.", isError: true);
                    return;
                }
                dir = dir.Normalize();

                // UCS X-axis = edge direction, UCS Y-axis = 90° CCW
                _ucsX = dir;
                // Rotating (x, y) by 90° counter-clockwise gives (-y, x), so the axes stay
                // perpendicular and right-handed with Z; for dir (1,0), Y' is (0,1).
                _ucsY = new XYZ(-dir.Y, dir.X, 0);

                // This is the angle of X' from world X in degrees, between -180 and 180; an edge
                // picked from (0,0) to (0,5) reports 90.0°.
                double angleDeg = Math.Atan2(dir.Y, dir.X) * 180.0 / Math.PI;
                FloatingWindow?.SetStatus($"✔ UCS set — X' = {angleDeg:F1}°", isError: false);
                FloatingWindow?.UpdateUcsLabel();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                FloatingWindow?.SetStatus("UCS set cancelled.", isError: false);
            }
            catch (Exception ex)
            {
                FloatingWindow?.SetStatus("Set UCS error: " + ex.Message, isError: true);
            }
        }

        // ── On Define Custom Point (run on Revit main thread) ────────

        internal void OnDefineCustomPoint()
        {
            if (_uiapp == null)
            { FloatingWindow?.SetStatus("Not initialised.", isError: true); return; }

            Autodesk.Revit.UI.UIDocument uidoc = _uiapp.ActiveUIDocument;
            if (uidoc == null)
            { FloatingWindow?.SetStatus("No active document.", isError: true); return; }

            Document doc  = uidoc.Document;
            View     view = doc.ActiveView;

            try
            {
                FloatingWindow?.SetStatus("DEFINE: Pick the fixture/device to define…", isError: false);
                // The filter limits which elements can be picked; ESC here is caught by the outer
                // OperationCanceledException handler.
                Reference pickRef = uidoc.Selection.PickObject(
                    Autodesk.Revit.UI.Selection.ObjectType.Element,
                    new FixtureDeviceFilter(),
                    "DEFINE — Select fixture/device type");

                Element pickedEl = doc.GetElement(pickRef);
                if (pickedEl == null)
                { FloatingWindow?.SetStatus("Could not resolve element.", isError: true); return; }

                // Points are stored by type name, so every instance of the same family type shares
                // them.
                string typeName = GetFamilyTypeName(pickedEl);
                if (string.IsNullOrEmpty(typeName))
                { FloatingWindow?.SetStatus("Cannot determine Family Type for this element.", isError: true); return; }

                int existing = CustomPointsStore.GetPoints(typeName)?.Count ?? 0;
                // Four points per type is the limit. Answering Yes clears the stored points so
                // picking restarts at Point 1; answering No leaves them intact and ends the
                // command.
                if (existing >= 4)
                {
                    var rep = WinMessageBox.Show(
                        "'" + typeName + "' already has 4 connection points (the maximum).\n" +
                        "Clear all and redefine?",
                        "Wiring Pro — Define Point",
                        WinButton.YesNo, WinImage.Information);
                    if (rep == WinReply.Yes)
                        CustomPointsStore.Remove(typeName);
                    else
                    { FloatingWindow?.SetStatus("Define cancelled — already at 4 points.", isError: false); return; }
                }

                // The box is taken for the active view, so the origin depends on how the element
                // is represented there.
                BoundingBoxXYZ bb = pickedEl.get_BoundingBox(view);
                if (bb == null)
                { FloatingWindow?.SetStatus("Element has no bounding box in active view.", isError: true); return; }

                // ORIGIN = midpoint of the current bounding box
                // All recorded points are stored relative to this fixed point
                XYZ origin = (bb.Min + bb.Max) * 0.5;

                // Each pass records one point; the loop ends on ESC during a point pick or once
                // the type holds four points.
                while (true)
                {
                    // The count is re-read on every pass so the prompt number follows what the
                    // store actually holds.
                    int defineCount = CustomPointsStore.GetPoints(typeName)?.Count ?? 0;
                    int nextIndex   = defineCount + 1;
                    FloatingWindow?.SetStatus(
                        $"DEFINE '{typeName}': Pick Point {nextIndex} — " +
                        "drag or click corners/edges to define tap zone.  ESC to finish.",
                        isError: false);

                    XYZ clicked;
                    try
                    {
                        clicked = uidoc.Selection.PickPoint(
                            Autodesk.Revit.UI.Selection.ObjectSnapTypes.Endpoints |
                            Autodesk.Revit.UI.Selection.ObjectSnapTypes.Nearest |
                            Autodesk.Revit.UI.Selection.ObjectSnapTypes.Intersections,
                            $"Point {nextIndex} for '{typeName}' — ESC to stop");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // ESC here ends the session normally; it is reported as an error only when
                        // the type ended up with no points at all.
                        int saved = CustomPointsStore.GetPoints(typeName)?.Count ?? 0;
                        FloatingWindow?.SetStatus(
                            saved > 0
                                ? $"✔ '{typeName}' — {saved} point(s) defined. Done."
                                : "Define cancelled — no points saved.",
                            isError: saved == 0);
                        return;
                    }

                    // Convert world coords to element-local relative to ORIGIN
                    double relX = clicked.X - origin.X;
                    // relX and relY are offsets in feet from the bounding-box centre.
                    double relY = clicked.Y - origin.Y;

                    // Project onto element's own X/Y axes for rotation correction
                    double elemAngle = 0.0;
                    // Only family instances supply a transform; other elements are treated as
                    // unrotated.
                    if (pickedEl is FamilyInstance fi)
                    {
                        XYZ elemBasisX = fi.GetTransform().BasisX;
                        elemAngle = Math.Atan2(elemBasisX.Y, elemBasisX.X);
                    }
                    double cosA = Math.Cos(elemAngle);
                    double sinA = Math.Sin(elemAngle);
                    // Rotating the offset by minus the element angle expresses it in the element's
                    // own axes, so the stored point stays valid however an instance is rotated.
                    // For example, BasisX (0,1) gives an angle of 90°, and a click 1 ft along
                    // world Y gives localX = 1 and localY = 0, stored as (304.8, 0) mm.
                    double localX =  cosA * relX + sinA * relY;
                    double localY = -sinA * relX + cosA * relY;

                    double sx = localX * FeetToMm;
                    double sy = localY * FeetToMm;

                    // The returned count is shown as the saved point's number.
                    int savedCount = CustomPointsStore.AddPoint(typeName, sx, sy);
                    FloatingWindow?.RefreshTypeCount();

                    int totalPts = CustomPointsStore.GetPoints(typeName)?.Count ?? 0;
                    if (totalPts >= 4)
                    {
                        FloatingWindow?.SetStatus(
                            $"✔ '{typeName}' — Point {savedCount} saved ({sx:F1}, {sy:F1}) mm.  All 4 points defined.",
                            isError: false);
                        return;
                    }

                    FloatingWindow?.SetStatus(
                        $"✔ Point {savedCount} saved ({sx:F1}, {sy:F1}) mm.  Pick Point {totalPts + 1} or ESC to finish.",
                        isError: false);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            { FloatingWindow?.SetStatus("Define cancelled.", isError: false); }
            catch (Exception ex)
            { FloatingWindow?.SetStatus("Define error: " + ex.Message, isError: true); }
        }

        /// <summary>
        /// Returns "Family : Type" for family symbols and the type element's own name otherwise. It
        /// returns null when the element has no type, the type cannot be found, or any call throws.
        /// </summary>
        private static string GetFamilyTypeName(Element elem)
        {
            try
            {
                ElementId typeId = elem.GetTypeId();
                if (typeId == ElementId.InvalidElementId) return null;
                Element typeEl = elem.Document.GetElement(typeId);
                if (typeEl == null) return null;
                if (typeEl is FamilySymbol fs) return fs.Family.Name + " : " + fs.Name;
                return typeEl.Name;
            }
            catch { return null; }
        }

        // ── Public entry point ────────────────────────────────────────

        internal void RunPickAndConnect()
        {
            // Null sender and args are passed because this call does not come from a button click.
            OnPickAndConnect(null, null);
        }

        // ── UI ────────────────────────────────────────────────────────

        // Access to the floating window to keep status updated
        internal WiringProFloatingWindow FloatingWindow { get; set; }

        private void BuildUI()
        {
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(10) };

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text       = "Connect by Boundary Detail Line",
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize   = 13,
                Margin     = new System.Windows.Thickness(0, 0, 0, 8)
            });

            var btnPick = new System.Windows.Controls.Button
            {
                Content = "▶  Pick & Connect",
                Height  = 32,
                Margin  = new System.Windows.Thickness(0, 0, 0, 8)
            };
            // The button uses the same handler that RunPickAndConnect and the fallback in
            // RaisePickAndConnect call directly.
            btnPick.Click += OnPickAndConnect;
            panel.Children.Add(btnPick);

            _statusText = new System.Windows.Controls.TextBlock
            {
                Text         = "Ready.",
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground   = System.Windows.Media.Brushes.Gray
            };
            panel.Children.Add(_statusText);

            // The stack panel is passed to Util.WrapWithLogo with keepBottom set, and the result
            // becomes the control's content.
            this.Content = Util.WrapWithLogo(panel, keepBottom: true);
        }
    }
}
