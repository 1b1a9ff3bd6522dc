/*
 * Builds a WPF panel for renaming Revit family and type names in bulk. LoadData reads types into
 * FamEditRow objects grouped under FamEditFam entries, and a category tree and a filtered DataGrid
 * show them. Find/Replace, in-cell edits and Excel import change only a stored base name in
 * memory. Recompute then derives every effective name from that base name plus the current Prefix
 * and Suffix, so it has to run after any change to those inputs. Apply writes the changed names
 * inside one Revit transaction, and model reads and writes are handed to a handler tied to an
 * ExternalEvent instead of being run straight from the button clicks. The _suspend and _building
 * flags stop control events from re-entering Recompute or reloading while the panel changes its
 * own controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using Microsoft.Win32;
using Grid = System.Windows.Controls.Grid;
using Binding = System.Windows.Data.Binding;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Orientation = System.Windows.Controls.Orientation;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Control = System.Windows.Controls.Control;

namespace DRABEBEX
{
    // Family Reviser – one panel body.
    internal class FamEditPanel
    {
        private readonly UIApplication _uiApp;
        private readonly UIDocument _uiDoc;
        /// <summary>
        /// The constructor replaces a null callback with a no-op, so every method can report
        /// through _status without a null check.
        /// </summary>
        private readonly Action<string> _status;
        /// <summary>
        /// _event is created from _handler, and _handler gets it back through its Event property;
        /// model reads and writes in this class go through _handler.Post.
        /// </summary>
        private readonly ExternalEvent _event;
        private readonly FamActionHandler _handler = new FamActionHandler();

        /// <summary>
        /// Root is the outer grid built by Build; SetProgress also uses it to reach the dispatcher.
        /// </summary>
        public Grid Root { get; private set; }

        // ---- controls ------------------------------------------------------------
        private RadioButton _rbAll, _rbView, _rbSel, _rbLoad, _rbSys;
        private ComboBox _cmbTarget, _cmbPre, _cmbSuf;
        private TextBox _treeSearch, _gridSearch, _tbFind, _tbRepl, _tbPre, _tbSuf;
        private CheckBox _chkTreeAll, _chkTreeHide, _chkGridAll;
        private TreeView _tree;
        private DataGrid _grid;
        private TextBlock _footer, _progressTxt;
        private ProgressBar _bar;
        private Button _btnApply, _btnUndo, _btnExport;
        /// <summary>
        /// _view is the default collection view over _rows, filtered by GridFilter. Find Next,
        /// Replace, the grid's check-all box and both exports walk its filtered order rather than
        /// _rows itself.
        /// </summary>
        private ICollectionView _view;

        /// <summary>
        /// _busy is set only while DoApply runs and blocks Reload, Undo, Apply and Import.
        /// _building stays true until Build has finished, so radio and combo handlers ignore events
        /// raised while controls are created. _suspend is raised around batch updates so each text
        /// box or check box that changes does not start its own Recompute.
        /// </summary>
        private bool _busy, _building = true, _suspend;
        /// <summary>
        /// Holds the text of the last Find All; while it is not empty, GridFilter hides rows whose
        /// target name lacks it. Reload and Clear reset it.
        /// </summary>
        private string _findFilter = "";

        // ---- data ----------------------------------------------------------------
        private readonly List<FamEditRow> _all = new List<FamEditRow>();
        /// <summary>
        /// Keys are "L|" plus the family id for loadable families, and "S|category|family name" for
        /// system families. All system types sharing a category and family name therefore fall
        /// under one entry. Each LoadData replaces the whole map.
        /// </summary>
        private readonly Dictionary<string, FamEditFam> _fams = new Dictionary<string, FamEditFam>();
        private readonly List<string> _cats = new List<string>();
        /// <summary>
        /// Case-insensitive and never cleared, so category ticks survive a Reload; a category
        /// missing from it counts as ticked (see CatOn).
        /// </summary>
        private readonly Dictionary<string, bool> _catState = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _catCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Links category names to the check boxes now in the tree, so AfterCatChange can sync them
        /// without rebuilding; BuildTree refills it.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _chkMap = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the rows of _all whose category is ticked, in _all's sorted order; the grid shows
        /// it through _view.
        /// </summary>
        private readonly ObservableCollection<FamEditRow> _rows = new ObservableCollection<FamEditRow>();

        /// <summary>
        /// DoApply refuses any new name containing a character from this class, marking it "Invalid
        /// name" before any model change.
        /// </summary>
        private static readonly Regex BadChars = new Regex("[\\\\/:*?\"<>|{}\\[\\];`~]");

        public FamEditPanel(UIApplication uiApp, UIDocument uiDoc, Action<string> status)
        {
            _uiApp = uiApp;
            _uiDoc = uiDoc;
            _status = status ?? (m => { });
            // The event must exist and be handed to the handler before Reload posts work. Build
            // runs before _building is cleared, so handlers wired inside it stay quiet during
            // construction. Reload comes last because LoadData reads the radio buttons and fills
            // the tree and grid that Build created.
            _event = ExternalEvent.Create(_handler);
            _handler.Event = _event;
            Build();
            _building = false;
            Reload();
        }

        // ---- helpers -------------------------------------------------------------
        private bool FamTarget { get { return _cmbTarget == null || _cmbTarget.SelectedIndex <= 0; } }

        private static TextBlock Lbl(string t)
        {
            return new TextBlock { Text = t, Foreground = SpTheme.TEXT, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        }

        private RadioButton Radio(string text, string group, bool on)
        {
            RadioButton rb = new RadioButton { Content = text, GroupName = group, IsChecked = on, Foreground = SpTheme.TEXT, FontSize = 11, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
            // Each radio button raises Checked when it turns on. A single scope change therefore
            // requests one reload, for the newly checked button, with the same confirmation as Reload.
            rb.Checked += (s, e) => { if (!_building) OnReloadClick(); };
            return rb;
        }

        // ================= UI =================================================================
        private void Build()
        {
            Grid root = new Grid { Background = SpTheme.BG };
            Root = root;
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // scope
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // find/replace/prefix/suffix
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // main
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // bottom buttons

            // ---- row 0 : progress + search + scope ----
            Border scopeCard = new Border { Background = SpTheme.PANEL, BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 5, 8, 5) };
            // Two rows: the progress strip on top, then radio buttons, target combo and search
            // box. The star column pushes the combo and search box to the right edge.
            Grid scopeG = new Grid();
            scopeG.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            scopeG.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            scopeG.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            scopeG.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            scopeG.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            scopeG.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel progSp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 4) };
            _progressTxt = new TextBlock { Text = "Completed 0%", Foreground = SpTheme.SUB, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            _bar = new ProgressBar { Width = 160, Height = 8, Minimum = 0, Maximum = 100, Value = 0, Background = SpTheme.CARD, Foreground = SpTheme.ACCENT, BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(1) };
            progSp.Children.Add(_progressTxt); progSp.Children.Add(_bar);
            // The progress strip spans all four columns and is right-aligned, so it sits above the
            // combo and search box.
            Grid.SetRow(progSp, 0); Grid.SetColumn(progSp, 0); Grid.SetColumnSpan(progSp, 4);
            scopeG.Children.Add(progSp);

            StackPanel rbSp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _rbAll = Radio("All Families", "famedit_scope", true);
            _rbView = Radio("Active View Families", "famedit_scope", false);
            _rbSel = Radio("Selected Families", "famedit_scope", false);
            // The two kind buttons use a second GroupName, independent of the scope group, so one
            // button from each group is on at a time. LoadData reads both groups.
            _rbLoad = Radio("Loadable Families", "famedit_kind", true);
            _rbSys = Radio("System Families", "famedit_kind", false);
            _rbLoad.Margin = new Thickness(18, 0, 14, 0);
            foreach (RadioButton r in new[] { _rbAll, _rbView, _rbSel, _rbLoad, _rbSys }) rbSp.Children.Add(r);
            Grid.SetRow(rbSp, 1); Grid.SetColumn(rbSp, 0);
            scopeG.Children.Add(rbSp);

            // Decides whether Search / Find / Replace / Prefix / Suffix work on
            // the Family Name or on the Type Name.
            _cmbTarget = SpTheme.MakeCombo("Family Name", "Type Name");
            _cmbTarget.Width = 110; _cmbTarget.Margin = new Thickness(0, 0, 8, 0);
            _cmbTarget.ToolTip = "Search, Find, Replace, Prefix and Suffix work on the Family Name or on the Type Name";
            // The view needs a refresh because GridFilter matches against TargetName, which
            // follows this combo. Recompute then moves a pending Prefix/Suffix from family names
            // to type names, or back.
            _cmbTarget.SelectionChanged += (s, e) => { if (_building) return; if (_view != null) _view.Refresh(); Recompute(); };
            Grid.SetRow(_cmbTarget, 1); Grid.SetColumn(_cmbTarget, 2);
            scopeG.Children.Add(_cmbTarget);

            Grid srP = FamUi.MakeSearch(out _gridSearch, 220);
            // Recompute follows the refresh because the "All" Prefix/Suffix mode applies to
            // whichever rows the search leaves visible.
            _gridSearch.TextChanged += (s, e) => { if (_view != null) _view.Refresh(); Recompute(); };
            Grid.SetRow(srP, 1); Grid.SetColumn(srP, 3);
            scopeG.Children.Add(srP);

            scopeCard.Child = scopeG;
            Grid.SetRow(scopeCard, 0);
            root.Children.Add(scopeCard);

            // ---- row 1 : find / replace / prefix / suffix ----
            Border findCard = new Border { Background = SpTheme.PANEL, BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 4, 8, 4) };
            Grid fg = new Grid();
            fg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            fg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // spacer column 4
            fg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            fg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Places an element in the given row and column of the find/replace grid and adds it
            // there.
            Action<UIElement, int, int> add = (el, r, c) => { Grid.SetRow(el, r); Grid.SetColumn(el, c); fg.Children.Add(el); };

            TextBlock l1 = Lbl("Find"); l1.Width = 52; add(l1, 0, 0);
            _tbFind = SpTheme.MakeTextBox(""); _tbFind.Margin = new Thickness(0, 2, 6, 2); add(_tbFind, 0, 1);
            Button bFindNext = SpTheme.MakeButton("Find Next", SpTheme.CARD, 96); bFindNext.Click += (s, e) => OnFindNext(); add(bFindNext, 0, 2);
            Button bFindAll = SpTheme.MakeButton("Find All", SpTheme.CARD, 96); bFindAll.Click += (s, e) => OnFindAll(); add(bFindAll, 0, 3);

            TextBlock l2 = Lbl("Replace"); l2.Width = 52; add(l2, 1, 0);
            _tbRepl = SpTheme.MakeTextBox(""); _tbRepl.Margin = new Thickness(0, 2, 6, 2); add(_tbRepl, 1, 1);
            Button bRepNext = SpTheme.MakeButton("Replace Next", SpTheme.CARD, 96); bRepNext.Click += (s, e) => OnReplaceNext(); add(bRepNext, 1, 2);
            Button bRepAll = SpTheme.MakeButton("Replace All", SpTheme.CARD, 96); bRepAll.Click += (s, e) => OnReplaceAll(); add(bRepAll, 1, 3);

            TextBlock l3 = Lbl("Prefix"); l3.Width = 44; add(l3, 0, 5);
            _tbPre = SpTheme.MakeTextBox(""); _tbPre.Margin = new Thickness(0, 2, 6, 2);
            // The _suspend check lets LoadData, Undo, Apply and Import empty this box without
            // running Recompute halfway through their own updates.
            _tbPre.TextChanged += (s, e) => { if (!_suspend) Recompute(); };
            add(_tbPre, 0, 6);
            _cmbPre = SpTheme.MakeCombo("Selected", "All"); _cmbPre.Width = 90; _cmbPre.Margin = new Thickness(0, 2, 0, 2);
            // Index 0 ("Selected") applies the prefix to ticked rows, and index 1 ("All") to every
            // row the grid shows; Recompute reads the index.
            _cmbPre.SelectionChanged += (s, e) => { if (!_building && !_suspend) Recompute(); };
            add(_cmbPre, 0, 7);

            TextBlock l4 = Lbl("Suffix"); l4.Width = 44; add(l4, 1, 5);
            _tbSuf = SpTheme.MakeTextBox(""); _tbSuf.Margin = new Thickness(0, 2, 6, 2);
            _tbSuf.TextChanged += (s, e) => { if (!_suspend) Recompute(); };
            add(_tbSuf, 1, 6);
            _cmbSuf = SpTheme.MakeCombo("Selected", "All"); _cmbSuf.Width = 90; _cmbSuf.Margin = new Thickness(0, 2, 0, 2);
            _cmbSuf.SelectionChanged += (s, e) => { if (!_building && !_suspend) Recompute(); };
            add(_cmbSuf, 1, 7);

            findCard.Child = fg;
            Grid.SetRow(findCard, 1);
            root.Children.Add(findCard);

            // ---- row 2 : main (category | grid) ----
            Grid main = new Grid();
            // Category tree, splitter, grid. The minimum widths keep both panes usable when the
            // splitter is dragged.
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330), MinWidth = 240 });
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 380 });
            Grid.SetRow(main, 2);
            root.Children.Add(main);

            UIElement left = BuildLeft();
            Grid.SetColumn(left, 0);
            main.Children.Add(left);

            GridSplitter split = new GridSplitter { Width = 4, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Background = SpTheme.BORDER };
            Grid.SetColumn(split, 1);
            main.Children.Add(split);

            UIElement right = BuildRight();
            Grid.SetColumn(right, 2);
            main.Children.Add(right);

            // ---- row 3 : bottom ----
            Border bottomCard = new Border { Background = SpTheme.PANEL, BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(8, 5, 8, 5) };
            DockPanel bottom = new DockPanel { LastChildFill = true };
            StackPanel btnSp = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(btnSp, Dock.Right);

            Button bClear = SpTheme.MakeButton("Clear", SpTheme.CARD, 80); bClear.Click += (s, e) => OnClear();
            Button bReload = SpTheme.MakeButton("Reload", SpTheme.CARD, 80); bReload.Click += (s, e) => OnReloadClick();
            _btnUndo = SpTheme.MakeButton("Undo", SpTheme.CARD, 80); _btnUndo.Click += (s, e) => OnUndo();
            _btnExport = SpTheme.MakeButton("Export  ▾", SpTheme.CARD, 96); _btnExport.Click += (s, e) => OnExportMenu();
            Button bImport = SpTheme.MakeButton("Import from Excel", SpTheme.CARD, 130); bImport.Click += (s, e) => OnImportExcel();
            // Apply starts disabled; UpdateFooter enables it only when ModifiedCount is above zero
            // and no apply is running.
            _btnApply = SpTheme.MakeButton("Apply", SpTheme.GREEN, 100); _btnApply.IsEnabled = false; _btnApply.Click += (s, e) => OnApply();

            btnSp.Children.Add(bClear); btnSp.Children.Add(bReload); btnSp.Children.Add(_btnUndo);
            btnSp.Children.Add(_btnExport); btnSp.Children.Add(bImport); btnSp.Children.Add(_btnApply);
            bottom.Children.Add(btnSp);

            _footer = new TextBlock { Foreground = SpTheme.SUB, FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
            bottom.Children.Add(_footer);

            bottomCard.Child = bottom;
            Grid.SetRow(bottomCard, 3);
            root.Children.Add(bottomCard);

            // At this point _rows is still empty, so the footer shows zeros and Apply stays
            // disabled until LoadData fills the rows.
            UpdateFooter();
        }

        private UIElement BuildLeft()
        {
            Grid g = new Grid { Background = SpTheme.PANEL, Margin = new Thickness(6, 6, 0, 6) };
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // header
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // search
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // tree
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // hide

            DockPanel head = new DockPanel { Margin = new Thickness(6, 6, 6, 4), LastChildFill = true };
            _chkTreeAll = new CheckBox { ToolTip = "Select / clear all categories", VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand };
            // The box is not three-state, so a click from the mixed state set by UpdateTreeAllChk
            // turns it on. A click therefore ticks every category unless all were already ticked.
            _chkTreeAll.Click += (s, e) => OnTreeAll(_chkTreeAll.IsChecked == true);
            DockPanel.SetDock(_chkTreeAll, Dock.Left);
            head.Children.Add(_chkTreeAll);
            head.Children.Add(new TextBlock { Text = "Select Family Category", Foreground = SpTheme.TEXT, FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetRow(head, 0);
            g.Children.Add(head);

            Grid srch = FamUi.MakeSearch(out _treeSearch, 0);
            srch.Margin = new Thickness(6, 0, 6, 4);
            // Each keystroke rebuilds the whole tree; the search narrows only the tree entries,
            // not the grid rows.
            _treeSearch.TextChanged += (s, e) => BuildTree();
            Grid.SetRow(srch, 1);
            g.Children.Add(srch);

            _tree = new TreeView { Background = Util.Rgb(28, 28, 28), Foreground = SpTheme.TEXT, BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(1), Margin = new Thickness(6, 0, 6, 0) };
            // keep visible highlight even when the tree loses focus
            _tree.Resources[SystemColors.HighlightBrushKey] = Util.Rgb(0, 100, 190);
            _tree.Resources[SystemColors.HighlightTextBrushKey] = System.Windows.Media.Brushes.White;
            _tree.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = Util.Rgb(55, 55, 55);
            _tree.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = SpTheme.TEXT;
            Grid.SetRow(_tree, 2);
            g.Children.Add(_tree);

            _chkTreeHide = new CheckBox { Content = "Hide un-checked categories", Foreground = SpTheme.TEXT, FontSize = 10, Margin = new Thickness(8, 6, 6, 6), Cursor = Cursors.Hand };
            // Rebuilt because the set of shown categories depends on this box.
            _chkTreeHide.Click += (s, e) => BuildTree();
            Grid.SetRow(_chkTreeHide, 3);
            g.Children.Add(_chkTreeHide);

            return g;
        }

        // A data cell that turns yellow once the row has a pending (not yet applied) name.
        private static Style EditCellStyle(string changedProp)
        {
            Style s = FamUi.CellStyle();
            // The trigger binds to the boolean property named by changedProp on the row,
            // FamChanged or TypeChanged for the two name columns.
            DataTrigger t = new DataTrigger { Binding = new Binding(changedProp), Value = true };
            t.Setters.Add(new Setter(Control.ForegroundProperty, SpTheme.YELLOW));
            t.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            s.Triggers.Add(t);
            return s;
        }

        private UIElement BuildRight()
        {
            Border gridCard = new Border { Margin = new Thickness(0, 6, 6, 6) };
            _grid = FamUi.MakeGrid();

            _chkGridAll = new CheckBox { ToolTip = "Select / clear all shown families", Cursor = Cursors.Hand, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, IsChecked = true };
            // Only rows that pass the grid filter change; hidden rows keep their tick. _suspend
            // keeps OnRowChanged from recomputing once per row, and a single Recompute follows.
            _chkGridAll.Click += (s, e) => { bool v = _chkGridAll.IsChecked == true; _suspend = true; foreach (FamEditRow r in _view.Cast<FamEditRow>().ToList()) r.IsChecked = v; _suspend = false; Recompute(); };
            _grid.Columns.Add(FamUi.CheckColumn(_chkGridAll));

            _grid.Columns.Add(new DataGridTextColumn { Header = "Category", Binding = new Binding("CategoryName") { Mode = BindingMode.OneWay }, IsReadOnly = true, Width = new DataGridLength(1.2, DataGridLengthUnitType.Star), CellStyle = FamUi.CellStyle(), SortMemberPath = "CategoryName" });
            // Edited text is written back when the cell loses focus. OnUserEdit, hooked as each
            // row's UserEdit in LoadData, turns the typed text into a base name.
            _grid.Columns.Add(new DataGridTextColumn { Header = "Family Name", Binding = new Binding("FamilyName") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, IsReadOnly = false, Width = new DataGridLength(2, DataGridLengthUnitType.Star), CellStyle = EditCellStyle("FamChanged"), SortMemberPath = "FamilyName" });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Type Name", Binding = new Binding("TypeName") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, IsReadOnly = false, Width = new DataGridLength(2, DataGridLengthUnitType.Star), CellStyle = EditCellStyle("TypeChanged"), SortMemberPath = "TypeName" });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Instances", Binding = new Binding("Instances") { Mode = BindingMode.OneWay }, IsReadOnly = true, Width = new DataGridLength(70), CellStyle = FamUi.CellStyle(), SortMemberPath = "Instances" });

            Style getCellStyle = FamUi.CellStyle();
            // Status cells turn red while the row's IsError is true.
            DataTrigger dt = new DataTrigger { Binding = new Binding("IsError"), Value = true };
            dt.Setters.Add(new Setter(Control.ForegroundProperty, SpTheme.RED));
            getCellStyle.Triggers.Add(dt);
            _grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding("Status") { Mode = BindingMode.OneWay }, IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star), CellStyle = getCellStyle, SortMemberPath = "Status" });

            // The grid binds to this shared default view of _rows, so its filter decides what is
            // displayed and in which order the other methods walk the rows.
            _view = CollectionViewSource.GetDefaultView(_rows);
            _view.Filter = new Predicate<object>(GridFilter);
            _grid.ItemsSource = _view;

            gridCard.Child = _grid;
            return gridCard;
        }

        // ================= data ================================================================
        public void Reload()
        {
            // Reload does not ask about unapplied edits; OnReloadClick does that before calling
            // it.
            _status("Loading families…");
            // LoadData is passed to the handler's Post rather than called here, so the model is
            // read from the handler's context.
            _handler.Post(app => LoadData());
        }

        private void OnReloadClick()
        {
            if (_busy) return;
            // Unapplied edits are lost on reload because LoadData builds new rows from the model,
            // so the user is asked first.
            if (ModifiedCount() > 0)
            {
                MessageBoxResult r = DrabebexMsg.Box("There are changes that were not applied. Reload the model and discard them?", "Reload", MessageBoxButton.YesNo);
                if (r != MessageBoxResult.Yes) return;
            }
            Reload();
        }

        /// <summary>
        /// Returns the type's FamilyName, falls back to its category name when that is empty or
        /// throws, and gives "" when both fail. LoadData calls it both when building "S|" keys and
        /// when filtering them, so the two always agree.
        /// </summary>
        private static string SysFamName(ElementType t)
        {
            try { string n = t.FamilyName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            try { return t.Category != null ? t.Category.Name : ""; } catch { return ""; }
        }

        private void LoadData()
        {
            Document doc = _uiDoc.Document;
            if (doc == null) return;
            // 0 means all families, 1 the active view, 2 the current selection.
            bool sys = _rbSys.IsChecked == true;
            int scope = _rbAll.IsChecked == true ? 0 : (_rbView.IsChecked == true ? 1 : 2);

            // ---- instances per type (and per family) ----
            Dictionary<long, int> typeInst = new Dictionary<long, int>();
            // One pass over every non-type element counts instances per type id; LoadData later
            // looks each type up here.
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                ElementId tid = null;
                try { tid = e.GetTypeId(); } catch { }
                if (tid == null || tid == ElementId.InvalidElementId) continue;
                long k = Util.EidVal(tid);
                // TryGetValue leaves c at 0 the first time a type is seen, so its first instance
                // stores 1.
                int c; typeInst.TryGetValue(k, out c);
                typeInst[k] = c + 1;
            }

            // ---- scope sets ----
            HashSet<long> typeSet = null;
            // typeSet stays null for "All Families", meaning no restriction. For a view or
            // selection it may end up empty, and then no rows are loaded.
            if (scope != 0)
            {
                typeSet = new HashSet<long>();
                List<Element> picked;
                if (scope == 1) picked = new FilteredElementCollector(doc, doc.ActiveView.Id).WhereElementIsNotElementType().ToList();
                else picked = _uiDoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(e => e != null).ToList();
                foreach (Element e in picked)
                {
                    // A selected type counts itself, and an instance counts its type.
                    if (e is ElementType) typeSet.Add(Util.EidVal(e.Id));
                    else
                    {
                        ElementId tid = null;
                        try { tid = e.GetTypeId(); } catch { }
                        if (tid != null && tid != ElementId.InvalidElementId) typeSet.Add(Util.EidVal(tid));
                    }
                }
            }

            List<FamEditRow> rows = new List<FamEditRow>();
            Dictionary<string, FamEditFam> map = new Dictionary<string, FamEditFam>();

            if (!sys)
            {
                // ---- loadable families ----
                List<FamilySymbol> symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
                HashSet<long> famSet = null;
                // A loadable family is in scope when any of its symbols is in typeSet, and then
                // all of its symbols are listed. For example, one instance of type A of a door
                // family in the active view brings every type of that family into the grid.
                if (typeSet != null)
                {
                    famSet = new HashSet<long>();
                    foreach (FamilySymbol sym in symbols)
                        if (sym.Family != null && typeSet.Contains(Util.EidVal(sym.Id)))
                            famSet.Add(Util.EidVal(sym.Family.Id));
                }

                foreach (FamilySymbol sym in symbols)
                {
                    Family fam = sym.Family;
                    // In-place families are skipped.
                    if (fam == null || fam.IsInPlace) continue;
                    long famId = Util.EidVal(fam.Id);
                    if (famSet != null && !famSet.Contains(famId)) continue;
                    string name;
                    // A symbol whose name cannot be read is left out.
                    try { name = sym.Name; } catch { continue; }

                    FamEditFam f;
                    // The first symbol of each family creates the shared entry, and later symbols
                    // of the same family reuse it.
                    string key = "L|" + famId;
                    if (!map.TryGetValue(key, out f))
                    {
                        string cat = "Unknown";
                        // The family category is used first, then the symbol's category, then
                        // "Unknown" when both are missing or reading them throws.
                        try { cat = fam.FamilyCategory != null ? fam.FamilyCategory.Name : (sym.Category != null ? sym.Category.Name : "Unknown"); } catch { }
                        string orig = fam.Name;
                        // Orig, Base and Eff all start as the model name; Eff only differs after
                        // Recompute adds a prefix or suffix or a base name is edited.
                        f = new FamEditFam { Key = key, Category = cat, Orig = orig, Base = orig, Eff = orig, CanRename = true, Fam = fam };
                        map[key] = f;
                    }
                    long tid = Util.EidVal(sym.Id);
                    int inst; typeInst.TryGetValue(tid, out inst);
                    FamEditRow row = new FamEditRow { F = f, Type = sym, TypeId = tid, FamId = famId, CategoryName = f.Category, OrigType = name, BaseType = name, EffType = name, Instances = inst };
                    f.Rows.Add(row);
                    rows.Add(row);
                }
            }
            else
            {
                // ---- system families (one row per Type Name, grouped by Type of Family) ----
                List<ElementType> types = new FilteredElementCollector(doc).WhereElementIsElementType().OfType<ElementType>()
                    .Where(t => !(t is FamilySymbol) && t.Category != null).ToList();
                HashSet<string> famSet = null;
                if (typeSet != null)
                {
                    // As for loadable families, a system group is in scope when any of its types
                    // is in typeSet, and then every type with the same category and family name is
                    // listed.
                    famSet = new HashSet<string>();
                    foreach (ElementType t in types)
                        if (typeSet.Contains(Util.EidVal(t.Id)))
                            famSet.Add("S|" + t.Category.Name + "|" + SysFamName(t));
                }

                foreach (ElementType t in types)
                {
                    string cat = t.Category.Name;
                    string famName = SysFamName(t);
                    string key = "S|" + cat + "|" + famName;
                    if (famSet != null && !famSet.Contains(key)) continue;
                    string name;
                    try { name = t.Name; } catch { continue; }

                    FamEditFam f;
                    if (!map.TryGetValue(key, out f))
                    {
                        // CanRename is false and no Fam is set, so Recompute keeps Eff at Orig,
                        // Replace skips these family names and Import ignores a new family name
                        // for them.
                        f = new FamEditFam { Key = key, Category = cat, Orig = famName, Base = famName, Eff = famName, CanRename = false };
                        map[key] = f;
                    }
                    long tid = Util.EidVal(t.Id);
                    int inst; typeInst.TryGetValue(tid, out inst);
                    // FamId is not assigned for system rows; Export writes an empty family id for
                    // them because CanRename is false.
                    FamEditRow row = new FamEditRow { F = f, Type = t, TypeId = tid, CategoryName = cat, OrigType = name, BaseType = name, EffType = name, Instances = inst };
                    f.Rows.Add(row);
                    rows.Add(row);
                }
            }

            // Rows are ordered by category, then original family name, then original type name,
            // all case-insensitively; _rows and the tree keep this order.
            rows.Sort((a, b) =>
            {
                int c = string.Compare(a.CategoryName, b.CategoryName, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                c = string.Compare(a.F.Orig, b.F.Orig, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(a.OrigType, b.OrigType, StringComparison.OrdinalIgnoreCase);
            });

            foreach (FamEditRow r in rows)
            {
                // Every new row is hooked up: cell edits go to OnUserEdit, and tick changes to
                // OnRowChanged.
                r.UserEdit = OnUserEdit;
                r.PropertyChanged += OnRowChanged;
            }

            // The shared lists are replaced only after the new rows are fully built.
            _all.Clear(); _all.AddRange(rows);
            _fams.Clear();
            foreach (KeyValuePair<string, FamEditFam> kv in map) _fams[kv.Key] = kv.Value;

            _cats.Clear(); _catCount.Clear();
            // Names that differ only by case share one tree entry and one count, matching the
            // comparers of _catState and _catCount.
            foreach (IGrouping<string, FamEditRow> g in rows.GroupBy(r => r.CategoryName, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                _cats.Add(g.Key);
                _catCount[g.Key] = g.Count();
                // Only categories not seen before default to ticked; known ones keep the user's
                // choice.
                if (!_catState.ContainsKey(g.Key)) _catState[g.Key] = true;
            }

            // The boxes are emptied under _suspend so their TextChanged handlers do not each run
            // Recompute; RebuildRows runs it once below.
            _suspend = true;
            _tbFind.Text = ""; _findFilter = "";
            _tbPre.Text = ""; _tbSuf.Text = "";
            _suspend = false;

            BuildTree();
            RebuildRows();
            // Resets the bar, which may still show the last Apply's 100%.
            SetProgress(0);
            _status(_all.Count + " type(s) in " + _fams.Count + " family(ies) found.");
        }

        /// <summary>
        /// A category missing from _catState counts as ticked.
        /// </summary>
        private bool CatOn(string c) { bool v; return !_catState.TryGetValue(c, out v) || v; }

        private void BuildTree()
        {
            _tree.Items.Clear(); _chkMap.Clear();
            // The tree search is a trimmed, case-insensitive substring match on the category name.
            string q = (_treeSearch.Text ?? "").Trim();
            bool hide = _chkTreeHide.IsChecked == true;
            foreach (string c in _cats)
            {
                if (hide && !CatOn(c)) continue;
                if (q.Length > 0 && c.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                string cat = c;
                CheckBox cb = new CheckBox { IsChecked = CatOn(cat), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Cursor = Cursors.Hand };
                // The click stores the new state, then AfterCatChange updates the tri-state box,
                // the tree and the grid rows.
                cb.Click += (s, e) => { _catState[cat] = cb.IsChecked == true; AfterCatChange(); };
                _chkMap[cat] = cb;
                StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
                sp.Children.Add(cb);
                sp.Children.Add(new TextBlock { Text = cat, Foreground = SpTheme.TEXT, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
                sp.Children.Add(new TextBlock { Text = "  (" + _catCount[cat] + ")", Foreground = SpTheme.SUB, FontSize = 10, VerticalAlignment = VerticalAlignment.Center });
                _tree.Items.Add(new TreeViewItem { Header = sp, Foreground = SpTheme.TEXT, Padding = new Thickness(0, 1, 0, 1) });
            }
            UpdateTreeAllChk();
        }

        private void OnTreeAll(bool v)
        {
            foreach (string c in _cats) _catState[c] = v;
            AfterCatChange();
        }

        private void AfterCatChange()
        {
            // With hiding on, an unticked category has to disappear, so the tree is rebuilt.
            // Otherwise only the existing boxes are synced, which OnTreeAll needs because it
            // changes state without touching them.
            if (_chkTreeHide.IsChecked == true) BuildTree();
            else { foreach (KeyValuePair<string, CheckBox> kv in _chkMap) kv.Value.IsChecked = CatOn(kv.Key); UpdateTreeAllChk(); }
            RebuildRows();
        }

        private void UpdateTreeAllChk()
        {
            // With no categories loaded, the all-box shows unchecked rather than ticked.
            if (_cats.Count == 0) { _chkTreeAll.IsChecked = false; return; }
            bool allOn = _cats.All(c => CatOn(c));
            bool allOff = _cats.All(c => !CatOn(c));
            // True when every category is ticked, false when none is, and null (mixed) otherwise.
            // For example, two of three ticked gives null.
            _chkTreeAll.IsChecked = allOn ? true : (allOff ? false : (bool?)null);
        }

        private void RebuildRows()
        {
            // _rows keeps the ticked categories' rows in _all's sorted order.
            List<FamEditRow> keep = _all.Where(r => CatOn(r.CategoryName)).ToList();
            // Clear and Add run under _suspend, and a single Recompute follows.
            _suspend = true;
            _rows.Clear();
            foreach (FamEditRow r in keep) _rows.Add(r);
            _suspend = false;
            Recompute();
        }

        /// <summary>
        /// FamTarget is true when the target combo is null, has nothing selected or shows "Family
        /// Name" (index 0), so family names are the default target.
        /// </summary>
        private string TargetName(FamEditRow r) { return FamTarget ? r.F.Eff : r.EffType; }

        private bool GridFilter(object o)
        {
            FamEditRow r = o as FamEditRow;
            if (r == null) return false;
            string q = (_gridSearch != null ? _gridSearch.Text : "") ?? "";
            q = q.Trim();
            // The grid search and the Find All filter must both match, each as a case-insensitive
            // substring of the current target name. A blank search lets every row pass.
            if (q.Length > 0 && TargetName(r).IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (_findFilter.Length > 0 && TargetName(r).IndexOf(_findFilter, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        private void OnRowChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only tick changes recompute prefixes, because "Selected" mode depends on them; other
            // property changes are ignored here.
            if (e.PropertyName == "IsChecked" && !_suspend) Recompute();
        }

        private void OnUserEdit(FamEditRow row, bool isFam, string value)
        {
            // A null edit is treated as an empty string.
            string v = value ?? "";
            if (isFam)
            {
                FamEditFam f = row.F;
                // A typed family name for a system family is not stored; the row is refreshed and
                // nothing else changes.
                if (!f.CanRename) { row.Refresh(); return; }
                // The prefix and suffix currently shown are stripped, so Base keeps the bare name.
                // For example, with Pre "X_" and Suf "_01", typing "X_Door2_01" stores "Door2",
                // and Recompute shows "X_Door2_01" again. The stripping is case-sensitive.
                if (f.Pre.Length > 0 && v.StartsWith(f.Pre, StringComparison.Ordinal)) v = v.Substring(f.Pre.Length);
                if (f.Suf.Length > 0 && v.EndsWith(f.Suf, StringComparison.Ordinal)) v = v.Substring(0, v.Length - f.Suf.Length);
                // A new base name clears the Result of the family and of each of its rows, since
                // an earlier apply status no longer matches.
                f.Base = v; f.Result = "";
                foreach (FamEditRow r in f.Rows) r.Result = "";
            }
            else
            {
                // Type names are stripped with the row's own TPre and TSuf, which only Recompute
                // fills while Type Name is the target.
                if (row.TPre.Length > 0 && v.StartsWith(row.TPre, StringComparison.Ordinal)) v = v.Substring(row.TPre.Length);
                if (row.TSuf.Length > 0 && v.EndsWith(row.TSuf, StringComparison.Ordinal)) v = v.Substring(0, v.Length - row.TSuf.Length);
                row.BaseType = v; row.Result = "";
            }
            Recompute();
        }

        // Reflect Prefix / Suffix into the grid (ticked rows, or all shown rows when set to "All").
        private void Recompute()
        {
            // Returns early while Build has not yet created the prefix box, because control events
            // can fire before then.
            if (_tbPre == null || _rows == null) return;
            string pre = _tbPre.Text ?? "";
            string suf = _tbSuf.Text ?? "";
            bool preAll = _cmbPre.SelectedIndex == 1;
            bool sufAll = _cmbSuf.SelectedIndex == 1;
            bool famTarget = FamTarget;

            // visible holds the rows passing the grid filter, falling back to _rows while no view
            // exists. rows holds every row in a ticked category.
            HashSet<FamEditRow> visible = new HashSet<FamEditRow>(_view != null ? _view.Cast<FamEditRow>() : _rows.AsEnumerable());
            HashSet<FamEditRow> rows = new HashSet<FamEditRow>(_rows);
            foreach (FamEditRow r in _all)
            {
                bool inView = rows.Contains(r);
                // A row is marked for the prefix only if its category is ticked, the prefix is not
                // empty, and it is either visible ("All") or ticked ("Selected"). The suffix
                // follows the same rule with its own combo.
                r.TmpPre = inView && pre.Length > 0 && (preAll ? visible.Contains(r) : r.IsChecked);
                r.TmpSuf = inView && suf.Length > 0 && (sufAll ? visible.Contains(r) : r.IsChecked);
            }

            // ---- families (only for loadable families – system family names can't be changed) ----
            foreach (FamEditFam f in _fams.Values)
            {
                // A family takes the prefix when any one of its rows is marked. For example, Base
                // "Door", Prefix "X_" and Suffix "_01" with one ticked type give Eff "X_Door_01".
                if (famTarget && f.CanRename)
                {
                    f.Pre = f.Rows.Any(r => r.TmpPre) ? pre : "";
                    f.Suf = f.Rows.Any(r => r.TmpSuf) ? suf : "";
                    f.Eff = f.Pre + f.Base + f.Suf;
                }
                else
                {
                    f.Pre = ""; f.Suf = "";
                    // When Type Name is the target, a renameable family keeps its edited Base
                    // without a prefix or suffix, while a system family always shows its original
                    // name.
                    f.Eff = f.CanRename ? f.Base : f.Orig;
                }
            }
            // ---- types ----
            foreach (FamEditRow r in _all)
            {
                if (!famTarget)
                {
                    // Type names take the prefix only while Type Name is the target. For example,
                    // BaseType "900x2100" with Suffix "_A" on a ticked row gives EffType
                    // "900x2100_A".
                    r.TPre = r.TmpPre ? pre : ""; r.TPre = r.TPre ?? "";
                    r.TSuf = r.TmpSuf ? suf : "";
                    r.EffType = r.TPre + r.BaseType + r.TSuf;
                }
                else
                {
                    r.TPre = ""; r.TSuf = "";
                    r.EffType = r.BaseType;
                }
            }
            // Each row is refreshed after all derived names are set, so the grid shows the new
            // family and type names together.
            foreach (FamEditRow r in _all) r.Refresh();
            UpdateFooter();
        }

        private int ModifiedCount()
        {
            // Counts each family entry that reports Changed once, plus each row that reports
            // TypeChanged. Renaming one family with three untouched types therefore counts as 1.
            return _fams.Values.Count(f => f.Changed) + _all.Count(r => r.TypeChanged);
        }

        private void UpdateFooter()
        {
            if (_footer == null) return;
            // These counts cover rows in ticked categories and ignore the grid's search and Find
            // All filter.
            int fams = _rows.Select(r => r.F).Distinct().Count();
            int cats = _rows.Select(r => r.CategoryName).Distinct().Count();
            int mod = ModifiedCount();
            _footer.Text = fams + " families (" + _rows.Count + " types) selected in " + cats + " categories | Modified " + mod;
            // Apply stays off while an apply is running, even if changes are pending.
            if (_btnApply != null) _btnApply.IsEnabled = mod > 0 && !_busy;
        }

        private void SetProgress(int pct)
        {
            _bar.Value = pct;
            _progressTxt.Text = "Completed " + pct + "%";
            // An empty Invoke at Render priority lets pending render work run, so the bar can
            // repaint while the calling loop keeps the thread busy.
            try { Root.Dispatcher.Invoke(DispatcherPriority.Render, (Action)(() => { })); } catch { }
        }

        // ================= find / replace ===========================================================
        private bool Matches(FamEditRow r, string q, bool forReplace)
        {
            // An empty query never matches.
            if (q.Length == 0) return false;
            // This check keeps replace from touching a system family's name while Family Name is
            // the target.
            if (FamTarget && forReplace && !r.F.CanRename) return false;  // never replace in a system family name
            return TargetName(r).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private FamEditRow NextMatch(string q, bool forReplace)
        {
            List<FamEditRow> rows = _view.Cast<FamEditRow>().ToList();
            if (rows.Count == 0) return null;
            // start is -1 when nothing is selected or the selected row is filtered out, so the
            // search then begins at the first row.
            int start = _grid.SelectedItem == null ? -1 : rows.IndexOf(_grid.SelectedItem as FamEditRow);
            // The search starts one past the selection and wraps around. With 5 rows and the last
            // one (index 4) selected, i = 1 gives (4+1+5)%5 = 0, so the first row is checked next,
            // and the selected row itself is checked last.
            for (int i = 1; i <= rows.Count; i++)
            {
                FamEditRow r = rows[(start + i + rows.Count) % rows.Count];
                if (Matches(r, q, forReplace)) return r;
            }
            return null;
        }

        private void Select(FamEditRow r)
        {
            if (r == null) return;
            _grid.SelectedItem = r;
            _grid.ScrollIntoView(r);
        }

        private void OnFindNext()
        {
            string q = _tbFind.Text ?? "";
            if (q.Length == 0) { _status("Type the word to find."); return; }
            FamEditRow r = NextMatch(q, false);
            if (r == null) { _status("\"" + q + "\" was not found."); return; }
            Select(r);
            _status("Found in: " + TargetName(r));
        }

        private void OnFindAll()
        {
            string q = _tbFind.Text ?? "";
            if (q.Length == 0) { _status("Type the word to find."); return; }
            // Find All becomes a grid filter that stays on until Clear or Reload.
            _findFilter = q;
            _view.Refresh();

            HashSet<FamEditRow> vis = new HashSet<FamEditRow>(_view.Cast<FamEditRow>());
            _suspend = true;
            // Afterwards only the found rows are ticked, which makes "Selected" Prefix/Suffix
            // apply to exactly them.
            foreach (FamEditRow r in _rows) r.IsChecked = vis.Contains(r);
            _suspend = false;
            Recompute();
            _status(vis.Count + " found.");
        }

        private void ReplaceInRow(FamEditRow r, string find, string repl)
        {
            // The search text is escaped, so it matches literally and case-insensitively.
            Regex rx = new Regex(Regex.Escape(find), RegexOptions.IgnoreCase);
            if (FamTarget)
            {
                if (!r.F.CanRename) return;
                // A MatchEvaluator's return value is not parsed for substitutions, so "$" in the
                // replacement text stays literal. For example, "$1" replaces "door" in "Door-A" to
                // give "$1-A".
                r.F.Base = rx.Replace(r.F.Base, m => repl);
                r.F.Result = "";
                foreach (FamEditRow x in r.F.Rows) x.Result = "";
            }
            else
            {
                r.BaseType = rx.Replace(r.BaseType, m => repl);
                r.Result = "";
            }
        }

        private void OnReplaceNext()
        {
            string q = _tbFind.Text ?? "";
            string repl = _tbRepl.Text ?? "";
            if (q.Length == 0) { _status("Type the word to find."); return; }
            FamEditRow sel = _grid.SelectedItem as FamEditRow;
            // The current selection is used when it matches; otherwise the next match after it is
            // used.
            FamEditRow r = (sel != null && Matches(sel, q, true)) ? sel : NextMatch(q, true);
            if (r == null) { _status(FamTarget ? "Nothing to replace (system families keep their family name)." : "\"" + q + "\" was not found."); return; }
            ReplaceInRow(r, q, repl);
            Recompute();
            // After the replacement, the next match is selected. If none remains, the replaced row
            // stays selected.
            FamEditRow nxt = NextMatch(q, true);
            Select(nxt ?? r);
            _status("Replaced 1.");
        }

        private void OnReplaceAll()
        {
            string q = _tbFind.Text ?? "";
            string repl = _tbRepl.Text ?? "";
            if (q.Length == 0) { _status("Type the word to find."); return; }
            List<FamEditRow> rows = _view.Cast<FamEditRow>().Where(r => Matches(r, q, true)).ToList();
            // Many rows share one family entry, so only one row per family is kept. Otherwise the
            // family name would be replaced several times, and "a" to "aa" on three rows of one
            // family would turn "a" into "aaaaaaaa".
            if (FamTarget)
                rows = rows.GroupBy(r => r.F).Select(g => g.First()).ToList();
            foreach (FamEditRow r in rows) ReplaceInRow(r, q, repl);
            Recompute();
            _status("Replaced " + rows.Count + ".");
        }

        // ================= buttons =================================================================
        private void OnClear()
        {
            _suspend = true;
            // Clear empties only the boxes and filters; edited base names stay, and Undo is the
            // way to reset them.
            _tbFind.Text = ""; _tbRepl.Text = ""; _tbPre.Text = ""; _tbSuf.Text = "";
            _gridSearch.Text = "";
            _findFilter = "";
            _suspend = false;
            _view.Refresh();
            Recompute();
            _status("Cleared.");
        }

        private void OnUndo()
        {
            if (_busy) return;
            // Clear the two edit boxes first. A pending Prefix / Suffix is added on the next
            // recompute, which would otherwise put it straight back into the names.
            _suspend = true;
            _tbPre.Text = "";
            _tbSuf.Text = "";
            _suspend = false;
            // Puts every family / type name back to the state it had at the last Reload or the
            // last successful Apply – the values are not re-read from the model.
            foreach (FamEditFam f in _fams.Values)
            {
                f.Base = f.Orig;
                f.Result = "";
            }
            foreach (FamEditRow r in _all)
            {
                r.BaseType = r.OrigType;
                r.Result = "";
            }
            Recompute();
            _status("Changes that were not applied were reset.");
        }

        private void OnApply()
        {
            if (_busy) return;
            // The apply is handed to the handler's Post, so the transaction runs from the
            // handler's context rather than from the click.
            _handler.Post(app => DoApply());
        }

        private void DoApply()
        {
            Document doc = _uiDoc.Document;
            if (doc == null) return;
            // A read-only document is reported and nothing is changed.
            if (doc.IsReadOnly) { DrabebexMsg.Task("DRABEBEX – Family Reviser", "The document is read-only."); return; }

            List<FamEditFam> fams = _fams.Values.Where(f => f.Changed).ToList();
            List<FamEditRow> types = _all.Where(r => r.TypeChanged).ToList();
            if (fams.Count == 0 && types.Count == 0) { _status("Nothing to apply."); return; }

            // reset status of all pending items
            foreach (FamEditFam f in fams) f.Result = "";
            foreach (FamEditRow r in types) r.Result = "";

            // ---- validate ----
            foreach (FamEditFam f in fams)
                if (string.IsNullOrWhiteSpace(f.Eff) || BadChars.IsMatch(f.Eff)) f.Result = "Invalid name";
            foreach (FamEditRow r in types)
                if (string.IsNullOrWhiteSpace(r.EffType) || BadChars.IsMatch(r.EffType)) r.Result = "Invalid name";
            // Every renameable family takes part, including unchanged ones, so renaming "A" to an
            // existing "B" (case-insensitive) is caught. Only the changed entry is marked.
            foreach (IGrouping<string, FamEditFam> g in _fams.Values.Where(f => f.CanRename).GroupBy(f => f.Eff, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                foreach (FamEditFam f in g) if (f.Changed && f.Result.Length == 0) f.Result = "Duplicate name";
            // Type names clash only within the same family key, so two families may each have a
            // type called "Standard".
            foreach (IGrouping<string, FamEditRow> g in _all.GroupBy(r => r.F.Key + "|" + r.EffType, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                foreach (FamEditRow r in g) if (r.TypeChanged && r.Result.Length == 0) r.Result = "Duplicate name";

            List<FamEditFam> famTodo = fams.Where(f => f.Result.Length == 0).ToList();
            List<FamEditRow> typeTodo = types.Where(r => r.Result.Length == 0).ToList();

            // failCount starts with the items refused by validation.
            int okCount = 0, failCount = fams.Count - famTodo.Count + types.Count - typeTodo.Count;
            // total is at least 1 so the percentage never divides by zero. With 3 items, the bar
            // shows 33, 66 and then 100.
            int total = Math.Max(1, famTodo.Count + typeTodo.Count), step = 0;

            _busy = true;
            _btnApply.IsEnabled = false;
            try
            {
                SetProgress(0);
                // All renames share one transaction. Each rename catches its own exception, so one
                // bad name is reported on its row while the others are still committed.
                using (Transaction t = new Transaction(doc, "DRABEBEX - Family Reviser Edit"))
                {
                    t.Start();
                    foreach (FamEditFam f in famTodo)
                    {
                        try
                        {
                            f.Fam.Name = f.Eff;
                            // Orig moves to the new name only on success; a failed item keeps its
                            // old Orig and stays modified.
                            f.Orig = f.Eff;
                            f.Result = "Applied";
                            okCount++;
                        }
                        catch (Exception ex) { f.Result = "Error: " + ex.Message; failCount++; }
                        SetProgress(++step * 100 / total);
                    }
                    foreach (FamEditRow r in typeTodo)
                    {
                        try
                        {
                            r.Type.Name = r.EffType;
                            r.OrigType = r.EffType;
                            r.Result = "Applied";
                            okCount++;
                        }
                        catch (Exception ex) { r.Result = "Error: " + ex.Message; failCount++; }
                        SetProgress(++step * 100 / total);
                    }
                    t.Commit();
                }
            }
            catch (Exception ex) { DrabebexMsg.Fail("DRABEBEX – Family Reviser", ex.Message); }
            finally { _busy = false; }

            // re-base everything so the grid shows the saved names
            foreach (FamEditFam f in _fams.Values) f.Base = f.Eff;
            // The effective names become the new base names. Failed items keep the attempted name
            // as Base while Orig stays old, so Undo can return to the model name.
            foreach (FamEditRow r in _all) r.BaseType = r.EffType;
            // The prefix and suffix are already part of the new base names, so the boxes are
            // cleared; otherwise the next Recompute would add them a second time.
            _suspend = true;
            _tbPre.Text = ""; _tbSuf.Text = "";
            _suspend = false;
            Recompute();

            _status("Apply done — changed: " + okCount + (failCount > 0 ? "  not changed: " + failCount : ""));
            if (failCount > 0) DrabebexMsg.Task("DRABEBEX – Family Reviser", failCount + " name(s) could not be changed. See the Status column; use Undo to go back over them.");
        }

        // ================= export ===================================================================
        // One Export button with an "Export to Excel" / "Export Elements ID to CSV" choice.
        private void OnExportMenu()
        {
            // The menu opens above the Export button.
            ContextMenu menu = new ContextMenu { Background = SpTheme.CARD, BorderBrush = SpTheme.BORDER, Foreground = SpTheme.TEXT, PlacementTarget = _btnExport, Placement = PlacementMode.Top };
            MenuItem mExcel = new MenuItem { Header = "Export to Excel", Foreground = SpTheme.TEXT, Background = SpTheme.CARD };
            mExcel.Click += (s, e) => OnExportExcel();
            MenuItem mIds = new MenuItem { Header = "Export Elements ID to CSV", Foreground = SpTheme.TEXT, Background = SpTheme.CARD };
            mIds.Click += (s, e) => OnExportIds();
            menu.Items.Add(mExcel);
            menu.Items.Add(mIds);
            menu.IsOpen = true;
        }

        private void OnExportExcel()
        {
            // Exports the rows the grid shows, in its current order.
            List<FamEditRow> rows = _view.Cast<FamEditRow>().ToList();
            if (rows.Count == 0) { DrabebexMsg.Box("Nothing to export.", "Export"); return; }
            SaveFileDialog dlg = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "FamilyReviser.xlsx" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                using (XLWorkbook wb = new XLWorkbook())
                {
                    IXLWorksheet ws = wb.Worksheets.Add("Families");
                    // Import reads column 1 (type id), 6 and 7 back, so an exported sheet can be
                    // edited in those columns and imported again.
                    string[] headers = { "Type Element Id", "Family Element Id", "Category", "Family Name", "Type Name", "New Family Name", "New Type Name", "Instances" };
                    for (int c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
                    int r = 2;
                    foreach (FamEditRow row in rows)
                    {
                        ws.Cell(r, 1).Value = row.TypeId.ToString();
                        // System families get an empty family id because they cannot be renamed.
                        ws.Cell(r, 2).Value = row.F.CanRename ? row.FamId.ToString() : "";
                        ws.Cell(r, 3).Value = row.CategoryName;
                        ws.Cell(r, 4).Value = row.F.Orig;
                        ws.Cell(r, 5).Value = row.OrigType;
                        ws.Cell(r, 6).Value = row.F.Eff;
                        ws.Cell(r, 7).Value = row.EffType;
                        ws.Cell(r, 8).Value = row.Instances;
                        r++;
                    }
                    ws.Row(1).Style.Font.Bold = true;
                    ws.Columns().AdjustToContents();
                    wb.SaveAs(dlg.FileName);
                }
                _status("Exported " + rows.Count + " row(s) to Excel.");
                // Opening the saved file is attempted, and a failure to open it is ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
            }
            catch (Exception ex) { DrabebexMsg.Box("Excel export failed:\n" + ex.Message); }
        }

        private void OnImportExcel()
        {
            if (_busy) return;
            OpenFileDialog dlg = new OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx" };
            if (dlg.ShowDialog() != true) return;
            int apply = 0, miss = 0;
            try
            {
                Dictionary<long, FamEditRow> byType = new Dictionary<long, FamEditRow>();
                // Every loaded row can be matched, including rows hidden by category ticks or
                // filters.
                foreach (FamEditRow r in _all) byType[r.TypeId] = r;
                using (XLWorkbook wb = new XLWorkbook(dlg.FileName))
                {
                    IXLWorksheet ws = wb.Worksheet(1);
                    // Row 1 is the header. A row whose first cell is not a whole number is skipped
                    // without being counted as missing.
                    int last = ws.LastRowUsed() != null ? ws.LastRowUsed().RowNumber() : 1;
                    for (int r = 2; r <= last; r++)
                    {
                        string idStr = ws.Cell(r, 1).GetString().Trim();
                        long typeId;
                        if (!long.TryParse(idStr, out typeId)) continue;
                        FamEditRow row;
                        if (!byType.TryGetValue(typeId, out row)) { miss++; continue; }
                        string newFam = ws.Cell(r, 6).GetString().Trim();
                        string newTyp = ws.Cell(r, 7).GetString().Trim();
                        bool any = false;
                        // The exported new names already include any prefix or suffix and are
                        // stored as-is as the base name. When several rows of one family carry
                        // different family names, the last of them wins. A row counts once in
                        // apply even if both names change.
                        if (newFam.Length > 0 && row.F.CanRename && newFam != row.F.Base) { row.F.Base = newFam; row.F.Result = ""; any = true; }
                        if (newTyp.Length > 0 && newTyp != row.BaseType) { row.BaseType = newTyp; row.Result = ""; any = true; }
                        if (any) apply++;
                    }
                }
                // The Prefix and Suffix boxes are cleared so imported names are not extended by a
                // prefix left in the boxes.
                _suspend = true;
                _tbPre.Text = ""; _tbSuf.Text = "";
                _suspend = false;
                Recompute();
                _status("Imported from Excel — rows updated: " + apply + (miss > 0 ? "  not found in the model: " + miss : "") + ". Click Apply to save the changes.");
            }
            catch (Exception ex) { DrabebexMsg.Box("Excel import failed:\n" + ex.Message); }
        }

        private void OnExportIds()
        {
            // The rows and path are captured now, so the posted export uses the view as it was
            // when the menu item was clicked.
            List<FamEditRow> rows = _view.Cast<FamEditRow>().ToList();
            if (rows.Count == 0) { DrabebexMsg.Box("Nothing to export.", "Export"); return; }
            SaveFileDialog dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "FamilyElementsId.csv" };
            if (dlg.ShowDialog() != true) return;
            string path = dlg.FileName;
            // The export is posted because it runs a FilteredElementCollector over the model.
            _handler.Post(app => DoExportIds(rows, path));
        }

        private static string Csv(string s)
        {
            s = s ?? "";
            // A value is quoted only when it contains a comma, quote, line break or semicolon, and
            // inner quotes are doubled. For example, a"b becomes "a""b".
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r', ';' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        // List every loaded element that belongs to one of the exported types.
        private void DoExportIds(List<FamEditRow> rows, string path)
        {
            Document doc = _uiDoc.Document;
            if (doc == null) return;
            try
            {
                // Only elements whose type is among the exported rows are collected, grouped by
                // type id.
                HashSet<long> needed = new HashSet<long>(rows.Select(r => r.TypeId));
                Dictionary<long, List<long>> ids = new Dictionary<long, List<long>>();
                foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    ElementId tid = null;
                    try { tid = e.GetTypeId(); } catch { }
                    if (tid == null || tid == ElementId.InvalidElementId) continue;
                    long k = Util.EidVal(tid);
                    if (!needed.Contains(k)) continue;
                    List<long> l;
                    if (!ids.TryGetValue(k, out l)) { l = new List<long>(); ids[k] = l; }
                    l.Add(Util.EidVal(e.Id));
                }
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Category,Family Name,Type Name,Type Id,Element Id");
                foreach (FamEditRow r in rows)
                {
                    // Uses the original names read at load or last apply, not pending edits.
                    string head = Csv(r.CategoryName) + "," + Csv(r.F.Orig) + "," + Csv(r.OrigType) + "," + r.TypeId + ",";
                    List<long> ls;
                    if (ids.TryGetValue(r.TypeId, out ls))
                    {
                        // Each instance gets its own line. A type with no instances gets one line
                        // whose Element Id is empty.
                        foreach (long l in ls) sb.AppendLine(head + l);
                    }
                    else sb.AppendLine(head);
                }
                // UTF8Encoding(true) writes a byte-order mark, which helps spreadsheet programs
                // detect UTF-8 text.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                _status("Elements ID exported → " + path);
            }
            catch (Exception ex) { DrabebexMsg.Box("Export failed:\n" + ex.Message); }
        }
    }
}
