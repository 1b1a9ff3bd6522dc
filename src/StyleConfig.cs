/*
 * Holds one style's conduit settings as mutable public fields: conduit type and name, diameter,
 * elevation, workset, name, and colour and enabled flags.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DRABEBEX
{
    /// <summary>Per-style configuration: type, diameter, elevation, name, colour.</summary>
    public class StyleConfig
    {
        public ConduitType ConduitType;
        public double DiameterFt;
        /// <summary>
        /// Nothing here keeps ElevationFt and ElevationMm in step.
        /// </summary>
        public double ElevationFt;
        public double ElevationMm;
        public string DiameterStr;
        public string ConduitTypeName;
        public WorksetId WorksetId;
        public string WorksetName;
        public string StyleName;
        public bool ApplyColor;
        public bool Enabled;
    }
}
