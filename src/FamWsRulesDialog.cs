/*
 * Edits a list of workset rules in a grid whose collections are shared with the owning panel. Each
 * rule holds a category, a field, a condition, a value and a target workset. The rule, category
 * and workset collections are passed in and bound directly, so any rule added or removed here also
 * changes the owner's list. Counting, previewing and applying all go through the owner. Selecting
 * a single rule requests a preview, Refresh requests a match count for each rule, and Apply hands
 * over the chosen rules. Rules can also be written to and read back from JSON files.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DRABEBEX;

namespace DRABEBEX
{
    // ============================================================
    //  Workset Rules dialog - rule grid, New/Delete, Save/Open rule, Apply
    // ============================================================
    internal class FamWsRulesDialog : Window
    {
        private readonly FamWsPanel _owner;
        /// <summary>
        /// This is the owner's own collection, kept by reference, so every Add and Remove made here
        /// is seen by the panel.
        /// </summary>
        private readonly ObservableCollection<FamWsRule> _rules;
        /// <summary>
        /// The category and workset lists feed the combo columns. Because they are observable, any
        /// change the owner makes to them appears in the drop-downs.
        /// </summary>
        private readonly ObservableCollection<string> _cats;
        private readonly ObservableCollection<string> _ws;
        private DataGrid _grid;

        public FamWsRulesDialog(FamWsPanel owner, ObservableCollection<FamWsRule> rules, ObservableCollection<string> cats, ObservableCollection<string> ws)
        {
            _owner = owner; _rules = rules; _cats = cats; _ws = ws;
            Title = "Workset Rules";
            Width = 920; Height = 460; MinWidth = 640; MinHeight = 280;
            Background = SpTheme.BG; Foreground = SpTheme.TEXT;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            var root = new DockPanel { Margin = new Thickness(8) };

            // ---------- top button row ----------
            var topBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(topBar, Dock.Top);

            var btnNew = SpTheme.MakeButton("New", SpTheme.CARD, 80);
            var btnDelete = SpTheme.MakeButton("Delete", SpTheme.CARD, 80);
            var btnSaveRule = SpTheme.MakeButton("Save Rule", SpTheme.CARD, 90);
            var btnOpenRule = SpTheme.MakeButton("Open Rule", SpTheme.CARD, 90);
            var btnRefresh = SpTheme.MakeButton("Refresh", SpTheme.CARD, 80);

            btnNew.Click += (s, e) => OnNew();
            btnDelete.Click += (s, e) => OnDelete();
            btnSaveRule.Click += (s, e) => OnSaveRules();
            btnOpenRule.Click += (s, e) => OnOpenRules();
            btnRefresh.Click += (s, e) => OnRefresh();

            topBar.Children.Add(btnNew); topBar.Children.Add(btnDelete);
            topBar.Children.Add(btnSaveRule); topBar.Children.Add(btnOpenRule); topBar.Children.Add(btnRefresh);
            root.Children.Add(topBar);

            // ---------- bottom action bar ----------
            var bottom = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(bottom, Dock.Bottom);

            var rightBtns = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(rightBtns, Dock.Right);
            var btnApply = SpTheme.MakeButton("Apply", SpTheme.GREEN, 100);
            btnApply.ToolTip = "Applies the selected rules (all rules when none is selected) to the table. Use Apply in the tab to save to the model.";
            var btnClose = SpTheme.MakeButton("Close", SpTheme.CARD, 90);
            btnApply.Click += (s, e) => OnApplyRules();
            btnClose.Click += (s, e) => Close();
            rightBtns.Children.Add(btnApply); rightBtns.Children.Add(btnClose);
            bottom.Children.Add(rightBtns);

            var hint = new TextBlock
            {
                Text = "Select a rule to see its elements in the table.  Apply puts the workset on them; the tab's Apply saves to the model.",
                Foreground = SpTheme.SUB, FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            bottom.Children.Add(hint);
            root.Children.Add(bottom);

            // ---------- rules grid ----------
            _grid = FamUi.MakeGrid();

            // The combo columns bind the selected item, so a rule value that is not in the
            // column's item list leaves its cell blank.
            var catCol = new DataGridComboBoxColumn
            {
                Header = "Category",
                ItemsSource = _cats,
                SelectedItemBinding = new Binding("Category") { Mode = BindingMode.TwoWay },
                Width = new DataGridLength(1.4, DataGridLengthUnitType.Star),
                CellStyle = FamUi.CellStyle()
            };
            _grid.Columns.Add(catCol);

            // FIELDS and CONDS are static on the panel, so every rules dialog offers the same
            // field and condition choices.
            var fieldCol = new DataGridComboBoxColumn
            {
                Header = "Field",
                ItemsSource = FamWsPanel.FIELDS,
                SelectedItemBinding = new Binding("Field") { Mode = BindingMode.TwoWay },
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                CellStyle = FamUi.CellStyle()
            };
            _grid.Columns.Add(fieldCol);

            var condCol = new DataGridComboBoxColumn
            {
                Header = "Condition",
                ItemsSource = FamWsPanel.CONDS,
                SelectedItemBinding = new Binding("Condition") { Mode = BindingMode.TwoWay },
                Width = new DataGridLength(0.9, DataGridLengthUnitType.Star),
                CellStyle = FamUi.CellStyle()
            };
            _grid.Columns.Add(condCol);

            var valueCol = new DataGridTextColumn
            {
                Header = "Value",
                Binding = new Binding("Value") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(1.4, DataGridLengthUnitType.Star),
                CellStyle = FamUi.CellStyle()
            };
            _grid.Columns.Add(valueCol);

            var wsCol = new DataGridComboBoxColumn
            {
                Header = "Workset",
                ItemsSource = _ws,
                SelectedItemBinding = new Binding("Workset") { Mode = BindingMode.TwoWay },
                Width = new DataGridLength(1.4, DataGridLengthUnitType.Star),
                CellStyle = FamUi.CellStyle()
            };
            _grid.Columns.Add(wsCol);

            // Matches is read only and is filled by OnRefresh, not by the user.
            var matchCol = new DataGridTextColumn
            {
                Header = "Matches",
                Binding = new Binding("Matches") { Mode = BindingMode.OneWay },
                IsReadOnly = true,
                Width = new DataGridLength(70),
                CellStyle = FamUi.CellStyle()
            };
            _grid.Columns.Add(matchCol);

            _grid.ItemsSource = _rules;
            _grid.SelectionChanged += (s, e) =>
            {
                // A preview is requested only when exactly one rule is selected. With none or
                // several selected, null is sent, so selecting two rules clears the preview
                // instead of showing the first one.
                FamWsRule r = _grid.SelectedItems.Count == 1 ? _grid.SelectedItem as FamWsRule : null;
                _owner.PreviewRule(r);
            };
            root.Children.Add(_grid);

            Content = root;
            // Counts matches once when the dialog opens, so the Matches column is filled before
            // the user does anything.
            OnRefresh();
        }

        /// <summary>
        /// Lets the owner clear the grid selection; any exception raised while doing so is
        /// swallowed.
        /// </summary>
        public void ClearSelection()
        {
            try { _grid.UnselectAll(); } catch { }
        }

        private void OnNew()
        {
            // A new rule defaults to all categories, a Family Name Contains test with an empty
            // value, and the first workset in the list, or an empty workset name when the list is
            // empty.
            var row = new FamWsRule { Category = "<All Categories>", Field = "Family Name", Condition = "Contains", Value = "", Workset = _ws.Count > 0 ? _ws[0] : "" };
            _rules.Add(row);
            // Selecting the new row makes it the only selection, so SelectionChanged immediately
            // previews it.
            _grid.SelectedItem = row;
            _grid.ScrollIntoView(row);
        }

        private void OnDelete()
        {
            // The selection is copied to a list first, because removing rules from the bound
            // collection changes SelectedItems while it is being read.
            var sel = _grid.SelectedItems.Cast<FamWsRule>().ToList();
            foreach (var r in sel) _rules.Remove(r);
            // The preview is cleared explicitly, since a deleted rule may be the one being
            // previewed.
            _owner.PreviewRule(null);
        }

        private void OnRefresh()
        {
            // Commits the edit in progress so the counts use values just typed; errors from the
            // commit are ignored.
            try { _grid.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
            foreach (var r in _rules) r.Matches = _owner.CountMatches(r);
            // Redraws every row so that the newly assigned Matches values appear in the grid.
            _grid.Items.Refresh();
        }
        private void OnApplyRules()
        {
            try { _grid.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
            // When one or more rules are selected, only those are applied; when none are, every
            // rule is. For example, selecting rules 2 and 4 out of five applies just those two.
            var sel = _grid.SelectedItems.Cast<FamWsRule>().ToList();
            _owner.ApplyRules(sel.Count > 0 ? sel : _rules.ToList());
            // Counts are recalculated after applying, because the owner's data may have changed.
            OnRefresh();
        }

        private void OnSaveRules()
        {
            try
            {
                try { _grid.CommitEdit(DataGridEditingUnit.Row, true); } catch { }

                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "DRABEBEX workset rules (*.json)|*.json", FileName = "WorksetRules.json" };
                // Cancelling the file dialog returns without writing anything.
                if (dlg.ShowDialog() != true) return;

                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(System.Collections.Generic.List<FamWsRule>));
                // FileMode.Create overwrites an existing file of the same name, and the whole rule
                // list is written as one JSON array.
                using (var fs = new System.IO.FileStream(dlg.FileName, System.IO.FileMode.Create))
                    ser.WriteObject(fs, _rules.ToList());
            }
            catch (Exception ex)
            {
                // Errors from the dialog, the file or the serializer are shown in a message box
                // and never reach the caller.
                DrabebexMsg.Box("Save failed:\n" + ex.Message);
            }
        }

        private void OnOpenRules()
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "DRABEBEX workset rules (*.json)|*.json" };
                if (dlg.ShowDialog() != true) return;

                System.Collections.Generic.List<FamWsRule> rules;
                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(System.Collections.Generic.List<FamWsRule>));
                using (var fs = new System.IO.FileStream(dlg.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    rules = ser.ReadObject(fs) as System.Collections.Generic.List<FamWsRule>;

                if (rules == null) return;
                // Loaded rules are appended to the current ones rather than replacing them. A
                // missing or empty category, field or condition gets the same default as a new
                // rule, while Value and Workset are kept as read.
                foreach (var r in rules)
                {
                    if (string.IsNullOrEmpty(r.Category)) r.Category = "<All Categories>";
                    if (string.IsNullOrEmpty(r.Field)) r.Field = "Family Name";
                    if (string.IsNullOrEmpty(r.Condition)) r.Condition = "Contains";
                    _rules.Add(r);
                }
                // Counts matches for the newly appended rules so their Matches cells are filled.
                OnRefresh();
            }
            catch (Exception ex)
            {
                DrabebexMsg.Box("Open failed:\n" + ex.Message);
            }
        }
    }
}
