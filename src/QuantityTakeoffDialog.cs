/*
 * Shows a Revit quantity takeoff as a resizable WPF window, with one row per group (level, family,
 * type, any extra columns and a count), a live text filter, a per-row button that selects and
 * shows that group's elements, tab-separated copy, xlsx export and, when a category id is given,
 * schedule creation. The constructor builds the whole layout in code, then BuildRows fills the
 * list and records each row with its Grid in _entries. ApplyFilter only toggles the Visibility of
 * those grids and refreshes the status line. Copy and export read _entries and skip hidden grids,
 * so their output always follows the current filter. Schedule creation is handed to Revit through
 * an ExternalEvent, whose handler runs when Revit raises it.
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

using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;

namespace DRABEBEX
{
    /// <summary>
    /// Dark-themed takeoff window; it holds the row data, the Revit document and the optional
    /// schedule event for its whole lifetime.
    /// </summary>
    public class QuantityTakeoffDialog : Window
    {
        /// <summary>
        /// Shared brush palette: backgrounds, alternating row shades, primary and secondary text,
        /// the accent used for level names and buttons, and the teal used for counts and the total
        /// badge.
        /// </summary>
        private static readonly SolidColorBrush BG      = Util.Rgb(28,  28,  28);
        private static readonly SolidColorBrush PANEL   = Util.Rgb(40,  40,  40);
        private static readonly SolidColorBrush ROW_A   = Util.Rgb(35,  35,  35);
        private static readonly SolidColorBrush ROW_B   = Util.Rgb(42,  42,  42);
        private static readonly SolidColorBrush TEXT    = Util.Rgb(220, 220, 220);
        private static readonly SolidColorBrush SUB     = Util.Rgb(140, 140, 140);
        private static readonly SolidColorBrush ACCENT  = Util.Rgb(0,   120, 215);
        private static readonly SolidColorBrush TOTAL   = Util.Rgb(0,   150, 130);

        /// <summary>
        /// The full, unfiltered row list; UpdateStatus falls back to it when no filtered counts are
        /// passed.
        /// </summary>
        private readonly List<QtoRow> _allRows;
        private readonly UIDocument _uiDoc;
        private readonly ElementId _catId;
        private readonly string _catName;
        /// <summary>
        /// Both schedule members stay null when no category id is passed; the schedule click
        /// handler and button checks depend on that.
        /// </summary>
        private readonly ExternalEvent _scheduleEvent;
        private readonly QtoScheduleHandler _scheduleHandler;

        private TextBox _tbSearch;
        private StackPanel _rowsPanel;
        private TextBlock _statusLabel;

        // Filtered entries: keep reference to row + its grid element so we can toggle visibility
        private readonly List<(QtoRow Row, Grid Grid)> _entries = new();
        /// <summary>
        /// Never null after construction, because a null argument is replaced by an empty list; its
        /// length drives the column count in the header, every row, copy and export.
        /// </summary>
        private readonly List<string> _extraColumns;

        /// <summary>
        /// rows must not be null, since it is summed straight away. A null catId turns off schedule
        /// creation entirely: no handler, no event, and no Create Schedule button.
        /// </summary>
        public QuantityTakeoffDialog(
            List<QtoRow> rows, string categoryName,
            UIDocument uiDoc, bool wholeProject,
            ElementId catId = null,
            List<string> extraColumns = null)
        {
            _extraColumns = extraColumns ?? new List<string>();
            _allRows = rows;
            _uiDoc = uiDoc;
            _catId = catId;
            _catName = categoryName;

            if (_catId != null)
            {
                // The handler gets the document and category now; name, field mode and extra
                // columns are set later in the button click, just before the event is raised.
                _scheduleHandler = new QtoScheduleHandler
                {
                    Document   = uiDoc.Document,
                    CategoryId = _catId,
                    CategoryName = _catName
                };
                _scheduleEvent = ExternalEvent.Create(_scheduleHandler);
            }

            Title  = "DRABEBEX – Quantity Takeoff";
            Width  = 720;
            Height = 560;
            MinWidth  = 480;
            MinHeight = 320;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = BG;

            var root = new DockPanel();

            // ── header bar ────────────────────────────────────────────────────
            int total = rows.Sum(r => r.Count);
            var headerBar = new Border
            {
                Background = PANEL,
                Padding = new Thickness(18, 12, 18, 12)
            };
            DockPanel.SetDock(headerBar, Dock.Top);

            var hdrDock = new DockPanel();

            var titleTb = new TextBlock
            {
                Text = $"{categoryName} — {(wholeProject ? "Whole Project" : "Active View")}",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = TEXT,
                VerticalAlignment = VerticalAlignment.Center
            };
            hdrDock.Children.Add(titleTb);

            // The badge shows the sum of Count over every row passed in; it is fixed at
            // construction and is not changed by the filter.
            var totalBadge = new Border
            {
                Background = TOTAL,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = $"{total} total",
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White
                }
            };
            hdrDock.Children.Add(totalBadge);

            headerBar.Child = hdrDock;
            root.Children.Add(headerBar);

            // ── search bar ────────────────────────────────────────────────────
            var searchBar = new Border
            {
                Background = Util.Rgb(33, 33, 38),
                Padding = new Thickness(10, 7, 10, 7),
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush = Util.Rgb(55, 55, 55)
            };
            DockPanel.SetDock(searchBar, Dock.Top);

            var searchGrid = new Grid();
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });

            var searchLabel = new TextBlock
            {
                Text = "🔍  Filter:",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = SUB,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(searchLabel, 0);
            searchGrid.Children.Add(searchLabel);

            _tbSearch = new TextBox
            {
                FontSize = 11,
                Padding = new Thickness(6, 4, 6, 4),
                Background = Util.Rgb(45, 45, 45),
                Foreground = TEXT,
                BorderBrush = Util.Rgb(60, 60, 60),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Filtering runs on every keystroke; nothing else calls ApplyFilter.
            _tbSearch.TextChanged += (s, e) => ApplyFilter();
            Grid.SetColumn(_tbSearch, 1);
            searchGrid.Children.Add(_tbSearch);

            searchBar.Child = searchGrid;
            root.Children.Add(searchBar);

            // ── column header ─────────────────────────────────────────────────
            var colBar = new Border
            {
                Background = Util.Rgb(33, 33, 33),
                Padding = new Thickness(14, 8, 14, 8)
            };
            DockPanel.SetDock(colBar, Dock.Top);

            // This header grid must keep the same column layout as each row grid in BuildRows, or
            // the headings drift out of line with the values: three star columns (1.2, 1.6, 1.6),
            // one 1.2-star column per extra column, a fixed 60 for the count, then an Auto column
            // for the eye button.
            var colGrid = new Grid();
            colGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1.2, GridUnitType.Star) });
            colGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1.6, GridUnitType.Star) });
            colGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1.6, GridUnitType.Star) });
            foreach (string _ in _extraColumns)
                colGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1.2, GridUnitType.Star) });
            colGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(60) });
            colGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

            AddColHdr(colGrid, "LEVEL",  0);
            AddColHdr(colGrid, "FAMILY", 1);
            AddColHdr(colGrid, "TYPE",   2);
            // Extra headings take columns 3 onward. With two extra columns, for example, they sit
            // at 3 and 4, COUNT at 5 and the blank spyglass heading at 6.
            for (int i = 0; i < _extraColumns.Count; i++)
                AddColHdr(colGrid, _extraColumns[i].ToUpper(), 3 + i);
            AddColHdr(colGrid, "COUNT", 3 + _extraColumns.Count, 60);
            // The empty heading is given width 44 so the Auto column lines up with the 40-wide eye
            // button plus its margin in the rows.
            AddColHdr(colGrid, "",      4 + _extraColumns.Count, 44);  // spyglass column

            colBar.Child = colGrid;
            root.Children.Add(colBar);

            // ── bottom bar (buttons + status) ─────────────────────────────────
            _statusLabel = new TextBlock
            {
                FontSize = 11,
                Foreground = SUB,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };

            var btnCopy = MakeBtn("Copy", Util.Rgb(55, 55, 55), SUB, 90);
            var btnExcel = MakeBtn("Export Excel", Util.Rgb(0, 130, 90), Brushes.White, 130);
            var btnSchedule = MakeBtn("Create Schedule", ACCENT, Brushes.White, 140);
            var btnClose = MakeBtn("Close", Util.Rgb(55, 55, 55), SUB, 80);

            btnCopy.Click += (s, e) => CopyToClipboard();
            btnExcel.Click += (s, e) => ExportToExcel();
            // The click is swallowed on any exception. Without a handler it does nothing beyond
            // the null-safe Raise, and the button is only added to the panel when a category id
            // exists.
            btnSchedule.Click += (s, e) =>
            {
                try
                {
                    if (_scheduleHandler != null)
                    {
                        // Ask for a schedule name, prefilled with a suggestion.
                        var nameDlg = new TextInputDialog(
                            "DRABEBEX – Quantity Takeoff",
                            "Schedule name:",
                            $"DRABEBEX Takeoff - {_catName}")
                        { Owner = this };
                        if (nameDlg.ShowDialog() != true) return;
                        // A blank or whitespace-only name is rejected with a message and the event
                        // is not raised; a cancelled dialog also returns without raising.
                        if (string.IsNullOrWhiteSpace(nameDlg.ResultText))
                        {
                            DrabebexMsg.Task("DRABEBEX – Quantity Takeoff", "Enter a schedule name.");
                            return;
                        }
                        _scheduleHandler.ScheduleName = nameDlg.ResultText.Trim();
                        _scheduleHandler.FieldMode = ScheduleFieldMode.Basic;
                        // The handler gets its own copy of the extra column names rather than a
                        // reference to this window's list.
                        _scheduleHandler.ExtraColumnNames = new List<string>(_extraColumns);
                    }
                    // Raise only queues the request; Revit runs the handler later, so nothing
                    // after this line can see the schedule's result.
                    _scheduleEvent?.Raise();
                }
                catch { /* intentional no-op */ }
            };
            btnClose.Click += (s, e) => Close();

            var btnPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            btnPanel.Children.Add(_statusLabel);
            btnPanel.Children.Add(btnCopy);
            btnPanel.Children.Add(btnExcel);
            // Create Schedule appears only when a category id was given, which is exactly when a
            // handler and event exist.
            if (_catId != null) btnPanel.Children.Add(btnSchedule);
            btnPanel.Children.Add(btnClose);

            var bottomBar = new Border
            {
                Background = PANEL,
                Padding = new Thickness(14, 10, 14, 10),
                Child = btnPanel
            };
            // The bottom bar must be added before the scroll viewer: with the default
            // LastChildFill, the last child added (the scroll viewer) takes whatever space the
            // docked bars leave.
            DockPanel.SetDock(bottomBar, Dock.Bottom);
            root.Children.Add(bottomBar);

            // ── scrollable rows ───────────────────────────────────────────────
            _rowsPanel = new StackPanel();
            var scroll = new ScrollViewer
            {
                Content = _rowsPanel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            root.Children.Add(scroll);

            // Rows and status are filled after the content is set; _statusLabel and _rowsPanel
            // were created above, so both calls find their controls.
            Content = Util.WrapWithLogo(root, true);
            BuildRows(rows);
            UpdateStatus();
        }

        // ── helpers ───────────────────────────────────────────────────────────

        private void AddColHdr(Grid g, string text, int col, double w = -1)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = SUB,
            };
            // Only a positive width fixes the heading's size; the default of -1 leaves it to size
            // itself.
            if (w > 0) tb.Width = w;
            Grid.SetColumn(tb, col);
            g.Children.Add(tb);
        }

        /// <summary>
        /// Builds a flat, borderless 28-high button of the given width, with a hand cursor and a
        /// 6-pixel left gap so buttons in a row are spaced apart.
        /// </summary>
        private Button MakeBtn(string text, SolidColorBrush bg,
                               SolidColorBrush fg, double w)
            => new Button
            {
                Content = text,
                Width = w,
                Height = 28,
                Margin = new Thickness(6, 0, 0, 0),
                Background = bg,
                Foreground = fg,
                FontSize = 11,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };

        /// <summary>
        /// Rebuilds the list from scratch, clearing both the panel and _entries so they stay in
        /// step. A level separator is inserted whenever a row's level differs from the previous
        /// row's, so input grouped by level gets one separator per level.
        /// </summary>
        private void BuildRows(List<QtoRow> rows)
        {
            _rowsPanel.Children.Clear();
            _entries.Clear();

            // Starting at null makes the first row always open a separator, unless its Level is
            // itself null.
            string lastLevel = null;
            // The shading counter counts data rows only, so separators don't break the
            // alternation: rows 0, 2 and 4 get ROW_A whichever level they fall under.
            int alt = 0;

            foreach (var r in rows)
            {
                // level separator
                if (r.Level != lastLevel)
                {
                    // This total sums every row with this level across the whole list, not only
                    // the consecutive run below it. For example, three rows of one level with
                    // counts 4, 2 and 5 show "11 pcs".
                    int levTotal = rows.Where(x => x.Level == r.Level).Sum(x => x.Count);

                    var levBorder = new Border
                    {
                        Background = Util.Rgb(30, 45, 55),
                        Padding = new Thickness(14, 5, 14, 5)
                    };
                    var levDock = new DockPanel();
                    var levTb = new TextBlock
                    {
                        Text = r.Level,
                        FontSize = 11,
                        FontWeight = FontWeights.Bold,
                        Foreground = ACCENT
                    };
                    var levCountTb = new TextBlock
                    {
                        Text = $"{levTotal} pcs",
                        FontSize = 10,
                        Foreground = SUB,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                    };
                    DockPanel.SetDock(levCountTb, Dock.Right);
                    levDock.Children.Add(levCountTb);
                    levDock.Children.Add(levTb);
                    levBorder.Child = levDock;
                    _rowsPanel.Children.Add(levBorder);
                    lastLevel = r.Level;
                }

                // data row — full width
                var rowGrid = new Grid
                {
                    Background = alt % 2 == 0 ? ROW_A : ROW_B,
                };
                // Same column layout as the header grid in the constructor; a change to one must
                // be made to the other.
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1.2, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1.6, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1.6, GridUnitType.Star) });
                foreach (var _ in _extraColumns)
                    rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1.2, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(60) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });  // spyglass column

                var tbLevel = new TextBlock
                {
                    Text = r.Level,
                    FontSize = 11,
                    Foreground = SUB,
                    Margin = new Thickness(8, 9, 6, 9),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(tbLevel, 0);

                var tbFamily = new TextBlock
                {
                    Text = r.Family,
                    FontSize = 11,
                    Foreground = TEXT,
                    Margin = new Thickness(0, 9, 6, 9),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(tbFamily, 1);

                var tbType = new TextBlock
                {
                    Text = r.Type,
                    FontSize = 11,
                    Foreground = TEXT,
                    Margin = new Thickness(0, 9, 6, 9),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(tbType, 2);

                for (int i = 0; i < _extraColumns.Count; i++)
                {
                    // A row with no ExtraValues, or with fewer values than extra columns, shows
                    // empty cells in the missing places instead of throwing.
                    string val = (r.ExtraValues != null && i < r.ExtraValues.Count) ? r.ExtraValues[i] : "";
                    var tb = new TextBlock
                    {
                        Text = val,
                        FontSize = 11,
                        Foreground = TEXT,
                        Margin = new Thickness(0, 9, 6, 9),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    Grid.SetColumn(tb, 3 + i);
                    rowGrid.Children.Add(tb);
                }

                // Count and eye button follow the extra columns. With no extra columns they land
                // in columns 3 and 4.
                int countIdx = 3 + _extraColumns.Count;
                int eyeIdx   = 4 + _extraColumns.Count;

                var tbCount = new TextBlock
                {
                    Text = r.Count.ToString(),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = TOTAL,
                    Margin = new Thickness(0, 9, 6, 9),
                    Width = 60
                };
                Grid.SetColumn(tbCount, countIdx);

                // "eye" spyglass button — selects + shows the elements of this group in Revit
                var eyeBtn = MakeBtn("👁", ACCENT, Brushes.White, 40);
                eyeBtn.Margin = new Thickness(0, 5, 10, 5);
                // The row's id list is held in a local for the click lambda, so each button shows
                // only its own group.
                var idsCap = r.Ids;
                eyeBtn.Click += (s, e) => ShowElements(idsCap);
                Grid.SetColumn(eyeBtn, eyeIdx);

                rowGrid.Children.Add(tbLevel);
                rowGrid.Children.Add(tbFamily);
                rowGrid.Children.Add(tbType);
                rowGrid.Children.Add(tbCount);
                rowGrid.Children.Add(eyeBtn);
                _rowsPanel.Children.Add(rowGrid);
                // Only data rows enter _entries, so the filter, copy and export never touch the
                // level separators; filtering leaves those separators shown.
                _entries.Add((r, rowGrid));

                alt++;
            }
        }

        /// <summary>Selects + brings these elements on screen in the active Revit view.</summary>
        private void ShowElements(List<ElementId> ids)
        {
            // A null or empty id list returns before touching the selection, so an empty group
            // leaves the current Revit selection unchanged.
            if (ids == null || ids.Count == 0) return;
            try
            {
                // Selection is set first and the view then brought to the same ids; any Revit
                // exception from either call is swallowed.
                _uiDoc.Selection.SetElementIds(ids);
                _uiDoc.ShowElements(ids);
            }
            catch { }
        }

        /// <summary>
        /// A case-insensitive substring match against Level, Family or Type only; extra column
        /// values are not searched. Whitespace-only input counts as no filter and shows every row.
        /// </summary>
        private void ApplyFilter()
        {
            string q = (_tbSearch.Text ?? "").Trim();
            bool hasFilter = !string.IsNullOrEmpty(q);

            int shownRows = 0;
            int shownTotal = 0;

            foreach (var (row, grid) in _entries)
            {
                bool match = !hasFilter
                    || row.Level.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || row.Family.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || row.Type.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;

                grid.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                // Visible rows are counted here so the status line reports the filtered groups and
                // their element total.
                if (match) { shownRows++; shownTotal += row.Count; }
            }

            UpdateStatus(shownRows, shownTotal);
        }

        /// <summary>
        /// Null arguments mean "everything": the full group count and the sum of all counts. With
        /// groups counting 4, 2 and 5, the label reads "3 group(s)  •  11 element(s)".
        /// </summary>
        private void UpdateStatus(int? shownRows = null, int? shownTotal = null)
        {
            int rows = shownRows ?? _allRows.Count;
            int cnt  = shownTotal ?? _allRows.Sum(r => r.Count);
            _statusLabel.Text = $"{rows} group(s)  •  {cnt} element(s)";
        }

        /// <summary>
        /// Builds tab-separated text, with a header line and then one line per visible row, so it
        /// pastes into spreadsheet cells with the same columns as the screen. There is no total
        /// line here, unlike the export.
        /// </summary>
        private void CopyToClipboard()
        {
            var sb = new System.Text.StringBuilder();
            var copyHeaders = new List<string> { "Level", "Family", "Type" };
            copyHeaders.AddRange(_extraColumns);
            copyHeaders.Add("Count");
            sb.AppendLine(string.Join("\t", copyHeaders));
            foreach (var (row, grid) in _entries)
            {
                if (grid.Visibility != Visibility.Visible) continue;
                var copyRow = new List<string> { row.Level, row.Family, row.Type };
                for (int i = 0; i < _extraColumns.Count; i++)
                    copyRow.Add((row.ExtraValues != null && i < row.ExtraValues.Count) ? row.ExtraValues[i] : "");
                copyRow.Add(row.Count.ToString());
                sb.AppendLine(string.Join("\t", copyRow));
            }
            // If the clipboard call throws, the error is swallowed and the status label keeps its
            // previous text.
            try
            {
                System.Windows.Clipboard.SetText(sb.ToString());
                _statusLabel.Text = "Copied to clipboard.";
            }
            catch { }
        }

        /// <summary>
        /// Asks for a target path first and does nothing if the dialog is cancelled. It then writes
        /// a header row, the visible rows and a grand total row to one xlsx sheet named "Takeoff".
        /// </summary>
        private void ExportToExcel()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title            = "Export Quantity Takeoff to Excel",
                Filter           = "Excel Workbook (*.xlsx)|*.xlsx|All files (*.*)|*.*",
                DefaultExt       = ".xlsx",
                FileName         = $"DRABEBEX_Takeoff_{_catName}_{DateTime.Now:yyyy-MM-dd_HHmm}.xlsx",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Same columns as the on-screen list, so the export reflects
                // exactly what's filtered and visible.
                var xlHeaders = new List<string> { "Level", "Family", "Type" };
                xlHeaders.AddRange(_extraColumns);
                xlHeaders.Add("Count");
                var xlRows = new List<string[]> { xlHeaders.ToArray() };
                // The total is summed only over visible rows, so after filtering it can be lower
                // than the header badge.
                int totalCnt = 0;
                foreach (var (row, grid) in _entries)
                {
                    if (grid.Visibility != Visibility.Visible) continue;
                    var xlRow = new List<string> { row.Level, row.Family, row.Type };
                    for (int i = 0; i < _extraColumns.Count; i++)
                        xlRow.Add((row.ExtraValues != null && i < row.ExtraValues.Count) ? row.ExtraValues[i] : "");
                    xlRow.Add(row.Count.ToString());
                    xlRows.Add(xlRow.ToArray());
                    totalCnt += row.Count;
                }
                // "GRAND TOTAL" sits under the Type column, and one blank cell is added per extra
                // column so the total lands in the Count column.
                var xlTotal = new List<string> { "", "", "GRAND TOTAL" };
                for (int i = 0; i < _extraColumns.Count; i++) xlTotal.Add("");
                xlTotal.Add(totalCnt.ToString());
                xlRows.Add(xlTotal.ToArray());

                Util.WriteXlsx(dlg.FileName, "Takeoff", xlRows);
                _statusLabel.Text = "Exported to " + System.IO.Path.GetFileName(dlg.FileName);
            }
            catch (Exception ex)
            {
                DrabebexMsg.Task("DRABEBEX – Quantity Takeoff", "Couldn't export the file:\n" + ex.Message);
            }
        }
    }
}
