/*
 * Tests the shared-parameter tools. SpFileIo writes and reads the shared parameters text file.
 * SpRevitHelper binds a parameter from that file to two project categories and then removes the
 * binding. SpFamiliesPanel adds a parameter to a family used in the project, and the
 * family-document helpers set values and create types. The file-based tests write to a temp file
 * named by a GUID and delete it in finally. The binding test writes the file before pointing the
 * application's SharedParametersFilename at it, and only then calls ApplyParam.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace DRABEBEX.Tests
{
    public class SharedParamsTests
    {
        [Fact]
        public void SharedParamsFile_AGroupAndTwoParametersWrittenAreReadBack()
        {
            // A GUID name keeps tests from sharing a file, and finally removes it even when an
            // assert fails.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            try
            {
                var g = new SpGroupEntry { Id = 1, Name = "Electrical" };
                var a = new SpParamEntry { Name = "Cable Size", GroupName = "Electrical", DataType = "TEXT", Description = "the cable" };
                var b = new SpParamEntry { Name = "Load", GroupName = "Electrical", DataType = "NUMBER", Visible = false };
                g.Params.Add(a); g.Params.Add(b);
                // Success is a null result here, and Read reports its error the same way, beside
                // the groups.
                Assert.Null(SpFileIo.Write(path, new List<SpGroupEntry> { g }));
                var (groups, err) = SpFileIo.Read(path);
                Assert.Null(err);
                var back = Assert.Single(groups);
                Assert.Equal("Electrical", back.Name);
                // The test never sets the Guids, so whatever values the entries hold must come
                // back unchanged and in the order written.
                Assert.Equal(new[] { a.Guid, b.Guid }, back.Params.Select(p => p.Guid));
                Assert.Equal(new[] { "Cable Size", "Load" }, back.Params.Select(p => p.Name));
                Assert.Equal("NUMBER", back.Params[1].DataType);
                // The non-default Visible = false on the second parameter must survive the file
                // round trip.
                Assert.False(back.Params[1].Visible);
                Assert.Equal("the cable", back.Params[0].Description);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Apply_AParameterBoundToTwoCategoriesIsInTheBindingMapForBoth_AndRemovingItUnbindsIt()
        {
            var m = new Model();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            try
            {
                var g = new SpGroupEntry { Id = 1, Name = "Electrical" };
                var p = new SpParamEntry { Name = "Circuit Tag", GroupName = "Electrical", DataType = "TEXT" };
                g.Params.Add(p);
                SpFileIo.Write(path, new List<SpGroupEntry> { g });
                // The file written above becomes the application's shared parameters file before
                // ApplyParam runs.
                m.App.SharedParametersFilename = path;
                var cats = new List<Category> { m.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_LightingFixtures), m.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalEquipment) };
                // The final true goes with the instance binding asserted below.
                var r = m.Tx(() => SpRevitHelper.ApplyParam(m.UiApp, m.Doc, p, cats, true));
                // The log lines become the failure message when nothing was applied.
                Assert.True(r.ok > 0, string.Join("\n", r.log));
                // Single requires exactly one binding entry for this Guid, and both categories
                // must be listed on it.
                var bound = SpRevitHelper.ScanAllBindings(m.Doc).Single(x => x.Guid == p.Guid);
                Assert.Contains("Lighting Fixtures", bound.AssignedCats);
                Assert.Contains("Electrical Equipment", bound.AssignedCats);
                Assert.True(bound.IsInstanceBind);

                // Removal runs inside a transaction and reports true, and afterwards no entry
                // carries the Guid.
                Assert.True(m.Tx(() => SpRevitHelper.RemoveLiveBinding(m.Doc, p.Guid, p.Name)));
                Assert.DoesNotContain(SpRevitHelper.ScanAllBindings(m.Doc), x => x.Guid == p.Guid);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Families_AParameterAddedToAFamilyIsOnTheProjectsFamilyAfterTheReload()
        {
            var m = new Model();
            var fx = m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", XYZ.Zero);
            var row = new SpFamRow { Name = "Downlight", FamilyId = fx.Symbol.Family.Id };
            var p = new SpFamParam { Name = "Lamp Note", IsInstance = true };
            var log = new List<string>();
            // After the call the placed instance shows Lamp Note, so the edited family has reached
            // the project again.
            Assert.Equal(new[] { 1, 0, 0 }, SpFamiliesPanel.ApplyToFamily(m.UiApp, m.Doc, row, new List<SpFamParam> { p }, log, new HashSet<SpFamParam>()));
            Assert.NotNull(fx.LookupParameter("Lamp Note"));
        }

        [Fact]
        public void FamilyTypes_ANewTypeTakesItsOwnValue()
        {
            // A family document named Luminaire, whose one starting type also appears as Luminaire
            // in the type names checked below.
            var doc = new Document("Luminaire", true);
            // The final false makes Lamp Count a type parameter, so each type holds its own value.
            using (var t = new Transaction(doc, "p")) { t.Start(); doc.FamilyManager.AddParameter("Lamp Count", GroupTypeId.Data, SpecTypeId.Int.Integer, false); t.Commit(); }
            // This value lands on the starting Luminaire type, which keeps 2 in the asserts below.
            Assert.True(SpRevitHelper.FamSetValue(doc, "Lamp Count", "2", out string err), err);
            // The next set lands on Twin, so after FamNewType the new type is the one being
            // edited.
            Assert.True(SpRevitHelper.FamNewType(doc, "Twin", out err), err);
            Assert.True(SpRevitHelper.FamSetValue(doc, "Lamp Count", "4", out err), err);
            // Sorting keeps the check independent of the order in which the types are listed.
            Assert.Equal(new[] { "Luminaire", "Twin" }, SpRevitHelper.FamTypeNames(doc).OrderBy(x => x));
            var fm = doc.FamilyManager;
            var lamp = fm.get_Parameter("Lamp Count");
            Assert.Equal(4, fm.Types.Cast<FamilyType>().Single(x => x.Name == "Twin").AsInteger(lamp));
            Assert.Equal(2, fm.Types.Cast<FamilyType>().Single(x => x.Name == "Luminaire").AsInteger(lamp));
            Assert.False(SpRevitHelper.FamNewType(doc, "twin", out err));   // names are unique, whatever their case
        }
    }
}
