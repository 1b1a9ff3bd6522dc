/*
 * Saves checked existing sheets into a Revit view/sheet set, sends the staged sheet list out to an
 * Excel workbook and reads it back, and runs the apply step with the window disabled. Export
 * writes the visible, not-pending-delete rows as text: a hidden UniqueId column, a Template column
 * giving the source sheet number of new rows, then Number, Name and the visible parameter columns.
 * Import finds columns by header name and updates staged existing rows matched by UniqueId, or
 * staged new rows matched by number, and stages any other rows as new ones. Import changes only
 * the staged rows until SgApplyCore runs, whereas saving a set writes to the document at once in
 * its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Autodesk.Revit.DB;
using Microsoft.Win32;

namespace DRABEBEX
{
    internal partial class DrabebexSheetGenDialog
    {
        // ---------------- save V-S sets ----------------
        private void SgSaveSet(string existingName)
        {
            // New rows and rows marked for deletion are left out, so only sheets already in the
            // model are inserted. The count of what remains is also the count reported in the
            // final message.
            List<SgSheetRow> checkedRows = SgTargets()
                .Where(r => !r.IsNew && !r.PendingDelete).ToList();
            if (checkedRows.Count == 0) { ShowErr("Check one or more existing sheets to put in the set."); return; }

            // A null existingName means creating a set under a prompted name. A non-null one means
            // adding to that set, which skips both the prompt and the duplicate check.
            string name = existingName;
            if (name == null)
            {
                name = Util.DrabebexInputBox("V/S Set name:", "New V/S Set", "");
                if (string.IsNullOrWhiteSpace(name)) return;
                name = name.Trim();
                // The name is trimmed before the duplicate check, so " A " and "A" collide.
                // Cancelling or entering only spaces returns without touching the model.
                if (_vsSets.ContainsKey(name)) { ShowErr("A V/S set named '" + name + "' already exists. Use \"Add to: " + name + "\"."); return; }
            }

            try
            {
                using (Transaction tx = new Transaction(_doc, "DRABEBEX - Sheet Creator: V/S set"))
                {
                    tx.Start();
                    // The ViewSet is built fresh in both branches and then assigned as a whole.
                    ViewSet vs = new ViewSet();
                    if (existingName == null)
                    {
                        foreach (SgSheetRow r in checkedRows)
                        {
                            ViewSheet sheet = _doc.GetElement(r.Id) as ViewSheet;
                            if (sheet != null) vs.Insert(sheet);
                        }
                        PrintManager pm = _doc.PrintManager;
                        // The range is set to Select before touching CurrentViewSheetSet, and
                        // Views is assigned before SaveAs, so the saved set holds the sheets just
                        // inserted.
                        pm.PrintRange = PrintRange.Select;
                        ViewSheetSetting vss = pm.ViewSheetSetting;
                        vss.CurrentViewSheetSet.Views = vs;
                        vss.SaveAs(name);
                    }
                    else
                    {
                        // The existing set is found by exact, case-sensitive name. If none
                        // matches, the throw lands in the catch below and the transaction is
                        // rolled back.
                        ViewSheetSet existing = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheetSet))
                            .Cast<ViewSheetSet>().FirstOrDefault(s => s.Name == existingName);
                        if (existing == null) throw new InvalidOperationException("The V/S set was not found.");
                        // The current members are copied in first, so assigning Views afterwards
                        // adds the checked sheets without dropping the old ones.
                        foreach (View v in existing.Views) vs.Insert(v);
                        foreach (SgSheetRow r in checkedRows)
                        {
                            ViewSheet sheet = _doc.GetElement(r.Id) as ViewSheet;
                            if (sheet != null) vs.Insert(sheet);
                        }
                        existing.Views = vs;
                    }
                    // If anything above throws, the transaction is disposed uncommitted. The catch
                    // then shows the message and returns before the set list is reloaded.
                    tx.Commit();
                }
            }
            catch (Exception ex) { ShowErr("Could not save the V/S set:\n" + ex.Message); return; }

            // The sets are reloaded so the new or extended set shows up in _vsSets. The reported
            // count is checkedRows, even if some ids did not resolve to a sheet.
            SgLoadSets();
            ShowInfo("V/S set '" + name + "' saved with " + checkedRows.Count.ToString() + " sheet(s).");
        }

        // ---------------- Excel export / import ----------------
        private static void SgPut(IXLCell c, string s)
        {
            c.Style.NumberFormat.Format = "@";   // text format - never reinterpret reference codes
            // Null becomes an empty string, so every written cell holds a text value.
            c.SetValue(s ?? "");
        }

        private void SgExportExcel()
        {
            var rows = new List<SgSheetRow>();
            // Rows are read through the collection view, so the export follows the grid's current
            // filter and sort order.
            foreach (object o in _sheetCVS.View)
            {
                SgSheetRow r = o as SgSheetRow;
                if (r != null && !r.PendingDelete) rows.Add(r);
            }
            if (rows.Count == 0) { ShowErr("There are no sheets to export."); return; }

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Title = "Export sheet list";
            dlg.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
            dlg.DefaultExt = ".xlsx";
            dlg.FileName = "DRABEBEX_SheetList_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".xlsx";
            // ShowDialog returns a nullable bool; anything but true (cancel or closed) ends the
            // export.
            if (dlg.ShowDialog() != true) return;

            try
            {
                using (XLWorkbook wb = new XLWorkbook())
                {
                    IXLWorksheet ws = wb.Worksheets.Add("Sheet List");
                    // header
                    List<string> headers = new List<string> { "Id", "Template", "Sheet Number", "Sheet Name" };
                    // The column order is fixed: Id, Template, Sheet Number and Sheet Name in
                    // columns 1–4, then the visible parameters from column 5. This matches the 5 +
                    // i cells written below.
                    headers.AddRange(_visibleParams);
                    for (int i = 0; i < headers.Count; i++)
                    {
                        IXLCell h = ws.Cell(1, i + 1);
                        SgPut(h, headers[i]);
                        h.Style.Font.Bold = true;
                        h.Style.Fill.BackgroundColor = XLColor.FromHtml("#0078D7");
                        h.Style.Font.FontColor = XLColor.White;
                    }
                    int rr = 2;
                    foreach (SgSheetRow r in rows)
                    {
                        // New rows get an empty Id, which import reads as "stage a new sheet"
                        // rather than "update".
                        SgPut(ws.Cell(rr, 1), r.IsNew ? "" : (r.UniqueId ?? ""));
                        string tplNum = "";
                        // Only new rows with a valid source sheet id get a Template value: the
                        // number of that source among the existing rows. If the source is not
                        // found, the cell stays empty.
                        if (r.IsNew && r.SourceSheetId != null && r.SourceSheetId != ElementId.InvalidElementId)
                        {
                            SgSheetRow src = _sheetRows.FirstOrDefault(x => !x.IsNew && x.Id == r.SourceSheetId);
                            if (src != null) tplNum = src.Number;
                        }
                        SgPut(ws.Cell(rr, 2), tplNum);
                        SgPut(ws.Cell(rr, 3), r.Number);
                        SgPut(ws.Cell(rr, 4), r.Name);
                        for (int i = 0; i < _visibleParams.Count; i++)
                        {
                            string v;
                            SgPut(ws.Cell(rr, 5 + i), r.Params.TryGetValue(_visibleParams[i], out v) ? v : "");
                        }
                        rr++;
                    }
                    ws.Columns().AdjustToContents();
                    // The column is hidden after AdjustToContents, so its width is sized but it
                    // stays out of view.
                    ws.Column(1).Hide();   // hide the Id column
                    ws.SheetView.FreezeRows(1);

                    // instructions sheet
                    IXLWorksheet help = wb.Worksheets.Add("Instructions");
                    string[] lines = new string[]
                    {
                        "DRABEBEX Sheet Creator - Sheet List",
                        "",
                        "1. Edit Sheet Number, Sheet Name and the parameter columns of the existing rows.",
                        "2. Column A (hidden) holds the sheet Id. Do not change it - it is how existing sheets are matched.",
                        "3. To create a new sheet, add a row with an EMPTY Id. Type the Sheet Number of an existing sheet",
                        "   in the Template column to create it from that template (views, legends and schedules are copied).",
                        "   Leave Template empty to create an empty sheet.",
                        "4. Import the file back in Sheet Creator (Import/Export > Import), then click APPLY."
                    };
                    // Instruction lines are set through Value rather than SgPut, so they are not
                    // forced to text format.
                    for (int i = 0; i < lines.Length; i++) help.Cell(i + 1, 1).Value = lines[i];
                    help.Column(1).Width = 100;

                    // The message below only appears after the workbook has been saved and
                    // disposed.
                    wb.SaveAs(dlg.FileName);
                }
                ShowInfo("Exported " + rows.Count.ToString() + " sheet(s) to:\n" + dlg.FileName);
            }
            catch (Exception ex) { ShowErr("Excel export error:\n" + ex.Message); }
        }

        private void SgImportExcel()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "Import sheet list";
            dlg.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
            if (dlg.ShowDialog() != true) return;

            int upd = 0, created = 0;
            System.Text.StringBuilder msgs = new System.Text.StringBuilder();
            try
            {
                using (XLWorkbook wb = new XLWorkbook(dlg.FileName))
                {
                    IXLWorksheet ws = null;
                    // A worksheet named "Sheet List" is preferred; otherwise the first worksheet
                    // is used.
                    foreach (var w in wb.Worksheets) { if (w.Name == "Sheet List") { ws = w; break; } }
                    if (ws == null) ws = wb.Worksheet(1);
                    var used = ws.RangeUsed();
                    // An empty sheet returns here, before any counter or staged row changes.
                    if (used == null) { ShowErr("The Excel file is empty."); return; }
                    int lastRow = used.LastRow().RowNumber();
                    int lastCol = used.LastColumn().ColumnNumber();

                    // header map
                    Dictionary<string, int> col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // Header matching ignores case. Blank headers are skipped, and for duplicated
                    // headers the first column wins.
                    for (int c = 1; c <= lastCol; c++)
                    {
                        string h = ws.Cell(1, c).GetString().Trim();
                        if (h.Length > 0 && !col.ContainsKey(h)) col[h] = c;
                    }
                    // Id and Template are optional columns; without them every non-blank row is
                    // treated as a new sheet.
                    if (!col.ContainsKey("Sheet Number") || !col.ContainsKey("Sheet Name"))
                    { ShowErr("The file needs the columns 'Sheet Number' and 'Sheet Name' (row 1)."); return; }

                    // import any parameter column not already visible
                    List<string> extraParams = new List<string>();
                    foreach (KeyValuePair<string, int> kv in col)
                    {
                        // Other headers are matched to known parameters ignoring case, and the
                        // parameter's own spelling is kept. Headers matching no parameter are
                        // ignored.
                        if (kv.Key == "Id" || kv.Key == "Template" || kv.Key == "Sheet Number" || kv.Key == "Sheet Name") continue;
                        SgParamInfo p = _allParams.FirstOrDefault(x2 => string.Equals(x2.Name, kv.Key, StringComparison.OrdinalIgnoreCase));
                        if (p != null && !extraParams.Contains(p.Name)) extraParams.Add(p.Name);
                    }
                    List<string> extras = extraParams.Where(n => !_visibleParams.Contains(n)).ToList();
                    // Extra columns are made visible before any row is read, because the loops
                    // below only write parameters listed in _visibleParams.
                    if (extras.Count > 0) SgSetVisibleParams(_visibleParams.Concat(extras).ToList());

                    // index staged rows by unique id
                    Dictionary<string, SgSheetRow> byUid = new Dictionary<string, SgSheetRow>();
                    // Only existing rows are indexed. If two rows share a UniqueId, the later one
                    // wins.
                    foreach (SgSheetRow r in _sheetRows)
                        if (!r.IsNew && !string.IsNullOrEmpty(r.UniqueId)) byUid[r.UniqueId] = r;

                    // -1 marks an absent column; reads against it yield an empty string.
                    int idCol = col.ContainsKey("Id") ? col["Id"] : -1;
                    int tplCol = col.ContainsKey("Template") ? col["Template"] : -1;
                    int numCol = col["Sheet Number"];
                    int nameCol = col["Sheet Name"];

                    for (int r = 2; r <= lastRow; r++)
                    {
                        string idTxt = idCol > 0 ? ws.Cell(r, idCol).GetString().Trim() : "";
                        string tplTxt = tplCol > 0 ? ws.Cell(r, tplCol).GetString().Trim() : "";
                        string num = ws.Cell(r, numCol).GetString().Trim();
                        // The name is not trimmed, unlike the Id, Template and Number cells.
                        string nam = ws.Cell(r, nameCol).GetString();
                        // A row is skipped only when all four key cells are empty, even if
                        // parameter cells hold values.
                        if (idTxt.Length == 0 && tplTxt.Length == 0 && num.Length == 0 && nam.Length == 0) continue;

                        SgSheetRow row;
                        // An empty Number or Name cell leaves the staged value unchanged.
                        // Parameter cells are written even when empty, so a blank cell clears the
                        // value. Read-only parameters and a read-only name column are left alone.
                        if (idTxt.Length > 0 && byUid.TryGetValue(idTxt, out row))
                        {
                            if (num.Length > 0) row.Number = num;
                            if (nam.Length > 0 && !(_colSheetName != null && _colSheetName.IsReadOnly)) row.Name = nam;
                            foreach (string pn in _visibleParams)
                            {
                                if (_allParams.First(p => p.Name == pn).ReadOnly) continue;
                                if (col.ContainsKey(pn)) row.SetParam(pn, ws.Cell(r, col[pn]).GetString());
                            }
                            upd++;
                        }
                        else
                        {
                            // matching staged new row by number (re-import)?
                            SgSheetRow existingNew = null;
                            // This handles re-import. An empty Id whose number matches an already
                            // staged new row (ignoring case) updates that row instead of staging a
                            // duplicate. The number itself is kept.
                            if (idTxt.Length == 0 && num.Length > 0)
                                existingNew = _sheetRows.FirstOrDefault(x2 => x2.IsNew && string.Equals(x2.Number, num, StringComparison.OrdinalIgnoreCase));
                            if (existingNew != null)
                            {
                                if (nam.Length > 0 && !(_colSheetName != null && _colSheetName.IsReadOnly)) existingNew.Name = nam;
                                foreach (string pn in _visibleParams)
                                {
                                    if (_allParams.First(p => p.Name == pn).ReadOnly) continue;
                                    if (col.ContainsKey(pn)) existingNew.SetParam(pn, ws.Cell(r, col[pn]).GetString());
                                }
                                upd++;
                                continue;
                            }

                            // A non-empty Id that matches no existing row is reported and skipped;
                            // it never becomes a new sheet.
                            if (idTxt.Length > 0)
                            {
                                msgs.AppendLine("Row " + r.ToString() + ": sheet Id not found in this project - skipped.");
                                continue;
                            }

                            // new sheet (maybe from a template)
                            SgSheetRow template = null;
                            if (tplTxt.Length > 0)
                            {
                                // The template is looked up only among existing rows, by number,
                                // ignoring case. A missing template still stages an empty sheet
                                // and adds a message.
                                template = _sheetRows.FirstOrDefault(x2 => !x2.IsNew && string.Equals(x2.Number, tplTxt, StringComparison.OrdinalIgnoreCase));
                                if (template == null) msgs.AppendLine("Row " + r.ToString() + ": template '" + tplTxt + "' not found - empty sheet staged.");
                            }
                            if (num.Length == 0)
                            {
                                // A blank number gets a generated one: with _newSeq at 6 this
                                // tries "XX-0007". It keeps incrementing past numbers already used
                                // in Revit or among staged rows, and _newSeq carries over between
                                // imports.
                                while (true)
                                {
                                    num = "XX-" + (++_newSeq).ToString("D4");
                                    if (SheetNumberExistsInRevit(num)) continue;
                                    if (_sheetRows.Any(x2 => string.Equals(x2.Number, num, StringComparison.OrdinalIgnoreCase))) continue;
                                    break;
                                }
                            }
                            // All three copy options are on only when a template was found.
                            SgCreateOptions copts = new SgCreateOptions { Populate = (template != null), Legends = (template != null), Schedules = (template != null) };
                            // An empty name cell stages the sheet as "Unnamed".
                            SgSheetRow ns = SgNewStagedRow(num, nam.Length > 0 ? nam : "Unnamed", template, copts);
                            foreach (string pn in _visibleParams)
                            {
                                if (_allParams.First(p => p.Name == pn).ReadOnly) continue;
                                // Values go straight into Params here, where matched rows above go
                                // through SetParam.
                                if (col.ContainsKey(pn)) ns.Params[pn] = ws.Cell(r, col[pn]).GetString();
                            }
                            // The row is added at once, so later rows in the same file see its
                            // number in the re-import match and in the auto-number check.
                            _sheetRows.Add(ns);
                            created++;
                        }
                    }
                }
            }
            catch (Exception ex) { ShowErr("Excel import error:\n" + ex.Message); return; }

            // The filter and status bar are refreshed so the updated and newly staged rows appear
            // in the grid.
            ApplySheetFilter();
            UpdateStatus();
            // Per-row warnings, such as unknown Ids or missing templates, are appended after the
            // counts.
            string summary = "Imported: " + upd.ToString() + " sheet(s) updated, " + created.ToString() + " new sheet(s) staged.\nClick APPLY to write the changes to the model." + (msgs.Length > 0 ? "\n\n" + msgs.ToString() : "");
            ShowInfo(summary);
        }

        // ---------------- apply ----------------
        private void SgApply()
        {
            // The prior state is kept so the window returns to it rather than being forced to
            // enabled.
            bool wasEnabled = IsEnabled;
            IsEnabled = false;
            try
            {
                SgApplyCore();
            }
            finally
            {
                IsEnabled = wasEnabled;
                // Any override cursor is reset in the finally, so it does not persist when
                // SgApplyCore throws.
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }
    }
}
