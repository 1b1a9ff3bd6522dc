using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Color = System.Windows.Media.Color;
using Line = System.Windows.Shapes.Line;
using Ellipse = System.Windows.Shapes.Ellipse;

namespace DRABEBEX;

/// <summary>
/// Transparent, click-through overlay stretched over the Revit view's viewport only. While a section is
/// being picked it paints the chord, live length and angle, the depth band and the section heads.
/// It only paints and never sends input to Revit.
/// </summary>
internal sealed class SectionPickPreview : IDisposable
{
    // always the brand blue
    static readonly SolidColorBrush ACC = Br(255, 0, 120, 215);
    static readonly SolidColorBrush ACC_LT = Br(255, 0, 170, 255);   // lighter tint: depth plane / guides
    static readonly SolidColorBrush HALO = Br(170, 255, 255, 255);   // white casing under every line
    static readonly SolidColorBrush LIT = Br(255, 60, 220, 120);     // EXCLUSIVELY "a 45 degree is locking NOW"
    static readonly SolidColorBrush LIT_GLOW = Br(75, 60, 220, 120); // soft green bloom behind the locked line
    static readonly SolidColorBrush TICK = Br(140, 0, 170, 255);
    static readonly SolidColorBrush GUIDE = Br(130, 0, 170, 255);

    /// <summary>
    /// P1 and P2 are set from outside while picking. Tick detects a change by reference, so a new
    /// XYZ object must be assigned for a repaint to happen.
    /// </summary>
    public XYZ P1, P2;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool GetCursorPos(out NPOINT p);
    struct NPOINT { public int X, Y; }

    readonly UIView _uv;
    readonly Window _win;
    readonly Canvas _cv;
    readonly DispatcherTimer _timer;
    nint _hwnd = IntPtr.Zero;
    /// <summary>
    /// int.MinValue forces the first Tick to position the window and to paint.
    /// </summary>
    int _lx = int.MinValue, _ly, _lw, _lh;
    int _pcx = int.MinValue, _pcy, _pTick; XYZ _pP1, _pP2;

    public SectionPickPreview(UIView uv, nint owner)
    {
        _uv = uv;
        _cv = new Canvas { IsHitTestVisible = false };
        _win = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false,
            ResizeMode = ResizeMode.NoResize, Topmost = false, WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20000, Top = -20000, Width = 10, Height = 10, Content = _cv,
        };
        // Setting the owner keeps the overlay above the Revit window without making it Topmost. A
        // failure here is ignored so the overlay still appears.
        try { new WindowInteropHelper(_win).Owner = owner; } catch { }
        _win.SourceInitialized += (s, e) =>
        {
            // The handle exists only after SourceInitialized. Tick does nothing until _hwnd is
            // set.
            _hwnd = new WindowInteropHelper(_win).Handle;
            // transparent to clicks + never activates + hidden from the taskbar
            SetWindowLong(_hwnd, GWL_EXSTYLE, GetWindowLong(_hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_LAYERED);
        };
        _win.Show();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        // Exceptions are swallowed per tick so that one bad frame does not stop the timer or reach
        // Revit.
        _timer.Tick += (s, e) => { try { Tick(); } catch { } };
        _timer.Start();
    }

    const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000;
    const int WS_EX_NOACTIVATE = 0x08000000;
    const uint SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    static extern int GetWindowLong(nint h, int i);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern int SetWindowLong(nint h, int i, int v);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);

    static SolidColorBrush Br(byte a, byte r, byte g, byte b) => new(Color.FromArgb(a, r, g, b));

    void Tick()
    {
        if (_hwnd == IntPtr.Zero) return;
        // Window coordinates are screen pixels. The size is compared with the last applied values
        // so SetWindowPos is called only on a change.
        var vr = _uv.GetWindowRectangle(); // VIEWPORT only — ribbon/tabs excluded
        int w = vr.Right - vr.Left, h = vr.Bottom - vr.Top;
        if (w <= 0 || h <= 0) return;
        if (vr.Left != _lx || vr.Top != _ly || w != _lw || h != _lh)
        {
            SetWindowPos(_hwnd, IntPtr.Zero, vr.Left, vr.Top, w, h, SWP_NOZORDER | SWP_NOACTIVATE);
            _lx = vr.Left; _ly = vr.Top; _lw = w; _lh = h;
        }
        // The viewport rect is ground truth: cursor outside it = clear the overlay.
        if (!GetCursorPos(out NPOINT pp)) { _cv.Children.Clear(); return; }
        int mx = pp.X - vr.Left, my = pp.Y - vr.Top;
        int gNow = Environment.TickCount;
        // dedupe: no movement AND no change of the picked points since last paint = nothing to do.
        // Absolute refresh every 250ms regardless.
        if (mx == _pcx && my == _pcy && ReferenceEquals(P1, _pP1) && ReferenceEquals(P2, _pP2) && gNow - _pTick < 250) return;
        _pcx = mx; _pcy = my; _pP1 = P1; _pP2 = P2; _pTick = gNow;
        _cv.Children.Clear();
        // A pointer outside the viewport leaves the canvas empty, because it was cleared just
        // above.
        bool inside = mx >= 0 && my >= 0 && mx < w && my < h;
        if (!inside) return;
        var corners = _uv.GetZoomCorners();
        double minX = Math.Min(corners[0].X, corners[1].X), maxX = Math.Max(corners[0].X, corners[1].X);
        double minY = Math.Min(corners[0].Y, corners[1].Y), maxY = Math.Max(corners[0].Y, corners[1].Y);
        // A degenerate zoom rectangle would cause a division by zero in the mapping below.
        if (maxX - minX < 1e-9 || maxY - minY < 1e-9) return;
        // the viewport rect is in SCREEN px; everything below paints into the overlay Canvas, whose units
        // are WPF DIPs. Project onto screen px, then map px -> DIPs through the window's device transform.
        double kDip = 1.0;
        // TransformFromDevice.M11 converts pixels to DIPs, e.g. 0.8 at 125% scaling. 1.0 is the
        // fallback if no source is available.
        try { var pb = PresentationSource.FromVisual(_win); if (pb?.CompositionTarget != null) kDip = pb.CompositionTarget.TransformFromDevice.M11; } catch { }
        // Model Y grows upward while screen Y grows downward, hence maxY - q.Y.
        Func<XYZ, System.Windows.Point> S = q => new System.Windows.Point((q.X - minX) / (maxX - minX) * w * kDip, (maxY - q.Y) / (maxY - minY) * h * kDip);
        // Inverse of S, working in pixels: maps the pointer back to model XY at Z 0.
        var cur = new XYZ(minX + mx / (double)w * (maxX - minX), maxY - my / (double)h * (maxY - minY), 0);

        if (P1 == null)
        {   // nothing picked yet: crosshair at the pointer
            var s0 = S(cur);
            AddLineH(new System.Windows.Point(s0.X - 9, s0.Y), new System.Windows.Point(s0.X + 9, s0.Y), ACC, 1.5);
            AddLineH(new System.Windows.Point(s0.X, s0.Y - 9), new System.Windows.Point(s0.X, s0.Y + 9), ACC, 1.5);
            return;
        }
        var pA = new XYZ(P1.X, P1.Y, 0);
        if (P2 == null)
        {   // P1 picked, waiting for P2: live angle from P1 to the pointer
            var dPrev = cur - pA;
            if (dPrev.GetLength() < 1e-6) return;
            XYZ previ = SectionAngleSnap.Snap(pA, cur, out double pang, out bool plit);
            // The direction is perpendicular to the chord (Z cross the direction), so the heads
            // point to the chord's left in model space.
            XYZ pdir = XYZ.BasisZ.CrossProduct((previ - pA).Normalize()); // depth-slab plane normal
            var spA = S(pA); var spE = S(previ);
            var col = plit ? LIT : ACC;
            AddAngleGuides(spA, pang, plit, w * kDip, h * kDip);
            if (plit) AddLine(spA, spE, LIT_GLOW, 9, false);   // soft bloom behind the live line
            AddLineH(spA, spE, col, plit ? 3 : 2.5);
            AddAngleMark(spA, spE, pang, plit);
            AddSectionHeads(spA, spE, ScreenDir(S, pA, pdir), col);
            // 304.8 converts Revit internal feet to millimetres, e.g. 1.5 ft gives 457 mm.
            string pt = Math.Round(pA.DistanceTo(previ) * 304.8).ToString() + " mm";
            pt += "   ∠ " + SectionAngleSnap.Fmt(pang) + (plit ? "  ✔" : "");
            AddText(spE, pt, plit);
            return;
        }
        var pB = new XYZ(P2.X, P2.Y, 0);
        double ltot = pA.DistanceTo(pB);
        if (ltot < 1e-6) return;
        var spanUnit = (pB - pA).Normalize();
        // Normal is Z cross the chord direction. The depth side is chosen next by the sign of the
        // pointer's offset.
        var nrm = XYZ.BasisZ.CrossProduct(spanUnit); // depth-slab plane normal
        // The signed distance of the pointer from the chord line along the normal gives the depth,
        // and its sign gives the side the section looks toward.
        double dS = (cur - pA).DotProduct(nrm);
        var n = dS >= 0 ? nrm : nrm.Negate();
        double depth = Math.Abs(dS);
        if (depth > 1e-6)
        {   // editable depth band: chord + normal×depth, tinted + dashed
            var band = new Polygon { Fill = Br(45, 0, 120, 215), Stroke = ACC, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 } };
            band.Points.Add(S(pA)); band.Points.Add(S(pB));
            band.Points.Add(S(pB + n * depth)); band.Points.Add(S(pA + n * depth));
            _cv.Children.Add(band);
            var mid = (pA + pB) * 0.5; var depV = mid + n * depth;
            AddLineH(S(mid), S(depV), ACC_LT, 1.5);
            var qm = S(mid); var qd = S(depV);
            double dAng = Math.Atan2(qd.Y - qm.Y, qd.X - qm.X);
            // ±2.6 rad (about 149°) from the shaft direction, giving the two barbs that point back
            // from the depth end.
            foreach (double da in new[] { 2.6, -2.6 })
                AddLineH(qd, new System.Windows.Point(qd.X + 11 * Math.Cos(dAng + da), qd.Y + 11 * Math.Sin(dAng + da)), ACC_LT, 1.5); // arrowhead at the depth end
            AddText(qd, "depth " + Math.Round(depth * 304.8).ToString() + " mm", false);
        }
        var sA = S(pA); var sB = S(pB);
        double ang = SectionAngleSnap.AngleDeg(pA, pB);
        // After both picks, "known" is judged only by the 0.05° tolerance, independent of Shift.
        bool known = SectionAngleSnap.IsKnown(ang);
        var chordCol = known ? LIT : ACC;
        if (known) AddLine(sA, sB, LIT_GLOW, 9, false); // green bloom behind the chord
        AddLineH(sA, sB, chordCol, known ? 3.5 : 3); // thicker chord = known angle
        AddAngleMark(sA, sB, ang, known);
        var revDir = ScreenDir(S, pA, n); // which way the section looks, in SCREEN space
        AddSectionHeads(sA, sB, revDir, chordCol);
        string tight = Math.Round(ltot * 304.8).ToString() + " mm";
        tight += "   ∠ " + SectionAngleSnap.Fmt(ang) + (known ? "  ✔" : "");
        AddText(sB, tight, known);
    }

    /// <summary>Short ticks at all eight 45° steps around pa; the step near the angle gets a highlighted
    /// tick and a dashed guide ray running out to the viewport's diagonal length.</summary>
    void AddAngleGuides(System.Windows.Point pa, double ang, bool lit, double cw, double ch)
    {
        double diff;
        double step = SectionAngleSnap.Nearest(ang, out diff);
        bool near = Math.Abs(diff) <= SectionAngleSnap.NEAR_TOL;
        // 8 = the FULL 45-degree set, axis steps and angled ones.
        for (int i = 0; i < 8; i++)
        {
            double gang = i * 45.0;
            double rad = gang * Math.PI / 180.0;
            // The sine is negated because canvas Y points down, so angles still run
            // counterclockwise on screen.
            double cR = Math.Cos(rad), sR = -Math.Sin(rad);
            bool snapRay = near && Math.Abs(gang - step) < 1e-6;
            // snap ray stays SHORT: this tick only says WHICH step is near.
            double inner = 46 - (snapRay ? 7 : 4), outerL = 46 + (snapRay ? 7 : 4);
            var pi = new System.Windows.Point(pa.X + cR * inner, pa.Y + sR * inner);
            var po = new System.Windows.Point(pa.X + cR * outerL, pa.Y + sR * outerL);
            if (snapRay)
                AddLineH(pi, po, lit ? LIT : ACC_LT, 2.5);
            else
                AddLine(pi, po, TICK, 1.5, false);   // plain 45/90 tick
        }
        if (near)
        {
            double rad = step * Math.PI / 180.0;
            double cR = Math.Cos(rad), sR = -Math.Sin(rad);
            // The guide starts outside the tick ring at 54 px and runs for the viewport diagonal,
            // so it always reaches the edge.
            double r0 = 54, r1 = Math.Sqrt(cw * cw + ch * ch);
            AddLine(new System.Windows.Point(pa.X + cR * r0, pa.Y + sR * r0),
                    new System.Windows.Point(pa.X + cR * r1, pa.Y + sR * r1),
                    lit ? LIT : GUIDE, lit ? 1.5 : 1, true);
        }
    }

    /// <summary>Angle callout at the start point: a sweep arc from the SCREEN EAST ray to the line.
    /// Skipped for chords too short to hold an arc cleanly.</summary>
    void AddAngleMark(System.Windows.Point pa, System.Windows.Point pe, double ang, bool lit)
    {
        double len = Math.Sqrt((pe.X - pa.X) * (pe.X - pa.X) + (pe.Y - pa.Y) * (pe.Y - pa.Y));
        // Below 50 px the arc would overlap the heads. Near 0° or 360° there is no sweep to draw.
        if (len < 50 || ang < 0.05 || ang > 359.95) return;
        const double r = 30;
        AddLine(pa, new System.Windows.Point(pa.X + r + 22, pa.Y), TICK, 1, true);
        double rad = ang * Math.PI / 180.0;
        var ex = new System.Windows.Point(pa.X + r * Math.Cos(rad), pa.Y - r * Math.Sin(rad));
        var fig = new PathFigure { StartPoint = new System.Windows.Point(pa.X + r, pa.Y), IsClosed = false };
        // isLargeArc must be true above 180°, otherwise WPF draws the short arc. Counterclockwise
        // matches the screen angle convention.
        fig.Segments.Add(new ArcSegment(ex, new System.Windows.Size(r, r), 0, ang > 180, SweepDirection.Counterclockwise, true));
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        _cv.Children.Add(new System.Windows.Shapes.Path { Data = geo, Stroke = HALO, StrokeThickness = 4.5 });
        _cv.Children.Add(new System.Windows.Shapes.Path { Data = geo, Stroke = lit ? LIT : ACC_LT, StrokeThickness = 2 });
    }

    /// <summary>Direction of travel from a to a+n in SCREEN space, unit.</summary>
    static System.Windows.Point ScreenDir(System.Func<XYZ, System.Windows.Point> S, XYZ a, XYZ n)
    {
        var p = S(a); var q = S(a + n);
        double dx = q.X - p.X, dy = q.Y - p.Y;
        double l = Math.Sqrt(dx * dx + dy * dy);
        // If the direction collapses on screen, the fallback is straight up.
        return l < 1e-9 ? new System.Windows.Point(0, -1) : new System.Windows.Point(dx / l, dy / l);
    }

    /// <summary>Section arrow heads at both chord endpoints, pointing along dir. col = the same
    /// state color as the line so the heads light together when the angle locks.</summary>
    void AddSectionHeads(System.Windows.Point pa, System.Windows.Point pb, System.Windows.Point dir, Brush col = null)
    {
        col ??= ACC;
        AddSectionArrow(pa, dir, col);
        AddSectionArrow(pb, dir, col);
    }

    void AddSectionArrow(System.Windows.Point from, System.Windows.Point dir, Brush col = null)
    {
        col ??= ACC;
        const double len = 30, w = 11;
        var to = new System.Windows.Point(from.X + dir.X * len, from.Y + dir.Y * len);
        AddLineH(from, to, col, 2.5);
        double theta = Math.Atan2(dir.Y, dir.X);
        foreach (var fill in new[] { HALO, col })
        {   // white casing first, then the colored head on top
            // The halo polygon has a thicker stroke so it shows as a white outline around the
            // colored head drawn over it.
            var poly = new Polygon { Fill = fill, Stroke = fill, StrokeThickness = fill == HALO ? 3 : 1 };
            // The tip is pushed 3 px past the shaft end so the head covers the line's end cap.
            poly.Points.Add(new System.Windows.Point(to.X + 3 * dir.X, to.Y + 3 * dir.Y));
            // The barbs sit 0.45 rad either side of the reversed direction, 11 px long.
            poly.Points.Add(new System.Windows.Point(to.X - w * Math.Cos(theta - 0.45), to.Y - w * Math.Sin(theta - 0.45)));
            poly.Points.Add(new System.Windows.Point(to.X - w * Math.Cos(theta + 0.45), to.Y - w * Math.Sin(theta + 0.45)));
            _cv.Children.Add(poly);
        }
        // anchor dot ties the arrow base to the chord
        var dot = new Ellipse { Width = 8, Height = 8, Fill = col, Stroke = HALO, StrokeThickness = 1.5 };
        Canvas.SetLeft(dot, from.X - 4); Canvas.SetTop(dot, from.Y - 4);
        _cv.Children.Add(dot);
    }

    /// <summary>Casing + stroke line in one call: white halo underneath keeps the drawing visible on
    /// dark and light backgrounds alike (the overlay is transparent over whatever view it lands on).</summary>
    void AddLineH(System.Windows.Point p, System.Windows.Point q, Brush stroke, double th, bool dashed = false)
    {
        // The halo is 2.5 wider than the stroke so 1.25 px shows on each side.
        AddLine(p, q, HALO, th + 2.5, dashed);
        AddLine(p, q, stroke, th, dashed);
    }

    // Single stroke line, optionally dashed.
    void AddLine(System.Windows.Point p, System.Windows.Point q, Brush stroke, double th, bool dashed)
    {
        var line = new Line { X1 = p.X, Y1 = p.Y, X2 = q.X, Y2 = q.Y, Stroke = stroke, StrokeThickness = th };
        if (dashed) line.StrokeDashArray = new DoubleCollection { 4, 3 };
        _cv.Children.Add(line);
    }

    void AddText(System.Windows.Point at, string text) => AddText(at, text, false);

    void AddText(System.Windows.Point at, string text, bool lit) // lit = angle is on a 45: green text and border
    {
        var tb = new TextBlock { Text = text, Foreground = lit ? Br(255, 150, 255, 190) : Br(255, 220, 220, 220),
            Background = Br(230, 24, 24, 24), Padding = new Thickness(5, 2, 5, 2), FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold };
        var b = new Border { BorderBrush = lit ? LIT : ACC, BorderThickness = new Thickness(1), Child = tb };
        // The label is offset 14 and 10 DIP from the anchor so it does not cover the endpoint or
        // the arrow dot.
        Canvas.SetLeft(b, at.X + 14); Canvas.SetTop(b, at.Y + 10);
        _cv.Children.Add(b);
    }

    /// <summary>
    /// The timer is stopped before the window is closed so no Tick runs against a closed window.
    /// Each step is guarded so Dispose cannot throw.
    /// </summary>
    public void Dispose() { try { _timer.Stop(); } catch { } try { _win.Close(); } catch { } }
}
