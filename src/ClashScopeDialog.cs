using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRABEBEX
{
    /// <summary>Clash Detection's first question: check the active view or the whole project.
    /// WholeProject is meaningful only after ShowDialog returns true.</summary>
    public class ClashScopeDialog : Window
    {
        static readonly SolidColorBrush BG = Util.Rgb(28, 28, 28), CARD = Util.Rgb(40, 40, 40), TEXT = Util.Rgb(220, 220, 220), SUB = Util.Rgb(140, 140, 140);

        public bool WholeProject { get; private set; }

        public ClashScopeDialog()
        {
            Title = "DRABEBEX – Clash Detection";
            Width = 380; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = BG;
            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(new TextBlock { Text = "Where should the clash check look?", Foreground = TEXT, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
            root.Children.Add(Choice("Active View", "Only the elements visible in the current view.", false));
            root.Children.Add(Choice("Whole Project", "Every model element, with loaded links.", true));
            var cancel = new Button { Content = "Cancel", Width = 80, Height = 28, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), IsCancel = true,
                Template = Util.MakeDarkButtonTemplate(CARD, SUB, CARD, SUB) };
            root.Children.Add(cancel);
            Content = Util.WrapWithLogo(root, true);
        }

        private Button Choice(string title, string sub, bool whole)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = title, Foreground = TEXT, FontWeight = FontWeights.SemiBold });
            sp.Children.Add(new TextBlock { Text = sub, Foreground = SUB, FontSize = 10 });
            var b = new Button { Content = sp, Margin = new Thickness(0, 4, 0, 4), Padding = new Thickness(12, 8, 12, 8), HorizontalContentAlignment = HorizontalAlignment.Left,
                Template = Util.MakeDarkButtonTemplate(CARD, TEXT, CARD, SUB) };
            b.Click += (s, e) => { WholeProject = whole; DialogResult = true; };
            return b;
        }
    }
}
