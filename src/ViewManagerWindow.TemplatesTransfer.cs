/*
 * Stages view template edits as rows in _templateRows and commits them to the Revit document in
 * one transaction, and also drives the filter and selection side of the template property transfer
 * tab. Menu and context menu handlers call the Stage methods, which read the checked rows and mark
 * them IsNew or IsDeleted, or change TemplateName. ApplyTemplatesChanges then renames, duplicates
 * and deletes, and reloads the templates, transfer and (when clean) views data. On the transfer
 * tab, the _xferBusy flag is raised while grids and combos are repopulated, so selection events
 * fired by that code are ignored. _xferOriginSel holds the chosen origin template that the
 * destination list excludes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;

namespace DRABEBEX;

internal partial class ViewManagerWindow
{
    // ------------------------------------------ View Templates

    private ContextMenu BuildTemplatesBatchMenu()
    {
        // The batch menu acts on every checked row; the per-row grid menu first narrows the checks
        // to the clicked row.
        ContextMenu menu = VmMenu();
        menu.Items.Add(VmMi("Duplicate View Templates", () => StageDuplicateTemplates()));
        menu.Items.Add(VmMi("Delete View Templates", () => StageDeleteTemplates()));
        return menu;
    }

    private ContextMenu BuildTemplatesRenameMenu()
    {
        ContextMenu menu = VmMenu();
        menu.Items.Add(VmMi("Rename…", () => StageRenameTemplates()));
        menu.Items.Add(VmMi("Build Name…", () => StageBuildNameTemplates()));
        return menu;
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element. A click on a column header, outside any
    /// row, or on a row whose item is not a VmTemplateRow clears the menu, so no menu appears
    /// there.
    /// </summary>
    private void TemplatesGrid_ContextMenu(object sender, ContextMenuEventArgs e)
    {
        DependencyObject d = e.OriginalSource as DependencyObject;
        while (d != null)
        {
            if (d is DataGridColumnHeader)
            {
                _templatesGrid.ContextMenu = null;
                return;
            }
            if (d is DataGridRow)
            {
                break;
            }
            d = VmParent(d);
        }
        DataGridRow row = d as DataGridRow;
        VmTemplateRow tplRow = row != null ? row.Item as VmTemplateRow : null;
        if (tplRow == null) { _templatesGrid.ContextMenu = null; return; }

        // Unchecks every template row and checks only the clicked one before running the action,
        // so the Stage methods, which read checked rows, act on that single template.
        Action<Action> only = (Action a) =>
        {
            foreach (VmTemplateRow vmTemplateRow in _templateRows) { vmTemplateRow.IsChecked = false; }
            tplRow.IsChecked = true;
            a();
        };

        ContextMenu menu = VmMenu();
        MenuItem editItem = VmMi("Edit View Template", () => EditViewTemplate(tplRow));
        // Editing needs a template that exists in the document: a staged copy has no element yet,
        // and a staged delete is pending removal.
        editItem.IsEnabled = !tplRow.IsNew && !tplRow.IsDeleted;
        menu.Items.Add(editItem);
        menu.Items.Add(VmMi("Duplicate View Template", () => only(() => StageDuplicateTemplates())));
        menu.Items.Add(new Separator());
        menu.Items.Add(VmMi("Delete View Template", () => only(() => StageDeleteTemplates())));
        _templatesGrid.ContextMenu = menu;
    }

    // Revit's own "View Templates" dialog. It has no external entry point, so it cannot run while
    // this modeless window is open (neither the command nor PostCommand reaches it) — close first.
    private void EditViewTemplate(VmTemplateRow row)
    {
        if (row == null || row.IsNew || row.IsDeleted) { return; }
        // The window closes once the command is posted, so staged changes on any tab must be
        // applied or cleared first.
        if (VmHasPending() || VmTplHasPending() || VmRngHasPending())
        {
            ShowMsg("Apply or clear the pending modifications first.\n\nRevit's View Templates dialog opens after View Manager is closed.");
            return;
        }

        if (!TryGetViewTemplatesCommand(out PostableCommand pc))
        {
            ShowMsg("Revit's View Templates dialog cannot be opened from here in this Revit version.\nUse View ▸ Templates ▸ Manage View Templates.");
            return;
        }
        if (DrabebexMsg.Task("Edit View Template",
                "Revit's View Templates dialog opens once View Manager is closed.\n\nClose View Manager and open it now?",
                TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) != TaskDialogResult.Yes) { return; }
        try
        {
            // Lookup and posting both run inside the try; any exception keeps the window open and
            // shows the message. The window closes only after PostCommand returns.
            RevitCommandId id = RevitCommandId.LookupPostableCommandId(pc);
            if (id == null) { ShowMsg("The View Templates command is not available."); return; }
            new UIApplication(_doc.Application).PostCommand(id);
            Close();
        }
        catch (Exception ex)
        {
            ShowMsg("Cannot open the View Templates dialog:\n" + ex.Message);
        }
    }

    /// <summary>
    /// Parses the enum member by name rather than referencing it, so the code compiles even where
    /// PostableCommand lacks both names and then falls back to false; the first name that parses
    /// wins.
    /// </summary>
    private static bool TryGetViewTemplatesCommand(out PostableCommand pc)
    {
        foreach (string name in new[] { "ViewTemplates", "ManageViewTemplates" })
        {
            if (Enum.TryParse(name, out pc)) { return true; }
        }
        pc = default(PostableCommand);
        return false;
    }

    private void StageDuplicateTemplates()
    {
        // Rows staged for deletion are skipped; a staged copy can itself be copied and the new row
        // reuses its SourceId.
        List<VmTemplateRow> src = CheckedTplRows().Where(r => !r.IsDeleted).ToList();
        if (src.Count == 0) { ShowMsg("Select at least one view template (use checkboxes)."); return; }

        // The case-insensitive name set covers every row, including staged copies and deletions,
        // so a generated name never matches any listed name.
        HashSet<string> used = new HashSet<string>(_templateRows.Select(r => r.TemplateName ?? ""),
                                                   StringComparer.OrdinalIgnoreCase);
        foreach (VmTemplateRow r in src)
        {
            // Existing templates start from OrigName, so a pending rename is not carried into the
            // copy. Example: "Plan" yields "Plan - Copy 001", or "Plan - Copy 002" when 001 is
            // taken.
            string baseName = r.IsNew ? r.TemplateName : r.OrigName;
            int n = 1;
            string nm;
            do { nm = baseName + " - Copy " + n.ToString("000"); n++; } while (used.Contains(nm));
            // Recording the chosen name keeps two checked rows with the same base name from
            // getting the same suffix in one call.
            used.Add(nm);
            // Id stays invalid until Apply creates the element; SourceId always refers to an
            // existing template, never to another staged row, and a fresh copy has no views using
            // it.
            VmTemplateRow newRow = new VmTemplateRow
            {
                Id = ElementId.InvalidElementId,
                SourceId = r.IsNew ? r.SourceId : r.Id,
                IsNew = true,
                OrigName = nm, TemplateName = nm,
                Discipline = r.Discipline, ViewType = r.ViewType, ViewsUsing = 0,
                CheckedChanged = UpdateTemplatesFooter,
            };
            // The copy goes directly below its source, or at the end if the source is not in the
            // list.
            int at = _templateRows.IndexOf(r);
            _templateRows.Insert(at >= 0 ? at + 1 : _templateRows.Count, newRow);
            r.IsChecked = false;
        }
        ApplyTemplatesFilter();
        SetStatus("To create: " + src.Count + " view template(s) — press Apply.");
    }

    private void StageDeleteTemplates()
    {
        List<VmTemplateRow> sel = CheckedTplRows();
        if (sel.Count == 0) { ShowMsg("Select at least one view template (use checkboxes)."); return; }
        foreach (VmTemplateRow r in sel)
        {
            // A staged copy has nothing in the document, so deleting it just drops the row;
            // existing rows are flagged and refreshed instead.
            if (r.IsNew) { _templateRows.Remove(r); }
            else { r.IsDeleted = true; r.IsChecked = false; r.Refresh(); }
        }
        ApplyTemplatesFilter();
        SetStatus("To delete: " + sel.Count + " view template(s) — press Apply.");
    }

    private void StageRenameTemplates()
    {
        List<VmTemplateRow> sel = CheckedTplRows().Where(r => !r.IsDeleted).ToList();
        if (sel.Count == 0) { ShowMsg("Select at least one view template (use checkboxes)."); return; }
        // The dialog receives the current names, including pending renames; a blank result from
        // BuildNewName leaves that row's name unchanged.
        VmRenameDialog dlg = new VmRenameDialog(sel.Select(r => r.TemplateName).ToList()) { Owner = this };
        if (dlg.ShowDialog() != true) { return; }
        foreach (VmTemplateRow r in sel)
        {
            string nw = dlg.BuildNewName(r.TemplateName);
            if (!string.IsNullOrWhiteSpace(nw)) { r.TemplateName = nw; }
        }
        ApplyTemplatesFilter();
    }

    // All view parameters of a template, keyed by parameter name, for the Build Name key list.
    private Dictionary<string, string> TemplateParamMap(VmTemplateRow r)
    {
        // Keys compare case-insensitively and the first parameter with a given name wins; a staged
        // copy reads its source template's parameters. An exception while reading ends the loop
        // and returns the entries gathered so far.
        Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ElementId id = r.IsNew ? r.SourceId : r.Id;
        View v = id != null ? _doc.GetElement(id) as View : null;
        if (v == null) { return map; }
        try
        {
            foreach (Parameter p in v.Parameters)
            {
                if (p == null || p.Definition == null) { continue; }
                string nm = p.Definition.Name;
                if (string.IsNullOrEmpty(nm) || map.ContainsKey(nm)) { continue; }
                map[nm] = VmParamText(p);
            }
        }
        catch { /* ignore */ }
        return map;
    }

    private void StageBuildNameTemplates()
    {
        List<VmTemplateRow> sel = CheckedTplRows().Where(r => !r.IsDeleted).ToList();
        if (sel.Count == 0) { ShowMsg("Select at least one view template (use checkboxes)."); return; }

        Dictionary<VmTemplateRow, Dictionary<string, string>> maps =
            new Dictionary<VmTemplateRow, Dictionary<string, string>>();
        // One map per selected row, used both to build the key list and to supply each row's
        // values.
        foreach (VmTemplateRow r in sel) { maps[r] = TemplateParamMap(r); }

        // built-in keys first, then the sorted view parameter names
        List<string> keys = new List<string> { "View Template Name", "Discipline", "View Type" };
        // Union of parameter names across all selected templates, sorted case-insensitively; names
        // that equal a built-in key are not added twice.
        SortedSet<string> extra = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Dictionary<string, string> m in maps.Values)
        {
            foreach (string key in m.Keys) { extra.Add(key); }
        }
        foreach (string key in extra)
        {
            if (!keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase))) { keys.Add(key); }
        }

        VmBuildNameDialog dlg = new VmBuildNameDialog(keys) { Owner = this };
        if (dlg.ShowDialog() != true) { return; }
        foreach (VmTemplateRow r in sel)
        {
            // A per-iteration copy captured by the lambda below.
            VmTemplateRow row = r;
            string nw = VmBuildNameDialog.Join(dlg.Parts, key =>
            {
                // Built-in keys read from the row, so "View Template Name" includes any pending
                // rename. A parameter this template lacks yields an empty string.
                if (key == "View Template Name") { return row.TemplateName; }
                if (key == "Discipline") { return row.Discipline; }
                if (key == "View Type") { return row.ViewType; }
                string v;
                return maps[row].TryGetValue(key, out v) ? v : "";
            }, dlg.Separator);
            if (!string.IsNullOrWhiteSpace(nw)) { r.TemplateName = nw; }
        }
        ApplyTemplatesFilter();
    }

    private void ApplyTemplatesChanges()
    {
        // Staged copies never count as deletions, since staging already removed them. Inside the
        // transaction, renames run first, then copies, then deletions.
        List<VmTemplateRow> del = _templateRows.Where(r => r.IsDeleted && !r.IsNew).ToList();
        List<VmTemplateRow> ren = _templateRows.Where(r => r.IsModified).ToList();
        List<VmTemplateRow> add = _templateRows.Where(r => r.IsNew).ToList();
        if (del.Count + ren.Count + add.Count == 0) { ShowMsg("No pending modifications."); return; }

        if (del.Count > 0)
        {
            // Total views on the templates to delete, shown as a warning; cancelling leaves all
            // staged changes in place.
            int used = del.Sum(r => r.ViewsUsing);
            string warn = used > 0 ? "\n" + used + " view(s) use these templates and will lose them." : "";
            if (DrabebexMsg.Task("Apply", "Delete " + del.Count + " view template(s)?" + warn + "\nThis cannot be undone.",
                    TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) != TaskDialogResult.Yes) { return; }
        }

        int ok = 0, fail = 0;
        List<string> errors = new List<string>();
        // Each row's failure is caught, counted and recorded, and the loop continues, so the
        // successful changes are still committed together.
        using (Transaction trans = new Transaction(_doc, "DRABEBEX: View Manager – View Templates Apply"))
        {
            trans.Start();
            foreach (VmTemplateRow r in ren)
            {
                try
                {
                    View tpl = _doc.GetElement(r.Id) as View;
                    string nm = (r.TemplateName ?? "").Trim();
                    // A missing element or an empty trimmed name counts as a failure without an
                    // error line.
                    if (tpl == null || nm.Length == 0) { fail++; continue; }
                    tpl.Name = nm;
                    ok++;
                }
                catch (Exception ex) { fail++; errors.Add(r.OrigName + ": " + ex.Message); }
            }
            foreach (VmTemplateRow r in add)
            {
                try
                {
                    View src = _doc.GetElement(r.SourceId) as View;
                    if (src == null) { fail++; continue; }
                    // Duplicate returns the new element's id; the copy is renamed only when its
                    // name differs from the staged name.
                    View dup = _doc.GetElement(src.Duplicate(ViewDuplicateOption.Duplicate)) as View;
                    if (dup == null) { fail++; continue; }
                    string nm = (r.TemplateName ?? "").Trim();
                    if (nm.Length > 0 && dup.Name != nm) { dup.Name = nm; }
                    ok++;
                }
                catch (Exception ex) { fail++; errors.Add(r.TemplateName + ": " + ex.Message); }
            }
            foreach (VmTemplateRow r in del)
            {
                try { _doc.Delete(r.Id); ok++; }
                catch (Exception ex) { fail++; errors.Add(r.OrigName + ": " + ex.Message); }
            }
            trans.Commit();
        }
        // Reloading rebuilds the rows from the document, which clears staged state. The origin
        // selection is reset because the transfer rows are replaced.
        LoadTemplatesData();
        ApplyTemplatesFilter();
        LoadTransferData();   // Transfer shares the same templates — reload it after template changes
        _xferOriginSel = null;
        // The views tab is reloaded only when it has no pending edits, so its staged changes are
        // not overwritten.
        if (!VmHasPending())
        {
            LoadViewsData();
            ApplyViewsFilter();
        }
        SetStatus("Applied: " + ok + " change(s)" + (fail > 0 ? ", " + fail + " failed" : ""));
        if (errors.Count > 0)
        {
            // At most eight error lines are shown; the status line carries the full counts.
            ShowMsg("Some changes failed:\n" + string.Join("\n", errors.Take(8)));
        }
    }

    // -------------------------------------- Transfer Properties of View Templates

    private void XferOriginGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while code repopulates the grid are ignored.
        if (_xferBusy) { return; }
        VmTemplateRow r = _xferOriginGrid.SelectedItem as VmTemplateRow;
        if (r == null) { return; }
        // Reselecting the same origin (by Id) does not reload properties, so the property checks
        // are kept.
        if (_xferOriginSel != null && r.Id == _xferOriginSel.Id) { return; }
        _xferOriginSel = r;
        LoadXferProps();
        foreach (VmTemplateRow d in _xferDestRows)
        {
            // Keeps the new origin out of the checked destinations even though the destination
            // filter also hides it.
            if (d.Id == r.Id) { d.IsChecked = false; }   // can't transfer a template onto itself
        }
        ApplyXferPropsFilter();
        ApplyXferDestFilter();
    }

    private void XferOriginGrid_ContextMenu(object sender, ContextMenuEventArgs e)
    {
        DependencyObject d = e.OriginalSource as DependencyObject;
        // Unlike the templates grid, headers get no special case: the walk stops at the first row
        // or the root.
        while (d != null && !(d is DataGridRow)) { d = VmParent(d); }
        DataGridRow row = d as DataGridRow;
        VmTemplateRow tplRow = row != null ? row.Item as VmTemplateRow : null;
        if (tplRow == null) { _xferOriginGrid.ContextMenu = null; return; }

        ContextMenu menu = VmMenu();
        menu.Items.Add(VmMi("Edit View Template", () => EditViewTemplate(tplRow)));
        _xferOriginGrid.ContextMenu = menu;
    }

    // Rebuilds a filter combo's values; the previously selected value is preserved when still present.
    private static void FillXferCombo(ComboBox cb, string allLabel, IEnumerable<string> values)
    {
        // Index 0 is the "all" label, so only a real value is kept. Example: with "Architectural"
        // selected and still present, it is reselected at its new index; if it vanished, the combo
        // returns to the "all" entry.
        string keep = cb.SelectedIndex > 0 ? cb.SelectedItem as string : null;
        cb.Items.Clear();
        cb.Items.Add(allLabel);
        foreach (string v in values.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            cb.Items.Add(v);
        }
        int keepAt = keep != null ? cb.Items.IndexOf(keep) : 0;
        cb.SelectedIndex = keepAt >= 0 ? keepAt : 0;
    }

    private void RefreshXferUi()
    {
        // Raised around the combo fills so handlers that check _xferBusy return early while the
        // combos are cleared; the three filters then run once afterwards.
        _xferBusy = true;
        try
        {
            FillXferCombo(_xoDisc, "All Disciplines", _xferOriginRows.Select(r => r.Discipline));
            FillXferCombo(_xoType, "All View Types", _xferOriginRows.Select(r => r.ViewType));
            FillXferCombo(_xdDisc, "All Disciplines", _xferDestRows.Select(r => r.Discipline));
            FillXferCombo(_xdType, "All View Types", _xferDestRows.Select(r => r.ViewType));
        }
        finally { _xferBusy = false; }
        ApplyXferOriginFilter();
        ApplyXferPropsFilter();
        ApplyXferDestFilter();
    }

    private static bool XferTplMatch(VmTemplateRow r, ComboBox disc, ComboBox type, TextBox search)
    {
        // Selecting the "all" entry (index 0) means no filter on that field. The search is a
        // case-insensitive substring test on the template name, and an empty search matches all
        // rows.
        string d = disc.SelectedIndex > 0 ? disc.SelectedItem as string : null;
        string t = type.SelectedIndex > 0 ? type.SelectedItem as string : null;
        string s = (search.Text ?? "").Trim().ToLowerInvariant();
        return (d == null || string.Equals(r.Discipline, d, StringComparison.OrdinalIgnoreCase))
            && (t == null || string.Equals(r.ViewType, t, StringComparison.OrdinalIgnoreCase))
            && (s == "" || (r.TemplateName ?? "").ToLowerInvariant().Contains(s));
    }

    private void ApplyXferOriginFilter()
    {
        if (_xferOriginGrid == null || _xferBusy) { return; }
        // Guards the programmatic selection below from being treated as a new user choice of
        // origin.
        _xferBusy = true;
        try
        {
            List<VmTemplateRow> rows = _xferOriginRows.Where(r => XferTplMatch(r, _xoDisc, _xoType, _xoSearch)).ToList();
            // Clearing ItemsSource first makes the grid rebind to the new list. The origin stays
            // selected only while it passes the filter.
            _xferOriginGrid.ItemsSource = null;
            _xferOriginGrid.ItemsSource = rows;
            _xferOriginGrid.SelectedItem = _xferOriginSel != null && rows.Contains(_xferOriginSel) ? _xferOriginSel : null;
        }
        finally { _xferBusy = false; }
        UpdateXferFooter();
    }

    private void ApplyXferPropsFilter()
    {
        if (_xferPropsGrid == null) { return; }
        string search = (_xpSearch.Text ?? "").Trim().ToLowerInvariant();
        // With the option on, only checked rows stay visible, combined with the name search.
        bool hide = _xpHide.IsChecked == true;
        List<VmTransferPropRow> rows = _xferPropRows
            .Where(r => (search == "" || (r.PropertyName ?? "").ToLowerInvariant().Contains(search))
                        && (!hide || r.IsChecked)).ToList();
        _xferPropsGrid.ItemsSource = null;
        _xferPropsGrid.ItemsSource = rows;
        UpdateXferFooter();
    }

    private void ApplyXferDestFilter()
    {
        if (_xferDestGrid == null || _xferBusy) { return; }
        bool hide = _xdHide.IsChecked == true;
        List<VmTemplateRow> rows = _xferDestRows.Where(r =>
                (_xferOriginSel == null || r.Id != _xferOriginSel.Id)     // origin never a destination
                && XferTplMatch(r, _xdDisc, _xdType, _xdSearch)
                && (!hide || r.IsChecked)).ToList();
        _xferDestGrid.ItemsSource = null;
        _xferDestGrid.ItemsSource = rows;
        UpdateXferFooter();
    }

    /// <summary>
    /// Counts come from the full row lists, not the filtered grids, so hidden checked rows are
    /// still counted.
    /// </summary>
    private void UpdateXferFooter()
    {
        if (_xferFooter == null) { return; }
        int total = _xferOriginRows.Count;
        int views = _xferOriginSel != null ? _xferOriginSel.ViewsUsing : 0;
        int props = _xferPropRows.Count(p => p.IsChecked);
        int dest = _xferDestRows.Count(r => r.IsChecked);
        _xferFooter.Text = "Total View Templates: " + total +
                           " | Number of Views assigned to selected origin View Template: " + views +
                           " | Properties selected: " + props +
                           " | Destination templates selected: " + dest;
    }
}
