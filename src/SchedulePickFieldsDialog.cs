/*
 * Shows a modal checkbox list of field names and returns the ones the user ticks. The constructor
 * sorts the names case-insensitively, builds the header, search box, buttons and scrolling list,
 * then fills the list through BuildList. Typing in the search box rebuilds the list through
 * ApplyFilter, while ticked names live in _checkedNames so they outlast each rebuild. Clicking Add
 * copies those names, in sorted order, into SelectedNames and sets DialogResult to true; Skip sets
 * it to false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRABEBEX
{
    /// <summary>Dark searchable checkbox list used by the quantity takeoff's "Pick" field mode
    /// to ask the user which additional parameters to add as schedule columns.</summary>
    public class SchedulePickFieldsDialog : Window
    {
        private static readonly SolidColorBrush BG = Util.Rgb(28, 28, 28);
        private static readonly SolidColorBrush PANEL = Util.Rgb(40, 40, 40);
        private static readonly SolidColorBrush TEXT = Util.Rgb(220, 220, 220);
        private static readonly SolidColorBrush SUB = Util.Rgb(140, 140, 140);
        private static readonly SolidColorBrush ACCENT = Util.Rgb(0, 120, 215);

        private readonly List<string> _allNames;
        private TextBox _tbSearch;
        private StackPanel _listPanel;
        /// <summary>
        /// Holds only the checkboxes currently on screen; BuildList empties and refills it on every
        /// search.
        /// </summary>
        private readonly List<CheckBox> _checks = new List<CheckBox>();
        /// <summary>
        /// Ticked names across all searches, so it can include names whose rows are hidden.
        /// </summary>
        private readonly HashSet<string> _checkedNames = new HashSet<string>();
        private Button _btnAdd;

        /// <summary>
        /// Stays empty unless the Add button is clicked, so a skipped or closed dialog yields no
        /// names.
        /// </summary>
        public List<string> SelectedNames { get; private set; } = new List<string>();

        public SchedulePickFieldsDialog(List<string> availableNames)
        {
            // Sorted once here; every later list, filter and result keeps this order.
            _allNames = availableNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

            Title = "DRABEBEX – Quantity Takeoff"; Width = 420; Height = 520; MinWidth = 340; MinHeight = 320;
            ResizeMode = ResizeMode.CanResizeWithGrip; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = BG;

            var root = new DockPanel();

            var header = new Border { Background = PANEL, Padding = new Thickness(18, 14, 18, 14) };
            DockPanel.SetDock(header, Dock.Top);
            var headerStack = new StackPanel();
            headerStack.Children.Add(new TextBlock { Text = "Add more columns?", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = TEXT });
            headerStack.Children.Add(new TextBlock { Text = "Pick any other parameters to add to the schedule.", FontSize = 11, Foreground = SUB, Margin = new Thickness(0, 4, 0, 0) });
            header.Child = headerStack;
            root.Children.Add(header);

            var searchBar = new Border { Background = Util.Rgb(33, 33, 38), Padding = new Thickness(14, 8, 14, 8), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Util.Rgb(55, 55, 55) };
            DockPanel.SetDock(searchBar, Dock.Top);
            var searchStack = new StackPanel();
            _tbSearch = new TextBox { FontSize = 11, Padding = new Thickness(6, 4, 6, 4), Background = Util.Rgb(45, 45, 45), Foreground = TEXT, BorderBrush = Util.Rgb(60, 60, 60) };
            _tbSearch.TextChanged += (s, e) => ApplyFilter();
            searchStack.Children.Add(_tbSearch);
            var chkAllList = new CheckBox { Content = "Select all", Foreground = SUB, FontSize = 11, Margin = new Thickness(2, 8, 2, 0) };
            // Acts only on the rows currently shown: with a search active, "Select all" ticks just
            // the matches, and each tick reaches _checkedNames through that row's Checked handler.
            chkAllList.Checked += (s, e) => { foreach (var c in _checks) c.IsChecked = true; };
            // Unticking likewise clears only the visible rows; ticked names hidden by the search
            // stay selected.
            chkAllList.Unchecked += (s, e) => { foreach (var c in _checks) c.IsChecked = false; };
            searchStack.Children.Add(chkAllList);
            searchBar.Child = searchStack;
            root.Children.Add(searchBar);

            var btnBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(14, 10, 14, 10) };
            var btnSkip = new Button { Content = "Skip", Width = 90, Height = 28, Margin = new Thickness(0, 0, 8, 0), Background = Util.Rgb(55, 55, 55), Foreground = SUB, FontSize = 11, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
            _btnAdd = new Button { Content = "Add Selected", Width = 130, Height = 28, Background = ACCENT, Foreground = System.Windows.Media.Brushes.White, FontSize = 11, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
            btnSkip.Click += (s, e) => { DialogResult = false; };
            _btnAdd.Click += (s, e) =>
            {
                // The result lists every ticked name, including rows hidden by the current search.
                SelectedNames = _allNames.Where(n => _checkedNames.Contains(n)).ToList();
                DialogResult = true;
            };
            btnBar.Children.Add(btnSkip);
            btnBar.Children.Add(_btnAdd);
            var btnBorder = new Border { Background = PANEL, Padding = new Thickness(4, 4, 4, 4) };
            btnBorder.Child = btnBar;
            DockPanel.SetDock(btnBorder, Dock.Bottom);
            root.Children.Add(btnBorder);

            // Added last, so the DockPanel gives the list whatever height is left between the top
            // bars and the bottom button bar.
            _listPanel = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
            var scroll = new ScrollViewer { Content = _listPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            root.Children.Add(scroll);

            Content = Util.WrapWithLogo(root, closable: true);
            // Must run after _btnAdd exists, because BuildList ends by calling UpdateAddLabel,
            // which writes to that button.
            BuildList(_allNames);
        }

        private void BuildList(List<string> names)
        {
            _listPanel.Children.Clear();
            // _checkedNames is deliberately left alone here, so the selection survives the
            // rebuild.
            _checks.Clear();
            foreach (string n in names)
            {
                var cb = new CheckBox { Content = n, Tag = n, Foreground = TEXT, FontSize = 12, Margin = new Thickness(2, 5, 2, 5) };
                // Each handler captures its own name n, so it updates the right entry even after
                // later rebuilds.
                cb.Checked += (s, e) => { _checkedNames.Add(n); UpdateAddLabel(); };
                cb.Unchecked += (s, e) => { _checkedNames.Remove(n); UpdateAddLabel(); };
                _checks.Add(cb);
                _listPanel.Children.Add(cb);
            }
            UpdateAddLabel();
        }

        private void ApplyFilter()
        {
            // Keep the checked state of items that are still shown after filtering
            var search = (_tbSearch.Text ?? "").Trim();
            // The match is a case-insensitive substring test: "area" keeps both "Area" and
            // "Surface Area". A blank or all-space search shows every name.
            var filtered = string.IsNullOrEmpty(search)
                ? _allNames
                : _allNames.Where(n => n.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            // Ticked names are kept in _checkedNames, so they survive BuildList discarding the old checkboxes.
            BuildList(filtered);
            // Setting IsChecked raises Checked, which re-adds an existing name to the set (no
            // change) and refreshes the button label.
            foreach (var cb in _checks)
                if (_checkedNames.Contains((string)cb.Tag)) cb.IsChecked = true;
        }

        private void UpdateAddLabel()
        {
            // Counts every ticked name, hidden ones included, so three ticks with one filtered out
            // still read "Add Selected (3)".
            int count = _checkedNames.Count;
            _btnAdd.Content = count > 0 ? $"Add Selected ({count})" : "Add Selected";
        }
    }
}
