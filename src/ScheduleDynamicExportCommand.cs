using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;

namespace DRABEBEX
{
    /// <summary>Dynamic Export: each picked schedule goes to a sheet whose first column is the
    /// element id of the row; a hidden sheet names each sheet's schedule and the parameter of each
    /// column, so Import Back can write edited cells to those parameters.</summary>
    [Transaction(TransactionMode.Manual)]
    public class ScheduleDynamicExportCommand : IExternalCommand
    {
        internal const string IdHeader = "ElementId";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Document doc = commandData.Application.ActiveUIDocument.Document;
                var all = ScheduleExcelUtil.GetExportableSchedules(doc);
                if (all.Count == 0) { DrabebexMsg.Task("Dynamic Export", "No schedules found in this project."); return Result.Cancelled; }
                var dlg = new SchedulePickerDialog(all, "DYNAMIC EXPORT — DRABEBEX");
                if (dlg.ShowDialog() != true || dlg.SelectedSchedules.Count == 0) return Result.Cancelled;
                var save = new Microsoft.Win32.SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = ScheduleExportCommand.Safe(doc.Title) + " Dynamic.xlsx" };
                if (save.ShowDialog() != true) return Result.Cancelled;
                int rows = Export(dlg.SelectedSchedules, save.FileName);
                DrabebexMsg.Task("Dynamic Export", $"Exported: {dlg.SelectedSchedules.Count} schedule(s), {rows} row(s).\nEdit the values, then use Import Back.");
                return Result.Succeeded;
            }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        /// <summary>The parameter name of each column that ReadScheduleRowsWithIds returns: the
        /// visible fields, without the Mark field it uses to find the rows.</summary>
        internal static List<string> ColumnParams(ViewSchedule vs)
        {
            var def = vs.Definition;
            return ScheduleExcelUtil.GetFieldIds(vs).Select(def.GetField)
                .Where(f => Util.EidVal(f.ParameterId) != -1002024 && Util.EidVal(f.ParameterId) != (long)BuiltInParameter.ALL_MODEL_MARK)
                .Select(f => f.GetName()).ToList();
        }

        /// <summary>Writes the workbook; returns the number of element rows.</summary>
        internal static int Export(List<ViewSchedule> schedules, string path)
        {
            int total = 0;
            using var wb = new XLWorkbook();
            var meta = wb.Worksheets.Add(ScheduleExcelUtil.MetaSheetName);
            int m = 1;
            foreach (var vs in schedules)
            {
                var names = ColumnParams(vs);
                var rows = ScheduleExcelUtil.ReadScheduleRowsWithIds(vs);
                string sheet = ScheduleExportCommand.SheetName(wb, vs.Name);
                var ws = wb.Worksheets.Add(sheet);
                ScheduleExcelUtil.FillSheet(ws, new[] { IdHeader }.Concat(names).ToList(),
                    rows.Select(r => new[] { Util.EidVal(r.elemId).ToString() }.Concat(r.values).ToList()).ToList());
                meta.Cell(m, 1).Value = sheet;
                meta.Cell(m, 2).Value = vs.UniqueId;
                for (int i = 0; i < names.Count; i++) meta.Cell(m, i + 3).Value = names[i];
                m++;
                total += rows.Count;
            }
            meta.Hide();
            wb.SaveAs(path);
            return total;
        }
    }
}
