/*
 * Presents a Shared Parameters book as an editable WPF grid and tracks the changes made since the
 * last load or save. The host supplies the live group list, the file path, load and unload
 * callbacks, and status/changed/counts notifications. The panel edits the SpGroupEntry and
 * SpParamEntry objects it is given in place, then rebuilds its SpSeRow wrappers through Refresh
 * after any structural change. Unsaved work is recorded in _new, _edited, _orig and _dirty. Save
 * and MarkSaved clear that record, and Refresh drops entries for parameters that are no longer in
 * any group.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using ClosedXML.Excel;
using Document = Autodesk.Revit.DB.Document;
using FamilyParameter = Autodesk.Revit.DB.FamilyParameter;
using UIApplication = Autodesk.Revit.UI.UIApplication;

namespace DRABEBEX
{
    /// <summary>
    /// Embedded "Shared Editor" panel — a grid for editing a Shared Parameters file without
    /// leaving Revit. Parameter groups are managed inside the dialog; every parameter carries the
    /// group it currently belongs to.
    /// </summary>
    internal class SpSharedEditorPanel
    {
        /// <summary>
        /// Presentation namespace inserted by Tpl, so that XamlReader.Parse can resolve CheckBox,
        /// Border and TextBlock inside the inline template strings.
        /// </summary>
        private const string XmlNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Called on every access through G, so the panel always reads the host's current group
        /// list rather than a copy taken at construction.
        /// </summary>
        private readonly Func<List<SpGroupEntry>> _groups;
        private readonly Func<string> _path;
        /// <summary>
        /// Given a file path, it replaces the host's book; callers follow it with ResetBook and
        /// Refresh so that rows and bookkeeping match the new content.
        /// </summary>
        private readonly Action<string> _load;
        private readonly Action _unload;
        /// <summary>
        /// The status, changed and counts callbacks may be passed as null; the constructor replaces
        /// them with no-op lambdas so the rest of the class can call them without checks.
        /// </summary>
        private readonly Action<string> _status;
        private readonly Action _changed;
        private readonly Action _counts;

        /// <summary>
        /// One row per parameter across all groups, in group order and then parameter order.
        /// Refresh discards and recreates every row, so row objects do not survive it; only the
        /// checked state is carried over, keyed by entry reference.
        /// </summary>
        private readonly ObservableCollection<SpSeRow> _rows = new ObservableCollection<SpSeRow>();
        /// <summary>
        /// Group names that back the Group column's combo boxes; every cell shares this one
        /// collection, and Refresh refills it.
        /// </summary>
        private readonly ObservableCollection<string> _groupItems = new ObservableCollection<string>();
        /// <summary>
        /// Default collection view over _rows, filtered by RowFilter; the grid binds to this view,
        /// so filtering hides rows without removing them from _rows.
        /// </summary>
        private ICollectionView _view;
        private DataGrid _grid;
        private TextBox _search;
        /// <summary>
        /// Set by any change since the last load or save; ConfirmDiscard reads it before any action
        /// that would throw changes away.
        /// </summary>
        private bool _dirty;
        // changes (not yet saved): newly created parameters, edited entries, and each parameter's
        // name as it was on disk (for the "restore original names" command)
        private readonly HashSet<SpParamEntry> _new = new HashSet<SpParamEntry>();
        /// <summary>
        /// An entry that is already in _new is not added here by Touch, and CountsText and StateOf
        /// both let _new take precedence.
        /// </summary>
        private readonly HashSet<SpParamEntry> _edited = new HashSet<SpParamEntry>();
        /// <summary>
        /// Only the first name seen before a rename is stored, because the Renamed callback adds a
        /// key only when it is absent. For example, renaming "A" to "B" and then to "C" keeps "A".
        /// </summary>
        private readonly Dictionary<SpParamEntry, string> _orig = new Dictionary<SpParamEntry, string>();
        /// <summary>
        /// Name of the row's parameter at the moment a cell edit begins, captured by OnBeginEdit.
        /// </summary>
        private string _editOld;
        /// <summary>
        /// GUIDs of the shared parameters in the active family document. It is null until the first
        /// Refresh, and InFamilyFn treats null as "not in the family".
        /// </summary>
        private HashSet<Guid> _famGuids;

        /// <summary>
        /// Build creates it collapsed and nothing in this class changes its Visibility, so the host
        /// has to show it.
        /// </summary>
        public Grid Root { get; private set; }
        public bool IsDirty => _dirty;

        /// <summary>
        /// Build runs at once, so Root and the grid exist when the constructor returns, but the
        /// grid stays empty until the first Refresh.
        /// </summary>
        public SpSharedEditorPanel(UIApplication ui, Func<List<SpGroupEntry>> groups, Func<string> path,
            Action<string> load, Action unload, Action<string> status, Action changed, Action counts)
        {
            _uiApp = ui;
            _groups = groups;
            _path = path;
            _load = load;
            _unload = unload;
            _status = status ?? (_ => { });
            _changed = changed ?? (() => { });
            _counts = counts ?? (() => { });
            Build();
        }

        /// <summary>
        /// A null from the supplier becomes a new empty list, so code that reads through G sees
        /// zero groups instead of failing.
        /// </summary>
        private List<SpGroupEntry> G => _groups() ?? new List<SpGroupEntry>();

        /// <summary>Called after Save succeeds — everything is now written to the file.</summary>
        public void MarkSaved()
        {
            // Clears the same bookkeeping as Save without writing anything, for use when the file
            // has been written elsewhere.
            _new.Clear();
            _edited.Clear();
            _orig.Clear();
            _dirty = false;
            // Re-evaluates each row's state glyph, which StateOf now reports as unchanged (0).
            foreach (SpSeRow r in _rows) r.RefreshState();
            _counts();
        }

        /// <summary>"File: …  • UNSAVED CHANGES   Groups: …   Parameters: … | selected | new | edited".</summary>
        public string CountsText()
        {
            // Shows only the file name, not the full path, or a placeholder when no path is set.
            string file = string.IsNullOrEmpty(_path()) ? "(no file loaded)" : Path.GetFileName(_path());
            // The edited count leaves out entries that are also new. For example, with _new = {a}
            // and _edited = {a, b}, the text reads "new: 1 | edited: 1".
            return "File: " + file + (_dirty ? "  • UNSAVED CHANGES" : "")
                 + "      Groups: " + G.Count
                 + "   Parameters: " + _rows.Count
                 + " | selected: " + _rows.Count(r => r.Checked)
                 + " | new: " + _new.Count
                 + " | edited: " + _edited.Count(e => !_new.Contains(e));
        }

        private void Build()
        {
            // Two rows: an auto-height toolbar on top, and the grid filling the remaining height.
            Root = new Grid { Background = SpTheme.BG, Visibility = Visibility.Collapsed };
            Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var toolbar = new Border
            {
                Background = SpTheme.PANEL,
                BorderBrush = SpTheme.BORDER,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 5, 8, 5)
            };
            // The search box is docked right and added first, so the button bar, added last, fills
            // the space that is left.
            var dock = new DockPanel { LastChildFill = true };
            _search = SpTheme.MakeTextBox("Search");
            _search.Width = 220;
            _search.Margin = new Thickness(6, 2, 0, 2);
            // Each keystroke refilters through RefreshView, which defers the work to the
            // dispatcher.
            _search.TextChanged += (s, e) => RefreshView();
            DockPanel.SetDock(_search, Dock.Right);
            dock.Children.Add(_search);

            var bar = new StackPanel { Orientation = Orientation.Horizontal };
            var bLoad = SpTheme.MakeButton("Load SP File", SpTheme.CARD, 100);
            var bAdd = SpTheme.MakeButton("＋ Add Parameter", SpTheme.ACCENT, 130);
            var bGroups = SpTheme.MakeButton("Groups", SpTheme.CARD, 70);
            var bRen = SpTheme.MakeButton("Rename", SpTheme.CARD, 75);
            var bBat = SpTheme.MakeButton("Batch Actions ▾", SpTheme.CARD, 125);
            var bClr = SpTheme.MakeButton("Clear ▾", SpTheme.CARD, 80);
            var bIx = SpTheme.MakeButton("Import/Export ▾", SpTheme.CARD, 125);
            bLoad.Click += (s, e) => OnLoadFile();
            bAdd.Click += (s, e) => OnAdd();
            bGroups.Click += (s, e) => OnGroups();
            bRen.Click += (s, e) => OnRename();
            // A new menu is built on every click, so the items are never shared between openings.
            bBat.Click += (s, e) =>
            {
                var m = NewMenu();
                AddItem(m, "Duplicate Parameters", OnDuplicate);
                AddItem(m, "Delete Parameters", OnDelete);
                AddItem(m, "Generate New GUID", OnNewGuid);
                Pop(m, bBat);
            };
            bClr.Click += (s, e) =>
            {
                var m = NewMenu();
                AddItem(m, "Restore original names", OnRestoreNames);
                AddItem(m, "Discard all changes (reload the file)", OnDiscard);
                AddItem(m, "Unload the file (without saving)", OnUnload);
                Pop(m, bClr);
            };
            bIx.Click += (s, e) =>
            {
                var m = NewMenu();
                AddItem(m, "Import from Shared Parameters file…", OnImportTxt);
                AddItem(m, "Export to Shared Parameters file…", OnExportTxt);
                AddItem(m, "Import from Excel…", OnImportExcel);
                AddItem(m, "Export to Excel…", OnExportExcel);
                Pop(m, bIx);
            };
            bRen.ToolTip = "Prefix / suffix / find & replace on the checked parameter names";
            bClr.ToolTip = "Clear changes made in this session, or unload the file without saving";
            bar.Children.Add(bLoad);
            bar.Children.Add(bAdd);
            bar.Children.Add(bGroups);
            bar.Children.Add(bRen);
            bar.Children.Add(bBat);
            bar.Children.Add(bClr);
            bar.Children.Add(bIx);
            dock.Children.Add(bar);
            toolbar.Child = dock;
            Grid.SetRow(toolbar, 0);
            Root.Children.Add(toolbar);

            // The filter is set before NewGrid binds ItemsSource to _view, so the grid never shows
            // an unfiltered list.
            _view = CollectionViewSource.GetDefaultView(_rows);
            _view.Filter = RowFilter;
            _grid = NewGrid();
            BuildColumns();
            // These handlers validate edits to the Parameter Name column; the other columns commit
            // through their bindings without checks here.
            _grid.BeginningEdit += OnBeginEdit;
            _grid.CellEditEnding += OnCellEditEnding;
            // The context-menu actions reuse the batch handlers, which work on the checked rows
            // or, when none are checked, on the grid selection.
            var menu = new ContextMenu
            {
                Background = SpTheme.CARD,
                BorderBrush = SpTheme.BORDER,
                Foreground = SpTheme.TEXT
            };
            AddItem(menu, "Duplicate Parameter", OnDuplicate);
            AddItem(menu, "Delete Parameter", OnDelete);
            AddItem(menu, "New GUID", OnNewGuid);
            _grid.ContextMenu = menu;
            Grid.SetRow(_grid, 1);
            Root.Children.Add(_grid);
        }

        private DataGrid NewGrid()
        {
            // Rows can be added or deleted only through the panel's actions, never directly in the
            // grid. Columns come only from BuildColumns.
            var g = new DataGrid
            {
                Background = SpTheme.PANEL,
                Foreground = SpTheme.TEXT,
                BorderBrush = SpTheme.BORDER,
                BorderThickness = new Thickness(1),
                RowBackground = SpTheme.ROW_A,
                AlternatingRowBackground = SpTheme.ROW_B,
                GridLinesVisibility = DataGridGridLinesVisibility.None,
                HorizontalGridLinesBrush = SpTheme.BORDER,
                VerticalGridLinesBrush = SpTheme.BORDER,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                AutoGenerateColumns = false,
                SelectionMode = DataGridSelectionMode.Extended,
                IsReadOnly = false,
                FontSize = 11,
                ColumnHeaderHeight = 32,
                RowHeight = 28,
                ItemsSource = _view
            };
            SpRevitHelper.DarkSelection(g);
            var hs = new Style(typeof(DataGridColumnHeader));
            hs.Setters.Add(new Setter(Control.BackgroundProperty, SpTheme.CARD));
            hs.Setters.Add(new Setter(Control.ForegroundProperty, SpTheme.SUB));
            hs.Setters.Add(new Setter(Control.FontSizeProperty, 10.0));
            hs.Setters.Add(new Setter(Control.BorderBrushProperty, SpTheme.BORDER));
            hs.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            g.ColumnHeaderStyle = hs;
            // Copies the dark ComboBox, ComboBoxItem and CheckBox styles into the grid's
            // resources. Any failure is swallowed, and the grid then keeps the default styles.
            try
            {
                var dict = Util.DarkComboResourceDict();
                g.Resources[typeof(ComboBox)] = dict[typeof(ComboBox)];
                g.Resources[typeof(ComboBoxItem)] = dict[typeof(ComboBoxItem)];
                g.Resources[typeof(CheckBox)] = dict[typeof(CheckBox)];
            }
            catch { }
            return g;
        }

        /// <summary>
        /// Wraps a XAML fragment in a DataTemplate root that declares the presentation namespace;
        /// malformed markup makes XamlReader.Parse throw.
        /// </summary>
        private static DataTemplate Tpl(string inner)
            => (DataTemplate)XamlReader.Parse("<DataTemplate xmlns='" + XmlNs + "'>" + inner + "</DataTemplate>");

        /// <summary>
        /// When star is true, width is ignored and the column takes the remaining space.
        /// ElementStyle affects only the displayed TextBlock, not the TextBox used during editing.
        /// </summary>
        private static DataGridTextColumn TextCol(string header, string binding, double width, bool readOnly, bool star = false)
        {
            var c = new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(binding),
                IsReadOnly = readOnly,
                Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
                ElementStyle = new Style(typeof(TextBlock))
            };
            c.ElementStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, SpTheme.TEXT));
            c.ElementStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            c.ElementStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0)));
            return c;
        }

        /// <summary>
        /// The binding is TwoWay and uses UpdateSourceTrigger=PropertyChanged, so a click writes to
        /// the row at once instead of waiting for the row edit to commit.
        /// </summary>
        private static DataGridTemplateColumn BoolCol(string header, string binding, double width)
        {
            var c = new DataGridTemplateColumn { Header = header, Width = width, CanUserSort = false };
            c.CellTemplate = Tpl("<CheckBox IsChecked='{Binding " + binding
                + ", Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' HorizontalAlignment='Center' VerticalAlignment='Center'/>");
            return c;
        }

        private void BuildColumns()
        {
            // select-all checkbox in the header of the first column
            var hdr = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Select / clear all visible"
            };
            // Takes the dark CheckBox style when it is available; otherwise the header checkbox
            // keeps its default look.
            try { hdr.Style = (Style)Util.DarkComboResourceDict()[typeof(CheckBox)]; } catch { }
            // Applies only to rows that pass the current filter, so rows hidden by the search keep
            // their checked state. The ToList snapshot guards the loop while the Checked setters
            // raise change events.
            hdr.Click += (s, e) =>
            {
                bool v = ((CheckBox)s).IsChecked == true;
                foreach (SpSeRow r in _rows.ToList())
                    if (RowFilter(r)) r.Checked = v;
                _counts();
            };

            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = hdr,
                Width = 34,
                CanUserSort = false,
                CanUserResize = false,
                CellTemplate = Tpl("<CheckBox IsChecked='{Binding Checked, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' HorizontalAlignment='Center' VerticalAlignment='Center'/>")
            });
            // State indicator column; StateBrush and StateGlyph come from the row, which reads the
            // state through the StateFn given in MakeRow.
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "✎",
                Width = 34,
                CanUserSort = false,
                CanUserResize = false,
                CellTemplate = Tpl("<Border Width='16' Height='16' CornerRadius='2' Background='{Binding StateBrush}' "
                    + "HorizontalAlignment='Center' VerticalAlignment='Center'>"
                    + "<TextBlock Text='{Binding StateGlyph}' Foreground='White' FontSize='10' FontWeight='Bold' "
                    + "HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>")
            });
            _grid.Columns.Add(TextCol("Parameter Name", "Name", 220, false));
            // Built with FrameworkElementFactory so that ItemsSource can be set to the
            // AllDisplayTypes object itself, which a parsed XAML string cannot reference.
            var typeFactory = new FrameworkElementFactory(typeof(ComboBox));
            typeFactory.SetValue(ItemsControl.ItemsSourceProperty, SpRevitHelper.AllDisplayTypes);
            typeFactory.SetValue(FrameworkElement.HeightProperty, 22.0);
            typeFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));
            typeFactory.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            typeFactory.SetBinding(Selector.SelectedItemProperty, new Binding("TypeEdit") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // Cells where the row reports CanEditType as false show the type but disable the
            // combo.
            typeFactory.SetBinding(UIElement.IsEnabledProperty, new Binding("CanEditType"));
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Type of Parameter",
                Width = 140,
                CanUserSort = false,
                CellTemplate = new DataTemplate { VisualTree = typeFactory }
            });

            // The selection writes GroupName on the row. MakeRow passes MoveToGroup to the row as
            // GroupMover, so the entry can be moved between groups.
            var groupFactory = new FrameworkElementFactory(typeof(ComboBox));
            groupFactory.SetValue(ItemsControl.ItemsSourceProperty, _groupItems);
            groupFactory.SetValue(FrameworkElement.HeightProperty, 22.0);
            groupFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));
            groupFactory.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            groupFactory.SetBinding(Selector.SelectedItemProperty,
                new Binding("GroupName") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Group",
                Width = 150,
                CanUserSort = false,
                CellTemplate = new DataTemplate { VisualTree = groupFactory }
            });
            _grid.Columns.Add(TextCol("Description", "Description", 200, false));
            _grid.Columns.Add(BoolCol("User Modifiable", "UserModifiable", 100));
            _grid.Columns.Add(BoolCol("Visibility", "Visible", 80));
            // Read-only in the grid; a GUID changes only through Generate New GUID, or through
            // duplication and import, which create entries.
            _grid.Columns.Add(TextCol("GUID", "GuidText", 280, true));
            _grid.Columns.Add(BoolCol("Hide When No Value", "HideWhenNoValue", 130));
            // The column set is fixed once in Build, so this column reflects whether a family
            // document was active when the panel was constructed, not later switches.
            if (IsFamDoc())
                _grid.Columns.Add(TextCol("In Family", "InFamily", 80, true));
        }

        private static ContextMenu NewMenu()
            => new ContextMenu { Background = SpTheme.CARD, BorderBrush = SpTheme.BORDER, Foreground = SpTheme.TEXT };

        /// <summary>
        /// Each item simply invokes the given Action, so all menus share the same handler methods.
        /// </summary>
        private static void AddItem(ContextMenu m, string header, Action act)
        {
            var mi = new MenuItem
            {
                Header = header,
                Foreground = SpTheme.TEXT,
                Background = SpTheme.CARD,
                FontSize = 11,
                Padding = new Thickness(8, 4, 8, 4)
            };
            mi.Click += (s, e) => act();
            m.Items.Add(mi);
        }

        /// <summary>
        /// Opens the menu directly below the button that was clicked.
        /// </summary>
        private static void Pop(ContextMenu m, FrameworkElement target)
        {
            m.PlacementTarget = target;
            m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            m.IsOpen = true;
        }

        // ---------------------------------------------------------------------------------- view

        private bool RowFilter(object o)
        {
            // Case-insensitive substring match on name, description and group, plus a match on
            // GuidText; an empty or whitespace-only query shows every row. For example, " Wall "
            // becomes "wall" and matches "Wall Height".
            if (!(o is SpSeRow r)) return false;
            string q = (_search?.Text ?? "").Trim().ToLowerInvariant();
            if (q.Length == 0) return true;
            return (r.E.Name ?? "").ToLowerInvariant().Contains(q)
                || (r.E.Description ?? "").ToLowerInvariant().Contains(q)
                || (r.E.GroupName ?? "").ToLowerInvariant().Contains(q)
                || r.GuidText.Contains(q);
        }

        private void RefreshView()
        {
            // BeginInvoke lets the current input or binding update finish first. _view.Refresh
            // throws while the grid has an edit open, and that exception is swallowed; the counts
            // callback still runs.
            Root.Dispatcher.BeginInvoke((Action)(() =>
            {
                try { _view.Refresh(); } catch { }
                _counts();
            }));
        }

        /// <summary>
        /// Returns 1 for new, 2 for edited, 0 for unchanged; new wins when an entry is in both
        /// sets.
        /// </summary>
        private int StateOf(SpParamEntry e)
            => _new.Contains(e) ? 1 : _edited.Contains(e) ? 2 : 0;

        /// <summary>
        /// Marks the book dirty and records an edit unless the entry is new. A null row still sets
        /// the dirty flag and fires the notifications.
        /// </summary>
        private void Touch(SpSeRow r)
        {
            _dirty = true;
            if (r != null && !_new.Contains(r.E)) _edited.Add(r.E);
            r?.RefreshState();
            _changed();
            _counts();
        }

        /// <summary>
        /// Wires the row to the panel's bookkeeping through callbacks. InFamilyFn is null outside
        /// family documents, and the In Family column does not exist there either.
        /// </summary>
        private SpSeRow MakeRow(SpParamEntry p, bool chk)
        {
            var row = new SpSeRow(p)
            {
                InFamilyFn = IsFamDoc() ? (Func<Guid, bool>)(guid => _famGuids != null && _famGuids.Contains(guid)) : null,
                StateFn = StateOf,
                Touched = Touch,
                Renamed = (rr, old) => { if (!_orig.ContainsKey(rr.E)) _orig[rr.E] = old; },
                GroupMover = (rr, newGroup) => MoveToGroup(rr, newGroup),
                Checked = chk
            };
            // Toggling a checkbox changes the selected count, so the counts text is refreshed on
            // each change of Checked.
            row.PropertyChanged += (s, e) => { if (e.PropertyName == "Checked") _counts(); };
            return row;
        }

        /// <summary>
        /// Any exception while reaching the active document is turned into null, so callers treat
        /// it as having no document.
        /// </summary>
        private Document CurDoc()
        {
            try { return _uiApp.ActiveUIDocument?.Document; } catch { return null; }
        }

        private bool IsFamDoc() => CurDoc()?.IsFamilyDocument == true;

        /// <summary>
        /// Each call starts from an empty set, so a missing or non-family document leaves no stale
        /// GUIDs; exceptions while reading also leave a partial or empty set.
        /// </summary>
        private void ReadFamGuids()
        {
            _famGuids = new HashSet<Guid>();
            try
            {
                Document doc = CurDoc();
                if (doc == null || !doc.IsFamilyDocument) return;
                foreach (FamilyParameter fp in doc.FamilyManager.Parameters)
                    if (fp.IsShared) _famGuids.Add(fp.GUID);
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds every row from the current group list. Call it after any change that adds,
        /// removes or moves entries, or that replaces the book.
        /// </summary>
        public void Refresh()
        {
            ReadFamGuids();
            // Checked state is captured by entry reference before the rows are cleared, so the new
            // rows for the same entries come back checked.
            var chk = new HashSet<SpParamEntry>(_rows.Where(r => r.Checked).Select(r => r.E));
            _rows.Clear();
            _groupItems.Clear();
            foreach (SpGroupEntry g in G)
            {
                _groupItems.Add(g.Name);
                foreach (SpParamEntry p in g.Params)
                    _rows.Add(MakeRow(p, chk.Contains(p)));
            }
            // drop change-tracking for parameters that no longer exist
            var alive = new HashSet<SpParamEntry>(_rows.Select(r => r.E));
            _new.RemoveWhere(e => !alive.Contains(e));
            _edited.RemoveWhere(e => !alive.Contains(e));
            foreach (SpParamEntry dead in _orig.Keys.Where(k => !alive.Contains(k)).ToList())
                _orig.Remove(dead);
            RefreshView();
        }

        // ------------------------------------------------------------------------------ helpers

        private bool MoveToGroup(SpSeRow r, string newGroup)
        {
            // Matches the target group by ordinal name. It returns false without changing anything
            // when either group is not found or the entry is already in the target group; for
            // example, "walls" does not match a group named "Walls".
            SpGroupEntry from = G.FirstOrDefault(g => g.Params.Contains(r.E));
            SpGroupEntry to = G.FirstOrDefault(g => string.Equals(g.Name, newGroup, StringComparison.Ordinal));
            if (to == null || from == null || ReferenceEquals(from, to)) return false;
            from.Params.Remove(r.E);
            to.Params.Add(r.E);
            // GroupName is kept equal to the containing group's name, which OnGroups and
            // AddImported also rely on.
            r.E.GroupName = to.Name;
            return true;
        }

        /// <summary>
        /// Case-insensitive check across every group, skipping only the given entry by reference.
        /// For example, "width" clashes with an existing "Width", while a row's own name does not
        /// clash with itself.
        /// </summary>
        private bool NameTaken(string n, SpParamEntry except)
            => G.Any(g => g.Params.Any(p => !ReferenceEquals(p, except)
                          && string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)));

        private List<SpSeRow> CheckedOrSelected()
        {
            // Checked rows win, even those hidden by the filter. The grid selection is used only
            // when nothing is checked.
            var list = _rows.Where(r => r.Checked).ToList();
            if (list.Count == 0)
                list = _grid.SelectedItems.OfType<SpSeRow>().ToList();
            return list;
        }

        private bool ConfirmDiscard(string what)
        {
            // Asks only when there are unsaved changes; with a clean book it returns true without
            // a prompt.
            if (!_dirty) return true;
            return DrabebexMsg.Box("There are unsaved changes.\n" + what + "\n\nContinue and lose them?",
                "Shared Editor", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Resets only the bookkeeping; callers must still Refresh or update the row states and
        /// fire the notifications.
        /// </summary>
        private void ResetBook()
        {
            _new.Clear();
            _edited.Clear();
            _orig.Clear();
            _dirty = false;
        }

        // ------------------------------------------------------------------------------ actions

        private void OnLoadFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Shared Parameters File (*.txt)|*.txt|All Files (*.*)|*.*",
                Title = "Load Shared Parameters File"
            };
            // The file is picked before the discard prompt, so cancelling the picker never asks
            // about unsaved changes.
            if (dlg.ShowDialog() != true) return;
            if (!ConfirmDiscard("Loading another file replaces the current one.")) return;
            // Load first, then clear the bookkeeping, then rebuild, so the rows reflect the new
            // book with no new or edited marks.
            _load(dlg.FileName);
            ResetBook();
            Refresh();
        }

        /// <summary>Write the whole book to the shared parameters file.</summary>
        public bool Save()
        {
            // Without a path there is nowhere to write, so it returns false and the bookkeeping
            // stays as it is.
            string path = _path();
            if (string.IsNullOrEmpty(path))
            { DrabebexMsg.Box("Load (or create) a Shared Parameters file first.", "Save"); return false; }
            // Returns null on success, or error text; on error the book stays dirty so nothing is
            // lost.
            string err = SpFileIo.Write(path, G);
            if (err != null) { DrabebexMsg.Box("Save error:\n" + err, "Save"); return false; }
            ResetBook();
            // Every row now reports the unchanged state, since ResetBook emptied _new and _edited.
            foreach (SpSeRow r in _rows) r.RefreshState();
            _status("Saved → " + path);
            _changed();
            _counts();
            return true;
        }

        private void OnAdd()
        {
            // Read once so that the checks and the insertion all work on the same list.
            List<SpGroupEntry> groups = G;
            if (groups.Count == 0)
            {
                DrabebexMsg.Box("Create at least one group first (Groups button).", "Add Parameter");
                return;
            }
            var dlg = new SpParamEditDialog(groups, null) { Owner = Window.GetWindow(Root) };
            if (dlg.ShowDialog() != true || dlg.Result == null) return;
            SpParamEntry np = dlg.Result;
            // The GUID is checked before the name, so a clash on both reports the GUID.
            if (groups.Any(g => g.Params.Any(x => x.Guid == np.Guid)))
            {
                DrabebexMsg.Box("A parameter with GUID " + np.Guid + " already exists.", "Add Parameter");
                return;
            }
            if (NameTaken(np.Name, null))
            { DrabebexMsg.Box("A parameter named '" + np.Name + "' already exists in the file.", "Add Parameter"); return; }
            // Exact, case-sensitive match on the group chosen in the dialog; a missing group
            // cancels the add with a message.
            SpGroupEntry g2 = groups.FirstOrDefault(g => g.Name == np.GroupName);
            if (g2 == null) { DrabebexMsg.Box("Group not found.", "Add Parameter"); return; }
            g2.Params.Add(np);
            // Recorded as new rather than edited, so its state glyph and the counts show it as
            // new.
            _new.Add(np);
            _dirty = true;
            Refresh();
            _changed();
            _status("Added parameter '" + np.Name + "' (not saved yet).");
        }

        private void OnGroups()
        {
            // The dialog edits the live group list directly; Changed reports whether it did
            // anything.
            var dlg = new SpSeGroupsDialog(G) { Owner = Window.GetWindow(Root) };
            dlg.ShowDialog();
            if (!dlg.Changed) return;
            _dirty = true;
            // reconcile parameters against the (possibly changed) groups
            foreach (SpSeRow r in _rows.ToList())
            {
                // Parameters removed along with a group lose their new/edited tracking here;
                // Refresh then clears any names kept for restore.
                bool found = G.Any(g => g.Params.Contains(r.E));
                if (!found) { _new.Remove(r.E); _edited.Remove(r.E); }
            }
            // Sets GroupName to the name of the group that holds the entry, skipping new entries.
            // For example, after renaming group "Doors" to "Door Data", existing parameters in it
            // get GroupName "Door Data".
            foreach (SpGroupEntry g in G)
                foreach (SpParamEntry p in g.Params)
                    if (!_new.Contains(p) && !string.Equals(p.GroupName, g.Name, StringComparison.Ordinal))
                        p.GroupName = g.Name;
            Refresh();
            _changed();
            _status("Groups changed (not saved yet).");
        }

        private void OnRename()
        {
            // Works on checked rows only, not on the grid selection.
            var list = _rows.Where(r => r.Checked).ToList();
            if (list.Count == 0)
            { DrabebexMsg.Box("Check one or more parameters first.", "Rename"); return; }
            var dlg = new SpSeRenameDialog { Owner = Window.GetWindow(Root) };
            if (dlg.ShowDialog() != true) return;
            int done = 0, skipped = 0;
            foreach (SpSeRow r in list)
            {
                string n = r.E.Name;
                // Find uses String.Replace, which is case-sensitive. For example, "Wall_Height"
                // with Find "_", Replace " " and Prefix "EX " becomes "EX Wall Height".
                if (!string.IsNullOrEmpty(dlg.Find)) n = n.Replace(dlg.Find, dlg.Replace ?? "");
                n = dlg.Prefix + n + dlg.Suffix;
                // Empty results and unchanged names are skipped without counting as skipped.
                if (n.Length == 0 || n == r.E.Name) continue;
                // NameTaken sees names already changed earlier in this loop, so when two rows map
                // to the same new name, the second is skipped.
                if (NameTaken(n, r.E)) { skipped++; continue; }
                // Assigned through the row rather than the entry, unlike OnRestoreNames, which
                // writes r.E.Name directly.
                r.Name = n;
                done++;
            }
            RefreshView();
            _status("Renamed " + done + " parameter(s)" + (skipped > 0 ? " (" + skipped + " skipped: name already used)." : ".") + " Not saved yet.");
        }

        private void OnDuplicate()
        {
            var list = CheckedOrSelected();
            if (list.Count == 0) { DrabebexMsg.Box("Check (or select) the parameters to duplicate.", "Duplicate"); return; }
            int n = 0;
            foreach (SpSeRow r in list)
            {
                SpGroupEntry g = G.FirstOrDefault(x => x.Params.Contains(r.E));
                if (g == null) continue;
                // The copy gets a fresh GUID, so it never clashes with the source's GUID.
                SpParamEntry np = r.E.Clone();
                np.Guid = Guid.NewGuid();
                string name;
                int i = 1;
                // Tries " Copy 01", " Copy 02" and so on until a free name is found. If "Width
                // Copy 01" exists, the copy of "Width" becomes "Width Copy 02"; copies added
                // earlier in this loop count as taken.
                do { name = r.E.Name + " Copy " + i.ToString("00"); i++; } while (NameTaken(name, null));
                np.Name = name;
                np.Checked = false;
                // Added to the same group as the source; Refresh then shows the copy unchecked,
                // because its entry was not in the checked set.
                g.Params.Add(np);
                _new.Add(np);
                n++;
            }
            if (n > 0) _dirty = true;
            Refresh();
            _changed();
            _status("Duplicated " + n + " parameter(s) (not saved yet).");
        }

        private void OnDelete()
        {
            var list = CheckedOrSelected();
            if (list.Count == 0) { DrabebexMsg.Box("Check (or select) the parameters to delete.", "Delete"); return; }
            // Lists at most five names. With eight rows, five names appear followed by "… and 3
            // more".
            string names = string.Join("\n", list.Take(5).Select(r => "  • " + r.E.Name));
            if (list.Count > 5) names += "\n  … and " + (list.Count - 5) + " more";
            if (DrabebexMsg.Box("Delete " + list.Count + " parameter(s) from the file?\n\n" + names
                    + "\n\n(Projects / families that already use them are not changed.)",
                    "Delete Parameters", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            foreach (SpSeRow r in list)
            {
                // Removed from every group and from all three bookkeeping collections, so nothing
                // refers to the deleted entry afterwards.
                foreach (SpGroupEntry g in G) g.Params.Remove(r.E);
                _new.Remove(r.E);
                _edited.Remove(r.E);
                _orig.Remove(r.E);
            }
            _dirty = true;
            Refresh();
            _changed();
            _status("Deleted " + list.Count + " parameter(s) (not saved yet).");
        }

        private void OnNewGuid()
        {
            var list = CheckedOrSelected();
            if (list.Count == 0) { DrabebexMsg.Box("Check (or select) the parameters first.", "Generate New GUID"); return; }
            if (DrabebexMsg.Box("Generate a new GUID for " + list.Count + " parameter(s)?\n\nProjects and families that already use the old GUID will no longer be linked to these parameters.",
                "Generate New GUID", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            foreach (SpSeRow r in list)
            {
                r.E.Guid = Guid.NewGuid();
                // Each changed entry is marked edited, unless it is new, and the book becomes
                // dirty.
                Touch(r);
            }
            RefreshView();
            _status("New GUID generated for " + list.Count + " parameter(s) (not saved yet).");
        }

        private void OnRestoreNames()
        {
            int n = 0;
            foreach (SpSeRow r in _rows.ToList())
            {
                // A name is restored only when no other parameter uses it now; otherwise the entry
                // stays in _orig so a later restore can try again.
                if (_orig.TryGetValue(r.E, out string old) && !NameTaken(old, r.E))
                {
                    r.E.Name = old;
                    r.N("Name");
                    _orig.Remove(r.E);
                    n++;
                }
            }
            RefreshView();
            _changed();
            _status("Restored " + n + " original name(s).");
        }

        private void OnDiscard()
        {
            string p = _path();
            if (string.IsNullOrEmpty(p)) { DrabebexMsg.Box("No file loaded.", "Clear"); return; }
            if (!ConfirmDiscard("All changes made in this session are cleared and the file is read again.")) return;
            // Rereads the same path, replacing every in-memory change with the file's content.
            _load(p);
            ResetBook();
            Refresh();
            _status("Changes cleared — file reloaded.");
        }

        private void OnUnload()
        {
            if (!ConfirmDiscard("The file is unloaded without saving.")) return;
            // The host clears the book; Refresh then finds no groups and empties the grid.
            _unload();
            ResetBook();
            Refresh();
            _status("File unloaded.");
        }

        private void OnBeginEdit(object s, DataGridBeginningEditEventArgs e)
        {
            // Editing is refused for any item that is not a parameter row.
            if (!(e.Row.Item is SpSeRow r)) { e.Cancel = true; return; }
            _editOld = r.E.Name;
        }

        private void OnCellEditEnding(object s, DataGridCellEditEndingEventArgs e)
        {
            // Only commits are checked; a cancelled edit needs no validation.
            if (e.EditAction != DataGridEditAction.Commit) return;
            if (!(e.Row.Item is SpSeRow r) || !(e.EditingElement is TextBox tb)) return;
            // The column is identified by its header text, so changing "Parameter Name" in
            // BuildColumns would turn this check off.
            if (e.Column.Header as string != "Parameter Name") return;
            // Trimming is used only for the checks; tb.Text itself is left as typed.
            string n = (tb.Text ?? "").Trim();
            // Cancelling CellEditEnding keeps the cell in edit mode, so the user can correct the
            // value, and the status line explains why.
            if (n.Length == 0)
            { e.Cancel = true; _status("Parameter name cannot be empty."); return; }
            if (NameTaken(n, r.E))
            { e.Cancel = true; _status("A parameter named '" + n + "' already exists in the file."); }
        }

        /// <summary>Import parameters from another Shared Parameters file into the open book.</summary>
        private void OnImportTxt()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Shared Parameters File (*.txt)|*.txt|All Files (*.*)|*.*",
                Title = "Import From Shared Parameters File"
            };
            if (dlg.ShowDialog() != true) return;
            // Read returns the parsed groups together with error text, which is null on success.
            ValueTuple<List<SpGroupEntry>, string> parsed = SpFileIo.Read(dlg.FileName);
            if (parsed.Item2 != null) { DrabebexMsg.Box("Cannot read file:\n" + parsed.Item2); return; }
            if (parsed.Item1.Count == 0) { DrabebexMsg.Box("No parameters found in the selected file."); return; }
            // The dialog compares the file's parameters with the current book and returns the
            // subset to add.
            var sel = new SpImportDialog(G, parsed.Item1) { Owner = Window.GetWindow(Root) };
            if (sel.ShowDialog() != true || sel.ToImport == null) return;
            int n = 0;
            foreach (SpParamEntry p in sel.ToImport)
                if (AddImported(p)) n++;
            if (n > 0) _dirty = true;
            Refresh();
            _changed();
            _status("Imported " + n + " parameter(s) (not saved yet).");
        }

        /// <summary>Add one imported parameter into its group (or an "Imported" group).
        /// Skips GUIDs already in the book; resolves name clashes by skipping.</summary>
        private bool AddImported(SpParamEntry p)
        {
            List<SpGroupEntry> groups = G;
            // A GUID already in the book rejects the parameter before any group is created.
            if (groups.Any(g => g.Params.Any(x => x.Guid == p.Guid)))
                return false;
            // A blank group name goes to "Imported". Matching is case-insensitive, and the
            // existing group's spelling is adopted, so "doors" joins "Doors".
            string gn = string.IsNullOrWhiteSpace(p.GroupName) ? "Imported" : p.GroupName;
            SpGroupEntry g = groups.FirstOrDefault(x => string.Equals(x.Name, gn, StringComparison.OrdinalIgnoreCase));
            if (g == null)
            {
                // The group is added to the list before the name check, so it remains even when
                // the parameter is then rejected.
                g = new SpGroupEntry { Id = SpFileIo.NextGroupId(groups), Name = gn };
                groups.Add(g);
            }
            if (NameTaken(p.Name, null)) return false;
            p.GroupName = g.Name;
            g.Params.Add(p);
            _new.Add(p);
            return true;
        }

        /// <summary>Export the checked parameters to a new .txt file.</summary>
        private void OnExportTxt()
        {
            // Only checked rows are exported; unlike the Excel export, there is no fallback to all
            // rows.
            var rows = _rows.Where(r => r.Checked).ToList();
            if (rows.Count == 0) { DrabebexMsg.Box("Check the parameters to export.", "Export"); return; }
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Shared Parameters File (*.txt)|*.txt",
                FileName = "SharedParameters_Export.txt"
            };
            if (dlg.ShowDialog() != true) return;
            var export = new List<SpGroupEntry>();
            foreach (SpGroupEntry g in G)
            {
                // Keeps each group's Id, name and order and includes only groups with checked
                // parameters; the entry objects themselves are placed in the export groups.
                var ps = g.Params.Where(p => rows.Any(r => r.E == p)).ToList();
                if (ps.Count == 0) continue;
                var ng = new SpGroupEntry { Id = g.Id, Name = g.Name };
                foreach (SpParamEntry p in ps) ng.Params.Add(p);
                export.Add(ng);
            }
            string err = SpFileIo.Write(dlg.FileName, export);
            if (err != null) { DrabebexMsg.Box("Export failed:\n" + err); return; }
            _status("Exported " + rows.Count + " parameter(s) → " + dlg.FileName);
        }

        /// <summary>
        /// "Yes"/"No" text that YesNo reads back on import.
        /// </summary>
        private static string BoolTxt(bool b) => b ? "Yes" : "No";

        /// <summary>Export the checked parameters (or all, if none checked) to an Excel file.</summary>
        private void OnExportExcel()
        {
            // Falls back to every row when nothing is checked; the message appears only when the
            // book is empty.
            var rows = _rows.Where(r => r.Checked).ToList();
            if (rows.Count == 0) rows = _rows.ToList();
            if (rows.Count == 0)
            { DrabebexMsg.Box("Nothing to export.", "Export"); return; }
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "SharedParameters.xlsx"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                using (var wb = new XLWorkbook())
                {
                    IXLWorksheet ws = wb.Worksheets.Add("Shared Parameters");
                    // Column order must match the indices read by OnImportExcel: 1 name, 2 type, 3
                    // group, 4 description, 5 user modifiable, 6 visibility, 7 GUID, 8 hide when
                    // no value.
                    string[] heads = { "Parameter Name", "Type of Parameter", "Group",
                                       "Description", "User Modifiable", "Visibility",
                                       "GUID", "Hide When No Value" };
                    for (int c = 0; c < heads.Length; c++) ws.Cell(1, c + 1).Value = heads[c];
                    int r = 2;
                    foreach (SpSeRow row in rows)
                    {
                        ws.Cell(r, 1).Value = row.E.Name;
                        // The display text of the type, which the import maps back to a token
                        // through DisplayToToken.
                        ws.Cell(r, 2).Value = row.TypeEdit;
                        ws.Cell(r, 3).Value = row.E.GroupName;
                        ws.Cell(r, 4).Value = row.E.Description ?? "";
                        ws.Cell(r, 5).Value = BoolTxt(row.E.UserModifiable);
                        ws.Cell(r, 6).Value = BoolTxt(row.E.Visible);
                        ws.Cell(r, 7).Value = row.GuidText;
                        ws.Cell(r, 8).Value = BoolTxt(row.E.HideWhenNoValue);
                        r++;
                    }
                    ws.Columns().AdjustToContents();
                    wb.SaveAs(dlg.FileName);
                }
                _status("Exported " + rows.Count + " parameter(s) to Excel.");
            }
            catch (Exception ex) { DrabebexMsg.Box("Excel export failed:\n" + ex.Message); }
        }

        /// <summary>
        /// Blank text returns def. "yes" or "true" in any case, or "1", returns true; any other
        /// text, such as "Y" or "no", returns false.
        /// </summary>
        private static bool YesNo(string s, bool def)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return def;
            return s.Equals("yes", StringComparison.OrdinalIgnoreCase) || s == "1"
                || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Import parameters from an Excel file exported by this tool (or a file with
        /// the same columns). Imported parameters are bound as instance parameters.</summary>
        private void OnImportExcel()
        {
            // Refuses to import only when there are no groups and no file path.
            if (G.Count == 0 && string.IsNullOrEmpty(_path()))
            { DrabebexMsg.Box("Load or create a Shared Parameters file first.", "Import"); return; }
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx" };
            if (dlg.ShowDialog() != true) return;
            int added = 0, skipped = 0;
            try
            {
                using (var wb = new XLWorkbook(dlg.FileName))
                {
                    // Only the first worksheet is read, and row 1 is treated as headers.
                    IXLWorksheet ws = wb.Worksheet(1);
                    // On an empty sheet LastRowUsed is null, rows becomes 1, and the loop does not
                    // run.
                    int rows = Math.Max(1, ws.LastRowUsed()?.RowNumber() ?? 1);
                    for (int r = 2; r <= rows; r++)
                    {
                        string name = ws.Cell(r, 1).GetString().Trim();
                        // Rows without a name are ignored and not counted as skipped.
                        if (name.Length == 0) continue;
                        string typeDisp = ws.Cell(r, 2).GetString().Trim();
                        string group = ws.Cell(r, 3).GetString().Trim();
                        Guid guid;
                        // A blank or malformed GUID gets a new random one, so the row is still
                        // imported.
                        if (!Guid.TryParse(ws.Cell(r, 7).GetString().Trim(), out guid))
                            guid = Guid.NewGuid();
                        var p = new SpParamEntry
                        {
                            Name = name,
                            Guid = guid,
                            DataType = SpRevitHelper.AllDisplayTypes.Contains(typeDisp)
                                ? SpRevitHelper.DisplayToToken(typeDisp) : "TEXT",
                            GroupName = group.Length == 0 ? "Imported" : group,
                            Description = ws.Cell(r, 4).GetString(),
                            UserModifiable = YesNo(ws.Cell(r, 5).GetString(), true),
                            Visible = YesNo(ws.Cell(r, 6).GetString(), true),
                            HideWhenNoValue = YesNo(ws.Cell(r, 8).GetString(), false),
                            IsInstanceBind = true
                        };
                        // AddImported applies the same GUID and name checks as the text import,
                        // and every rejection counts as skipped.
                        if (AddImported(p)) added++; else skipped++;
                    }
                }
                if (added > 0) _dirty = true;
                Refresh();
                _changed();
                _status("Imported " + added + " parameter(s) from Excel"
                    + (skipped > 0 ? " (" + skipped + " skipped: GUID or name already in the file)." : ".")
                    + " Not saved yet.");
            }
            catch (Exception ex)
            {
                DrabebexMsg.Box("Excel import failed:\n" + ex.Message);
            }
        }
    }
}
