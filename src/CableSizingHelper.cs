using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DRABEBEX
{
    /// <summary>
    /// Cable sizing: each circuit gets the smallest copper XLPE cable whose current rating is at
    /// least its breaker rating (AT), written as the SLD cable text the Panel SLD draws.
    /// </summary>
    internal static class CableSizingHelper
    {
        /// <summary>Copper, XLPE, multi-core in air: cross-section (mm²) and current rating (A).</summary>
        internal static readonly double[,] Ampacity = {
            { 1.5, 23 }, { 2.5, 31 }, { 4, 42 }, { 6, 54 }, { 10, 75 }, { 16, 100 }, { 25, 127 }, { 35, 158 },
            { 50, 192 }, { 70, 246 }, { 95, 298 }, { 120, 346 }, { 150, 399 }, { 185, 456 }, { 240, 538 }, { 300, 621 } };

        public static string PanelName(FamilyInstance panel)
        {
            string n = panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString();
            return string.IsNullOrWhiteSpace(n) ? panel.Name : n;
        }

        /// <summary>The cable parameter the sizes are written to (call inside a transaction).</summary>
        public static void EnsureSharedParams(Document doc)
        {
            CableConduitCommand.LoadConfig();
            SldParamDef d = PanelSLDCommand.SldDef("SLD_CABLE");
            if (d != null) PanelSLDCommand.EnsureSldParam(doc, d);
        }

        /// <summary>The smallest cross-section (mm²) rated for the current; 0 when none is.</summary>
        public static double SizeFor(double amps)
        {
            for (int i = 0; i < Ampacity.GetLength(0); i++)
                if (Ampacity[i, 1] >= amps) return Ampacity[i, 0];
            return 0;
        }

        /// <summary>The cable text for a circuit: live conductors and neutral of the size for its
        /// breaker, e.g. a 3-pole 100 A circuit gives "(4X16)mm² CU/XLPE"; "" when nothing fits.</summary>
        public static string CableFor(ElectricalSystem es)
        {
            double size = SizeFor(es.Rating);
            if (size <= 0) return "";
            int cores = es.PolesNumber >= 3 ? 4 : es.PolesNumber + 1;
            return "(" + cores + "X" + size.ToString("0.#", CultureInfo.InvariantCulture) + ")mm² CU/XLPE";
        }

        /// <summary>The circuits fed by these panels, in panel and slot order.</summary>
        public static List<ElectricalSystem> CircuitsOf(Document doc, IEnumerable<FamilyInstance> panels)
        {
            var ids = new HashSet<ElementId>(panels.Select(p => p.Id));
            return new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>()
                .Where(s => s.BaseEquipment != null && ids.Contains(s.BaseEquipment.Id))
                .OrderBy(s => PanelName(s.BaseEquipment))
                .ThenBy(s => s.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_START_SLOT)?.AsInteger() ?? 0).ToList();
        }

        /// <summary>Writes each circuit's cable text; returns how many were written.</summary>
        public static int Write(Document doc, IEnumerable<ElectricalSystem> circuits)
        {
            int n = 0;
            using (var t = new Transaction(doc, "Cable Sizing – Write"))
            {
                t.Start();
                foreach (ElectricalSystem es in circuits)
                {
                    string cable = CableFor(es);
                    if (cable.Length > 0 && CableConduitCommand.SetText(es, CableConduitCommand.CableParam ?? "SLD_CABLE", cable)) n++;
                }
                t.Commit();
            }
            return n;
        }
    }
}
