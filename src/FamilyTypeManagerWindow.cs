/*
 * Builds a dark-themed WPF window for managing Revit families. BuildUI creates a status bar and a
 * tab control with EXPORT, IMPORT, EDIT, WORKSETS and HEALTH tabs, each a panel object that
 * reports messages back through SetStatus. The export and import panels each get a callback that
 * tells the other one its repository list changed. The class also holds its own edit, export and
 * import layouts. The edit layout lists families and types from the active document and renames
 * them in one transaction. The export layout saves editable families as .rfa files with optional
 * backups, and the import layout loads checked .rfa files from a repository folder; the repository
 * list lives in FtmSettings and feeds both repository combo boxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Grid       = System.Windows.Controls.Grid;
using Binding    = System.Windows.Data.Binding;
using TextBox    = System.Windows.Controls.TextBox;
using ComboBox   = System.Windows.Controls.ComboBox;
using Separator  = System.Windows.Controls.Separator;
using Visibility = System.Windows.Visibility;

namespace DRABEBEX
{
    /// <summary>
    /// Keeps the Revit application, UI document and document handles for its whole lifetime and
    /// hands them to every sub-panel. The Revit calls in this class are made directly from WPF
    /// event handlers.
    /// </summary>
    internal class FamilyTypeManagerWindow : Window
    {
        /// <summary>
        /// Only passed on to the sub-panels built in BuildUI.
        /// </summary>
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Used for the current selection (Selected scope) and to re-read the active document in
        /// RefreshFamilies.
        /// </summary>
        private readonly UIDocument    _uiDoc;
        /// <summary>
        /// Not readonly because RefreshFamilies replaces it with _uiDoc.Document. Rename, export
        /// and import then work on whichever document was read last.
        /// </summary>
        private          Document      _doc;

        // Controls
        private TabControl  _tabs;
        /// <summary>
        /// Both grids are given filtered copies of _allFamilyRows and _allTypeRows, so the checkbox
        /// state lives on the row objects, not on the grids.
        /// </summary>
        private DataGrid    _familyGrid, _typeGrid;
        private TextBox     _searchBox;
        private ComboBox    _catCombo;
        /// <summary>
        /// These three share the radio group "scope"; their Checked handlers set _scope and reload
        /// the family list.
        /// </summary>
        private RadioButton _rbAll, _rbActiveView, _rbSelected;
        /// <summary>
        /// Group "fkind" switches between FamilySymbol-based families and plain ElementType groups.
        /// </summary>
        private RadioButton _rbLoadable, _rbSystem;
        /// <summary>
        /// Created in BuildUI. SetStatus writes to it with no null check, so BuildUI must run
        /// before any status message.
        /// </summary>
        private TextBlock   _statusBar;

        // Info bar
        private TextBlock _infoFamName, _infoFamCat, _infoFamTypes, _infoFamInst;
        /// <summary>
        /// Each is the value TextBlock returned by MakeInfoLine and starts as "—". The family lines
        /// are set in OnFamilySelected and the type lines in OnTypeSelected.
        /// </summary>
        private TextBlock _infoTypeName, _infoTypeFam, _infoTypeCat, _infoTypeInst;

        // Rename tab
        private RadioButton _rbFullRename, _rbPrefixSuffix, _rbFindReplace;
        /// <summary>
        /// Exactly one of these panels is visible at a time; ShowRenamePanel picks it from the
        /// checked rename radio.
        /// </summary>
        private StackPanel  _pnlFullRename, _pnlPrefixSuffix, _pnlFindReplace;
        /// <summary>
        /// Read by BuildPreviewRows. Only the full-rename text is trimmed; prefix, suffix, find and
        /// replace keep their spaces.
        /// </summary>
        private TextBox _tbNewName, _tbPrefix, _tbSuffix, _tbFind, _tbReplace;
        /// <summary>
        /// Choose whether the prefix and the suffix apply to family names, type names or both. Only
        /// the type boxes start checked.
        /// </summary>
        private CheckBox _cbPrefixFam, _cbPrefixType, _cbSuffixFam, _cbSuffixType;
        /// <summary>
        /// Limit find-and-replace to family names and/or type names.
        /// </summary>
        private CheckBox _cbFrFam, _cbFrType;

        // Shared state
        private string                _catFilter  = "";
        /// <summary>
        /// Mirrors the search box on every keystroke and is applied by ApplyFamilyFilter without
        /// re-querying the document.
        /// </summary>
        private string                _searchText = "";
        /// <summary>
        /// Starts at All to match the initially checked "All Families" radio.
        /// </summary>
        private ScopeMode             _scope      = ScopeMode.All;
        /// <summary>
        /// Starts at Loadable to match the initially checked "Loadable" radio.
        /// </summary>
        private FamilyKind            _fkind      = FamilyKind.Loadable;
        /// <summary>
        /// Unfiltered master list rebuilt by RefreshFamilies. Filtering only narrows it into the
        /// family grid.
        /// </summary>
        private List<FamilyRow>       _allFamilyRows = new();
        /// <summary>
        /// Type rows of the currently selected family only. Cleared and refilled by
        /// OnFamilySelected.
        /// </summary>
        private List<TypeRow>         _allTypeRows   = new();

        // Sub-panels
        private FamExportPanel _famExport;
        private FamImportPanel _famImport;
        private FamEditPanel   _famEdit;
        private FamWsPanel     _famWs;
        private FamHealthPanel _famHealth;

        // Colors are properties, so every use gets a fresh brush from `Util.Rgb`.
        private static SolidColorBrush C_BG     => Util.Rgb(28,  28,  28);
        private static SolidColorBrush C_SECT   => Util.Rgb(42,  42,  42);
        private static SolidColorBrush C_INPUT  => Util.Rgb(55,  55,  55);
        private static SolidColorBrush C_BTN    => Util.Rgb(0,   100, 200);
        /// <summary>
        /// The hover blue doubles as the title colour for section headings in MakeSect and
        /// MakeSectPanel.
        /// </summary>
        private static SolidColorBrush C_BTN_HO => Util.Rgb(0,   120, 230);
        private static SolidColorBrush C_TEXT   => Util.Rgb(220, 220, 220);
        private static SolidColorBrush C_DIM    => Util.Rgb(130, 130, 130);
        private static SolidColorBrush C_GREEN  => Util.Rgb(40,  180, 60);
        private static SolidColorBrush C_RED    => Util.Rgb(200, 50,  50);

        // ─────────────────────────────────────────────────────
        public FamilyTypeManagerWindow(UIApplication uiApp, UIDocument uiDoc, Document doc)
        {
            // The three handles are stored before BuildUI so the sub-panels receive them.
            _uiApp = uiApp; _uiDoc = uiDoc; _doc = doc;
            // Settings load before the UI is built, so anything that reads
            // FtmSettings.Repositories during construction sees the saved list.
            FtmSettings.Load();
            // Merged into the window's own resources, so the combo-box styling covers every
            // control inside this window.
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            // All controls and sub-panels are created here, once, in the constructor.
            BuildUI();
        }

        // ─────────────────────────────────────────────────────
        private void BuildUI()
        {
            Title  = "DRABEBEX — Family Manager";
            // Width is 80% of the work area, clamped to 640–1100. A 1920-wide work area gives
            // 1536, capped to 1100; a 1280-wide one gives 1024.
            Width          = Math.Max(640, Math.Min(1100, SystemParameters.WorkArea.Width  * .80));
            // Example: a work area 1040 high gives 852.8, capped to 794; one 700 high gives 574.
            Height         = Math.Max(460, Math.Min(794, SystemParameters.WorkArea.Height * .82));  // never taller than the work area
            // Minimums take the smaller of a fixed size and 60% of the work area. At 1280 wide
            // MinWidth is 760; at 1024 wide it is 614.4.
            MinWidth       = Math.Min(760, SystemParameters.WorkArea.Width  * .60);
            MinHeight      = Math.Min(440, SystemParameters.WorkArea.Height * .60);
            // Capping at the work area keeps the window on screen even when the 640/460 floors
            // above exceed a very small work area.
            MaxWidth       = SystemParameters.WorkArea.Width;
            MaxHeight      = SystemParameters.WorkArea.Height;
            Background     = C_BG;
            Foreground     = C_TEXT;
            ResizeMode     = ResizeMode.CanResizeWithGrip;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The DockPanel holds the status bar and the tab control.
            var dp = new DockPanel();
            // The window content is the DockPanel wrapped by Util.WrapWithLogo, not the DockPanel
            // itself.
            Content = Util.WrapWithLogo(dp, showNavButtons: true);

            // Status bar
            _statusBar = new TextBlock { Text="Ready", Foreground=C_DIM, FontSize=11,
                Padding=new Thickness(6,3,6,3), Background=C_SECT };
            // The status bar is docked and added before the tab control. The tab control, as the
            // last child, then fills the remaining space under DockPanel's default LastChildFill.
            DockPanel.SetDock(_statusBar, Dock.Bottom);
            dp.Children.Add(_statusBar);

            // Tabs — custom dark template so the tab headers are dark too.
            var tabs = new TabControl()
            {
                Background      = C_BG,
                BorderThickness = new Thickness(0),
                Margin          = new Thickness(0),
                Template        = FamTabControlTemplate()
            };
            // Kept in a field so the SelectionChanged handler can compare against it and read
            // SelectedIndex.
            _tabs = tabs;
            dp.Children.Add(_tabs);

            // _famImport is still null when this lambda is created. The lambda reads the field
            // when it runs, and the null-conditional call skips it if a notification arrives
            // before the import panel exists.
            _famExport = new FamExportPanel(_uiApp, _uiDoc, m => SetStatus(m),
                () => _famImport?.RepositoriesChanged());
            // Tab order matters: EXPORT is index 0, IMPORT 1, EDIT 2, WORKSETS 3, HEALTH 4, and
            // the handler below depends on these indices.
            AddTabItem(_tabs, " EXPORT ", _famExport.Root);

            // Mirror of the export callback: a repository change on the import side tells the
            // export panel to refresh.
            _famImport = new FamImportPanel(_uiApp, _uiDoc, m => SetStatus(m),
                () => _famExport?.RepositoriesChanged());
            AddTabItem(_tabs, " IMPORT ", _famImport.Root);
            // Switching tabs reloads the import list and notifies the worksets and health panels,
            // so they show fresh data when they become visible.
            _tabs.SelectionChanged += (s, e) =>
            {
                // SelectionChanged is a bubbling routed event. ComboBoxes and DataGrids inside the
                // tab content raise it too, and the OriginalSource check keeps their selections
                // from triggering reloads. Index 1 is the IMPORT tab.
                if (ReferenceEquals(e.OriginalSource, _tabs) && _tabs.SelectedIndex == 1)
                    _famImport?.Reload();
                // Index 3 is WORKSETS and index 4 is HEALTH. Reordering the AddTabItem calls means
                // changing these numbers.
                if (ReferenceEquals(e.OriginalSource, _tabs) && _tabs.SelectedIndex == 3)
                    _famWs?.OnTabShown();
                if (ReferenceEquals(e.OriginalSource, _tabs) && _tabs.SelectedIndex == 4)
                    _famHealth?.OnTabShown();
            };

            // The edit, worksets and health panels only get the status callback, with no
            // repository notification.
            _famEdit = new FamEditPanel(_uiApp, _uiDoc, m => SetStatus(m));
            AddTabItem(_tabs, "  EDIT  ", _famEdit.Root);

            _famWs = new FamWsPanel(_uiApp, _uiDoc, m => SetStatus(m));
            AddTabItem(_tabs, " WORKSETS ", _famWs.Root);

            _famHealth = new FamHealthPanel(_uiApp, _uiDoc, m => SetStatus(m));
            AddTabItem(_tabs, " HEALTH ", _famHealth.Root);
        }

        // Theme templates can override TabItem colours, so the tab control and each
        // tab item get their own ControlTemplate with hardcoded dark colours
        // (#282828 normal / #005AAA hover / #0078D7 selected / light text).
        private static System.Windows.Controls.ControlTemplate _famTabCtl;
        /// <summary>
        /// Both templates are parsed on first use, cached in static fields, and then shared by
        /// every window and tab item.
        /// </summary>
        private static System.Windows.Controls.ControlTemplate _famTabItem;

        /// <summary>
        /// XamlReader.Parse needs the WPF presentation namespace to resolve ControlTemplate, Grid
        /// and the rest, and the x: namespace for the x:Name used in the tab item template.
        /// </summary>
        private const string XNS = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                                   "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

        /// <summary>
        /// Returns the cached TabControl template, parsing it on the first call.
        /// </summary>
        private static ControlTemplate FamTabControlTemplate()
        {
            // Row 0 is a dark header strip whose StackPanel (IsItemsHost) lays every tab header in
            // one horizontal line with no wrapping. Row 1's ContentPresenter shows the selected
            // tab's content.
            if (_famTabCtl == null)
                _famTabCtl = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate " + XNS + " TargetType=\"TabControl\">" +
                    "<Grid KeyboardNavigation.TabNavigation=\"Local\">" +
                    "<Grid.RowDefinitions><RowDefinition Height=\"Auto\"/><RowDefinition Height=\"*\"/></Grid.RowDefinitions>" +
                    "<Border Grid.Row=\"0\" Background=\"#1E1E1E\" BorderBrush=\"#3A3A3A\" BorderThickness=\"0,0,0,1\" Padding=\"12,6,12,0\">" +
                    "<StackPanel IsItemsHost=\"True\" Orientation=\"Horizontal\"/></Border>" +
                    "<ContentPresenter Grid.Row=\"1\" ContentSource=\"SelectedContent\"/>" +
                    "</Grid></ControlTemplate>");
            return _famTabCtl;
        }

        /// <summary>
        /// Returns the cached TabItem template, parsing it on the first call.
        /// </summary>
        private static ControlTemplate FamTabItemTemplate()
        {
            // The IsSelected trigger comes after IsMouseOver, so when both apply the later one
            // wins and a selected tab keeps its selected blue under the mouse. RecognizesAccessKey
            // False shows underscores in headers literally.
            if (_famTabItem == null)
                _famTabItem = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate " + XNS + " TargetType=\"TabItem\">" +
                    "<Border x:Name=\"bd\" Background=\"#282828\" Height=\"30\" Margin=\"0,0,2,0\" Padding=\"16,0,16,0\" Cursor=\"Hand\" TextElement.Foreground=\"#8C8C8C\">" +
                    "<ContentPresenter ContentSource=\"Header\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Center\" RecognizesAccessKey=\"False\"/></Border>" +
                    "<ControlTemplate.Triggers>" +
                    "<Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"bd\" Property=\"Background\" Value=\"#005AAA\"/>" +
                    "<Setter TargetName=\"bd\" Property=\"TextElement.Foreground\" Value=\"#DCDCDC\"/></Trigger>" +
                    "<Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"bd\" Property=\"Background\" Value=\"#0078D7\"/>" +
                    "<Setter TargetName=\"bd\" Property=\"TextElement.Foreground\" Value=\"#DCDCDC\"/>" +
                    "<Setter Property=\"FontWeight\" Value=\"SemiBold\"/></Trigger>" +
                    "</ControlTemplate.Triggers></ControlTemplate>");
            return _famTabItem;
        }

        // Apply the dark button template to every real action button in a panel's
        // logical tree (skips the transparent-background buttons used as text links).
        private static void FamRestyleButtons(System.Windows.DependencyObject d)
        {
            // Null ends the recursion quietly, so callers can pass any element.
            if (d == null) return;
            // Only Button instances are restyled; other controls pass straight through to the
            // child walk.
            if (d is System.Windows.Controls.Button btn)
            {
                var bg = btn.Background as System.Windows.Media.SolidColorBrush;
                // "Transparent" means no background at all or a SolidColorBrush with alpha 0,
                // which is how link-style buttons are built. Gradient or other non-solid brushes
                // count as not transparent and are restyled.
                bool transparent = btn.Background == null ||
                                   (bg != null && bg.Color.A == 0);
                if (!transparent)
                {
                    // Replaces the whole template with the shared dark one; clearing
                    // FocusVisualStyle removes the dashed keyboard-focus rectangle.
                    btn.Template        = SgUi.DarkBtnTemplate();
                    btn.FocusVisualStyle = null;
                    btn.BorderBrush     = Util.Rgb(70, 70, 70);
                    btn.BorderThickness = new System.Windows.Thickness(1);
                    btn.FontWeight      = System.Windows.FontWeights.SemiBold;
                    btn.Cursor          = System.Windows.Input.Cursors.Hand;
                }
            }
            // Walks the logical tree, so a button created inside a control template is not
            // reached. Children that are plain strings or other non-DependencyObject content fall
            // out at the type test below.
            foreach (object child in
                     System.Windows.LogicalTreeHelper.GetChildren(d))
            {
                // Recursion depth equals the nesting depth of the panel's layout.
                if (child is System.Windows.DependencyObject cd) FamRestyleButtons(cd);
            }
        }

        // One tab item = one content area. The header is the tab label; the
        // content is the panel.
        private void AddTabItem(System.Windows.Controls.TabControl tc, string header, System.Windows.UIElement content)
        {
            // Restyle the panel's action buttons before the tab is added.
            FamRestyleButtons(content);
            // Tab header uses the dark tab item template.
            var tab = new System.Windows.Controls.TabItem
            {
                Header = (header ?? "").Trim(),
                Content = content,
                Background = C_SECT,
                Foreground = C_TEXT,
                BorderThickness = new System.Windows.Thickness(0),
                Padding = new System.Windows.Thickness(0),
                FontSize = 11,
                FocusVisualStyle = null,
                Template = FamTabItemTemplate()
            };
            // Trimming the header drops the padding spaces in labels like " EXPORT ", so header
            // width comes from the template's 16-pixel padding alone.
            tc.Items.Add(tab);
        }

        // EDIT tab: scope/source/category/search bar, families and types grids,
        // info and rename method.
        private System.Windows.UIElement BuildEditTab()
        {
            // Builds the edit layout and fills the fields used by RefreshFamilies,
            // ApplyFamilyFilter, the selection handlers and the rename methods. LastChildFill lets
            // the three-column grid take everything below the top bar.
            DockPanel root = new DockPanel() { Background = C_BG, LastChildFill = true };

            // A WrapPanel, so the scope, source, category and search controls flow onto a second
            // line in a narrow window.
            WrapPanel topBar = new WrapPanel()
            {
                Background = C_SECT,
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 4)
            };
            DockPanel.SetDock(topBar, Dock.Top);
            root.Children.Add(topBar);

            topBar.Children.Add(MakeLabel("  Scope: "));
            // "All Families" is created already checked, before its Checked handler is attached,
            // so building the tab does not trigger a document query.
            _rbAll        = MakeRadio("All Families", "scope", true);
            _rbActiveView = MakeRadio("Active View",  "scope");
            _rbSelected   = MakeRadio("Selected",     "scope");
            // Each Checked handler stores the new scope and reloads. Unchecked needs no handler,
            // because checking another radio in the group always raises Checked on that radio.
            _rbAll.Checked        += (s,e) => { _scope = ScopeMode.All;        RefreshFamilies(); };
            _rbActiveView.Checked += (s,e) => { _scope = ScopeMode.ActiveView;  RefreshFamilies(); };
            _rbSelected.Checked   += (s,e) => { _scope = ScopeMode.Selected;    RefreshFamilies(); };
            topBar.Children.Add(_rbAll);
            topBar.Children.Add(_rbActiveView);
            topBar.Children.Add(_rbSelected);
            topBar.Children.Add(MakeSep());

            topBar.Children.Add(MakeLabel("  Source: "));
            _rbLoadable = MakeRadio("Loadable", "fkind", true);
            _rbSystem   = MakeRadio("System",   "fkind");
            // Changing the source switches RefreshFamilies between LoadLoadableFamilies and
            // LoadSystemFamilies.
            _rbLoadable.Checked += (s,e) => { _fkind = FamilyKind.Loadable; RefreshFamilies(); };
            _rbSystem.Checked   += (s,e) => { _fkind = FamilyKind.System;   RefreshFamilies(); };
            topBar.Children.Add(_rbLoadable);
            topBar.Children.Add(_rbSystem);
            topBar.Children.Add(MakeSep());

            topBar.Children.Add(MakeLabel("  Category: "));
            _catCombo = new ComboBox { MinWidth = 180, Margin = new Thickness(4,4,0,4), Background = C_INPUT, Foreground = C_TEXT };
            // SelectedItem is a category string. No selection maps to "", which ApplyFamilyFilter
            // treats as no category filter. A category change triggers a full reload, not just a
            // re-filter.
            _catCombo.SelectionChanged += (s,e) =>
            {
                _catFilter = _catCombo.SelectedItem as string ?? "";
                RefreshFamilies();
            };
            topBar.Children.Add(_catCombo);

            topBar.Children.Add(MakeLabel("  Search: "));
            _searchBox = new TextBox { Width=150, Margin=new Thickness(4,4,4,4),
                Background=C_INPUT, Foreground=C_TEXT, BorderBrush=C_DIM,
                BorderThickness=new Thickness(1), Padding=new Thickness(4,2,4,2), FontSize=11 };
            // Typing only re-filters the cached rows; it never queries the document.
            _searchBox.TextChanged += (s,e) => { _searchText = _searchBox.Text; ApplyFamilyFilter(); };
            topBar.Children.Add(_searchBox);

            // Manual reload for changes made in the model since the last query.
            var refreshBtn = MakeBtn("↻ Refresh", C_INPUT, C_TEXT, RefreshFamilies);
            topBar.Children.Add(refreshBtn);

            // Three-column grid: Families | Types | Info · Rename method.
            Grid cols = new Grid();
            // Star widths 1.4 : 1.4 : 1.0 split the space proportionally. At 1100 pixels that is
            // about 405, 405 and 289.
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            root.Children.Add(cols);

            // ── Column 0: Families
            var fp = MakeSectPanel("FAMILIES");
            Grid.SetColumn(fp, 0);
            cols.Children.Add(fp);

            _familyGrid = MakeDataGrid();
            // The TwoWay binding writes each checkbox back to the row's IsChecked, which
            // BuildPreviewRows reads to decide what to rename.
            _familyGrid.Columns.Add(new DataGridCheckBoxColumn
                { Header = "☐", Binding = new Binding("IsChecked") { Mode = BindingMode.TwoWay }, Width = 30 });
            _familyGrid.Columns.Add(new DataGridTextColumn { Header = "Category", Binding = new Binding("CategoryName"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _familyGrid.Columns.Add(new DataGridTextColumn { Header = "Family",   Binding = new Binding("FamilyName"),   Width = new DataGridLength(1.5, DataGridLengthUnitType.Star) });
            _familyGrid.Columns.Add(new DataGridTextColumn { Header = "Types",    Binding = new Binding("TypeCount"),    Width = 50 });
            _familyGrid.Columns.Add(new DataGridTextColumn { Header = "Instances",Binding = new Binding("InstanceCount"),Width = 70 });
            // Selecting a family fills the INFO lines and rebuilds the type grid.
            _familyGrid.SelectionChanged += OnFamilySelected;

            var fBtnRow = new WrapPanel { Margin=new Thickness(4) };
            // All/None touch only the rows currently in the grid, so rows hidden by the category
            // or search filter keep their state.
            fBtnRow.Children.Add(MakeBtn("☑ All",  C_INPUT, C_TEXT, () => SetAllFamilies(true)));
            fBtnRow.Children.Add(MakeBtn("☐ None", C_INPUT, C_TEXT, () => SetAllFamilies(false)));
            ((StackPanel)fp.Child).Children.Add(fBtnRow);
            ((StackPanel)fp.Child).Children.Add(_familyGrid);

            // ── Column 1: Types
            var tp = MakeSectPanel("TYPES");
            Grid.SetColumn(tp, 1);
            cols.Children.Add(tp);

            // The type grid is empty until a family is selected.
            _typeGrid = MakeDataGrid();
            _typeGrid.Columns.Add(new DataGridCheckBoxColumn
                { Header = "☐", Binding = new Binding("IsChecked") { Mode = BindingMode.TwoWay }, Width = 30 });
            _typeGrid.Columns.Add(new DataGridTextColumn { Header = "Type",   Binding = new Binding("TypeName"),   Width = new DataGridLength(1.5, DataGridLengthUnitType.Star) });
            _typeGrid.Columns.Add(new DataGridTextColumn { Header = "Family", Binding = new Binding("FamilyName"), Width = new DataGridLength(1,   DataGridLengthUnitType.Star) });
            _typeGrid.Columns.Add(new DataGridTextColumn { Header = "Inst.",  Binding = new Binding("InstanceCount"),Width = 50 });
            _typeGrid.SelectionChanged += OnTypeSelected;

            var tBtnRow = new WrapPanel { Margin=new Thickness(4) };
            // Same as the family buttons: only the rows currently listed in the type grid are
            // changed.
            tBtnRow.Children.Add(MakeBtn("☑ All",  C_INPUT, C_TEXT, () => SetAllTypes(true)));
            tBtnRow.Children.Add(MakeBtn("☐ None", C_INPUT, C_TEXT, () => SetAllTypes(false)));
            ((StackPanel)tp.Child).Children.Add(tBtnRow);
            ((StackPanel)tp.Child).Children.Add(_typeGrid);

            // ── Column 2: Right panel — Info · Rename method
            var rp = new StackPanel { Margin = new Thickness(4) };
            Grid.SetColumn(rp, 2);
            cols.Children.Add(rp);

            // INFO row
            var infoSect = MakeSect("INFO");
            rp.Children.Add(infoSect);
            // Each call appends a label/value row to infoSect and returns the value TextBlock for
            // later updates.
            _infoFamName  = MakeInfoLine(infoSect, "Family:",    "—");
            _infoFamCat   = MakeInfoLine(infoSect, "Category:",  "—");
            _infoFamTypes = MakeInfoLine(infoSect, "Types:",     "—");
            _infoFamInst  = MakeInfoLine(infoSect, "Instances:", "—");
            // Separates the family facts above from the type facts below.
            infoSect.Children.Add(new Separator { Margin = new Thickness(0, 4, 0, 4), Background = C_INPUT });
            _infoTypeName = MakeInfoLine(infoSect, "Type:",      "—");
            _infoTypeFam  = MakeInfoLine(infoSect, "Family:",    "—");
            _infoTypeCat  = MakeInfoLine(infoSect, "Category:",  "—");
            _infoTypeInst = MakeInfoLine(infoSect, "Instances:", "—");

            // RENAME METHOD — Full rename, Prefix/Suffix or Find & Replace.
            var renSect = MakeSect("RENAME METHOD");
            rp.Children.Add(renSect);
            // Group "rename". Full Rename is checked by default, which matches the full-rename
            // panel being the only visible one at start.
            _rbFullRename   = MakeRadio("Full Rename",     "rename", true);
            _rbPrefixSuffix = MakeRadio("Prefix / Suffix", "rename");
            _rbFindReplace  = MakeRadio("Find & Replace",  "rename");
            renSect.Children.Add(_rbFullRename);
            renSect.Children.Add(_rbPrefixSuffix);
            renSect.Children.Add(_rbFindReplace);

            // Full rename
            _pnlFullRename = new StackPanel { Margin = new Thickness(0,4,0,0) };
            // Full-rename input; with several rows checked, BuildPreviewRows adds numeric suffixes
            // to this text.
            _pnlFullRename.Children.Add(MakeLabel("New Name:"));
            _tbNewName = new TextBox { Background=C_INPUT, Foreground=C_TEXT,
                Margin=new Thickness(0,2,0,4), Padding=new Thickness(4,2,4,2), FontSize=11 };
            _pnlFullRename.Children.Add(_tbNewName);
            renSect.Children.Add(_pnlFullRename);

            // Prefix/Suffix
            _pnlPrefixSuffix = new StackPanel { Margin = new Thickness(0,4,0,0), Visibility = Visibility.Collapsed };
            // Prefix and suffix are kept verbatim, including spaces.
            _pnlPrefixSuffix.Children.Add(MakeLabel("Prefix:"));
            _tbPrefix = new TextBox { Background=C_INPUT, Foreground=C_TEXT,
                Margin=new Thickness(0,2,0,2), Padding=new Thickness(4,2,4,2), FontSize=11 };
            _pnlPrefixSuffix.Children.Add(_tbPrefix);
            _cbPrefixFam  = new CheckBox { Content="Apply to Family Names", Foreground=C_TEXT, Margin=new Thickness(0,2,0,0) };
            // Type names are the default target for the prefix; family names must be opted into.
            _cbPrefixType = new CheckBox { Content="Apply to Type Names",   Foreground=C_TEXT, Margin=new Thickness(0,2,0,0), IsChecked=true };
            _pnlPrefixSuffix.Children.Add(_cbPrefixFam);
            _pnlPrefixSuffix.Children.Add(_cbPrefixType);
            _pnlPrefixSuffix.Children.Add(MakeLabel("Suffix:"));
            _tbSuffix = new TextBox { Background=C_INPUT, Foreground=C_TEXT,
                Margin=new Thickness(0,2,0,2), Padding=new Thickness(4,2,4,2), FontSize=11 };
            _pnlPrefixSuffix.Children.Add(_tbSuffix);
            _cbSuffixFam  = new CheckBox { Content="Apply to Family Names", Foreground=C_TEXT, Margin=new Thickness(0,2,0,0) };
            // Same defaults as the prefix: type names on, family names off.
            _cbSuffixType = new CheckBox { Content="Apply to Type Names",   Foreground=C_TEXT, Margin=new Thickness(0,2,0,0), IsChecked=true };
            _pnlPrefixSuffix.Children.Add(_cbSuffixFam);
            _pnlPrefixSuffix.Children.Add(_cbSuffixType);
            renSect.Children.Add(_pnlPrefixSuffix);

            // Find/Replace
            _pnlFindReplace = new StackPanel { Margin = new Thickness(0,4,0,0), Visibility = Visibility.Collapsed };
            // The find text is matched case-sensitively and every occurrence is replaced.
            _pnlFindReplace.Children.Add(MakeLabel("Find:"));
            _tbFind = new TextBox { Background=C_INPUT, Foreground=C_TEXT,
                Margin=new Thickness(0,2,0,4), Padding=new Thickness(4,2,4,2), FontSize=11 };
            _pnlFindReplace.Children.Add(_tbFind);
            _pnlFindReplace.Children.Add(MakeLabel("Replace With:"));
            _tbReplace = new TextBox { Background=C_INPUT, Foreground=C_TEXT,
                Margin=new Thickness(0,2,0,4), Padding=new Thickness(4,2,4,2), FontSize=11 };
            _pnlFindReplace.Children.Add(_tbReplace);
            _cbFrFam  = new CheckBox { Content="Family Names", Foreground=C_TEXT, Margin=new Thickness(0,2,0,0) };
            // Type names are on by default; family names must be opted into.
            _cbFrType = new CheckBox { Content="Type Names",   Foreground=C_TEXT, Margin=new Thickness(0,2,0,0), IsChecked=true };
            _pnlFindReplace.Children.Add(_cbFrFam);
            _pnlFindReplace.Children.Add(_cbFrType);
            renSect.Children.Add(_pnlFindReplace);

            // Switching the method only changes which input panel is visible; the values typed in
            // the hidden panels are kept.
            _rbFullRename.Checked   += (s,e) => ShowRenamePanel(0);
            _rbPrefixSuffix.Checked += (s,e) => ShowRenamePanel(1);
            _rbFindReplace.Checked  += (s,e) => ShowRenamePanel(2);

            var rBtnRow = new WrapPanel { Margin=new Thickness(0,8,0,0) };
            renSect.Children.Add(rBtnRow);
            // Preview and Apply each rebuild the rows from the current controls, so the preview
            // matches Apply only if nothing changes between the two clicks.
            rBtnRow.Children.Add(MakeBtn("Preview", C_BTN,   C_TEXT, OnPreviewRename));
            rBtnRow.Children.Add(MakeBtn("Apply",   C_GREEN, C_TEXT, OnApplyRename));
            return root;
        }

        /// <summary>
        /// Index 0 shows the full-rename panel, 1 the prefix/suffix panel, 2 the find/replace
        /// panel. Any other value hides all three.
        /// </summary>
        private void ShowRenamePanel(int idx)
        {
            _pnlFullRename.Visibility   = idx == 0 ? Visibility.Visible : Visibility.Collapsed;
            _pnlPrefixSuffix.Visibility = idx == 1 ? Visibility.Visible : Visibility.Collapsed;
            _pnlFindReplace.Visibility  = idx == 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── EXPORT TAB ───────────────────────────────
        private DataGrid _exportGrid;
        /// <summary>
        /// Lists FtmSettings.Repositories by Name; DoExport writes into the selected entry's Path.
        /// </summary>
        private ComboBox _repoCombo;
        private CheckBox _cbGroupByCategory, _cbBackup;
        /// <summary>
        /// Parsed in DoExport; text that is not a number falls back to 5.
        /// </summary>
        private TextBox  _tbMaxBackups;
        private DataGrid _exportResultsGrid;
        private RadioButton _rbExportAll, _rbExportActiveView, _rbExportSelected;
        /// <summary>
        /// Exists only after BuildExportTab, hence the null check in SetExportStatus.
        /// </summary>
        private TextBlock _exportStatusBar;

        // ── IMPORT TAB ───────────────────────────────
        private ComboBox _importRepoCombo;
        private ComboBox _importCatCombo;
        private DataGrid _importGrid;
        private TextBox  _importSearchBox;
        private DataGrid _importResultsGrid;
        private TextBlock _importStatusBar;
        /// <summary>
        /// The last scanned import rows in disk order; the grid gets its own sorted copy.
        /// </summary>
        private List<ImportFileRow> _importFileRows = new();

        /// <summary>
        /// Builds the export layout: scope, family list and results on the left (2 stars),
        /// repository, options and actions on the right (1 star).
        /// </summary>
        private System.Windows.UIElement BuildExportTab()
        {
            var root = new DockPanel { Background = C_BG };

            // Status bar
            _exportStatusBar = new TextBlock { Foreground = C_DIM, FontSize = 11,
                Padding = new Thickness(6,3,6,3), Background = C_SECT };
            DockPanel.SetDock(_exportStatusBar, Dock.Bottom);
            root.Children.Add(_exportStatusBar);

            // Left/Right split
            var cols = new Grid();
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(cols);

            // ── LEFT COLUMN ──
            var leftCol = new StackPanel { Margin = new Thickness(4) };
            Grid.SetColumn(leftCol, 0);
            cols.Children.Add(leftCol);

            // SCOPE
            var scopeSect = MakeSect("SCOPE");
            leftCol.Children.Add(scopeSect);
            // Group "expscope" is separate from the edit tab's "scope" group. Radios sharing a
            // GroupName in one window uncheck each other, so reusing "scope" would couple the two
            // tabs.
            _rbExportAll        = MakeRadio("All Families",  "expscope", true);
            _rbExportActiveView = MakeRadio("Active View",   "expscope");
            _rbExportSelected   = MakeRadio("Selected",      "expscope");
            scopeSect.Children.Add(_rbExportAll);
            scopeSect.Children.Add(_rbExportActiveView);
            scopeSect.Children.Add(_rbExportSelected);
            {
                // The export list stays empty until this button runs OnLoadExportFamilies with the
                // chosen scope.
                var loadBtn = MakeBtn("Load Families", C_BTN, C_TEXT, OnLoadExportFamilies);
                scopeSect.Children.Add(loadBtn);
            }

            // FAMILIES list
            var famSect = MakeSect("FAMILIES TO EXPORT");
            leftCol.Children.Add(famSect);

            // Same columns as the edit family grid, but rows come from OnLoadExportFamilies, which
            // leaves InstanceCount at its default.
            _exportGrid = MakeDataGrid();
            _exportGrid.Columns.Add(new DataGridCheckBoxColumn
                { Header="☐", Binding=new Binding("IsChecked"){Mode=BindingMode.TwoWay}, Width=30 });
            _exportGrid.Columns.Add(new DataGridTextColumn { Header="Category", Binding=new Binding("CategoryName"), Width=new DataGridLength(1,DataGridLengthUnitType.Star) });
            _exportGrid.Columns.Add(new DataGridTextColumn { Header="Family",   Binding=new Binding("FamilyName"),   Width=new DataGridLength(2,DataGridLengthUnitType.Star) });
            _exportGrid.Columns.Add(new DataGridTextColumn { Header="Types",    Binding=new Binding("TypeCount"),    Width=50 });
            _exportGrid.Columns.Add(new DataGridTextColumn { Header="Instances",Binding=new Binding("InstanceCount"),Width=70 });
            // A fixed height keeps the results section below visible inside the scrolling-free
            // StackPanel.
            _exportGrid.Height = 260;
            famSect.Children.Add(_exportGrid);

            var allNoneRow = new WrapPanel { Margin=new Thickness(0,4,0,0) };
            // A null ItemsSource becomes an empty array, so the buttons do nothing before Load
            // Families has run.
            allNoneRow.Children.Add(MakeBtn("☑ All",  C_INPUT, C_TEXT, () => { foreach (var r in (_exportGrid.ItemsSource as System.Collections.IEnumerable ?? Array.Empty<FamilyRow>()).Cast<FamilyRow>()) r.IsChecked = true; }));
            allNoneRow.Children.Add(MakeBtn("☐ None", C_INPUT, C_TEXT, () => { foreach (var r in (_exportGrid.ItemsSource as System.Collections.IEnumerable ?? Array.Empty<FamilyRow>()).Cast<FamilyRow>()) r.IsChecked = false; }));
            famSect.Children.Add(allNoneRow);

            // EXPORT RESULTS
            var expResSect = MakeSect("EXPORT RESULTS");
            leftCol.Children.Add(expResSect);
            // Columns bind to the Family, Status, Location and Reason properties that DoExport
            // sets on each result.
            _exportResultsGrid = MakeDataGrid();
            _exportResultsGrid.Columns.Add(new DataGridTextColumn { Header="Family",   Binding=new Binding("Family"),   Width=new DataGridLength(1.5,DataGridLengthUnitType.Star) });
            _exportResultsGrid.Columns.Add(new DataGridTextColumn { Header="Status",   Binding=new Binding("Status"),   Width=80 });
            _exportResultsGrid.Columns.Add(new DataGridTextColumn { Header="Location", Binding=new Binding("Location"), Width=new DataGridLength(2,DataGridLengthUnitType.Star) });
            _exportResultsGrid.Columns.Add(new DataGridTextColumn { Header="Reason",   Binding=new Binding("Reason"),   Width=new DataGridLength(1,DataGridLengthUnitType.Star) });
            _exportResultsGrid.Height = 130;
            expResSect.Children.Add(_exportResultsGrid);

            // ── RIGHT COLUMN ──
            var rightCol = new StackPanel { Margin = new Thickness(4) };
            Grid.SetColumn(rightCol, 1);
            cols.Children.Add(rightCol);

            // REPOSITORY
            var repSect = MakeSect("REPOSITORY");
            rightCol.Children.Add(repSect);
            // Filled by the RefreshRepoCombo call at the end of this method.
            _repoCombo = new ComboBox { Background = C_INPUT, Foreground = C_TEXT,
                Margin = new Thickness(0,2,0,4) };
            repSect.Children.Add(_repoCombo);
            repSect.Children.Add(MakeBtn("Add Repository...",   C_INPUT, C_TEXT, OnAddRepo));
            repSect.Children.Add(MakeBtn("Remove Repository",   C_INPUT, C_TEXT, OnRemoveRepo));
            repSect.Children.Add(MakeBtn("Open Folder",         C_INPUT, C_TEXT, OnOpenRepoFolder));

            // OPTIONS
            var optSect = MakeSect("OPTIONS");
            rightCol.Children.Add(optSect);
            // Both options start checked: files go into per-category subfolders and an existing
            // file is backed up before it is overwritten.
            _cbGroupByCategory = new CheckBox { Content="Group by Category",  Foreground=C_TEXT, IsChecked=true, Margin=new Thickness(0,2,0,2) };
            _cbBackup          = new CheckBox { Content="Create Backup",      Foreground=C_TEXT, IsChecked=true, Margin=new Thickness(0,2,0,2) };
            optSect.Children.Add(_cbGroupByCategory);
            optSect.Children.Add(_cbBackup);
            {
                var bkRow = new StackPanel { Orientation=Orientation.Horizontal, Margin=new Thickness(0,2,0,2) };
                bkRow.Children.Add(new TextBlock { Text="Max Backups:", Foreground=C_TEXT,
                    VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(0,0,6,0) });
                // Default backup limit; see CreateBackup for how the number is used.
                _tbMaxBackups = new TextBox { Text="5", Width=40, Background=C_INPUT, Foreground=C_TEXT,
                    Padding=new Thickness(4,2,4,2), FontSize=11 };
                bkRow.Children.Add(_tbMaxBackups);
                optSect.Children.Add(bkRow);
            }

            // ACTION
            var actSect = MakeSect("ACTION");
            rightCol.Children.Add(actSect);
            // Export Selected exports only checked rows; Export All exports every loaded row
            // regardless of checks.
            actSect.Children.Add(MakeBtn("Export Selected", C_BTN,   C_TEXT, OnExportSelected));
            actSect.Children.Add(MakeBtn("Export All",      C_INPUT, C_TEXT, OnExportAll));

            // Populate repo combo on first load
            RefreshRepoCombo(_repoCombo);

            return root;
        }

        /// <summary>
        /// Builds the import layout: repository, category and search filters with the file list and
        /// results on the left, the import action on the right.
        /// </summary>
        private System.Windows.UIElement BuildImportTab()
        {
            var root = new DockPanel { Background = C_BG };

            _importStatusBar = new TextBlock { Foreground = C_DIM, FontSize = 11,
                Padding = new Thickness(6,3,6,3), Background = C_SECT };
            DockPanel.SetDock(_importStatusBar, Dock.Bottom);
            root.Children.Add(_importStatusBar);

            // Left/Right split
            var cols = new Grid();
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(cols);

            // ── LEFT COLUMN ──
            var leftCol = new StackPanel { Margin = new Thickness(4) };
            Grid.SetColumn(leftCol, 0);
            cols.Children.Add(leftCol);

            var browseSect = MakeSect("BROWSE REPOSITORY");
            leftCol.Children.Add(browseSect);

            {
                var repRow = new StackPanel { Orientation=Orientation.Horizontal, Margin=new Thickness(0,2,0,4) };
                repRow.Children.Add(new TextBlock { Text="Repository: ", Foreground=C_TEXT,
                    VerticalAlignment=VerticalAlignment.Center, Width=80 });
                // Shares FtmSettings.Repositories with the export combo.
                _importRepoCombo = new ComboBox { Background=C_INPUT, Foreground=C_TEXT, Width=200 };
                repRow.Children.Add(_importRepoCombo);
                repRow.Children.Add(MakeBtn("Open Folder", C_INPUT, C_TEXT, OnOpenImportFolder));
                browseSect.Children.Add(repRow);

                var catRow = new StackPanel { Orientation=Orientation.Horizontal, Margin=new Thickness(0,2,0,4) };
                catRow.Children.Add(new TextBlock { Text="Category: ", Foreground=C_TEXT,
                    VerticalAlignment=VerticalAlignment.Center, Width=80 });
                // Filled by PopulateImportCategories; the first entry, "", means the whole
                // repository.
                _importCatCombo = new ComboBox { Background=C_INPUT, Foreground=C_TEXT, Width=200 };
                catRow.Children.Add(_importCatCombo);
                browseSect.Children.Add(catRow);

                var searchRow = new StackPanel { Orientation=Orientation.Horizontal, Margin=new Thickness(0,2,0,4) };
                searchRow.Children.Add(new TextBlock { Text="Search: ", Foreground=C_TEXT,
                    VerticalAlignment=VerticalAlignment.Center, Width=80 });
                _importSearchBox = new TextBox { Width=200, Background=C_INPUT, Foreground=C_TEXT,
                    Padding=new Thickness(4,2,4,2), FontSize=11 };
                // Each keystroke rescans the repository on disk through RefreshImportGrid.
                _importSearchBox.TextChanged += (s,e) => RefreshImportGrid();
                searchRow.Children.Add(_importSearchBox);
                browseSect.Children.Add(searchRow);

                // Rescans the disk so files added outside the tool appear.
                browseSect.Children.Add(MakeBtn("Refresh", C_INPUT, C_TEXT, RefreshImportGrid));
            }

            // AVAILABLE FAMILIES
            var famSect = MakeSect("AVAILABLE FAMILIES");
            leftCol.Children.Add(famSect);
            // Rows are ImportFileRow objects; the checkbox binds TwoWay so OnImportSelected can
            // read IsChecked.
            _importGrid = MakeDataGrid();
            _importGrid.Columns.Add(new DataGridCheckBoxColumn
                { Header="☐", Binding=new Binding("IsChecked"){Mode=BindingMode.TwoWay}, Width=30 });
            _importGrid.Columns.Add(new DataGridTextColumn { Header="Family",   Binding=new Binding("Name"),         Width=new DataGridLength(2,DataGridLengthUnitType.Star) });
            _importGrid.Columns.Add(new DataGridTextColumn { Header="Category", Binding=new Binding("Category"),     Width=new DataGridLength(1,DataGridLengthUnitType.Star) });
            _importGrid.Columns.Add(new DataGridTextColumn { Header="File",     Binding=new Binding("FileName"),     Width=new DataGridLength(1.5,DataGridLengthUnitType.Star) });
            _importGrid.Columns.Add(new DataGridTextColumn { Header="Modified", Binding=new Binding("LastModified"), Width=120 });
            _importGrid.Height = 260;
            famSect.Children.Add(_importGrid);

            var allRow = new WrapPanel { Margin=new Thickness(0,4,0,0) };
            allRow.Children.Add(MakeBtn("☑ All",  C_INPUT, C_TEXT, () => SetAllImportRows(true)));
            allRow.Children.Add(MakeBtn("☐ None", C_INPUT, C_TEXT, () => SetAllImportRows(false)));
            famSect.Children.Add(allRow);

            // IMPORT RESULTS
            var resSect = MakeSect("IMPORT RESULTS");
            leftCol.Children.Add(resSect);
            _importResultsGrid = MakeDataGrid();
            _importResultsGrid.Columns.Add(new DataGridTextColumn { Header="Family", Binding=new Binding("FamilyName"), Width=new DataGridLength(2,DataGridLengthUnitType.Star) });
            _importResultsGrid.Columns.Add(new DataGridTextColumn { Header="Status", Binding=new Binding("Status"),     Width=80 });
            _importResultsGrid.Columns.Add(new DataGridTextColumn { Header="Reason", Binding=new Binding("Reason"),     Width=new DataGridLength(1,DataGridLengthUnitType.Star) });
            _importResultsGrid.Height = 110;
            resSect.Children.Add(_importResultsGrid);

            // ── RIGHT COLUMN ──
            var rightCol = new StackPanel { Margin = new Thickness(4) };
            Grid.SetColumn(rightCol, 1);
            cols.Children.Add(rightCol);

            var actSect = MakeSect("ACTION");
            rightCol.Children.Add(actSect);
            actSect.Children.Add(MakeBtn("Import Selected", C_BTN, C_TEXT, OnImportSelected));
            // States the conflict rule OnImportSelected applies: a same-named family in the
            // project triggers a Skip or Load/Update prompt.
            actSect.Children.Add(new TextBlock
            {
                Text = "If a Family already exists in the\nproject you will be prompted\nto Skip or Load/Update.",
                Foreground = C_DIM, FontSize = 10,
                Margin = new Thickness(0,8,0,0), TextWrapping=TextWrapping.Wrap
            });

            // A repository change repopulates the category list, which resets to the "" entry, and
            // then rescans.
            _importRepoCombo.SelectionChanged += (s,e) => { PopulateImportCategories(); RefreshImportGrid(); };
            _importCatCombo.SelectionChanged  += (s,e) => RefreshImportGrid();

            // When repositories exist, RefreshRepoCombo selects index 0, which already fires the
            // handler above because it is attached first.
            RefreshRepoCombo(_importRepoCombo);
            // Setting index 0 again is not a change and raises nothing, so categories are
            // populated explicitly.
            if (_importRepoCombo.Items.Count > 0) { _importRepoCombo.SelectedIndex = 0; PopulateImportCategories(); }

            return root;
        }

        // ─────────────────────────────────────────────────────
        //  DATA
        // ─────────────────────────────────────────────────────
        private void RefreshFamilies()
        {
            // Any exception from the Revit queries ends up as an error message in the status bar
            // instead of escaping the event handler.
            try
            {
                // Re-reads the active document each time, so a reload follows a document switch.
                _doc = _uiDoc?.Document;
                // With no document the old rows and grids are left as they were.
                if (_doc == null) return;
                // Both lists are cleared first, so rows from the previous source or scope never
                // mix with new ones.
                _allFamilyRows.Clear();
                _allTypeRows.Clear();
                // The source radio picks how rows are built; both builders append to
                // _allFamilyRows and sort it.
                if (_fkind == FamilyKind.Loadable)
                    LoadLoadableFamilies();
                else
                    LoadSystemFamilies();
                // The combo is rebuilt before filtering, so a category that no longer exists is
                // dropped from _catFilter before it can hide every row.
                PopulateCategoryCombo();
                ApplyFamilyFilter();
                // The count is the unfiltered total, not what the grid shows.
                SetStatus($"Loaded {_allFamilyRows.Count} families.");
            }
            catch (Exception ex) { SetStatus("Error: " + ex.Message); }
        }

        private void LoadLoadableFamilies()
        {
            // Null means no scope restriction; otherwise only families with an instance whose id
            // is in this set are kept.
            ICollection<ElementId> scopeIds = null;
            if (_scope == ScopeMode.ActiveView)
            {
                var view = _doc.ActiveView;
                // Collects the ids of every non-type element visible in the active view into a
                // HashSet, so the many Contains calls below are cheap.
                scopeIds = new FilteredElementCollector(_doc, view.Id)
                    .WhereElementIsNotElementType().Select(e => e.Id).ToHashSet();
            }
            else if (_scope == ScopeMode.Selected)
            {
                // The current selection ids; nothing selected gives an empty set and therefore no
                // rows.
                scopeIds = _uiDoc.Selection.GetElementIds();
            }

            // Every FamilySymbol in the document, placed or not.
            var all = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            // Maps type id to instance count over the whole document; scope filters which families
            // appear, not these counts.
            var instMap = new Dictionary<ElementId,int>();
            new FilteredElementCollector(_doc)
                .WhereElementIsNotElementType().OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>().ToList()
                .ForEach(fi => {
                    var id = fi.GetTypeId();
                    // The first sighting of a type id creates its entry, so the following
                    // increment always has a key.
                    if (!instMap.ContainsKey(id)) instMap[id] = 0;
                    instMap[id]++;
                });

            // Symbols are grouped per family. Symbols with no family share the InvalidElementId
            // group, which the null check below then drops.
            foreach (var symGroup in all.GroupBy(s => s.Family?.Id ?? ElementId.InvalidElementId))
            {
                // The first symbol stands in for the whole family when reading the Family and its
                // category.
                var repSym = symGroup.First();
                var fam    = repSym.Family;
                if (fam == null) continue;
                // Category falls back from the family category to the symbol's category to
                // "Unknown".
                string catName = fam.FamilyCategory?.Name ?? repSym.Category?.Name ?? "Unknown";
                // Instances of all the family's types are summed. Types A (3 instances) and B (0)
                // give 3.
                int    instCnt = symGroup.Sum(s => instMap.TryGetValue(s.Id, out int c) ? c : 0);
                if (scopeIds != null)
                {
                    // Only types that have instances are tested. For each one a fresh collector
                    // scans all family instances for one of that type inside scopeIds, so unplaced
                    // families never appear under Active View or Selected.
                    bool anyInScope = symGroup.Any(s =>
                        instMap.ContainsKey(s.Id) &&
                        new FilteredElementCollector(_doc)
                            .WhereElementIsNotElementType().OfClass(typeof(FamilyInstance))
                            .Cast<FamilyInstance>()
                            .Any(fi => fi.GetTypeId() == s.Id && scopeIds.Contains(fi.Id)));
                    if (!anyInScope) continue;
                }
                // RevitFamily keeps the Revit element so rename and export can act on it later.
                _allFamilyRows.Add(new FamilyRow
                {
                    CategoryName = catName, FamilyName = fam.Name,
                    TypeCount = symGroup.Count(), InstanceCount = instCnt,
                    Kind = FamilyKind.Loadable, RevitFamily = fam
                });
            }
            // Sorted by category, then family name, so the grid lists families grouped by
            // category.
            _allFamilyRows = _allFamilyRows.OrderBy(r => r.CategoryName).ThenBy(r => r.FamilyName).ToList();
        }

        private void LoadSystemFamilies()
        {
            // Every element type that is not a FamilySymbol, that is, the types not coming from
            // loadable families.
            var elemTypes = new FilteredElementCollector(_doc)
                .WhereElementIsElementType().Cast<ElementType>()
                .Where(et => et is not FamilySymbol).ToList();

            // Instance counts come from a whole-document count over all elements.
            var instMap = BuildSystemInstMap();

            // Rows are grouped by category name, then by the type's FamilyName, which falls back
            // to the category name. Wall types with FamilyName "Basic Wall" in "Walls" become one
            // row, Walls / Basic Wall.
            foreach (var catGroup in elemTypes.GroupBy(t => t.Category?.Name ?? "Unknown"))
            {
                string catName = catGroup.Key;
                foreach (var fnGroup in catGroup.GroupBy(t => t.FamilyName ?? catName))
                {
                    // Sums instances across all types in the group, like the loadable path.
                    int instCnt = fnGroup.Sum(t => instMap.TryGetValue(t.Id, out int c) ? c : 0);
                    // Kind System with no RevitFamily, so OnApplyRename counts such family rows as
                    // failures while their type rows can still be renamed.
                    _allFamilyRows.Add(new FamilyRow
                    {
                        CategoryName  = catName,
                        FamilyName    = fnGroup.Key,
                        TypeCount     = fnGroup.Count(),
                        InstanceCount = instCnt,
                        Kind          = FamilyKind.System
                    });
                }
            }
            // _scope is not read in this method; the rows always cover the whole document.
            _allFamilyRows = _allFamilyRows.OrderBy(r => r.CategoryName).ThenBy(r => r.FamilyName).ToList();
        }

        /// <summary>
        /// Counts every non-type element per type id, family instances included; elements with no
        /// valid type id are skipped.
        /// </summary>
        private Dictionary<ElementId,int> BuildSystemInstMap()
        {
            var map = new Dictionary<ElementId,int>();
            try
            {
                new FilteredElementCollector(_doc)
                    .WhereElementIsNotElementType().ToElements()
                    .ToList().ForEach(el =>
                    {
                        var typeId = el.GetTypeId();
                        // Both null and InvalidElementId are rejected, so elements without a type
                        // never form a key.
                        if (typeId != null && typeId != ElementId.InvalidElementId)
                        {
                            if (!map.ContainsKey(typeId)) map[typeId] = 0;
                            map[typeId]++;
                        }
                    });
            } catch { }
            return map;
        }

        /// <summary>
        /// Rebuilds the category list from the loaded rows, with "" first meaning all categories.
        /// </summary>
        private void PopulateCategoryCombo()
        {
            var cats = new[] { "" }
                .Concat(_allFamilyRows.Select(r => r.CategoryName).Distinct().OrderBy(c => c))
                .ToList();
            _catCombo.ItemsSource = cats;
            // A filter that no longer matches any loaded category falls back to "".
            if (!cats.Contains(_catFilter)) _catFilter = "";
            // Reselects the surviving filter so the combo shows what ApplyFamilyFilter will use.
            _catCombo.SelectedItem = _catFilter;
        }

        /// <summary>
        /// Narrows _allFamilyRows by category and search into the family grid.
        /// </summary>
        private void ApplyFamilyFilter()
        {
            var filtered = _allFamilyRows.AsEnumerable();
            // The category match is exact and case-sensitive, since values come from the combo
            // built from the same names.
            if (!string.IsNullOrEmpty(_catFilter))
                filtered = filtered.Where(r => r.CategoryName == _catFilter);
            // The search is a case-insensitive substring test on family or category name; "door"
            // matches every family in "Doors".
            if (!string.IsNullOrEmpty(_searchText))
                filtered = filtered.Where(r =>
                    r.FamilyName.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    r.CategoryName.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0);
            // A new list holds the same row objects, so checkboxes survive filtering; only
            // RefreshFamilies creates fresh, unchecked rows.
            _familyGrid.ItemsSource = filtered.ToList();
            _typeGrid.ItemsSource   = null;   // clear Types when family list changes
        }

        /// <summary>
        /// With extended selection, SelectedItem is the first selected row; the type list follows
        /// that row only.
        /// </summary>
        private void OnFamilySelected(object sender, SelectionChangedEventArgs e)
        {
            var row = _familyGrid.SelectedItem as FamilyRow;
            // Selection becomes null when the grid's items are replaced, which also clears the
            // types.
            if (row == null) { _typeGrid.ItemsSource = null; return; }

            // Update INFO bar
            _infoFamName.Text  = row.FamilyName;
            _infoFamCat.Text   = row.CategoryName;
            _infoFamTypes.Text = row.TypeCount.ToString();
            _infoFamInst.Text  = row.InstanceCount.ToString();

            // Clearing here drops the previous family's types and their check marks.
            _allTypeRows.Clear();
            if (row.Kind == FamilyKind.Loadable && row.RevitFamily != null)
            {
                // Loadable types are re-queried by family id rather than reused from
                // LoadLoadableFamilies.
                var syms = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .Where(s => s.Family?.Id == row.RevitFamily.Id).ToList();
                // Whole-document instance counts per type, as in LoadLoadableFamilies.
                var instMap = new Dictionary<ElementId,int>();
                new FilteredElementCollector(_doc)
                    .WhereElementIsNotElementType().OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>().ToList()
                    .ForEach(fi => { var id = fi.GetTypeId(); if (!instMap.ContainsKey(id)) instMap[id]=0; instMap[id]++; });
                // Types are sorted by name; RevitType is kept so OnApplyRename can rename the
                // element.
                foreach (var sym in syms.OrderBy(s => s.Name))
                    _allTypeRows.Add(new TypeRow
                    {
                        TypeName=sym.Name, FamilyName=row.FamilyName, CategoryName=row.CategoryName,
                        InstanceCount=instMap.TryGetValue(sym.Id,out int i)?i:0, RevitType=sym
                    });
            }
            else if (row.Kind == FamilyKind.System)
            {
                // System types are matched by FamilyName, falling back to category name, the same
                // key used to build the row. The category is not checked, so same-named types from
                // other categories are included.
                var types  = new FilteredElementCollector(_doc)
                    .WhereElementIsElementType().Cast<ElementType>()
                    .Where(t => t is not FamilySymbol &&
                           (t.FamilyName ?? t.Category?.Name ?? "") == row.FamilyName).ToList();
                // Same whole-document counts used when the row was built.
                var instMap = BuildSystemInstMap();
                foreach (var t in types.OrderBy(t => t.Name))
                    _allTypeRows.Add(new TypeRow
                    {
                        TypeName=t.Name, FamilyName=row.FamilyName, CategoryName=row.CategoryName,
                        InstanceCount=instMap.TryGetValue(t.Id,out int i)?i:0, RevitType=t
                    });
            }

            // The type grid is given a new copy of the shared list, which is cleared and refilled
            // on each family selection.
            _typeGrid.ItemsSource = _allTypeRows.ToList();
        }

        /// <summary>
        /// Fills the type INFO lines; a cleared selection leaves the last values in place.
        /// </summary>
        private void OnTypeSelected(object sender, SelectionChangedEventArgs e)
        {
            var row = _typeGrid.SelectedItem as TypeRow;
            if (row == null) return;
            _infoTypeName.Text = row.TypeName;
            _infoTypeFam.Text  = row.FamilyName;
            _infoTypeCat.Text  = row.CategoryName;
            _infoTypeInst.Text = row.InstanceCount.ToString();
        }

        // ─────────────────────────────────────────────────────
        //  RENAME
        // ─────────────────────────────────────────────────────
        private List<PreviewRow> BuildPreviewRows()
        {
            // Builds the name changes from the rename method and the checked rows without touching
            // the document; OnPreviewRename shows them and OnApplyRename validates and applies
            // them.
            var preview = new List<PreviewRow>();
            // The three flags come from one radio group, so at most one is true; with none true
            // the list stays empty.
            bool full   = _rbFullRename.IsChecked   == true;
            bool ps     = _rbPrefixSuffix.IsChecked == true;
            bool fr     = _rbFindReplace.IsChecked  == true;
            // Only rows in the grids' current ItemsSource count, so checked rows hidden by a
            // filter are left out.
            List<FamilyRow> checkedFams = (_familyGrid.ItemsSource as IEnumerable<FamilyRow>)?.Where(r=>r.IsChecked).ToList() ?? new();
            List<TypeRow>   checkedTyps = (_typeGrid.ItemsSource   as IEnumerable<TypeRow>  )?.Where(r=>r.IsChecked).ToList() ?? new();
            // With nothing checked, the selected family and/or selected type are used instead,
            // making a single-row rename possible without ticking boxes.
            if (!checkedFams.Any() && !checkedTyps.Any())
            {
                var selFam = _familyGrid.SelectedItem as FamilyRow;
                var selTyp = _typeGrid.SelectedItem   as TypeRow;
                if (selFam != null) checkedFams.Add(selFam);
                if (selTyp != null) checkedTyps.Add(selTyp);
            }

            if (full)
            {
                // The same trimmed name is the base for every checked family and type.
                string newName = _tbNewName.Text.Trim();
                foreach (var fr2 in checkedFams)
                {
                    // One family takes the name as typed; several get their list index appended.
                    // "Door" for three families gives Door_0, Door_1, Door_2.
                    string n = checkedFams.Count == 1 ? newName : newName + "_" + checkedFams.IndexOf(fr2);
                    preview.Add(new PreviewRow { Category=fr2.CategoryName, CurrentName=fr2.FamilyName, NewName=n, ObjectKind="Family", Tag=fr2 });
                }
                foreach (var tr in checkedTyps)
                {
                    // Types are numbered separately from families, so a family and a type can both
                    // end up as Door_0.
                    string n = checkedTyps.Count == 1 ? newName : newName + "_" + checkedTyps.IndexOf(tr);
                    preview.Add(new PreviewRow { Category=tr.CategoryName, CurrentName=tr.TypeName, NewName=n, ObjectKind="Type", Tag=tr });
                }
            }
            else if (ps)
            {
                // Prefix and suffix are used as typed; an empty box adds nothing.
                string pfx = _tbPrefix.Text; string sfx = _tbSuffix.Text;
                bool pFam = _cbPrefixFam.IsChecked  == true;
                bool pTyp = _cbPrefixType.IsChecked == true;
                bool sFam = _cbSuffixFam.IsChecked  == true;
                bool sTyp = _cbSuffixType.IsChecked == true;
                // Family rows appear only if a family checkbox is set. Prefix "X_" and suffix
                // "_v2" on "Desk" give "X_Desk_v2", or "X_Desk" with the suffix box unchecked.
                if (pFam || sFam)
                    foreach (var r in checkedFams)
                        preview.Add(new PreviewRow { Category=r.CategoryName, CurrentName=r.FamilyName,
                            NewName=(pFam?pfx:"")+r.FamilyName+(sFam?sfx:""), ObjectKind="Family", Tag=r });
                // Type rows follow the same rule with the type checkboxes.
                if (pTyp || sTyp)
                    foreach (var r in checkedTyps)
                        preview.Add(new PreviewRow { Category=r.CategoryName, CurrentName=r.TypeName,
                            NewName=(pTyp?pfx:"")+r.TypeName+(sTyp?sfx:""), ObjectKind="Type", Tag=r });
            }
            else if (fr)
            {
                // string.Replace is ordinal and case-sensitive and replaces every occurrence: find
                // "Door", replace "DR" turns "Door_Door" into "DR_DR".
                string find = _tbFind.Text; string rep = _tbReplace.Text;
                if (_cbFrFam.IsChecked == true)
                    foreach (var r in checkedFams)
                        preview.Add(new PreviewRow { Category=r.CategoryName, CurrentName=r.FamilyName,
                            NewName=r.FamilyName.Replace(find,rep), ObjectKind="Family", Tag=r });
                if (_cbFrType.IsChecked == true)
                    foreach (var r in checkedTyps)
                        preview.Add(new PreviewRow { Category=r.CategoryName, CurrentName=r.TypeName,
                            NewName=r.TypeName.Replace(find,rep), ObjectKind="Type", Tag=r });
            }
            // Rows whose new name equals the current one are kept here; OnApplyRename skips them.
            return preview;
        }

        /// <summary>
        /// Shows the planned renames in a modal window owned by this one; nothing is changed in the
        /// document.
        /// </summary>
        private void OnPreviewRename()
        {
            var rows = BuildPreviewRows();
            // Nothing checked or selected, or a method with no target boxes ticked, gives an empty
            // list.
            if (!rows.Any()) { SetStatus("Nothing selected to preview."); return; }
            new PreviewWindow(rows) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Validates every planned rename first and only then renames all of them in one
        /// transaction, followed by a reload.
        /// </summary>
        private void OnApplyRename()
        {
            var rows = BuildPreviewRows();
            if (!rows.Any()) { SetStatus("Nothing selected."); return; }

            // Validate
            var invalid = Path.GetInvalidFileNameChars()
                .Concat(new[]{'\\','/','"','<','>','|','?','*',':'}).Distinct().ToArray();
            foreach (var r in rows)
            {
                // The first failing row aborts the whole apply with a message, before any change
                // is made.
                if (string.IsNullOrWhiteSpace(r.NewName))
                { DrabebexMsg.Box($"New name for '{r.CurrentName}' is empty.", "Validation Error"); return; }
                if (r.NewName.IndexOfAny(invalid) >= 0)
                { DrabebexMsg.Box($"Name contains invalid characters: {r.NewName}", "Validation Error"); return; }
                // The duplicate check runs only for type rows whose name changes.
                if (r.NewName != r.CurrentName && r.ObjectKind == "Type")
                {
                    var tr = r.Tag as TypeRow;
                    if (tr?.RevitType != null)
                    {
                        // It compares against existing element types with the same FamilyName, in
                        // any category, and not against the other rows in this batch.
                        bool dup = new FilteredElementCollector(_doc)
                            .WhereElementIsElementType().Cast<ElementType>()
                            .Any(t => t.FamilyName == tr.FamilyName && t.Name == r.NewName);
                        if (dup) { DrabebexMsg.Box($"Type name '{r.NewName}' already exists in family '{tr.FamilyName}'.", "Duplicate Name"); return; }
                    }
                }
            }

            // Counters for the final status message; unchanged rows count in neither.
            int ok=0, err=0;
            // All renames share one transaction, so the successful ones are committed together.
            using (var t = new Transaction(_doc, "DRABEBEX - Rename Families/Types"))
            {
                t.Start();
                foreach (var r in rows)
                {
                    // Skipping unchanged names avoids needless writes and keeps the counts honest.
                    if (r.NewName == r.CurrentName) continue;
                    try
                    {
                        if (r.ObjectKind == "Family")
                        {
                            var fr = r.Tag as FamilyRow;
                            // Rows without a Revit family, such as system family rows, count as
                            // failures.
                            if (fr?.RevitFamily != null) fr.RevitFamily.Name = r.NewName;
                            else { err++; continue; }
                        }
                        else
                        {
                            var tr = r.Tag as TypeRow;
                            // Assigning Name renames the type element; Revit may throw here, which
                            // the catch below records.
                            if (tr?.RevitType != null) tr.RevitType.Name = r.NewName;
                            else { err++; continue; }
                        }
                        // Reached only when the assignment did not throw.
                        ok++;
                    }
                    catch (Exception ex) { err++; Trace.WriteLine($"[FTM] rename fail: {r.CurrentName} → {r.NewName}: {ex.Message}"); }
                }
                // Committed even when some rows failed, so the successful renames stay.
                t.Commit();
            }
            SetStatus($"Renamed: {ok} succeeded, {err} failed.");
            // The reload shows the new names but creates fresh rows, clearing all checks and the
            // type grid.
            RefreshFamilies();
        }

        // ─────────────────────────────────────────────────────
        //  EXPORT METHODS
        // ─────────────────────────────────────────────────────
        private void OnLoadExportFamilies()
        {
            // The scope comes from the export radios, independent of the edit tab's scope.
            var scope = _rbExportAll.IsChecked == true ? ScopeMode.All :
                        _rbExportActiveView.IsChecked == true ? ScopeMode.ActiveView : ScopeMode.Selected;

            var rows = new List<FamilyRow>();
            // Every FamilySymbol in the document; the families are derived from these groups.
            var all = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();

            // Null means no scope; otherwise a family needs an instance whose id is in this set.
            ICollection<ElementId> scopeIds = null;
            if (scope == ScopeMode.ActiveView)
                scopeIds = new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                    .WhereElementIsNotElementType().Select(e => e.Id).ToHashSet();
            else if (scope == ScopeMode.Selected)
                scopeIds = _uiDoc.Selection.GetElementIds();

            foreach (var symGroup in all.GroupBy(s => s.Family?.Id ?? ElementId.InvalidElementId))
            {
                var repSym = symGroup.First();
                var fam    = repSym.Family;
                // Families with no Family object or with IsEditable false are left out, since
                // export relies on EditFamily.
                if (fam == null || !fam.IsEditable) continue;
                if (scopeIds != null)
                {
                    // For each type, a fresh collector looks for one of its instances inside the
                    // scope; families with no such instance are dropped.
                    bool any = symGroup.Any(s =>
                        new FilteredElementCollector(_doc)
                            .WhereElementIsNotElementType().OfClass(typeof(FamilyInstance))
                            .Cast<FamilyInstance>()
                            .Any(fi => fi.GetTypeId() == s.Id && scopeIds.Contains(fi.Id)));
                    if (!any) continue;
                }
                // InstanceCount is not set, so the Instances column shows the type's default
                // value.
                rows.Add(new FamilyRow
                {
                    CategoryName  = fam.FamilyCategory?.Name ?? repSym.Category?.Name ?? "Unknown",
                    FamilyName    = fam.Name,
                    TypeCount     = symGroup.Count(),
                    Kind          = FamilyKind.Loadable,
                    RevitFamily   = fam
                });
            }
            // Sorted by category, then name, like the edit list.
            _exportGrid.ItemsSource = rows.OrderBy(r=>r.CategoryName).ThenBy(r=>r.FamilyName).ToList();
            SetExportStatus($"Loaded {rows.Count} families.");
        }

        private void OnExportSelected() { DoExport(true); }
        private void OnExportAll()      { DoExport(false); }

        /// <summary>
        /// Saves each chosen family to &lt;repository&gt;\&lt;category&gt;\&lt;family&gt;.rfa, or
        /// directly in the repository without grouping, and lists one result row per family.
        /// </summary>
        private void DoExport(bool onlyChecked)
        {
            var repo = _repoCombo.SelectedItem as RepoEntry;
            // Without a selected repository nothing is exported.
            if (repo == null) { DrabebexMsg.Box("Please select a repository first."); return; }
            if (!Directory.Exists(repo.Path))
            {
                // A missing repository folder is created; if that fails, the export stops with a
                // message.
                try { Directory.CreateDirectory(repo.Path); }
                catch (Exception ex) { DrabebexMsg.Box($"Cannot access repository: {ex.Message}"); return; }
            }

            bool grouped  = _cbGroupByCategory.IsChecked == true;
            bool backup   = _cbBackup.IsChecked == true;
            // Text that is not a number, including an empty box, gives 5.
            int  maxBak   = int.TryParse(_tbMaxBackups.Text, out int mb) ? mb : 5;

            // A null ItemsSource (Load Families never run) becomes an empty list.
            var gridItems = (_exportGrid.ItemsSource as IEnumerable<FamilyRow>) ?? Array.Empty<FamilyRow>();
            // With onlyChecked false every loaded row is exported; rows without a Revit family are
            // always dropped.
            var toExport  = gridItems.Where(r => !onlyChecked || r.IsChecked)
                                     .Where(r => r.Kind == FamilyKind.Loadable && r.RevitFamily != null)
                                     .ToList();

            // An empty selection only updates the status bar.
            if (!toExport.Any()) { SetExportStatus("No families selected."); return; }

            var results = new List<ExportResultRow>();
            int idx = 0;
            foreach (var fr in toExport)
            {
                idx++;
                // Progress text such as "Exporting 3/12: Desk".
                SetExportStatus($"Exporting {idx}/{toExport.Count}: {fr.FamilyName}");
                try
                {
                    // With grouping on, the sanitized category name becomes a subfolder, e.g.
                    // <repository>\Doors\Single Flush.rfa.
                    string folder = grouped
                        ? Path.Combine(repo.Path, SanitizeName(fr.CategoryName))
                        : repo.Path;
                    // Creating an existing folder is harmless, so no existence check is needed.
                    Directory.CreateDirectory(folder);
                    // Characters not allowed in file names become "_" through SanitizeName.
                    string fileName = SanitizeName(fr.FamilyName) + ".rfa";
                    string path     = Path.Combine(folder, fileName);

                    // Backup
                    if (File.Exists(path) && backup)
                        CreateBackup(path, maxBak);

                    // Export via EditFamily → SaveAs
                    bool exported = false;
                    try
                    {
                        // EditFamily opens the family as its own document. SaveAs overwrites any
                        // file at the path, and Close(false) closes it without saving again.
                        var famDoc = _doc.EditFamily(fr.RevitFamily);
                        if (famDoc != null)
                        {
                            famDoc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
                            famDoc.Close(false);
                            exported = true;
                        }
                    }
                    catch { }

                    // When the family could not be saved, a transaction loads the file at the
                    // target path and is rolled back, leaving the project unchanged, and the row
                    // is recorded as Skipped.
                    if (!exported)
                    {
                        using (var t = new Transaction(_doc, "FTM Export"))
                        { t.Start(); _doc.LoadFamily(path, out _); t.RollBack(); }
                        results.Add(new ExportResultRow { Family=fr.FamilyName, Status="Skipped", Reason="System or protected family" });
                        continue;
                    }
                    // Successful rows record the full written path.
                    results.Add(new ExportResultRow { Family=fr.FamilyName, Status="Exported", Location=path });
                }
                catch (Exception ex)
                {
                    // Errors outside the save step, such as folder creation or backup, mark the
                    // family Failed with the exception message.
                    results.Add(new ExportResultRow { Family=fr.FamilyName, Status="Failed", Reason=ex.Message });
                }
            }

            // The results grid shows one row per family in export order; the counts below come
            // from the Status strings.
            _exportResultsGrid.ItemsSource = results;
            int ex2 = results.Count(r=>r.Status=="Exported");
            int sk  = results.Count(r=>r.Status=="Skipped");
            int fa  = results.Count(r=>r.Status=="Failed");
            SetExportStatus($"Done — Exported: {ex2}  Skipped: {sk}  Failed: {fa}");
        }

        /// <summary>
        /// Deletes name_backup1 … name_backupN next to the file, then copies the current file to
        /// name_backup1. With maxBackups 5 and backups 1–3 present, all three are deleted, leaving
        /// only the new name_backup1.
        /// </summary>
        private static void CreateBackup(string path, int maxBackups)
        {
            try
            {
                string dir  = Path.GetDirectoryName(path);
                string name = Path.GetFileNameWithoutExtension(path);
                string ext  = Path.GetExtension(path);
                // A zero or negative maxBackups skips the deletions, and the copy below overwrites
                // any existing name_backup1.
                for (int i = maxBackups; i >= 1; i--)
                {
                    string old = Path.Combine(dir, $"{name}_backup{i}{ext}");
                    // A file that cannot be deleted is left in place and the loop moves on.
                    if (File.Exists(old)) { try { File.Delete(old); } catch { } }
                }
                string newBak = Path.Combine(dir, name + "_backup1" + ext);
                // Overwrite is allowed so an undeleted name_backup1 does not stop the copy; any
                // other failure is swallowed by the outer catch.
                File.Copy(path, newBak, overwrite: true);
            }
            catch { }
        }

        // ─────────────────────────────────────────────────────
        //  IMPORT METHODS
        // ─────────────────────────────────────────────────────
        private void PopulateImportCategories()
        {
            // A missing repository or folder leaves the category list as it was.
            var repo = _importRepoCombo.SelectedItem as RepoEntry;
            if (repo == null || !Directory.Exists(repo.Path)) return;
            // Categories are the immediate subfolder names, sorted, after a leading "" for the
            // whole repository.
            var cats = new[] { "" }
                .Concat(Directory.GetDirectories(repo.Path).Select(d => Path.GetFileName(d)).OrderBy(s => s))
                .ToList();
            _importCatCombo.ItemsSource = cats;
            // Selecting the "" entry also raises the category SelectionChanged, which rescans the
            // grid.
            _importCatCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Rebuilds the import list from disk each time, applying the category folder and name
        /// search.
        /// </summary>
        private void RefreshImportGrid()
        {
            var repo = _importRepoCombo.SelectedItem as RepoEntry;
            // Without a valid repository the grid is emptied.
            if (repo == null || !Directory.Exists(repo.Path)) { _importGrid.ItemsSource = null; return; }

            string cat    = _importCatCombo.SelectedItem as string ?? "";
            string search = _importSearchBox.Text ?? "";
            // An empty category searches the repository root; otherwise only that subfolder is
            // searched.
            string searchDir = string.IsNullOrEmpty(cat) ? repo.Path : Path.Combine(repo.Path, cat);

            var rows = new List<ImportFileRow>();
            try
            {
                // Both searches include all nested folders, so files deeper down are listed as
                // well.
                foreach (var f in string.IsNullOrEmpty(cat)
                    ? Directory.GetFiles(repo.Path, "*.rfa", SearchOption.AllDirectories)
                    : Directory.GetFiles(searchDir, "*.rfa", SearchOption.AllDirectories))
                {
                    // Skips files whose names end in a dot, four digits and .rfa, such as
                    // Chair.0003.rfa.
                    if (Regex.IsMatch(Path.GetFileName(f), @"\.\d{4}\.rfa$", RegexOptions.IgnoreCase)) continue;
                    string name    = Path.GetFileNameWithoutExtension(f);
                    // The category shown is the file's immediate parent folder name, blank when
                    // that name matches the repository folder's name.
                    string catName = Path.GetFileName(Path.GetDirectoryName(f)) == Path.GetFileName(repo.Path)
                        ? "" : Path.GetFileName(Path.GetDirectoryName(f));
                    // The search is a case-insensitive substring test on the file name without
                    // extension.
                    if (!string.IsNullOrEmpty(search) && name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    rows.Add(new ImportFileRow
                    {
                        Name         = name,
                        Category     = catName,
                        FileName     = Path.GetFileName(f),
                        Location     = f,
                        LastModified = File.GetLastWriteTime(f).ToString("yyyy-MM-dd HH:mm")
                    });
                }
            }
            catch { }

            // Kept in disk order; the grid gets a copy sorted by category, then name.
            _importFileRows = rows;
            _importGrid.ItemsSource = rows.OrderBy(r=>r.Category).ThenBy(r=>r.Name).ToList();
        }

        /// <summary>
        /// Loads each checked file into the project, asking first when a same-named family already
        /// exists, and lists one result row per file.
        /// </summary>
        private void OnImportSelected()
        {
            // Only checked rows in the current grid are imported.
            var toImport = (_importGrid.ItemsSource as IEnumerable<ImportFileRow>)?
                .Where(r => r.IsChecked).ToList() ?? new();

            if (!toImport.Any()) { _importStatusBar.Text = "No families selected."; return; }

            var results = new List<ImportResultRow>();
            int idx = 0;

            foreach (var row in toImport)
            {
                idx++;
                _importStatusBar.Text = $"Importing {idx}/{toImport.Count}: {row.Name}";
                try
                {
                    // The file name without extension is compared with the project's family names,
                    // ignoring case.
                    var existing = new FilteredElementCollector(_doc)
                        .OfClass(typeof(Family)).Cast<Family>()
                        .FirstOrDefault(f => string.Equals(f.Name, row.Name, StringComparison.OrdinalIgnoreCase));

                    if (existing != null)
                    {
                        // Show Skip/LoadUpdate dialog
                        var dlg = new ExistingFamilyDialog(row.Name) { Owner = this };
                        bool? dlgResult = dlg.ShowDialog();
                        // Closing the prompt without confirming records Cancelled and moves on to
                        // the next file.
                        if (dlgResult != true) { results.Add(new ImportResultRow { FamilyName=row.Name, Status="Cancelled" }); continue; }
                        // SkipIfExists records Skipped; any other choice goes on to load.
                        if (dlg.Choice == ImportConflictChoice.SkipIfExists)
                            { results.Add(new ImportResultRow { FamilyName=row.Name, Status="Skipped", Reason="Already Exists" }); continue; }
                    }

                    // Each file has its own transaction, so files imported earlier stay loaded if
                    // a later one fails.
                    using (var t = new Transaction(_doc, "DRABEBEX - Import Family"))
                    {
                        t.Start();
                        // A plain load is tried first.
                        bool loaded = _doc.LoadFamily(row.Location, out Family loadedFam);
                        // If the plain load reports false and the family exists, it is retried
                        // with a FamilyLoadOptions instance; the result counts as loaded only when
                        // a family comes back.
                        if (!loaded && existing != null)
                        {
                            try { _doc.LoadFamily(row.Location, new FamilyLoadOptions(), out loadedFam); loaded = loadedFam != null; }
                            catch { }
                        }
                        // Committed whether or not anything loaded.
                        t.Commit();
                        // A load that still reported false is listed as Skipped with "Already
                        // Exists (unchanged)".
                        results.Add(new ImportResultRow { FamilyName=row.Name,
                            Status=loaded?"Imported":"Skipped",
                            Reason=loaded?"":"Already Exists (unchanged)" });
                    }
                }
                catch (Exception ex)
                { results.Add(new ImportResultRow { FamilyName=row.Name, Status="Failed", Reason=ex.Message }); }
            }

            // The results grid shows one row per checked file.
            _importResultsGrid.ItemsSource = results;
            int im = results.Count(r=>r.Status=="Imported");
            // Cancelled rows are counted together with Skipped in the summary.
            int sk = results.Count(r=>r.Status=="Skipped"||r.Status=="Cancelled");
            int fa = results.Count(r=>r.Status=="Failed");
            _importStatusBar.Text = $"Done — Imported: {im}  Skipped: {sk}  Failed: {fa}";
        }

        // ─────────────────────────────────────────────────────
        //  REPO MANAGEMENT
        // ─────────────────────────────────────────────────────
        private void OnAddRepo()
        {
            // A modal dialog collects a name and path; anything other than a confirmed result
            // leaves the settings alone.
            var dlg = new AddRepoDialog { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // The new entry is saved at once, and both combos are refreshed so export and import
            // see it.
            FtmSettings.Repositories.Add(new RepoEntry { Name = dlg.RepoName, Path = dlg.RepoPath });
            FtmSettings.Save();
            RefreshRepoCombo(_repoCombo);
            RefreshRepoCombo(_importRepoCombo);
        }

        private void OnRemoveRepo()
        {
            var repo = _repoCombo.SelectedItem as RepoEntry;
            if (repo == null) return;
            // Removal needs a Yes in the confirmation box.
            if (DrabebexMsg.Box($"Remove repository '{repo.Name}'?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Removed from the shared list and saved, then both combos are refreshed.
            FtmSettings.Repositories.Remove(repo);
            FtmSettings.Save();
            RefreshRepoCombo(_repoCombo);
            RefreshRepoCombo(_importRepoCombo);
        }

        private void OnOpenRepoFolder()
        {
            var repo = _repoCombo.SelectedItem as RepoEntry;
            if (repo == null) return;
            // An existing folder opens in Explorer; a missing one gets a message.
            if (Directory.Exists(repo.Path)) Process.Start("explorer.exe", repo.Path);
            else DrabebexMsg.Box($"Folder not found: {repo.Path}");
        }

        private void OnOpenImportFolder()
        {
            var repo = _importRepoCombo.SelectedItem as RepoEntry;
            if (repo == null) return;
            // Unlike the export button, a missing folder is ignored without a message.
            if (Directory.Exists(repo.Path)) Process.Start("explorer.exe", repo.Path);
        }

        /// <summary>
        /// Rebinds a combo to the shared repository list and selects the first entry.
        /// </summary>
        private void RefreshRepoCombo(ComboBox combo)
        {
            if (combo == null) return;
            // Assigning the same list object again would not be a change, so the source is cleared
            // first to force the combo to re-read the list.
            combo.ItemsSource = null;
            combo.ItemsSource = FtmSettings.Repositories;
            combo.DisplayMemberPath = "Name";
            // The previous selection is not kept; the first repository is always selected when any
            // exist.
            if (FtmSettings.Repositories.Any()) combo.SelectedIndex = 0;
        }

        // ─────────────────────────────────────────────────────
        //  HELPERS
        // ─────────────────────────────────────────────────────
        private void SetStatus(string msg) { _statusBar.Text = msg; }
        /// <summary>
        /// The null check lets export code run even when the export layout has not been built.
        /// </summary>
        private void SetExportStatus(string msg) { if (_exportStatusBar != null) _exportStatusBar.Text = msg; }

        /// <summary>
        /// Sets every row currently in the family grid; ToList materializes the rows before ForEach
        /// walks them.
        /// </summary>
        private void SetAllFamilies(bool v) =>
            ((_familyGrid.ItemsSource as System.Collections.IEnumerable) ?? Array.Empty<FamilyRow>())
            .Cast<FamilyRow>().ToList().ForEach(r => r.IsChecked = v);

        /// <summary>
        /// Same for the type grid.
        /// </summary>
        private void SetAllTypes(bool v) =>
            ((_typeGrid.ItemsSource as System.Collections.IEnumerable) ?? Array.Empty<TypeRow>())
            .Cast<TypeRow>().ToList().ForEach(r => r.IsChecked = v);

        /// <summary>
        /// Same for the import grid.
        /// </summary>
        private void SetAllImportRows(bool v) =>
            ((_importGrid.ItemsSource as System.Collections.IEnumerable) ?? Array.Empty<ImportFileRow>())
            .Cast<ImportFileRow>().ToList().ForEach(r => r.IsChecked = v);

        /// <summary>
        /// Replaces \ / : * ? " &lt; &gt; | with "_" and trims, so "Doors: Interior" becomes
        /// "Doors_ Interior"; null gives "".
        /// </summary>
        private static string SanitizeName(string s) =>
            Regex.Replace(s ?? "", @"[\\/:*?""<>|]", "_").Trim();

        // ── UI HELPERS ───────────────────────────────────
        private DataGrid MakeDataGrid()
        {
            // Shared grid setup: no auto columns, no adding or deleting rows, but editable, so the
            // checkbox columns can be toggled.
            var dg = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows      = false,
                CanUserDeleteRows   = false,
                IsReadOnly          = false,
                SelectionMode       = DataGridSelectionMode.Extended,
                Background          = C_SECT,
                Foreground          = C_TEXT,
                RowBackground       = C_SECT,
                AlternatingRowBackground = Util.Rgb(50,50,50),
                BorderThickness     = new Thickness(0),
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility   = DataGridHeadersVisibility.Column,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                Margin              = new Thickness(0,4,0,0),
                MinHeight           = 80
            };
            // Header styling comes from the shared dark header style.
            dg.ColumnHeaderStyle = DrabebexDarkHeaders.HeaderStyle();
            return dg;
        }

        /// <summary>
        /// Returns a Border whose Child is a StackPanel with a title; callers cast Child back to
        /// StackPanel to add content.
        /// </summary>
        private Border MakeSectPanel(string title)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = title, Foreground = C_BTN_HO,
                FontSize=11, FontWeight=FontWeights.Bold, Margin=new Thickness(4,4,4,2) });
            var b = new Border { Background=C_SECT, Margin=new Thickness(3), Padding=new Thickness(4) };
            b.Child = sp;
            return b;
        }

        /// <summary>
        /// A plain StackPanel section with a bold title; callers add children directly.
        /// </summary>
        private StackPanel MakeSect(string title)
        {
            var sp = new StackPanel { Margin=new Thickness(0,6,0,0) };
            sp.Children.Add(new TextBlock { Text=title, Foreground=C_BTN_HO,
                FontSize=11, FontWeight=FontWeights.Bold, Margin=new Thickness(0,0,0,4) });
            return sp;
        }

        /// <summary>
        /// Adds a fixed-width label and a value to parent and returns the value TextBlock so it can
        /// be updated later.
        /// </summary>
        private TextBlock MakeInfoLine(StackPanel parent, string label, string initial)
        {
            var row = new StackPanel { Orientation=Orientation.Horizontal, Margin=new Thickness(0,1,0,1) };
            row.Children.Add(new TextBlock { Text=label, Foreground=C_DIM, Width=72, FontSize=10 });
            var val = new TextBlock { Text=initial, Foreground=C_TEXT, FontSize=10 };
            row.Children.Add(val);
            parent.Children.Add(row);
            return val;
        }

        /// <summary>
        /// Static, so it builds its own brush with Util.Rgb instead of the instance colour
        /// properties.
        /// </summary>
        private static TextBlock MakeLabel(string text) =>
            new TextBlock { Text=text, Foreground=Util.Rgb(220,220,220),
                VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(4,0,0,0),
                FontSize=11 };

        /// <summary>
        /// A thin vertical bar between groups in the top bar.
        /// </summary>
        private static Separator MakeSep() => new Separator
        {
            Width=1, Height=20, Margin=new Thickness(6,0,6,0),
            Background=Util.Rgb(80,80,80)
        };

        /// <summary>
        /// GroupName makes radios in the same window with the same name mutually exclusive,
        /// regardless of which panel holds them.
        /// </summary>
        private RadioButton MakeRadio(string text, string group, bool isChecked=false) =>
            new RadioButton { Content=text, GroupName=group, IsChecked=isChecked,
                Foreground=C_TEXT, Margin=new Thickness(4,4,4,0), FontSize=11 };

        /// <summary>
        /// Every button built here gets a dark template from the given background and text brushes.
        /// </summary>
        private Button MakeBtn(string text, SolidColorBrush bg, SolidColorBrush fg, Action onClick)
        {
            var btn = new Button
            {
                Content = text, Height=26, Margin=new Thickness(3,3,3,3),
                Padding=new Thickness(8,2,8,2), FontSize=11,
                Cursor=System.Windows.Input.Cursors.Hand,
                Template=Util.MakeDarkButtonTemplate(bg, fg, Util.Rgb(60,60,60), Util.Rgb(100,100,100))
            };
            // Wraps the Action, so handlers take no sender or event arguments.
            btn.Click += (s,e) => onClick();
            return btn;
        }
    }
}
