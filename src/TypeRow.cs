using System.ComponentModel;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>A type of the family chosen in the Family Manager.</summary>
    internal class TypeRow : INotifyPropertyChanged
    {
        private bool _chk;
        public bool IsChecked { get => _chk; set { if (_chk != value) { _chk = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); } } }
        public string TypeName { get; set; } = "";
        public string FamilyName { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public int InstanceCount { get; set; }
        public ElementType RevitType { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
