/*
 * Reads parameter definitions from the first worksheet of an Excel file into groups, reconciles
 * the manager's rows with the parameter bindings of the active Revit document, and builds the grid
 * columns for the PM, CAT and default layouts. Two reconcilers exist: OnScanProject matches only
 * by GUID, while RefreshLiveProjectParameters also falls back to matching by name and collects
 * unmatched live entries into _liveGroup. In both, rows whose ProjectStatus is "Modified" keep
 * their edited values. ApplyGridLayout picks one column builder by mode. PM and CAT both start
 * with AddPmLeadColumns and put the same kind filter in a header, and both store the choice in
 * _pmKind.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using ClosedXML.Excel;
using Autodesk.Revit.DB;

using WpfBindingMode = System.Windows.Data.BindingMode;

namespace DRABEBEX
{
    internal partial class SharedParamsManagerWindow : System.Windows.Window
    {
        // ===================== PM SCAN: READ PARAMS FROM EXCEL =====================
        // Parses a parameter .xlsx into a SpGroupEntry list: headers by NAME,
        // missing/bad GUID gets a new one, missing group -> "DRABEBEX Imported".
        private static List<SpGroupEntry> ReadParamsFromExcel(string path)
        {
            // Groups are keyed case-insensitively, so rows grouped as "Walls" and "walls" share
            // one entry; the separate list keeps groups in the order they first appear.
            var byGroup = new Dictionary<string, SpGroupEntry>(
                StringComparer.OrdinalIgnoreCase);
            var groups = new List<SpGroupEntry>();
            // Group Ids are handed out as 1, 2, 3… in first-appearance order within this one read.
            int nextId = 1;

            using (var wb = new XLWorkbook(path))
            {
                // Only the first worksheet is read; any other sheets in the workbook are ignored.
                var ws = wb.Worksheets.First();
                // On an empty sheet LastRowUsed is null, so dataRows becomes 1, the data loop
                // starting at row 2 runs zero times, and an empty list comes back.
                int dataRows = ws.LastRowUsed()?.RowNumber() ?? 1;
                int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 1;
                var col = new Dictionary<string, int>(
                    StringComparer.OrdinalIgnoreCase);
                // Looks a cell up by header name; when the column is absent it returns "", so an
                // optional column simply falls back to its default instead of throwing.
                Func<int, string, string> get = (r, name) =>
                {
                    int c;
                    return col.TryGetValue(name, out c)
                        ? ws.Cell(r, c).GetString().Trim() : "";
                };

                // Row 1 is the header row. Blank headers are skipped, header matching ignores
                // case, and if a header repeats, the first column with that header wins.
                for (int c = 1; c <= lastCol; c++)
                {
                    string h = ws.Cell(1, c).GetString().Trim();
                    if (!string.IsNullOrEmpty(h) && !col.ContainsKey(h)) col[h] = c;
                }

                for (int r = 2; r <= dataRows; r++)
                {
                    string name = get(r, "Name");
                    // A row without a Name is skipped entirely, even if its other cells are
                    // filled.
                    if (string.IsNullOrEmpty(name)) continue;
                    Guid guid;
                    // A blank or unparseable GUID gets a fresh random one on each read, so
                    // importing the same sheet twice gives those rows different GUIDs.
                    if (!Guid.TryParse(get(r, "GUID"), out guid))
                        guid = Guid.NewGuid();

                    string typeDisplay = get(r, "Data Type");
                    // A blank Data Type becomes the TEXT token; any other text is converted from
                    // its display form to a token.
                    string token = string.IsNullOrEmpty(typeDisplay)
                        ? "TEXT" : SpRevitHelper.DisplayToToken(typeDisplay);
                    string grp = get(r, "Group");
                    if (string.IsNullOrEmpty(grp)) grp = "DRABEBEX Imported";
                    // Only the exact word "Type" (any case) gives a type binding; blank or any
                    // other value means instance.
                    bool isInst = !string.Equals(
                        get(r, "Instance/Type"), "Type",
                        StringComparison.OrdinalIgnoreCase);
                    string vis = get(r, "Visible");
                    string user = get(r, "User Modifiable");
                    // Visible and User Modifiable default to true: only "No" switches them off, so
                    // for example "False" still counts as visible.
                    bool visible = string.IsNullOrEmpty(vis) ||
                                   !string.Equals(vis, "No", StringComparison.OrdinalIgnoreCase);
                    bool modif = string.IsNullOrEmpty(user) ||
                                 !string.Equals(user, "No", StringComparison.OrdinalIgnoreCase);

                    SpGroupEntry grpEntry;
                    // The first row naming a group creates its entry; later rows of that group
                    // reuse it.
                    if (!byGroup.TryGetValue(grp, out grpEntry))
                    {
                        grpEntry = new SpGroupEntry { Id = nextId++, Name = grp };
                        byGroup[grp] = grpEntry;
                        groups.Add(grpEntry);
                    }
                    grpEntry.Params.Add(new SpParamEntry
                    {
                        Name = name,
                        Guid = guid,
                        DataType = token,
                        GroupName = grp,
                        Description = get(r, "Description"),
                        Visible = visible,
                        UserModifiable = modif,
                        IsInstanceBind = isInst,
                        AssignedCats = get(r, "Categories")
                    });
                }
            }
            return groups;
        }

        // Scan Project: read live bindings from the ACTIVE document and
        // match them BY GUID into every PM row — flips ProjectStatus to
        // Applied and fills AssignedCats.
        private void OnScanProject(object s, RoutedEventArgs e)
        {
            // Without an active document the user gets a message and no row is touched.
            if (_doc == null) { DrabebexMsg.Box("No active Revit document."); return; }
            // The scan result is keyed by GUID; each value pairs the instance flag (Item1) with
            // the bound category names (Item2).
            var live = SpRevitHelper.ScanBindings(_doc);
            int matched = 0;
            foreach (SpParamEntry p in _allParams)
            {
                System.ValueTuple<bool, List<string>> bind;
                // Matching here is by GUID only, with no fallback to the parameter name.
                if (live.TryGetValue(p.Guid, out bind))
                {
                    // A Modified row keeps the user's pending edits, but it still counts toward
                    // the matched total.
                    if (p.ProjectStatus != "Modified")
                    {
                        p.AssignedCats = string.Join(", ", bind.Item2);
                        p.ProjectStatus = "Applied";
                        p.IsInstanceBind = bind.Item1;
                    }
                    matched++;
                }
                else if (p.ProjectStatus == "Applied")
                {
                    p.ProjectStatus = "Not Applied";
                }
            }

            // The view is refreshed so that filters and sorting see the changed statuses; the null
            // check covers a view that has not been created yet.
            _cvs.View?.Refresh();
            SetStatus("Scan complete. " + matched + " bound parameter(s) found.");
        }

        // Pull live project bindings into the manager and refresh the group list
        // and grid from the active document. Live rows are matched against the
        // saved list by GUID (or by name) to turn Not Applied rows green; rows
        // without a match go into the live group.
        private void RefreshLiveProjectParameters()
        {
            // Needs both a document and a grid; if either is missing, nothing is refreshed.
            if (_doc == null || _grid == null) return;
            FillFamTypes();
            var live = SpRevitHelper.ScanAllBindings(_doc);

            // current (Excel/saved) list indexed by GUID and by name
            var current = SpFileIo.AllParams(_groups);
            var byGuid = new Dictionary<Guid, SpParamEntry>();
            // If two saved rows share a GUID, the first one found wins the lookup; the name index
            // below keeps the first row in the same way.
            foreach (var p in current) if (!byGuid.ContainsKey(p.Guid)) byGuid[p.Guid] = p;
            var byName = new Dictionary<string, SpParamEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in current)
                if (!string.IsNullOrEmpty(p.Name) && !byName.ContainsKey(p.Name)) byName[p.Name] = p;

            // The live group is rebuilt from scratch on each refresh, so it holds only entries
            // from this scan that found no saved row.
            _liveGroup.Params.Clear();
            foreach (var l in live)
            {
                // Live entries with an empty GUID are never matched, not even by name; they go
                // straight into the live group.
                if (l.Guid == Guid.Empty) { _liveGroup.Params.Add(l); continue; }
                SpParamEntry ex, byNameHit;
                // The name fallback is used only when the GUID lookup misses. For example, a saved
                // "Fire Rating" with GUID A and a live "fire rating" with GUID B are treated as
                // the same row.
                if (!byGuid.TryGetValue(l.Guid, out ex) && !string.IsNullOrEmpty(l.Name)
                    && byName.TryGetValue(l.Name, out byNameHit) && byNameHit.Guid != l.Guid)
                    ex = byNameHit;                  // same name, other GUID -> match by name
                if (ex != null)
                {
                    // Modified rows are skipped, so the live categories, binding kind and group
                    // never overwrite the user's unsaved edits.
                    if (ex.ProjectStatus != "Modified") ex.AssignedCats = l.AssignedCats;
                    if (ex.ProjectStatus != "Modified")
                    {
                        ex.ProjectStatus = "Applied";
                        ex.IsInstanceBind = l.IsInstanceBind;
                        // The live group is copied only when it is not empty, so an existing
                        // GroupUnder is not blanked.
                        if (!string.IsNullOrEmpty(l.GroupUnder)) ex.GroupUnder = l.GroupUnder;
                    }
                }
                else _liveGroup.Params.Add(l);
            }

            // Loaded-but-unbound rows stay Not Applied (red)
            var liveGuids = new HashSet<Guid>(live.Select(l => l.Guid));
            // A null name is stored as "", which keeps the set's string comparer from being handed
            // null.
            var liveNames = new HashSet<string>(
                live.Select(l => l.Name ?? ""), StringComparer.OrdinalIgnoreCase);
            // A saved row stays Applied if either its GUID or its name shows up live, which
            // matches the name fallback above; otherwise it turns back to Not Applied.
            foreach (var p in current)
                if (p.ProjectStatus == "Applied" && !liveGuids.Contains(p.Guid)
                    && !liveNames.Contains(p.Name ?? ""))
                    p.ProjectStatus = "Not Applied";

            // The group list is refreshed before the parameter list because the grid shows rows
            // drawn from those groups.
            RefreshGroupList();
            RefreshParamList();
        }

        // ---------------------------------------------- one param as a grid column
        private static DataTemplate PmTemplate(string inner) =>
            (DataTemplate)System.Windows.Markup.XamlReader.Parse(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>"
                + inner + "</DataTemplate>");

        // ---------------------------------------------- grid layout (all modes)
        private void ApplyGridLayout(string mode)
        {
            if (_grid == null) return;
            // When the mode is unchanged and columns already exist, only the counts are updated,
            // so the header combos and column widths are not rebuilt.
            if (mode == _layoutMode && _grid.Columns.Count > 0) { UpdatePmCounts(); return; }
            _layoutMode = mode;
            // _pmLayout is true only for PM; the CAT layout leaves it false even though it reuses
            // the PM lead columns.
            _pmLayout = mode == "PM";
            // The optional-column list is cleared together with the columns, so it never refers to
            // columns of the previous layout.
            _pmOptCols.Clear();
            _grid.Columns.Clear();

            if (mode == "PM")
            {
                BuildPmColumns();
                _grid.GridLinesVisibility = DataGridGridLinesVisibility.All;
                _grid.VerticalGridLinesBrush = SpTheme.BORDER;
                _grid.RowHeight = 28;
                _grid.ColumnHeaderHeight = 32;
                // Only the PM layout gets a context menu; CAT and the default layout set it to
                // null so that a menu left over from an earlier PM layout does not carry over.
                _grid.ContextMenu = BuildPmGridMenu();
            }
            else if (mode == "CAT")
            {
                BuildCatColumns();
                _grid.GridLinesVisibility = DataGridGridLinesVisibility.All;
                _grid.VerticalGridLinesBrush = SpTheme.BORDER;
                _grid.RowHeight = 28;
                _grid.ColumnHeaderHeight = 32;
                _grid.ContextMenu = null;
            }
            else
            {
                // Any mode other than "PM" or "CAT", null included, falls back to the plain
                // read-only default layout.
                BuildDefaultColumns();
                _grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
                _grid.RowHeight = 24;
                _grid.ColumnHeaderHeight = 28;
                _grid.ContextMenu = null;
            }
            // Counts are updated on every path, whether the columns were rebuilt or not.
            UpdatePmCounts();
        }

        private void BuildDefaultColumns()
        {
            // Each column pairs a header with the name of the row property it shows and a width in
            // pixels.
            _grid.Columns.Add(MakeCol("Name", "Name", 180));
            _grid.Columns.Add(MakeCol("GUID", "Guid", 280));
            _grid.Columns.Add(MakeCol("Group", "GroupName", 90));
            _grid.Columns.Add(MakeCol("Type", "DataType", 80));
            // The bool IsInstanceBind is passed through a converter so that the column shows text
            // rather than true/false.
            _grid.Columns.Add(MakeCol("Instance/Type", "IsInstanceBind", 90,
                new BoolToBindingConverter()));
            _grid.Columns.Add(MakeCol("Shared Parameter", "SharedDisplay", 110));
            _grid.Columns.Add(MakeCol("Description", "Description", 150));
            _grid.Columns.Add(MakeCol("Status", "ProjectStatus", 90));
            _grid.Columns.Add(MakeCol("Categories", "AssignedCats", 180));
        }

        /// <summary>
        /// Shared by the PM and CAT layouts: a select-all checkbox column followed by a state badge
        /// column.
        /// </summary>
        private void AddPmLeadColumns()
        {
            // all/none checkbox header (select-all shortcut)
            var allCb = new CheckBox
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Select / clear all visible parameters"
            };
            // If the dark style cannot be found, the error is swallowed and the header checkbox
            // keeps its default look.
            try
            {
                allCb.Style = (Style)Util.DarkComboResourceDict()[typeof(CheckBox)];
            }
            catch { }
            // Clicking the header sets Checked only on the rows VisibleParams returns, then
            // refreshes the view so the row checkboxes show the new values.
            allCb.Click += (s, e) =>
            {
                bool check = ((CheckBox)s).IsChecked == true;
                foreach (var p in VisibleParams()) p.Checked = check;
                _cvs.View?.Refresh();
            };
            // The row checkbox binds two-way with the PropertyChanged trigger, so Checked changes
            // on the click itself rather than when the cell leaves edit mode.
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = allCb, Width = 34,
                CanUserSort = false, CanUserResize = false,
                CellTemplate = PmTemplate(
                    "<CheckBox IsChecked='{Binding Checked, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' "
                    + "HorizontalAlignment='Center' VerticalAlignment='Center'/>")
            });
            // The badge takes its colour, tooltip and glyph from the row's StateBrush, StateTip
            // and StateGlyph properties.
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "✎", Width = 34,
                CanUserSort = false, CanUserResize = false,
                CellTemplate = PmTemplate(
                    "<Border Width='16' Height='16' CornerRadius='2' Background='{Binding StateBrush}' "
                    + "ToolTip='{Binding StateTip}' HorizontalAlignment='Center' VerticalAlignment='Center'>"
                    + "<TextBlock Text='{Binding StateGlyph}' Foreground='White' FontSize='10' "
                    + "FontWeight='Bold' HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>")
            });
        }

        private void BuildPmColumns()
        {
            AddPmLeadColumns();

            // -- Parameter Name (editable) --
            var nameCol = MakeCol("Parameter Name", "Name", 220);
            // The name column is explicitly made editable in this layout.
            nameCol.IsReadOnly = false;
            _grid.Columns.Add(nameCol);

            // -- Kind column: PARAMETERS filter in the header, read-only content --
            var kindCombo = SpTheme.MakeCombo(new[] { "All", "Shared Parameter", "Project Parameter" });
            kindCombo.Width = 150;
            kindCombo.Height = 22;
            // Putting the current _pmKind back into the new combo keeps the filter choice when the
            // columns are rebuilt or the layout changes.
            kindCombo.SelectedItem = _pmKind;
            kindCombo.SelectionChanged += (s, e) =>
            {
                _pmKind = kindCombo.SelectedItem as string ?? "All";
                ApplyFilters();
            };
            var kindCol = MakeCol("", "KindDisplay", 170);
            kindCol.Header = kindCombo;
            _grid.Columns.Add(kindCol);

            // -- Discipline (native Revit names) --
            var dFac = new FrameworkElementFactory(typeof(ComboBox));
            dFac.SetValue(ItemsControl.ItemsSourceProperty, SpRevitHelper.Disciplines);
            dFac.SetValue(FrameworkElement.HeightProperty, 22.0);
            dFac.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));
            dFac.SetValue(System.Windows.Controls.Control.VerticalContentAlignmentProperty,
                VerticalAlignment.Center);
            dFac.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty,
                new System.Windows.Data.Binding("DisciplineEdit")
                { Mode = WpfBindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            dFac.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("CanEditType"));
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Discipline",
                Width = 130,
                CanUserSort = false,
                CellTemplate = new DataTemplate { VisualTree = dFac }
            });

            // -- Type of Parameter (per-row type list) --
            var tFac = new FrameworkElementFactory(typeof(ComboBox));
            // Unlike the discipline list, the items here are bound per row through TypeChoices, so
            // each row can offer a different set of types.
            tFac.SetBinding(ItemsControl.ItemsSourceProperty,
                new System.Windows.Data.Binding("TypeChoices"));
            tFac.SetValue(FrameworkElement.HeightProperty, 22.0);
            tFac.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));
            tFac.SetValue(System.Windows.Controls.Control.VerticalContentAlignmentProperty,
                VerticalAlignment.Center);
            tFac.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty,
                new System.Windows.Data.Binding("TypeEdit")
                { Mode = WpfBindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            tFac.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("CanEditType"));
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Type of Parameter",
                Width = 150,
                CanUserSort = false,
                CellTemplate = new DataTemplate { VisualTree = tFac }
            });

            // -- Group Under (built-in Revit groups plus groups in use) --
            EnsurePmGroupItems();
            var gFac = new FrameworkElementFactory(typeof(ComboBox));
            // The same _pmGroupItems collection is the item source for every row's combo.
            gFac.SetValue(ItemsControl.ItemsSourceProperty, _pmGroupItems);
            gFac.SetValue(FrameworkElement.HeightProperty, 22.0);
            gFac.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));
            gFac.SetValue(System.Windows.Controls.Control.VerticalContentAlignmentProperty,
                VerticalAlignment.Center);
            gFac.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty,
                new System.Windows.Data.Binding("GroupUnderEdit")
                { Mode = WpfBindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // Group Under depends on CanEditRow, while Discipline and Type of Parameter depend on
            // CanEditType.
            gFac.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("CanEditRow"));
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Group Under",
                Width = 170,
                CanUserSort = false,
                CellTemplate = new DataTemplate { VisualTree = gFac }
            });

            // -- Formula / Value — only for FAMILY files --
            if (_doc != null && _doc.IsFamilyDocument)
            {
                // Formula and Value columns are added only for a family document, so the number of
                // PM columns depends on the kind of document.
                var fCol = MakeCol("Formula", "Formula", 150);
                fCol.IsReadOnly = false;
                var vCol = MakeCol("Value", "ValueText", 110);
                vCol.IsReadOnly = false;
                _grid.Columns.Add(fCol);
                _grid.Columns.Add(vCol);
            }

            // -- Instance / Type toggle --
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Instance/Type",
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 110,
                CanUserSort = false,
                CellTemplate = PmTemplate(
                    "<ComboBox SelectedValuePath='Content' SelectedValue='{Binding BindingDisplay, Mode=TwoWay}' "
                    + "Height='22' Margin='3,0' VerticalContentAlignment='Center'>"
                    + "<ComboBoxItem>Instance</ComboBoxItem>"
                    + "<ComboBoxItem>Type</ComboBoxItem></ComboBox>")
            });
        }

        private void EnsurePmGroupItems()
        {
            // The built-in group labels are loaded only once, when the list is empty. Later calls
            // only add GroupUnder names from rows that are not already listed (for example a row's
            // custom "Fire" group) and never remove any.
            if (_pmGroupItems.Count == 0)
                foreach (string g in SpRevitHelper.GroupLabels()) _pmGroupItems.Add(g);
            foreach (SpParamEntry p in _allParams)
                if (!string.IsNullOrEmpty(p.GroupUnder) && !_pmGroupItems.Contains(p.GroupUnder))
                    _pmGroupItems.Add(p.GroupUnder);
        }

        // ---------------------------------------------- categories layout
        private void BuildCatColumns()
        {
            // The CAT layout reuses the same lead columns and the same _pmKind header filter as
            // the PM layout.
            AddPmLeadColumns();
            _grid.Columns.Add(MakeCol("Parameter Name", "Name", 220));

            // PARAMETERS filter lives in this column's header
            var kindCombo = SpTheme.MakeCombo(new[] { "All", "Shared Parameter", "Project Parameter" });
            kindCombo.Width = 150;
            kindCombo.Height = 22;
            kindCombo.SelectedItem = _pmKind;
            kindCombo.SelectionChanged += (s, e) =>
            {
                _pmKind = kindCombo.SelectedItem as string ?? "All";
                ApplyFilters();
            };
            var kindCol = MakeCol("", "KindDisplay", 170);
            kindCol.Header = kindCombo;
            _grid.Columns.Add(kindCol);

            // Each row gets a button whose routed Click goes to OnCatRowButton; the button is
            // disabled when the row's CanEditRow is false.
            var btnFac = new FrameworkElementFactory(typeof(Button));
            btnFac.SetValue(System.Windows.Controls.ContentControl.ContentProperty, "Categories...");
            btnFac.SetValue(FrameworkElement.HeightProperty, 22.0);
            btnFac.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 6, 0));
            btnFac.SetValue(System.Windows.Controls.Control.FontSizeProperty, 11.0);
            btnFac.SetValue(System.Windows.Controls.Control.ForegroundProperty, SpTheme.TEXT);
            btnFac.SetValue(System.Windows.Controls.Control.BackgroundProperty, SpTheme.CARD);
            btnFac.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
            // The template from Util keeps the button in the dark theme colours instead of the
            // default chrome.
            btnFac.SetValue(System.Windows.Controls.Control.TemplateProperty,
                Util.MakeDarkButtonTemplate(SpTheme.CARD, SpTheme.TEXT, SpTheme.BORDER, SpTheme.SUB));
            btnFac.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("CanEditRow"));
            btnFac.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
                new RoutedEventHandler(OnCatRowButton));
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Assign Categories",
                Width = 140,
                CanUserSort = false,
                CanUserResize = false,
                CellTemplate = new DataTemplate { VisualTree = btnFac }
            });

            // The categories column fills the remaining width as a star column; long lists are cut
            // short with an ellipsis, and the tooltip, bound to the same property, shows the full
            // text.
            var cats = MakeCol("Categories", "AssignedCats", 300);
            cats.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            cats.ElementStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            cats.ElementStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,
                new System.Windows.Data.Binding("AssignedCats")));
            _grid.Columns.Add(cats);
        }
    }
}
