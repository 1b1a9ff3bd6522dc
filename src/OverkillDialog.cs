/*
 * Builds a dark-themed WPF window that lists duplicate element pairs, each row showing a keeper
 * and a redundant element with a checkbox, and passes the user's chosen pairs to Revit through
 * ExternalEvents. The constructor creates every control up front and records each row in
 * _rowEntries and its checkbox in _checkBoxes. Filtering only toggles row visibility, so those
 * collections do not change after construction. ApplyFilter and the checkbox handlers both end in
 * UpdateStatus, which recounts from the visible rows. SelectedForDelete defines the working set:
 * Show Me and Delete both read it, hand the list to a handler and then raise the matching event,
 * and Delete also closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>
    /// The window runs no Revit transaction itself; every change to the model goes through the two
    /// ExternalEvent handlers it holds.
    /// </summary>
    public class OverkillDialog : Window
    {
        /// <summary>
        /// Shared palette. ROW_A and ROW_B alternate as row stripes, and RED and GREEN mark the
        /// remove and keep columns as well as the status text.
        /// </summary>
        static readonly SolidColorBrush BG = Util.Rgb(28, 28, 28);
        static readonly SolidColorBrush PANEL = Util.Rgb(40, 40, 40);
        static readonly SolidColorBrush ROW_A = Util.Rgb(35, 35, 35);
        static readonly SolidColorBrush ROW_B = Util.Rgb(42, 42, 42);
        static readonly SolidColorBrush TEXT = Util.Rgb(220, 220, 220);
        static readonly SolidColorBrush SUB = Util.Rgb(140, 140, 140);
        static readonly SolidColorBrush ACCENT = Util.Rgb(0, 120, 215);
        static readonly SolidColorBrush RED = Util.Rgb(200, 55, 55);
        static readonly SolidColorBrush GREEN = Util.Rgb(40, 160, 80);

        /// <summary>
        /// After construction this is read only for its total count; the rows are built from the
        /// same list passed to the constructor.
        /// </summary>
        readonly List<OverkillPair> _pairs;
        readonly UIDocument _uiDoc;
        /// <summary>
        /// The event and delete handler come from the caller, so the handler is set up outside this
        /// window, which only stores its pending list and raises the event.
        /// </summary>
        readonly ExternalEvent _extEvent;
        readonly OverkillDeleteHandler _handler;

        // "Show Me" runs the element-select + isolate through an ExternalEvent
        // context, hence the separate handler/event.
        readonly ExternalEvent _showMeEvent;
        readonly OverkillShowMeHandler _showMeHandler;

        // ── Parallel lists kept in sync for filtering ─────────────────────────

        readonly Dictionary<OverkillPair, CheckBox> _checkBoxes = new();
        /// <summary>
        /// One entry per pair, in input order, with DataIndex holding the pair's index in the input
        /// list. Row.Visibility is the filter state, and SelectedForDelete, UpdateStatus and
        /// ApplyFilter all iterate this list.
        /// </summary>
        readonly List<(OverkillPair Pair, Grid Row, int DataIndex)> _rowEntries = new();
        /// <summary>
        /// Right-aligned strip at the bottom holding the status label followed by the buttons.
        /// </summary>
        StackPanel _actionBar;

        // ── UI references ─────────────────────────────────────────────────────

        TextBlock _statusLabel;
        /// <summary>
        /// Index 0 of each combo is a sentinel meaning no filter, followed by the distinct values
        /// in sorted order.
        /// </summary>
        ComboBox _cbFilterCat, _cbFilterType, _cbFilterLevel, _cbFilterView;
        /// <summary>
        /// Type toggles: a row is shown only if its Is3D flag matches a checked box.
        /// </summary>
        CheckBox _cb2D, _cb3D;
        StackPanel _rowsPanel;

        // ── Public API ────────────────────────────────────────────────────────

        public OverkillChoice UserChoice { get; private set; } = OverkillChoice.Cancelled;

        /// <summary>
        /// Builds a fresh list on each read, in input order, of pairs whose row is both visible and
        /// checked, so a checked row hidden by a filter is left out. Example: five pairs, all
        /// checked, with a category filter hiding two gives three pairs.
        /// </summary>
        public List<OverkillPair> SelectedForDelete =>
            _rowEntries
                .Where(e => e.Row.Visibility == Visibility.Visible &&
                            _checkBoxes[e.Pair].IsChecked == true)
                .Select(e => e.Pair)
                .ToList();

        // ── Constructor ───────────────────────────────────────────────────────

        public OverkillDialog(
            List<OverkillPair> pairs,
            UIDocument uiDoc,
            ExternalEvent extEvent,
            OverkillDeleteHandler handler)
        {
            _pairs = pairs;
            _uiDoc = uiDoc;
            _extEvent = extEvent;
            _handler = handler;
            // Created here rather than passed in, so each dialog instance gets its own Show Me
            // handler and event.
            _showMeHandler = new OverkillShowMeHandler();
            _showMeEvent = ExternalEvent.Create(_showMeHandler);

            Title = "DRABEBEX – Overkill";
            Width = 820;
            Height = 580;
            MinHeight = 380;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = BG;
            // Merged into the window's resources before any child control is created, so lookups
            // from the combos below resolve against it.
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            Topmost = false;

            // Dock order follows add order: header top, action bar bottom, then the filter, show
            // and column-header bars top. The scroll viewer is added last so the DockPanel's
            // default last-child fill gives it the remaining space.
            var root = new DockPanel();

            // ── Header ────────────────────────────────────────────────────────

            var header = new Border {
                Background = PANEL,
                Padding = new Thickness(18, 12, 18, 12)
            };
            DockPanel.SetDock(header, Dock.Top);
            var hdrDock = new DockPanel();
            hdrDock.Children.Add(new TextBlock {
                Text = "Overkill — Duplicate Elements",
                FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = TEXT, VerticalAlignment = VerticalAlignment.Center
            });
            var badge = new Border {
                Background = ACCENT, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The badge shows the total pair count and is not updated by filtering.
            badge.Child = new TextBlock {
                Text = pairs.Count.ToString(), FontSize = 12,
                FontWeight = FontWeights.Bold, Foreground = Brushes.White
            };
            hdrDock.Children.Add(badge);
            header.Child = hdrDock;
            root.Children.Add(header);

            // ── Action bar ────────────────────────────────────────────────────

            _actionBar = new StackPanel { Orientation = Orientation.Horizontal, Background = PANEL, HorizontalAlignment = HorizontalAlignment.Right };
            // Docked to the bottom and added before the top bars and the scroller, so it keeps its
            // space when the window shrinks toward MinHeight.
            var actionBar = new Border { Background = PANEL, Padding = new Thickness(12, 10, 12, 10), Child = _actionBar };
            DockPanel.SetDock(actionBar, Dock.Bottom);

            _statusLabel = new TextBlock {
                FontSize = 11, Foreground = SUB,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };

            var btnAll = MakeBtn("☑  Select All", Util.Rgb(55, 55, 55), SUB, 110);
            var btnNone = MakeBtn("☐  Deselect All", Util.Rgb(55, 55, 55), SUB, 110);
            var btnShow = MakeBtn("👁  Show Me", ACCENT, Brushes.White, 120);
            var btnDel = MakeBtn("🗑  Delete Selected", RED, Brushes.White, 140);
            var btnCls = MakeBtn("Close", Util.Rgb(55, 55, 55), SUB, 80);

            // Only visible rows change. Each change raises that checkbox's Checked or Unchecked
            // event, which recolours the row and calls UpdateStatus per row; the final call covers
            // the case where no row changed.
            btnAll.Click += (s, e) => {
                foreach (var row in _rowEntries)
                    if (row.Row.Visibility == Visibility.Visible)
                        _checkBoxes[row.Pair].IsChecked = true;
                UpdateStatus();
            };
            btnNone.Click += (s, e) => {
                foreach (var row in _rowEntries)
                    if (row.Row.Visibility == Visibility.Visible)
                        _checkBoxes[row.Pair].IsChecked = false;
                UpdateStatus();
            };
            btnShow.Click += OnShowMe;
            btnDel.Click += OnDeleteSelected;
            btnCls.Click += (s, e) => { UserChoice = OverkillChoice.Cancelled; Close(); };

            // The status label is added first so it sits left of the buttons inside the
            // right-aligned strip; the buttons appear in the order added.
            _actionBar.Children.Add(_statusLabel);
            _actionBar.Children.Add(btnAll);
            _actionBar.Children.Add(btnNone);
            _actionBar.Children.Add(btnCls);
            _actionBar.Children.Add(btnShow);
            _actionBar.Children.Add(btnDel);

            root.Children.Add(actionBar);

            // ── Filter bar ────────────────────────────────────────────────────

            var filterBar = new Border {
                Background = Util.Rgb(33, 33, 38),
                Padding    = new Thickness(10, 7, 10, 7),
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush = Util.Rgb(55, 55, 55)
            };
            DockPanel.SetDock(filterBar, Dock.Top);

            var filterGrid = new Grid();
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // "Filter" label
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Category
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Type
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Level
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // View
            filterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // Clear btn

            var lblFilter = new TextBlock {
                Text = "🔍\u00A0 Filter:", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = SUB, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(lblFilter, 0);
            filterGrid.Children.Add(lblFilter);

            // Index 0 of each list is a label entry that ApplyFilter reads as no filter; the rest
            // are the distinct values across all pairs, sorted with the default string comparer.
            // Example: categories Walls, Doors, Walls give the label, Doors, Walls.
            var catItems = new List<string> { "— All Categories —" };
            catItems.AddRange(pairs.Select(p => p.CategoryName).Distinct().OrderBy(x => x));
            var typeItems = new List<string> { "— All Types —" };
            typeItems.AddRange(pairs.Select(p => p.ElementType).Distinct().OrderBy(x => x));
            var levelItems = new List<string> { "— All Levels —" };
            levelItems.AddRange(pairs.Select(p => p.LevelName).Distinct().OrderBy(x => x));
            var viewItems = new List<string> { "— All Views —" };
            viewItems.AddRange(pairs.Select(p => p.ViewName).Distinct().OrderBy(x => x));

            _cbFilterCat   = FilterCombo(catItems);
            _cbFilterType  = FilterCombo(typeItems);
            _cbFilterLevel = FilterCombo(levelItems);
            _cbFilterView  = FilterCombo(viewItems);

            Grid.SetColumn(_cbFilterCat,   1);
            Grid.SetColumn(_cbFilterType,  2);
            Grid.SetColumn(_cbFilterLevel, 3);
            Grid.SetColumn(_cbFilterView,  4);
            filterGrid.Children.Add(_cbFilterCat);
            filterGrid.Children.Add(_cbFilterType);
            filterGrid.Children.Add(_cbFilterLevel);
            filterGrid.Children.Add(_cbFilterView);

            // Resets every combo to its sentinel. Each combo whose index actually changes raises
            // SelectionChanged, so ApplyFilter may run up to four times per click.
            var btnClear = MakeBtn("×", Util.Rgb(55, 55, 55), SUB, 28);
            btnClear.ToolTip = "Clear all filters";
            btnClear.Margin  = new Thickness(6, 0, 0, 0);
            btnClear.Click  += (s, e) => {
                _cbFilterCat.SelectedIndex  = 0;
                _cbFilterType.SelectedIndex = 0;
                _cbFilterLevel.SelectedIndex = 0;
                _cbFilterView.SelectedIndex = 0;
            };
            Grid.SetColumn(btnClear, 5);
            filterGrid.Children.Add(btnClear);

            filterBar.Child = filterGrid;
            root.Children.Add(filterBar);

            // Handlers are attached only after the combos are filled and placed, so building them
            // does not trigger ApplyFilter.
            _cbFilterCat.SelectionChanged   += (s, e) => ApplyFilter();
            _cbFilterType.SelectionChanged  += (s, e) => ApplyFilter();
            _cbFilterLevel.SelectionChanged += (s, e) => ApplyFilter();
            _cbFilterView.SelectionChanged  += (s, e) => ApplyFilter();

            // ── Show row ──────────────────────────────────────────────────────

            var showBar = new Border {
                Background = Util.Rgb(28, 28, 33),
                Padding    = new Thickness(12, 6, 12, 6),
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush = Util.Rgb(55, 55, 55)
            };
            DockPanel.SetDock(showBar, Dock.Top);

            var showStack = new StackPanel { Orientation = Orientation.Horizontal };
            showStack.Children.Add(new TextBlock {
                Text = "Show:", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = SUB, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });

            _cb3D = new CheckBox {
                Content = "3D Elements", IsChecked = true,
                FontSize = 11, Foreground = TEXT,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 18, 0)
            };
            _cb2D = new CheckBox {
                Content = "2D Elements", IsChecked = true,
                FontSize = 11, Foreground = TEXT,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 0)
            };

            // Counts cover all pairs and are fixed at construction; filters do not change them.
            int count3D = pairs.Count(p => p.Is3D);
            int count2D = pairs.Count(p => !p.Is3D);
            _cb3D.Content = $"3D Elements  ({count3D})";
            _cb2D.Content = $"2D Elements  ({count2D})";

            // Both Checked and Unchecked are wired so that toggling in either direction
            // re-filters.
            _cb3D.Checked += (s, e) => ApplyFilter();
            _cb3D.Unchecked += (s, e) => ApplyFilter();
            _cb2D.Checked += (s, e) => ApplyFilter();
            _cb2D.Unchecked += (s, e) => ApplyFilter();

            showStack.Children.Add(_cb3D);
            showStack.Children.Add(_cb2D);
            showBar.Child = showStack;
            root.Children.Add(showBar);

            // ── Column headers ────────────────────────────────────────────────

            var headerRow = new Grid { Background = Util.Rgb(22, 22, 22) };
            // Same layout as each data row (a 36-pixel column plus two equal star columns), so the
            // headers line up with the cells below.
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            DockPanel.SetDock(headerRow, Dock.Top);

            var colDel = ColHead("✔");
            var colKeep = ColHead("KEEP (connected)");
            var colRedundant = ColHead("REMOVE (not connected)");
            Grid.SetColumn(colDel, 0);
            Grid.SetColumn(colKeep, 1);
            Grid.SetColumn(colRedundant, 2);
            headerRow.Children.Add(colDel);
            headerRow.Children.Add(colKeep);
            headerRow.Children.Add(colRedundant);
            root.Children.Add(headerRow);

            // ── Scrollable rows ───────────────────────────────────────────────

            var scroll = new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };

            _rowsPanel = new StackPanel();
            // Each pair yields a row grid followed by a one-pixel separator, so the panel holds
            // two children per pair.
            for (int i = 0; i < pairs.Count; i++)
            {
                var pair = pairs[i];
                // Copied into a loop-local so each handler closure captures its own index rather
                // than the single shared for-loop variable.
                int rowIndex = i;
                var row = new Grid {
                    Background = i % 2 == 0 ? ROW_A : ROW_B
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Starts checked, so every pair is selected for removal by default. IsChecked is
                // set in the initializer before the handlers below are attached, so no Checked
                // event fires during construction.
                var cb = new CheckBox {
                    IsChecked = true,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };

                // Re-checking restores the stripe based on the row's input index, and unchecking
                // tints the row red; both refresh the status text.
                cb.Checked += (s, e) => {
                    row.Background = rowIndex % 2 == 0 ? ROW_A : ROW_B;
                    UpdateStatus();
                };
                cb.Unchecked += (s, e) => {
                    row.Background = Util.Rgb(55, 38, 38);
                    UpdateStatus();
                };

                // Maps each pair to its checkbox; SelectedForDelete, UpdateStatus and the select
                // buttons find a row's state through this dictionary.
                _checkBoxes[pair] = cb;

                // Keep and remove names go in columns 1 and 2, with a green tick and a red cross
                // respectively.
                var cellKeep = Cell(pair.KeeperName, GREEN, "✔");
                var cellRed = Cell(pair.RedundantName, RED, "✖");

                Grid.SetColumn(cb, 0);
                Grid.SetColumn(cellKeep, 1);
                Grid.SetColumn(cellRed, 2);
                row.Children.Add(cb);
                row.Children.Add(cellKeep);
                row.Children.Add(cellRed);

                _rowsPanel.Children.Add(row);
                _rowEntries.Add((pair, row, i));

                _rowsPanel.Children.Add(new Border {
                    Height = 1,
                    Background = Util.Rgb(50, 50, 50)
                });
            }

            // Every row is visible at this point, so the label reads, for example, 12 of 12
            // selected for deletion.
            UpdateStatus();
            scroll.Content = _rowsPanel;
            root.Children.Add(scroll);

            Content = Util.WrapWithLogo(root, true);
        }

        /// <summary>
        /// Counts checked pairs whose row is visible, the same set SelectedForDelete returns; the
        /// nested Any makes this quadratic in the pair count. Example: 10 pairs with 4 shown and 3
        /// of those checked gives "3 selected | 4 of 10 shown"; with none hidden and 7 checked it
        /// reads "7 of 10 selected for deletion."
        /// </summary>
        void UpdateStatus()
        {
            int selected = _checkBoxes.Keys.Count(p => _checkBoxes[p].IsChecked == true
                && _rowEntries.Any(r => r.Pair == p && r.Row.Visibility == Visibility.Visible));
            int total    = _pairs.Count;
            int shown    = _rowEntries.Count(r => r.Row.Visibility == Visibility.Visible);

            _statusLabel.Text = shown < total
                ? $"{selected} selected  |  {shown} of {total} shown"
                : $"{selected} of {total} selected for deletion.";
            // Red while anything is selected for removal, grey when the selection is empty.
            _statusLabel.Foreground = selected > 0 ? RED : SUB;
        }

        /// <summary>
        /// Recomputes visibility for every row from the current filter controls, then restripes and
        /// refreshes the status. Checkbox states are never touched, so a hidden row keeps its tick
        /// and shows it again when the filter is cleared.
        /// </summary>
        void ApplyFilter()
        {
            // Index 0 is the sentinel, so null here means this field is not filtered.
            string fCat   = _cbFilterCat.SelectedIndex   > 0 ? _cbFilterCat.SelectedItem   as string : null;
            string fType  = _cbFilterType.SelectedIndex  > 0 ? _cbFilterType.SelectedItem  as string : null;
            string fLevel = _cbFilterLevel.SelectedIndex > 0 ? _cbFilterLevel.SelectedItem as string : null;
            string fView  = _cbFilterView.SelectedIndex  > 0 ? _cbFilterView.SelectedItem  as string : null;
            // The null-conditional reads give false instead of throwing if this runs before the
            // Show checkboxes exist.
            bool show3D   = _cb3D?.IsChecked == true;
            bool show2D   = _cb2D?.IsChecked == true;

            foreach (var entry in _rowEntries)
            {
                // A row must pass the 2D/3D toggle and every active field filter, using exact
                // string equality. Example: with 3D unchecked and a level chosen, only 2D pairs on
                // that level stay visible.
                bool visible =
                    (entry.Pair.Is3D ? show3D : show2D)
                    && (fCat   == null || entry.Pair.CategoryName == fCat)
                    && (fType  == null || entry.Pair.ElementType  == fType)
                    && (fLevel == null || entry.Pair.LevelName    == fLevel)
                    && (fView  == null || entry.Pair.ViewName     == fView);

                entry.Row.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }

            // Re-apply alternating colours on visible rows only
            int visIdx = 0;
            // Stripes are reassigned by position among visible rows so they keep alternating after
            // rows are hidden; unchecked rows keep the red tint instead.
            foreach (var entry in _rowEntries)
            {
                if (entry.Row.Visibility != Visibility.Visible) continue;
                entry.Row.Background = _checkBoxes[entry.Pair].IsChecked == true
                    ? (visIdx % 2 == 0 ? ROW_A : ROW_B)
                    : Util.Rgb(55, 38, 38);
                visIdx++;
            }
            UpdateStatus();
        }

        /// <summary>
        /// Creates a styled combo and adds the items in the given order; callers pass the sentinel
        /// first.
        /// </summary>
        static ComboBox FilterCombo(IEnumerable<string> items)
        {
            var cb = new ComboBox
            {
                Margin = new Thickness(4, 0, 4, 0),
                Height = 26, FontSize = 11,
                Background = Util.Rgb(45, 45, 48),
                Foreground = Util.Rgb(210, 210, 210),
                BorderBrush = Util.Rgb(70, 70, 75),
                BorderThickness = new Thickness(1),
                SelectedIndex = 0,
                ItemContainerStyle = Util.DarkComboItemStyle(Util.Rgb(45, 45, 48), Util.Rgb(210, 210, 210))
            };
            foreach (var item in items) cb.Items.Add(item);
            return cb;
        }

        // ── Event handlers ────────────────────────────────────────────────────

        void OnShowMe(object sender, RoutedEventArgs e)
        {
            // Works on the visible, checked set. When that set is empty, only the label changes
            // and no event is raised.
            var selected = SelectedForDelete;
            if (selected.Count == 0)
            {
                _statusLabel.Text = "Nothing selected to show.";
                _statusLabel.Foreground = SUB;
                return;
            }

            // The pending list is set before Raise so it is in place when Revit later calls the
            // handler in its API context.
            _showMeHandler.SetPending(selected);
            _showMeEvent.Raise();

            // Optimistic summary — the handler does the real select/isolate.
            int n3d = selected.Count(p => p.Is3D);
            int n2d = selected.Count(p => !p.Is3D);
            var lines = new List<string>();
            if (n3d > 0) lines.Add($"{n3d} 3D → isolated in \"DRABEBEX Overkill\"");
            if (n2d > 0)
            {
                // One tab per distinct view — name them all (or the single
                // active view if every 2D pair has no view tag).
                var viewNames = selected
                    .Where(p => !p.Is3D)
                    .SelectMany(p => p.ContainingViews.Count > 0
                        ? p.ContainingViews.Select(v => v.Name)
                        : (p.ViewName != "(none)" ? new[] { p.ViewName } : Array.Empty<string>()))
                    .Distinct()
                    .ToList();
                // View names come from each 2D pair's ContainingViews, or else from ViewName
                // unless it is "(none)", deduplicated in selection order. Example: views A and B
                // give "2 tabs opened, selected in A"; no names gives "active view".
                if (viewNames.Count <= 1)
                    lines.Add($"{n2d} 2D → {(viewNames.Count == 1 ? viewNames[0] : "active view")}");
                else
                    lines.Add($"{n2d} 2D → {viewNames.Count} tabs opened, selected in \"{viewNames[0]}\"");
            }

            // A part is added only when its count is non-zero, so a purely 3D or purely 2D
            // selection shows a single segment.
            _statusLabel.Text = string.Join("   |   ", lines);
            _statusLabel.Foreground = ACCENT;
        }

        /// <summary>
        /// Hands the visible, checked pairs to the caller's delete handler, raises its event and
        /// closes the window. UserChoice is not changed here, so the deletion request travels only
        /// through the handler.
        /// </summary>
        void OnDeleteSelected(object sender, RoutedEventArgs e)
        {
            var toDelete = SelectedForDelete;
            if (toDelete.Count == 0)
            {
                _statusLabel.Text = "Nothing selected for deletion.";
                _statusLabel.Foreground = SUB;
                return;
            }
            // Set before Raise so the handler holds the list when Revit runs it after the window
            // has closed.
            _handler.SetPendingDeletes(toDelete);
            _extEvent.Raise();
            _statusLabel.Text = $"Deleting {toDelete.Count} element(s)…";
            _statusLabel.Foreground = ACCENT;
            Close();   // ExternalEvent still runs after main window closes
        }

        // ── UI helpers ────────────────────────────────────────────────────────

        static Border ColHead(string text) => new Border {
            Background = Util.Rgb(22, 22, 22),
            Padding = new Thickness(12, 7, 12, 7),
            Child = new TextBlock {
                Text = text, FontSize = 10, FontWeight = FontWeights.Bold,
                Foreground = Util.Rgb(160, 160, 160)
            }
        };

        /// <summary>
        /// Builds a table cell: a coloured icon glyph followed by the element name in a horizontal
        /// stack.
        /// </summary>
        static Border Cell(string text, SolidColorBrush iconColor, string icon)
        {
            var b = new Border { Padding = new Thickness(10, 7, 10, 7) };
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(new TextBlock {
                Text = icon + " ", FontSize = 11, Foreground = iconColor,
                VerticalAlignment = VerticalAlignment.Center
            });
            stack.Children.Add(new TextBlock {
                Text = text, FontSize = 11, Foreground = Util.Rgb(200, 200, 200),
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
            });
            b.Child = stack;
            return b;
        }

        /// <summary>
        /// Shared button factory. The 6-pixel left margin spaces buttons in the action bar, and
        /// callers override Margin where needed, as the clear-filter button does.
        /// </summary>
        static Button MakeBtn(string label, SolidColorBrush bg, Brush fg, int width)
        {
            var btn = new Button();
            btn.Content = label;
            btn.Width = width;
            btn.Height = 32;
            btn.Margin = new Thickness(6, 0, 0, 0);
            btn.Background = bg;
            btn.Foreground = fg;
            btn.FontSize = 11;
            btn.BorderThickness = new Thickness(0);
            btn.Cursor = System.Windows.Input.Cursors.Hand;
            return btn;
        }
    }
}
