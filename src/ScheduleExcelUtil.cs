using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace DRABEBEX
{
    internal static class ScheduleExcelUtil
    {
        public const string MetaSheetName = "_drabebex_meta";

        // Built-in parameter tried before ALL_MODEL_MARK when stamping rows
        private const BuiltInParameter PrimaryMarkParam = (BuiltInParameter)(-1002024);

        public static List<ViewSchedule> GetExportableSchedules(Document doc)
        {
            // Templates and title-block revision schedules are excluded, and the results are
            // sorted by name for a stable listing.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(vs => !vs.IsTemplate && !vs.IsTitleblockRevisionSchedule)
                .OrderBy(vs => vs.Name)
                .ToList();
        }

        // Schedule data extraction.
        // Primary: native ViewSchedule.Export() to a temp text file, read back with every
        // cell trimmed.
        // Fallback (if Export fails or returns nothing): TableData section parsing.
        public static (List<string> headers, List<List<string>> rows) ReadScheduleData(ViewSchedule vs)
        {
            var headers = new List<string>();
            var rows = new List<List<string>>();

            // Primary path: native Export to temp txt, read back, clean up
            string tmpDir = Path.GetTempPath();
            // The random file name keeps concurrent or repeated exports of the same schedule from
            // reading each other's files.
            string tmpName = $"drabebex_{Util.EidVal(vs.Id)}_{Path.GetRandomFileName()}.txt";
            string tmpPath = Path.Combine(tmpDir, tmpName);
            bool exported = false;
            try
            {
                var opts = new ViewScheduleExportOptions
                {
                    FieldDelimiter = "\t",
                    Title          = false,
                    TextQualifier  = ExportTextQualifier.None
                };

                // Export inside a transaction that is rolled back after regenerating
                using (var tx = new Transaction(vs.Document, "_drabebex_sched_export"))
                {
                    tx.Start();
                    vs.Document.Regenerate();
                    // Export takes the folder and the file name separately, and the read-back
                    // below uses their combination.
                    vs.Export(tmpDir, tmpName, opts);
                    tx.RollBack();
                }

                if (File.Exists(tmpPath))
                {
                    // An existing file that contains only blank lines still counts as exported but
                    // leaves no headers, so the fallback runs.
                    exported = true;
                    var lines = File.ReadAllLines(tmpPath, System.Text.Encoding.UTF8);
                    bool first = true;
                    foreach (var line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        var cells = line.Split('\t').Select(c => c.Trim()).ToList();
                        if (first)
                        {
                            // The header width is set by the first non-blank line. Longer data
                            // rows are kept as they are, and only shorter rows get padded.
                            headers = cells;
                            first = false;
                        }
                        else
                        {
                            // Pad to header width so the sheet stays aligned
                            while (cells.Count < headers.Count) cells.Add(string.Empty);
                            rows.Add(cells);
                        }
                    }
                }
            }
            catch { /* Export unavailable — fall through to TableData parsing */ }
            finally
            {
                // The temp file is deleted even when reading it fails, and a failed delete is
                // ignored.
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
            }

            if (exported && headers.Any())
                return (headers, rows);

            // ---- Fallback: TableData section parsing ----
            headers.Clear();
            rows.Clear();

            // Regenerate in a rolled-back transaction before reading the TableData
            try
            {
                using (var tx = new Transaction(vs.Document, "_drabebex_refresh_sched"))
                {
                    tx.Start();
                    vs.Document.Regenerate();
                    tx.RollBack();
                }
            }
            catch { }

            try
            {
                var tableData  = vs.GetTableData();
                var body       = tableData.GetSectionData(SectionType.Body);
                var headerData = tableData.GetSectionData(SectionType.Header);

                // Header text comes from the last row of the header section
                int hRowCount = headerData.NumberOfRows;
                if (hRowCount > 0)
                {
                    // With multi-row headers, the last row holds the column captions.
                    int hrow = hRowCount - 1;
                    for (int c = 0; c < headerData.NumberOfColumns; c++)
                        headers.Add(headerData.GetCellText(hrow, c));
                }

                // Skip body row 0 if it duplicates the headers above
                int bRows = body.NumberOfRows;
                int bCols = body.NumberOfColumns;
                int startRow = 0;
                if (bRows > 0 && headers.Count > 0)
                {
                    var bodyRow0 = Enumerable.Range(0, bCols).Select(c => body.GetCellText(0, c)).ToList();
                    // Both sides are cut to the shorter length, so a body row 0 whose leading
                    // cells equal the headers counts as a repeat.
                    if (bodyRow0.Take(headers.Count).SequenceEqual(headers.Take(bodyRow0.Count)))
                        startRow = 1;
                }

                for (int r = startRow; r < bRows; r++)
                {
                    var row = new List<string>();
                    for (int c = 0; c < bCols; c++)
                        row.Add(body.GetCellText(r, c));
                    rows.Add(row);
                }
            }
            catch { }

            // If both paths fail, this returns empty lists rather than throwing.
            return (headers, rows);
        }

        // Write headers + rows into a worksheet with formatted header row
        public static void FillSheet(IXLWorksheet ws, List<string> headers, List<List<string>> rows, bool boldHeaders = true)
        {
            int cols = headers.Count;
            int rowCount = rows.Count;

            // Headers
            for (int c = 0; c < cols; c++)
            {
                var cell = ws.Cell(1, c + 1);
                cell.Value = headers[c];
                if (boldHeaders)
                    cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromArgb(31, 73, 125);
                cell.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                cell.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                cell.Style.Border.OutsideBorderColor = ClosedXML.Excel.XLColor.FromArgb(112, 112, 112);
            }

            // Data rows
            for (int r = 0; r < rowCount; r++)
            {
                var row = rows[r];
                // Each row writes only its own cells, so a short row leaves blank, unbordered
                // cells at its end.
                for (int c = 0; c < row.Count; c++)
                {
                    var cell = ws.Cell(r + 2, c + 1);
                    cell.Value = row[c];
                    cell.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                    cell.Style.Border.OutsideBorderColor = ClosedXML.Excel.XLColor.FromArgb(191, 191, 191);
                }
            }

            // Autofit columns
            ws.Columns(1, cols > 0 ? cols : 1).AdjustToContents();
        }

        public static List<ScheduleFieldId> GetFieldIds(ViewSchedule vs)
        {
            var result = new List<ScheduleFieldId>();
            var def = vs.Definition;
            for (int i = 0; i < def.GetFieldCount(); i++)
            {
                var f = def.GetField(i);
                // Hidden fields are skipped, which matches the columns the export produces.
                if (!f.IsHidden)
                    result.Add(f.FieldId);
            }
            return result;
        }

        public static List<(ElementId elemId, List<string> values)> ReadScheduleRowsWithIds(ViewSchedule vs)
        {
            var result = new List<(ElementId, List<string>)>();
            var doc = vs.Document;
            var def = vs.Definition;

            // ---- Pass 0a: get source element IDs from the collector ----
            // We run this first, so if it fails (or returns nothing) we abort before
            // touching any document state.
            List<ElementId> elemIds;
            try
            {
                // Only elements visible in this schedule's view are collected, which keeps row
                // stamping to the elements the export can show.
                elemIds = new FilteredElementCollector(doc, vs.Id)
                    .WhereElementIsNotElementType()
                    .ToElementIds()
                    .ToList();
            }
            catch { return result; }
            // An empty schedule returns an empty list before any transaction starts, so the model
            // is never touched.
            if (!elemIds.Any()) return result;

            // ---- Pass 0b: stamp a unique Mark per row + make it visible ----
            // Each element gets a unique token in its Mark parameter. If the Mark field is
            // not in the schedule it is added; a field that we added or revealed is hidden
            // again after the export. The original Mark values are restored at the end.
            var diagPath = Path.Combine(Path.GetTempPath(), "drabebex_dlink_debug.txt");
            var diag = new System.Text.StringBuilder();
            diag.AppendLine($"elemIds.Count = {elemIds.Count}");

            var originalMarks = new Dictionary<ElementId, string>();
            try
            {
                using (var tx = new Transaction(doc, "_drabebex_dlink_stamp"))
                {
                    tx.Start();
                    for (int i = 0; i < elemIds.Count; i++)
                    {
                        var el = doc.GetElement(elemIds[i]);
                        // Elements that are null, lack a Mark or have a read-only Mark get no
                        // token and no originalMarks entry, so their rows never match during
                        // read-back and are left out of the result.
                        if (el == null) { diag.AppendLine($"  [{i}] element null"); continue; }
                        var p = el.get_Parameter(PrimaryMarkParam)
                             ?? el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                        if (p == null) { diag.AppendLine($"  [{i}] Mark param NULL on {el.Id}"); continue; }
                        if (p.IsReadOnly) { diag.AppendLine($"  [{i}] Mark IsReadOnly on {el.Id}"); continue; }
                        // A null Mark is stored as "", so restoring writes an empty string back
                        // rather than null.
                        originalMarks[elemIds[i]] = p.AsString() ?? "";
                        // The token carries the index into elemIds, so "__drabebex__3" maps back
                        // to elemIds[3] once the export text is read. It also has to differ from
                        // any real Mark value, because rows whose Mark lacks the prefix are
                        // dropped later.
                        p.Set($"__drabebex__{i}");
                        diag.AppendLine($"  [{i}] stamped {el.Id} Mark=__drabebex__{i}");
                    }
                    doc.Regenerate();
                    // This transaction is committed rather than rolled back, because the export
                    // has to see the stamped values. The marks therefore stay in the model until
                    // the restore pass further down.
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                diag.AppendLine("STAMP EXCEPTION: " + ex.Message);
                File.WriteAllText(diagPath, diag.ToString());
                // On failure the whole transaction has already been undone, so no marks were
                // changed and there is nothing to restore.
                return result;
            }
            diag.AppendLine($"originalMarks.Count = {originalMarks.Count}");
            File.WriteAllText(diagPath, diag.ToString());

            // Ensure a non-hidden Mark field is present in the schedule
            bool markAdded  = false;   // we added the field → must hide it afterwards
            bool markWasOff = false;   // the field existed but was hidden → must re-hide it
            bool markShown  = false;   // the Mark field is ready for the export
            ScheduleFieldId markFieldId = null;
            int markIndex = -1;        // column index of Mark in the exported output
            try
            {
                using (var tx = new Transaction(doc, "_drabebex_dlink_markshow"))
                {
                    tx.Start();
                    int fieldIndex = -1;
                    // 1) Is Mark already in the schedule (shown or hidden)?
                    for (int i = 0; i < def.GetFieldCount(); i++)
                    {
                        long pid = Util.EidVal(def.GetField(i).ParameterId);
                        // The Mark column is matched by parameter id against both candidate
                        // parameters, in the same order used for stamping.
                        if (pid == (long)PrimaryMarkParam
                         || pid == (long)BuiltInParameter.ALL_MODEL_MARK)
                        {
                            markFieldId = def.GetField(i).FieldId;
                            fieldIndex  = i;
                            break;
                        }
                    }
                    // 2) Not in the schedule → add it from the schedulable fields
                    if (markFieldId == null)
                    {
                        foreach (var sf in def.GetSchedulableFields())
                        {
                            long pid = Util.EidVal(sf.ParameterId);
                            if (pid == (long)PrimaryMarkParam
                             || pid == (long)BuiltInParameter.ALL_MODEL_MARK)
                            {
                                markFieldId = def.AddField(sf).FieldId;
                                // AddField appends, so the new field is the last one, and its
                                // index gives the Mark position among the fields.
                                fieldIndex  = def.GetFieldCount() - 1;
                                markAdded   = true;
                                break;
                            }
                        }
                    }
                    if (markFieldId == null)
                    {
                        // If the schedule cannot show a Mark at all, markShown stays false and the
                        // method skips straight to restoring the marks, returning an empty result.
                        tx.RollBack();
                    }
                    else
                    {
                        var f = def.GetField(markFieldId);
                        if (f.IsHidden) { f.IsHidden = false; markWasOff = true; }

                        // Column index in the exported output: visible fields before Mark
                        markIndex = 0;
                        for (int i = 0; i < fieldIndex; i++)
                            if (!def.GetField(i).IsHidden) markIndex++;

                        doc.Regenerate();
                        tx.Commit();
                        markShown = true;
                    }
                }
            }
            catch { }

            if (markShown)
            {
                // ---- Pass 0c: export to a temp file, then read it back ----
                // Wrap the export in a transaction + rollback so we never leave an
                // open transaction hung around the temp read.
                string tmpDir  = Path.GetTempPath();
                string tmpName = $"drabebex_dlink_{Util.EidVal(vs.Id)}_" + Path.GetRandomFileName() + ".txt";
                string tmpPath = Path.Combine(tmpDir, tmpName);

                try
                {
                    var opts = new ViewScheduleExportOptions
                    {
                        FieldDelimiter = "\t",
                        Title          = false,
                        TextQualifier  = ExportTextQualifier.None
                    };
                    using (var tx = new Transaction(doc, "_drabebex_dlink_export"))
                    {
                        tx.Start();
                        doc.Regenerate();
                        vs.Export(tmpDir, tmpName, opts);
                        // The export reads the committed state and writes to disk, so rolling back
                        // after regenerating discards only the regeneration.
                        tx.RollBack();   // export doesn't model-alter; just close the tx cleanly
                    }
                }
                catch { /* Export unavailable; nothing to read back */ }
                finally
                {
                    // ---- Pass 0d: if WE added or revealed the Mark field, hide it again
                    // even if export fails. ----
                    if (markAdded || markWasOff)
                    {
                        try
                        {
                            using (var tx = new Transaction(doc, "_drabebex_dlink_markhide"))
                            {
                                tx.Start();
                                for (int i = 0; i < def.GetFieldCount(); i++)
                                {
                                    long pid = Util.EidVal(def.GetField(i).ParameterId);
                                    if (pid == (long)PrimaryMarkParam
                                     || pid == (long)BuiltInParameter.ALL_MODEL_MARK)
                                    {
                                        // Only the first Mark field found is hidden, which matches
                                        // the single field that was revealed or added above.
                                        def.GetField(i).IsHidden = true;
                                        break;
                                    }
                                }
                                tx.Commit();
                            }
                        }
                        catch { }
                    }
                }

                // Build token → ElementId map
                var tokenToId = new Dictionary<string, ElementId>();
                for (int i = 0; i < elemIds.Count; i++)
                    if (originalMarks.ContainsKey(elemIds[i]))
                        tokenToId[$"__drabebex__{i}"] = elemIds[i];

                // Read values from export
                if (markIndex >= 0 && File.Exists(tmpPath))
                {
                    try
                    {
                        var lines = File.ReadAllLines(tmpPath, System.Text.Encoding.UTF8);
                        bool first = true;
                        int headerCount = 0;
                        foreach (var line in lines)
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            var cells = line.Split('\t').Select(c => c.Trim()).ToList();
                            if (first)
                            {
                                // The first non-blank line is the header. It is never matched
                                // against tokens and only sets the padding width.
                                headerCount = cells.Count;
                                first = false;
                                continue;
                            }
                            // Pad short rows so indexing is safe when a column is empty
                            while (cells.Count < headerCount) cells.Add(string.Empty);
                            if (markIndex >= cells.Count) continue;
                            var markVal = cells[markIndex];
                            // Rows without a token, such as totals, group headers or unstamped
                            // elements, are skipped.
                            if (!markVal.StartsWith("__drabebex__")) continue;
                            if (!tokenToId.TryGetValue(markVal, out var elemId)) continue;
                            // The Mark column is removed so the returned values line up with the
                            // schedule's other visible columns.
                            cells.RemoveAt(markIndex);
                            result.Add((elemId, cells));
                        }
                    }
                    catch { }
                    finally { try { File.Delete(tmpPath); } catch { } }
                }
            }

            // Restore the original Mark values
            if (originalMarks.Any())
            {
                try
                {
                    using (var tx = new Transaction(doc, "_drabebex_dlink_restore"))
                    {
                        tx.Start();
                        foreach (var kv in originalMarks)
                        {
                            var elem = doc.GetElement(kv.Key);
                            if (elem == null) continue;
                            var p = elem.get_Parameter(PrimaryMarkParam)
                                 ?? elem.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                            if (p != null && !p.IsReadOnly)
                                p.Set(kv.Value);
                        }
                        tx.Commit();
                    }
                }
                catch { }
            }

            return result;
        }
    }
}
