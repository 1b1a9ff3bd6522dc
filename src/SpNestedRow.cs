using System;
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>One parameter of a nested family instance that can drive a new host parameter.</summary>
    internal class SpNestedRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void N(string p) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p)); }

        public string Nested { get; set; } = "";
        public ElementId InstanceId { get; set; }
        public bool IsTypeParam { get; set; }
        public string SrcName { get; set; } = "";
        public bool IsShared { get; set; }
        public Guid Guid { get; set; }
        public BuiltInParameter Bip { get; set; } = BuiltInParameter.INVALID;
        /// <summary>The type token, null when the type has none; Raw then holds the type itself.</summary>
        public string Token { get; set; }
        public object Raw { get; set; }
        public string TypeLabel { get; set; } = "";
        public string SourceLevel => IsTypeParam ? "Type" : "Instance";
        public string KindDisplay => IsShared ? "Shared" : "Family";

        private bool _checked, _instance, _canCheck = true;
        private string _newName = "", _groupUnder = "Data", _status = "";
        public bool Checked { get => _checked; set { if (_checked != value) { _checked = value; N(nameof(Checked)); } } }
        /// <summary>False once the parameter drives a host parameter.</summary>
        public bool CanCheck { get => _canCheck; private set { _canCheck = value; N(nameof(CanCheck)); } }
        public string NewName { get => _newName; set { _newName = value ?? ""; N(nameof(NewName)); } }
        public string GroupUnder { get => _groupUnder; set { _groupUnder = value; N(nameof(GroupUnder)); } }
        public bool IsInstance { get => _instance; set { _instance = value; N(nameof(IsInstance)); N(nameof(BindingDisplay)); } }
        public string BindingDisplay { get => IsInstance ? "Instance" : "Type"; set => IsInstance = value != "Type"; }
        public string Status { get => _status; set { _status = value ?? ""; N(nameof(Status)); } }

        /// <summary>The parameter now drives the host parameter of this name.</summary>
        public void SetLinked(string host)
        {
            NewName = host;
            Checked = false;
            CanCheck = false;
        }
    }
}
