using System.ComponentModel;

namespace DRABEBEX
{
    /// <summary>A tickable row with a count: a category, a saved selection or a rule filter.</summary>
    internal class SfCatRow : INotifyPropertyChanged
    {
        private bool _chk;
        public string Name { get; set; } = "";
        public int Count { get; set; }
        public string Discipline { get; set; } = "";
        public bool IsChecked { get => _chk; set { if (_chk != value) { _chk = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); } } }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
