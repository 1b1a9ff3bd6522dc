/*
 * Shows a modal menu, built entirely in code, where the user picks one of four box actions or
 * cancels, and reports the choice through SelectedMode. The constructor stores whether instances
 * are selected and whether boxes exist, then builds the layout once; those two flags decide which
 * buttons are enabled and which hint each one shows. Each action button sets SelectedMode before
 * setting DialogResult, which closes a window opened with ShowDialog. The caller should therefore
 * read SelectedMode after ShowDialog returns.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRABEBEX
{
    public class AlignToFamilyMenuDialog : Window
    {
        /// <summary>
        /// The brushes are static, so every dialog instance shares the same objects. MakeBtn
        /// chooses among them by enabled state, for example BG_BTN against BG_MID for the
        /// background.
        /// </summary>
        private static SolidColorBrush BG_DARK     = new SolidColorBrush(Color.FromRgb(30, 30, 30));
        private static SolidColorBrush BG_MID      = new SolidColorBrush(Color.FromRgb(45, 45, 45));
        private static SolidColorBrush BG_BTN      = new SolidColorBrush(Color.FromRgb(55, 55, 55));
        private static SolidColorBrush BG_BTN_H    = new SolidColorBrush(Color.FromRgb(0, 150, 136));
        private static SolidColorBrush FG_WHITE    = new SolidColorBrush(Color.FromRgb(230, 230, 230));
        private static SolidColorBrush FG_GREY     = new SolidColorBrush(Color.FromRgb(150, 150, 150));
        private static SolidColorBrush ACCENT      = new SolidColorBrush(Color.FromRgb(0, 150, 136));
        private static SolidColorBrush GOLD        = new SolidColorBrush(Color.FromRgb(200, 160, 60));

        /// <summary>
        /// Both flags are read only by BuildUI, which runs once from the constructor, so the
        /// buttons reflect their values at construction time.
        /// </summary>
        private readonly bool _hasSelection;
        private readonly bool _hasBoxes;

        public enum Mode { Define, Apply, Export, Import, Cancel }
        /// <summary>
        /// Starts as Cancel, so closing the window from the title bar reports Cancel, because only
        /// the buttons assign this property.
        /// </summary>
        public Mode SelectedMode { get; private set; } = Mode.Cancel;

        public AlignToFamilyMenuDialog(bool hasSelection, bool hasBoxes)
        {
            _hasSelection = hasSelection;
            _hasBoxes     = hasBoxes;

            Title                 = "Align to Family";
            Width                 = 360;
            // The width is fixed and the height follows the content, so each added button makes
            // the window taller.
            SizeToContent         = SizeToContent.Height;
            ResizeMode            = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost               = true;
            Background            = BG_DARK;

            BuildUI();
        }

        /// <summary>
        /// Builds a button with a bold title, an optional smaller subtitle and a 3-unit right
        /// border as an accent stripe. When enabled is false, both background and border become
        /// BG_MID, the text turns grey, the cursor stays an arrow and no hover handlers are
        /// attached.
        /// </summary>
        private Button MakeBtn(string title, string subtitle, bool enabled, Brush accent)
        {
            var panel = new StackPanel { Margin = new Thickness(0) };
            panel.Children.Add(new TextBlock
            {
                Text       = title,
                FontSize   = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = enabled ? FG_WHITE : FG_GREY,
            });
            // A null or empty subtitle adds no second line, so the button shows only its title.
            if (!string.IsNullOrEmpty(subtitle))
            {
                panel.Children.Add(new TextBlock
                {
                    Text       = subtitle,
                    FontSize   = 10,
                    Foreground = enabled ? new SolidColorBrush(Color.FromRgb(160, 175, 195)) : FG_GREY,
                    Margin     = new Thickness(0, 2, 0, 0),
                });
            }

            var btn = new Button
            {
                Content         = panel,
                IsEnabled       = enabled,
                Background      = enabled ? BG_BTN : BG_MID,
                Foreground      = FG_WHITE,
                BorderThickness = new Thickness(0, 0, 3, 0),
                BorderBrush     = enabled ? accent : BG_MID,
                Padding         = new Thickness(16, 12, 16, 12),
                Margin          = new Thickness(0, 0, 0, 8),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor          = enabled ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
            };

            // MouseLeave restores BG_BTN, which matches the starting background only for enabled
            // buttons; that is why the handlers are limited to this case.
            if (enabled)
            {
                btn.MouseEnter += (s, e) => btn.Background = BG_BTN_H;
                btn.MouseLeave += (s, e) => btn.Background = BG_BTN;
            }

            return btn;
        }

        private void BuildUI()
        {
            var root = new StackPanel { Margin = new Thickness(16), Background = BG_DARK };

            root.Children.Add(new TextBlock
            {
                Text       = "ALIGN TO FAMILY",
                Foreground = ACCENT,
                FontSize   = 11,
                FontWeight = FontWeights.Bold,
                Margin     = new Thickness(0, 0, 0, 4),
            });
            root.Children.Add(new TextBlock
            {
                Text       = "Select one or more family instances, then choose an action:",
                Foreground = FG_GREY,
                FontSize   = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin     = new Thickness(0, 0, 0, 14),
            });

            // ▶ Define / Edit Box button
            string sub1 = _hasSelection
                ? "Pick 4 corners around the instance(s) to define the clipping box"
                : "Select family instances in the model first";
            var btnFirst = MakeBtn("◈  Define / Edit Box", sub1, _hasSelection, ACCENT);
            // SelectedMode is assigned before DialogResult because setting DialogResult closes the
            // window.
            btnFirst.Click += (s, e) => { SelectedMode = Mode.Define; DialogResult = true; };
            root.Children.Add(btnFirst);

            // ▶ Apply Boxes button
            bool canApply = _hasSelection && _hasBoxes;
            // A missing selection is checked before missing boxes. For example, with hasSelection
            // false and hasBoxes true, the hint asks for a selection and canApply is false.
            string sub2 = !_hasSelection ? "Select family instances in the model first"
                        : !_hasBoxes     ? "No boxes saved yet — define a box first"
                        :                  "Clip detail lines that fall inside the saved box(es)";
            var btnApply = MakeBtn("▶  Apply Boxes", sub2, canApply, ACCENT);
            btnApply.Click += (s, e) => { SelectedMode = Mode.Apply; DialogResult = true; };
            root.Children.Add(btnApply);

            // Divider
            root.Children.Add(new Border
            {
                Background = BG_BTN,
                Height     = 1,
                Margin     = new Thickness(0, 4, 0, 12),
            });

            // ↑ Export button
            string subEx = _hasBoxes ? "Save all saved boxes to a .dat file you can share" : "No boxes saved yet";
            // Export depends only on _hasBoxes, so it stays usable even when nothing is selected.
            var btnExport = MakeBtn("↑  Export Boxes to File", subEx, _hasBoxes, GOLD);
            btnExport.Click += (s, e) => { SelectedMode = Mode.Export; DialogResult = true; };
            root.Children.Add(btnExport);

            // ↓ Import button
            var btnImport = MakeBtn("↓  Import Boxes from File", "Merge boxes from another project's .dat file", true, GOLD);
            // Import is enabled regardless of either flag.
            btnImport.Click += (s, e) => { SelectedMode = Mode.Import; DialogResult = true; };
            root.Children.Add(btnImport);

            // Cancel
            var btnCancel = new Button
            {
                Content         = "Cancel",
                Background      = BG_MID,
                Foreground      = FG_GREY,
                BorderThickness = new Thickness(0),
                Padding         = new Thickness(12, 6, 12, 6),
                FontSize        = 11,
                IsCancel        = true,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin          = new Thickness(0, 6, 0, 0),
            };
            // IsCancel makes Escape trigger this button, so Escape also ends the dialog with
            // DialogResult false and SelectedMode Cancel.
            btnCancel.Click += (s, e) => { SelectedMode = Mode.Cancel; DialogResult = false; };
            root.Children.Add(btnCancel);

            Content = Util.WrapWithLogo(root, true);
        }
    }
}
