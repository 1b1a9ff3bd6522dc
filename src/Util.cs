using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Color = System.Windows.Media.Color;

namespace DRABEBEX
{
    /// <summary>Shared helpers that the tools call: ids, brushes and the dark window chrome.</summary>
    internal static partial class Util
    {
        /// <summary>The element id as a 64-bit number.</summary>
        public static long EidVal(ElementId id) => id == null ? -1L : id.Value;

        /// <summary>A frozen solid brush of the given colour.</summary>
        public static SolidColorBrush Rgb(byte r, byte g, byte b)
        {
            var br = new SolidColorBrush(Color.FromRgb(r, g, b));
            br.Freeze();
            return br;
        }

        /// <summary>A flat button template: the given colours, a lighter face under the mouse,
        /// and the "off" colours when the button is disabled.</summary>
        public static ControlTemplate MakeDarkButtonTemplate(Brush bg, Brush fg, Brush offBg, Brush offFg)
        {
            var border = new FrameworkElementFactory(typeof(Border), "bd");
            border.SetValue(Border.BackgroundProperty, bg);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            cp.SetValue(System.Windows.Documents.TextElement.ForegroundProperty, fg);
            border.AppendChild(cp);
            var t = new ControlTemplate(typeof(Button)) { VisualTree = border };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, "bd"));
            var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            off.Setters.Add(new Setter(Border.BackgroundProperty, offBg, "bd"));
            off.Setters.Add(new Setter(System.Windows.Documents.TextElement.ForegroundProperty, offFg, "cp"));
            t.Triggers.Add(hover);
            t.Triggers.Add(off);
            return t;
        }

        /// <summary>Asks for one line of text; null when cancelled.</summary>
        public static string? DrabebexInputBox(string prompt, string title, string defaultText)
        {
            var d = new TextInputDialog(title, prompt, defaultText);
            return d.ShowDialog() == true ? d.ResultText : null;
        }

        /// <summary>A flat button whose colours come from the button itself, so a toggle can set its Background.</summary>
        public static ControlTemplate MakeToggleButtonTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border), "bd");
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(cp);
            var t = new ControlTemplate(typeof(Button)) { VisualTree = border };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, "bd"));
            t.Triggers.Add(hover);
            return t;
        }

        /// <summary>A radio button drawn as a ring with a dot in the accent colour when checked.</summary>
        public static ControlTemplate MakeDarkRadioButtonTemplate(Brush fg, Brush accent)
        {
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
            grid.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            var ring = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
            ring.SetValue(FrameworkElement.WidthProperty, 12.0); ring.SetValue(FrameworkElement.HeightProperty, 12.0);
            ring.SetValue(System.Windows.Shapes.Shape.StrokeProperty, fg); ring.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.0);
            var dot = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse), "dot");
            dot.SetValue(FrameworkElement.WidthProperty, 6.0); dot.SetValue(FrameworkElement.HeightProperty, 6.0);
            dot.SetValue(System.Windows.Shapes.Shape.FillProperty, accent); dot.SetValue(UIElement.VisibilityProperty, Visibility.Hidden);
            grid.AppendChild(ring); grid.AppendChild(dot);
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            cp.SetValue(System.Windows.Documents.TextElement.ForegroundProperty, fg);
            row.AppendChild(grid); row.AppendChild(cp);
            var t = new ControlTemplate(typeof(RadioButton)) { VisualTree = row };
            var on = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
            on.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "dot"));
            t.Triggers.Add(on);
            return t;
        }

        /// <summary>Makes every Button under these resources a dark flat button.</summary>
        public static void AddDarkButtonStyle(ResourceDictionary resources)
        {
            var s = new Style(typeof(Button));
            s.Setters.Add(new Setter(Control.TemplateProperty, MakeDarkButtonTemplate(Rgb(62, 62, 62), Rgb(220, 220, 220), Rgb(45, 45, 45), Rgb(120, 120, 120))));
            s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 4, 12, 4)));
            s.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
            resources[typeof(Button)] = s;
        }

        /// <summary>Dark brushes for the parts of a ComboBox popup that ignore the box's own colours.</summary>
        public static ResourceDictionary DarkComboResourceDict()
        {
            var rd = new ResourceDictionary();
            rd[SystemColors.WindowBrushKey] = Rgb(45, 45, 45);
            rd[SystemColors.WindowTextBrushKey] = Rgb(220, 220, 220);
            rd[SystemColors.ControlBrushKey] = Rgb(45, 45, 45);
            rd[SystemColors.ControlTextBrushKey] = Rgb(220, 220, 220);
            rd[SystemColors.HighlightBrushKey] = Rgb(0, 120, 215);
            rd[SystemColors.HighlightTextBrushKey] = Brushes.White;
            return rd;
        }

        /// <summary>A ComboBoxItem style with explicit colours, highlighted under the mouse.</summary>
        public static Style DarkComboItemStyle(Brush bg, Brush fg)
        {
            var s = new Style(typeof(ComboBoxItem));
            s.Setters.Add(new Setter(Control.BackgroundProperty, bg));
            s.Setters.Add(new Setter(Control.ForegroundProperty, fg));
            s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            var hi = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            hi.Setters.Add(new Setter(Control.BackgroundProperty, Rgb(0, 120, 215)));
            hi.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            s.Triggers.Add(hi);
            return s;
        }

        /// <summary>The DRABEBEX name strip shown along a window's bottom edge.</summary>
        public static FrameworkElement DrabebexLogoBar(bool dark)
        {
            return new Border
            {
                Background = dark ? Rgb(22, 22, 22) : Rgb(235, 235, 235),
                Padding = new Thickness(10, 3, 10, 3),
                Child = new TextBlock
                {
                    Text = "DRABEBEX",
                    FontWeight = FontWeights.Bold,
                    FontSize = 10,
                    Foreground = Rgb(0, 120, 215),
                    HorizontalAlignment = HorizontalAlignment.Right
                }
            };
        }

        /// <summary>Docks the DRABEBEX strip at the top of a window and lets the content fill the
        /// rest. Callers may insert more docked parts after the strip. The callers' display flags are
        /// taken by name; the strip is dark unless one of them asks otherwise.</summary>
        public static DockPanel WrapWithLogo(UIElement content, bool dark = true,
            bool withLeftStrip = false, bool showNavButtons = false, bool useRoot = false,
            bool isTitleDialog = false, bool logoLarge = false, bool closable = false,
            bool darkBackground = true, bool hasX = false, bool showCloudButton = false, bool showDog = false,
            bool showTabs = false, bool showButtons = false, bool keepBottom = false)
        {
            var dp = new DockPanel { LastChildFill = true };
            var bar = DrabebexLogoBar(dark && darkBackground);
            DockPanel.SetDock(bar, Dock.Top);
            dp.Children.Add(bar);
            dp.Children.Add(content);
            return dp;
        }
    }
}
