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
    /// EXPORT tab: the loadable families of the project, each with the repository (or a folder
    /// of its own) it is saved to. Export writes each ticked family as an .rfa, in a category
    /// subfolder when the settings say so, keeping backups of the file it replaces.
    /// </summary>
    internal class FamExportPanel
    {
        private const string Custom = "<Custom>";
        private readonly UIDocument _uiDoc;
        private readonly Action<string> _status;
        private readonly Action _reposChanged;
        private readonly FamActionHandler _handler = new FamActionHandler();
        private readonly ObservableCollection<FamExportRow> _rows = new ObservableCollection<FamExportRow>();
        private readonly ObservableCollection<string> _repoNames = new ObservableCollection<string>();
        private readonly TextBox _search;
        private readonly ComboBox _all;

        public Grid Root { get; private set; }

        public FamExportPanel(UIApplication uiApp, UIDocument uiDoc, Action<string> status, Action reposChanged)
        {
            _uiDoc = uiDoc; _status = status ?? (m => { }); _reposChanged = reposChanged ?? (() => { });
            _handler.Event = ExternalEvent.Create(_handler);
            RepositoriesChanged();

            var bar = new DockPanel { Margin = new Thickness(8, 8, 8, 4) };
            var left = new StackPanel { Orientation = Orientation.Horizontal };
            _all = new ComboBox { Width = 180, ItemsSource = _repoNames, Margin = new Thickness(0, 0, 6, 0), ToolTip = "Repository for every ticked family" };
            _all.SelectionChanged += (s, e) => { if (_all.SelectedItem is string n) foreach (var r in _rows.Where(x => x.IsChecked)) SetRepo(r, n); };
            var bPrefs = SpTheme.MakeButton("Settings…", SpTheme.CARD, 90);
            bPrefs.Click += (s, e) => { if (new FamPrefsDialog { Owner = Window.GetWindow(Root) }.ShowDialog() == true) { RepositoriesChanged(); _reposChanged(); } };
            var bReload = SpTheme.MakeButton("Reload", SpTheme.CARD, 80);
            bReload.Click += (s, e) => Reload();
            var bExport = SpTheme.MakeButton("Export", SpTheme.ACCENT, 90);
            bExport.Click += (s, e) => _handler.Post(app =>
            {
                var res = Export(_uiDoc.Document, _rows.Where(r => r.IsChecked).ToList());
                _status("Exported " + res.Count(r => r.Status == "Exported") + ", failed " + res.Count(r => r.Status == "Failed") + "." + string.Concat(res.Where(r => r.Status == "Failed").Take(3).Select(r => "  " + r.Family + ": " + r.Reason)));
            });
            foreach (var b in new UIElement[] { _all, bPrefs, bReload, bExport }) left.Children.Add(b);
            var search = FamUi.MakeSearch(out _search, 220);
            _search.TextChanged += (s, e) => System.Windows.Data.CollectionViewSource.GetDefaultView(_rows).Filter =
                o => ((FamExportRow)o).FamilyName.IndexOf(_search.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 || ((FamExportRow)o).Category.IndexOf(_search.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
            DockPanel.SetDock(search, Dock.Right);
            bar.Children.Add(search); bar.Children.Add(left);

            var grid = FamUi.MakeGrid();
            grid.Columns.Add(FamUi.CheckColumn(""));
            grid.Columns.Add(new DataGridTextColumn { Header = "Category", Binding = new Binding("Category"), IsReadOnly = true, Width = 160, CellStyle = FamUi.CellStyle() });
            grid.Columns.Add(new DataGridTextColumn { Header = "Family", Binding = new Binding("FamilyName"), IsReadOnly = true, Width = 220, CellStyle = FamUi.CellStyle() });
            grid.Columns.Add(new DataGridComboBoxColumn { Header = "Repository", ItemsSource = _repoNames, SelectedItemBinding = new Binding("RepoName") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 160 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Location", Binding = new Binding("Location") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus }, Width = new DataGridLength(1, DataGridLengthUnitType.Star), CellStyle = FamUi.CellStyle() });
            grid.ItemsSource = _rows;

            Root = new Grid();
            Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Root.Children.Add(bar);
            Grid.SetRow(grid, 1);
            Root.Children.Add(grid);
            Reload();
        }

        /// <summary>The repositories changed in the settings: the lists and rows follow.</summary>
        public void RepositoriesChanged()
        {
            _repoNames.Clear();
            _repoNames.Add(Custom);
            foreach (var r in FtmSettings.Repositories) _repoNames.Add(r.Name);
            foreach (var row in _rows) if (!_repoNames.Contains(row.RepoName)) SetRepo(row, Custom); else SetRepo(row, row.RepoName);
        }

        private static void SetRepo(FamExportRow row, string repo)
        {
            row.RepoName = repo;
            var e = FtmSettings.Repositories.FirstOrDefault(r => r.Name == repo);
            if (e != null) row.SetLocation(e.Path); else row.SetLocation(row.CustomLocation);
        }

        private void Reload()
        {
            _handler.Post(app =>
            {
                _rows.Clear();
                string first = FtmSettings.Repositories.FirstOrDefault()?.Name ?? Custom;
                foreach (var r in ReadFamilies(_uiDoc.Document)) { SetRepo(r, first); _rows.Add(r); }
                _status(_rows.Count + " loadable famil" + (_rows.Count == 1 ? "y" : "ies") + ".");
            });
        }

        internal static List<FamExportRow> ReadFamilies(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => f.IsEditable && !f.IsInPlace)
                .Select(f => new FamExportRow { Fam = f, Key = Util.EidVal(f.Id).ToString(), FamilyName = f.Name, Category = f.FamilyCategory?.Name ?? "" })
                .OrderBy(r => r.Category).ThenBy(r => r.FamilyName)
                // a row's Repository cell moves its location to that repository
                .Select(r => { r.PropertyChanged += (s, e) => { if (e.PropertyName == "RepoName") SetRepo(r, r.RepoName); }; return r; })
                .ToList();
        }

        /// <summary>Saves each family as Location\[Category\[Family\]]Family.rfa (grouped by category,
        /// as deep as SubfolderDepth: 1 = Category folder, 2 = Category\Family folder). A file
        /// already there is kept as a numbered backup (at most MaxBackups), and Revit's own backup
        /// copies are removed when DeleteBackup is set.</summary>
        internal static List<ExportResultRow> Export(Document doc, List<FamExportRow> rows)
        {
            var results = new List<ExportResultRow>();
            foreach (FamExportRow r in rows)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(r.Location)) { results.Add(new ExportResultRow { Family = r.FamilyName, Status = "Failed", Reason = "No location" }); continue; }
                    string dir = FtmSettings.GroupByCategory && FtmSettings.SubfolderDepth >= 1 && r.Category.Length > 0 ? Path.Combine(r.Location, Safe(r.Category)) : r.Location;
                    if (FtmSettings.GroupByCategory && FtmSettings.SubfolderDepth >= 2) dir = Path.Combine(dir, Safe(r.FamilyName));
                    Directory.CreateDirectory(dir);
                    string path = Path.Combine(dir, Safe(r.FamilyName) + ".rfa");
                    if (File.Exists(path) && FtmSettings.MaxBackups > 0) Backup(path, FtmSettings.MaxBackups);
                    Document fd = doc.EditFamily(r.Fam);
                    try { fd.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 }); }
                    finally { fd.Close(false); }
                    if (FtmSettings.DeleteBackup)
                        foreach (string b in Directory.GetFiles(dir, Safe(r.FamilyName) + ".0*.rfa")) try { File.Delete(b); } catch { }
                    results.Add(new ExportResultRow { Family = r.FamilyName, Status = "Exported", Location = path });
                }
                catch (Exception ex) { results.Add(new ExportResultRow { Family = r.FamilyName, Status = "Failed", Reason = ex.Message }); }
            }
            return results;
        }

        private static string Safe(string s) => string.Join("_", (s ?? "").Split(Path.GetInvalidFileNameChars()));

        // name_backup1 is the newest; older ones move up, the oldest past max is dropped.
        private static void Backup(string path, int max)
        {
            string dir = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            string B(int i) => Path.Combine(dir, name + "_backup" + i + ext);
            if (File.Exists(B(max))) File.Delete(B(max));
            for (int i = max - 1; i >= 1; i--) if (File.Exists(B(i))) File.Move(B(i), B(i + 1));
            File.Copy(path, B(1), true);
        }
    }
}
