using System.Windows;
using System.Windows.Controls;

namespace DRABEBEX
{
    /// <summary>Renames checked parameters: Find is replaced by Replace, then Prefix and Suffix are added.</summary>
    internal class SpSeRenameDialog : Window
    {
        public string Find { get; private set; } = "";
        public string Replace { get; private set; } = "";
        public string Prefix { get; private set; } = "";
        public string Suffix { get; private set; } = "";

        public SpSeRenameDialog() : this("Rename Parameters") { }

        protected SpSeRenameDialog(string title)
        {
            Title = "DRABEBEX — " + title;
            Width = 360; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = SpTheme.BG;
            var root = new StackPanel { Margin = new Thickness(14) };
            TextBox find = SpTheme.MakeTextBox(), repl = SpTheme.MakeTextBox(), pre = SpTheme.MakeTextBox(), suf = SpTheme.MakeTextBox();
            root.Children.Add(CtUi.Row("Find", find));
            root.Children.Add(CtUi.Row("Replace with", repl));
            root.Children.Add(CtUi.Row("Prefix", pre));
            root.Children.Add(CtUi.Row("Suffix", suf));
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var ok = SpTheme.MakeButton("OK", SpTheme.ACCENT, 80); ok.IsDefault = true;
            var cancel = SpTheme.MakeButton("Cancel", SpTheme.CARD, 80); cancel.IsCancel = true;
            ok.Click += (s, e) => { Find = find.Text; Replace = repl.Text; Prefix = pre.Text; Suffix = suf.Text; DialogResult = true; };
            row.Children.Add(ok); row.Children.Add(cancel);
            root.Children.Add(row);
            Content = root;
        }
    }

    /// <summary>The same rename for the Transfer tab's family parameters.</summary>
    internal class SpFamModifyDialog : SpSeRenameDialog
    {
        public SpFamModifyDialog() : base("Modify Parameter Names") { }
    }
}
