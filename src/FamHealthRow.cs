/*
 * Holds one family's row in a health check grid and raises change notifications so that bound
 * cells update when its state or message changes. Setting State also notifies Icon, IconBrush and
 * HasError, because all three are computed from the same backing string rather than stored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using DRABEBEX;

namespace DRABEBEX
{
    // ============================================================
    //  Health Check: family row
    // ============================================================
    internal class FamHealthRow : System.ComponentModel.INotifyPropertyChanged
    {
        public Family Fam;
        public string Category { get; set; }
        public string FamilyName { get; set; }
        public int Types { get; set; }
        public int Instances { get; set; }
        public string Detail = "";

        private string _state = "";
        public string State
        {
            get { return _state; }
            set
            {
                _state = value;
                // Icon, IconBrush and HasError have no setters and only read _state, so they must
                // be notified here or the grid would keep showing the old icon and colour.
                Pc("State"); Pc("Icon"); Pc("IconBrush"); Pc("HasError");
            }
        }
        /// <summary>
        /// Only the exact strings "Error" and "OK" map to a colour; any other state, including the
        /// empty default, gives a transparent icon.
        /// </summary>
        public Brush IconBrush { get { return _state == "Error" ? SpTheme.YELLOW : (_state == "OK" ? SpTheme.GREEN : Brushes.Transparent); } }

        private string _msg = "";
        /// <summary>
        /// A null message is stored as an empty string, so bound text never receives null.
        /// </summary>
        public string Message { get { return _msg; } set { _msg = value ?? ""; Pc("Message"); } }

        public string Icon { get { return _state == "Error" ? "⚠" : (_state == "OK" ? "✔" : ""); } }
        public bool HasError { get { return _state == "Error"; } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void Pc(string n)
        {
            // Copying the delegate first means the null check and the call use the same handler
            // list, even if a handler unsubscribes in between.
            var h = PropertyChanged;
            if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(n));
        }

        public string CategoryName { get { return Category ?? ""; } }
        public string FamName { get { return FamilyName ?? ""; } }
    }
}
