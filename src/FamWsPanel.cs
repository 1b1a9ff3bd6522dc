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
    /// <summary>
    /// WORKSETS tab: the family instances of the project with the workset each one is on. A
    /// workset can be chosen per row, or given by rules (category + field + condition + value →
    /// workset); Apply moves the changed rows. Worksets can be created and renamed here too.
    /// </summary>
    internal class FamWsPanel
    {
        public static readonly string[] FIELDS = { "Family Name", "Type Name", "Category", "Mark", "Comments" };
        public static readonly string[] CONDS = { "Contains", "Equals", "Starts With", "Ends With", "Does Not Contain" };
        private const string AllCats = "<All Categories>";

        private readonly UIApplication _uiApp;
        private readonly UIDocument _uiDoc;
        private readonly Action<string> _status;
        private readonly FamActionHandler _handler = new FamActionHandler();
        private readonly ObservableCollection<FamWsRow> _rows = new ObservableCollection<FamWsRow>();
        private readonly ObservableCollection<FamWsRule> _rules = new ObservableCollection<FamWsRule>();
        private readonly ObservableCollection<string> _cats = new ObservableCollection<string>();
        private readonly ObservableCollection<string> _wsNames = new ObservableCollection<string>();
        private FamWsCtx _ctx = new FamWsCtx();
        private FamWsRule _preview;
        private FamWsManageDialog _manage;
        private readonly DataGrid _grid;
        private readonly TextBox _search;
        private readonly ComboBox _cmbCat;
        private bool _loaded;

        public Grid Root { get; private set; }

        public FamWsPanel(UIApplication uiApp, UIDocument uiDoc, Action<string> status)
        {
            _uiApp = uiApp; _uiDoc = uiDoc; _status = status ?? (m => { });
            _handler.Event = ExternalEvent.Create(_handler);

            var bar = new DockPanel { Margin = new Thickness(8, 8, 8, 4) };
            var left = new StackPanel { Orientation = Orientation.Horizontal };
            _cmbCat = new ComboBox { Width = 200, ItemsSource = _cats, Margin = new Thickness(0, 0, 6, 0) };
            _cmbCat.SelectionChanged += (s, e) => Refilter();
            var bRules = SpTheme.MakeButton("Rules…", SpTheme.CARD, 80);
            bRules.Click += (s, e) => new FamWsRulesDialog(this, _rules, _cats, _wsNames) { Owner = Window.GetWindow(Root) }.ShowDialog();
            var bManage = SpTheme.MakeButton("Worksets…", SpTheme.CARD, 90);
            bManage.Click += (s, e) => { _manage = new FamWsManageDialog(this) { Owner = Window.GetWindow(Root) }; _manage.LoadFrom(_ctx.ById.ToList()); _manage.ShowDialog(); _manage = null; };
            var bReload = SpTheme.MakeButton("Reload", SpTheme.CARD, 80);
            bReload.Click += (s, e) => Reload();
            var bApply = SpTheme.MakeButton("Apply", SpTheme.ACCENT, 80);
            bApply.Click += (s, e) => _handler.Post(app => Report(Apply(Doc, _rows.Where(r => r.IsChecked && r.WsChanged).ToList())));
            foreach (var b in new UIElement[] { _cmbCat, bRules, bManage, bReload, bApply }) left.Children.Add(b);
            var search = FamUi.MakeSearch(out _search, 220);
            _search.TextChanged += (s, e) => Refilter();
            DockPanel.SetDock(search, Dock.Right);
            bar.Children.Add(search); bar.Children.Add(left);

            _grid = FamUi.MakeGrid();
            _grid.Columns.Add(FamUi.CheckColumn(""));
            foreach (var (h, b, w) in new[] { ("Category", "Category", 150.0), ("Family", "FamilyName", 200.0), ("Type", "TypeName", 160.0), ("Id", "IdText", 80.0) })
                _grid.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding(b) { Mode = System.Windows.Data.BindingMode.OneWay }, IsReadOnly = true, Width = w, CellStyle = FamUi.CellStyle() });
            _grid.Columns.Add(new DataGridComboBoxColumn { Header = "Workset", ItemsSource = _wsNames, SelectedItemBinding = new Binding("WorksetName") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 180 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding("Status") { Mode = System.Windows.Data.BindingMode.OneWay }, IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star), CellStyle = FamUi.CellStyle() });
            _grid.ItemsSource = _rows;

            Root = new Grid();
            Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Root.Children.Add(bar);
            Grid.SetRow(_grid, 1);
            Root.Children.Add(_grid);
        }

        private Document Doc => _uiDoc.Document;

        public void OnTabShown() { if (!_loaded) Reload(); }

        private void Reload()
        {
            _handler.Post(app =>
            {
                if (!Doc.IsWorkshared) { _status("This project is not workshared: there are no worksets to assign."); return; }
                _ctx = ReadWorksets(Doc);
                _wsNames.Clear(); foreach (var n in _ctx.ById.Values.OrderBy(x => x)) _wsNames.Add(n);
                _rows.Clear();
                foreach (var r in ReadRows(Doc, _ctx)) { r.OnEdited = () => _status(_rows.Count(x => x.WsChanged) + " row(s) changed — Apply to move them."); _rows.Add(r); }
                _cats.Clear(); _cats.Add(AllCats);
                foreach (var c in _rows.Select(r => r.Category).Distinct().OrderBy(c => c)) _cats.Add(c);
                _cmbCat.SelectedIndex = 0;
                _loaded = true;
                _status(_rows.Count + " family instance(s) on " + _wsNames.Count + " workset(s).");
            });
        }

        private void Refilter()
        {
            string cat = _cmbCat.SelectedItem as string, q = (_search.Text ?? "").Trim();
            System.Windows.Data.CollectionViewSource.GetDefaultView(_rows).Filter = o =>
            {
                var r = (FamWsRow)o;
                if (_preview != null) return Matches(_preview, r);
                return (cat == null || cat == AllCats || r.Category == cat)
                    && (q.Length == 0 || (r.FamilyName + " " + r.TypeName + " " + r.Category).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            };
        }

        private void Report(string msg) { _status(msg); foreach (var r in _rows) r.Refresh(); }

        // ---- rules (called by FamWsRulesDialog) ------------------------------------------

        public int CountMatches(FamWsRule r) => _rows.Count(x => Matches(r, x));

        /// <summary>Shows only the rows the rule matches; null shows every row again.</summary>
        public void PreviewRule(FamWsRule r) { _preview = r; Refilter(); }

        public void ApplyRules(List<FamWsRule> rules) => _handler.Post(app => Report(ApplyRules(Doc, _rows.ToList(), rules, _ctx)));

        // ---- worksets (called by FamWsManageDialog) ----------------------------------------

        public void RefreshWorksetList()
        {
            _handler.Post(app =>
            {
                _ctx = ReadWorksets(Doc);
                _wsNames.Clear(); foreach (var n in _ctx.ById.Values.OrderBy(x => x)) _wsNames.Add(n);
                foreach (var r in _rows) { r.Ctx = _ctx; r.Refresh(); }
                _manage?.LoadFrom(_ctx.ById.ToList());
            });
        }

        public void SaveWorksets(List<FamWsDefRow> defs)
        {
            _handler.Post(app =>
            {
                int made = 0, renamed = 0; var errs = new List<string>();
                using (var t = new Transaction(Doc, "DRABEBEX – Worksets"))
                {
                    t.Start();
                    foreach (var d in defs)
                    {
                        string n = (d.Name ?? "").Trim();
                        try
                        {
                            if (d.Id < 0) { if (n.Length > 0) { Workset.Create(Doc, n); made++; } }
                            else if (n != d.Orig) { WorksetTable.RenameWorkset(Doc, new WorksetId(d.Id), n); renamed++; }
                        }
                        catch (Exception ex) { errs.Add(n + ": " + ex.Message); }
                    }
                    t.Commit();
                }
                _status("Worksets: " + made + " created, " + renamed + " renamed" + (errs.Count > 0 ? "; " + string.Join("; ", errs) : "."));
                RefreshWorksetList();
            });
        }

        // ---- the model work --------------------------------------------------------------

        internal static FamWsCtx ReadWorksets(Document doc)
        {
            var ctx = new FamWsCtx();
            foreach (Workset w in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
            { ctx.ById[w.Id.IntegerValue] = w.Name; ctx.ByName[w.Name] = w.Id.IntegerValue; }
            return ctx;
        }

        internal static List<FamWsRow> ReadRows(Document doc, FamWsCtx ctx)
        {
            var rows = new List<FamWsRow>();
            foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                int ws = fi.WorksetId.IntegerValue;
                rows.Add(new FamWsRow
                {
                    Id = Util.EidVal(fi.Id), El = fi, Ctx = ctx, OrigWs = ws, NewWs = ws,
                    CategoryName = fi.Category?.Name ?? "", Family = fi.Symbol?.FamilyName ?? "", TypeName = fi.Symbol?.Name ?? "",
                    Mark = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
                    Comments = fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "",
                });
            }
            return rows.OrderBy(r => r.Category).ThenBy(r => r.FamilyName).ThenBy(r => r.TypeName).ToList();
        }

        internal static bool Matches(FamWsRule rule, FamWsRow row)
        {
            if (rule == null || row == null) return false;
            if (!string.IsNullOrEmpty(rule.Category) && rule.Category != AllCats && !string.Equals(rule.Category, row.Category, StringComparison.OrdinalIgnoreCase)) return false;
            string v = rule.Field == "Type Name" ? row.TypeName : rule.Field == "Category" ? row.Category : rule.Field == "Mark" ? row.Mark : rule.Field == "Comments" ? row.Comments : row.FamilyName;
            v = v ?? ""; string want = rule.Value ?? "";
            switch (rule.Condition)
            {
                case "Equals": return string.Equals(v, want, StringComparison.OrdinalIgnoreCase);
                case "Starts With": return v.StartsWith(want, StringComparison.OrdinalIgnoreCase);
                case "Ends With": return v.EndsWith(want, StringComparison.OrdinalIgnoreCase);
                case "Does Not Contain": return v.IndexOf(want, StringComparison.OrdinalIgnoreCase) < 0;
                default: return v.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>Each rule, in order, sends the rows it matches to its workset (a later rule
        /// wins), then the changed rows are moved. Returns the report.</summary>
        internal static string ApplyRules(Document doc, List<FamWsRow> rows, List<FamWsRule> rules, FamWsCtx ctx)
        {
            foreach (FamWsRule r in rules)
            {
                int n = 0;
                if (r.Workset == null || !ctx.ByName.TryGetValue(r.Workset, out int ws)) continue;
                foreach (FamWsRow row in rows.Where(x => Matches(r, x))) { row.NewWs = ws; row.Result = ""; n++; }
                r.Matches = n;
            }
            return Apply(doc, rows.Where(x => x.WsChanged).ToList());
        }

        /// <summary>Moves each row's element to its chosen workset.</summary>
        internal static string Apply(Document doc, List<FamWsRow> rows)
        {
            int ok = 0, bad = 0;
            using (var t = new Transaction(doc, "DRABEBEX – Assign worksets"))
            {
                t.Start();
                foreach (FamWsRow r in rows)
                {
                    Parameter p = r.El?.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    if (p == null || p.IsReadOnly) { r.Result = "Not editable"; bad++; continue; }
                    try { p.Set(r.NewWs); r.OrigWs = r.NewWs; r.Result = "Moved"; ok++; }
                    catch (Exception ex) { r.Result = "Error: " + ex.Message; bad++; }
                }
                t.Commit();
            }
            return ok + " element(s) moved" + (bad > 0 ? ", " + bad + " not moved." : ".");
        }
    }
}
