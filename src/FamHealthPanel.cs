using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Binding = System.Windows.Data.Binding;
using Grid = System.Windows.Controls.Grid;

namespace DRABEBEX
{
    /// <summary>HEALTH tab: each loadable family with its types and placed instances, and what is
    /// wrong with it (no types, never placed, a name Revit refuses in a file name).</summary>
    internal class FamHealthPanel
    {
        private readonly UIDocument _uiDoc;
        private readonly Action<string> _status;
        private readonly FamActionHandler _handler = new FamActionHandler();
        private readonly ObservableCollection<FamHealthRow> _rows = new ObservableCollection<FamHealthRow>();

        public Grid Root { get; private set; }

        public FamHealthPanel(UIApplication uiApp, UIDocument uiDoc, Action<string> status)
        {
            _uiDoc = uiDoc; _status = status ?? (m => { });
            _handler.Event = ExternalEvent.Create(_handler);
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 8, 8, 4) };
            var bCheck = SpTheme.MakeButton("Check", SpTheme.ACCENT, 90);
            bCheck.Click += (s, e) => Check();
            bar.Children.Add(bCheck);
            var grid = FamUi.MakeGrid();
            grid.IsReadOnly = true;
            foreach (var (h, b, w) in new[] { ("", "Icon", 30.0), ("Category", "CategoryName", 160.0), ("Family", "FamName", 220.0), ("Types", "Types", 60.0), ("Instances", "Instances", 80.0), ("Message", "Message", 300.0) })
                grid.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding(b) { Mode = System.Windows.Data.BindingMode.OneWay }, Width = w, CellStyle = FamUi.CellStyle() });
            grid.ItemsSource = _rows;
            Root = new Grid();
            Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Root.Children.Add(bar);
            Grid.SetRow(grid, 1);
            Root.Children.Add(grid);
        }

        public void OnTabShown() { if (_rows.Count == 0) Check(); }

        private void Check()
        {
            _handler.Post(app =>
            {
                _rows.Clear();
                foreach (var r in Read(_uiDoc.Document)) _rows.Add(r);
                _status(_rows.Count(r => r.HasError) + " of " + _rows.Count + " families need attention.");
            });
        }

        internal static List<FamHealthRow> Read(Document doc)
        {
            var placed = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .GroupBy(fi => fi.Symbol?.Family?.Id).Where(g => g.Key != null).ToDictionary(g => g.Key, g => g.Count());
            var rows = new List<FamHealthRow>();
            foreach (Family f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Where(f => !f.IsInPlace).OrderBy(f => f.Name))
            {
                var r = new FamHealthRow { Fam = f, Category = f.FamilyCategory?.Name ?? "", FamilyName = f.Name, Types = f.GetFamilySymbolIds().Count, Instances = placed.TryGetValue(f.Id, out int n) ? n : 0 };
                var issues = new List<string>();
                if (r.Types == 0) issues.Add("no types");
                if (r.Instances == 0) issues.Add("not placed in the project");
                if (f.Name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) issues.Add("the name cannot be a file name");
                r.Message = issues.Count == 0 ? "" : string.Join(", ", issues);
                r.State = issues.Count == 0 ? "OK" : "Error";
                rows.Add(r);
            }
            return rows;
        }
    }
}
