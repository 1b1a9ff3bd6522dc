using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRABEBEX
{
    /// <summary>Shows how far a clash run is, with a Cancel button that asks the runner to stop.</summary>
    public class ClashProgressWindow : Window
    {
        static readonly SolidColorBrush BG = Util.Rgb(28, 28, 28), TEXT = Util.Rgb(220, 220, 220), SUB = Util.Rgb(140, 140, 140), ACCENT = Util.Rgb(0, 120, 215);
        private readonly ProgressBar _bar;
        private readonly TextBlock _line, _counts;

        public event Action? CancelRequested;

        public ClashProgressWindow(int total)
        {
            Title = "DRABEBEX – Clash Detection";
            Width = 420; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            Background = BG;
            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(_line = new TextBlock { Text = "Checking…", Foreground = TEXT, TextTrimming = TextTrimming.CharacterEllipsis });
            root.Children.Add(_bar = new ProgressBar { Minimum = 0, Maximum = Math.Max(1, total), Height = 14, Margin = new Thickness(0, 8, 0, 8), Foreground = ACCENT });
            root.Children.Add(_counts = new TextBlock { Foreground = SUB, FontSize = 10 });
            var cancel = new Button { Content = "Cancel", Width = 80, Height = 26, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0),
                Template = Util.MakeDarkButtonTemplate(Util.Rgb(60, 60, 60), TEXT, Util.Rgb(45, 45, 45), SUB) };
            cancel.Click += (s, e) => { cancel.IsEnabled = false; _line.Text = "Stopping…"; CancelRequested?.Invoke(); };
            root.Children.Add(cancel);
            Content = Util.WrapWithLogo(root, true);
        }

        /// <summary>Element i of n is being checked; so far clashing elements and pairs are counted.</summary>
        public void UpdateProgress(int i, int n, int clashElements, int clashPairs, string label)
        {
            _bar.Maximum = Math.Max(1, n);
            _bar.Value = Math.Min(i, n);
            _line.Text = $"Checking {i} / {n}   {label}";
            _counts.Text = $"Clashing elements: {clashElements}    Clash pairs: {clashPairs}";
        }
    }
}
