/*
 * Holds the revision Excel round trip and the list, tab and widget helpers of the sheet creator
 * window. Export writes the rows visible in the revision view to a workbook via ClosedXML. Import
 * reads that workbook back, matches rows to sheets by UniqueId or number, and stages revision Ids
 * on the matching SgRevisionRow objects; the model write waits for APPLY. The filter methods
 * install predicates on the collection views that RefreshAll binds to the grids. The view filter
 * reads shared state such as _vsSets and _rvActiveSets, and the sheet-number lookup reads the
 * lazily built _sgRevitNums cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Excel = ClosedXML.Excel;
using System.Windows.Media;
using System.Windows.Documents;

namespace DRABEBEX
{
    internal partial class DrabebexSheetGenDialog : Window
    {
        // --- EXPORT REVISIONS (SEQN model: Revisions = sequence numbers) ---
        private void RvExportExcel()
        {
            // Iterating the collection view rather than the full row list exports only the rows
            // that pass the current revision filter, in the order the view shows them.
            var rowsOut = new List<SgRevisionRow>();
            foreach (object item in _revCVS.View)
                if (item is SgRevisionRow r) rowsOut.Add(r);

            // The check runs before the save dialog opens, so an empty filtered list never asks
            // for a file.
            if (rowsOut.Count == 0) { ShowErr("There are no sheets to export."); return; }

            // The default name carries the date and time to the minute, so exports made in
            // different minutes get different names.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title           = "Export revision list",
                Filter          = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt      = ".xlsx",
                FileName        = "DRABEBEX_RevisionList_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".xlsx",
            };
            // ShowDialog returns a nullable bool, and both cancel (false) and a closed dialog
            // (null) leave the method here.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // The workbook is disposed by the using block even when SaveAs throws, and the
                // catch below reports the exception text.
                using (var wb = new Excel.XLWorkbook())
                {
                    // --- Sheet 1: Revision List ---
                    var ws = wb.Worksheets.Add("Revision List");
                    // RvImportExcel finds its columns by these header texts ("Id", "Sheet Number",
                    // "Revisions"), so renaming a header here stops import from finding that
                    // column.
                    string[] headers = { "Id", "Sheet Number", "Sheet Name", "Revisions", "Current Revision" };
                    for (int i = 0; i < headers.Length; i++)
                    {
                        var h = ws.Cell(1, i + 1);
                        SgPut(h, headers[i]);
                        h.Style.Font.Bold = true;
                        h.Style.Fill.BackgroundColor = Excel.XLColor.FromHtml("#0078D7");
                    }

                    // Row 1 holds the headers, so data starts at row 2.
                    int row = 2;
                    foreach (var r in rowsOut)
                    {
                        // Id = UniqueId of the sheet (hidden column A). It is how sheets are matched.
                        SgPut(ws.Cell(row, 1), r.UniqueId ?? "");
                        SgPut(ws.Cell(row, 2), r.Number);
                        SgPut(ws.Cell(row, 3), r.Name);
                        // The cell lists the sequence numbers of the revisions from OnSheet(),
                        // joined by ", ", so sequences 1, 2 and 4 give "1, 2, 4"; import reads
                        // every digit run back out of this text.
                        SgPut(ws.Cell(row, 4), string.Join(", ",
                            r.OnSheet().Select(x => x.Seq.ToString())));
                        SgPut(ws.Cell(row, 5), r.CurNumber);
                        row++;
                    }
                    // Widths are fitted before column A is hidden, so the column keeps a usable
                    // width if a user unhides it.
                    ws.Columns().AdjustToContents();
                    // Hiding leaves the Id values in the file, and import still reads them because
                    // it locates columns by header, not by visibility.
                    ws.Column(1).Hide();              // the Id column is not for editing
                    ws.SheetView.FreezeRows(1);

                    // --- Sheet 2: Revisions catalog (read-only reference) ---
                    var cat = wb.Worksheets.Add("Revisions");
                    // Import never reads this catalog sheet. It picks "Revision List" or the first
                    // worksheet.
                    string[] ch = { "Sequence", "Revision Number", "Date", "Description", "Issued" };
                    for (int i = 0; i < ch.Length; i++)
                    {
                        var h = cat.Cell(1, i + 1);
                        SgPut(h, ch[i]);
                        h.Style.Font.Bold = true;
                        h.Style.Fill.BackgroundColor = Excel.XLColor.FromHtml("#0078D7");
                    }
                    int cr = 2;
                    // Sorting by Seq lists the catalog in ascending sequence order, matching the
                    // numbers used in the Revisions column.
                    foreach (var info in SgRevisionRow.Catalog.Values.OrderBy(x => x.Seq))
                    {
                        SgPut(cat.Cell(cr, 1), info.Seq.ToString());
                        SgPut(cat.Cell(cr, 2), info.Number);
                        SgPut(cat.Cell(cr, 3), info.Date);
                        SgPut(cat.Cell(cr, 4), info.Desc);
                        // Issued is written as the text Yes or No, not as a boolean cell.
                        SgPut(cat.Cell(cr, 5), info.Issued ? "Yes" : "No");
                        cr++;
                    }
                    cat.Columns().AdjustToContents();

                    // --- Sheet 3: Instructions ---
                    var ins = wb.Worksheets.Add("Instructions");
                    string[] lines =
                    {
                        "DRABEBEX Sheet Creator - Revision List",
                        "",
                        "1. The 'Revisions' column holds the SEQUENCE numbers of the revisions on the sheet, separated by commas (e.g. 1, 2, 4).",
                        "   The sheet 'Revisions' lists every project revision with its sequence number.",
                        "2. Edit the list to add or remove revisions of a sheet. Revisions that come from a revision cloud are kept automatically.",
                        "3. Column A (hidden) holds the sheet Id. Do not change it - it is how the sheets are matched.",
                        "4. Import the file back in Sheet Creator (Import/Export > Import), then click APPLY.",
                    };
                    // Each string goes to column A starting at row 1. An empty string leaves a
                    // blank spacer row.
                    for (int r = 0; r < lines.Length; r++) ins.Cell(r + 1, 1).Value = lines[r];
                    ins.Column(1).Width = 110;

                    // A failure while saving, for example a file held open elsewhere, surfaces as
                    // an exception and goes to the catch below.
                    wb.SaveAs(dlg.FileName);
                }
                // The count is the number of exported rows, which is the filtered count, not the
                // total number of sheets.
                ShowInfo("Exported " + rowsOut.Count + " sheet(s) to:\n" + dlg.FileName);
            }
            catch (Exception ex) { ShowErr("Excel export error:\n" + ex.Message); }
        }

        // --- IMPORT REVISIONS (SEQN model) ---
        // Reads the exported Excel and only marks the sheets whose Revisions list
        // has changed. Revisions are looked up in the catalog by sequence number.
        private void RvImportExcel()
        {
            // The dialog only picks the path. The workbook is opened inside the try so that bad or
            // locked files are reported instead of thrown.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title  = "Import revision list",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            };
            if (dlg.ShowDialog() != true) return;

            // updated counts only sheets whose staged revision set actually changed, not every row
            // read.
            int        updated = 0;
            var        errors  = new StringBuilder();
            // summary is built after the try block, so it is only composed when the import
            // completes without an exception.
            string summary;

            try
            {
                using (var wb = new Excel.XLWorkbook(dlg.FileName))
                {
                    Excel.IXLWorksheet ws = null;
                    // The "Revision List" sheet is preferred. If it is missing, the first
                    // worksheet is used, so a file whose sheet was renamed still imports as long
                    // as that sheet comes first.
                    foreach (var w in wb.Worksheets)
                        if (w.Name == "Revision List") { ws = w; break; }
                    if (ws == null) ws = wb.Worksheet(1);

                    // RangeUsed yields null when the worksheet has no content, which is treated as
                    // an empty file.
                    var used = ws.RangeUsed();
                    if (used == null) { ShowErr("The Excel file is empty."); return; }

                    // The used range sets the loop bounds: data rows run up to its last row and
                    // headers are read up to its last column.
                    int rowCount = used.LastRow().RowNumber();
                    int colCount = used.LastColumn().ColumnNumber();

                    // Find the columns by header name in row 1.
                    var col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // Headers are trimmed and compared case-insensitively, and the first column
                    // with a given header wins when a header repeats.
                    for (int c = 1; c <= colCount; c++)
                    {
                        string h = ws.Cell(1, c).GetString().Trim();
                        if (h.Length > 0 && !col.ContainsKey(h)) col[h] = c;
                    }
                    // Revisions is required, and a sheet must be identifiable by at least one of
                    // Id or Sheet Number.
                    if (!col.ContainsKey("Revisions")) { ShowErr("The file needs the column 'Revisions' (row 1)."); return; }
                    if (!col.ContainsKey("Sheet Number") && !col.ContainsKey("Id"))
                    { ShowErr("The file needs the column 'Sheet Number' (row 1)."); return; }

                    // Catalog by sequence number for the lookup.
                    var bySeq = new Dictionary<int, SgRevInfo>();
                    // If two catalog entries share a sequence number, the first one enumerated is
                    // the one used.
                    foreach (var info in SgRevisionRow.Catalog.Values)
                        if (!bySeq.ContainsKey(info.Seq)) bySeq[info.Seq] = info;

                    // Lookup of the sheets by UniqueId and by Number.
                    var byUid = new Dictionary<string, SgRevisionRow>();
                    var byNum = new Dictionary<string, SgRevisionRow>(StringComparer.OrdinalIgnoreCase);
                    // Null UniqueIds and Numbers are keyed as "", and the first row wins on
                    // duplicate keys, so later duplicates can never be matched.
                    foreach (var r in _revRows)
                    {
                        if (!byUid.ContainsKey(r.UniqueId ?? "")) byUid[r.UniqueId ?? ""] = r;
                        if (!byNum.ContainsKey(r.Number ?? "")) byNum[r.Number ?? ""] = r;
                    }

                    // Rows whose Id and Sheet Number cells are both blank are skipped silently
                    // rather than reported.
                    for (int r = 2; r <= rowCount; r++)
                    {
                        string uid  = col.ContainsKey("Id")           ? ws.Cell(r, col["Id"]).GetString().Trim() : "";
                        string num  = col.ContainsKey("Sheet Number") ? ws.Cell(r, col["Sheet Number"]).GetString().Trim() : "";
                        if (uid.Length == 0 && num.Length == 0) continue;

                        SgRevisionRow row = null;
                        // The Id match is tried first and the number is the fallback: a row with a
                        // blank or unknown Id but number "A101" still matches sheet A101.
                        if (uid.Length > 0) byUid.TryGetValue(uid, out row);
                        if (row == null && num.Length > 0) byNum.TryGetValue(num, out row);
                        // An unmatched row is recorded in errors and skipped. The rest of the file
                        // continues to import.
                        if (row == null) { errors.AppendLine("Row " + r + ": sheet '" + num + "' was not found."); continue; }

                        // Parse the sequence list: "1, 2, 5" -> Ids of those revisions.
                        string cell = ws.Cell(r, col["Revisions"]).GetString();
                        var ids = new HashSet<ElementId>();
                        // Every run of digits counts as a sequence number, so the separator does
                        // not matter. "1;2 / 5" and "R1, R2, R5" both give 1, 2, 5. Numbers that
                        // are not in the catalog, or that do not fit an int, are reported per row.
                        foreach (System.Text.RegularExpressions.Match m in
                                 System.Text.RegularExpressions.Regex.Matches(cell, @"\d+"))
                        {
                            if (int.TryParse(m.Value, out int seq) && bySeq.TryGetValue(seq, out var info))
                            {
                                // Cloud revisions are not staged: they are kept implicitly.
                                if (!row.CloudOnly.Contains(info.Id)) ids.Add(info.Id);
                            }
                            else errors.AppendLine("Row " + r + ": revision " + m.Value + " does not exist in the project.");
                        }

                        // SetEquals ignores order and duplicates, so a reordered list does not
                        // mark the sheet. An empty cell gives an empty set, which clears the
                        // sheet's staged extra revisions if it had any.
                        if (!ids.SetEquals(row.StagedAdditional))
                        {
                            row.StagedAdditional = ids;
                            // Notify is called only on rows whose staged set was replaced, and
                            // only those rows count toward updated.
                            row.Notify();
                            updated++;
                        }
                    }
                }
            }
            catch (Exception ex) { ShowErr("Excel import error:\n" + ex.Message); return; }

            // The status bar is refreshed once, after all rows are processed.
            UpdateStatus();
            // The summary contains "Click APPLY", which makes ShowInfo show it as Info rather than
            // Success.
            summary = "Imported. Sheets changed: " + updated + "\n\nClick APPLY to write the revisions to the model.";
            if (errors.Length > 0)
            {
                // Only the first ten error lines are shown. AppendLine ends lines with
                // Environment.NewLine, so splitting on '\n' leaves a trailing '\r' that is trimmed
                // below.
                var first = errors.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Take(10);
                summary += "\n\n" + string.Join("\n", first.Select(x => x.TrimEnd('\r')));
            }
            ShowInfo(summary);
        }

        // --- REVISION FILTER (SEQN model) ---
        private void ApplyRevFilter()
        {
            // The method does nothing until the revision collection view exists.
            if (_revCVS == null || _revCVS.View == null) return;
            // A missing search box or null text gives an empty search, which disables text
            // matching.
            string search = (_txRevSearch != null ? (_txRevSearch.Text ?? "") : "").Trim().ToLowerInvariant();

            // Sheets that, given the chosen VIEW sets, MUST appear.
            var allowed = new HashSet<string>();
            // allowed is the union of sheet UniqueIds across all active view sets, and set names
            // missing from _vsSets add nothing.
            if (_rvActiveSets.Count > 0)
                foreach (var setName in _rvActiveSets)
                    if (_vsSets.TryGetValue(setName, out var uids))
                        foreach (var uid in uids) allowed.Add(uid);
            // When sets are active but none is found in _vsSets, allowed is empty and every row is
            // hidden.
            bool useSets = _rvActiveSets.Count > 0;

            // The predicate captures search and allowed at this moment, so the method must run
            // again whenever the text or the active sets change. Assigning Filter replaces any
            // earlier predicate and refreshes the view.
            _revCVS.View.Filter = delegate (object obj)
            {
                var row = obj as SgRevisionRow;
                if (row == null) return false;
                if (useSets && !allowed.Contains(row.UniqueId ?? "")) return false;
                // A non-empty search passes a row if any of the four fields contains it as a
                // lowercase substring. With no search, every row that passed the set check is
                // shown.
                if (search.Length > 0)
                {
                    // Searches the number, name AND the revision text and current description.
                    if ((row.Number  ?? "").ToLowerInvariant().Contains(search)) return true;
                    if ((row.Name    ?? "").ToLowerInvariant().Contains(search)) return true;
                    if ((row.RevText ?? "").ToLowerInvariant().Contains(search)) return true;
                    if ((row.CurDesc ?? "").ToLowerInvariant().Contains(search)) return true;
                    return false;
                }
                return true;
            };
        }

        private void ApplySheetFilterLegacy()
        {
            // A missing box or null text leaves search empty, and a missing combo or no selection
            // means "ALL".
            string search = _txSheetSearch?.Text?.Trim().ToLowerInvariant() ?? "";
            string tb     = _cmbTBFilter?.SelectedItem as string ?? "ALL";

            _sheetCVS.View.Filter = delegate (object obj)
            {
                if (!(obj is SgSheetRow row)) return false;
                // The title block must match exactly unless "ALL" is selected. The search then has
                // to appear in the number or the name.
                if (tb != "ALL" && row.TitleBlock != tb) return false;
                if (!string.IsNullOrEmpty(search)
                    && !row.Number.ToLowerInvariant().Contains(search)
                    && !row.Name.ToLowerInvariant().Contains(search)) return false;
                return true;
            };
            // The status bar is updated after the sheet predicate is replaced.
            UpdateStatus();
        }

        private void ApplyViewFilterLegacy()
        {
            // Type and level both default to "ALL" when their combo is missing or has no
            // selection.
            string search = _txViewSearch?.Text?.Trim().ToLowerInvariant() ?? "";
            string type   = _cmbViewTypeFilter?.SelectedItem  as string ?? "ALL";
            string level  = _cmbViewLevelFilter?.SelectedItem as string ?? "ALL";

            // A row must pass the type filter and the level filter, and any search text must
            // appear in its name or type label.
            _viewCVS.View.Filter = delegate (object obj)
            {
                if (!(obj is SgViewRow row)) return false;
                if (type  != "ALL" && row.TypeLabel != type)  return false;
                if (level != "ALL" && row.Level     != level) return false;
                if (!string.IsNullOrEmpty(search)
                    && !row.Name.ToLowerInvariant().Contains(search)
                    && !row.TypeLabel.ToLowerInvariant().Contains(search)) return false;
                return true;
            };
        }

        // --- REFRESH (load everything and bind views) ---
        private void RefreshAll()
        {
            // LoadAll runs first so that the views bound below reflect freshly read data.
            LoadAll();
            if (_dgSheets != null) _dgSheets.ItemsSource = _sheetCVS.View;
            VlRebind();                                     // Views tab, new Revit data
            if (_dgRevs != null) _dgRevs.ItemsSource = _revCVS.View;
            // SgHookRows runs after the grids are bound, and the three filters are applied after
            // that so each view gets its predicate again.
            SgHookRows();
            ApplySheetFilter();
            ApplyViewFilter();
            ApplyRevFilter();
            // The status bar is updated last, so its counts use the reloaded rows.
            UpdateStatus();
        }

        // --- STATUS BAR ---
        private void UpdateStatusLegacy()
        {
            if (_lblStatus == null) return;
            // Modified means an existing sheet with at least one non-null assigned view, and
            // unmodified is the remainder. For 10 rows with 2 new and 3 modified, unmodified is 5.
            // Checked rows are counted independently of these categories.
            int total     = _sheetRows.Count;
            int newCount  = _sheetRows.Count(r => r.IsNew);
            int modCount  = _sheetRows.Count(r => !r.IsNew && r.AssignedViews.Any(v => v != null));
            int checkCount= _sheetRows.Count(r => r.IsChecked);
            _lblStatus.Text = $"Selected: {checkCount} of {total}" +
                              $"  |  Unmodified: {total - newCount - modCount}" +
                              $"  |  Modified: {modCount}" +
                              $"  |  To Create: {newCount}";
        }

        // --- SYNC TABS ---
        private void SyncTab()
        {
            // _activeTab values 0 to 3 pick one panel. Any other value collapses all four panels
            // and leaves every tab button inactive.
            _pnlSheetList.Visibility = _activeTab == 0 ? Visibility.Visible : Visibility.Collapsed;
            _pnlViewList.Visibility  = _activeTab == 1 ? Visibility.Visible : Visibility.Collapsed;
            _pnlRevList.Visibility   = _activeTab == 2 ? Visibility.Visible : Visibility.Collapsed;
            _pnlPhList.Visibility    = _activeTab == 3 ? Visibility.Visible : Visibility.Collapsed;
            SetTabActive(_btnTabSheet, _activeTab == 0);
            SetTabActive(_btnTabView,  _activeTab == 1);
            SetTabActive(_btnTabRev,   _activeTab == 2);
            SetTabActive(_btnTabPh,    _activeTab == 3);
            // Only the Views and Phases tabs have a show hook, and it runs after the panel becomes
            // visible.
            if (_activeTab == 1) VlOnShow();
            if (_activeTab == 3) PhOnShow();
            UpdateStatus();
        }

        // --- TAB BUTTON STYLE ---
        private void SetTabActive(Button btn, bool active)
        {
            // This styling must stay in step with MakeTabBtn, which sets the same three properties
            // when a tab button is created.
            btn.Background = active ? ACCENT : PANEL;
            btn.Foreground = active ? TEXT : SUB;
            btn.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }

        // --- SUGGEST NEXT NUMBER ---
        private bool SheetNumberExistsInRevit(string num)
        {
            // The set of Revit sheet numbers is collected from _doc on first use and reused while
            // non-null. Lookups ignore case, and null numbers are stored and queried as "".
            if (_sgRevitNums == null)
            {
                _sgRevitNums = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ViewSheet s in new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
                    _sgRevitNums.Add(s.SheetNumber ?? "");
            }
            return _sgRevitNums.Contains(num ?? "");
        }

        private string SuggestNextSheetNumber(string existing)
        {
            // The lazy prefix plus trailing digits split "A-009" into "A-" and "009".
            var m = System.Text.RegularExpressions.Regex.Match(existing, @"^(.*?)(\d+)$");
            // A number without trailing digits gets "-1" appended, and that result is not checked
            // against existing numbers.
            if (!m.Success) return existing + "-1";
            string prefix = m.Groups[1].Value;
            int    n      = int.Parse(m.Groups[2].Value);
            int    digits = m.Groups[2].Value.Length;
            // Up to 499 candidates are tried, keeping the digit width. From "A-009" the first
            // candidate is "A-010". A candidate is rejected if Revit already has it (ignoring
            // case) or a row in _sheetRows has it (exact match).
            for (int candidate = n + 1; candidate < n + 500; candidate++)
            {
                string num = prefix + candidate.ToString().PadLeft(digits, '0');
                if (!SheetNumberExistsInRevit(num) && !_sheetRows.Any(r => r.Number == num))
                    return num;
            }
            // "-copy" is appended only when every candidate in the range is taken.
            return existing + "-copy";
        }

        private static string SgFriendlyViewType(Autodesk.Revit.DB.ViewType vt)
        {
            // Listed view types get readable labels, and any other type falls back to its enum
            // name.
            switch (vt)
            {
                case Autodesk.Revit.DB.ViewType.FloorPlan:           return "Floor Plan";
                case Autodesk.Revit.DB.ViewType.CeilingPlan:         return "Reflected Ceiling Plan";
                case Autodesk.Revit.DB.ViewType.Elevation:           return "Elevation";
                case Autodesk.Revit.DB.ViewType.Section:             return "Section";
                case Autodesk.Revit.DB.ViewType.Detail:              return "Detail";
                case Autodesk.Revit.DB.ViewType.ThreeD:              return "3D View";
                case Autodesk.Revit.DB.ViewType.DraftingView:        return "Drafting View";
                case Autodesk.Revit.DB.ViewType.AreaPlan:            return "Area Plan";
                case Autodesk.Revit.DB.ViewType.EngineeringPlan:     return "Engineering Plan";
                case Autodesk.Revit.DB.ViewType.Schedule:            return "Schedule";
                case Autodesk.Revit.DB.ViewType.Legend:              return "Legend";
                default:                                             return vt.ToString();
            }
        }

        /// <summary>
        /// Sets the Grid.Row attached property on the element.
        /// </summary>
        private static void Set(UIElement el, int row)
        { System.Windows.Controls.Grid.SetRow(el, row); }

        /// <summary>
        /// Errors use the Error kind with a single Close button.
        /// </summary>
        private static void ShowErr(string msg)
        { DrabebexMsg.Ask("DRABEBEX – Sheet Creator", null, msg, DrabebexMsgKind.Error, new[] { "Close" }); }

        private static void ShowInfo(string msg)
        {
            // The message kind is chosen from the text: messages containing "nothing", "no
            // revisions" or "click apply" (in any case) show as Info, and all others show as
            // Success.
            string low = (msg ?? "").ToLowerInvariant();
            bool zero = low.Contains("nothing") || low.Contains("no revisions") || low.Contains("click apply");
            DrabebexMsg.Ask("DRABEBEX – Sheet Creator", null, msg, zero ? DrabebexMsgKind.Info : DrabebexMsgKind.Success, new[] { "Close" });
        }

        private static void ShowResult(string msg, int failed)
        {
            // Any failure count above zero turns the result dialog into an error.
            DrabebexMsg.Ask("DRABEBEX – Sheet Creator", null, msg, failed > 0 ? DrabebexMsgKind.Error : DrabebexMsgKind.Success, new[] { "Close" });
        }

        private Button MakeTabBtn(string label, bool active)
        {
            // The initial look matches what SetTabActive applies, so the two must change together.
            return new Button
            {
                Content         = label,
                Height          = 28,
                Padding         = new Thickness(16, 0, 16, 0),
                Margin          = new Thickness(0, 4, 4, 0),
                Background      = active ? ACCENT : PANEL,
                Foreground      = active ? TEXT : SUB,
                BorderThickness = new Thickness(0),
                FontSize        = 11,
                FontWeight      = active ? FontWeights.SemiBold : FontWeights.Normal,
                Cursor          = System.Windows.Input.Cursors.Hand,
            };
        }

        private static Button MakeActionBtn(string label, SolidColorBrush bg)
        {
            // The dark template from SgUi replaces the default chrome, and a null FocusVisualStyle
            // removes WPF's dotted keyboard-focus rectangle.
            return new Button
            {
                Content         = label,
                Height          = 26,
                Padding         = new Thickness(10, 0, 10,    0),
                Margin          = new Thickness(0,  0,  0,   4),
                Background      = bg,
                Foreground      = Util.Rgb(220, 220, 220),
                BorderBrush     = Util.Rgb(60, 60, 60),
                BorderThickness = new Thickness(1),
                FontSize        = 10,
                FontWeight      = FontWeights.SemiBold,
                Cursor          = System.Windows.Input.Cursors.Hand,
                Template        = SgUi.DarkBtnTemplate(),
                FocusVisualStyle = null,
            };
        }

        private static TextBox MakeSearchBox(string placeholder)
        {
            // A dark single-line box whose text is centred vertically in its 26-pixel height.
            return new TextBox
            {
                Background          = Util.Rgb(50, 50, 50),
                Foreground          = Util.Rgb(220, 220, 220),
                CaretBrush          = Util.Rgb(220, 220, 220),
                BorderBrush         = Util.Rgb(60, 60, 60),
                BorderThickness     = new Thickness(1),
                FontSize            = 11,
                Height              = 26,
                Padding             = new Thickness(6, 0, 6, 0),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            };
        }

        private static ComboBox MakeDarkCombo(string[] items, double width)
        {
            var cmb = new ComboBox
            {
                Width = width,
                Height = 26,
                Background = Util.Rgb(50, 50, 50),
                Foreground = Util.Rgb(220, 220, 220),
                BorderBrush = Util.Rgb(60, 60, 60),
                BorderThickness = new Thickness(1),
                FontSize = 11,
            };
            // The merged resources and the item container style give both the closed combo and its
            // drop-down items the dark colours.
            cmb.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            cmb.ItemContainerStyle = Util.DarkComboItemStyle(Util.Rgb(50, 50, 50), Util.Rgb(220, 220, 220));
            foreach (var i in items) cmb.Items.Add(i);
            // The first item is preselected, so the filters that read SelectedItem see a value
            // without any user action.
            cmb.SelectedIndex = 0;
            return cmb;
        }

        private static StackPanel MakeFilterLabel(string label, UIElement control)
        {
            // A horizontal pair: a grey caption first, then the given control.
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 4, 0) };
            sp.Children.Add(new TextBlock
            {
                Text       = label,
                Foreground = Util.Rgb(140, 140, 140),
                FontSize   = 10,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin     = new Thickness(0, 0, 4, 0),
            });
            sp.Children.Add(control);
            return sp;
        }

        private static DataGrid BuildDarkGrid()
        {
            // Columns must be added by the caller because AutoGenerateColumns is off. Users can
            // edit cells but cannot add, delete or resize rows, and virtualization is enabled for
            // rows and columns.
            var dg = new DataGrid
            {
                Background                 = Util.Rgb(28,  28,  28),
                Foreground                 = Util.Rgb(220, 220, 220),
                RowBackground              = Util.Rgb(33,  33,  33),
                AlternatingRowBackground   = Util.Rgb(38,  38,  38),
                GridLinesVisibility        = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush   = Util.Rgb(50, 50, 50),
                BorderBrush                = Util.Rgb(60,  60,  60),
                BorderThickness            = new Thickness(1),
                ColumnHeaderHeight         = 28,
                RowHeight                  = 24,
                FontSize                   = 11,
                AutoGenerateColumns        = false,
                CanUserAddRows             = false,
                CanUserDeleteRows          = false,
                CanUserResizeRows          = false,
                IsReadOnly                 = false,
                EnableRowVirtualization    = true,
                EnableColumnVirtualization = true,
            };

            // The header style replaces the default column header look with dark bold text.
            var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, Util.Rgb(40, 40, 40)));
            headerStyle.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, Util.Rgb(180, 180, 180)));
            headerStyle.Setters.Add(new Setter(System.Windows.Controls.Control.FontSizeProperty,   10.0));
            headerStyle.Setters.Add(new Setter(System.Windows.Controls.Control.FontWeightProperty,  FontWeights.Bold));
            headerStyle.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty,     new Thickness(6, 0, 6, 0)));
            dg.ColumnHeaderStyle = headerStyle;

            var rowStyle = new Style(typeof(DataGridRow));
            // The trigger gives selected rows a blue background. Unselected rows keep the
            // alternating row colours.
            var sel = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            sel.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, Util.Rgb(0, 80, 160)));
            rowStyle.Triggers.Add(sel);
            dg.RowStyle = rowStyle;

            return dg;
        }
    }
}
