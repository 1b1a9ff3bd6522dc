/*
 * Builds the Smart Filter window's header bar, a shared per-tab toolbar, the category checkbox
 * panel with its row template, and the Filter tab (tab 0) that puts them together. The builders
 * save the controls they create in per-tab arrays indexed by tabIndex, and the lambdas they attach
 * capture tabIndex, so each toolbar and panel acts only on its own tab's data. User actions go
 * through Run(...) to the action methods. Category checkbox changes go through OnCatChecksChanged,
 * which picks the refresh work for each tab. The search and filter controls only refresh the
 * default collection view of their tab's collection, so whatever filter is attached to that view
 * runs again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace DRABEBEX
{
    /// <summary>
    /// Smart Filter — a dark-styled filtering workspace.
    /// </summary>
    internal partial class SmartFilterWindow : Window
    {
        // ------------------------------------------------------------------
        //  Main window — header bar + toolbar + body (filter panel | results)
        // ------------------------------------------------------------------

        /// <summary>
        /// The Smart Filter profile manager: a ComboBox of saved profiles plus inline
        /// Add ("+"), Save ("💾"), Delete ("🗑") and Import ("📥") buttons.
        /// </summary>
        private UIElement BuildHeaderBar()
        {
            var bar = new Border
            {
                Background = C_HEADER,
                Padding = new Thickness(12, 8, 12, 8)
            };

            // The star column gives the title all the width that is left over. The Auto column
            // sizes itself to the profile panel, which keeps the panel at the right edge.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var title = new TextBlock
            {
                Text = "DRABEBEX  ·  SMART FILTER",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = C_ORANGE,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 0);

            var profilePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            profilePanel.Children.Add(Lbl("Profile   ", C_DIM, 11));

            // _cmbProfile is a field, so the SelectionChanged lambda below reads its current
            // SelectedItem each time rather than a value captured when the bar was built.
            _cmbProfile = DarkCombo();
            _cmbProfile.Width = 160;
            _cmbProfile.SelectionChanged += (s, e) =>
            {
                // Only a non-empty string selection other than "<Default>" loads a profile.
                // Choosing "<Default>" or clearing the selection (SelectedItem null) changes
                // nothing, so the current setup stays in place.
                if (_cmbProfile.SelectedItem is string name && !string.IsNullOrEmpty(name) && name != "<Default>")
                    LoadProfile(name);
            };
            profilePanel.Children.Add(_cmbProfile);

            var btnAdd = SmallBtn("+", C_BTN, C_TEXT);
            btnAdd.Margin = new Thickness(4, 0, 0, 0);
            btnAdd.ToolTip = "Save current setup as a new profile";
            // The flag passed to SaveProfile is all that separates the two save buttons: true here
            // for a new profile, false below for writing over the selected one, as their tooltips
            // say.
            btnAdd.Click += (s, e) => SaveProfile(true);

            var btnSave = SmallBtn("💾", C_BTN, C_TEXT);
            btnSave.Margin = new Thickness(2, 0, 0, 0);
            btnSave.ToolTip = "Save over the selected profile";
            btnSave.Click += (s, e) => SaveProfile(false);

            var btnReset = SmallBtn("🗑", C_BTN, C_TEXT);
            btnReset.Margin = new Thickness(2, 0, 0, 0);
            btnReset.ToolTip = "Delete the selected profile";
            btnReset.Click += (s, e) => DeleteProfile();

            // "📥" — import profile(s) from a file, local or network path.
            var btnImport = SmallBtn("📥", C_BTN, C_TEXT);
            btnImport.Margin = new Thickness(2, 0, 0, 0);
            // The C# literal doubles each backslash, so the tooltip shows a single UNC-style
            // prefix, \\server\share\...
            btnImport.ToolTip = "Import profile(s) from a file — local or network path (\\\\server\\share\\...)";
            btnImport.Click += (s, e) => ImportProfile();

            // The order of these Add calls sets the left-to-right order of the buttons after the
            // combo box.
            profilePanel.Children.Add(btnAdd);
            profilePanel.Children.Add(btnSave);
            profilePanel.Children.Add(btnReset);
            profilePanel.Children.Add(btnImport);

            Grid.SetColumn(profilePanel, 1);
            grid.Children.Add(title);
            grid.Children.Add(profilePanel);
            bar.Child = grid;
            return bar;
        }

        /// <summary>
        /// Shared dark-themed toolbar: left-side control, an Export dropdown
        /// (Excel / Google Drive / CSV), the Section Box button, the orange
        /// "Save Selection" and "Isolate Selection" buttons and a search box.
        /// </summary>
        private UIElement BuildToolbar(int tabIndex, UIElement leftControl)
        {
            var bar = new Border
            {
                Background = C_PANEL,
                Padding = new Thickness(8, 6, 8, 6),
                BorderBrush = C_BORDER,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 0, 6)
            };

            // The left control goes in Auto column 0, column 1 is a star spacer, and the
            // right-hand buttons go in Auto column 2 so they stay pinned to the right edge.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The caller supplies leftControl and it is placed as is. A WPF element can have only
            // one visual parent, so each call needs a control that is not already in another tree.
            Grid.SetColumn(leftControl, 0);
            grid.Children.Add(leftControl);

            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

            // Export dropdown
            var btnExport = new Button {
                Content = "Export ▾", Background = C_BTN, Foreground = C_TEXT, BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 4, 10, 4), FontSize = 10.5, Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 4, 0)
            };
            // The context menu is built again on every click, and each item captures tabIndex, so
            // the exports act on this toolbar's tab. PlacementTarget anchors the menu to the
            // button, and setting IsOpen opens it there.
            btnExport.Click += (s, e) =>
            {
                var menu = new System.Windows.Controls.ContextMenu();
                AddMenu(menu, "Export to Excel", () => ExportExcel(tabIndex));
                AddMenu(menu, "Export to Google Drive", () => ExportGoogleDrive(tabIndex));
                AddMenu(menu, "Export IDs to CSV", () => ExportCsv(tabIndex));
                menu.PlacementTarget = btnExport;
                menu.IsOpen = true;
            };
            // Not shown on tab 4.
            if (tabIndex != 4) right.Children.Add(btnExport);

            // Section Box around the found elements.
            var btnSectionBox = SmallBtn("⧉", C_BTN, C_TEXT);
            btnSectionBox.ToolTip = "Create a Section Box around the found elements";
            btnSectionBox.FontSize = 13;
            btnSectionBox.Margin = new Thickness(0, 0, 4, 0);
            btnSectionBox.Click += (s, e) => OpenSectionBoxDialog(tabIndex);
            right.Children.Add(btnSectionBox);

            var btnSave = new Button
            {
                Content = "Save Selection", Background = C_ORANGE, Foreground = Brushes.White, BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 4, 10, 4), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 0, 4, 0)
            };
            // CheckedOrAllIds is read before the prompt. An empty list stops with a status
            // message. A blank or cancelled name (null or whitespace) ends the click without
            // saving. Otherwise the name is trimmed before ActSaveSelection runs inside Run.
            btnSave.Click += (s, e) =>
            {
                var ids = CheckedOrAllIds(tabIndex);
                if (ids.Count == 0) { Status("Nothing to save."); return; }
                var name = PromptText("Save Selection", "Selection set name:", "Smart Filter");
                if (string.IsNullOrWhiteSpace(name)) return;
                Run(app => ActSaveSelection(ids, name.Trim()));
            };
            right.Children.Add(btnSave);
            // Only the _btnSaveSel entry keeps a handle to this button, and it is created
            // disabled. If BuildToolbar is called twice for the same tabIndex, the second button
            // replaces the first in the array.
            _btnSaveSel[tabIndex] = btnSave;
            btnSave.IsEnabled = false;

            // "Isolate Selection" — toggles isolation of the checked (or all found) elements.
            var btnIsolate = new Button
            {
                Content = "Isolate Selection", Background = C_ORANGE, Foreground = Brushes.White, BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 4, 10, 4), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 0, 8, 0)
            };
            // The IDs are taken at click time, not when the toolbar is built, so they match the
            // current checks. The button goes into both the _isoButtons list and the per-tab
            // _btnIsoSel array, and a repeated build adds to the list but overwrites the array
            // slot.
            btnIsolate.Click += (s, e) => Run(app => ActIsolateToggle(CheckedOrAllIds(tabIndex)));
            _isoButtons.Add(btnIsolate);
            _btnIsoSel[tabIndex] = btnIsolate;
            btnIsolate.IsEnabled = false;
            right.Children.Add(btnIsolate);

            var search = new TextBox
            {
                Width = 170, Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER,
                BorderThickness = new Thickness(1), Padding = new Thickness(6, 3, 6, 3), FontSize = 11
            };
            SetPlaceholder(search, "Search..");
            // Each keystroke refreshes the default view of _results[tabIndex], so that view's
            // filter runs again. The box is kept in _txResultSearch so the query text can be read
            // later.
            search.TextChanged += (s, e) => CollectionViewSource.GetDefaultView(_results[tabIndex]).Refresh();
            _txResultSearch[tabIndex] = search;
            right.Children.Add(search);

            // Completed counter (only on tab 2)
            if (tabIndex == 2)
            {
                // _txCompleted is a single field that is set only when tab 2's toolbar is built.
                // This method leaves it unchanged for every other tab.
                _txCompleted = new TextBlock
                {
                    Text = "Completed 0%", Foreground = C_DIM, FontSize = 10.5,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)
                };
                right.Children.Add(_txCompleted);
            }

            Grid.SetColumn(right, 2);
            grid.Children.Add(right);
            bar.Child = grid;
            return bar;
        }

        /// <summary>Left-hand category checkbox list built by hand from the SfCatRow model.</summary>
        private UIElement BuildCategoryPanel(int tabIndex)
        {
            // The DockPanel stacks the header, discipline combo and search box at the top and the
            // hide-unchecked box at the bottom. The scroll viewer is added last without a dock, so
            // it fills the space left in the middle because LastChildFill is on by default.
            var outer = new DockPanel { Background = C_PANEL };

            var header = new Grid { Margin = new Thickness(6, 6, 6, 4) };
            var chkAll = new CheckBox { Content = "Select Category", Foreground = C_TEXT, FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
            // The master box sets IsChecked on every row of _catRows[tabIndex] and then calls
            // OnCatChecksChanged once, not once per row.
            chkAll.Click += (s, e) =>
            {
                bool val = chkAll.IsChecked == true;
                foreach (var r in _catRows[tabIndex]) r.IsChecked = val;
                OnCatChecksChanged(tabIndex);
            };
            header.Children.Add(chkAll);
            DockPanel.SetDock(header, Dock.Top);
            outer.Children.Add(header);

            var cmbDisc = DarkCombo();
            cmbDisc.Margin = new Thickness(6, 0, 6, 4);
            // Index 0 is the "<All Disciplines>" entry, followed by SfDiscipline.All. Setting
            // SelectedIndex to 0 starts the list on that entry.
            cmbDisc.Items.Add("<All Disciplines>");
            foreach (var d in SfDiscipline.All) cmbDisc.Items.Add(d);
            cmbDisc.SelectedIndex = 0;
            // The discipline, search and hide-unchecked controls all just refresh the default view
            // of _catRows[tabIndex]. They are stored per tab so their values can be read when that
            // view's filter runs.
            cmbDisc.SelectionChanged += (s, e) => CollectionViewSource.GetDefaultView(_catRows[tabIndex]).Refresh();
            _cmbDiscipline[tabIndex] = cmbDisc;
            DockPanel.SetDock(cmbDisc, Dock.Top);
            outer.Children.Add(cmbDisc);

            var txSearch = new TextBox
            {
                Margin = new Thickness(6, 0, 6, 4), Background = C_INPUT, Foreground = C_TEXT,
                BorderBrush = C_BORDER, BorderThickness = new Thickness(1), Padding = new Thickness(6, 3, 6, 3), FontSize = 11
            };
            SetPlaceholder(txSearch, "Search..");
            txSearch.TextChanged += (s, e) => CollectionViewSource.GetDefaultView(_catRows[tabIndex]).Refresh();
            _txCatSearch[tabIndex] = txSearch;
            DockPanel.SetDock(txSearch, Dock.Top);
            outer.Children.Add(txSearch);

            var chkHideUnchecked = new CheckBox { Content = "Hide un-checked categories", Foreground = C_DIM, FontSize = 10, Margin = new Thickness(6, 4, 6, 6) };
            chkHideUnchecked.Click += (s, e) => CollectionViewSource.GetDefaultView(_catRows[tabIndex]).Refresh();
            _chkHideUnchecked[tabIndex] = chkHideUnchecked;
            DockPanel.SetDock(chkHideUnchecked, Dock.Bottom);
            outer.Children.Add(chkHideUnchecked);

            // The ItemsControl binds directly to _catRows[tabIndex]. It therefore shows that
            // collection's default view, the same one the Refresh calls above act on, so those
            // refreshes filter this list.
            var items = new ItemsControl
            {
                ItemsSource = _catRows[tabIndex],
                Margin = new Thickness(2)
            };
            items.ItemTemplate = CatRowTemplate(tabIndex);

            var scroll = new ScrollViewer { Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = C_INPUT };
            outer.Children.Add(scroll);

            var border = new Border { Child = outer, BorderBrush = C_BORDER, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3) };
            return border;
        }

        /// <summary>
        /// Builds each category row with FrameworkElementFactory: a CheckBox whose content is a
        /// horizontal StackPanel holding the row's Name and Count.
        /// </summary>
        private DataTemplate CatRowTemplate(int tabIndex)
        {
            var templateGrid = new FrameworkElementFactory(typeof(CheckBox));
            // The TwoWay IsChecked binding writes each toggle back to the row object. The CheckBox
            // changes IsChecked before it raises Click, so the row is already updated when the
            // Click handler calls OnCatChecksChanged.
            templateGrid.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            templateGrid.SetValue(Control.ForegroundProperty, C_TEXT);
            templateGrid.SetValue(Control.FontSizeProperty, 11.0);
            templateGrid.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 2, 4, 2));

            var content = new FrameworkElementFactory(typeof(StackPanel));
            content.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var nameBlock = new FrameworkElementFactory(typeof(TextBlock));
            nameBlock.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            var countBlock = new FrameworkElementFactory(typeof(TextBlock));
            // For example, a Count of 12 shows as "  (12)" after the name, drawn in the dim
            // colour.
            countBlock.SetBinding(TextBlock.TextProperty, new Binding("Count") { StringFormat = "  ({0})" });
            countBlock.SetValue(TextBlock.ForegroundProperty, C_DIM);
            content.AppendChild(nameBlock);
            content.AppendChild(countBlock);
            templateGrid.AppendChild(content);

            // Wire the per-row checkbox to re-run the filter when toggled.
            templateGrid.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => OnCatChecksChanged(tabIndex)));

            var template = new DataTemplate { VisualTree = templateGrid };
            return template;
        }

        /// <summary>Called whenever a category checkbox changes or its master checkbox is toggled.</summary>
        private void OnCatChecksChanged(int tabIndex)
        {
            // All the dispatch runs inside Run. RefreshParams runs first for every tab, and after
            // it only the tab-specific branch runs.
            Run(app =>
            {
                RefreshParams(tabIndex);

                // Tab 3 refills and redraws its visibility table. Tabs 0, 1, 4 and 5 rebuild their
                // results from the base elements. Tab 6 runs the rule filters. Tab 2 and any other
                // index get only RefreshParams.
                if (tabIndex == 3)
                {
                    RefillVisParams();
                    RefreshVisTable();
                }
                else
                {
                    if (tabIndex == 0 || tabIndex == 1 || tabIndex == 4 || tabIndex == 5)
                    {
                        // The IDs of the tab's base elements are gathered into a list and passed
                        // to PopulateResults to fill that tab's results.
                        var base_ = GetBaseElements(tabIndex).Select(e => e.Id).ToList();
                        PopulateResults(tabIndex, base_);
                    }
                    else if (tabIndex == 6)
                    {
                        DoRuleFiltersFilter();
                    }
                }
            });
        }

        // ------------------------------------------------------------------
        //  TAB 0 — FILTER   (filter panel | results grid)
        // ------------------------------------------------------------------
        private TabItem BuildFilterTab()
        {
            var tab = DarkTab("Filter");
            var dock = new DockPanel { Background = C_BG, Margin = new Thickness(6) };

            // The three scope radios are created with Whole Model checked.
            var rbWhole = Radio("Whole Model", true);
            var rbView  = Radio("Active View", false);
            var rbSel   = Radio("Current Selection", false);
            // Checked fires only for the radio that becomes checked, so each switch of scope runs
            // one FullRescan. The IsLoaded check stops Checked events raised before the window has
            // loaded from starting a rescan.
            RoutedEventHandler rescan = (s, e) => { if (IsLoaded) Run(app => FullRescan()); };
            rbWhole.Checked += rescan; rbView.Checked += rescan; rbSel.Checked += rescan;
            // The radios are stored at index 0 of the scope arrays, so other code can read this
            // tab's scope.
            _rbWhole[0] = rbWhole; _rbView[0] = rbView; _rbSel[0] = rbSel;

            var scopeLeft = new StackPanel { Orientation = Orientation.Horizontal };
            scopeLeft.Children.Add(rbWhole); scopeLeft.Children.Add(rbView); scopeLeft.Children.Add(rbSel);

            var toolbar = BuildToolbar(0, scopeLeft);
            DockPanel.SetDock(toolbar, Dock.Top); dock.Children.Add(toolbar);

            var bottom = BuildBottomBar(0, null);
            DockPanel.SetDock(bottom, Dock.Bottom); dock.Children.Add(bottom);

            var body = new Grid();
            // The left column is a fixed 300 pixels wide, and the star column gives the results
            // grid the rest of the width.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Left side: category list above the simple-filter controls.
            var left = new Grid();
            // The category panel takes the star row and grows with the window height. The
            // simple-filter controls sit below it in an Auto row sized to their content.
            left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var catPanel = BuildCategoryPanel(0);
            Grid.SetRow(catPanel, 0); left.Children.Add(catPanel);
            var simpleFilters = BuildSimpleFilterControls();
            Grid.SetRow(simpleFilters, 1); left.Children.Add(simpleFilters);
            Grid.SetColumn(left, 0); body.Children.Add(left);

            var results = BuildResultsGrid(0, false);
            Grid.SetColumn(results, 1); body.Children.Add(results);
            // The body is added last with no dock set, so it fills the space between the toolbar
            // and the bottom bar.
            dock.Children.Add(body);

            tab.Content = dock;
            return tab;
        }
    }
}
