/*
 * Tests for workset assignment by type name, the workset updater, making a circuit through its
 * handler and moving a circuit to another panel. The workset tests enable worksharing and create
 * worksets whose names match the fixtures' type names. The circuit tests share CircuitModel. It
 * builds one panel "DB-1", two sub-boards as loads, the circuit-number shared parameter and the
 * panel's schedule view. The handlers are configured through their properties and then run with
 * Execute on the Model's UI application.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Xunit;

namespace DRABEBEX.Tests
{
    public class CircuitToolsTests
    {
        /// <summary>
        /// Places a fixture whose family is "Fixture &lt;name&gt;" and whose type is the given
        /// name; the type name is what picks the workset.
        /// </summary>
        private static Element Typed(Model m, string typeName)
        {
            return m.Instance(BuiltInCategory.OST_LightingFixtures, "Fixture " + typeName, XYZ.Zero, type: typeName);
        }

        [Fact]
        public void AssignWorksetPutsEachElementOnTheWorksetOfItsTypeName()
        {
            var m = new Model();
            // Worksharing must be on before any workset can be created.
            m.Doc.EnableWorksharing("Shared Levels and Grids", "Workset1");
            var lighting = m.Tx(() => Workset.Create(m.Doc, "Lighting"));
            var power = m.Tx(() => Workset.Create(m.Doc, "Power"));
            var a = Typed(m, "Lighting"); var b = Typed(m, "Power"); var c = Typed(m, "Data");
            var before = c.WorksetId;
            // Lighting and Power have matching worksets but Data has none, so two elements move
            // and c keeps its earlier workset.
            int moved = m.Tx(() => DrabebexWorksets.AssignByTypeName(m.Doc, new[] { a, b, c }));
            Assert.Equal(2, moved);
            Assert.Equal(lighting.Id, a.WorksetId);
            Assert.Equal(power.Id, b.WorksetId);
            Assert.Equal(before, c.WorksetId);
        }

        [Fact]
        public void WorksetUpdaterPlacesNewElementsLikeTheCommand()
        {
            var m = new Model();
            m.Doc.EnableWorksharing("Shared Levels and Grids", "Workset1");
            var lighting = m.Tx(() => Workset.Create(m.Doc, "Lighting"));
            // Unregistered in the finally block, so the registration does not outlast the test.
            WorksetUpdater.Register(new AddInId(new System.Guid("6d1a8f3e-2b47-4c59-a0e1-7f3d92b6c814")));
            try
            {
                // The element is created after registration with no command call, and still lands
                // on Lighting.
                var a = Typed(m, "Lighting");
                Assert.Equal(lighting.Id, a.WorksetId);
            }
            finally { WorksetUpdater.Unregister(); }
        }

        private static (Model m, FamilyInstance panel, List<FamilyInstance> fx) CircuitModel()
        {
            var m = new Model();
            // The panel sits at (20, 0, 4) with an electrical connector.
            var panel = m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", new XYZ(20, 0, 4), Domain.DomainElectrical);
            m.Tx(() => panel.Name = "DB-1");
            // The circuit number parameter is bound to boards, so the loads here are two sub-boards.
            var fx = new[] { new XYZ(0, 0, 4), new XYZ(5, 0, 4) }.Select(p => m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Sub Board", p, Domain.DomainElectrical)).ToList();
            // The shared parameter must exist before the handler writes the circuit number.
            m.Tx(() => AssignCircuitNumberCommand.EnsureSharedParameter(m.Doc));
            // Creates the panel's schedule view; the handler's phase check reads it.
            m.Tx(() => PanelScheduleView.CreateInstanceView(m.Doc, panel.Id));
            return (m, panel, fx);
        }

        [Fact]
        public void CircuitNumberMakesOneCircuitOnThePanelAndWritesTheNumber()
        {
            var (m, panel, fx) = CircuitModel();
            // Slot 3 with the phase label on, with both loads selected.
            var h = new AssignCircuitExternalEventHandler { ChosenPanel = panel, CircuitNumber = "3", AddPhaseLabel = true, SelectedIds = fx.Select(f => f.Id).ToList() };
            Model.Quietly(() => h.Execute(m.UiApp));
            // Exactly one circuit is made, and it is fed from DB-1.
            var es = Assert.Single(new FilteredElementCollector(m.Doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>());
            Assert.Equal(panel.Id, es.BaseEquipment.Id);
            // Ids are sorted by value on both sides, since the order the circuit lists its
            // elements in is not relied on.
            Assert.Equal(fx.Select(f => f.Id).OrderBy(i => i.Value), es.Elements.Cast<Element>().Select(e => e.Id).OrderBy(i => i.Value));
            // slot 3 is on the schedule's second row: phase Y, by the formula and by the schedule
            Assert.All(fx, f => Assert.Equal("3Y", f.LookupParameter(AssignCircuitExternalEventHandler.ParamName).AsString()));
        }
    
        [Fact]
        public void ChangePanelMovesTheCircuitToTheOtherPanel()
        {
            var (m, panel, fx) = CircuitModel();
            var other = m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", new XYZ(40, 0, 4), Domain.DomainElectrical);
            // Builds the circuit directly on the first panel, so only the change handler moves it.
            var es = m.Tx(() => { var c = ElectricalSystem.Create(m.Doc, fx.Select(f => f.Id).ToList(), ElectricalSystemType.PowerCircuit); c.SelectPanel(panel); return c; });
            // One request moves the circuit to the second panel at X = 40.
            var h = new ChangeCircuitExternalEventHandler { SkipParam = true, Requests = new List<ChangeCircuitRequest> { new ChangeCircuitRequest { CircuitId = es.Id, NewPanel = other } } };
            Model.Quietly(() => h.Execute(m.UiApp));
            Assert.Equal(other.Id, es.BaseEquipment.Id);
        }
    }
}
