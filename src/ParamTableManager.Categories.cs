/*
 * Builds the Categories tab toolbar and the handlers that give parameter rows their categories,
 * either through a dialog or by dragging one row's categories onto other rows. Target rows come
 * from the grid selection, the checked visible rows or a drop target. Live-only rows that CanAdopt
 * rejects are dropped from every group. Every change goes through SetCategories, and the caller
 * then refreshes the view, updates the counts and sets a status line. Between mouse-down and
 * mouse-move, the drag source and start point are held in _catDragSrc and _catDragStart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DRABEBEX
{
    internal partial class SharedParamsManagerWindow
    {
        /// <summary>
        /// The search box docks right and the button stack docks left. Because LastChildFill is
        /// set, the stack (added last) fills the remaining width. The bar starts collapsed.
        /// </summary>
        private UIElement BuildCatToolbar()
        {
            //----------- the categories tab: search + batch assignment -----------
            var bar = new Border { Background = SpTheme.PANEL,
                                    BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(0,0,0,1),
                                    Padding = new Thickness(10,8,10,8), Visibility = Visibility.Collapsed };
            DockPanel dk = new DockPanel { LastChildFill = true };

            Border sb = new Border { Width = 230, Height = 28, Background = SpTheme.CARD,
                                      BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(1),
                                      CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center };
            // The star column holds the text box and its hint, overlaid in the same cell, and the
            // auto-sized column holds the icon.
            Grid sg = new Grid();
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _catSearch = new TextBox { Background = Brushes.Transparent, Foreground = SpTheme.TEXT, CaretBrush = SpTheme.TEXT,
                BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6,0,6,0), FontSize = 11 };
            // The hint is not hit-testable, so clicks on it reach the text box underneath.
            _catSearchHint = new TextBlock { Text = "Search", Foreground = SpTheme.SUB, FontSize = 11,
                IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8,0,0,0) };
            // The hint shows only while the box is empty, and every text change reruns
            // ApplyFilters.
            _catSearch.TextChanged += (s, e) => { _catSearchHint.Visibility = _catSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; ApplyFilters(); };
            TextBlock sicon = new TextBlock { Text = "\uE721", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Foreground = SpTheme.SUB, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,0,8,0) };
            Grid.SetColumn(sicon, 1);
            sg.Children.Add(_catSearch);
            sg.Children.Add(_catSearchHint);
            sg.Children.Add(sicon);
            sb.Child = sg;
            DockPanel.SetDock(sb, Dock.Right);
            dk.Children.Add(sb);

            StackPanel tb = new StackPanel { Orientation = Orientation.Horizontal };
            tb.VerticalAlignment = VerticalAlignment.Center;
            // The "+" and "Assign Categories" buttons share one click handler and one tooltip, so
            // they behave the same.
            Button btnAdd = SpTheme.MakeButton("+", SpTheme.ACCENT, 32);
            Button btnAssign = SpTheme.MakeButton("Assign Categories", SpTheme.CARD, 0);
            btnAdd.Height = 30; btnAssign.Height = 30;
            btnAdd.FontSize = 16; btnAdd.FontWeight = FontWeights.Bold; btnAdd.Padding = new Thickness(0);
            btnAdd.Margin = new Thickness(0);
            btnAssign.Margin = new Thickness(0,0,8,0);
            btnAdd.ToolTip = btnAssign.ToolTip = "Check one or more parameters, then choose their categories";
            btnAdd.Click += OnCatAssignClick;
            btnAssign.Click += OnCatAssignClick;
            tb.Children.Add(btnAdd);
            tb.Children.Add(btnAssign);

            Button btnIE = SpTheme.MakeButton("Import/Export  ▾", SpTheme.CARD, 0);
            btnIE.Height = 30;
            btnIE.Margin = new Thickness(0,0,12,0);
            // The menu is rebuilt on each click. Its items call the existing handlers with btnIE
            // as the sender and a fresh RoutedEventArgs.
            btnIE.Click += (s, e) => {
                ContextMenu m = NewDarkMenu();
                AddPmItem(m, "Export to Excel", () => OnExportExcel(btnIE, new RoutedEventArgs()));
                AddPmItem(m, "Import from Excel", () => OnImportExcel(btnIE, new RoutedEventArgs()));
                m.Items.Add(new Separator());
                AddPmItem(m, "Export Shared Parameters", () => OnExport(btnIE, new RoutedEventArgs()));
                AddPmItem(m, "Import Shared Parameters", () => OnImport(btnIE, new RoutedEventArgs()));
                m.PlacementTarget = btnIE; m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; m.IsOpen = true;
            };
            tb.Children.Add(btnIE);

            _chkShowExistingCat = new CheckBox { Content = "Show Existing Parameters", IsChecked = true,
                                            FontSize = 11, Foreground = SpTheme.TEXT,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Cursor = System.Windows.Input.Cursors.Hand };
            // themed checkbox template
            try { _chkShowExistingCat.Style = (Style)Util.DarkComboResourceDict()[typeof(CheckBox)]; }
            catch { }
            // These helpers keep this checkbox and the Parameters tab checkbox in step. Each one
            // writes only when the other box differs, so the mirrored Checked/Unchecked events
            // stop after one round instead of looping.
            void TickCatShow() { if (_chkShowExisting != null && _chkShowExisting.IsChecked != true) _chkShowExisting.IsChecked = true; }
            void TickParamShow() { if (_chkShowExistingCat != null && _chkShowExistingCat.IsChecked != false) _chkShowExistingCat.IsChecked = false; }
            _chkShowExistingCat.Checked += (s, e) => TickCatShow();
            _chkShowExistingCat.Unchecked += (s, e) => { if (_chkShowExisting != null && _chkShowExisting.IsChecked != false) _chkShowExisting.IsChecked = false; };
            // If _chkShowExisting does not exist yet, only this box's changes are wired, so
            // syncing goes in one direction.
            if (_chkShowExisting != null)
            {
                _chkShowExisting.Checked += (s, e) => { if (_chkShowExistingCat.IsChecked != true) _chkShowExistingCat.IsChecked = true; };
                _chkShowExisting.Unchecked += (s, e) => TickParamShow();
            }
            tb.Children.Add(_chkShowExistingCat);
            DockPanel.SetDock(tb, Dock.Left);
            dk.Children.Add(tb);

            bar.Child = dk;
            return bar;
        }

        /// <summary>
        /// The targets follow SelectedOrChecked's rules, so checked rows can take priority over the
        /// grid selection.
        /// </summary>
        private void OnCatAssignClick(object s, RoutedEventArgs e)
        {
            var targets = SelectedOrChecked();
            if (targets.Count == 0) { DrabebexMsg.Box("Check (or select) one or more parameters first."); return; }
            AssignCategoriesTo(targets);
        }

        /// <summary>Inline row button — acts on that row's parameter.</summary>
        private void OnCatRowButton(object sender, RoutedEventArgs e)
        {
            // The click may come from an element inside the button, so the row's parameter is read
            // from the inherited DataContext. Marking the event handled keeps it from bubbling
            // further.
            FrameworkElement fe = e.OriginalSource as FrameworkElement ?? sender as FrameworkElement;
            SpParamEntry p = fe?.DataContext as SpParamEntry;
            if (p == null) return;
            e.Handled = true;
            AssignCategoriesTo(new List<SpParamEntry> { p });
        }

        /// <summary>Opens the category dialog and applies the chosen categories to the target parameters.</summary>
        private void AssignCategoriesTo(List<SpParamEntry> targets)
        {
            // Categories only apply to project documents, so null and family documents are refused
            // before the dialog opens.
            if (_doc == null) { DrabebexMsg.Box("No active Revit document."); return; }
            if (_doc.IsFamilyDocument)
            { DrabebexMsg.Box("This is a family document — a family belongs to one category, so categories do not apply here."); return; }

            // A live-only row stays eligible only when CanAdopt accepts it. The number of skipped
            // rows is added to the final status message.
            var eligible = targets.Where(p => !p.IsLiveOnly || CanAdopt(p)).ToList();
            int skipped = targets.Count - eligible.Count;
            if (eligible.Count == 0)
            { DrabebexMsg.Box("The selected parameter(s) are not shared parameters (no GUID) and cannot be re-assigned here."); return; }

            // The dialog is pre-ticked with the union of all targets' current categories,
            // case-insensitively. For example, "Walls, Doors" on one row and "doors" on another
            // give {Walls, Doors}.
            var pre = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in eligible) foreach (string n in SplitCats(p.AssignedCats)) pre.Add(n);

            string title = eligible.Count == 1
                ? "Assign Categories — " + eligible[0].Name
                : "Assign Categories — " + eligible.Count + " parameters";
            var dlg = new SpPmCategoryDialog(_doc, title, pre) { Owner = this };
            // If the dialog is cancelled or returns no list, nothing is changed.
            if (dlg.ShowDialog() != true || dlg.SelectedNames == null) return;

            foreach (var p in eligible) SetCategories(p, dlg.SelectedNames);
            // Refreshing the view lets filtering and sorting pick up the new category strings.
            _cvs.View?.Refresh();
            UpdatePmCounts();
            SetStatus("Categories set for " + eligible.Count + " parameter(s): " + dlg.SelectedNames.Count
                + " categories." + (skipped > 0 ? " (" + skipped + " model-only row(s) skipped)" : ""));
        }

        /// <summary>
        /// Splits a comma-joined category string, trims each piece and drops empty pieces. For
        /// example, " Walls, ,Doors " gives [Walls, Doors]. A null input gives an empty list.
        /// </summary>
        private static List<string> SplitCats(string joined)
        {
            return (joined ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
        }

        /// <summary>Sets the categories column, marks applied rows as modified and queues
        /// the parameter for adoption.</summary>
        private void SetCategories(SpParamEntry p, List<string> names)
        {
            // The check compares the exact joined text, so the same names in a different order
            // count as a change. For example, [Doors, Walls] against "Walls, Doors" is rewritten.
            // An identical string returns early, so the row is not notified and adoption is not
            // queued.
            string joined = string.Join(", ", names);
            if (joined == p.AssignedCats) return;
            p.AssignedCats = joined;
            // Only "Applied" rows become "Modified". Every other status is left as it is.
            if (p.ProjectStatus == "Applied") p.ProjectStatus = "Modified";
            p.Notify();
            QueueAdopt(p);
        }

        /// <summary>
        /// Visual parents are followed for Visual and Visual3D nodes. Other nodes, such as text
        /// content elements, have no visual parent, so their logical parent is used instead.
        /// </summary>
        private static T PmFindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T t) return t;
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        /// <summary>
        /// The source is cleared first, so a press outside a valid cell never leaves a stale source
        /// behind. A drag can start only from the "Categories" column, which is found by its header
        /// text, and only on a row with non-empty categories.
        /// </summary>
        private void OnCatDragDown(object s, MouseButtonEventArgs e)
        {
            _catDragSrc = null;
            if (_activeTab != "CATEGORIES") return;
            DependencyObject orig = e.OriginalSource as DependencyObject;
            DataGridCell cell = PmFindAncestor<DataGridCell>(orig);
            if (cell == null || cell.Column == null || (cell.Column.Header as string) != "Categories") return;
            DataGridRow row = PmFindAncestor<DataGridRow>(orig);
            SpParamEntry src = row?.Item as SpParamEntry;
            if (src == null || string.IsNullOrEmpty(src.AssignedCats)) return;
            _catDragSrc = src;
            _catDragStart = e.GetPosition(null);
        }

        private void OnCatDragMove(object s, MouseEventArgs e)
        {
            if (_catDragSrc == null) return;
            // If the button is released before the threshold is crossed, the pending drag is
            // cancelled.
            if (e.LeftButton != MouseButtonState.Pressed) { _catDragSrc = null; return; }
            Point cur = e.GetPosition(null);
            // The drag begins once the pointer passes the system minimum drag distance on either
            // axis.
            if (Math.Abs(cur.X - _catDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(cur.Y - _catDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            SpParamEntry src = _catDragSrc;
            // The source is cleared before DoDragDrop, which blocks until the drop finishes, so
            // further moves cannot start a second drag.
            _catDragSrc = null;
            // Only the GUID text travels with the drag. OnCatDrop maps it back to the first
            // parameter in _allParams with a matching GUID.
            DataObject data = new DataObject("DrabebexCatSrc", src.Guid.ToString());
            DragDrop.DoDragDrop(_grid, data, DragDropEffects.Copy);
        }

        private void OnCatDragOver(object s, DragEventArgs e)
        {
            // Copy is offered only on the Categories tab and only for this custom data format. Any
            // other drag shows no-drop.
            e.Effects = (_activeTab == "CATEGORIES" && e.Data.GetDataPresent("DrabebexCatSrc"))
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnCatDrop(object s, DragEventArgs e)
        {
            if (_activeTab != "CATEGORIES" || !e.Data.GetDataPresent("DrabebexCatSrc")) return;
            string key = e.Data.GetData("DrabebexCatSrc") as string;
            SpParamEntry src = _allParams.FirstOrDefault(p => p.Guid.ToString() == key);
            DataGridRow row = PmFindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            SpParamEntry tgt = row?.Item as SpParamEntry;
            // Dropping a row onto itself, or onto space outside any row, does nothing.
            if (src == null || tgt == null || ReferenceEquals(src, tgt)) return;
            if (_doc != null && _doc.IsFamilyDocument) return;

            List<string> names = SplitCats(src.AssignedCats);

            // a checked drop target takes all checked rows along; otherwise only the drop target
            List<SpParamEntry> group;
            // For example, say the target and two other visible rows are checked, and one of those
            // two is the drag source. The source is then filtered out below, and two rows receive
            // the categories. Checked rows hidden by the filter are left out.
            if (!tgt.Checked) group = new List<SpParamEntry> { tgt };
            else group = VisibleParams().Where(p => p.Checked).ToList();

            // never write into the source parameter itself
            group = group.Where(p => (!p.IsLiveOnly || CanAdopt(p)) && !ReferenceEquals(p, src)).ToList();
            if (group.Count == 0)
            { SetStatus("Nothing to copy to (non-shared rows cannot be re-assigned)."); return; }

            foreach (SpParamEntry p in group) SetCategories(p, names);
            _cvs.View?.Refresh();
            UpdatePmCounts();
            SetStatus("Copied " + names.Count + " categories from " + src.Name
                + " to " + group.Count + " parameter(s).");
        }

        /// <summary>Other rows that an edit on the Parameters tab applies to: the checked rows
        /// when the edited row is checked, else the (snapshot) selection; null when single.</summary>
        private List<SpParamEntry> ResolveEditPeers(SpParamEntry src)
        {
            // Peers exist only on the Parameters tab. Any other tab returns null.
            if (_activeTab != "PARAMETERS") return null;
            List<SpParamEntry> group = null;
            // Checked rows take precedence, but only when more than one visible row is checked.
            if (src.Checked)
            {
                var checkedRows = VisibleParams().Where(p => p.Checked).ToList();
                if (checkedRows.Count > 1) group = checkedRows;
            }
            if (group == null)
            {
                // The snapshot is used only if it still contains the edited row. Otherwise the
                // grid's current selection is used.
                var selected = _selSnapshot != null && _selSnapshot.Contains(src)
                    ? _selSnapshot
                    : _grid.SelectedItems.OfType<SpParamEntry>().ToList();
                if (selected.Count > 1 && selected.Contains(src)) group = selected;
            }
            if (group == null) return null;
            // The edited row and non-adoptable live-only rows are removed, so this can return an
            // empty list rather than null.
            return group.Where(p => !ReferenceEquals(p, src) && (!p.IsLiveOnly || CanAdopt(p))).ToList();
        }

        private IEnumerable<SpParamEntry> VisibleParams()
        {
            // With no view, every parameter is returned. Otherwise the result follows the view's
            // current filter and sort order.
            if (_cvs.View == null) return _allParams.ToList();
            return _cvs.View.OfType<SpParamEntry>().ToList();
        }

        private List<SpParamEntry> SelectedOrChecked(bool preferGrid = false)
        {
            var selected = _grid.SelectedItems.OfType<SpParamEntry>().ToList();
            // On these two tabs, a non-empty grid selection wins only when preferGrid or
            // _selPreferGrid is set. Otherwise checked visible rows are used, and the selection is
            // the fallback. On every other tab, the selection is returned directly.
            if (_activeTab == "PARAMETERS" || _activeTab == "CATEGORIES")
            {
                if ((preferGrid || _selPreferGrid) && selected.Count > 0) return selected;
                var checkedRows = VisibleParams().Where(p => p.Checked).ToList();
                if (checkedRows.Count > 0) return checkedRows;
            }
            return selected;
        }
    }
}
