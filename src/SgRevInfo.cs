using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>One revision of the model as the sheets' revision cells show it.</summary>
    internal class SgRevInfo
    {
        public ElementId Id { get; set; }
        public int Seq { get; set; }
        public string Number { get; set; } = "";
        public string NumberText { get; set; } = "";
        public string Date { get; set; } = "";
        public string Desc { get; set; } = "";
        public string IssuedBy { get; set; } = "";
        public string IssuedTo { get; set; } = "";
        public bool Issued { get; set; }
        public string Show { get; set; } = "";
    }
}
