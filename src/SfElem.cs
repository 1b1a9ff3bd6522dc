using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>One scanned element: its id, category, family, type and discipline.</summary>
    internal class SfElem
    {
        public ElementId Id;
        public string Cat = "", Fam = "", Type = "", Discipline = "";
    }
}
