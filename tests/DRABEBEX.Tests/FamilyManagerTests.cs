/*
 * Covers the family manager: exporting families as .rfa files into repository folders, importing
 * them back under a conflict choice, and moving instances to worksets by rule. Export paths depend
 * on the static FtmSettings values GroupByCategory, SubfolderDepth and Repositories. Those are
 * shared by every test, so the export test saves them first and restores them in a finally block.
 * Rows come from ReadFamilies or ReadFolder, and the tests change their repository or location
 * before passing them to Export or Import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace DRABEBEX.Tests
{
    public class FamilyManagerTests
    {
        /// <summary>
        /// Each call makes a new folder named by a GUID, so tests do not see each other's files.
        /// </summary>
        static string TempDir() { string d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

        [Fact]
        public void Export_TwoFamiliesAreWrittenAsRfaFilesToTheirFolder()
        {
            var m = new Model();
            m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", XYZ.Zero);
            m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", new XYZ(5, 0, 0));
            string dir = TempDir(), other = TempDir();
            // These settings are static, so they are copied here and put back in the finally block
            // below.
            bool group = FtmSettings.GroupByCategory; int depth = FtmSettings.SubfolderDepth;
            var repos = FtmSettings.Repositories.ToList();
            try
            {
                FtmSettings.GroupByCategory = true; FtmSettings.SubfolderDepth = 1;
                FtmSettings.Repositories.Clear();
                // Repository "A" points at a second folder, and that folder must stay empty
                // through every export.
                FtmSettings.Repositories.Add(new RepoEntry { Name = "A", Path = other });
                FtmSettings.Repositories.Add(new RepoEntry { Name = "B", Path = dir });
                var rows = FamExportPanel.ReadFamilies(m.Doc);
                // the Repository cell moves the row's location to the repository chosen
                foreach (var r in rows) { r.RepoName = "A"; r.RepoName = "B"; }
                // Row "A" is assigned first and "B" second, so only the last choice must set the
                // location.
                Assert.All(rows, r => Assert.Equal(dir, r.Location));
                // the panel posts its export to the family handler, as the Export button does
                var h = new FamActionHandler();
                // The handler is given an external event created from itself before Post is
                // called.
                h.Event = Autodesk.Revit.UI.ExternalEvent.Create(h);
                List<ExportResultRow> res = null;
                // `res` is only set inside the posted action, so the asserts below rely on that
                // action having run.
                h.Post(app => res = FamExportPanel.Export(app.ActiveUIDocument.Document, rows));
                Assert.All(res, r => Assert.Equal("Exported", r.Status));
                // With grouping on and depth 1, each file goes to <repo>\<category>\<family>.rfa.
                Assert.True(File.Exists(Path.Combine(dir, "Lighting Fixtures", "Downlight.rfa")));
                Assert.True(File.Exists(Path.Combine(dir, "Electrical Equipment", "Panel.rfa")));

                // a second export keeps the file it replaces as a backup
                FamExportPanel.Export(m.Doc, rows);
                // The first Downlight.rfa has been renamed with the suffix "_backup1" rather than
                // overwritten.
                Assert.True(File.Exists(Path.Combine(dir, "Lighting Fixtures", "Downlight_backup1.rfa")));

                // depth 2: Category\Family folder
                FtmSettings.SubfolderDepth = 2;
                FamExportPanel.Export(m.Doc, rows);
                // Depth 2 adds a folder named for the family below the category folder.
                Assert.True(File.Exists(Path.Combine(dir, "Electrical Equipment", "Panel", "Panel.rfa")));
                // Three exports have run, and none of them wrote into repository "A".
                Assert.Empty(Directory.GetFileSystemEntries(other));
            }
            finally
            {
                FtmSettings.GroupByCategory = group; FtmSettings.SubfolderDepth = depth;
                FtmSettings.Repositories.Clear(); foreach (var r in repos) FtmSettings.Repositories.Add(r);
                Directory.Delete(dir, true); Directory.Delete(other, true);
            }
        }

        [Fact]
        public void Import_AFamilyFileIsLoaded_AndANameConflictFollowsTheChoice()
        {
            var src = new Model();
            src.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", XYZ.Zero, type: "600mm");
            string dir = TempDir();
            try
            {
                foreach (var r in FamExportPanel.ReadFamilies(src.Doc)) r.SetLocation(dir);
                // With grouping off, the file is not put under a category folder.
                bool group = FtmSettings.GroupByCategory; FtmSettings.GroupByCategory = false;
                try { FamExportPanel.Export(src.Doc, FamExportPanel.ReadFamilies(src.Doc).Select(r => { r.SetLocation(dir); return r; }).ToList()); }
                finally { FtmSettings.GroupByCategory = group; }

                // Importing into a new model starts with no Downlight family present.
                var m = new Model();
                var rows = FamImportPanel.ReadFolder(new RepoEntry { Name = "Lib", Path = dir }, 1);
                Assert.Equal("Downlight", Assert.Single(rows).FamilyName);
                var res = FamImportPanel.Import(m.Doc, rows, ImportConflictChoice.SkipIfExists);
                Assert.Equal("Imported", Assert.Single(res).Status);
                var fam = new FilteredElementCollector(m.Doc).OfClass(typeof(Family)).Cast<Family>().Single(f => f.Name == "Downlight");
                // The category and the type name "600mm" come back from the .rfa file.
                Assert.Equal("Lighting Fixtures", fam.FamilyCategory.Name);
                Assert.Equal("600mm", ((FamilySymbol)m.Doc.GetElement(fam.GetFamilySymbolIds().Single())).Name);

                // SkipIfExists now finds the family already loaded, while LoadUpdate imports it
                // again.
                Assert.Equal("Skipped", FamImportPanel.Import(m.Doc, rows, ImportConflictChoice.SkipIfExists).Single().Status);
                Assert.Equal("Imported", FamImportPanel.Import(m.Doc, rows, ImportConflictChoice.LoadUpdate).Single().Status);
                // Loading with LoadUpdate leaves one Downlight family, not a second copy.
                Assert.Single(new FilteredElementCollector(m.Doc).OfClass(typeof(Family)).Cast<Family>(), f => f.Name == "Downlight");
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void Worksets_ARulePutsAFamilysInstancesOnItsWorkset()
        {
            var m = new Model();
            // Worksharing puts new elements on "Workset1", so that is where the panel stays.
            m.Tx(() => m.Doc.EnableWorksharing("Shared Levels and Grids", "Workset1"));
            m.Tx(() => Workset.Create(m.Doc, "E-Lighting"));
            var a = m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", XYZ.Zero);
            var b = m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", new XYZ(5, 0, 0));
            var ctx = FamWsPanel.ReadWorksets(m.Doc);
            var rows = FamWsPanel.ReadRows(m.Doc, ctx);
            // "Downlight" contains "light" and "Panel" does not, so the rule matches exactly one
            // instance.
            var rule = new FamWsRule { Category = "<All Categories>", Field = "Family Name", Condition = "Contains", Value = "light", Workset = "E-Lighting" };
            string msg = FamWsPanel.ApplyRules(m.Doc, rows, new List<FamWsRule> { rule }, ctx);
            Assert.Equal(1, rule.Matches);
            Assert.Equal("E-Lighting", m.Doc.GetWorksetTable().GetWorkset(a.WorksetId).Name);
            Assert.Equal("Workset1", m.Doc.GetWorksetTable().GetWorkset(b.WorksetId).Name);
            Assert.StartsWith("1 element(s) moved", msg);
        }
    }
}
