/*
 * Builds the WPF controls for the palette's leader page and its position and create rows, and
 * turns their clicks into calls on the palette's other methods. Each builder returns a finished
 * element and stores the controls that are read later in fields such as _tbLdrOffset, _tbLdrAngle,
 * _tbPosVertOff and _btnPosStartMode, so the builders must run before any click handler that reads
 * those fields. Text boxes start from DrabebexUserSettings strings, and direction toggles invert a
 * bool field and relabel their button through ApplyDirBtnStyle. The two apply handlers parse their
 * box, save the value to settings, copy it onto _handler and then call Fire with a command name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DRABEBEX
{
    public partial class LeaderToolsPalette : Window
    {
        /// <summary>
        /// Returns a 30-high "Create" button that calls DoCreate, wrapped as the only child of an
        /// otherwise bare Border.
        /// </summary>
        private Border CreateBtn()
        {
            var btn = new Button
            {
                Content = "Create",
                Height = 30, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Background = C_BTN_HO,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 6, 0, 0),
                Template = Util.MakeDarkButtonTemplate(C_BTN_HO, Brushes.White, C_BTN_PR, Util.Rgb(0, 130, 240))
            };
            btn.Click += (s, e) => DoCreate();
            var b = new Border();
            b.Child = btn;
            return b;
        }

               /// <summary>
               /// Lays out a three-column row: a label in the star column, a 75-wide offset box and
               /// a 60-wide Top/Bottom toggle. The toggle is always seeded with "Top", whatever
               /// _posVertDirTop holds at build time. Each click inverts the field and relabels
               /// from its new value, so one click from true gives false and "Bottom". The
               /// direction is not written back to settings here.
               /// </summary>
               private Grid PosVertOffsetRow()
        {
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(75) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            g.Children.Add(Lbl("Vertical Offset"));

            // The box starts from the "Pos_VertOffset" setting string, and this method never
            // writes that key back.
            _tbPosVertOff = InputBox(DrabebexUserSettings.GetString("Pos_VertOffset"));
            Grid.SetColumn(_tbPosVertOff, 1); g.Children.Add(_tbPosVertOff);

            _btnPosVertDir = DirToggleBtn("Top");
            _btnPosVertDir.Click += (s, e) =>
            {
                _posVertDirTop = !_posVertDirTop;
                ApplyDirBtnStyle(_btnPosVertDir, _posVertDirTop ? "Top" : "Bottom",
                    true);
            };
            ApplyDirBtnStyle(_btnPosVertDir, "Top", true); // seed default
            Grid.SetColumn(_btnPosVertDir, 2); g.Children.Add(_btnPosVertDir);

            return g;
        }

        /// <summary>
        /// Same three-column layout as the vertical row, with a Right/Left toggle on
        /// _posHorizDirRight that is seeded as "Right". Clicking it inverts the field and relabels
        /// from it.
        /// </summary>
        private Grid PosHorizOffsetRow()
        {
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(75) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            g.Children.Add(Lbl("Horizontal Offset"));

            _tbPosHorizOff = InputBox(DrabebexUserSettings.GetString("Pos_HorizOffset"));
            Grid.SetColumn(_tbPosHorizOff, 1); g.Children.Add(_tbPosHorizOff);

            _btnPosHorizDir = DirToggleBtn("Right");
            _btnPosHorizDir.Click += (s, e) =>
            {
                _posHorizDirRight = !_posHorizDirRight;
                ApplyDirBtnStyle(_btnPosHorizDir, _posHorizDirRight ? "Right" : "Left",
                    true);
            };
            ApplyDirBtnStyle(_btnPosHorizDir, "Right", true); // seed default
            Grid.SetColumn(_btnPosHorizDir, 2); g.Children.Add(_btnPosHorizDir);

            return g;
        }

        /// <summary>
        /// Builds the start-position row. The right-aligned panel holds the mode toggle, a ▶ button
        /// that calls DoPosAcquireStart, and a status label.
        /// </summary>
        private Grid PosStartPositionRow()
        {
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(Lbl("Start Position"));

            var right = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Grid.SetColumn(right, 1);

            _btnPosStartMode = DirToggleBtn("Pick Point");
            // NaN is WPF's Auto width, so the button sizes to fit the longer "Existing Tag" text
            // plus the padding below.
            _btnPosStartMode.Width   = double.NaN;
            _btnPosStartMode.Padding = new Thickness(6, 0, 6, 0);
            ApplyDirBtnStyle(_btnPosStartMode, "Pick Point", true); // seed default
            // The handler reads _posPickLabel only when clicked, so it can be attached before that
            // field is created further down.
            _btnPosStartMode.Click += (s, e) =>
            {
                _posStartModePickPoint = !_posStartModePickPoint;
                // Switching mode throws away any acquired start point and zeroes _posCounter. A
                // point taken in one mode is therefore never reused in the other.
                _posPickPoint  = null; _posCounter = 0;
                _posPickLabel.Text = "—";
                _posPickLabel.Foreground = C_SUB;
                ApplyDirBtnStyle(_btnPosStartMode, _posStartModePickPoint ? "Pick Point" : "Existing Tag",
                    true);
            };
            right.Children.Add(_btnPosStartMode);

            var pickBtn = SmallBtn("▶");
            pickBtn.Margin = new Thickness(4, 0, 0, 0);
            pickBtn.Click += (s, e) => DoPosAcquireStart();
            right.Children.Add(pickBtn);

            // The dash is the empty-state text, the same one the mode toggle restores. MinWidth
            // stops the row from shrinking when it is shown.
            _posPickLabel = new TextBlock { Text = "—", FontSize = 10, Foreground = C_SUB,
                                             VerticalAlignment = System.Windows.VerticalAlignment.Center,
                                             Margin = new Thickness(5, 0, 0, 0), MinWidth = 28 };
            right.Children.Add(_posPickLabel);
            g.Children.Add(right);
            return g;
        }

        /// <summary>
        /// Same shape as CreateBtn, but uses C_TEXT as the foreground and calls DoPosition.
        /// </summary>
        private Border PositionBtn()
        {
            var btn = new Button
            {
                Content = "Position", Height = 30, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = C_TEXT, Background = C_BTN_HO, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 6, 0, 0),
                Template = Util.MakeDarkButtonTemplate(C_BTN_HO, C_TEXT, C_BTN_PR, C_BTN_HO)
            };
            btn.Click += (s, e) => DoPosition();
            var b = new Border();
            b.Child = btn;
            return b;
        }

        /// <summary>
        /// Two-column row with a star label column and a fixed 145-wide value column.
        /// </summary>
        private Grid TwoColGrid()
        {
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });
            return g;
        }

        /// <summary>
        /// Builds a 10pt label, centred vertically so it lines up with 22-high inputs in the same
        /// row.
        /// </summary>
        private TextBlock Lbl(string text) => new TextBlock
        {
            Text = text, FontSize = 10, Foreground = C_TEXT,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        /// <summary>
        /// The def argument becomes the initial text. Each box is fixed at 70 wide and left-aligned
        /// inside its column.
        /// </summary>
        private TextBox InputBox(string def) => new TextBox
        {
            Text = def, Width = 70, Height = 22, FontSize = 11,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER,
            BorderThickness = new Thickness(1), Padding = new Thickness(3, 1, 3, 1),
            CaretBrush = Brushes.White
        };

        /// <summary>
        /// Compact 22-high button, here used for the ▶ acquire button.
        /// </summary>
        private Button SmallBtn(string label) => new Button
        {
            Content = label, Height = 22, FontSize = 10,
            Background = C_BTN, Foreground = C_TEXT, BorderThickness = new Thickness(1),
            BorderBrush = C_BORDER, Cursor = Cursors.Hand, Padding = new Thickness(6, 0, 6, 0)
        };

        // ── Leader page layout ───────────────────────────────────────────────
        private StackPanel BuildLeaderPage()
        {
            // Stacks six Btn entries, each with a tooltip string, then the Offset Elbow and Angle
            // Leader sections, with a Sep between every pair. The order of these Add calls is the
            // top-to-bottom order on the page.
            var page = new StackPanel { Margin = new Thickness(8, 6, 8, 8) };
            page.Children.Add(Btn("⇔   Align Leader Heads",    "AlignHeads",
                "Align head positions to a picked reference element"));
            page.Children.Add(Sep());
            page.Children.Add(Btn("↔   Reverse Justification","ReverseJust",
                "Flip tag heads Left ↔ Right"));
            page.Children.Add(Sep());
            page.Children.Add(Btn("⊞   Mirror In Place",        "Mirror",
                "Mirror annotation about its own head position"));
            page.Children.Add(Sep());
            page.Children.Add(Btn("◁   Change Arrow Type",      "ArrowType",
                "Pick arrowhead style for selected leaders"));
            page.Children.Add(Sep());
            page.Children.Add(Btn("—   Leader Horizontal",         "LeaderH",
                "Make leader a straight horizontal line"));
            page.Children.Add(Sep());
            page.Children.Add(Btn("|   Leader Vertical",           "LeaderV",
                "Make leader an L-shape vertical line"));
            page.Children.Add(Sep());
            page.Children.Add(BuildOffsetElbowSection());
            page.Children.Add(Sep());
            page.Children.Add(BuildAngleLeaderSection());
            return page;
        }

        // ── Offset Elbow controls ────────────────────────────────────────────
        private Border BuildOffsetElbowSection()
        {
            // Rounded C_SECT panel holding the offset row, the direction toggle and the Offset
            // button.
            var sect = new Border {
                Background = C_SECT, CornerRadius = new CornerRadius(5),
                Padding = new Thickness(10, 8, 10, 10), Margin = new Thickness(0, 2, 0, 2)
            };
            var sp = new StackPanel();
            sp.Children.Add(SectLabel("Offset Elbow"));

            // Value row: [Horizontal Offset label] [value box] [mm label]
            var valRow = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            valRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            valRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            valRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            valRow.Children.Add(new TextBlock { Text = "Horizontal Offset:", FontSize = 10,
                Foreground = C_TEXT, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // Starts from the "Ldr_HorizOffset" setting. DoOffsetElbow writes that key back after
            // a valid apply, so the last accepted value reappears the next time the page is built.
            _tbLdrOffset = InputBox(DrabebexUserSettings.GetString("Ldr_HorizOffset"));
            Grid.SetColumn(_tbLdrOffset, 1); valRow.Children.Add(_tbLdrOffset);
            var posUnit = new TextBlock { Text = " mm", FontSize = 10, Foreground = C_SUB,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0) };
            Grid.SetColumn(posUnit, 2); valRow.Children.Add(posUnit);
            sp.Children.Add(valRow);

            // A stored "1" selects Left. Any other string, including an empty or missing value,
            // selects Right.
            _ldrDirRight = DrabebexUserSettings.GetString("Ldr_Dir") != "1"; // 0=Right, 1=Left; default Right
            _btnLdrOffsetDir = DirToggleBtn(_ldrDirRight ? "Right →" : "← Left");
            // Unlike the position toggles, this one is seeded from the loaded field, so the label
            // matches the saved direction.
            ApplyDirBtnStyle(_btnLdrOffsetDir, _ldrDirRight ? "Right →" : "← Left", true);
            _btnLdrOffsetDir.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _btnLdrOffsetDir.Width  = 70;
            _btnLdrOffsetDir.Margin = new Thickness(0, 3, 0, 4);
            // Explicit width and left alignment keep the toggle from stretching across the
            // StackPanel.
            _btnLdrOffsetDir.Click += (s, e) =>
            {
                _ldrDirRight = !_ldrDirRight;
                // Saves the direction as soon as it is clicked, with 0 for Right and 1 for Left,
                // so it persists even if Offset is never pressed.
                DrabebexUserSettings.Set("Ldr_Dir", _ldrDirRight ? 0.0 : 1.0);
                ApplyDirBtnStyle(_btnLdrOffsetDir, _ldrDirRight ? "Right →" : "← Left", true);
            };
            sp.Children.Add(_btnLdrOffsetDir);

            // Apply button
            var applyBtn = new Button
            {
                Content = "Offset", Height = 28, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Background = C_BTN_HO, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 4, 0, 0),
                Template = Util.MakeDarkButtonTemplate(C_BTN_HO, Brushes.White, C_BTN_PR,
                    Util.Rgb(0, 130, 240))
            };
            // All validation and the handoff to _handler happen in DoOffsetElbow, not here.
            applyBtn.Click += (s, e) => DoOffsetElbow();
            sp.Children.Add(applyBtn);

            sect.Child = sp;
            return sect;
        }

        // ── Angle Leader controls ────────────────────────────────────────────
        private Border BuildAngleLeaderSection()
        {
            // Same panel styling as the Offset Elbow section, with a single angle row and an apply
            // button.
            var sect = new Border {
                Background = C_SECT, CornerRadius = new CornerRadius(5),
                Padding = new Thickness(10, 8, 10, 10), Margin = new Thickness(0, 2, 0, 2)
            };
            var sp = new StackPanel();
            sp.Children.Add(SectLabel("Angle Leader"));

            var g = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(new TextBlock { Text = "Angle:", FontSize = 10, Foreground = C_TEXT,
                VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // Starts from the "Ldr_LeaderAngle" setting, which DoAngleLeader overwrites on every
            // successful parse.
            _tbLdrAngle = InputBox(DrabebexUserSettings.GetString("Ldr_LeaderAngle"));
            Grid.SetColumn(_tbLdrAngle, 1); g.Children.Add(_tbLdrAngle);
            var unit = new TextBlock { Text = " °", FontSize = 10, Foreground = C_SUB,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0) };
            Grid.SetColumn(unit, 2); g.Children.Add(unit);
            sp.Children.Add(g);

            var applyBtn = new Button
            {
                Content = "Angle", Height = 28, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Background = C_BTN_HO, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 4, 0, 0),
                Template = Util.MakeDarkButtonTemplate(C_BTN_HO, Brushes.White, C_BTN_PR,
                    Util.Rgb(0, 130, 240))
            };
            applyBtn.Click += (s, e) => DoAngleLeader();
            sp.Children.Add(applyBtn);

            sect.Child = sp;
            return sect;
        }

        /// <summary>
        /// Rejects text that does not parse and any value of zero or below, showing a task message
        /// and leaving settings and _handler untouched. For example, "12.5" with Right selected
        /// saves 12.5 and sets LdrOffsetHorizMm to 12.5 and LdrOffsetDirection to 0. Entering "0"
        /// or "-3" stops at the message.
        /// </summary>
        private void DoOffsetElbow()
        {
            if (!double.TryParse(_tbLdrOffset.Text, out double valMm) || valMm <= 0)
            {
                DrabebexMsg.Task("Offset Elbow", "Please enter a valid positive offset value (mm).");
                return;
            }
            // The setting is written before Fire, so the value is saved even if the command that
            // follows fails.
            DrabebexUserSettings.Set("Ldr_HorizOffset", valMm);
            _handler.LdrOffsetHorizMm    = valMm;
            // The handler's properties are set before Fire so the values are already in place when
            // the "OffsetElbow" command runs.
            _handler.LdrOffsetDirection  = _ldrDirRight ? 0 : 1;  // 0=Right, 1=Left
            Fire("OffsetElbow");
        }

        /// <summary>
        /// Only checks that the text parses as a double, with no range limit. Entries such as
        /// "-45", "0" or "400" are all saved and passed through as they are.
        /// </summary>
        private void DoAngleLeader()
        {
            if (!double.TryParse(_tbLdrAngle.Text, out double valDeg))
            {
                DrabebexMsg.Task("Angle Leader", "Please enter a valid angle value (degrees).");
                return;
            }
            DrabebexUserSettings.Set("Ldr_LeaderAngle", valDeg);
            // Sets LdrAngleDeg before Fire("AngleLeader") for the same reason the offset handler
            // sets its values first.
            _handler.LdrAngleDeg = valDeg;
            Fire("AngleLeader");
        }
    }
}
