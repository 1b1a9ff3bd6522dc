/*
 * Pairs a text label with a Revit element id, and converts to text as that label.
 */
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    internal class SgTitleBlockItem
    {
        public string Label { get; set; }
        public ElementId Id { get; set; }
        public override string ToString() => Label;
    }
}
