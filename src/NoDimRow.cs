/*
 * Holds one element's id, name and category name for display as a row.
 */
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    public class NoDimRow
    {
        public ElementId Id { get; set; }
        public string ElementName { get; set; }
        public string CategoryName { get; set; }
    }
}
