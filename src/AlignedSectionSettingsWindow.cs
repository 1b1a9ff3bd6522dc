/*
 * Shows a modal dark-themed WPF dialog, built entirely in code, that collects a section's name,
 * offset, range and flip setting. The constructor builds the controls and pre-fills them: the
 * offset comes from a small preference file, and the range is converted from internal feet back
 * into project units. The CREATE SECTION handler validates every field in order and converts the
 * numbers into internal feet with the caller's toFeet multiplier. It then saves the typed offset
 * and sets the public properties before closing with DialogResult true. If any check fails, the
 * dialog stays open and the properties keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DRABEBEX
{
    /// <summary>
    /// The public properties are written only by the CREATE SECTION handler, after all validation
    /// passes. After a cancel, they remain 0, null and false.
    /// </summary>
    internal class AlignedSectionSettingsWindow : Window
    {
        /// <summary>
        /// Typed offset multiplied by toFeet. For example, 2 typed with toFeet 0.5 is stored as 1.
        /// </summary>
        public double OffsetInternal { get; private set; }
        public string SectionName { get; private set; }
        public double RangeInternal { get; private set; }     // entered in project units, stored in internal feet (0 = Auto)
        public bool Flip { get; private set; }
        private readonly CheckBox _chkFlip;
        private readonly TextBox _tb;
        private readonly TextBox _tbName;
        private readonly TextBox _tbRange;
        /// <summary>
        /// Multiplier from project units to internal feet. It multiplies typed values on OK and
        /// divides defaultRange when pre-filling the Range box.
        /// </summary>
        private readonly double _toFeet;

        // Flat button template: square corners, accent fill, white text (avoids the native XP/Luna
        // look), with a lighter fill on mouse-over and a darker fill while the button is held down.
        private static ControlTemplate FlatBtnTemplate(Brush hover, Brush press, Brush hoverFg)
        {
            var bd = new FrameworkElementFactory(typeof(Border), "bd");
            // Binding the Border's fill to the button's Background lets each button pass its own
            // resting colour through the shared template.
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The ContentPresenter has no padding of its own, so the button's Padding becomes the
            // presenter's margin.
            cp.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            bd.AppendChild(cp);
            var t = new ControlTemplate(typeof(Button)) { VisualTree = bd };
            // The setters target the Border by its factory name "bd". Pressed is added after
            // hover, so while both are true the later trigger's fill wins.
            var hot = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hot.Setters.Add(new Setter(Border.BackgroundProperty, hover, "bd"));
            hot.Setters.Add(new Setter(Control.ForegroundProperty, hoverFg));
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Border.BackgroundProperty, press, "bd"));
            pressed.Setters.Add(new Setter(Control.ForegroundProperty, hoverFg));
            // When the button is disabled, the whole template is faded, whatever its colours.
            var dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            dis.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            t.Triggers.Add(hot);
            t.Triggers.Add(pressed);
            t.Triggers.Add(dis);
            return t;
        }

        // Small preference file in the user's application data folder that holds the remembered
        // Section Offset.
        private static string OffsetPrefsPath()
        {
            // The file sits in a per-user DRABEBEX subfolder of the application data folder, so
            // each user has their own remembered offset.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DRABEBEX", "section_offset.prefs");
        }

        // Returns the last-used offset value (as text), or "0" if unavailable / unusable / saved
        // in a different unit than the current document.
        private static string LoadSavedOffset(string unitLabel)
        {
            try
            {
                string path = OffsetPrefsPath();
                if (!File.Exists(path)) return "0";
                // The expected content is "value|unit", for example "-1.25|mm". The text is
                // trimmed first, so a trailing newline does not spoil the match.
                string[] parts = File.ReadAllText(path).Trim().Split('|');
                double v;
                // The value is reused only if the file has exactly two parts and was saved under
                // the current unit label. The value must also be a finite invariant-culture
                // number. The original text is returned, not a reformatted one.
                if (parts.Length == 2
                    && parts[1] == unitLabel
                    && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    && !double.IsNaN(v) && !double.IsInfinity(v))
                    return parts[0];
            }
            catch { }
            // A missing file, a mismatch, or any read or parse exception all lead to "0".
            return "0";
        }

        private static void SaveOffset(double value, string unitLabel)
        {
            try
            {
                string path = OffsetPrefsPath();
                // The folder may not exist on the first save. CreateDirectory creates it, and does
                // nothing if it is already there.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The value keeps up to six decimals with a dot separator, for example 1.5 in "ft"
                // becomes "1.5|ft". This matches the invariant parse in LoadSavedOffset. Write
                // errors are swallowed, so they never block creating the section.
                File.WriteAllText(path, value.ToString("0.######", CultureInfo.InvariantCulture) + "|" + unitLabel);
            }
            catch { }
        }

        /// <summary>defaultRange: pre-filled Range box value in internal feet (0 = Auto).
        /// existingNames: case-insensitive set of names already in the document — used to reject
        /// a duplicate name before the view is created.</summary>
        public AlignedSectionSettingsWindow(string sourceViewName, string unitLabel, double toFeet,
                                            string defaultName, ICollection<string> existingNames,
                                            double defaultRange = 0, double lineAngleDeg = double.NaN)
        {
            _toFeet = toFeet;
            var bgDark = Util.Rgb(24, 24, 24);
            var fg = Util.Rgb(220, 220, 220);
            var labelDim = Util.Rgb(130, 130, 130);
            var accent = Util.Rgb(0, 120, 215);

            Title = "DRABEBEX - Section";
            Width = 300;
            // The width is fixed and the height follows the stacked content. This keeps room for
            // the optional Line Angle rows.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The window stays above other windows while it is open.
            Topmost = true;
            Background = bgDark;

            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(new TextBlock
            {
                Text = "SECTION", FontSize = 14, FontWeight = FontWeights.Bold,
                FontStyle = FontStyles.Italic, Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 10)
            });

            panel.Children.Add(new TextBlock
            {
                Text = "Section Name:", FontSize = 11, Foreground = labelDim,
                Margin = new Thickness(0, 0, 0, 3)
            });
            _tbName = new TextBox
            {
                Text = defaultName ?? "",
                Height = 24, FontSize = 12, Padding = new Thickness(4, 2, 4, 2),
                Background = Util.Rgb(45, 45, 45), Foreground = fg,
                CaretBrush = Brushes.White, BorderBrush = Util.Rgb(60, 60, 60),
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(_tbName);

            panel.Children.Add(new TextBlock
            {
                Text = "Section Offset  ( + behind the line  /  − in front ):", FontSize = 11, Foreground = labelDim,
                Margin = new Thickness(0, 0, 0, 3)
            });

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // The offset box always starts with text that parses: either a saved value from the
            // same unit, or "0".
            _tb = new TextBox
            {
                Text = LoadSavedOffset(unitLabel), // last offset you typed, if it was saved in this unit
                Width = 110, Height = 24,
                FontSize = 12, Padding = new Thickness(4, 2, 4, 2),
                Background = Util.Rgb(45, 45, 45), Foreground = fg,
                CaretBrush = Brushes.White, BorderBrush = Util.Rgb(60, 60, 60),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            row.Children.Add(_tb);
            row.Children.Add(new TextBlock
            {
                Text = unitLabel, FontSize = 12, Foreground = fg,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            });
            panel.Children.Add(row);

            panel.Children.Add(new TextBlock
            {
                Text = "Range (distance from the line, blank = Auto):", FontSize = 11, Foreground = labelDim,
                Margin = new Thickness(0, 0, 0, 3)
            });
            var rangeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            _tbRange = new TextBox
            {
                Text = defaultRange > 1e-9 ? (defaultRange / toFeet).ToString("0.###", CultureInfo.InvariantCulture) : "Auto",
                Width = 110, Height = 24,
                FontSize = 12, Padding = new Thickness(4, 2, 4, 2),
                Background = Util.Rgb(45, 45, 45), Foreground = fg,
                CaretBrush = Brushes.White, BorderBrush = Util.Rgb(60, 60, 60),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Focusing the "Auto" default selects it, so typing replaces it without deleting the
            // placeholder first. Anything already typed is left alone.
            _tbRange.GotKeyboardFocus += (s, e) =>
            {
                // The check ignores case, matching the "auto" test in the OK handler.
                if (string.Equals(_tbRange.Text, "Auto", StringComparison.OrdinalIgnoreCase))
                    _tbRange.SelectAll();
            };
            rangeRow.Children.Add(_tbRange);
            rangeRow.Children.Add(new TextBlock
            {
                Text = unitLabel, FontSize = 12, Foreground = fg,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            });
            panel.Children.Add(rangeRow);

            _chkFlip = new CheckBox
            {
                Content = "Flip direction",
                Foreground = fg,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(_chkFlip);

            panel.Children.Add(new TextBlock
            {
                Text = "Source View:", FontSize = 11, Foreground = labelDim,
                Margin = new Thickness(0, 0, 0, 2)
            });
            panel.Children.Add(new TextBlock
            {
                Text = sourceViewName, FontSize = 12, Foreground = fg,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // A NaN angle means no angle was supplied, and the Line Angle rows are left out.
            if (!double.IsNaN(lineAngleDeg))
            {
                // Classify the same way the tool's own snapping does, so a note reliably appears
                // whenever the detected angle will actually be treated as a known grid angle.
                bool isKnown = SectionAngleSnap.IsKnown(lineAngleDeg);
                panel.Children.Add(new TextBlock
                {
                    Text = "Line Angle:", FontSize = 11, Foreground = labelDim,
                    Margin = new Thickness(0, 0, 0, 2)
                });
                // The ✔ suffix and the green colour appear only when SectionAngleSnap.IsKnown
                // accepts the angle.
                panel.Children.Add(new TextBlock
                {
                    Text = SectionAngleSnap.Fmt(lineAngleDeg) + (isKnown ? "   ✔ known angle" : ""),
                    FontSize = 12, Foreground = isKnown ? Util.Rgb(60, 220, 120) : fg,
                    Margin = new Thickness(0, 0, 0, 10)
                });
            }

            panel.Children.Add(new TextBlock
            {
                Text = "Alignment:", FontSize = 11, Foreground = labelDim,
                Margin = new Thickness(0, 0, 0, 2)
            });
            panel.Children.Add(new TextBlock
            {
                Text = "Two points + direction", FontSize = 12, Foreground = fg,
                Margin = new Thickness(0, 0, 0, 14)
            });

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var ok = new Button
            {
                Content = "CREATE SECTION", Height = 28, Padding = new Thickness(12, 0, 12, 0), FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, Background = accent,
                BorderThickness = new Thickness(0),
                IsDefault = true, Margin = new Thickness(0, 0, 8, 0)
            };
            ok.Template = FlatBtnTemplate(Util.Rgb(30, 144, 255), Util.Rgb(0, 90, 160), Brushes.White);
            var cancel = new Button
            {
                Content = "CANCEL", Height = 28, Padding = new Thickness(12, 0, 12, 0), FontSize = 11,
                Foreground = fg, Background = Util.Rgb(55, 55, 55),
                BorderThickness = new Thickness(0),
                IsCancel = true
            };
            cancel.Template = FlatBtnTemplate(Util.Rgb(80, 80, 80), Util.Rgb(40, 40, 40), Brushes.White);
            // The checks run in order: name, offset, then range. Each failure shows a message and
            // returns before any property is set, so a later field is not checked until the
            // earlier ones pass.
            ok.Click += (s, e) =>
            {
                string nm = (_tbName.Text ?? "").Trim();
                if (nm.Length == 0) { DrabebexMsg.Task("DRABEBEX - Section", "Enter a name for the section."); return; }
                // The trimmed name is tested against this fixed set of characters. Any one of them
                // rejects it.
                if (nm.IndexOfAny(new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' }) >= 0)
                {
                    DrabebexMsg.Task("DRABEBEX - Section", "The name cannot contain any of these characters:  \\ : { } [ ] | ; < > ? ` ~");
                    return;
                }
                // A null collection skips the check. Otherwise every entry is compared ignoring
                // case, whatever comparer the collection itself uses, so "Sec 1" matches "SEC 1".
                if (existingNames != null && existingNames.Any(x => string.Equals(x, nm, StringComparison.OrdinalIgnoreCase)))
                {
                    DrabebexMsg.Task("DRABEBEX - Section", "A view named \"" + nm + "\" already exists. Choose another name.");
                    return;
                }
                double v;
                // Commas become dots, so "1,5" and "1.5" both give 1.5. The NaN and infinity tests
                // are needed because the invariant culture parses words such as "NaN"
                // successfully.
                if (!double.TryParse((_tb.Text ?? "").Trim().Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    || double.IsNaN(v) || double.IsInfinity(v))
                {
                    DrabebexMsg.Task("DRABEBEX - Section", "Section Offset must be a number (positive or negative).");
                    return;
                }
                double rng = 0;     // blank or "Auto" -> 0 -> caller computes automatically
                string rngTxt = (_tbRange.Text ?? "").Trim().Replace(',', '.');
                // Blank text or "auto" in any case keeps rng at 0. Any other text must be a
                // positive number, so 0 always means Auto.
                if (rngTxt.Length > 0 && !string.Equals(rngTxt, "auto", StringComparison.OrdinalIgnoreCase))
                {
                    double rngValue;
                    if (!double.TryParse(rngTxt, NumberStyles.Float, CultureInfo.InvariantCulture, out rngValue)
                        || double.IsNaN(rngValue) || double.IsInfinity(rngValue) || rngValue <= 0)
                    {
                        DrabebexMsg.Task("DRABEBEX - Section", "Range must be a number greater than 0 (or leave it as Auto).");
                        return;
                    }
                    // The range is converted like the offset. For example, 4 with toFeet 0.5 gives
                    // 2 internal feet.
                    rng = rngValue * _toFeet;
                }
                // The properties are written only here, after every check has passed.
                SectionName = nm;
                OffsetInternal = v * _toFeet;
                // The raw typed value is saved, not the feet value, together with the unit label.
                // The next dialog in the same unit then shows exactly what was typed.
                SaveOffset(v, unitLabel);
                RangeInternal = rng;
                // IsChecked is a nullable bool, so comparing with true turns an unset state into
                // false.
                Flip = _chkFlip.IsChecked == true;
                // Setting DialogResult closes a window shown with ShowDialog and makes ShowDialog
                // return this value.
                DialogResult = true;
            };
            cancel.Click += (s, e) => { DialogResult = false; };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            Content = Util.WrapWithLogo(panel, true);
            // Focus is set on Loaded, once the controls exist in the window. The default name is
            // selected so typing replaces it.
            Loaded += (s, e) => { _tbName.Focus(); _tbName.SelectAll(); };
        }
    }
}
