using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DRABEBEX
{
    internal static partial class Util
    {
        /// <summary>The element id with this number.</summary>
        public static ElementId MakeEid(long value) => new ElementId(value);

        // Joins the free connectors of the trays to the free connectors of the equipment that
        // lie within DrawCableTrayCommand.Join's reach, in one transaction; the count joined.
        private static int JoinTraysToEquipment(Document doc, IEnumerable<CableTray> trays, IEnumerable<Element> equipment)
        {
            int n = 0;
            var eqConns = equipment.SelectMany(e => GetConnectors(e).Where(c => !c.IsConnected && c.Domain == Domain.DomainCableTrayConduit)).ToList();
            if (eqConns.Count == 0) return 0;
            using (var t = new Transaction(doc, "DRABEBEX - Connect cable tray to equipment"))
            {
                t.Start();
                foreach (CableTray ct in trays)
                    foreach (Connector c in GetConnectors(ct).Where(x => !x.IsConnected))
                    {
                        Connector? e = NearestConn(eqConns.Where(x => !x.IsConnected), c.Origin).Item1;
                        if (e != null && DrawCableTrayCommand.Join(doc, c, e)) n++;
                    }
                t.Commit();
            }
            return n;
        }

        /// <summary>Connects the trays that end at these pieces of equipment to them for real.</summary>
        public static string RealLinkTrayToEquipment(Document doc, Element[] equipment)
        {
            int n = JoinTraysToEquipment(doc, new FilteredElementCollector(doc).OfClass(typeof(CableTray)).Cast<CableTray>().ToList(), equipment);
            return n > 0 ? "Connected to the equipment for real: " + n : "No free cable tray connector of the equipment is at the tray ends - the trays stay drawn only.";
        }

        /// <summary>Connects the newly drawn trays (those not in preExisting) to the equipment at their ends.</summary>
        public static string RealLinkDrawnTrays(Document doc, ViewPlan plan, HashSet<long> preExisting)
        {
            var trays = new FilteredElementCollector(doc).OfClass(typeof(CableTray)).Cast<CableTray>().Where(t => !preExisting.Contains(EidVal(t.Id))).ToList();
            var equipment = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Where(e => e.Category != null &&
                (e.Category.Id == new ElementId(BuiltInCategory.OST_ElectricalEquipment) || e.Category.Id == new ElementId(BuiltInCategory.OST_MechanicalEquipment)
                 || e.Category.Id == new ElementId(BuiltInCategory.OST_SpecialityEquipment))).ToList();
            int n = JoinTraysToEquipment(doc, trays, equipment);
            return n > 0 ? "Connected to the equipment for real: " + n : null;
        }
    }
}
