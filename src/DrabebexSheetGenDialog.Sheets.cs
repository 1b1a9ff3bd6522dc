using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using Binding = System.Windows.Data.Binding;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Clipboard = System.Windows.Clipboard;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace DRABEBEX
{
    // V/S-set filtering, the parameter columns, the status line and the Sheet List actions.
    internal partial class DrabebexSheetGenDialog : Window
    {
        // ──────────────────────────────────────────────────── Sheet Set filtering

        // The V/S Sets drop-down of checkboxes (multi-select; include-only). Filters the sheet list by the chosen set(s).
        private void SgShowSetFilterMenu()
        {
            var menu = SgNewMenu();
            menu.MaxHeight = 480;
            Action refresh = () =>
            {
                foreach (var o in menu.Items)
                {
                    if (o is MenuItem mi)
                    {
                        string key = mi.Tag as string;
                        mi.IsChecked = key == null ? _activeSets.Count == 0 : _activeSets.Contains(key);
                    }
                }
                _btnFilterSets.Content = _activeSets.Count == 0
                    ? "Filter by V/S Sets ▾" : "Filter by V/S Sets (" + _activeSets.Count + ") ▾";
            };
            var all = new MenuItem
            {
                Header = "All V/S Sets",
                IsCheckable = true,
                StaysOpenOnClick = true,
                Foreground = Util.Rgb(220, 220, 220)
            };
            all.Click += (s, e) =>
            {
                _activeSets.Clear();
                ApplySheetFilter();
                refresh();
            };
            menu.Items.Add(all);
            foreach (string set in _vsSets.Keys.OrderBy(x => x))
            {
                string name = set;
                var mi = new MenuItem
                {
                    Header = name,
                    Tag = name,
                    IsCheckable = true,
                    StaysOpenOnClick = true,
                    Foreground = Util.Rgb(220, 220, 220)
                };
                mi.Click += (s, e) =>
                {
                    if (_activeSets.Contains(name))
                        _activeSets.Remove(name);
                    else
                        _activeSets.Add(name);
                    ApplySheetFilter();
                    refresh();
                };
                menu.Items.Add(mi);
            }
            refresh();
            menu.PlacementTarget = _btnFilterSets;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        // ──────────────────────────────────────────────────── Parameter set + columns

        // Pick which sheet parameters are shown.
        private void SgOpenParamsWindow()
        {
            if (_allParams.Count == 0)
            {
                ShowErr("No sheet parameters were found in this project.");
                return;
            }
            var dlg = new SgParamsDialog(_allParams, _visibleParams.ToList(), _doc, false) { Owner = this };
            if (dlg.ShowDialog() == true)
                SgSetVisibleParams(dlg.Selected);
        }

        // Show / hide one parameter from the right-click menu.
        private void SgToggleParam(string name, bool on)
        {
            var list = _visibleParams.ToList();
            if (on && !list.Contains(name))
                list.Add(name);
            if (!on)
                list.Remove(name);
            SgSetVisibleParams(list);
        }

        // Apply a new, ordered param selection, then rebuild the columns and filters.
        private void SgSetVisibleParams(System.Collections.Generic.IEnumerable<string> names)
        {
            var seen = new System.Collections.Generic.List<string>();
            foreach (var n in names)
            {
                // Only real params, each once.
                if (_allParams.Any(p => p.Name == n) && !seen.Contains(n))
                    seen.Add(n);
            }
            _visibleParams.Clear();
            _visibleParams.AddRange(seen);

            // Ensure every row carries an entry for every visible param.
            foreach (var r in _sheetRows)
                SgEnsureParams(r);

            SgRebuildParamColumns();
            ApplySheetFilter();   // the inline search covers the visible params, so re-apply it over the new set
        }

        // Drop the current parameter columns and add one bound column per visible param. A read-only param stays
        // non-editable.
        private void SgRebuildParamColumns()
        {
            if (_dgSheets == null)
                return;
            foreach (var c in _paramCols)
                _dgSheets.Columns.Remove(c);
            _paramCols.Clear();

            foreach (var pname in _visibleParams)
            {
                var info = _allParams.FirstOrDefault(p => p.Name == pname);
                if (info == null)
                    continue;
                var bind = new Binding("[" + info.Key + "]");
                if (info.ReadOnly)
                    bind.Mode = BindingMode.OneWay;
                else
                {
                    bind.Mode = BindingMode.TwoWay;
                    bind.UpdateSourceTrigger = UpdateSourceTrigger.LostFocus;
                }
                var col = new DataGridTextColumn
                {
                    Header = pname,
                    Binding = bind,
                    IsReadOnly = info.ReadOnly,
                    Width = new DataGridLength(150),
                    CellStyle = DarkCell(),
                    EditingElementStyle = DarkEditBox()
                };
                _dgSheets.Columns.Add(col);
                _paramCols.Add(col);
            }
        }

        // ──────────────────────────────────────────────────── Staged-view status

        // Keep the status line up to date as rows change.
        private void SgHookRows()
        {
            if (_sheetRows == null)
                return;
            foreach (var r in _sheetRows)
            {
                // Removing before adding keeps exactly one handler per row even when this hook
                // runs more than once; otherwise each call would add another status refresh per
                // change.
                r.PropertyChanged -= SgOnRowChanged;
                r.PropertyChanged += SgOnRowChanged;
            }
            _sheetRows.CollectionChanged -= SgOnRowsChanged;
            _sheetRows.CollectionChanged += SgOnRowsChanged;
        }

        // Coalesce bursts of change events into one status refresh.
        private void SgQueueStatus()
        {
            if (_sgStatusPending)
                return;
            _sgStatusPending = true;
            // Background priority runs the refresh after pending input and layout, so a bulk add
            // or a many-cell edit gives one RvSyncStaged and one label update, not one per event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before the work runs, so a change raised during the refresh
                // queues another pass instead of being lost.
                _sgStatusPending = false;
                RvSyncStaged();
                UpdateStatus();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void SgOnRowChanged(object sender, PropertyChangedEventArgs e) => SgQueueStatus();

        private void SgOnRowsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only added rows get hooked; a removed row keeps its handler, so a change on it still
            // queues a refresh.
            if (e.NewItems != null)
            {
                foreach (var o in e.NewItems)
                {
                    if (o is SgSheetRow r)
                    {
                        r.PropertyChanged -= SgOnRowChanged;
                        r.PropertyChanged += SgOnRowChanged;
                    }
                }
            }
            SgQueueStatus();
        }

        // ──────────────────────────────────────────────────── filtering / selection

        private void ApplySheetFilter()
        {
            if (_sheetCVS == null || _sheetCVS.View == null)
                return;
            string raw = _txSheetSearch != null ? (_txSheetSearch.Text ?? "") : "";
            string q = raw.Trim().ToLowerInvariant();
            bool useSets = _activeSets.Count > 0;
            var allowed = new HashSet<string>();
            if (useSets)
            {
                foreach (var set in _activeSets)
                {
                    if (_vsSets.TryGetValue(set, out var uids))
                    {
                        foreach (var uid in uids)
                            allowed.Add(uid);
                    }
                }
            }
            // The predicate captures q, useSets and allowed as they are now, so any change to the
            // search text or the active sets needs another ApplySheetFilter call; the filter does
            // not re-read them.
            _sheetCVS.View.Filter = obj =>
            {
                if (!(obj is SgSheetRow r))
                    return false;
                // Hide only EXISTING sheets by V/S set; a NEW (unsaved) sheet has no set yet, so never filter it out.
                if (useSets && !r.IsNew && !allowed.Contains(r.UniqueId ?? ""))
                    return false;

                if (q.Length > 0)
                {
                    if ((r.Number ?? "").ToLowerInvariant().Contains(q))
                        return true;
                    if ((r.Name ?? "").ToLowerInvariant().Contains(q))
                        return true;
                    foreach (var pname in _visibleParams)
                    {
                        // The lookup is keyed by parameter name here, while the grid columns bind
                        // by info.Key; the search only finds a value when the row stores it under
                        // the name.
                        if (r.Params.TryGetValue(pname, out string pv) && (pv ?? "").ToLowerInvariant().Contains(q))
                            return true;
                    }
                    return false;
                }
                return true;
            };
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            if (_lblStatus == null || _sheetRows == null)
                return;
            if (_activeTab == 3 && _phRows != null)
            {
                PhUpdateStatus();
                return;
            }
            if (_activeTab == 2 && _revRows != null)
            {
                // Rows are revisions; count modified of total, plus the grid selection count.
                int t = _revRows.Count;
                int dirty = _revRows.Count(r => r.IsDirty);
                int sel = _dgRevs != null ? _dgRevs.SelectedItems.Count : 0;
                _lblStatus.Text = "Selected: " + sel + " of " + t + "  |  Unmodified: " + (t - dirty)
                    + "  |  Modified: " + dirty + "  |  To Create: 0";
                return;
            }
            int total = _sheetRows.Count;
            int create = _sheetRows.Count(r => r.IsNew);
            int modified = _sheetRows.Count(r => r.State == SgState.Modified);
            int del = _sheetRows.Count(r => r.PendingDelete);
            // Grid selection is deliberately ignored on this tab, unlike the revisions tab, which
            // counts selected grid rows.
            int checkedN = _sheetRows.Count(r => r.IsChecked);   // "Selected" counts the CHECKBOX count only
            // Modified and pending-delete rows are assumed disjoint here, and new rows are assumed
            // not to be Modified; if a row counts in two of them, Unmodified comes out too low.
            int unmodified = total - create - modified - del;
            _lblStatus.Text = "Selected: " + checkedN + " of " + total + "  |  Unmodified: " + unmodified
                + "  |  Modified: " + modified + "  |  To Create: " + create
                + (del > 0 ? "  |  To Delete: " + del : "");
        }

        // ──────────────────────────────────────────────────── Sheet List actions

        private void SgSetChecked(bool v)
        {
            if (_sheetCVS == null || _sheetCVS.View == null)
                return;
            foreach (var o in _sheetCVS.View)
            {
                if (o is SgSheetRow r)
                    r.IsChecked = v;
            }
        }

        // The rows to act on: checked rows, else the grid selection.
        private List<SgSheetRow> SgTargets()
        {
            // Checkboxes win over the grid selection: if even one row is checked, the highlighted
            // rows are ignored. Checked rows hidden by the filter are still included.
            var t = _sheetRows.Where(r => r.IsChecked).ToList();
            if (t.Count == 0 && _dgSheets != null)
                t = _dgSheets.SelectedItems.OfType<SgSheetRow>().ToList();
            return t;
        }

        // The selection a row's right-click menu should act on: when the user right-clicks a row that is part of their
        // checked or selected rows, the action applies to that whole group; otherwise just that one row.
        private List<SgSheetRow> SgTargetsFor(SgSheetRow row)
        {
            var cb = _sheetRows.Where(r => r.IsChecked).ToList();
            // If the clicked row is not one of the checked rows, the checked group is passed over
            // and the grid selection is tried instead.
            if (cb.Count > 0 && cb.Contains(row))
                return cb;
            // Unlike SgTargets, this assumes _dgSheets is set.
            var sel = _dgSheets.SelectedItems.OfType<SgSheetRow>().ToList();
            if (sel.Contains(row))
                return sel;
            return new List<SgSheetRow> { row };
        }

        // First number that doesn't collide with a sheet number in the project or with another row in the grid.
        private string SgUniqueNumber(string wanted)
        {
            string n = wanted;
            int suffix = 2;
            // The comparison ignores case, so "a-1" collides with "A-1". For example, if "A101
            // Copy 001" and "A101 Copy 001-2" are both taken, this gives "A101 Copy 001-3". The
            // suffix starts at 2, so the first clash gives "-2".
            while (SheetNumberExistsInRevit(n) || _sheetRows.Any(r => string.Equals(r.Number, n, StringComparison.OrdinalIgnoreCase)))
                n = wanted + "-" + (suffix++);
            return n;
        }

        // ── Shared by "+New Sheet", Duplicate and placeholder conversion: build a staged row whose Create-options
        //    carry the populate/legend/schedule choices.
        private SgSheetRow SgNewStagedRow(string number, string name, SgSheetRow template, SgCreateOptions opt)
        {
            var row = new SgSheetRow
            {
                Number = number, Name = name, IsNew = true,
                Id = ElementId.InvalidElementId, UniqueId = "",
                SourceSheetId = template != null ? template.Id : ElementId.InvalidElementId,
                Create = opt
            };
            // AssignedViews is indexed by slot, so a new row needs four placeholders before any
            // slot can be set by index.
            for (int i = 0; i < 4; i++)
                row.AssignedViews.Add(null);   // one empty entry per slot
            SgEnsureParams(row);
            return row;
        }

        // Placeholder sheets not yet staged for conversion.
        private List<SgSheetRow> SgPendingPlaceholders()
        {
            return _placeholderRows
                .Where(p => !_sheetRows.Any(r => r.IsNew && r.ReplacesPlaceholderId == p.Id))
                .ToList();
        }

        // Each conversion becomes a staged NEW sheet that replaces its placeholder; its per-conversion options (and own
        // template) ride on the row.
        private void SgStagePlaceholders(List<SgPhConvRow> conv)
        {
            if (conv == null || conv.Count == 0)
                return;
            SgSheetRow first = null;
            foreach (var c in conv)
            {
                var opt = new SgCreateOptions { Populate = c.Views, Legends = c.Legends, Schedules = c.Schedules };
                var row = SgNewStagedRow(c.Placeholder.Number, c.Placeholder.Name, c.Template, opt);
                row.ReplacesPlaceholderId = c.Placeholder.Id;   // the placeholder this sheet replaces
                var wh = _doc.GetElement(c.Placeholder.Id) as ViewSheet;
                if (wh != null)
                {
                    foreach (var pname in _visibleParams)
                    {
                        try
                        {
                            // Values are copied under the parameter name for visible columns only;
                            // hidden parameters start empty via SgEnsureParams.
                            row.Params[pname] = SgParamText(wh.LookupParameter(pname));
                        }
                        catch
                        {
                            // ignore placeholder params that won't read
                        }
                    }
                }
                _sheetRows.Add(row);
                // The last converted row ends up scrolled to and selected.
                first = row;
            }
            if (first != null)
            {
                _dgSheets.ScrollIntoView(first);
                _dgSheets.SelectedItem = first;
            }
            ApplySheetFilter();          // refilter so the grid recounts with the new staged sheets
            UpdateStatus();
        }

        private void SgOnNewSheet(SgSheetRow preselect)
        {
            // Ask first: create fresh, from a template sheet, or from placeholder sheets.
            var existing = _sheetRows.Where(r => !r.IsNew).ToList();
            var opts = new SgSheetOptionsDialog(SgDlgMode.New, existing, preselect, SgPendingPlaceholders()) { Owner = this };
            if (opts.ShowDialog() != true)
                return;

            // Converting placeholder sheet(s): stage a NEW sheet per placeholder that replaces it.
            if (opts.FromPlaceholders)
            {
                SgStagePlaceholders(opts.Conversions);
                return;
            }

            SgSheetRow last = null;
            for (int i = 0; i < opts.Count; i++)
            {
                string num;
                // _newSeq only ever increases, so numbers skipped because of a clash are never
                // reused. "D4" pads to four digits, for example XX-0007, and grows past four
                // digits after 9999.
                do
                    num = "XX-" + (++_newSeq).ToString("D4");
                // Skip while the number is already staged in this grid OR still exists in the Revit project.
                while (SheetNumberExistsInRevit(num) || _sheetRows.Any(r => string.Equals(r.Number, num, StringComparison.OrdinalIgnoreCase)));
                var opt = new SgCreateOptions { Populate = opts.PopulateViews, Legends = opts.KeepLegends, Schedules = opts.KeepSchedules };
                last = SgNewStagedRow(num, "Unnamed", opts.Template, opt);
                _sheetRows.Add(last);
            }
            if (last != null)
            {
                _dgSheets.ScrollIntoView(last);
                _dgSheets.SelectedItem = last;
            }
            UpdateStatus();
        }

        private void SgDuplicate(List<SgSheetRow> rows)
        {
            // Only sheets that exist and aren't marked for deletion can be copied; staged rows are
            // dropped silently and the error is shown only when nothing is left.
            rows = rows.Where(r => !r.IsNew && !r.PendingDelete).ToList();
            if (rows.Count == 0)
            {
                ShowErr("Check one or more existing sheets to duplicate.");
                return;
            }
            // All existing real sheets are valid duplicate templates.
            var existing = _sheetRows.Where(r => !r.IsNew).ToList();
            var opts = new SgSheetOptionsDialog(rows.Count == 1 ? SgDlgMode.Duplicate1 : SgDlgMode.DuplicateMany,
                existing, rows.Count == 1 ? rows[0] : null, null) { Owner = this };
            if (opts.ShowDialog() != true)
                return;

            SgSheetRow last = null;
            foreach (var src in rows)
            {
                var template = (opts.ChangeTemplate && opts.Template != null) ? opts.Template : src;
                // With 3 rows checked and a count of 2, six rows are staged, two per source.
                int total = opts.Count;                      // n copies of EACH selected row
                for (int copy = 1; copy <= total; copy++)
                {
                    var opt = new SgCreateOptions
                    {
                        Populate = opts.PopulateViews, Legends = opts.KeepLegends, Schedules = opts.KeepSchedules,
                        CopyRevisions = opts.CopyRevisions, CopyParams = opts.CopyParams
                    };
                    // With copy 1 from A101 the wanted number is "A101 Copy 001"; SgUniqueNumber
                    // then adds a suffix if needed.
                    string num = SgUniqueNumber(src.Number + " Copy " + copy.ToString("D3"));
                    // A single copy is named "Name Copy"; several copies are numbered "Name Copy
                    // 1", "Name Copy 2".
                    var row = SgNewStagedRow(num, src.Name + " Copy" + (total > 1 ? " " + copy : ""), template, opt);
                    // take the SAME parameter VALUES as the original (the staged value, so duplicating a staged edit works)
                    foreach (var kv in src.Params)
                        row.Params[kv.Key] = kv.Value;
                    _sheetRows.Add(row);
                    last = row;
                }
            }
            if (last != null)
                _dgSheets.ScrollIntoView(last);
            UpdateStatus();
        }

        // Delete applies to every given row. Staged-new rows are simply removed; rows that exist in the project are
        // marked PendingDelete and removed from Revit only on APPLY.
        private void SgDeleteRows(List<SgSheetRow> rows)
        {
            if (rows.Count == 0)
            {
                ShowErr("Check one or more sheets to delete.");
                return;
            }
            // ToList takes a snapshot first, so removing from _sheetRows does not disturb the
            // enumeration of rows, which may be the same list.
            foreach (var r in rows.Where(x => x.IsNew).ToList())
                _sheetRows.Remove(r);
            foreach (var r in rows.Where(x => !x.IsNew))
                r.PendingDelete = true;          // delete the project sheet on APPLY
            UpdateStatus();
        }

        // Activate (open) the sheet in Revit. A staged-new sheet can't be opened until APPLY has created it.
        private void SgOpenSheet(SgSheetRow row)
        {
            if (row == null || row.IsNew)
            {
                ShowErr("This sheet does not exist in the project yet. Click APPLY first.");
                return;
            }
            var vs = _doc.GetElement(row.Id) as ViewSheet;
            // A sheet deleted outside the dialog since loading gives null here and nothing
            // happens, with no message.
            if (vs == null)
                return;
            if (_uidoc == null)
            {
                ShowErr("The active document is not available to open the sheet.");
                return;
            }
            try
            {
                // Setting ActiveView throws in some states, for example during some events, so
                // RequestViewChange is tried as the fallback, which changes the view later.
                _uidoc.ActiveView = vs;
            }
            catch
            {
                // Fall back to requesting the view change.
                try
                {
                    _uidoc.RequestViewChange(vs);
                }
                catch (Exception ex)
                {
                    ShowErr("Could not open the sheet:\n" + ex.Message);
                }
            }
        }

        // ── Current text of a row cell by field name (Sheet Number / Sheet Name / a parameter name).
        private string SgGetField(SgSheetRow r, string field)
        {
            if (field == "Sheet Number") return r.Number;
            if (field == "Sheet Name") return r.Name;
            // A parameter missing from the row reads as empty, so the rename formula sees ""
            // instead of failing.
            return r.Params.TryGetValue(field, out string v) ? v : "";
        }

        // ── Set a row cell by field name (keeps Number/Name synced with the bound properties).
        private void SgSetField(SgSheetRow r, string field, string value)
        {
            if (field == "Sheet Number") { r.Number = value; return; }
            if (field == "Sheet Name") { r.Name = value; return; }
            r.SetParam(field, value);
        }

        // ── Refuse to modify a column the user has locked (the padlock in its header).
        private bool SgFieldLocked(string field)
        {
            // Only the Sheet Name column has a lock; Sheet Number and parameters are never refused
            // here.
            if (field == "Sheet Name" && _colSheetName != null && _colSheetName.IsReadOnly)
            {
                ShowErr("The Sheet Name column is locked. Click the padlock in its header to unlock it.");
                return true;
            }
            return false;
        }

        // ── Rename against the checked rows (or the grid selection).
        private void SgRename()
        {
            var targets = SgTargets();
            if (targets.Count == 0)
            {
                ShowErr("Check one or more sheets to rename.");
                return;
            }
            var fields = new List<string> { "Sheet Name", "Sheet Number" };
            foreach (var pname in _visibleParams)
            {
                var p = _allParams.FirstOrDefault(q => q.Name == pname);
                // Read-only parameters are left out so the rename can't target a column the grid
                // shows as non-editable.
                if (p != null && !p.ReadOnly)
                    fields.Add(pname);
            }
            var dlg = new SgRenameDialog(fields) { Owner = this };
            if (dlg.ShowDialog() != true)
                return;
            if (SgFieldLocked(dlg.Target))
                return;

            // Every target row, even one the filter hid.
            foreach (var r in targets)
                SgSetField(r, dlg.Target, dlg.ApplyTo(SgGetField(r, dlg.Target)));
            UpdateStatus();
        }

        // ── Number / Name → Build Based On.
        //
        // A token on a parameter the table has no column for adds that column, so the values the formula used are visible.
        private void SgBuild(bool number)
        {
            var targets = SgTargets();
            if (targets.Count == 0)
            {
                ShowErr("Check one or more sheets first.");
                return;
            }
            string field = number ? "Sheet Number" : "Sheet Name";
            if (SgFieldLocked(field))
                return;
            var dlg = new SgBuildDialog(number, _allParams.Select(p => p.Name).ToList(), _doc) { Owner = this };
            if (dlg.ShowDialog() != true)
                return;

            // Tokens of the form "P:<name>" refer to parameters; the two built-in fields already
            // have columns.
            var forColumns = dlg.Tokens
                .Where(t => t.StartsWith("P:"))
                .Select(t => t.Substring(2))
                .Where(n => n != "Sheet Number" && n != "Sheet Name" && !_visibleParams.Contains(n))
                .ToList();
            if (forColumns.Count > 0)
                SgSetVisibleParams(_visibleParams.Concat(forColumns).ToList());

            // The targets in the grid's current (filtered, sorted) order; each value is built from its position there.
            var list = new List<SgSheetRow>();
            // Only rows the filter shows are built; checked rows that are hidden are skipped,
            // unlike in SgRename.
            foreach (var o in _sheetCVS.View)
            {
                if (o is SgSheetRow r && targets.Contains(r))
                    list.Add(r);
            }
            var built = new List<string>();
            // All values are built before any are written, so a formula that reads the target
            // field sees the original values and not ones already changed in this pass.
            for (int i = 0; i < list.Count; i++)
                built.Add(dlg.Build(list[i], i));
            for (int i = 0; i < list.Count; i++)
                SgSetField(list[i], field, built[i]);
            UpdateStatus();
        }

        // ── Staging controls
        private void SgClearMods()
        {
            // Only Number and Name are restored; parameter edits, pending deletes and staged new
            // rows stay. SgClearStaging resets those.
            foreach (var r in _sheetRows.Where(x => !x.IsNew))
            {
                r.Number = r.OrigNumber;
                r.Name = r.OrigName;
            }
            UpdateStatus();
        }

        private void SgClearStaging()
        {
            // The check counts as staged any row that isn't Unchanged, plus every new row.
            if (!_sheetRows.Any(r => r.State != SgState.Unchanged || r.IsNew))
            {
                ShowInfo("There is nothing staged.");
                return;
            }
            foreach (var r in _sheetRows.Where(x => x.IsNew).ToList())
                _sheetRows.Remove(r);
            foreach (var r in _sheetRows)
            {
                r.PendingDelete = false;
                r.Number = r.OrigNumber;
                r.Name = r.OrigName;
                // OrigParams is the committed snapshot; fall back to blank for any column without one
                foreach (var p in r.Params.Keys.ToList())
                    r.SetParam(p, r.OrigParams.TryGetValue(p, out var o) ? o : "");
                r.AssignedViews.Clear();
                r.AssignedViews.AddRange(r.OrigSlots);   // the committed layout, including any blank slots
                // AssignedViews is refilled in place, so the row must raise the change itself for
                // bound views to refresh.
                r.NotifyViewsChanged();
            }
            UpdateStatus();
        }
    }
}
