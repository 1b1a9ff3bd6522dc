/*
 * Provides the pieces of a Revit family manager. A handler queues actions posted from WPF code and
 * runs them on Revit's thread when its external event fires. Plain and change-notifying row models
 * back a family tree, an export grid and a repository grid through data binding. A static helper
 * builds the dark-themed search box, data grid, checkbox column and browse button those views use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using Binding = System.Windows.Data.Binding;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace DRABEBEX
{
    /// <summary>
    /// ExternalEvent handler for Family Management. Revit's object-model API must run
    /// on the Revit main thread, so WPF UI posts actions here and they run from Execute().
    /// </summary>
    internal sealed class FamActionHandler : IExternalEventHandler
    {
        /// <summary>
        /// Must be set to the ExternalEvent created for this handler before posting has any effect;
        /// while it is null, Post only queues, and the action waits for the next Execute.
        /// </summary>
        public ExternalEvent Event;
        /// <summary>
        /// Shared between the UI thread, which enqueues in Post, and Revit's thread, which dequeues
        /// in Execute, so every access takes the lock.
        /// </summary>
        private readonly Queue<Action<UIApplication>> _q = new Queue<Action<UIApplication>>();

        public void Post(Action<UIApplication> action)
        {
            lock (_q) _q.Enqueue(action);
            // A failed Raise is swallowed, but the action stays queued and runs the next time
            // Execute is called.
            try
            {
                if (Event != null) Event.Raise();
            }
            catch
            {
            }
        }

        public void Execute(UIApplication app)
        {
            // Drains the whole queue, including actions posted while draining. The lock is held
            // only around the dequeue, so a long action never blocks a UI thread calling Post.
            while (true)
            {
                Action<UIApplication> a;
                lock (_q)
                {
                    if (_q.Count == 0) break;
                    a = _q.Dequeue();
                }

                // Each action is isolated: an exception shows a failure message and the loop moves
                // on to the next action, and an error while showing the message is ignored too.
                try
                {
                    a(app);
                }
                catch (Exception ex)
                {
                    try
                    {
                        DrabebexMsg.Fail("DRABEBEX – Family Manager", ex.Message);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public string GetName()
        {
            // Name Revit reports for this external event handler.
            return "DRABEBEX Family Manager Export";
        }
    }

    /* ---------------- Data models ---------------- */
    internal class FamNode
    {
        /// <summary>
        /// Nodes form a tree through Parent and Kids, with Level as the depth. State is nullable,
        /// so it can hold a third value besides true and false.
        /// </summary>
        public int Level;
        public FamNode Parent;
        public Family Fam;
        public string Name = "";
        public string Category = "";
        public List<FamNode> Kids = new List<FamNode>();
        public bool? State = false;
    }

    /// <summary>Flat export-tab row.</summary>
    internal class FamExportRow : INotifyPropertyChanged
    {
        public Family Fam;
        public string Key = "";
        public string FamilyName { get; set; }
        public string Category { get; set; }

        private bool _chk = true;
        public bool IsChecked
        {
            get { return _chk; }
            set
            {
                // Unchanged values return early, so bound views get no redundant notification.
                if (_chk == value) return;
                _chk = value;
                Pc("IsChecked");
            }
        }

        /// <summary>
        /// The literal "&lt;Custom&gt;" marks a row with a user-chosen location, and any other name
        /// means a repository. IsCustom and IsRepo are derived from it, so all three are notified
        /// together. A null assignment is ignored.
        /// </summary>
        private string _repo = "<Custom>";
        public string RepoName
        {
            get { return _repo; }
            set
            {
                if (value == null || _repo == value) return;
                _repo = value;
                Pc("RepoName");
                Pc("IsCustom");
                Pc("IsRepo");
            }
        }

        private string _loc = "";
        public string Location
        {
            get { return _loc; }
            set
            {
                // The comparison happens before null is turned into "". So assigning null while
                // the value is already "" still passes, stores "", and raises the notifications.
                if (_loc == value) return;
                _loc = value ?? "";
                // While the row is custom, each edited location is also copied to CustomLocation.
                // Updates made through SetLocation leave that copy untouched.
                if (IsCustom) CustomLocation = _loc;
                Pc("Location");
                Pc("LocationEdited");
            }
        }

        public string CustomLocation = "";

        public bool IsCustom { get { return _repo == "<Custom>"; } }
        public bool IsRepo { get { return !IsCustom; } }

        /// <summary>
        /// Programmatic update path. It skips the equality check and the CustomLocation copy, and
        /// raises only Location, so code can show, for example, a repository path without treating
        /// it as a user edit.
        /// </summary>
        public void SetLocation(string v)
        {
            _loc = v ?? "";
            Pc("Location");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Pc(string n)
        {
            // Copying the handler to a local means an unsubscribe between the null check and the
            // call cannot leave a null delegate to invoke.
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(n));
        }
    }

    internal class FamRepoRow : INotifyPropertyChanged
    {
        private bool _chk;
        public bool IsChecked
        {
            get { return _chk; }
            set
            {
                // Unlike FamExportRow, these setters notify even when the value is unchanged. Name
                // and Path turn null into "".
                _chk = value;
                Pc("IsChecked");
            }
        }

        private string _name = "";
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value ?? "";
                Pc("Name");
            }
        }

        private string _path = "";
        public string Path
        {
            get { return _path; }
            set
            {
                _path = value ?? "";
                Pc("Path");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Pc(string n)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(n));
        }
    }

    /* ---------------- Shared UI helpers ---------------- */
    internal static class FamUi
    {
        /// <summary>
        /// Layers the text box, a placeholder and a magnifier glyph in one grid cell. The two
        /// overlays ignore hit-testing, so clicks reach the box. The box is also returned through
        /// tb so the caller can hook filtering to its text.
        /// </summary>
        public static Grid MakeSearch(out TextBox tb, double width = 0)
        {
            tb = SpTheme.MakeTextBox("Search");
            tb.Padding = new Thickness(6, 0, 24, 0);  // leave room for the magnifier
            var grid = new Grid();
            grid.Children.Add(tb);

            var ph = new TextBlock
            {
                Text = "Search",
                Foreground = SpTheme.SUB,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                IsHitTestVisible = false
            };
            var glass = new TextBlock
            {
                Text = "\uE721",  // Segoe MDL2 / Fluent search glyph
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Foreground = SpTheme.SUB,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 7, 0),
                IsHitTestVisible = false
            };
            grid.Children.Add(ph);
            grid.Children.Add(glass);

            // An out parameter cannot be captured by a lambda in C#, so the handler uses this
            // local copy.
            var t = tb;
            tb.TextChanged += (s, e) =>
            {
                // The placeholder shows only while the text is null or empty and collapses as soon
                // as anything is typed.
                ph.Visibility = string.IsNullOrEmpty(t.Text) ? Visibility.Visible : Visibility.Collapsed;
            };
            // A width of zero or less leaves the grid sized by its container.
            if (width > 0) grid.Width = width;
            return grid;
        }

        /// <summary>Flat grid cell style.</summary>
        public static Style CellStyle()
        {
            var s = new Style(typeof(DataGridCell));
            // A transparent cell lets the row's alternating or selected background show through.
            s.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            s.Setters.Add(new Setter(Control.ForegroundProperty, SpTheme.TEXT));
            s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 0, 4, 0)));
            s.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            SgUi.AddCellSelect(s);
            return s;
        }

        public static DataGrid MakeGrid()
        {
            // Columns must be added by the caller because auto-generation is off. Editing stays
            // enabled so template checkboxes can write back, while adding, deleting and row
            // resizing are blocked.
            var g = new DataGrid();
            g.Background = Util.Rgb(28, 28, 28);
            g.Foreground = SpTheme.TEXT;
            g.RowBackground = Util.Rgb(33, 33, 33);
            g.AlternatingRowBackground = Util.Rgb(38, 38, 38);
            g.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            g.HorizontalGridLinesBrush = Util.Rgb(50, 50, 50);
            g.BorderBrush = SpTheme.BORDER;
            g.BorderThickness = new Thickness(1);
            g.ColumnHeaderHeight = 28;
            g.RowHeight = 26;
            g.FontSize = 11;
            g.RowHeaderWidth = 0;
            g.AutoGenerateColumns = false;
            g.CanUserAddRows = false;
            g.CanUserDeleteRows = false;
            g.CanUserResizeRows = false;
            g.SelectionMode = DataGridSelectionMode.Extended;
            g.SelectionUnit = DataGridSelectionUnit.FullRow;
            g.HeadersVisibility = DataGridHeadersVisibility.Column;
            g.IsReadOnly = false;
            // The merged dark combo dictionary applies to combo boxes hosted anywhere inside this
            // grid.
            g.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            var hs = new Style(typeof(DataGridColumnHeader));
            hs.Setters.Add(new Setter(Control.BackgroundProperty, Util.Rgb(40, 40, 40)));
            hs.Setters.Add(new Setter(Control.ForegroundProperty, Util.Rgb(180, 180, 180)));
            hs.Setters.Add(new Setter(Control.FontSizeProperty, 10.0));
            hs.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            hs.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 6, 0)));
            hs.Setters.Add(new Setter(Control.BorderBrushProperty, Util.Rgb(60, 60, 60)));
            hs.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            g.ColumnHeaderStyle = hs;

            var rs = new Style(typeof(DataGridRow));
            // Selected rows switch to a blue background; other rows keep the alternating dark
            // shades.
            var trSel = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            trSel.Setters.Add(new Setter(Control.BackgroundProperty, Util.Rgb(0, 80, 160)));
            rs.Triggers.Add(trSel);
            g.RowStyle = rs;

            return g;
        }

        /// <summary>Flat checkbox column (34px).</summary>
        public static DataGridTemplateColumn CheckColumn(object header)
        {
            // Binds to IsChecked on each row's data item, which both FamExportRow and FamRepoRow
            // expose. The PropertyChanged trigger writes each click to the model at once instead
            // of waiting for the cell edit to commit.
            var f = new FrameworkElementFactory(typeof(CheckBox));
            f.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsChecked")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            f.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            f.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            return new DataGridTemplateColumn
            {
                Header = header,
                Width = new DataGridLength(34),
                CanUserSort = false,
                CanUserResize = false,
                CellTemplate = new DataTemplate { VisualTree = f },
                CellStyle = CellStyle()
            };
        }

        /// <summary>
        /// Returns a factory rather than a button so it can be placed in a cell template, docked
        /// right inside a DockPanel. When enabledBinding is given, that path on the row's data
        /// controls IsEnabled; for example, IsCustom would enable it only on custom export rows.
        /// </summary>
        public static FrameworkElementFactory BrowseButton(RoutedEventHandler onClick, string enabledBinding = null)
        {
            var f = new FrameworkElementFactory(typeof(Button));
            f.SetValue(DockPanel.DockProperty, Dock.Right);
            f.SetValue(FrameworkElement.WidthProperty, 22.0);
            f.SetValue(FrameworkElement.HeightProperty, 18.0);
            f.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 0, 0));
            f.SetValue(ContentControl.ContentProperty, "…");
            f.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
            f.SetValue(Control.FontSizeProperty, 11.0);
            f.SetValue(Control.TemplateProperty, Util.MakeDarkButtonTemplate(SpTheme.CARD, SpTheme.TEXT, SpTheme.PANEL, SpTheme.SUB));
            if (!string.IsNullOrEmpty(enabledBinding))
                f.SetBinding(UIElement.IsEnabledProperty, new Binding(enabledBinding));
            // The handler is attached to every button the template produces. The sender is the
            // clicked button, and its DataContext is the row it belongs to.
            f.AddHandler(ButtonBase.ClickEvent, onClick);
            return f;
        }
    }
}
