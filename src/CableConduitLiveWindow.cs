/*
 * A modeless WPF window for building cable, earth-cable, conduit, From/To and circuit-breaker
 * values, with a live text preview. The lists come from CableConduitCatalogStore, and Fill reloads
 * them on start-up, after the catalog dialog saves, and whenever the store's static Saved event
 * fires. Each action button calls Queue. Queue copies the composed texts and the scope and extent
 * choices into public fields, stores a delegate in the shared CcActionHandler, and raises the
 * ExternalEvent so CableConduitCommand runs later in Revit's API context. The command reports back
 * through SetStatus, SetParams and SetRoute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Autodesk.Revit.UI;

namespace DRABEBEX;

// Modeless window that composes cable, conduit, route and circuit-breaker values
// and hands the writes to an external event.
internal class CableConduitLiveWindow : Window
{
    /// <summary>
    /// Sentinel placed first in every list. When it is chosen, or when it is the typed text of an
    /// AT/AF box, the composed value becomes null or is shown as "(not changed)".
    /// </summary>
    private const string NONE = "— none —";
    /// <summary>
    /// Rating (AT) choices in amps for the editable breaker combo; the user may also type a value
    /// that is not in the list.
    /// </summary>
    private static readonly string[] AtList = new[] { "6", "10", "16", "20", "25", "32", "40", "50", "63", "80", "100", "125", "160", "200", "250", "320", "400", "500", "630", "800", "1000", "1250", "1600", "2000", "2500", "3200", "4000" };
    /// <summary>
    /// Frame (AF) choices in amps; these are offered the same way as AtList.
    /// </summary>
    private static readonly string[] AfList = new[] { "63", "100", "125", "160", "250", "400", "630", "800", "1000", "1250", "1600", "2000", "2500", "3200", "4000", "5000" };
    private readonly CcActionHandler _handler;
    private readonly ExternalEvent _ev;
    /// <summary>
    /// The catalog last read from the store; only Fill replaces it.
    /// </summary>
    private CcCatalog _cat;
    /// <summary>
    /// The earth combo is filled by Fill with only the catalog cables that qualify as 1-core.
    /// </summary>
    private readonly ComboBox _cmbCable = new(), _cmbConduit = new(), _cmbEarth = new();
    private readonly TextBox _qCable = new() { Text = "1", Width = 40 }, _qConduit = new() { Text = "1", Width = 40 };
    private readonly TextBox _preCable = new(), _sufCable = new(), _preConduit = new(), _sufConduit = new();
    private readonly TextBlock _lblCable = new(), _lblConduit = new(), _lblRoute = new(), _lblCb = new();
    // The two panels this item is fed from / runs to (free text).
    private readonly TextBox _preFrom = new(), _txtFrom = new(), _sufFrom = new();
    private readonly TextBox _preTo = new(), _txtTo = new(), _sufTo = new();
    /// <summary>
    /// Snapshots taken by Queue for the command to read. Each is null when its box is empty or set
    /// to the sentinel.
    /// </summary>
    public string CableText, ConduitText, FromText, ToText;
    public int ScopeMode;   // 0 Circuit + elements, 1 Same Type, 2 Same Family, 3 Same Category
    public int ExtentMode;  // 0 Whole project, 1 Active view, 2 Selected
    private readonly RadioButton _rProject = new(), _rView = new(), _rSelOnly = new();
    private readonly RadioButton _rCircuit = new(), _rType = new(), _rFamily = new(), _rCategory = new();
    // Optional circuit-breaker rating / frame (A) — circuit-level parameters.
    public double? AtAmps, AfAmps;
    private readonly ComboBox _cmbAt = new() { IsEditable = true }, _cmbAf = new() { IsEditable = true };
    private readonly TextBlock _preview, _status;
    private readonly Brush _fgDim;

    /// <summary>
    /// Builds a fresh template for each radio button. The button is drawn as a rounded Border
    /// ("bd") around a centred ContentPresenter ("cp"), with no radio circle. The triggers target
    /// those named parts: hover tints the border, checked fills it with the accent and turns the
    /// text white and semi-bold, and disabled fades it to 35 %.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate MakeSegTemplate()
    {
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bd.SetValue(Border.PaddingProperty, new Thickness(4, 0, 4, 0));
        bd.SetValue(Border.MarginProperty, new Thickness(1));
        bd.SetValue(Border.CursorProperty, System.Windows.Input.Cursors.Hand);
        bd.SetValue(Border.SnapsToDevicePixelsProperty, true);
        var cp = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
        cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        var t = new ControlTemplate(typeof(RadioButton)) { VisualTree = bd };
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, SegHover, "bd"));
        t.Triggers.Add(hover);
        var sel = new Trigger
        {
            Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            Value = true
        };
        sel.Setters.Add(new Setter(Border.BackgroundProperty, SegActive, "bd"));
        sel.Setters.Add(new Setter(TextElement.ForegroundProperty, Brushes.White, "cp"));
        sel.Setters.Add(new Setter(TextElement.FontWeightProperty, FontWeights.SemiBold, "cp"));
        t.Triggers.Add(sel);
        var off = new Trigger { Property = IsEnabledProperty, Value = false };
        off.Setters.Add(new Setter(OpacityProperty, 0.35, "bd"));
        t.Triggers.Add(off);
        return t;
    }

    /// <summary>
    /// Lays the given radio buttons out as one segmented bar. UniformGrid gives each button an
    /// equal share of the width, so three buttons get one third each.
    /// </summary>
    private static System.Windows.Controls.Border SegRow(params System.Windows.Controls.RadioButton[] items)
    {
        var g = new System.Windows.Controls.Primitives.UniformGrid { Columns = items.Length };
        foreach (var b in items)
        {
            b.Template = MakeSegTemplate();
            b.Foreground = SegIdleText;
            b.Margin = new System.Windows.Thickness(0);
            b.Height = 24;
            b.FontSize = 11;
            b.FontWeight = System.Windows.FontWeights.Normal;
            b.FocusVisualStyle = null;
            g.Children.Add(b);
        }
        return new System.Windows.Controls.Border
        {
            Background = SegTrack,
            BorderBrush = SegBorder,
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(8),
            Padding = new System.Windows.Thickness(2),
            Margin = new System.Windows.Thickness(0, 0, 0, 4),
            Child = g
        };
    }

    // Segmented-control colours used by SegRow().
    private static readonly SolidColorBrush SegTrack = new(Color.FromRgb(0x12, 0x12, 0x12));
    private static readonly SolidColorBrush SegBorder = new(Color.FromRgb(0x38, 0x38, 0x38));
    private static readonly SolidColorBrush SegHover = new(Color.FromRgb(0x3A, 0x3A, 0x3A));
    private static readonly SolidColorBrush SegIdleText = new(Color.FromRgb(0xB4, 0xB4, 0xB4));
    private static readonly SolidColorBrush SegActive = new(Color.FromRgb(0x00, 0x7A, 0xCC));

    /// <summary>
    /// Builds the whole form in code, wires every live-preview handler, and ends with Fill so the
    /// lists and the preview are populated before the window is shown.
    /// </summary>
    public CableConduitLiveWindow(CcActionHandler handler, ExternalEvent ev, string cableParam, string conduitParam)
    {
        _handler = handler;
        _ev = ev;
        Title = "DRABEBEX — Cable & Conduit & CB";
        Width = 410;
        // The width is fixed and the height follows the content, up to the MaxHeight set below.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        MinWidth = 380;
        MinHeight = 300;
        // Topmost keeps this modeless window above the Revit window while the user picks in the
        // model.
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Dark palette.
        var bg = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24));
        var bgCard = new SolidColorBrush(Color.FromRgb(0x2E, 0x2E, 0x2E));
        var bgInput = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A));
        var fgMain = new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xDC));
        var accent = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD7));
        var accentTx = new SolidColorBrush(Color.FromRgb(0x60, 0xA5, 0xE8));
        var bdInput = new SolidColorBrush(Color.FromRgb(0x54, 0x54, 0x54));
        var bgBtn = new SolidColorBrush(Color.FromRgb(0x3E, 0x3E, 0x3E));
        var white = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
        var offBg = new SolidColorBrush(Color.FromRgb(0x2D, 0x2D, 0x2D));
        var offFg = new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x78));
        Background = bg;
        _fgDim = new SolidColorBrush(Color.FromRgb(0x96, 0x96, 0x96));
        _preview = new TextBlock { Foreground = _fgDim, TextWrapping = TextWrapping.Wrap };
        _status = new TextBlock { Foreground = _fgDim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };

        // The shared near-black combo template — same rounded-outline look everywhere.
        Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
        // Cap to the screen's working area: tall windows clip the buttons off at 150 % DPI.
        var wa = SystemParameters.WorkArea;
        MaxHeight = wa.Height - 20;

        var root = new StackPanel { Margin = new Thickness(12, 6, 12, 2) };
        root.Children.Add(new TextBlock { Text = "Write Cable & Conduit & CB", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = fgMain, Margin = new Thickness(0, 0, 0, 4), ToolTip = "Choose the values and what they apply to, then pick. Stays open — ESC to stop." });

        _lblCable.FontSize = 10.5; _lblCable.FontWeight = FontWeights.SemiBold; _lblCable.Foreground = accentTx;
        _lblConduit.FontSize = 10.5; _lblConduit.FontWeight = FontWeights.SemiBold; _lblConduit.Foreground = accentTx;
        _lblRoute.FontSize = 10.5; _lblRoute.FontWeight = FontWeights.SemiBold; _lblRoute.Foreground = accentTx;
        _lblCb.FontSize = 10.5; _lblCb.FontWeight = FontWeights.SemiBold; _lblCb.Foreground = accentTx;
        // Runs before the sections are built, because these four labels become the section
        // headers.
        SetParams(cableParam, conduitParam);

        // Cable and Conduit rows: captions over Prefix | type | Suffix | Qty.
        // The cable card gets an extra earth-cable row below.
        var cableGrid = BuildCcAffixPanel("Cable", _cmbCable, _qCable, _preCable, _sufCable);
        // The earth combo is styled here because BuildCcAffixPanel styles only the combo passed to
        // it.
        SetupCombo(_cmbEarth);
        _cmbEarth.ToolTip = "Earth cable = a 1-core cable of the catalog. It is written after the cable:  (3X50+25)mm² AL/XLPE/PVC + (1X25)mm² AL/PVC";
        // Adds row 2, which holds the earth caption; the caption and combo are placed in column 1
        // and span the type, Suffix and Qty columns.
        cableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var earthLbl = Lbl("Earth cable (1 core)");
        CableConduitLiveWindow.Put(cableGrid, earthLbl, 2, 1);
        CableConduitLiveWindow.Put(cableGrid, _cmbEarth, 3, 1, right: 5);
        // Row 3 must exist for the earth combo placed there by the Put call above to get its own
        // line.
        cableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumnSpan(earthLbl, 3);
        Grid.SetColumnSpan(_cmbEarth, 3);
        root.Children.Add(Section(_lblCable, cableGrid));
        root.Children.Add(Section(_lblConduit, BuildCcAffixPanel("Conduit", _cmbConduit, _qConduit, _preConduit, _sufConduit)));
        root.Children.Add(Section(_lblRoute, BuildCcRoutePanel()));

        // Circuit breaker rating / frame (A) — circuit-level, fed to the SLD drawing.
        SetupCombo(_cmbAt);
        SetupCombo(_cmbAf);
        var cbGrid = new Grid();
        cbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var atLbl = TLbl("AT (A)");
        var afLbl = TLbl("AF (A)");
        afLbl.Margin = new Thickness(12, 0, 6, 0);
        Grid.SetColumn(atLbl, 0); Grid.SetColumn(_cmbAt, 1); Grid.SetColumn(afLbl, 2); Grid.SetColumn(_cmbAf, 3);
        cbGrid.Children.Add(atLbl); cbGrid.Children.Add(_cmbAt); cbGrid.Children.Add(afLbl); cbGrid.Children.Add(_cmbAf);
        cbGrid.ToolTip = "Circuit breaker rating (AT) and frame (AF), as used by the SLD. Pick from the list or type any value. — none — = leave unchanged. Written to the circuit only.";
        root.Children.Add(Section(_lblCb, cbGrid));

        // Apply to: which elements get the values.
        _rCircuit.Content = "Circuit + elements"; _rCircuit.ToolTip = "The circuit and all of its elements"; _rCircuit.IsChecked = true;
        _rType.Content = "Same Type"; _rType.ToolTip = "All of the same Type";
        _rFamily.Content = "Same Family"; _rFamily.ToolTip = "All of the same Family";
        _rCategory.Content = "Same Category"; _rCategory.ToolTip = "All of the same Category";
        // The shared GroupName makes these four options mutually exclusive. The extent group below
        // is independent of it.
        foreach (var r in new[] { _rCircuit, _rType, _rFamily, _rCategory }) r.GroupName = "ccScope";
        var scopeBar = SegRow(_rCircuit, _rType, _rFamily, _rCategory);
        _rProject.Content = "Whole project"; _rProject.IsChecked = true;
        _rView.Content = "Active view only";
        _rSelOnly.Content = "Selected only";
        foreach (var r in new[] { _rProject, _rView, _rSelOnly }) r.GroupName = "ccExtent";
        var extentBar = SegRow(_rProject, _rView, _rSelOnly);
        // Both bars are stacked in one card, so a scope and an extent are always chosen together.
        var applyPanel = new StackPanel { Children = { scopeBar, extentBar } };
        applyPanel.ToolTip = "Limits which elements get the values: everywhere in the project, only what is visible in the active view, or only what is currently selected in Revit.";
        root.Children.Add(Section(Hdr("APPLY TO"), applyPanel));

        // Live preview of the texts, with an accent bar on the left.
        _preview.Foreground = fgMain;
        _preview.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        _preview.FontSize = 10;
        root.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)), BorderBrush = accent, BorderThickness = new Thickness(3, 0, 0, 0), CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 0, 2), Child = _preview });

        // IsDefault lets Enter trigger Pick & Write.
        var run = Btn("▶  Pick & Write", accent, true, 104);
        run.IsDefault = true;
        var runWhole = Btn("Write to selection", bgBtn, false, 112);
        var catBtn = Btn("Catalog…", bgBtn, false, 72);
        var chBtn = Btn("Parameters…", bgBtn, false, 90);
        var close = Btn("Close", bgBtn, false, 56);
        // IsCancel lets Esc click Close.
        close.IsCancel = true; close.Margin = new Thickness(0);

        var row1 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row1.Children.Add(run);
        row1.Children.Add(runWhole);
        var row2 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        row2.Children.Add(catBtn);
        row2.Children.Add(chBtn);
        row2.Children.Add(close);

        _status.Text = "Ready.";
        _status.FontSize = 11;
        _status.Margin = new Thickness(0, 6, 0, 0);
        var buttonsPanel = new StackPanel { Margin = new Thickness(12, 2, 12, 6) };
        buttonsPanel.Children.Add(row1);
        buttonsPanel.Children.Add(row2);
        buttonsPanel.Children.Add(_status);
        var scrollContent = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
        var dock = Util.WrapWithLogo(scrollContent, true);
        DockPanel.SetDock(buttonsPanel, Dock.Bottom);
        dock.Children.Insert(1, buttonsPanel);   // title bar stays pinned above the scroll area
        Content = dock;

        // Each button snapshots the form and hands its work to the external event.
        run.Click += (s, e) => Queue(app => CableConduitCommand.Run(app, this, true));
        runWhole.Click += (s, e) => Queue(app => CableConduitCommand.Run(app, this, false));
        chBtn.Click += (s, e) => Queue(app => CableConduitCommand.ChangeParams(app, this));
        catBtn.Click += (s, e) =>
        {
            // The catalog editor is modal and owned by this window. Fill runs only if the dialog
            // reports that it saved.
            var cw = new CableConduitCatalogWindow(CableConduitCatalogStore.Load()) { Owner = this };
            cw.ShowDialog();
            if (cw.Saved) Fill();
        };
        close.Click += (s, e) => Close();

        // Rating and frame lists, with — none — first.
        _cmbAt.ItemsSource = new[] { NONE }.Concat(AtList).ToList();
        _cmbAf.ItemsSource = new[] { NONE }.Concat(AfList).ToList();

        // Marshals Fill onto this window's dispatcher; any exception from BeginInvoke is
        // swallowed.
        Action onCatalogSaved = () =>
        {
            try { Dispatcher.BeginInvoke(new Action(Fill)); } catch { }
        };
        CableConduitCatalogStore.Saved += onCatalogSaved;
        // Unhook the static handler when this (modeless) window closes, so the catalog's
        // Saved callback can never fire against a disposed window.
        Closed += OnClosed;
        // Starts AT and AF on the sentinel, so the breaker values read as "not changed" until the
        // user picks one.
        _cmbAt.SelectedIndex = 0; _cmbAf.SelectedIndex = 0;

        // Live preview.
        _cmbAt.SelectionChanged += (s, e) => UpdatePreview();
        _cmbAf.SelectionChanged += (s, e) => UpdatePreview();
        // The combos are editable, so typed text raises the inner text box's bubbling TextChanged
        // without any SelectionChanged. Without this handler, a typed rating would not refresh the
        // preview.
        _cmbAt.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => UpdatePreview()));
        _cmbAf.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => UpdatePreview()));
        _cmbCable.SelectionChanged += (s, e) => UpdatePreview();
        _cmbEarth.SelectionChanged += (s, e) => UpdatePreview();
        _cmbConduit.SelectionChanged += (s, e) => UpdatePreview();
        _preCable.TextChanged += (s, e) => UpdatePreview();
        _sufCable.TextChanged += (s, e) => UpdatePreview();
        _preConduit.TextChanged += (s, e) => UpdatePreview();
        _sufConduit.TextChanged += (s, e) => UpdatePreview();
        _qCable.TextChanged += (s, e) => UpdatePreview();
        _qConduit.TextChanged += (s, e) => UpdatePreview();
        foreach (var t in new[] { _preFrom, _txtFrom, _sufFrom, _preTo, _txtTo, _sufTo })
            t.TextChanged += (s, e) => UpdatePreview();

        // Called last, after all handlers are attached, so the preview is built from the fully
        // wired controls.
        Fill();

        // A header with its body wrapped in the dark card.
        Border Section(UIElement header, UIElement body)
        {
            var sp = new StackPanel();
            // Overrides any margin the header already had, including the one set by Lbl or Hdr.
            header.SetValue(MarginProperty, new Thickness(0, 0, 0, 4));   // sits between label and card
            sp.Children.Add(header);
            sp.Children.Add(body);
            return new Border { Background = bgCard, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4, 8, 6), Margin = new Thickness(0, 0, 0, 4), Child = sp };
        }

        // Accent section header.
        TextBlock Hdr(string t) => new()
        {
            Text = t,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = accentTx
        };

        // These helpers are local functions so they can capture the palette brushes declared in
        // the constructor.
        void SetupCombo(ComboBox c)
        {
            c.Background = bgInput;
            c.Foreground = fgMain;
            c.BorderBrush = bdInput;
            c.Height = 24;
            c.FontSize = 11;
            c.VerticalContentAlignment = VerticalAlignment.Center;
            c.ItemContainerStyle = Util.DarkComboItemStyle(bgInput, fgMain);
        }

        void SetupBox(TextBox t)
        {
            t.Background = bgInput;
            t.Foreground = fgMain;
            t.BorderBrush = bdInput;
            t.Height = 24;
            t.FontSize = 11;
            t.VerticalContentAlignment = VerticalAlignment.Center;
            t.Padding = new Thickness(3, 0, 3, 0);
            t.CaretBrush = fgMain;
        }

        // Every button uses the same dark template with the given background. minW keeps short
        // captions from shrinking the button.
        Button Btn(string text, SolidColorBrush bg, bool bold, double minW)
        {
            var b = new Button
            {
                Content = text,
                Height = 26,
                MinWidth = minW,
                Margin = new Thickness(0, 0, 6, 0),
                FontSize = 11.5,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                BorderThickness = new Thickness(0),
                Template = Util.MakeDarkButtonTemplate(bg, white, offBg, offFg)
            };
            return b;
        }

        Button SmallBtn(string text)
        {
            var b = new Button
            {
                Content = text,
                Height = 24,
                MinWidth = 46,
                FontSize = 11,
                BorderThickness = new Thickness(0),
                Template = Util.MakeDarkButtonTemplate(bgBtn, white, offBg, offFg)
            };
            return b;
        }

        // One Cable or Conduit box: a caption row over
        //   [ Prefix | type list | Suffix | Qty ]
        // with the column widths weighted toward the type list.
        Grid BuildCcAffixPanel(string name, ComboBox cmb, TextBox qty, TextBox pre, TextBox suf)
        {
            // Styles the passed controls in place; the caller's fields keep referring to these
            // same instances.
            SetupCombo(cmb);
            SetupBox(qty);
            SetupBox(pre);
            SetupBox(suf);
            // Centre the digit in the Qty box.
            qty.HorizontalContentAlignment = HorizontalAlignment.Center;
            qty.ToolTip = "How many run together. 2 or more: cable writes  2//(text) , conduit writes  2 NO. (text)";
            pre.ToolTip = "Text added BEFORE the " + name.ToLowerInvariant() + " text (type a trailing space if you want one)";
            suf.ToolTip = "Text added AFTER the " + name.ToLowerInvariant() + " text (type a leading space if you want one)";

            var g = new Grid();
            // Star weights 1:3:1 split the width left over after Qty. For example, 250 px becomes
            // 50 / 150 / 50, with each column held to its MinWidth.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 56 });   // Prefix
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star), MinWidth = 100 });  // type list
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 56 });   // Suffix
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 48 });                       // Qty
            // Qty is a small fixed-width box.
            qty.Width = 44; qty.MinWidth = 44; qty.HorizontalAlignment = HorizontalAlignment.Left;

            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Put(g, Lbl("Prefix"), 0, 0);
            Put(g, Lbl(name), 0, 1);
            Put(g, Lbl("Suffix"), 0, 2);
            Put(g, Lbl("Qty"), 0, 3);
            // The 5 px right gap separates each input from the next column; Qty is last, so it
            // gets none.
            Put(g, pre, 1, 0, 5);
            Put(g, cmb, 1, 1, 5);
            Put(g, suf, 1, 2, 5);
            Put(g, qty, 1, 3);
            return g;
        }

        // The From / To rows: label | Prefix | panel / circuit name | Suffix | Pick,
        // under a caption row.
        Grid BuildCcRoutePanel()
        {
            foreach (var t in new[] { _preFrom, _txtFrom, _sufFrom, _preTo, _txtTo, _sufTo })
                SetupBox(t);
            _preFrom.ToolTip = _preTo.ToolTip = "Text added BEFORE (type a trailing space if you want one)";
            _sufFrom.ToolTip = _sufTo.ToolTip = "Text added AFTER (type a leading space if you want one)";
            _txtFrom.ToolTip = _txtTo.ToolTip = "Type it, or click Pick: a panel gives its panel name, any other element gives its circuit name (Circuit No./Panel, e.g. 1/LP-1). Empty = leave unchanged";
            var pickFrom = SmallBtn("Pick");
            var pickTo = SmallBtn("Pick");
            pickFrom.ToolTip = pickTo.ToolTip = "Pick in Revit: a panel puts its panel name in the box (not its circuit); any other element puts its circuit name";
            // The same isFrom flag chooses the target box, matching SetRoute's flag.
            pickFrom.Click += (s, e) => Queue(app => CableConduitCommand.PickPanel(app, this, true));
            pickTo.Click += (s, e) => Queue(app => CableConduitCommand.PickPanel(app, this, false));

            var g = new Grid();
            // Prefix / name / suffix columns match the Cable and Conduit rows so the inputs line up.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });                                    // From / To
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 56 });   // Prefix
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star), MinWidth = 100 });  // typed name
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 56 });   // Suffix
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 48 });                        // Pick
            // Three rows: the captions, then From, then To.
            for (int i = 0; i < 3; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Header row (captions), then From row, then To row. Pick lines up with the inputs.
            Put(g, Lbl("Prefix"), 0, 1);
            Put(g, Lbl("Panel / circuit"), 0, 2);
            Put(g, Lbl("Suffix"), 0, 3);
            Put(g, TLbl("From"), 1, 0);
            Put(g, _preFrom, 1, 1, 5);
            Put(g, _txtFrom, 1, 2, 5);
            Put(g, _sufFrom, 1, 3, 5);
            Put(g, pickFrom, 1, 4);
            Put(g, TLbl("To"), 2, 0);
            Put(g, _preTo, 2, 1, 5);
            Put(g, _txtTo, 2, 2, 5);
            Put(g, _sufTo, 2, 3, 5);
            Put(g, pickTo, 2, 4);
            // Put resets each margin, so the From row's 4 px bottom gap is added afterwards to
            // separate it from the To row.
            foreach (UIElement c in g.Children)
                if (c is FrameworkElement fe && Grid.GetRow(c) == 1) fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top, fe.Margin.Right, 4);
            return g;
        }

        // Detaches the exact delegate instance that was subscribed, which is why it is kept in a
        // local variable.
        void OnClosed(object s, EventArgs e) => CableConduitCatalogStore.Saved -= onCatalogSaved;
    }

    // Snapshot the form state, queue the work and raise the external event.
    private void Queue(System.Action<UIApplication> work)
    {
        // Every text is recomputed from the controls at click time, so the command sees exactly
        // what the preview shows now.
        CableText = CableTextNow();
        ConduitText = CurrentText(_cmbConduit, _qConduit, _preConduit.Text, _sufConduit.Text);
        FromText = RouteText(_preFrom, _txtFrom, _sufFrom);
        ToText = RouteText(_preTo, _txtTo, _sufTo);
        AtAmps = CurrentAmps(_cmbAt);
        AfAmps = CurrentAmps(_cmbAf);
        // Checks the buttons in priority order; if none is checked, the value falls back to 0. The
        // extent value below works the same way.
        ScopeMode = _rType.IsChecked == true ? 1 : _rFamily.IsChecked == true ? 2 : _rCategory.IsChecked == true ? 3 : 0;
        ExtentMode = _rView.IsChecked == true ? 1 : _rSelOnly.IsChecked == true ? 2 : 0;
        // Work is stored before Raise because the event runs later in Revit's context. A second
        // click before that replaces both Work and the snapshot fields.
        _handler.Work = work;
        _ev.Raise();
    }

    // Called by CableConduitCommand to report back.
    public void SetStatus(string msg, bool isError)
    {
        // A red brush is used for errors; any other message returns to the dim colour.
        _status.Text = msg;
        _status.Foreground = isError
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0x50, 0x50))
            : _fgDim;
    }

    /// <summary>
    /// The route and breaker captions take their parameter names from CableConduitCommand's
    /// members, not from the arguments.
    /// </summary>
    public void SetParams(string cableParam, string conduitParam)
    {
        _lblCable.Text = "Cable   →   " + cableParam;
        _lblConduit.Text = "Conduit   →   " + conduitParam;
        _lblRoute.Text = "FROM / TO   →   " + CableConduitCommand.FromParam + " / " + CableConduitCommand.ToParam;
        _lblCb.Text = "CIRCUIT BREAKER   →   AT / AF   (" + CableConduitCommand.AtParam + " / " + CableConduitCommand.AfParam + ")";
    }

    // Set the From/To panel box (the remainder, between prefix and suffix).
    public void SetRoute(bool isFrom, string name) { (isFrom ? _txtFrom : _txtTo).Text = name ?? ""; }

    // Whether the From/To name should be changed, and to what. Empty box = leave alone.
    private static string RouteText(TextBox pre, TextBox txt, TextBox suf)
    {
        // Only the middle box is trimmed; the prefix and suffix are kept as typed. For example,
        // prefix "FROM ", name " LP-1 " and suffix "" give "FROM LP-1". A blank name gives null,
        // even if a prefix is set.
        string name = (txt.Text ?? "").Trim();
        return name.Length == 0 ? null : pre.Text + name + suf.Text;
    }

    // Reload the catalog and refill the lists, keeping the current picks where they still exist.
    private void Fill()
    {
        _cat = CableConduitCatalogStore.Load();
        // The picks are read before ItemsSource is replaced, because replacing the source drops
        // the current selection.
        string keepC = _cmbCable.SelectedItem as string;
        string keepD = _cmbConduit.SelectedItem as string;

        var cableItems = new List<string> { NONE };
        // Catalog entries whose Display is empty are skipped, so they never appear as blank list
        // rows.
        cableItems.AddRange(_cat.Cables.Select(c => c.Display).Where(d => d.Length > 0));
        var conduitItems = new List<string> { NONE };
        conduitItems.AddRange(_cat.Conduits.Select(c => c.Display).Where(d => d.Length > 0));

        _cmbCable.ItemsSource = cableItems;
        _cmbConduit.ItemsSource = conduitItems;
        // A previous pick is kept only if the reloaded catalog still contains it; otherwise the
        // combo falls back to the sentinel.
        _cmbCable.SelectedItem = keepC != null && cableItems.Contains(keepC) ? keepC : NONE;
        string keepE = _cmbEarth.SelectedItem as string;
        // Earth cable = a 1-core cable of the catalog (no neutral, 1 core).
        var earthItems = new List<string> { NONE };
        // A cable qualifies as earth when its Neutral is blank and its Cores is blank or "1" after
        // trimming. For example, Cores "3" excludes the cable, and so does any non-blank Neutral.
        earthItems.AddRange(_cat.Cables.Where(c => string.IsNullOrWhiteSpace(c.Neutral) && (string.IsNullOrWhiteSpace(c.Cores) || c.Cores.Trim() == "1")).Select(c => c.Display).Where(d => d.Length > 0));
        _cmbEarth.ItemsSource = earthItems;
        _cmbEarth.SelectedItem = keepE != null && earthItems.Contains(keepE) ? keepE : NONE;
        // Conduit is restored last, but keepD was captured before any source changed, so the order
        // does not matter.
        _cmbConduit.SelectedItem = keepD != null && conduitItems.Contains(keepD) ? keepD : NONE;

        UpdatePreview();
    }

    // Qty 2+ runs two of the same: "2//(…)" for cable, "2 NO. (…)" for conduit.
    private static string Compose(string display, string qtyText, bool cable = false)
    {
        int q;
        // Text that is not a number, and any value below 1, count as 1. So "", "abc" and "0" all
        // leave the display text unchanged.
        if (!int.TryParse((qtyText ?? "").Trim(), out q) || q < 1) q = 1;
        if (q <= 1) return display;
        // Cable formatting is delegated to CableTrayCalc.JoinQty. Conduit becomes, for example,
        // qty 3 with "X" → "3 NO. (X)".
        return cable ? CableTrayCalc.JoinQty(q, display) : q + " NO. (" + display + ")";
    }

    // Reads a rating/frame combo: blank / — none — / not a positive number = null (not changed).
    private static double? CurrentAmps(System.Windows.Controls.ComboBox c)
    {
        // The box's Text is read rather than SelectedItem, so typed values count as well as picked
        // ones.
        string t = (c.Text ?? "").Trim();
        if (t.Length == 0 || t == NONE) return null;
        // Every letter A, in either case, is removed, so "100A" and "100 a" both read as 100.
        t = t.Replace("A", "").Replace("a", "").Trim();
        double v;
        // Invariant Float parsing accepts "2.5" and "1.5e2" (150), but rejects "2,5" because
        // thousands separators are not allowed. !(v > 0) also rejects zero, negatives and NaN.
        if (!double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) || !(v > 0)) return null;
        return v;
    }

    private static string CurrentText(ComboBox cmb, TextBox qty, string prefix = null, string suffix = null, bool cable = false)
    {
        // Reads SelectedItem, so only values picked from the list are used. A null prefix or
        // suffix concatenates as empty.
        string n = cmb.SelectedItem as string;
        if (string.IsNullOrEmpty(n) || n == NONE) return null;
        return prefix + Compose(n, qty.Text, cable) + suffix;
    }

    // The cable's full text: prefix, type (with Qty), "+ earth cable", suffix.
    private string CableTextNow()
    {
        // Without a cable, the earth pick is ignored and the whole text is null.
        string n = _cmbCable.SelectedItem as string;
        if (string.IsNullOrEmpty(n) || n == NONE) return null;
        string body = Compose(n, _qCable.Text, true);
        string e = _cmbEarth.SelectedItem as string;
        // Example: cable "A", Qty "1", earth "B", prefix "P " and empty suffix give "P A + B". The
        // earth is appended after the quantity wrapping, outside it.
        if (!string.IsNullOrEmpty(e) && e != NONE) body += " + " + e;
        return _preCable.Text + body + _sufCable.Text;
    }

    private void UpdatePreview()
    {
        // The same composition calls as Queue, so the preview matches what a click would write.
        string cbl = CableTextNow();
        string c = CurrentText(_cmbConduit, _qConduit, _preConduit.Text, _sufConduit.Text);
        string fr = RouteText(_preFrom, _txtFrom, _sufFrom);
        string to = RouteText(_preTo, _txtTo, _sufTo);
        double? at = CurrentAmps(_cmbAt), af = CurrentAmps(_cmbAf);
        // "0.##" drops trailing zeros: 100 shows as "100 A" and 2.5 as "2.5 A".
        string atS = at.HasValue ? at.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " A" : "(not changed)";
        string afS = af.HasValue ? af.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " A" : "(not changed)";
        _preview.Text = "Cable: " + (cbl ?? "—") + "\nConduit: " + (c ?? "—") + "\nFrom: " + (fr ?? "—") + "   To: " + (to ?? "—") + "\nAT: " + atS + "   AF: " + afS;
    }

    // Inline label (next to a dropdown).
    private TextBlock TLbl(string t) => new()
    {
        Text = t,
        FontSize = 11,
        Foreground = _fgDim,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 6, 0)
    };

    // Small muted label.
    private TextBlock Lbl(string t) => new()
    {
        Text = t,
        FontSize = 9.5,
        Foreground = _fgDim,
        Margin = new Thickness(1, 0, 0, 1)
    };

    // Place an element in a grid cell with a right-hand gap.
    internal static void Put(Grid g, UIElement el, int row, int col, double right = 0)
    {
        // Replaces the whole margin, so any margin set earlier by Lbl or TLbl is lost for elements
        // placed with Put.
        if (el is FrameworkElement fe) fe.Margin = new Thickness(0, 0, right, 0);
        Grid.SetRow(el, row);
        Grid.SetColumn(el, col);
        g.Children.Add(el);
    }
}
