using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>A view template in View Manager's Templates tab, with its pending rename,
    /// creation or deletion. Built like VmViewRow.</summary>
    internal class VmTemplateRow : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _checked;
        private string _name = "";
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public System.Action? CheckedChanged;

        public bool IsChecked
        {
            get => _checked;
            set { if (_checked == value) return; _checked = value; OnPc(nameof(IsChecked)); CheckedChanged?.Invoke(); }
        }

        public ElementId Id { get; set; } = ElementId.InvalidElementId;        // the template (invalid if IsNew)
        public ElementId SourceId { get; set; } = ElementId.InvalidElementId;  // the template copied from (if IsNew)
        public string OrigName { get; set; } = "";
        public string TemplateName
        {
            get => _name;
            set { if (_name == value) return; _name = value ?? ""; OnPc(nameof(TemplateName)); Refresh(); }
        }
        public string Discipline { get; set; } = "";
        public string ViewType { get; set; } = "";
        public int ViewsUsing { get; set; }
        public bool IsNew { get; set; }
        public bool IsDeleted { get; set; }

        public bool IsModified => !IsNew && !IsDeleted && !string.Equals(_name, OrigName);
        public string State => IsDeleted ? "ToDelete" : IsNew ? "ToCreate" : IsModified ? "Modified" : "Unmodified";
        public string StatusGlyph => State switch { "ToDelete" => "✕", "ToCreate" => "＋", "Modified" => "✎", _ => "✓" };

        /// <summary>Call after changing IsNew or IsDeleted so bound views update.</summary>
        public void Refresh() { OnPc(nameof(State)); OnPc(nameof(StatusGlyph)); }

        private void OnPc(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}
