using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>
    /// The Panel SLD window: the project's panels with a tick each, and how to draw them — one
    /// diagram per view or all in one view (its name, the gaps between panels, tree or grid, and
    /// what to do with an existing view). Every action runs through the shared CcActionHandler.
    /// </summary>
    internal class PanelSldLiveWindow : Window
    {
        static readonly SolidColorBrush BG = Util.Rgb(28, 28, 28), PANEL = Util.Rgb(40, 40, 40), TEXT = Util.Rgb(220, 220, 220), SUB = Util.Rgb(140, 140, 140), ACCENT = Util.Rgb(0, 120, 215), RED = Util.Rgb(220, 90, 90);

        /// <summary>The last name used for a one-view drawing, and the last gaps (mm), kept between sessions.</summary>
        internal static readonly string NameFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "SldViewName.txt");
        /// <summary>
        /// X gap on the first line, Y gap on the second, both stored as the text typed in the
        /// boxes.
        /// </summary>
        internal static readonly string GapFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "SldGaps.txt");

        /// <summary>A gap in mm from text; the fallback when it is not a positive number.</summary>
        internal static double ParseGap(string? text, double fallback)
            => double.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0 ? v : fallback;

        private readonly CcActionHandler _handler;
        private readonly ExternalEvent _ev;
        private readonly StackPanel _list = new StackPanel();
        private readonly ComboBox _level = new ComboBox { Height = 24 };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly CheckBox _oneView, _openAfter, _tree, _askTree;
        private readonly ComboBox _replace = new ComboBox { Height = 24 };
        private readonly TextBox _name, _gx, _gy;
        /// <summary>
        /// Keyed by panel Uid, so a panel appears once even if the list contains it twice.
        /// </summary>
        private readonly Dictionary<string, (CheckBox box, SldPanelInfo info)> _rows = new();
        private List<SldPanelInfo> _panels = new();

        public bool OneView => _oneView.IsChecked == true;
        public bool OpenAfter => _openAfter.IsChecked == true;
        public bool TreeMode => _tree.IsChecked == true;
        /// <summary>True when the tree-or-grid question is asked each time instead of using TreeMode.</summary>
        public bool AskTree => _askTree.IsChecked == true;
        /// <summary>For an existing one-view drawing: -1 ask, 0 replace it, 1 make a new view.</summary>
        public int ReplaceMode => _replace.SelectedIndex - 1;
        public string ViewName => _name.Text ?? "";
        public double GapX => ParseGap(_gx.Text, 30);
        public double GapY => ParseGap(_gy.Text, 30);
        private List<string>? _only;   // the panels the Circuit Table asked to draw, for one run
        /// <summary>
        /// While _only is set, it overrides the ticks completely, even if it is empty.
        /// </summary>
        public List<string> DrawUids => _only ?? _rows.Values.Where(r => r.box.IsChecked == true).Select(r => r.info.Uid).ToList();

        public PanelSldLiveWindow(CcActionHandler handler, ExternalEvent ev)
        {
            _handler = handler; _ev = ev;
            Title = "DRABEBEX – Panel SLD";
            Width = 480; Height = 640; MinHeight = 420;
            Background = BG;
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            string name = "SLD - Multiple Panels", gx = "30", gy = "30";
            try { if (File.Exists(NameFile)) name = File.ReadAllText(NameFile).Trim(); } catch { }
            // Saved gaps stay as raw text. They are parsed only through ParseGap, so a bad saved
            // value ends up as 30 when the gaps are read.
            try { if (File.Exists(GapFile)) { var g = File.ReadAllLines(GapFile); if (g.Length > 0) gx = g[0]; if (g.Length > 1) gy = g[1]; } } catch { }

            var root = new DockPanel { Margin = new Thickness(10) };
            var top = new StackPanel();
            DockPanel.SetDock(top, Dock.Top);
            var topRow = new StackPanel { Orientation = Orientation.Horizontal };
            // Revit API calls from this modeless window have to run inside an API context, so
            // every action goes through the external event.
            topRow.Children.Add(Btn("Load panels", () => Run(app => PanelSLDCommand.LoadPanels(app, this)), 100));
            topRow.Children.Add(Btn("Pick panel", () => Run(app => PanelSLDCommand.PickPanels(app, this)), 100));
            topRow.Children.Add(Btn("Circuit Table", OpenTable, 100));
            topRow.Children.Add(new TextBlock { Text = "  Level:", Foreground = SUB, VerticalAlignment = VerticalAlignment.Center });
            _level.Width = 140; _level.SelectionChanged += (s, e) => Filter();
            topRow.Children.Add(_level);
            top.Children.Add(topRow);
            root.Children.Add(top);

            var bottom = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(bottom, Dock.Bottom);
            _oneView = Check("All ticked panels in one view", false);
            bottom.Children.Add(_oneView);
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(new TextBlock { Text = "View name ", Foreground = SUB, VerticalAlignment = VerticalAlignment.Center });
            nameRow.Children.Add(_name = Box(name, 170));
            nameRow.Children.Add(new TextBlock { Text = "  gap X/Y mm ", Foreground = SUB, VerticalAlignment = VerticalAlignment.Center });
            nameRow.Children.Add(_gx = Box(gx, 40)); nameRow.Children.Add(_gy = Box(gy, 40));
            bottom.Children.Add(nameRow);
            _tree = Check("Panels that feed each other as a tree", true);
            _askTree = Check("Ask tree or grid each time", false);
            _openAfter = Check("Open the drawn views", true);
            foreach (var t in new[] { "Existing view: ask", "Existing view: replace", "Existing view: new view" }) _replace.Items.Add(t);
            _replace.SelectedIndex = 0;
            bottom.Children.Add(_tree); bottom.Children.Add(_askTree); bottom.Children.Add(_replace); bottom.Children.Add(_openAfter);
            var drawRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
            // Only "Draw ticked" saves the name and gaps before drawing. The other buttons leave
            // the files unchanged.
            drawRow.Children.Add(Btn("Draw ticked", () => { Remember(); Run(app => PanelSLDCommand.RunLive(app, this, 2, false)); }, 120, ACCENT));
            drawRow.Children.Add(Btn("Pick && draw", () => Run(app => PanelSLDCommand.RunLive(app, this, 1, false)), 110, ACCENT));
            drawRow.Children.Add(Btn("Parameters", () => Run(app => PanelSLDCommand.RunLive(app, this, 1, true)), 100));
            bottom.Children.Add(drawRow);
            bottom.Children.Add(_status);
            root.Children.Add(bottom);

            root.Children.Add(new Border { Background = PANEL, Child = new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
            Content = Util.WrapWithLogo(root, true);
            // The panel list is filled as soon as the window opens.
            Loaded += (s, e) => Run(app => PanelSLDCommand.LoadPanels(app, this));
        }

        /// <summary>Opens the Circuit Table; its Draw SLD requests are drawn here, like ticked panels.</summary>
        private void OpenTable()
        {
            var table = new CircuitTableView(_handler, _ev);
            var w = new Window { Title = "DRABEBEX – Circuit Table", Content = table, Width = 1100, Height = 650, MinWidth = 600, Background = BG, Owner = this };
            table.DrawRequested += (ids, one, name, gx, gy) => Run(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                // Ids that no longer resolve, or a missing active document, turn into null and are
                // dropped by OfType.
                _only = ids.Select(id => doc?.GetElement(id)?.UniqueId).OfType<string>().ToList();
                _oneView.IsChecked = one;
                // Gaps are written with the invariant culture so that ParseGap reads them back the
                // same way. The name and gaps change only in one-view mode.
                if (one) { _name.Text = name; _gx.Text = gx.ToString(System.Globalization.CultureInfo.InvariantCulture); _gy.Text = gy.ToString(System.Globalization.CultureInfo.InvariantCulture); }
                // The finally clears _only even if RunSelected throws, so later draws use the
                // ticks again. In that case DrawFinished is not reached.
                try { PanelSLDCommand.RunSelected(app, this); }
                finally { _only = null; }
                table.DrawFinished(_status.Text, _status.Foreground);
            });
            // Loading waits until the window is shown, so the table is sized against a window that
            // actually exists.
            w.Loaded += (s, e) => { table.EnsureLoaded(); table.FitWindowWidth(); };
            w.Show();
        }

        /// <summary>
        /// Work is a single slot shared by every button here and by the Circuit Table.
        /// </summary>
        private void Run(Action<UIApplication> work) { _handler.Work = work; _ev.Raise(); }

        private void Remember()
        {
            try
            {
                // The folder is created first because WriteAllText does not create folders. Any
                // failure means the values are simply not saved.
                Directory.CreateDirectory(Path.GetDirectoryName(NameFile)!);
                File.WriteAllText(NameFile, ViewName);
                File.WriteAllLines(GapFile, new[] { _gx.Text ?? "", _gy.Text ?? "" });
            }
            catch { }
        }

        private CheckBox Check(string t, bool on) => new CheckBox { Content = t, IsChecked = on, Foreground = TEXT, Margin = new Thickness(0, 3, 0, 3) };
        private TextBox Box(string t, double w) => new TextBox { Text = t, Width = w, Height = 22, Background = PANEL, Foreground = TEXT, CaretBrush = TEXT, Margin = new Thickness(2, 0, 2, 0) };
        private Button Btn(string t, Action click, double w, SolidColorBrush? bg = null)
        {
            var b = new Button { Content = t, Width = w, Height = 28, Margin = new Thickness(0, 0, 6, 0), Template = Util.MakeDarkButtonTemplate(bg ?? PANEL, TEXT, PANEL, SUB) };
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>Fills the list; ticks of panels that are still there are kept.</summary>
        public void SetPanels(List<SldPanelInfo> panels, List<string>? levels)
        {
            // DrawUids is read before _rows is cleared, so the earlier ticks, or _only when it is
            // set, are carried over.
            var keep = new HashSet<string>(DrawUids);
            _panels = panels;
            string? lvl = _level.SelectedItem as string;
            _level.Items.Clear();
            _level.Items.Add("All levels");
            foreach (var l in levels ?? new List<string>()) _level.Items.Add(l);
            // The previous level choice is kept if that level still exists. Otherwise it falls
            // back to "All levels".
            _level.SelectedItem = lvl != null && _level.Items.Contains(lvl) ? lvl : "All levels";
            _rows.Clear();
            foreach (var p in panels)
            {
                var cb = new CheckBox { Content = $"{p.Name}   ({p.Circuits} circuit(s), {p.Level}{(string.IsNullOrEmpty(p.FedFrom) ? "" : ", fed from " + p.FedFrom)})",
                    IsChecked = p.Checked || keep.Contains(p.Uid), Foreground = TEXT, Margin = new Thickness(4, 2, 4, 2) };
                _rows[p.Uid] = (cb, p);
            }
            Filter();
        }

        private void Filter()
        {
            // Rows that are hidden keep their ticks and are still drawn, because DrawUids reads
            // _rows, not the visible list.
            _list.Children.Clear();
            string? lvl = _level.SelectedItem as string;
            foreach (var r in _rows.Values)
                if (lvl == null || lvl == "All levels" || r.info.Level == lvl) _list.Children.Add(r.box);
        }

        /// <summary>Ticks a picked panel; false when it is not in the list (reload and try again).</summary>
        public bool MarkPanel(string uid, out string name, out int circuits)
        {
            name = ""; circuits = 0;
            // When it returns false, name stays "" and circuits stays 0.
            if (!_rows.TryGetValue(uid, out var r)) return false;
            r.box.IsChecked = true;
            name = r.info.Name; circuits = r.info.Circuits;
            return true;
        }

        /// <summary>Moves the view name on to the next part ("... PART1" → "... PART2", else adds " 2").</summary>
        public void BumpViewName(string used)
        {
            // All trailing digits make up the number. "SLD - PART9" becomes "SLD - PART10", and
            // leading zeros are lost, so "PART007" becomes "PART8".
            var m = System.Text.RegularExpressions.Regex.Match(used ?? "", @"^(.*?)(\d+)$");
            _name.Text = m.Success ? m.Groups[1].Value + (int.Parse(m.Groups[2].Value) + 1) : (used ?? "") + " 2";
            // The bumped name is saved right away, so the next session starts from it.
            Remember();
        }

        public void SetStatus(string text, bool error)
        {
            _status.Text = text;
            _status.Foreground = error ? RED : SUB;
        }
    }
}
