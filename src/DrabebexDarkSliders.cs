using System.Windows;
using System.Windows.Controls;

namespace DRABEBEX
{
    /// <summary>
    /// House-wide, like DrabebexDarkHeaders: every Slider under a dark DRABEBEX window gets the
    /// dark track and the blue accent, unless it already has its own colours.
    /// </summary>
    internal static class DrabebexDarkSliders
    {
        private static bool _installed;

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            EventManager.RegisterClassHandler(typeof(Slider), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnSliderLoaded), handledEventsToo: true);
        }

        private static void OnSliderLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is not Slider s || s.ReadLocalValue(Control.ForegroundProperty) != DependencyProperty.UnsetValue) return;
                if (!DrabebexDarkHeaders.IsDarkDrabebexWindow(s)) return;
                s.Foreground = Util.Rgb(0, 120, 215);
                s.Background = Util.Rgb(60, 60, 60);
            }
            catch { }
        }
    }
}
