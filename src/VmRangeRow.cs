using System.Globalization;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>The view range of one plan in View Manager's View Range tab: the level and offset
    /// (mm, as text) of each plane, as loaded and as edited.</summary>
    internal class VmRangeRow : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _checked;
        private string _topLevel = "", _topOffset = "", _cutLevel = "", _cutOffset = "", _botLevel = "", _botOffset = "", _depthLevel = "", _depthOffset = "";
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>Called whenever a value changes, so the window can update its footer.</summary>
        public System.Action? Changed;

        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string ViewName { get; set; } = "";
        public string ViewType { get; set; } = "";
        /// <summary>The view range is controlled by this view's template; the row is shown but not editable.</summary>
        public bool Locked { get; set; }
        public string TemplateName { get; set; } = "";

        public bool IsChecked { get => _checked; set { if (_checked == value) return; _checked = value; OnPc(nameof(IsChecked)); Changed?.Invoke(); } }

        public string TopLevel { get => _topLevel; set => Set(ref _topLevel, value, nameof(TopLevel)); }
        public string TopOffset { get => _topOffset; set => Set(ref _topOffset, value, nameof(TopOffset)); }
        public string CutLevel { get => _cutLevel; set => Set(ref _cutLevel, value, nameof(CutLevel)); }
        public string CutOffset { get => _cutOffset; set => Set(ref _cutOffset, value, nameof(CutOffset)); }
        public string BotLevel { get => _botLevel; set => Set(ref _botLevel, value, nameof(BotLevel)); }
        public string BotOffset { get => _botOffset; set => Set(ref _botOffset, value, nameof(BotOffset)); }
        public string DepthLevel { get => _depthLevel; set => Set(ref _depthLevel, value, nameof(DepthLevel)); }
        public string DepthOffset { get => _depthOffset; set => Set(ref _depthOffset, value, nameof(DepthOffset)); }

        public string OrigTopLevel { get; private set; } = "";
        public string OrigTopOffset { get; private set; } = "";
        public string OrigCutLevel { get; private set; } = "";
        public string OrigCutOffset { get; private set; } = "";
        public string OrigBotLevel { get; private set; } = "";
        public string OrigBotOffset { get; private set; } = "";
        public string OrigDepthLevel { get; private set; } = "";
        public string OrigDepthOffset { get; private set; } = "";

        /// <summary>Loads the values and keeps them as the originals that edits are compared to.</summary>
        public void Init(string topLevel, string topOffset, string cutLevel, string cutOffset,
                         string botLevel, string botOffset, string depthLevel, string depthOffset)
        {
            _topLevel = OrigTopLevel = topLevel; _topOffset = OrigTopOffset = topOffset;
            _cutLevel = OrigCutLevel = cutLevel; _cutOffset = OrigCutOffset = cutOffset;
            _botLevel = OrigBotLevel = botLevel; _botOffset = OrigBotOffset = botOffset;
            _depthLevel = OrigDepthLevel = depthLevel; _depthOffset = OrigDepthOffset = depthOffset;
        }

        public bool IsModified =>
            _topLevel != OrigTopLevel || _topOffset != OrigTopOffset || _cutLevel != OrigCutLevel || _cutOffset != OrigCutOffset ||
            _botLevel != OrigBotLevel || _botOffset != OrigBotOffset || _depthLevel != OrigDepthLevel || _depthOffset != OrigDepthOffset;
        public string StatusGlyph => IsModified ? "✎" : "✓";
        /// <summary>The ℹ column's tooltip: what controls this row's range.</summary>
        public string Info => Locked
            ? $"View range controlled by the template \"{TemplateName}\"."
            : $"Top: {_topLevel} {_topOffset} mm\nCut: {_cutLevel} {_cutOffset} mm\nBottom: {_botLevel} {_botOffset} mm\nDepth: {_depthLevel} {_depthOffset} mm";

        /// <summary>A millimetre value as the grid shows it: up to one decimal, invariant culture.</summary>
        public static string MmText(double mm) => System.Math.Round(mm, 1).ToString("0.#", CultureInfo.InvariantCulture);

        private void Set(ref string field, string value, string name)
        {
            if (field == value) return;
            field = value ?? "";
            OnPc(name); OnPc(nameof(StatusGlyph)); OnPc(nameof(Info));
            Changed?.Invoke();
        }

        private void OnPc(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}
