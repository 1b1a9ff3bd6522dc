using System.ComponentModel;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>A family in the Family Manager lists.</summary>
    internal class FamilyRow : INotifyPropertyChanged
    {
        private bool _chk;
        public bool IsChecked { get => _chk; set { if (_chk != value) { _chk = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); } } }
        public string CategoryName { get; set; } = "";
        public string FamilyName { get; set; } = "";
        public int TypeCount { get; set; }
        public int InstanceCount { get; set; }
        public FamilyKind Kind { get; set; }
        public Family RevitFamily { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
