using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using ClosedXML.Excel;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>
    /// "Parameter Manager" — the themed manager for the document's shared parameters and
    /// their categories, with a Parameters tab and a Categories tab.
    /// </summary>
    internal partial class SharedParamsManagerWindow : Window
    {
        /// <summary>
        /// Null when there is no active document. Category edits check for this and for family
        /// documents before acting.
        /// </summary>
        private Document _doc;
        private DataGrid _grid;
        private CheckBox _chkShowExisting;     // Parameters tab: show existing parameters
        /// <summary>
        /// When set, SelectedOrChecked returns a non-empty grid selection in place of the checked
        /// rows on both tabs.
        /// </summary>
        private bool _selPreferGrid;           // grid selection wins over checked rows
        private TextBox _catSearch;            // Categories tab: search box
        private TextBlock _catSearchHint;
        private CheckBox _chkShowExistingCat;  // Categories tab copy of the existing-parameters checkbox
        private System.Windows.Point _catDragStart;
        /// <summary>
        /// Set on mouse-down over a non-empty Categories cell and cleared as soon as a drag starts
        /// or the button is released.
        /// </summary>
        private SpParamEntry _catDragSrc;
        /// <summary>Rows captured before a click changes the selection, so a multi-edit
        /// still sees the full group.</summary>
        private List<SpParamEntry> _selSnapshot;

        // ---- UI + state ----
        private string _activeTab;                 // "PARAMETERS" | "CATEGORIES" | ...
        /// <summary>
        /// The master list. The _cvs view filters it for display, and drops resolve their source by
        /// GUID against this list.
        /// </summary>
        private ObservableCollection<SpParamEntry> _allParams;
        private CollectionViewSource _cvs;
    }
}
