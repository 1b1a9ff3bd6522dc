using System;
using System.ComponentModel;
using System.Windows.Media;

namespace DRABEBEX
{
    /// <summary>One parameter of the Shared Parameters file in the Shared Editor grid. Edits go
    /// straight to the entry; the panel hears of them through the callbacks.</summary>
    internal class SpSeRow : INotifyPropertyChanged
    {
        public SpParamEntry E { get; }
        public Func<Guid, bool> InFamilyFn;
        /// <summary>0 unchanged, 1 new, 2 edited.</summary>
        public Func<SpParamEntry, int> StateFn;
        public Action<SpSeRow> Touched;
        public Action<SpSeRow, string> Renamed;
        public Func<SpSeRow, string, bool> GroupMover;
        public event PropertyChangedEventHandler PropertyChanged;

        public SpSeRow(SpParamEntry e) { E = e; }

        public void N(string property) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property)); }
        private void Edit(Action change, string property) { change(); N(property); Touched?.Invoke(this); }

        private bool _checked;
        public bool Checked { get => _checked; set { if (_checked != value) { _checked = value; N(nameof(Checked)); } } }

        public string Name
        {
            get => E.Name;
            set { string v = (value ?? "").Trim(); if (v.Length == 0 || v == E.Name) return; string old = E.Name; Renamed?.Invoke(this, old); Edit(() => E.Name = v, nameof(Name)); }
        }
        /// <summary>A shared parameter's type is fixed once it is saved: only new rows change it.</summary>
        public bool CanEditType => StateFn == null || StateFn(E) == 1;
        public string TypeEdit
        {
            get => SpRevitHelper.TokenToDisplay(E.DataType);
            set { if (!CanEditType || string.IsNullOrEmpty(value)) return; string t = SpRevitHelper.DisplayToToken(value); if (t != E.DataType) Edit(() => E.DataType = t, nameof(TypeEdit)); }
        }
        public string GroupName
        {
            get => E.GroupName;
            set { if (value != E.GroupName && GroupMover != null && GroupMover(this, value)) { N(nameof(GroupName)); Touched?.Invoke(this); } }
        }
        public string Description { get => E.Description; set { if (value != E.Description) Edit(() => E.Description = value ?? "", nameof(Description)); } }
        public bool UserModifiable { get => E.UserModifiable; set { if (value != E.UserModifiable) Edit(() => E.UserModifiable = value, nameof(UserModifiable)); } }
        public bool Visible { get => E.Visible; set { if (value != E.Visible) Edit(() => E.Visible = value, nameof(Visible)); } }
        public bool HideWhenNoValue { get => E.HideWhenNoValue; set { if (value != E.HideWhenNoValue) Edit(() => E.HideWhenNoValue = value, nameof(HideWhenNoValue)); } }
        public string GuidText => E.Guid.ToString();
        public string InFamily => InFamilyFn == null ? "" : InFamilyFn(E.Guid) ? "Yes" : "No";

        private int State => StateFn == null ? 0 : StateFn(E);
        public Brush StateBrush => State == 1 ? SpTheme.GREEN : State == 2 ? SpTheme.YELLOW : Brushes.Transparent;
        public string StateGlyph => State == 1 ? "+" : State == 2 ? "✎" : "";

        /// <summary>Tells the grid the state, GUID and family columns may have changed.</summary>
        public void RefreshState()
        {
            foreach (string p in new[] { nameof(StateBrush), nameof(StateGlyph), nameof(GuidText), nameof(InFamily), nameof(CanEditType), nameof(TypeEdit) }) N(p);
        }
    }
}
