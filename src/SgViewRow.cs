using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>A view of the model that can go on a sheet.</summary>
    internal class SgViewRow
    {
        public ElementId Id { get; set; }
        public string UniqueId { get; set; } = "";
        public string Name { get; set; } = "";
        public string TypeLabel { get; set; } = "";
        public string Scale { get; set; } = "";
        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; }
        public string LevelName { get; set; } = "";
        public string Level { get => LevelName; set => LevelName = value; }
        public override string ToString() => Name;
    }
}
