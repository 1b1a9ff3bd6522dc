/*
 * Builds a WPF window where the user picks two sets of category keys, Group A and Group B, for a
 * clash check. The constructor groups the incoming rows by SourceId into SourceGroup objects, with
 * the host project (id 0) first. It then builds two independent CategoryPanel instances over that
 * same list. Each panel keeps its own set of checked keys, and the set is not cleared when its
 * source combo changes. Rows also carry a separate highlight selection (plain, Ctrl and Shift
 * clicks), so one checkbox click can flip every highlighted row. OK copies both panels' key sets
 * into SelectedA and SelectedB, and closes the window only when neither set is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRABEBEX
{
    /// <summary>
    /// Two-panel dialog for Clash Detection. Each panel independently selects
    /// a source (current project or any loaded link) and shows that source's
    /// clashable categories. User picks one set for Group A and one for Group B.
    /// </summary>
    public class ClashCategoryDialog : Window
    {
        /// <summary>
        /// Static palette shared by every dialog and by the nested panel class. ROW_A and ROW_B
        /// stripe alternate rows, and SELECT marks highlighted rows until the highlight is removed.
        /// </summary>
        private static readonly SolidColorBrush BG      = Util.Rgb( 28,  28,  28);
        private static readonly SolidColorBrush PANEL   = Util.Rgb( 40,  40,  40);
        private static readonly SolidColorBrush ROW_A   = Util.Rgb( 35,  35,  35);
        private static readonly SolidColorBrush ROW_B   = Util.Rgb( 42,  42,  42);
        private static readonly SolidColorBrush TEXT    = Util.Rgb(220, 220, 220);
        private static readonly SolidColorBrush SUB     = Util.Rgb(140, 140, 140);
        private static readonly SolidColorBrush ACCENT  = Util.Rgb(  0, 120, 215);
        private static readonly SolidColorBrush TEAL    = Util.Rgb(  0, 150, 130);
        private static readonly SolidColorBrush SELECT  = Util.Rgb(  0,  70, 110);

        /// <summary>
        /// Assigned near the end of the constructor, after the OK handler that reads them is wired.
        /// That is safe because the handler only runs on a later click.
        /// </summary>
        private CategoryPanel _panelA;
        private CategoryPanel _panelB;

        /// <summary>
        /// Replaced by fresh copies on every OK click, even when validation then keeps the window
        /// open. Read them only after the dialog returns true.
        /// </summary>
        public HashSet<string> SelectedA { get; private set; } = new HashSet<string>();
        public HashSet<string> SelectedB { get; private set; } = new HashSet<string>();

        /// <summary>
        /// initialA and initialB pre-check rows whose Key is in the set. Keys that match no row
        /// stay in the panel's set, count toward the non-empty check and are returned on OK.
        /// </summary>
        public ClashCategoryDialog(List<ClashCategoryRow> rows,
                                   HashSet<string> initialA = null,
                                   HashSet<string> initialB = null)
        {
            Title = "DRABEBEX – Clash Detection – Categories";
            Width = 760; Height = 580; MinWidth = 560; MinHeight = 360;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = BG;

            // Build source groups: [0] = Current Project (SourceId 0), then each link.
            var sources = rows
                .GroupBy(r => r.SourceId)
                .Select(g => new SourceGroup
                {
                    SourceId = g.Key,
                    Label    = g.Key == 0 ? "Current Project" : g.First().SourceLabel,
                    Rows     = g.OrderBy(x => x.Category.Name).ToList()
                })
                .OrderBy(s => s.SourceId)          // 0 = project first, then links
                .ToList();

            var root = new DockPanel();
            Content = Util.WrapWithLogo(root, hasX: true);

            // ── Title ─────────────────────────────────────────────────────
            var hdr = new Border { Background = PANEL, Padding = new Thickness(18, 12, 18, 12) };
            DockPanel.SetDock(hdr, Dock.Top);
            var hdrStack = new StackPanel();
            hdrStack.Children.Add(new TextBlock
            {
                Text = "Clash Detection — Pick Categories",
                FontSize = 14, FontWeight = FontWeights.Bold, Foreground = TEXT
            });
            hdrStack.Children.Add(new TextBlock
            {
                Text = "Pick a source for each side, then check the categories to test.\n" +
                       "The check runs Group A against Group B. Ctrl+Click to multi-select rows,\n" +
                       "Ctrl+Shift+Click for a range, then check a box to apply to all.",
                FontSize = 10, Foreground = SUB, Margin = new Thickness(0, 4, 0, 0)
            });
            hdr.Child = hdrStack;
            root.Children.Add(hdr);

            // ── Button strip ──────────────────────────────────────────────
            var btnStrip = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var btnStripWrap = new Border
            {
                Background = PANEL,
                Padding = new Thickness(12, 10, 12, 10),
                Child = btnStrip
            };
            // The top header and this bottom strip are docked before the grid is added. As the
            // DockPanel's last child, the grid fills whatever space is left between them.
            DockPanel.SetDock(btnStripWrap, Dock.Bottom);

            var cancelBtn = MakeBtn("Cancel", Util.Rgb(55, 55, 55), SUB, 80);
            var okBtn     = MakeBtn("Run Clash Check", ACCENT, Brushes.White, 140);
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return false.
            cancelBtn.Click += (s, e) => { DialogResult = false; };
            okBtn.Click += (s, e) =>
            {
                // Copying detaches the results from the panels' live sets, so later checkbox
                // events cannot change what the caller reads.
                SelectedA = new HashSet<string>(_panelA.Selected);
                SelectedB = new HashSet<string>(_panelB.Selected);
                // For example, two keys in A and none in B shows the message and returns without
                // setting DialogResult, so the window stays open.
                if (SelectedA.Count == 0 || SelectedB.Count == 0)
                {
                    DrabebexMsg.Task("DRABEBEX – Clash Detection",
                        "Pick at least one category in each group (A and B).");
                    return;
                }
                DialogResult = true;
            };
            btnStrip.Children.Add(cancelBtn);
            btnStrip.Children.Add(okBtn);
            root.Children.Add(btnStripWrap);

            // ── Two-panel grid ────────────────────────────────────────────
            var grid = new Grid();
            // The two star columns split the width equally. The fixed 1-pixel middle column holds
            // the divider.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Both panels get the same sources list and each starts on index 0, the host project.
            // Their checked keys and highlights are still kept apart.
            _panelA = new CategoryPanel("Group A", ACCENT, sources, this, initialA);
            _panelB = new CategoryPanel("Group B", TEAL,   sources, this, initialB);

            var divider = new Border { Background = Util.Rgb(55, 55, 55), Width = 1 };
            Grid.SetColumn(_panelA.Root, 0);
            Grid.SetColumn(divider,      1);
            Grid.SetColumn(_panelB.Root, 2);
            grid.Children.Add(_panelA.Root);
            grid.Children.Add(divider);
            grid.Children.Add(_panelB.Root);
            root.Children.Add(grid);
        }

        // ── Source group helper ───────────────────────────────────────────

        private class SourceGroup
        {
            /// <summary>
            /// 0 marks the host project. Other ids come from the rows and, through the OrderBy in
            /// the constructor, set the combo order.
            /// </summary>
            public long                  SourceId;
            public string                Label;
            public List<ClashCategoryRow> Rows;
        }

        // ── CategoryPanel ─────────────────────────────────────────────────

        private class CategoryPanel
        {
            /// <summary>
            /// Panel state: _selected holds checked keys across every source shown, _allRows lists
            /// the visible rows in display order for range picks, _selectedRows holds the
            /// highlighted rows, and _lastAnchorRow is where a Shift range starts.
            /// </summary>
            private readonly SolidColorBrush      _accent;
            private readonly List<SourceGroup>     _sources;
            /// <summary>
            /// Not cleared by RebuildList, so keys checked under one source stay selected after
            /// switching to another and back.
            /// </summary>
            private readonly HashSet<string>       _selected = new HashSet<string>();
            private readonly StackPanel            _listPanel = new StackPanel();
            private readonly HashSet<Grid>         _selectedRows = new HashSet<Grid>();
            private readonly List<Grid>            _allRows = new List<Grid>();
            private Grid                           _lastAnchorRow;

            public Border Root { get; }
            public HashSet<string> Selected => _selected;

            public CategoryPanel(string title, SolidColorBrush accent,
                                 List<SourceGroup> sources, ClashCategoryDialog owner,
                                 HashSet<string> initialSelected = null)
            {
                _accent  = accent;
                _sources = sources;

                // Copied item by item, so checking or unchecking never changes the caller's
                // initial set.
                if (initialSelected != null)
                    foreach (var k in initialSelected)
                        _selected.Add(k);

                var inner = new DockPanel { Margin = new Thickness(4) };

                // Header: title + source dropdown
                var hdr = new StackPanel { Margin = new Thickness(10, 10, 10, 8) };
                DockPanel.SetDock(hdr, Dock.Top);

                hdr.Children.Add(new TextBlock
                {
                    Text = title, FontWeight = FontWeights.Bold, FontSize = 12,
                    Foreground = accent, Margin = new Thickness(0, 0, 0, 6)
                });

                hdr.Children.Add(new TextBlock
                {
                    Text = "Categories from", FontSize = 10,
                    Foreground = SUB, Margin = new Thickness(0, 0, 0, 2)
                });

                // Labels are listed in sources order, so SelectedIndex doubles as an index into
                // sources in the SelectionChanged handler.
                var combo = new ComboBox
                {
                    ItemsSource = sources.Select(s => s.Label).ToList(),
                    SelectedIndex = 0, Height = 26, FontSize = 11
                };
                hdr.Children.Add(combo);
                inner.Children.Add(hdr);

                // Toolbar
                var toolbar = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 10, 6)
                };
                DockPanel.SetDock(toolbar, Dock.Top);

                var btnAll  = new Button { Content = "Select All", FontSize = 10,
                                           Padding = new Thickness(6,2,6,2), Margin = new Thickness(0,0,6,0),
                                           Background = Util.Rgb(55,55,55), Foreground = SUB,
                                           BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
                var btnNone = new Button { Content = "Clear", FontSize = 10,
                                           Padding = new Thickness(6,2,6,2),
                                           Background = Util.Rgb(55,55,55), Foreground = SUB,
                                           BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
                // Setting IsChecked raises Checked or Unchecked, whose handlers update _selected.
                // Only rows of the source now shown are touched; keys from other sources stay as
                // they are.
                btnAll.Click  += (s, e) => { foreach (var cb in _allRows.SelectMany(r => r.Children.OfType<CheckBox>())) cb.IsChecked = true;  };
                btnNone.Click += (s, e) => { foreach (var cb in _allRows.SelectMany(r => r.Children.OfType<CheckBox>())) cb.IsChecked = false; };
                toolbar.Children.Add(btnAll);
                toolbar.Children.Add(btnNone);
                inner.Children.Add(toolbar);

                // Scrollable category list
                var sv = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = _listPanel
                };
                inner.Children.Add(sv);

                Root = new Border { Child = inner };

                // Populate when source combo changes
                combo.SelectionChanged += (s, e) =>
                    RebuildList(sources[combo.SelectedIndex]);

                // Initial populate
                RebuildList(sources[0]);
            }

            /// <summary>
            /// Throws away every row and its highlight for the newly chosen source. Check marks
            /// come back from _selected, so earlier choices reappear.
            /// </summary>
            private void RebuildList(SourceGroup source)
            {
                _listPanel.Children.Clear();
                _allRows.Clear();
                _selectedRows.Clear();
                // The anchor points into the old row list. Keeping it would let a Shift range use
                // a row that is no longer in _allRows.
                _lastAnchorRow = null;

                if (source.Rows.Count == 0)
                {
                    _listPanel.Children.Add(new TextBlock
                    {
                        Text = "No clashable categories in this source.",
                        FontSize = 11, Foreground = SUB,
                        Margin = new Thickness(14, 12, 14, 12)
                    });
                    return;
                }

                // The row index drives the stripe colour, so stripes always alternate from the top
                // of the list.
                for (int i = 0; i < source.Rows.Count; i++)
                    _listPanel.Children.Add(BuildRow(source.Rows[i], i));
            }

            private Grid BuildRow(ClashCategoryRow r, int idx)
            {
                // The stripe brush is stored in Tag so DeselectRow and ClearSelection can restore
                // it after the SELECT highlight.
                var bg  = idx % 2 == 0 ? ROW_A : ROW_B;
                var row = new Grid { Background = bg, Tag = bg };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });

                var lbl = new TextBlock
                {
                    Text = $"{r.Category.Name}  ({r.ElementCount})",
                    Margin = new Thickness(14, 8, 8, 8),
                    FontSize = 11, Foreground = TEXT,
                    VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
                };
                row.Children.Add(lbl);

                // Starts checked when the key is already in _selected. The handlers below are
                // attached after this, and they keep the set in step with later toggles.
                var cb = new CheckBox
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center,
                    IsChecked           = _selected.Contains(r.Key)
                };
                Grid.SetColumn(cb, 1);
                row.Children.Add(cb);
                cb.Checked   += (s, e) => _selected.Add(r.Key);
                cb.Unchecked += (s, e) => _selected.Remove(r.Key);

                _allRows.Add(row);

                // Clicks on the label area only change the highlight, never the check state.
                // Marking the event handled stops it from bubbling further.
                row.MouseLeftButtonDown += (s, e) =>
                {
                    bool ctrl  = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
                    bool shift = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift)   != 0;
                    ApplySelectionClick(row, ctrl, shift);
                    e.Handled = true;
                };

                // The preview event fires before the checkbox toggles itself, which lets this
                // handler decide whether the normal toggle happens.
                cb.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    bool ctrl  = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
                    bool shift = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift)   != 0;
                    // With Ctrl or Shift held, a checkbox click acts as a row-highlight click.
                    // Marking it handled stops the box from toggling.
                    if (ctrl || shift)
                    {
                        ApplySelectionClick(row, ctrl, shift);
                        e.Handled = true;
                        return;
                    }

                    // Applying to a group needs at least two highlighted rows, including this one.
                    // For example, with three rows highlighted and the clicked box unchecked,
                    // newState is true and all three become checked.
                    if (_selectedRows.Contains(row) && _selectedRows.Count > 1)
                    {
                        bool newState = !(cb.IsChecked ?? false);
                        foreach (var selRow in _selectedRows)
                        {
                            var selCb = selRow.Children.OfType<CheckBox>().First();
                            selCb.IsChecked = newState;
                        }
                        // Handled stops the clicked box from toggling a second time after the loop
                        // has already set it.
                        e.Handled = true;
                    }
                    else
                    {
                        // A plain click outside a multi-row highlight moves the highlight to this
                        // row. The event is left unhandled, so the checkbox toggles as usual.
                        ClearSelection();
                        SelectRow(row);
                        _lastAnchorRow = row;
                    }
                };

                return row;
            }

            /// <summary>
            /// Shift needs an anchor. Without one, the click falls through to the Ctrl or plain
            /// branch and sets the anchor there.
            /// </summary>
            private void ApplySelectionClick(Grid row, bool ctrl, bool shift)
            {
                if (shift && _lastAnchorRow != null)
                {
                    // The range is taken from _allRows indices and includes both ends. For
                    // example, anchor at index 5 and click at index 2 swap to 2 and 5, then
                    // highlight rows 2, 3, 4 and 5.
                    int a = _allRows.IndexOf(_lastAnchorRow);
                    int b = _allRows.IndexOf(row);
                    if (a > b) { int tmp = a; a = b; b = tmp; }
                    // Plain Shift replaces the highlight, while Ctrl+Shift adds the range to it.
                    // The anchor stays put either way, so repeated Shift clicks grow or shrink
                    // from the same row.
                    if (!ctrl) ClearSelection();
                    for (int idx = a; idx <= b; idx++)
                        SelectRow(_allRows[idx]);
                }
                else if (ctrl)
                {
                    // Ctrl toggles only this row's highlight and moves the anchor here for the
                    // next Shift range.
                    if (_selectedRows.Contains(row)) DeselectRow(row);
                    else SelectRow(row);
                    _lastAnchorRow = row;
                }
                else
                {
                    ClearSelection();
                    SelectRow(row);
                    _lastAnchorRow = row;
                }
            }

            /// <summary>
            /// Highlighting only changes the background and set membership. It never touches the
            /// checkbox or _selected.
            /// </summary>
            private void SelectRow(Grid row)
            {
                _selectedRows.Add(row);
                row.Background = SELECT;
            }

            private void DeselectRow(Grid row)
            {
                _selectedRows.Remove(row);
                // Restores the stripe brush saved in Tag by BuildRow.
                row.Background = (SolidColorBrush)row.Tag;
            }

            /// <summary>
            /// Resets every highlighted row's background before emptying the set. Clearing first
            /// would lose track of which rows to repaint.
            /// </summary>
            private void ClearSelection()
            {
                foreach (var row in _selectedRows)
                    row.Background = (SolidColorBrush)row.Tag;
                _selectedRows.Clear();
            }
        }

        // ── Shared button factory ─────────────────────────────────────────

        private static Button MakeBtn(string label, SolidColorBrush bg, Brush fg, int width)
        {
            // The left margin spaces the buttons in the right-aligned strip. Width comes from the
            // caller, for example 80 for Cancel and 140 for the OK button.
            var b = new Button { Content = label, Width = width, Height = 32,
                                 Margin = new Thickness(6, 0, 0, 0),
                                 Background = bg, Foreground = fg,
                                 FontSize = 11, BorderThickness = new Thickness(0),
                                 Cursor = System.Windows.Input.Cursors.Hand };
            return b;
        }
    }
}
