using System.ComponentModel;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>A container (room, space, area, zone, mass) the Contains tab looks inside, with
    /// the link it comes from when it is in a linked model.</summary>
    internal class SfRoomRow : INotifyPropertyChanged
    {
        private bool _chk;
        public ElementId ElemId { get; set; }
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
        public RevitLinkInstance Link { get; set; }
        public Document LinkDoc { get; set; }
        public bool IsChecked { get => _chk; set { if (_chk != value) { _chk = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); } } }
        public string Display => string.IsNullOrEmpty(Number) ? Name : Number + " - " + Name;
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
