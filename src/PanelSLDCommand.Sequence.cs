using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System.Collections.Generic;
using System.Linq;

namespace DRABEBEX
{
    public partial class PanelSLDCommand
    {
        // A circuit's place on its panel: the start slot, 0 when it cannot be read.
        static int Sequence(ElectricalSystem es)
        {
            try { Parameter p = es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_START_SLOT); return p != null ? p.AsInteger() : 0; }
            catch { return 0; }
        }

        // The circuit number, which orders circuits that share a slot.
        static string SldMark(ElectricalSystem es)
        {
            try { return es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER)?.AsString() ?? ""; }
            catch { return ""; }
        }

        // The panel's own level, else the highest of the levels (ordered by elevation) at or below
        // the panel; "" when there is neither.
        internal static string PanelLevelName(Document doc, FamilyInstance panel, List<Level> levels)
        {
            try
            {
                if (panel.LevelId != null && panel.LevelId != ElementId.InvalidElementId && doc.GetElement(panel.LevelId) is Level own) return own.Name;
                if (panel.Location is LocationPoint lp)
                {
                    Level below = levels.LastOrDefault(l => l.Elevation <= lp.Point.Z + 1e-6);
                    if (below != null) return below.Name;
                }
            }
            catch { }
            return "";
        }
    }
}
