/*
 * Builds a dark-themed window of input cards for editing conduits, and hands each requested action
 * to outside code. It does no editing itself. Every button click first checks its own boxes, then
 * copies the parsed values into public fields, sets Mode to a fixed string, disables all six
 * action buttons and raises RunRequested. The handler then reads Mode and the fields, and reports
 * back through SetSel, SetStatus, SetErr and SetLevel. Nothing here re-enables the buttons, so the
 * handler must call SetBusy(false) when a run finishes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRABEBEX
{
    /// <summary>DRABEBEX EDIT CONDUIT window. Pick a conduit, then change its Diameter / Bottom, move it to another level,
    /// or go OVER / UNDER another conduit / equipment to clear it by a given space. Stays open between edits.</summary>
    public class EditConduitWindow : Window
    {
        /// <summary>
        /// Raised with no arguments once Mode and the matching fields are set; when nothing is
        /// subscribed, a click only disables the buttons.
        /// </summary>
        public Action RunRequested;
        /// <summary>
        /// Set by each click to one of "select", "selection", "apply", "dipx", "dipe" or "step", so
        /// the handler can tell which action was asked for.
        /// </summary>
        public string Mode = "";
        /// <summary>
        /// Nothing in this window adds to this list; Apply refuses to run while it is empty.
        /// </summary>
        public List<Autodesk.Revit.DB.ElementId> Sel = new List<Autodesk.Revit.DB.ElementId>();
        /// <summary>
        /// DoD and DoB are recomputed on every Apply click. DipOver copies the Over radio button on
        /// both dip clicks.
        /// </summary>
        public bool DoD, DoB, DipOver = true;
        /// <summary>
        /// The defaults ClearMm 50 and AngDeg 30 match the starting text of the Clear and Slope
        /// boxes, so the fields and boxes agree before any click.
        /// </summary>
        public double DMm, BMm, ClearMm = 50, AngDeg = 30, FlatMm = 600, SpotBottomMm;
        private TextBlock _lblSel, _lblErr, _lblInfo;
        private TextBox _tbD, _tbB, _tbAng, _tbClear, _tbFlat, _tbSpotB;
        private RadioButton _rbOver, _rbUnder;
        private UIElement[] _runBtns;
        /// <summary>
        /// NaN means "unknown or mixed across the selection"; Apply then treats any number typed in
        /// that box as a change.
        /// </summary>
        private double _initD = double.NaN, _initB = double.NaN;
        private static readonly System.Windows.Media.SolidColorBrush CapB = Util.Rgb(175, 175, 175);
        private void RequestRun(string m) { Mode = m; SetErr(""); SetStatus(""); SetBusy(true); if (RunRequested != null) RunRequested(); }
        private bool CheckAngle() { double d; if (!TryNum(_tbAng.Text, out d) || d < 5 || d > 90) { SetErr("Slope: a number of degrees between 5 and 90."); return false; } AngDeg = d; return true; }
        /// <summary>
        /// Null-safe because _runBtns is only built at the end of the constructor.
        /// </summary>
        public void SetBusy(bool busy) { if (_runBtns != null) foreach (UIElement c in _runBtns) c.IsEnabled = !busy; }
        /// <summary>
        /// An empty or null text collapses the label, so an empty message leaves no gap in the
        /// stack.
        /// </summary>
        public void SetStatus(string t) { if (_lblInfo != null) { _lblInfo.Text = t ?? ""; _lblInfo.Visibility = string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible; } }
        public void SetErr(string t) { if (_lblErr != null) { _lblErr.Text = t ?? ""; _lblErr.Visibility = string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible; } }
        /// <summary>
        /// Gives both bottom boxes the same tooltip, naming the level that their millimetre values
        /// are measured from.
        /// </summary>
        public void SetLevel(string name) { string tip = "mm above level \"" + name + "\""; if (_tbB != null) _tbB.ToolTip = tip; if (_tbSpotB != null) _tbSpotB.ToolTip = tip; }

        /// <summary>
        /// Called after a pick to show the selection text and its current size. A mixed flag blanks
        /// that box and stores NaN as its baseline, so Apply compares typed values against the
        /// selection as it is now.
        /// </summary>
        public void SetSel(string info, double d, double b, bool mixedD = false, bool mixedB = false)
        {
            _lblSel.Text = info ?? "";
            _initD = mixedD ? double.NaN : d;
            _initB = mixedB ? double.NaN : b;
            // When the stored value is NaN the box is cleared, so an untouched box requests nothing.
            _tbD.Text = double.IsNaN(_initD) ? "" : d.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            _tbB.Text = double.IsNaN(_initB) ? "" : b.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            // The spot box is filled only while it is empty, so a value the user typed there
            // survives later picks. It takes b even when mixedB is set.
            if (!double.IsNaN(b) && string.IsNullOrEmpty(_tbSpotB.Text)) _tbSpotB.Text = b.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            SetErr("");
        }
        /// <summary>
        /// Accepts a comma or a dot as the decimal sign, so "12,5" and "12.5" both give 12.5. A
        /// number with thousands separators such as "1,234.5" becomes "1.234.5" and fails.
        /// </summary>
        private static bool TryNum(string t, out double v) { return double.TryParse((t ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v); }
        private static TextBox Box(string text)
        {
            return new TextBox
            {
                Height = 26, FontSize = 12,
                Text = text,
                Background = SpTheme.CARD, Foreground = SpTheme.TEXT,
                BorderBrush = SpTheme.BORDER,
                CaretBrush = SpTheme.TEXT,                 // dark text cursor would vanish on the dark card
                Padding = new Thickness(6, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }
        // The label above a box. TextWrapping so a longer caption wraps to the width of its box.
        private static TextBlock Cap(string t)
        {
            return new TextBlock
            {
                Text = t, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = CapB,
                Margin = new Thickness(0, 0, 0, 3), TextWrapping = TextWrapping.Wrap
            };
        }

        public EditConduitWindow()
        {
            Title = "DRABEBEX — Edit Conduit";
            Width = 340; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.CanResize;
            // Caps the height at the work area minus 20, but never below 300. With SizeToContent
            // on height and the ScrollViewer, tall content scrolls instead of running off screen.
            MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 20); MinWidth = 320;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Places the window 360 px in from the right edge of the work area, 60 px down.
            // Math.Max pins it to the left edge when the work area is narrower than 360.
            Left = SystemParameters.WorkArea.Left + Math.Max(0, SystemParameters.WorkArea.Width - 360);
            Top = SystemParameters.WorkArea.Top + 60;
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            Background = SpTheme.BG; Foreground = SpTheme.TEXT; FontFamily = new FontFamily("Segoe UI"); FontSize = 12;
            var root = new StackPanel { Margin = new Thickness(12, 8, 12, 12) };
            root.Children.Add(CtUi.Header("Edit conduit", null));
            System.Func<string, TextBlock> kLbl = txt => new TextBlock
            {
                Text = txt, FontSize = 11, Foreground = SpTheme.SUB,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0)
            };
            // Two-column row: the left content stretches and the button keeps its own width on the
            // right, so each card's action button lines up at the right edge.
            System.Func<UIElement, Button, Grid> kRow = (kLeft, kBtn) =>
            {
                var r = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(kLeft, 0); Grid.SetColumn(kBtn, 1);
                kBtn.VerticalAlignment = VerticalAlignment.Center;
                r.Children.Add(kLeft); r.Children.Add(kBtn);
                return r;
            };

            // STEP 1. Get the part of the conduit. One button: click / drag a rectangle / use what is selected.
            var bPick = SpTheme.MakeButton("Select part", SpTheme.ACCENT, 0);
            bPick.ToolTip = "Click conduits / fittings or drag a rectangle in the view, then press Finish.";
            var bUse = SpTheme.MakeButton("Use selection", SpTheme.CARD, 0);
            bUse.ToolTip = "Use the conduits / fittings that are already selected in Revit.";
            var sPick = new StackPanel();
            sPick.Children.Add(CtUi.Cap("PART OF THE CONDUIT", true));
            var rPick = new Grid { Margin = new Thickness(-3, 0, -3, 0) };
            rPick.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rPick.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(bPick, 0); Grid.SetColumn(bUse, 1);
            rPick.Children.Add(bPick); rPick.Children.Add(bUse);
            sPick.Children.Add(rPick);
            _lblSel = new TextBlock { Text = "Nothing selected yet.", FontSize = 11, Foreground = SpTheme.SUB, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2) };
            sPick.Children.Add(_lblSel);
            root.Children.Add(CtUi.Card(sPick));

            // STEP 2. Size: Diameter + Bottom (change one and the other stays).
            _tbD = Box(""); _tbB = Box(""); _tbAng = Box("30");
            _tbD.ToolTip = "mm"; _tbB.ToolTip = "mm above level";
            var card = new StackPanel();
            card.ToolTip = "The boxes show what the part has now. Change only the number you want; the other stays. "
                         + "BOTTOM = height of the bottom of the conduit above the level (the conduit goes up / down with the slope).";
            card.Children.Add(CtUi.Cap("SIZE (mm)", true));
            var g = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            System.Action<int, string, TextBox> kCell = (kc, kcap, ktb) =>
            {
                var kp = new StackPanel();
                kp.Children.Add(Cap(kcap)); kp.Children.Add(ktb);
                Grid.SetColumn(kp, kc);
                g.Children.Add(kp);
            };
            // Column 1 is the 6 px gap, so the Diameter and Bottom cells share the width evenly.
            kCell(0, "DIAMETER", _tbD); kCell(2, "BOTTOM", _tbB);
            card.Children.Add(g);
            var bApply = SpTheme.MakeButton("Apply", SpTheme.ACCENT, 96);
            bApply.ToolTip = "Applies the Diameter / Bottom you changed to the selected part of the conduit. Only the numbers that differ from the current ones are changed.";
            _tbAng.Width = 46; _tbAng.ToolTip = "Slope in degrees where the conduit goes up / down (default 30, 90 = vertical)";
            var pAng = new StackPanel { Orientation = Orientation.Horizontal };
            pAng.Children.Add(kLbl("Slope (°)")); pAng.Children.Add(_tbAng);
            card.Children.Add(kRow(pAng, bApply));
            root.Children.Add(CtUi.Card(card));

            // STEP 3. Bottom: move the conduit to another level.
            _tbSpotB = Box(""); _tbSpotB.Width = 70;
            _tbSpotB.ToolTip = "New bottom of the conduit (mm above the level)";
            _tbFlat = Box("");
            var bStep = SpTheme.MakeButton("Go to level", SpTheme.ACCENT, 96);
            bStep.ToolTip = "Click the conduit where the slope starts, on the side that must change level: that part goes to the new height and stays there.";
            var cS2 = new StackPanel();
            cS2.Children.Add(CtUi.Cap("MOVE TO ANOTHER LEVEL", true));
            var pS2 = new StackPanel { Orientation = Orientation.Horizontal };
            pS2.Children.Add(kLbl("Bottom (mm)")); pS2.Children.Add(_tbSpotB);
            cS2.Children.Add(kRow(pS2, bStep));
            root.Children.Add(CtUi.Card(cS2));

            // STEP 4. Over / Under + Clear space.
            _rbOver = CtUi.Pill(new RadioButton { Content = "Over", GroupName = "ecnd", IsChecked = true, ToolTip = "The conduit you click goes OVER the other conduit / equipment." });
            _rbUnder = CtUi.Pill(new RadioButton { Content = "Under", GroupName = "ecnd", ToolTip = "The conduit you click goes UNDER the other conduit / equipment." });
            _tbClear = Box("50"); _tbClear.Width = 46;
            _tbClear.ToolTip = "Free space between the two conduits (mm)";
            var bOne = SpTheme.MakeButton("Click conduit", SpTheme.ACCENT, 96);
            bOne.ToolTip = "Click the conduit that must move, near the crossing. The conduit it crosses and the length of the dip are found automatically.";
            var cO = new StackPanel();
            cO.Children.Add(CtUi.Cap("GO OVER / UNDER ANOTHER CONDUIT / EQUIPMENT", true));
            var pO2 = new WrapPanel();
            pO2.Children.Add(_rbOver); pO2.Children.Add(_rbUnder);
            var kSp = kLbl("Clear (mm)"); kSp.Margin = new Thickness(6, 0, 5, 0);
            pO2.Children.Add(kSp); pO2.Children.Add(_tbClear);
            cO.Children.Add(kRow(pO2, bOne));
            var bEquip = SpTheme.MakeButton("Conduit + equip.", SpTheme.ACCENT, 96);
            bEquip.ToolTip = "Click the conduit that must move, then click the EQUIPMENT (electrical / mechanical / speciality, also from a linked model) it must go over / under.";
            cO.Children.Add(kRow(kLbl("Click conduit, then equipment"), bEquip));
            root.Children.Add(CtUi.Card(cO));
            _lblInfo = new TextBlock { FontSize = 11, Foreground = Util.Rgb(130, 200, 140), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 4), Visibility = Visibility.Collapsed };
            _lblErr = new TextBlock { FontSize = 11, Foreground = Util.Rgb(235, 110, 110), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 4), Visibility = Visibility.Collapsed };
            root.Children.Add(_lblInfo); root.Children.Add(_lblErr);

            // Messages are cleared before the buttons are disabled and the event is raised, so old
            // errors never sit beside a new run.
            Action<string> go = m => { Mode = m; SetErr(""); SetStatus(""); SetBusy(true); if (RunRequested != null) RunRequested(); };
            // The range 5–90 is inclusive. AngDeg is written only when the value is valid, so a
            // failed check leaves the previous slope in place.
            Func<bool> angOk = () => { double a; if (!TryNum(_tbAng.Text, out a) || a < 5 || a > 90) { SetErr("Slope: a number of degrees between 5 and 90."); return false; } AngDeg = a; return true; };
            bPick.Click += (a, b) => go("select");
            bUse.Click += (a, b) => go("selection");
            bApply.Click += (a, b) =>
            {
                // Only Apply needs a selection here. The dip and level buttons do their own
                // clicking in the view.
                if (Sel.Count == 0) { SetErr("Choose the part of the conduit first (step 1)."); return; }
                // Both flags are reset, so a click that fails validation leaves neither flag set
                // from an earlier click.
                DoD = false; DoB = false; double kv;
                if (!string.IsNullOrWhiteSpace(_tbD.Text))
                {
                    if (!TryNum(_tbD.Text, out kv) || kv <= 0) { SetErr("Diameter: a number of mm."); return; }
                    // A change smaller than 0.05 mm is ignored. With a current value of 25, typing
                    // 25.04 changes nothing, while 25.1 sets DoD and DMm = 25.1.
                    if (double.IsNaN(_initD) || Math.Abs(kv - _initD) > 0.05) { DoD = true; DMm = kv; }
                }
                if (!string.IsNullOrWhiteSpace(_tbB.Text))
                {
                    if (!TryNum(_tbB.Text, out kv)) { SetErr("Bottom: mm above the level."); return; }
                    // Bottom uses a looser 0.5 mm tolerance and may be zero or negative. If the
                    // slope is invalid, DoB and BMm are already set but no run is raised.
                    if (double.IsNaN(_initB) || Math.Abs(kv - _initB) > 0.5) { DoB = true; BMm = kv; if (!angOk()) return; }  // slope only matters when Bottom changes
                }
                // Reached when both boxes are empty or both match their current values within
                // tolerance.
                if (!DoD && !DoB) { SetErr("Nothing to change - type a different Diameter or Bottom first."); return; }
                go("apply");
            };
            bOne.Click += (a, b) =>
            {
                // Clearance must be 0–2000 mm inclusive; 0 means the conduits touch with no gap.
                if (!TryNum(_tbClear.Text, out var kv) || kv < 0 || kv > 2000) { SetErr("Clear: a number of mm between 0 and 2000."); return; }
                // `IsChecked == true` is needed because IsChecked is a nullable bool.
                ClearMm = kv; DipOver = _rbOver.IsChecked == true;
                if (!angOk()) return;
                go("dipx");
            };
            bEquip.Click += (a, b) =>
            {
                // Same checks as the single-conduit dip; only the Mode string differs, which tells
                // the handler to expect an equipment pick.
                if (!TryNum(_tbClear.Text, out var kv) || kv < 0 || kv > 2000) { SetErr("Clear: a number of mm between 0 and 2000."); return; }
                ClearMm = kv; DipOver = _rbOver.IsChecked == true;
                if (!angOk()) return;
                go("dipe");
            };
            bStep.Click += (a, b) =>
            {
                // Any number is accepted, negative included, because the height is relative to the
                // level.
                if (!TryNum(_tbSpotB.Text, out var kv)) { SetErr("New bottom: mm above the level."); return; }
                // FlatMm is overwritten with -1 for every step run, so its starting value of 600
                // never reaches a step request.
                SpotBottomMm = kv; FlatMm = -1;
                if (!angOk()) return;
                go("step");
            };
            // The array has to list every action button, or SetBusy would leave a button clickable
            // while a run is in progress.
            _runBtns = new UIElement[] { bPick, bUse, bApply, bOne, bEquip, bStep };
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
            // The ScrollViewer sits inside the logo wrapper, so the logo stays outside the
            // scrolling area.
            Content = Util.WrapWithLogo(scroll, true);
        }
    }
}
