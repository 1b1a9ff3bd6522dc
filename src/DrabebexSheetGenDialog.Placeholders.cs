/*
 * Manages the Placeholder Sheets grid. It handles the grid's right-click menus, which parameter
 * columns are shown, staging of new, duplicated and deleted rows, bulk rename and build of names
 * or numbers, undoing staged edits, and Excel export. All changes are held in memory: rows with
 * IsNew are added to or removed from _phRows, while existing rows are edited or flagged
 * PendingDelete. _phVisible is the single list of shown parameter names, and both the grid columns
 * and the export columns follow its order. Each staging action ends with UpdateStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using Microsoft.Win32;
using WpfControls = System.Windows.Controls;

namespace DRABEBEX
{
    /// <summary>
    /// The "Placeholder Sheets" tab of Sheet Creator: the collection tools operating on
    /// placeholder sheets.
    /// </summary>
    internal partial class DrabebexSheetGenDialog
    {
        // ==========================================================================
        #region View

        private void PhOnGridRightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // OriginalSource is the innermost element hit, so the code walks up the visual tree to
            // learn whether a column header or a data row was clicked.
            var d = e.OriginalSource as System.Windows.DependencyObject;
            var header = SgAncestor<WpfControls.Primitives.DataGridColumnHeader>(d);
            if (header != null)
            {
                e.Handled = true;
                PhShowParamMenu(header);
                return;
            }
            var dgRow = SgAncestor<WpfControls.DataGridRow>(d);
            if (dgRow == null) return;
            var row = dgRow.Item as SgSheetRow;
            if (row == null) return;
            e.Handled = true;
            // A right-click outside the current selection replaces the selection with that row
            // alone, while a right-click inside it keeps the whole selection; targets is computed
            // once here and captured by both menu actions.
            if (!_dgPh.SelectedItems.Contains(row))
            {
                _dgPh.SelectedItems.Clear();
                dgRow.IsSelected = true;
            }
            var targets = PhTargetsFor(row);
            var cm = SgNewMenu();
            SgMenuItem(cm, "Duplicate Placeholder Sheets", () => PhDuplicate(targets));
            SgMenuItem(cm, "Delete Placeholder Sheets", () => PhDelete(targets));
            cm.PlacementTarget = dgRow; cm.IsOpen = true;
        }

        private void PhShowParamMenu(System.Windows.FrameworkElement anchor)
        {
            var cm = SgNewMenu();
            // Caps the menu height so a project with many parameters does not produce a menu
            // taller than 480 pixels.
            cm.MaxHeight = 480;
            SgMenuItem(cm, "Parameters...", () => PhOpenParamsWindow());
            cm.Items.Add(new WpfControls.Separator());
            foreach (var pi in _phAllParams)
            {
                // info is captured by this item's Click handler, so each item adds or removes its
                // own parameter name.
                var info = pi;
                var mi = new WpfControls.MenuItem
                {
                    Header = info.Name,
                    IsCheckable = true,
                    IsChecked = _phVisible.Contains(info.Name),
                    StaysOpenOnClick = true,
                    Foreground = Util.Rgb(220, 220, 220)
                };
                // IsCheckable has already flipped IsChecked when Click fires. The handler works on
                // a copy of _phVisible and appends newly checked names at the end, so column order
                // follows the order in which parameters were checked.
                mi.Click += (s, e) =>
                {
                    var cur = _phVisible.ToList();
                    if (mi.IsChecked && !cur.Contains(info.Name)) cur.Add(info.Name);
                    if (!mi.IsChecked) cur.Remove(info.Name);
                    PhSetVisibleParams(cur);
                };
                cm.Items.Add(mi);
            }
            cm.PlacementTarget = anchor; cm.IsOpen = true;
        }

        private void PhOpenParamsWindow()
        {
            if (_phAllParams.Count == 0)
            {
                ShowErr("No placeholder sheet parameters were found in this project.");
                return;
            }
            // The dialog gets a copy of the visible list, so _phVisible only changes if the user
            // confirms with OK.
            var dlg = new SgParamsDialog(_phAllParams, _phVisible.ToList(), _doc, false) { Owner = this };
            if (dlg.ShowDialog() == true) PhSetVisibleParams(dlg.Selected);
        }

        /// <summary>
        /// Keeps only known parameter names and drops duplicates, keeping the first occurrence's
        /// position; for example ["A","X","A","B"] with X unknown becomes ["A","B"]. Every row then
        /// gets its parameters ensured before the columns are rebuilt and the filter is reapplied.
        /// </summary>
        private void PhSetVisibleParams(IEnumerable<string> names)
        {
            var keep = new List<string>();
            foreach (var n in names)
                if (_phAllParams.Any(p => p.Name == n) && !keep.Contains(n)) keep.Add(n);
            _phVisible.Clear(); _phVisible.AddRange(keep);
            foreach (var r in _phRows) PhEnsureParams(r);
            PhRebuildParamColumns();
            PhApplyFilter();
        }

        private void PhRebuildParamColumns()
        {
            if (_dgPh == null) return;
            // Only columns this method added earlier (tracked in _phParamCols) are removed, so the
            // fixed grid columns stay in place.
            foreach (var c in _phParamCols) _dgPh.Columns.Remove(c);
            _phParamCols.Clear();
            foreach (var pName in _phVisible)
            {
                var def = _phAllParams.FirstOrDefault(p => p.Name == pName);
                if (def == null) continue;
                // The path "[key]" binds through the row's indexer; read-only parameters bind one
                // way, and editable ones write back when the cell loses focus.
                var b = new System.Windows.Data.Binding("[" + def.Key + "]");
                if (def.ReadOnly) b.Mode = System.Windows.Data.BindingMode.OneWay;
                else { b.Mode = System.Windows.Data.BindingMode.TwoWay; b.UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus; }
                var col = new WpfControls.DataGridTextColumn
                {
                    Header = pName,
                    Binding = b,
                    IsReadOnly = def.ReadOnly,
                    Width = new WpfControls.DataGridLength(150),
                    CellStyle = DarkCell(),
                    EditingElementStyle = DarkEditBox()
                };
                _dgPh.Columns.Add(col); _phParamCols.Add(col);
            }
        }

        #endregion
        #region Rows

        private bool PhNumberTaken(string num)
        {
            // Case-insensitive check across Revit sheets, Sheet List rows and placeholder rows, so
            // "a-101" collides with "A-101"; a row's own current number also counts as taken.
            return SheetNumberExistsInRevit(num)
                || _sheetRows.Any(r => string.Equals(r.Number, num, StringComparison.OrdinalIgnoreCase))
                || _phRows.Any(r => string.Equals(r.Number, num, StringComparison.OrdinalIgnoreCase));
        }

        private string PhUniqueNumber(string wanted)
        {
            // Appends -2, -3, … until the number is free; for example, if "A101 Copy 001" is
            // taken, the next tries are "A101 Copy 001-2", then "A101 Copy 001-3".
            var candidate = wanted; int n = 2;
            while (PhNumberTaken(candidate)) candidate = wanted + "-" + (n++).ToString();
            return candidate;
        }

        /// <summary>
        /// IsNew true, Id/UniqueId empty; PhEnsureParams populates the parameters.
        /// </summary>
        private SgSheetRow PhNewRow(string number, string name)
        {
            var r = new SgSheetRow
            {
                Number = number,
                Name = name,
                IsNew = true,
                Id = ElementId.InvalidElementId,
                UniqueId = ""
            };
            PhEnsureParams(r);
            return r;
        }

        private void PhNewSheet()
        {
            string num;
            // _phSeq only increases, so numbers run XX-0001, XX-0002, … and skip any that are
            // taken; D4 pads to four digits, and values past 9999 simply grow to five.
            do { num = "XX-" + (++_phSeq).ToString("D4"); } while (PhNumberTaken(num));
            var row = PhNewRow(num, "Unnamed");
            _phRows.Add(row);
            if (_dgPh != null) _dgPh.ScrollIntoView(row);
            UpdateStatus();
        }

        private void PhDuplicate(List<SgSheetRow> rows)
        {
            // Rows flagged for deletion are left out of copying.
            rows = rows.Where(r => !r.PendingDelete).ToList();
            if (rows.Count == 0) { ShowErr("Check one or more placeholder sheets to duplicate."); return; }
            var dlg = new SgPhCopiesDialog { Owner = this };
            if (dlg.ShowDialog() != true) return;
            SgSheetRow last = null;
            foreach (var src in rows)
                for (int i = 1; i <= dlg.Count; i++)
                {
                    var num = PhUniqueNumber(src.Number + " Copy " + i.ToString("D3"));
                    var c = PhNewRow(num, src.Name + " Copy" + (dlg.Count > 1 ? " " + i : ""));
                    // Source parameter values are written over whatever PhNewRow filled in.
                    foreach (var kv in src.Params) c.Params[kv.Key] = kv.Value;
                    _phRows.Add(c); last = c;
                }
            if (last != null && _dgPh != null) _dgPh.ScrollIntoView(last);
            UpdateStatus();
        }

        private void PhDelete(List<SgSheetRow> rows)
        {
            if (rows.Count == 0) { ShowErr("Check one or more placeholder sheets to delete."); return; }

            // A row already staged as a "From Placeholder Sheets" conversion in the Sheet List
            // is refused here.
            var staged = rows.Where(x => !x.IsNew &&
                _sheetRows.Any(s => s.IsNew && s.ReplacesPlaceholderId == x.Id)).ToList();
            if (staged.Count > 0)
            {
                ShowErr("These placeholder sheets are staged for conversion in the Sheet List "
                    + "(New Sheet > From Placeholder Sheets):\n"
                    + string.Join(", ", staged.Select(x => x.OrigNumber).Take(10))
                    + "\n\nClear that staging first, or just APPLY the Sheet List.");
                rows = rows.Except(staged).ToList();
                if (rows.Count == 0) return;
            }

            // New rows never existed in the model, so they are removed outright; existing rows are
            // only flagged, which PhClearStaging can undo.
            foreach (var x in rows.Where(x => x.IsNew).ToList()) _phRows.Remove(x);
            foreach (var x in rows.Where(x => !x.IsNew)) x.PendingDelete = true;
            UpdateStatus();
        }

        #endregion
        #region Mass tools

        private string PhGetField(SgSheetRow r, string field)
        {
            // "Sheet Number" and "Sheet Name" map to the row's own properties, any other field
            // reads from Params, and a missing parameter reads as an empty string.
            if (field == "Sheet Number") return r.Number;
            if (field == "Sheet Name") return r.Name;
            return r.Params.TryGetValue(field, out var v) ? v : "";
        }

        private void PhSetField(SgSheetRow r, string field, string value)
        {
            if (field == "Sheet Number") r.Number = value;
            else if (field == "Sheet Name") r.Name = value;
            else r.SetParam(field, value);
        }

        private bool PhFieldLocked(string field)
        {
            // Only the Sheet Name column has a lock check; when it is locked the user is told and
            // the caller stops.
            if (field == "Sheet Name" && _colPhName != null && _colPhName.IsReadOnly)
            {
                ShowErr("The Sheet Name column is locked. Click the padlock in its header to unlock it.");
                return true;
            }
            return false;
        }

        private void PhRename()
        {
            var rows = PhTargets().Where(r => !r.PendingDelete).ToList();
            if (rows.Count == 0) { ShowErr("Check one or more placeholder sheets to rename."); return; }
            // Offered fields are name and number, then the visible parameters that are writable,
            // in visible order.
            var fields = new List<string> { "Sheet Name", "Sheet Number" };
            foreach (var pName in _phVisible)
            {
                var def = _phAllParams.FirstOrDefault(p => p.Name == pName);
                if (def != null && !def.ReadOnly) fields.Add(pName);
            }
            var dlg = new SgRenameDialog(fields) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            if (PhFieldLocked(dlg.Target)) return;
            // Each row's current value for the chosen field is passed through the dialog's
            // transform and written back.
            foreach (var r in rows) PhSetField(r, dlg.Target, dlg.ApplyTo(PhGetField(r, dlg.Target)));
            UpdateStatus();
        }

        private void PhBuild(bool number)
        {
            var rows = PhTargets().Where(r => !r.PendingDelete).ToList();
            if (rows.Count == 0) { ShowErr("Check one or more placeholder sheets first."); return; }
            var field = number ? "Sheet Number" : "Sheet Name";
            if (PhFieldLocked(field)) return;
            var drabebexParams = _phAllParams.Select(p => p.Name).ToList();
            var dlg = new SgBuildDialog(number, drabebexParams, _doc) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // Tokens prefixed "P:" name parameters, e.g. "P:Discipline" becomes "Discipline". Any
            // such parameter not yet shown is appended to the visible list so its column appears.
            var refs = dlg.Tokens.Where(t => t.StartsWith("P:")).Select(t => t.Substring(2)).Where(n =>
                    n != "Sheet Number" && n != "Sheet Name" && !_phVisible.Contains(n)).ToList();
            if (refs.Count > 0) PhSetVisibleParams(_phVisible.Concat(refs).ToList());
            var screen = new System.Collections.Generic.List<SgSheetRow>();
            // Rows are taken in the grid view's current sorted and filtered order, so the index
            // passed to Build follows the on-screen order, and targets hidden by the filter are
            // skipped.
            foreach (var v in _phCVS.View) if (v is SgSheetRow r && rows.Contains(r)) screen.Add(r);
            var results = new List<string>();
            // All values are built before any is written, so no build reads a value already
            // changed in this pass.
            for (int i = 0; i < screen.Count; i++) results.Add(dlg.Build(screen[i], i));
            for (int i = 0; i < screen.Count; i++) PhSetField(screen[i], field, results[i]);
            UpdateStatus();
        }

        private void PhClearMods()
        {
            // Only number and name of existing rows are restored; parameters, new rows and delete
            // flags are left as they are, unlike PhClearStaging.
            foreach (var r in _phRows.Where(x => !x.IsNew))
            { r.Number = r.OrigNumber; r.Name = r.OrigName; }
            UpdateStatus();
        }

        #endregion
        #region Import/Export

        private void PhClearStaging()
        {
            // Nothing is staged when every row is Live and none is new.
            if (!_phRows.Any(r => r.State != SgRowState.Live || r.IsNew))
            { ShowInfo("There is nothing staged."); return; }
            foreach (var r in _phRows.Where(x => x.IsNew).ToList()) _phRows.Remove(r);
            foreach (var r in _phRows)
            {
                r.PendingDelete = false; r.Number = r.OrigNumber; r.Name = r.OrigName;
                // The keys are copied to a list first, so the loop runs over a fixed set while
                // values are written; a key absent from OrigParams is reset to an empty string.
                foreach (var k in r.Params.Keys.ToList())
                    r.SetParam(k, r.OrigParams.TryGetValue(k, out var v) ? v : "");
            }
            UpdateStatus();
        }

        private void PhExportExcel()
        {
            var rows = new List<SgSheetRow>();
            // Export follows the grid view, so it uses the current filter and sort, and rows
            // flagged for deletion are left out.
            foreach (var x in _phCVS.View)
                if (x is SgSheetRow r && !r.PendingDelete) rows.Add(r);
            if (rows.Count == 0) { ShowErr("There are no placeholder sheets to export."); return; }
            var dlg = new SaveFileDialog
            {
                Title = "Export placeholder sheets",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = "DRABEBEX_PlaceholderSheets_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".xlsx"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                using (var wb = new XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Placeholder Sheets");
                    // The layout is column A for Id, B for number, C for name, then one column per
                    // visible parameter in _phVisible order.
                    var cols = new List<string> { "Id", "Sheet Number", "Sheet Name" };
                    cols.AddRange(_phVisible);
                    for (int c = 0; c < cols.Count; c++)
                    {
                        var cell = ws.Cell(1, c + 1); SgPut(cell, cols[c]);
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0078D7");
                        cell.Style.Font.FontColor = XLColor.White;
                    }
                    int r = 2;
                    foreach (var x in rows)
                    {
                        // Existing rows carry their UniqueId, which the instructions sheet says is
                        // how rows are matched on import.
                        SgPut(ws.Cell(r, 1), x.IsNew ? "" : (x.UniqueId ?? "")); // empty Id = new placeholder
                        SgPut(ws.Cell(r, 2), x.Number);
                        SgPut(ws.Cell(r, 3), x.Name);
                        for (int k = 0; k < _phVisible.Count; k++)
                            SgPut(ws.Cell(r, 4 + k), x.Params.TryGetValue(_phVisible[k], out var v) ? v : "");
                        r++;
                    }
                    // Column widths are sized before column A is hidden; the Id data is still in
                    // the file.
                    ws.Columns().AdjustToContents(); ws.Column(1).Hide();
                    ws.SheetView.FreezeRows(1);

                    var info = wb.Worksheets.Add("Instructions");
                    var note = new[]
                    {
                        "DRABEBEX Sheet Creator - Placeholder Sheets", "",
                        "1. Edit Sheet Number, Sheet Name and the parameter columns of the existing rows.",
                        "2. Column A (hidden) holds the placeholder Id. Do not change it - it is how existing placeholders are matched.",
                        "3. To create a new placeholder sheet, add a row with an EMPTY Id.",
                        "4. Import the file back in Sheet Creator (Import/Export > Import), then click APPLY."
                    };
                    // Writes the instruction lines one per row in column A of a second worksheet.
                    for (int i = 0; i < note.Length; i++) info.Cell(i + 1, 1).Value = note[i];
                    info.Column(1).Width = 100;
                    wb.SaveAs(dlg.FileName);
                }
                // The count reported is the number of exported rows, not counting the header.
                ShowInfo("Exported " + rows.Count + " placeholder sheet(s) to:\n" + dlg.FileName);
            }
            catch (Exception ex) { ShowErr("Excel export error:\n" + ex.Message); }
        }

        #endregion
    }
}
