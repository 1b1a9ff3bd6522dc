/*
 * Builds the manager tab's toolbar, the grid's context menu, its right-click and double-click
 * handling, the counts line, the Apply action and in-place cell editing, plus a family type bar
 * shown only for family documents. Toolbar and grid menus are built through NewDarkMenu and
 * AddPmItem, and their items call existing handlers with a fresh RoutedEventArgs. The grid menu
 * keeps its three items in fields so that UpdatePmMenuForSelection can relabel them once
 * OnGridRightClick has settled the selection. Name edits pass through OnPmBeginEdit, which records
 * the old name or cancels the edit, and then through OnPmCellEditEnding, which validates the name
 * and queues the rename work on the dispatcher. Family type and cell changes call SpRevitHelper
 * and then RefreshLiveProjectParameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DRABEBEX;

internal partial class SharedParamsManagerWindow : Window
{
    /// <summary>
    /// Returns a bordered bar with the search box docked right and the button row filling the rest;
    /// in a family document the family type bar is stacked above that row.
    /// </summary>
    private UIElement BuildPmToolbar()
    {
        var bar = new Border
        {
            Background = SpTheme.PANEL,
            BorderBrush = SpTheme.BORDER,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 8, 10, 8),
        };
        // The search box is added before the left panel, so Dock.Right claims its width first and
        // the left panel, as the last child, fills the remaining space.
        var dock = new DockPanel { LastChildFill = true };

        // --- Search box (right) with placeholder
        var searchWrap = new Border
        {
            Width = 230,
            Height = 28,
            Background = SpTheme.CARD,
            BorderBrush = SpTheme.BORDER,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The star column holds the text box and its hint laid over each other, both in column 0,
        // while the auto column holds the icon.
        var searchGrid = new Grid();
        searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _pmSearch = new TextBox
        {
            Background = Brushes.Transparent,
            Foreground = SpTheme.TEXT,
            CaretBrush = SpTheme.TEXT,
            BorderThickness = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 0, 6, 0),
            FontSize = 11,
        };
        _pmSearchHint = new TextBlock
        {
            Text = "Search",
            Foreground = SpTheme.SUB,
            FontSize = 11,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        // Hidden rather than Collapsed keeps the layout steady, and every change to the text,
        // including clearing it, runs ApplyFilters again.
        _pmSearch.TextChanged += (s, e) => { _pmSearchHint.Visibility = _pmSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden; ApplyFilters(); };
        var glass = new TextBlock
        {
            Text = "\uE721",
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            Foreground = SpTheme.SUB,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(glass, 1);
        searchGrid.Children.Add(_pmSearch);
        // The hint is added after the text box so it draws on top, and IsHitTestVisible false lets
        // clicks pass through it to the text box.
        searchGrid.Children.Add(_pmSearchHint);
        searchGrid.Children.Add(glass);
        searchWrap.Child = searchGrid;
        DockPanel.SetDock(searchWrap, Dock.Right);
        dock.Children.Add(searchWrap);

        // --- Left: [+] [Add Parameter] [Import/Export ▾] [Batch Actions ▾]
        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // Both add buttons share OnAddParam.
        var btnAdd = SpTheme.MakeButton("+", SpTheme.ACCENT, 32);
        var btnAddParam = SpTheme.MakeButton("Add Parameter", SpTheme.CARD, 0);
        btnAdd.Height = 30; btnAddParam.Height = 30;
        btnAdd.FontSize = 16; btnAdd.FontWeight = FontWeights.Bold;
        btnAdd.Padding = new Thickness(0);
        btnAdd.Margin = new Thickness(0);
        btnAddParam.Margin = new Thickness(0, 0, 8, 0);
        btnAdd.Click += OnAddParam;
        btnAddParam.Click += OnAddParam;
        left.Children.Add(btnAdd);
        left.Children.Add(btnAddParam);

        var btnIE = SpTheme.MakeButton("Import/Export  \u25be", SpTheme.CARD, 0);
        btnIE.Height = 30; btnIE.Margin = new Thickness(0, 0, 8, 0);
        // The menu is rebuilt on each click and opened below the button, and each item passes the
        // button as sender.
        btnIE.Click += (s, e) =>
        {
            var m = NewDarkMenu();
            AddPmItem(m, "Export to Excel", () => OnExportExcel(btnIE, new RoutedEventArgs()));
            AddPmItem(m, "Import from Excel", () => OnImportExcel(btnIE, new RoutedEventArgs()));
            m.Items.Add(new Separator());
            AddPmItem(m, "Export Shared Parameters", () => OnExport(btnIE, new RoutedEventArgs()));
            AddPmItem(m, "Import Shared Parameters", () => OnImport(btnIE, new RoutedEventArgs()));
            m.PlacementTarget = btnIE; m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            m.IsOpen = true;
        };
        left.Children.Add(btnIE);

        var btnBatch = SpTheme.MakeButton("Batch Actions  \u25be", SpTheme.CARD, 0);
        btnBatch.Height = 30; btnBatch.Margin = new Thickness(0, 0, 12, 0);
        btnBatch.Click += (s, e) =>
        {
            var m = NewDarkMenu();
            AddPmItem(m, "Duplicate Parameters", () => OnPmBatchDuplicate(btnBatch, new RoutedEventArgs()));
            AddPmItem(m, "Delete Parameters", () => OnDeleteParam(btnBatch, new RoutedEventArgs()));
            m.Items.Add(new Separator());
            // This item refreshes the live project parameters directly instead of going through a
            // named handler.
            AddPmItem(m, "Refresh from Project", () => { RefreshLiveProjectParameters(); SetStatus("Live project parameters refreshed."); });
            m.PlacementTarget = btnBatch; m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            m.IsOpen = true;
        };
        left.Children.Add(btnBatch);

        _chkShowExisting = new CheckBox
        {
            Content = "Show Existing Parameters",
            IsChecked = true,
            FontSize = 11,
            Foreground = SpTheme.TEXT,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
        };
        // If the dictionary has no CheckBox style, or the entry is not a Style, the exception is
        // swallowed and the default style stays.
        try { _chkShowExisting.Style = (Style)Util.DarkComboResourceDict()[typeof(CheckBox)]; } catch { }
        // Ticking and unticking both refilter the grid.
        _chkShowExisting.Checked += (s, e) => ApplyFilters();
        _chkShowExisting.Unchecked += (s, e) => ApplyFilters();
        left.Children.Add(_chkShowExisting);

        DockPanel.SetDock(left, Dock.Left);
        dock.Children.Add(left);

        // A null document falls through to the plain toolbar.
        if (_doc != null && _doc.IsFamilyDocument)
        {
            var bars = new StackPanel();
            bars.Children.Add(BuildFamTypeBar());
            bars.Children.Add(dock);
            bar.Child = bars;
        }
        else bar.Child = dock;
        return bar;
    }

    private static ContextMenu NewDarkMenu()
    {
        var m = new ContextMenu { Background = SpTheme.CARD, BorderBrush = SpTheme.BORDER, Foreground = SpTheme.TEXT };
        return m;
    }

    /// <summary>
    /// Items are appended in call order, and BuildPmGridMenu relies on that order when it reads
    /// them back by index.
    /// </summary>
    private static void AddPmItem(ContextMenu m, string header, Action act)
    {
        var it = new MenuItem
        {
            Header = header,
            Foreground = SpTheme.TEXT,
            Background = SpTheme.CARD,
            FontSize = 11,
            Padding = new Thickness(8, 4, 8, 4),
        };
        it.Click += (s, e) => act();
        m.Items.Add(it);
    }

    private ContextMenu BuildPmGridMenu()
    {
        var m = NewDarkMenu();
        AddPmItem(m, "Edit Parameter", () => OnEditParam(_grid, new RoutedEventArgs()));
        // The flag stays raised only for the length of the call and is reset in finally even if
        // the handler throws; more than one selected row sends the call to the batch duplicate
        // handler.
        AddPmItem(m, "Duplicate Parameter", () => { _selPreferGrid = true; try { if (_grid.SelectedItems.Count > 1) OnPmBatchDuplicate(_grid, new RoutedEventArgs()); else OnDuplicateParam(_grid, new RoutedEventArgs()); } finally { _selPreferGrid = false; } });
        AddPmItem(m, "Delete Parameter", () => { _selPreferGrid = true; try { OnDeleteParam(_grid, new RoutedEventArgs()); } finally { _selPreferGrid = false; } });
        // The indexes 0, 1 and 2 match the order of the AddPmItem calls above, so inserting an
        // item earlier would break these casts.
        _miPmEdit = (MenuItem)m.Items[0];
        _miPmDup = (MenuItem)m.Items[1];
        _miPmDel = (MenuItem)m.Items[2];
        return m;
    }

    /// <summary>
    /// Does nothing until BuildPmGridMenu has run. With 3 rows selected, Edit is disabled and the
    /// labels read "Duplicate 3 Parameters" and "Delete 3 Parameters"; with 0 or 1 selected, Edit
    /// stays enabled and the labels are singular.
    /// </summary>
    private void UpdatePmMenuForSelection()
    {
        if (_miPmDel == null)
            return;
        int n = _grid.SelectedItems.Count;
        _miPmEdit.IsEnabled = n <= 1;
        _miPmDup.Header = n > 1 ? "Duplicate " + n + " Parameters" : "Duplicate Parameter";
        _miPmDel.Header = n > 1 ? "Delete " + n + " Parameters" : "Delete Parameter";
    }

    private void OnGridRightClick(object s, MouseButtonEventArgs e)
    {
        DependencyObject d = e.OriginalSource as DependencyObject;
        // Walks up from the clicked element, using the visual parent for Visual and Visual3D and
        // the logical parent otherwise, for content elements that are not in the visual tree.
        while (d != null && !(d is DataGridRow))
            d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        DataGridRow row = d as DataGridRow;
        if (row == null)
            return;
        var clicked = row.Item as SpParamEntry;
        // If the clicked row is ticked and more than one visible row is ticked, the selection
        // becomes every ticked visible row. For example, with 4 rows ticked, right-clicking one of
        // them selects all 4 and the menu offers "Delete 4 Parameters".
        if (clicked != null && clicked.Checked)
        {
            var ck = VisibleParams().Where(p => p.Checked).ToList();
            if (ck.Count > 1)
            {
                _grid.SelectedItems.Clear();
                foreach (var p in ck)
                    _grid.SelectedItems.Add(p);
                UpdatePmMenuForSelection();
                return;
            }
        }
        // Right-clicking an unselected row makes it the only selection, while right-clicking a row
        // that is already selected keeps the current multi-selection.
        if (!row.IsSelected)
        {
            _grid.SelectedItems.Clear();
            row.IsSelected = true;
        }
        UpdatePmMenuForSelection();
    }

    private void OnGridDoubleClick(object s, MouseButtonEventArgs e)
    {
        // The Parameter Name cell (display or edit mode) must stay renameable on
        // double-click — every other grid surface treats a row double-click as "edit".
        DependencyObject d = e.OriginalSource as DependencyObject;
        // The walk stops at the first ancestor that decides the outcome, and a cell is always met
        // before its row.
        while (d != null)
        {
            // Outside _pmLayout the name cell gets no exemption and behaves like any other cell.
            if (d is DataGridCell c && _pmLayout)
            {
                var hdr = (c.Column != null ? c.Column.Header as string : null);
                if (hdr == "Parameter Name") return;
            }
            if (d is Button) return;   // Clicked a button inside the cell — let its Click handler run
            if (d is DataGridRow row)
            {
                var p = row.Item as SpParamEntry;
                if (_activeTab == "CATEGORIES")
                {
                    if (p != null) AssignCategoriesTo(new List<SpParamEntry> { p });
                    return;   // Don't fire Edit Parameter when the Categories tab is active
                }
                // OnEditParam receives null event args here.
                OnEditParam(s, null);
                return;
            }
            // Interactive controls found before the row end the walk, so their own double-click
            // behavior wins over Edit.
            if (d is DataGridColumnHeader || d is CheckBox || d is ComboBox || d is ToggleButton || d is TextBox)
                return;
            d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
    }

    /// <summary>
    /// The panel tabs supply their own counts text. Otherwise "modify" counts every status that is
    /// neither "Not Applied" nor "Applied"; for example, 10 total with 3 not applied and 5 applied
    /// gives modify 2.
    /// </summary>
    private void UpdatePmCounts()
    {
        if (_pmCounts == null)
            return;
        if (_activeTab == "ONEPARAMETER" && _opPanel != null) { _pmCounts.Text = _opPanel.CountsText(); return; }
        if (_activeTab == "SHARED EDITOR" && _sePanel != null) { _pmCounts.Text = _sePanel.CountsText(); return; }
        if (_activeTab == "TRANSFER" && _xferPanel != null) { _pmCounts.Text = _xferPanel.CountsText(); return; }
        if (_activeTab == "FAMILIES" && _famPanel != null) { _pmCounts.Text = _famPanel.CountsText(); return; }
        int tot = _allParams.Count;
        int cr = _allParams.Count(p => p.ProjectStatus == "Not Applied");
        int ex = _allParams.Count(p => p.ProjectStatus == "Applied");
        int md = tot - cr - ex;
        _pmCounts.Text =
            "Total number of parameters: " + tot +
            "  |  create: " + cr +
            "  |  modify: " + md +
            "  |  existing: " + ex;
    }

    /// <summary>
    /// The panel tabs hand Apply to their own panel, and only the manager tab continues to the
    /// project apply below.
    /// </summary>
    private void OnPmApply(object s, RoutedEventArgs e)
    {
        if (_activeTab == "SHARED EDITOR")
        {
            if (_sePanel != null) _sePanel.Save();
            return;
        }
        if (_activeTab == "TRANSFER")
        {
            if (_xferPanel != null) _xferPanel.Apply();
            return;
        }
        if (_activeTab == "FAMILIES")
        {
            if (_famPanel != null) _famPanel.Apply();
            return;
        }

        // MANAGER: nothing ticked -> apply every pending/modified definition.
        if (SelectedOrChecked(false).Count == 0)
        {
            // When nothing is ticked, every entry that is not live-only and not yet Applied is
            // ticked, so the apply below acts on all pending work.
            var pending = _allParams.Where(p => !p.IsLiveOnly && p.ProjectStatus != "Applied").ToList();
            if (pending.Count == 0) { SetStatus("Nothing to apply."); return; }
            foreach (var p in pending) p.Checked = true;
            _cvs.View?.Refresh();
        }

        // The targets are captured before applying so their statuses can be checked afterwards.
        // For example, 4 targets with 3 ending as Applied gives 75; no targets reports 100.
        var targets = SelectedOrChecked(false).ToList();
        SetPmProgress(0);
        OnApplyToProject(s, e);
        int done = targets.Count(p => p.ProjectStatus == "Applied");
        SetPmProgress(targets.Count == 0 ? 100 : (int)System.Math.Round(100.0 * done / targets.Count));

        // All ticks are cleared afterwards, including those set automatically above.
        foreach (var p in _allParams) p.Checked = false;
        _cvs.View?.Refresh();
    }

    /// <summary>
    /// Any property change on an entry recomputes the counts line.
    /// </summary>
    private void OnPmEntryChanged(object sender, PropertyChangedEventArgs e)
    {
        UpdatePmCounts();
    }

    /// <summary>Write a family cell edit (Formula/Value) back to the family and refresh the live project parameters.</summary>
    private void OnFamCellCommit(DataGridCellEditEndingEventArgs e, SpParamEntry p, TextBox tb, string hdr)
    {
        // The comparison is ordinal and treats a null current value as empty, so an unchanged or
        // cancelled edit writes nothing to the family.
        string val = tb.Text ?? "";
        string cur = hdr == "Formula" ? p.Formula : p.ValueText;
        if (string.Equals(val, cur ?? "", StringComparison.Ordinal))
            return;   // cancel / unchanged
        string err;
        bool ok = hdr == "Formula" ? SpRevitHelper.FamSetFormula(_doc, p.Name, val, out err) : SpRevitHelper.FamSetValue(_doc, p.Name, val, out err);
        if (!ok)
        {
            // Cancelling CellEditEnding keeps the cell in edit mode, so the rejected text stays
            // visible next to the error shown in the status bar.
            e.Cancel = true;
            SetStatus(err);
            return;
        }
        // The name is captured before the refresh is queued; queuing lets the current edit-ending
        // event finish before the grid is rebuilt.
        string nm = p.Name;
        Dispatcher.BeginInvoke(new Action(() => { RefreshLiveProjectParameters(); SetStatus(hdr + " updated: " + nm); }));
    }

    // ---------------- Family Types bar (family documents only) ------------------
    private UIElement BuildFamTypeBar()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
        row.Children.Add(new TextBlock { Text = "Family Types:", Foreground = SpTheme.SUB, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        // The combo starts empty, and FillFamTypes fills it.
        _famTypeCombo = SpTheme.MakeCombo(new string[0]);
        _famTypeCombo.Width = 200; _famTypeCombo.Height = 26; _famTypeCombo.Margin = new Thickness(0, 0, 8, 0);
        _famTypeCombo.SelectionChanged += OnFamTypeChanged;
        row.Children.Add(_famTypeCombo);
        var nw = SpTheme.MakeButton("New Type", SpTheme.CARD, 0); var ren = SpTheme.MakeButton("Rename Type", SpTheme.CARD, 0); var del = SpTheme.MakeButton("Delete Type", SpTheme.CARD, 0);
        foreach (var b in new[] { nw, ren, del }) { b.Height = 26; b.Margin = new Thickness(0, 0, 6, 0); row.Children.Add(b); }
        nw.Click += (s, e) =>
        {
            // Empty or whitespace input aborts; the status message shows the trimmed name.
            var nm = Util.DrabebexInputBox("New type name:", "New Type", "");
            if (string.IsNullOrWhiteSpace(nm)) return;
            string err; if (!SpRevitHelper.FamNewType(_doc, nm, out err)) { SetStatus(err); return; }
            RefreshLiveProjectParameters(); SetStatus("Type created: " + nm.Trim());
        };
        ren.Click += (s, e) =>
        {
            var cur = _famTypeCombo.SelectedItem as string;
            if (string.IsNullOrEmpty(cur)) { SetStatus("Select a type first."); return; }
            var nm = Util.DrabebexInputBox("New name for type '" + cur + "':", "Rename Type", cur);
            // A name that is unchanged after trimming aborts without calling Revit.
            if (string.IsNullOrWhiteSpace(nm) || nm.Trim() == cur) return;
            string err; if (!SpRevitHelper.FamRenameType(_doc, cur, nm, out err)) { SetStatus(err); return; }
            RefreshLiveProjectParameters(); SetStatus("Type renamed: " + cur + " → " + nm.Trim());
        };
        del.Click += (s, e) =>
        {
            var cur = _famTypeCombo.SelectedItem as string;
            if (string.IsNullOrEmpty(cur)) { SetStatus("Select a type first."); return; }
            // Deletion goes ahead only on an explicit Yes.
            if (DrabebexMsg.Box("Delete type '" + cur + "'?", "DRABEBEX", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            string err; if (!SpRevitHelper.FamDeleteType(_doc, cur, out err)) { SetStatus(err); return; }
            RefreshLiveProjectParameters(); SetStatus("Type deleted: " + cur);
        };
        return row;
    }

    private void FillFamTypes()
    {
        if (_famTypeCombo == null || _doc == null || !_doc.IsFamilyDocument) return;
        // _famTypeBusy stops OnFamTypeChanged from acting on these programmatic selection changes,
        // and finally clears it even if filling throws.
        _famTypeBusy = true;
        try { _famTypeCombo.ItemsSource = SpRevitHelper.FamTypeNames(_doc); _famTypeCombo.SelectedItem = SpRevitHelper.FamCurrentTypeName(_doc); }
        finally { _famTypeBusy = false; }
    }

    private void OnFamTypeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_famTypeBusy) return;
        var name = _famTypeCombo.SelectedItem as string;
        // Reselecting the type that is already current does nothing.
        if (string.IsNullOrEmpty(name) || name == SpRevitHelper.FamCurrentTypeName(_doc)) return;
        string err;
        // On failure the combo is filled again so it shows the document's actual current type.
        if (!SpRevitHelper.FamSetCurrentType(_doc, name, out err)) { SetStatus(err); FillFamTypes(); return; }
        RefreshLiveProjectParameters(); SetStatus("Current type: " + name);
    }

    /// <summary>
    /// Allows only two kinds of edit: Formula or Value cells in a family document within _pmLayout,
    /// and the Parameter Name cell for rows that are not live-only or that can be adopted. Every
    /// other edit is cancelled.
    /// </summary>
    private void OnPmBeginEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        var p = e.Row.Item as SpParamEntry;
        var hdr = e.Column.Header as string;
        if (_pmLayout && p != null && _doc != null && _doc.IsFamilyDocument &&
            (hdr == "Formula" || hdr == "Value"))
            return;   // family pane — type details are editable in place
        if (_pmLayout && p != null && (!p.IsLiveOnly || CanAdopt(p)) && (e.Column.Header as string) == "Parameter Name")
        {
            _pmEditOldName = p.Name;   // edit the ORIGINAL name; adopt/rename on commit
        }
        else
        {
            e.Cancel = true;
        }
    }
    private void OnPmCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits end here without touching the entry.
        if (e.EditAction != DataGridEditAction.Commit) return;
        var p = e.Row.Item as SpParamEntry;
        if (p == null) return;
        // Family Formula and Value commits go to OnFamCellCommit; an editor that is not a TextBox
        // is ignored.
        if (_doc != null && _doc.IsFamilyDocument)
        {
            var hdr0 = e.Column.Header as string;
            if (hdr0 == "Formula" || hdr0 == "Value")
            {
                if (e.EditingElement is TextBox ftb) OnFamCellCommit(e, p, ftb, hdr0);
                return;
            }
        }
        var tb = e.EditingElement as TextBox;
        if (tb == null) return;
        string nn = tb.Text == null ? "" : tb.Text.Trim();
        // Duplicates are checked case-insensitively across all groups, leaving out the row itself,
        // so changing only the case of a row's own name, such as "Width" to "width", passes.
        bool dupName = SpFileIo.AllParams(_groups).Any(x => !ReferenceEquals(x, p) && string.Equals(x.Name, nn, StringComparison.OrdinalIgnoreCase));
        if (nn.Length == 0 || dupName)
        {
            e.Cancel = true;
            SetStatus(nn.Length == 0 ? "Parameter name cannot be empty." : "A parameter named '" + nn + "' already exists.");
            return;
        }
        // This check is ordinal, so a change of case alone still counts as a rename.
        if (nn == _pmEditOldName)
            return;
        // The rename work runs after this handler returns, and the status message reads the
        // entry's name at that point.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A live-only row that can be adopted is adopted into its target group and the list is
            // rebuilt before its status is updated.
            if (p.IsLiveOnly && CanAdopt(p))
            {
                AdoptLiveRow(p, DupTargetGroup(p));
                RefreshParamList();
            }
            // An Applied entry becomes Modified, and OriginalName is set only once, so later
            // renames keep the name that was first applied.
            if (p.ProjectStatus == "Applied")
            {
                p.ProjectStatus = "Modified";
                if (p.OriginalName == null) p.OriginalName = _pmEditOldName;
            }
            p.Notify();
            // Every accepted rename is saved to file and the counts line is recomputed.
            SaveFile();
            UpdatePmCounts();
            SetStatus("Renamed: " + _pmEditOldName + " → " + p.Name);
        }));
    }
}
