/*
 * Builds the rule-based filter list panel and the Contains tab of the smart filter window, and
 * narrows tab 6's elements by the document's parameter filters. LoadRuleFilterNamesCore reads the
 * document's ParameterFilterElements, sorted by name, into three shared collections keyed by
 * filter name: _rfRows (the checkable list), _rfIds and _rfCats. Checking rows calls
 * OnRfChecksChanged, which ticks matching category rows in _catRows[6] and then runs
 * DoRuleFiltersFilter. That method passes tab 6's base elements through PassRevitFilter for each
 * checked filter and merges the results without duplicates. The Contains tab wires its kind combo,
 * scope radios and buttons to DoLoadRooms, FullRescan and DoContainsFind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MessageBox    = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage  = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Binding  = System.Windows.Data.Binding;
using Grid     = System.Windows.Controls.Grid;
using TextBox  = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace DRABEBEX
{
internal partial class SmartFilterWindow : Window
{
    // ==================================================================
    // RULE-BASED FILTER PANEL  (tab index 6)
    // ==================================================================
    private UIElement BuildRuleFilterListPanel()
    {
        // Docked children stack in the order they are added, and the last child added without a
        // dock fills the remaining space, so the order of the Add calls below sets the layout.
        DockPanel p = new DockPanel { Background = C_PANEL };

        // "Select Rule-based Filters" checkbox at top
        CheckBox chkAll = new CheckBox
        {
            Content = "Select Rule-based Filters", Foreground = C_TEXT, FontSize = 10.5,
            Margin = new Thickness(6,6,6,4), VerticalAlignment = VerticalAlignment.Center
        };
        chkAll.Click += (s,e) => {
            // Sets every row to the header's state, then calls OnRfChecksChanged once instead of
            // once per row.
            bool v = chkAll.IsChecked == true;
            foreach (var r in _rfRows) r.IsChecked = v;
            OnRfChecksChanged();
        };
        DockPanel.SetDock(chkAll, Dock.Top);
        p.Children.Add(chkAll);

        _cmbRfGroup = DarkCombo();
        _cmbRfGroup.Margin = new Thickness(6,0,6,4);
        // Index 0 is the catch-all entry, so each discipline sits one index after its position in
        // SfDiscipline.All.
        _cmbRfGroup.Items.Add("All Rule-based Filters");
        foreach (string d in SfDiscipline.All) _cmbRfGroup.Items.Add(d);
        _cmbRfGroup.SelectedIndex = 0;
        // The search box, discipline combo and hide checkbox only refresh the default view of
        // _rfRows, so whatever filter that view has is re-evaluated; the rows themselves are not
        // rebuilt.
        _cmbRfGroup.SelectionChanged += (s,e) => CollectionViewSource.GetDefaultView(_rfRows).Refresh();
        DockPanel.SetDock(_cmbRfGroup, Dock.Top);
        p.Children.Add(_cmbRfGroup);

        _txRfSearch = new TextBox
        {
            Margin = new Thickness(6,0,6,4), Background = C_INPUT, Foreground = C_TEXT,
            BorderBrush = C_BORDER, BorderThickness = new Thickness(1), Padding = new Thickness(6,3,6,3),
            FontSize = 11
        };
        SetPlaceholder(_txRfSearch, "Search..");
        _txRfSearch.TextChanged += (s,e) => CollectionViewSource.GetDefaultView(_rfRows).Refresh();
        DockPanel.SetDock(_txRfSearch, Dock.Top);
        p.Children.Add(_txRfSearch);

        _chkRfHide = new CheckBox
        {
            Content = "Hide un-checked", Foreground = C_DIM, FontSize = 10,
            Margin = new Thickness(6,4,6,6)
        };
        _chkRfHide.Click += (s,e) => CollectionViewSource.GetDefaultView(_rfRows).Refresh();
        // Docked to the bottom before the ScrollViewer is added, so it stays below the list.
        DockPanel.SetDock(_chkRfHide, Dock.Bottom);
        p.Children.Add(_chkRfHide);

        ItemsControl ic = new ItemsControl
        {
            ItemsSource = _rfRows,
            Margin      = new Thickness(2)
        };
        // The item template is a CheckBox whose content is a horizontal StackPanel holding the row
        // name. IsChecked is bound TwoWay so a click writes straight back to the row.
        FrameworkElementFactory itemCheck = new FrameworkElementFactory(typeof(CheckBox));
        itemCheck.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        itemCheck.SetValue(CheckBox.ForegroundProperty, C_TEXT);
        itemCheck.SetValue(CheckBox.FontSizeProperty, 11.0);
        itemCheck.SetValue(CheckBox.MarginProperty, new Thickness(4,2,4,2));
        FrameworkElementFactory itemPanel = new FrameworkElementFactory(typeof(StackPanel));
        itemPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        FrameworkElementFactory nameTxt = new FrameworkElementFactory(typeof(TextBlock));
        nameTxt.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        itemPanel.AppendChild(nameTxt);
        itemCheck.AppendChild(itemPanel);
        // The handler sits on the template root, so every generated checkbox calls
        // OnRfChecksChanged. By Click time the TwoWay IsChecked binding has already updated the
        // row.
        itemCheck.AddHandler(CheckBox.ClickEvent, new RoutedEventHandler((s,e) => OnRfChecksChanged()));
        ic.ItemTemplate = new DataTemplate { VisualTree = itemCheck };

        // Added last with no dock, so it takes all the space between the top controls and the
        // bottom checkbox.
        p.Children.Add(new ScrollViewer
        {
            Content = ic, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = C_INPUT
        });

        var border = new Border
        {
            Child = p, BorderBrush = C_BORDER, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3)
        };
        return border;
    }

    private void OnRfChecksChanged()
    {
        // Only ever sets category rows to checked and never clears them. If filter "A" applies to
        // Walls and Doors, checking it ticks those two rows in _catRows[6], and unchecking "A"
        // later leaves them ticked.
        Run(app =>
        {
            // Map each rule checked to the corresponding tab category filter
            var toCheck = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Rows with no entry in _rfCats add no categories.
            foreach (var r in _rfRows.Where(x => x.IsChecked))
                if (_rfCats.TryGetValue(r.Name, out var cats))
                    foreach (string c in cats) toCheck.Add(c);
            // update the "Rule-based Filters" cat row (index 6) check state to match
            foreach (var r in _catRows[6])
                if (toCheck.Contains(r.Name)) r.IsChecked = true;
            // Runs inside the same Run callback, after the category rows are updated.
            DoRuleFiltersFilter();
        });
    }

    // ------------------------------------------------------------------
    // Load rule filter names from document
    // ------------------------------------------------------------------
    private void LoadRuleFilterNames()
    {
        // Skips loading until the window is loaded.
        if (!IsLoaded) return;
        Run(app =>
        {
            LoadRuleFilterNamesCore();
        });
    }
    private void LoadRuleFilterNamesCore()
    {
        // Without a document the existing rows are left untouched.
        if (_doc == null) return;
        // Snapshot which rules were checked before clearing
        var prevChecked = new HashSet<string>(
            _rfRows.Where(r => r.IsChecked).Select(r => r.Name),
            StringComparer.OrdinalIgnoreCase);
        // All three collections are cleared and refilled together so they stay keyed by the same
        // filter names.
        _rfRows.Clear(); _rfIds.Clear(); _rfCats.Clear();
        foreach (var pf in new FilteredElementCollector(_doc)
                               .OfClass(typeof(ParameterFilterElement))
                               .Cast<ParameterFilterElement>()
                               .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // get category names this filter applies to
            List<string> cats = new List<string>();
            // Any error while reading categories is swallowed. The filter is still listed with
            // whatever names were collected before the failure, possibly none.
            try
            {
                foreach (ElementId cid in pf.GetCategories())
                {
                    Category cat = Category.GetCategory(_doc, cid);
                    if (cat != null && cat.Name != null) cats.Add(cat.Name);
                }
            }
            catch { }
            // Indexer assignment means a later filter with an equal key overwrites the earlier
            // entries, while _rfRows still gets a row for each filter.
            _rfIds[pf.Name]  = pf.Id;
            _rfCats[pf.Name] = cats;
            // Count is the number of category names collected. The checked state is restored from
            // the snapshot, ignoring case.
            _rfRows.Add(new SfCatRow { Name = pf.Name, Count = cats.Count, IsChecked = prevChecked.Contains(pf.Name) });
        }
    }

    // apply one rule filter to a pre-fetched element id list using proper Revit API
    private List<ElementId> PassRevitFilter(ParameterFilterElement pf, ICollection<ElementId> source)
    {
        var result = new List<ElementId>();
        // A null filter, or a null or empty source, gives an empty list.
        if (pf == null || source == null || source.Count == 0) return result;

        ElementFilter ef = null;
        // If the element filter cannot be read, ef stays null and only the category test below
        // applies.
        try { ef = pf.GetElementFilter(); } catch { }

        var catSet = new HashSet<long>();
        // Category ids are stored as numbers from Util.EidVal, so they are compared by value
        // rather than by ElementId reference.
        try { foreach (ElementId cid in pf.GetCategories()) catSet.Add(Util.EidVal(cid)); } catch { }

        // The collector is limited to the given ids, so only elements from the source list can be
        // returned.
        var col = new FilteredElementCollector(_doc, new List<ElementId>(source));
        foreach (ElementId eid in (ef != null ? col.WherePasses(ef).ToElementIds() : col.ToElementIds()))
        {
            var el = _doc.GetElement(eid);
            // Elements without a category are always dropped, even when the filter lists no
            // categories.
            if (el == null || el.Category == null) continue;
            // An empty catSet means no category restriction. Otherwise the element's category must
            // be one of the filter's.
            if (catSet.Count > 0 && !catSet.Contains(Util.EidVal(el.Category.Id))) continue;
            result.Add(eid);
        }
        return result;
    }

    private void DoRuleFiltersFilter()
    {
        // Tab 6's base element ids form the shared input for every checked filter.
        var all    = GetBaseElements(6).Select(e => e.Id).ToList();
        var active = _rfRows.Where(r => r.IsChecked).Select(r => r.Name).ToList();

        // With nothing checked, the tab shows all base elements unfiltered.
        if (active.Count == 0)
        {
            PopulateResults(6, all);
            return;
        }

        // Results are the union of all checked filters, in first-seen order. If filter A passes
        // ids {1,2} and B passes {2,3}, the list is 1, 2, 3, with 2 added only once.
        var seen      = new HashSet<long>();
        var passedIds = new List<ElementId>();
        foreach (string name in active)
        {
            // Names missing from _rfIds are skipped. An id that no longer resolves to a
            // ParameterFilterElement gives null, which PassRevitFilter turns into an empty list.
            if (!_rfIds.TryGetValue(name, out ElementId pfId)) continue;
            var pf = _doc.GetElement(pfId) as ParameterFilterElement;
            foreach (ElementId eid in PassRevitFilter(pf, all))
                if (seen.Add(Util.EidVal(eid)))
                    passedIds.Add(eid);
        }

        PopulateResults(6, passedIds);
    }

    // ==================================================================
    // CONTAINS PANEL  (tab index 2)
    // ==================================================================
    private TabItem BuildContainsTab()
    {
        // Builds tab 2: a toolbar on top, a bottom bar with action buttons, and a grid holding
        // category and room pickers on the left and results on the right.
        TabItem tab = DarkTab("Contains");

        DockPanel p = new DockPanel { Background = C_BG, Margin = new Thickness(6) };

        // top bar
        _cmbContainerKind = DarkCombo();
        _cmbContainerKind.Width = 130;
        foreach (string k in new[] { "Rooms", "Spaces", "Areas", "Masses", "Zones" })
            _cmbContainerKind.Items.Add(k);
        _cmbContainerKind.SelectedIndex = 0;
        // Changing the container kind reloads the room list, but only once the window is loaded.
        _cmbContainerKind.SelectionChanged += (s,e) => { if (IsLoaded) Run(app => DoLoadRooms()); };
        var kindPanel = new StackPanel { Orientation = Orientation.Horizontal };
        _cmbContainerKind.Margin = new Thickness(0,0,12,0);
        // Slot 2 of the per-tab radio arrays belongs to this tab. Either radio becoming checked
        // triggers a full rescan after the window has loaded.
        _rbWhole[2] = Radio("Whole Model", true);
        _rbView [2] = Radio("Active View", false);
        RoutedEventHandler rbIn2 = (s,e) => { if (IsLoaded) Run(app => FullRescan()); };
        _rbWhole[2].Checked += rbIn2;
        _rbView [2].Checked += rbIn2;
        kindPanel.Children.Add(_cmbContainerKind);
        kindPanel.Children.Add(_rbWhole[2]);
        kindPanel.Children.Add(_rbView[2]);
        UIElement tb2 = BuildToolbar(2, kindPanel);
        DockPanel.SetDock(tb2, Dock.Top);
        p.Children.Add(tb2);

        // Find button on left of bottom bar
        Button btnFind = new Button
        {
            Content = "Find",
            Background = C_GREEN,  Foreground = Brushes.Black,
            BorderThickness = new Thickness(0), Padding = new Thickness(14,5,14,5),
            FontSize = 11, FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand
        };
        // Find runs through Run, like the other document work in this file.
        btnFind.Click += (s,e) => Run(app => DoContainsFind());

        Button btnParam = new Button
        {
            Content = "Set Parameter Value",
            Background = C_GREEN, Foreground = Brushes.Black,
            BorderThickness = new Thickness(0), Padding = new Thickness(14,5,14,5),
            FontSize = 11, Cursor = System.Windows.Input.Cursors.Hand
        };
        // The parameter dialog opens directly rather than through Run.
        btnParam.Click += (s,e) => OpenSetParameterValueDialog();

        var containsLeftBtns = new StackPanel { Orientation = Orientation.Horizontal };
        containsLeftBtns.Children.Add(btnFind);
        containsLeftBtns.Children.Add(btnParam);
        UIElement bb2 = BuildBottomBar(2, containsLeftBtns);
        DockPanel.SetDock(bb2, Dock.Bottom);
        p.Children.Add(bb2);

        // main: left controls + results
        Grid main = new Grid();
        // The left column is fixed at 300 pixels and the results grid takes the rest of the width.
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Grid leftPanel = new Grid();
        // Two equal star rows split the left column evenly between the category and room panels.
        leftPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        leftPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        UIElement catPanel = BuildCategoryPanel(2);
        Grid.SetRow(catPanel, 0);
        leftPanel.Children.Add(catPanel);
        UIElement roomPanel = BuildRoomPanel();
        Grid.SetRow(roomPanel, 1);
        leftPanel.Children.Add(roomPanel);
        Grid.SetColumn(leftPanel, 0);
        main.Children.Add(leftPanel);

        UIElement resGrid = BuildResultsGrid(2, true);
        Grid.SetColumn(resGrid, 1);
        main.Children.Add(resGrid);

        p.Children.Add(main);
        tab.Content = p;
        return tab;
    }

    /// <summary>
    /// Builds the room picker: a label, a search box, a grid of rooms bound to _rooms, and the hide
    /// and linked-file options.
    /// </summary>
    private UIElement BuildRoomPanel()
    {
        DockPanel dp = new DockPanel
        {
            Background = C_PANEL, Margin = new Thickness(0,6,0,0)
        };
        TextBlock lbl = new TextBlock { Text = "Select Room", Foreground = C_ORANGE,
            FontWeight = FontWeights.Bold, FontSize = 11, Margin = new Thickness(6,6,6,4) };
        DockPanel.SetDock(lbl, Dock.Top);
        dp.Children.Add(lbl);

        // search + checkboxes bar
        _txRoomSearch = new TextBox
        {
            BorderThickness = new Thickness(1), Padding = new Thickness(6,3,6,3), FontSize = 11,
            Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER,
            Margin = new Thickness(6,0,6,4)
        };
        SetPlaceholder(_txRoomSearch, "Search..");
        // Typing and the hide checkbox only refresh the default view of _rooms, and the room list
        // is not reloaded.
        _txRoomSearch.TextChanged += (s,e) => CollectionViewSource.GetDefaultView(_rooms).Refresh();
        DockPanel.SetDock(_txRoomSearch, Dock.Top);
        dp.Children.Add(_txRoomSearch);

        StackPanel chkPanel = new StackPanel { Margin = new Thickness(6,4,6,6) };
        _chkHideUncheckedRooms = new CheckBox { Content = "Hide un-checked elements",
            Foreground = C_DIM, FontSize = 10 };
        _chkHideUncheckedRooms.Click += (s,e) => CollectionViewSource.GetDefaultView(_rooms).Refresh();
        _chkUseLinkedFiles = new CheckBox { Content = "Use linked files", Foreground = C_DIM,
            FontSize = 10, Margin = new Thickness(0,3,0,0) };
        // Toggling linked files reloads the rooms, since that changes which rooms are listed.
        _chkUseLinkedFiles.Click += (s,e) => { if (IsLoaded) Run(app => DoLoadRooms()); };
        chkPanel.Children.Add(_chkHideUncheckedRooms);
        chkPanel.Children.Add(_chkUseLinkedFiles);
        // Docked to the bottom before the grid is added, so the grid fills the space between the
        // search box and the checkboxes.
        DockPanel.SetDock(chkPanel, Dock.Bottom);
        dp.Children.Add(chkPanel);

        DataGrid g = NewGrid();
        g.ItemsSource = _rooms;
        // The check column binds to each room's IsChecked, which is the state the hide checkbox
        // refresh looks at.
        g.Columns.Add(CheckCol ("✓",     "IsChecked", 32));
        g.Columns.Add(TextCol  ("Number","Number",    70));
        g.Columns.Add(TextCol  ("Name",  "Name",      new DataGridLength(1, DataGridLengthUnitType.Star)));
        dp.Children.Add(g);

        Border bd = new Border { Child = dp, BorderBrush = C_BORDER, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3) };
        return bd;
    }
}
}
