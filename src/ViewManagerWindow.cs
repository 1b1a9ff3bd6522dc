/*
 * Builds the view-manager half of a WPF window over a Revit document. LoadViewsData reads
 * printable, non-template, non-sheet views into VmViewRow objects, fills _vmMeta and _vmParams,
 * and gives each row a Vals list aligned by index to _vmParams. RebuildParamColumns binds a grid
 * column to "Vals[i]" for each name in _vmVisible, so _vmParams and every row's Vals must be
 * rebuilt together. ApplyViewsFilter narrows _viewRows by type, name search and chosen V/S sets
 * into the grid's ItemsSource. The context menus built here only call the staging, export and
 * set-saving methods, and the row menu first narrows the checked rows to the clicked one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    // ======================================================
    // Unified view manager: DataGrid with per-parameter
    // columns (right-click header to choose which are
    // visible), inline cell editing, and the right-click
    // menu actions (Delete, Duplicate w. Detailing / as a
    // Dependent, Rename, Build Name) that STAGE rows.
    // ======================================================
internal partial class ViewManagerWindow : Window
{
    /// <summary>
    /// Row style whose background follows the row's State string, with one data trigger per staged
    /// state. The IsSelected trigger is added last, so when a row is both selected and staged the
    /// selection colour wins, because WPF applies the later of two triggers that set the same
    /// property.
    /// </summary>
    private static Style VmRowStyle()
    {
        Style s = new Style(typeof(System.Windows.Controls.DataGridRow));
        VmRowTrig(s, "Modified", Util.Rgb(66, 58, 18));
        VmRowTrig(s, "ToCreate", Util.Rgb(20, 66, 44));
        VmRowTrig(s, "ToDelete", Util.Rgb(88, 30, 30));
        Trigger sel = new Trigger {
            Property = System.Windows.Controls.DataGridRow
                       .IsSelectedProperty,
            Value    = true };
        sel.Setters.Add(new Setter(
            System.Windows.Controls.Control.BackgroundProperty,
            Util.Rgb(0, 80, 160)));
        s.Triggers.Add(sel);
        return s;
    }

    /// <summary>
    /// Binds to "State" on the row's data item and matches the exact string, so a State outside the
    /// three passed in keeps the default background.
    /// </summary>
    private static void VmRowTrig(Style st, string state,
        System.Windows.Media.SolidColorBrush bg)
    {
        DataTrigger t = new DataTrigger {
            Binding = new System.Windows.Data.Binding("State"),
            Value   = state };
        t.Setters.Add(new Setter(
            System.Windows.Controls.Control.BackgroundProperty, bg));
        st.Triggers.Add(t);
    }

    /// <summary>
    /// Editing style for the Yes/No combo cells. The dark resource dictionary is merged so the
    /// drop-down part matches the cell, and the item container style colours the list entries.
    /// </summary>
    private static Style VmComboEditStyle()
    {
        Style cs = new Style(typeof(System.Windows.Controls.ComboBox));
        cs.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
        cs.Setters.Add(new Setter(
            System.Windows.Controls.Control.BackgroundProperty,
            Util.Rgb(50, 50, 50)));
        cs.Setters.Add(new Setter(
            System.Windows.Controls.Control.ForegroundProperty,
            Util.Rgb(220, 220, 220)));
        cs.Setters.Add(new Setter(
            System.Windows.Controls.ItemsControl.ItemContainerStyleProperty,
            Util.DarkComboItemStyle(Util.Rgb(50, 50, 50),
                Util.Rgb(220, 220, 220))));
        return cs;
    }

    /// <summary>
    /// Shared base for every menu in this window, themed with the window's CARD, BORDER and TEXT
    /// brushes.
    /// </summary>
    private System.Windows.Controls.ContextMenu VmMenu()
    {
        System.Windows.Controls.ContextMenu cm =
            new System.Windows.Controls.ContextMenu();
        cm.Background = CARD;
        cm.BorderBrush = BORDER;
        cm.Foreground = TEXT;
        return cm;
    }

    /// <summary>
    /// A null action gives an item with no Click handler; the "Add to Existing" parent and the
    /// disabled "(no V/S sets…)" placeholders rely on this.
    /// </summary>
    private System.Windows.Controls.MenuItem VmMi(string header,
        Action act)
    {
        System.Windows.Controls.MenuItem mi =
            new System.Windows.Controls.MenuItem {
                Header = header, Foreground = TEXT,
                Background = CARD };
        if (act != null)
        {
            mi.Click += (s, e) => { act(); };
        }
        return mi;
    }

    /// <summary>
    /// Opens a menu in code, anchored below the target, for buttons rather than right-clicks.
    /// </summary>
    private static void ShowMenu(FrameworkElement target,
        System.Windows.Controls.ContextMenu cm)
    {
        cm.PlacementTarget = target;
        cm.Placement =
            System.Windows.Controls.Primitives.PlacementMode.Bottom;
        cm.IsOpen = true;
    }

    /// <summary>
    /// Unlike the row menu, these actions leave the current checked rows as they are.
    /// </summary>
    private System.Windows.Controls.ContextMenu BuildBatchMenu()
    {
        System.Windows.Controls.ContextMenu cm = VmMenu();
        cm.Items.Add(VmMi("Duplicate",
            () => { StageDuplicate(ViewDuplicateOption.Duplicate); }));
        cm.Items.Add(VmMi("Duplicate with Detailing",
            () => { StageDuplicate(ViewDuplicateOption.WithDetailing); }));
        cm.Items.Add(VmMi("Duplicate as a Dependent",
            () => { StageDuplicate(ViewDuplicateOption.AsDependent); }));
        cm.Items.Add(VmMi("Duplicate with New Scale…",
            () => { DuplicateSelectedViewsWithScale(); }));
        cm.Items.Add(new System.Windows.Controls.Separator());
        cm.Items.Add(VmMi("Delete Views",
            () => { StageDelete(); }));
        return cm;
    }
    private System.Windows.Controls.ContextMenu BuildImportExportMenu()
    {
        System.Windows.Controls.ContextMenu cm = VmMenu();
        cm.Items.Add(VmMi("Export to Excel…",
            () => { ExportViewsExcel(); }));
        cm.Items.Add(VmMi("Import from Excel…",
            () => { ImportViewsExcel(); }));
        return cm;
    }

    private System.Windows.Controls.ContextMenu BuildRenameMenu()
    {
        System.Windows.Controls.ContextMenu cm = VmMenu();
        cm.Items.Add(VmMi("Rename…",
            () => { StageRename(); }));
        cm.Items.Add(VmMi("Build Name…",
            () => { StageBuildName(); }));
        return cm;
    }

    /// <summary>
    /// The project's sets are read each time the menu is built, so the submenu lists the sets that
    /// exist at that moment.
    /// </summary>
    private System.Windows.Controls.ContextMenu BuildVsSetMenu()
    {
        System.Windows.Controls.ContextMenu cm = VmMenu();
        cm.Items.Add(VmMi("New Set…",
            () => { SaveVsSetNew(); }));
        System.Windows.Controls.MenuItem add = VmMi("Add to Existing", null);
        List<ViewSheetSet> sets = GetViewSheetSets();
        if (sets.Count == 0)
        {
            System.Windows.Controls.MenuItem none = VmMi(
                "(no V/S sets in this project)", null);
            none.IsEnabled = false;
            add.Items.Add(none);
        }
        foreach (ViewSheetSet s in sets)
        {
            // The lambda captures the set's name string, not the ViewSheetSet element.
            string nm = s.Name;
            add.Items.Add(VmMi(nm,
                () => { SaveVsSetExisting(nm); }));
        }
        cm.Items.Add(add);
        return cm;
    }
    // parameter-column chooser (right-click a column header)
    private System.Windows.Controls.ContextMenu BuildParamMenu()
    {
        System.Windows.Controls.ContextMenu cm = VmMenu();
        // Caps the height so a long parameter list scrolls instead of running off screen.
        cm.MaxHeight = 420;
        foreach (string pp in _vmParams)
        {
            string p = pp;
            System.Windows.Controls.MenuItem mi =
                new System.Windows.Controls.MenuItem {
                    Header = p,
                    IsCheckable = true, StaysOpenOnClick = true,
                    Foreground = TEXT, Background = CARD,
                    IsChecked = _vmVisible.Any(x =>
                        string.Equals(x, p, StringComparison.OrdinalIgnoreCase))
                };
            // For a checkable item WPF flips IsChecked before raising Click, so IsChecked here is
            // already the new state.
            mi.Click += (s, e) =>
            {
                if (mi.IsChecked)
                {
                    // The case-insensitive check keeps one entry per name even if the same name
                    // was stored with other casing.
                    if (!_vmVisible.Any(x =>
                        string.Equals(x, p, StringComparison.OrdinalIgnoreCase)))
                    {
                        _vmVisible.Add(p);
                    }
                }
                else
                {
                    // RemoveAll drops every casing variant of the name, not only the first match.
                    _vmVisible.RemoveAll(x =>
                        string.Equals(x, p, StringComparison.OrdinalIgnoreCase));
                }
                RebuildParamColumns();
            };
            cm.Items.Add(mi);
        }
        return cm;
    }

    // V/S Filter button → the project's V/S sets (multi-select)
    private void ShowVsFilterMenu(FrameworkElement target)
    {
        System.Windows.Controls.ContextMenu cm = VmMenu();
        List<ViewSheetSet> sets = GetViewSheetSets();
        if (sets.Count == 0)
        {
            System.Windows.Controls.MenuItem none =
                VmMi("(no V/S sets in this project)", null);
            none.IsEnabled = false;
            cm.Items.Add(none);
        }
        foreach (ViewSheetSet s in sets)
        {
            string nm = s.Name;
            System.Windows.Controls.MenuItem mi =
                new System.Windows.Controls.MenuItem {
                    Header = nm,
                    IsCheckable = true, StaysOpenOnClick = true,
                    Foreground = TEXT, Background = CARD,
                    IsChecked = _vsFilterSets.Contains(nm)
                };
            mi.Click += (sender, e) =>
            {
                if (mi.IsChecked) { _vsFilterSets.Add(nm); }
                else { _vsFilterSets.Remove(nm); }
                ApplyViewsFilter();
            };
            cm.Items.Add(mi);
        }
        ShowMenu(target, cm);
    }

    /// <summary>
    /// Non-visual elements such as text runs inside a header are not Visuals, and
    /// VisualTreeHelper.GetParent throws for them, so those climb through the logical tree instead.
    /// </summary>
    private static DependencyObject VmParent(DependencyObject d)
    {
        if (d == null) { return null; }
        System.Windows.Media.Visual _v = d as System.Windows.Media.Visual;
        return (_v != null) ? System.Windows.Media.VisualTreeHelper.GetParent(_v)
                            : LogicalTreeHelper.GetParent(d);
    }

    // ONE context menu, chosen by what was right-clicked: a
    // column header = the parameter chooser; a view row =
    // Open/Duplicate/Delete with that row selected alone
    // (Revit behavior: right-click selects)
    private void ViewsGrid_ContextMenu(object sender,
        System.Windows.Controls.ContextMenuEventArgs e)
    {
        // Walks up from the clicked element until it reaches a column header, a row, or the top of
        // the tree.
        DependencyObject d = e.OriginalSource as DependencyObject;
        bool header = false;
        while (d != null)
        {
            if (d is System.Windows.Controls.Primitives
                        .DataGridColumnHeader) { header = true; break; }
            if (d is System.Windows.Controls.DataGridRow) { break; }
            d = VmParent(d);
        }
        if (header)
        {
            // The grid's ContextMenu is replaced on every opening, so the menu WPF then shows
            // matches what was clicked.
            _viewsGrid.ContextMenu = BuildParamMenu();
            return;
        }
        System.Windows.Controls.DataGridRow dgr = d
            as System.Windows.Controls.DataGridRow;
        VmViewRow row = (dgr != null) ? dgr.Item as VmViewRow : null;
        if (row == null)
        {
            // A click on empty grid space leaves the grid with no menu, so nothing opens.
            _viewsGrid.ContextMenu = null;
            return;
        }
        // right-click selects just this row, like Revit
        Action<Action> only = a =>
        {
            foreach (VmViewRow vr in _viewRows)
            {
                vr.IsChecked = false;
            }
            row.IsChecked = true;
            a();
        };
        System.Windows.Controls.ContextMenu cm = VmMenu();
        // Opening a view does not touch the checked rows.
        cm.Items.Add(VmMi("Open View", () => { OpenViewRow(row); }));
        cm.Items.Add(VmMi("Duplicate",
            () => { only(() => { StageDuplicate(ViewDuplicateOption.Duplicate); }); }));
        cm.Items.Add(VmMi("Duplicate with Detailing",
            () => { only(() => { StageDuplicate(ViewDuplicateOption.WithDetailing); }); }));
        cm.Items.Add(VmMi("Duplicate as a Dependent",
            () => { only(() => { StageDuplicate(ViewDuplicateOption.AsDependent); }); }));
        cm.Items.Add(new System.Windows.Controls.Separator());
        cm.Items.Add(VmMi("Delete View",
            () => { only(() => { StageDelete(); }); }));
        _viewsGrid.ContextMenu = cm;
    }
    // open the view behind a right-clicked row (not yet
    // created → nothing to open)
    private void OpenViewRow(VmViewRow row)
    {
        // A staged new row has no element in the document yet, so there is nothing to open.
        if (row == null || row.IsNew) { return; }
        try
        {
            UIApplication _opApp = new UIApplication(_doc.Application);
            // Any failure while switching the active view is reported in a message box instead of
            // escaping.
            _opApp.ActiveUIDocument.ActiveView = _doc.GetElement(row.Id)
                as View;
        }
        catch (Exception ex)
        {
            ShowMsg("Cannot open view:\n" + ex.Message);
        }
    }
    // ---------------- view-manager helpers ---------------
    private static ElementId VmMakeId(long v)
    {
        return new ElementId(v);
    }

    private static long VmIdVal(ElementId id)
    {
        return id.Value;
    }

    /// <summary>
    /// Three types get fixed names; the rest are split at each lower-to-upper case boundary, so
    /// FloorPlan gives "Floor Plan". These strings fill the type filter and are compared exactly in
    /// ApplyViewsFilter.
    /// </summary>
    private static string VmViewTypeName(ViewType t)
    {
        switch (t)
        {
            case ViewType.ThreeD: return "3D View";
            case ViewType.EngineeringPlan: return "Structural Plan";
            case ViewType.Detail: return "Detail View";
            default: return System.Text.RegularExpressions.Regex.Replace(
                         t.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        }
    }

    // display text of a parameter value
    private string VmParamText(Parameter p)
    {
        string t = null;
        try
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    t = p.AsString();
                    break;
                case StorageType.ElementId:
                    t = p.AsValueString();
                    if (string.IsNullOrEmpty(t))
                    {
                        Element el = _doc.GetElement(p.AsElementId());
                        t = (el != null) ? el.Name : "";
                    }
                    break;
                case StorageType.Integer:
                    t = p.AsValueString();
                    if (t == null) { t = p.AsInteger().ToString(); }
                    break;
                default:
                    t = p.AsValueString();
                    break;
            }
        }
        catch { }
        return t ?? "";
    }

    /// <summary>
    /// For a Yes/No column the text is trimmed and lower-cased; "yes", "true" or "1" set 1 and
    /// anything else, including "" or "No", sets 0. Other integers take a plain number first, then
    /// unit-formatted text; doubles take only formatted text. Text that fits neither throws. Revit
    /// only allows Set inside an open transaction, so callers must supply one.
    /// </summary>
    private static void VmSetParam(Parameter p, string text,
        VmParamMeta m)
    {
        text = text ?? "";
        switch (p.StorageType)
        {
            case StorageType.String:
                p.Set(text);
                break;
            case StorageType.Integer:
                if (m.IsBool)
                {
                    string b = text.Trim().ToLowerInvariant();
                    p.Set((b == "yes" || b == "true" || b == "1") ? 1 : 0);
                }
                else
                {
                    int iv;
                    if (int.TryParse(text.Trim(), out iv)) { p.Set(iv); }
                    else if (!p.SetValueString(text))
                        { throw new InvalidOperationException(
                            "Invalid value '" + text + "'"); }
                }
                break;
            case StorageType.Double:
                if (!p.SetValueString(text))
                    { throw new InvalidOperationException(
                        "Invalid value '" + text + "'"); }
                break;
            default:
                throw new InvalidOperationException(
                    "Unsupported parameter type");
        }
    }

    private void LoadViewsData()
    {
        // NO transaction, NO regeneration — a pure read of the
        // stored parameter values.
        _viewRows.Clear();
        _vmMeta.Clear();
        // Excludes templates, views that cannot be printed and sheets, then sorts by name, so row
        // order is name order.
        List<View> views = new FilteredElementCollector(_doc)
            .OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate && v.CanBePrinted &&
                        v.ViewType != ViewType.DrawingSheet)
            .OrderBy(v => v.Name).ToList();

        // pass 1: param names + per-view (name→text) maps
        List<Dictionary<string, string>> maps =
            new List<Dictionary<string, string>>();
        foreach (View v in views)
        {
            Dictionary<string, string> dict =
                new Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (Parameter p in v.Parameters)
                {
                    // When a view has two parameters with the same name (ignoring case), only the
                    // first one's value is kept.
                    if (p == null || p.Definition == null) { continue; }
                    string nm = p.Definition.Name;
                    if (string.IsNullOrEmpty(nm) || dict.ContainsKey(nm))
                        { continue; }
                    string txt = VmParamText(p);
                    dict[nm] = txt;
                    VmParamMeta m;
                    // One meta entry is shared by all views. Editable becomes true if any view has
                    // a writable, non-ElementId, typed parameter of that name, and IsBool if any
                    // integer value reads "Yes" or "No"; neither flag is reset to false during a
                    // load.
                    if (!_vmMeta.TryGetValue(nm, out m))
                    {
                        m = new VmParamMeta { Name = nm };
                        _vmMeta[nm] = m;
                    }
                    if (!p.IsReadOnly
                        && p.StorageType != StorageType.ElementId
                        && p.StorageType != StorageType.None)
                        { m.Editable = true; }
                    if (p.StorageType == StorageType.Integer
                        && (txt == "Yes" || txt == "No"))
                        { m.IsBool = true; }
                }
            }
            catch { }
            maps.Add(dict);
        }
        // This case-insensitive order fixes the index each column binds to.
        _vmParams = _vmMeta.Keys
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        // pass 2: rows (value arrays aligned to _vmParams)
        for (int i = 0; i < views.Count; i++)
        {
            View v = views[i];
            Dictionary<string, string> dict = maps[i];
            // Every row gets one value per parameter name, with "" where the view lacks it. With
            // _vmParams of ["Detail Level", "Scale"], a view without Scale gets ["Medium", ""]
            // when its Detail Level reads Medium.
            List<string> vals = new List<string>(_vmParams.Count);
            foreach (string pn in _vmParams)
            {
                string t;
                vals.Add(dict.TryGetValue(pn, out t) ? t : "");
            }
            // Orig is a separate list, so edits written into Vals leave the loaded values intact.
            _viewRows.Add(new VmViewRow
            {
                Id = v.Id, OrigName = v.Name, ViewName = v.Name,
                ViewType = VmViewTypeName(v.ViewType),
                Vals = vals, Orig = new List<string>(vals),
                CheckedChanged = UpdateViewsFooter
            });
        }
        if (_viewsTypeFilter != null)
        {
            // ApplyViewsFilter returns while _vwBusy is set, so refilling the type combo does not
            // trigger a filter pass half-way through.
            _vwBusy = true;
            try { FillFilterCombo(_viewsTypeFilter,
                _viewRows.Select(r => r.ViewType)); }
            finally { _vwBusy = false; }
        }
        RebuildParamColumns();
        SetStatus("Views: " + _viewRows.Count + " total");
    }

    // rebuild the DataGrid's param columns from _vmVisible
    private void RebuildParamColumns()
    {
        if (_viewsGrid == null) { return; }
        // The first four columns are fixed; only the parameter columns after them are removed and
        // rebuilt.
        while (_viewsGrid.Columns.Count > 4)
        {
            _viewsGrid.Columns.RemoveAt(_viewsGrid.Columns.Count - 1);
        }
        foreach (string vn in _vmVisible)
        {
            int idx = _vmParams.FindIndex(x =>
                string.Equals(x, vn, StringComparison.OrdinalIgnoreCase));
            VmParamMeta m;
            // Names in _vmVisible that this load did not find are skipped, so columns saved from
            // another project or an earlier state do no harm.
            if (idx < 0 || !_vmMeta.TryGetValue(_vmParams[idx], out m))
                { continue; }
            System.Windows.Data.Binding b = new System.Windows.Data.Binding(
                "Vals[" + idx + "]");
            // Read-only parameters bind one-way, so their cells never write back into Vals.
            b.Mode = m.Editable
                ? System.Windows.Data.BindingMode.TwoWay
                : System.Windows.Data.BindingMode.OneWay;
            if (m.Editable && m.IsBool)
            {
                // The combo writes the strings "Yes" or "No" into Vals, which VmSetParam later
                // turns into 1 or 0.
                _viewsGrid.Columns.Add(new System.Windows.Controls
                    .DataGridComboBoxColumn {
                        Header = _vmParams[idx],
                        ItemsSource = new List<string> { "Yes", "No" },
                        SelectedItemBinding = b,
                        Width = new System.Windows.Controls.DataGridLength(110),
                        CellStyle = VmCellStyle(),
                        EditingElementStyle = VmComboEditStyle()
                    });
            }
            else
            {
                _viewsGrid.Columns.Add(new System.Windows.Controls
                    .DataGridTextColumn {
                        Header = _vmParams[idx],
                        Binding = b, IsReadOnly = !m.Editable,
                        Width = new System.Windows.Controls.DataGridLength(120),
                        CellStyle = VmCellStyle(),
                        EditingElementStyle =
                            DrabebexSheetGenDialog.DarkEditBox()
                    });
            }
        }
    }

    // ---- V/S sets (shared by the filter + save-to-set menus) ----
    private List<ViewSheetSet> GetViewSheetSets()
    {
        try
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>()
                .OrderBy(s => s.Name).ToList();
        }
        catch { return new List<ViewSheetSet>(); }
    }

    private void ApplyViewsFilter()
    {
        if (_viewsGrid == null || _vwBusy) { return; }
        // "All" is used when the combo is missing or nothing is selected.
        string sv = _viewsTypeFilter == null
            ? "All" : ((_viewsTypeFilter.SelectedItem != null)
                       ? _viewsTypeFilter.SelectedItem.ToString() : "All");
        string search = _viewsSearch == null
            ? "" : _viewsSearch.Text.Trim().ToLowerInvariant();
        // The V/S limit applies only when its checkbox is ticked and at least one set is chosen;
        // the allowed ids are the union of the chosen sets, and a set whose views cannot be read
        // adds none.
        HashSet<ElementId> vsIds = null;
        if (_chkVsFilter != null && _chkVsFilter.IsChecked == true
            && _vsFilterSets.Count > 0)
        {
            vsIds = new HashSet<ElementId>();
            foreach (ViewSheetSet vs in GetViewSheetSets())
            {
                if (!_vsFilterSets.Contains(vs.Name)) { continue; }
                try
                {
                    foreach (View vw in vs.Views) { vsIds.Add(vw.Id); }
                }
                catch { }
            }
        }
        // All three conditions must hold. The search is a lower-case substring match on OrigName,
        // not the edited ViewName, so " Plan " matches "Level 1 PLAN" even after that row is
        // renamed.
        List<VmViewRow> rows = _viewRows.Where(r =>
            (sv == "All" || r.ViewType == sv) &&
            (vsIds == null || vsIds.Contains(r.Id)) &&
            (search.Length == 0 ||
             r.OrigName.ToLowerInvariant().Contains(search))).ToList();
        // Clearing ItemsSource first makes the grid drop its old items and regenerate rows from
        // the new list.
        _viewsGrid.ItemsSource = null;
        _viewsGrid.ItemsSource = rows;
        UpdateViewsFooter();
        SetStatus("Views: " + rows.Count + " shown of " +
                  _viewRows.Count + "");
    }

    /// <summary>
    /// Counts cover all rows, not only those shown. New rows are left out of the original count, so
    /// 50 existing rows with 3 Modified and 2 ToDelete give Unmodified 45.
    /// </summary>
    private void UpdateViewsFooter()
    {
        if (_vwFooter == null) { return; }
        int sel = _viewRows.Count(r => r.IsChecked);
        int orig = _viewRows.Count(r => !r.IsNew);
        int mod = _viewRows.Count(r => r.State == "Modified");
        int cre = _viewRows.Count(r => r.State == "ToCreate");
        int del = _viewRows.Count(r => r.State == "ToDelete");
        int unm = orig - mod - del;
        _vwFooter.Text = "Selected: " + sel + " of " + orig +
            " | Unmodified: " + unm + " | Modified: " + mod +
            " | To Create: " + cre + " | To Delete: " + del + "";
    }

    /// <summary>
    /// Returns the filtered list currently shown, or an empty sequence when there is no grid or no
    /// row list yet.
    /// </summary>
    private IEnumerable<VmViewRow> ShownViewRows()
    {
        return (_viewsGrid != null)
            ? (_viewsGrid.ItemsSource as IEnumerable<VmViewRow>)
              ?? Enumerable.Empty<VmViewRow>()
            : Enumerable.Empty<VmViewRow>();
    }
}
}
