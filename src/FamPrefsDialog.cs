/*
 * Builds a preferences window that copies the saved repositories from FtmSettings into editable
 * rows and shows them in a filterable grid, along with export option checkboxes and two number
 * boxes. All edits, additions and removals change only the in-memory rows. FtmSettings is written
 * only when OnSave passes validation; it then replaces the whole repository list, stores the
 * options, calls Save and sets DialogResult. The search box and the header checkbox both go
 * through the same collection view, so they act only on rows the current filter shows.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Documents;
using System.Collections.Generic;
using DWM = System.Windows.Media;

namespace DRABEBEX
{
    /// <summary>Preferences: the list of export repositories (each with a name and a folder) and the export options.</summary>
    internal class FamPrefsDialog : Window
    {
        /// <summary>
        /// The working copy of the repository list; FtmSettings stays as it was unless Save
        /// succeeds, so closing the window any other way discards changes.
        /// </summary>
        private readonly ObservableCollection<FamRepoRow> _rows = new ObservableCollection<FamRepoRow>();
        /// <summary>
        /// The default view over _rows; it carries the search filter, and the grid binds to it
        /// rather than to _rows.
        /// </summary>
        private ICollectionView _view;
        private TextBox _search;
        private TextBox _tbMax;
        private TextBox _tbDepth;
        private CheckBox _chkDel;
        private CheckBox _chkGroup;
        private CheckBox _chkAll;
        private DataGrid _grid;


        public FamPrefsDialog()
        {
            Title = "Preferences";
            Width = 720; Height = 470; MinWidth = 520; MinHeight = 320;
            Background = SpTheme.BG; Foreground = SpTheme.TEXT;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            // Only the name and path strings are copied into new row objects, so grid edits never
            // reach the stored RepoEntry objects directly.
            foreach (RepoEntry r in FtmSettings.Repositories)
                _rows.Add(new FamRepoRow { Name = r.Name, Path = r.Path });

            var root = new Grid { Background = SpTheme.BG };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // toolbar
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // search
            // The star row gives the grid all height left after the toolbar, search and footer
            // rows.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // footer

            // ---- toolbar ----
            var toolBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 10, 10, 6) };
            var btnAdd = SpTheme.MakeButton("＋  Add Repository", SpTheme.ACCENT, 140);
            btnAdd.Click += (s, e) => OnAdd();
            var btnRem = SpTheme.MakeButton("Remove Repository", SpTheme.CARD, 140);
            btnRem.Click += (s, e) => OnRemove();
            _chkDel = new CheckBox { Content = "Delete Backup Families", IsChecked = FtmSettings.DeleteBackup,
                Foreground = SpTheme.TEXT, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0), Cursor = Cursors.Hand,
                ToolTip = "Deletes the Name.0001.rfa backup files after each export" };
            _chkGroup = new CheckBox { Content = "Group export by category", IsChecked = FtmSettings.GroupByCategory,
                Foreground = SpTheme.TEXT, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0), Cursor = Cursors.Hand,
                ToolTip = "A folder is created for each category" };
            toolBar.Children.Add(btnAdd);
            toolBar.Children.Add(btnRem);
            toolBar.Children.Add(_chkDel);
            toolBar.Children.Add(_chkGroup);
            Grid.SetRow(toolBar, 0);
            root.Children.Add(toolBar);

            // ---- search (filters repository names and paths) ----
            var searchRow = FamUi.MakeSearch(out _search);
            searchRow.Margin = new Thickness(10, 0, 10, 6);
            // Any pending cell edit is committed first because a collection view will not refresh
            // during an open edit transaction; _grid is assigned later in the constructor but is
            // set before any typing can fire this handler.
            _search.TextChanged += (s, e) => { _grid.CommitEdit(DataGridEditingUnit.Row, true); _view.Refresh(); };
            Grid.SetRow(searchRow, 1);
            root.Children.Add(searchRow);

            // ---- repository grid ----
            _grid = FamUi.MakeGrid();

            // header "Check" column: toggling it checks / clears every visible row
            _chkAll = new CheckBox { ToolTip = "Select / clear all repositories", Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center };
            _chkAll.Click += (s, e) =>
            {
                // An indeterminate (null) header state counts as unchecked.
                bool on = _chkAll.IsChecked == true;
                // Going through the view rather than _rows means rows hidden by the search are
                // left unchanged; the list is snapshotted before the loop.
                foreach (FamRepoRow row in _view.Cast<FamRepoRow>().ToList())
                    row.IsChecked = on;
            };
            _grid.Columns.Add(FamUi.CheckColumn(_chkAll));

            var locFactory = new FrameworkElementFactory(typeof(DockPanel));
            locFactory.SetValue(DockPanel.LastChildFillProperty, true);
            locFactory.SetValue(DockPanel.MarginProperty, new Thickness(2, 0, 2, 0));
            // The browse button is added before the text, and LastChildFill lets the path text
            // take the remaining width; OnChangeFolder finds the row through the button's
            // DataContext.
            locFactory.AppendChild(FamUi.BrowseButton(OnChangeFolder));
            var locText = new FrameworkElementFactory(typeof(TextBlock));
            // OneWay means the path cannot be typed in the cell; it changes only through the
            // browse button.
            locText.SetBinding(TextBlock.TextProperty, new Binding("Path") { Mode = BindingMode.OneWay });
            locText.SetBinding(ToolTipProperty, new Binding("Path") { Mode = BindingMode.OneWay });
            locText.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            locText.SetValue(TextBlock.ForegroundProperty, SpTheme.TEXT);
            locText.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            locFactory.AppendChild(locText);
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Location", Width = new DataGridLength(3, DataGridLengthUnitType.Star),
                SortMemberPath = "Path",
                CellTemplate = new DataTemplate { VisualTree = locFactory },
                CellStyle = FamUi.CellStyle()
            });

            var nameEditStyle = new Style(typeof(TextBox));
            nameEditStyle.Setters.Add(new Setter(Control.BackgroundProperty, Util.Rgb(50, 50, 50)));
            nameEditStyle.Setters.Add(new Setter(Control.ForegroundProperty, SpTheme.TEXT));
            nameEditStyle.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, SpTheme.TEXT));
            nameEditStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Name", Binding = new Binding("Name") { Mode = BindingMode.TwoWay },
                Width = new DataGridLength(1.3, DataGridLengthUnitType.Star),
                CellStyle = FamUi.CellStyle(),
                EditingElementStyle = nameEditStyle,
                SortMemberPath = "Name"
            });

            _view = CollectionViewSource.GetDefaultView(_rows);
            // Case-insensitive substring match on name or path with the query trimmed; an empty
            // query shows every row, and "lib" would match a name "Library" or a path "D:\libs".
            _view.Filter = o =>
            {
                if (!(o is FamRepoRow row)) return false;
                string q = (_search.Text ?? "").Trim();
                return q.Length == 0
                    || row.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || row.Path.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            };
            // Binding to the view instead of _rows is what applies the filter to the displayed
            // rows.
            _grid.ItemsSource = _view;

            var bd = new Border { Margin = new Thickness(10, 0, 10, 6), Child = _grid };
            Grid.SetRow(bd, 2);
            root.Children.Add(bd);

            // ---- footer ----
            var footer = new DockPanel { Margin = new Thickness(10, 4, 10, 10), LastChildFill = false };
            var btnSave = SpTheme.MakeButton("Save", SpTheme.GREEN, 90);
            btnSave.Click += (s, e) => OnSave();
            DockPanel.SetDock(btnSave, Dock.Right);
            footer.Children.Add(btnSave);
            var numPanel = new StackPanel { Orientation = Orientation.Horizontal };
            numPanel.Children.Add(new TextBlock { Text = "Maximum backups", Foreground = SpTheme.TEXT, FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            _tbMax = SpTheme.MakeTextBox("");
            _tbMax.Width = 46;
            _tbMax.Text = FtmSettings.MaxBackups.ToString();
            _tbMax.ToolTip = "Number of backup copies Revit keeps of each exported family";
            numPanel.Children.Add(_tbMax);
            numPanel.Children.Add(new TextBlock { Text = "Subfolder depth", Foreground = SpTheme.TEXT, FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 6, 0) });
            _tbDepth = SpTheme.MakeTextBox("");
            _tbDepth.Width = 46;
            _tbDepth.Text = FtmSettings.SubfolderDepth.ToString();
            _tbDepth.ToolTip = "Used with \"Group export by category\":  1 = Category folder,  2 = Category\\Family folder";
            numPanel.Children.Add(_tbDepth);
            footer.Children.Add(numPanel);
            Grid.SetRow(footer, 3);
            root.Children.Add(footer);

            Content = Util.WrapWithLogo(root, true);
        }

        // -----------------------------------------------------------------------
        // toolbar / grid handlers
        // -----------------------------------------------------------------------

        /// <summary>Pick a folder, create it if it does not exist yet (the folder browser dialog has a "Make New Folder" button), and add it as a repository.</summary>
        private void OnAdd()
        {
            // The Windows Forms folder dialog is disposed by the using block whether or not a
            // folder is chosen.
            using (var fb = new System.Windows.Forms.FolderBrowserDialog())
            {
                fb.Description = "Select or create the repository folder";
                fb.ShowNewFolderButton = true;
                if (fb.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;
                string path = fb.SelectedPath;
                // Trailing separators are trimmed so GetFileName returns the last folder name:
                // "C:\Repos\Doors\" gives "Doors".
                string name = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
                if (string.IsNullOrEmpty(name)) name = path;     // a drive root, e.g. D:
                string baseName = name;
                // Appends a counter until no row has the same name ignoring case: with "Doors" and
                // "Doors 2" present, a new Doors folder becomes "Doors 3".
                for (int i = 2; _rows.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)); i++)
                    name = baseName + " " + i;
                _rows.Add(new FamRepoRow { Name = name, Path = path });
            }
        }

        private void OnRemove()
        {
            // Selection is read from all rows, including rows the search currently hides, so
            // checked but hidden rows are removed too.
            List<FamRepoRow> sel = _rows.Where(r => r.IsChecked).ToList();
            if (sel.Count == 0) { DrabebexMsg.Box("Select one or more repositories first."); return; }
            if (DrabebexMsg.Box("Remove " + sel.Count + " repository(ies)?\n(The folders are not deleted.)",
                            "Remove Repository", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Iterating the separate sel list allows removal from _rows during the loop.
            foreach (FamRepoRow r in sel) _rows.Remove(r);
        }

        private void OnChangeFolder(object sender, RoutedEventArgs e)
        {
            // Only a click coming from a cell whose DataContext is a row is handled; anything else
            // is ignored.
            if (!((sender as FrameworkElement)?.DataContext is FamRepoRow row))
                return;
            using (var fb = new System.Windows.Forms.FolderBrowserDialog())
            {
                fb.Description = "Select the repository folder";
                fb.ShowNewFolderButton = true;
                // The dialog starts at the current folder only if it still exists on disk.
                if (!string.IsNullOrEmpty(row.Path) && System.IO.Directory.Exists(row.Path))
                    fb.SelectedPath = row.Path;
                // On cancel the row keeps its previous path.
                if (fb.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    row.Path = fb.SelectedPath;
            }
        }

        private void OnSave()
        {
            // Commits a name still being typed so that validation and saving see it.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Accepts whole numbers from 1 to 99 after trimming; "0", "100" or "abc" show a
            // message and leave the window open with nothing saved.
            if (!int.TryParse((_tbMax.Text ?? "").Trim(), out int maxBak) || maxBak < 1 || maxBak > 99)
            {
                DrabebexMsg.Box("Maximum backups must be a number from 1 to 99.");
                return;
            }
            // Only 1 or 2 pass; the tooltip maps 1 to a Category folder and 2 to Category\Family
            // folders.
            if (!int.TryParse((_tbDepth.Text ?? "").Trim(), out int depth) || depth < 1 || depth > 2)
            {
                DrabebexMsg.Box("Subfolder depth must be 1 (Category folder) or 2 (Category\\Family folder).");
                return;
            }
            // validate: names must be unique (case-insensitive); none may be the reserved word
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Validation stops at the first failing row, and nothing is written to FtmSettings in
            // that case.
            foreach (FamRepoRow r in _rows)
            {
                if (string.IsNullOrWhiteSpace(r.Name) || string.IsNullOrWhiteSpace(r.Path))
                {
                    DrabebexMsg.Box("Every repository needs a name and a location.");
                    return;
                }
                // Names are compared trimmed and ignoring case, so "Doors" and " doors " collide;
                // the "<Custom>" check is an exact, case-sensitive match, and both cases show the
                // same "already used" message.
                if (r.Name.Trim() == "<Custom>" || !seen.Add(r.Name.Trim()))
                {
                    DrabebexMsg.Box("The repository name \"" + r.Name + "\" is already used.");
                    return;
                }
            }
            // The stored list is cleared and rebuilt in the grid's row order, with names and paths
            // trimmed.
            FtmSettings.Repositories.Clear();
            foreach (FamRepoRow r in _rows)
                FtmSettings.Repositories.Add(new RepoEntry { Name = r.Name.Trim(), Path = r.Path.Trim() });
            FtmSettings.DeleteBackup   = _chkDel.IsChecked == true;
            FtmSettings.GroupByCategory = _chkGroup.IsChecked == true;
            FtmSettings.MaxBackups     = maxBak;
            FtmSettings.SubfolderDepth = depth;
            FtmSettings.Save();
            // Setting DialogResult to true closes the window when it was opened with ShowDialog
            // and reports success to the caller.
            DialogResult = true;
        }
    }
}
