/*
 * Covers the placement tools: junction boxes placed at fixtures, box types named from line angles,
 * grid distribution, and selection by matching type. The tests that pick in the model queue
 * answers on Selection.Answers first, then run the handler or command, then check positions, hosts
 * or the resulting selection.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace DRABEBEX.Tests
{
    public class PlacementToolsTests
    {
        [Fact]
        public void JunctionBoxesGoOnTheFixturesHostWithTheTypeTheLinesGive()
        {
            var m = new Model();
            // Both fixtures get this one ceiling as host, and the boxes must end up on it too.
            var ceiling = m.Tx(() => new Ceiling(m.Doc));
            var fixtures = new[] { new XYZ(0, 0, 9), new XYZ(10, 0, 9) }.Select(p =>
            {
                var f = m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", p);
                // Host is set through reflection on the instance's property.
                m.Tx(() => typeof(FamilyInstance).GetProperty("Host").SetValue(f, ceiling));
                return f;
            }).ToList();
            m.Line(0, 0, 10, 0);    // one wire between the two: each fixture has one line → END
            // Family "JB" has types "END" and "90". One line touching each fixture must select
            // "END".
            var family = m.Tx(() =>
            {
                var end = FamilySymbol.Create(m.Doc, BuiltInCategory.OST_ElectricalFixtures, "JB", "END");
                FamilySymbol.Create(m.Doc, BuiltInCategory.OST_ElectricalFixtures, "JB", "90");
                return end.Family;
            });
            // Place returns one box per fixture: 2.
            Assert.Equal(2, AddJunctionBoxCommand.Place(m.Doc, m.Plan, fixtures, family));
            var boxes = new FilteredElementCollector(m.Doc).OfCategory(BuiltInCategory.OST_ElectricalFixtures).WhereElementIsNotElementType().Cast<FamilyInstance>().ToList();
            Assert.Equal(2, boxes.Count);
            Assert.All(boxes, b => { Assert.Same(ceiling, b.Host); Assert.Equal("END", b.Symbol.Name); });
            // One box sits exactly at the second fixture's point (10, 0, 9).
            Assert.Contains(boxes, b => ((LocationPoint)b.Location).Point.IsAlmostEqualTo(new XYZ(10, 0, 9)));
        }

        [Fact]
        public void ClassifierNamesTheBoxFromTheLineDirections()
        {
            // `d` converts degrees to radians, which is the unit Classify takes.
            double d = System.Math.PI / 180;
            // Two opposite lines make THROUGH, two at a right angle make "90", three make TRIPLE
            // and four make CROSS.
            Assert.Equal("THROUGH", JBoxTypeClassifier.Classify(new List<double> { 0, 180 * d }));
            Assert.Equal("90", JBoxTypeClassifier.Classify(new List<double> { 0, 90 * d }));
            Assert.Equal("TRIPLE", JBoxTypeClassifier.Classify(new List<double> { 0, 90 * d, 180 * d }));
            Assert.Equal("CROSS", JBoxTypeClassifier.Classify(new List<double> { 0, 90 * d, 180 * d, 270 * d }));
            // With no lines there is no type, and Classify returns null.
            Assert.Null(JBoxTypeClassifier.Classify(new List<double>()));
        }

        [Fact]
        public void DistributePutsTheElementsAtTheCellCentres()
        {
            var m = new Model();
            // The four fixtures start on a diagonal at z = 8. Only x and y change, so z stays 8.
            var els = Enumerable.Range(0, 4).Select(i => m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(i, i, 8))).ToList();
            var h = new DistributeExternalEventHandler
            {
                PendingRequest = DistributeExternalEventHandler.RequestType.PickBoundaryAndDistribute,
                Rows = 2, Cols = 2, AngleDeg = 0, SelectedIds = els.Select(e => e.Id).ToList()
            };
            string done = null;
            h.OnComplete = (ok, msg) => done = msg;
            // The two picked corners set a 20 × 10 boundary. A 2 × 2 grid splits it into 10 × 5
            // cells with centres at x 5 or 15 and y 2.5 or 7.5.
            m.UiDoc.Selection.Answers.Enqueue(new XYZ(0, 0, 0));
            m.UiDoc.Selection.Answers.Enqueue(new XYZ(20, 10, 0));
            h.Execute(m.UiApp);
            Assert.StartsWith("✓", done);
            var pts = els.Select(e => ((LocationPoint)e.Location).Point).ToList();
            // The first element goes to the top-left centre (5, 7.5) and the fourth to the
            // bottom-right centre (15, 2.5).
            Assert.True(pts[0].IsAlmostEqualTo(new XYZ(5, 7.5, 8)) && pts[3].IsAlmostEqualTo(new XYZ(15, 2.5, 8)));
        }

        [Fact]
        public void DistributeRefusesAGridThatDoesNotFitTheSelection()
        {
            var m = new Model();
            var h = new DistributeExternalEventHandler { PendingRequest = DistributeExternalEventHandler.RequestType.PickBoundaryAndDistribute, Rows = 2, Cols = 2,
                SelectedIds = new List<ElementId> { m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", XYZ.Zero).Id } };
            string msg = null;
            h.OnComplete = (ok, s) => msg = s;
            h.Execute(m.UiApp);
            // A 2 × 2 grid needs 4 elements but 1 is selected, so 4 − 1 = 3 are missing.
            Assert.Contains("missing 3", msg);
        }

        [Fact]
        public void MatchTypeSelectsOnlyTheSeedsTypeInsideTheBox()
        {
            var m = new Model();
            var a1 = m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(0, 0, 8));
            var a2 = m.Tx(() => m.Doc.Create.NewFamilyInstance(new XYZ(5, 0, 8), a1.Symbol, m.Level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural));
            var outside = m.Tx(() => m.Doc.Create.NewFamilyInstance(new XYZ(50, 0, 8), a1.Symbol, m.Level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural));
            // This instance is inside the box but belongs to another family, so it must not be
            // selected.
            var b = m.Instance(BuiltInCategory.OST_LightingFixtures, "Panel Light", new XYZ(3, 0, 8));
            // The current selection gives the seed whose type is matched.
            m.UiDoc.Selection.SetElementIds(new List<ElementId> { a1.Id });
            // The box spans x −2 to 8, so the instance at x = 50 falls outside.
            m.UiDoc.Selection.Answers.Enqueue(new Autodesk.Revit.UI.Selection.PickedBox(new XYZ(-2, -2, 0), new XYZ(8, 2, 0)));
            string msg = "";
            Assert.Equal(Result.Succeeded, new MatchTypeSelectCommand().Execute(new ExternalCommandData(m.UiApp), ref msg, new ElementSet()));
            // Only a1 and a2 are both the seed's type and inside the box.
            Assert.Equal(new[] { a1.Id, a2.Id }.OrderBy(i => i.Value), m.UiDoc.Selection.GetElementIds().OrderBy(i => i.Value));
        }
    }
}
