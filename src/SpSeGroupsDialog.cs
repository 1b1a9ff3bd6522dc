using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DRABEBEX
{
    /// <summary>Adds, renames and deletes the groups of the open file, in place; Changed tells whether anything was.</summary>
    internal class SpSeGroupsDialog : Window
    {
        public bool Changed { get; private set; }

        public SpSeGroupsDialog(List<SpGroupEntry> groups)
        {
            Title = "DRABEBEX — Groups";
            Width = 380; Height = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = SpTheme.BG;
            var list = new ListBox { Background = SpTheme.PANEL, Foreground = SpTheme.TEXT };
            void Fill() { list.Items.Clear(); foreach (var g in groups) list.Items.Add(g.Name + "  (" + g.Params.Count + ")"); }
            SpGroupEntry Sel() => list.SelectedIndex >= 0 ? groups[list.SelectedIndex] : null;
            bool Taken(string n, SpGroupEntry except) => groups.Any(g => g != except && string.Equals(g.Name, n, System.StringComparison.OrdinalIgnoreCase));
            var add = SpTheme.MakeButton("Add", SpTheme.ACCENT, 70);
            add.Click += (s, e) =>
            {
                string n = Util.DrabebexInputBox("New group name:", "Add Group", "")?.Trim();
                if (string.IsNullOrEmpty(n) || Taken(n, null)) return;
                groups.Add(new SpGroupEntry { Id = SpFileIo.NextGroupId(groups), Name = n });
                Changed = true; Fill();
            };
            var ren = SpTheme.MakeButton("Rename", SpTheme.CARD, 70);
            ren.Click += (s, e) =>
            {
                var g = Sel(); if (g == null) return;
                string n = Util.DrabebexInputBox("New name:", "Rename Group", g.Name)?.Trim();
                if (string.IsNullOrEmpty(n) || n == g.Name || Taken(n, g)) return;
                g.Name = n; Changed = true; Fill();
            };
            var del = SpTheme.MakeButton("Delete", SpTheme.RED, 70);
            del.Click += (s, e) =>
            {
                var g = Sel(); if (g == null) return;
                if (g.Params.Count > 0 && DrabebexMsg.Box("Delete group \"" + g.Name + "\" and its " + g.Params.Count + " parameter(s)?", "Groups", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                groups.Remove(g); Changed = true; Fill();
            };
            var close = SpTheme.MakeButton("Close", SpTheme.CARD, 70); close.IsCancel = true;
            close.Click += (s, e) => Close();
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            foreach (var b in new[] { add, ren, del, close }) row.Children.Add(b);
            var root = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(row, Dock.Bottom);
            root.Children.Add(row); root.Children.Add(list);
            Content = root;
            Fill();
        }
    }
}
