/*
 * Tests for clash detection and quantity takeoff. The clash test checks which elements count as
 * candidates. It then runs the private TryIntersectSafely on two crossing conduits and on two
 * conduits apart. The takeoff test places fixtures on two levels and checks the grouped rows.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Xunit;

namespace DRABEBEX.Tests
{
    public class ClashQtoTests
    {
        /// <summary>
        /// Takes the first geometry object of the element as its solid.
        /// </summary>
        private static Solid SolidOf(Element e) => (Solid)e.get_Geometry(new Options()).First();

        [Fact]
        public void ClashFindsTheOverlappingRunsAndNotTheOneApart()
        {
            var m = new Model();
            var ct = m.ConduitType();
            // Conduit a runs along X at Y = 0 and b along Y at X = 5, so they cross at (5, 0, 10);
            // the third runs parallel to a, 20 ft away.
            var a = m.Tx(() => Conduit.Create(m.Doc, ct.Id, new XYZ(0, 0, 10), new XYZ(10, 0, 10), m.Level.Id));
            var b = m.Tx(() => Conduit.Create(m.Doc, ct.Id, new XYZ(5, -5, 10), new XYZ(5, 5, 10), m.Level.Id));
            var apart = m.Tx(() => Conduit.Create(m.Doc, ct.Id, new XYZ(0, 20, 10), new XYZ(10, 20, 10), m.Level.Id));
            Assert.True(ClashDetectionCommand.IsClashCandidate(a) && ClashDetectionCommand.IsClashCandidate(b));
            Assert.True(ClashDetectionCommand.IsClashableCategory(m.Instance(BuiltInCategory.OST_GenericModel, "Box", XYZ.Zero)));
            // The third slot starts null and receives the intersection solid, which is read back
            // from the array.
            object[] Args(Element x, Element y) => new object[] { SolidOf(x), SolidOf(y), null };
            var hit = Args(a, b);
            Assert.True((bool)Model.Call(typeof(ClashDetectionRunner), "TryIntersectSafely", hit));
            Assert.True(((Solid)hit[2]).Volume > 0);
            var miss = Args(a, apart);
            Model.Call(typeof(ClashDetectionRunner), "TryIntersectSafely", miss);
            // A miss may give either no solid or an empty one.
            Assert.True(miss[2] == null || ((Solid)miss[2]).Volume == 0);
        }

        [Fact]
        public void TakeoffCountsByLevelFamilyAndType()
        {
            var m = new Model();
            // Level 2 at 12 ft.
            var l2 = m.Tx(() => Level.Create(m.Doc, 12));
            m.Tx(() => l2.Name = "Level 2");
            m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(0, 0, 9), type: "600");
            var a2 = m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(2, 0, 9), type: "600");
            m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(4, 0, 9), type: "1200");
            // A copy of a2's type placed on Level 2, which makes a separate row.
            var up = m.Tx(() => m.Doc.Create.NewFamilyInstance(new XYZ(0, 0, 20), a2.Symbol, l2, Autodesk.Revit.DB.Structure.StructuralType.NonStructural));
            var rows = QuantityTakeoffCommand.BuildRows(m.Doc, m.Plan, new ElementId(BuiltInCategory.OST_LightingFixtures), true);
            // Rows are grouped by level and type and ordered by level, then by type name as text,
            // so "1200" comes before "600".
            Assert.Equal(new[] { ("Level 1", "1200", 1), ("Level 1", "600", 2), ("Level 2", "600", 1) },
                rows.Select(r => (r.Level, r.Type, r.Count)));
            Assert.All(rows, r => Assert.Equal("Downlight", r.Family));
            // The last row, Level 2, holds the upper fixture's id.
            Assert.Contains(up.Id, rows.Last().Ids);
        }
    }
}
