/*
 * Builds and runs a WPF panel that copies family parameters from one Revit family into other
 * families loaded in the same project. Refresh scans the project's editable families that are not
 * in-place into a name map, which feeds both the source dropdown and the target grid. Choosing a
 * source opens that family with EditFamily, reads its parameters into source rows and closes it.
 * The search box and Hide un-checked filter both grids through their default collection views, and
 * every view refresh ends with the host's changed callback. Modify, Clear and cell edits only
 * change the rows; nothing is written to a family until Apply passes the checked rows to
 * SpFamiliesPanel.ApplyToFamily once per checked target.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Binding = System.Windows.Data.Binding;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;

namespace DRABEBEX
{
    /// <summary>
    /// Embedded panel of the "TRANSFER SHARED PARAMETERS" tool.
    /// The left grid lists the parameters of the source family, which is chosen from the
    /// dropdown or picked in the model (Select Family). The family is opened with
    /// doc.EditFamily and closed without saving. The right grid lists the other editable
    /// families of the project. Modify and Clear rename the checked non-shared parameters
    /// and restore their names. Apply writes the checked parameters into every checked
    /// target family and shows a per-family result.
    /// </summary>
    internal class SpTransferPanel
    {
        /// <summary>
        /// Default WPF XAML namespace, placed on every template Tpl parses so that its elements
        /// resolve to WPF controls.
        /// </summary>
        private const string XmlNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// Returns the shared-parameter entries of the current file; SetSource matches shared
        /// source parameters against them by GUID, and treats a null delegate as an empty list.
        /// </summary>
        private readonly Func<List<SpParamEntry>> _fileParams;
        /// <summary>
        /// Host callbacks. The constructor swaps any null one for an empty delegate, so they are
        /// called without checks; _requestPick fires on Select Family, _changed after view
        /// refreshes and row changes.
        /// </summary>
        private readonly Action<string> _status;
        private readonly Action<int> _progress;
        private readonly Action _changed;
        private readonly Action _requestPick;
        private readonly ObservableCollection<SpFamParam> _src = new ObservableCollection<SpFamParam>();
        private readonly ObservableCollection<SpFamRow> _tgt = new ObservableCollection<SpFamRow>();
        /// <summary>
        /// Maps each family name to a family, filled by Refresh; when two families share a name,
        /// the first one the scan finds is kept.
        /// </summary>
        private readonly Dictionary<string, Family> _famByName = new Dictionary<string, Family>();
        /// <summary>Family to preselect as the source with the next Refresh.</summary>
        public ElementId PendingSource { get; set; }
        public ElementId CurrentSource { get { return _srcFam == null ? null : _srcFam.Id; } }
        private ICollectionView _srcView, _tgtView;
        private DataGrid _gSrc, _gTgt;
        private ComboBox _cmb;
        private TextBox _search;
        private CheckBox _chkHide;
        private TextBlock _srcLbl;
        private Family _srcFam;
        /// <summary>
        /// Set while the combo's items or selection are changed in code, so that OnCombo ignores
        /// those events instead of reloading the source.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Name the row had when a cell edit began; OnCellEditEnding stores it as OriginalName when
        /// the commit changes the name.
        /// </summary>
        private string _editOldName;

        public Grid Root { get; private set; }

        public SpTransferPanel(UIApplication uiApp, Document doc, Func<List<SpParamEntry>> fileParams,
            Action<string> status, Action<int> progress, Action changed, Action requestPick)
        {
            _uiApp = uiApp; _doc = doc; _fileParams = fileParams;
            _status = status ?? delegate { };
            _progress = progress ?? delegate { };
            _changed = changed ?? delegate { };
            _requestPick = requestPick ?? delegate { };
            // Root exists only after this call and starts collapsed, so the host has to make it
            // visible.
            Build();
        }

        /// <summary>"Source parameters: N | selected: n      Target families: M | selected: m".</summary>
        public string CountsText()
        {
            return "Source parameters: " + _src.Count + " | selected: " + _src.Count(delegate(SpFamParam p) { return p.Checked; })
                + "      Target families: " + _tgt.Count + " | selected: " + _tgt.Count(delegate(SpFamRow f) { return f.Checked; });
        }

        // ── UI construction ──────────────────────────────────────────────────
        private void Build()
        {
            // Two rows: an auto-height toolbar and a star row that holds both grids.
            Root = new Grid { Background = SpTheme.BG, Visibility = Visibility.Collapsed };
            Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Top bar: search, then Select Family / family list / Modify / Clear / Hide un-checked
            Border bar = new Border { Background = SpTheme.PANEL,
                BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 5, 8, 5) };
            DockPanel barDock = new DockPanel { LastChildFill = true };
            _search = SpTheme.MakeTextBox("Search");
            _search.Width = 180; _search.Margin = new Thickness(6, 2, 0, 2);
            // Every keystroke re-filters both grids.
            _search.TextChanged += delegate { RefreshViews(); };
            DockPanel.SetDock(_search, Dock.Left);
            barDock.Children.Add(_search);

            StackPanel left = new StackPanel { Orientation = Orientation.Horizontal };
            Button btnSel = SpTheme.MakeButton("Select Family", SpTheme.ACCENT, 110);
            btnSel.ToolTip = "Pick an element in the model — its family becomes the source";
            btnSel.Click += delegate { _requestPick(); };
            _cmb = SpTheme.MakeCombo(new string[0]);
            _cmb.Width = 230; _cmb.Margin = new Thickness(3, 2, 3, 2);
            _cmb.SelectionChanged += OnCombo;
            Button btnMod = SpTheme.MakeButton("Modify", SpTheme.CARD, 70);
            btnMod.ToolTip = "Prefix / suffix / find & replace on the checked parameter names";
            btnMod.Click += delegate { OnModify(); };
            Button btnClr = SpTheme.MakeButton("Clear", SpTheme.CARD, 60);
            btnClr.ToolTip = "Restore the original parameter names";
            btnClr.Click += delegate { OnClear(); };
            _chkHide = new CheckBox { Content = "Hide un-checked", Foreground = SpTheme.TEXT,
                FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            // If the dark style cannot be loaded, the checkbox keeps its default look.
            try { _chkHide.Style = (Style)Util.DarkComboResourceDict()[typeof(CheckBox)]; } catch { }
            _chkHide.Click += delegate { RefreshViews(); };
            left.Children.Add(btnSel);
            left.Children.Add(_cmb);
            left.Children.Add(btnMod);
            left.Children.Add(btnClr);
            left.Children.Add(_chkHide);
            barDock.Children.Add(left);
            bar.Child = barDock;
            Grid.SetRow(bar, 0);
            Root.Children.Add(bar);

            // Two DataGrids with a draggable splitter.
            Grid split = new Grid();
            // The source and target columns share the width 7:4 around a 4-pixel splitter column,
            // and their minimum widths stop either grid from being dragged shut.
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7, GridUnitType.Star), MinWidth = 380 });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star), MinWidth = 260 });

            // Filters sit on the default views, so RefreshViews has to run after anything a filter
            // tests changes, such as the search text or a check mark while Hide is on.
            _srcView = CollectionViewSource.GetDefaultView(_src);
            _srcView.Filter = SrcFilter;
            _tgtView = CollectionViewSource.GetDefaultView(_tgt);
            _tgtView.Filter = TgtFilter;

            _gSrc = NewGrid(_srcView);
            BuildSrcColumns();
            // BeginningEdit limits editing to the names of non-shared rows, and CellEditEnding
            // validates the new name.
            _gSrc.BeginningEdit += OnBeginEdit;
            _gSrc.CellEditEnding += OnCellEditEnding;
            _srcLbl = new TextBlock { Text = "SOURCE FAMILY PARAMETERS", Foreground = SpTheme.SUB,
                FontSize = 10, FontWeight = FontWeights.Bold };
            UIElement srcPanel = WithHeader(_srcLbl, _gSrc);
            Grid.SetColumn(srcPanel, 0);
            split.Children.Add(srcPanel);

            GridSplitter gs = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch, Background = SpTheme.BORDER };
            Grid.SetColumn(gs, 1);
            split.Children.Add(gs);

            _gTgt = NewGrid(_tgtView);
            BuildTgtColumns();
            UIElement tgtPanel = WithHeader(new TextBlock { Text = "TARGET FAMILIES", Foreground = SpTheme.SUB,
                FontSize = 10, FontWeight = FontWeights.Bold }, _gTgt);
            Grid.SetColumn(tgtPanel, 2);
            split.Children.Add(tgtPanel);

            Grid.SetRow(split, 1);
            Root.Children.Add(split);
        }

        private static UIElement WithHeader(UIElement title, UIElement content)
        {
            DockPanel p = new DockPanel { Background = SpTheme.PANEL };
            Border hdr = new Border { Background = SpTheme.CARD, BorderBrush = SpTheme.BORDER,
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 4, 8, 4), Child = title };
            DockPanel.SetDock(hdr, Dock.Top);
            p.Children.Add(hdr);
            p.Children.Add(content);
            return p;
        }

        /// <summary>
        /// The grid is editable as a whole; read-only is enforced per column and by OnBeginEdit.
        /// Binding to the view rather than the collection is what makes the filters apply.
        /// </summary>
        private DataGrid NewGrid(ICollectionView view)
        {
            DataGrid g = new DataGrid
            {
                Background = SpTheme.PANEL, Foreground = SpTheme.TEXT,
                BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(1),
                RowBackground = SpTheme.ROW_A, AlternatingRowBackground = SpTheme.ROW_B,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HorizontalGridLinesBrush = SpTheme.BORDER, VerticalGridLinesBrush = SpTheme.BORDER,
                CanUserAddRows = false, CanUserDeleteRows = false, AutoGenerateColumns = false,
                SelectionMode = DataGridSelectionMode.Extended, IsReadOnly = false,
                FontSize = 11, ColumnHeaderHeight = 32, RowHeight = 28,
                ItemsSource = view
            };
            SpRevitHelper.DarkSelection(g);
            Style hs = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            hs.Setters.Add(new Setter(Control.BackgroundProperty, SpTheme.CARD));
            hs.Setters.Add(new Setter(Control.ForegroundProperty, SpTheme.SUB));
            hs.Setters.Add(new Setter(Control.FontSizeProperty, 10.0));
            hs.Setters.Add(new Setter(Control.BorderBrushProperty, SpTheme.BORDER));
            hs.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            g.ColumnHeaderStyle = hs;
            // The dark styles are copied into the grid's own resources so that checkboxes and
            // combos inside cell templates pick them up; if loading fails, the defaults stay.
            try
            {
                ResourceDictionary rd = Util.DarkComboResourceDict();
                g.Resources[typeof(ComboBox)] = rd[typeof(ComboBox)];
                g.Resources[typeof(ComboBoxItem)] = rd[typeof(ComboBoxItem)];
                g.Resources[typeof(CheckBox)] = rd[typeof(CheckBox)];
            }
            catch { }
            return g;
        }

        /// <summary>
        /// Parses the markup as a DataTemplate, so bindings inside it resolve against each row's
        /// item, for example Checked on SpFamParam or SpFamRow.
        /// </summary>
        private static DataTemplate Tpl(string inner)
        {
            return (DataTemplate)System.Windows.Markup.XamlReader.Parse(
                "<DataTemplate xmlns='" + XmlNs + "'>" + inner + "</DataTemplate>");
        }

        /// <summary>
        /// Builds a one-way, read-only display column; with star set to true the column takes the
        /// remaining width and width is ignored.
        /// </summary>
        private static DataGridTextColumn TextCol(string header, string binding, double width, bool star = false)
        {
            DataGridTextColumn c = new DataGridTextColumn { Header = header,
                Binding = new Binding(binding) { Mode = BindingMode.OneWay }, IsReadOnly = true,
                Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width) };
            c.ElementStyle = new Style(typeof(TextBlock));
            c.ElementStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, SpTheme.TEXT));
            c.ElementStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            c.ElementStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0)));
            return c;
        }

        /// <summary>
        /// The header checkbox passes its new state to selectAll. The cell checkbox writes Checked
        /// to the row on each click, because of UpdateSourceTrigger=PropertyChanged.
        /// </summary>
        private DataGridTemplateColumn CheckCol(Action<bool> selectAll)
        {
            CheckBox hdr = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, ToolTip = "Select / clear all visible" };
            try { hdr.Style = (Style)Util.DarkComboResourceDict()[typeof(CheckBox)]; } catch { }
            hdr.Click += delegate { selectAll(((CheckBox)hdr).IsChecked == true); };
            DataGridTemplateColumn c = new DataGridTemplateColumn { Header = hdr, Width = 34, CanUserSort = false, CanUserResize = false };
            c.CellTemplate = Tpl("<CheckBox IsChecked='{Binding Checked, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' "
                + "HorizontalAlignment='Center' VerticalAlignment='Center'/>");
            return c;
        }

        private void BuildSrcColumns()
        {
            _gSrc.Columns.Add(CheckCol(delegate(bool v)
            {
                // Only rows that pass the current filter change, so a search narrows what
                // select-all touches; ToList takes a snapshot before the setters fire change
                // handlers.
                foreach (SpFamParam p in _src.ToList()) if (SrcFilter(p)) p.Checked = v;
                RefreshViews();
            }));
            // State badge of each source parameter.
            _gSrc.Columns.Add(new DataGridTemplateColumn
            {
                Header = "✎", Width = 34, CanUserSort = false, CanUserResize = false,
                CellTemplate =
                    Tpl("<Border Width='16' Height='16' CornerRadius='2' Background='{Binding StateBrush}' "
                    + "HorizontalAlignment='Center' VerticalAlignment='Center'>"
                    + "<TextBlock Text='{Binding StateGlyph}' Foreground='White' FontSize='10' FontWeight='Bold' "
                    + "HorizontalAlignment='Center' VerticalAlignment='Center'/>"
                    + "</Border>")
            });
            // This is the only editable column. OnBeginEdit recognises it by this header text, so
            // changing the header also turns renaming off.
            _gSrc.Columns.Add(new DataGridTextColumn
            {
                Header = "Parameter Name", Width = 220, IsReadOnly = false,
                Binding = new Binding("Name"),
                ElementStyle = new Style(typeof(TextBlock))
            });
            ((DataGridTextColumn)_gSrc.Columns[_gSrc.Columns.Count - 1]).ElementStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, SpTheme.TEXT));
            ((DataGridTextColumn)_gSrc.Columns[_gSrc.Columns.Count - 1]).ElementStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            ((DataGridTextColumn)_gSrc.Columns[_gSrc.Columns.Count - 1]).ElementStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0)));
            _gSrc.Columns.Add(TextCol("Kind", "KindDisplay", 120, false));
            _gSrc.Columns.Add(TextCol("Type of Parameter", "TypeDisplay", 140, false));
            _gSrc.Columns.Add(TextCol("Group Under", "GroupUnder", 170, false));
            _gSrc.Columns.Add(TextCol("Instance/Type", "BindingDisplay", 100, true));
        }

        private void BuildTgtColumns()
        {
            _gTgt.Columns.Add(CheckCol(delegate(bool v)
            {
                foreach (SpFamRow f in _tgt.ToList()) if (TgtFilter(f)) f.Checked = v;
                RefreshViews();
            }));
            _gTgt.Columns.Add(TextCol("Family Name", "Name", 200, true));
            _gTgt.Columns.Add(TextCol("Category", "CategoryName", 130, false));
            _gTgt.Columns.Add(TextCol("Result", "Status", 140, false));
        }

        /// <summary>
        /// Search text trimmed and lower-cased, or empty before the search box exists; an empty
        /// value matches every row.
        /// </summary>
        private string Q { get { return (_search == null ? "" : _search.Text ?? "").Trim().ToLowerInvariant(); } }
        private bool Hide { get { return _chkHide != null && _chkHide.IsChecked == true; } }

        /// <summary>
        /// Hide drops unchecked rows first, then a case-insensitive substring test on the name
        /// runs, e.g. query "wid" keeps "Width" and "Wall Width".
        /// </summary>
        private bool SrcFilter(object o)
        {
            SpFamParam p = o as SpFamParam;
            if (p == null) return false;
            if (Hide && !p.Checked) return false;
            string q = Q;
            return q.Length == 0 || (p.Name ?? "").ToLowerInvariant().Contains(q);
        }

        private bool TgtFilter(object o)
        {
            SpFamRow f = o as SpFamRow;
            if (f == null) return false;
            if (Hide && !f.Checked) return false;
            string q = Q;
            // Matches on either family name or category; FillTargets always sets both strings,
            // with the category falling back to empty.
            return q.Length == 0 || f.Name.ToLowerInvariant().Contains(q) || f.CategoryName.ToLowerInvariant().Contains(q);
        }

        private void RefreshViews()
        {
            // Deferred through the dispatcher so the refresh runs after the current event, such as
            // a checkbox click, has finished updating its binding.
            Root.Dispatcher.BeginInvoke(new Action(delegate
            {
                // Any exception from refreshing is swallowed, so _changed still runs.
                try { _srcView.Refresh(); _tgtView.Refresh(); } catch { }
                _changed();
            }));
        }

        // ── Selection events ─────────────────────────────────────────────────
        private void OnRowChanged(object s, PropertyChangedEventArgs e)
        {
            // With Hide on, a changed check mark can make a row show or vanish, so both views are
            // re-filtered; any other change only notifies the host.
            if (e.PropertyName == "Checked" && Hide) RefreshViews(); else _changed();
        }

        /// <summary>
        /// Rescans the project's families, rebuilds the combo and re-selects a source:
        /// PendingSource first, then the current one.
        /// </summary>
        public void Refresh()
        {
            if (_doc == null) return;
            // A family document has no loaded families to list, so the panel stays as it was and
            // only reports the status.
            if (_doc.IsFamilyDocument) { _status("TRANSFER works from a project that contains the families, not from inside a Family."); return; }
            _famByName.Clear();
            try
            {
                // Keeps editable families that are not in-place, sorted by name ignoring case; a
                // failed scan leaves the map empty or partly filled.
                foreach (Family f in new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>()
                    .Where(delegate(Family x) { return !x.IsInPlace && x.IsEditable; })
                    .OrderBy(delegate(Family x) { return x.Name; }, StringComparer.CurrentCultureIgnoreCase))
                    if (!_famByName.ContainsKey(f.Name)) _famByName[f.Name] = f;
            }
            catch (Exception ex) { _status("Families scan failed: " + ex.Message); }
            // Filling the combo in code must not trigger OnCombo.
            _busy = true;
            _cmb.Items.Clear();
            foreach (string n in _famByName.Keys) _cmb.Items.Add(n);
            _busy = false;
            Family keep = null;
            // PendingSource is used only once and then cleared, whether or not it resolves to a
            // family.
            if (PendingSource != null)
            {
                // Preselect the pending source without prompting.
                keep = _doc.GetElement(PendingSource) as Family;
                PendingSource = null;
            }
            if (keep == null) keep = _srcFam;
            // The family must still be valid and present in the new scan. SetSource reloads its
            // rows, which drops the current check marks and renames of the source rows.
            if (keep != null && keep.IsValidObject && _famByName.ContainsKey(keep.Name)) { SetSource(_famByName[keep.Name]); }
            else { _srcFam = null; _src.Clear(); FillTargets(); }
            RefreshViews();
        }

        private void OnCombo(object s, SelectionChangedEventArgs e)
        {
            if (_busy) return;
            string name = _cmb.SelectedItem as string;
            Family f;
            if (name != null && _famByName.TryGetValue(name, out f)) SetSource(f);
        }

        /// <summary>
        /// Makes fam the source: reads its parameters into _src, then rebuilds the targets without
        /// it.
        /// </summary>
        private void SetSource(Family fam)
        {
            _srcFam = fam;
            _busy = true;
            // Keeps the combo in step with picks made elsewhere without re-entering OnCombo.
            _cmb.SelectedItem = fam.Name;
            _busy = false;
            _src.Clear();
            Document ed = null;
            try
            {
                ed = _doc.EditFamily(fam);      // discarded on Close(false)
                // Called once per load, not once per parameter.
                List<SpParamEntry> owned = _fileParams == null ? new List<SpParamEntry>() : _fileParams();
                foreach (FamilyParameter p in ed.FamilyManager.Parameters)
                {
                    try
                    {
                        // Built-in parameters and those without a Definition get no row.
                        if (SpRevitHelper.IsBuiltInFamParam(p) || p.Definition == null) continue;
                        string ft, pt, grp; object spec;
                        // ft is the data type when known; otherwise pt gives a type label. grp is
                        // the group label, and spec is the raw spec object.
                        SpRevitHelper.ReadFamParam(p, out ft, out pt, out grp, out spec);
                        // An unknown data type is stored as "TEXT" with the label in TypeLabel,
                        // and an empty group shows as "Data".
                        SpFamParam row = new SpFamParam
                        {
                            Name = p.Definition.Name, IsShared = p.IsShared, DataType = ft ?? "TEXT",
                            TypeLabel = ft == null ? pt : null, RawSpec = spec,
                            GroupUnder = string.IsNullOrEmpty(grp) ? "Data" : grp,
                            IsInstance = p.IsInstance
                        };
                        // A shared row is linked to the file entry with the same GUID. If there is
                        // none and the data type is known, a new entry is created under the group
                        // "DRABEBEX Transferred"; otherwise Src stays unset.
                        if (p.IsShared)
                        {
                            row.Guid = p.GUID;
                            SpParamEntry m = owned.FirstOrDefault(delegate(SpParamEntry x) { return x.Guid == row.Guid; });
                            if (m != null) row.Src = m;
                            else if (ft != null)
                                row.Src = new SpParamEntry { Name = row.Name, Guid = row.Guid,
                                    GroupName = "DRABEBEX Transferred",
                                    DataType = ft, Visible = true, UserModifiable = true, IsInstanceBind = p.IsInstance };
                        }
                        row.PropertyChanged += OnRowChanged;
                        _src.Add(row);
                    }
                    catch { }
                }
                _status("Source: " + fam.Name + " — " + _src.Count + " parameter(s).");
            }
            catch (Exception ex) { _status("Could not read '" + fam.Name + "': " + ex.Message); }
            finally { if (ed != null) { try { ed.Close(false); } catch { } } }
            if (_srcLbl != null) _srcLbl.Text = "SOURCE FAMILY PARAMETERS — " + fam.Name;
            FillTargets();
            RefreshViews();
        }

        /// <summary>
        /// Rebuilds the target rows from the family map, leaving out the current source.
        /// </summary>
        private void FillTargets()
        {
            // Check marks survive the rebuild by family name, so a family checked before a Refresh
            // stays checked if it is still listed.
            HashSet<string> keep = new HashSet<string>(_tgt.Where(delegate(SpFamRow f) { return f.Checked; })
                .Select(delegate(SpFamRow f) { return f.Name; }));
            // Old rows are detached so that they no longer raise _changed.
            foreach (SpFamRow r in _tgt) r.PropertyChanged -= OnRowChanged;
            _tgt.Clear();
            foreach (KeyValuePair<string, Family> kv in _famByName)
            {
                // The source is compared by element id, so it never appears as its own target.
                if (_srcFam != null && kv.Value.Id == _srcFam.Id) continue;
                string cat = ""; try { cat = kv.Value.FamilyCategory == null ? "" : kv.Value.FamilyCategory.Name; } catch { }
                SpFamRow row = new SpFamRow { Name = kv.Key, CategoryName = cat, FamilyId = kv.Value.Id, Checked = keep.Contains(kv.Key) };
                row.PropertyChanged += OnRowChanged;
                _tgt.Add(row);
            }
        }

        // ── Modify (prefix / suffix / find & replace on the checked params) ──
        private void OnModify()
        {
            // Only checked non-shared rows are renamed; shared names are tied to their GUID.
            List<SpFamParam> sel = _src.Where(delegate(SpFamParam p) { return p.Checked && !p.IsShared; }).ToList();
            if (sel.Count == 0)
            {
                DrabebexMsg.Box("Check one or more family (non-shared) parameters first.\nShared parameters keep their names because they are bound to the GUID.", "Modify");
                return;
            }
            SpFamModifyDialog dlg = new SpFamModifyDialog { Owner = Window.GetWindow(Root) };
            if (dlg.ShowDialog() != true) return;
            int done = 0, dup = 0;
            foreach (SpFamParam p in sel)
            {
                string nn = p.Name;
                // Find and replace runs first, then the prefix and suffix are added, e.g. "Height"
                // with Find "H", Replace "h", Prefix "A_" and Suffix "_1" becomes "A_height_1".
                if (!string.IsNullOrEmpty(dlg.Find)) nn = nn.Replace(dlg.Find, dlg.Replace ?? "");
                nn = dlg.Prefix + nn + dlg.Suffix;
                // A result that is empty or unchanged is skipped and counted neither as done nor
                // as duplicate.
                if (nn.Length == 0 || nn == p.Name) continue;
                // A name already used by any other source row, ignoring case, is skipped; this
                // includes names given earlier in this loop.
                if (_src.Any(delegate(SpFamParam x) { return x != p && string.Equals(x.Name, nn, StringComparison.OrdinalIgnoreCase); }))
                { dup++; continue; }
                // Only the first rename records OriginalName, so Clear goes back to the name as it
                // was read from the family.
                if (p.OriginalName == null) p.OriginalName = p.Name;
                p.Name = nn;
                done++;
            }
            _status("Renamed " + done + " parameter(s)" + (dup > 0 ? " (" + dup + " skipped: name already used)." : "."));
            RefreshViews();
        }

        private void OnClear()
        {
            int n = 0;
            // Restores every renamed row, checked or not.
            foreach (SpFamParam p in _src)
            {
                if (p.OriginalName != null) { p.Name = p.OriginalName; p.OriginalName = null; n++; }
            }
            _status("Restored " + n + " original name(s).");
            RefreshViews();
        }

        // ── Rename editing on the source grid (shared parameters are not editable) ──
        private void OnBeginEdit(object s, DataGridBeginningEditEventArgs e)
        {
            SpFamParam p = e.Row.Item as SpFamParam;
            // Editing is cancelled for shared rows and for any column other than Parameter Name.
            if (p == null || p.IsShared || e.Column.Header as string != "Parameter Name") { e.Cancel = true; return; }
            _editOldName = p.Name;
        }

        private void OnCellEditEnding(object s, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit leaves the name as it was, so there is nothing to check.
            if (e.EditAction != DataGridEditAction.Commit) return;
            SpFamParam p = e.Row.Item as SpFamParam;
            TextBox tb = e.EditingElement as TextBox;
            if (p == null || tb == null) return;
            // The checks use the trimmed text, and a name equal to another row's name ignoring
            // case counts as a duplicate.
            string nn = (tb.Text ?? "").Trim();
            bool dup = _src.Any(delegate(SpFamParam x) { return x != p && string.Equals(x.Name, nn, StringComparison.OrdinalIgnoreCase); });
            if (nn.Length == 0 || dup)
            {
                // Cancelling the commit keeps the cell in edit mode, so the user can correct the
                // name.
                e.Cancel = true;
                _status(nn.Length == 0 ? "Parameter name cannot be empty." : "A parameter named '" + nn + "' is already in the list.");
                return;
            }
            // OriginalName is set only on the first change, just as in OnModify.
            if (nn != _editOldName && p.OriginalName == null) p.OriginalName = _editOldName;
        }

        // ── Apply (write the checked parameters into the checked families) ─────────
        public void Apply()
        {
            // Needs a source, at least one checked parameter, at least one checked target and a
            // Yes in the confirmation.
            if (_srcFam == null) { DrabebexMsg.Box("Select the source family first (Select Family or the list).", "Transfer"); return; }
            List<SpFamParam> sel = _src.Where(delegate(SpFamParam p) { return p.Checked; }).ToList();
            List<SpFamRow> tgts = _tgt.Where(delegate(SpFamRow f) { return f.Checked; }).ToList();
            if (sel.Count == 0) { DrabebexMsg.Box("Check the parameters to transfer.", "Transfer"); return; }
            if (tgts.Count == 0) { DrabebexMsg.Box("Check the families that should receive them.", "Transfer"); return; }
            if (DrabebexMsg.Box("Transfer " + sel.Count + " parameter(s) from \"" + _srcFam.Name + "\" to " + tgts.Count + " family(ies)?\n\n"
                + "Each family is opened, edited and reloaded into the project.\n"
                + "Existing instance values are kept; parameters that already exist are skipped.", "Apply", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            // Collects the parameters that failed in any target family; it is shared by all the
            // ApplyToFamily calls.
            HashSet<SpFamParam> bad = new HashSet<SpFamParam>();
            StringBuilder detail = new StringBuilder();
            int added = 0, skipped = 0, failed = 0;
            _progress(0);
            for (int i = 0; i < tgts.Count; i++)
            {
                SpFamRow famRow = tgts[i];
                List<string> rows = new List<string>();
                int[] r;
                // Returns the counts added, skipped and failed, adds message lines to rows and
                // adds failed parameters to bad.
                try { r = SpFamiliesPanel.ApplyToFamily(_uiApp, _doc, famRow, sel, rows, bad); }
                catch (Exception ex) { r = new[] { 0, 0, sel.Count }; rows.Add("✗ " + ex.Message);
                    foreach (SpFamParam x in sel) bad.Add(x); }
                added += r[0]; skipped += r[1]; failed += r[2];
                // The target grid's Result column shows this per-family summary.
                famRow.Status = "added " + r[0] + " · skipped " + r[1] + (r[2] > 0 ? " · failed " + r[2] : "");
                detail.AppendLine(famRow.Name + ":  added " + r[0] + " / skipped " + r[1] + " / failed " + r[2]);
                // Only the lines marked with ✗ go into the summary dialog.
                foreach (string rr in rows.Where(delegate(string x) { return x.StartsWith("✗"); }))
                    detail.AppendLine("    " + rr);
                // Integer percent after each family, e.g. 3 targets report 33, 66 and 100.
                _progress((i + 1) * 100 / tgts.Count);
            }
            // A parameter that failed in even one family is marked failed; the rest are marked
            // done.
            foreach (SpFamParam p in sel) p.State = bad.Contains(p) ? "failed" : "done";
            // Every target row is unchecked, not just the ones processed, so the next Apply starts
            // from an empty selection.
            foreach (SpFamRow f in _tgt) f.Checked = false;
            RefreshViews();
            _status("Transfer: added " + added + ", skipped " + skipped + ", failed " + failed + ".");
            string summary = detail.ToString();
            // The detail text is cut to 2500 characters so the message box stays a usable size.
            if (summary.Length > 2500) summary = summary.Substring(0, 2500) + "\n…";
            DrabebexMsg.Box("Added: " + added + "   Skipped: " + skipped + "   Failed: " + failed + "\n\n" + summary, "Transfer — summary");
        }
    }
}
