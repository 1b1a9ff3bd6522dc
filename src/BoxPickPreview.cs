using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Autodesk.Revit.UI;

namespace DRABEBEX;

/// <summary>
/// Drag preview for the 3D View box pick: a click-through overlay on the view that shows a
/// crosshair at the pointer and, while the mouse button is held, the rectangle being dragged.
/// Built like SectionPickPreview; Dispose closes it.
/// </summary>
internal sealed class BoxPickPreview : IDisposable
{
    static readonly SolidColorBrush ACC = new(Color.FromArgb(255, 0, 120, 215));
    static readonly SolidColorBrush FILL = new(Color.FromArgb(40, 0, 120, 215));

    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool GetCursorPos(out NPOINT p);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int GetWindowLong(nint h, int i);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int SetWindowLong(nint h, int i, int v);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    struct NPOINT { public int X, Y; }
    const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000, VK_LBUTTON = 0x01;
    const uint SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;

    readonly UIView _uv;
    readonly Window _win;
    readonly Canvas _cv = new Canvas { IsHitTestVisible = false };
    readonly DispatcherTimer _timer;
    nint _hwnd = IntPtr.Zero;
    Point? _down;

    public BoxPickPreview(UIView uv, nint owner)
    {
        _uv = uv;
        _win = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, Width = 10, Height = 10, Content = _cv,
        };
        try { new WindowInteropHelper(_win).Owner = owner; } catch { }
        _win.SourceInitialized += (s, e) =>
        {
            _hwnd = new WindowInteropHelper(_win).Handle;
            SetWindowLong(_hwnd, GWL_EXSTYLE, GetWindowLong(_hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_LAYERED);
        };
        _win.Show();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        _timer.Tick += (s, e) => { try { Tick(); } catch { } };
        _timer.Start();
    }

    void Tick()
    {
        if (_hwnd == IntPtr.Zero) return;
        var vr = _uv.GetWindowRectangle();
        int w = vr.Right - vr.Left, h = vr.Bottom - vr.Top;
        if (w <= 0 || h <= 0) return;
        SetWindowPos(_hwnd, IntPtr.Zero, vr.Left, vr.Top, w, h, SWP_NOZORDER | SWP_NOACTIVATE);
        _cv.Children.Clear();
        if (!GetCursorPos(out NPOINT pp)) return;
        double k = 1.0;
        try { var src = PresentationSource.FromVisual(_win); if (src?.CompositionTarget != null) k = src.CompositionTarget.TransformFromDevice.M11; } catch { }
        var cur = new Point((pp.X - vr.Left) * k, (pp.Y - vr.Top) * k);
        bool pressed = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
        if (pressed && _down == null) _down = cur;
        if (!pressed) _down = null;
        if (_down is Point d)
        {
            var r = new Rectangle { Width = Math.Abs(cur.X - d.X), Height = Math.Abs(cur.Y - d.Y), Stroke = ACC, StrokeThickness = 1.5, Fill = FILL, StrokeDashArray = new DoubleCollection { 4, 3 } };
            Canvas.SetLeft(r, Math.Min(cur.X, d.X)); Canvas.SetTop(r, Math.Min(cur.Y, d.Y));
            _cv.Children.Add(r);
            return;
        }
        _cv.Children.Add(new Line { X1 = cur.X - 9, Y1 = cur.Y, X2 = cur.X + 9, Y2 = cur.Y, Stroke = ACC, StrokeThickness = 1.5 });
        _cv.Children.Add(new Line { X1 = cur.X, Y1 = cur.Y - 9, X2 = cur.X, Y2 = cur.Y + 9, Stroke = ACC, StrokeThickness = 1.5 });
    }

    public void Dispose()
    {
        try { _timer.Stop(); } catch { }
        try { _win.Close(); } catch { }
    }
}
