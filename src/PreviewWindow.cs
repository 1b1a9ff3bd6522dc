using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DRABEBEX
{
    /// <summary>Shows the renames the Family Manager would make, before they are applied.</summary>
    internal class PreviewWindow : Window
    {
        public PreviewWindow(List<PreviewRow> rows)
        {
            Title = "DRABEBEX — Rename Preview";
            Width = 720; Height = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = SpTheme.BG;
            var g = FamUi.MakeGrid();
            g.IsReadOnly = true;
            foreach (var (h, b) in new[] { ("Kind", "ObjectKind"), ("Category", "Category"), ("Current Name", "CurrentName"), ("New Name", "NewName") })
                g.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding(b), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            g.ItemsSource = rows;
            var close = SpTheme.MakeButton("Close", SpTheme.CARD, 80); close.IsCancel = true; close.Click += (s, e) => Close();
            close.HorizontalAlignment = HorizontalAlignment.Right;
            var root = new DockPanel { Margin = new Thickness(10) };
            DockPanel.SetDock(close, Dock.Bottom);
            root.Children.Add(close); root.Children.Add(g);
            Content = root;
        }
    }
}
