/*
 * Tests the panel and cable tools on a panel "LP-1" with lighting circuits. PanelWithCircuits
 * builds the model. Each test then writes cable, conduit and breaker values, reads panel data for
 * the single-line diagram, loads circuit lengths, or saves the cable catalog. Private diagram
 * steps and nested types are reached through reflection with the flags in `Any`. Static state is
 * redirected or registered inside try blocks and undone in finally: the catalog file path, its
 * Saved event and the sync updater.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Xunit;

namespace DRABEBEX.Tests
{
    public class PanelCableTests
    {
        /// <summary>
        /// Finds public and non-public, instance and static members, so the nested Sketch type and
        /// its constructor can be reached.
        /// </summary>
        static readonly System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;

        // A panel "LP-1" feeding three circuits, each with one light fixture.
        static (Model m, FamilyInstance panel, List<ElectricalSystem> circuits) PanelWithCircuits(int count = 3)
        {
            // Only the first fixture is created with Model.Instance. The others reuse its symbol,
            // so every fixture shares one type, which the by-type write relies on.
            var m = new Model();
            var panel = m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", XYZ.Zero, Domain.DomainElectrical);
            m.Tx(() => panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME).Set("LP-1"));
            var circuits = new List<ElectricalSystem>();
            for (int i = 0; i < count; i++)
            {
                // Fixtures stand at x = 10, 15, 20 ft from the panel at the origin.
                var at = new XYZ(10 + i * 5, 0, 0);
                var fx = i == 0 ? m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", at, Domain.DomainElectrical)
                    : m.Tx(() => { var f = m.Doc.Create.NewFamilyInstance(at, ((FamilyInstance)circuits[0].Elements.Cast<Element>().Single()).Symbol, m.Level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural); f.MEPModel.ConnectorManager.Add(at, XYZ.BasisX, Domain.DomainElectrical); return f; });
                // Circuit i gets load name "LIGHTS i+1" and rating 16 + 4i: that is 16, 20 and 24
                // A.
                circuits.Add(m.Tx(() => { var c = ElectricalSystem.Create(m.Doc, new List<ElementId> { fx.Id }, ElectricalSystemType.PowerCircuit); c.SelectPanel(panel); c.LoadName = "LIGHTS " + (i + 1); c.Rating = 16 + i * 4; return c; }));
            }
            return (m, panel, circuits);
        }

        [Fact]
        public void PanelSld_DrawsOneFeederPerCircuitInADraftingView()
        {
            var (m, panel, circuits) = PanelWithCircuits();
            // a conduit written by Cable & CB is the one the diagram draws
            Assert.Empty(CableConduitCommand.EnsureParams(m.Doc, true));
            // Only the conduit is written, on circuit 0's fixture; the other values are left null.
            CableConduitCommand.Write(m.Doc, new[] { circuits[0].Elements.Cast<Element>().Single() }, null, "25 mm GI", null, null, null, null, 0, null);
            var elec = new ElementId(BuiltInCategory.OST_ElectricalEquipment);
            object[] args = { m.Doc, panel, elec, null! };
            object data = Model.Call(typeof(PanelSLDCommand), "ReadPanelData", args);
            Assert.NotNull(data);
            // `Outgoing` holds one entry per circuit fed by the panel.
            var outgoing = (System.Collections.IList)data.GetType().GetField("Outgoing")!.GetValue(data)!;
            Assert.Equal(3, outgoing.Count);
            // The conduit written on the fixture shows up on one of the feeders read for the
            // diagram.
            Assert.Contains(outgoing.Cast<object>(), f => (string)f.GetType().GetField("Conduit")!.GetValue(f) == "25 mm GI");

            var view = m.Tx(() =>
            {
                var vft = ViewFamilyType.Create(m.Doc, ViewFamily.Drafting, "Drafting View");
                var baseText = new TextNoteType(m.Doc) { Name = "2.5mm Arial" };
                var v = ViewDrafting.Create(m.Doc, vft.Id);
                // The large and panel-name text types are derived from the SLD text type, which is
                // derived from the base type.
                var st = (TextNoteType)Model.Call(typeof(PanelSLDCommand), "SldTextType", m.Doc, baseText);
                var big = (TextNoteType)Model.Call(typeof(PanelSLDCommand), "LargeTextType", m.Doc, st);
                var nm = (TextNoteType)Model.Call(typeof(PanelSLDCommand), "PanelNameTextType", m.Doc, st);
                var sketchType = typeof(PanelSLDCommand).GetNestedType("Sketch", Any)!;
                // The constructor arguments go in this order: document, view, text type, large
                // text type, 0.2, panel-name text type.
                var sk = Activator.CreateInstance(sketchType, Any, null, new object[] { m.Doc, v, st.Id, big.Id, 0.2, nm.Id }, null)!;
                sketchType.GetMethod("Draw")!.Invoke(sk, new[] { data });
                return v;
            });
            var texts = new FilteredElementCollector(m.Doc, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>().Select(t => t.Text).ToList();
            // The drawn notes hold the panel name, each load name and each rating with "A", e.g.
            // "20A" for circuit 2.
            Assert.Contains(texts, t => t.Contains("LP-1"));
            for (int i = 0; i < 3; i++)
            {
                Assert.Contains(texts, t => t.Contains("LIGHTS " + (i + 1)));
                Assert.Contains(texts, t => t.Contains((16 + i * 4) + "A"));
            }
        }
    
        [Fact]
        public void CableAndCb_WritesTheCircuitAndItsElements_AndByTypeReachesEveryElementOfTheType()
        {
            var (m, _, circuits) = PanelWithCircuits(2);
            Assert.Empty(CableConduitCommand.EnsureParams(m.Doc, true));
            var es = circuits[0];
            var fixture = es.Elements.Cast<Element>().Single();
            // This writes to one fixture and its circuit, so the count is 2. The rating 63 goes to
            // the circuit's Rating, and 100 goes as text to AfParam.
            int n = CableConduitCommand.Write(m.Doc, new[] { fixture }, "(4X35+16)mm² CU/XLPE", "25 mm PVC", "LP-1", null, 63, 100, 0, null);
            Assert.Equal(2, n);
            // When CableParam is null the parameter name "SLD_CABLE" is used.
            string cable = CableConduitCommand.CableParam ?? "SLD_CABLE";
            Assert.Equal("(4X35+16)mm² CU/XLPE", es.LookupParameter(cable).AsString());
            Assert.Equal("(4X35+16)mm² CU/XLPE", fixture.LookupParameter(cable).AsString());
            Assert.Equal("25 mm PVC", es.LookupParameter(CableConduitCommand.ConduitParam ?? "SLD_CONDUIT").AsString());
            Assert.Equal(63, es.Rating);
            Assert.Equal("100", es.LookupParameter(CableConduitCommand.AfParam).AsString());
            // The second circuit was not part of the write, so its cable is null or empty.
            Assert.Null(circuits[1].LookupParameter(cable).AsString() is { Length: > 0 } s ? s : null);

            // By type: every fixture of that type, and their circuits, get the conduit.
            Assert.Equal(4, CableConduitCommand.Write(m.Doc, new[] { fixture }, null, "20 mm GI", null, null, null, null, 1, null));
            // The 4 above is the two fixtures of the shared type plus their two circuits. Every
            // circuit and every fixture must now carry "20 mm GI".
            foreach (var c in circuits)
            {
                Assert.Equal("20 mm GI", c.LookupParameter(CableConduitCommand.ConduitParam ?? "SLD_CONDUIT").AsString());
                Assert.Equal("20 mm GI", c.Elements.Cast<Element>().Single().LookupParameter(CableConduitCommand.ConduitParam ?? "SLD_CONDUIT").AsString());
            }
        }

        [Fact]
        public void CircuitTable_ShowsEachCircuitsLengthFromItsPanel()
        {
            var (m, _, circuits) = PanelWithCircuits(2);
            var rows = CtData.Load(m.Doc);
            // the fixtures stand 10 ft and 15 ft from the panel: 3.048 m and 4.572 m
            Assert.Equal("3", rows.Single(r => r.Id == circuits[0].Id).RevitLen);
            // 3.048 m shows as "3" and 4.572 m as "4.6".
            Assert.Equal("4.6", rows.Single(r => r.Id == circuits[1].Id).RevitLen);
        }

        [Fact]
        public void CableAndCb_SetTextSaysWhyAParameterWasNotWritten()
        {
            var (m, _, circuits) = PanelWithCircuits(1);
            // SetText is called inside a transaction and returns false when the element has no
            // such parameter.
            m.Tx(() => Assert.False(CableConduitCommand.SetText(circuits[0], "NO_SUCH_PARAM", "x")));
            // WhyText gives the reason with a leading space, ready to append to a message.
            Assert.Equal(" (not on Power Circuits)", CableConduitCommand.WhyText("NO_SUCH_PARAM"));
        }

        [Fact]
        public void CatalogStore_SaveThenLoadGivesTheSameCatalog_AndTellsOpenWindows()
        {
            string keep = CableConduitCatalogStore.FilePath;
            // A GUID file in the temp folder keeps the real catalog file untouched. The path is
            // restored in finally.
            CableConduitCatalogStore.FilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".json");
            int saved = 0;
            Action onSaved = () => saved++;
            CableConduitCatalogStore.Saved += onSaved;
            try
            {
                // A catalog file that does not exist yet loads as a catalog with no cables.
                Assert.Empty(CableConduitCatalogStore.Load().Cables);
                var cat = new CcCatalog
                {
                    Cables = new List<CcCableDef> { new CcCableDef { Cores = "4", Size = "95", Neutral = "50", Earth = "50", Material = "cu", Insulation = "xlpe", OverallDia = "42.5" } },
                    Conduits = new List<CcConduitDef> { new CcConduitDef { Size = "25", Type = "pvc" } },
                };
                CableConduitCatalogStore.Save(cat);
                var back = CableConduitCatalogStore.Load();
                // One Save raises Saved once, so windows listening to the event are told a single
                // time.
                Assert.Equal(1, saved);
                // Cores "4" with a neutral and an earth show as 3X95 followed by +50+50, and
                // material and insulation are upper-cased.
                Assert.Equal("(3X95+50+50)mm² CU/XLPE", back.Cables.Single().Display);
                // OverallDia is stored as the string "42.5" and comes back as the number 42.5.
                Assert.Equal(42.5, back.Cables.Single().OverallDiaMm);
                Assert.Equal("25 mm PVC", back.Conduits.Single().Display);
            }
            finally
            {
                CableConduitCatalogStore.Saved -= onSaved;
                System.IO.File.Delete(CableConduitCatalogStore.FilePath);
                CableConduitCatalogStore.FilePath = keep;
            }
        }

        [Fact]
        public void SldPanelSync_CopiesTheFeederCableToTheFedPanelsMainCable()
        {
            var m = new Model();
            // Updaters are shared across the session, so registration is undone in finally even if
            // an assert fails.
            SldPanelCircuitSyncUpdater.Register(new AddInId(Guid.NewGuid()));
            try
            {
                var main = m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", XYZ.Zero, Domain.DomainElectrical);
                var sub = m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", new XYZ(20, 0, 0), Domain.DomainElectrical);
                var feeder = m.Tx(() => { var c = ElectricalSystem.Create(m.Doc, new List<ElementId> { sub.Id }, ElectricalSystemType.PowerCircuit); c.SelectPanel(main); return c; });
                Assert.Empty(CableConduitCommand.EnsureParams(m.Doc, true));
                // SldDef and SldName build the definition and the name for the MAIN_SLD_CABLE
                // parameter.
                m.Tx(() => PanelSLDCommand.EnsureSldParam(m.Doc, PanelSLDCommand.SldDef("MAIN_SLD_CABLE")));
                // Writing the feeder's cable in a committed transaction is what the updater reacts
                // to.
                m.Tx(() => feeder.LookupParameter(CableConduitCommand.CableParam ?? "SLD_CABLE").Set("(4X70+35)mm² CU/XLPE"));
                // The fed panel `sub` receives the feeder's cable as its main cable.
                Assert.Equal("(4X70+35)mm² CU/XLPE", sub.LookupParameter(PanelSLDCommand.SldName("MAIN_SLD_CABLE")).AsString());
                // The supplying panel `main` is left empty.
                Assert.Null(main.LookupParameter(PanelSLDCommand.SldName("MAIN_SLD_CABLE")).AsString() is { Length: > 0 } s ? s : null);
            }
            finally { SldPanelCircuitSyncUpdater.Unregister(); }
        }
    }
}
