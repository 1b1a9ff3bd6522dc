/*
 * Builds the shared WPF look for the panels in code: toggle and text templates, caption, card,
 * header and row containers, a scrolling window shell, and on-screen centring. The four control
 * templates sit in static fields, are built on the first request and then reused, so every pill,
 * chip, segment button or input of a kind shares one template instance. Each template wraps its
 * content in a Border named "bd", and its triggers restyle that Border by name for hover, check,
 * focus and disabled states. CenterOnScreen hooks a window's Loaded event and places it in the
 * work area that WorkAreaDip gets from Win32 and converts from pixels to device-independent units.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DRABEBEX
{
    /// <summary>
    /// Shared design language for the DRABEBEX UI panels. Pills, chips and
    /// segmented controls come from ControlTemplates so every panel shares
    /// the identical component.
    /// </summary>
    internal static class CtUi
    {
        /// <summary>
        /// Cached templates, null until Pill, Chip, SegBtn or Input first runs; assigning a
        /// template replaces a control's whole visual tree.
        /// </summary>
        static System.Windows.Controls.ControlTemplate _pillT, _chipT, _segT, _inT;

        // --- centring support (DPI-aware, multi-monitor) ----
        // Win32 lookup of the monitor that hosts a window and its work area.
        [StructLayout(LayoutKind.Sequential)]
        struct NRECT { public int L, T, R, B; }
        /// <summary>
        /// Mirrors MONITORINFO: full monitor bounds, then the work area without the taskbar. cbSize
        /// must hold the struct size before GetMonitorInfo is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct NMONINFO { public int cbSize; public NRECT rcMonitor; public NRECT rcWork; public int dwFlags; }
        /// <summary>
        /// Returns a monitor handle for a window; the flags choose what to do when the window is on
        /// no monitor.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        /// <summary>
        /// Fills mi for the given monitor and returns false if it fails.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool GetMonitorInfo(IntPtr hMon, ref NMONINFO mi);

        /// <summary>
        /// Builds the pill and chip template for a ToggleButton-derived host: a rounded Border
        /// around a centred ContentPresenter, with hover, checked and disabled triggers. Only the
        /// corner radius differs between callers (12 for pills, 5 for chips).
        /// </summary>
        static ControlTemplate MakeTpl(Type host, double radius)
        {
            var t = new ControlTemplate(host);
            var bd = new FrameworkElementFactory(typeof(Border));
            // The triggers target this name, so the setters and the Border must keep the same
            // name.
            bd.Name = "bd";
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            bd.SetValue(Border.BackgroundProperty, SpTheme.CARD);
            bd.SetValue(Border.BorderBrushProperty, SpTheme.BORDER);
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            bd.SetValue(Border.PaddingProperty, new Thickness(11, 3, 11, 3));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            t.VisualTree = bd;

            // Triggers are listed in a fixed order. When two triggers set the same property, the
            // later one wins, so a checked, hovered pill keeps the accent border rather than the
            // hover brush.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, SpTheme.SUB, "bd"));
            t.Triggers.Add(hover);

            // RadioButton and CheckBox both derive from ToggleButton, so this trigger fires for
            // either host type.
            var check = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            check.Setters.Add(new Setter(Border.BackgroundProperty, SpTheme.ACCENT, "bd"));
            check.Setters.Add(new Setter(Border.BorderBrushProperty, SpTheme.ACCENT, "bd"));
            t.Triggers.Add(check);

            var dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            // Opacity is set on the Border, the root of the template, so the disabled look dims
            // all of the control's content.
            dis.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4, "bd"));
            t.Triggers.Add(dis);
            return t;
        }

        /// <summary>
        /// Restyles the given RadioButton in place and returns the same instance, so a caller can
        /// wrap a new button inline.
        /// </summary>
        public static RadioButton Pill(RadioButton rb)
        {
            // The first call builds the template; later calls reuse it.
            if (_pillT == null) _pillT = MakeTpl(typeof(RadioButton), 12);
            rb.Template = _pillT;
            rb.FontSize = 11;
            rb.Cursor = Cursors.Hand;
            rb.Foreground = SpTheme.TEXT;
            rb.Margin = new Thickness(0, 2, 6, 4);
            return rb;
        }

        /// <summary>
        /// Same as Pill but with a CheckBox and a 5 px radius, so several chips can be on at once.
        /// </summary>
        public static CheckBox Chip(CheckBox cb)
        {
            if (_chipT == null) _chipT = MakeTpl(typeof(CheckBox), 5);
            cb.Template = _chipT;
            cb.FontSize = 11;
            cb.Cursor = Cursors.Hand;
            cb.Foreground = SpTheme.TEXT;
            cb.Margin = new Thickness(0, 2, 6, 4);
            return cb;
        }

        /// <summary>Small semibold caption label.</summary>
        public static TextBlock Cap(string text, bool first = false)
        {
            // The first caption of a block gets no top margin; every other caption gets 9 px to
            // separate it from what sits above.
            return new TextBlock
            {
                Text = text,
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = SpTheme.SUB,
                Margin = new Thickness(0, first ? 0 : 9, 0, 4),
            };
        }

        /// <summary>Card container: subtle fill, hairline border, 7px radius.</summary>
        public static Border Card(UIElement body)
        {
            // Returns a new Border each time, so a card can host exactly one child element.
            return new Border
            {
                Background = SpTheme.PANEL,
                BorderBrush = SpTheme.BORDER,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(11, 9, 11, 7),
                Margin = new Thickness(0, 0, 0, 8),
                Child = body,
            };
        }

        /// <summary>Header row: 3 px accent bar, title, muted subtitle.</summary>
        public static StackPanel Header(string title, string sub = null)
        {
            // Vertical stack: the title row, then the subtitle if one is given.
            var root = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // Accent bar. Its 3 px width plus its 8 px right margin make up the 11 px left indent
            // of the subtitle below, so the subtitle lines up with the title text.
            row.Children.Add(new Border
            {
                Width = 3, Height = 16, Background = SpTheme.ACCENT,
                CornerRadius = new CornerRadius(1.5),
                Margin = new Thickness(0, 0, 8, 0),
            });
            row.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = SpTheme.TEXT,
            });
            root.Children.Add(row);
            // A null or empty sub adds no second line, so the header is only the title row.
            if (!string.IsNullOrEmpty(sub))
            {
                root.Children.Add(new TextBlock
                {
                    Text = sub,
                    FontSize = 10.5,
                    Foreground = SpTheme.SUB,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(11, 2, 0, 0),
                });
            }
            return root;
        }

        /// <summary>A segment button as a flat chip: transparent hover, accent fill on check.</summary>
        public static RadioButton SegBtn(RadioButton rb)
        {
            // Segment buttons get their own template: no border of their own, since the strip in
            // Seg supplies the frame, and the text colour is driven by the template.
            if (_segT == null)
            {
                var t = new ControlTemplate(typeof(RadioButton));
                var bd = new FrameworkElementFactory(typeof(Border));
                bd.Name = "bd";
                bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
                bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                bd.SetValue(Border.PaddingProperty, new Thickness(6, 4, 6, 4));
                // Foreground is set on the Border as the inheritable TextElement property, so text
                // in the presenter inherits it. The triggers can then switch it from muted to full
                // text colour on hover and to white when checked.
                bd.SetValue(TextElement.ForegroundProperty, SpTheme.SUB);
                var cp = new FrameworkElementFactory(typeof(ContentPresenter));
                cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                bd.AppendChild(cp);
                t.VisualTree = bd;

                var hv = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                hv.Setters.Add(new Setter(Border.BackgroundProperty, SpTheme.CARD, "bd"));
                hv.Setters.Add(new Setter(TextElement.ForegroundProperty, SpTheme.TEXT, "bd"));
                t.Triggers.Add(hv);

                // Added after the hover trigger, so a checked button that is hovered keeps the
                // accent fill and the white text.
                var ck = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
                ck.Setters.Add(new Setter(Border.BackgroundProperty, SpTheme.ACCENT, "bd"));
                ck.Setters.Add(new Setter(TextElement.ForegroundProperty, Brushes.White, "bd"));
                t.Triggers.Add(ck);

                var dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
                dis.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4, "bd"));
                t.Triggers.Add(dis);
                _segT = t;
            }
            rb.Template = _segT;
            rb.FontSize = 11;
            rb.Cursor = Cursors.Hand;
            // The 1 px margin, together with the strip's 1 px padding, leaves a thin gap between
            // the accent fill and the outer frame.
            rb.Margin = new Thickness(1);
            return rb;
        }

        /// <summary>Segmented control: SegBtn buttons grouped in an equalized strip.</summary>
        public static Border Seg(params RadioButton[] rbs)
        {
            // A single-row UniformGrid gives every segment the same width. For example, three
            // buttons in a 240 px strip each get about 80 px, less padding.
            var grid = new UniformGrid { Rows = 1 };
            // The buttons share one parent panel, so WPF's default grouping of RadioButtons by
            // parent makes them exclusive unless they set a GroupName. An empty call yields an
            // empty framed strip.
            foreach (var r in rbs) grid.Children.Add(SegBtn(r));
            return new Border
            {
                Background = SpTheme.BG,
                BorderBrush = SpTheme.BORDER,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(1),
                Child = grid,
            };
        }

        /// <summary>Label + control row used inside option cards.</summary>
        public static Grid Row(string label, UIElement ctl)
        {
            // Two columns: a fixed 92 px label column, so the controls in stacked rows line up,
            // and a star column for the control.
            var g = new Grid
            {
                Margin = new Thickness(0, 0, 0, 7),
            };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var tb = new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = SpTheme.SUB,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 6, 0),
            };
            Grid.SetColumn(tb, 0);
            Grid.SetColumn(ctl, 1);
            // Only a FrameworkElement has VerticalAlignment; any other UIElement keeps its own
            // alignment.
            var fe = ctl as FrameworkElement;
            if (fe != null) fe.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(tb);
            g.Children.Add(ctl);
            return g;
        }

        /// <summary>Subsection header ("CONFIGURATION", "SELECTION") with trailing hairline.</summary>
        public static DockPanel Sec(string title, bool first = false)
        {
            // LastChildFill lets the hairline added last take all the width the label leaves free.
            var dp = new DockPanel
            {
                Margin = new Thickness(0, first ? 0 : 12, 0, 7),
                LastChildFill = true,
            };
            var lbl = new TextBlock
            {
                Text = title.ToUpperInvariant(),
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = SpTheme.SUB,
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(lbl, Dock.Left);
            dp.Children.Add(lbl);
            dp.Children.Add(new Border
            {
                Height = 1,
                Background = SpTheme.BORDER,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            return dp;
        }

        /// <summary>Compact two-column field grid (caption above input). Items are (caption, element).</summary>
        public static Grid Fields(params Tuple<string, FrameworkElement>[] items)
        {
            // For n items there are 2n−1 columns: a star column per item with 6 px gutters between
            // them. For example, three items give star, 6, star, 6, star, and the items go in
            // columns 0, 2 and 4.
            var g = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            for (int i = 0; i < items.Length; i++)
            {
                if (i > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var cell = new StackPanel();
                cell.Children.Add(new TextBlock
                {
                    Text = items[i].Item1,
                    FontSize = 10,
                    Foreground = SpTheme.SUB,
                    Margin = new Thickness(0, 0, 0, 2),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                var el = items[i].Item2;
                // Clearing any fixed width with NaN lets the Stretch alignment make the element
                // fill its star column. This changes the element the caller passed in.
                el.Width = double.NaN;
                el.HorizontalAlignment = HorizontalAlignment.Stretch;
                cell.Children.Add(el);
                Grid.SetColumn(cell, i * 2);
                g.Children.Add(cell);
            }
            return g;
        }

        /// <summary>
        /// Work area (device-independent units) of the monitor hosting this
        /// window, found through its owner or else its own handle. Falls back
        /// to the primary monitor's work area.
        /// </summary>
        static Rect WorkAreaDip(Window w)
        {
            // The primary monitor's work area, already in device-independent units, is returned on
            // every failure path.
            var full = SystemParameters.WorkArea;
            try
            {
                // The owner's handle comes first, so a dialog is placed on the monitor of its
                // owner. The window's own handle is used only when there is no owner.
                IntPtr h = new System.Windows.Interop.WindowInteropHelper(w).Owner;
                if (h == IntPtr.Zero) h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                // Before the window has a native handle and with no owner, no monitor can be
                // looked up.
                if (h == IntPtr.Zero)
                    return full;
                // The flag value 2 picks the nearest monitor, so a window that lies partly
                // off-screen still resolves to a monitor.
                IntPtr hMon = MonitorFromWindow(h, 2 /*MONITOR_DEFAULTTONEAREST*/);
                if (hMon == IntPtr.Zero)
                    return full;
                var mi = new NMONINFO();
                // GetMonitorInfo reads cbSize to tell which struct layout it was given.
                mi.cbSize = Marshal.SizeOf(typeof(NMONINFO));
                if (!GetMonitorInfo(hMon, ref mi))
                    return full;
                // Defaults to a scale of 1 when the window has no presentation source yet, so the
                // pixel values are used as they are.
                double dx = 1, dy = 1;
                var src = PresentationSource.FromVisual(w);
                if (src != null && src.CompositionTarget != null)
                {
                    // TransformFromDevice maps pixels to DIPs. At 144 DPI, M11 is about 0.667, so
                    // a 2560 px wide work area becomes about 1707 units.
                    dx = src.CompositionTarget.TransformFromDevice.M11;
                    dy = src.CompositionTarget.TransformFromDevice.M22;
                }
                // Win32 gives edges, and Rect takes an origin and a size, so width and height are
                // the right edge minus the left and the bottom minus the top, each scaled.
                return new Rect(mi.rcWork.L * dx, mi.rcWork.T * dy,
                    (mi.rcWork.R - mi.rcWork.L) * dx, (mi.rcWork.B - mi.rcWork.T) * dy);
            }
            catch { return full; }
        }

        /// <summary>
        /// Centers the window on the monitor hosting it, capping its height
        /// to the work area.
        /// </summary>
        public static void CenterOnScreen(Window w)
        {
            // Manual start-up stops WPF from placing the window itself, so the Left and Top set
            // below decide where it is.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // Flags shared by the closures below. moving marks moves made by the code; ready and
            // userMoved are set once the second centring pass has run.
            bool moving = false, ready = false, userMoved = false;
            Action center = () =>
            {
                try
                {
                    // Skips centring before the window has loaded or once userMoved is set.
                    if (userMoved || !w.IsLoaded) return; // never yank a moved window
                    double ow = w.ActualWidth, oh = w.ActualHeight;
                    // A window that has not been measured yet has zero size, and centring it would
                    // give a wrong position.
                    if (ow <= 0 || oh <= 0) return;
                    var wa = WorkAreaDip(w);
                    // The cap leaves a 24 px margin but never drops below 300. For example, a 1040
                    // tall work area gives a maxH of 1016.
                    double maxH = Math.Max(300, wa.Height - 24);
                    // Cap the MaxHeight property so later programmatic resizes
                    // stay inside the work area while the body scrolls.
                    if (Math.Abs(w.MaxHeight - maxH) > 0.5)
                        w.MaxHeight = maxH;
                    // Centring uses the capped size. For example, a window 1200 tall in a 1040
                    // tall work area is treated as 1016 tall, so Top is the work area's top plus
                    // 12.
                    if (oh > maxH) oh = maxH;
                    if (ow > wa.Width) ow = wa.Width;
                    // Set before moving so that a LocationChanged raised by these assignments is
                    // not taken as a user drag. The finally block clears it even if an exception
                    // occurs.
                    moving = true;
                    // Math.Max keeps a window wider than the work area on its left edge instead of
                    // pushing it off-screen to the left.
                    w.Left = wa.Left + Math.Max(0, (wa.Width - ow) / 2);
                    w.Top = wa.Top + Math.Max(0, (wa.Height - oh) / 2);
                }
                catch { }
                finally { moving = false; }
            };
            w.Loaded += (s, e) =>
            {
                // The first pass uses the size the window has when it loads.
                center();
                // One more pass once layout has settled; after that the
                // window stays where it was left.
                w.Dispatcher.BeginInvoke(new Action(() =>
                {
                    center(); ready = true; userMoved = true;
                }), System.Windows.Threading.DispatcherPriority.Background);
            };
            w.LocationChanged += (s, e) =>
            {
                // Only after the second pass, and only for moves not made by center, is a location
                // change counted as a user move.
                if (ready && !moving) userMoved = true; // user dragged it
            };
        }

        /// <summary>A styled 28 px single-line input whose caret matches the theme.</summary>
        public static TextBox Input(string text)
        {
            if (_inT == null)
            {
                // Template so mouse-over/focus can restyle the Border; the
                // border acts as the focus ring.
                var t = new ControlTemplate(typeof(TextBox));
                var bd = new FrameworkElementFactory(typeof(Border));
                bd.Name = "bd";
                bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
                // TemplateBindings carry the TextBox's own Background, BorderBrush and Padding
                // into the Border, so the values set in the initializer below show up.
                bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
                bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
                var sv = new FrameworkElementFactory(typeof(ScrollViewer));
                // TextBox looks for an element named PART_ContentHost to hold its editing surface;
                // without that name no text would show.
                sv.Name = "PART_ContentHost";
                sv.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
                sv.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
                sv.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                bd.AppendChild(sv);
                t.VisualTree = bd;
                var hv = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                hv.Setters.Add(new Setter(Border.BorderBrushProperty, SpTheme.SUB, "bd"));
                t.Triggers.Add(hv);
                // IsKeyboardFocusWithin is true while the inner editor has focus. This trigger
                // comes after hover, so focus keeps the accent border while the mouse is over the
                // box.
                var fc = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
                fc.Setters.Add(new Setter(Border.BorderBrushProperty, SpTheme.ACCENT, "bd"));
                t.Triggers.Add(fc);
                var dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
                // Disabled inputs fade to 0.5 opacity, not to the 0.4 used by the toggle
                // templates.
                dis.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5, "bd"));
                t.Triggers.Add(dis);
                _inT = t;
            }
            // Returns a new TextBox on every call; only the template is shared.
            return new TextBox
            {
                Height = 28,
                FontSize = 12,
                Text = text,
                Background = SpTheme.CARD,
                Foreground = SpTheme.TEXT,
                BorderBrush = SpTheme.BORDER,
                CaretBrush = SpTheme.TEXT,
                Padding = new Thickness(7, 0, 7, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Template = _inT,
            };
        }

        /// <summary>
        /// Window shell: scrollable content + pinned footer bar. The body
        /// ScrollViewer lets dense panels shrink below their full content
        /// height while the footer always stays visible.
        /// </summary>
        public static Grid Shell(UIElement body, UIElement footer, bool bar)
        {
            // Row 0 takes all the space left over, and row 1 sizes to the footer. The footer
            // therefore stays visible, and the body scrolls when the window is shorter than its
            // content.
            var g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var sv = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = body,
            };
            Grid.SetRow(sv, 0);
            g.Children.Add(sv);
            // bar switches between a filled footer with a 1 px top divider and a borderless,
            // transparent one with less padding.
            var fb = new Border
            {
                Background = bar ? SpTheme.PANEL : Brushes.Transparent,
                BorderBrush = SpTheme.BORDER,
                BorderThickness = new Thickness(0, bar ? 1 : 0, 0, 0),
                Padding = bar ? new Thickness(12, 8, 12, 10) : new Thickness(12, 0, 12, 6),
                Child = footer,
            };
            Grid.SetRow(fb, 1);
            g.Children.Add(fb);
            return g;
        }

        /// <summary>Tune a bottom-bar button to the shared wide-dialog footer size.</summary>
        public static Button Wide(Button b)
        {
            // Changes the given button in place and returns it, so footer buttons share one height
            // and weight.
            b.Height = 32;
            b.FontSize = 12;
            b.FontWeight = FontWeights.SemiBold;
            b.Margin = new Thickness(0, 4, 0, 4);
            return b;
        }

        /// <summary>Muted full-width guidance line.</summary>
        public static TextBlock Hint(string text)
        {
            // Wraps to the available width, with a small bottom gap before the next element.
            return new TextBlock
            {
                Text = text,
                FontSize = 10.5,
                Foreground = SpTheme.SUB,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 5),
            };
        }

        /// <summary>
        /// Compact option line: the input stays on the left (fixed column for
        /// vertical alignment) and its muted description lives on the same
        /// row to its right, wrapping as needed.
        /// </summary>
        public static Grid OptRow(FrameworkElement ctl, string desc)
        {
            // The control column is a fixed 132 px, so controls of different widths in stacked
            // rows start their descriptions at the same x position.
            var g = new Grid { Margin = new Thickness(0, 0, 0, 1) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Left alignment keeps the control at its natural width instead of stretching it
            // across the 132 px column.
            ctl.HorizontalAlignment = HorizontalAlignment.Left;
            ctl.VerticalAlignment = VerticalAlignment.Center;
            var tb = new TextBlock
            {
                Text = desc,
                FontSize = 10.5,
                Foreground = SpTheme.SUB,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0),
            };
            Grid.SetColumn(ctl, 0);
            Grid.SetColumn(tb, 1);
            g.Children.Add(ctl);
            g.Children.Add(tb);
            return g;
        }

        /// <summary>
        /// Numbered step header: a round accent badge holding the number,
        /// followed by the step title.
        /// </summary>
        public static StackPanel Step(string num, string title, bool first = false)
        {
            // The first step gets no top margin; later steps get 10 px.
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, first ? 0 : 10, 0, 6),
            };
            // A 16 × 16 box with a corner radius of 8 (half its size) draws as a circle.
            var badge = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(8),
                Background = SpTheme.ACCENT,
                Margin = new Thickness(0, 0, 7, 0),
                Child = new TextBlock
                {
                    Text = num,
                    FontSize = 9.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            row.Children.Add(badge);
            row.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = SpTheme.TEXT,
                VerticalAlignment = VerticalAlignment.Center,
            });
            return row;
        }

        /// <summary>Collapsible section: tappable caption with ▸/▾ that hides the
        /// body, which expands only on demand.</summary>
        public static StackPanel Fold(string title, UIElement body, bool open = false)
        {
            // The caption row comes first and the body under it, in one vertical stack.
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var arrow = new TextBlock
            {
                Text = open ? "▾" : "▸",
                FontSize = 11,
                Foreground = SpTheme.SUB,
                Width = 14,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 4),
            };
            sp.Children.Add(arrow);
            sp.Children.Add(new TextBlock
            {
                Text = title.ToUpperInvariant(),
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = SpTheme.SUB,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // Collapsed, unlike Hidden, takes up no layout space, so a closed section shrinks to
            // its caption.
            body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            sp.MouseLeftButtonUp += (s, e) =>
            {
                // The new state is read from the body's current visibility rather than kept in a
                // flag, so the toggle stays correct if other code shows or hides the body.
                bool o = body.Visibility != Visibility.Visible;
                body.Visibility = o ? Visibility.Visible : Visibility.Collapsed;
                arrow.Text = o ? "▾" : "▸";
            };
            panel.Children.Add(sp);
            panel.Children.Add(body);
            return panel;
        }
    }
}
