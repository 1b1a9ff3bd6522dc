/*
 * Tests the round trip between a Revit schedule and Excel workbooks read through ClosedXML. A
 * shared fixture builds a model with three lighting fixtures whose Comments are "c" plus their
 * type name, and a schedule of Family, Type and Comments. The export tests open the written file
 * and check its header, rows and locale-based number conversion. The import-back test edits one
 * cell of an exported workbook and reads it into the model again. The last test builds a workbook
 * from scratch and checks which of its headers become schedule fields.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using Xunit;

namespace DRABEBEX.Tests
{
    public class ScheduleExcelTests
    {
        /// <summary>
        /// Creates a fresh, randomly named directory under the temp path and returns the given file
        /// name inside it, so every test can reuse names like "out.xlsx" without clashing; the file
        /// itself is not created here.
        /// </summary>
        private static string Tmp(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, name);

        /// <summary>Three fixtures with comments, and a schedule of Family, Type and Comments.</summary>
        private static (Model m, ViewSchedule vs, List<FamilyInstance> fx) Scheduled()
        {
            var m = new Model();
            // Types are T1, T2 and T3 at x = 1, 2 and 3, so the next step gives the Comments cT1,
            // cT2 and cT3.
            var fx = Enumerable.Range(1, 3).Select(i => m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(i, 0, 9), type: "T" + i)).ToList();
            m.Tx(() => { foreach (var f in fx) f.LookupParameter("Comments").Set("c" + f.Symbol.Name); });
            var vs = m.Tx(() =>
            {
                var s = ViewSchedule.CreateSchedule(m.Doc, new ElementId(BuiltInCategory.OST_LightingFixtures));
                foreach (var n in new[] { "Family", "Type", "Comments" })
                    s.Definition.AddField(s.Definition.GetSchedulableFields().First(f => f.GetName(m.Doc) == n));
                return s;
            });
            return (m, vs, fx);
        }

        [Fact]
        public void ExportWritesTheHeaderAndEveryRow()
        {
            var (m, vs, _) = Scheduled();
            var path = Tmp("out.xlsx");
            var files = ScheduleExportCommand.Export(new List<ViewSchedule> { vs }, new ScheduleExportSettings { SeparateSheets = true, MergeSpreadsheets = false }, path);
            using var wb = new XLWorkbook(Assert.Single(files));
            var ws = wb.Worksheets.Single();
            Assert.Equal(new[] { "Family", "Type", "Comments" }, ws.Row(1).CellsUsed().Select(c => c.GetString()));
            // One header row plus one row for each of the three fixtures.
            Assert.Equal(4, ws.RowsUsed().Count());
            // Row 1 is the header, so row 3 is the second fixture, and column 3 is Comments: cT2.
            Assert.Equal("cT2", ws.Cell(3, 3).GetString());
        }

        [Fact]
        public void ExportConvertsNumbersWrittenInTheChosenLocale()
        {
            var (m, vs, fx) = Scheduled();
            // In German notation the dot groups thousands and the comma marks decimals, so
            // "1.234,5" should be read as 1234.5.
            m.Tx(() => fx[0].LookupParameter("Comments").Set("1.234,5"));
            var path = Tmp("num.xlsx");
            var set = new ScheduleExportSettings { SeparateSheets = false, MergeSpreadsheets = true, ConvertNumberFormat = true, NumberFormatLocale = "German (Germany) [de-DE]" };
            using var wb = new XLWorkbook(Assert.Single(ScheduleExportCommand.Export(new List<ViewSchedule> { vs }, set, path)));
            var rows = wb.Worksheets.Single().RowsUsed().ToList();
            // In this merged layout the asserts place the first fixture at index 2, with two used
            // rows ahead of it, so index 3 is the second fixture.
            Assert.Equal(1234.5, rows[2].Cell(3).GetDouble());
            Assert.Equal("cT2", rows[3].Cell(3).GetString());
            // A comment that isn't a number in the chosen locale stays text instead of being
            // converted.
            Assert.Equal(XLDataType.Text, rows[3].Cell(3).DataType);
        }

        [Fact]
        public void ImportBackWritesOnlyTheEditedCell()
        {
            var (m, vs, fx) = Scheduled();
            var path = Tmp("dyn.xlsx");
            // The expected 3 matches the three scheduled fixtures.
            Assert.Equal(3, ScheduleDynamicExportCommand.Export(new List<ViewSchedule> { vs }, path));
            using (var wb = new XLWorkbook(path))
            {
                var ws = wb.Worksheet(vs.Name);
                // Column 1 holds the element id, so the row is found by the second fixture's id;
                // Skip(1) passes over the header.
                var row = ws.RowsUsed().Skip(1).First(r => r.Cell(1).GetString() == fx[1].Id.Value.ToString());
                // With the id in column 1, Comments sits in column 4 here.
                row.Cell(4).Value = "edited";
                // The using block disposes the workbook before Import opens the same file.
                wb.Save();
            }
            Assert.Equal((1, 0), ScheduleDynamicImportCommand.Import(m.Doc, path));
            // Only the second fixture changes; the others keep the values the fixture set.
            Assert.Equal(new[] { "cT1", "edited", "cT3" }, fx.Select(f => f.LookupParameter("Comments").AsString()));
        }

        [Fact]
        public void ImportSchedulesMakesAColumnForEachKnownHeader()
        {
            var m = new Model();
            m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", XYZ.Zero);
            // The file name without its extension becomes the schedule's name, as the assert below
            // checks.
            var path = Tmp("Lighting Register.xlsx");
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Sheet1");
                // Type and Comments match fields of lighting fixtures, while Supplier is expected
                // to come back in missing.
                ws.Cell(1, 1).Value = "Type"; ws.Cell(1, 2).Value = "Comments"; ws.Cell(1, 3).Value = "Supplier";
                wb.SaveAs(path);
            }
            var vs = ImportExcelAsScheduleCommand.Create(m.Doc, path, new ElementId(BuiltInCategory.OST_LightingFixtures), out var missing);
            Assert.Equal("Lighting Register", vs.Name);
            // Fields follow the header order, with the unmatched header left out.
            Assert.Equal(new[] { "Type", "Comments" }, Enumerable.Range(0, vs.Definition.GetFieldCount()).Select(i => vs.Definition.GetField(i).GetName()));
            Assert.Equal(new[] { "Supplier" }, missing);
        }
    }
}
