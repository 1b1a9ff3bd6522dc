/*
 * Shows a WPF dialog over the family document being edited and lets the user link parameters of
 * nested family instances and their types to host family parameters. On load, LoadRows walks every
 * nested FamilyInstance and fills one shared row collection. The tabs, the search box and the hide
 * check box only filter and sort that collection through a single collection view. Apply runs
 * every ticked row inside one transaction, and each row gets its own sub-transaction. Per-row
 * results go back into the row's Status and into the public Added, Linked and Failed counters,
 * which add up over repeated Apply clicks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Binding = System.Windows.Data.Binding;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace DRABEBEX
{
    /// <summary>
    /// Lists the parameters of EVERY nested element of the *family being edited* and, for each ticked one,
    /// creates (or wires up) a host family parameter bound to that nested parameter
    /// (FamilyManager.AssociateElementParameterToFamilyParameter).
    /// </summary>
    class SpFamNestedDialog : Window
    {
        /// <summary>
        /// Used to reach the shared parameter file when a shared nested parameter has to be
        /// recreated on the host.
        /// </summary>
        readonly UIApplication _ui;
        readonly Document _doc;
        /// <summary>
        /// Holds every row from all three tabs at once; the tabs never reload, they only change
        /// what RowFilter lets through.
        /// </summary>
        readonly ObservableCollection<SpNestedRow> _rows = new ObservableCollection<SpNestedRow>();
        /// <summary>Every known group name — the "Group under" dropdown's choices.</summary>
        readonly ObservableCollection<string> _groups = new ObservableCollection<string>();
        /// <summary>
        /// The three tab borders, kept in tab order so StyleNestedTabs can match list index i
        /// against _nestedMode.
        /// </summary>
        readonly List<Border> _nTabs = new List<Border>();
        /// <summary>
        /// The default view over _rows. The grid binds to this view, so filtering and sorting
        /// happen here and not on the collection.
        /// </summary>
        ICollectionView _view;
        DataGrid _grid;
        TextBox _search;
        CheckBox _chkHide;
        TextBlock _count;
        int _nestedMode; // 0 = Instance parameters, 1 = Type parameters, 2 = Nested families
        /// <summary>
        /// Running totals that each Apply adds to and never resets, so a caller can read them after
        /// the window closes.
        /// </summary>
        public int Added, Linked, Failed;

        public SpFamNestedDialog(UIApplication ui, Document doc, IEnumerable<string> groups)
        {
            _ui = ui; _doc = doc;
            // Repeated incoming group names are skipped, so each name shows once in every Group
            // Under dropdown.
            foreach (var gg in groups) if (!_groups.Contains(gg)) _groups.Add(gg);
            // With no names supplied, "Data" is used so the dropdowns always have at least one
            // choice.
            if (_groups.Count == 0) _groups.Add("Data");

            Title = "DRABEBEX — Parameters from Nested Elements";
            Width = 1100; Height = 620; MinWidth = 800; MinHeight = 380;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = SpTheme.BG;

            var bar = new Border { Background = SpTheme.PANEL, BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 5, 8, 5) };
            var barDock = new DockPanel { LastChildFill = true };
            _search = SpTheme.MakeTextBox("Search");
            _search.Width = 220; _search.Margin = new Thickness(6, 2, 0, 2);
            // Typing re-filters at once; RowFilter reads _search.Text directly.
            _search.TextChanged += (s, e) => RefreshView();
            DockPanel.SetDock(_search, Dock.Right); barDock.Children.Add(_search);
            _chkHide = new CheckBox { Content = "Hide un-checked", Foreground = SpTheme.TEXT, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 12, 0) };
            // If the dark style can't be found, the error is ignored and the check box keeps its
            // default look.
            try { _chkHide.Style = (Style)Util.DarkComboResourceDict()[typeof(CheckBox)]; } catch { }
            _chkHide.Click += (s, e) => RefreshView();

            var help = new TextBlock { Text = "Check the nested parameters. A host family parameter is created for each (or the nested one is linked to a host parameter that already has the chosen name).", Foreground = SpTheme.SUB, FontSize = 10.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

            var topBarLeft = new StackPanel { Orientation = Orientation.Horizontal };
            string[] tabNames = { "Nested Instance", "Nested Type", "Nested Families" };
            for (int i = 0; i < tabNames.Length; i++)
            {
                // Tag stores the tab index, and the click handler reads it back into _nestedMode.
                var tab = new Border { Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 3, 0), Cursor = System.Windows.Input.Cursors.Hand, Tag = i,
                    BorderThickness = new Thickness(0, 0, 0, 3), BorderBrush = System.Windows.Media.Brushes.Transparent };
                tab.Child = new TextBlock { Text = tabNames[i], FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = SpTheme.SUB };
                tab.MouseLeftButtonUp += (s, e) =>
                {
                    _nestedMode = (int)((Border)s).Tag;
                    StyleNestedTabs();
                    RefreshView();
                };
                _nTabs.Add(tab);
                topBarLeft.Children.Add(tab);
            }
            // Highlights the tab for the starting mode (0, Nested Instance) before the window is
            // first shown.
            StyleNestedTabs();
            topBarLeft.Children.Add(_chkHide);
            barDock.Children.Add(topBarLeft);
            // Added last, so with LastChildFill the help text takes whatever width the search box
            // and tabs leave free.
            barDock.Children.Add(new Border { Child = help, Margin = new Thickness(0, 0, 8, 0) });
            bar.Child = barDock;

            _count = new TextBlock { Foreground = SpTheme.SUB, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };

            var footer = new Border { Background = SpTheme.PANEL, BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(0, 1, 0, 0) };
            var footDock = new DockPanel { Background = SpTheme.PANEL, LastChildFill = true };
            var btnOk = SpTheme.MakeButton("Apply", SpTheme.ACCENT, 90);
            var btnCancel = SpTheme.MakeButton("Close", SpTheme.CARD, 90);
            btnOk.Click += (s, e) => OnApply();
            btnCancel.Click += (s, e) => Close();
            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(8) };
            right.Children.Add(btnCancel); right.Children.Add(btnOk);
            DockPanel.SetDock(right, Dock.Right);
            footDock.Children.Add(right);
            footDock.Children.Add(_count);
            footer.Child = footDock;

            _view = CollectionViewSource.GetDefaultView(_rows);
            // The filter is set before the grid is built, so the grid never shows the collection
            // unfiltered.
            _view.Filter = new Predicate<object>(RowFilter);
            _grid = NewGrid();
            BuildColumns();
            // Only the New Parameter Name text can enter edit mode, and only on rows that can be
            // ticked and are not shared. Shared rows always keep the source name in ApplyOne. The
            // check box and dropdowns live in plain cell templates with direct two-way bindings,
            // so this handler never sees their changes.
            _grid.BeginningEdit += (s, e) => { var r = e.Row.Item as SpNestedRow; if (r == null || r.IsShared || !r.CanCheck || (e.Column.Header as string) != "New Parameter Name") e.Cancel = true; };
            _grid.CellEditEnding += (s, e) =>
            {
                if (e.EditAction != DataGridEditAction.Commit) return;
                var tb = e.EditingElement as TextBox; if (tb == null) return;
                // Cancelling a blank commit keeps the cell in edit mode, so the row never takes an
                // empty or whitespace-only name.
                if ((tb.Text ?? "").Trim().Length == 0) e.Cancel = true;
            };

            var root = new DockPanel { Background = SpTheme.BG };
            DockPanel.SetDock(bar, Dock.Top);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(bar);
            root.Children.Add(footer);
            // Added after the top bar and the footer, so the grid fills the space left between
            // them.
            root.Children.Add(_grid);
            Content = root;

            // Rows are read only once the window is loaded, so the grid and counter controls exist
            // when LoadRows updates them.
            Loaded += (s, e) => LoadRows();
        }

        DataGrid NewGrid()
        {
            var g = new DataGrid
            {
                Background = SpTheme.PANEL, Foreground = SpTheme.TEXT, BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(1),
                RowBackground = SpTheme.ROW_A, AlternatingRowBackground = SpTheme.ROW_B, GridLinesVisibility = DataGridGridLinesVisibility.None,
                HorizontalGridLinesBrush = SpTheme.BORDER, VerticalGridLinesBrush = SpTheme.BORDER, CanUserAddRows = false, CanUserDeleteRows = false,
                AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Single, IsReadOnly = false, FontSize = 11, ColumnHeaderHeight = 32, RowHeight = 28, ItemsSource = _view,
            };
            // DarkSelection and the header style only change appearance.
            SpRevitHelper.DarkSelection(g);
            g.ColumnHeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            g.ColumnHeaderStyle.Setters.Add(new Setter(BackgroundProperty, SpTheme.CARD));
            g.ColumnHeaderStyle.Setters.Add(new Setter(ForegroundProperty, SpTheme.SUB));
            g.ColumnHeaderStyle.Setters.Add(new Setter(FontSizeProperty, 10.0));
            g.ColumnHeaderStyle.Setters.Add(new Setter(BorderBrushProperty, SpTheme.BORDER));
            g.ColumnHeaderStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            // Passes the dark ComboBox, ComboBoxItem and CheckBox styles into the grid's
            // resources, so the controls inside cell templates use them. If the lookup fails, the
            // default styles stay.
            try { var rd = Util.DarkComboResourceDict(); g.Resources[typeof(ComboBox)] = rd[typeof(ComboBox)]; g.Resources[typeof(ComboBoxItem)] = rd[typeof(ComboBoxItem)]; g.Resources[typeof(CheckBox)] = rd[typeof(CheckBox)]; } catch { }
            return g;
        }

        /// <summary>
        /// Wraps a XAML fragment in a DataTemplate with the WPF presentation namespace and parses
        /// it. Bindings inside the fragment resolve against each row, which is the cell's data
        /// context.
        /// </summary>
        static DataTemplate Tpl(string inner) => (DataTemplate)XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" + inner + "</DataTemplate>");

        static DataGridTextColumn TextCol(string header, string binding, double width, bool star, bool readOnly)
        {
            // A star width makes the column take all leftover width (Result uses this). Any other
            // column gets the fixed width given.
            var c = new DataGridTextColumn { Header = header, Binding = new Binding(binding), IsReadOnly = readOnly, Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width) };
            c.ElementStyle = new Style(typeof(TextBlock));
            c.ElementStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, SpTheme.TEXT));
            c.ElementStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            c.ElementStyle.Setters.Add(new Setter(MarginProperty, new Thickness(4, 0, 4, 0)));
            return c;
        }

        void BuildColumns()
        {
            var selAll = new CheckBox { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Select / clear all visible" };
            try { selAll.Style = (Style)Util.DarkComboResourceDict()[typeof(CheckBox)]; } catch { }
            selAll.Click += (s, e) =>
            {
                bool want = selAll.IsChecked == true;
                // Touches only rows that pass the current filter and can be ticked, so hidden rows
                // and already-linked rows keep their state. ToList iterates over a snapshot of the
                // rows.
                foreach (var r in _rows.ToList()) if (r.CanCheck && RowFilter(r)) r.Checked = want;
                // Refresh is needed because a hide-unchecked filter may now have to drop rows that
                // were just cleared.
                RefreshView();
            };
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = selAll, Width = new DataGridLength(34), CanUserSort = false, CanUserResize = false,
                CellTemplate = Tpl("<CheckBox IsChecked='{Binding Checked, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' IsEnabled='{Binding CanCheck}' HorizontalAlignment='Center' VerticalAlignment='Center'/>"),
            });
            _grid.Columns.Add(TextCol("Nested Element", "Nested", 230, false, true));
            _grid.Columns.Add(TextCol("Nested Parameter", "SrcName", 170, false, true));
            _grid.Columns.Add(TextCol("Level", "SourceLevel", 62, false, true));
            _grid.Columns.Add(TextCol("Type of Parameter", "TypeLabel", 120, false, true));
            _grid.Columns.Add(TextCol("Kind", "KindDisplay", 56, false, true));
            _grid.Columns.Add(TextCol("New Parameter Name", "NewName", 190, false, false));
            // "Group under" is a dropdown over the dialog's shared list of group names.
            var groupVisual = new FrameworkElementFactory(typeof(ComboBox));
            // All dropdowns share this one live collection, so a group name that AddParamRows adds
            // later shows up in every row.
            groupVisual.SetValue(ItemsControl.ItemsSourceProperty, _groups);
            groupVisual.SetValue(HeightProperty, 22.0);
            groupVisual.SetValue(MarginProperty, new Thickness(3, 0, 3, 0));
            groupVisual.SetValue(VerticalContentAlignmentProperty, VerticalAlignment.Center);
            groupVisual.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding("GroupUnder") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // Once a row can no longer be ticked, its Group Under choice is locked along with it.
            groupVisual.SetBinding(IsEnabledProperty, new Binding("CanCheck"));
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Group Under", Width = new DataGridLength(160), CanUserSort = false,
                CellTemplate = new DataTemplate { VisualTree = groupVisual },
            });
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Instance/Type", Width = new DataGridLength(100), CanUserSort = false,
                CellTemplate = Tpl("<ComboBox SelectedValuePath='Content' SelectedValue='{Binding BindingDisplay, Mode=TwoWay}' IsEnabled='{Binding CanCheck}' Height='22' Margin='3,0' VerticalContentAlignment='Center'><ComboBoxItem>Instance</ComboBoxItem><ComboBoxItem>Type</ComboBoxItem></ComboBox>"),
            });
            _grid.Columns.Add(TextCol("Result", "Status", 160, true, true));
        }

        void StyleNestedTabs()
        {
            for (int i = 0; i < _nTabs.Count; i++)
            {
                // Exactly one tab is highlighted: the one whose index equals _nestedMode. It gets
                // an accent underline, a card background and bright text.
                bool on = i == _nestedMode;
                _nTabs[i].BorderBrush = on ? SpTheme.ACCENT : System.Windows.Media.Brushes.Transparent;
                _nTabs[i].Background = on ? SpTheme.CARD : System.Windows.Media.Brushes.Transparent;
                ((TextBlock)_nTabs[i].Child).Foreground = on ? SpTheme.TEXT : SpTheme.SUB;
            }
        }

        bool RowFilter(object o)
        {
            // Tab 0 hides type rows, tab 1 hides instance rows, and tab 2 (nested families) shows
            // both kinds.
            var r = o as SpNestedRow; if (r == null) return false;
            if (_nestedMode == 0 && r.IsTypeParam) return false;
            if (_nestedMode == 1 && !r.IsTypeParam) return false;
            // The null checks let the filter run safely even if the search box or check box is not
            // set yet.
            if (_chkHide != null && (_chkHide.IsChecked == true) && !r.Checked) return false;
            // Search is a case-insensitive substring match against the element label, the source
            // name or the new name. For example, typing " WIDTH " trims and lowercases to "width",
            // which matches a row whose SrcName is "Overall Width".
            string q = ((_search != null ? _search.Text : "") ?? "").Trim().ToLowerInvariant();
            if (q.Length == 0) return true;
            return r.Nested.ToLowerInvariant().Contains(q) || r.SrcName.ToLowerInvariant().Contains(q) || r.NewName.ToLowerInvariant().Contains(q);
        }
        void RefreshView()
        {
            // Posted to the dispatcher so it runs after the current event and its binding updates
            // finish. Only tab 2 sorts by nested element label; the other tabs keep load order.
            // Any error from the refresh is ignored, and the counter is updated either way.
            Dispatcher.BeginInvoke(new Action(() => { try { _view.SortDescriptions.Clear(); if (_nestedMode == 2) _view.SortDescriptions.Add(new SortDescription("Nested", ListSortDirection.Ascending)); _view.Refresh(); } catch { } UpdateCount(); }));
        }
        /// <summary>
        /// Counts run over all rows, not only the visible ones. "Already linked" counts every row
        /// whose CanCheck is false.
        /// </summary>
        void UpdateCount() { _count.Text = "Nested parameters: " + _rows.Count + " | selected: " + _rows.Count(r => r.Checked) + " | already linked: " + _rows.Count(r => !r.CanCheck); }
        /// <summary>
        /// A full re-filter is needed only when a tick changes while unchecked rows are hidden,
        /// because the row may have to disappear. Any other change just updates the counts.
        /// </summary>
        void OnRowChanged(object s, PropertyChangedEventArgs e) { if (e.PropertyName == "Checked" && _chkHide.IsChecked == true) RefreshView(); else UpdateCount(); }

        static bool CanAssociate(FamilyManager fm, Parameter p)
        {
            // Looks up FamilyManager.CanElementParameterBeAssociated by reflection. If it is
            // missing or throws, the method returns true and lets the parameter through; any real
            // incompatibility then shows up as a failure during Apply.
            try { var mi = typeof(FamilyManager).GetMethod("CanElementParameterBeAssociated", new Type[] { typeof(Parameter) }); if (mi != null) return (bool)mi.Invoke(fm, new object[] { p }); } catch { }
            return true;
        }

        void LoadRows()
        {
            _rows.Clear();
            try
            {
                var fm = _doc.FamilyManager;
                var done = new HashSet<ElementId>(); // one set of type rows per nested type — a type can be placed several times
                // Collects every family instance in the document that has a symbol and sorts it by
                // family name, then type name, ignoring case, so rows for one family sit together.
                var nested = new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                                .Where(fi => fi.Symbol != null)
                                .OrderBy(fi => fi.Symbol.FamilyName, StringComparer.CurrentCultureIgnoreCase)
                                .ThenBy(fi => fi.Symbol.Name, StringComparer.CurrentCultureIgnoreCase)
                                .ToList();
                if (nested.Count == 0)
                {
                    // With nothing nested, the grid stays empty and the counter shows zeros.
                    DrabebexMsg.Box("This family has no nested family instances.", "Nested Elements");
                    UpdateCount(); return;
                }
                foreach (var nestedInst in nested)
                {
                    string label = nestedInst.Symbol.FamilyName + " : " + nestedInst.Symbol.Name;
                    // The element id is put in the label so that two placements of the same type
                    // produce different-looking row groups.
                    AddParamRows(fm, nestedInst.Id, nestedInst, false, label + "  [" + nestedInst.Id + "]");
                    // Type rows are added only for the first instance of each symbol. For example,
                    // three instances of type A give three sets of instance rows and one set of
                    // type rows, and the type rows store the first instance's id, which
                    // ResolveSource later uses to reach the symbol.
                    if (done.Add(nestedInst.Symbol.Id))
                        AddParamRows(fm, nestedInst.Id, nestedInst.Symbol, true, label + "  (type)");
                }
            }
            catch (Exception ex) { DrabebexMsg.Box("Could not read the nested elements:\n" + ex.Message, "Nested Elements"); }
            // Runs on both the normal path and the error path, so the counter always reflects the
            // rows that did load.
            UpdateCount();
            RefreshView();
        }

        void AddParamRows(FamilyManager fm, ElementId instId, Element owner, bool isType, string label)
        {
            var list = new List<Parameter>();
            // Leaves out read-only parameters, those with no storage and those that cannot be
            // associated. An error on one parameter skips only that parameter.
            foreach (Parameter p in owner.Parameters)
            {
                try
                {
                    if (p == null || p.Definition == null || p.IsReadOnly) continue;
                    if (p.StorageType == StorageType.None) continue;
                    if (!CanAssociate(fm, p)) continue;
                    list.Add(p);
                }
                catch { }
            }
            // Within one owner, rows are sorted by parameter name, ignoring case.
            foreach (var p in list.OrderBy(x => x.Definition.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                try
                {
                    var row = new SpNestedRow { Nested = label, InstanceId = instId, IsTypeParam = isType, SrcName = p.Definition.Name, IsShared = p.IsShared };
                    // Saves the key ResolveSource will use later: the GUID for shared parameters,
                    // the built-in id for built-ins, and only the name otherwise.
                    if (p.IsShared) row.Guid = p.GUID;
                    else { var d = p.Definition as InternalDefinition; if (d != null && d.BuiltInParameter != BuiltInParameter.INVALID) row.Bip = d.BuiltInParameter; }
                    string token, typeLabel, under;
                    object raw;
                    SpRevitHelper.ReadDefInfo(p.Definition, out token, out typeLabel, out under, out raw);
                    // By default the new name matches the source name, and the new host
                    // parameter's binding matches the nested side: instance rows bind as instance,
                    // type rows as type.
                    row.Token = token; row.TypeLabel = typeLabel; row.Raw = raw; row.NewName = row.SrcName; row.IsInstance = !isType;
                    // Any group found on a nested definition is added to the shared choices, so
                    // the dropdown can show it as selected.
                    if (!string.IsNullOrEmpty(under)) { row.GroupUnder = under; if (!_groups.Contains(under)) _groups.Add(under); }
                    // If the nested parameter is already associated, the host parameter's name is
                    // recorded on the row. Errors in that lookup are ignored, and the row loads as
                    // unlinked.
                    try { var assoc = fm.GetAssociatedFamilyParameter(p); if (assoc != null && assoc.Definition != null) row.SetLinked(assoc.Definition.Name); }
                    catch { }
                    // Subscribes to the row's changes so ticking updates the counter and, when
                    // needed, the filter.
                    row.PropertyChanged += OnRowChanged;
                    _rows.Add(row);
                }
                catch { }
            }
        }

        void OnApply()
        {
            // Commits any name still being typed, so ApplyOne sees the edited text and not the old
            // value.
            try { _grid.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
            // Rows that are ticked but can no longer be ticked (already linked) are ignored.
            var sel = _rows.Where(r => r.Checked && r.CanCheck).ToList();
            if (sel.Count == 0) { DrabebexMsg.Box("Check the nested parameters first.", "Nested Elements"); return; }
            if (DrabebexMsg.Box("Create / link " + sel.Count + " nested parameter(s) on this family?", "Apply", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            int made = 0, linked = 0, failed = 0;
            var summary = new List<string>();
            try
            {
                // One outer transaction holds all rows. ApplyOne wraps each row in a
                // sub-transaction, so a failed row undoes only its own changes.
                using (var tx = new Transaction(_doc, "DRABEBEX: Parameters from nested elements"))
                {
                    tx.Start();
                    var fm = _doc.FamilyManager;
                    foreach (var r in sel)
                    {
                        var log = new List<string>();
                        int status = 0;
                        try { status = ApplyOne(fm, r, log); }
                        catch (Exception ex) { log.Add("✗ " + r.SrcName + ": " + ex.Message); status = 0; }
                        // The name recorded as linked matches the target ApplyOne used: the
                        // trimmed new name for non-shared rows, and the source name for shared
                        // rows or when the new name is blank.
                        if (status == 1) { made++; r.SetLinked(!r.IsShared && (r.NewName ?? "").Trim().Length > 0 ? r.NewName.Trim() : r.SrcName); r.Status = "created + linked"; }
                        else if (status == 2) { linked++; r.SetLinked(!r.IsShared && (r.NewName ?? "").Trim().Length > 0 ? r.NewName.Trim() : r.SrcName); r.Status = "linked to existing"; }
                        else { failed++; r.Status = "failed"; foreach (var x in log.Where(x => x.StartsWith("✗"))) summary.Add(r.Nested + " / " + x.TrimStart('✗', ' ')); if (!log.Any(x => x.StartsWith("✗"))) summary.Add(r.Nested + " / " + r.SrcName + ": failed"); }
                    }
                    // The transaction commits if at least one row succeeded; if none did,
                    // everything rolls back, though each row's Status text keeps its result.
                    if (made + linked > 0) tx.Commit(); else tx.RollBack();
                }
            }
            catch (Exception ex) { DrabebexMsg.Box("Nested elements failed:\n" + ex.Message, "Nested Elements"); return; }

            Added += made; Linked += linked; Failed += failed;
            RefreshView();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Created + linked: " + made + "    Linked to existing: " + linked + "    Failed: " + failed);
            // Lists at most 15 failures and marks any beyond that with an ellipsis.
            if (summary.Count > 0) { sb.AppendLine(); foreach (var s in summary.Take(15)) sb.AppendLine("  ✗ " + s); if (summary.Count > 15) sb.AppendLine("  …"); }
            if (made + linked > 0) sb.AppendLine("\nRemember to save the family.");
            DrabebexMsg.Box(sb.ToString(), "Nested elements — summary");
        }

        Parameter ResolveSource(SpNestedRow r)
        {
            // Looks the nested element up again by its stored id at Apply time, instead of keeping
            // Parameter objects from the load.
            var nestedInst = _doc.GetElement(r.InstanceId) as FamilyInstance; if (nestedInst == null) return null;
            // Type rows reach their parameter through the instance's symbol, which is why type
            // rows store an instance id.
            Element owner = r.IsTypeParam ? (Element)nestedInst.Symbol : nestedInst;
            if (owner == null) return null;
            Parameter src = null;
            // Tries the most specific key first (GUID, then built-in id) and falls back to a name
            // lookup when those find nothing.
            if (r.IsShared) src = owner.get_Parameter(r.Guid);
            else if (r.Bip != BuiltInParameter.INVALID) src = owner.get_Parameter(r.Bip);
            if (src == null) src = owner.LookupParameter(r.SrcName);
            return src;
        }

        bool SharedDefInFile(string name, Guid guid)
        {
            try
            {
                // If there is no shared parameter file, or reading it fails, the method returns
                // false.
                var defFile = _ui.Application.OpenSharedParameterFile(); if (defFile == null) return false;
                foreach (DefinitionGroup grp in defFile.Groups)
                {
                    // A definition counts only when both its name and its GUID match, so a
                    // same-named definition with another GUID is not accepted.
                    var ext = grp.Definitions[name] as ExternalDefinition;
                    if (ext != null && ext.GUID == guid) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Returns 1 = created a new host parameter + linked, 2 = linked to an existing host parameter, 0 = failed.</summary>
        int ApplyOne(FamilyManager fm, SpNestedRow r, List<string> log)
        {
            Parameter src = ResolveSource(r);
            if (src == null) { log.Add("✗ " + r.SrcName + ": nested parameter not found"); return 0; }
            // Shared rows must use the source name, because the host parameter is recreated from
            // the same shared definition. Other rows use the trimmed text the user edited.
            string target = r.IsShared ? r.SrcName : (r.NewName ?? "").Trim();
            if (target.Length == 0) { log.Add("✗ " + r.SrcName + ": empty parameter name"); return 0; }

            FamilyParameter host = null;
            // Looks for an existing host parameter: for shared rows, first by GUID, and for any
            // row by case-insensitive name. For example, a target of "width" links to an existing
            // host parameter named "Width" instead of creating a new one, and returns 2.
            foreach (FamilyParameter h in fm.Parameters)
            {
                try
                {
                    if (r.IsShared && h.IsShared && h.GUID == r.Guid) { host = h; break; }
                    if (h.Definition != null && string.Equals(h.Definition.Name, target, StringComparison.OrdinalIgnoreCase)) { host = h; break; }
                }
                catch { }
            }

            bool created = false;
            // Because of this sub-transaction, a host parameter created here is undone if the
            // association that follows fails.
            var sub = new SubTransaction(_doc);
            sub.Start();
            try
            {
                if (host == null)
                {
                    host = CreateHost(fm, r, target, log);
                    created = host != null;
                }
                if (host == null) { sub.RollBack(); return 0; }
                // Binds the nested parameter to the host parameter, whether found or newly
                // created; an exception here lands in the catch below.
                fm.AssociateElementParameterToFamilyParameter(src, host);
                sub.Commit();
                return created ? 1 : 2;
            }
            catch (Exception ex) { try { sub.RollBack(); } catch { } log.Add("✗ " + r.SrcName + ": " + ex.Message); return 0; }
        }

        FamilyParameter CreateHost(FamilyManager fm, SpNestedRow r, string name, List<string> log)
        {
            if (r.IsShared)
            {
                // A shared row can be recreated only if its data type is known (Token) or its
                // definition, with a matching GUID, is in the loaded shared parameter file.
                if (r.Token == null && !SharedDefInFile(r.SrcName, r.Guid))
                { log.Add("✗ " + r.SrcName + ": shared parameter is not in the loaded Shared Parameters file (and its type is not supported) — load the file that contains it first"); return null; }
                // When no type token is known, "TEXT" is passed. Group Under and the instance or
                // type choice come from the row's current settings.
                var e = new SpParamEntry { Name = r.SrcName, Guid = r.Guid, GroupName = "Nested Elements", DataType = r.Token ?? "TEXT", GroupUnder = r.GroupUnder, IsInstanceBind = r.IsInstance };
                var ar = SpRevitHelper.ApplyParamFamily(_ui, _doc, e, r.IsInstance);
                log.AddRange(ar.Item3);
                // Item1 of zero means nothing was added; the helper's own log lines have already
                // been copied into log.
                if (ar.Item1 == 0) return null;
                // Reads the new parameter back by GUID, since the helper does not return the
                // FamilyParameter itself.
                foreach (FamilyParameter h in fm.Parameters) { try { if (h.IsShared && h.GUID == r.Guid) return h; } catch { } }
                log.Add("✗ " + r.SrcName + ": shared parameter was not found on the family after adding"); return null;
            }
            // A non-shared parameter needs either a type token or the raw type value returned by
            // ReadDefInfo; if it has neither, the row fails here.
            if (r.Token == null && r.Raw == null) { log.Add("✗ " + r.SrcName + ": parameter type '" + r.TypeLabel + "' is not supported"); return null; }
            // Creates a plain family parameter under the edited name. When only the raw type is
            // known, "TEXT" is passed as the token along with the raw value.
            var fp = SpRevitHelper.FamilyAddPlain(fm, name, r.Token ?? "TEXT", r.GroupUnder, r.IsInstance, r.Raw);
            if (fp == null) log.Add("✗ " + r.SrcName + ": AddParameter returned null");
            return fp;
        }
    }
}
