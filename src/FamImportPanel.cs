using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Binding = System.Windows.Data.Binding;
using Grid = System.Windows.Controls.Grid;

namespace DRABEBEX
{
    /// <summary>
    /// IMPORT tab: the family files of a repository (down to the subfolder depth of the settings).
    /// Import loads each ticked file; a family already in the project is skipped or loaded over,
    /// as chosen.
    /// </summary>
    internal class FamImportPanel
    {
        private readonly UIDocument _uiDoc;
        private readonly Action<string> _status;
        private readonly Action _reposChanged;
        private readonly FamActionHandler _handler = new FamActionHandler();
        private readonly ObservableCollection<FamImportRow> _rows = new ObservableCollection<FamImportRow>();
        private readonly ComboBox _repo, _conflict;

        public Grid Root { get; private set; }

        public FamImportPanel(UIApplication uiApp, UIDocument uiDoc, Action<string> status, Action reposChanged)
        {
            _uiDoc = uiDoc; _status = status ?? (m => { }); _reposChanged = reposChanged ?? (() => { });
            _handler.Event = ExternalEvent.Create(_handler);
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 8, 8, 4) };
            _repo = new ComboBox { Width = 200, ItemsSource = FtmSettings.Repositories, Margin = new Thickness(0, 0, 6, 0) };
            _repo.SelectionChanged += (s, e) => Reload();
            _conflict = SpTheme.MakeCombo("Skip if it exists", "Load and update");
            _conflict.Width = 150;
            var bPrefs = SpTheme.MakeButton("Settings…", SpTheme.CARD, 90);
            bPrefs.Click += (s, e) => { if (new FamPrefsDialog { Owner = Window.GetWindow(Root) }.ShowDialog() == true) { RepositoriesChanged(); _reposChanged(); } };
            var bImport = SpTheme.MakeButton("Import", SpTheme.ACCENT, 90);
            bImport.Click += (s, e) =>
            {
                var choice = _conflict.SelectedIndex == 1 ? ImportConflictChoice.LoadUpdate : ImportConflictChoice.SkipIfExists;
                _handler.Post(app =>
                {
                    var res = Import(_uiDoc.Document, _rows.Where(r => r.IsChecked).ToList(), choice);
                    _status("Imported " + res.Count(r => r.Status == "Imported") + ", skipped " + res.Count(r => r.Status == "Skipped") + ", failed " + res.Count(r => r.Status == "Failed") + ".");
                });
            };
            foreach (var b in new UIElement[] { _repo, _conflict, bPrefs, bImport }) bar.Children.Add(b);

            var grid = FamUi.MakeGrid();
            grid.Columns.Add(FamUi.CheckColumn(""));
            foreach (var (h, b, w) in new[] { ("Family", "FamilyName", 220.0), ("Folder", "Location", 200.0), ("Modified", "Version", 130.0) })
                grid.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding(b) { Mode = System.Windows.Data.BindingMode.OneWay }, IsReadOnly = true, Width = w, CellStyle = FamUi.CellStyle() });
            grid.ItemsSource = _rows;
            Root = new Grid();
            Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Root.Children.Add(bar);
            Grid.SetRow(grid, 1);
            Root.Children.Add(grid);
            if (FtmSettings.Repositories.Count > 0) _repo.SelectedIndex = 0;
        }

        public void RepositoriesChanged()
        {
            _repo.ItemsSource = null; _repo.ItemsSource = FtmSettings.Repositories;
            if (_repo.SelectedIndex < 0 && FtmSettings.Repositories.Count > 0) _repo.SelectedIndex = 0;
        }

        /// <summary>Lists the files of the chosen repository again.</summary>
        public void Reload()
        {
            _rows.Clear();
            if (_repo.SelectedItem is RepoEntry r) foreach (var row in ReadFolder(r, FtmSettings.SubfolderDepth)) _rows.Add(row);
            _status(_rows.Count + " family file(s).");
        }

        internal static List<FamImportRow> ReadFolder(RepoEntry repo, int depth)
        {
            var rows = new List<FamImportRow>();
            void Walk(string dir, int level)
            {
                foreach (string f in Directory.GetFiles(dir, "*.rfa").Where(f => !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(f), @"\.\d{4}\.rfa$|_backup\d+\.rfa$")).OrderBy(f => f))
                    rows.Add(new FamImportRow { FileName = Path.GetFileName(f), FullPath = f, RepoName = repo.Name, Location = Path.GetRelativePath(repo.Path, dir), Version = File.GetLastWriteTime(f).ToString("yyyy-MM-dd HH:mm") });
                if (level < depth) foreach (string d in Directory.GetDirectories(dir).OrderBy(d => d)) Walk(d, level + 1);
            }
            if (Directory.Exists(repo.Path)) Walk(repo.Path, 0);
            return rows;
        }

        /// <summary>Loads each file; a family of that name already in the project follows the choice.</summary>
        internal static List<ImportResultRow> Import(Document doc, List<FamImportRow> rows, ImportConflictChoice choice)
        {
            var results = new List<ImportResultRow>();
            foreach (FamImportRow row in rows)
            {
                try
                {
                    bool exists = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Any(f => string.Equals(f.Name, row.FamilyName, StringComparison.OrdinalIgnoreCase));
                    if (exists && choice == ImportConflictChoice.SkipIfExists) { results.Add(new ImportResultRow { FamilyName = row.FamilyName, Status = "Skipped", Reason = "Already Exists" }); continue; }
                    bool loaded;
                    using (var t = new Transaction(doc, "DRABEBEX - Import Family"))
                    {
                        t.Start();
                        loaded = exists ? doc.LoadFamily(row.FullPath, new FamilyLoadOptions(), out _) : doc.LoadFamily(row.FullPath, out _);
                        t.Commit();
                    }
                    results.Add(new ImportResultRow { FamilyName = row.FamilyName, Status = loaded ? "Imported" : "Failed", Reason = loaded ? "" : "Revit did not load the file" });
                }
                catch (Exception ex) { results.Add(new ImportResultRow { FamilyName = row.FamilyName, Status = "Failed", Reason = ex.Message }); }
            }
            return results;
        }
    }
}
