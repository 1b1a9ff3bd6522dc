/*
 * Edits the revisions of a Revit document in a modal WPF window: each Revision becomes a grid row
 * holding its current values plus a snapshot of the values it was loaded with. Add, delete, move
 * and merge only change the in-memory rows and the _deleted, _merges, _mergeInto and _orderDirty
 * state, and nothing touches the document until Commit. Commit replays that state inside one
 * Transaction in a fixed order: deletions, field writes, per-sheet mode, arc length, reorder, then
 * merges. It gathers per-item failures into a single message instead of aborting. Apply then
 * reloads everything from the document, while OK closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Grid = System.Windows.Controls.Grid;

namespace DRABEBEX
{
    /// <summary>
    /// Rows in _rows are kept in display order. A row's Seq is its 1-based position there and is
    /// used for display and warning texts; Commit never writes it back to the document.
    /// </summary>
    internal class SgRevisionsDialog : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// Bound as the grid's ItemsSource, so adding, removing or moving items here updates the
        /// grid directly.
        /// </summary>
        private readonly ObservableCollection<SgRevEditRow> _rows = new ObservableCollection<SgRevEditRow>();
        /// <summary>
        /// Existing rows removed with Delete; their revisions are deleted at Commit. Rows still
        /// marked IsNew never go here, because they have no element yet.
        /// </summary>
        private readonly List<SgRevEditRow> _deleted = new List<SgRevEditRow>();
        /// <summary>
        /// One entry per confirmed Merge Up/Down, in the order chosen: the merged revision's Id,
        /// and true for Up or false for Down. Commit runs them in this order.
        /// </summary>
        private readonly List<KeyValuePair<ElementId, bool>> _merges = new List<KeyValuePair<ElementId, bool>>();
        /// <summary>
        /// Maps each merged revision's Id to the Id of the grid neighbour it was merged with, so
        /// the reorder step can put it back next to that neighbour before the merge runs.
        /// </summary>
        private readonly Dictionary<ElementId, ElementId> _mergeInto = new Dictionary<ElementId, ElementId>();
        private readonly List<string> _seqNames = new List<string>();
        /// <summary>
        /// Set only by MoveRow; tells Commit to send the whole row order to Reorder.
        /// </summary>
        private bool _orderDirty;
        /// <summary>
        /// Per-sheet numbering as read at load. Null means GetPerSheet gave no value, which
        /// disables both radio buttons and skips the setting at Commit.
        /// </summary>
        private bool? _origPerSheet;
        /// <summary>
        /// Arc length as read at load; null disables the text box and skips the setting at Commit.
        /// </summary>
        private double? _origArc;
        private DataGrid _dg; private RadioButton _rbProject, _rbSheet; private TextBox _txArc;
        private List<SgRevApi.Seqq> _seqs = new List<SgRevApi.Seqq>();
        /// <summary>
        /// True once any change reached the document, through Commit or the numbering dialog.
        /// LoadRows never resets it, and Cancel returns it as DialogResult.
        /// </summary>
        public bool Changed { get; private set; }

        /// <summary>
        /// Builds the layout in code. A star-sized column holds the revision grid, a 176-wide
        /// column holds the side buttons, and an auto-height bottom row holds OK, Cancel and Apply.
        /// </summary>
        public SgRevisionsDialog(Document doc)
        {
            _doc = doc;
            Title = "Sheet Creator - Sheet Issues/Revisions";
            Width = 1040; Height = 500; MinWidth = 860; MinHeight = 380;
            ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = SgUi.BG;

            Grid root = new Grid(); root.Margin = new Thickness(14);
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(176) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Sequences are read before the columns are made, because their presence decides
            // whether the Numbering column exists and whether the Numbering... button is enabled.
            _seqs = SgRevApi.GetSequences(doc);
            RefreshSeqNames();

            // ----- grid -----
            _dg = SgUi.MakeGrid();
            _dg.IsReadOnly = false;
            _dg.ItemsSource = _rows;
            _dg.Columns.Add(TextCol("Sequence", "Seq", 70, true));
            _dg.Columns.Add(TextCol("Revision Number", "Number", 100, true));
            // With no sequences the Numbering column is left out; rows then carry an empty
            // Numbering, which Commit never writes.
            bool hasSeq = _seqs.Count > 0;
            if (hasSeq)
            {
                DataGridTemplateColumn nc = new DataGridTemplateColumn();
                nc.Header = "Numbering"; nc.Width = new DataGridLength(110); nc.IsReadOnly = true;
                FrameworkElementFactory nb = new FrameworkElementFactory(typeof(Button));
                nb.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("Numbering"));
                nb.SetValue(FrameworkElement.HeightProperty, 18.0);
                nb.SetValue(Control.FontSizeProperty, 10.5);
                nb.SetValue(Control.TemplateProperty, SgUi.DarkBtnTemplate());
                nb.SetValue(Control.BackgroundProperty, Util.Rgb(60, 60, 60));
                nb.SetValue(Control.ForegroundProperty, Util.Rgb(220, 220, 220));
                nb.SetValue(Control.BorderBrushProperty, Util.Rgb(90, 90, 90));
                nb.SetValue(Control.BorderThicknessProperty, new Thickness(1));
                nb.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left);
                nb.SetValue(Control.PaddingProperty, new Thickness(6, 0, 6, 0));
                // Each click builds a fresh context menu from _seqNames, so after OpenNumbering
                // refreshes that list the menu shows the new names without rebuilding the column.
                // Picking an item only sets the row's Numbering; Commit writes it.
                nb.AddHandler(Button.ClickEvent, new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
                {
                    Button b = s as Button;
                    SgRevEditRow r = b != null ? b.DataContext as SgRevEditRow : null;
                    if (r == null) return;
                    ContextMenu cm = new ContextMenu();
                    cm.Background = Util.Rgb(45, 45, 45); cm.Foreground = Util.Rgb(220, 220, 220);
                    cm.BorderBrush = Util.Rgb(70, 70, 70);
                    foreach (string nm in _seqNames)
                    {
                        // Per-item copy captured by the Click handler below.
                        string name = nm;
                        MenuItem mi = new MenuItem();
                        mi.Header = name; mi.IsChecked = (name == r.Numbering);
                        mi.Foreground = Util.Rgb(220, 220, 220); mi.Background = Util.Rgb(45, 45, 45);
                        mi.Click += delegate (object s2, RoutedEventArgs e2) { r.Numbering = name; };
                        cm.Items.Add(mi);
                    }
                    cm.PlacementTarget = b; cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    cm.IsOpen = true;
                }));
                nc.CellTemplate = new DataTemplate { VisualTree = nb };
                _dg.Columns.Add(nc);
            }
            _dg.Columns.Add(TextCol("Date", "Date", 100, false));
            _dg.Columns.Add(TextCol("Description", "Desc", 220, false));
            // The check box pushes to the row on every change rather than on lost focus, so a tick
            // reaches the row at once, unlike the text columns.
            _dg.Columns.Add(new DataGridCheckBoxColumn { Header = "Issued", Width = new DataGridLength(60),
                Binding = new System.Windows.Data.Binding("Issued") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged } });
            _dg.Columns.Add(TextCol("Issued to", "IssuedTo", 100, false));
            _dg.Columns.Add(TextCol("Issued by", "IssuedBy", 100, false));
            DataGridTemplateColumn sh = new DataGridTemplateColumn();
            sh.Header = "Show"; sh.Width = new DataGridLength(110); sh.IsReadOnly = true;
            FrameworkElementFactory fe = new FrameworkElementFactory(typeof(Button));
            fe.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("Show"));
            fe.SetValue(Control.TemplateProperty, SgUi.DarkBtnTemplate());
            fe.SetValue(FrameworkElement.HeightProperty, 18.0);
            fe.SetValue(Control.FontSizeProperty, 10.5);
            fe.SetValue(Control.BackgroundProperty, Util.Rgb(60, 60, 60));
            fe.SetValue(Control.ForegroundProperty, Util.Rgb(220, 220, 220));
            fe.SetValue(Control.BorderBrushProperty, Util.Rgb(90, 90, 90));
            fe.SetValue(Control.BorderThicknessProperty, new Thickness(1));
            fe.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
            fe.SetValue(FrameworkElement.ToolTipProperty, "Click to change: Hidden / Cloud and Tag / Tag");
            // Each click advances the row's Show text through SgRevUtil.NextShow; Commit converts
            // that text back with ShowVal.
            fe.AddHandler(Button.ClickEvent, new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
            {
                Button b = s as Button;
                SgRevEditRow r = b != null ? b.DataContext as SgRevEditRow : null;
                if (r != null) r.Show = SgRevUtil.NextShow(r.Show);
            }));
            sh.CellTemplate = new DataTemplate { VisualTree = fe };
            _dg.Columns.Add(sh);
            Grid.SetRow(_dg, 0); Grid.SetColumn(_dg, 0); root.Children.Add(_dg);

            // ----- buttons (right) -----
            StackPanel pan = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
            // Small factories so the side buttons and section labels share one look: stretched
            // blue buttons with a bottom gap, and semibold labels with space above.
            Func<string, Button> tb = delegate (string t)
            { Button b = SgUi.BtnBlue(t, false); b.HorizontalAlignment = HorizontalAlignment.Stretch; b.Margin = new Thickness(0, 0, 0, 5); return b; };
            Func<string, TextBlock> tl = delegate (string t)
            { TextBlock l = SgUi.Lbl(t); l.FontWeight = FontWeights.SemiBold; l.Margin = new Thickness(0, 10, 0, 4); return l; };

            Button bAdd = tb("Add"); Button bDel = tb("Delete");
            bAdd.Click += delegate (object s, RoutedEventArgs e) { AddRow(); };
            bDel.Click += delegate (object s, RoutedEventArgs e) { DeleteRow(); };
            pan.Children.Add(bAdd); pan.Children.Add(bDel);

            pan.Children.Add(tl.Invoke("Numbering:"));
            // Both radio buttons share one group, so checking one clears the other; Commit reads
            // only _rbSheet.
            _rbProject = new RadioButton { Content = "Per Project", Foreground = SgUi.TEXT, FontSize = 11, Margin = new Thickness(6, 0, 0, 3), GroupName = "sgrevnum" };
            _rbSheet = new RadioButton { Content = "Per Sheet", Foreground = SgUi.TEXT, FontSize = 11, Margin = new Thickness(6, 0, 0, 3), GroupName = "sgrevnum" };
            pan.Children.Add(_rbProject); pan.Children.Add(_rbSheet);

            pan.Children.Add(tl.Invoke("Row:"));
            Button up = tb("Move Up"), dwn = tb("Move Down"), mup = tb("Merge Up"), mdn = tb("Merge Down");
            up.Click += delegate (object s, RoutedEventArgs e) { MoveRow(-1); };
            dwn.Click += delegate (object s, RoutedEventArgs e) { MoveRow(1); };
            mup.Click += delegate (object s, RoutedEventArgs e) { MergeRow(true); };
            mdn.Click += delegate (object s, RoutedEventArgs e) { MergeRow(false); };
            mup.ToolTip = "Merge the selected revision with the one above it";
            mdn.ToolTip = "Merge the selected revision with the one below it";
            pan.Children.Add(up); pan.Children.Add(dwn); pan.Children.Add(mup); pan.Children.Add(mdn);

            pan.Children.Add(tl.Invoke("Customize Numbering:"));
            Button bNum = tb("Numbering...");
            // Disabled when the document returned no sequences, matching the missing Numbering
            // column.
            bNum.IsEnabled = hasSeq;
            if (!hasSeq) bNum.ToolTip = "Custom numbering needs Revit 2022 or newer";
            bNum.Click += delegate (object s, RoutedEventArgs e) { OpenNumbering(); };
            pan.Children.Add(bNum);

            pan.Children.Add(tl.Invoke("Arc Length:"));
            _txArc = SgUi.Txt(100);
            _txArc.HorizontalAlignment = HorizontalAlignment.Left;
            pan.Children.Add(_txArc);

            Grid.SetRow(pan, 0); Grid.SetColumn(pan, 1); root.Children.Add(pan);

            // ----- OK / Cancel / Apply -----
            StackPanel bots = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            Button bOk = SgUi.BtnBlue("OK", true), bCancel = SgUi.BtnBlue("Cancel", false), bApply = SgUi.BtnBlue("Apply", false);
            bOk.Click += delegate (object s, RoutedEventArgs e) { Commit(true); };
            // Cancel drops the staged edits but returns Changed, so a caller still learns about
            // work already committed by Apply or the numbering dialog.
            bCancel.Click += delegate (object s, RoutedEventArgs e) { DialogResult = Changed; };
            bApply.Click += delegate (object s, RoutedEventArgs e) { Commit(false); };
            bots.Children.Add(bOk); bots.Children.Add(bCancel); bots.Children.Add(bApply);
            Grid.SetRow(bots, 1); Grid.SetColumn(bots, 0); Grid.SetColumnSpan(bots, 2); root.Children.Add(bots);

            Content = root;
            // Rows are loaded last because LoadRows also sets the radio buttons and the arc box,
            // which must exist by then.
            LoadRows();
        }

        /// <summary>
        /// Rebuilds the name list used by the Numbering menus and AddRow from _seqs; it has to run
        /// after every reload of _seqs.
        /// </summary>
        private void RefreshSeqNames()
        {
            _seqNames.Clear();
            foreach (SgRevApi.Seqq q in _seqs) _seqNames.Add(q.Name);
        }

        /// <summary>
        /// Read-only columns bind one way, and editable ones bind two way with LostFocus. A typed
        /// value therefore reaches the row only when the cell loses focus or the edit is committed,
        /// which is why the row actions call CommitEdit first.
        /// </summary>
        private static DataGridTextColumn TextCol(string header, string path, double w, bool ro)
        {
            DataGridTextColumn c = new DataGridTextColumn();
            c.Header = header;
            c.Binding = new System.Windows.Data.Binding(path) { Mode = ro ? System.Windows.Data.BindingMode.OneWay : System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus };
            c.IsReadOnly = ro;
            c.Width = new DataGridLength(w);
            c.EditingElementStyle = DrabebexSheetGenDialog.DarkEditBox();
            return c;
        }

        /// <summary>
        /// Resets the staged state and rebuilds the rows from the document's revisions, sorted by
        /// SequenceNumber. Null strings from the API become empty strings, so the later checks
        /// against the snapshot are plain string comparisons.
        /// </summary>
        private void LoadRows()
        {
            _rows.Clear(); _deleted.Clear(); _merges.Clear(); _orderDirty = false;
            Dictionary<ElementId, string> seqName = new Dictionary<ElementId, string>();
            foreach (SgRevApi.Seqq q in _seqs) seqName[q.Id] = q.Name;

            int n = 0;
            foreach (Revision r in new FilteredElementCollector(_doc).OfClass(typeof(Revision)).Cast<Revision>().OrderBy(delegate (Revision x) { return x.SequenceNumber; }))
            {
                n++;
                ElementId sid = SgRevApi.GetSeqId(r);
                string sn;
                SgRevEditRow er = new SgRevEditRow();
                er.Id = r.Id;
                er.Seq = r.SequenceNumber;
                er.Number = r.RevisionNumber ?? "";
                er.Date = r.RevisionDate ?? "";
                er.Desc = r.Description ?? "";
                er.Issued = r.Issued;
                er.IssuedTo = r.IssuedTo ?? "";
                er.IssuedBy = r.IssuedBy ?? "";
                er.Show = SgRevUtil.ShowText(r.Visibility);
                // A revision with no sequence Id, or one whose Id is not among the loaded
                // sequences, shows an empty Numbering.
                er.Numbering = sid != null && seqName.TryGetValue(sid, out sn) ? sn : "";
                // Snapshot of the loaded values. Commit writes a field of an existing revision
                // only when the field differs from this copy.
                er.oDate = er.Date; er.oDesc = er.Desc; er.oTo = er.IssuedTo; er.oBy = er.IssuedBy;
                er.oShow = er.Show; er.oIssued = er.Issued; er.oNumbering = er.Numbering;
                _rows.Add(er);
            }

            _origPerSheet = SgRevApi.GetPerSheet(_doc);
            // Both buttons are disabled when the setting could not be read. Per Project is then
            // shown checked, as it is for false.
            _rbProject.IsEnabled = _rbSheet.IsEnabled = _origPerSheet != null;
            _rbSheet.IsChecked = _origPerSheet == true;
            _rbProject.IsChecked = _origPerSheet != true;

            _origArc = SgRevApi.GetArc(_doc);
            if (_origArc != null)
            {
                _txArc.IsEnabled = true;
                // Shown with four decimals in the invariant culture; Commit parses the box with
                // the same culture.
                _txArc.Text = _origArc.Value.ToString("0.0000", CultureInfo.InvariantCulture);
            }
            else
            {
                _txArc.IsEnabled = false;
                _txArc.Text = "";
                _txArc.ToolTip = "The revision-cloud arc length is not exposed by the Revit API in this version";
            }
        }

        /// <summary>
        /// Sets each row's Seq to its 1-based position; for example, after the second of three rows
        /// is deleted, the remaining Seq values become 1 and 2.
        /// </summary>
        private void Renumber()
        {
            for (int i = 0; i < _rows.Count; i++) _rows[i].Seq = i + 1;
        }

        private void AddRow()
        {
            // The next number is one above the highest Seq, so rows 1..3 give 4; an empty grid
            // starts at 1.
            int seq = _rows.Count == 0 ? 1 : _rows.Max(delegate (SgRevEditRow x) { return x.Seq; }) + 1;
            SgRevEditRow last = _rows.LastOrDefault();
            SgRevEditRow nr = new SgRevEditRow();
            // An IsNew row exists only in the grid until Commit creates its Revision.
            nr.IsNew = true;
            nr.Seq = seq;
            // Current-culture short date text, written to the revision's date unchanged at Commit.
            nr.Date = DateTime.Now.ToString("d");
            nr.Desc = "Revision " + seq;
            // Takes the last row's numbering, else the first sequence name, else empty.
            nr.Numbering = last != null ? last.Numbering : (_seqNames.Count > 0 ? _seqNames[0] : "");
            _rows.Add(nr);
            _dg.SelectedItem = nr;
            _dg.ScrollIntoView(nr);
        }

        private void DeleteRow()
        {
            SgRevEditRow r = _dg.SelectedItem as SgRevEditRow;
            if (r == null) return;
            // Refuses to remove the only remaining row.
            if (_rows.Count <= 1) { DrabebexMsg.Task("DRABEBEX - Sheet Creator", "A project must keep at least one revision."); return; }
            // A new row has no element to delete, so it is only dropped from the grid.
            if (!r.IsNew) _deleted.Add(r);
            _rows.Remove(r);
            Renumber();
        }

        private void MoveRow(int delta)
        {
            // Pushes a pending cell edit into its row before the row moves; a failed commit is
            // ignored.
            try { _dg.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
            SgRevEditRow r = _dg.SelectedItem as SgRevEditRow;
            if (r == null) return;
            int i = _rows.IndexOf(r);
            int j = i + delta;
            // Moving past either end does nothing.
            if (j < 0 || j >= _rows.Count) return;
            _rows.Move(i, j);
            Renumber();
            _orderDirty = true;
            // Reselecting keeps the moved row selected, so repeated clicks keep moving the same
            // row.
            _dg.SelectedItem = r;
            _dg.ScrollIntoView(r);
        }

        private void MergeRow(bool up)
        {
            try { _dg.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
            SgRevEditRow r = _dg.SelectedItem as SgRevEditRow;
            if (r == null) return;
            int i = _rows.IndexOf(r);
            // drv is the index of the neighbour that the selected row merges with.
            int drv = up ? i - 1 : i + 1;
            if (drv < 0 || drv >= _rows.Count) { DrabebexMsg.Task("DRABEBEX - Sheet Creator", "There is no revision " + (up ? "above" : "below") + " the selected one."); return; }
            // Merging needs both revisions to exist in the document, and new rows do not exist
            // there until Apply.
            if (r.IsNew || _rows[drv].IsNew) { DrabebexMsg.Task("DRABEBEX - Sheet Creator", "Press Apply first so the new revision exists in the project, then merge."); return; }
            if (DrabebexMsg.Box("Merge revision \"" + (r.Number != null && r.Number.Length > 0 ? r.Number : r.Seq.ToString()) +
                "\" with the one " + (up ? "above" : "below") + " it?\nThe sheets / clouds are moved to the other revision. This is done when you press OK / Apply.",
                "DRABEBEX - Sheet Creator", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // The merge is only recorded here. The row leaves the grid now, but its revision stays
            // in the document until Commit runs Merge on it. _orderDirty is not set, so Reorder
            // runs only if rows were also moved.
            _merges.Add(new KeyValuePair<ElementId, bool>(r.Id, up));
            _mergeInto[r.Id] = _rows[drv].Id;
            _rows.Remove(r);
            Renumber();
        }

        /// <summary>
        /// Runs the separate numbering dialog, which works on the document itself, then maps each
        /// row's numbering name to its sequence's new name by Id.
        /// </summary>
        private void OpenNumbering()
        {
            SgRevNumberingDialog dlg;
            try { dlg = new SgRevNumberingDialog(_doc); dlg.Owner = this; }
            catch (Exception ex) { DrabebexMsg.Task("DRABEBEX - Sheet Creator", "Could not open Customize Numbering:\n" + ex.Message); return; }
            // Name-to-Id map of the sequences before the dialog; for duplicate names, the first
            // one keeps its entry.
            Dictionary<string, ElementId> oldById = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            foreach (SgRevApi.Seqq s in _seqs) if (!oldById.ContainsKey(s.Name)) oldById[s.Name] = s.Id;
            dlg.ShowDialog();
            if (!dlg.Changed) return;
            Changed = true;
            _seqs = SgRevApi.GetSequences(_doc);
            RefreshSeqNames();

            Dictionary<ElementId, string> newNameById = new Dictionary<ElementId, string>();
            foreach (SgRevApi.Seqq s in _seqs) newNameById[s.Id] = s.Name;
            foreach (SgRevEditRow r in _rows)
            {
                if (r.Numbering.Length == 0) continue;
                ElementId id;
                string nn;
                // A row keeps its sequence under the new name when the old name's Id still exists;
                // for example, a sequence renamed from A to B turns a row showing A into B. If the
                // Id is gone, the row's numbering becomes empty, and Commit then writes no
                // sequence for it.
                if (oldById.TryGetValue(r.Numbering, out id) && newNameById.TryGetValue(id, out nn))
                {
                    // Moving the snapshot along with a pure rename keeps Commit from treating the
                    // rename as a user change to this row.
                    if (r.oNumbering == r.Numbering) r.oNumbering = nn;
                    r.Numbering = nn;
                }
                else
                    r.Numbering = "";
            }
        }

        // ------------------------------------------------------------------ commit

        private void Commit(bool close)
        {
            // Pushes any open cell edit into _rows before the rows are read.
            try { _dg.CommitEdit(DataGridEditingUnit.Row, true); } catch { }

            // read the custom arc length
            double? newArc = null;
            if (_origArc != null)
            {
                double a;
                // Accepts a comma as the decimal mark, so "0,125" parses as 0.125. Blank,
                // unparsable, zero or negative text, or a value within 1e-9 of the original,
                // leaves newArc null, so the setting is not written and no warning is given.
                if (double.TryParse(_txArc.Text == null ? "" : _txArc.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                    && a > 0 && Math.Abs(a - (double)_origArc) > 0.000000001)
                    newArc = a;
            }

            bool? newPerSheet = null;
            if (_origPerSheet != null)
            {
                bool v = _rbSheet.IsChecked == true;
                // Written only when the chosen mode differs from the one loaded.
                if (v != (bool)_origPerSheet) newPerSheet = v;
            }

            // Name-to-Id lookup for the Numbering values; a name missing here is skipped without a
            // warning.
            Dictionary<string, ElementId> seqId = new Dictionary<string, ElementId>();
            foreach (SgRevApi.Seqq s in _seqs) seqId[s.Name] = s.Id;

            StringBuilder warns = new StringBuilder();
            // All staged changes go into one transaction. Individual failures are caught and
            // listed in warns, so the rest still commit.
            using (Transaction tx = new Transaction(_doc, "DRABEBEX - Sheet Creator: revisions"))
            {
                tx.Start();

                // deletions
                foreach (SgRevEditRow d in _deleted)
                {
                    // A failed delete is reported and the loop goes on.
                    try { _doc.Delete(d.Id); Changed = true; }
                    catch (Exception ex) { warns.AppendLine("Delete revision " + d.Seq + ": " + ex.Message); }
                }

                // existing / new rows
                foreach (SgRevEditRow r in _rows)
                {
                    try
                    {
                        Revision rev;
                        bool isNew = r.IsNew;
                        if (isNew)
                        {
                            rev = Revision.Create(_doc);
                            // The new element's Id is stored back on the row, so the reorder step
                            // and a later Apply can find it.
                            r.Id = rev.Id;
                            r.IsNew = false;
                            Changed = true;
                        }
                        else
                        {
                            rev = _doc.GetElement(r.Id) as Revision;
                            // A revision that no longer resolves is skipped without a warning.
                            if (rev == null) continue;
                        }

                        // New revisions get every field written; existing ones only fields that
                        // differ from the snapshot taken in LoadRows.
                        // An issued revision is read-only, so un-issuing happens before the field writes.
                        if (!r.Issued && r.oIssued) { rev.Issued = false; Changed = true; }
                        if (isNew || r.Date != r.oDate) { rev.RevisionDate = r.Date ?? ""; Changed = true; }
                        if (isNew || r.Desc != r.oDesc) { rev.Description = r.Desc ?? ""; Changed = true; }
                        if (isNew || r.IssuedTo != r.oTo) { rev.IssuedTo = r.IssuedTo ?? ""; Changed = true; }
                        if (isNew || r.IssuedBy != r.oBy) { rev.IssuedBy = r.IssuedBy ?? ""; Changed = true; }
                        if (isNew || r.Show != r.oShow) { rev.Visibility = SgRevUtil.ShowVal(r.Show); Changed = true; }
                        // Issuing comes after the field writes, so a revision being issued in this
                        // Commit gets its new values first.
                        if (r.Issued != r.oIssued) { rev.Issued = r.Issued; Changed = true; }

                        // An empty Numbering writes no sequence, so the revision keeps the one it
                        // has.
                        if (r.Numbering.Length > 0)
                        {
                            if (isNew || r.Numbering != r.oNumbering)
                            {
                                ElementId sid;
                                if (seqId.TryGetValue(r.Numbering, out sid))
                                {
                                    // A failed sequence assignment is reported on its own; the
                                    // field writes already made for this row stay.
                                    try { SgRevApi.SetSeqId(rev, sid); Changed = true; }
                                    catch (Exception ex) { warns.AppendLine("Numbering of revision " + r.Seq + ": " + ex.Message); }
                                }
                            }
                        }
                    }
                    catch (Exception ex) { warns.AppendLine("Revision " + r.Seq + ": " + ex.Message); }
                }

                // Per Project / Per Sheet
                if (newPerSheet != null)
                {
                    try { SgRevApi.SetPerSheet(_doc, (bool)newPerSheet); Changed = true; }
                    catch (Exception ex) { warns.AppendLine("Numbering Per Project / Per Sheet: " + ex.Message); }
                }

                // arc length
                if (newArc != null)
                {
                    try { SgRevApi.SetArc(_doc, (double)newArc); Changed = true; }
                    catch (Exception ex) { warns.AppendLine("Arc length: " + ex.Message); }
                }

                // reorder, before the merges, so each merge meets the neighbour it had in the grid
                if (_orderDirty)
                {
                    // Only rows whose Id still resolves to a Revision are passed on, so rows
                    // deleted earlier in this same transaction never reach Reorder.
                    List<ElementId> order = _rows.Where(delegate (SgRevEditRow x) { return x.Id != null && _doc.GetElement(x.Id) is Revision; })
                        .Select(delegate (SgRevEditRow x) { return x.Id; }).ToList();
                    // A merged revision goes back beside the one it merges into (below it for
                    // Merge Up, above it for Merge Down), the latest merge first.
                    for (int k = _merges.Count - 1; k >= 0; k--)
                    {
                        // For example, rows A, B and C with Merge Up on C give order [A, B] and
                        // _mergeInto[C] = B at index 1, so C is inserted at 2, giving [A, B, C].
                        // Merge Down on A would insert A at B's index, just above B. A target
                        // missing from the list leaves the merged revision out.
                        int at = order.IndexOf(_mergeInto[_merges[k].Key]);
                        if (at >= 0) order.Insert(_merges[k].Value ? at + 1 : at, _merges[k].Key);
                    }
                    // Reorder returns null on success or a reason text, which is reported without
                    // stopping the merges.
                    string why = SgRevApi.Reorder(_doc, order);
                    if (why != null) warns.AppendLine("Move Up / Down: " + why);
                    else Changed = true;
                }

                // merges
                foreach (KeyValuePair<ElementId, bool> m in _merges)
                {
                    try
                    {
                        // Merges recorded for revisions no longer in the document are skipped.
                        Element el = _doc.GetElement(m.Key);
                        Revision rev = el as Revision;
                        if (rev == null) continue;
                        // Merge returns null on success or a reason text; the direction flag is
                        // the one recorded in MergeRow.
                        string fail = SgRevApi.Merge(rev, m.Value);
                        if (fail != null) warns.AppendLine("Merge " + (m.Value ? "Up" : "Down") + ": " + fail);
                        else Changed = true;
                    }
                    catch (Exception ex) { warns.AppendLine("Merge: " + ex.Message); }
                }

                tx.Commit();
            }

            // Warnings are shown after the commit, so every change that succeeded is already kept.
            if (warns.Length > 0) DrabebexMsg.Task("DRABEBEX - Sheet Creator", "Some changes could not be applied:\n" + warns.ToString());

            // Apply reloads sequences and rows from the document. This also clears the staged
            // deletions, merges and order flag, so they are not replayed, and takes a fresh
            // snapshot for the next comparison.
            if (close) DialogResult = true;
            else { _seqs = SgRevApi.GetSequences(_doc); RefreshSeqNames(); LoadRows(); }
        }
    }
}
