/*
 * Holds data for a file import: a tree node with a parent link, child nodes and a file list, and a
 * row whose IsChecked and Version setters raise PropertyChanged so bound views update.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace DRABEBEX
{
    // ── Browse tree node ──────────────────────────────────────────────────────

    internal class FamImpNode
    {
        /// <summary>
        /// Parent defaults to null, and Kids and Files start as empty lists, so callers can add to
        /// them without null checks.
        /// </summary>
        public FamImpNode             Parent   = null;
        public bool                   IsRepo   = false;
        public string                 Name     = "";
        public string                 Dir      = "";
        public string                 RepoName = "";
        public List<FamImpNode>       Kids     = new List<FamImpNode>();
        public List<string>           Files    = new List<string>();
        public bool                   Own      = true;
    }
    #region FamImportRow

    // ── Import table row ──────────────────────────────────────────────────────

    internal class FamImportRow : INotifyPropertyChanged
    {
        private bool   _chk = true;
        private string _ver = "";

        public bool IsChecked
        {
            get => _chk;
            // An equal value returns early, so PropertyChanged fires only on a real change.
            set { if (_chk == value) return; _chk = value; Pc("IsChecked"); }
        }

        public string FileName { get; set; }
        public string FullPath = "";

        public string Version
        {
            get => _ver;
            // Null is stored as "", so Version never returns null; the comparison runs first, so
            // setting null while _ver is "" still raises PropertyChanged.
            set { if (_ver == value) return; _ver = value ?? ""; Pc("Version"); }
        }

        public string RepoName  { get; set; }
        public string Location  { get; set; }

        /// <summary>
        /// This is recomputed on each read and raises no change notice: "Chair.dat" gives "Chair",
        /// and a null FileName gives "".
        /// </summary>
        public string FamilyName =>
            Path.GetFileNameWithoutExtension(FileName ?? "");

        public event PropertyChangedEventHandler PropertyChanged;
        private void Pc(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
    #endregion
}
