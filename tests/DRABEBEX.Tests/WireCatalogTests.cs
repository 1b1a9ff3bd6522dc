/*
 * Tests conduit run tracing and cable sizing. The first test joins two conduits with an elbow at
 * (10, 0, 10). It reaches private static methods of WriteWireInfoToConduit by reflection,
 * TraverseConduitRun through Model.Call and BuildRunPath directly. The second test checks
 * SizeFor's breaker-to-size steps, then sizes one power circuit in a model and reads the written
 * cable text.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Xunit;

namespace DRABEBEX.Tests
{
    public class WireCatalogTests
    {
        [Fact]
        public void WriteWireInfo_ARunThroughAnElbowIsFoundWholeAndItsPathTurnsAtTheCorner()
        {
            var m = new Model();
            var ct = m.ConduitType();
            // a runs along X at height 10, and b runs along Y from its corner at (10, 0, 10) to
            // (10, 8, 10).
            var a = m.Tx(() => Conduit.Create(m.Doc, ct.Id, new XYZ(0, 0, 10), new XYZ(10, 0, 10), m.Level.Id));
            var b = m.Tx(() => Conduit.Create(m.Doc, ct.Id, new XYZ(10, 0, 10), new XYZ(10, 8, 10), m.Level.Id));
            m.Tx(() => m.Doc.Create.NewElbowFitting(a.ConnectorManager.Lookup(1), b.ConnectorManager.Lookup(0)));
            // Starting from b, the trace must reach a through the elbow fitting.
            var run = (List<Conduit>)Model.Call(typeof(WriteWireInfoToConduit), "TraverseConduitRun", m.Doc, b);
            // Both id lists are sorted, so the order of the trace doesn't matter.
            Assert.Equal(new[] { b.Id, a.Id }.OrderBy(i => i.Value), run.Select(c => c.Id).OrderBy(i => i.Value));

            // BuildRunPath is found by its name and its two parameters, and it gets the conduit
            // list and null.
            object[] args = { new List<Conduit> { a, b }, null! };
            var path = (List<XYZ>)typeof(WriteWireInfoToConduit).GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Single(x => x.Name == "BuildRunPath" && x.GetParameters().Length == 2).Invoke(null, args)!;
            // Either free end may start the path, so both are accepted.
            Assert.True(path.First().DistanceTo(new XYZ(0, 0, 10)) < 1e-6 || path.First().DistanceTo(new XYZ(10, 8, 10)) < 1e-6);
            Assert.True(path.Last().DistanceTo(new XYZ(0, 0, 10)) < 1e-6 || path.Last().DistanceTo(new XYZ(10, 8, 10)) < 1e-6);
            // A point near x = 10, y = 0 shows that the path runs through the elbow instead of
            // cutting straight across.
            Assert.Contains(path, p => p.X > 9 && p.Y > -0.5 && p.Y < 1);   // it passes the corner
        }

        [Fact]
        public void CableSizing_EachCircuitGetsTheSmallestCableRatedForItsBreaker()
        {
            // The asserts give 25 A → 2.5, 100 → 16 and 101 → 25, the next step up; 700 gives 0.
            Assert.Equal(2.5, CableSizingHelper.SizeFor(25));
            Assert.Equal(16, CableSizingHelper.SizeFor(100));
            Assert.Equal(25, CableSizingHelper.SizeFor(101));
            Assert.Equal(0, CableSizingHelper.SizeFor(700));

            var m = new Model();
            var panel = m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", XYZ.Zero, Domain.DomainElectrical);
            var fx = m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Motor", new XYZ(5, 0, 0), Domain.DomainElectrical);
            // A rating of 100 should give 16, the same as SizeFor(100) above.
            var es = m.Tx(() => { var c = ElectricalSystem.Create(m.Doc, new List<ElementId> { fx.Id }, ElectricalSystemType.PowerCircuit); c.SelectPanel(panel); c.Rating = 100; return c; });
            // what the command does before its dialog opens (the dialog needs WPF), then the dialog's Write
            m.Tx(() => CableSizingHelper.EnsureSharedParams(m.Doc));
            // One circuit is written, the single circuit on the panel.
            Assert.Equal(1, CableSizingHelper.Write(m.Doc, CableSizingHelper.CircuitsOf(m.Doc, new[] { panel })));
            // Falls back to "SLD_CABLE" when CableParam is null, and 16 appears in the text, as
            // SizeFor(100) predicts.
            Assert.Equal("(2X16)mm² CU/XLPE", es.LookupParameter(CableConduitCommand.CableParam ?? "SLD_CABLE").AsString());
        }
    }
}
