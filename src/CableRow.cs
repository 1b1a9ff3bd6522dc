/*
 * Holds one table row that pairs a cable definition with a quantity, and raises a change
 * notification when the quantity changes so a bound view can refresh.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DRABEBEX
{
    // ------------------------------------------------------------------
    //  Simple VM: one row of the table
    // ------------------------------------------------------------------
    public class CableRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given property name, and skips it when nothing is
        /// subscribed.
        /// </summary>
        private void OnPC(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        public CableDefinition Definition { get; set; }
        private int _qty;
        public int Qty
        {
            get => _qty;
            // Notifies only on a real change, so assigning the same value again raises no event.
            set { if (_qty != value) { _qty = value; OnPC(nameof(Qty)); } }
        }
    }
}
