using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Grid = System.Windows.Controls.Grid;
using Binding = System.Windows.Data.Binding;

namespace DRABEBEX
{
    /// <summary>
    /// The manager's fields and layout: the file row and the tabs on top, the groups on the left,
    /// the parameter grid (PARAMETERS / CATEGORIES) or a tab's own panel in the middle, the action
    /// bar and the status line below.
    /// </summary>
    internal partial class SharedParamsManagerWindow
    {
        /// <summary>The group that lists parameters bound in the project but not in the file.</summary>
        private const string LiveGroupName = "◆ IN PROJECT (NOT IN THIS FILE)";
        private static readonly string[] Tabs = { "PARAMETERS", "CATEGORIES", "SHARED EDITOR", "ONEPARAMETER", "TRANSFER", "FAMILIES" };

        private readonly UIApplication _uiApp;
        private string _filePath = "";
        private List<SpGroupEntry> _groups = new List<SpGroupEntry>();
        private readonly SpGroupEntry _liveGroup = new SpGroupEntry { Id = -1, Name = LiveGroupName };
        private SpGroupEntry _selectedGroup;
        private readonly List<SpParamEntry> _adoptQueue = new List<SpParamEntry>();
        private string _lastExportGroup;

        private TextBox _txFilePath, _txSearch, _pmSearch;
        private TextBlock _pmSearchHint, _pmCounts, _status;
        private ListBox _lstGroups;
        private ComboBox _cmbFilterGroup, _cmbFilterStatus, _cmbFilterType, _famTypeCombo;
        private bool _famTypeBusy;
        private StackPanel _grpShared, _grpParams, _grpCategories, _grpFamilies, _grpTransfer, _grpPmFooter;
        private Button _btnPmApply, _btnPmNext, _btnCatPrev;
        private MenuItem _miPmDel, _miPmDup, _miPmEdit;
        private ProgressBar _progress;
        private SpSharedEditorPanel _sePanel;
        private SpOneParamPanel _opPanel;
        private SpTransferPanel _xferPanel;
        private SpFamiliesPanel _famPanel;
        private string _layoutMode;
        private bool _pmLayout;
        private readonly List<DataGridColumn> _pmOptCols = new List<DataGridColumn>();
        private readonly ObservableCollection<string> _pmGroupItems = new ObservableCollection<string>();
        private string _pmKind = "All";
        private string _pmEditOldName;
        private Border _toolbarHost;
        private DockPanel _gridPane;
        private FrameworkElement _leftPane;
        private readonly Dictionary<string, Button> _tabButtons = new Dictionary<string, Button>();

        public SharedParamsManagerWindow(UIApplication uiApp)
        {
            _uiApp = uiApp;
            _doc = uiApp.ActiveUIDocument?.Document;
            Title = "DRABEBEX — Shared Parameters";
            Width = 1280; Height = 780; MinWidth = 900; MinHeight = 500;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = SpTheme.BG; Foreground = SpTheme.TEXT;
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            _allParams = new ObservableCollection<SpParamEntry>();
            _cvs = new CollectionViewSource { Source = _allParams };
            _cvs.Filter += OnGridFilter;
            SpParamEntry.PeerResolver = ResolveEditPeers;
            SpParamEntry.AdoptHook = QueueAdopt;

            _grid = new DataGrid
            {
                ItemsSource = _cvs.View, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Extended, Background = SpTheme.PANEL, Foreground = SpTheme.TEXT,
                RowBackground = SpTheme.ROW_A, AlternatingRowBackground = SpTheme.ROW_B, BorderThickness = new Thickness(0),
                HeadersVisibility = DataGridHeadersVisibility.Column, AllowDrop = true, FontSize = 11,
            };
            SpRevitHelper.DarkSelection(_grid);
            _grid.PreviewMouseRightButtonDown += OnGridRightClick;
            _grid.MouseDoubleClick += OnGridDoubleClick;
            _grid.BeginningEdit += OnPmBeginEdit;
            _grid.CellEditEnding += OnPmCellEditEnding;
            _grid.SelectionChanged += (s, e) => UpdatePmMenuForSelection();
            _grid.PreviewMouseLeftButtonDown += (s, e) => { _selSnapshot = SelectedOrChecked(); if (_activeTab == "CATEGORIES") OnCatDragDown(s, e); };
            _grid.PreviewMouseMove += (s, e) => { if (_activeTab == "CATEGORIES") OnCatDragMove(s, e); };
            _grid.DragOver += OnCatDragOver;
            _grid.Drop += OnCatDrop;

            Func<List<SpParamEntry>> fileParams = () => SpFileIo.AllParams(_groups).ToList();
            _sePanel = new SpSharedEditorPanel(uiApp, () => _groups, () => _filePath, SeLoad, SeUnload, SetStatus, SeChanged, UpdatePmCounts);
            _opPanel = new SpOneParamPanel(uiApp, _doc, SetStatus, SetPmProgress, UpdatePmCounts);
            _xferPanel = new SpTransferPanel(uiApp, _doc, fileParams, SetStatus, SetPmProgress, UpdatePmCounts, PickTransferSource);
            _famPanel = new SpFamiliesPanel(uiApp, _doc, () => SelectedOrChecked(), SetStatus, SetPmProgress, UpdatePmCounts);

            var root = new DockPanel();
            var top = new StackPanel { Background = SpTheme.PANEL };
            top.Children.Add(BuildFileRow());
            top.Children.Add(BuildTabRow());
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            _status = new TextBlock { Foreground = SpTheme.SUB, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            _progress = new ProgressBar { Width = 160, Height = 10, Minimum = 0, Maximum = 100, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
            var statusBar = new DockPanel { Margin = new Thickness(10, 3, 10, 5) };
            DockPanel.SetDock(_progress, Dock.Right);
            statusBar.Children.Add(_progress); statusBar.Children.Add(_status);
            DockPanel.SetDock(statusBar, Dock.Bottom);
            root.Children.Add(statusBar);
            var actions = BuildActionBar();
            DockPanel.SetDock(actions, Dock.Bottom);
            root.Children.Add(actions);

            _leftPane = BuildGroupPane();
            DockPanel.SetDock(_leftPane, Dock.Left);
            root.Children.Add(_leftPane);

            _toolbarHost = new Border();
            _gridPane = new DockPanel();
            DockPanel.SetDock(_toolbarHost, Dock.Top);
            _gridPane.Children.Add(_toolbarHost);
            _gridPane.Children.Add(_grid);
            var content = new Grid();
            foreach (UIElement el in new UIElement[] { _gridPane, _sePanel.Root, _opPanel.Root, _xferPanel.Root, _famPanel.Root }) content.Children.Add(el);
            root.Children.Add(content);
            Content = root;

            Closing += OnSeClosing;
            Closed += (s, e) => { SpParamEntry.PeerResolver = null; SpParamEntry.AdoptHook = null; };
            Loaded += (s, e) =>
            {
                string last = Environment.GetEnvironmentVariable("DRABEBEX_SPM_LASTFILE");
                if (string.IsNullOrEmpty(last) || !System.IO.File.Exists(last)) { try { last = _uiApp.Application.SharedParametersFilename; } catch { last = null; } }
                if (!string.IsNullOrEmpty(last) && System.IO.File.Exists(last)) LoadFile(last);
                else RefreshLiveProjectParameters();
            };
            SetActiveTab("PARAMETERS");
        }

        private UIElement BuildFileRow()
        {
            var row = new DockPanel { Margin = new Thickness(10, 8, 10, 4) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var browse = SpTheme.MakeButton("Open…", SpTheme.CARD, 70); browse.Click += OnBrowse;
            var create = SpTheme.MakeButton("New…", SpTheme.CARD, 70); create.Click += OnCreateNew;
            var reload = SpTheme.MakeButton("Reload", SpTheme.CARD, 70); reload.Click += OnReload;
            var setIn = SpTheme.MakeButton("Set in Revit", SpTheme.CARD, 100); setIn.Click += OnSetInRevit;
            foreach (var b in new[] { browse, create, reload, setIn }) buttons.Children.Add(b);
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);
            row.Children.Add(new TextBlock { Text = "Shared Parameters file", Foreground = SpTheme.SUB, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            _txFilePath = SpTheme.MakeTextBox(); _txFilePath.IsReadOnly = true;
            row.Children.Add(_txFilePath);
            return row;
        }

        private UIElement BuildTabRow()
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 2, 8, 6) };
            foreach (string t in Tabs)
            {
                var b = SpTheme.MakeButton(t, SpTheme.CARD, 0);
                string tab = t;
                b.Click += (s, e) => SetActiveTab(tab);
                _tabButtons[t] = b;
                row.Children.Add(b);
            }
            return row;
        }

        private FrameworkElement BuildGroupPane()
        {
            var pane = new DockPanel { Width = 240, Margin = new Thickness(8, 0, 0, 0) };
            var head = new StackPanel();
            head.Children.Add(new TextBlock { Text = "GROUPS", Foreground = SpTheme.SUB, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 4) });
            var gb = new StackPanel { Orientation = Orientation.Horizontal };
            var add = SpTheme.MakeButton("＋", SpTheme.ACCENT, 34); add.ToolTip = "Add group"; add.Click += OnAddGroup;
            var ren = SpTheme.MakeButton("✎", SpTheme.CARD, 34); ren.ToolTip = "Rename group"; ren.Click += OnRenameGroup;
            var del = SpTheme.MakeButton("✕", SpTheme.RED, 34); del.ToolTip = "Delete group"; del.Click += OnDeleteGroup;
            gb.Children.Add(add); gb.Children.Add(ren); gb.Children.Add(del);
            head.Children.Add(gb);
            _txSearch = SpTheme.MakeTextBox("Search");
            _txSearch.TextChanged += (s, e) => ApplyFilters();
            _cmbFilterGroup = SpTheme.MakeCombo(new[] { "All Groups" });
            _cmbFilterStatus = SpTheme.MakeCombo(new[] { "All Statuses", "Not Applied", "Applied", "Modified" });
            _cmbFilterType = SpTheme.MakeCombo(new[] { "All Types" }.Concat(SpRevitHelper.AllDisplayTypes));
            foreach (var c in new[] { _cmbFilterGroup, _cmbFilterStatus, _cmbFilterType }) { c.Margin = new Thickness(0, 4, 0, 0); c.SelectionChanged += (s, e) => ApplyFilters(); }
            var filters = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            filters.Children.Add(_txSearch); filters.Children.Add(_cmbFilterGroup); filters.Children.Add(_cmbFilterStatus); filters.Children.Add(_cmbFilterType);
            DockPanel.SetDock(head, Dock.Top);
            DockPanel.SetDock(filters, Dock.Bottom);
            pane.Children.Add(head); pane.Children.Add(filters);
            _lstGroups = new ListBox { Background = SpTheme.PANEL, BorderBrush = SpTheme.BORDER, Margin = new Thickness(0, 6, 0, 0) };
            _lstGroups.SelectionChanged += OnGroupSelectionChanged;
            pane.Children.Add(_lstGroups);
            return pane;
        }

        /// <summary>Shows one tab: its panel or the grid in its layout, and its buttons.</summary>
        private void SetActiveTab(string tab)
        {
            _activeTab = tab;
            bool pm = tab == "PARAMETERS", cat = tab == "CATEGORIES";
            _gridPane.Visibility = pm || cat ? Visibility.Visible : Visibility.Collapsed;
            _sePanel.Root.Visibility = tab == "SHARED EDITOR" ? Visibility.Visible : Visibility.Collapsed;
            _opPanel.Root.Visibility = tab == "ONEPARAMETER" ? Visibility.Visible : Visibility.Collapsed;
            _xferPanel.Root.Visibility = tab == "TRANSFER" ? Visibility.Visible : Visibility.Collapsed;
            _famPanel.Root.Visibility = tab == "FAMILIES" ? Visibility.Visible : Visibility.Collapsed;
            _leftPane.Visibility = pm || cat ? Visibility.Visible : Visibility.Collapsed;
            _grpParams.Visibility = pm ? Visibility.Visible : Visibility.Collapsed;
            _grpCategories.Visibility = cat ? Visibility.Visible : Visibility.Collapsed;
            _grpShared.Visibility = pm ? Visibility.Visible : Visibility.Collapsed;
            _grpTransfer.Visibility = tab == "TRANSFER" ? Visibility.Visible : Visibility.Collapsed;
            _grpFamilies.Visibility = tab == "FAMILIES" && _doc != null && _doc.IsFamilyDocument ? Visibility.Visible : Visibility.Collapsed;
            _btnPmNext.Visibility = pm ? Visibility.Visible : Visibility.Collapsed;
            _btnCatPrev.Visibility = cat ? Visibility.Visible : Visibility.Collapsed;
            _btnPmApply.Visibility = cat || tab == "ONEPARAMETER" ? Visibility.Collapsed : Visibility.Visible;
            foreach (var kv in _tabButtons) kv.Value.Background = kv.Key == tab ? SpTheme.ACCENT : SpTheme.CARD;
            if (pm || cat)
            {
                _layoutMode = null;
                _toolbarHost.Child = pm ? BuildPmToolbar() : BuildCatToolbar();
                ApplyGridLayout(pm ? "PM" : "CAT");
            }
            if (tab == "SHARED EDITOR") _sePanel.Refresh();
            if (tab == "ONEPARAMETER") _opPanel.Refresh();
            if (tab == "TRANSFER") _xferPanel.Refresh();
            if (tab == "FAMILIES") _famPanel.Refresh();
            ApplyFilters();
            UpdatePmCounts();
        }

        private void SetStatus(string text) { if (_status != null) _status.Text = text ?? ""; }

        /// <summary>Shows progress 0–100; 100 hides the bar again.</summary>
        private void SetPmProgress(int percent)
        {
            if (_progress == null) return;
            _progress.Value = Math.Max(0, Math.Min(100, percent));
            _progress.Visibility = percent > 0 && percent < 100 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static DataGridTextColumn MakeCol(string header, string binding, double width, IValueConverter converter = null)
        {
            var c = new DataGridTextColumn
            {
                Header = header, IsReadOnly = true, Width = new DataGridLength(width),
                Binding = new Binding(binding) { Converter = converter, Mode = converter == null ? BindingMode.Default : BindingMode.OneWay },
                ElementStyle = new Style(typeof(TextBlock)),
            };
            c.ElementStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, SpTheme.TEXT));
            c.ElementStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            c.ElementStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0)));
            return c;
        }

        /// <summary>The one parameter an edit acts on: the selected or the single checked row.</summary>
        private SpParamEntry GetSingleSelected()
        {
            var list = SelectedOrChecked(true);
            if (list.Count == 1) return list[0];
            DrabebexMsg.Box(list.Count == 0 ? "Select a parameter first." : "Select only one parameter.");
            return null;
        }

        /// <summary>Copies every chosen parameter under a new GUID and a free name, in its own group.</summary>
        private void OnPmBatchDuplicate(object s, RoutedEventArgs e)
        {
            var list = SelectedOrChecked(true);
            if (list.Count == 0) { DrabebexMsg.Box("Select or check the parameters to duplicate."); return; }
            var all = SpFileIo.AllParams(_groups).ToList();
            int n = 0;
            foreach (SpParamEntry src in list)
            {
                SpGroupEntry grp = DupTargetGroup(src);
                SpParamEntry dup = src.Clone();
                MakeFileCopy(dup, grp);
                string name = src.Name + " (Copy)";
                for (int i = 2; all.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)); i++) name = src.Name + " (Copy " + i + ")";
                dup.Name = name;
                grp.Params.Add(dup);
                all.Add(dup);
                n++;
            }
            SaveFile();
            RefreshParamList();
            SetStatus("Duplicated " + n + " parameter(s).");
        }

        /// <summary>Transfer's Select Family: the window steps aside while an element is picked;
        /// its family becomes the source.</summary>
        private void PickTransferSource()
        {
            UIDocument uidoc = _uiApp.ActiveUIDocument;
            if (uidoc == null) return;
            Hide();
            try
            {
                Reference r = uidoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element, "Pick an element — its family becomes the source");
                if (uidoc.Document.GetElement(r) is FamilyInstance fi && fi.Symbol != null) _xferPanel.PendingSource = fi.Symbol.Family.Id;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            finally { Show(); }
            _xferPanel.Refresh();
        }
    }
}
