using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Grid = System.Windows.Controls.Grid;
using Binding = System.Windows.Data.Binding;

namespace DRABEBEX
{
    /// <summary>
    /// Sheet Creator: its fields, its four tabs (sheets, views on sheets, revisions, placeholder
    /// sheets), the loading of the model into the grids and the Apply that writes the staged
    /// changes back.
    /// </summary>
    internal partial class DrabebexSheetGenDialog
    {
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private int _activeTab;
        private Button _btnTabSheet, _btnTabView, _btnTabRev, _btnTabPh, _btnFilterSets;
        private FrameworkElement _pnlSheetList, _pnlViewList, _pnlRevList, _pnlPhList;
        private TextBlock _lblStatus;
        private ProgressBar _progress;

        // sheets
        private ObservableCollection<SgSheetRow> _sheetRows = new ObservableCollection<SgSheetRow>();
        private CollectionViewSource _sheetCVS, _vlCVS, _viewCVS, _revCVS, _phCVS;
        private DataGrid _dgSheets, _dgRevs, _dgPh, _dgViews;
        private DataGridTextColumn _colSheetName, _colPhName;
        private TextBox _txSheetSearch, _txViewSearch, _txRevSearch;
        private ComboBox _cmbTBFilter, _cmbViewTypeFilter, _cmbViewLevelFilter;
        private List<SgParamInfo> _allParams = new List<SgParamInfo>();
        private List<string> _visibleParams = new List<string>();
        private readonly List<DataGridColumn> _paramCols = new List<DataGridColumn>();
        private List<SgTitleBlockItem> _titleBlocks = new List<SgTitleBlockItem>();
        private Dictionary<string, HashSet<string>> _vsSets = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _activeSets = new HashSet<string>(StringComparer.OrdinalIgnoreCase), _rvActiveSets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private int _newSeq, _phSeq;
        private bool _sgStatusPending;
        private HashSet<string> _sgRevitNums;
        private HashSet<ElementId> _sgPlacedAny;
        private Dictionary<ElementId, List<ElementId>> _sgPlacedMemo;
        private Dictionary<ElementId, List<ElementId>> _sgSchedByOwner;

        // views
        private List<SgViewRow> _allViewsCache = new List<SgViewRow>();
        private readonly List<DataGridColumn> _vlViewCols = new List<DataGridColumn>();

        // revisions
        private ObservableCollection<SgRevisionRow> _revRows = new ObservableCollection<SgRevisionRow>();

        // placeholders
        private ObservableCollection<SgSheetRow> _phRows = new ObservableCollection<SgSheetRow>();
        private List<SgSheetRow> _placeholderRows = new List<SgSheetRow>();
        private List<SgParamInfo> _phAllParams = new List<SgParamInfo>();
        private List<string> _phVisible = new List<string>();
        private readonly List<DataGridColumn> _phParamCols = new List<DataGridColumn>();
        private bool _phLoaded;

        public DrabebexSheetGenDialog(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
            Title = "DRABEBEX — Sheet Creator";
            Width = 1200; Height = 760; MinWidth = 860; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = SgUi.BG; Foreground = SgUi.TEXT;
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            _sheetCVS = new CollectionViewSource { Source = _sheetRows };
            _vlCVS = new CollectionViewSource { Source = _sheetRows };
            _viewCVS = new CollectionViewSource { Source = _allViewsCache };
            _revCVS = new CollectionViewSource { Source = _revRows };
            _phCVS = new CollectionViewSource { Source = _phRows };

            var root = new DockPanel();
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 8, 8, 4) };
            _btnTabSheet = MakeTabBtn("SHEETS", true); _btnTabView = MakeTabBtn("VIEWS", false);
            _btnTabRev = MakeTabBtn("REVISIONS", false); _btnTabPh = MakeTabBtn("PLACEHOLDERS", false);
            int t = 0;
            foreach (var b in new[] { _btnTabSheet, _btnTabView, _btnTabRev, _btnTabPh }) { int idx = t++; b.Click += (s, e) => { _activeTab = idx; SyncTab(); }; tabs.Children.Add(b); }
            DockPanel.SetDock(tabs, Dock.Top);
            root.Children.Add(tabs);

            var bottom = new DockPanel { Margin = new Thickness(8, 4, 8, 8) };
            var apply = SgUi.Btn("APPLY", true);
            apply.Click += (s, e) => { if (_activeTab == 3) PhApply(); else SgApply(); };
            var close = SgUi.Btn("Close", false);
            close.Click += (s, e) => Close();
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            _progress = new ProgressBar { Width = 140, Height = 10, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
            right.Children.Add(_progress); right.Children.Add(apply); right.Children.Add(close);
            DockPanel.SetDock(right, Dock.Right);
            _lblStatus = new TextBlock { Foreground = SgUi.SUB, VerticalAlignment = VerticalAlignment.Center };
            bottom.Children.Add(right); bottom.Children.Add(_lblStatus);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            var body = new Grid { Margin = new Thickness(8, 0, 8, 0) };
            _pnlSheetList = BuildSheetsPanel(); _pnlViewList = BuildViewsPanel(); _pnlRevList = BuildRevisionsPanel(); _pnlPhList = BuildPlaceholderPanel();
            foreach (var p in new[] { _pnlSheetList, _pnlViewList, _pnlRevList, _pnlPhList }) body.Children.Add(p);
            root.Children.Add(body);
            Content = root;
            Loaded += (s, e) => { RefreshAll(); SyncTab(); };
        }

        // ==================================================================== panels

        private FrameworkElement BuildSheetsPanel()
        {
            var dock = new DockPanel();
            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            void Btn(string text, Action a) { var b = MakeActionBtn(text, SgUi.PANEL); b.Click += (s, e) => a(); bar.Children.Add(b); }
            Btn("New", () => SgOnNewSheet(null));
            Btn("Duplicate", () => SgDuplicate(SgTargets()));
            Btn("Delete", () => SgDeleteRows(SgTargets()));
            Btn("Rename", SgRename);
            Btn("Build Number", () => SgBuild(true));
            Btn("Build Name", () => SgBuild(false));
            Btn("Parameters", SgOpenParamsWindow);
            Btn("Save V/S Set", () => SgSaveSet(null));
            Btn("Excel ⬇", SgExportExcel);
            Btn("Excel ⬆", SgImportExcel);
            Btn("Clear Staging", SgClearStaging);
            _btnFilterSets = MakeActionBtn("Filter by V/S Sets ▾", SgUi.PANEL);
            _btnFilterSets.Click += (s, e) => SgShowSetFilterMenu();
            bar.Children.Add(_btnFilterSets);
            _cmbTBFilter = MakeDarkCombo(new[] { "ALL" }, 160);
            _txSheetSearch = MakeSearchBox("Search");
            _txSheetSearch.TextChanged += (s, e) => ApplySheetFilter();
            bar.Children.Add(_txSheetSearch);
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);

            _dgSheets = BuildDarkGrid();
            _dgSheets.Columns.Add(new DataGridCheckBoxColumn { Header = "✓", Binding = new Binding("IsChecked") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 32 });
            _dgSheets.Columns.Add(StateColumn());
            _dgSheets.Columns.Add(new DataGridTextColumn { Header = "Sheet Number", Binding = new Binding("Number") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = 120, CellStyle = DarkCell(), EditingElementStyle = DarkEditBox() });
            _colSheetName = new DataGridTextColumn { Header = "Sheet Name", Binding = new Binding("Name") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = 260, CellStyle = DarkCell(), EditingElementStyle = DarkEditBox() };
            _dgSheets.Columns.Add(_colSheetName);
            _dgSheets.MouseRightButtonUp += (s, e) =>
            {
                var row = SgAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item as SgSheetRow;
                if (row == null) return;
                var targets = SgTargetsFor(row);
                var cm = SgNewMenu();
                SgMenuItem(cm, "Open Sheet", () => SgOpenSheet(row));
                SgMenuItem(cm, "Duplicate", () => SgDuplicate(targets));
                SgMenuItem(cm, "Delete", () => SgDeleteRows(targets));
                SgMenuItem(cm, "New Sheet from this", () => SgOnNewSheet(row));
                cm.IsOpen = true;
            };
            dock.Children.Add(_dgSheets);
            return dock;
        }

        private DataGridTemplateColumn StateColumn()
        {
            var f = new FrameworkElementFactory(typeof(TextBlock));
            f.SetBinding(TextBlock.TextProperty, new Binding("State") { Converter = new SgStateTextConverter() });
            f.SetBinding(TextBlock.ForegroundProperty, new Binding("State") { Converter = new SgStateBrushConverter { Themed = true } });
            f.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            return new DataGridTemplateColumn { Header = "", Width = 28, CellTemplate = new DataTemplate { VisualTree = f }, IsReadOnly = true };
        }

        private FrameworkElement BuildViewsPanel()
        {
            var grid = new Grid { Visibility = Visibility.Collapsed };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = new DockPanel { Margin = new Thickness(0, 0, 6, 0) };
            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            foreach (var (text, act) in new (string, Action)[] { ("Excel ⬇", VlExportExcel), ("Excel ⬆", VlImportExcel), ("Clear Staging", VlClearStaging), ("Reload Views", VlReloadViews) })
            { var b = MakeActionBtn(text, SgUi.PANEL); b.Click += (s, e) => act(); bar.Children.Add(b); }
            DockPanel.SetDock(bar, Dock.Top);
            left.Children.Add(bar);
            _dgViews = BuildDarkGrid();
            _dgViews.IsReadOnly = true;
            _dgViews.Columns.Add(new DataGridTextColumn { Header = "Sheet Number", Binding = new Binding("Number"), Width = 110, CellStyle = DarkCell() });
            _dgViews.Columns.Add(new DataGridTextColumn { Header = "Sheet Name", Binding = new Binding("Name"), Width = 200, CellStyle = DarkCell() });
            left.Children.Add(_dgViews);
            grid.Children.Add(left);

            var right = new DockPanel();
            var filters = new StackPanel();
            _txViewSearch = MakeSearchBox("Search views");
            _txViewSearch.TextChanged += (s, e) => VlApplyFilter();
            _cmbViewTypeFilter = MakeDarkCombo(new[] { "ALL" }, double.NaN);
            _cmbViewLevelFilter = MakeDarkCombo(new[] { "ALL" }, double.NaN);
            _cmbViewTypeFilter.SelectionChanged += (s, e) => VlApplyFilter();
            _cmbViewLevelFilter.SelectionChanged += (s, e) => VlApplyFilter();
            filters.Children.Add(_txViewSearch);
            filters.Children.Add(MakeFilterLabel("Type", _cmbViewTypeFilter));
            filters.Children.Add(MakeFilterLabel("Level", _cmbViewLevelFilter));
            var assign = MakeActionBtn("◀ Put on the selected sheet", SgUi.ORANGE);
            var list = new ListBox { Background = SgUi.PANEL, Foreground = SgUi.TEXT, BorderBrush = SgUi.BORDER, ItemsSource = _viewCVS.View, DisplayMemberPath = "Name", SelectionMode = SelectionMode.Extended };
            assign.Click += (s, e) =>
            {
                var row = _dgViews.SelectedItem as SgSheetRow;
                if (row == null || row.PendingDelete) { ShowErr("Select a sheet on the left first."); return; }
                var problems = new List<string>();
                foreach (SgViewRow v in list.SelectedItems)
                {
                    int slot = row.AssignedViews.FindIndex(x => x == null);
                    if (slot < 0) slot = row.AssignedViews.Count;
                    if (!VlTrySetSlot(row, slot, v, out string conflict)) problems.Add(conflict);
                }
                VlRebuildColumns(); UpdateStatus();
                if (problems.Count > 0) ShowErr(string.Join("\n", problems));
            };
            filters.Children.Add(assign);
            DockPanel.SetDock(filters, Dock.Top);
            right.Children.Add(filters);
            right.Children.Add(list);
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
            return grid;
        }

        private FrameworkElement BuildRevisionsPanel()
        {
            var dock = new DockPanel { Visibility = Visibility.Collapsed };
            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            var revs = MakeActionBtn("Revisions…", SgUi.PANEL);
            revs.Click += (s, e) => { var d = new SgRevisionsDialog(_doc) { Owner = this }; d.ShowDialog(); if (d.Changed) RefreshAll(); };
            var numbering = MakeActionBtn("Numbering…", SgUi.PANEL);
            numbering.Click += (s, e) => { var d = new SgRevNumberingDialog(_doc) { Owner = this }; d.ShowDialog(); if (d.Changed) RefreshAll(); };
            var exp = MakeActionBtn("Excel ⬇", SgUi.PANEL); exp.Click += (s, e) => RvExportExcel();
            var imp = MakeActionBtn("Excel ⬆", SgUi.PANEL); imp.Click += (s, e) => RvImportExcel();
            _txRevSearch = MakeSearchBox("Search");
            _txRevSearch.TextChanged += (s, e) => ApplyRevFilter();
            foreach (var b in new UIElement[] { revs, numbering, exp, imp, _txRevSearch }) bar.Children.Add(b);
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);
            _dgRevs = BuildDarkGrid();
            _dgRevs.IsReadOnly = true;
            _dgRevs.Columns.Add(new DataGridCheckBoxColumn { Header = "✓", Binding = new Binding("IsChecked") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 32, IsReadOnly = false });
            foreach (var (h, b, w) in new[] { ("Sheet Number", "Number", 110.0), ("Sheet Name", "Name", 200.0), ("Revisions on Sheet", "RevCell", 200.0), ("Current", "CurNumber", 70.0), ("Date", "CurDate", 90.0), ("Description", "CurDesc", 200.0) })
                _dgRevs.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding(b), Width = w, CellStyle = DarkCell() });
            _dgRevs.MouseLeftButtonUp += (s, e) =>
            {
                var cell = SgAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
                var row = cell?.DataContext as SgRevisionRow;
                if (row == null || (cell.Column?.Header as string) != "Revisions on Sheet") return;
                var targets = _revRows.Where(r => r.IsChecked).ToList();
                if (!targets.Contains(row)) targets = new List<SgRevisionRow> { row };
                var cm = SgNewMenu();
                foreach (var info in SgRevisionRow.Catalog.Values.OrderBy(x => x.Seq))
                {
                    var it = new MenuItem { Header = info.NumberText + "  " + info.Date + "  " + info.Desc, IsCheckable = true, StaysOpenOnClick = true, IsChecked = row.StagedAdditional.Contains(info.Id), Foreground = SgUi.TEXT };
                    var id = info.Id;
                    it.Click += (a, b) => { foreach (var r in targets) { if (it.IsChecked) r.StagedAdditional.Add(id); else r.StagedAdditional.Remove(id); r.Notify(); } UpdateStatus(); };
                    cm.Items.Add(it);
                }
                cm.IsOpen = true;
            };
            dock.Children.Add(_dgRevs);
            return dock;
        }

        private FrameworkElement BuildPlaceholderPanel()
        {
            var dock = new DockPanel { Visibility = Visibility.Collapsed };
            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            foreach (var (text, act) in new (string, Action)[] { ("New", PhNewSheet), ("Duplicate", () => PhDuplicate(PhTargets())), ("Delete", () => PhDelete(PhTargets())),
                ("Rename", PhRename), ("Build Number", () => PhBuild(true)), ("Build Name", () => PhBuild(false)), ("Parameters", PhOpenParamsWindow),
                ("Excel ⬇", PhExportExcel), ("Excel ⬆", PhImportExcel), ("Clear Staging", PhClearStaging) })
            { var b = MakeActionBtn(text, SgUi.PANEL); b.Click += (s, e) => act(); bar.Children.Add(b); }
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);
            _dgPh = BuildDarkGrid();
            _dgPh.Columns.Add(new DataGridCheckBoxColumn { Header = "✓", Binding = new Binding("IsChecked") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 32 });
            _dgPh.Columns.Add(StateColumn());
            _dgPh.Columns.Add(new DataGridTextColumn { Header = "Sheet Number", Binding = new Binding("Number") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = 120, CellStyle = DarkCell(), EditingElementStyle = DarkEditBox() });
            _colPhName = new DataGridTextColumn { Header = "Sheet Name", Binding = new Binding("Name") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = 260, CellStyle = DarkCell(), EditingElementStyle = DarkEditBox() };
            _dgPh.Columns.Add(_colPhName);
            _dgPh.PreviewMouseRightButtonUp += PhOnGridRightClick;
            dock.Children.Add(_dgPh);
            return dock;
        }

        // ==================================================================== loading

        /// <summary>Reads the sheets, their parameters, views and revisions, the title blocks,
        /// the views and the V/S sets from the model.</summary>
        private void LoadAll()
        {
            _sgRevitNums = null;
            _titleBlocks = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().Cast<ElementType>()
                .Select(t => new SgTitleBlockItem { Id = t.Id, Label = (t.FamilyName ?? "") + " : " + t.Name }).OrderBy(t => t.Label).ToList();
            var sheets = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
            var first = sheets.FirstOrDefault(s => !s.IsPlaceholder);
            _allParams = first == null ? new List<SgParamInfo>() : ParamInfos(first);
            if (_visibleParams.Count == 0) _visibleParams = new List<string>();
            LoadViews();
            var viewByUid = _allViewsCache.ToDictionary(v => v.UniqueId, v => v);
            _sheetRows.Clear();
            foreach (ViewSheet vs in sheets.Where(s => !s.IsPlaceholder).OrderBy(s => s.SheetNumber))
            {
                var row = RowOf(vs);
                var tb = vs.Document.GetElement(SgTitleBlockTypeId(vs)) as ElementType;
                row.TitleBlock = tb == null ? "" : (tb.FamilyName ?? "") + " : " + tb.Name;
                foreach (ElementId vid in vs.GetAllPlacedViews())
                {
                    var v = _doc.GetElement(vid) as View;
                    if (v == null) continue;
                    var slot = new SgViewSlot { ViewId = vid, UniqueId = v.UniqueId, Label = v.Name, TypeLabel = viewByUid.TryGetValue(v.UniqueId, out var vr) ? vr.TypeLabel : SgFriendlyViewType(v.ViewType) };
                    row.OrigSlots.Add(slot);
                    row.AssignedViews.Add(slot.Clone());
                }
                while (row.AssignedViews.Count < 4) { row.AssignedViews.Add(null); row.OrigSlots.Add(null); }
                row.OrigViewKey = string.Join("|", row.OrigSlots.Where(x => x != null).Select(x => x.UniqueId ?? "").OrderBy(x => x));
                row.ViewCount = row.AssignedViews.Count(x => x != null);
                _sheetRows.Add(row);
            }
            _cmbTBFilter.Items.Clear(); _cmbTBFilter.Items.Add("ALL");
            foreach (var tb in _sheetRows.Select(r => r.TitleBlock).Where(x => x.Length > 0).Distinct().OrderBy(x => x)) _cmbTBFilter.Items.Add(tb);
            _cmbTBFilter.SelectedIndex = 0;
            PhRefreshConversionList();
            SgLoadSets();

            // revisions: the catalog, and one row per sheet
            SgRevisionRow.Catalog = new Dictionary<ElementId, SgRevInfo>();
            foreach (Revision r in new FilteredElementCollector(_doc).OfClass(typeof(Revision)).Cast<Revision>())
                SgRevisionRow.Catalog[r.Id] = new SgRevInfo
                {
                    Id = r.Id, Seq = r.SequenceNumber, Number = r.RevisionNumber ?? "", NumberText = r.RevisionNumber ?? "",
                    Date = r.RevisionDate ?? "", Desc = r.Description ?? "", Issued = r.Issued, IssuedBy = r.IssuedBy ?? "", IssuedTo = r.IssuedTo ?? "",
                    Show = SgRevUtil.ShowText(r.Visibility),
                };
            _revRows.Clear();
            RvSyncStaged();
        }

        private List<SgParamInfo> ParamInfos(Element e)
        {
            return e.Parameters.Cast<Parameter>().Where(p => p.Definition != null && p.Definition.Name != "Sheet Number" && p.Definition.Name != "Sheet Name")
                .GroupBy(p => p.Definition.Name).Select(g => g.First())
                .Select(p => new SgParamInfo { Name = p.Definition.Name, Key = p.Definition.Name, ReadOnly = p.IsReadOnly, Storage = p.StorageType })
                .OrderBy(p => p.Name).ToList();
        }

        private SgSheetRow RowOf(ViewSheet vs)
        {
            var row = new SgSheetRow { Id = vs.Id, UniqueId = vs.UniqueId, Number = vs.SheetNumber, Name = vs.Name, OrigNumber = vs.SheetNumber, OrigName = vs.Name, IsPlaceholder = vs.IsPlaceholder };
            return row;
        }

        /// <summary>Every view (not template, not sheet) with its type, scale and level.</summary>
        private void LoadViews()
        {
            _allViewsCache.Clear();
            foreach (View v in new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>())
            {
                if (v.IsTemplate || v is ViewSheet || v.ViewType == ViewType.ProjectBrowser || v.ViewType == ViewType.SystemBrowser) continue;
                string lvl = "";
                try { lvl = (v as ViewPlan)?.GenLevel?.Name ?? ""; } catch { }
                _allViewsCache.Add(new SgViewRow { Id = v.Id, UniqueId = v.UniqueId, Name = v.Name, TypeLabel = SgFriendlyViewType(v.ViewType), ViewType = v.ViewType,
                    Scale = v.Scale > 0 ? "1 : " + v.Scale : "", LevelName = lvl, IsTemplate = v.IsTemplate });
            }
            _allViewsCache.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            _viewCVS.View?.Refresh();
        }

        /// <summary>The V/S (view/sheet) sets of the model: name → the UniqueIds of their sheets.</summary>
        private void SgLoadSets()
        {
            _vsSets = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (ViewSheetSet set in new FilteredElementCollector(_doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>())
            {
                var uids = new HashSet<string>();
                foreach (View v in set.Views) if (v is ViewSheet) uids.Add(v.UniqueId);
                _vsSets[set.Name] = uids;
            }
            _activeSets.RemoveWhere(s => !_vsSets.ContainsKey(s));
            _rvActiveSets.RemoveWhere(s => !_vsSets.ContainsKey(s));
        }

        /// <summary>Fills the shown parameters a row does not hold yet: from its sheet, or empty for a new one.</summary>
        private void SgEnsureParams(SgSheetRow row) => EnsureParams(row, _visibleParams);
        private void PhEnsureParams(SgSheetRow row) => EnsureParams(row, _phVisible);
        private void EnsureParams(SgSheetRow row, List<string> names)
        {
            var sheet = row.IsNew ? null : _doc.GetElement(row.Id) as ViewSheet;
            foreach (string n in names)
            {
                if (row.Params.ContainsKey(n)) continue;
                string v = sheet == null ? "" : SgParamText(sheet.LookupParameter(n));
                row.Params[n] = v;
                if (!row.IsNew) row.OrigParams[n] = v;
            }
        }

        private static string SgParamText(Parameter p)
        {
            if (p == null || !p.HasValue) return "";
            switch (p.StorageType)
            {
                case StorageType.String: return p.AsString() ?? "";
                case StorageType.ElementId: { var e = p.Element?.Document.GetElement(p.AsElementId()); return e?.Name ?? ""; }
                default: return p.AsValueString() ?? "";
            }
        }

        /// <summary>Writes text to a parameter of any storage; false when it cannot.</summary>
        private static bool SgSetParam(Parameter p, string value)
        {
            if (p == null || p.IsReadOnly) return false;
            value = value ?? "";
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.Set(value);
                    case StorageType.Integer: return int.TryParse(value, out int i) ? p.Set(i) : p.SetValueString(value);
                    case StorageType.Double: return p.SetValueString(value);
                    default: return false;
                }
            }
            catch { return false; }
        }

        // ==================================================================== views tab

        private void VlOnShow() { VlRebind(); VlApplyFilter(); }

        private void VlRebind()
        {
            if (_dgViews == null) return;
            _dgViews.ItemsSource = _vlCVS.View;
            _cmbViewTypeFilter.Items.Clear(); _cmbViewTypeFilter.Items.Add("ALL");
            foreach (var t in _allViewsCache.Select(v => v.TypeLabel).Distinct().OrderBy(x => x)) _cmbViewTypeFilter.Items.Add(t);
            _cmbViewLevelFilter.Items.Clear(); _cmbViewLevelFilter.Items.Add("ALL");
            foreach (var l in _allViewsCache.Select(v => v.LevelName).Where(x => x.Length > 0).Distinct().OrderBy(x => x)) _cmbViewLevelFilter.Items.Add(l);
            _cmbViewTypeFilter.SelectedIndex = 0; _cmbViewLevelFilter.SelectedIndex = 0;
            VlRebuildColumns();
        }

        private void ApplyViewFilter() => ApplyViewFilterLegacy();

        private void VlApplyFilter()
        {
            if (_viewCVS?.View == null) return;
            ApplyViewFilter();
            string q = (_txSheetSearch?.Text ?? "").Trim();
            _vlCVS.View.Filter = o => o is SgSheetRow r && !r.PendingDelete;
        }

        /// <summary>One column per slot that any sheet uses, plus one empty.</summary>
        private void VlRebuildColumns()
        {
            if (_dgViews == null) return;
            foreach (var c in _vlViewCols) _dgViews.Columns.Remove(c);
            _vlViewCols.Clear();
            int n = Math.Max(4, _sheetRows.Select(r => r.AssignedViews.FindLastIndex(v => v != null) + 2).DefaultIfEmpty(0).Max());
            for (int i = 0; i < n; i++)
            {
                var f = new FrameworkElementFactory(typeof(SgViewCell));
                f.SetValue(SgViewCell.IndexProperty, i);
                f.SetValue(SgViewCell.HandlerProperty, (Action<SgSheetRow, int, FrameworkElement>)VlSlotMenu);
                var col = new DataGridTemplateColumn { Header = "View " + (i + 1), Width = 190, CellTemplate = new DataTemplate { VisualTree = f }, CellStyle = DarkCell() };
                _dgViews.Columns.Add(col);
                _vlViewCols.Add(col);
            }
        }

        // The "…" of a slot: clear it, or put back the view the sheet has in the model.
        private void VlSlotMenu(SgSheetRow row, int i, FrameworkElement anchor)
        {
            var cm = SgNewMenu();
            SgMenuItem(cm, "Clear slot", () => { VlSetSlot(row, i, null); UpdateStatus(); });
            var orig = !row.IsNew && i < row.OrigSlots.Count ? row.OrigSlots[i] : null;
            if (orig != null) SgMenuItem(cm, "Restore \"" + orig.Label + "\"", () => { if (!VlTrySetSlot(row, i, orig.Clone(), out string c)) ShowErr(c); UpdateStatus(); });
            cm.PlacementTarget = anchor;
            cm.IsOpen = true;
        }

        private static SgViewSlot VlGetSlot(SgSheetRow row, int i) => i >= 0 && i < row.AssignedViews.Count ? row.AssignedViews[i] : null;

        private static void VlSetSlot(SgSheetRow row, int i, SgViewSlot slot)
        {
            while (row.AssignedViews.Count <= i) row.AssignedViews.Add(null);
            row.AssignedViews[i] = slot;
            row.ViewCount = row.AssignedViews.Count(v => v != null);
            row.NotifyViewsChanged();
        }

        /// <summary>Puts the view in the slot unless it is already staged on another sheet (legends
        /// and schedules may go on several); conflict says where it is.</summary>
        private bool VlTrySetSlot(SgSheetRow row, int i, SgViewRow v, out string conflict) =>
            VlTrySetSlot(row, i, new SgViewSlot { ViewId = v.Id, UniqueId = v.UniqueId, Label = v.Name, TypeLabel = v.TypeLabel }, out conflict);

        private bool VlTrySetSlot(SgSheetRow row, int i, SgViewSlot slot, out string conflict)
        {
            conflict = null;
            var view = _doc.GetElement(slot.ViewId) as View;
            bool many = view == null || view.ViewType == ViewType.Legend || view is ViewSchedule || view.ViewType == ViewType.PanelSchedule;
            if (!many)
            {
                var other = _sheetRows.FirstOrDefault(r => !r.PendingDelete && r.AssignedViews.Where((v, k) => v != null && v.UniqueId == slot.UniqueId && !(r == row && k == i)).Any());
                if (other != null) { conflict = "'" + slot.Label + "' is already on sheet " + other.Number + "."; return false; }
            }
            VlSetSlot(row, i, slot);
            return true;
        }

        // ==================================================================== placeholders tab

        private void PhOnShow()
        {
            if (_phLoaded) return;
            PhLoad(); PhHookRows();
            _dgPh.ItemsSource = _phCVS.View;
            PhApplyFilter();
        }

        private void PhLoad()
        {
            var sheets = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => s.IsPlaceholder).OrderBy(s => s.SheetNumber).ToList();
            if (_phAllParams.Count == 0)
            {
                var any = sheets.FirstOrDefault() ?? new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().FirstOrDefault();
                if (any != null) _phAllParams = ParamInfos(any);
            }
            _phRows.Clear();
            foreach (var vs in sheets) { var r = RowOf(vs); PhEnsureParams(r); _phRows.Add(r); }
            _phLoaded = true;
            PhRefreshConversionList();
        }

        private void PhHookRows()
        {
            foreach (var r in _phRows) { r.PropertyChanged -= PhOnRowChanged; r.PropertyChanged += PhOnRowChanged; }
            _phRows.CollectionChanged -= PhOnRowsChanged;
            _phRows.CollectionChanged += PhOnRowsChanged;
        }
        private void PhOnRowChanged(object s, System.ComponentModel.PropertyChangedEventArgs e) => UpdateStatus();
        private void PhOnRowsChanged(object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null) foreach (SgSheetRow r in e.NewItems) { r.PropertyChanged -= PhOnRowChanged; r.PropertyChanged += PhOnRowChanged; }
            UpdateStatus();
        }

        private void PhApplyFilter() { if (_phCVS?.View != null) _phCVS.View.Filter = o => o is SgSheetRow; }

        /// <summary>The placeholders in the model that the sheets tab can turn into sheets.</summary>
        private void PhRefreshConversionList()
        {
            _placeholderRows = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => s.IsPlaceholder)
                .OrderBy(s => s.SheetNumber).Select(RowOf).ToList();
        }

        private List<SgSheetRow> PhTargets()
        {
            var t = _phRows.Where(r => r.IsChecked).ToList();
            if (t.Count == 0 && _dgPh != null) t = _dgPh.SelectedItems.OfType<SgSheetRow>().ToList();
            return t;
        }

        private List<SgSheetRow> PhTargetsFor(SgSheetRow row)
        {
            var t = PhTargets();
            return t.Contains(row) ? t : new List<SgSheetRow> { row };
        }

        private void PhUpdateStatus()
        {
            int total = _phRows.Count, create = _phRows.Count(r => r.IsNew), del = _phRows.Count(r => r.PendingDelete), mod = _phRows.Count(r => !r.IsNew && r.IsDirty);
            _lblStatus.Text = "Selected: " + _phRows.Count(r => r.IsChecked) + " of " + total + "  |  Unmodified: " + (total - create - mod - del)
                + "  |  Modified: " + mod + "  |  To Create: " + create + (del > 0 ? "  |  To Delete: " + del : "");
        }

        // ==================================================================== revisions tab

        /// <summary>One revisions row per sheet row (new ones too), in the sheets' order.</summary>
        private void RvSyncStaged()
        {
            var bySheet = _revRows.Where(r => r.Source != null).ToDictionary(r => r.Source, r => r);
            var keep = new List<SgRevisionRow>();
            foreach (var s in _sheetRows.Where(x => !x.PendingDelete))
            {
                if (!bySheet.TryGetValue(s, out var r))
                {
                    r = new SgRevisionRow { Source = s, Id = s.Id, UniqueId = s.UniqueId };
                    if (!s.IsNew && _doc.GetElement(s.Id) is ViewSheet vs)
                    {
                        foreach (var id in vs.GetAdditionalRevisionIds()) { r.OrigAdditional.Add(id); r.StagedAdditional.Add(id); }
                        r.OrigCurrentId = SgRevisionRow.PickCurrent(r.OrigAdditional);
                    }
                }
                r.Number = s.Number; r.Name = s.Name;
                keep.Add(r);
            }
            if (!keep.SequenceEqual(_revRows)) { _revRows.Clear(); foreach (var r in keep) _revRows.Add(r); }
            foreach (var r in _revRows) r.Notify();
        }

        // ==================================================================== apply

        /// <summary>
        /// Writes the sheets tab's staging to the model in one undo step: deletes, renumbers and
        /// renames (through temporary numbers, so numbers can be swapped), parameters, the views of
        /// each slot, the revisions on each sheet, and the new sheets with their views.
        /// </summary>
        private void SgApplyCore()
        {
            var effective = _sheetRows.Where(r => !r.PendingDelete).ToList();
            var newRows = effective.Where(r => r.IsNew).ToList();
            var deleted = _sheetRows.Where(r => !r.IsNew && r.PendingDelete).ToList();
            var changed = effective.Where(r => !r.IsNew && r.State == SgState.Modified).ToList();
            var revDirty = _revRows.Where(r => !r.IsNew && r.IsDirty && r.Source != null && !r.Source.PendingDelete).ToList();
            if (newRows.Count == 0 && changed.Count == 0 && deleted.Count == 0 && revDirty.Count == 0) { ShowErr("Nothing to apply."); return; }
            if (effective.Any(r => string.IsNullOrWhiteSpace(r.Number))) { ShowErr("Some sheets have an empty Sheet Number."); return; }
            var dup = effective.GroupBy(r => r.Number.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (dup.Count > 0) { ShowErr("Duplicate sheet numbers:\n" + string.Join(", ", dup.Take(15))); return; }
            var ours = new HashSet<ElementId>(_sheetRows.Where(r => !r.IsNew).Select(r => r.Id));
            var replaced = new HashSet<ElementId>(newRows.Select(r => r.ReplacesPlaceholderId).Where(id => id != null));
            var taken = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(v => !ours.Contains(v.Id) && !replaced.Contains(v.Id)).Select(v => v.SheetNumber), StringComparer.OrdinalIgnoreCase);
            var clash = effective.Where(r => taken.Contains(r.Number.Trim())).Select(r => r.Number.Trim()).Distinct().ToList();
            if (clash.Count > 0) { ShowErr("These numbers are already used by other sheets in the project:\n" + string.Join(", ", clash.Take(15))); return; }
            if (deleted.Count > 0 && DrabebexMsg.Box("Delete " + deleted.Count + " sheet(s)?\n\nCannot be undone.", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            var log = new StringBuilder();
            int created = 0, updated = 0, removed = 0, total = Math.Max(1, newRows.Count + changed.Count + deleted.Count + revDirty.Count), done = 0;
            _sgPlacedAny = SgAllPlacedViewIds();
            SgProgress(0);
            try
            {
                using (var tg = new TransactionGroup(_doc, "DRABEBEX - Sheet Creator Apply"))
                {
                    tg.Start();
                    SgTxStep("*", "delete sheets", log, () =>
                    {
                        foreach (var r in deleted) { try { _doc.Delete(r.Id); removed++; } catch (Exception ex) { log.AppendLine(r.OrigNumber + ": " + ex.Message); } SgProgress(++done * 100 / total); }
                    });
                    SgTxStep("*", "edit sheets", log, () =>
                    {
                        foreach (var r in changed.Where(x => x.Number.Trim() != x.OrigNumber))
                            if (_doc.GetElement(r.Id) is ViewSheet vs) vs.SheetNumber = "~DRABEBEX" + Guid.NewGuid().ToString("N").Substring(0, 12);
                        foreach (var r in changed)
                        {
                            if (!(_doc.GetElement(r.Id) is ViewSheet vs)) continue;
                            try
                            {
                                if (r.Number.Trim() != r.OrigNumber) vs.SheetNumber = r.Number.Trim();
                                if (r.Name != r.OrigName) vs.Name = r.Name;
                                foreach (var kv in r.Params)
                                    if ((r.OrigParams.TryGetValue(kv.Key, out string o) ? o : "") != (kv.Value ?? "") && !SgSetParam(vs.LookupParameter(kv.Key), kv.Value))
                                        log.AppendLine(r.Number + ": could not set '" + kv.Key + "'.");
                                if (r.ViewsChanged) ApplySlots(vs, r, log);
                                updated++;
                            }
                            catch (Exception ex) { log.AppendLine(r.OrigNumber + ": " + ex.Message); }
                            SgProgress(++done * 100 / total);
                        }
                    });
                    SgTxStep("*", "revisions", log, () =>
                    {
                        foreach (var rr in revDirty)
                        {
                            if (_doc.GetElement(rr.Id) is ViewSheet vs) vs.SetAdditionalRevisionIds(rr.StagedAdditional.ToList());
                            SgProgress(++done * 100 / total);
                        }
                    });
                    foreach (var r in newRows)
                    {
                        ViewSheet ns = null;
                        if (SgTxStep(r.Number, "create sheet", log, () => { ns = SgCreateSheet(r, log); }) && ns != null)
                        {
                            r.Id = ns.Id;
                            SgPopulateViewports(r, log);
                            SgTxStep(r.Number, "place views", log, () =>
                            {
                                ApplySlots(ns, r, log);
                                var staged = _revRows.FirstOrDefault(x => x.Source == r);
                                if (staged != null && staged.StagedAdditional.Count > 0) ns.SetAdditionalRevisionIds(staged.StagedAdditional.ToList());
                            });
                            created++;
                        }
                        SgProgress(++done * 100 / total);
                    }
                    tg.Assimilate();
                }
            }
            catch (Exception ex) { SgProgress(0); ShowErr("Apply failed:\n" + ex.Message); return; }
            finally { _sgPlacedAny = null; }
            SgProgress(100);
            RefreshAll();
            string msg = "Sheets applied:\n" + created + " created, " + updated + " updated, " + removed + " deleted.";
            ShowResult(log.Length > 0 ? msg + "\n\n" + log : msg, log.Length > 0 ? 1 : 0);
        }

        // Takes off the sheet the views no longer in its slots and places the new ones.
        private void ApplySlots(ViewSheet vs, SgSheetRow r, StringBuilder log)
        {
            var want = r.AssignedViews.Where(v => v != null).ToList();
            var wantIds = new HashSet<ElementId>(want.Select(v => v.ViewId));
            var placed = SgPlacedViewIds(vs);
            foreach (var id in placed.Where(id => !wantIds.Contains(id)).ToList())
            {
                if (SgRemoveViewFromSheet(vs, id, log, r.Number)) _sgPlacedAny?.Remove(id);
            }
            int n = 0;
            foreach (var slot in want)
            {
                if (placed.Contains(slot.ViewId)) continue;
                SgPlaceViewOnSheet(vs, slot, n++, log, r.Number);
            }
            _sgPlacedMemo?.Remove(vs.Id);
        }

        // ==================================================================== small helpers

        private void SgProgress(int percent)
        {
            if (_progress == null) return;
            _progress.Value = Math.Max(0, Math.Min(100, percent));
            _progress.Visibility = percent > 0 && percent < 100 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Warnings do not stop the transaction.</summary>
        private static void SgQuiet(Transaction tx)
        {
            var o = tx.GetFailureHandlingOptions();
            o.SetFailuresPreprocessor(new SuppressAllWarningsPreprocessor());
            tx.SetFailureHandlingOptions(o);
        }

        /// <summary>An element for the trace: id, class and name.</summary>
        private static string SgD(Document doc, ElementId id)
        {
            var e = id == null ? null : doc.GetElement(id);
            return e == null ? "#" + (id == null ? "null" : Util.EidVal(id).ToString()) : "#" + Util.EidVal(id) + " " + e.GetType().Name + " '" + e.Name + "'";
        }

        private static readonly string TracePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "SheetCreator_trace.log");

        /// <summary>One line of the apply trace in the user's DRABEBEX folder.</summary>
        private static void SgTrace(string line)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(TracePath));
                System.IO.File.AppendAllText(TracePath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + Environment.NewLine);
            }
            catch { }
        }

        private static void SgTraceEx(string where, Exception ex) => SgTrace("  ERROR " + where + ": " + ex.GetType().Name + " - " + ex.Message);

        private static T SgAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null && !(d is T)) d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            return d as T;
        }

        private static ContextMenu SgNewMenu() => new ContextMenu { Background = SgUi.PANEL, Foreground = SgUi.TEXT, BorderBrush = SgUi.BORDER };

        private static void SgMenuItem(ContextMenu cm, string header, Action act)
        {
            var it = new MenuItem { Header = header, Foreground = SgUi.TEXT };
            it.Click += (s, e) => act();
            cm.Items.Add(it);
        }

        private static Style DarkCell()
        {
            var s = new Style(typeof(DataGridCell));
            s.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            s.Setters.Add(new Setter(Control.ForegroundProperty, SgUi.TEXT));
            s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            SgUi.AddCellSelect(s);
            return s;
        }

        /// <summary>The editing text box of a grid cell, in the dark colours.</summary>
        internal static Style DarkEditBox()
        {
            var s = new Style(typeof(TextBox));
            s.Setters.Add(new Setter(Control.BackgroundProperty, SgUi.FIELD));
            s.Setters.Add(new Setter(Control.ForegroundProperty, SgUi.TEXT));
            s.Setters.Add(new Setter(TextBox.CaretBrushProperty, SgUi.TEXT));
            s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            return s;
        }
    }
}
