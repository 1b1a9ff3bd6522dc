/*
 * Shows a dark-themed WPF window that lists elements with their category and host. The user can
 * filter the list by category and by text, check rows, and select and zoom to elements in the
 * Revit document. The constructor builds the chrome, then BuildRows creates one grid per row and
 * records it in _rowEntries and _checkBoxes, which ApplyFilter, UpdateStatus and the button
 * handlers read. A row grid's Visibility is the filter state: select-all, show-checked and the
 * counts look only at visible rows. After EnableLiveUpdate, relevant model changes raise an
 * ExternalEvent whose handler calls LiveRefresh, which recollects and rebuilds the rows while
 * keeping checks, category filter and scroll position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WpfControls = System.Windows.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Grid = System.Windows.Controls.Grid;

#pragma warning disable CA1416

namespace DRABEBEX
{
    public class ElementHostsDialog : Window
    {
        /// <summary>
        /// Shared palette brushes, created once for every instance of the window.
        /// </summary>
        private static readonly SolidColorBrush BG      = Util.Rgb(28, 28, 28);
        private static readonly SolidColorBrush PANEL   = Util.Rgb(40, 40, 40);
        private static readonly SolidColorBrush ROW_A   = Util.Rgb(35, 35, 35);
        private static readonly SolidColorBrush ROW_B   = Util.Rgb(42, 42, 42);
        private static readonly SolidColorBrush TEXT    = Util.Rgb(220, 220, 220);
        private static readonly SolidColorBrush SUB     = Util.Rgb(140, 140, 140);
        private static readonly SolidColorBrush ACCENT  = Util.Rgb(0, 120, 215);
        private static readonly SolidColorBrush GOLD    = Util.Rgb(212, 175, 55);
        private static readonly SolidColorBrush RED     = Util.Rgb(200,  90,  90);

        /// <summary>
        /// Holds the caller's list itself, not a copy; LiveRefresh clears and refills it in place,
        /// so whoever passed the list sees the new rows too.
        /// </summary>
        private readonly List<ElementHostRow> _allRows;
        private readonly UIDocument           _uiDoc;

        /// <summary>
        /// Assigned in the constructor before BuildRows or ApplyFilter can run, which is why later
        /// code dereferences them with the null-forgiving operator.
        /// </summary>
        private WpfControls.ComboBox?  _cbFilterCat;
        private WpfControls.TextBox?   _tbSearch;
        private WpfControls.StackPanel? _rowsPanel;
        private WpfControls.TextBlock? _statusLabel;

        /// <summary>
        /// Rows are shown in the order given, striped by index; wholeProject only changes the
        /// header title here.
        /// </summary>
        public ElementHostsDialog(List<ElementHostRow> rows, UIDocument uiDoc, bool wholeProject)
        {
            _allRows = rows;
            _uiDoc   = uiDoc;

            Title                 = "DRABEBEX – Element Hosts";
            Width                 = 760;
            Height                = 560;
            MinHeight             = 360;
            MinWidth              = 480;
            ResizeMode            = ResizeMode.CanResizeWithGrip;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background            = BG;

            // Dark-themed combo/scrollbar styles — apply to this window so the
            // "All Categories" drop-down matches the rest of DRABEBEX.
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            // Docking order matters: header, filter bar and column header dock to the top, the
            // status bar to the bottom, and the scroller is added last so it fills the remaining
            // space.
            var root = new DockPanel();

            // ── Header ────────────────────────────────────────────────────────
            var header = new Border { Background = PANEL, Padding = new Thickness(18, 12, 18, 12) };
            DockPanel.SetDock(header, Dock.Top);
            var hdrGrid = new DockPanel();
            hdrGrid.Children.Add(new TextBlock
            {
                Text = "Element Hosts — " + (wholeProject ? "Whole Project" : "Active View"),
                FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = TEXT, VerticalAlignment = VerticalAlignment.Center
            });
            // The badge shows the row count; its inner TextBlock is kept in _badgeText so
            // LiveRefresh can update the number.
            var badge = new Border
            {
                Background = ACCENT, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = rows.Count.ToString(), FontSize = 12,
                    FontWeight = FontWeights.Bold, Foreground = Brushes.White
                }
            };
            hdrGrid.Children.Add(badge);
            header.Child = hdrGrid;
            root.Children.Add(header);

            // ── Filter bar ────────────────────────────────────────────────────
            var filterBar = new Border
            {
                Background      = Util.Rgb(33, 33, 38),
                Padding         = new Thickness(10, 7, 10, 7),
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush     = Util.Rgb(55, 55, 55)
            };
            DockPanel.SetDock(filterBar, Dock.Top);
            var filterRow = new Grid();
            filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Label takes its natural width, the category combo one share and the search box 1.4
            // shares of the rest.
            filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });

            var lblFilter = new TextBlock
            {
                Text = "🔍  Filter:", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = SUB, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(lblFilter, 0);
            filterRow.Children.Add(lblFilter);

            // The sentinel entry comes first, then the distinct category names sorted; ApplyFilter
            // and LiveRefresh compare against this exact sentinel string, so all three spellings
            // must stay identical.
            var catVals = new List<string> { "— All Categories —" }
                .Concat(rows.Select(r => r.CategoryName).Distinct().OrderBy(x => x))
                .ToList();
            _cbFilterCat = new WpfControls.ComboBox
            {
                ItemsSource = catVals, SelectedIndex = 0,
                Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(6, 3, 6, 3),
                FontSize = 11, VerticalAlignment = VerticalAlignment.Center
            };
            // SelectedIndex is set in the initializer before this handler is attached, so no
            // filtering runs before _tbSearch and the rows exist.
            _cbFilterCat.SelectionChanged += (_, _) => ApplyFilter();
            Grid.SetColumn(_cbFilterCat, 1);
            filterRow.Children.Add(_cbFilterCat);

            _tbSearch = new WpfControls.TextBox
            {
                FontSize = 11, Padding = new Thickness(6, 4, 6, 4),
                Background = Util.Rgb(45, 45, 45), Foreground = TEXT,
                BorderBrush = Util.Rgb(60, 60, 60), VerticalAlignment = VerticalAlignment.Center,
                Tag = "Search element or host name…"
            };
            // Every keystroke re-runs the filter over all rows.
            _tbSearch.TextChanged += (_, _) => ApplyFilter();
            Grid.SetColumn(_tbSearch, 2);
            filterRow.Children.Add(_tbSearch);

            filterBar.Child = filterRow;
            root.Children.Add(filterBar);

            // ── Column header ─────────────────────────────────────────────────
            var colHeader = new Border
            {
                Background = Util.Rgb(33, 33, 33),
                Padding    = new Thickness(14, 8, 14, 8)
            };
            DockPanel.SetDock(colHeader, Dock.Top);
            var colGrid = new Grid();
            // These widths (32, 2*, 1.3*, 2*, Auto) mirror the per-row grids built in BuildRows,
            // so headers line up with the cells beneath them.
            colGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            colGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2,   GridUnitType.Star) });
            colGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            colGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2,   GridUnitType.Star) });
            colGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            AddColHeader(colGrid, "✔",        0, 24);
            AddColHeader(colGrid, "ELEMENT",  1);
            AddColHeader(colGrid, "CATEGORY", 2);
            AddColHeader(colGrid, "HOST",     3);
            // The empty last header is given a fixed width so the Auto column reserves space for
            // the per-row Show buttons.
            AddColHeader(colGrid, "",         4, 60);
            colHeader.Child = colGrid;
            root.Children.Add(colHeader);

            // ── Bottom status bar ─────────────────────────────────────────────
            var botDock = new StackPanel { Orientation = WpfControls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            _statusLabel = new TextBlock
            {
                FontSize = 11, Foreground = SUB,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0)
            };
            var btnSel = MakeBtn("☑  Select All",   Util.Rgb(55, 55, 55), SUB, 110);
            var btnDD  = MakeBtn("☐  Deselect All", Util.Rgb(55, 55, 55), SUB, 120);
            var btnClo = MakeBtn("Close",            Util.Rgb(55, 55, 55), SUB,  80);
            var btnShw = MakeBtn("👁  Show Me",      ACCENT,          Brushes.White, 120);

            // Checks only rows the current filter leaves visible; hidden rows keep their state.
            // Each change fires the checkbox's Checked handler, and the final UpdateStatus covers
            // the case where nothing changed.
            btnSel.Click += (_, _) =>
            {
                foreach (var (row, grid) in _rowEntries)
                    if (grid.Visibility == Visibility.Visible)
                        _checkBoxes[row].IsChecked = true;
                UpdateStatus();
            };
            // Mirror of Select All: clears only visible rows and leaves hidden ones untouched.
            btnDD.Click += (_, _) =>
            {
                foreach (var (row, grid) in _rowEntries)
                    if (grid.Visibility == Visibility.Visible)
                        _checkBoxes[row].IsChecked = false;
                UpdateStatus();
            };
            btnClo.Click += (_, _) => Close();
            btnShw.Click += (_, _) => ShowChecked();

            botDock.Children.Add(_statusLabel);
            botDock.Children.Add(btnSel);
            botDock.Children.Add(btnDD);
            botDock.Children.Add(btnClo);
            botDock.Children.Add(btnShw);
            var botBorder = new Border { Background = PANEL, Padding = new Thickness(14, 10, 14, 10), Child = botDock };
            // Docked to the bottom and added before the scroller, so the scroller gets only the
            // space left between the top bars and this bar.
            DockPanel.SetDock(botBorder, Dock.Bottom);
            root.Children.Add(botBorder);

            // ── Scroll area ───────────────────────────────────────────────────
            _rowsPanel = new StackPanel();
            var scroller = new ScrollViewer
            {
                Content = _rowsPanel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            root.Children.Add(scroller);

            // Both are kept so LiveRefresh can update the count and restore the scroll offset
            // after rebuilding.
            _badgeText = badge.Child as TextBlock;
            _scroller  = scroller;

            // The rows are built only after _rowsPanel exists. UpdateStatus runs without a count,
            // which gives the full total, matching the state where every row starts visible.
            Content = Util.WrapWithLogo(root, showCloudButton: true);
            BuildRows(rows);
            UpdateStatus();
        }

        /// <summary>
        /// A width of -1 (the default) or any other non-positive value leaves the header text at
        /// its automatic width.
        /// </summary>
        private void AddColHeader(Grid grid, string text, int col, double width = -1)
        {
            var tb = new TextBlock
            {
                Text = text, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = SUB
            };
            if (width > 0) tb.Width = width;
            Grid.SetColumn(tb, col);
            grid.Children.Add(tb);
        }

        /// <summary>
        /// Builds a flat, borderless command button of fixed width and height 28.
        /// </summary>
        private WpfControls.Button MakeBtn(string text,
                                           SolidColorBrush bg, SolidColorBrush fg,
                                           double width)
        {
            // The left margin spaces the status-bar buttons apart; BuildRows overrides it for the
            // per-row Show button.
            return new WpfControls.Button
            {
                Content         = text,
                Width           = width,
                Height          = 28,
                Margin          = new Thickness(6, 0, 0, 0),
                Background      = bg,
                Foreground      = fg,
                FontSize        = 11,
                BorderThickness = new Thickness(0),
                Cursor          = System.Windows.Input.Cursors.Hand
            };
        }

        // ── Live update (ExternalEvent + DocumentChanged) ────────────────────────
        //
        // The DocumentChanged handler only decides *whether* to refresh; the actual
        // rebuild is queued through our own ExternalEvent, which Revit fires at the
        // next safe point.

        private ExternalEvent               _liveEvent;
        /// <summary>
        /// Kept so the DocumentChanged subscription can be removed when the window closes.
        /// </summary>
        private Autodesk.Revit.ApplicationServices.Application _liveApp;
        private Document                    _liveDoc;
        private ElementId                   _liveViewId;
        private bool                        _liveWhole;
        /// <summary>
        /// Set when a refresh has been queued and cleared when LiveRefresh starts, so a burst of
        /// DocumentChanged events collapses into one rebuild.
        /// </summary>
        private bool                        _livePending;
        private WpfControls.TextBlock       _badgeText;
        private WpfControls.ScrollViewer    _scroller;
        /// <summary>
        /// Filled by BuildRows in the same order as its rows argument; each entry pairs a row with
        /// the grid whose Visibility carries the filter state.
        /// </summary>
        private readonly List<(ElementHostRow Row, WpfControls.Grid Grid)> _rowEntries = new();
        /// <summary>
        /// Maps each row object in _rowEntries to its checkbox; cleared and refilled together with
        /// _rowEntries.
        /// </summary>
        private readonly Dictionary<ElementHostRow, WpfControls.CheckBox> _checkBoxes  = new();
        /// <summary>
        /// Ids of every listed element and every valid host, used to decide whether a modification
        /// or deletion matters.
        /// </summary>
        private readonly HashSet<ElementId> _watch = new();

        /// <summary>
        /// Wires the window to refresh itself whenever the model changes while it is open,
        /// and starts the one-shot event the handler uses to rebuild safely.
        /// </summary>
        public void EnableLiveUpdate(UIApplication uiApp, Document doc,
                                     ElementId viewId, bool wholeProject)
        {
            _liveApp    = uiApp.Application;
            _liveDoc    = doc;
            _liveViewId = viewId;
            _liveWhole  = wholeProject;

            // The watch set is built before the DocumentChanged handler is attached, so the first
            // change is already matched against the current rows.
            RebuildWatch(_allRows);

            _liveEvent   = ExternalEvent.Create(new ElementHostsLiveHandler(this));

            _liveApp.DocumentChanged += OnLiveDocChanged;
            // On close, the handler is detached and the event disposed with errors ignored;
            // nulling _liveEvent also makes any late OnLiveDocChanged call return at once.
            Closed += (_, _) =>
            {
                try { _liveApp.DocumentChanged -= OnLiveDocChanged; } catch { }
                try { _liveEvent?.Dispose(); } catch { }
                _liveEvent = null;
            };
        }

        /// <summary>Elements we react to: every listed element and every host.</summary>
        private void RebuildWatch(List<ElementHostRow> rows)
        {
            // Rebuilt from scratch. Rows whose HostId is null or InvalidElementId contribute only
            // their own id.
            _watch.Clear();
            foreach (var r in rows)
            {
                if (r.Id != null)                       _watch.Add(r.Id);
                if (r.HostId != null && r.HostId != ElementId.InvalidElementId)
                    _watch.Add(r.HostId);
            }
        }

        /// <summary>
        /// Runs inside Revit's change notification and only decides whether to queue a refresh.
        /// Modified and deleted ids are checked against _watch first; added elements need a
        /// GetElement lookup, so they are tested last.
        /// </summary>
        private void OnLiveDocChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                // While a refresh is pending, further changes are ignored; the queued LiveRefresh
                // recollects everything anyway.
                if (_liveEvent == null || _livePending) return;

                var doc = e.GetDocument();
                if (doc == null || _liveDoc == null) return;
                // Match the open doc — by identity, or by title+path if Revit hands back a
                // different wrapper for the same model.
                if (!ReferenceEquals(doc, _liveDoc) &&
                    (doc.Title != _liveDoc.Title || doc.PathName != _liveDoc.PathName)) return;

                bool relevant = false;

                foreach (var id in e.GetModifiedElementIds())
                    if (_watch.Contains(id)) { relevant = true; break; }

                if (!relevant)
                    foreach (var id in e.GetDeletedElementIds())
                        if (_watch.Contains(id)) { relevant = true; break; }

                // Added ids cannot be in _watch yet, so any new element for which CanHaveHost
                // returns true counts as relevant, whatever view it is in.
                if (!relevant)
                    foreach (var id in e.GetAddedElementIds())
                    {
                        var el = doc.GetElement(id);
                        if (el != null && ShowElementHostsCommand.CanHaveHost(el))
                        { relevant = true; break; }
                    }

                if (relevant)
                {
                    _livePending = true;
                    _liveEvent.Raise();
                }
            }
            catch { /* never throw out of a Revit-invoked event */ }
        }

        /// <summary>Runs inside Revit, at a safe point. Rebuild the table from the model.</summary>
        internal void LiveRefresh()
        {
            // Cleared before anything else, so even an early return lets a later change queue
            // another refresh.
            _livePending = false;
            try
            {
                // IsLoaded is false once the window has closed, and IsValidObject guards against a
                // closed document.
                if (!IsLoaded || _liveDoc == null || !_liveDoc.IsValidObject) return;

                View? view = null;
                // In active-view mode a view that no longer resolves stops the refresh without
                // changing the table.
                if (!_liveWhole)
                {
                    view = _liveDoc.GetElement(_liveViewId) as View;
                    if (view == null) return;
                }

                var newRows = ShowElementHostsCommand.CollectRows(_liveDoc, view, _liveWhole);

                // Quietly skip if nothing visible changed (saves scroll resets on irrelevant edits).
                bool same = newRows.Count == _allRows.Count;
                for (int i = 0; same && i < newRows.Count; i++)
                    same = newRows[i].Id.Equals(_allRows[i].Id)
                        && newRows[i].HostName    == _allRows[i].HostName
                        && newRows[i].ElementName == _allRows[i].ElementName
                        && newRows[i].HasHost     == _allRows[i].HasHost;
                if (same) { RebuildWatch(newRows); return; }

                // Snapshot state before we discard the grid widgets.
                var checkedIds = new HashSet<ElementId>(
                    _rowEntries.Where(en => _checkBoxes[en.Row].IsChecked == true).Select(en => en.Row.Id));
                var filterCat  = _cbFilterCat?.SelectedItem as string;
                double scrollAt = _scroller?.VerticalOffset ?? 0;

                // Replaced in place, so the list object the constructor received now holds the new
                // rows.
                _allRows.Clear();
                _allRows.AddRange(newRows);
                RebuildWatch(newRows);

                // Category dropdown must reflect the new rows (a host may have been added/removed).
                var catVals = new List<string> { "— All Categories —" }
                    .Concat(newRows.Select(r => r.CategoryName).Distinct().OrderBy(x => x))
                    .ToList();
                // Keeps the previous category if it still exists. Example: "Doors" was selected
                // and the last door was deleted, so the selection falls back to the sentinel.
                _cbFilterCat!.ItemsSource  = catVals;
                _cbFilterCat.SelectedItem  = (filterCat != null && catVals.Contains(filterCat))
                    ? filterCat : catVals[0];

                if (_badgeText != null) _badgeText.Text = newRows.Count.ToString();

                // BuildRows recreates every checkbox unchecked and every row visible, so checks
                // and filter are re-applied afterwards.
                BuildRows(newRows);

                // Restore checkboxes for surviving rows.
                foreach (var (row, _) in _rowEntries)
                    if (checkedIds.Contains(row.Id)) _checkBoxes[row].IsChecked = true;

                // Re-hides rows using the restored category and the search text still in the box,
                // and leaves the status showing the filtered count.
                ApplyFilter();

                // The scroll restore is queued at Loaded priority so it runs after the layout pass
                // for the new rows.
                if (_scroller != null)
                    Dispatcher.BeginInvoke(
                        new Action(() => _scroller.ScrollToVerticalOffset(scrollAt)),
                        System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch { /* swallow — a failed repaint must never break Revit */ }
        }

        /// <summary>
        /// Clears the panel and both lookup maps before adding one grid per row, so stale entries
        /// never outlive a rebuild.
        /// </summary>
        private void BuildRows(List<ElementHostRow> rows)
        {
            _rowsPanel!.Children.Clear();
            _rowEntries.Clear();
            _checkBoxes.Clear();

            for (int i = 0; i < rows.Count; i++)
            {
                var row     = rows[i];
                // Even indexes get ROW_A and odd ones ROW_B; row 3, for example, is ROW_B.
                var bgBrush = i % 2 == 0 ? ROW_A : ROW_B;

                var rowPanel = new Grid
                {
                    Background = bgBrush,
                    Cursor     = System.Windows.Input.Cursors.Hand
                };
                rowPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
                rowPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2,   GridUnitType.Star) });
                rowPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
                rowPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2,   GridUnitType.Star) });
                rowPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var chk = new WpfControls.CheckBox
                {
                    IsChecked = false,
                    VerticalAlignment   = VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                // A C# for-loop variable is shared across iterations, so each closure needs its
                // own copy of the index for the striping to use the right parity.
                int rowIdx = i;
                chk.Checked   += (_, _) => { rowPanel.Background = rowIdx % 2 == 0 ? ROW_A : ROW_B; UpdateStatus(); };
                chk.Unchecked += (_, _) => { rowPanel.Background = Util.Rgb(32, 32, 34); UpdateStatus(); };
                _checkBoxes[row] = chk;
                Grid.SetColumn(chk, 0);

                var nameLbl = new TextBlock
                {
                    Text = row.ElementName, FontSize = 11, Foreground = TEXT,
                    Margin = new Thickness(8, 9, 6, 9), TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(nameLbl, 1);

                var catLbl = new TextBlock
                {
                    Text = row.CategoryName, FontSize = 11, Foreground = SUB,
                    Margin = new Thickness(0, 9, 6, 9), TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(catLbl, 2);

                bool hasHost = row.HasHost;
                // Host text is gold and normal weight when HasHost is true, red and semi-bold
                // otherwise.
                var hostLbl = new TextBlock
                {
                    Text = row.HostName, FontSize = 11,
                    Foreground = hasHost ? GOLD : RED,
                    FontWeight = hasHost ? FontWeights.Normal : FontWeights.SemiBold,
                    Margin = new Thickness(0, 9, 6, 9),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(hostLbl, 3);

                var btnShow = MakeBtn("👁  Show", ACCENT, Brushes.White, 64);
                btnShow.Margin = new Thickness(0, 5, 10, 5);
                // The id is copied per iteration so each Show button targets its own element.
                var idCapture = row.Id;
                btnShow.Click += (_, _) => ShowElement(idCapture);
                Grid.SetColumn(btnShow, 4);

                rowPanel.Children.Add(chk);
                rowPanel.Children.Add(nameLbl);
                rowPanel.Children.Add(catLbl);
                rowPanel.Children.Add(hostLbl);
                rowPanel.Children.Add(btnShow);

                _rowsPanel!.Children.Add(rowPanel);
                _rowEntries.Add((row, rowPanel));
            }
        }

        /// <summary>
        /// Replaces the current selection with this one element, then asks Revit to bring it into
        /// view. Exceptions are swallowed, so an id that no longer resolves does nothing.
        /// </summary>
        private void ShowElement(ElementId id)
        {
            try
            {
                _uiDoc.Selection.SetElementIds(new List<ElementId> { id });
                _uiDoc.ShowElements(id);
            }
            catch { }
        }

        /// <summary>
        /// Only rows that are both visible and checked are used, so checked rows hidden by the
        /// filter are left out.
        /// </summary>
        private void ShowChecked()
        {
            var ids = _rowEntries
                .Where(e => e.Grid.Visibility == Visibility.Visible && _checkBoxes[e.Row].IsChecked == true)
                .Select(e => e.Row.Id)
                .ToList();

            if (ids.Count == 0)
            {
                // This message stays until the next UpdateStatus call overwrites the status text.
                _statusLabel!.Text = "Nothing checked to show.";
                _statusLabel.Foreground = SUB;
                return;
            }

            try
            {
                // Selection is set first and ShowElements then zooms to the whole set; the success
                // message likewise stays until the next status update.
                _uiDoc.Selection.SetElementIds(ids);
                _uiDoc.ShowElements(ids);
                _statusLabel!.Text = $"{ids.Count} element(s) selected and shown.";
                _statusLabel.Foreground = ACCENT;
            }
            catch { }
        }

        /// <summary>
        /// A row is shown only when it passes both tests: an exact category match (or no category
        /// chosen), and the trimmed search text found case-insensitively in the element name or the
        /// host name. Example: searching "wall" matches an element named "Basic Wall" or a host
        /// named "WALL-01".
        /// </summary>
        private void ApplyFilter()
        {
            string search    = (_tbSearch!.Text ?? "").Trim();
            bool   noSearch  = string.IsNullOrEmpty(search);
            string? selCat   = _cbFilterCat!.SelectedItem as string;
            // SelectedItem is null when nothing is selected, which is treated like the sentinel.
            bool   noCat     = selCat == null || selCat == "— All Categories —";

            int visible = 0;
            foreach (var (row, g) in _rowEntries)
            {
                bool show = (noCat || row.CategoryName == selCat)
                         && (noSearch
                             || row.ElementName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                             || row.HostName.IndexOf(search,    StringComparison.OrdinalIgnoreCase) >= 0);
                g.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                if (show) visible++;
            }
            // Passes the visible count so the status shows "Showing n of total" for the filtered
            // list.
            UpdateStatus(visible);
        }

        /// <summary>
        /// Without an argument, the shown total falls back to the full row count. Hosted and
        /// checked counts include only visible rows. Example: 10 rows, 4 visible, 3 of them hosted,
        /// 1 checked gives "1 checked • Showing 4 of 10 • 3 with host".
        /// </summary>
        private void UpdateStatus(int? visibleCount = null)
        {
            int total   = visibleCount ?? _allRows.Count;
            int hosted  = _rowEntries.Count(e => e.Grid.Visibility == Visibility.Visible && e.Row.HasHost);
            int checked_ = _rowEntries.Count(e => e.Grid.Visibility == Visibility.Visible
                                               && _checkBoxes[e.Row].IsChecked == true);
            _statusLabel!.Text = $"{checked_} checked  •  Showing {total} of {_allRows.Count}  •  {hosted} with host";
        }
    }
}
