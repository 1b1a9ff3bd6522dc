/*
 * View rows are edited in memory first. The duplicate, delete, rename and build-name actions only
 * insert or flag VmViewRow entries in _viewRows. ApplyViewsChanges later writes all of them to the
 * Revit document in a single transaction and then reloads the rows. Excel export writes the shown
 * existing rows, and import matches rows by Id or original name and stages edits without touching
 * the model. V/S set saving writes to the model right away in its own transaction, and column
 * profiles are text files that replace _vmVisible before the grid columns are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;

namespace DRABEBEX
{
    /// <summary>V/S set, Excel and profiles — part of the View Manager.</summary>
    internal partial class ViewManagerWindow : Window
    {
        // ------------------------------------------------------------------ views
        private List<VmViewRow> CheckedAllRows() => ShownViewRows().Where(r => r.IsChecked).ToList();
        /// <summary>
        /// Unlike CheckedAllRows, this leaves out staged copies and rows flagged for deletion, so
        /// every returned row refers to a view that exists in the model.
        /// </summary>
        private List<VmViewRow> GetCheckedViewRows() => ShownViewRows().Where(r => r.IsChecked && !r.IsNew && !r.IsDeleted).ToList();

        /// <summary>
        /// Scans all of _viewRows, not just the shown ones, so staged changes hidden by the current
        /// filter still count as pending.
        /// </summary>
        private bool VmHasPending() => _viewRows.Any(r => r.IsNew || r.IsDeleted || r.IsModified);

        // =================== V/S — operations (stage in memory only) ============

        private void StageDuplicate(ViewDuplicateOption opt)
        {
            // Staged copies can themselves be duplicated, but rows flagged for deletion are left
            // out.
            var src = CheckedAllRows().Where(r => !r.IsDeleted).ToList();   // do not duplicate to be deleted
            if (src.Count == 0) { ShowMsg("Select at least one view (use checkboxes)."); return; }
            // The name set starts with every row's name, staged ones included, and grows with each
            // new copy, so two copies of one base name in a single pass get different suffixes.
            var names = new HashSet<string>(_viewRows.Select(r => r.ViewName ?? ""), StringComparer.OrdinalIgnoreCase);
            int made = 0, skipped = 0;
            foreach (var row in src)
            {
                // A staged copy has no model element, so its SourceId is used and the copy is made
                // from the same real view the staged row came from.
                ElementId sid = row.IsNew ? row.SourceId : row.Id;
                View sv = _doc.GetElement(sid) as View;
                // Views missing from the document or refusing this duplicate option are counted as
                // skipped rather than reported one by one.
                if (sv == null || !sv.CanViewBeDuplicated(opt)) { skipped++; continue; }
                // Existing rows use OrigName, so an unapplied rename does not leak into the copy's
                // base name; staged copies only have their current name.
                string baseName = row.IsNew ? row.ViewName : row.OrigName;
                int k = 1; string cand;
                // Example: base "Level 1" with "Level 1 - Copy 001" already listed gives "Level 1
                // - Copy 002". The "000" format pads to three digits and simply grows past 999.
                do { cand = baseName + " - Copy " + k.ToString("000"); k++; } while (names.Contains(cand));
                names.Add(cand);
                // An invalid Id marks the row as not yet in the model. Vals and Orig are separate
                // copies of the same list, so VmWriteRow later writes only the parameters edited
                // after staging.
                var newRow = new VmViewRow
                {
                    Id = ElementId.InvalidElementId, SourceId = sid, IsNew = true, DupOption = opt,
                    OrigName = cand, ViewName = cand, ViewType = row.ViewType,
                    Vals = new List<string>(row.Vals), Orig = new List<string>(row.Vals),
                    CheckedChanged = UpdateViewsFooter
                };
                // The copy goes right below its source row; if the source is not found (IndexOf
                // returns -1), it is appended at the end.
                int srcIdx = _viewRows.IndexOf(row);
                _viewRows.Insert(srcIdx >= 0 ? srcIdx + 1 : _viewRows.Count, newRow);
                // Unchecking the source stops a repeated click from duplicating it again.
                row.IsChecked = false;
                made++;
            }
            ApplyViewsFilter();
            SetStatus($"To create: {made} view(s){(skipped > 0 ? $", {skipped} cannot be duplicated this way" : "")} — press Apply.");
        }

        private void StageDelete()
        {
            var sel = CheckedAllRows();
            if (sel.Count == 0) { ShowMsg("Select at least one view (use checkboxes)."); return; }
            foreach (var r in sel)
            {
                // A staged copy has nothing in the model, so it is simply dropped. Existing rows
                // are flagged, unchecked and refreshed so the grid shows the pending deletion.
                if (r.IsNew) _viewRows.Remove(r);
                else { r.IsDeleted = true; r.IsChecked = false; r.Refresh(); }
            }
            ApplyViewsFilter();
            // The count includes staged copies that were removed outright.
            SetStatus($"To delete: {sel.Count} view(s) — press Apply.");
        }

        private void StageRename()
        {
            var sel = CheckedAllRows().Where(r => !r.IsDeleted).ToList();
            if (sel.Count == 0) { ShowMsg("Select at least one view (use checkboxes)."); return; }
            var dlg = new VmRenameDialog(sel.Select(r => r.ViewName).ToList()) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            foreach (var r in sel)
            {
                // The dialog builds each new name from the row's current, possibly already staged,
                // name. A blank result leaves the name as it is.
                string nn = dlg.BuildNewName(r.ViewName);
                if (!string.IsNullOrWhiteSpace(nn)) r.ViewName = nn;
            }
            ApplyViewsFilter();
        }

        private void StageBuildName()
        {
            var sel = CheckedAllRows().Where(r => !r.IsDeleted).ToList();
            if (sel.Count == 0) { ShowMsg("Select at least one view (use checkboxes)."); return; }
            var choices = new List<string> { "View Name" };
            choices.AddRange(_vmParams);
            var dlg = new VmBuildNameDialog(choices) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            foreach (var r in sel)
            {
                VmViewRow row = r;
                // Join gets the chosen parts, a resolver from key to text, and the separator.
                // "View Name" resolves to the current name, and any other key resolves by its
                // position in _vmParams, giving "" when unknown or out of range.
                string composed = VmBuildNameDialog.Join(dlg.Parts, key =>
                {
                    if (key == "View Name") return row.ViewName;
                    // This lookup is exact and case-sensitive, unlike the Excel code, which
                    // ignores case.
                    int ix = _vmParams.FindIndex(x => x == key);
                    return (ix >= 0 && ix < row.Vals.Count) ? row.Vals[ix] : "";
                }, dlg.Separator);
                if (!string.IsNullOrWhiteSpace(composed)) r.ViewName = composed;  // blank → leave unchanged
            }
            ApplyViewsFilter();
        }

        // ------------------------------------------------------------------- V/S
        private void SaveVsSetNew()
        {
            // Only existing, unflagged views can go into a set, because staged copies have no
            // element Id yet.
            var ids = CheckedAllRows().Where(r => !r.IsNew && !r.IsDeleted).ToList();
            if (ids.Count == 0) { ShowMsg("Select at least one existing view (use checkboxes)."); return; }
            var prompt = new VmNamePrompt("Save V/S Set", "New set name:", "") { Owner = this };
            if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.Value)) return;
            try
            {
                // This change is committed at once and does not wait for Apply.
                using (Transaction t = new Transaction(_doc, "DRABEBEX: Save V/S Set"))
                {
                    t.Start();
                    PrintManager pm = _doc.PrintManager;
                    // The print range is set to Select before the view/sheet setting is used,
                    // because the current set it edits only applies to a selected range.
                    pm.PrintRange = PrintRange.Select;
                    ViewSheetSetting vs = pm.ViewSheetSetting;
                    ViewSet set = new ViewSet();
                    // Ids that no longer resolve to a view are dropped silently, while the status
                    // message still reports ids.Count.
                    foreach (var r in ids) { View v = _doc.GetElement(r.Id) as View; if (v != null) set.Insert(v); }
                    vs.CurrentViewSheetSet.Views = set;
                    // Stores the in-session set under the new name; any failure is shown by the
                    // catch below.
                    vs.SaveAs(prompt.Value);
                    t.Commit();
                }
                SetStatus($"V/S set '{prompt.Value}' saved with {ids.Count} view(s).");
            }
            catch (Exception ex) { ShowMsg("Could not save the V/S set:\n" + ex.Message); }
        }

        private void SaveVsSetExisting(string setName)
        {
            var ids = CheckedAllRows().Where(r => !r.IsNew && !r.IsDeleted).ToList();
            if (ids.Count == 0) { ShowMsg("Select at least one existing view (use checkboxes)."); return; }
            // The set is matched by exact, case-sensitive name.
            ViewSheetSet target = GetViewSheetSets().FirstOrDefault(s => s.Name == setName);
            if (target == null) { ShowMsg("V/S set not found: " + setName); return; }
            try
            {
                using (Transaction t = new Transaction(_doc, "DRABEBEX: Add to V/S Set"))
                {
                    t.Start();
                    ViewSet set = new ViewSet();
                    var existing = new HashSet<ElementId>();
                    // Seeding with the set's present views makes the assignment below add to the
                    // set rather than replace it. Errors while reading them are ignored, and
                    // whatever was collected is kept.
                    try { foreach (View v in target.Views) { set.Insert(v); existing.Add(v.Id); } } catch { }
                    foreach (var r in ids)
                    {
                        // Views already in the set are skipped, though the status count below
                        // still includes them.
                        if (existing.Contains(r.Id)) continue;
                        View v = _doc.GetElement(r.Id) as View;
                        if (v != null) set.Insert(v);
                    }
                    target.Views = set;
                    t.Commit();
                }
                SetStatus($"Added {ids.Count} view(s) to V/S set '{setName}'.");
            }
            catch (Exception ex) { ShowMsg("Could not update the V/S set:\n" + ex.Message); }
        }

        // ------------------------------------------------------------- View Excel
        private void ExportViewsExcel()
        {
            // Uses the shown rows, so the current filter limits the export; staged copies and rows
            // flagged for deletion are left out.
            var rows = ShownViewRows().Where(r => !r.IsNew && !r.IsDeleted).ToList();
            if (rows.Count == 0) { ShowMsg("No views to export."); return; }
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = "DRABEBEX_Views.xlsx" };
            if (dlg.ShowDialog() != true) return;

            // Columns follow the visible order but keep only names that match a known parameter,
            // ignoring case.
            var cols = _vmVisible.Where(n => _vmParams.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase))).ToList();
            try
            {
                using (var wb = new XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Views");
                    ws.Cell(1, 1).Value = "Id";
                    ws.Cell(1, 2).Value = "View Name";
                    ws.Cell(1, 3).Value = "View Type";
                    // The layout is fixed: Id, View Name and View Type in columns 1–3, then
                    // parameters from column 4. Import reads headers from row 1 and data from row
                    // 2.
                    for (int c = 0; c < cols.Count; c++) ws.Cell(1, 4 + c).Value = cols[c];
                    ws.Row(1).Style.Font.Bold = true;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var r = rows[i];
                        // The Id is written as text, in the same string form that import keys its
                        // lookup on.
                        ws.Cell(i + 2, 1).Value = VmIdVal(r.Id).ToString();
                        ws.Cell(i + 2, 2).Value = r.ViewName ?? "";
                        ws.Cell(i + 2, 3).Value = r.ViewType ?? "";
                        for (int c = 0; c < cols.Count; c++)
                        {
                            string cn = cols[c];
                            int pi = _vmParams.FindIndex(x => string.Equals(x, cn, StringComparison.OrdinalIgnoreCase));
                            // A parameter index past the end of the row's values exports as an
                            // empty cell.
                            ws.Cell(i + 2, 4 + c).Value = (pi >= 0 && pi < r.Vals.Count) ? r.Vals[pi] : "";
                        }
                    }
                    ws.Columns().AdjustToContents();
                    wb.SaveAs(dlg.FileName);
                }
                SetStatus($"Exported {rows.Count} view(s) to Excel.");
            }
            catch (Exception ex) { ShowMsg("Export failed:\n" + ex.Message); }
        }

        private void ImportViewsExcel()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx" };
            if (dlg.ShowDialog() != true) return;

            int ok = 0, miss = 0, changed = 0;
            try
            {
                using (var wb = new XLWorkbook(dlg.FileName))
                {
                    var ws = wb.Worksheets.First();
                    // On an empty sheet LastRowUsed is null, so lastRow falls back to 1 and the
                    // data loop below never runs.
                    int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
                    int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 1;
                    int idColExcel = -1, nameColExcel = -1;
                    var colMap = new Dictionary<int, int>();   // excel col → _vmParams index
                    for (int c = 1; c <= lastCol; c++)
                    {
                        string h = ws.Cell(1, c).GetString().Trim();
                        // Headers are matched after trimming, ignoring case. Any other header not
                        // found in _vmParams is ignored, including the exported "View Type" unless
                        // a parameter has that name.
                        if (h.Equals("Id", StringComparison.OrdinalIgnoreCase)) { idColExcel = c; continue; }
                        if (h.Equals("View Name", StringComparison.OrdinalIgnoreCase)) { nameColExcel = c; continue; }
                        int pi = _vmParams.FindIndex(x => string.Equals(x, h, StringComparison.OrdinalIgnoreCase));
                        if (pi >= 0) colMap[c] = pi;
                    }
                    // This return leaves the using block, so nothing is rebuilt and no status is
                    // set.
                    if (idColExcel < 0 && nameColExcel < 0)
                    { ShowMsg("The Excel file needs an 'Id' or a 'View Name' column."); return; }

                    // byId uses the same string form as export. byName is keyed by OrigName and
                    // the first row wins when names repeat. Staged copies are excluded from both,
                    // so they can never be matched.
                    var byId = new Dictionary<string, VmViewRow>();
                    var byName = new Dictionary<string, VmViewRow>(StringComparer.OrdinalIgnoreCase);
                    foreach (var r in _viewRows.Where(x => !x.IsNew))
                    {
                        byId[VmIdVal(r.Id).ToString()] = r;
                        if (!byName.ContainsKey(r.OrigName)) byName[r.OrigName] = r;
                    }

                    for (int rr = 2; rr <= lastRow; rr++)
                    {
                        VmViewRow row = null;
                        // The Id column takes priority; the name is used only when the Id cell is
                        // blank or matches no row.
                        if (idColExcel > 0)
                        {
                            string idv = ws.Cell(rr, idColExcel).GetString().Trim();
                            if (idv.Length > 0) byId.TryGetValue(idv, out row);
                        }
                        if (row == null && nameColExcel > 0)
                        {
                            string nm = ws.Cell(rr, nameColExcel).GetString().Trim();
                            if (nm.Length > 0) byName.TryGetValue(nm, out row);
                        }
                        // Rows flagged for deletion count as not found, so import never edits
                        // them.
                        if (row == null || row.IsDeleted) { miss++; continue; }
                        ok++;
                        bool didChange = false;
                        if (nameColExcel > 0)
                        {
                            string nv = ws.Cell(rr, nameColExcel).GetString().Trim();
                            // A blank name cell keeps the current name; a non-blank one replaces
                            // it after trimming.
                            if (nv.Length > 0 && nv != row.ViewName) { row.ViewName = nv; didChange = true; }
                        }
                        foreach (var kv in colMap)
                        {
                            VmParamMeta meta;
                            // Only columns whose metadata marks them editable are imported; the
                            // others are skipped even when they differ.
                            if (!_vmMeta.TryGetValue(_vmParams[kv.Value], out meta) || !meta.Editable) continue;
                            // Parameter cells are not trimmed, unlike names, and an empty cell
                            // clears the value when it differs.
                            string cell = ws.Cell(rr, kv.Key).GetString();
                            if (kv.Value >= row.Vals.Count || cell == row.Vals[kv.Value]) continue;
                            row.Vals[kv.Value] = cell; didChange = true;
                            string pn = _vmParams[kv.Value];
                            // A changed parameter's column is made visible so the staged edit can
                            // be seen in the grid.
                            if (!_vmVisible.Any(x => string.Equals(x, pn, StringComparison.OrdinalIgnoreCase))) _vmVisible.Add(pn);
                        }
                        if (didChange) { changed++; row.Refresh(); }
                    }
                }
                // Columns are rebuilt because _vmVisible may have grown during the import.
                RebuildParamColumns();
                ApplyViewsFilter();
                SetStatus($"Excel imported: {ok} matched, {changed} modified, {miss} not found — press Apply.");
            }
            catch (Exception ex) { ShowMsg("Import failed:\n" + ex.Message); }
        }

        // ----------------------------------------------------------------- Apply
        private void VmWriteRow(View v, VmViewRow r)
        {
            string rowErr = null;
            // The name is compared and set after trimming, so a difference only in surrounding
            // spaces causes no rename.
            if (!string.IsNullOrWhiteSpace(r.ViewName) && v.Name != r.ViewName.Trim())
            {
                // A rename failure is recorded, but the parameters below are still written.
                try { v.Name = r.ViewName.Trim(); } catch (Exception ex) { rowErr = "Name '" + r.ViewName + "': " + ex.Message; }
            }
            // The loop stops at the shortest of the parameter list, the values and the originals.
            for (int i = 0; i < _vmParams.Count && i < r.Vals.Count && i < r.Orig.Count; i++)
            {
                // Only values that differ from the originals are written, so untouched parameters
                // are left as they are in the model.
                if (string.Equals(r.Vals[i], r.Orig[i])) continue;
                VmParamMeta meta;
                if (!_vmMeta.TryGetValue(_vmParams[i], out meta) || !meta.Editable) continue;
                // The parameter is looked up by name on this view; missing or read-only ones are
                // skipped without error.
                Parameter p = v.LookupParameter(_vmParams[i]);
                if (p == null || p.IsReadOnly) continue;
                try { VmSetParam(p, r.Vals[i], meta); }
                catch (Exception ex) { if (rowErr == null) rowErr = _vmParams[i] + ": " + ex.Message; }
            }
            // Only the first error is kept. Writes that succeeded stay in the caller's
            // transaction, which commits anyway, so a row reported as failed may still be partly
            // changed.
            if (rowErr != null) throw new InvalidOperationException(rowErr);
        }

        private void ApplyViewsChanges()
        {
            // Staged copies are never flagged for deletion because StageDelete removes them, so
            // the three lists do not overlap.
            var deletes = _viewRows.Where(r => r.IsDeleted && !r.IsNew).ToList();
            var mods = _viewRows.Where(r => !r.IsNew && !r.IsDeleted && r.IsModified).ToList();
            var adds = _viewRows.Where(r => r.IsNew).ToList();
            if (deletes.Count + mods.Count + adds.Count == 0) { ShowMsg("No pending modifications."); return; }

            // Confirmation is asked only when something will be deleted; cancelling drops the
            // whole apply.
            if (deletes.Count > 0 && DrabebexMsg.Task("Apply", $"Delete {deletes.Count} view(s)?\nThis cannot be undone.",
                  TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) != TaskDialogResult.Yes) return;

            int done = 0, fail = 0;
            var failures = new List<string>();

            using (Transaction tx = new Transaction(_doc, "DRABEBEX: View Manager – Apply"))
            {
                tx.Start();
                // Edits run first, then duplications, then deletions. Because of this order, a
                // copy whose source view is flagged for deletion is still created before that
                // source is removed.
                foreach (var r in mods)
                {
                    try
                    {
                        View v = _doc.GetElement(r.Id) as View;
                        if (v == null) { fail++; continue; }
                        VmWriteRow(v, r);
                        done++;
                    }
                    catch (Exception ex) { fail++; failures.Add(r.OrigName + ": " + ex.Message); }
                }
                foreach (var r in adds)
                {
                    try
                    {
                        View src = _doc.GetElement(r.SourceId) as View;
                        if (src == null) { fail++; continue; }
                        // The new view is made with the option chosen when staging. VmWriteRow
                        // then gives it the staged name and any parameters edited since.
                        ElementId nid = src.Duplicate(r.DupOption);
                        View nv = _doc.GetElement(nid) as View;
                        if (nv == null) { fail++; continue; }
                        VmWriteRow(nv, r);
                        done++;
                    }
                    catch (Exception ex) { fail++; failures.Add(r.ViewName + ": " + ex.Message); }
                }
                foreach (var r in deletes)
                {
                    // Deletion failures are collected like the others and do not stop the loop.
                    try { _doc.Delete(r.Id); done++; }
                    catch (Exception ex) { fail++; failures.Add(r.OrigName + ": " + ex.Message); }
                }
                tx.Commit();   // whole batch is one UNDO step
            }

            // Reloading from the model replaces every row and clears all staging flags, including
            // those of rows that failed.
            LoadViewsData();
            ApplyViewsFilter();
            SetStatus($"Applied: {done} change(s)" + (fail > 0 ? $", {fail} failed" : ""));
            // Only the first eight failure messages are shown; the status line carries the full
            // count.
            if (failures.Count > 0) ShowMsg("Some changes failed:\n" + string.Join("\n", failures.Take(8)));
        }

        private void CancelViews()
        {
            // With no pending change in views, templates or ranges, the window closes without
            // asking.
            if (VmHasPending() || VmTplHasPending() || VmRngHasPending())
            {
                if (DrabebexMsg.Task("View Manager", "Discard all pending modifications and close?",
                    TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) != TaskDialogResult.Yes) return;
            }
            Close();
        }

        // ------------------------------------------------------------ view profile
        // A per-user profile = which parameter columns are shown. Stored one file
        // each in %AppData%\DRABEBEX\ViewManagerProfiles\<name>.smepvm ("col=<name>" lines).

        private static string VmProfileDir()
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "ViewManagerProfiles");
            // A failure to create the directory is ignored. The path is returned anyway, and
            // callers handle their own file errors.
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }

        private FrameworkElement BuildProfilePanel()
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
            sp.Children.Add(new TextBlock { Text = "Profile", Foreground = SUB, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            // The combo starts with only the default entry; RefreshProfileList fills in the saved
            // profiles.
            _profileCombo = MakeDarkCombo(new[] { VM_PROF_DEF });
            _profileCombo.Width = 150;
            _profileCombo.Margin = new Thickness(0, 0, 4, 0);
            // _profileBusy is true while the list is being refilled, so repopulating the combo
            // does not apply a profile.
            _profileCombo.SelectionChanged += (s, e) => { if (!_profileBusy && _profileCombo.SelectedItem != null) ApplyProfile(_profileCombo.SelectedItem.ToString()); };

            Button bSave = MakeToolBtn("Save", CARD); bSave.ToolTip = "Save the current columns as a profile";
            Button bImp = MakeToolBtn("Import", CARD); bImp.ToolTip = "Import a profile file (e.g. from a network location)";
            Button bDel = MakeToolBtn("Delete", CARD); bDel.ToolTip = "Delete the selected profile";
            bSave.Click += (s, e) => SaveProfile();
            bImp.Click += (s, e) => ImportProfile();
            bDel.Click += (s, e) => DeleteProfile();

            sp.Children.Add(_profileCombo);
            sp.Children.Add(bSave);
            sp.Children.Add(bImp);
            sp.Children.Add(bDel);
            // The initial selection happens under the busy flag, so building the panel does not
            // apply the default profile.
            RefreshProfileList(VM_PROF_DEF);
            return sp;
        }

        private void RefreshProfileList(string select)
        {
            _profileBusy = true;
            try
            {
                _profileCombo.Items.Clear();
                // The default entry is always first and has no file behind it.
                _profileCombo.Items.Add(VM_PROF_DEF);
                try
                {
                    // Files are sorted case-insensitively by path, which for one folder means by
                    // file name. Any error listing the folder leaves only the default entry.
                    foreach (var f in Directory.GetFiles(VmProfileDir(), "*" + VM_PROF_EXT).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                        _profileCombo.Items.Add(Path.GetFileNameWithoutExtension(f));
                }
                catch { }
                int si = _profileCombo.Items.IndexOf(select ?? VM_PROF_DEF);
                // Falls back to the default entry when the requested name is not in the list.
                _profileCombo.SelectedIndex = si >= 0 ? si : 0;
            }
            finally { _profileBusy = false; }
        }

        private void ApplyProfile(string name)
        {
            if (name == VM_PROF_DEF)
            {
                // The default profile is a fixed list of three columns.
                _vmVisible = new List<string> { "View Template", "View Scale", "Sheet Number" };
            }
            else
            {
                string path = Path.Combine(VmProfileDir(), name + VM_PROF_EXT);
                if (!File.Exists(path)) { ShowMsg("Profile file not found:\n" + path); return; }
                var cols = new List<string>();
                try
                {
                    // Only lines starting exactly with "col=" count. The rest of the line is taken
                    // as is, without trimming, and all other lines are ignored.
                    foreach (string ln in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                        if (ln.StartsWith("col=", StringComparison.Ordinal)) cols.Add(ln.Substring(4));
                }
                catch (Exception ex) { ShowMsg("Cannot read the profile:\n" + ex.Message); return; }
                // A file with no "col=" lines shows no parameter columns at all.
                _vmVisible = cols;
            }
            RebuildParamColumns();
            SetStatus("Profile applied: " + name);
        }
    }
}
