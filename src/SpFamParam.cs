using System;
using System.ComponentModel;
using System.Windows.Media;

namespace DRABEBEX
{
    /// <summary>A parameter of the Transfer source family.</summary>
    internal class SpFamParam : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void N(string p) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p)); }

        private string _name = "", _state = "";
        private bool _checked;
        public string Name { get => _name; set { _name = value ?? ""; N(nameof(Name)); } }
        /// <summary>The name it had before it was renamed here; null when not renamed.</summary>
        public string OriginalName { get; set; }
        public bool IsShared { get; set; }
        public Guid Guid { get; set; }
        public string DataType { get; set; } = "TEXT";
        /// <summary>The type's label when it has no token; RawSpec then holds the type itself.</summary>
        public string TypeLabel { get; set; }
        public object RawSpec { get; set; }
        public string GroupUnder { get; set; } = "Data";
        public bool IsInstance { get; set; }
        /// <summary>The shared definition it is added from.</summary>
        public SpParamEntry Src { get; set; }
        public bool Checked { get => _checked; set { if (_checked != value) { _checked = value; N(nameof(Checked)); } } }
        /// <summary>"" | "done" | "failed" after a transfer.</summary>
        public string State { get => _state; set { _state = value ?? ""; N(nameof(State)); N(nameof(StateBrush)); N(nameof(StateGlyph)); } }
        public string KindDisplay => IsShared ? "Shared Parameter" : "Family Parameter";
        public string TypeDisplay => TypeLabel ?? SpRevitHelper.TokenToDisplay(DataType);
        public string BindingDisplay => IsInstance ? "Instance" : "Type";
        public Brush StateBrush => _state == "done" ? SpTheme.GREEN : _state == "failed" ? SpTheme.RED : OriginalName != null ? SpTheme.YELLOW : Brushes.Transparent;
        public string StateGlyph => _state == "done" ? "✓" : _state == "failed" ? "✗" : OriginalName != null ? "✎" : "";
    }
}
