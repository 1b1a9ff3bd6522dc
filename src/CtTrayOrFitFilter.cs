/*
 * Limits Revit picking to whole elements of two category ids; references are never accepted.
 */
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    // 선택 필터: Cable Tray(-2008130) + Cable Tray Fitting(-2008126)만 허용
    public class CtTrayOrFitFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Any exception while reading the category rejects the element instead of breaking
            // selection.
            try
            {
                if (elem == null || elem.Category == null) return false;
                long v = Util.EidVal(elem.Category.Id);
                return v == -2008130L || v == -2008126L;
            }
            catch { return false; }
        }

        public bool AllowReference(Reference r, XYZ pt) { return false; }
    }
}
