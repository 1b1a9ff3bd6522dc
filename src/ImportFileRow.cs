using System.ComponentModel;

namespace DRABEBEX
{
    /// <summary>A family file of a repository that can be imported.</summary>
    internal class ImportFileRow : INotifyPropertyChanged
    {
        private bool _chk;
        public bool IsChecked { get => _chk; set { if (_chk != value) { _chk = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); } } }
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string FileName { get; set; } = "";
        /// <summary>The file's full path.</summary>
        public string Location { get; set; } = "";
        public string LastModified { get; set; } = "";
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
