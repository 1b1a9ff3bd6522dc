/*
 * Builds and drives two tabs of the smart filter window: Saved Selections (slot 5) and Rule
 * Filters (slot 6). Each tab has a scope radio pair, a toolbar, a bottom bar, a left column with a
 * source list above a category panel, and a results grid, all keyed by the slot index in shared
 * per-tab arrays. For Selections, ticking rows, the select-all box or the scope radios runs
 * RescanSelectionsSource through Run. That method rebuilds _scanSelections from the ticked
 * SelectionFilterElements, then refreshes the category rows and results for slot 5. For Rule
 * Filters, a chosen saved profile becomes _selectedRuleFilterSet, and the summary counts its
 * non-blank conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using FilteredElementCollector = Autodesk.Revit.DB.FilteredElementCollector;
using SelectionFilterElement = Autodesk.Revit.DB.SelectionFilterElement;

namespace DRABEBEX
{
    internal partial class SmartFilterWindow : Window
    {
        // ------- Selections --------------------------------------
        private TabItem BuildSelectionsTab()
        {
            var tab = DarkTab("Selections");
            var outer = new DockPanel { Background = C_BG, Margin = new Thickness(6) };

            var srcRow = new StackPanel { Orientation = Orientation.Horizontal };
            // Slot 5 of the shared radio arrays belongs to this tab; RescanSelectionsSource reads
            // _rbView[5] to decide whether to limit the scan to the active view.
            _rbWhole[5] = Radio("Whole Model", true); _rbView[5] = Radio("Active View", false);
            // Only Checked is handled, so one rescan runs per scope change (from the radio that
            // became checked). The IsLoaded guard stops state changes made before the window is
            // shown from starting a scan.
            RoutedEventHandler srcChanged = (s, e) =>
            {
                if (IsLoaded) Run(app => RescanSelectionsSource());
            };
            _rbWhole[5].Checked += srcChanged; _rbView[5].Checked += srcChanged;
            srcRow.Children.Add(_rbWhole[5]); srcRow.Children.Add(_rbView[5]);

            var tb = BuildToolbar(5, srcRow);
            DockPanel.SetDock(tb, Dock.Top);
            outer.Children.Add(tb);
            var bb = BuildBottomBar(5, null);
            DockPanel.SetDock(bb, Dock.Bottom);
            outer.Children.Add(bb);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var leftGrid = new Grid();
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var selList = BuildSelectionsListPanel();
            Grid.SetRow(selList, 0);

            var category = BuildCategoryPanel(5);
            category.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 0));
            Grid.SetRow(category, 1);

            leftGrid.Children.Add(selList);
            leftGrid.Children.Add(category);

            Grid.SetColumn(leftGrid, 0);
            grid.Children.Add(leftGrid);

            var results = BuildResultsGrid(5, false);
            Grid.SetColumn(results, 1);
            grid.Children.Add(results);

            outer.Children.Add(grid);
            tab.Content = outer;
            return tab;
        }

        private UIElement BuildSelectionsListPanel()
        {
            var b = new DockPanel { Background = C_PANEL };
            var chkAll = new CheckBox { Content = "Select Selections", Foreground = C_TEXT, FontSize = 10.5, Margin = new Thickness(6, 6, 6, 4), VerticalAlignment = VerticalAlignment.Center };
            // Every row is set first and one rescan runs at the end, not one per row.
            chkAll.Click += (s, e) =>
            {
                bool v = chkAll.IsChecked == true;
                foreach (var r in _selRows) r.IsChecked = v;
                Run(app => RescanSelectionsSource());
            };
            DockPanel.SetDock(chkAll, Dock.Top); b.Children.Add(chkAll);
            _txSelSearch = new TextBox
            {
                Margin = new Thickness(6, 0, 6, 4),
                Background = C_INPUT,
                Foreground = C_TEXT,
                BorderBrush = C_BORDER,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 3, 6, 3),
                FontSize = 11
            };
            SetPlaceholder(_txSelSearch, "Search..");
            // Refresh only re-applies whatever filter the default view of _selRows holds; the text
            // itself is not read here.
            _txSelSearch.TextChanged += (s, e) => CollectionViewSource.GetDefaultView(_selRows).Refresh();
            DockPanel.SetDock(_txSelSearch, Dock.Top);
            b.Children.Add(_txSelSearch);
            _chkSelHide = new CheckBox { Content = "Hide un-checked", Foreground = C_DIM, FontSize = 10, Margin = new Thickness(6, 4, 6, 6) };
            _chkSelHide.Click += (s, e) => CollectionViewSource.GetDefaultView(_selRows).Refresh();
            DockPanel.SetDock(_chkSelHide, Dock.Bottom); b.Children.Add(_chkSelHide);

            var lb = new ItemsControl { ItemsSource = _selRows, Margin = new Thickness(2) };
            // Each row is a CheckBox whose content is a horizontal name plus dimmed count, for
            // example "Walls  (12)".
            var rowTpl = new FrameworkElementFactory(typeof(CheckBox));
            // TwoWay lets a click write IsChecked back to the SfCatRow. RescanSelectionsSource
            // reads the rows' IsChecked, not the controls.
            rowTpl.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            rowTpl.SetValue(Control.ForegroundProperty, C_TEXT);
            rowTpl.SetValue(Control.FontSizeProperty, 11.0);
            rowTpl.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 2, 4, 2));
            var sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var nameTb = new FrameworkElementFactory(typeof(TextBlock));
            nameTb.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            var cntTb = new FrameworkElementFactory(typeof(TextBlock));
            cntTb.SetBinding(TextBlock.TextProperty, new Binding("Count") { StringFormat = "  ({0})" });
            cntTb.SetValue(TextBlock.ForegroundProperty, C_DIM);
            sp.AppendChild(nameTb);
            sp.AppendChild(cntTb);
            rowTpl.AppendChild(sp);
            // WPF toggles IsChecked, and so updates the bound row, before raising Click. The
            // rescan therefore already sees the new tick.
            rowTpl.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => Run(app => RescanSelectionsSource())));
            lb.ItemTemplate = new DataTemplate { VisualTree = rowTpl };
            var sv = new ScrollViewer { Content = lb, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = C_INPUT };
            b.Children.Add(sv);

            return new Border { Child = b, BorderBrush = C_BORDER, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3) };
        }

        /// <summary>
        /// Reloads the saved selection list from the document, sorted by name without regard to
        /// case. Ticks are kept by name across the reload.
        /// </summary>
        private void LoadSavedSelectionNames()
        {
            if (_doc == null) return;
            // Names are compared case-insensitively, so a selection still ticks if it was renamed
            // only in case. A selection that no longer exists simply drops out.
            var prevChecked = new HashSet<string>(_selRows.Where(r => r.IsChecked).Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
            _selRows.Clear();
            foreach (var sel in new FilteredElementCollector(_doc).OfClass(typeof(SelectionFilterElement)).Cast<SelectionFilterElement>().OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
            {
                // If GetElementIds throws, the row still appears with a count of 0 instead of
                // aborting the whole reload.
                int n = 0; try { n = sel.GetElementIds().Count; } catch { }
                _selRows.Add(new SfCatRow { Name = sel.Name, Count = n, IsChecked = prevChecked.Contains(sel.Name) });
            }
            // The ticks may have changed (removed selections), so the element set and results are
            // rebuilt straight away.
            RescanSelectionsSource();
        }

        /// <summary>Element set for the ticked Saved Selections (and the optional scope).</summary>
        private void RescanSelectionsSource()
        {
            // The set is cleared even with no document, so a closed document leaves slot 5 empty
            // instead of stale.
            _scanSelections.Clear();
            if (_doc != null)
            {
                var want = new HashSet<string>(_selRows.Where(r => r.IsChecked).Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
                HashSet<long> scope = null;
                // Scope stays null for Whole Model, or when there is no active UI document, and
                // then every member of a ticked selection is allowed.
                if (_rbView[5]?.IsChecked == true && _uiApp?.ActiveUIDocument != null)
                {
                    scope = new HashSet<long>();
                    // Only non-type elements visible in the active view go into the scope, stored
                    // as long ids from Util.EidVal for fast lookups.
                    foreach (var id in new FilteredElementCollector(_doc, _uiApp.ActiveUIDocument.ActiveView.Id).WhereElementIsNotElementType().ToElementIds())
                        scope.Add(Util.EidVal(id));
                }
                var seen = new HashSet<long>();
                // With nothing ticked, the collector is skipped and the set stays empty.
                if (want.Count > 0)
                    foreach (var sel in new FilteredElementCollector(_doc).OfClass(typeof(SelectionFilterElement)).Cast<SelectionFilterElement>())
                    {
                        if (!want.Contains(sel.Name)) continue;
                        foreach (var id in sel.GetElementIds())
                        {
                            long l = Util.EidVal(id);
                            if (scope != null && !scope.Contains(l)) continue;
                            // seen removes duplicates across selections. For example, with A =
                            // {1,2}, B = {2,3} and scope {2,3}, element 1 is dropped by scope and
                            // element 2 is added once, giving 2 and 3.
                            if (!seen.Add(l)) continue;
                            var el = _doc.GetElement(id);
                            // Ids that no longer resolve, or elements without a named category,
                            // are skipped; everything added has a non-null Cat.
                            if (el?.Category?.Name == null) continue;
                            string c = el.Category.Name;
                            // Family and type names fall back to "" so later grouping and display
                            // never see null.
                            _scanSelections.Add(new SfElem { Id = id, Cat = c, Fam = GetFamilyName(_doc, el) ?? "", Type = GetTypeName(_doc, el) ?? "", Discipline = SfDiscipline.Classify(c) });
                        }
                    }
            }

            // This captures every category name listed before the rebuild, ticked or not, so only
            // categories that are new after it are auto-ticked.
            var prevOn = new HashSet<string>(_catRows[5].Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
            RebuildCategoryRows(5);
            // Newly appearing categories start ticked, so their elements show at once. Rows that
            // already existed keep whatever state RebuildCategoryRows gave them.
            foreach (var r in _catRows[5]) if (!prevOn.Contains(r.Name)) r.IsChecked = true;
            // The results come from GetBaseElements(5), which applies the category panel to the
            // scanned set. Without a document, the grid is emptied and its total reset.
            if (_doc != null) PopulateResults(5, GetBaseElements(5).Select(e => e.Id).ToList());
            else { _results[5].Clear(); UpdateTotal(5); }
            Status(_scanSelections.Count + " element(s) from the checked selection(s).");
        }

        /// <summary>
        /// Mirrors the Selections layout for slot 6, with the saved Rule Filter list in the
        /// top-left cell.
        /// </summary>
        private TabItem BuildRuleFiltersTab()
        {
            var tab = DarkTab("Rule Filters");
            var outer = new DockPanel { Background = C_BG, Margin = new Thickness(6) };

            var srcRow = BuildRuleFiltersSourceRow();

            var tb = BuildToolbar(6, srcRow);
            DockPanel.SetDock(tb, Dock.Top);
            outer.Children.Add(tb);
            var bb = BuildBottomBar(6, null);
            DockPanel.SetDock(bb, Dock.Bottom);
            outer.Children.Add(bb);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var leftGrid = new Grid();
            // Row 0: saved Rule Filters. Row 1: category checkboxes.
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var savedList = BuildRuleFilterListPanel();
            Grid.SetRow(savedList, 0);

            var category = BuildCategoryPanel(6);
            category.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 0));
            Grid.SetRow(category, 1);

            leftGrid.Children.Add(savedList);
            leftGrid.Children.Add(category);

            Grid.SetColumn(leftGrid, 0);
            grid.Children.Add(leftGrid);

            var results = BuildResultsGrid(6, false);
            Grid.SetColumn(results, 1);
            grid.Children.Add(results);

            outer.Children.Add(grid);
            tab.Content = outer;
            return tab;
        }

        private UIElement BuildRuleFiltersSourceRow()
        {
            var srcRow = new StackPanel { Orientation = Orientation.Horizontal };
            _rbWhole[6] = Radio("Whole Model", true); _rbView[6] = Radio("Active View", false);
            RoutedEventHandler srcChanged = (s, e) =>
            {
                // Unlike the Selections tab, a scope change here runs FullRescan rather than a
                // tab-specific rescan.
                if (IsLoaded) Run(app => FullRescan());
            };
            _rbWhole[6].Checked += srcChanged; _rbView[6].Checked += srcChanged;
            srcRow.Children.Add(_rbWhole[6]); srcRow.Children.Add(_rbView[6]);
            return srcRow;
        }

        private void ApplyRuleFilterSelection(string name)
        {
            // The name is matched exactly (case-sensitive) against the loaded profiles, taking the
            // first match. A null, empty or unknown name yields an empty SfSet, never null.
            var prof = string.IsNullOrEmpty(name) ? null : LoadProfiles().FirstOrDefault(p => p.Name == name);
            _selectedRuleFilterSet = prof != null ? FromSavedSet(prof.RuleSet) : new SfSet();
            // The summary is refreshed here so it always reflects the set that was just assigned.
            UpdateRuleFilterSummary();
        }

        private void UpdateRuleFilterSummary()
        {
            // The method does nothing until the summary TextBlock exists, so it is harmless to
            // call before the tab is built.
            if (_txRuleFilterSummary == null) return;
            // An empty set, and a set whose conditions all have blank parameter names, both count
            // as 0 and show the "No rules loaded" prompt.
            int n = CountActiveRules(_selectedRuleFilterSet);
            _txRuleFilterSummary.Text = n == 0
                ? "No rules loaded — pick a Rule Filter above."
                : n + " condition(s), top level: " + (_selectedRuleFilterSet.IsAnd ? "AND" : "OR");
        }

        /// <summary>
        /// Counts the conditions in a set and, recursively, in all nested sets. Rules with a blank
        /// ParamName are ignored. For example, a top set with two rules (one blank) and a child set
        /// with one rule gives 1 + 1 = 2.
        /// </summary>
        private int CountActiveRules(SfSet set)
        {
            if (set == null) return 0;
            int n = set.Rules.Count(r => !string.IsNullOrWhiteSpace(r.ParamName));
            foreach (var child in set.Sets) n += CountActiveRules(child);
            return n;
        }
    }
}
