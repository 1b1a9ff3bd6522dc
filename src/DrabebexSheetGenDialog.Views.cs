/*
 * Stages which views sit on which sheets in memory, moves that staging to and from an Excel
 * workbook, and applies it to the Revit document. Reload and clear resync each row's AssignedViews
 * and OrigSlots with _allViewsCache, either after the model changes or to drop staging. Export
 * writes the filtered rows to a "View List" worksheet keyed by a hidden sheet UniqueId. Import
 * reads that layout back, matches each row to an existing or newly staged sheet, and places views
 * through VlTrySetSlot. The Sg helpers act on the live document: they collect placed view ids,
 * remove or place one view on a ViewSheet, and find a sheet's title block, using the _sgPlacedAny,
 * _sgPlacedMemo and _sgSchedByOwner caches when those are non-null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    internal partial class DrabebexSheetGenDialog : Window
    {
        // ----- Editor visual (línea por sheet con dropdowns) -----


        // Releer las vistas de la maqueta tras APPLY (ids nuevos, nombres renombrados)
        // SIN perder lo preparado: los sheets no guardados se remapean por nombre.
        private void VlReloadViews()
        {
            // Staged slots are matched to the refreshed cache by UniqueId rather than by name, so
            // renamed views are still found.
            LoadViews();   // refresca _allViewsCache y todos los TypeLabel
            var byUid = new Dictionary<string, SgViewRow>();
            // If the cache holds the same UniqueId twice, the later entry wins.
            foreach (var v in _allViewsCache) byUid[v.UniqueId] = v;
            foreach (var r in _sheetRows)
            {
                for (int i = 0; i < r.AssignedViews.Count; i++)
                {
                    var s = r.AssignedViews[i];
                    // Empty slots stay null in place, so slot positions, and the column each view
                    // shows in, are kept.
                    if (s == null) continue;
                    // The null-coalesce keeps TryGetValue from throwing on a slot that has no
                    // UniqueId.
                    if (byUid.TryGetValue(s.UniqueId ?? "", out var nv))
                    {
                        // The label and type of the existing slot object are updated in place, so
                        // a view renamed in the model shows its new name here.
                        s.Label = nv.Name; s.TypeLabel = nv.TypeLabel;
                    }
                    else r.AssignedViews[i] = null;   // la vista se borró
                }
                // Original slots only lose views that were deleted; their labels are not
                // refreshed.
                for (int i = 0; i < r.OrigSlots.Count; i++)
                {
                    var s = r.OrigSlots[i];
                    if (s != null && !byUid.ContainsKey(s.UniqueId ?? "")) r.OrigSlots[i] = null;
                }
                // The key is the sorted, pipe-joined UniqueIds of the surviving original views, so
                // slot order does not matter: slots {B, null, A} give "A|B".
                r.OrigViewKey = string.Join("|", r.OrigSlots.Where(x => x != null).Select(x => x.UniqueId ?? "").OrderBy(x => x));
                // Only non-null slots count, e.g. [A, null, B, null] gives 2.
                r.ViewCount = r.AssignedViews.Count(x => x != null);
                r.NotifyViewsChanged();
            }
            // Columns are rebuilt once, after every row is updated, because nulled slots can
            // change how many columns are needed.
            VlRebuildColumns();
            UpdateStatus();
        }

        // Deshacer todas las preparaciones (vuelve al estado real del Revit).
        private void VlClearStaging()
        {
            // There is nothing to undo when no row reports ViewsChanged and no new row has a view
            // assigned; a new sheet with no views does not count as staged.
            if (!_sheetRows.Any(r => r.ViewsChanged || (r.IsNew && r.AssignedViews.Any(v => v != null))))
            { ShowInfo("There is nothing staged."); return; }
            foreach (var r in _sheetRows)
            {
                // Existing rows get their original slots back and new rows end up empty; both are
                // then padded with nulls to at least four entries, so 2 original views become 2
                // views plus 2 nulls, while 6 stay 6. New rows remain in the list.
                r.AssignedViews.Clear();
                if (!r.IsNew) r.AssignedViews.AddRange(r.OrigSlots);
                while (r.AssignedViews.Count < 4) r.AssignedViews.Add(null);
                r.ViewCount = r.AssignedViews.Count(v => v != null);
                r.NotifyViewsChanged();
            }
            VlRebuildColumns();
            UpdateStatus();
        }

        // Conteo de vistas por nombre (para decidir si añadir el tipo en el Excel).
        private Dictionary<string, int> VlNameCounts()
        {
            // Counting ignores case, like the import lookups do, so "Level 1" and "LEVEL 1" count
            // as one shared name.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in _allViewsCache)
            {
                // Templates are left out here, just as import leaves them out of matching.
                if (v.IsTemplate) continue;
                // A name not seen yet leaves c at 0, so its first occurrence stores 1.
                counts.TryGetValue(v.Name ?? "", out int c);
                counts[v.Name ?? ""] = c + 1;
            }
            return counts;
        }

        private void VlExportExcel()
        {
            var items = new List<SgSheetRow>();
            // Only rows that pass the editor's current filter and are not marked for deletion are
            // exported.
            foreach (var o in _vlCVS.View) if (o is SgSheetRow ss && !ss.PendingDelete) items.Add(ss);
            if (items.Count == 0)
            { ShowErr("There are no sheets to export."); return; }
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export view list",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = "DRABEBEX_ViewList_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".xlsx"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var nameCounts = VlNameCounts();
                var byUid = new Dictionary<string, SgViewRow>();
                foreach (var v in _allViewsCache) byUid[v.UniqueId] = v;
                // The column count is the larger of the editor's column count (at least 1) and the
                // highest occupied slot of any exported row; e.g. 3 editor columns plus a row
                // whose last view is at index 4 gives 5 columns.
                int nViewCols = Math.Max(1, _vlViewCols.Count);
                foreach (var r in items)
                {
                    // Scanning from the end finds the last occupied slot, so trailing nulls add no
                    // columns.
                    for (int i = r.AssignedViews.Count - 1; i >= 0; i--)
                        if (r.AssignedViews[i] != null) { nViewCols = Math.Max(nViewCols, i + 1); break; }
                }
                using (var wb = new ClosedXML.Excel.XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("View List");
                    // Id (oculta), Template, Sheet Number, Sheet Name
                    // Id = UniqueId de la hoja (columna oculta, mismo emparejamiento que el Excel).
                    // Template = el NÚMERO del sheet cuyo titleblock heredan los nuevos.
                    var headers = new List<string> { "Id", "Template", "Sheet Number", "Sheet Name" };
                    // Import reads these headers back as slot indexes: "Views" is slot 0 and
                    // "Views(n)" is slot n-1.
                    for (int i = 0; i < nViewCols; i++)
                        headers.Add(i == 0 ? "Views" : "Views(" + (i + 1) + ")");
                    for (int c = 0; c < headers.Count; c++)
                    {
                        var cell = ws.Cell(1, c + 1);
                        SgPut(cell, headers[c]);
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#0078D7");
                    }
                    int row = 2;
                    foreach (var r in items)
                    {
                        // New rows get an empty Id, so on import they are matched by number or
                        // staged again rather than tied to an existing sheet.
                        SgPut(ws.Cell(row, 1), r.IsNew ? "" : (r.UniqueId ?? ""));
                        // Template = número del sheet origen (solo para filas nuevas).
                        string tplNum = "";
                        // The source sheet is found among existing rows only; if it is no longer
                        // there, the Template cell stays empty.
                        if (r.IsNew && r.SourceSheetId != null && r.SourceSheetId != ElementId.InvalidElementId)
                        {
                            var src = _sheetRows.FirstOrDefault(x => !x.IsNew && x.Id == r.SourceSheetId);
                            if (src != null) tplNum = src.Number;
                        }
                        SgPut(ws.Cell(row, 2), tplNum);
                        SgPut(ws.Cell(row, 3), r.Number);
                        SgPut(ws.Cell(row, 4), r.Name);
                        for (int i = 0; i < nViewCols; i++)
                        {
                            var vs = VlGetSlot(r, i);
                            string val = "";
                            if (vs != null)
                            {
                                // A view still in the cache is written by its current name, with
                                // the "Type | Name" form used only when more than one non-template
                                // view shares that name (ignoring case).
                                if (byUid.TryGetValue(vs.UniqueId ?? "", out var vr))
                                {
                                    nameCounts.TryGetValue(vr.Name ?? "", out int c);
                                    val = c > 1 ? vr.TypeLabel + " | " + vr.Name : vr.Name;
                                }
                                else val = vs.Label;   // vista ya no accesible: se conserva
                            }
                            SgPut(ws.Cell(row, 5 + i), val);
                        }
                        row++;
                    }
                    // Widths are fitted before column 1 is hidden.
                    ws.Columns().AdjustToContents();
                    ws.Column(1).Hide();   // Id interno: el usuario no lo necesita
                    // Freezing row 1 keeps the headers in view while scrolling.
                    ws.SheetView.FreezeRows(1);
                    // Instrucciones
                    var ins = wb.Worksheets.Add("Instructions");
                    var lines = new[] {
                        "DRABEBEX Sheet Creator - View List",
                        "",
                        "1. Each 'Views' column holds the name of one view placed on the sheet (Views, Views(2), Views(3) ...).",
                        "2. Change a cell to place another view, or empty it to remove the view from the sheet.",
                        "   If two views share the same name use 'Type | Name' (e.g. Floor Plan | Level 1).",
                        "3. Column A (hidden) holds the sheet Id. Do not change it - it is how existing sheets are matched.",
                        "4. A row with an EMPTY Id and a new Sheet Number creates a new sheet (Template = Sheet Number of an existing sheet).",
                        "5. Import the file back in Sheet Creator (Import/Export > Import), then click APPLY." };
                    for (int i = 0; i < lines.Length; i++) ins.Cell(i + 1, 1).Value = lines[i];
                    ins.Column(1).Width = 110;
                    // Any failure while building or saving the workbook goes to the catch below;
                    // nothing staged is changed by an export.
                    wb.SaveAs(dlg.FileName);
                }
                ShowInfo("Exported " + items.Count + " sheet(s) to:\n" + dlg.FileName);
            }
            catch (Exception ex) { ShowErr("Excel export error:\n" + ex.Message); }
        }

        private void VlImportExcel()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            { Title = "Import view list", Filter = "Excel Workbook (*.xlsx)|*.xlsx" };
            if (dlg.ShowDialog() != true) return;
            int sheetsChanged = 0, setOk = 0;
            var warn = new StringBuilder();
            try
            {
                using (var wb = new ClosedXML.Excel.XLWorkbook(dlg.FileName))
                {
                    ClosedXML.Excel.IXLWorksheet ws = null;
                    // The name comparison is case-sensitive; if there is no sheet named exactly
                    // "View List", the first worksheet is used.
                    foreach (var s in wb.Worksheets) if (s.Name == "View List") { ws = s; break; }
                    if (ws == null) ws = wb.Worksheet(1);
                    var used = ws.RangeUsed();
                    // Returning here leaves staging untouched and skips the refresh at the end.
                    if (used == null) { ShowErr("The Excel file is empty."); return; }
                    int lastRow = used.LastRow().RowNumber();
                    int lastCol = used.LastColumn().ColumnNumber();
                    // Columnas: cabecera (fila 1)
                    var hdr = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // A sorted map means each row's view cells are handled in ascending slot
                    // order.
                    var viewCols = new SortedDictionary<int, int>();   // índice de slot -> nº de columna Excel
                    // Row 1 is read as headers. View headers go into viewCols by slot index and
                    // other non-empty headers into hdr; when a header repeats, the first column
                    // wins.
                    for (int c = 1; c <= lastCol; c++)
                    {
                        string h = ws.Cell(1, c).GetString().Trim();
                        if (h.Length == 0) continue;
                        var m = VlViewColRx.Match(h);
                        if (m.Success)
                        {
                            // "Views" gives slot 0 and "Views(3)" gives slot 2; "Views(0)" gives
                            // -1 and is dropped.
                            int slotIdx = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : 0;
                            if (slotIdx >= 0 && !viewCols.ContainsKey(slotIdx)) viewCols[slotIdx] = c;
                        }
                        else if (!hdr.ContainsKey(h)) hdr[h] = c;
                    }
                    // Either an Id or a Sheet Number column is enough to identify rows.
                    if (!hdr.ContainsKey("Sheet Number") && !hdr.ContainsKey("Id"))
                    { ShowErr("The file needs the column 'Sheet Number' (row 1)."); return; }
                    if (viewCols.Count == 0)
                    { ShowErr("The file has no 'Views' columns (Views, Views(2), ...)."); return; }
                    // Mapas: vistas por "Tipo | Nombre" y por nombre; hojas del proyecto por id
                    var byQualified = new Dictionary<string, SgViewRow>(StringComparer.OrdinalIgnoreCase);
                    var byName = new Dictionary<string, List<SgViewRow>>(StringComparer.OrdinalIgnoreCase);
                    // byQualified keeps the last view for a repeated "Type | Name" key. byName
                    // keeps every view that shares a name, so ambiguous names can be detected.
                    foreach (var v in _allViewsCache.Where(x => !x.IsTemplate))
                    {
                        byQualified[v.TypeLabel + " | " + v.Name] = v;
                        if (!byName.TryGetValue(v.Name ?? "", out var lst)) { lst = new List<SgViewRow>(); byName[v.Name ?? ""] = lst; }
                        lst.Add(v);
                    }
                    // Only existing sheets that have a UniqueId can be matched by Id; staged new
                    // sheets never match this way.
                    var existingById = new Dictionary<string, SgSheetRow>();
                    foreach (var r in _sheetRows)
                        if (!r.IsNew && !string.IsNullOrEmpty(r.UniqueId)) existingById[r.UniqueId] = r;
                    // Paso 1: decidir a qué sheet va cada fila (existente o nuevo a crear).
                    int cId = hdr.ContainsKey("Id") ? hdr["Id"] : -1;
                    int cTpl = hdr.ContainsKey("Template") ? hdr["Template"] : -1;
                    int cNum = hdr.ContainsKey("Sheet Number") ? hdr["Sheet Number"] : -1;
                    int cName = hdr.ContainsKey("Sheet Name") ? hdr["Sheet Name"] : -1;
                    // rowMap: fila Excel -> sheet + mapeo de columnas
                    var rowMap = new List<Tuple<SgSheetRow, int, SgViewRow>>();   // sheet, slotIdx, vista-objetivo (null = vaciar)
                    for (int rr = 2; rr <= lastRow; rr++)
                    {
                        // A missing column has index -1 and reads as empty. The sheet name is not
                        // trimmed.
                        string id = cId > 0 ? ws.Cell(rr, cId).GetString().Trim() : "";
                        string tpl = cTpl > 0 ? ws.Cell(rr, cTpl).GetString().Trim() : "";
                        string num = cNum > 0 ? ws.Cell(rr, cNum).GetString().Trim() : "";
                        string nameEx = cName > 0 ? ws.Cell(rr, cName).GetString() : "";
                        // Fully blank rows are skipped, including rows that only have view cells
                        // filled in.
                        if (id.Length == 0 && tpl.Length == 0 && num.Length == 0 && nameEx.Length == 0) continue;
                        SgSheetRow target = null;
                        // Id takes priority, and an unknown Id skips the row instead of falling
                        // back to the number. Without an Id, the number is matched against all
                        // rows not pending deletion, including staged new ones, so importing the
                        // same file again reuses sheets staged earlier.
                        if (id.Length > 0)
                        {
                            if (!existingById.TryGetValue(id, out target))
                            { warn.AppendLine("Row " + rr + ": sheet Id not found in this project - skipped."); continue; }
                        }
                        else if (num.Length > 0)
                            target = _sheetRows.FirstOrDefault(x => !x.PendingDelete && string.Equals(x.Number, num, StringComparison.OrdinalIgnoreCase));
                        // A row that matches no sheet becomes a new staged sheet.
                        if (target == null)
                        {
                            // Sheet nuevo: hereda el titleblock del sheet del campo Template (por número).
                            SgSheetRow tplRow = null;
                            if (tpl.Length > 0)
                            {
                                // The template is looked up among existing sheets only. An unknown
                                // template gives a warning, but the sheet is still staged, with no
                                // source sheet.
                                tplRow = _sheetRows.FirstOrDefault(x => !x.IsNew && string.Equals(x.Number, tpl, StringComparison.OrdinalIgnoreCase));
                                if (tplRow == null) warn.AppendLine("Row " + rr + ": template '" + tpl + "' not found - empty sheet staged.");
                            }
                            // The counter increments until the number is free both in Revit and
                            // among staged rows; if _newSeq is 6 and XX-0007 is taken, XX-0008 is
                            // used. _newSeq keeps its value between imports.
                            if (num.Length == 0)
                            {
                                // Número libre único respecto a lo creado Y a todos los sheets de Revit (secuencial XX-####)
                                do { num = "XX-" + (++_newSeq).ToString("D4"); }
                                while (SheetNumberExistsInRevit(num)
                                       || _sheetRows.Any(x => string.Equals(x.Number, num, StringComparison.OrdinalIgnoreCase)));
                            }
                            // Auto-populate, legends and schedules are off, so the new sheet gets
                            // only the views in its row's cells.
                            var fakeOpt = new SgCreateOptions { Populate = false, Legends = false, Schedules = false };
                            target = SgNewStagedRow(num, nameEx.Length == 0 ? "Unnamed" : nameEx, tplRow, fakeOpt);
                            // The new row is added right away, so later Excel rows with the same
                            // number match it instead of creating another sheet.
                            _sheetRows.Add(target);
                            sheetsChanged++;
                        }
                        foreach (var kv in viewCols)
                        {
                            string val = ws.Cell(rr, kv.Value).GetString().Trim();
                            SgViewRow tgt = null;
                            // An empty cell leaves tgt null, which means clear the slot. Otherwise
                            // the exact "Type | Name" is tried first, then the plain name if it is
                            // unique. An ambiguous or unknown value skips only that cell, leaving
                            // its slot as it is.
                            if (val.Length > 0 && !byQualified.TryGetValue(val, out tgt))
                            {
                                if (byName.TryGetValue(val, out var lst))
                                {
                                    if (lst.Count == 1) tgt = lst[0];
                                    else { warn.AppendLine("Row " + rr + ": '" + val + "' matches " + lst.Count + " views - use 'Type | Name'."); continue; }
                                }
                                else { warn.AppendLine("Row " + rr + ": view '" + val + "' not found."); continue; }
                            }
                            // Nothing is written yet; every row is resolved first, so the
                            // placement below works on the whole file at once.
                            rowMap.Add(Tuple.Create(target, kv.Key, tgt));
                        }
                    }
                    // Pasos 2 y 3: aplicar por COMPATIBILIDAD mutua (Revit solo permite UNA
                    // vista del mismo tipo por sheet: dos series, consumos, leyendas...).
                    // Solo se liberan los slots que sí cambian; luego se colocan las vistas
                    // objetivo, priorizando los slots que ya estaban ocupados antes.
                    var effective = rowMap
                        .Select(m => Tuple.Create(m.Item1, m.Item2, m.Item3, VlGetSlot(m.Item1, m.Item2)))
                        .Where(m => (VlGetSlot(m.Item1, m.Item2)?.UniqueId) != (m.Item3?.UniqueId))
                        .ToList();
                    // Each entry carries the slot's current view (Item4), and entries whose
                    // current and target UniqueIds are equal are dropped, so unchanged cells are
                    // not counted. All changing slots are cleared before any placement, so a view
                    // can move to another slot or sheet within one import without conflicting with
                    // its old position.
                    foreach (var m in effective) VlSetSlot(m.Item1, m.Item2, null);
                    foreach (var m in effective)
                    {
                        // Clearing a slot always counts as a successful placement.
                        if (m.Item3 == null) { setOk++; continue; }
                        if (VlTrySetSlot(m.Item1, m.Item2, m.Item3, out string conflict))
                        { setOk++; }
                        else
                        {
                            // On a conflict the slot's previous view is put back.
                            VlSetSlot(m.Item1, m.Item2, m.Item4);   // no se puede: se deja como estaba
                            // Line breaks in the conflict text are flattened, so the split below
                            // keeps one warning per line.
                            warn.AppendLine(m.Item1.Number + ": " + (conflict ?? "").Replace("\n", " "));
                        }
                    }
                }
            }
            catch (Exception ex) { ShowErr("Excel import error:\n" + ex.Message); return; }
            VlRebuildColumns();
            VlApplyFilter();
            UpdateStatus();
            string msg = "Imported: " + setOk + " view placement(s) staged, " + sheetsChanged + " new sheet(s) staged.\nClick APPLY to write the changes to the model.";
            // Only the first 12 warning lines are shown. Each line is trimmed of '\r' because
            // AppendLine ends lines with Environment.NewLine.
            if (warn.Length > 0) msg += "\n\n" + string.Join("\n", warn.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Take(12).Select(x => x.TrimEnd('\r')));
            ShowInfo(msg);
        }

        // ===================================================================
        // APPLY - ejecución (crear sheets + colocar vistas)
        // ===================================================================

        // Ids de todos los viewports existentes en el documento (una pasada para todos los sheets).
        private HashSet<ElementId> SgAllPlacedViewIds()
        {
            // One collector over every Viewport in the document; schedule sheet instances are not
            // Viewports, so schedules are not in this set. An exception leaves whatever was
            // collected so far.
            var ids = new HashSet<ElementId>();
            try
            {
                foreach (var vp in new FilteredElementCollector(_doc).OfClass(typeof(Viewport)).Cast<Viewport>())
                    ids.Add(vp.ViewId);
            }
            catch { }
            return ids;
        }

        // Vistas ya colocadas en el sheet (evita duplicados en re-ejecución).
        private List<ElementId> SgPlacedViewIds(ViewSheet vs)
        {
            // A memo hit returns a copy, so callers can change the list without changing the
            // cache.
            if (_sgPlacedMemo != null && _sgPlacedMemo.TryGetValue(vs.Id, out var memo))
                return new List<ElementId>(memo);
            // GetAllPlacedViews ya incluye viewports y schedule sheet instances.
            var ids = new List<ElementId>();
            var have = new HashSet<ElementId>();
            try
            {
                // The set removes duplicates while the list keeps the order in which ids were
                // found.
                foreach (var id in vs.GetAllPlacedViews())
                    if (have.Add(id)) ids.Add(id);
            }
            catch { }
            try
            {
                // When the per-sheet schedule map exists, it is used instead of running a
                // collector for each sheet; the collector path skips title block revision
                // schedules.
                if (_sgSchedByOwner != null)
                {
                    if (_sgSchedByOwner.TryGetValue(vs.Id, out var sl))
                        foreach (var id in sl) if (have.Add(id)) ids.Add(id);
                }
                else
                {
                    foreach (var si in new FilteredElementCollector(_doc, vs.Id).OfClass(typeof(ScheduleSheetInstance))
                             .Cast<ScheduleSheetInstance>().ToList())
                        if (!si.IsTitleblockRevisionSchedule && have.Add(si.ScheduleId)) ids.Add(si.ScheduleId);
                }
            }
            catch { }
            // A copy is stored, so the returned list can be changed without affecting the memo.
            if (_sgPlacedMemo != null) _sgPlacedMemo[vs.Id] = new List<ElementId>(ids);
            return ids;
        }

        // Eliminar del sheet SOLO el viewport/instancia de esa vista; la vista queda intacta.
        private bool SgRemoveViewFromSheet(ViewSheet vs, ElementId viewId, StringBuilder log, string num)
        {
            try
            {
                // Viewports are tried first, then schedule instances, then panel schedule
                // instances. Only the first match is deleted and true returned; false means
                // nothing matched or an exception was logged under the sheet number.
                foreach (var vpId in vs.GetAllViewports())
                {
                    var vp = _doc.GetElement(vpId) as Viewport;
                    if (vp != null && vp.ViewId == viewId) { _doc.Delete(vpId); return true; }
                }
                foreach (var si in new FilteredElementCollector(_doc, vs.Id).OfClass(typeof(ScheduleSheetInstance))
                         .Cast<ScheduleSheetInstance>().ToList())
                    if (!si.IsTitleblockRevisionSchedule && si.ScheduleId == viewId)
                    { _doc.Delete(si.Id); return true; }
                foreach (var ins in new FilteredElementCollector(_doc, vs.Id)
                         .OfClass(typeof(Autodesk.Revit.DB.Electrical.PanelScheduleSheetInstance)).ToList())
                {
                    // ScheduleId is read by reflection, and instance types without that property
                    // are skipped.
                    var pi = ins.GetType().GetProperty("ScheduleId");
                    if (pi == null) continue;
                    var sid = pi.GetValue(ins, null) as ElementId;
                    if (sid != null && sid == viewId) { _doc.Delete(ins.Id); return true; }
                }
            }
            catch (Exception ex) { log.AppendLine(num + " (remove view): " + ex.Message); }
            return false;
        }

        private bool SgPlaceViewOnSheet(ViewSheet vs, SgViewSlot slot, int n, StringBuilder log, string num)
        {
            var view = _doc.GetElement(slot.ViewId) as View;
            if (view == null) { log.AppendLine(num + ": view '" + slot.Label + "' no longer exists."); return false; }
            // Exceptions from a reflected Invoke arrive wrapped, which is why the catch reports
            // InnerException when there is one.
            try
            {
                // The anchor is the centre of the sheet's bounding box, or (0.5, 0.5) when there
                // is none. The nth view is shifted 0.05 right and 0.05 down, so views stack
                // diagonally: n=2 from (1, 0.8) gives (1.1, 0.7).
                var bb = vs.get_BoundingBox(null);
                XYZ c = bb != null ? (bb.Min + bb.Max) * 0.5 : new XYZ(0.5, 0.5, 0);
                c = c + new XYZ(0.05 * n, -0.05 * n, 0);
                if (view is ViewSchedule)
                {
                    // Schedules are placed as sheet instances and bypass both the _sgPlacedAny
                    // check and CanAddViewToSheet.
                    ScheduleSheetInstance.Create(_doc, vs.Id, view.Id, c);
                    return true;
                }
                if (view.ViewType == ViewType.PanelSchedule)
                {
                    // Create is looked up by its (Document, ElementId, View) signature and invoked
                    // with the view id and then the sheet; if it is not found, the slot is logged
                    // and skipped.
                    var mi = typeof(Autodesk.Revit.DB.Electrical.PanelScheduleSheetInstance)
                        .GetMethod("Create", new Type[] { typeof(Autodesk.Revit.DB.Document), typeof(ElementId), typeof(View) });
                    if (mi == null) { log.AppendLine(num + ": panel schedule '" + slot.Label + "' cannot be placed."); return false; }
                    mi.Invoke(null, new object[] { _doc, view.Id, vs });
                    return true;
                }
                // Una vista ya colocada en otro sheet se deja en su sheet original y se avisa,
                // en lugar de fallar la colocación.
                if (view.ViewType != ViewType.Legend && _sgPlacedAny != null && _sgPlacedAny.Contains(view.Id))
                { log.AppendLine(num + ": view '" + slot.Label + "' is already placed on another sheet - remove it from that sheet first (skipped)."); return false; }
                // Las leyendas se pueden colocar en varios sheets a la vez.
                if (!Viewport.CanAddViewToSheet(_doc, vs.Id, view.Id))
                { log.AppendLine(num + ": view '" + slot.Label + "' cannot be placed on a sheet (already placed?)."); return false; }
                // The view is recorded as placed, so a later sheet in the same run that asks for
                // it is rejected by the check above.
                Viewport.Create(_doc, vs.Id, view.Id, c);
                if (_sgPlacedAny != null) _sgPlacedAny.Add(view.Id);
                return true;
            }
            catch (Exception ex) { log.AppendLine(num + ": view '" + slot.Label + "': " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message)); return false; }
        }

        private ElementId SgTitleBlockTypeId(ViewSheet vs)
        {
            var tb = SgTitleBlockInstance(vs);
            // A sheet without a title block gives InvalidElementId.
            return tb == null ? ElementId.InvalidElementId : tb.GetTypeId();
        }

        private FamilyInstance SgTitleBlockInstance(ViewSheet vs)
        {
            // With more than one title block on the sheet, the first one the collector returns is
            // used.
            return new FilteredElementCollector(_doc, vs.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .OfType<FamilyInstance>().FirstOrDefault();
        }
    }
}
