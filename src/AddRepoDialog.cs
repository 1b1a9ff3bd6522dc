using System.Windows;
using System.Windows.Controls;

namespace DRABEBEX
{
    /// <summary>Names a new family repository and its folder.</summary>
    internal class AddRepoDialog : Window
    {
        public string RepoName { get; private set; } = "";
        public string RepoPath { get; private set; } = "";

        public AddRepoDialog()
        {
            Title = "DRABEBEX — Add Repository";
            Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = SpTheme.BG;
            var name = SpTheme.MakeTextBox(); var path = SpTheme.MakeTextBox();
            var browse = SpTheme.MakeButton("…", SpTheme.CARD, 30);
            browse.Click += (s, e) =>
            {
                var dlg = new System.Windows.Forms.FolderBrowserDialog();
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) path.Text = dlg.SelectedPath;
            };
            var pathRow = new DockPanel();
            DockPanel.SetDock(browse, Dock.Right);
            pathRow.Children.Add(browse); pathRow.Children.Add(path);
            var err = new TextBlock { Foreground = SpTheme.RED };
            var root = new StackPanel { Margin = new Thickness(14) };
            root.Children.Add(CtUi.Row("Name", name)); root.Children.Add(CtUi.Row("Folder", pathRow)); root.Children.Add(err);
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var ok = SpTheme.MakeButton("Add", SpTheme.ACCENT, 80); ok.IsDefault = true;
            var cancel = SpTheme.MakeButton("Cancel", SpTheme.CARD, 80); cancel.IsCancel = true;
            ok.Click += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(name.Text) || !System.IO.Directory.Exists(path.Text)) { err.Text = "Give a name and an existing folder."; return; }
                RepoName = name.Text.Trim(); RepoPath = path.Text.Trim(); DialogResult = true;
            };
            row.Children.Add(ok); row.Children.Add(cancel);
            root.Children.Add(row);
            Content = root;
        }
    }
}
