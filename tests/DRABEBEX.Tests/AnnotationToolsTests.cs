/*
 * Tests for the annotation tools: tag leaders and heads, centre-to-centre dimensions, the scan for
 * undimensioned elements, and the list of hosted elements. Each test builds its own Model and
 * places lighting or electrical fixtures. It then calls the tool's static core or action directly
 * with the Model's document, plan view and selection, and checks the resulting geometry or the
 * returned rows. ThreeTags is the shared setup for the two tag tests. It leaves three tags
 * selected, so tools that read the current selection act on them.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace DRABEBEX.Tests
{
    public class AnnotationToolsTests
    {
        /// <summary>
        /// Places three downlights 4 ft apart along X and tags each one by category, with staggered
        /// heads. For i = 2 the fixture is at (8, 0, 0) and the head at (2*4 + 1 + 2, 3 + 2, 0) =
        /// (11, 5, 0). The heads end up at (1, 3), (6, 4) and (11, 5).
        /// </summary>
        private static IndependentTag[] ThreeTags(Model m)
        {
            var tags = new IndependentTag[3];
            for (int i = 0; i < 3; i++)
            {
                var fi = m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(i * 4, 0, 0));
                // k holds this iteration's value, because a for loop has one shared i that a
                // lambda would otherwise read at whatever value it holds when the lambda runs.
                int k = i;
                tags[i] = m.Tx(() => IndependentTag.Create(m.Doc, m.Plan.Id, new Reference(fi), true, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, new XYZ(k * 4 + 1 + k, 3 + k, 0)));
            }
            // The selection is set only after all three tags exist, so it holds exactly those
            // three.
            m.UiDoc.Selection.SetElementIds(tags.Select(t => t.Id).ToList());
            return tags;
        }

        [Fact]
        public void LeaderVerticalPutsEveryElbowAtTheLowestHead()
        {
            var m = new Model();
            var tags = ThreeTags(m);
            string msg = "";
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, LeaderAlignCore.Run(m.UiDoc, false, ref msg));
            // The heads sit at Y = 3, 4 and 5, so the lowest is tag 0 at Y = 3 and every elbow
            // must land on 3.0 to nine places. Each elbow is read through a reference to the tag's
            // first tagged fixture.
            Assert.All(tags, t => Assert.Equal(3.0, t.GetLeaderElbow(new Reference(m.Doc.GetElement(t.GetTaggedLocalElementIds().First()))).Y, 9));
        }

        [Fact]
        public void AlignHeadsLinesTheHeadsUpOnThePickedTag()
        {
            var m = new Model();
            var tags = ThreeTags(m);
            // Queues tags[1] as the answer to the pick the action asks for, so the middle head at
            // (6, 4) is the reference.
            m.UiDoc.Selection.Answers.Enqueue(tags[1]);
            // The heads span 10 ft in X (1 to 11) but only 2 ft in Y (3 to 5), so every head
            // should take Y = 4 from the picked tag.
            Model.Quietly(() => LeaderToolsActions.AlignHeads(m.UiDoc, m.Doc));
            // The heads spread more across X than up Y, so they are put on one row.
            Assert.All(tags, t => Assert.Equal(tags[1].TagHeadPosition.Y, t.TagHeadPosition.Y, 9));
        }
    
        [Fact]
        public void DimProDimensionsTheTwoElementsCentreToCentre()
        {
            var m = new Model();
            var a = m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(0, 0, 0));
            var b = m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(6, 0, 0));
            List<ElementId> temp = null;
            // The point (3, -2, 0) lies midway between the fixtures and below them, where the
            // dimension line goes; a null return means no error.
            string err = m.Tx(() => DimProActions.CreateDimensions(m.Doc, m.Plan, new List<Element> { a, b }, new XYZ(3, -2, 0), out temp));
            Assert.Null(err);
            var dim = Assert.Single(new FilteredElementCollector(m.Doc, m.Plan.Id).OfClass(typeof(Dimension)).Cast<Dimension>());
            Assert.Equal(2, dim.References.Size);
            // The fixtures stand at X = 0 and X = 6, so the centre-to-centre value is 6 ft.
            Assert.Equal(6.0, dim.Value.Value, 6);
        }

        [Fact]
        public void NoDimensionFindsTheElementsNoDimensionReferences()
        {
            var m = new Model();
            var a = m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(0, 0, 0));
            var b = m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(6, 0, 0));
            var c = m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(12, 0, 0));
            // Only a and b are dimensioned, which leaves c at X = 12 as the one fixture no
            // dimension references.
            m.Tx(() => { var r = new ReferenceArray(); r.Append(new Reference(a)); r.Append(new Reference(b)); m.Doc.Create.NewDimension(m.Plan, Line.CreateBound(new XYZ(0, -1, 0), new XYZ(6, -1, 0)), r); });
            Assert.Equal(new[] { c.Id }, NoDimensionCommand.Scan(m.Doc, m.Plan, false).Select(r => r.Id));
        }

        [Fact]
        public void ShowHostsListsEachHostedElementWithItsHost()
        {
            var m = new Model();
            var wall = m.Tx(() => new Wall(m.Doc));
            m.Tx(() => wall.Name = "Basic Wall");
            var sym = m.Tx(() => FamilySymbol.Create(m.Doc, BuiltInCategory.OST_ElectricalFixtures, "Socket", "Double"));
            // Passing the wall as host makes the socket a hosted element; the downlight below is
            // placed without a host.
            var socket = m.Tx(() => m.Doc.Create.NewFamilyInstance(new XYZ(1, 0, 1), sym, wall, Autodesk.Revit.DB.Structure.StructuralType.NonStructural));
            m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(5, 0, 9));   // free-standing: no row
            var rows = ShowElementHostsCommand.CollectRows(m.Doc, m.Plan, true);
            // Exactly one row: the free-standing downlight gives none.
            var row = Assert.Single(rows);
            Assert.Equal(socket.Id, row.Id);
            Assert.True(row.HasHost);
            Assert.Equal(wall.Id, row.HostId);
        }
    }
}
