using System.ComponentModel;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>A family of the project that parameters can be added to.</summary>
    internal class SpFamRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void N(string p) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p)); }

        private bool _checked;
        private string _status = "";
        public string Name { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public ElementId FamilyId { get; set; }
        public bool Checked { get => _checked; set { if (_checked != value) { _checked = value; N(nameof(Checked)); } } }
        public string Status { get => _status; set { _status = value ?? ""; N(nameof(Status)); } }
    }
}
