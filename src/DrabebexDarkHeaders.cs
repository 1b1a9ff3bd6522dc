using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRABEBEX
{
    /// <summary>
    /// House-wide: give every DRABEBEX DataGrid under a dark DRABEBEX window a dark
    /// column-header strip, and give every un-templated TabControl there a dark
    /// tab strip, without touching templated tab controls, light windows or any
    /// header that already carries an explicit style.
    /// </summary>
    internal static class DrabebexDarkHeaders
    {
        /// <summary>
        /// Set on the first call only, so repeated Install calls never register the class handlers
        /// twice.
        /// </summary>
        private static bool _installed;
        private static Style? _hdr;
        private static ControlTemplate? _tabCtl;
        private static ControlTemplate? _tabItem;

        // XAML namespaces for the parsed templates
        private const string XNS = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            // handledEventsToo makes the handler run even when a grid's own Loaded handler marks
            // the event handled.
            EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnGridLoaded), handledEventsToo: true);
            EventManager.RegisterClassHandler(typeof(TabControl), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnTabsLoaded), handledEventsToo: true);
        }

        public static Style HeaderStyle()
        {
            static SolidColorBrush Br(byte r, byte g, byte b)
            {
                var c = new SolidColorBrush(Color.FromRgb(r, g, b));
                c.Freeze();
                return c;
            }

            // One shared style built on first use; its brushes are frozen, so every grid can share
            // them.
            if (_hdr != null) return _hdr;
            var s = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            s.Setters.Add(new Setter(Control.BackgroundProperty, Br(40, 40, 40)));
            s.Setters.Add(new Setter(Control.ForegroundProperty, Br(200, 200, 200)));
            s.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
            s.Setters.Add(new Setter(Control.BorderBrushProperty, Br(60, 60, 60)));
            s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            _hdr = s;
            return s;
        }

        internal static bool IsDarkDrabebexWindow(DependencyObject d)
        {
            try
            {
                var w = Window.GetWindow(d);
                // Windows whose type lives in another assembly return false, so Revit's own
                // windows and other add-ins' windows are never restyled.
                if (w == null || w.GetType().Assembly != typeof(DrabebexDarkHeaders).Assembly)
                    return false;
                // light windows keep their native look
                if (w.Background is SolidColorBrush bg)
                {
                    var c = bg.Color;
                    // Perceived brightness on a 0–255 scale with 299/587/114 weights; white gives
                    // 255 and is skipped, #282828 gives 40 and counts as dark. A background that
                    // is not a solid brush counts as dark.
                    if ((c.R * 299 + c.G * 587 + c.B * 114) / 1000 > 140)
                        return false;
                }
                return true;
            }
            catch { return false; }
        }

        private static void OnGridLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is not DataGrid grid) return;
                // An existing ColumnHeaderStyle is never overwritten, so a grid can opt out by
                // setting one.
                if (grid.ColumnHeaderStyle != null) return;            // explicit style wins
                if (grid.Resources.Contains(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)))
                    return;                                            // per-grid resource wins too
                // The window check runs last because it is the only step that walks up to the
                // window.
                if (!IsDarkDrabebexWindow(grid)) return;
                grid.ColumnHeaderStyle = HeaderStyle();
            }
            catch { }
        }

        // House tab strip: a dark rail with the selected tab filled blue. Injected only
        // under a DARK window and only over tabs with no local template; Margin(0,0,2,0)
        // keeps neighbouring tabs from visually joining.
        private static void OnTabsLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // handle only the control's own Loaded
                if (sender is not TabControl tc || !ReferenceEquals(e.OriginalSource, tc)) return;
                // any local template (XAML or a prior handler pass) opts out
                if (tc.ReadLocalValue(Control.TemplateProperty) != DependencyProperty.UnsetValue) return;
                if (!IsDarkDrabebexWindow(tc)) return;
                // Both templates are parsed once on first need and then shared by every styled tab
                // control.
                if (_tabCtl == null)
                    _tabCtl = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                        $"<ControlTemplate {XNS} TargetType=\"TabControl\">" +
                        "<Grid KeyboardNavigation.TabNavigation=\"Local\" Background=\"{TemplateBinding Background}\">" +
                        "<Grid.RowDefinitions><RowDefinition Height=\"Auto\"/><RowDefinition Height=\"*\"/></Grid.RowDefinitions>" +
                        "<Border Grid.Row=\"0\" Background=\"#1E1E1E\" BorderBrush=\"#3A3A3A\" BorderThickness=\"0,0,0,1\" Padding=\"8,6,8,0\">" +
                        "<StackPanel IsItemsHost=\"True\" Orientation=\"Horizontal\"/>" +
                        "</Border>" +
                        "<ContentPresenter Grid.Row=\"1\" ContentSource=\"SelectedContent\"/>" +
                        "</Grid></ControlTemplate>");
                if (_tabItem == null)
                    _tabItem = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                        $"<ControlTemplate {XNS} TargetType=\"TabItem\">" +
                        "<Border x:Name=\"bd\" Background=\"#282828\" Height=\"28\" Margin=\"0,0,2,0\" Padding=\"14,0,14,0\" Cursor=\"Hand\" TextElement.Foreground=\"#8C8C8C\">" +
                        "<ContentPresenter ContentSource=\"Header\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Center\" RecognizesAccessKey=\"False\"/>" +
                        "</Border>" +
                        "<ControlTemplate.Triggers>" +
                        "<Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"bd\" Property=\"Background\" Value=\"#005AAA\"/><Setter TargetName=\"bd\" Property=\"TextElement.Foreground\" Value=\"#DCDCDC\"/></Trigger>" +
                        "<Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"bd\" Property=\"Background\" Value=\"#0078D7\"/><Setter TargetName=\"bd\" Property=\"TextElement.Foreground\" Value=\"#FFFFFF\"/><Setter Property=\"FontWeight\" Value=\"SemiBold\"/></Trigger>" +
                        "</ControlTemplate.Triggers></ControlTemplate>");
                // The replacement template has no TabPanel and no alternate strip placement, so
                // TabStripPlacement has no effect from here on.
                tc.Template = _tabCtl;
                // direct TabItems without a local template get the house tab
                foreach (var it in tc.Items)
                {
                    // Only TabItem objects placed directly in Items are restyled; data items whose
                    // containers are generated get no house tab.
                    if (it is TabItem ti && ti.ReadLocalValue(Control.TemplateProperty) == DependencyProperty.UnsetValue)
                    {
                        // The selected trigger is declared after the hover trigger, so a selected
                        // tab stays blue while hovered.
                        ti.Template = _tabItem;
                        // no focus ring, no border or padding around the house tab
                        ti.FocusVisualStyle = null;
                        ti.BorderThickness = new Thickness(0);
                        ti.Padding = new Thickness(0);
                    }
                }
            }
            catch { }
        }
    }
}
