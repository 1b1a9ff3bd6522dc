using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>A revision's visibility as the grid shows it: "Cloud and Tag", "Tag" or "None".</summary>
    internal static class SgRevUtil
    {
        public static string ShowText(RevisionVisibility v) => v == RevisionVisibility.CloudAndTagVisible ? "Cloud and Tag" : v == RevisionVisibility.TagVisible ? "Tag" : "None";
        public static RevisionVisibility ShowVal(string s) => s == "Tag" ? RevisionVisibility.TagVisible : s == "None" ? RevisionVisibility.Hidden : RevisionVisibility.CloudAndTagVisible;
        /// <summary>The next choice when the cell is clicked.</summary>
        public static string NextShow(string s) => s == "Cloud and Tag" ? "Tag" : s == "Tag" ? "None" : "Cloud and Tag";
    }
}
