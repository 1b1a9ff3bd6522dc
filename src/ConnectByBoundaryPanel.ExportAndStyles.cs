/*
 * Holds the shared dark palette and UI scale, the Wiring Pro window's import, export and clear
 * handlers for the custom connection-point store, and the code-built templates and factory helpers
 * that give its controls their look. Each store handler runs its dialog or confirmation, calls
 * CustomPointsStore, then refreshes the type count and reports success or failure through
 * SetStatus instead of throwing. ApplyWiringProStyles installs implicit Button and RadioButton
 * styles in the window's resources, while the Make* helpers build cards, fields, icon buttons and
 * segmented rows from the palette. The static _saved* fields carry the last-used tube settings
 * between uses of the flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DRABEBEX
{
    public partial class ConnectByBoundaryPanel : UserControl
    {
        /// <summary>
        /// Shared dark palette. DkAccent marks the active segment, the focused field border and the
        /// card title bar, and DkBorder outlines buttons, fields, cards and segment tracks.
        /// </summary>
        internal static readonly SolidColorBrush DkBg      = new SolidColorBrush(Color.FromRgb(24, 24, 24));
        internal static readonly SolidColorBrush DkSurface = new SolidColorBrush(Color.FromRgb(42, 42, 42));
        internal static readonly SolidColorBrush DkBorder  = new SolidColorBrush(Color.FromRgb(56, 56, 56));
        internal static readonly SolidColorBrush DkText    = new SolidColorBrush(Color.FromRgb(220, 220, 220));
        internal static readonly SolidColorBrush DkSubtext = new SolidColorBrush(Color.FromRgb(140, 140, 140));
        internal static readonly SolidColorBrush DkAccent  = new SolidColorBrush(Color.FromRgb(0, 122, 204));
        internal static readonly SolidColorBrush DkRed     = new SolidColorBrush(Color.FromRgb(232, 80, 80));
        internal static readonly SolidColorBrush DkCard    = new SolidColorBrush(Color.FromRgb(32, 32, 32));
        internal static readonly SolidColorBrush DkHeader  = new SolidColorBrush(Color.FromRgb(86, 156, 214));
        internal static readonly SolidColorBrush DkLabel   = new SolidColorBrush(Color.FromRgb(170, 170, 170));
        // Proportional UI scale so the tall window fits small screens,
        // derived from the work-area height and clamped to 78%–92%.
        internal static readonly double WiringProUiScale =
            Math.Max(0.78, Math.Min(0.92, SystemParameters.WorkArea.Height * 0.6 / 770.0));
        /// <summary>
        /// Segment colours: SegTrack fills the recessed track behind a row, SegHover lights an
        /// unchecked pill under the mouse, and SegIdleText colours unchecked labels.
        /// </summary>
        internal static readonly SolidColorBrush SegTrack  = new SolidColorBrush(Color.FromRgb(18, 18, 18));
        internal static readonly SolidColorBrush SegHover  = new SolidColorBrush(Color.FromRgb(58, 58, 58));
        internal static readonly SolidColorBrush SegIdleText = new SolidColorBrush(Color.FromRgb(180, 180, 180));
        internal static readonly SolidColorBrush StatusOk  = new SolidColorBrush(Color.FromRgb(63, 185, 80));
        /// <summary>
        /// The comma-separated family list lets WPF fall back to the second icon font for any glyph
        /// the first one lacks.
        /// </summary>
        internal static readonly FontFamily IconFont =
            new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

        internal partial class WiringProFloatingWindow : Window
        {
            /// <summary>
            /// Writes every stored type to a JSON file the user picks. The count in the status line
            /// is read from the store after the write.
            /// </summary>
            private void OnExport(object sender, RoutedEventArgs e)
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title      = "Export Connection Points",
                    Filter     = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                    FileName   = "WiringProConnections.json",
                    DefaultExt = ".json",
                };
                // ShowDialog returns a nullable bool, so comparing with true treats both cancel
                // (false) and null as "do nothing".
                if (dlg.ShowDialog() != true) return;
                // Failures from the write are caught and shown as a red status message, so a bad
                // path or denied access leaves the window open and working.
                try
                {
                    CustomPointsStore.Export(dlg.FileName);
                    SetStatus($"✔ Exported {CustomPointsStore.Count} type(s) to file.");
                }
                catch (Exception ex) { SetStatus("Export failed: " + ex.Message, isError: true); }
            }

            /// <summary>
            /// Merges types from a user-chosen JSON file into the store and reports both the number
            /// Import returned and the new total, which can differ if the store already held types.
            /// </summary>
            private void OnImport(object sender, RoutedEventArgs e)
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title      = "Import Connection Points",
                    Filter     = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                    DefaultExt = ".json",
                };
                if (dlg.ShowDialog() != true) return;
                try
                {
                    int imported = CustomPointsStore.Import(dlg.FileName);
                    // The displayed type count is refreshed before the status message, so both
                    // reflect the store after the import.
                    RefreshTypeCount();
                    SetStatus($"✔ Imported {imported} type(s). Total: {CustomPointsStore.Count}.");
                }
                catch (Exception ex) { SetStatus("Import failed: " + ex.Message, isError: true); }
            }

            /// <summary>
            /// Asks for confirmation, then removes every stored type. With an empty store it only
            /// reports that and shows no prompt.
            /// </summary>
            private void OnClearAll(object sender, RoutedEventArgs e)
            {
                // The count is captured before clearing because Count is no longer useful after
                // ClearAll. With 5 types the prompt reads "Remove ALL 5" and the status reads
                // "Cleared 5".
                int count = CustomPointsStore.Count;
                if (count == 0) { SetStatus("No types defined.");  return; }
                // Any answer other than Yes, including closing the box, leaves the store
                // untouched.
                if (DrabebexMsg.Box(
                        $"Remove ALL {count} defined type(s)?\nThis cannot be undone.",
                        "Wiring Pro — Clear All",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                CustomPointsStore.ClearAll();
                RefreshTypeCount();
                SetStatus($"✔ Cleared {count} type(s).");
            }

            /// <summary>
            /// Opens a modal list of the stored type names and removes the ones the user marks.
            /// Nothing changes unless the dialog returns true with at least one name selected.
            /// </summary>
            private void OnManageTypes(object sender, RoutedEventArgs e)
            {
                var typeNames = CustomPointsStore.GetAllTypeNames();
                if (typeNames.Count == 0) { SetStatus("No types defined."); return; }
                // Setting Owner ties the dialog to this window, so it stays above it and closes
                // with it.
                var dlg = new ManageTypesDialog(typeNames) { Owner = this };
                if (dlg.ShowDialog() == true && dlg.TypesToRemove.Count > 0)
                {
                    // Names are removed one at a time. The status reports the size of the
                    // selection, and the total is read afterwards from the store.
                    foreach (var tn in dlg.TypesToRemove)
                        CustomPointsStore.Remove(tn);
                    RefreshTypeCount();
                    SetStatus($"✔ Removed {dlg.TypesToRemove.Count} type(s). Total: {CustomPointsStore.Count}.");
                }
            }

            // ================== Style helpers ==================
            private static SolidColorBrush Rgb(byte r, byte g, byte b)
                => new SolidColorBrush(Color.FromRgb(r, g, b));
            /// <summary>
            /// Builds a rounded Button template: a Border named "bd" that takes Background,
            /// BorderBrush and BorderThickness from the button through template bindings, wrapping
            /// a centered ContentPresenter. Triggers then swap the border's background on hover and
            /// press and dim it when disabled.
            /// </summary>
            private static ControlTemplate MakeButtonTemplate(Brush hover, Brush pressed)
            {
                // The name "bd" is what each trigger Setter targets through its TargetName
                // argument.
                var bd = new FrameworkElementFactory(typeof(Border), "bd");
                bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
                bd.SetValue(Border.BackgroundProperty,
                    new System.Windows.TemplateBindingExtension(
                        System.Windows.Controls.Control.BackgroundProperty));
                bd.SetValue(Border.BorderBrushProperty,
                    new System.Windows.TemplateBindingExtension(
                        System.Windows.Controls.Control.BorderBrushProperty));
                bd.SetValue(Border.BorderThicknessProperty,
                    new System.Windows.TemplateBindingExtension(
                        System.Windows.Controls.Control.BorderThicknessProperty));

                var cp = new FrameworkElementFactory(typeof(ContentPresenter));
                cp.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                    HorizontalAlignment.Center);
                cp.SetValue(FrameworkElement.VerticalAlignmentProperty,
                    VerticalAlignment.Center);
                // ContentPresenter has no Padding, so the button's Padding is bound to the
                // presenter's Margin to keep the inset.
                cp.SetValue(FrameworkElement.MarginProperty,
                    new System.Windows.TemplateBindingExtension(
                        System.Windows.Controls.Control.PaddingProperty));
                bd.AppendChild(cp);

                var tmpl = new ControlTemplate(typeof(System.Windows.Controls.Button))
                { VisualTree = bd };

                var isMouseOver = new Trigger
                {
                    Property = UIElement.IsMouseOverProperty, Value = true,
                };
                // While the trigger is active this replaces only the border's templated
                // background. The button's own Background value stays as set.
                var hoverBg = new Setter(Border.BackgroundProperty, hover, "bd");
                isMouseOver.Setters.Add(hoverBg);
                tmpl.Triggers.Add(isMouseOver);

                var isPressed = new Trigger
                {
                    Property   = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty,
                    Value      = true,
                };
                // Pressed is added after hover. When both triggers are true the later one wins, so
                // the pressed colour shows while the mouse button is held over the control.
                var presBg = new Setter(Border.BackgroundProperty, pressed, "bd");
                isPressed.Setters.Add(presBg);
                tmpl.Triggers.Add(isPressed);

                var isDisabled = new Trigger
                {
                    Property = UIElement.IsEnabledProperty, Value = false,
                };
                // The presenter is a child of "bd", so halving the border's opacity dims the
                // content too.
                var dim = new Setter(UIElement.OpacityProperty, 0.5, "bd");
                isDisabled.Setters.Add(dim);
                tmpl.Triggers.Add(isDisabled);

                return tmpl;
            }

            /// <summary>
            /// Registers styles keyed by control type in this window's Resources. Every Button or
            /// RadioButton in the window that has no explicit Style picks them up.
            /// </summary>
            private void ApplyWiringProStyles()
            {
                var btnStyle = new Style(typeof(System.Windows.Controls.Button));
                btnStyle.Setters.Add(new Setter(System.Windows.Controls.Button.TemplateProperty,
                    MakeButtonTemplate(
                        Rgb(58, 58, 58),    // hover: clearly lighter than idle
                        Rgb(24, 24, 24))));  // pressed: sink into the panel
                                            // Hand cursor on every button (matches conductor UI).
                btnStyle.Setters.Add(new Setter(System.Windows.Controls.Button.CursorProperty,
                    System.Windows.Input.Cursors.Hand));
                // Keying by the type rather than a string is what makes this an implicit style.
                // Buttons from MakeIconBtn rely on it for their rounded template, since they set
                // only colours and padding.
                Resources[typeof(System.Windows.Controls.Button)] = btnStyle;

                // ----- segmented controls -----
                var rbStyle = new Style(typeof(System.Windows.Controls.RadioButton));
                // Only the cursor is set here. The segmented look comes from StyleSeg assigning a
                // Template directly, and that local value overrides anything a style supplies.
                rbStyle.Setters.Add(new Setter(System.Windows.Controls.Button.CursorProperty,
                    System.Windows.Input.Cursors.Hand));
                Resources[typeof(System.Windows.Controls.RadioButton)] = rbStyle;
            }

            // ================== Segmented control ==================
            // Segmented rows built from RadioButtons; the buttons keep their
            // "Checked" handlers, e.g. OnCustomModeChecked().

            private static ControlTemplate MakeToggleTemplate(Brush active)
            {
                // Inset pill: a 1px margin on the border rect means the pill fills
                // only the button's middle and never touches the edges, so the
                // active pill floats centered with an inset ring of track all
                // around instead of filling the button corners-to-corners (which
                // reads as a bright box when adjacent pills share an edge). Mirrors
                // the conductor-selection UI's segmented radio.
                var bd = new FrameworkElementFactory(typeof(Border), "bd");
                // The pill corner radius of 6 sits inside the track's radius of 8 from MakeSegRow,
                // so the curves stay roughly parallel across the inset gap.
                bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
                // A Transparent background, unlike no background, makes the whole pill
                // hit-testable, so hover and clicks register across the full pill and not just on
                // the text.
                bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                bd.SetValue(Border.PaddingProperty, new Thickness(4, 0, 4, 0));
                bd.SetValue(FrameworkElement.MarginProperty, new Thickness(1));
                bd.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
                // Snapping keeps the thin 1px margin and border edges sharp rather than blurred
                // across device pixels.
                bd.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

                // Named "cp" so the checked trigger can set foreground and weight on the
                // presenter. Text content inherits both.
                var cp = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
                cp.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                    HorizontalAlignment.Center);
                cp.SetValue(FrameworkElement.VerticalAlignmentProperty,
                    VerticalAlignment.Center);
                bd.AppendChild(cp);

                var tmpl = new ControlTemplate(typeof(RadioButton))
                { VisualTree = bd };

                var isMouseOver = new Trigger
                {
                    Property = UIElement.IsMouseOverProperty, Value = true,
                };
                isMouseOver.Setters.Add(new Setter(Border.BackgroundProperty, SegHover, "bd"));
                tmpl.Triggers.Add(isMouseOver);

                // Checked is added after hover, so a checked pill keeps the active brush even
                // under the mouse instead of switching to SegHover.
                var isChecked = new Trigger
                {
                    Property = ToggleButton.IsCheckedProperty, Value = true,
                };
                isChecked.Setters.Add(new Setter(Border.BackgroundProperty, active, "bd"));
                isChecked.Setters.Add(new Setter(TextElement.ForegroundProperty,
                    Brushes.White, "cp"));
                isChecked.Setters.Add(new Setter(TextElement.FontWeightProperty,
                    FontWeights.SemiBold, "cp"));
                tmpl.Triggers.Add(isChecked);

                var isDisabled = new Trigger
                {
                    Property = UIElement.IsEnabledProperty, Value = false,
                };
                // Disabled segments fade to 0.35, further than the 0.5 used for buttons.
                isDisabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.35, "bd"));
                tmpl.Triggers.Add(isDisabled);

                return tmpl;
            }

            /// <summary>
            /// Applies the segment template and the idle text settings to one RadioButton. The
            /// checked trigger later overrides Foreground and FontWeight on the presenter.
            /// </summary>
            private static void StyleSeg(RadioButton rb, Brush active, Brush idleFg)
            {
                // Each call builds a new template for this button. A local Template takes
                // precedence over the implicit RadioButton style.
                rb.Template = MakeToggleTemplate(active);
                rb.Foreground = idleFg;
                rb.Margin = new Thickness(0);
                rb.Height = 28;
                rb.FontSize = 11.5;
                rb.FontWeight = FontWeights.Normal;
                // A null FocusVisualStyle removes the dashed keyboard-focus rectangle that would
                // otherwise be drawn over the pill.
                rb.FocusVisualStyle = null;
            }

            /// <summary>
            /// Lays the given radio buttons out as equal-width columns in one rounded track. The
            /// track's 2px Padding plus each pill's 1px Margin leaves a 3px ring of SegTrack around
            /// the outer edges of the active pill.
            /// </summary>
            private static Border MakeSegRow(params RadioButton[] items)
            {
                // UniformGrid gives every cell the same width, so with three options each pill
                // takes a third of the track.
                var ug = new System.Windows.Controls.Primitives.UniformGrid
                { Columns = items.Length };
                foreach (var rb in items)
                {
                    StyleSeg(rb, DkAccent, SegIdleText);
                    ug.Children.Add(rb);
                }
                return new Border
                {
                    Background = SegTrack,
                    BorderBrush = DkBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(2),
                    Margin = new Thickness(0, 2, 0, 6),
                    Child = ug,
                };
            }

            /// <summary>
            /// Builds a button holding an icon-font glyph followed by a text label. When fg is null
            /// the label and glyph use DkText.
            /// </summary>
            private static Button MakeIconBtn(string glyph, string text, Brush fg = null, double height = 28)
            {
                var sp = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                // The glyph's 7px right margin is the only gap between the icon and the label.
                sp.Children.Add(new TextBlock
                {
                    Text = glyph, FontFamily = IconFont, FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 7, 0),
                });
                sp.Children.Add(new TextBlock
                {
                    Text = text, VerticalAlignment = VerticalAlignment.Center,
                });
                // Background, BorderBrush, BorderThickness and Padding set here are the values the
                // implicit button template reads through its template bindings.
                return new Button
                {
                    Content = sp, Height = height, FontSize = 11.5,
                    Padding = new Thickness(10, 0, 10, 0),
                    Background = DkSurface, Foreground = fg ?? DkText,
                    BorderBrush = DkBorder, BorderThickness = new Thickness(1),
                };
            }

            /// <summary>
            /// Builds a rounded TextBox template whose border takes its colours, thickness and
            /// padding from the TextBox. Hover greys the border and keyboard focus turns it to the
            /// accent colour.
            /// </summary>
            private static ControlTemplate MakeFieldTemplate()
            {
                var bd = new FrameworkElementFactory(typeof(Border), "bd");
                bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
                bd.SetValue(Border.BackgroundProperty,
                    new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BackgroundProperty));
                bd.SetValue(Border.BorderBrushProperty,
                    new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BorderBrushProperty));
                bd.SetValue(Border.BorderThicknessProperty,
                    new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BorderThicknessProperty));
                bd.SetValue(Border.PaddingProperty,
                    new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.PaddingProperty));
                // The TextBox places its editable text inside the element named PART_ContentHost.
                // Without that exact name the box would render no text.
                var host = new FrameworkElementFactory(typeof(ScrollViewer),
                    "PART_ContentHost");
                host.SetValue(FrameworkElement.VerticalAlignmentProperty,
                    VerticalAlignment.Center);
                bd.AppendChild(host);
                var tmpl = new ControlTemplate(typeof(TextBox)) { VisualTree = bd };

                var hover = new Trigger
                {
                    Property = UIElement.IsMouseOverProperty, Value = true,
                };
                hover.Setters.Add(new Setter(Border.BorderBrushProperty,
                    Rgb(96, 96, 96), "bd"));
                tmpl.Triggers.Add(hover);

                // Focus is added after hover, so a focused field keeps the accent border while the
                // mouse is over it.
                var focus = new Trigger
                {
                    Property = UIElement.IsKeyboardFocusedProperty, Value = true,
                };
                focus.Setters.Add(new Setter(Border.BorderBrushProperty,
                    DkAccent, "bd"));
                tmpl.Triggers.Add(focus);

                return tmpl;
            }

            /// <summary>
            /// Overlays a small unit caption on the right end of a text box by putting both in the
            /// same single-cell Grid.
            /// </summary>
            private static Grid MakeUnitField(TextBox tb, string unit)
            {
                var grid = new Grid();
                grid.Children.Add(tb);
                // Hit testing is off on the caption, so clicks on it pass through to the TextBox
                // underneath. MakeTextBox's 30px right padding keeps typed text clear of it: with
                // the caption's 10px right margin, about 20px remain for the unit text.
                grid.Children.Add(new TextBlock
                {
                    Text = unit, FontSize = 11, Foreground = DkSubtext,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                    IsHitTestVisible = false,
                });
                return grid;
            }

            /// <summary>
            /// Wraps a body element in a rounded card headed by a 3x11 accent bar and a title. The
            /// card's 10px bottom margin spaces stacked cards apart.
            /// </summary>
            private static Border MakeCard(string title, UIElement body)
            {
                var sp = new StackPanel();
                var head = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 2),
                };
                head.Children.Add(new Border
                {
                    Width = 3, Height = 11, CornerRadius = new CornerRadius(2),
                    Background = DkAccent, Margin = new Thickness(0, 0, 6, 0),
                });
                head.Children.Add(new TextBlock
                {
                    Text = title, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = DkHeader, VerticalAlignment = VerticalAlignment.Center,
                });
                sp.Children.Add(head);
                sp.Children.Add(body);
                return new Border
                {
                    Background = DkCard,
                    BorderBrush = DkBorder, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 10, 12, 8),
                    Margin = new Thickness(0, 0, 0, 10),
                    Child = sp,
                };
            }

            /// <summary>
            /// Small grey caption with 8px above and 4px below, placed between the fields of a
            /// card.
            /// </summary>
            private static TextBlock MakeLabel(string text) => new TextBlock
            {
                Text = text,
                Margin = new Thickness(0, 8, 0, 4),
                FontSize = 11,
                Foreground = DkLabel,
            };

            /// <summary>
            /// Creates a 28px-high dark text box using a fresh field template. The right padding of
            /// 30 reserves room for a unit caption added by MakeUnitField.
            /// </summary>
            private static TextBox MakeTextBox(string initial) => new TextBox
            {
                Text = initial,
                Height = 28,
                FontSize = 12,
                Padding = new Thickness(9, 0, 30, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = DkSurface,
                Foreground = DkText,
                BorderBrush = DkBorder,
                BorderThickness = new Thickness(1),
                CaretBrush = DkText,
                SelectionBrush = DkAccent,
                Template = MakeFieldTemplate(),
            };

            // Persist last-used tube settings across the 3-step flow.
            private static double _savedRadiusMm = 0;   // pipe outer radius (mm)
            /// <summary>
            /// These fields are static, so the values outlive any single window instance and are
            /// shared by all of them in the process.
            /// </summary>
            private static double _savedDiagMm   = 0;   // duct nominal diagonal (mm)
            private static string _savedStyleName = null;
            private static int _savedMode = 0;   // 0 = Horizontal, 1 = Vertical
            private static int _savedType = 0;   // 0 = Electrical, 1 = Plumbing
            /// <summary>
            /// Unlike the other saved values, which start at 0 or null, this one starts at 1.
            /// </summary>
            private static int _savedSAutoPts = 1;
            private static int _savedShape = 0;   // 0 = Pipe, 1 = Duct


            /// <summary>
            /// Shows the custom panel when a custom mode is checked, unless the point-to-point
            /// option is checked. This handler only ever shows the panel and never hides it.
            /// </summary>
            private void OnCustomModeChecked(object s, RoutedEventArgs e)
            {
                // The null checks keep the handler from failing if Checked fires before either
                // control is assigned. GetValueOrDefault treats an indeterminate (null) IsChecked
                // as unchecked.
                if (_customPanel != null &&
                    (_radioPtPt == null || !_radioPtPt.IsChecked.GetValueOrDefault()))
                    _customPanel.Visibility = Visibility.Visible;
            }
        }
    }
}
