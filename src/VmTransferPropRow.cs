/*
 * Bindable checklist row that pairs a property name with Revit element ids; toggling it notifies
 * bindings, then runs the CheckedChanged callback.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.ComponentModel;

namespace DRABEBEX
{
    internal class VmTransferPropRow : INotifyPropertyChanged
    {
        public bool IsChecked
        {
            get { return _checked; }
            // Only an actual change notifies, so reassigning the same value fires neither
            // PropertyChanged nor CheckedChanged.
            set { if (_checked != value) { _checked = value; OnPc("IsChecked"); CheckedChanged?.Invoke(); } }
        }
        private bool _checked;
        public string PropertyName { get; set; }
        public List<ElementId> Ids = new List<ElementId>();
        public System.Action CheckedChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPc(string n) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }
    }
}
