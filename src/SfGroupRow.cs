using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>A result row: the found elements of one category / family / type (and value).</summary>
    internal class SfGroupRow : INotifyPropertyChanged
    {
        private bool _chk;
        private string _create = "";
        public string Category { get; set; } = "";
        public string Family { get; set; } = "";
        public string TypeName { get; set; } = "";
        public bool IsInPlace { get; set; }
        public string InPlaceText => IsInPlace ? "Yes" : "No";
        public string LevelName { get; set; } = "";
        public string ParamValue { get; set; } = "";
        public SolidColorBrush ValueBrush { get; set; }
        public SolidColorBrush ValueFg { get; set; }
        public List<ElementId> ElementIds { get; } = new List<ElementId>();
        public int Count => ElementIds.Count;
        /// <summary>The value the Contains tab would write to the elements.</summary>
        public string CreateValue { get => _create; set { _create = value ?? ""; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CreateValue))); } }
        public bool IsChecked { get => _chk; set { if (_chk != value) { _chk = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); } } }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
