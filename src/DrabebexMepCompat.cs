using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DRABEBEX
{
    /// <summary>Reads the circuits of electrical elements.</summary>
    internal static class DrabebexMepCompat
    {
        /// <summary>The circuits the instance is a load of (not the ones it feeds as a panel).</summary>
        public static List<ElectricalSystem> GetFeedingSystems(FamilyInstance fi)
        {
            var all = fi?.MEPModel?.GetElectricalSystems();
            if (all == null) return new List<ElectricalSystem>();
            return all.Where(s => s.BaseEquipment == null || s.BaseEquipment.Id != fi.Id).ToList();
        }

        /// <summary>The circuit number and panel name that all the selected elements share, each
        /// null when there is none or when they differ.</summary>
        public static void ReadCurrentAssignment(Document doc, ICollection<ElementId> ids, out string? circuit, out string? panel)
        {
            circuit = null; panel = null;
            var systems = new List<ElectricalSystem>();
            foreach (var id in ids ?? new List<ElementId>())
            {
                var el = doc.GetElement(id);
                if (el is ElectricalSystem es) systems.Add(es);
                else if (el is FamilyInstance fi) systems.AddRange(GetFeedingSystems(fi));
            }
            if (systems.Count == 0) return;
            var nums = systems.Select(s => s.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER)?.AsString()).Distinct().ToList();
            var panels = systems.Select(s => s.BaseEquipment?.Name).Distinct().ToList();
            if (nums.Count == 1) circuit = nums[0];
            if (panels.Count == 1) panel = panels[0];
        }
    }
}
