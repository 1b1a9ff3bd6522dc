/*
 * A tool window for editing cable trays: it gathers which trays to act on and the numbers for one
 * of four jobs (new size, move to another level, or pass over or under another tray or equipment),
 * then hands the run to outside code. Every action button checks its own boxes and copies the
 * valid numbers into the public fields. It then calls RequestRun, which stores the job name in
 * Mode, locks the buttons and raises RunRequested. The caller reads Mode and the fields, performs
 * the edit, and reports back through SetSel, SetStatus, SetErr, SetLevel and SetBusy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElementId = Autodesk.Revit.DB.ElementId;

namespace DRABEBEX {
    /// <summary>
    /// "Edit Cable Tray" — lets the user select trays / fittings in the view and change:
    /// their size, their vertical position (move to another level), or the height of the
    /// part of a tray that passes OVER / UNDER another tray or piece of equipment.
    /// </summary>
    public class EditCableTrayWindow : Window {

        /// <summary>Called when the operation in <see cref="Mode"/> has to run.</summary>
        public Action RunRequested;

        public string       Mode = "";  // "select" | "selection" | "apply" | "dipx" | "dipe" | "step"
        /// <summary>
        /// Only read here to refuse "Apply size" while it is empty; the list itself is filled from
        /// outside the window.
        /// </summary>
        public List<ElementId> Sel = new List<ElementId>();   // trays chosen in the view
        // size change — only what the user actually typed and changed is applied
        public bool   DoW, DoH, DoB;  public double WMm, HMm, BMm;
        // height / dip operation
        public bool   DipOver = true;       // direction the moved tray goes
        /// <summary>
        /// Overwritten by the Over/Under buttons only after the Clear box parses to a value from 0
        /// to 2000.
        /// </summary>
        public double ClearMm = 50;         // free space between the two trays
        /// <summary>
        /// Set only through the slope check, so after any successful move the stored value lies
        /// between 5 and 90 inclusive.
        /// </summary>
        public double AngDeg = 30;          // slope in degrees (5…90)
        public double FlatMm = 600;         // length of the straight flat part
        /// <summary>
        /// Filled by "Go to level" from the bottom box; unlike the size bottom it has no range
        /// check, so zero and negative values pass.
        /// </summary>
        public double SpotBottomMm;         // "Move to another level": new bottom of the selected spot

        /// <summary>
        /// _lblSel, _lblErr and _lblInfo are all created in the constructor, so SetSel can use
        /// _lblSel without the null checks the other setters keep.
        /// </summary>
        TextBlock _lblSel, _lblErr, _lblInfo;
        TextBox _tbW, _tbH, _tbB;
        TextBox _tbAng, _tbClear, _tbFlat, _tbSpotB;
        CheckBox _cbW, _cbH, _cbB;
        RadioButton _rbOver, _rbUnder;
        /// <summary>
        /// Every action button, so SetBusy can lock and unlock them all at once.
        /// </summary>
        UIElement[] _runBtns;
        static readonly SolidColorBrush CapB = Util.Rgb(175, 175, 175);
        /// <summary>
        /// Values the part had when it was last loaded by SetSel; NaN means unknown or mixed, so
        /// any typed number will count as a change.
        /// </summary>
        double _initW = double.NaN, _initH = double.NaN, _initB = double.NaN;

        /// <summary>Lock every action while Revit is busy so nothing runs twice.</summary>
        public void SetBusy(bool busy) {
            // Nothing in this window calls SetBusy(false); after RequestRun locks the buttons, the
            // code that answers RunRequested has to unlock them.
            if (_runBtns != null) foreach (UIElement c in _runBtns) c.IsEnabled = !busy;
        }

        /// <summary>Status line shown inside the window.</summary>
        public void SetStatus(string t) {
            // A null or empty text hides the line entirely, so clearing the status takes no space
            // in the footer.
            if (_lblInfo != null) {
                _lblInfo.Text = t ?? "";
                _lblInfo.Visibility = string.IsNullOrEmpty(t)
                    ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>Error line inside the window.</summary>
        public void SetErr(string t) {
            if (_lblErr != null) {
                _lblErr.Text = t ?? "";
                _lblErr.Visibility = string.IsNullOrEmpty(t)
                    ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>Shows the level the number is measured from — so there is no guessing.</summary>
        public void SetLevel(string name) {
            // Example: name "Level 1" gives the tip mm above level "Level 1", which is placed on
            // the bottom box and on the spot bottom box.
            string tip = "mm above level \"" + name + "\"";
            if (_cbB != null)       _cbB.ToolTip       = tip;
            if (_tbB != null)       _tbB.ToolTip       = tip;
            if (_tbSpotB != null)   _tbSpotB.ToolTip   = tip;
        }

        /// <summary>
        /// Loads the current size of the chosen part into the boxes and remembers it, so the "Apply
        /// size" check can tell typed changes from untouched values. It also clears any earlier
        /// error.
        /// </summary>
        public void SetSel(string info, double w, double h, double b,
                           bool mixedW = false, bool mixedH = false, bool mixedB = false) {
            _lblSel.Text = info ?? "";
            // A mixed value is stored as NaN, so any typed value later counts as a change. The box
            // is emptied when the stored value is NaN, so an untouched box requests nothing.
            _initW = mixedW ? double.NaN : w;
            _initH = mixedH ? double.NaN : h;
            _initB = mixedB ? double.NaN : b;
            // Format "0.#" keeps at most one decimal: a width of 300.04 shows as "300". The "Apply
            // size" check compares the typed 300 against the stored 300.04, and the difference of
            // 0.04 is within its 0.05 tolerance, so the untouched box counts as no change.
            _tbW.Text = double.IsNaN(_initW) ? "" : w.ToString("0.#", CultureInfo.InvariantCulture);
            _tbH.Text = double.IsNaN(_initH) ? "" : h.ToString("0.#", CultureInfo.InvariantCulture);
            _tbB.Text = double.IsNaN(_initB) ? "" : b.ToString("0.#", CultureInfo.InvariantCulture);
            // The spot bottom is filled only while that box is empty, so a level the user already
            // typed survives a new selection; a NaN bottom leaves it unchanged.
            if (!double.IsNaN(b)) {
                if (string.IsNullOrEmpty(_tbSpotB.Text)) _tbSpotB.Text = b.ToString("0.#", CultureInfo.InvariantCulture);   // spot bottom defaults to here
            }
            SetErr("");
        }

        /// <summary>
        /// Accepts a comma as the decimal mark by turning it into a dot before an invariant-culture
        /// parse. For example "12,5" reads as 12.5, but "1,000.5" becomes "1.000.5" and fails. Null
        /// or blank text also fails.
        /// </summary>
        static bool TryNum(string t, out double v) {
            return double.TryParse((t ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out v);
        }
        static TextBox Box(string text) { return CtUi.Input(text); }
        static TextBlock Cap(string t) {
            return new TextBlock { Text = t, FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = CapB, Margin = new Thickness(0, 0, 0, 3), TextWrapping = TextWrapping.Wrap };
        }
        /// <summary>
        /// A caption stacked above its control, with a bottom gap between fields.
        /// </summary>
        static StackPanel Fld(string cap, FrameworkElement el) {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            sp.Children.Add(Cap(cap));
            sp.Children.Add(el);
            return sp;
        }
        static TextBlock Hint(string t) {
            return new TextBlock { Text = t, FontSize = 11, Foreground = CapB,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        }
        /// <summary>
        /// A panel with a small accent bar next to its title, placed above the body.
        /// </summary>
        static Border Card(string title, UIElement body) {
            var sp = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal,
                                        Margin = new Thickness(0, 0, 0, 8) };
            head.Children.Add(new Border { Width = 3, Height = 12,
                Background = SpTheme.ACCENT, Margin = new Thickness(0, 0, 8, 0),
                CornerRadius = new CornerRadius(1) });
            head.Children.Add(new TextBlock { Text = title, FontSize = 11,
                FontWeight = FontWeights.SemiBold, Foreground = SpTheme.TEXT });
            sp.Children.Add(head);
            sp.Children.Add(body);
            return new Border { Background = SpTheme.PANEL, BorderBrush = SpTheme.BORDER,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                Padding = new Thickness(12, 10, 12, 4), Margin = new Thickness(0, 0, 0, 10), Child = sp };
        }
        /// <summary>
        /// Two equal star columns with a fixed 12-unit gap column between them; the gap column
        /// stays empty.
        /// </summary>
        static Grid TwoCols(FrameworkElement a, FrameworkElement b) {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(a, 0);
            Grid.SetColumn(b, 2);
            g.Children.Add(a);
            g.Children.Add(b);
            return g;
        }
        CheckBox Chk(string text) {
            return new CheckBox { Content = text, Foreground = SpTheme.TEXT,
                                  Margin = new Thickness(0, 0, 0, 3), FontSize = 11 };
        }

        /// <summary>
        /// Builds the four numbered cards in order (choose, size, level, over/under), then the
        /// footer with the status and error lines, and wires each button to its check and run.
        /// </summary>
        public EditCableTrayWindow() {
            Title = "DRABEBEX — Edit Cable Tray";
            Width = 360; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            // Height follows the content but is capped just under the work area; the cap never
            // drops below 300. For example, a 1040-high work area gives a cap of 1020.
            MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 20); MinWidth = 320;
            CtUi.CenterOnScreen(this);
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            Background = SpTheme.BG; Foreground = SpTheme.TEXT;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 12;

            var root = new StackPanel { Margin = new Thickness(12, 8, 12, 12) };
            root.Children.Add(CtUi.Header("Edit cable tray", "Change the size, move to another level, or pass over / under another tray"));

            // ---------- selection ----------
            var pick = new StackPanel();
            pick.Children.Add(CtUi.Step("1", "Choose the part", first: true));
            var pickRow = new Grid { Margin = new Thickness(-3, 0, -3, 0) };
            pickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var bSel = SpTheme.MakeButton("Select part", SpTheme.ACCENT);
            bSel.ToolTip = "Click trays / fittings or drag a rectangle in the view, then press Finish.";
            var bUse = SpTheme.MakeButton("Use selection", SpTheme.CARD);
            bUse.ToolTip = "Use the trays / fittings that are already selected in Revit.";
            Grid.SetColumn(bSel, 0); Grid.SetColumn(bUse, 1);
            pickRow.Children.Add(bSel); pickRow.Children.Add(bUse);
            pick.Children.Add(pickRow);
            _lblSel = new TextBlock { Text = "Nothing selected yet.", FontSize = 11,
                Foreground = SpTheme.SUB, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2) };
            pick.Children.Add(_lblSel);
            root.Children.Add(CtUi.Card(pick));

            // ---------- size ----------
            _cbW = new CheckBox(); _cbH = new CheckBox(); _cbB = new CheckBox();   // not shown
            // The slope box starts at "30" to match the AngDeg default. It is shared by the size
            // bottom change and all three move buttons.
            _tbW = Box(""); _tbH = Box(""); _tbB = Box(""); _tbAng = Box("30");
            _tbW.ToolTip = "mm"; _tbH.ToolTip = "mm"; _tbB.ToolTip = "mm above level";
            _tbAng.ToolTip = "Slope in degrees where the tray goes up / down (default 30, 90 = vertical). Used by every move below.";
            var bSize = SpTheme.MakeButton("Apply size", SpTheme.ACCENT);
            bSize.ToolTip = "Applies the Width / Height / Bottom you changed to the selected part of the tray. Only the numbers that differ from the current ones are changed.";
            var sz = new StackPanel();
            sz.ToolTip = "The boxes show what the part has now. Change only the number you want; the others stay. BOTTOM = height of the bottom of the tray above the level (the tray goes up / down with the slope).";
            sz.Children.Add(CtUi.Step("2", "Change the size (mm)", first: true));
            sz.Children.Add(CtUi.Fields(
                Tuple.Create<string, FrameworkElement>("Width", _tbW),
                Tuple.Create<string, FrameworkElement>("Height", _tbH),
                Tuple.Create<string, FrameworkElement>("Bottom", _tbB),
                Tuple.Create<string, FrameworkElement>("Slope (°)", _tbAng)));
            sz.Children.Add(CtUi.Wide(bSize));
            root.Children.Add(CtUi.Card(sz));

            // ---------- go to another level ----------
            _tbSpotB = Box("");
            _tbSpotB.Width = 90; _tbSpotB.HorizontalAlignment = HorizontalAlignment.Left;
            _tbSpotB.ToolTip = "New bottom of the tray (mm above the level)";
            _tbFlat = Box("");     // not shown
            var bSpot = SpTheme.MakeButton("Go to level", SpTheme.ACCENT);
            bSpot.ToolTip = "Click the tray where the slope starts, on the side that must change level: that part goes to the new height and stays there.";
            var sp = new StackPanel();
            sp.Children.Add(CtUi.Step("3", "Move to another level", first: true));
            sp.Children.Add(CtUi.Row("Bottom (mm)", _tbSpotB));
            sp.Children.Add(CtUi.Wide(bSpot));
            root.Children.Add(CtUi.Card(sp));

            // ---------- go over / under ----------
            _rbOver = CtUi.Pill(new RadioButton { Content = "Over", GroupName = "ectd", IsChecked = true,
                                                   ToolTip = "The tray you click goes OVER the other tray / equipment." });
            _rbUnder = CtUi.Pill(new RadioButton { Content = "Under", GroupName = "ectd",
                                                    ToolTip = "The tray you click goes UNDER the other tray / equipment." });
            _tbClear = Box("50");
            _tbClear.Width = 90; _tbClear.HorizontalAlignment = HorizontalAlignment.Left;
            _tbClear.ToolTip = "Free space between the two trays (mm)";
            var bDip = SpTheme.MakeButton("Another tray", SpTheme.ACCENT);
            bDip.ToolTip = "Click the tray that must move, near the crossing. The tray it crosses and the length of the dip are found automatically.";
            var bDipE = SpTheme.MakeButton("Equipment", SpTheme.ACCENT);
            bDipE.ToolTip = "Click the tray that must move, then click the EQUIPMENT (electrical / mechanical / speciality, also from a linked model) it must go over / under.";
            var dp = new StackPanel();
            dp.Children.Add(CtUi.Step("4", "Go over / under", first: true));
            dp.Children.Add(CtUi.Row("Direction", CtUi.Seg(_rbOver, _rbUnder)));
            dp.Children.Add(CtUi.Row("Clear (mm)", _tbClear));
            dp.Children.Add(CtUi.Hint("Click the tray that must move. It goes over / under:"));
            var dipRow = new Grid { Margin = new Thickness(-3, 0, -3, 0) };
            dipRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dipRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            CtUi.Wide(bDip); CtUi.Wide(bDipE);
            Grid.SetColumn(bDip, 0); Grid.SetColumn(bDipE, 1);
            dipRow.Children.Add(bDip); dipRow.Children.Add(bDipE);
            dp.Children.Add(dipRow);
            root.Children.Add(CtUi.Card(dp));

            _lblInfo = new TextBlock { FontSize = 11, Foreground = Util.Rgb(130, 200, 140),
                                       TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 4),
                                       Visibility = Visibility.Collapsed };
            _lblErr = new TextBlock { FontSize = 11, Foreground = Util.Rgb(235, 110, 110),
                                      TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 4),
                                      Visibility = Visibility.Collapsed };

            var foot = new StackPanel();
            foot.Children.Add(_lblInfo);
            foot.Children.Add(_lblErr);

            // Every button goes through RequestRun, so Mode is set only after the job's numbers
            // have been stored.
            Action<string> go = m => RequestRun(m);
            // Checks the shared slope box, stores the value in AngDeg, and returns false after
            // posting an error, so the caller can stop before running. Examples: 4 and 91 are
            // refused, while 5 and 90 pass.
            Func<bool> angOk = () => {
                double a;
                if (!TryNum(_tbAng.Text, out a) || a < 5 || a > 90) { SetErr("Slope: a number of degrees between 5 and 90."); return false; }
                AngDeg = a;
                return true;
            };
            bSel.Click += (a, b) => go("select");
            bUse.Click += (a, b) => go("selection");

            // Only boxes that hold text are examined. A blank box, which SetSel produces for mixed
            // values, requests nothing; a box that fails to parse stops the whole apply with an
            // error. The three Do flags are cleared first so that flags from an earlier run cannot
            // carry over.
            bSize.Click += (a, b) => {
                if (Sel.Count == 0) { SetErr("Choose the part of the tray first (step 1)."); return; }
                // Only the sizes that really changed — the rest is left alone, nothing is cleared.
                DoW = DoH = DoB = false;
                double v;
                if (!string.IsNullOrWhiteSpace(_tbW.Text)) {
                    if (!TryNum(_tbW.Text, out v) || v <= 0) { SetErr("Width: a number of mm."); return; }
                    // Example: with a stored 300, typing 300.05 is not a change, but 301 sets DoW
                    // with WMm = 301.
                    if (double.IsNaN(_initW) || Math.Abs(v - _initW) > 0.05) { DoW = true; WMm = v; }
                }
                if (!string.IsNullOrWhiteSpace(_tbH.Text)) {
                    if (!TryNum(_tbH.Text, out v) || v <= 0) { SetErr("Height: a number of mm."); return; }
                    if (double.IsNaN(_initH) || Math.Abs(v - _initH) > 0.05) { DoH = true; HMm = v; }
                }
                // The bottom may be zero or negative, because it is measured from the level; only
                // width and height must be greater than zero.
                if (!string.IsNullOrWhiteSpace(_tbB.Text)) {
                    if (!TryNum(_tbB.Text, out v)) { SetErr("Bottom: mm above the level."); return; }
                    // The bottom uses a wider tolerance of 0.5 mm. Only a real bottom change needs
                    // the slope, because the tray climbs or drops along it; width and height
                    // changes run without checking the slope box.
                    if (double.IsNaN(_initB) || Math.Abs(v - _initB) > 0.5) { DoB = true; BMm = v; if (!angOk()) return; }
                }
                // Reached when every filled box matches what SetSel loaded, within its tolerance.
                if (!DoW && !DoH && !DoB) { SetErr("Nothing to change - type a different Width, Height or Bottom first."); return; }
                go("apply");
            };
            bDip.Click += (a, b) => {
                double v;
                // The clearance is checked and stored before the slope, so a bad Clear value is
                // reported first even if the slope is also invalid.
                if (!TryNum(_tbClear.Text, out v) || v < 0 || v > 2000) { SetErr("Clear: a number of mm between 0 and 2000."); return; }
                // Reads only the Over button; anything else, including a null IsChecked, counts as
                // Under.
                ClearMm = v; DipOver = _rbOver.IsChecked == true;
                if (!angOk()) return;
                go("dipx");
            };
            bDipE.Click += (a, b) => {
                double v;
                if (!TryNum(_tbClear.Text, out v) || v < 0 || v > 2000) { SetErr("Clear: a number of mm between 0 and 2000."); return; }
                ClearMm = v; DipOver = _rbOver.IsChecked == true;
                if (!angOk()) return;
                go("dipe");
            };
            bSpot.Click += (a, b) => {
                double v;
                if (!TryNum(_tbSpotB.Text, out v)) { SetErr("New bottom: mm above the level."); return; }
                // FlatMm is set to -1 for this job, replacing its default of 600 before the run.
                SpotBottomMm = v; FlatMm = -1;
                if (!angOk()) return;
                go("step");
            };
            // Both "Select part" and "Use selection" are included, so a new selection cannot start
            // while a run is in progress.
            _runBtns = new UIElement[] { bSel, bUse, bSize, bDip, bDipE, bSpot };
            Content = Util.WrapWithLogo(CtUi.Shell(root, foot, false), withLeftStrip: true);
        }

        /// <summary>
        /// Order matters: Mode and the fields must be set, the old messages cleared and the buttons
        /// locked before the handler runs, because the handler reads Mode. When no handler is
        /// attached, the buttons stay locked.
        /// </summary>
        void RequestRun(string m) {
            Mode = m; SetErr(""); SetStatus(""); SetBusy(true);
            if (RunRequested != null) RunRequested();
        }
        /// <summary>
        /// Applies the same 5 to 90 degree rule and error as the slope check inside the
        /// constructor, and stores a valid value in AngDeg.
        /// </summary>
        bool ReadAngle() {
            double a;
            if (!TryNum(_tbAng.Text, out a) || a < 5 || a > 90) { SetErr("Slope: a number of degrees between 5 and 90."); return false; }
            AngDeg = a; return true;
        }
    }
}
