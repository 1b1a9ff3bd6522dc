using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace DRABEBEX;

/// <summary>
/// Native title-bar dark mode (caption + border via DWM) for all DRABEBEX WPF
/// windows. Install() registers a class-level Loaded handler that covers every
/// non-Revit window the add-in ever creates without any call-site changes.
/// </summary>
internal static class DrabebexTitleBar
{
    /// <summary>
    /// Install only registers the class handler once, however many times it is called.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// The weak table marks windows whose handlers are already attached without keeping closed
    /// windows alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object> _hooked =
        new ConditionalWeakTable<Window, object>();

    // --- DWM / user32 -----------------------------------------------------
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OSVI { public int Size, Major, Minor, Build, Platform;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string CSD; }

    // RtlGetVersion is ignorant of the manifest supportedOS setting, unlike
    // GetVersionEx which would report 6.2 here.
    [DllImport("ntdll.dll")] private static extern int RtlGetVersion(ref OSVI v);

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    // Attributes: 20 = USE_IMMERSIVE_DARK_MODE, 19 = the older
    // DARK_MODE flag it replaced (kept as a Win10 fallback),
    // 35/36 = CAPTION_COLOR/TEXT_COLOR (11+; BGR colorrefs), 34 = BORDER_COLOR.
    private static int _osBuild = -1;
    /// <summary>Real OS build number (0 = unknown or pre-Win10).</summary>
    internal static int OsBuild
    {
        get
        {
            // The build is cached after the first call; 0 means unknown, and 0 is cached too.
            if (_osBuild >= 0) return _osBuild;
            int build = 0;
            try
            {
                var v = new OSVI { Size = Marshal.SizeOf(typeof(OSVI)) };
                // RtlGetVersion returns 0 on success; any build below Windows 10 stays 0.
                if (RtlGetVersion(ref v) == 0 && v.Major >= 10) build = v.Build;
            }
            catch { /* leave 0 */ }
            _osBuild = build;
            return build;
        }
    }

    private static void Paint(IntPtr h)
    {
        int osBuild = OsBuild;
        int on = 1;
        bool darkApplied = false;
        // Build 0 tries every attribute, since an unknown build may still support them and DWM
        // just returns an error if it does not.
        if (osBuild == 0 || osBuild >= 19041)
            darkApplied = DwmSetWindowAttribute(h, 20, ref on, 4) == 0;
        // Attribute 19 is tried only when 20 failed or was skipped.
        if (!darkApplied && (osBuild == 0 || osBuild >= 17763))
            DwmSetWindowAttribute(h, 19, ref on, 4);
        // Caption/border colors are Win11 22000+ — skip them on older builds.
        if (osBuild == 0 || osBuild >= 22000)
        {
            // DRABEBEX panel palette #1E1E1E / text #DCDCDC (colorref = R|G<<8|B<<16).
            int cap = 0x1E1E1E;
            DwmSetWindowAttribute(h, 35, ref cap, 4);
            int txt = 0xDCDCDC;
            DwmSetWindowAttribute(h, 36, ref txt, 4);
            int border = 0x1E1E1E;
            DwmSetWindowAttribute(h, 34, ref border, 4);
        }
    }

    private static void Frame(IntPtr h)
    {
        // SWP_NOACTIVATE — theming must not yank focus from
        // Revit. SWP_FRAMECHANGED repaints the non-client caption now.
        SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0, 0x0002 | 0x0001 | 0x0004 | 0x0010 | 0x0020);
    }

    // NoInlining keeps the DpiChanged subscription out of Apply's body so a
    // failure resolving it is caught by the caller's try/catch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void HookDpi(Window w, Action again)
    {
        w.DpiChanged += (s, e) => again();
    }

    // --- public entry points ---------------------------------------------

    /// <summary>Call once, e.g. at addin startup (OnStartup sequence).</summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        // Theme every DRABEBEX window, plus plain dark System.Windows.Window
        // instances; other windows (including Revit's own) are left alone.
        EventManager.RegisterClassHandler(typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnLoaded));
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded bubbles up from child elements, so only the window's own Loaded event is handled.
        if (!(sender is Window w) || !ReferenceEquals(e.OriginalSource, w)) return;
        var asm = w.GetType().Assembly;
        if (asm != typeof(DrabebexTitleBar).Assembly)
        {
            // A plain Window from elsewhere only counts when its background
            // is dark.
            bool genericDarkWindow = w.GetType() == typeof(Window) && IsDark(w.Background);
            if (!genericDarkWindow) return;
        }
        Apply(w);
    }

    private static bool IsDark(Brush b)
    {
        if (!(b is SolidColorBrush s)) return false;
        Color c = s.Color;
        // Rec. 601 weights; for example, BG 28,28,28 gives a luminance of 28, which counts as
        // dark, and TEXT 220 does not.
        double lum = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
        return lum < 110;
    }

    /// <summary>Paint now (idempotent) and re-apply on show/activate/StateChanged.</summary>
    public static void Apply(Window w)
    {
        try
        {
            IntPtr h = new WindowInteropHelper(w).Handle;
            // There is no handle before SourceInitialized; the Loaded or ContextIdle pass paints
            // the window later.
            if (h == IntPtr.Zero) return;
            Paint(h);
            Frame(h);
            // Painting is repeated on every call, but the handlers are attached only once per
            // window.
            if (_hooked.TryGetValue(w, out _)) return;
            _hooked.Add(w, new object());
            Action again = () =>
            {
                try
                {
                    IntPtr hn = new WindowInteropHelper(w).Handle;
                    if (hn == IntPtr.Zero) return;
                    Paint(hn); Frame(hn);
                }
                catch { /* never let theming break a window */ }
            };
            // StateChanged covers maximize/restore; Activated re-paints
            // cheaply; DPI changes get their own hook.
            w.StateChanged += (s, e) => again();
            // Activation repaints the attributes without a frame change, to keep it cheap.
            w.Activated += (s, e) =>
            {
                try { IntPtr hn = new WindowInteropHelper(w).Handle; if (hn != IntPtr.Zero) Paint(hn); }
                catch { }
            };
            try { HookDpi(w, again); } catch { /* DpiChanged unavailable */ }
            // This extra pass at ContextIdle runs after the first render, in case DWM dropped the
            // earlier attributes.
            w.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, again);
        }
        catch { /* theming is cosmetic — never let it throw into startup */ }
    }
}
