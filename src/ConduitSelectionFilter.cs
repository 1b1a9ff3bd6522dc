using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    /// <summary>
    /// Chỉ cho phép chọn Conduit khi yêu cầu PickObjects.
    /// </summary>
    public class ConduitSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Subclasses of Conduit pass too; every other element, including fittings and other
            // curve types, is rejected.
            return elem is Conduit;
        }

        /// <summary>
        /// Returning false blocks any sub-element reference, so picks resolve to whole conduits
        /// only.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) => false;
    }
}
