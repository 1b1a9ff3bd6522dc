/*
 * Imports placeholder sheet rows from an .xlsx workbook into the staged grid rows, and writes
 * staged placeholder changes into the Revit document. PhImportExcel reads row 1 as a header map,
 * adds matching parameter columns to _phVisible, then matches each data row to a model placeholder
 * by Id or to a staged new row by number, or stages a new row; the model is not touched. PhApply
 * checks all rows in _phRows that are not pending delete for empty, duplicate and clashing numbers
 * and confirms deletes. It then runs delete, edit and create transactions in that order inside one
 * transaction group. Afterwards it reloads the rows, which clears the staged flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace DRABEBEX
{
    internal partial class DrabebexSheetGenDialog : System.Windows.Window
    {
        // ---- theme brushes ----
        private static readonly SolidColorBrush BG = Util.Rgb(28, 28, 28);
        private static readonly SolidColorBrush PANEL = Util.Rgb(40, 40, 40);
        private static readonly SolidColorBrush CARD = Util.Rgb(38, 38, 38);
        private static readonly SolidColorBrush BORDER = Util.Rgb(60, 60, 60);
        private static readonly SolidColorBrush TEXT = Util.Rgb(220, 220, 220);
        private static readonly SolidColorBrush SUB = Util.Rgb(140, 140, 140);
        private static readonly SolidColorBrush ACCENT = Util.Rgb(0, 120, 215);
        private static readonly SolidColorBrush GREEN = Util.Rgb(0, 180, 80);
        private static readonly SolidColorBrush ORANGE = Util.Rgb(0, 120, 215);
        private static readonly SolidColorBrush RED = Util.Rgb(180, 40, 40);
        private static readonly Tuple<string, string, double>[] _rvColDefs = new[] {
            Tuple.Create("Current Revision", "CurNumber", 110.0),
            Tuple.Create("Current Revision Date", "CurDate", 130.0),
            Tuple.Create("Current Revision Description", "CurDesc", 220.0),
            Tuple.Create("Current Revision Issued By", "CurIssuedBy", 150.0),
            Tuple.Create("Current Revision Issued To", "CurIssuedTo", 150.0),
            Tuple.Create("Show", "CurShow", 110.0),
        };

        private static readonly SolidColorBrush SgOrange = Util.Rgb(0, 120, 215);
        private static readonly SolidColorBrush SgInk = Util.Rgb(255, 255, 255);

        /// <summary>
        /// Case-insensitive match for a "Views" header with an optional bracketed number,
        /// whitespace allowed between them; "views (3)" captures "3" in group 1, while plain
        /// "Views" leaves group 1 unmatched.
        /// </summary>
        private static readonly Regex VlViewColRx = new Regex(@"^Views\s*(?:\((\d+)\))?$", RegexOptions.IgnoreCase);

        // ====================== PLACEHOLDER SHEETS ======================

        /// <summary>
        /// Import the 'Placeholder Sheets' tab (or the first sheet) of the template workbook:
        /// match placeholders by Id, create new ones for unknown sheet numbers, and show any
        /// workbook column that matches a known parameter. Changes are staged, then
        /// applied with the normal APPLY button.
        /// </summary>
        private void PhImportExcel()
        {
            var dlg = new OpenFileDialog { Title = "Import placeholder sheets", Filter = "Excel Workbook (*.xlsx)|*.xlsx" };
            // A cancelled or closed dialog returns before any counters or rows are touched.
            if (dlg.ShowDialog() != true) return;
            int upd = 0, newc = 0;
            var problems = new System.Text.StringBuilder();
            try
            {
                using (var wb = new XLWorkbook(dlg.FileName))
                {
                    IXLWorksheet ws = null;
                    // The tab name is compared exactly and case-sensitively; if no tab matches,
                    // the first worksheet is used.
                    foreach (var wsi in wb.Worksheets) if (wsi.Name == "Placeholder Sheets") { ws = wsi; break; }
                    if (ws == null) ws = wb.Worksheet(1);
                    var used = ws.RangeUsed();
                    // RangeUsed returns null when the sheet has no used cells, so this is the
                    // empty-workbook guard.
                    if (used == null) { ShowErr("The Excel file is empty."); return; }
                    int maxRow = used.LastRow().RowNumber();
                    int maxCol = used.LastColumn().ColumnNumber();
                    // Header lookup is case-insensitive, so "sheet number" matches "Sheet Number".
                    var colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (int c = 1; c <= maxCol; c++)
                    {
                        var h = ws.Cell(1, c).GetString().Trim();
                        // Headers are trimmed and blanks skipped; for duplicate headers the first
                        // (leftmost) column wins.
                        if (h.Length > 0 && !colMap.ContainsKey(h)) colMap[h] = c;
                    }
                    if (!colMap.ContainsKey("Sheet Number") || !colMap.ContainsKey("Sheet Name"))
                    { ShowErr("The file needs the columns 'Sheet Number' and 'Sheet Name' (row 1)."); return; }
                    var newParams = new List<string>();
                    foreach (var kv in colMap)
                    {
                        // Reserved columns are read directly below and are never treated as
                        // parameters.
                        if (kv.Key == "Id" || kv.Key == "Template" || kv.Key == "Sheet Number" || kv.Key == "Sheet Name") continue;
                        var pm = _phAllParams.FirstOrDefault(p => string.Equals(p.Name, kv.Key, StringComparison.OrdinalIgnoreCase));
                        // The canonical casing from _phAllParams is stored, so later lookups by
                        // exact name on _phVisible and colMap keys still line up.
                        if (pm != null && !newParams.Contains(pm.Name)) newParams.Add(pm.Name);
                    }
                    var addNew = newParams.Where(n => !_phVisible.Contains(n)).ToList();
                    // This must happen before the row loop, because every row loop writes only
                    // parameters listed in _phVisible.
                    if (addNew.Count > 0) PhSetVisibleParams(_phVisible.Concat(addNew).ToList());

                    var byId = new Dictionary<string, SgSheetRow>();
                    // Only model-backed rows can be matched by Id; if two rows share a UniqueId,
                    // the later one overwrites the earlier.
                    foreach (var r in _phRows) if (!r.IsNew && !string.IsNullOrEmpty(r.UniqueId)) byId[r.UniqueId] = r;

                    int idCol = colMap.ContainsKey("Id") ? colMap["Id"] : -1;
                    int numCol = colMap["Sheet Number"], nameCol = colMap["Sheet Name"];
                    // Row 1 holds the headers, so data starts at row 2 and runs to the last used
                    // row.
                    for (int r = 2; r <= maxRow; r++)
                    {
                        var uid = idCol > 0 ? ws.Cell(r, idCol).GetString().Trim() : "";
                        var num = ws.Cell(r, numCol).GetString().Trim();
                        // The name is not trimmed, unlike the Id and number, so leading or
                        // trailing spaces in a name are kept.
                        var name = ws.Cell(r, nameCol).GetString();
                        // Fully blank rows are skipped silently and count neither as updates nor
                        // as problems.
                        if (uid.Length == 0 && num.Length == 0 && name.Length == 0) continue;

                        SgSheetRow existing;
                        if (uid.Length > 0 && byId.TryGetValue(uid, out existing))
                        {
                            // A blank number or name cell leaves the current value unchanged.
                            if (num.Length > 0) existing.Number = num;
                            if (name.Length > 0 && (_colPhName == null || !_colPhName.IsReadOnly)) existing.Name = name;
                            foreach (var pn in _phVisible)
                            {
                                if (_phAllParams.First(p => p.Name == pn).ReadOnly) continue;
                                // Unlike number and name, a blank parameter cell is still written,
                                // which clears that value; columns for read-only parameters are
                                // skipped.
                                if (colMap.ContainsKey(pn)) existing.SetParam(pn, ws.Cell(r, colMap[pn]).GetString());
                            }
                            upd++;
                        }
                        else
                        {
                            // unknown Id: match a staged new placeholder by number, else create one
                            if (uid.Length == 0 && num.Length > 0)
                            {
                                // A number match against staged new rows makes re-importing the
                                // same file update those rows instead of staging duplicates.
                                var match = _phRows.FirstOrDefault(x => x.IsNew
                                    && string.Equals(x.Number, num, StringComparison.OrdinalIgnoreCase));
                                if (match != null)
                                {
                                    if (name.Length > 0 && (_colPhName == null || !_colPhName.IsReadOnly)) match.Name = name;
                                    foreach (var pn in _phVisible)
                                    {
                                        if (_phAllParams.First(p => p.Name == pn).ReadOnly) continue;
                                        if (colMap.ContainsKey(pn)) match.SetParam(pn, ws.Cell(r, colMap[pn]).GetString());
                                    }
                                    upd++;
                                    continue;
                                }
                            }
                            // A row whose Id is not found in byId is reported as a problem rather
                            // than created, so Ids from another project never become new sheets.
                            if (uid.Length == 0)
                            {
                                if (num.Length == 0)
                                    do { num = "XX-" + (++_phSeq).ToString("D4"); } while (PhNumberTaken(num));
                                var row = PhNewRow(num, name.Length == 0 ? "Unnamed" : name);
                                foreach (var pn in _phVisible)
                                {
                                    if (_phAllParams.First(p => p.Name == pn).ReadOnly) continue;
                                    // New rows fill Params directly instead of going through
                                    // SetParam.
                                    if (colMap.ContainsKey(pn)) row.Params[pn] = ws.Cell(r, colMap[pn]).GetString();
                                }
                                _phRows.Add(row);
                                newc++;
                            }
                            else problems.AppendLine("Row " + r + ": placeholder Id not found in this project - skipped.");
                        }
                    }
                }
            }
            catch (Exception ex) { ShowErr("Excel import error:\n" + ex.Message); return; }
            // Runs only after the workbook is disposed; on an exception the method returns before
            // this refresh.
            PhApplyFilter(); UpdateStatus();
            var msg = "Imported: " + upd + " placeholder(s) updated, " + newc + " new placeholder(s) staged.\nClick APPLY to write the changes to the model.";
            if (problems.Length > 0) msg += "\n\n" + problems.ToString();
            ShowInfo(msg);
        }

        /// <summary>Apply staged edits for placeholder sheets only.</summary>
        private void PhApply()
        {
            // New rows marked for deletion fall into none of the three lists, and clean existing
            // rows are left out of the edit list.
            var newRows = _phRows.Where(r => r.IsNew && !r.PendingDelete).ToList();
            var deleted = _phRows.Where(r => !r.IsNew && r.PendingDelete).ToList();
            var existing = _phRows.Where(r => !r.IsNew && !r.PendingDelete && r.IsDirty).ToList();
            // Rows marked new and also pending delete are simply discarded, because deletion is only
            // taken for existing sheets.
            if (newRows.Count == 0 && existing.Count == 0 && deleted.Count == 0) { ShowErr("Nothing to apply."); return; }

            // All checks below cover every row that will remain, including unchanged ones, so an
            // older conflict also blocks the apply.
            var effective = _phRows.Where(r => !r.PendingDelete).ToList();
            if (effective.Any(r => string.IsNullOrWhiteSpace(r.Number)))
            { ShowErr("Some placeholder sheets have an empty Sheet Number."); return; }
            // Numbers are grouped trimmed and case-insensitively, so "A101" and "a101 " count as
            // duplicates; at most 15 are listed.
            var dupNums = effective.GroupBy(r => r.Number.Trim(), StringComparer.OrdinalIgnoreCase)
                                   .Where(gp => gp.Count() > 1).Select(gp => gp.Key).ToList();
            if (dupNums.Count > 0)
            { ShowErr("Duplicate sheet numbers:\n" + string.Join(", ", dupNums.Take(15))); return; }
            var realNums = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ViewSheet v in new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)))
                if (!v.IsPlaceholder) realNums.Add(v.SheetNumber);
            // A row clashes only if it is new or its trimmed number differs from OrigNumber; that
            // comparison is ordinal and case-sensitive.
            var clash = effective.Where(r => (r.IsNew || r.Number.Trim() != r.OrigNumber) && realNums.Contains(r.Number.Trim()))
                                 .Select(r => r.Number.Trim()).Distinct().ToList();
            if (clash.Count > 0)
            { ShowErr("These numbers are already used by sheets in the project:\n" + string.Join(", ", clash.Take(15))); return; }
            if (deleted.Count > 0)
            {
                var ask = deleted.Count == 1
                    ? "Delete placeholder sheet '" + deleted[0].OrigNumber + " - " + deleted[0].OrigName + "'?\n\nCannot be undone."
                    : "Delete " + deleted.Count + " placeholder sheets?\n\nCannot be undone.";
                // Any answer other than Yes aborts before any transaction starts.
                if (DrabebexMsg.Box(ask, "Confirm Delete", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
            }

            int cCreated = 0, cUpdated = 0, cErr = 0, cDel = 0;
            var problems = new System.Text.StringBuilder();
            // Math.Max keeps the divisor at least 1; progress is integer, so 3 of 7 done gives 42.
            int total = Math.Max(1, newRows.Count + existing.Count + deleted.Count), done = 0;
            SgProgress(0);
            try
            {
                // The group is assimilated at the end, so the three transactions become one undo
                // step.
                using (var tg = new TransactionGroup(_doc, "DRABEBEX - Sheet Creator Apply (placeholders)"))
                {
                    tg.Start();
                    // Deletes run first so their sheet numbers are free for the edits and
                    // creations that follow.
                    if (deleted.Count > 0)
                    {
                        using (var tx = new Transaction(_doc, "DRABEBEX - Sheet Creator: delete placeholders"))
                        {
                            tx.Start();
                            foreach (var s in deleted)
                            {
                                try { _doc.Delete(s.Id); cDel++; }
                                catch (Exception ex) { cErr++; problems.AppendLine(s.OrigNumber + ": " + ex.Message); }
                                done++; SgProgress(done * 100 / total);
                            }
                            tx.Commit();
                        }
                    }
                    if (existing.Count > 0)
                    {
                        using (var tx = new Transaction(_doc, "DRABEBEX - Sheet Creator: edit placeholders"))
                        {
                            tx.Start();
                            // Every renumbered sheet first gets a temporary unique number, so
                            // swaps such as A101 to A102 and A102 to A101 do not hit a number
                            // still held by another sheet in this batch.
                            foreach (var sp in existing.Where(x => x.Number.Trim() != x.OrigNumber))
                            {
                                var vs = _doc.GetElement(sp.Id) as ViewSheet; if (vs == null) continue;
                                // The first 12 hex digits of a fresh Guid make the temporary
                                // suffix; failures are ignored here and surface in the next loop.
                                try { vs.SheetNumber = "~DRABEBEX" + Guid.NewGuid().ToString("N").Substring(0, 12); } catch { }
                            }
                            foreach (var s in existing)
                            {
                                var vs = _doc.GetElement(s.Id) as ViewSheet;
                                // A missing element counts as a problem but adds no message to the
                                // report.
                                if (vs == null) { cErr++; done++; continue; }
                                try
                                {
                                    if (s.Number.Trim() != s.OrigNumber) vs.SheetNumber = s.Number.Trim();
                                    if (s.Name != s.OrigName) vs.Name = s.Name;
                                    foreach (var kv in s.Params)
                                    {
                                        // A parameter with no original value is compared against
                                        // an empty string, and a null staged value counts as
                                        // empty, so only real changes are written.
                                        string baseV; if (!s.OrigParams.TryGetValue(kv.Key, out baseV)) baseV = "";
                                        if ((kv.Value ?? "") == baseV) continue;
                                        // A failed parameter is logged, but the row is still
                                        // counted as updated.
                                        if (!SgSetParam(vs.LookupParameter(kv.Key), kv.Value)) { cErr++; problems.AppendLine(s.OrigNumber + ": could not set '" + kv.Key + "'."); }
                                    }
                                    cUpdated++;
                                }
                                catch (Exception ex) { cErr++; problems.AppendLine(s.OrigNumber + ": " + ex.Message); }
                                done++; SgProgress(done * 100 / total);
                            }
                            tx.Commit();
                        }
                    }
                    if (newRows.Count > 0)
                    {
                        using (var tx = new Transaction(_doc, "DRABEBEX - Sheet Creator: create placeholders"))
                        {
                            tx.Start();
                            foreach (var s in newRows)
                            {
                                try
                                {
                                    // Number and name are set right after creation; an empty name
                                    // keeps the default name given by the document.
                                    var vs = ViewSheet.CreatePlaceholder(_doc);
                                    vs.SheetNumber = s.Number.Trim();
                                    if (!string.IsNullOrEmpty(s.Name)) vs.Name = s.Name;
                                    foreach (var kv in s.Params)
                                        if (!string.IsNullOrEmpty(kv.Value) && !SgSetParam(vs.LookupParameter(kv.Key), kv.Value))
                                        { cErr++; problems.AppendLine(s.Number + ": could not set '" + kv.Key + "'."); }
                                    cCreated++;
                                }
                                catch (Exception ex) { cErr++; problems.AppendLine(s.Number + ": " + ex.Message); }
                                done++; SgProgress(done * 100 / total);
                            }
                            tx.Commit();
                        }
                    }
                    // The group is only assimilated when no exception escapes; on an exception the
                    // catch returns early, so the staged rows are not reloaded.
                    tg.Assimilate();
                }
            }
            catch (Exception ex) { SgProgress(0); ShowErr("Apply failed:\n" + ex.Message); return; }
            SgProgress(100);
            // rebuild tab collections so the staged flags don't linger
            PhLoad(); PhHookRows();
            // The grid is rebound to the rebuilt view because PhLoad replaced the row collection.
            if (_dgPh != null) _dgPh.ItemsSource = _phCVS.View;
            PhApplyFilter(); PhRefreshConversionList(); UpdateStatus();
            var msgP = "Placeholder sheets applied:\n" + cCreated + " created, " + cUpdated + " updated, " + cDel + " deleted.";
            if (cErr > 0) msgP += "\n\n" + cErr + " problem(s):\n" + problems.ToString();
            // Any problem at all switches the summary to the error dialog, even when most changes
            // succeeded.
            if (cErr > 0) ShowErr(msgP); else ShowInfo(msgP);
        }
    }
}
