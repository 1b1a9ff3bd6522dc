/*
 * Holds the bindable state for moving elements between worksets: one row per element, one row per
 * workset for adding or renaming, serializable rule entries and a shared name and id lookup. Each
 * FamWsRow points to a FamWsCtx, which turns the chosen workset name into an id and back. Rows
 * raise PropertyChanged so bound views update Status and the error flag after an edit.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

#nullable disable

namespace DRABEBEX;

// ---------- 1. data model (this class) ----------
internal class FamWsRow : System.ComponentModel.INotifyPropertyChanged
{
    public long Id { get; set; }
    public string CategoryName { get; set; }
    public string Family { get; set; }
    public string TypeName { get; set; }
    public string Mark = "";
    public string Comments = "";
    public string Result = "";
    public FamWsCtx Ctx;
    public Element El;
    public int OrigWs;
    public int NewWs;
    public System.Action OnEdited;

    private bool _chk = true;
    public bool IsChecked { get => _chk; set { if (_chk != value) { _chk = value; Pc(nameof(IsChecked)); } } }
    public string Category => CategoryName ?? "";
    public string FamilyName => Family ?? "";
    public string IdText => Id.ToString();
    public string WorksetName
    {
        get => Ctx.Name(NewWs);
        // Names not found in ByName (matched case-insensitively) and reselecting the current
        // workset are ignored; an accepted change clears the old Result, so Status can fall back
        // to "Modified", then notifies bindings and calls OnEdited.
        set { if (value != null && Ctx.ByName.TryGetValue(value, out var i) && i != NewWs) { NewWs = i; Result = ""; Refresh(); OnEdited?.Invoke(); } }
    }
    public bool WsChanged => NewWs != OrigWs;
    /// <summary>
    /// A stored Result outranks the change flag; e.g. OrigWs 3, NewWs 5 and an empty Result give
    /// "Modified".
    /// </summary>
    public string Status => Result.Length > 0 ? Result : WsChanged ? "Modified" : "";
    /// <summary>
    /// Flags a failure only when the Result text starts with "Error" or "Not ".
    /// </summary>
    public bool IsError { get { string s = Status; return s.StartsWith("Error") || s.StartsWith("Not "); } }
    // Re-raise every bound property.
    public void Refresh() { Pc(nameof(WorksetName)); Pc(nameof(WsChanged)); Pc(nameof(Status)); Pc(nameof(IsError)); }
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    private void Pc(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
// ---------- 6. rule-set JSON storage ----------
[System.Runtime.Serialization.DataContract]
internal class FamWsRule
{
    [System.Runtime.Serialization.DataMember] public string Category { get; set; }
    [System.Runtime.Serialization.DataMember] public string Field { get; set; }
    [System.Runtime.Serialization.DataMember] public string Condition { get; set; }
    [System.Runtime.Serialization.DataMember] public string Value { get; set; }
    [System.Runtime.Serialization.DataMember] public string Workset { get; set; }
    /// <summary>
    /// Excluded from serialization, so match counts are not saved with the rule set.
    /// </summary>
    [System.Runtime.Serialization.IgnoreDataMember] public int Matches { get; set; }
}

// ---------- 4. Manage Worksets pane row = one workset ----------
internal class FamWsDefRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// -1 marks a workset not yet created, and State then reports "New" whatever the Name.
    /// </summary>
    public int Id = -1;
    public string Orig = "";
    private string _n = "";
    public string Name { get => _n; set { _n = value ?? ""; Pc(nameof(Name)); Pc(nameof(State)); } }
    /// <summary>
    /// The ordinal comparison is case-sensitive, so changing only letter case counts as a rename.
    /// </summary>
    public string State => Id < 0 ? "New" : !string.Equals(_n, Orig, StringComparison.Ordinal) ? "Renamed" : "";
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    private void Pc(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
internal class FamWsCtx
{
    public Dictionary<string, int> ByName = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<int, string> ById = new();
    /// <summary>
    /// An id with no known name shows as the number in parentheses, e.g. 7 becomes "(7)".
    /// </summary>
    public string Name(int id) => ById.TryGetValue(id, out var n) ? n : "(" + id + ")";
}
