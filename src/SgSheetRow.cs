using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>
    /// A sheet (or placeholder) in the Sheet Creator: its number, name and shown parameters, the
    /// views in its slots, and what is staged for it (new, edited, to delete) until Apply.
    /// </summary>
    internal class SgSheetRow : INotifyPropertyChanged
    {
        private string _number = "", _name = "";
        private bool _checked, _pendingDelete;
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string UniqueId { get; set; } = "";
        public bool IsNew { get; set; }
        public bool IsPlaceholder { get; set; }
        public string OrigNumber { get; set; } = "";
        public string OrigName { get; set; } = "";
        /// <summary>For a new sheet: the sheet it copies, and what to copy.</summary>
        public ElementId SourceSheetId { get; set; } = ElementId.InvalidElementId;
        public SgCreateOptions Create { get; set; }
        /// <summary>For a new sheet: the placeholder it replaces.</summary>
        public ElementId ReplacesPlaceholderId { get; set; } = ElementId.InvalidElementId;
        public Dictionary<string, string> Params { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> OrigParams { get; } = new Dictionary<string, string>();
        public List<SgViewSlot> AssignedViews { get; } = new List<SgViewSlot>();
        public List<SgViewSlot> OrigSlots { get; } = new List<SgViewSlot>();
        public string OrigViewKey { get; set; } = "";
        public string TitleBlock { get; set; } = "";
        public int ViewCount { get; set; }
        /// <summary>The text a list shows for the sheet (the template choice of the new-sheet options).</summary>
        public override string ToString() => Number + " - " + Name;

        public string Number { get => _number; set { _number = value ?? ""; N(nameof(Number)); N(nameof(State)); } }
        public string Name { get => _name; set { _name = value ?? ""; N(nameof(Name)); N(nameof(State)); } }
        public bool IsChecked { get => _checked; set { if (_checked != value) { _checked = value; N(nameof(IsChecked)); } } }
        public bool PendingDelete { get => _pendingDelete; set { _pendingDelete = value; N(nameof(PendingDelete)); N(nameof(State)); } }

        /// <summary>A shown parameter's text, by name; the grid's parameter columns bind to it.</summary>
        public string this[string param]
        {
            get => Params.TryGetValue(param, out string v) ? v : "";
            set => SetParam(param, value);
        }

        public void SetParam(string param, string value)
        {
            Params[param] = value ?? "";
            N("Item[]"); N(nameof(State));
        }

        /// <summary>The views differ from those on the sheet in the model.</summary>
        public bool ViewsChanged => !IsNew && string.Join("|", AssignedViews.Where(x => x != null).Select(x => x.UniqueId ?? "").OrderBy(x => x)) != OrigViewKey;

        public bool IsDirty => State == SgState.Modified;

        public bool ParamsChanged => Params.Any(kv => (OrigParams.TryGetValue(kv.Key, out string o) ? o : "") != (kv.Value ?? ""));

        /// <summary>SgState: 0 unchanged, 1 modified, 2 new, 3 to delete.</summary>
        public int State => PendingDelete ? SgState.Delete : IsNew ? SgState.New
            : (Number != OrigNumber || Name != OrigName || ParamsChanged || ViewsChanged) ? SgState.Modified : SgState.Unchanged;

        public void NotifyViewsChanged() { N("ViewSlots"); N(nameof(AssignedViews)); N(nameof(ViewCount)); N(nameof(ViewsChanged)); N(nameof(State)); }

        public event PropertyChangedEventHandler PropertyChanged;
        private void N(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
