/*
 * Shows a small modal window that asks which edge of a bounding box to align to, offering Left,
 * Right, Top and Bottom as radio buttons with Left preselected. The constructor builds the whole
 * layout in code: a header docked at the top, an Align/Cancel footer docked at the bottom, and the
 * options filling the middle. Both buttons go through Finish. On Align it copies the checked edge
 * into Direction and sets DialogResult to true. On Cancel it sets DialogResult to false and leaves
 * Direction untouched, so callers should read Direction only after a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DRABEBEX
{
    internal class AlignDirectionDialog : Window
    {
        /// <summary>
        /// Dark theme brushes shared by every instance of the dialog; MakeBtn builds its non-accent
        /// background separately with the same values as BRDR.
        /// </summary>
        static readonly SolidColorBrush BG = Util.Rgb(28, 28, 28);
        static readonly SolidColorBrush PANEL = Util.Rgb(40, 40, 40);
        static readonly SolidColorBrush TEXT = Util.Rgb(220, 220, 220);
        static readonly SolidColorBrush SUB = Util.Rgb(140, 140, 140);
        static readonly SolidColorBrush ACCENT = Util.Rgb(0, 120, 215);
        static readonly SolidColorBrush BRDR = Util.Rgb(60, 60, 60);

        /// <summary>
        /// The four radio buttons sit in one parent panel without a GroupName, so WPF treats them
        /// as one group and checking one unchecks the others.
        /// </summary>
        RadioButton _rbLeft, _rbRight, _rbTop, _rbBottom;

        public AlignDirection Direction { get; private set; }

        public AlignDirectionDialog()
        {
            Title = "DRABEBEX – Align Leader Heads";
            Width = 300; Height = 260;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = BG;

            var root = new DockPanel();

            // Header
            var hdr = new Border
            {
                Background = PANEL,
                Padding = new Thickness(16, 12, 16, 12),
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush = BRDR
            };
            DockPanel.SetDock(hdr, Dock.Top);
            var hs = new StackPanel();
            hs.Children.Add(new TextBlock
            {
                Text = "Align Direction",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = TEXT
            });
            hs.Children.Add(new TextBlock
            {
                Text = "Which edge of the bounding box to align to the reference?",
                FontSize = 10,
                Foreground = SUB,
                Margin = new Thickness(0, 3, 0, 0)
            });
            hdr.Child = hs;
            root.Children.Add(hdr);

            // Footer
            var foot = new Border
            {
                Background = PANEL,
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(0, 1, 0, 0),
                BorderBrush = BRDR
            };
            DockPanel.SetDock(foot, Dock.Bottom);
            var fp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            var bC = MakeBtn("Cancel", false);
            var bAl = MakeBtn("Align", true);
            // Cancel is added before Align, so in the right-aligned horizontal row Align ends up
            // rightmost, each button spaced by its 6-unit left margin.
            fp.Children.Add(bC);
            fp.Children.Add(bAl);
            foot.Child = fp;
            root.Children.Add(foot);

            // Options
            var options = new StackPanel { Margin = new Thickness(24, 16, 24, 8) };
            _rbLeft = MakeRadio("Left", isChecked: true);
            _rbRight = MakeRadio("Right");
            _rbTop = MakeRadio("Top");
            _rbBottom = MakeRadio("Bottom");
            options.Children.Add(_rbLeft);
            options.Children.Add(_rbRight);
            options.Children.Add(_rbTop);
            options.Children.Add(_rbBottom);
            // Added after the docked header and footer because a DockPanel lets its last child
            // fill the remaining space; added earlier, it would default to docking on the left
            // instead.
            root.Children.Add(options);

            Content = Util.WrapWithLogo(root, darkBackground: true);

            bAl.Click += (s, e) => Finish(true);
            bC.Click += (s, e) => Finish(false);
        }

        void Finish(bool ok)
        {
            if (ok)
            {
                // The checks run in order, so Bottom is the fallback whenever none of Left, Right
                // or Top reports IsChecked as true.
                Direction = _rbLeft.IsChecked == true ? AlignDirection.Left
                          : _rbRight.IsChecked == true ? AlignDirection.Right
                          : _rbTop.IsChecked == true ? AlignDirection.Top
                          : AlignDirection.Bottom;
            }
            // Setting DialogResult is only allowed when the window was opened with ShowDialog; if
            // it was opened with Show, this line throws InvalidOperationException.
            DialogResult = ok;
            Close();
        }

        RadioButton MakeRadio(string text, bool isChecked = false)
        {
            var rb = new RadioButton
            {
                Content = text,
                IsChecked = isChecked,
                Foreground = TEXT,
                FontSize = 12,
                Margin = new Thickness(0, 6, 0, 0)
            };
            return rb;
        }

        Button MakeBtn(string label, bool accent)
        {
            var b = new Button
            {
                Content = label,
                Width = 90,
                Height = 30,
                Margin = new Thickness(6, 0, 0, 0),
                Background = accent ? ACCENT : Util.Rgb(60, 60, 60),
                Foreground = TEXT,
                BorderThickness = new Thickness(0),
                FontSize = 12,
                Cursor = Cursors.Hand
            };
            return b;
        }
    }
}
