/*
 * Shows a WPF window for choosing which Revit sheets and views to export, whether to write PDF
 * and/or DWG, which saved setup to use for each format, how file names are built from naming
 * tokens, and where files go. Each checkbox in the left list is registered in a dictionary keyed
 * by element id, and the filter and search controls only change visibility. Export reads those
 * dictionaries back into a DrabebexExporterResult. Settings are loaded from the current user's
 * registry after the controls exist, and saved again only when Export succeeds, so Cancel leaves
 * the stored choices unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Grid = System.Windows.Controls.Grid;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>
    /// The caller must open this window with ShowDialog, because both buttons set DialogResult,
    /// which WPF allows only on a modal window. It reads ExportResult afterwards, which stays null
    /// unless Export passed its checks.
    /// </summary>
    internal class DrabebexExporterDialog : Window
    {
        // ── state ─────────────────────────────────────────────────────────────
        private readonly List<ViewSheet> _allSheets;
        private readonly List<View>      _allViews;
        /// <summary>
        /// Maps each sheet's id value to its checkbox so OnExport and UpdateCount can read
        /// selection state without walking the visual tree. A duplicate id would replace the
        /// earlier entry, leaving that earlier checkbox untracked.
        /// </summary>
        private readonly Dictionary<long, CheckBox> _sheetChecks = new Dictionary<long, CheckBox>();
        private readonly Dictionary<long, CheckBox> _viewChecks  = new Dictionary<long, CheckBox>();
        /// <summary>
        /// Keyed by setup name. The same strings are shown in the DWG combo box, so the selected
        /// item can be looked up here directly.
        /// </summary>
        private readonly Dictionary<string, ExportDWGSettings> _dwgSetups;
        /// <summary>
        /// Filled from DrabebexExporterCommand.LoadPdfSetups in the constructor. The keys become
        /// the PDF combo items after the defaults entry.
        /// </summary>
        private readonly Dictionary<string, Element> _pdfSetups;
        /// <summary>
        /// Ordered list of name parts. ToggleToken appends or removes entries, so the click order
        /// decides the order of parts in the file name.
        /// </summary>
        private List<DrabebexNamingToken> _tokens = DefaultTokens();
        /// <summary>
        /// Only ever "-" or "_", because the separator button flips between exactly these two.
        /// </summary>
        private string _sep = "-";
        private readonly Document _doc;
        private TextBox _txSearch;
        private StackPanel _sheetPanel;
        private TextBlock _countLabel;
        private ComboBox  _filterCombo;
        private CheckBox  _cbPdf, _cbDwg;
        private StackPanel _pnlPdf, _pnlDwg;
        private ComboBox  _cbPdfSetup, _cbDwgSetup;
        private TextBox   _txPreview;
        private TextBox   _txFolder;
        private CheckBox  _cbSubFolders;
        private Button    _sepBtn;
        public  DrabebexExporterResult ExportResult { get; private set; }

        // ── theme ─────────────────────────────────────────────────────────────
        private static SolidColorBrush BG    => Util.Rgb(30,  30,  30);
        /// <summary>
        /// Expression-bodied static properties, so each use calls Util.Rgb again rather than
        /// reading a stored brush.
        /// </summary>
        private static SolidColorBrush SECT  => Util.Rgb(45,  45,  45);
        private static SolidColorBrush TEXT  => Util.Rgb(220, 220, 220);
        private static SolidColorBrush DIM   => Util.Rgb(140, 140, 140);
        private static SolidColorBrush GREEN => Util.Rgb(50,  180, 70);
        private static SolidColorBrush BLUE  => Util.Rgb(0,   140, 255);
        private static SolidColorBrush DARK  => Util.Rgb(50,  50,  50);

        /// <summary>
        /// Used both as the first DWG combo item and as the marker that means no ExportDWGSettings
        /// is passed. A real setup with this exact name could not be chosen.
        /// </summary>
        private const string DEFAULT_DWG = "< Default Revit Settings >";

        // ── registry ──────────────────────────────────────────────────────────
        private const string REG_KEY = @"Software\DRABEBEX\Exporter";

        /// <summary>
        /// Writes the last successful export choices under HKCU. Booleans are stored as 1/0
        /// integers, and setups are stored by name, not by object. Any registry failure is
        /// swallowed, so a save error never blocks the export that triggered it.
        /// </summary>
        private static void SaveSettings(DrabebexExporterResult r)
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise, so the first
                // save needs no separate setup.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REG_KEY))
                {
                    if (key == null) return;
                    key.SetValue("OutputFolder",   r.OutputFolder ?? "");
                    key.SetValue("ExportPdf",      r.ExportPdf ? 1 : 0);
                    key.SetValue("ExportDwg",      r.ExportDwg ? 1 : 0);
                    key.SetValue("SubFolders",     r.SubFolders ? 1 : 0);
                    key.SetValue("PdfSetupName",   r.PdfSetup != null ? r.PdfSetup.Name : "");
                    key.SetValue("DwgSetupName",   r.DwgSetup != null ? r.DwgSetup.Name : "");
                    key.SetValue("Separator",      r.Separator ?? "-");
                    // Only non-literal tokens are kept, joined with '|'. For example, Project
                    // Number, Sheet Number becomes "Project Number|Sheet Number". An empty token
                    // list stores "", and LoadSettings then leaves the defaults in place. A value
                    // that itself contained '|' would be split into two tokens on load.
                    string tokens = string.Join("|", r.NamingTokens.Where(t => !t.IsLiteral).Select(t => t.Value));
                    key.SetValue("NamingTokens", tokens);
                }
            }
            catch { }
        }

        /// <summary>
        /// Plain holder for the loaded values. The field initialisers are the defaults used when
        /// the key or a value is absent. Tokens stays null unless a non-empty token string was
        /// stored.
        /// </summary>
        private class ExporterSavedSettings
        {
            public string              OutputFolder  = "";
            public bool                ExportPdf     = true;
            public bool                ExportDwg     = false;
            public bool                SubFolders    = true;
            public string              PdfSetupName  = "";
            public string              DwgSetupName  = "";
            public string              Separator     = "-";
            public List<DrabebexNamingToken> Tokens;
        }

        /// <summary>
        /// Reads back what SaveSettings wrote, filling missing values with the same defaults as
        /// ExporterSavedSettings. Any exception, such as a value of an unexpected type failing the
        /// int cast, ends reading early. Fields read before that point keep their loaded values,
        /// and the rest keep their defaults.
        /// </summary>
        private static ExporterSavedSettings LoadSettings()
        {
            var s = new ExporterSavedSettings();
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REG_KEY))
                {
                    if (key == null) return s;
                    s.OutputFolder  = key.GetValue("OutputFolder")  as string ?? "";
                    // GetValue returns a boxed int for a DWORD. The ?? supplies a boxed default
                    // when the value is absent, so the cast works in both cases. Any non-zero
                    // value counts as true.
                    s.ExportPdf     = (int)(key.GetValue("ExportPdf")     ?? 1) != 0;
                    s.ExportDwg     = (int)(key.GetValue("ExportDwg")     ?? 0) != 0;
                    s.SubFolders    = (int)(key.GetValue("SubFolders")    ?? 1) != 0;
                    s.PdfSetupName  = key.GetValue("PdfSetupName")  as string ?? "";
                    s.DwgSetupName  = key.GetValue("DwgSetupName")  as string ?? "";
                    s.Separator     = key.GetValue("Separator")     as string ?? "-";
                    string tokens   = key.GetValue("NamingTokens")  as string ?? "";
                    if (!string.IsNullOrEmpty(tokens))
                    {
                        // Empty segments from doubled or trailing '|' are dropped. Every restored
                        // token is rebuilt as a parameter token, matching the fact that
                        // SaveSettings stored only non-literal ones.
                        s.Tokens = tokens.Split('|')
                            .Where(p => !string.IsNullOrEmpty(p))
                            .Select(p => DrabebexNamingToken.Param(p))
                            .ToList();
                    }
                }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Order matters here. _pdfSetups must be loaded before BuildRightPanel fills the PDF
        /// combo, and both panels must exist before saved settings are applied to their controls.
        /// dwgSetups and sheets are used without null checks, while views falls back to an empty
        /// list.
        /// </summary>
        public DrabebexExporterDialog(List<ViewSheet> sheets, List<View> views, Dictionary<string, ExportDWGSettings> dwgSetups, Document doc)
        {
            _allSheets = sheets;
            _allViews  = views ?? new List<View>();
            _dwgSetups = dwgSetups;
            _pdfSetups = DrabebexExporterCommand.LoadPdfSetups(doc);
            _doc       = doc;
            Title               = "DRABEBEX Exporter";
            Width               = 860;
            Height              = 680;
            MinWidth            = 720;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left                = 260;
            Top                 = 200;
            Background = BG;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            // The dark combo dictionary is merged at window level so the combo boxes created below
            // pick up the styled look.
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            var grid = new Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var left  = BuildSheetPanel();
            var right = BuildRightPanel();

            Grid.SetColumn(left,  0); grid.Children.Add(left);
            Grid.SetColumn(right, 2); grid.Children.Add(right);

            Content = Util.WrapWithLogo(grid, true);

            // apply saved settings
            var saved = LoadSettings();
            // An empty saved folder leaves the text box blank, so OnExport will ask for a folder.
            if (!string.IsNullOrEmpty(saved.OutputFolder))
                _txFolder.Text = saved.OutputFolder;
            // Setting these raises Checked/Unchecked when the value differs from the built-in
            // state. For example, a saved ExportDwg of 1 reveals the DWG setup panel, just as a
            // user click would.
            _cbPdf.IsChecked  = saved.ExportPdf;
            _cbDwg.IsChecked  = saved.ExportDwg;
            _cbSubFolders.IsChecked = saved.SubFolders;

            if (!string.IsNullOrEmpty(saved.PdfSetupName))
            {
                // Items are matched by string. A setup that no longer exists in this document
                // gives -1, and the combo keeps the defaults entry at index 0.
                int idx = _cbPdfSetup.Items.IndexOf(saved.PdfSetupName);
                if (idx >= 0) _cbPdfSetup.SelectedIndex = idx;
            }
            if (!string.IsNullOrEmpty(saved.DwgSetupName))
            {
                int idx = _cbDwgSetup.Items.IndexOf(saved.DwgSetupName);
                if (idx >= 0) _cbDwgSetup.SelectedIndex = idx;
            }
            // The saved separator is applied only together with saved tokens. With no stored
            // tokens, both the default token list and "-" remain. _sepBtn is built before this
            // point, so its caption can be updated to match.
            if (saved.Tokens != null && saved.Tokens.Count > 0)
            {
                _tokens = saved.Tokens;
                _sep    = saved.Separator;
                if (_sepBtn != null) _sepBtn.Content = "Separator: " + _sep;
                RefreshPreview();
            }
        }

        // ── LEFT PANEL — sheets & views list ─────────────────────────────────
        private UIElement BuildSheetPanel()
        {
            // Builds the left column. The list contains a sheets header, one checkbox per sheet, a
            // views header, and per-view-type group headers, each followed by its view checkboxes.
            // Every element's string Tag ("sheet", "view", "sheet-hdr", "view-hdr",
            // "view-type-hdr") is the only thing ApplyFilter and HideEmptyViewTypeHeaders use to
            // tell rows apart.
            var panel = new StackPanel();
            panel.Children.Add(SectionHdr("SHEETS & VIEWS"));

            // filter + search
            var filterRow = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 6, 0, 4) };
            filterRow.Children.Add(new TextBlock
            { Text = "Filter:", FontSize = 10, Foreground = DIM,
              VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            _filterCombo = new ComboBox
            { FontSize = 10, Height = 24, MinWidth = 120,
              Background = DARK, Foreground = TEXT, BorderThickness = new Thickness(0) };
            _filterCombo.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            _filterCombo.Items.Add("ALL");
            _filterCombo.Items.Add("SHEETS ONLY");
            _filterCombo.Items.Add("VIEWS ONLY");
            // The index is set before the SelectionChanged handler is attached. Otherwise
            // ApplyFilter would run now, before _txSearch and _sheetPanel exist.
            _filterCombo.SelectedIndex = 0;
            _filterCombo.SelectionChanged += (s, e) => ApplyFilter();
            filterRow.Children.Add(_filterCombo);
            panel.Children.Add(filterRow);
            _txSearch = MakeTb(11, DARK);
            _txSearch.Margin = new Thickness(0, 0, 0, 4);
            _txSearch.TextChanged += (s, e) => ApplyFilter();
            panel.Children.Add(_txSearch);

            _sheetPanel = new StackPanel();
            var sw = new ScrollViewer
            { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
              HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
              Content = _sheetPanel, MaxHeight = 440 };
            panel.Children.Add(new Border
            { BorderThickness = new Thickness(1), BorderBrush = Util.Rgb(70,70,80), Child = sw });

            // sheets header
            _sheetPanel.Children.Add(new TextBlock
            { Text = "── Sheets ──", FontSize = 9, Foreground = DIM,
              Margin = new Thickness(6,4,6,2), Tag = "sheet-hdr" });

            foreach (var sh in _allSheets)
            {
                // The search matches against this whole label, so typing part of either the number
                // or the name finds the sheet.
                string lbl = sh.SheetNumber + "  –  " + sh.Name;
                var cb = new CheckBox
                { Content = lbl, FontSize = 11, IsChecked = false,
                  Foreground = TEXT, Margin = new Thickness(6,3,6,3), Tag = "sheet" };
                cb.Checked   += (s,e) => UpdateCount();
                cb.Unchecked += (s,e) => UpdateCount();
                _sheetPanel.Children.Add(cb);
                // Util.EidVal turns the ElementId into the long key shared by OnExport, which
                // looks up every sheet here without a ContainsKey check.
                _sheetChecks[Util.EidVal(sh.Id)] = cb;
            }

            // views header
            _sheetPanel.Children.Add(new TextBlock
            { Text = "── Views ──", FontSize = 9, Foreground = DIM,
              Margin = new Thickness(6,8,6,2), Tag = "view-hdr" });

            // A group header is inserted whenever the type differs from the previous view's type.
            // Views are expected to arrive grouped by type; an interleaved list would produce
            // repeated headers for the same type.
            ViewType? lastType = null;
            foreach (var vw in _allViews)
            {
                if (vw.ViewType != lastType)
                {
                    lastType = vw.ViewType;
                    _sheetPanel.Children.Add(new TextBlock
                    { Text = "  " + FormatViewType(vw.ViewType),
                      FontSize = 9, Foreground = Util.Rgb(100,170,255),
                      Margin = new Thickness(8,4,6,1), Tag = "view-type-hdr" });
                }
                var cb = new CheckBox
                { Content = vw.Name, FontSize = 11, IsChecked = false,
                  Foreground = TEXT, Margin = new Thickness(14,2,6,2), Tag = "view" };
                cb.Checked   += (s,e) => UpdateCount();
                cb.Unchecked += (s,e) => UpdateCount();
                _sheetPanel.Children.Add(cb);
                _viewChecks[Util.EidVal(vw.Id)] = cb;
            }

            // All / None
            var selRow = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(0,6,0,0) };
            var btnAll  = MakeBtn("All",  SECT, TEXT, 54, 22);
            var btnNone = MakeBtn("None", SECT, TEXT, 54, 22);
            btnAll.Click  += (s,e) => SetAll(true);
            btnNone.Click += (s,e) => SetAll(false);
            selRow.Children.Add(btnAll);
            selRow.Children.Add(btnNone);
            panel.Children.Add(selRow);

            _countLabel = new TextBlock
            { FontSize = 10, Foreground = DIM, Margin = new Thickness(2,4,0,0) };
            panel.Children.Add(_countLabel);
            // Called once here so the label shows "0 selected" before any checkbox changes.
            // _filterCombo is already set, so the label uses the ALL format.
            UpdateCount();
            return panel;
        }

        /// <summary>
        /// Re-evaluates every row's visibility from the filter combo and the search text. Checked
        /// state is never changed, so a hidden checkbox keeps its selection and is still exported.
        /// </summary>
        private void ApplyFilter()
        {
            string filter = (_filterCombo?.SelectedItem as string) ?? "ALL";
            bool showSheets = filter == "ALL" || filter == "SHEETS ONLY";
            bool showViews  = filter == "ALL" || filter == "VIEWS ONLY";
            // Both sides are lowered, making the match case-insensitive. An empty search shows
            // every row the filter allows.
            string search = _txSearch.Text.Trim().ToLower();

            foreach (UIElement child in _sheetPanel.Children)
            {
                string tag = (child as FrameworkElement)?.Tag as string ?? "";
                if (tag == "sheet-hdr")
                    child.Visibility = showSheets ? Visibility.Visible : Visibility.Collapsed;
                else if (tag == "view-hdr" || tag == "view-type-hdr")
                    child.Visibility = showViews  ? Visibility.Visible : Visibility.Collapsed;
                else if (tag == "sheet")
                {
                    // Rows blocked by the filter are collapsed without testing the search text.
                    // For example, VIEWS ONLY hides all sheets even if their labels match.
                    if (!showSheets) { child.Visibility = Visibility.Collapsed; continue; }
                    string lbl = (child as CheckBox)?.Content?.ToString()?.ToLower() ?? "";
                    child.Visibility = search.Length == 0 || lbl.Contains(search)
                        ? Visibility.Visible : Visibility.Collapsed;
                }
                else if (tag == "view")
                {
                    if (!showViews) { child.Visibility = Visibility.Collapsed; continue; }
                    string lbl = (child as CheckBox)?.Content?.ToString()?.ToLower() ?? "";
                    child.Visibility = search.Length == 0 || lbl.Contains(search)
                        ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            // hide view-type headers whose all children are hidden
            HideEmptyViewTypeHeaders();
            UpdateCount();
        }

        /// <summary>
        /// Runs after ApplyFilter has set every group header to the filter's visibility. It then
        /// collapses headers whose views are all hidden. Example: Floor Plans has views A hidden
        /// and B visible, and Sections has only C hidden. Floor Plans stays visible, and Sections
        /// is collapsed by the final check after the loop.
        /// </summary>
        private void HideEmptyViewTypeHeaders()
        {
            // walk siblings: a view-type-hdr is empty if no visible view follows it before the next view-type-hdr
            TextBlock currentHdr = null;
            bool hasVisibleView = false;
            foreach (UIElement child in _sheetPanel.Children)
            {
                string tag = (child as FrameworkElement)?.Tag as string ?? "";
                // Reaching a new header settles the previous one, then starts tracking the new
                // group. Sheet rows never set hasVisibleView, and they all come before the first
                // group header.
                if (tag == "view-type-hdr")
                {
                    if (currentHdr != null)
                        currentHdr.Visibility = hasVisibleView ? Visibility.Visible : Visibility.Collapsed;
                    currentHdr = child as TextBlock;
                    hasVisibleView = false;
                }
                else if (tag == "view" && child.Visibility == Visibility.Visible)
                    hasVisibleView = true;
            }
            // The last group has no following header to settle it, so it is settled here.
            if (currentHdr != null)
                currentHdr.Visibility = hasVisibleView ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Turns a view type into the group caption shown in the list.
        /// </summary>
        private static string FormatViewType(Autodesk.Revit.DB.ViewType vt)
        {
            switch (vt)
            {
                case Autodesk.Revit.DB.ViewType.FloorPlan:     return "Floor Plans";
                case Autodesk.Revit.DB.ViewType.CeilingPlan:   return "Ceiling Plans";
                case Autodesk.Revit.DB.ViewType.Elevation:     return "Elevations";
                case Autodesk.Revit.DB.ViewType.Section:       return "Sections";
                case Autodesk.Revit.DB.ViewType.Detail:        return "Detail Views";
                case Autodesk.Revit.DB.ViewType.ThreeD:        return "3D Views";
                case Autodesk.Revit.DB.ViewType.DraftingView:  return "Drafting Views";
                case Autodesk.Revit.DB.ViewType.AreaPlan:          return "Area Plans";
                case Autodesk.Revit.DB.ViewType.EngineeringPlan:  return "Engineering Plans";
                // Types not listed fall back to the enum member name, e.g. a Legend type would
                // show as "Legend".
                default:                                            return vt.ToString();
            }
        }

        // ── RIGHT PANEL ───────────────────────────────────────────────────────
        private UIElement BuildRightPanel()
        {
            // Builds the right column in this order: format choice, file naming, output folder,
            // and the action buttons. It also assigns the fields the constructor and OnExport rely
            // on.
            var panel = new StackPanel();

            // ── FORMAT ──
            panel.Children.Add(SectionHdr("FORMAT"));
            var fmtPnl = new StackPanel { Margin = new Thickness(10, 6, 10, 0) };

            _cbPdf = new CheckBox { Content = "PDF", IsChecked = true,
                FontSize = 12, Foreground = TEXT, Margin = new Thickness(0, 0, 0, 4) };
            // These handlers refer to _pnlPdf before it is assigned. That works because they run
            // only on later state changes, not when attached, and IsChecked was set in the
            // initialiser beforehand.
            _cbPdf.Checked   += (s,e) => { _pnlPdf.Visibility = Visibility.Visible; };
            _cbPdf.Unchecked += (s,e) => { _pnlPdf.Visibility = Visibility.Collapsed; };
            fmtPnl.Children.Add(_cbPdf);

            _pnlPdf = new StackPanel { Margin = new Thickness(20,2,0,8), Visibility = Visibility.Visible };
            _pnlPdf.Children.Add(new TextBlock { Text = "Print Setup:", FontSize = 10,
                Foreground = DIM, Margin = new Thickness(0,0,0,2) });
            _cbPdfSetup = new ComboBox { FontSize = 11, Height = 24,
                Margin = new Thickness(0,0,0,0), Background = DARK, Foreground = TEXT,
                BorderThickness = new Thickness(0) };
            // Index 0 stands for "no PDF setup element". OnExport compares the selected text with
            // this literal to return a null PdfSetup. Named setups follow in alphabetical order.
            _cbPdfSetup.Items.Add("< DRABEBEX Defaults >");
            foreach (var k in _pdfSetups.Keys.OrderBy(x => x))
                _cbPdfSetup.Items.Add(k);
            _cbPdfSetup.SelectedIndex = 0;
            _pnlPdf.Children.Add(_cbPdfSetup);
            fmtPnl.Children.Add(_pnlPdf);

            _cbDwg = new CheckBox { Content = "DWG", IsChecked = false,
                FontSize = 12, Foreground = TEXT, Margin = new Thickness(0, 0, 0, 4) };
            _cbDwg.Checked   += (s,e) => { _pnlDwg.Visibility = Visibility.Visible; };
            _cbDwg.Unchecked += (s,e) => { _pnlDwg.Visibility = Visibility.Collapsed; };
            fmtPnl.Children.Add(_cbDwg);

            _pnlDwg = new StackPanel { Margin = new Thickness(20,2,0,6), Visibility = Visibility.Collapsed };
            _pnlDwg.Children.Add(new TextBlock { Text = "Export Setup:", FontSize = 10,
                Foreground = DIM, Margin = new Thickness(0,0,0,2) });
            _cbDwgSetup = new ComboBox { FontSize = 11, Height = 24,
                Margin = new Thickness(0,0,0,0), Background = DARK, Foreground = TEXT,
                BorderThickness = new Thickness(0) };
            // Alphabetical setup names follow the default marker. Selecting the marker leads to a
            // null DwgSetup in the result.
            _cbDwgSetup.Items.Add(DEFAULT_DWG);
            foreach (var key in _dwgSetups.Keys.OrderBy(x => x))
                _cbDwgSetup.Items.Add(key);
            _cbDwgSetup.SelectedIndex = 0;
            _pnlDwg.Children.Add(_cbDwgSetup);
            fmtPnl.Children.Add(_pnlDwg);

            panel.Children.Add(fmtPnl);

            // ── NAMING ──
            panel.Children.Add(SectionHdr("FILE NAMING"));
            var namePnl = new StackPanel { Margin = new Thickness(10, 6, 10, 0) };

            namePnl.Children.Add(new TextBlock { Text = "Click to add / remove from the file name:",
                FontSize = 10, Foreground = DIM, Margin = new Thickness(0,0,0,4) });

            var availPanel = new WrapPanel { Margin = new Thickness(0,0,0,6) };
            // These four captions become the token values passed to DrabebexNamingToken.Param. A
            // saved token with another name is still kept but cannot be toggled here.
            string[] available = { "Project Number", "Sheet Number", "Sheet Name", "Current Revision" };
            foreach (var name in available)
            {
                // A per-iteration copy captured by the click handler, so each button toggles its
                // own name.
                string n2 = name;
                var b = new Button
                {
                    Content    = n2,
                    FontSize   = 10,
                    Padding    = new Thickness(8,3,8,3),
                    Margin     = new Thickness(0,0,4,4),
                    Background = BLUE,
                    Foreground = Util.Rgb(0, 0, 0),
                    BorderThickness = new Thickness(0)
                };
                b.Click += (s, e) => ToggleToken(n2);
                availPanel.Children.Add(b);
            }
            _sepBtn = new Button
            {
                Content         = "Separator: " + _sep,
                FontSize        = 10,
                Padding         = new Thickness(8,3,8,3),
                Margin          = new Thickness(0,0,4,4),
                Background      = Util.Rgb(70,70,70),
                Foreground      = TEXT,
                BorderThickness = new Thickness(0)
            };
            _sepBtn.Click += (s, e) =>
            {
                // Flips between the two separators and refreshes the preview immediately.
                _sep = _sep == "-" ? "_" : "-";
                _sepBtn.Content = "Separator: " + _sep;
                RefreshPreview();
            };
            availPanel.Children.Add(_sepBtn);
            namePnl.Children.Add(availPanel);

            _txPreview = new TextBox { Height = 28, FontSize = 12, IsReadOnly = true,
                Background = Util.Rgb(20,20,20), Foreground = Util.Rgb(150,220,150),
                BorderThickness = new Thickness(1), BorderBrush = Util.Rgb(70,70,80),
                Padding = new Thickness(6,4,6,4) };
            namePnl.Children.Add(_txPreview);
            panel.Children.Add(namePnl);
            // Called after _txPreview is created, since RefreshPreview writes to it. It shows the
            // default tokens until the constructor applies any saved ones.
            RefreshPreview();

            // ── OUTPUT FOLDER ──
            panel.Children.Add(SectionHdr("OUTPUT FOLDER"));
            var folderPnl = new StackPanel { Margin = new Thickness(10, 6, 10, 0) };
            var folderRow = new StackPanel { Orientation = Orientation.Horizontal };
            _txFolder = MakeTb(11, DARK);
            _txFolder.Width = 350;
            folderRow.Children.Add(_txFolder);
            var btnBrowse = MakeBtn("Browse…", SECT, TEXT, 80, 28);
            btnBrowse.Margin = new Thickness(6,0,0,0);
            btnBrowse.Click += (s,e) =>
            {
                // Uses the WinForms folder picker. Cancelling leaves the current text as it is.
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        _txFolder.Text = dlg.SelectedPath;
                }
            };
            folderRow.Children.Add(btnBrowse);
            folderPnl.Children.Add(folderRow);
            // Only the checkbox state is passed on, as SubFolders. The folder layout itself is
            // decided by whoever consumes the result.
            _cbSubFolders = new CheckBox
            { Content = @"Create sub-folders  (PDF\  and  DWG\)",
              IsChecked = true, FontSize = 11, Foreground = DIM,
              Margin = new Thickness(0,6,0,0) };
            folderPnl.Children.Add(_cbSubFolders);
            panel.Children.Add(folderPnl);

            // ── BUTTONS ──
            var btns = new StackPanel
            { Orientation = Orientation.Horizontal,
              HorizontalAlignment = HorizontalAlignment.Right,
              Margin = new Thickness(0,20,0,0) };
            var btnCancel = MakeBtn("Cancel", SECT, TEXT, 100, 34);
            btnCancel.Margin = new Thickness(0,0,10,0);
            // Setting DialogResult to false marks the dialog as cancelled. ExportResult stays null
            // and nothing is saved.
            btnCancel.Click += (s,e) => { DialogResult = false; Close(); };
            btns.Children.Add(btnCancel);
            var btnExport = MakeBtn("▶  Export", GREEN, Util.Rgb(0,0,0), 130, 34);
            btnExport.FontWeight = FontWeights.Bold;
            btnExport.Template   = Util.MakeDarkButtonTemplate(
                GREEN,
                Util.Rgb(0,0,0),
                Util.Rgb(30,90,40),
                Util.Rgb(100,160,100));
            btnExport.Click += OnExport;
            btns.Children.Add(btnExport);
            panel.Children.Add(btns);
            return panel;
        }

        // ── SET ALL / NONE ────────────────────────────────────────────────────
        private void SetAll(bool on)
        {
            // Only direct children that are visible checkboxes are changed, so All/None follow the
            // current filter and search. Example: with SHEETS ONLY and search "a1", All checks
            // just the matching sheets, and views keep their state.
            foreach (UIElement child in _sheetPanel.Children)
            {
                if (child.Visibility == Visibility.Visible && child is CheckBox cb)
                    cb.IsChecked = on;
            }
        }

        /// <summary>
        /// Counts checked boxes across all rows, hidden ones included, because a hidden checked row
        /// is still exported. Example: 3 sheets and 2 views checked under ALL gives "5 selected  (3
        /// sheets, 2 views)". Under SHEETS ONLY the same state reads "3 of N sheets selected".
        /// </summary>
        private void UpdateCount()
        {
            int sel  = _sheetChecks.Values.Count(c => c.IsChecked == true);
            int selV = _viewChecks.Values.Count(c => c.IsChecked == true);
            int tot  = _allSheets.Count;
            int totV = _allViews.Count;
            string filter = (_filterCombo?.SelectedItem as string) ?? "ALL";
            if (filter == "SHEETS ONLY")
                _countLabel.Text = $"{sel} of {tot} sheets selected";
            else if (filter == "VIEWS ONLY")
                _countLabel.Text = $"{selV} of {totV} views selected";
            else
                _countLabel.Text = $"{sel + selV} selected  ({sel} sheets, {selV} views)";
        }

        // ── TOKEN TOGGLE ──────────────────────────────────────────────────────
        private void ToggleToken(string paramName)
        {
            // Only parameter tokens are matched, so literal tokens are never removed here.
            // Example: defaults [Project Number, Sheet Number, Sheet Name]. Clicking Sheet Number
            // gives [Project Number, Sheet Name], and clicking it again gives [Project Number,
            // Sheet Name, Sheet Number].
            int idx = _tokens.FindIndex(t => !t.IsLiteral && t.Value == paramName);
            if (idx >= 0) _tokens.RemoveAt(idx);
            else          _tokens.Add(DrabebexNamingToken.Param(paramName));
            RefreshPreview();
        }

        // ── PREVIEW ───────────────────────────────────────────────────────────
        private void RefreshPreview()
        {
            // The name is built from the first sheet in the list, using the same BuildFileName
            // call as the export path. With no sheets, a note is shown instead, because naming
            // applies only to sheets.
            var sheet = _allSheets.FirstOrDefault();
            if (sheet == null) { _txPreview.Text = "(no sheets — naming applies to sheets only)"; return; }
            string n = DrabebexExporterCommand.BuildFileName(sheet, _tokens, _sep, _doc);
            // ".pdf" is always shown, even when only DWG is ticked.
            _txPreview.Text = "Preview: " + n + ".pdf";
        }

        // ── EXPORT ────────────────────────────────────────────────────────────
        private void OnExport(object s, RoutedEventArgs e)
        {
            // Every sheet has an entry in _sheetChecks from BuildSheetPanel, so it is indexed
            // directly. Views are guarded with ContainsKey instead.
            var selectedSheets = _allSheets
                .Where(sh => _sheetChecks[Util.EidVal(sh.Id)].IsChecked == true)
                .ToList();
            var selectedViews = _allViews
                .Where(v => _viewChecks.ContainsKey(Util.EidVal(v.Id)) && _viewChecks[Util.EidVal(v.Id)].IsChecked == true)
                .ToList();
            // Checks run in this order and stop at the first failure, leaving the dialog open so
            // the user can correct the choice.
            if (!selectedSheets.Any() && !selectedViews.Any())
                { DrabebexMsg.Box("Select at least one sheet or view.", "DRABEBEX"); return; }
            if (_cbPdf.IsChecked != true && _cbDwg.IsChecked != true)
                { DrabebexMsg.Box("Select at least one format.", "DRABEBEX"); return; }
            if (string.IsNullOrWhiteSpace(_txFolder.Text))
                { DrabebexMsg.Box("Choose an output folder first.", "DRABEBEX"); return; }

            ExportDWGSettings dwgSetup = null;
            if (_cbDwg.IsChecked == true)
            {
                // A null selection is treated as the default. A name missing from the dictionary
                // leaves dwgSetup null after TryGetValue, the same as choosing the default.
                string dwgSel = _cbDwgSetup.SelectedItem as string ?? DEFAULT_DWG;
                if (dwgSel != DEFAULT_DWG)
                    _dwgSetups.TryGetValue(dwgSel, out dwgSetup);
            }
            Element pdfSetup = null;
            if (_cbPdf.IsChecked == true)
            {
                // Same rule as DWG: the defaults entry or an unknown name both give a null
                // PdfSetup.
                string pdfSel = _cbPdfSetup.SelectedItem as string ?? "< DRABEBEX Defaults >";
                if (pdfSel != "< DRABEBEX Defaults >")
                    _pdfSetups.TryGetValue(pdfSel, out pdfSetup);
            }

            // Setups are set only for formats that are ticked, so an unticked format always
            // carries null.
            ExportResult = new DrabebexExporterResult
            {
                Sheets        = selectedSheets,
                Views         = selectedViews,
                ExportPdf     = _cbPdf.IsChecked == true,
                ExportDwg     = _cbDwg.IsChecked == true,
                OutputFolder  = _txFolder.Text.Trim(),
                SubFolders    = _cbSubFolders.IsChecked == true,
                NamingTokens  = new List<DrabebexNamingToken>(_tokens),
                Separator     = _sep,
                DwgSetup      = dwgSetup,
                PdfSetup      = pdfSetup
            };
            // Saved only after validation passes, so stored settings always describe an accepted
            // export.
            SaveSettings(ExportResult);
            // Setting DialogResult to true reports success to the ShowDialog caller.
            DialogResult = true; Close();
        }

        // ── helpers ───────────────────────────────────────────────────────────
        private static Border SectionHdr(string text)
        {
            // Grey title bar that starts each section, with a top margin that separates it from
            // the previous section.
            var b = new Border { Background = SECT,
                Padding = new Thickness(10,6,10,6), Margin = new Thickness(0,10,0,0) };
            b.Child = new TextBlock { Text = text, FontSize = 11,
                FontWeight = FontWeights.SemiBold, Foreground = TEXT };
            return b;
        }
        /// <summary>
        /// Flat button without a border. The width and height defaults are used when the caller
        /// gives no size.
        /// </summary>
        private static Button MakeBtn(string label, SolidColorBrush bg, SolidColorBrush fg,
                                      double w = 90, double h = 28)
        {
            return new Button { Content = label, Width = w, Height = h, FontSize = 11,
                Background = bg, Foreground = fg, BorderThickness = new Thickness(0),
                Padding = new Thickness(6,0,6,0), Margin = new Thickness(0,0,4,0) };
        }
        /// <summary>
        /// Single-line text box whose content is centred vertically in its fixed 28-unit height.
        /// </summary>
        private static TextBox MakeTb(int fontSize, SolidColorBrush bg)
        {
            return new TextBox { Height = 28, FontSize = fontSize, Background = bg,
                Foreground = TEXT, BorderThickness = new Thickness(0),
                Padding = new Thickness(6,4,6,4), VerticalContentAlignment = VerticalAlignment.Center };
        }
        /// <summary>
        /// A new list on every call, so toggling tokens never changes a shared default. It is used
        /// as the field initialiser and is replaced by saved tokens when any exist.
        /// </summary>
        private static List<DrabebexNamingToken> DefaultTokens()
        {
            return new List<DrabebexNamingToken>
            {
                DrabebexNamingToken.Param("Project Number"),
                DrabebexNamingToken.Param("Sheet Number"),
                DrabebexNamingToken.Param("Sheet Name")
            };
        }
    }
}
