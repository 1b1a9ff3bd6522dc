using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DRABEBEX
{
    /// <summary>
    /// Keeps the SLD panels in step with their circuits: when a circuit changes, the cable and
    /// conduit text of a feeder circuit is copied to the MAIN cable / conduit parameters of the
    /// panel it feeds, so that panel's diagram shows the same feeder as the circuit.
    /// </summary>
    public class SldPanelCircuitSyncUpdater : IUpdater
    {
        private static readonly Guid UpdaterGuid = new Guid("8c2e4f71-3a9d-4b6e-a1c5-7d20e9b4f318");
        private static SldPanelCircuitSyncUpdater? _instance;
        private readonly UpdaterId _id;
        private SldPanelCircuitSyncUpdater(AddInId addIn) { _id = new UpdaterId(addIn, UpdaterGuid); }

        public static void Register(AddInId addIn)
        {
            if (_instance != null) return;
            CableConduitCommand.LoadConfig();   // the chosen cable / conduit names, from the start
            _instance = new SldPanelCircuitSyncUpdater(addIn);
            UpdaterRegistry.RegisterUpdater(_instance, true);
            UpdaterRegistry.AddTrigger(_instance._id, new ElementClassFilter(typeof(ElectricalSystem)), Element.GetChangeTypeAny());
        }

        public static void Unregister()
        {
            if (_instance == null) return;
            UpdaterRegistry.UnregisterUpdater(_instance._id);
            _instance = null;
        }

        public void Execute(UpdaterData data)
        {
            Document doc = data.GetDocument();
            foreach (ElementId id in data.GetAddedElementIds().Concat(data.GetModifiedElementIds()))
                if (doc.GetElement(id) is ElectricalSystem es) try { SyncPanelsOf(es); } catch { }
        }

        /// <summary>Copies the circuit's cable / conduit to each panel it feeds; returns the values changed.</summary>
        internal static int SyncPanelsOf(ElectricalSystem es)
        {
            int n = 0;
            var pairs = new[] {
                (CableConduitCommand.CableParam ?? "SLD_CABLE", PanelSLDCommand.SldName("MAIN_SLD_CABLE")),
                (CableConduitCommand.ConduitParam ?? "SLD_CONDUIT", PanelSLDCommand.SldName("MAIN_SLD_CONDUIT")) };
            ElementId? basePanel = es.BaseEquipment?.Id;
            var eqp = new ElementId(BuiltInCategory.OST_ElectricalEquipment);
            foreach (Element el in es.Elements)
            {
                if (!(el is FamilyInstance) || el.Category == null || el.Category.Id != eqp || el.Id == basePanel) continue;
                foreach (var (from, to) in pairs)
                {
                    string v = ((Element)es).LookupParameter(from)?.AsString() ?? "";
                    Parameter? p = el.LookupParameter(to);
                    if (v.Length == 0 || p == null || p.IsReadOnly || p.StorageType != StorageType.String || p.AsString() == v) continue;
                    if (p.Set(v)) n++;
                }
            }
            return n;
        }

        public UpdaterId GetUpdaterId() => _id;
        public ChangePriority GetChangePriority() => ChangePriority.MEPSystems;
        public string GetUpdaterName() => "DRABEBEX SLD Panel Sync";
        public string GetAdditionalInformation() => "Copies a feeder circuit's cable and conduit to the MAIN parameters of the panel it feeds.";
    }
}
