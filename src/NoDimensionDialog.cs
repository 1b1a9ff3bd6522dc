/*
 * Builds a WPF window, entirely in code, that lists Revit elements passed in as NoDimRow items and
 * lets the user filter them, check them and reveal them in the model. The constructor builds a
 * DockPanel holding a header, a filter bar, column headers, a footer and a scrolling list.
 * BuildRows then makes one grid per item, recording the grid in _entries and its checkbox in
 * _checkBoxes. ApplyFilter hides rows by collapsing their grids. Select All, Deselect All,
 * ShowChecked and the checked count in UpdateStatus act only on rows whose grid is still visible,
 * and showing hands element ids to the UIDocument's selection and ShowElements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Grid = System.Windows.Controls.Grid;

namespace DRABEBEX
{
    // ── No Dimension dialog ────────────────────────────────────────────
    public class NoDimensionDialog : Window
    {
        /// <summary>
        /// Shared palette for every instance of the dialog; ROW_A and ROW_B alternate as row
        /// backgrounds so adjacent rows are distinguishable.
        /// </summary>
        static readonly SolidColorBrush BG     = Util.Rgb(28, 28, 28);
        static readonly SolidColorBrush PANEL  = Util.Rgb(40, 40, 40);
        static readonly SolidColorBrush ROW_A  = Util.Rgb(35, 35, 35);
        static readonly SolidColorBrush ROW_B  = Util.Rgb(42, 42, 42);
        static readonly SolidColorBrush TEXT   = Util.Rgb(220,220,220);
        static readonly SolidColorBrush SUB    = Util.Rgb(140,140,140);
        static readonly SolidColorBrush ACCENT = Util.Rgb(0,  120,215);
        static readonly SolidColorBrush RED    = Util.Rgb(200, 80, 80);

        /// <summary>
        /// The list as passed in, kept for its count, which is the fixed denominator in the status
        /// text.
        /// </summary>
        readonly List<NoDimRow> _allRows;
        readonly UIDocument     _uiDoc;

        ComboBox  _cbCat;
        TextBox   _tbSearch;
        StackPanel _rowsPanel;
        TextBlock _statusLabel;

        /// <summary>
        /// One entry per built row, in list order, pairing the item with its grid; the grid's
        /// Visibility is the only record of whether the filter currently shows that row.
        /// </summary>
        readonly List<(NoDimRow Row, Grid Grid)> _entries
            = new List<(NoDimRow, Grid)>();
        /// <summary>
        /// Lookup from item to its checkbox; if two items compare equal as keys, the later row's
        /// checkbox replaces the earlier one here.
        /// </summary>
        readonly Dictionary<NoDimRow, CheckBox> _checkBoxes
            = new Dictionary<NoDimRow, CheckBox>();

        public NoDimensionDialog(List<NoDimRow> rows, UIDocument uiDoc, bool wholeProject)
        {
            _allRows = rows;
            _uiDoc   = uiDoc;

            Title  = "DRABEBEX – No Dimension";
            Width  = 620; Height = 520;
            MinWidth = 420; MinHeight = 300;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = BG;
            // Merged into the window's resources so lookups from any control inside the window,
            // such as the category combo box, can find these entries.
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            var root = new DockPanel();

            // ── Header ────────────────────────────────────────────────
            var header = new Border
            {
                Background = PANEL,
                Padding    = new Thickness(18, 12, 18, 12)
            };
            DockPanel.SetDock(header, Dock.Top);

            var hStack = new DockPanel();
            hStack.Children.Add(new TextBlock
            {
                Text       = $"Elements Without Dimension — {(wholeProject ? "Whole Project" : "Active View")}",
                FontSize   = 14, FontWeight = FontWeights.Bold,
                Foreground = TEXT, VerticalAlignment = VerticalAlignment.Center
            });
            // The red badge shows the number of items given at construction and is not updated
            // when filtering.
            var badge = new Border
            {
                Background = RED, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10,3,10,3),
                Margin = new Thickness(10,0,0,0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = rows.Count.ToString(), FontSize = 12, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White
                }
            };
            hStack.Children.Add(badge);
            header.Child = hStack;
            root.Children.Add(header);

            // ── Filter bar ────────────────────────────────────────────
            var filterBar = new Border
            {
                Background = Util.Rgb(33,33,38), Padding = new Thickness(10,7,10,7),
                BorderThickness = new Thickness(0,0,0,1), BorderBrush = Util.Rgb(55,55,55)
            };
            DockPanel.SetDock(filterBar, Dock.Top);

            var filterGrid = new Grid();
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });

            var fLbl = new TextBlock
            {
                Text = "🔍  Filter:", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = SUB, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,0,10,0)
            };
            Grid.SetColumn(fLbl, 0); filterGrid.Children.Add(fLbl);

            // The sentinel entry comes first, followed by each distinct category name once,
            // sorted, so index 0 always means no category filter.
            var cats = new List<string> { "— All Categories —" }
                .Concat(rows.Select(r => r.CategoryName).Distinct().OrderBy(x => x)).ToList();

            _cbCat = new ComboBox
            {
                ItemsSource = cats, SelectedIndex = 0,
                Margin = new Thickness(0,0,8,0), Padding = new Thickness(6,3,6,3),
                FontSize = 11, VerticalAlignment = VerticalAlignment.Center
            };
            // Attached after the initializer sets SelectedIndex, so that assignment does not run
            // ApplyFilter before _tbSearch exists.
            _cbCat.SelectionChanged += (s, e) => ApplyFilter();
            Grid.SetColumn(_cbCat, 1); filterGrid.Children.Add(_cbCat);

            _tbSearch = new TextBox
            {
                FontSize = 11, Padding = new Thickness(6,4,6,4),
                Background = Util.Rgb(45,45,45), Foreground = TEXT,
                BorderBrush = Util.Rgb(60,60,60), VerticalAlignment = VerticalAlignment.Center
            };
            _tbSearch.TextChanged += (s, e) => ApplyFilter();
            Grid.SetColumn(_tbSearch, 2); filterGrid.Children.Add(_tbSearch);

            filterBar.Child = filterGrid;
            root.Children.Add(filterBar);

            // ── Column headers ────────────────────────────────────────
            var colHdr = new Border
            {
                Background = Util.Rgb(33,33,33),
                Padding    = new Thickness(14, 8, 14, 8)
            };
            DockPanel.SetDock(colHdr, Dock.Top);

            var hGrid = new Grid();
            // These four column widths match the ones BuildRows gives each row grid, which keeps
            // header titles over their columns.
            hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2,   GridUnitType.Star) });
            hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            AddColHdr(hGrid, "✔", 0, 24);
            AddColHdr(hGrid, "ELEMENT", 1);
            AddColHdr(hGrid, "CATEGORY", 2);
            // The empty title sits over the per-row Show button column.
            AddColHdr(hGrid, "", 3, 60);
            colHdr.Child = hGrid;
            root.Children.Add(colHdr);

            // ── Footer ────────────────────────────────────────────────
            _statusLabel = new TextBlock
            {
                FontSize = 11, Foreground = SUB, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,0,14,0)
            };

            var btnSelAll  = MakeBtn("☑  Select All",   Util.Rgb(55, 55, 55), SUB,             110);
            var btnDeselAll= MakeBtn("☐  Deselect All", Util.Rgb(55, 55, 55), SUB,             120);
            var btnClose   = MakeBtn("Close",           Util.Rgb(55, 55, 55), SUB,              80);
            var btnShow    = MakeBtn("👁  Show Me",      ACCENT,  Brushes.White,   120);

            // Checks only rows the filter leaves visible; hidden rows keep their state.
            btnSelAll.Click += (s, e) =>
            {
                foreach (var (row, grid) in _entries)
                    if (grid.Visibility == Visibility.Visible)
                        _checkBoxes[row].IsChecked = true;
                UpdateStatus();
            };
            // Unchecks only visible rows, mirroring Select All.
            btnDeselAll.Click += (s, e) =>
            {
                foreach (var (row, grid) in _entries)
                    if (grid.Visibility == Visibility.Visible)
                        _checkBoxes[row].IsChecked = false;
                UpdateStatus();
            };
            btnClose.Click += (s, e) => Close();
            btnShow.Click  += (s, e) => ShowChecked();

            var footer = new Border
            {
                Background = PANEL, Padding = new Thickness(14, 10, 14, 10),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { _statusLabel, btnSelAll, btnDeselAll, btnClose, btnShow }
                }
            };
            // The footer is docked and added before the scroll viewer because a DockPanel's last
            // child fills the remaining space, and the list must be that child.
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            // ── Rows ──────────────────────────────────────────────────
            _rowsPanel = new StackPanel();
            var scroll = new ScrollViewer { Content = _rowsPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            root.Children.Add(scroll);

            // The rows are built after every control they touch exists, and UpdateStatus runs last
            // so the first status text counts the finished _entries.
            Content = Util.WrapWithLogo(root, dark: true);
            BuildRows(rows);
            UpdateStatus();
        }

        /// <summary>
        /// Clears all three collections before filling them, so the panel, _entries and _checkBoxes
        /// stay the same length and order.
        /// </summary>
        void BuildRows(List<NoDimRow> rows)
        {
            _rowsPanel.Children.Clear();
            _entries.Clear();
            _checkBoxes.Clear();

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Even indexes get ROW_A and odd ones ROW_B, for example rows 0, 1, 2 get A, B, A.
                var bg  = i % 2 == 0 ? ROW_A : ROW_B;

                var g = new Grid
                {
                    Background = bg,
                    Cursor     = Cursors.Hand
                };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2,   GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Checkbox
                var cb = new CheckBox
                {
                    IsChecked = false,
                    VerticalAlignment   = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin              = new Thickness(4, 0, 4, 0)
                };
                // A per-iteration copy of i; a lambda capturing the loop variable itself would see
                // its final value, rows.Count, when a checkbox is toggled later.
                int rowIdx = i;
                // Checking restores the row's normal alternating shade, while unchecking gives it
                // a darker shade. The initial IsChecked of false is set before these handlers
                // attach, so new rows start in the alternating shade.
                cb.Checked   += (s, e) =>
                {
                    g.Background = rowIdx % 2 == 0 ? ROW_A : ROW_B;
                    UpdateStatus();
                };
                cb.Unchecked += (s, e) =>
                {
                    g.Background = Util.Rgb(32, 32, 34);
                    UpdateStatus();
                };
                _checkBoxes[row] = cb;
                Grid.SetColumn(cb, 0);

                // Element name
                var name = new TextBlock
                {
                    Text = row.ElementName, FontSize = 11, Foreground = TEXT,
                    Margin = new Thickness(8, 9, 6, 9), TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(name, 1);

                // Category
                var cat = new TextBlock
                {
                    Text = row.CategoryName, FontSize = 11, Foreground = SUB,
                    Margin = new Thickness(0, 9, 6, 9), TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(cat, 2);

                // Show button
                var btn = MakeBtn("👁  Show", ACCENT, Brushes.White, 64);
                // Replaces the left-only margin from MakeBtn to give the button vertical breathing
                // room inside the row.
                btn.Margin = new Thickness(0, 5, 10, 5);
                // Captured per iteration so each button shows its own element.
                var idCap = row.Id;
                btn.Click += (s, e) => ShowElement(idCap);
                Grid.SetColumn(btn, 3);

                g.Children.Add(cb);
                g.Children.Add(name);
                g.Children.Add(cat);
                g.Children.Add(btn);

                _rowsPanel.Children.Add(g);
                _entries.Add((row, g));
            }
        }

        /// <summary>
        /// Makes the single element the current selection and asks Revit to bring it into view. Any
        /// exception is swallowed, so a failure leaves the dialog unchanged with no message.
        /// </summary>
        void ShowElement(ElementId id)
        {
            try
            {
                _uiDoc.Selection.SetElementIds(new List<ElementId> { id });
                _uiDoc.ShowElements(id);
            }
            catch { }
        }

        /// <summary>
        /// Collects ids of rows that are both visible and checked, so rows hidden by the filter are
        /// never shown even if they were checked earlier. With none, only the status line changes.
        /// On success the selection is replaced by exactly these ids and the status text reports
        /// their count. A thrown exception leaves the previous status text in place.
        /// </summary>
        void ShowChecked()
        {
            var ids = _entries
                .Where(e => e.Grid.Visibility == Visibility.Visible
                         && _checkBoxes[e.Row].IsChecked == true)
                .Select(e => e.Row.Id)
                .ToList();
            if (ids.Count == 0) { _statusLabel.Text = "Nothing checked to show."; return; }
            try
            {
                _uiDoc.Selection.SetElementIds(ids);
                _uiDoc.ShowElements(ids);
                _statusLabel.Text = $"{ids.Count} element(s) selected and shown.";
            }
            catch { }
        }

        /// <summary>
        /// A width of zero or less, including the default of -1, leaves the text unsized so it
        /// takes its column's width.
        /// </summary>
        void AddColHdr(Grid g, string text, int col, double w = -1)
        {
            var tb = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = SUB };
            if (w > 0) tb.Width = w;
            Grid.SetColumn(tb, col);
            g.Children.Add(tb);
        }

        /// <summary>
        /// Every button gets height 28 and a 6-pixel left gap so footer buttons space out evenly in
        /// their horizontal stack.
        /// </summary>
        Button MakeBtn(string text, SolidColorBrush bg, SolidColorBrush fg, double w)
            => new Button
            {
                Content = text, Width = w, Height = 28,
                Margin = new Thickness(6, 0, 0, 0),
                Background = bg, Foreground = fg,
                FontSize = 11, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };

        /// <summary>
        /// A row stays visible only if it passes both tests: the category must equal the combo
        /// selection unless that is the sentinel or nothing, and the trimmed search text must
        /// occur, ignoring case, in the element name or category name. For example, search "wal"
        /// with all categories keeps a row named "Basic Wall" and collapses one whose name and
        /// category lack it.
        /// </summary>
        void ApplyFilter()
        {
            // Text is treated as empty when null, and a search of only spaces trims to empty and
            // matches everything.
            string search = (_tbSearch.Text ?? "").Trim();
            bool noSearch = string.IsNullOrEmpty(search);
            string selCat = _cbCat.SelectedItem as string;
            bool noCat    = selCat == null || selCat == "— All Categories —";

            int shown = 0;
            foreach (var (row, grid) in _entries)
            {
                bool matchCat    = noCat    || row.CategoryName == selCat;
                bool matchSearch = noSearch
                    || row.ElementName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                    || row.CategoryName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
                bool vis = matchCat && matchSearch;
                grid.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
                if (vis) shown++;
            }
            // Passes the visible count so the status reads, for example, "Showing 3 of 12".
            UpdateStatus(shown);
        }

        /// <summary>
        /// Without an argument, as the checkbox handlers and the select buttons call it, the shown
        /// figure is the full list size rather than the filtered count. The checked figure always
        /// counts only visible, checked rows.
        /// </summary>
        void UpdateStatus(int? shown = null)
        {
            int total   = shown ?? _allRows.Count;
            int checked_ = _entries.Count(e => e.Grid.Visibility == Visibility.Visible
                                               && _checkBoxes[e.Row].IsChecked == true);
            _statusLabel.Text = $"{checked_} checked  •  Showing {total} of {_allRows.Count} undimensioned elements";
        }
    }
}
