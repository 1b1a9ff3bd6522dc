/*
 * Shows a dialog that lists worksets in an editable grid, lets the user add rows and rename
 * existing ones, and hands every row back to the owning panel to save. The owner fills the grid
 * through LoadFrom. Refresh only asks the owner to rebuild its workset list; whether the grid
 * reloads afterwards depends on the owner. Each row keeps an Id and its original name beside the
 * editable name, so new and renamed rows can be told apart from the row data alone.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DRABEBEX;

namespace DRABEBEX
{
    // ============================================================
    //  Manage Worksets - create / rename worksets and save them
    // ============================================================
    internal class FamWsManageDialog : Window
    {
        private readonly FamWsPanel _owner;
        private DataGrid _grid;
        private readonly ObservableCollection<FamWsDefRow> _rows = new ObservableCollection<FamWsDefRow>();

        public FamWsManageDialog(FamWsPanel owner)
        {
            _owner = owner;
            Title = "Manage Worksets";
            Width = 460; Height = 460; MinWidth = 360; MinHeight = 260;
            Background = SpTheme.BG; Foreground = SpTheme.TEXT;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            var root = new DockPanel { Margin = new Thickness(8) };

            // toolbar
            var tb = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(tb, Dock.Top);
            var bNew = SpTheme.MakeButton("New", SpTheme.CARD, 80);
            var bRefresh = SpTheme.MakeButton("Refresh", SpTheme.CARD, 80);
            bNew.Click += (s, e) =>
            {
                // An Id of -1 and an empty Orig mark the row as new, unlike rows from LoadFrom,
                // which carry a real key and their loaded name.
                var row = new FamWsDefRow { Id = -1, Orig = "", Name = "New Workset" };
                _rows.Add(row);
                _grid.SelectedItem = row;
                _grid.ScrollIntoView(row);
                // Setting the current cell to the name column before BeginEdit opens the new row
                // directly for typing its name.
                _grid.CurrentCell = new DataGridCellInfo(row, _grid.Columns[0]);
                _grid.BeginEdit();
            };
            bRefresh.Click += (s, e) => _owner.RefreshWorksetList();
            tb.Children.Add(bNew); tb.Children.Add(bRefresh);
            root.Children.Add(tb);

            // bottom bar
            var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(bottom, Dock.Bottom);
            var bSave = SpTheme.MakeButton("Save", SpTheme.GREEN, 90);
            var bClose = SpTheme.MakeButton("Close", SpTheme.CARD, 90);
            bSave.Click += (s, e) =>
            {
                // A pending cell edit is committed first so that a name still being typed reaches
                // its row before the list is handed over. A failed commit is ignored, and the save
                // goes ahead with whatever the rows already hold.
                try { _grid.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
                _owner.SaveWorksets(_rows.ToList());
            };
            bClose.Click += (s, e) => Close();
            bottom.Children.Add(bSave); bottom.Children.Add(bClose);
            root.Children.Add(bottom);

            // grid
            _grid = FamUi.MakeGrid();
            // The PropertyChanged trigger writes each keystroke to Name at once, instead of
            // waiting until the cell loses focus.
            _grid.Columns.Add(new DataGridTextColumn { Header = "Workset Name", Binding = new System.Windows.Data.Binding("Name") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(1, DataGridLengthUnitType.Star), CellStyle = FamUi.CellStyle() });
            // State is display only and one way, so the user cannot edit it from the grid.
            _grid.Columns.Add(new DataGridTextColumn { Header = "State", Binding = new System.Windows.Data.Binding("State") { Mode = System.Windows.Data.BindingMode.OneWay }, IsReadOnly = true, Width = new DataGridLength(90), CellStyle = FamUi.CellStyle() });
            _grid.ItemsSource = _rows;
            root.Children.Add(_grid);
            Content = root;
        }

        /// <summary>
        /// Replaces all rows with the given id and name pairs, sorted by name with case ignored, so
        /// "alpha" sorts before "Beta". Orig and Name both start as the loaded name, which means a
        /// row whose Name still equals Orig has not been renamed.
        /// </summary>
        public void LoadFrom(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>> ws)
        {
            _rows.Clear();
            foreach (var kv in ws.OrderBy(x => x.Value, StringComparer.OrdinalIgnoreCase))
                _rows.Add(new FamWsDefRow { Id = kv.Key, Orig = kv.Value, Name = kv.Value });
        }
    }
}
