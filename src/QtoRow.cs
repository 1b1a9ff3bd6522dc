using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>One Level → Family → Type group of a quantity takeoff: its count and elements.</summary>
    public class QtoRow
    {
        public string Level { get; set; } = "";
        public string Family { get; set; } = "";
        public string Type { get; set; } = "";
        public int Count { get; set; }
        public List<ElementId> Ids { get; set; } = new List<ElementId>();
        /// <summary>The values of the dialog's extra columns, in column order.</summary>
        public List<string> ExtraValues { get; set; } = new List<string>();
    }
}
