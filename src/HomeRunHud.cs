/*
 * Provides a small topmost tool window that walks the user through a four-step home-run setup:
 * guide line, start point, branch offset and fillet radius, then an optional line style and a DRAW
 * button. The window does no Revit work itself. It raises PickGuideRequested, PickStartRequested
 * or DrawRequested and expects its subscriber to report back through SetGuide, SetStart,
 * SetStartOptional and SetBusy. Raise marks the window busy before calling a subscriber, so the
 * subscriber must call SetBusy(false) afterwards to re-enable the buttons. Edits to the offset and
 * fillet boxes are written straight to HomeRunCommand's static last-used values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ClosedXML.Excel;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    public class HomeRunHud : System.Windows.Window
    {
        /// <summary>
        /// These static brushes are shared by every HUD instance. Each one comes from the Brush
        /// helper below.
        /// </summary>
        static readonly System.Windows.Media.SolidColorBrush ColWindow = Brush(0x18, 0x1A, 0x1F);
        static readonly System.Windows.Media.SolidColorBrush ColCard   = Brush(0x22, 0x25, 0x2C);
        static readonly System.Windows.Media.SolidColorBrush ColCardBd = Brush(0x36, 0x3A, 0x43);
        static readonly System.Windows.Media.SolidColorBrush ColText   = Brush(0xE8, 0xEA, 0xEE);
        static readonly System.Windows.Media.SolidColorBrush ColMuted  = Brush(0x8C, 0x92, 0x9C);
        static readonly System.Windows.Media.SolidColorBrush ColAccent = Brush(0x00, 0x78, 0xD4);
        static readonly System.Windows.Media.SolidColorBrush ColOk     = Brush(0x6E, 0xC8, 0x78);

        /// <summary>
        /// _offsetBox and _filletBox are assigned through the ref parameter of MakeNumberRow rather
        /// than directly.
        /// </summary>
        System.Windows.Controls.TextBox _offsetBox;
        System.Windows.Controls.TextBox _filletBox;
        System.Windows.Controls.ComboBox _cbStyle;
        System.Windows.Controls.TextBlock _guideStatus;
        System.Windows.Controls.TextBlock _startStatus;
        System.Windows.Controls.Button _btnGuide;
        System.Windows.Controls.Button _btnStart;
        System.Windows.Controls.Button _btnDraw;

        // picked state
        int _guideCount;
        /// <summary>
        /// A start point counts as satisfied when either _hasStart or _startOptional is true; see
        /// RefreshReady.
        /// </summary>
        bool _hasStart;
        bool _startOptional;
        /// <summary>
        /// Raise sets this flag, and only SetBusy(false) from outside clears it.
        /// </summary>
        bool _busy;

        /// <summary>
        /// OffsetMm is 0 whenever the box is empty or invalid, which keeps DRAW disabled.
        /// </summary>
        public double OffsetMm { get; private set; }
        public double FilletRadiusMm { get; private set; }
        /// <summary>
        /// SelectedStyle stays "&lt;Default&gt;" until the user actually changes the combo
        /// selection.
        /// </summary>
        public string SelectedStyle { get; private set; } = "<Default>";

        // the combo follows what the user last chose (SelectedStyle only updates on an actual pick)
        public string CurrentStyle
        {
            // Tries the selected item first, then the combo's Text, and falls back to
            // SelectedStyle. With styles ["A","B"] and nothing touched, the result is "A", even
            // though SelectedStyle is still "<Default>".
            get
            {
                try
                {
                    string s = _cbStyle != null ? _cbStyle.SelectedItem as string : null;
                    if (string.IsNullOrEmpty(s) && _cbStyle != null) s = _cbStyle.Text;
                    return string.IsNullOrEmpty(s) ? SelectedStyle : s;   // empty → keep the last style ≡ no click
                }
                catch { return SelectedStyle; }
            }
        }

        /// <summary>
        /// These events fire only through Raise, so they never fire while the window is busy.
        /// </summary>
        public event System.Action PickGuideRequested;
        public event System.Action PickStartRequested;
        public event System.Action DrawRequested;

        static System.Windows.Media.SolidColorBrush Brush(byte r, byte g, byte b) =>
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));

        // lineStyles: names the user may pick for the section
        // initial*: last-used edits pre-fill the boxes (null → built-in defaults)
        public HomeRunHud(List<string> lineStyles, double? initialOffset = null, double? initialFillet = null)
        {
            // A null, zero or negative initial value leaves the property at 0. The offset box then
            // starts empty, while the fillet box starts showing "0".
            if (initialOffset.HasValue && initialOffset.Value > 0) OffsetMm = initialOffset.Value;
            if (initialFillet.HasValue && initialFillet.Value > 0) FilletRadiusMm = initialFillet.Value;
            // The width is fixed at 270 and the height follows the content.
            Title = "Home Run"; Width = 270; SizeToContent = System.Windows.SizeToContent.Height;
            Topmost = true; ResizeMode = System.Windows.ResizeMode.NoResize; WindowStyle = System.Windows.WindowStyle.ToolWindow;
            ShowInTaskbar = false;
            Background = ColWindow; Foreground = ColText;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 12;
            // The window opens at screen position 40,120 rather than centred.
            WindowStartupLocation = System.Windows.WindowStartupLocation.Manual; Left = 40; Top = 120;

            // Cards are stacked in step order. The offset callback stores only positive values as
            // the last-used offset and refreshes DRAW. The fillet callback stores every value,
            // including 0, and never affects DRAW readiness.
            var root = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(10) };

            // ---- Step 1: guide line ----
            root.Children.Add(MakeCard("1", "Guide line", "Select it here, or select the lines in Revit first",
                MakeStepRow("Select", () => Raise(PickGuideRequested), out _btnGuide, out _guideStatus)));

            // ---- Step 2: start point ----
            root.Children.Add(MakeCard("2", "Start point", "Where the home run goes (the panel side)",
                MakeStepRow("Pick", () => Raise(PickStartRequested), out _btnStart, out _startStatus)));

            // ---- Step 3: branch offset ----
            root.Children.Add(MakeCard("3", "Branch offset", null,
                MakeNumberRow(ref _offsetBox, OffsetMm > 0 ? (double?)OffsetMm : null,
                              v => { OffsetMm = v; if (v > 0) HomeRunCommand._lastOffsetMm = v; RefreshReady(); }, false, "mm")));

            // ---- Step 4: fillet radius ----
            root.Children.Add(MakeCard("4", "Fillet radius", null,
                MakeNumberRow(ref _filletBox, FilletRadiusMm,
                              v => { FilletRadiusMm = v; HomeRunCommand._lastFilletMm = v; }, true, "mm   (0 = none)")));

            // ---- optional: line style (sits above DRAW, not counted as a step) ----
            _cbStyle = new System.Windows.Controls.ComboBox { Height = 26, VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                ItemContainerStyle = MakeComboItemStyle() };
            // The styles are listed in the order given, and the first one is selected.
            foreach (var n in lineStyles) _cbStyle.Items.Add(n);
            _cbStyle.SelectedIndex = 0;
            // The handler is attached after the initial SelectedIndex is set, so the initial
            // selection does not update SelectedStyle.
            _cbStyle.SelectionChanged += (s, e) =>
            {
                SelectedStyle = _cbStyle.SelectedItem as string ?? "<Default>";
            };
            // The dictionary is merged into this combo's own resources, so it affects only this
            // control.
            _cbStyle.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            // An empty number makes MakeCard omit the badge and the left indent.
            root.Children.Add(MakeCard("", "Line style", null, _cbStyle));

            // ---- DRAW ----
            _btnDraw = MakeButton("DRAW", double.NaN, () => Raise(DrawRequested), primary: true);
            // The DRAW button was built with NaN width, which WPF treats as Auto, so it stretches
            // across the stack panel.
            _btnDraw.Height = 34; _btnDraw.FontSize = 13; _btnDraw.FontWeight = System.Windows.FontWeights.SemiBold;
            _btnDraw.Margin = new System.Windows.Thickness(0, 2, 0, 0);
            root.Children.Add(_btnDraw);

            // These calls run after _btnDraw exists, so RefreshReady can actually disable DRAW and
            // set the initial status texts.
            SetGuide(0);
            SetStart(false);
            Content = Util.WrapWithLogo(root, true);
        }

        /// <summary>
        /// This is true only when the offset box holds a positive number.
        /// </summary>
        public bool IsOffsetReady => OffsetMm > 0;


        // ---------------- state refreshers (called from the palette) ----------------
        public void SetGuide(int count)
        {
            _guideCount = count;
            // For example, a count of 3 shows "3 line(s)  ✓" in the success colour, and 0 shows
            // "not selected" in the muted colour.
            _guideStatus.Text = count > 0 ? count + " line(s)  ✓" : "not selected";
            _guideStatus.Foreground = count > 0 ? ColOk : ColMuted;
            RefreshReady();
        }
        public void SetStart(bool has)
        {
            _hasStart = has;
            // There are three cases: picked, not picked but optional (a T guide), and not picked
            // while required.
            _startStatus.Text = has ? "picked  ✓" : _startOptional ? "not needed (T guide)" : "not picked";
            _startStatus.Foreground = has ? ColOk : ColMuted;
            RefreshReady();
        }
        /// <summary>
        /// The optional flag is cleared before SetStart runs, so the status goes back to "not
        /// picked".
        /// </summary>
        public void ResetPicks()                       { _startOptional = false; SetGuide(0); SetStart(false); }
        // T guide: a start point is not required
        public void SetStartOptional(bool optional)   { _startOptional = optional; SetStart(_hasStart); }
        /// <summary>
        /// Only the two pick buttons and, through RefreshReady, DRAW are disabled. The number boxes
        /// and the style combo stay editable while busy.
        /// </summary>
        public void SetBusy(bool busy)
        {
            _busy = busy;
            _btnGuide.IsEnabled = !busy; _btnStart.IsEnabled = !busy;
            RefreshReady();
        }
        void RefreshReady()
        {
            // The number-row and combo callbacks can reach this method before DRAW is created.
            if (_btnDraw == null) return;
            // For example, with 2 guide lines, no start point, a required start and an offset of
            // 50, DRAW is disabled. Calling SetStartOptional(true) enables it, and clearing the
            // offset box disables it again.
            _btnDraw.IsEnabled = !_busy && _guideCount > 0 && (_hasStart || _startOptional) && OffsetMm > 0;
        }

        /// <summary>
        /// Clicks are ignored while busy. Busy is set before the subscriber runs, so a double click
        /// cannot start a second pick. When nobody has subscribed, nothing happens and the window
        /// does not become busy.
        /// </summary>
        void Raise(System.Action a) { if (_busy || a == null) return; SetBusy(true); a(); }

        // ---------------- layout helpers ----------------
        System.Windows.Controls.Border MakeCard(string num, string title, string hint, System.Windows.UIElement body)
        {
            // The grid has an auto-width badge column and a star column that takes the remaining
            // width for the title and hint.
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            bool numbered = !string.IsNullOrEmpty(num);
            if (numbered)
            {
                // A 20x20 border with a corner radius of 10 draws a circle.
                var badge = new System.Windows.Controls.Border { Width = 20, Height = 20, CornerRadius = new System.Windows.CornerRadius(10), Background = ColAccent, VerticalAlignment = System.Windows.VerticalAlignment.Top };
                badge.Child = new System.Windows.Controls.TextBlock { Text = num, Foreground = Brush(0xFF, 0xFF, 0xFF), FontSize = 11, FontWeight = System.Windows.FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                grid.Children.Add(badge);
            }

            var right = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(numbered ? 8 : 0, 0, 0, 0) };
            right.Children.Add(new System.Windows.Controls.TextBlock { Text = title, Foreground = ColText, FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center, MinHeight = 20 });
            if (!string.IsNullOrEmpty(hint))
                right.Children.Add(new System.Windows.Controls.TextBlock { Text = hint, Foreground = ColMuted, FontSize = 10, TextWrapping = System.Windows.TextWrapping.Wrap });
            System.Windows.Controls.Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            var bodyFe = body as System.Windows.FrameworkElement;
            // The body is indented by 28, the 20-wide badge plus the title's 8 margin, so it lines
            // up under the title text.
            if (bodyFe != null) bodyFe.Margin = new System.Windows.Thickness(numbered ? 28 : 0, 8, 0, 0);

            var outer = new System.Windows.Controls.StackPanel();
            outer.Children.Add(grid);
            outer.Children.Add(body);
            var card = new System.Windows.Controls.Border { Background = ColCard, BorderBrush = ColCardBd, BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(6), Padding = new System.Windows.Thickness(10, 8, 10, 10), Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            card.Child = outer;
            return card;
        }

        // Hover + pressed styling for the flat HUD buttons (primary = blue CTA). Disabled buttons get
        // a dimmed background and text.
        static System.Windows.Controls.ControlTemplate MakeHudButtonTemplate(bool primary)
        {
            string hover = primary ? "#1A8CE8" : "#4A505C";
            string press = primary ? "#005EA6" : "#2E333B";
            string dBg = primary ? "#32373F" : "#2B2F36";
            string dFg = "#6E737C";
            // Triggers that come later in the collection take precedence, so the disabled colours
            // override the hover and pressed ones.
            string xaml =
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"{x:Type Button}\">" +
                "<Border x:Name=\"Bd\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" " +
                "BorderThickness=\"{TemplateBinding BorderThickness}\" CornerRadius=\"5\" Padding=\"{TemplateBinding Padding}\" SnapsToDevicePixels=\"True\">" +
                "<ContentPresenter x:Name=\"Cp\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" TextBlock.Foreground=\"{TemplateBinding Foreground}\"/>" +
                "</Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"Background\" Value=\"" + hover + "\"/></Trigger>" +
                "<Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"Bd\" Property=\"Background\" Value=\"" + press + "\"/></Trigger>" +
                "<Trigger Property=\"IsEnabled\" Value=\"False\"><Setter TargetName=\"Bd\" Property=\"Background\" Value=\"" + dBg + "\"/>" +
                "<Setter TargetName=\"Bd\" Property=\"BorderBrush\" Value=\"" + dBg + "\"/>" +
                "<Setter TargetName=\"Cp\" Property=\"TextBlock.Foreground\" Value=\"" + dFg + "\"/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>";
            // Each call parses a new template, so every button gets its own instance.
            return (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
        }

        System.Windows.Controls.Button MakeButton(string text, double width, System.Action onClick, bool primary = false)
        {
            // Primary buttons use the accent colour for both background and border; the others use
            // grey tones.
            var b = new System.Windows.Controls.Button
            {
                Content = text, Width = width, Height = 26,
                Padding = new System.Windows.Thickness(10, 2, 10, 2),
                Background = primary ? (System.Windows.Media.Brush)ColAccent : Brush(0x3A, 0x3F, 0x49),
                Foreground = Brush(0xFF, 0xFF, 0xFF),
                BorderBrush = primary ? (System.Windows.Media.Brush)ColAccent : Brush(0x52, 0x58, 0x64),
                BorderThickness = new System.Windows.Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = MakeHudButtonTemplate(primary),
            };
            b.Click += (s, e) => onClick();
            return b;
        }

        System.Windows.Controls.StackPanel MakeStepRow(string btnText, System.Action onClick,
            out System.Windows.Controls.Button btn, out System.Windows.Controls.TextBlock status)
        {
            // Step buttons have a fixed width of 76 so that the status texts line up.
            btn = MakeButton(btnText, 76, onClick);
            status = new System.Windows.Controls.TextBlock { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(10, 0, 0, 0), Foreground = ColMuted, FontSize = 11 };
            var row = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(btn); row.Children.Add(status);
            return row;
        }

        System.Windows.Controls.StackPanel MakeNumberRow(ref System.Windows.Controls.TextBox box, double? defVal, System.Action<double> onChange, bool allowZero, string unit)
        {
            // The value is formatted with "0.##" in the invariant culture, so 12.345 shows as
            // "12.35" and 0 shows as "0". Text is set before the handler is attached, so
            // construction raises no callback.
            var tb = new System.Windows.Controls.TextBox
            {
                Text = defVal.HasValue ? defVal.Value.ToString("0.##", CultureInfo.InvariantCulture) : "",
                Width = 84, Height = 26,
                Background = ColWindow, Foreground = ColText,
                BorderBrush = Brush(0x52, 0x58, 0x64), BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(6, 2, 6, 2),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                CaretBrush = ColText,
            };
            // For example, "1.000,5" becomes "1.000.5", which fails to parse, so onChange receives
            // 0.
            tb.TextChanged += (s, e) =>
            {
                double v;
                // A decimal comma is read as a decimal point, so "2,5" is read as 2.5. Negative
                // numbers, and 0 where zero is not allowed, fall through to onChange(0).
                if (double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && (allowZero ? v >= 0 : v > 0))
                    onChange(v);
                else
                    onChange(0); // signals "not valid yet" to the handler but keep box as typed
            };
            // The caller's field is assigned only here, after the box is fully set up.
            box = tb;
            var row = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(tb);
            row.Children.Add(new System.Windows.Controls.TextBlock { Text = unit, Foreground = ColMuted, FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(8, 0, 0, 0) });
            return row;
        }

        /// <summary>
        /// ForceClose only calls Close; it does not reset state or raise any event.
        /// </summary>
        public void ForceClose() { Close(); }

        System.Windows.Style MakeComboItemStyle()
        {
            var s = new System.Windows.Style(typeof(System.Windows.Controls.ComboBoxItem));
            // Dark rows with blue hover/selection instead of the default item colours.
            s.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, Brush(0x26, 0x26, 0x26)));
            s.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, Brush(0xD7, 0xD7, 0xD7)));
            s.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.PaddingProperty, new System.Windows.Thickness(6, 3, 6, 3)));
            var hover = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, Brush(0x00, 0x64, 0xC8)));
            hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, Brush(0xFF, 0xFF, 0xFF)));
            s.Triggers.Add(hover);
            // This trigger is added after the hover trigger, so a row that is both hovered and
            // selected shows the selection colours.
            var sel = new System.Windows.Trigger { Property = System.Windows.Controls.ListBoxItem.IsSelectedProperty, Value = true };
            sel.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, Brush(0x00, 0x50, 0xA0)));
            sel.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, Brush(0xFF, 0xFF, 0xFF)));
            s.Triggers.Add(sel);
            return s;
        }
    }
}
