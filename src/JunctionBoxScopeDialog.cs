/*
 * Builds, in code, a modal dark-themed window that asks which fixtures a junction-box placement
 * should cover. MakeBtn makes three clickable cards, one per JBoxScope value. Clicking a card
 * stores its value in Scope and sets DialogResult to true, which closes the window, while Cancel
 * sets DialogResult to false instead. Callers should read Scope only after a true result, since
 * otherwise it keeps its default, ActiveView.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DRABEBEX
{
    internal class JunctionBoxScopeDialog : Window
    {
        /// <summary>
        /// Written only by a card click; until then it holds the enum default, ActiveView, so it
        /// means nothing unless the dialog result was true.
        /// </summary>
        public JBoxScope Scope { get; private set; }

        /// <summary>
        /// Shared palette, created once per type; the cards and text elements below reuse these
        /// brushes instead of creating their own.
        /// </summary>
        private static readonly SolidColorBrush BG = Util.Rgb(28, 28, 28);
        private static readonly SolidColorBrush PANEL = Util.Rgb(40, 40, 40);
        private static readonly SolidColorBrush TEXT = Util.Rgb(220, 220, 220);
        private static readonly SolidColorBrush SUB = Util.Rgb(140, 140, 140);
        private static readonly SolidColorBrush BLUE = Util.Rgb(0, 120, 215);
        private static readonly SolidColorBrush TEAL = Util.Rgb(0, 150, 130);
        private static readonly SolidColorBrush AMBER = Util.Rgb(200, 140, 20);

        public JunctionBoxScopeDialog()
        {
            Title = "DRABEBEX – Add Junction Box";
            Width = 420;
            // Width is fixed and height follows the content, so adding or removing a card grows or
            // shrinks the window without clipping.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = BG;

            var panel = new StackPanel();

            var header = new Border
            {
                Background = PANEL,
                Padding = new Thickness(18, 14, 18, 14),
                Child = new TextBlock
                {
                    Text = "Add Junction Box — Choose Scope",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = TEXT
                }
            };
            panel.Children.Add(header);

            panel.Children.Add(new TextBlock
            {
                Text = "Place a Junction Box on the ceiling/host of every Lighting Fixture in:",
                FontSize = 11,
                Foreground = SUB,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(18, 14, 18, 10)
            });

            // Each card is tied to one scope value, and the order of these calls is the order the
            // user sees.
            panel.Children.Add(MakeBtn("🪟  Active View Only",
                "Place only on fixtures visible\nin the current view.",
                BLUE, JBoxScope.ActiveView));

            panel.Children.Add(MakeBtn("📁  Whole Project",
                "Place on every fixture in the\nentire project.",
                TEAL, JBoxScope.WholeProject));

            panel.Children.Add(MakeBtn("☑  Current Selection",
                "Place only on the fixtures\nyou have pre-selected.",
                AMBER, JBoxScope.Selection));

            var btnCancel = new Button
            {
                Content = "Cancel",
                Width = 80,
                Height = 28,
                Margin = new Thickness(18, 8, 18, 16),
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = Util.Rgb(55, 55, 55),
                Foreground = SUB,
                FontSize = 11,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            // Setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return false.
            btnCancel.Click += (s, e) => { DialogResult = false; };
            panel.Children.Add(btnCancel);

            // The whole stack is handed to Util.WrapWithLogo, and its result, not the stack
            // itself, becomes the window content.
            Content = Util.WrapWithLogo(panel, logoLarge: true);
        }

        /// <summary>
        /// Builds one selectable card: a rounded border holding a DockPanel, with a narrow accent
        /// bar docked left and a title/subtitle stack filling the rest.
        /// </summary>
        private Border MakeBtn(string title, string subtitle, SolidColorBrush accent, JBoxScope scope)
        {
            var border = new Border
            {
                Background = Util.Rgb(38, 38, 38),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(18, 4, 18, 4),
                Padding = new Thickness(16, 12, 16, 12),
                Cursor = Cursors.Hand
            };

            var bar = new Border
            {
                Width = 4,
                Background = accent,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 14, 0)
            };

            var stack = new StackPanel();
            stack.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = TEXT
            });
            stack.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 10,
                Foreground = SUB,
                Margin = new Thickness(0, 3, 0, 0)
            });

            // The bar is docked left, and the stack, added last, takes the remaining width because
            // a DockPanel fills with its last child by default.
            var inner = new DockPanel();
            DockPanel.SetDock(bar, Dock.Left);
            inner.Children.Add(bar);
            inner.Children.Add(stack);
            border.Child = inner;

            // The lambda captures this card's scope argument, so each card reports its own value;
            // setting DialogResult to true then closes the dialog.
            border.MouseLeftButtonUp += (s, e) =>
            {
                Scope = scope;
                DialogResult = true;
            };

            // The mouse-leave colour must match the RGB the border starts with; change both
            // together, or the card will not return to its resting look.
            border.MouseEnter += (s, e) => border.Background = Util.Rgb(50, 50, 50);
            border.MouseLeave += (s, e) => border.Background = Util.Rgb(38, 38, 38);

            return border;
        }
    }
}
