using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>A view placed, or to be placed, in one slot of a sheet.</summary>
    internal class SgViewSlot
    {
        public ElementId ViewId { get; set; }
        public string UniqueId { get; set; } = "";
        public string Label { get; set; } = "";
        public string TypeLabel { get; set; } = "";
        public SgViewSlot Clone() => (SgViewSlot)MemberwiseClone();
    }
}
