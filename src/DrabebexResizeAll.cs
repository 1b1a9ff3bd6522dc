using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace DRABEBEX
{
    /// <summary>
    /// Library-wide: make every DRABEBEX window resizable (incl. maximize), without
    /// touching any window's XAML or code-behind. A class-registered Loaded handler
    /// fires for every Window; we switch NoResize/CanMinimize windows to
    /// ResizeMode=CanResize and give them a floor at ~75% of their as-designed
    /// size, so a resize can never produce a cramped unusable window.
    /// Everything is guarded — an exception here can never break a window.
    /// </summary>
    internal static class DrabebexResizeAll
    {
        private static bool _done;
        public static void Install()
        {
            // register only once
            if (_done) return;
            // Set before registering, so a re-entrant or repeated call never adds a second
            // handler.
            _done = true;
            EventManager.RegisterClassHandler(
                typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnLoaded), handledEventsToo: true);
        }

        // these windows keep their designed chrome
        private static readonly HashSet<string> Skip = new HashSet<string>
        {
            "SwitchLabelHud", "HomeRunHud", "DimProPalette", "ClashProgressWindow", "LicenseDialog"
        };

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the window's own Loaded is handled, not Loaded events bubbling up from
                // child elements.
                if (sender is not Window w || !ReferenceEquals(sender, e.OriginalSource)) return;
                if (w.GetType().Assembly != typeof(DrabebexResizeAll).Assembly) return; // ours only
                if (Skip.Contains(w.GetType().Name)) return;
                // Borderless and transparent windows keep their size, since they have no system
                // frame to drag.
                if (w.WindowStyle == WindowStyle.None || w.AllowsTransparency) return;
                // Windows that are already resizable are left alone.
                if (w.ResizeMode != ResizeMode.NoResize && w.ResizeMode != ResizeMode.CanMinimize) return;

                // Measured before ResizeMode changes, while the window is still at its designed
                // size.
                double w0 = w.ActualWidth, h0 = w.ActualHeight;
                w.ResizeMode = ResizeMode.CanResize;
                // only when unset, so any window that already declared its own floor keeps it
                if (w0 > 0 && w.MinWidth < 1)  w.MinWidth  = Math.Round(w0 * 0.75);
                if (h0 > 0 && w.MinHeight < 1) w.MinHeight = Math.Round(h0 * 0.75);
            }
            catch { }
        }
    }
}
