/*
 * Builds a WPF dialog window where the user ticks Revit schedules in a searchable, sortable
 * checkbox list and sets export options, then returns the ticked schedules and the updated
 * settings. The constructor does all the work. It loads the saved ScheduleExportSettings, builds
 * the whole control tree in code using those values as initial states, and wires lambdas that keep
 * the Select All box, the name filter, the sort order and the collapsible option panels in step.
 * Each schedule checkbox carries its ViewSchedule in Tag. _checkBoxes keeps those boxes in input
 * order, while ApplySort only reshuffles the visual rows. OK copies the control states into
 * ExportSettings, saves them and sets DialogResult to true; Cancel sets it to false without
 * saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DRABEBEX
{
    // ─────────────────────────────────────────────────────────────────────────
    // DRABEBEX  Theme: Dark Gray + Amber accent
    //   BG        #1E1E1E  dark charcoal
    //   Surface   #2D2D2D  slightly lighter
    //   Border    #3F3F3F  subtle border
    //   Accent    #C77B00  amber / gold
    //   AccentFg  #FFFFFF  white on amber
    //   Fg        #E0E0E0  light gray text
    //   FgDim     #9E9E9E  dimmed text
    // ─────────────────────────────────────────────────────────────────────────
    //  DRABEBEX  DIALOGS — modern dark-gray + amber UI
    // ─────────────────────────────────────────────────────────────────────────

    // ═════════════════════════════════════════════════════════════════════════
    //  SCHEDULE PICKER DIALOG
    //  Layout: sort + search at top, checkbox list in middle,
    //  export options panel at bottom.
    // ═════════════════════════════════════════════════════════════════════════
    internal class SchedulePickerDialog : Window
    {
        // ── Palette ──────────────────────────────────────────────────────────
        private static readonly Color _bg = Color.FromRgb(30, 30, 30);
        private static readonly Color _surface = Color.FromRgb(45, 45, 45);
        private static readonly Color _border = Color.FromRgb(63, 63, 63);
        private static readonly Color _accent = Color.FromRgb(199, 123, 0);
        private static readonly Color _accentFg = Color.FromRgb(255, 255, 255);
        private static readonly Color _fg = Color.FromRgb(224, 224, 224);
        private static readonly Color _fgDim = Color.FromRgb(158, 158, 158);
        private static readonly Color _blue = Color.FromRgb(31, 73, 125);   // title bar
        private static readonly Color _btnOk = Color.FromRgb(14, 106, 158);  // OK button blue
        private static readonly Color _toggleOn = Color.FromRgb(16, 124, 16);   // green for ON badge

        /// <summary>
        /// Schedules as passed in, kept by reference. Their order fixes the initial row order, the
        /// order of _checkBoxes, and therefore the order of SelectedSchedules.
        /// </summary>
        private readonly List<Autodesk.Revit.DB.ViewSchedule> _allSchedules;
        /// <summary>
        /// One checkbox per schedule, parallel to _allSchedules. It excludes the Select All box,
        /// and ApplySort never reorders it, so after sorting the on-screen order and this list can
        /// differ.
        /// </summary>
        private readonly List<CheckBox> _checkBoxes = new();
        /// <summary>
        /// Set only while a single schedule box is unchecking Select All. During that moment the
        /// Select All Unchecked handler returns early instead of clearing every box.
        /// </summary>
        private bool _syncingAll;

        // ── Widgets ───────────────────────────────────────────────────────────
        private StackPanel _listPanel = null!;
        private TextBox _searchBox = null!;
        private ComboBox _sortCombo = null!;
        private RadioButton _rbOneFile = null!;
        private RadioButton _rbManyFiles = null!;
        private CheckBox _cbSeparateSheets = null!;
        private CheckBox _cbMerge = null!;
        private CheckBox _cbOpenAfter = null!;
        private CheckBox _cbConvertNum = null!;
        private TextBox _tbMergeSheet = null!;
        private ComboBox _cmbLocale = null!;
        private StackPanel _mergeDetailPanel = null!;
        private StackPanel _localePanel = null!;

        /// <summary>
        /// Empty until OK succeeds. It then holds the Tag of each ticked box, in _checkBoxes order
        /// rather than the sorted on-screen order.
        /// </summary>
        public List<Autodesk.Revit.DB.ViewSchedule> SelectedSchedules { get; private set; } = new();
        /// <summary>
        /// Loaded once in the constructor and used for every control's starting state. Only the OK
        /// handler overwrites and saves it, so after Cancel it still holds the loaded values.
        /// </summary>
        public ScheduleExportSettings ExportSettings { get; private set; }

        public SchedulePickerDialog(List<Autodesk.Revit.DB.ViewSchedule> allSchedules,
                                    string title = "EXPORT SCHEDULES — DRABEBEX")
        {
            _allSchedules = allSchedules;
            // Must run before any control is built, because every initial IsChecked, text and
            // combo selection below reads from ExportSettings.
            ExportSettings = ScheduleExportSettings.Load();

            Title = title;
            Width = 480; Height = 714; MinWidth = 400; MinHeight = 500;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            Background = Br(_bg); Foreground = Br(_fg);
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;

            // ── Root: title bar + scroll + button row ─────────────────────────
            var root = new DockPanel();

            // Title bar
            var titleBar = new Border
            {
                Background = Br(_blue),
                Padding = new Thickness(14, 8, 14, 8),
                Child = new TextBlock
                {
                    Text = "EXPORT SCHEDULES",
                    Foreground = Br(_accentFg),
                    FontWeight = FontWeights.Bold,
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            DockPanel.SetDock(titleBar, Dock.Top);
            root.Children.Add(titleBar);

            // Button bar
            var bb = new Border
            {
                Background = Br(_surface),
                BorderBrush = Br(_border),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(10, 8, 10, 8)
            };
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btnOk = MakeDarkButton("OK", _btnOk, 80);
            var btnCx = MakeDarkButton("CANCEL", _surface, 80);
            btnPanel.Children.Add(btnOk);
            // The visible gap between OK and CANCEL comes from CANCEL's 8-unit left margin.
            btnPanel.Children.Add(new UIElement()); btnCx.Margin = new Thickness(8, 0, 0, 0);
            btnPanel.Children.Add(btnCx);
            bb.Child = btnPanel;
            // The button bar must be added before the scroll viewer. DockPanel lays out children
            // in the order added, and the scroll viewer, added last, fills the space left between
            // title and buttons because LastChildFill defaults to true.
            DockPanel.SetDock(bb, Dock.Bottom);
            root.Children.Add(bb);

            // Scrollable content inside the window
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = Br(_bg)
            };
            var content = new StackPanel { Margin = new Thickness(0) };

            // ── Search + Sort row (always visible at top) ─────────────────────
            var searchRow = new DockPanel { Margin = new Thickness(10, 10, 10, 4), LastChildFill = true };

            // Sort by parameter label + combo
            var sortLabel = new TextBlock
            {
                Text = "Sort by parameter:",
                Foreground = Br(_fg),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            DockPanel.SetDock(sortLabel, Dock.Left);
            // Preselects the saved sort name, or -<Default>- if the saved value is not one of
            // these four. This runs before SelectionChanged is wired, so the list opens in input
            // order without ApplySort being called.
            _sortCombo = MakeDarkCombo(new[] { "-<Default>-", "Name", "Type", "Level" },
                                       ExportSettings.SortByParameter);

            searchRow.Children.Add(sortLabel);
            // With LastChildFill on, the combo added after the left-docked label stretches across
            // the rest of the row.
            searchRow.Children.Add(_sortCombo);
            content.Children.Add(searchRow);

            // Search box
            var searchWrap = new Border
            {
                Background = Br(_surface),
                BorderBrush = Br(_border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(10, 4, 10, 4)
            };
            var searchInner = new DockPanel();
            var searchIcon = new TextBlock
            {
                Text = "🔍",
                Foreground = Br(_fgDim),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 4, 0),
                FontSize = 12
            };
            // The icon docks right, and the text box, added after it, fills the remaining width.
            DockPanel.SetDock(searchIcon, Dock.Right);
            _searchBox = new TextBox
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = Br(_fg),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 5, 4, 5),
                CaretBrush = Br(_fg)
            };
            searchInner.Children.Add(searchIcon);
            searchInner.Children.Add(_searchBox);
            searchWrap.Child = searchInner;
            content.Children.Add(searchWrap);

            // ── Schedule list ─────────────────────────────────────────────────
            var listWrap = new Border
            {
                Background = Br(_surface),
                BorderBrush = Br(_border),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(10, 2, 10, 6),
                MaxHeight = 220
            };
            // The outer border's MaxHeight of 220 makes this inner viewer scroll a long schedule
            // list instead of pushing the options panel further down.
            var listScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // Child 0 is always the Select All checkbox and every later child is a schedule row
            // DockPanel. The search filter and ApplySort both start at index 1 because of this.
            _listPanel = new StackPanel();

            // Select All row
            var cbAll = new CheckBox
            {
                Content = "All Schedules",
                Foreground = Br(_fg),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8, 6, 4, 4),
                Tag = "__ALL__"
            };
            // Its Tag is a string marker, unlike schedule boxes whose Tag is a ViewSchedule. It is
            // not added to _checkBoxes, so the OK handler's cast never sees it.
            StyleDarkCheckBox(cbAll);
            _listPanel.Children.Add(cbAll);

            // Schedule rows with ">" indent arrow
            foreach (var s in _allSchedules)
            {
                // Each row is a DockPanel holding the arrow and the checkbox. The search and sort
                // code find a row's checkbox through this structure and read its name from
                // Content.
                var row = new DockPanel { Margin = new Thickness(20, 2, 4, 2) };
                var arrow = new TextBlock
                {
                    Text = ">",
                    Foreground = Br(_fgDim),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                    FontSize = 10
                };
                DockPanel.SetDock(arrow, Dock.Left);
                // Content is the schedule name, used for search matching and as the sort key. Tag
                // keeps the ViewSchedule itself for the OK handler.
                var cb = new CheckBox
                {
                    Content = s.Name,
                    Foreground = Br(_fg),
                    Tag = s,
                    Margin = new Thickness(0)
                };
                StyleDarkCheckBox(cb);
                row.Children.Add(arrow);
                row.Children.Add(cb);
                _listPanel.Children.Add(row);
                _checkBoxes.Add(cb);
            }
            listScroll.Content = _listPanel;
            listWrap.Child = listScroll;
            content.Children.Add(listWrap);

            // ── Export settings inner panel ───────────────────────────────────
            var optWrap = new Border
            {
                Background = Br(_surface),
                BorderBrush = Br(_border),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(10, 0, 10, 10),
                Padding = new Thickness(10, 10, 10, 10)
            };
            var opt = new StackPanel();

            // ── Export mode radio group: OFF/ON badge + label ─────────────────
            var mode = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };

            // Row 1: OFF badge + "SCHEDULES TO 1 FILE"  (many-schedules radio)
            var rowOne = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            // This first radio is checked when OneFilePerSchedule is false. Both radios share the
            // ExportMode group, so checking one clears the other, and only _rbOneFile is read on
            // OK.
            _rbManyFiles = new RadioButton { GroupName = "ExportMode", IsChecked = !ExportSettings.OneFilePerSchedule, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            StyleDarkRadio(_rbManyFiles);
            // The OFF and ON badges are fixed labels for their rows; nothing changes their text or
            // colour when the radio selection moves.
            var badgeMany = MakeBadge("OFF", _border, _fgDim);
            var lblMany = new TextBlock
            {
                Text = "SCHEDULES TO 1 FILE",
                Foreground = Br(_fg),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            DockPanel.SetDock(_rbManyFiles, Dock.Left);
            DockPanel.SetDock(badgeMany, Dock.Left);
            rowOne.Children.Add(_rbManyFiles);
            rowOne.Children.Add(badgeMany);
            rowOne.Children.Add(lblMany);
            mode.Children.Add(rowOne);

            // Row 2: ON badge + "1 SCHEDULE TO 1 FILE"  (one-file-per-schedule radio)
            var rowSep = new DockPanel { Margin = new Thickness(0, 0, 0, 0) };
            _rbOneFile = new RadioButton { GroupName = "ExportMode", IsChecked = ExportSettings.OneFilePerSchedule, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            StyleDarkRadio(_rbOneFile);
            var badgeSep = MakeBadge("ON", _toggleOn, _accentFg);
            var lblSep = new TextBlock
            {
                Text = "1 SCHEDULE TO 1 FILE",
                Foreground = Br(_fg),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            DockPanel.SetDock(_rbOneFile, Dock.Left);
            DockPanel.SetDock(badgeSep, Dock.Left);
            rowSep.Children.Add(_rbOneFile);
            rowSep.Children.Add(badgeSep);
            rowSep.Children.Add(lblSep);
            mode.Children.Add(rowSep);

            opt.Children.Add(mode);

            // Divider
            opt.Children.Add(new Border { Background = Br(_border), Height = 1, Margin = new Thickness(0, 4, 0, 8) });

            _cbSeparateSheets = MakeDarkCb("Separate Sheets", ExportSettings.SeparateSheets);
            opt.Children.Add(_cbSeparateSheets);

            _cbMerge = MakeDarkCb("Merge spreadsheets:", ExportSettings.MergeSpreadsheets);
            opt.Children.Add(_cbMerge);

            // Starts visible only if merging was saved as on. The Checked and Unchecked handlers
            // below keep it in step from then on.
            _mergeDetailPanel = new StackPanel
            {
                Margin = new Thickness(22, 2, 0, 4),
                Visibility = ExportSettings.MergeSpreadsheets
                               ? Visibility.Visible : Visibility.Collapsed
            };
            var mergeRow = new DockPanel();
            _tbMergeSheet = new TextBox
            {
                Text = ExportSettings.MergedSheetName,
                Background = Br(_bg),
                Foreground = Br(_fg),
                BorderBrush = Br(_border),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(5, 3, 5, 3),
                Width = 160,
                CaretBrush = Br(_fg)
            };
            var mergeRemove = new Button
            {
                Content = "×",
                Width = 22,
                Height = 22,
                Background = Br(_border),
                Foreground = Br(_fg),
                BorderThickness = new Thickness(0),
                Margin = new Thickness(2, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The × button only empties the name box. If OK follows, an empty string is what gets
            // saved as the merged sheet name.
            mergeRemove.Click += (_, __) => _tbMergeSheet.Clear();
            DockPanel.SetDock(_tbMergeSheet, Dock.Left);
            mergeRow.Children.Add(_tbMergeSheet);
            mergeRow.Children.Add(mergeRemove);
            _mergeDetailPanel.Children.Add(mergeRow);
            opt.Children.Add(_mergeDetailPanel);

            // TOGGLE: show/hide merge name box
            _cbMerge.Checked += (_, __) => _mergeDetailPanel.Visibility = Visibility.Visible;
            // Hiding the panel does not clear the name. OK saves the trimmed text whether merging
            // is on or off.
            _cbMerge.Unchecked += (_, __) => _mergeDetailPanel.Visibility = Visibility.Collapsed;

            _cbOpenAfter = MakeDarkCb("Open file after export", ExportSettings.OpenAfterExport);
            opt.Children.Add(_cbOpenAfter);

            _cbConvertNum = MakeDarkCb("Converting the number format", ExportSettings.ConvertNumberFormat);
            opt.Children.Add(_cbConvertNum);

            _localePanel = new StackPanel
            {
                Margin = new Thickness(22, 2, 0, 2),
                Visibility = ExportSettings.ConvertNumberFormat
                               ? Visibility.Visible : Visibility.Collapsed
            };
            // Locales are stored as the full display string, for example German (Germany) [de-DE].
            // A saved value not in this list falls back to the first item, English (United States)
            // [en-US].
            _cmbLocale = MakeDarkCombo(new[]
            {
                "English (United States) [en-US]", "English (United Kingdom) [en-GB]",
                "German (Germany) [de-DE]",        "French (France) [fr-FR]",
                "Arabic (Saudi Arabia) [ar-SA]"
            }, ExportSettings.NumberFormatLocale);
            _localePanel.Children.Add(_cmbLocale);
            opt.Children.Add(_localePanel);

            // TOGGLE: show/hide locale combo
            _cbConvertNum.Checked += (_, __) => _localePanel.Visibility = Visibility.Visible;
            // As with merging, collapsing the panel keeps the chosen locale, and OK saves it even
            // when conversion is off.
            _cbConvertNum.Unchecked += (_, __) => _localePanel.Visibility = Visibility.Collapsed;

            optWrap.Child = opt;
            content.Children.Add(optWrap);
            scroll.Content = content;
            DockPanel.SetDock(scroll, Dock.Top);
            root.Children.Add(scroll);
            // Root is passed to Util.WrapWithLogo, and the window shows its return value rather
            // than root itself.
            Content = Util.WrapWithLogo(root, true);
            Background = Br(_bg);

            // ── Events ────────────────────────────────────────────────────────

            // Select All checkbox
            cbAll.Checked += (_, __) => { foreach (var c in _checkBoxes) c.IsChecked = true; };
            // Checking Select All ticks every schedule box. Unchecking it clears them all unless
            // _syncingAll is set, which happens only when a single box has just been unchecked.
            cbAll.Unchecked += (_, __) => { if (_syncingAll) return; foreach (var c in _checkBoxes) c.IsChecked = false; };

            // Keep Select-All in sync when individual checkboxes change
            foreach (var cb in _checkBoxes)
            {
                // Select All is checked only once every box is ticked. For example, with 3
                // schedules, ticking the third after the first two raises Select All, and its
                // Checked handler finds all three already ticked, so nothing else changes.
                cb.Checked += (_, __) => { if (_checkBoxes.All(c => c.IsChecked == true)) cbAll.IsChecked = true; };
                // Clears Select All under the _syncingAll flag, so only Select All changes and the
                // other ticks stay. The flag can be reset straight after because Checked and
                // Unchecked handlers run synchronously inside the IsChecked assignment.
                cb.Unchecked += (_, __) => { _syncingAll = true; cbAll.IsChecked = false; _syncingAll = false; };
            }

            // Search filter
            _searchBox.TextChanged += (_, __) =>
            {
                // Matching is a case-insensitive substring test. A query of " Door " becomes door
                // and shows a row named Door Schedule, while an empty or blank query shows every
                // row. Index 0 is skipped so Select All never hides.
                var q = _searchBox.Text.Trim().ToLower();
                for (int i = 1; i < _listPanel.Children.Count; i++)
                {
                    var child = _listPanel.Children[i] as FrameworkElement;
                    if (child == null) continue;
                    var dp = child as DockPanel;
                    // Any child that is not a row with a checkbox is simply left visible.
                    if (dp == null) { child.Visibility = Visibility.Visible; continue; }
                    var cb = dp.Children.OfType<CheckBox>().FirstOrDefault();
                    if (cb == null) { child.Visibility = Visibility.Visible; continue; }
                    var name = (cb.Content as string ?? "").ToLower();
                    // Filtering only collapses rows. Hidden boxes keep their ticks, Select All
                    // still checks or unchecks them, and OK still includes them.
                    child.Visibility = string.IsNullOrEmpty(q) || name.Contains(q)
                        ? Visibility.Visible : Visibility.Collapsed;
                }
            };

            // Sort combo
            _sortCombo.SelectionChanged += (_, __) => ApplySort();

            // OK button
            btnOk.Click += (_, __) =>
            {
                // Takes ticked boxes from _checkBoxes, so rows hidden by the filter count too, and
                // the order is input order. The cast relies on every schedule box's Tag holding a
                // ViewSchedule.
                SelectedSchedules = _checkBoxes.Where(cb => cb.IsChecked == true)
                                               .Select(cb => (Autodesk.Revit.DB.ViewSchedule)cb.Tag)
                                               .ToList();
                // With nothing ticked, the dialog stays open and no settings are saved.
                if (!SelectedSchedules.Any()) { DrabebexMsg.Box("Please select at least one schedule.", "DRABEBEX"); return; }

                // Only the second radio is read; the first is always its complement within the
                // ExportMode group.
                ExportSettings.OneFilePerSchedule = _rbOneFile.IsChecked == true;
                ExportSettings.SeparateSheets = _cbSeparateSheets.IsChecked == true;
                ExportSettings.MergeSpreadsheets = _cbMerge.IsChecked == true;
                ExportSettings.MergedSheetName = _tbMergeSheet.Text.Trim();
                ExportSettings.OpenAfterExport = _cbOpenAfter.IsChecked == true;
                ExportSettings.ConvertNumberFormat = _cbConvertNum.IsChecked == true;
                // The ?? keeps the existing value if the combo has no selected item; the same
                // applies to the sort name below.
                ExportSettings.NumberFormatLocale = _cmbLocale.SelectedItem as string ?? ExportSettings.NumberFormatLocale;
                ExportSettings.SortByParameter = _sortCombo.SelectedItem as string ?? ExportSettings.SortByParameter;
                // Settings are saved before DialogResult is set, because setting DialogResult
                // closes a window shown with ShowDialog.
                ExportSettings.Save();
                DialogResult = true;
            };
            // Cancel leaves ExportSettings and SelectedSchedules untouched and saves nothing.
            btnCx.Click += (_, __) => DialogResult = false;
        }

        // ── Sort: reorder list panel entries ──────────────────────────────────
        private void ApplySort()
        {
            // A null selection is treated as -<Default>-.
            var sort = _sortCombo.SelectedItem as string ?? "-<Default>-";
            var rows = new List<(DockPanel row, string key)>();
            // Skips index 0 (Select All). Each key is the row checkbox's Content name, or an empty
            // string if there is no checkbox.
            for (int i = 1; i < _listPanel.Children.Count; i++)
            {
                if (!(_listPanel.Children[i] is DockPanel dp)) continue;
                var cb = dp.Children.OfType<CheckBox>().FirstOrDefault();
                var key = (cb?.Content as string) ?? "";
                rows.Add((dp, key));
            }
            // Every sort choice ends in the same OrderBy on the name key. It uses the default
            // culture-aware string comparison and is stable, so rows with equal names keep their
            // current relative order, and choosing -<Default>- also sorts by name rather than
            // restoring input order.
            var sorted = sort == "Name"
                ? rows.OrderBy(r => r.key).ToList()
                : rows.OrderBy(r => r.key).ToList(); // Type/Level not available, default alpha

            // Keep the "Select All" row at index 0
            var selectAll = _listPanel.Children[0];
            // The same row objects are moved, not rebuilt, so ticks, filter visibility and
            // handlers survive. Select All is re-added first to keep the index-0 rule the filter
            // depends on, and _checkBoxes is left as it was.
            _listPanel.Children.Clear();
            _listPanel.Children.Add(selectAll);
            foreach (var (row, _) in sorted) _listPanel.Children.Add(row);
        }

        // ── Dark-theme helpers ────────────────────────────────────────────────
        private void StyleDarkCheckBox(CheckBox cb)
        {
            // Sets only the colours; the checkbox keeps its default template and glyph.
            cb.Foreground = Br(_fg);
            cb.Background = Br(_surface);
        }

        /// <summary>
        /// Sets only the text colour; the radio glyph keeps its default look.
        /// </summary>
        private void StyleDarkRadio(RadioButton rb)
        {
            rb.Foreground = Br(_fg);
        }

        /// <summary>
        /// Creates an option checkbox with the given label and starting state and 3-unit vertical
        /// spacing. Callers attach any visibility handlers themselves.
        /// </summary>
        private CheckBox MakeDarkCb(string text, bool isChecked)
        {
            var cb = new CheckBox
            {
                Content = text,
                IsChecked = isChecked,
                Foreground = Br(_fg),
                Margin = new Thickness(0, 3, 0, 3)
            };
            return cb;
        }

        /// <summary>
        /// Height is fixed at 28 with white bold text, and only the background and width vary. For
        /// example, OK is blue and CANCEL is surface grey, both 80 wide.
        /// </summary>
        private Button MakeDarkButton(string text, System.Windows.Media.Color bg, double width)
        {
            return new Button
            {
                Content = text,
                Width = width,
                Height = 28,
                Background = Br(bg),
                Foreground = Br(_accentFg),
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
        }

        /// <summary>
        /// Adds Util's dark dropdown dictionary, fills the items, and selects the given value when
        /// it matches an item exactly, otherwise the first item. Items must be non-empty, or
        /// items[0] throws.
        /// </summary>
        private ComboBox MakeDarkCombo(string[] items, string selected)
        {
            var combo = new ComboBox
            {
                Background = Br(_surface),
                Foreground = Br(_fg),
                BorderBrush = Br(_border)
            };
            // Dark-themed dropdown items
            combo.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            foreach (var item in items) combo.Items.Add(item);
            combo.SelectedItem = items.Contains(selected) ? selected : items[0];
            return combo;
        }

        /// <summary>
        /// A small rounded label of 10-point bold text on the given background, vertically centred
        /// next to a radio.
        /// </summary>
        private Border MakeBadge(string text, System.Windows.Media.Color bg, System.Windows.Media.Color fg)
        {
            return new Border
            {
                Background = Br(bg),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(2, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = text, Foreground = Br(fg), FontSize = 10, FontWeight = FontWeights.Bold }
            };
        }

        /// <summary>
        /// Creates a new brush on each call, so controls never share a brush instance.
        /// </summary>
        private static SolidColorBrush Br(System.Windows.Media.Color c) => new(c);
    }
}
