/*
 * Runs the detail-line tools on a fresh Model in each test and reads the results back through
 * Curves, the curve elements owned by the plan view. The fillet test reaches a non-public method
 * by reflection, so renaming it or changing its parameters fails only at run time.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Xunit;

namespace DRABEBEX.Tests
{
    public class DetailLineToolsTests
    {
        /// <summary>
        /// Cast throws if the plan view holds any curve element that is not a DetailCurve.
        /// </summary>
        private static List<DetailCurve> Curves(Model m) =>
            new FilteredElementCollector(m.Doc, m.Plan.Id).OfClass(typeof(CurveElement)).Cast<DetailCurve>().ToList();

        [Fact]
        public void CadToDetailDrawsOnlyTheChosenLayer()
        {
            var m = new Model();
            // Two entries sit on E-LIGHT, a line and a three-point polyline, and one sits on
            // A-WALL; the translation moves all of them 100 along X.
            m.Tx(() => ImportInstance.Create(m.Doc, m.Plan, "site.dwg", new (string, GeometryObject)[]
            {
                ("E-LIGHT", Line.CreateBound(new XYZ(0, 0, 0), new XYZ(5, 0, 0))),
                ("E-LIGHT", PolyLine.Create(new List<XYZ> { new XYZ(0, 2, 0), new XYZ(5, 2, 0), new XYZ(5, 6, 0) })),
                ("A-WALL", Line.CreateBound(new XYZ(0, 4, 0), new XYZ(5, 4, 0))),
            }, Transform.CreateTranslation(new XYZ(100, 0, 0))));
            m.Line(0, 20, 1, 20);   // makes the default line style exist
            // Only E-LIGHT is mapped, so the count is 1 for the line plus 2 for the polyline's
            // segments, giving 3; the total of 4 adds the line drawn just above.
            int made = CadToDetailLineCommand.Convert(m.Doc, m.Plan, new Dictionary<string, string> { ["E-LIGHT"] = "Thin Lines" });
            Assert.Equal(3, made);
            Assert.Equal(4, Curves(m).Count);
            // The polyline's last point (5, 6, 0), shifted by the translation, gives (105, 6, 0).
            Assert.Contains(Curves(m), c => c.GeometryCurve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(105, 6, 0)));
            Assert.DoesNotContain(Curves(m), c => c.GeometryCurve.GetEndPoint(0).Y == 4);
        }

        [Fact]
        public void WireToDetailReplacesTheWireByItsStartToEndLine()
        {
            var m = new Model();
            var wt = m.Tx(() => new WireType(m.Doc));
            var w = m.Tx(() => Wire.Create(m.Doc, wt.Id, m.Plan.Id, WiringType.Chamfer, new List<XYZ> { new XYZ(0, 0, 0), new XYZ(3, 2, 0), new XYZ(6, 0, 0) }, null, null));
            Assert.Equal(1, WireToDetailLineCommand.Convert(m.Doc, new List<Wire> { w }));
            var line = Assert.Single(Curves(m)).GeometryCurve;
            // The wire through (0,0), (3,2) and (6,0) becomes one line from its first to its last
            // point, and the wire element is gone.
            Assert.True(line.GetEndPoint(0).IsAlmostEqualTo(new XYZ(0, 0, 0)) && line.GetEndPoint(1).IsAlmostEqualTo(new XYZ(6, 0, 0)));
            Assert.Null(m.Doc.GetElement(w.Id));
        }

        [Fact]
        public void FilletLinesTrimsTheCornerAndAddsTheArc()
        {
            var m = new Model();
            var a = (DetailLine)m.Line(0, 0, 10, 0);
            var b = (DetailLine)m.Line(10, 0, 10, 10);
            // The lines meet at a right angle at (10, 0), so with radius 2 each tangent point lies
            // 2 from the corner: (8, 0) and (10, 2).
            var r = m.Tx(() => typeof(FilletDetailLinesCommand).GetMethod("AddNewFillets", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(new FilletDetailLinesCommand(), new object[] { m.Doc, m.Plan, new List<DetailLine> { a, b }, 2.0 }));
            Assert.Equal((1, 0, 0), ((int, int, int))r);
            var arc = Assert.Single(Curves(m).OfType<DetailArc>());
            Assert.Equal(2.0, ((Arc)arc.GeometryCurve).Radius, 6);
            var lines = Curves(m).OfType<DetailLine>().Select(l => l.GeometryCurve).ToList();
            Assert.Contains(lines, l => l.GetEndPoint(0).IsAlmostEqualTo(new XYZ(8, 0, 0)) || l.GetEndPoint(1).IsAlmostEqualTo(new XYZ(8, 0, 0)));
        }

        [Fact]
        public void HomeRunSplitsAnArcRunWhereABranchMeetsIt()
        {
            // A quarter circle of radius 10 about the origin; its midpoint is about (7.07, 7.07),
            // and the branch runs outward along that radius.
            var arc = Arc.Create(new XYZ(10, 0, 0), new XYZ(0, 10, 0), new XYZ(10 * System.Math.Sqrt(0.5), 10 * System.Math.Sqrt(0.5), 0));
            var mid = arc.Evaluate(0.5, true);
            var tee = HRUtil.BuildTee(new List<Curve> { arc, Line.CreateBound(mid, mid * 2) });
            Assert.NotNull(tee);
            Assert.True(tee.Junction.IsAlmostEqualTo(mid, 1e-3));
        }

        [Fact]
        public void HomeRunDrawsParallelBranchesAtTheOffset()
        {
            var m = new Model();
            var guide = m.Line(0, 0, 20, 0);
            m.Line(5, 0, 5, 8);    // a branch on the left of the run
            var before = Curves(m).Select(c => c.Id).ToHashSet();
            var res = Autodesk.Revit.UI.Result.Failed;
            Model.Quietly(() => res = HomeRunCommand.RunDraw(m.UiDoc, new List<Curve> { guide.GeometryCurve }, new HashSet<ElementId> { guide.Id },
                new XYZ(20, 0, 0), 100, 0, "Thin Lines"));
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, res);
            var drawn = Curves(m).Where(c => !before.Contains(c.Id)).Select(c => c.GeometryCurve).OfType<Line>().ToList();
            Assert.NotEmpty(drawn);
            // The first branch sits half a spacing (50 mm) off the guide.
            Assert.Contains(drawn, l => System.Math.Abs(System.Math.Abs(l.GetEndPoint(0).Y) - 50 / 304.8) < 1e-6 && System.Math.Abs(l.GetEndPoint(0).Y - l.GetEndPoint(1).Y) < 1e-9);

            // a guide that ends in a bend: the copy follows the bend with an arc
            m = new Model();
            guide = m.Line(0, 0, 10, 0);
            // A quarter circle of radius 5 about (10, 5), from (10, 0) to (15, 5); it is passed
            // only as geometry, so the copy is the one arc in the view.
            var bend = Arc.Create(new XYZ(10, 0, 0), new XYZ(15, 5, 0), new XYZ(10 + 5 * System.Math.Sqrt(0.5), 5 - 5 * System.Math.Sqrt(0.5), 0));
            m.Line(5, 0, 5, 8);
            Model.Quietly(() => res = HomeRunCommand.RunDraw(m.UiDoc, new List<Curve> { guide.GeometryCurve, bend }, new HashSet<ElementId> { guide.Id },
                new XYZ(15, 5, 0), 100, 0, "Thin Lines"));
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, res);
            var copy = Assert.Single(Curves(m).Select(c => c.GeometryCurve).OfType<Arc>());
            // The branch side faces the bend's centre, so the copy runs inside it: 5 less 50 mm in
            // feet, about 4.836.
            Assert.Equal(5 - 50 / 304.8, copy.Radius, 6);
        }
    }
}
