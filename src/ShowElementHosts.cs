/*
 * Holds one row of data per element (its id, name, category, and host name and id, plus a flag for
 * whether it has a host) and a modal WPF window that asks the user where to look for elements. The
 * window stacks a header, a prompt, two clickable scope cards and a Cancel button, then hands that
 * stack to Util.WrapWithLogo as its content. Clicking a card stores the card's scope in
 * WholeProject and sets DialogResult to true. Cancel sets it to false. When the window is opened
 * with ShowDialog, setting DialogResult closes it and becomes the return value.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    // ══════════════════════════════════════════════════════════════════
    //  Show Element Hosts
    //  Rows of elements with Category and Host, and a dialog to choose
    //  between the active view and the whole project.
    // ══════════════════════════════════════════════════════════════════

    public class ElementHostRow
    {
        public ElementId Id          { get; set; }
        public string    ElementName { get; set; }
        public string    CategoryName{ get; set; }
        public string    HostName    { get; set; }
        /// <summary>
        /// HostId starts as InvalidElementId rather than null, so a row built without a host still
        /// holds a usable id; nothing in this class ties HasHost to HostId, so whoever fills a row
        /// must set both.
        /// </summary>
        public ElementId HostId      { get; set; } = ElementId.InvalidElementId;
        public bool      HasHost     { get; set; }
    }

    // ── Scope Choice Dialog ────────────────────────────────────────────
    public class ShowHostsScopeDialog : Window
    {
        /// <summary>
        /// WholeProject stays false unless the Whole Project card is clicked; Cancel, the Active
        /// View card and closing the window all leave it false, so callers must check the dialog
        /// result to tell a cancel from an Active View choice.
        /// </summary>
        public bool WholeProject { get; private set; } = false;

        private static readonly System.Windows.Media.SolidColorBrush
            BG    = Util.Rgb(28,  28,  28),
            PANEL = Util.Rgb(40,  40,  40),
            TEXT  = Util.Rgb(220, 220, 220),
            SUB   = Util.Rgb(140, 140, 140),
            BLUE  = Util.Rgb(0,   120, 215),
            TEAL  = Util.Rgb(0,   150, 130);

        public ShowHostsScopeDialog()
        {
            Title                 = "DRABEBEX – Show Element Hosts";
            Width                 = 400;
            // The width is fixed at 400 while the height follows the stacked content, so adding
            // another card grows the window downward without any change here.
            SizeToContent         = SizeToContent.Height;
            ResizeMode            = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background            = BG;

            var sp = new StackPanel();

            sp.Children.Add(new Border
            {
                Background = PANEL,
                Padding    = new Thickness(18, 14, 18, 14),
                Child      = new TextBlock
                {
                    Text       = "Show Element Hosts — Choose Scope",
                    FontSize   = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = TEXT
                }
            });

            sp.Children.Add(new TextBlock
            {
                Text       = "Where should I look for elements?",
                FontSize   = 11,
                Foreground = SUB,
                Margin     = new Thickness(18, 14, 18, 10)
            });

            // Both cards come from MakeScopeBtn; only the isWhole flag decides which scope a card
            // reports, while the title, subtitle and accent brush are purely visual.
            sp.Children.Add(MakeScopeBtn(
                "🪟  Active View Only",
                "List only the elements visible\nin the current view.",
                BLUE, isWhole: false));

            sp.Children.Add(MakeScopeBtn(
                "📁  Whole Project",
                "List every element in the entire\nproject (may take longer).",
                TEAL, isWhole: true));

            var cancel = new Button
            {
                Content         = "Cancel",
                Width           = 80, Height = 28,
                Margin          = new Thickness(18, 8, 18, 16),
                HorizontalAlignment = HorizontalAlignment.Right,
                Background      = Util.Rgb(55, 55, 55),
                Foreground      = SUB,
                FontSize        = 11,
                BorderThickness = new Thickness(0),
                Cursor          = System.Windows.Input.Cursors.Hand
            };
            // Setting DialogResult to false closes a dialog shown with ShowDialog and makes the
            // call return false; WholeProject is left as it was.
            cancel.Click += (s, e) => { DialogResult = false; };
            sp.Children.Add(cancel);

            Content = Util.WrapWithLogo(sp, true);
        }

        /// <summary>
        /// Builds one clickable card: a rounded border holding a dock panel, with a thin accent bar
        /// on the left and the title and subtitle stacked to its right; the isWhole argument is
        /// captured by the click handler.
        /// </summary>
        private Border MakeScopeBtn(string title, string subtitle,
            System.Windows.Media.SolidColorBrush accent, bool isWhole)
        {
            var border = new Border
            {
                Background   = Util.Rgb(38, 38, 38),
                CornerRadius = new CornerRadius(6),
                Margin       = new Thickness(18, 4, 18, 4),
                Padding      = new Thickness(16, 12, 16, 12),
                Cursor       = System.Windows.Input.Cursors.Hand
            };

            var accentBar = new Border
            {
                Width        = 4,
                Background   = accent,
                CornerRadius = new CornerRadius(2),
                Margin       = new Thickness(0, 0, 14, 0)
            };

            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(new TextBlock
            {
                Text = title, FontSize = 12,
                FontWeight = FontWeights.SemiBold, Foreground = TEXT
            });
            content.Children.Add(new TextBlock
            {
                Text       = subtitle,
                FontSize   = 10, Foreground = SUB,
                Margin     = new Thickness(0, 3, 0, 0)
            });

            var row = new DockPanel();
            // The accent bar is docked left before it is added, and the content panel, added last,
            // fills the remaining width because a DockPanel stretches its last child by default.
            DockPanel.SetDock(accentBar, Dock.Left);
            row.Children.Add(accentBar);
            row.Children.Add(content);
            border.Child = row;

            // The card reacts to the left mouse button being released on it; WholeProject is
            // assigned before DialogResult because setting DialogResult closes the dialog.
            border.MouseLeftButtonUp += (s, e) =>
            {
                WholeProject = isWhole;
                DialogResult = true;
            };
            border.MouseEnter += (s, e) =>
            {
                // The hover shade is lighter than the resting shade, and MouseLeave restores the
                // same 38,38,38 colour the border starts with.
                border.Background = Util.Rgb(50, 50, 50);
            };
            border.MouseLeave += (s, e) =>
            {
                border.Background = Util.Rgb(38, 38, 38);
            };

            return border;
        }
    }
}
