using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>One category of one source model (0 = the open project, else the link instance id)
    /// in the Clash category dialog, with how many elements it holds.</summary>
    public class ClashCategoryRow
    {
        public long SourceId { get; set; }
        public long CategoryId { get; set; }
        public Category? Category { get; set; }
        public int ElementCount { get; set; }
        public string SourceLabel { get; set; } = "";
        /// <summary>The selection key: source id and category id, as ClashDetectionCommand builds it.</summary>
        public string Key => $"{SourceId}_{CategoryId}";
    }
}
