/*
 * Builds a modal scope prompt and defines a record for one duplicate pair. The caller shows
 * OverkillScopeDialog with ShowDialog; clicking either card sets WholeProject and then
 * DialogResult to true, while Cancel sets DialogResult to false. WholeProject is only meaningful
 * after a true result. OverkillPair holds names and ids for a kept element and a redundant one,
 * plus category, level and view details.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitView = Autodesk.Revit.DB.View;

namespace DRABEBEX
{
    // ── Unified Scope Dialog ──────────────────────────────────────────────────
    public class OverkillScopeDialog : Window
    {
        /// <summary>
        /// Static brushes are shared by every dialog instance rather than rebuilt each time the
        /// dialog opens.
        /// </summary>
        private static readonly SolidColorBrush BG    = Util.Rgb(28,  28,  28);
        private static readonly SolidColorBrush PANEL = Util.Rgb(40,  40,  40);
        private static readonly SolidColorBrush TEXT  = Util.Rgb(220, 220, 220);
        private static readonly SolidColorBrush SUB   = Util.Rgb(140, 140, 140);
        private static readonly SolidColorBrush BLUE  = Util.Rgb(0,   120, 215);
        private static readonly SolidColorBrush TEAL  = Util.Rgb(0,   150, 130);

        /// <summary>
        /// Stays false unless the Whole Project card is clicked, so Cancel or closing the window
        /// leaves it false.
        /// </summary>
        public bool WholeProject { get; private set; }

        public OverkillScopeDialog()
        {
            Title                 = "DRABEBEX – Overkill";
            Width                 = 400;
            // Width is fixed at 400 while height grows to fit the stacked header, cards and Cancel
            // button.
            SizeToContent         = SizeToContent.Height;
            ResizeMode            = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background            = BG;

            StackPanel root = new StackPanel();

            // ── Header ────────────────────────────────────────────────────────
            Border header = new Border
            {
                Background = PANEL,
                Padding    = new Thickness(18, 14, 18, 14)
            };
            header.Child = new TextBlock
            {
                Text       = "Overkill — Choose Scope",
                FontSize   = 14,
                FontWeight = FontWeights.Bold,
                Foreground = TEXT
            };
            root.Children.Add(header);

            // ── Subtitle ──────────────────────────────────────────────────────
            root.Children.Add(new TextBlock
            {
                Text       = "Where should Overkill look for duplicates?",
                FontSize   = 11,
                Foreground = SUB,
                Margin     = new Thickness(18, 14, 18, 10)
            });

            // ── Active View button ────────────────────────────────────────────
            root.Children.Add(MakeScopeBtn("🪟  Active View Only",
                "Scan only the elements visible\nin the current view.", BLUE, false));

            // ── Whole Project button ──────────────────────────────────────────
            root.Children.Add(MakeScopeBtn("📁  Whole Project",
                "Scan every element in the entire\nproject (may take longer).", TEAL, true));

            // ── Cancel ────────────────────────────────────────────────────────
            Button cancel = new Button
            {
                Content     = "Cancel",
                Width       = 80,
                Height      = 28,
                Margin      = new Thickness(18, 8, 18, 16),
                HorizontalAlignment = HorizontalAlignment.Right,
                Background  = Util.Rgb(55, 55, 55),
                Foreground  = SUB,
                FontSize    = 11,
                BorderThickness = new Thickness(0),
                Cursor      = Cursors.Hand
            };
            // In WPF, setting DialogResult on a window opened with ShowDialog closes it, and
            // ShowDialog then returns false.
            cancel.Click += (s, e) => { DialogResult = false; };
            root.Children.Add(cancel);

            // The finished stack is handed to Util.WrapWithLogo, and whatever that returns becomes
            // the window content.
            Content = Util.WrapWithLogo(root, showDog: true);
        }

        /// <summary>
        /// Builds one clickable card: a coloured bar on the left, then a title and a subtitle. The
        /// isWhole flag is captured by the click handler, so each card records its own choice.
        /// </summary>
        private Border MakeScopeBtn(string title, string subtitle, SolidColorBrush accent, bool isWhole)
        {
            Border b = new Border
            {
                Background      = Util.Rgb(38, 38, 38),
                CornerRadius    = new CornerRadius(6),
                Margin          = new Thickness(18, 4, 18, 4),
                Padding         = new Thickness(16, 12, 16, 12),
                Cursor          = Cursors.Hand
            };

            Border accentBar = new Border
            {
                Width        = 4,
                Background   = accent,
                CornerRadius = new CornerRadius(2),
                Margin       = new Thickness(0, 0, 14, 0)
            };

            StackPanel texts = new StackPanel();
            texts.VerticalAlignment = VerticalAlignment.Center;
            texts.Children.Add(new TextBlock
            {
                Text       = title,
                FontSize   = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = TEXT
            });
            texts.Children.Add(new TextBlock
            {
                Text       = subtitle,
                FontSize   = 10,
                Foreground = SUB,
                Margin     = new Thickness(0, 3, 0, 0)
            });

            // The accent bar is docked left, and the text stack, added last, fills the remaining
            // width because DockPanel fills its last child by default.
            DockPanel row = new DockPanel();
            DockPanel.SetDock(accentBar, Dock.Left);
            row.Children.Add(accentBar);
            row.Children.Add(texts);
            b.Child = row;

            b.MouseLeftButtonUp += (s, e) =>
            {
                // WholeProject is set before DialogResult, since setting DialogResult closes the
                // window and ends ShowDialog.
                WholeProject = isWhole;
                DialogResult = true;
            };
            // The hover colour is undone on MouseLeave, which must restore the same grey the card
            // starts with.
            b.MouseEnter += (s, e) => b.Background = Util.Rgb(50, 50, 50);
            b.MouseLeave += (s, e) => b.Background = Util.Rgb(38, 38, 38);
            return b;
        }
    }

    // ── Pair model for Overkill action list ──────────────────────────────────
    public class OverkillPair
    {
        public string   KeeperName      { get; set; }
        public string   RedundantName   { get; set; }
        public ElementId RedundantId    { get; set; }
        public string   CategoryName    { get; set; }
        public string   ElementType     { get; set; }
        public string   LevelName       { get; set; }
        public ElementId ViewId         { get; set; }
        /// <summary>
        /// Defaults to "(none)" until a view is assigned; ViewId has no default and stays null.
        /// </summary>
        public string   ViewName        { get; set; } = "(none)";
        /// <summary>
        /// Starts as true, so a caller must set it to false explicitly.
        /// </summary>
        public bool     Is3D            { get; set; } = true;
        /// <summary>
        /// Starts as an empty list, so callers can add (Name, Id) entries without a null check.
        /// </summary>
        public List<(string Name, ElementId Id)> ContainingViews { get; set; }
                        = new List<(string, ElementId)>();
    }
}
