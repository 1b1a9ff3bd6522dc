/*
 * Exports two sheets to PDF and DWG and checks the file names that the naming tokens build. Each
 * sheet's base name comes from BuildFileName and goes unchanged to both private export steps.
 * Those steps share one log, so its counts cover all four exports. The file names show how
 * characters that are not allowed in a name come out.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace DRABEBEX.Tests
{
    public class ExporterTests
    {
        [Fact]
        public void SheetsExportUnderTheNamesTheTokensMake()
        {
            var m = new Model();
            // Both sheets are made in a single transaction, and the list the lambda returns
            // becomes `sheets`.
            var sheets = m.Tx(() =>
            {
                var a = ViewSheet.Create(m.Doc, ElementId.InvalidElementId); a.SheetNumber = "E-101"; a.Name = "Lighting Layout";
                var b = ViewSheet.Create(m.Doc, ElementId.InvalidElementId); b.SheetNumber = "E-102"; b.Name = "Power: Ground/First";
                return new List<ViewSheet> { a, b };
            });
            // The "Project Number" token reads this value, so every name starts with "P-7".
            m.Tx(() => m.Doc.ProjectInformation.get_Parameter(BuiltInParameter.PROJECT_NUMBER).Set("P-7"));
            // A random folder keeps the directory listing below down to this run's four files.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // The four tokens are joined with "_". For the first sheet that gives
            // "P-7_x_E-101_Lighting Layout", and the literal "x" appears as written.
            var res = new DrabebexExporterResult
            {
                Sheets = sheets, ExportPdf = true, ExportDwg = true, OutputFolder = folder, Separator = "_",
                NamingTokens = new List<DrabebexNamingToken> { DrabebexNamingToken.Param("Project Number"), DrabebexNamingToken.Literal("x"), DrabebexNamingToken.Param("Sheet Number"), DrabebexNamingToken.Param("Sheet Name") }
            };
            var log = new DrabebexExporterLog();
            foreach (var s in sheets)
            {
                string baseName = DrabebexExporterCommand.BuildFileName(s, res.NamingTokens, res.Separator, m.Doc);
                // Model.Call reaches the private static steps through reflection and rethrows the
                // inner exception, so a failure inside an export fails the test with its own
                // error.
                Model.Call(typeof(DrabebexExporterCommand), "ExportOnePdf", m.Doc, s, baseName, folder, res, log);
                Model.Call(typeof(DrabebexExporterCommand), "ExportOneDwg", m.Doc, s, baseName, folder, res, log);
            }
            // Two sheets times two formats gives four successes and no failures.
            Assert.Equal((4, 0), (log.OkCount, log.FailCount));
            var files = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToList();
            // The ":" and "/" in "Power: Ground/First" each become "_" while the space stays,
            // giving "Power_ Ground_First". Ordinal sorting puts each .dwg before its .pdf.
            Assert.Equal(new[] { "P-7_x_E-101_Lighting Layout.dwg", "P-7_x_E-101_Lighting Layout.pdf", "P-7_x_E-102_Power_ Ground_First.dwg", "P-7_x_E-102_Power_ Ground_First.pdf" }, files);
            // files[3] is the E-102 PDF. Its text still holds the raw sheet number and name, so
            // only the file name is altered.
            Assert.Contains("view: E-102 - Power: Ground/First", File.ReadAllLines(Path.Combine(folder, files[3])));
        }
    }
}
