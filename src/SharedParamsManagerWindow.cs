/*
 * Provides the window's bottom action bar, the shared-parameter file commands, the group list and
 * the filtered parameter grid. State is shared through fields: `_groups` holds the file's groups,
 * `_liveGroup` holds rows bound in the model but absent from the file, `_selectedGroup` tracks the
 * list selection and `_allParams` is the flat list the grid shows. `LoadFile` replaces this state
 * and then refreshes the group list, the parameter list and the filter combos, in that order.
 * Handlers that change a group or parameter call `SaveFile` first, then refresh. Adding a
 * parameter and adopting live rows both defer their follow-up work through the dispatcher, so it
 * runs after the grid has updated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DRABEBEX
{
    internal partial class SharedParamsManagerWindow : System.Windows.Window
    {
        /// <summary>
        /// Returns a bordered `DockPanel`. `Close`, `Apply`, `Next` and `Previous` are docked right
        /// in insertion order, so `Close` ends up rightmost with the others stacked to its left.
        /// The horizontal `actionRow` is added last and docked left. It holds one sub-panel per
        /// tab, kept in fields so their visibility can be switched.
        /// </summary>
        private System.Windows.UIElement BuildActionBar()
        {
            Border w = new Border();
            w.Background = (SpTheme.PANEL);
            w.BorderBrush = (SpTheme.BORDER);
            // A 1-pixel top edge only, which separates the bar from the content above it.
            w.BorderThickness = new System.Windows.Thickness(0, 1, 0, 0);
            w.Padding = new System.Windows.Thickness(8, 5, 8, 5);

            DockPanel panel = new DockPanel();

            Button close = SpTheme.MakeButton("Close", SpTheme.PANEL, 80);
            close.Click += (s, e) => Close();
            // `DockPanel` lays out right-docked children from the right edge inward in the order
            // they are added. This call plus the `Children.Add` order below fixes the button
            // sequence.
            DockPanel.SetDock(close, Dock.Right);

            _btnPmApply = SpTheme.MakeButton("Apply", SpTheme.ACCENT, 80);
            _btnPmNext  = SpTheme.MakeButton("Next", SpTheme.CARD, 80);

            _btnPmApply.ToolTip = "Create the checked parameters in the model (none checked = all pending ones)";
            _btnPmNext.ToolTip  = "Go to CATEGORIES and assign the parameters to categories";
            _btnPmApply.Click  += OnPmApply;
            _btnPmNext.Click   += (s, e) => SetActiveTab("CATEGORIES");

            DockPanel.SetDock(_btnPmApply, Dock.Right);
            DockPanel.SetDock(_btnPmNext,  Dock.Right);

            _btnCatPrev = SpTheme.MakeButton("Previous", SpTheme.CARD, 80);
            _btnCatPrev.ToolTip = "Back to PARAMETERS";
            _btnCatPrev.Click  += (s, e) => SetActiveTab("PARAMETERS");
            // `Previous` starts collapsed. Until its `Visibility` changes, only `Apply`, `Next`
            // and `Close` show on the right.
            _btnCatPrev.Visibility = Visibility.Collapsed;
            DockPanel.SetDock(_btnCatPrev, Dock.Right);

            StackPanel actionRow = new StackPanel();
            actionRow.Orientation = System.Windows.Controls.Orientation.Horizontal;

            _grpParams = new StackPanel();
            _grpParams.Orientation = System.Windows.Controls.Orientation.Horizontal;
            Button add  = SpTheme.MakeButton("＋ Add", SpTheme.ACCENT, 80);
            Button edit = SpTheme.MakeButton("✎ Edit", SpTheme.PANEL, 80);
            Button dup  = SpTheme.MakeButton("⎘ Duplicate", SpTheme.PANEL, 100);
            Button del  = SpTheme.MakeButton("✕ Delete", SpTheme.RED, 80);
            // A 12-wide transparent separator acts as a gap between the edit buttons and the
            // project buttons. It draws no visible line.
            Separator sepPmAct = new Separator { Width = 12, Background = System.Windows.Media.Brushes.Transparent };
            Button apply = SpTheme.MakeButton("▶ Apply to Project", SpTheme.ACCENT, 140);
            Button refresh = SpTheme.MakeButton("⟳ Refresh", SpTheme.PANEL, 90);
            add.Click     += OnAddParam;
            edit.Click    += OnEditParam;
            dup.Click     += OnDuplicateParam;
            del.Click     += OnDeleteParam;
            apply.Click   += OnApplyToProject;
            // Re-reads the bound parameters from the document first, then reports. The status text
            // appears even if the scan finds nothing new.
            refresh.Click += (bs, be) => { RefreshLiveProjectParameters(); SetStatus("Live project parameters refreshed."); };
            refresh.ToolTip = "Re-scan the current document for bound parameters";
            _grpParams.Children.Add(add); _grpParams.Children.Add(edit); _grpParams.Children.Add(dup);
            _grpParams.Children.Add(del); _grpParams.Children.Add(sepPmAct);
            _grpParams.Children.Add(apply); _grpParams.Children.Add(refresh);
            _grpCategories = new StackPanel();
            _grpCategories.Orientation = System.Windows.Controls.Orientation.Horizontal;
            Button assignCats = SpTheme.MakeButton("📂 Assign Categories", SpTheme.ACCENT, 150);
            assignCats.Click += OnAssignCategories;
            _grpCategories.Children.Add(assignCats);
            _grpTransfer = new StackPanel();
            _grpTransfer.Orientation = System.Windows.Controls.Orientation.Horizontal;
            _grpFamilies = new StackPanel();
            _grpFamilies.Orientation = System.Windows.Controls.Orientation.Horizontal;
            // The hint text is chosen once, when the bar is built. A null `_doc` or a project
            // document gets the "open a Family document" message.
            TextBlock famHint = new TextBlock
            {
                Text = _doc != null && _doc.IsFamilyDocument
                    ? "Family document — Apply adds the parameter directly via FamilyManager."
                    : "Open a Family document to apply parameters here.",
                Foreground = SpTheme.SUB,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 12, 0)
            };
            Button famApply = SpTheme.MakeButton("▶ Apply to Family", SpTheme.ACCENT, 140);
            // The family button uses the same `OnApplyToProject` handler as the project button, so
            // one handler serves both document kinds.
            famApply.Click += OnApplyToProject;
            _grpFamilies.Children.Add(famHint); _grpFamilies.Children.Add(famApply);

            _grpShared = new StackPanel();
            _grpShared.Orientation = System.Windows.Controls.Orientation.Horizontal;
            Button import   = SpTheme.MakeButton("⬆ Import", SpTheme.PANEL, 80);
            Button export   = SpTheme.MakeButton("⬇ Export", SpTheme.PANEL, 80);
            Separator sepTxt = new Separator { Width = 12, Background = System.Windows.Media.Brushes.Transparent };
            Button importXls = SpTheme.MakeButton("⬆ Excel", SpTheme.PANEL, 80);
            Button exportXls = SpTheme.MakeButton("⬇ Excel", SpTheme.PANEL, 80);
            Separator sepXls = new Separator { Width = 12, Background = System.Windows.Media.Brushes.Transparent };
            Button scanProj = SpTheme.MakeButton("🔍 Scan Project", SpTheme.PANEL, 110);
            import.Click    += OnImport;
            export.Click    += OnExport;
            importXls.Click += OnImportExcel;
            exportXls.Click += OnExportExcel;
            scanProj.Click  += OnScanProject;
            _grpShared.Children.Add(import);
            _grpShared.Children.Add(export);
            _grpShared.Children.Add(sepTxt);
            _grpShared.Children.Add(importXls);
            _grpShared.Children.Add(exportXls);
            _grpShared.Children.Add(sepXls);
            _grpShared.Children.Add(scanProj);

            _grpPmFooter = new StackPanel();
            _grpPmFooter.Orientation = System.Windows.Controls.Orientation.Horizontal;
            _grpPmFooter.VerticalAlignment = VerticalAlignment.Center;
            // The counter starts at zero and is a field, so the count can be rewritten later
            // without rebuilding the bar.
            _pmCounts = new TextBlock
            {
                Text = "Total number of parameters: 0",
                Foreground = SpTheme.SUB,
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(4, 0, 0, 0)
            };
            _grpPmFooter.Children.Add(_pmCounts);

            // The footer counter comes first, so it sits at the far left ahead of whichever tab
            // group is showing.
            actionRow.Children.Add(_grpPmFooter);
            actionRow.Children.Add(_grpParams);
            actionRow.Children.Add(_grpCategories);
            actionRow.Children.Add(_grpTransfer);
            actionRow.Children.Add(_grpFamilies);
            actionRow.Children.Add(_grpShared);
            DockPanel.SetDock(actionRow, Dock.Left);

            panel.Children.Add(close);
            panel.Children.Add(_btnPmApply);
            panel.Children.Add(_btnPmNext);
            panel.Children.Add(_btnCatPrev);
            // `actionRow` is the last child. With `DockPanel`'s default `LastChildFill` it takes
            // all the width the right-docked buttons leave free.
            panel.Children.Add(actionRow);

            w.Child = panel;
            return w;
        }

        // ── File actions ──────────────────────────────────────────
        private void OnBrowse(object s, System.Windows.RoutedEventArgs e)
        {
            // `ShowDialog` returns `bool?`. Only an explicit `true` (the user picked a file) leads
            // to a load; cancelling leaves the current file in place.
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Shared Parameters File (*.txt)|*.txt|All Files (*.*)|*.*";
            dlg.Title = "Open Shared Parameters File";
            if (dlg.ShowDialog() == true)
                LoadFile(dlg.FileName);
        }

        private void OnCreateNew(object s, System.Windows.RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "Shared Parameters File (*.txt)|*.txt";
            dlg.Title = "Create New Shared Parameters File";
            dlg.FileName = "SharedParameters.txt";
            // `!= true` treats both `false` and `null` as a cancel.
            if (dlg.ShowDialog() != true) return;
            string path = dlg.FileName;
            // Short-circuit: a new path skips the prompt entirely. An existing path is overwritten
            // only on Yes, and No leaves the file on disk untouched.
            if (!System.IO.File.Exists(path) ||
                DrabebexMsg.Box("File already exists:\n" + path + "\n\nOverwrite?",
                        "Create New",
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes)
            {
                // `CreateNew` signals failure with a non-null message. The new file is loaded only
                // when it returns null, so a failed create keeps the previous file loaded.
                string err = SpFileIo.CreateNew(path);
                if (err != null) { DrabebexMsg.Box("Error: " + err); return; }
                LoadFile(path);
            }
        }

        private void OnReload(object s, System.Windows.RoutedEventArgs e)
        {
            // `SeUnload` sets `_filePath` to an empty string, so after an unload this guard makes
            // Reload do nothing.
            if (!string.IsNullOrEmpty(_filePath))
                LoadFile(_filePath);
        }

        private void OnSetInRevit(object s, System.Windows.RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_filePath)) { DrabebexMsg.Box("No file loaded."); return; }
            try
            {
                // Points Revit's application-wide shared parameter file at the loaded path. Any
                // exception from Revit is shown rather than rethrown.
                _uiApp.Application.SharedParametersFilename = _filePath;
                SetStatus("Shared parameter file set in Revit: " + _filePath);
            }
            catch (System.Exception err) { DrabebexMsg.Box("Could not set in Revit:\n" + err.Message); }
        }

        /// <summary>
        /// `Read` returns groups and an error together. The method bails out before touching any
        /// field when the error is set, so a failed load keeps the previous file, groups and
        /// selection intact.
        /// </summary>
        private void LoadFile(string path)
        {
            (List<SpGroupEntry> groups, string? error) = SpFileIo.Read(path);
            if (error != null) { DrabebexMsg.Box("Could not load file:\n" + error); return; }
            _filePath = path;
            _txFilePath.Text = path;
            _groups = groups;
            // The two-argument `SetEnvironmentVariable` writes process scope. The last path
            // survives only while the host process runs.
            Environment.SetEnvironmentVariable("DRABEBEX_SPM_LASTFILE", path);
            // Groups are refreshed first so the selection is restored before the parameter list
            // and combos are rebuilt from `_groups`.
            RefreshGroupList();
            RefreshParamList();
            RefreshFilterCombos();
            // A failure reading the live model is swallowed so the file still counts as loaded and
            // the status line below is still written.
            try { RefreshLiveProjectParameters(); } catch { }
            SetStatus("Loaded " + SpFileIo.AllParams(groups).Count + " parameters in " + groups.Count + " groups from " + Path.GetFileName(path));
        }

        /// <summary>
        /// Writes every group in `_groups` to `_filePath` as a whole.
        /// </summary>
        private void SaveFile()
        {
            if (string.IsNullOrEmpty(_filePath)) { DrabebexMsg.Box("No file loaded."); return; }
            string? err = SpFileIo.Write(_filePath, _groups);
            // The embedded editor is told it is saved only after a successful write, so a failed
            // write leaves it marked dirty.
            if (err != null) { DrabebexMsg.Box("Save error:\n" + err); return; }
            SetStatus("Saved → " + _filePath);
            if (_sePanel != null) _sePanel.MarkSaved();
        }

        // ── Embedded shared-parameter editor (left column) ────────
        private void SeLoad(string path) => LoadFile(path);

        /// <summary>
        /// Clears the file-backed state and rebuilds the views. `_liveGroup` is not cleared, so
        /// live-only rows keep showing after an unload.
        /// </summary>
        private void SeUnload()
        {
            _groups       = new List<SpGroupEntry>();
            _filePath     = "";
            _selectedGroup = null;
            // Null-checked here because the text box field may not be assigned yet.
            if (_txFilePath != null) _txFilePath.Text = "";
            RefreshGroupList();
            RefreshParamList();
            RefreshFilterCombos();
        }

        /// <summary>
        /// Only refreshes the views; unlike the group and parameter handlers it does not call
        /// `SaveFile`.
        /// </summary>
        private void SeChanged() { RefreshGroupList(); RefreshParamList(); RefreshFilterCombos(); }

        /// <summary>
        /// Runs when the window is about to close. It does nothing when there is no editor panel or
        /// no unsaved change.
        /// </summary>
        private void OnSeClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_sePanel == null || !_sePanel.IsDirty) return;
            System.Windows.MessageBoxResult ans = DrabebexMsg.Box(
                "The Shared Parameters file has unsaved changes.\n\nSave them before closing?",
                "Shared Editor", System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Warning);
            // Cancel keeps the window open. Yes saves and keeps the window open only if `Save`
            // reports failure. No closes without saving.
            if (ans == System.Windows.MessageBoxResult.Cancel) { e.Cancel = true; return; }
            if (ans == System.Windows.MessageBoxResult.Yes && !_sePanel.Save()) e.Cancel = true;
        }

        // ── Groups ────────────────────────────────────────────────
        private void RefreshGroupList()
        {
            // The first item carries a null `Tag`, so choosing "All Parameters" sets
            // `_selectedGroup` to null, which `OnGridFilter` reads as "no group restriction".
            _lstGroups.Items.Clear();
            // "All Parameters" item
            _lstGroups.Items.Add(new System.Windows.Controls.ListBoxItem
            {
                Content = "All Parameters",
                Foreground = SpTheme.TEXT,
                FontSize = 11,
                Background = System.Windows.Media.Brushes.Transparent,
                Tag = null
            });
            // Each label shows the name and the current row count, e.g. a group "Data" with 3
            // parameters reads "  Data  (3)".
            foreach (SpGroupEntry g in _groups)
                _lstGroups.Items.Add(new System.Windows.Controls.ListBoxItem
                {
                    Content = "  " + g.Name + "  (" + g.Params.Count + ")",
                    Foreground = SpTheme.TEXT,
                    FontSize = 11,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Tag = g
                });
            // Live-only bucket (bound in Project, not in the Shared file).
            if (_liveGroup.Params.Count > 0)
                _lstGroups.Items.Add(new System.Windows.Controls.ListBoxItem
                {
                    Content = "  " + _liveGroup.Name + "  (" + _liveGroup.Params.Count + ")",
                    Foreground = SpTheme.YELLOW,
                    FontSize = 11,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Tag = _liveGroup
                });
            // Re-select current if still exists
            if (_selectedGroup != null)
            {
                // Matches by reference on `Tag`. After a rename the same object is found again,
                // but a deleted or replaced group is not.
                System.Windows.Controls.ListBoxItem? match = _lstGroups.Items.OfType<System.Windows.Controls.ListBoxItem>()
                    .FirstOrDefault(i => i.Tag == _selectedGroup);
                if (match != null) { _lstGroups.SelectedItem = match; return; }
            }
            // "All Parameters" is always added, so this falls back to index 0, i.e. the unfiltered
            // view.
            if (_lstGroups.Items.Count > 0) _lstGroups.SelectedIndex = 0;
        }

        private void OnGroupSelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A null `Tag` or a non-`ListBoxItem` yields null, meaning all groups. The grid is
            // then re-filtered for the new selection.
            _selectedGroup = (_lstGroups.SelectedItem as System.Windows.Controls.ListBoxItem)?.Tag as SpGroupEntry;
            ApplyFilters();
        }

        private void OnAddGroup(object s, System.Windows.RoutedEventArgs e)
        {
            // The proposed name is trimmed and compared case-insensitively against the live
            // bucket's name and every file group. For example, " data " collides with an existing
            // "Data".
            string? name = Util.DrabebexInputBox("New group name:", "Add Group", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            if (string.Equals(name.Trim(), LiveGroupName, StringComparison.OrdinalIgnoreCase) ||
                _groups.Any(g => string.Equals(g.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)))
            { DrabebexMsg.Box("A group with this name already exists."); return; }
            // `NextGroupId` derives the id from the current groups. The group is saved to disk
            // right away even though it is still empty.
            SpGroupEntry newGrp = new SpGroupEntry() { Id = SpFileIo.NextGroupId(_groups), Name = name.Trim() };
            _groups.Add(newGrp);
            SaveFile();
            RefreshGroupList();
            RefreshFilterCombos();
        }

        private void OnRenameGroup(object s, System.Windows.RoutedEventArgs e)
        {
            if (_selectedGroup == null) { DrabebexMsg.Box("Select a group first."); return; }
            // The live bucket is rebuilt from the model, so renaming it would not persist.
            if (_selectedGroup == _liveGroup) { DrabebexMsg.Box("\"◆ IN PROJECT (NOT IN THIS FILE)\" reflects the live model and can't be renamed."); return; }
            string? name = Util.DrabebexInputBox("New name:", "Rename Group", _selectedGroup.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            _selectedGroup.Name = name.Trim();
            // Update group name on all params
            foreach (SpParamEntry p in _selectedGroup.Params) p.GroupName = name.Trim();
            SaveFile();
            RefreshGroupList();
            RefreshParamList();
        }

        private void OnDeleteGroup(object s, System.Windows.RoutedEventArgs e)
        {
            if (_selectedGroup == null) { DrabebexMsg.Box("Select a group first."); return; }
            if (_selectedGroup == _liveGroup) { DrabebexMsg.Box("\"◆ IN PROJECT (NOT IN THIS FILE)\" reflects the live model and can't be deleted. Delete the individual parameter row(s) instead to unbind them."); return; }
            string msg = "Delete group \"" + _selectedGroup.Name + "\"?";
            // The warning is added only when the group holds rows, e.g. a group with 4 parameters
            // gets "contains 4 parameter(s)".
            if (_selectedGroup.Params.Count > 0)
                msg += "\n\nWARNING: This group contains " + _selectedGroup.Params.Count + " parameter(s) which will also be deleted.";
            if (DrabebexMsg.Box(msg, "Delete Group", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
                != System.Windows.MessageBoxResult.Yes) return;
            // Parameters live in the group's `Params` list, so removing the group removes them
            // from the file too. Nulling the selection makes the refresh fall back to "All
            // Parameters".
            _groups.Remove(_selectedGroup);
            _selectedGroup = null;
            SaveFile();
            RefreshGroupList();
            RefreshParamList();
        }

        // ── Params ────────────────────────────────────────────────
        private void RefreshParamList()
        {
            // Rebuilds the flat grid source from every file group, then the live bucket, so
            // live-only rows always come after the file's rows.
            _allParams.Clear();
            foreach (SpGroupEntry g in _groups)
                foreach (SpParamEntry p in g.Params) _allParams.Add(p);
            foreach (SpParamEntry p in _liveGroup.Params) _allParams.Add(p);
            EnsurePmGroupItems();
            foreach (SpParamEntry p in _allParams)
            {
                // Removing before adding keeps exactly one handler per entry across repeated
                // rebuilds. Removing a handler that is not attached does nothing.
                p.PropertyChanged -= OnPmEntryChanged;
                p.PropertyChanged += OnPmEntryChanged;
            }
            // Refreshing the view re-runs `OnGridFilter` over the rebuilt list.
            _cvs.View?.Refresh();
            UpdatePmCounts();
        }

        private void RefreshFilterCombos()
        {
            // The previous choice is read before `Clear`, which drops it. If nothing was chosen,
            // "All Groups" is selected.
            string? cur = _cmbFilterGroup.SelectedItem as string;
            _cmbFilterGroup.Items.Clear();
            _cmbFilterGroup.Items.Add("All Groups");
            foreach (SpGroupEntry g in _groups) _cmbFilterGroup.Items.Add(g.Name);
            _cmbFilterGroup.SelectedItem = cur ?? "All Groups";
        }

        private void ApplyFilters() => _cvs.View?.Refresh();

        /// <summary>
        /// Filter callback for the grid's collection view; `e.Accepted` decides whether a row
        /// shows. A row must pass every active check, and the first failing check rejects it.
        /// </summary>
        private void OnGridFilter(object s, System.Windows.Data.FilterEventArgs e)
        {
            if (!(e.Item is SpParamEntry p))
            {
                e.Accepted = false;
                return;
            }
            // On the PARAMETERS and CATEGORIES tabs the group, type and status filters are
            // skipped. The show-existing and kind filters apply instead.
            bool open = _activeTab == "PARAMETERS" || _activeTab == "CATEGORIES";
            // In Parameters / Categories the grid shows the WHOLE shared file
            // (every group), not just the selected group.
            if (!open && _selectedGroup != null && p.GroupName != _selectedGroup.Name)
            {
                e.Accepted = false;
                return;
            }
            string grpFilter = (_cmbFilterGroup?.SelectedItem as string) ?? "All Groups";
            if (!open && grpFilter != "All Groups" && p.GroupName != grpFilter)
            {
                e.Accepted = false;
                return;
            }
            string typeFilter = (_cmbFilterType?.SelectedItem as string) ?? "All Types";
            // The type combo holds display names. `DisplayToToken` converts the choice to the
            // token form that `DataType` stores before comparing.
            if (!open && typeFilter != "All Types" && SpRevitHelper.DisplayToToken(typeFilter) != p.DataType)
            {
                e.Accepted = false;
                return;
            }
            string statFilter = (_cmbFilterStatus?.SelectedItem as string) ?? "All Statuses";
            if (!open && statFilter != "All Statuses" && p.ProjectStatus != statFilter)
            {
                e.Accepted = false;
                return;
            }

            if (open)
            {
                // Hide rows already in the Project unless the show-existing box is ticked.
                if (_chkShowExisting != null && _chkShowExisting.IsChecked != true && p.ProjectStatus == "Applied")
                {
                    e.Accepted = false;
                    return;
                }
                // Kind filter.
                if (_pmKind != "All" && p.KindDisplay != _pmKind)
                {
                    e.Accepted = false;
                    return;
                }
            }
            // Each tab has its own search box: PARAMETERS uses `_pmSearch`, CATEGORIES uses
            // `_catSearch`, and all others use `_txSearch`. A missing box yields an empty string,
            // which disables the search.
            string search = (_activeTab == "PARAMETERS" ? _pmSearch?.Text
                            : _activeTab == "CATEGORIES" ? _catSearch?.Text
                            : _txSearch?.Text)?.Trim().ToLowerInvariant() ?? "";
            // Case-insensitive substring match over several fields. For example, "width" matches a
            // name "Wall Width", and a hex fragment matches the lowercase hyphenated GUID text.
            if (!string.IsNullOrEmpty(search) &&
                !(p.Name.ToLowerInvariant().Contains(search) ||
                  p.Guid.ToString().ToLowerInvariant().Contains(search) ||
                  p.GroupName.ToLowerInvariant().Contains(search) ||
                  p.DataType.ToLowerInvariant().Contains(search) ||
                  p.Description.ToLowerInvariant().Contains(search) ||
                  (p.AssignedCats ?? "").ToLowerInvariant().Contains(search)))
            {
                e.Accepted = false;
                return;
            }
            e.Accepted = true;
        }

        private void OnAddParam(object s, System.Windows.RoutedEventArgs e)
        {
            // Target group: the selected shared group, else the first, else create "Data".
            SpGroupEntry? grp = (_selectedGroup != null && _selectedGroup != _liveGroup && _groups.Contains(_selectedGroup))
                                ? _selectedGroup : _groups.FirstOrDefault();
            if (grp == null)
            {
                // With no groups at all, a "Data" group is created so the new row has a home.
                grp = new SpGroupEntry { Id = SpFileIo.NextGroupId(_groups), Name = "Data" };
                _groups.Add(grp);
                RefreshGroupList(); RefreshFilterCombos();
            }
            // Unique temp name.
            List<SpParamEntry> all = SpFileIo.AllParams(_groups).ToList();
            string baseName = "New Parameter";
            string nm = baseName;
            int n = 2;
            while (all.Any(x => string.Equals(x.Name, nm, StringComparison.OrdinalIgnoreCase)))
                nm = baseName + " " + (n++);
            // New rows get a fresh GUID, the TEXT type, visible and user-modifiable flags and an
            // instance binding. They can then be edited in the grid.
            SpParamEntry np = new SpParamEntry
            {
                Name = nm,
                Guid = Guid.NewGuid(),
                GroupName = grp.Name,
                DataType = "TEXT",
                Visible = true,
                UserModifiable = true,
                IsInstanceBind = true
            };
            grp.Params.Add(np);
            // The row is written to disk and the grid source rebuilt before the deferred selection
            // runs.
            SaveFile();
            RefreshParamList();
            SetStatus("Added parameter: " + np.Name + "  (edit Name / Type / Group directly in the list)");
            // Deferred: focus + begin-edit once the row is realized.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    _grid.UnselectAll();
                    _grid.SelectedItem = np;
                    _grid.ScrollIntoView(np);
                    // Editing starts on column index 2 only in the parameter layout and only when
                    // that column exists. Any exception is ignored because the row is already
                    // saved.
                    if (_pmLayout && _grid.Columns.Count > 2)
                    {
                        _grid.CurrentCell = new System.Windows.Controls.DataGridCellInfo(np, _grid.Columns[2]);
                        _grid.BeginEdit();
                    }
                }
                catch { /* best-effort */ }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>True for a live-only row that has a real GUID.</summary>
        private static bool CanAdopt(SpParamEntry p)
            => p != null && p.IsLiveOnly && p.Guid != Guid.Empty;

        /// <summary>Queue a live-only row for adoption; queued rows are adopted
        /// and saved together in one deferred pass.</summary>
        private void QueueAdopt(SpParamEntry p)
        {
            // Rows that cannot be adopted, or that are already queued, are ignored, so each row
            // appears at most once per flush.
            if (!CanAdopt(p) || _adoptQueue.Contains(p)) return;
            _adoptQueue.Add(p);
            // Only the first row added to an empty queue schedules a flush. For example, three
            // rows queued in the same UI pass produce one dispatcher callback and one `SaveFile`.
            if (_adoptQueue.Count > 1) return; // flush already scheduled
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The batch is copied and the queue emptied before processing, so rows queued
                // during the loop start a fresh flush.
                List<SpParamEntry> batch = _adoptQueue.ToList();
                _adoptQueue.Clear();
                int adopted = 0;
                foreach (SpParamEntry q in batch)
                {
                    // Rechecked because a row can stop being live-only between being queued and
                    // this deferred run.
                    if (!CanAdopt(q)) continue;
                    AdoptLiveRow(q, DupTargetGroup(q));
                    adopted++;
                }
                // The file is saved and the grid rebuilt only when at least one row was adopted.
                if (adopted > 0)
                {
                    SaveFile();
                    RefreshParamList();
                    UpdatePmCounts();
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
