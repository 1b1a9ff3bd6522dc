using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Binding = System.Windows.Data.Binding;
using Grid = System.Windows.Controls.Grid;

namespace DRABEBEX
{
    /// <summary>
    /// FAMILIES tab: the loadable families of the project with a tick each. Apply adds the
    /// parameters chosen in the manager to every ticked family (opened, edited, loaded back).
    /// </summary>
    internal class SpFamiliesPanel
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        private readonly Func<List<SpParamEntry>> _chosen;
        private readonly Action<string> _status;
        private readonly Action<int> _progress;
        private readonly Action _changed;
        private readonly ObservableCollection<SpFamRow> _rows = new ObservableCollection<SpFamRow>();
        private readonly TextBox _search = SpTheme.MakeTextBox();
        private System.ComponentModel.ICollectionView _view;

        public Grid Root { get; private set; }

        public SpFamiliesPanel(UIApplication uiApp, Document doc, Func<List<SpParamEntry>> chosenParams,
            Action<string> status, Action<int> progress, Action changed)
        {
            _uiApp = uiApp; _doc = doc; _chosen = chosenParams ?? (() => new List<SpParamEntry>());
            _status = status ?? delegate { }; _progress = progress ?? delegate { }; _changed = changed ?? delegate { };
            _view = CollectionViewSource.GetDefaultView(_rows);
            _view.Filter = o => o is SpFamRow f && (_search.Text.Trim().Length == 0 || (f.Name + " " + f.CategoryName).IndexOf(_search.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            _search.TextChanged += (s, e) => _view.Refresh();
            var grid = new DataGrid { ItemsSource = _view, AutoGenerateColumns = false, CanUserAddRows = false, Background = SpTheme.PANEL, Foreground = SpTheme.TEXT, RowBackground = SpTheme.ROW_A, AlternatingRowBackground = SpTheme.ROW_B };
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = "✓", Binding = new Binding("Checked") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 34 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Family Name", Binding = new Binding("Name"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Category", Binding = new Binding("CategoryName"), IsReadOnly = true, Width = 160 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Result", Binding = new Binding("Status"), IsReadOnly = true, Width = 200 });
            Root = new Grid();
            Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var top = new StackPanel { Margin = new Thickness(8) };
            top.Children.Add(CtUi.Hint("Tick families; Apply adds the parameters checked in PARAMETERS (or selected there) to each of them."));
            top.Children.Add(CtUi.Row("Search", _search));
            Root.Children.Add(top);
            Grid.SetRow(grid, 1);
            Root.Children.Add(grid);
        }

        public string CountsText() => "Families: " + _rows.Count + " | selected: " + _rows.Count(r => r.Checked) + "      Parameters to add: " + _chosen().Count;

        public void Refresh()
        {
            var keep = new HashSet<string>(_rows.Where(r => r.Checked).Select(r => r.Name));
            _rows.Clear();
            if (_doc == null || _doc.IsFamilyDocument) return;
            foreach (Family f in new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>().Where(f => f.IsEditable).OrderBy(f => f.Name))
            {
                var row = new SpFamRow { Name = f.Name, CategoryName = f.FamilyCategory?.Name ?? "", FamilyId = f.Id, Checked = keep.Contains(f.Name) };
                row.PropertyChanged += (s, e) => _changed();
                _rows.Add(row);
            }
        }

        public void Apply()
        {
            var pars = _chosen().Select(p => new SpFamParam { Name = p.Name, IsShared = true, Guid = p.Guid, DataType = p.DataType, GroupUnder = p.GroupUnder, IsInstance = p.IsInstanceBind, Src = p }).ToList();
            var fams = _rows.Where(r => r.Checked).ToList();
            if (pars.Count == 0) { DrabebexMsg.Box("Check the parameters to add in PARAMETERS first.", "Families"); return; }
            if (fams.Count == 0) { DrabebexMsg.Box("Tick the families that should receive them.", "Families"); return; }
            int added = 0, skipped = 0, failed = 0;
            var bad = new HashSet<SpFamParam>();
            for (int i = 0; i < fams.Count; i++)
            {
                var log = new List<string>();
                int[] r;
                try { r = ApplyToFamily(_uiApp, _doc, fams[i], pars, log, bad); }
                catch (Exception ex) { r = new[] { 0, 0, pars.Count }; log.Add("✗ " + ex.Message); }
                added += r[0]; skipped += r[1]; failed += r[2];
                fams[i].Status = "added " + r[0] + " · skipped " + r[1] + (r[2] > 0 ? " · failed " + r[2] : "");
                _progress((i + 1) * 100 / fams.Count);
            }
            _status("Families: added " + added + ", skipped " + skipped + ", failed " + failed + ".");
            _changed();
        }

        /// <summary>Adds the parameters to one family of the project: the family is opened, each
        /// parameter it does not have yet is added (shared ones by their definition, the others
        /// as plain family parameters) and the family is loaded back. Returns {added, skipped,
        /// failed}; a parameter that failed goes into bad.</summary>
        public static int[] ApplyToFamily(UIApplication uiApp, Document doc, SpFamRow famRow, List<SpFamParam> sel, List<string> rows, HashSet<SpFamParam> bad)
        {
            Family fam = doc.GetElement(famRow.FamilyId) as Family ?? throw new InvalidOperationException("The family is not in the project any more.");
            Document fd = doc.EditFamily(fam);
            int added = 0, skipped = 0, failed = 0;
            try
            {
                using (var t = new Transaction(fd, "DRABEBEX – Add parameters"))
                {
                    t.Start();
                    FamilyManager fm = fd.FamilyManager;
                    foreach (SpFamParam p in sel)
                    {
                        bool has = fm.Parameters.Cast<FamilyParameter>().Any(fp => p.IsShared ? fp.IsShared && fp.GUID == p.Guid : fp.Definition != null && fp.Definition.Name == p.Name);
                        if (has) { skipped++; rows.Add("• " + p.Name + ": already in the family"); continue; }
                        bool ok;
                        if (p.IsShared && p.Src != null)
                        {
                            var r = SpRevitHelper.ApplyParamFamily(uiApp, fd, p.Src, p.IsInstance);
                            ok = r.ok > 0; rows.AddRange(r.log);
                        }
                        else
                        {
                            ok = SpRevitHelper.FamilyAddPlain(fm, p.Name, p.DataType, p.GroupUnder, p.IsInstance, p.RawSpec) != null;
                            rows.Add((ok ? "✓ " : "✗ ") + p.Name);
                        }
                        if (ok) added++; else { failed++; bad.Add(p); }
                    }
                    t.Commit();
                }
                if (added > 0) fd.LoadFamily(doc, new FamilyLoadOptions());
            }
            finally { fd.Close(false); }
            return new[] { added, skipped, failed };
        }
    }
}
