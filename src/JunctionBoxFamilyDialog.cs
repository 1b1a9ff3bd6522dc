/*
 * Shows a WPF dialog listing Revit families and reports the one the user confirms. The constructor
 * builds a fixed-size dark window on a five-row grid: header, hint, search box, list and buttons.
 * RefreshList rebuilds the list from _families using the search text, and each item carries its
 * Family in Tag. ConfirmSelection is reached by the Select button or a double-click; it reads that
 * Tag into SelectedFamily and sets DialogResult to true. Cancel sets it to false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using WinBrush = System.Windows.Media.SolidColorBrush;
using WinColor = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using RowDef = System.Windows.Controls.RowDefinition;

namespace DRABEBEX
{
    internal class JunctionBoxFamilyDialog : System.Windows.Window
    {
        /// <summary>
        /// Dark palette shared by all instances; ROW_A and ROW_B alternate as list row backgrounds.
        /// </summary>
        private static readonly WinBrush BG    = Util.Rgb(28, 28, 28);
        private static readonly WinBrush PANEL = Util.Rgb(40, 40, 40);
        private static readonly WinBrush TEXT  = Util.Rgb(220, 220, 220);
        private static readonly WinBrush SUB   = Util.Rgb(140, 140, 140);
        private static readonly WinBrush TEAL  = Util.Rgb(0, 150, 130);
        private static readonly WinBrush ROW_A = Util.Rgb(35, 35, 35);
        private static readonly WinBrush ROW_B = Util.Rgb(42, 42, 42);

        private readonly System.Windows.Controls.ListBox _list;
        private readonly System.Windows.Controls.TextBox _search;
        /// <summary>
        /// The full, unfiltered set; RefreshList filters and sorts into a new list each time and
        /// never changes this one.
        /// </summary>
        private readonly List<Family> _families;

        /// <summary>
        /// Stays null unless ConfirmSelection finds a Family-tagged item, which is also the only
        /// path that sets DialogResult to true.
        /// </summary>
        public Family SelectedFamily { get; private set; }

        public JunctionBoxFamilyDialog(List<Family> families)
        {
            _families = families;
            Title                 = "DRABEBEX – Select Junction Box Family";
            Width                 = 460; Height = 520;
            ResizeMode            = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            Background            = BG;

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDef { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new RowDef { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new RowDef { Height = System.Windows.GridLength.Auto });
            // Only the list row is star-sized, so it takes whatever height the auto rows leave in
            // the fixed 520-pixel window.
            grid.RowDefinitions.Add(new RowDef { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDef { Height = System.Windows.GridLength.Auto });

            // ── Header ────────────────────────────────────────────────────
            var headerBorder = new System.Windows.Controls.Border
            {
                Background = PANEL,
                Padding    = new System.Windows.Thickness(18, 14, 18, 14)
            };
            headerBorder.Child = new System.Windows.Controls.TextBlock
            {
                Text       = "Choose Junction Box Family",
                FontSize   = 14, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = TEXT
            };
            Grid.SetRow(headerBorder, 0);
            grid.Children.Add(headerBorder);

            var infoTxt = new System.Windows.Controls.TextBlock
            {
                Text       = "The type (END / 90 / THROUGH / …) will be selected automatically\n" +
                             "based on the detail lines connected to each fixture.",
                FontSize   = 10, Foreground = SUB,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin     = new System.Windows.Thickness(18, 10, 18, 4)
            };
            Grid.SetRow(infoTxt, 1);
            grid.Children.Add(infoTxt);

            // Search
            _search = new System.Windows.Controls.TextBox
            {
                Margin          = new System.Windows.Thickness(18, 8, 18, 6),
                Height          = 28, FontSize = 12,
                Background      = Util.Rgb(50, 50, 50),
                Foreground      = TEXT,
                BorderBrush     = Util.Rgb(80, 80, 80),
                BorderThickness = new System.Windows.Thickness(1),
                Padding         = new System.Windows.Thickness(6, 4, 6, 4),
                CaretBrush      = TEXT
            };
            // The placeholder is ordinary text, so every reader of _search.Text must treat this
            // exact string as empty, as RefreshList does.
            _search.Text = "Search families…";
            // Entering the box clears the placeholder, which fires TextChanged and refreshes with
            // no filter; leaving it empty puts the placeholder back.
            _search.GotFocus  += (s, e) => { if (_search.Text == "Search families…") _search.Text = ""; };
            _search.LostFocus += (s, e) => { if (_search.Text == "") _search.Text = "Search families…"; };
            // Subscribed only after the placeholder is assigned: RefreshList uses _list, which is
            // created below, so an earlier subscription would run RefreshList on the placeholder
            // assignment with _list still null.
            _search.TextChanged += (s, e) => RefreshList();
            Grid.SetRow(_search, 2);
            grid.Children.Add(_search);

            // ── List ──────────────────────────────────────────────────────
            _list = new System.Windows.Controls.ListBox
            {
                Margin          = new System.Windows.Thickness(18, 4, 18, 4),
                Background      = Util.Rgb(32, 32, 32),
                BorderBrush     = Util.Rgb(60, 60, 60),
                BorderThickness = new System.Windows.Thickness(1),
                FontSize        = 11, Foreground = TEXT
            };
            // A double-click with nothing selected also reaches ConfirmSelection and shows the
            // please-select message.
            _list.MouseDoubleClick += (s, e) => ConfirmSelection();
            Grid.SetRow(_list, 3);
            grid.Children.Add(_list);

            // ── Buttons ───────────────────────────────────────────────────
            var btnPanel = new System.Windows.Controls.StackPanel
            {
                Orientation         = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin              = new System.Windows.Thickness(18, 8, 18, 16)
            };

            var okBtn = new System.Windows.Controls.Button
            {
                Content = "Select", Width = 80, Height = 28,
                Margin  = new System.Windows.Thickness(0, 0, 8, 0),
                Background = TEAL, Foreground = TEXT,
                FontSize = 11, BorderThickness = new System.Windows.Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            okBtn.Click += (s, e) => ConfirmSelection();

            var cancelBtn = new System.Windows.Controls.Button
            {
                Content = "Cancel", Width = 70, Height = 28,
                Background = Util.Rgb(55, 55, 55), Foreground = SUB,
                FontSize = 11, BorderThickness = new System.Windows.Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Closes the dialog with a false result; SelectedFamily is left as it was.
            cancelBtn.Click += (s, e) => DialogResult = false;

            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);
            Grid.SetRow(btnPanel, 4);
            grid.Children.Add(btnPanel);

            Content = Util.WrapWithLogo(grid, true);
            // The first fill waits for Loaded; until then the list is empty.
            Loaded += (s, e) => RefreshList();
        }

        private void RefreshList()
        {
            // Filtering is a case-insensitive substring match on the lower-cased name, e.g. "box"
            // matches "Junction Box"; an empty filter keeps every family, and text equal to the
            // placeholder counts as empty.
            string filter = _search.Text == "Search families…" ? "" : _search.Text.ToLowerInvariant();
            var list = _families
                .Where(f => string.IsNullOrEmpty(filter) || f.Name.ToLowerInvariant().Contains(filter))
                .OrderBy(f => f.Name)
                .ToList();

            // Items are rebuilt from scratch on each call, so any current selection is dropped.
            _list.Items.Clear();
            // stripe starts false, so the first row gets ROW_B, the second ROW_A, and so on.
            bool stripe = false;
            foreach (var fam in list)
            {
                // Tag carries the Family itself; ConfirmSelection reads it back from there.
                var item = new System.Windows.Controls.ListBoxItem
                {
                    Content     = fam.Name,
                    Tag         = fam,
                    Background  = stripe ? ROW_A : ROW_B,
                    Foreground  = TEXT,
                    Padding     = new System.Windows.Thickness(8, 5, 8, 5)
                };
                _list.Items.Add(item);
                stripe = !stripe;
            }
        }

        private void ConfirmSelection()
        {
            // Succeeds only when the selected entry is a ListBoxItem whose Tag is a Family, which
            // every item RefreshList adds satisfies.
            if (_list.SelectedItem is System.Windows.Controls.ListBoxItem item &&
                item.Tag is Family fam)
            {
                SelectedFamily = fam;
                // Setting DialogResult to true closes the window and makes ShowDialog return true.
                DialogResult   = true;
            }
            else
                DrabebexMsg.Box("Please select a family first.", "DRABEBEX",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }
}
