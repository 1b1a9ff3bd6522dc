/*
 * Limits Revit picking to instances of loadable families, rejecting in-place families and elements
 * lacking a type or family.
 */
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    internal class SpFamInstFilter : ISelectionFilter
    {
        public bool AllowElement(Autodesk.Revit.DB.Element e)
            => e is Autodesk.Revit.DB.FamilyInstance fi
               && fi.Symbol != null && fi.Symbol.Family != null
               && !fi.Symbol.Family.IsInPlace;
        /// <summary>
        /// Returning false rejects every face, edge or point reference.
        /// </summary>
        public bool AllowReference(Autodesk.Revit.DB.Reference r, Autodesk.Revit.DB.XYZ p) => false;
    }
}
