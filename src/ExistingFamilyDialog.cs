using System.Windows;
using System.Windows.Controls;

namespace DRABEBEX
{
    /// <summary>Asks what to do with a family that is already in the project: skip it or load the file over it.</summary>
    internal class ExistingFamilyDialog : Window
    {
        public ImportConflictChoice Choice { get; private set; } = ImportConflictChoice.SkipIfExists;

        public ExistingFamilyDialog(string familyName)
        {
            Title = "DRABEBEX — Family already loaded";
            Width = 420; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = SpTheme.BG;
            var root = new StackPanel { Margin = new Thickness(14) };
            root.Children.Add(new TextBlock { Text = "\"" + familyName + "\" is already in the project.", Foreground = SpTheme.TEXT, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var skip = SpTheme.MakeButton("Skip", SpTheme.CARD, 90);
            var load = SpTheme.MakeButton("Load / Update", SpTheme.ACCENT, 110);
            var cancel = SpTheme.MakeButton("Cancel", SpTheme.CARD, 80); cancel.IsCancel = true;
            skip.Click += (s, e) => { Choice = ImportConflictChoice.SkipIfExists; DialogResult = true; };
            load.Click += (s, e) => { Choice = ImportConflictChoice.LoadUpdate; DialogResult = true; };
            row.Children.Add(skip); row.Children.Add(load); row.Children.Add(cancel);
            root.Children.Add(row);
            Content = root;
        }
    }
}
