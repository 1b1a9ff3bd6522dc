/*
 * Tests for the conduit tools. They cover turning detail lines into conduits, joining a conduit to
 * an element's connector, rebuilding an edited run, and removing a line that lies on another.
 * Private methods are called by name through Model.Call, and values written back are read from the
 * args array. Conduit runs are joined with DrawCableTrayCommand.Join at the connectors nearest
 * their shared corner.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Xunit;

namespace DRABEBEX.Tests
{
    public class ConduitToolsTests
    {
        /// <summary>
        /// Diameter 25 mm and elevation 3000 mm, stored in feet alongside the millimetre values.
        /// </summary>
        private static StyleConfig Cfg(ConduitType ct) => new StyleConfig
        {
            ConduitType = ct, DiameterFt = 25 / 304.8, ElevationFt = 3000 / 304.8, ElevationMm = 3000,
            StyleName = "Thin Lines", ConduitTypeName = ct.Name, DiameterStr = "25", Enabled = true
        };

        [Fact]
        public void ConvertLinesMakesConduitsAlongTheDetailLines()
        {
            var m = new Model();
            var ct = m.ConduitType();
            var a = m.Line(0, 0, 10, 0);
            var b = m.Line(20, 5, 20, 15);
            // The conversion works on the plan view, with the settings keyed by the "Thin Lines"
            // style.
            var res = new ConvertDialogResult { Views = new List<View> { m.Plan }, StyleConfig = new Dictionary<string, StyleConfig> { ["Thin Lines"] = Cfg(ct) } };

            Model.Quietly(() => ConvertToConduitCommand.RunConversion(m.Doc, m.UiDoc, res));

            var conduits = new FilteredElementCollector(m.Doc).OfClass(typeof(Conduit)).Cast<Conduit>().ToList();
            Assert.Equal(2, conduits.Count);
            // Matches each line to its conduit by the Y of the conduit's first connector: a lies
            // at Y = 0 and b from Y = 5 to 15.
            foreach (var (line, c) in new[] { (a, conduits.Single(x => x.ConnectorManager.Lookup(0).Origin.Y < 1)), (b, conduits.Single(x => x.ConnectorManager.Lookup(0).Origin.Y > 1)) })
            {
                var lc = ((LocationCurve)c.Location).Curve;
                var ends = new[] { lc.GetEndPoint(0), lc.GetEndPoint(1) };
                foreach (var e in new[] { line.GeometryCurve.GetEndPoint(0), line.GeometryCurve.GetEndPoint(1) })
                    Assert.Contains(ends, p => p.DistanceTo(new XYZ(e.X, e.Y, 3000 / 304.8)) < 1e-6);
                Assert.Equal(25 / 304.8, c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).AsDouble(), 6);
                // The style name is written into the conduit's Comments.
                Assert.Equal("Thin Lines", c.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            }
        }

        [Fact]
        public void ConvertLinesWithNothingToConvertCreatesNothing()
        {
            var m = new Model();
            var ct = m.ConduitType();
            var res = new ConvertDialogResult { Views = new List<View> { m.Plan }, StyleConfig = new Dictionary<string, StyleConfig> { ["Thin Lines"] = Cfg(ct) } };
            // With no lines in the view, no conduits are created.
            Model.Quietly(() => ConvertToConduitCommand.RunConversion(m.Doc, m.UiDoc, res));
            Assert.Empty(new FilteredElementCollector(m.Doc).OfClass(typeof(Conduit)));
        }

        [Fact]
        public void ConnectJoinsTheConduitToTheElementsConnector()
        {
            var m = new Model();
            var ct = m.ConduitType();
            var cond = m.Tx(() => Conduit.Create(m.Doc, ct.Id, new XYZ(0, 0, 10), new XYZ(10, 0, 10), m.Level.Id));
            var box = m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", new XYZ(20, 0, 10), Domain.DomainCableTrayConduit);
            // The panel's connector 0 is the one the conduit must reach.
            var target = box.MEPModel.ConnectorManager.Lookup(0);
            // The route work that Connect runs once the conduit and the target are picked (the
            // command around it opens WPF windows, which do not run here).
            ConnectToElementCommand.RealConnect = true;   // link for real, not only to the surface
            // The arguments are the document, the conduit, the target element, the "straight"
            // route and two nulls; the call returns a success flag and a message.
            var (ok, msg) = m.Tx(() => ((bool, string))Model.Call(typeof(ConnectToElementCommand), "ConnectConduitToElement", m.Doc, cond, (Element)box, "straight", null, null));
            Assert.True(ok, msg);

            Assert.True(target.IsConnected);
            // Exactly one connector is attached to the target, and its owner may be the conduit
            // itself or a fitting between them.
            var joined = target.AllRefs.Cast<Connector>().Single().Owner;
            Assert.True(joined is Conduit || joined is FamilyInstance);
        }

        [Fact]
        public void Connect_RealConnectGivesAPanelWithoutAConduitConnectorOne_AndJoinsTheConduitToIt()
        {
            var m = new Model();
            var ct = m.ConduitType();
            var cond = m.Tx(() => Conduit.Create(m.Doc, ct.Id, new XYZ(0, 0, 10), new XYZ(10, 0, 10), m.Level.Id));
            // This panel is placed without a connector domain, so it has no conduit connector yet.
            Element panel = m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", new XYZ(20, 0, 10));
            ConnectToElementCommand.RealConnect = true;
            // as the command does: the family gets its connector before the route's transaction
            Util.EnsureConduitConnector(m.Doc, ref panel, 25 / 304.8, out string note);
            var conn = Assert.Single(Util.GetConnectors(panel));
            Assert.Equal(Domain.DomainCableTrayConduit, conn.Domain);
            // The radius is 12.5 mm, half of the 25 mm diameter.
            Assert.Equal(12.5 / 304.8, conn.Radius, 9);
            var (ok, msg) = m.Tx(() => ((bool, string))Model.Call(typeof(ConnectToElementCommand), "ConnectConduitToElement", m.Doc, cond, panel, "straight", null, null));
            Assert.True(ok, note + " " + msg);
            Assert.True(conn.IsConnected);
        }

        [Fact]
        public void EditConduit_ARunRebuiltAtANewBottomIsJoined_AndARouteTooShortIsRefused()
        {
            var m = new Model();
            var ct = m.ConduitType();
            var pts = new List<XYZ> { new XYZ(0, 0, 10), new XYZ(20, 0, 10), new XYZ(20, 15, 10) };
            var run = m.Tx(() =>
            {
                var a = Conduit.Create(m.Doc, ct.Id, pts[0], pts[1], m.Level.Id);
                var b = Conduit.Create(m.Doc, ct.Id, pts[1], pts[2], m.Level.Id);
                // Joins the connectors of a and b nearest the corner at (20, 0, 10).
                Assert.True(DrawCableTrayCommand.Join(m.Doc, DrawCableTrayCommand.NearestFree(a, pts[1]), DrawCableTrayCommand.NearestFree(b, pts[1])));
                return new List<Element> { a, b };
            });
            // The elbow is the owner of the single connector attached to a.
            var elbow = ((Conduit)run[0]).ConnectorManager.Connectors.Cast<Connector>().SelectMany(c => c.AllRefs.Cast<Connector>()).Single().Owner;
            run.Add(elbow);

            // a route too short: refused before anything is deleted
            var created = new List<ElementId>();
            // The new route is two points 0.01 ft apart. Index 10 is the count read back later,
            // and index 11 the message.
            object[] args = { m.Doc, run, new List<XYZ> { pts[0], pts[0] + new XYZ(0.01, 0, 0) }, run[0], 0.0, null!, null!, null!, null!, created, 0, null! };
            Assert.False((bool)m.Tx(() => Model.Call(typeof(EditConduitEngine), "EditRebuild", args)));
            Assert.Equal("The new route is too short.", args[11]);
            // Nothing in the run was deleted.
            Assert.All(run, e => Assert.NotNull(m.Doc.GetElement(e.Id)));

            // a new bottom at 8 ft: the run is drawn again there and joined at its corner
            var low = pts.Select(p => new XYZ(p.X, p.Y, 8)).ToList();
            args = new object[] { m.Doc, run, low, run[0], 0.0, null!, null!, null!, null!, created, 0, null! };
            Assert.True((bool)m.Tx(() => Model.Call(typeof(EditConduitEngine), "EditRebuild", args)), (string)args[11]);
            Assert.Equal(0, (int)args[10]);
            var conduits = new FilteredElementCollector(m.Doc).OfClass(typeof(Conduit)).Cast<Conduit>().ToList();
            Assert.Equal(2, conduits.Count);
            // Both new conduits sit at Z = 8, and each has exactly one connected end, the corner.
            Assert.All(conduits, c => Assert.All(c.ConnectorManager.Connectors.Cast<Connector>(), k => Assert.Equal(8, k.Origin.Z, 6)));
            Assert.All(conduits, c => Assert.Single(c.ConnectorManager.Connectors.Cast<Connector>(), k => k.IsConnected));
            // The old elbow is gone, replaced with the run.
            Assert.Null(m.Doc.GetElement(elbow.Id));
        }

        [Fact]
        public void OverkillDeletesTheLineThatLiesOnAnother()
        {
            var m = new Model();
            var keeper = m.Line(0, 0, 10, 0);
            // dup runs from X = 2 to 6 on keeper's line from 0 to 10; other runs parallel to it, 5
            // ft away.
            var dup = m.Line(2, 0, 6, 0);
            var other = m.Line(0, 5, 10, 5);

            var pairs = OverkillCommand.FindPairs(m.Doc, m.Plan);
            Assert.Equal(dup.Id, Assert.Single(pairs).RedundantId);

            var h = new OverkillDeleteHandler();
            // The pairs must be set before Execute, which deletes each pair's redundant line.
            h.SetPendingDeletes(pairs);
            Model.Quietly(() => h.Execute(m.UiApp));
            Assert.Null(m.Doc.GetElement(dup.Id));
            Assert.NotNull(m.Doc.GetElement(keeper.Id));
            Assert.NotNull(m.Doc.GetElement(other.Id));
        }
    }
}
