/*
 * Holds the editable state behind a family and type renaming grid: each FamEditFam keeps one
 * family's original and current names plus its type rows, and each FamEditRow binds one type to
 * the grid. Row edits to the family or type name are not stored by the row but handed to the
 * UserEdit callback, which has to update the values and then call Refresh so the bound cells,
 * status and error flag are re-read.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.ApplicationServices;
using System.ComponentModel;
using ClosedXML.Excel;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Color = Autodesk.Revit.DB.Color;
using Document = Autodesk.Revit.DB.Document;
using Binding = System.Windows.Data.Binding;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCellInfo = System.Windows.Controls.DataGridCellInfo;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using Clipboard = System.Windows.Clipboard;
using MessageBoxButton    = System.Windows.MessageBoxButton;
using MessageBoxResult    = System.Windows.MessageBoxResult;
using Task = System.Threading.Tasks.Task;

namespace DRABEBEX
{
// ===========================================================================
// DATA CLASSES
// ===========================================================================

// A family (one per key) with its original name, its current name and the
// edit pieces. Changed = CanRename && Eff != Orig.
internal class FamEditFam
{
    public string Key = "", Category = "";
    public string Orig = "";
    public string Base = "";
    public string Eff   = "";
    public bool CanRename;
    public string Pre = "", Suf = "", Result = "";
    /// <summary>
    /// A family whose CanRename is false never counts as changed, even when Eff differs from Orig.
    /// </summary>
    public bool Changed { get { return CanRename && Eff != Orig; } }
    public List<FamEditRow> Rows = new List<FamEditRow>();
    public Family Fam;
}

// One type of a family, shown as a grid row.
internal class FamEditRow : INotifyPropertyChanged
{
    public FamEditFam F;
    public ElementType Type;
    public long TypeId, FamId;
    public string OrigType = "", BaseType = "", EffType = "";
    public string TPre = "", TSuf = "";
    public bool TmpPre, TmpSuf;
    /// <summary>
    /// While this is null, grid edits to FamilyName and TypeName are silently dropped.
    /// </summary>
    public System.Action<FamEditRow, bool, string> UserEdit;   // (row, isFamName, newValue) for grid edits
    public string Result = "";
    public string CategoryName { get; set; }
    public int Instances { get; set; }
    /// <summary>
    /// Raises PropertyChanged only on a real change, so setting the same value twice notifies once.
    /// </summary>
    private bool _chk = true; public bool IsChecked { get { return _chk; } set { if (_chk == value) return; _chk = value; Pc("IsChecked"); } }

    public string FamilyName
    {
        // Reads the shared family, so every row of one family shows the same name, though each row
        // only redraws after its own Refresh.
        get { return F.Eff; }
        // Stores nothing itself; unchanged or null values never reach the callback.
        set { if (value != null && value != F.Eff && UserEdit != null) UserEdit(this, true, value); }
    }
    public string TypeName
    {
        get { return EffType; }
        set { if (value != null && value != EffType && UserEdit != null) UserEdit(this, false, value); }
    }
    public bool FamChanged { get { return F.Changed; } }
    public bool TypeChanged { get { return EffType != OrigType; } }
    public string Status
    {
        get
        {
            // A row's own Result wins over the family's; for example Result "" with F.Result
            // "Applied" and an edited type name yields "Modified".
            string r = !string.IsNullOrEmpty(Result) ? Result : F.Result;
            bool changed = FamChanged || TypeChanged;
            if (r == "Applied") return changed ? "Modified" : r;
            if (!string.IsNullOrEmpty(r)) return r;
            if (!changed) return "";
            return "Modified";
        }
    }
    /// <summary>
    /// Matches by prefix, so any status text beginning with these words marks the row.
    /// </summary>
    public bool IsError { get { string s = Status; return s.StartsWith("Error") || s.StartsWith("Duplicate") || s.StartsWith("Invalid"); } }
    public event PropertyChangedEventHandler PropertyChanged;
    void Pc(string n) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    /// <summary>
    /// Needed after any callback edit because the setters raise no notifications for these derived
    /// properties.
    /// </summary>
    public void Refresh() { Pc("FamilyName"); Pc("TypeName"); Pc("FamChanged"); Pc("TypeChanged"); Pc("Status"); Pc("IsError"); }
}
}
