/*
 * Builds the filter row and the add/edit/delete strip that sit above CcCableDef data grids in a
 * WPF page. CatalogFilterBar keeps the chosen dropdown values and search words in captured locals;
 * a predicate on the collection's default view reads them each time the view refreshes. The
 * refresh action it hands back rebuilds the dropdown lists from the current collection and then
 * reapplies the filter. Tokens and Match normalise text the same way, lower case with × turned
 * into x, so a typed query and the displayed text compare alike. CcGridBar docks a title strip
 * above a grid whose buttons add, edit or delete rows directly in the grid's ItemsSource, and can
 * merge a dark scrollbar style into a grid's resources.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DRABEBEX
{
    // Live, client-side filtering for CcCableDef grids. Dropdowns are built from the current catalogue
    // (only cores/sizes/materials/insulation that exist), numeric ones sort by number (4 before 10);
    // free text is split into space-separated words, all of which must match (4x70 xlpe).
    static class CcFind
    {
        /// <summary>
        /// Each dropdown starts with this item, and sel turns it back into null, so a null field
        /// means that column is not filtered.
        /// </summary>
        const string ALL = "All";

        /// <summary>
        /// Splits on plain spaces only, so a tab stays inside a word. Example: " 4×70  XLPE" gives
        /// ["4x70", "xlpe"]; RemoveEmptyEntries drops the gap left by the double space. Null or
        /// whitespace gives an empty array, which Match treats as matching everything.
        /// </summary>
        public static string[] Tokens(string q)
        {
            if (string.IsNullOrWhiteSpace(q)) return new string[0];
            return q.Trim().ToLowerInvariant().Replace('×', 'x')
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // every token has to appear somewhere in the text (normalised the same way as Tokens)
        public static bool Match(string text, string[] tokens)
        {
            if (tokens == null || tokens.Length == 0) return true;
            // The search is an ordinal substring test, so the token "70" also matches "170" or
            // "700", and token order does not matter. Null text becomes empty and fails any
            // non-empty token.
            string h = (text ?? "").ToLowerInvariant().Replace('×', 'x');
            foreach (var t in tokens)
                if (h.IndexOf(t, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        /// <summary>
        /// Sort key for the numeric dropdowns. It parses with the invariant culture, so "2.5" reads
        /// as 2.5 on any system locale while "2,5" does not parse. Anything unparseable gets 1e9
        /// and sorts after ordinary numbers, then alphabetically through ThenBy. Example: "10",
        /// "abc", "1.5", "4" sort as 1.5, 4, 10, abc.
        /// </summary>
        static double Num(string v)
        {
            double d;
            return double.TryParse((v ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 1e9;
        }

        // Builds the whole filter row for one CcCableDef list. Rows without a size always show;
        // `refresh` rebuilds the dropdowns from the collection and re-applies the filter.
        public static UIElement CatalogFilterBar(ObservableCollection<CcCableDef> cables, out Action refresh)
        {
            // The default view is shared by every control bound to this same collection, so the
            // Filter set below applies to all of them.
            var view = CollectionViewSource.GetDefaultView(cables);
            // The Filter predicate reads these fields but never writes them. Only update changes
            // them, just before it calls Refresh, so new control values take effect only through
            // update.
            string fCores = null, fSize = null, fMat = null, fIns = null;
            string[] fTok = new string[0];
            // When true, update returns at once. rf and the Clear button set it while they change
            // several combos, because each Items.Clear or SelectedItem change raises
            // SelectionChanged. Without it the view would refresh once per change, using
            // half-reset values.
            bool busy = false;

            var cCores = SpTheme.MakeCombo(new[] { ALL }); cCores.Width = 62;
            var cSize  = SpTheme.MakeCombo(new[] { ALL }); cSize.Width  = 76;
            var cMat   = SpTheme.MakeCombo(new[] { ALL }); cMat.Width   = 76;
            var cIns   = SpTheme.MakeCombo(new[] { ALL }); cIns.Width   = 130;
            var tb = SpTheme.MakeTextBox(""); tb.Width = 150;
            tb.ToolTip = "Type part of a cable, e.g.  4x70  or  xlpe  or  70 cu  (every word must match). Esc = clear.";
            var count = new TextBlock { Foreground = SpTheme.SUB, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                                        Margin = new Thickness(8, 0, 0, 0) };
            var clr = SpTheme.MakeButton("Clear", SpTheme.CARD, 60); clr.ToolTip = "Show all the cables again";

            // "All" (or nothing selected) means no filter on that column
            Func<ComboBox, string> sel = cb =>
            {
                string s = cb.SelectedItem as string;
                return (s == null || s == ALL) ? null : s;
            };
            Action update = () =>
            {
                if (busy) return;
                fCores = sel(cCores); fSize = sel(cSize); fMat = sel(cMat); fIns = sel(cIns);
                fTok   = Tokens(tb.Text);
                // A row still being added or edited has to be committed before the view can refresh.
                var ecv = view as System.ComponentModel.IEditableCollectionView;
                // Refresh is not allowed while the view is in an AddNew or EditItem transaction,
                // so a row being added or edited in the grid is committed first.
                if (ecv != null && ecv.IsAddingNew) ecv.CommitNew();
                if (ecv != null && ecv.IsEditingItem) ecv.CommitEdit();
                view.Refresh();
                int shown = 0;
                // Walks the filtered view. The DataGrid's new-row placeholder is not counted, but
                // size-less rows that always pass the filter are.
                foreach (var o in view) if (o != CollectionView.NewItemPlaceholder) shown++;
                // With no active filter only the total is shown; otherwise the text reads like "12
                // of 40 cables", where 40 counts every row in the collection.
                count.Text = (fCores == null && fSize == null && fMat == null && fIns == null && fTok.Length == 0)
                    ? cables.Count + " cables" : shown + " of " + cables.Count + " cables";
            };
            // Each column filter is an exact, case-insensitive match on the trimmed value, so
            // selecting "Cu" also keeps rows holding "cu " . After that, every search word must
            // appear in Display. Items that are not CcCableDef, such as the placeholder, always
            // pass.
            view.Filter = o =>
            {
                var c = o as CcCableDef;
                if (c == null || string.IsNullOrWhiteSpace(c.Size)) return true;   // rows without a size always show
                if (fCores != null && !string.Equals((c.Cores ?? "").Trim(),     fCores, StringComparison.OrdinalIgnoreCase)) return false;
                if (fSize  != null && !string.Equals((c.Size  ?? "").Trim(),     fSize,  StringComparison.OrdinalIgnoreCase)) return false;
                if (fMat   != null && !string.Equals((c.Material ?? "").Trim(),  fMat,   StringComparison.OrdinalIgnoreCase)) return false;
                if (fIns   != null && !string.Equals((c.Insulation ?? "").Trim(),fIns,   StringComparison.OrdinalIgnoreCase)) return false;
                return Match(c.Display, fTok);
            };

            Action<ComboBox, IEnumerable<string>> fill = (cb, vals) =>
            {
                // The previous choice is restored only if the refilled list contains exactly that
                // string, using ordinary case-sensitive equality. Otherwise the dropdown falls
                // back to All, for example when the last cable with that value was deleted.
                string keep = cb.SelectedItem as string;
                cb.Items.Clear();
                cb.Items.Add(ALL);
                foreach (var v in vals) cb.Items.Add(v);
                cb.SelectedItem = (keep != null && cb.Items.Contains(keep)) ? keep : ALL;
            };
            Action rf = null;
            rf = () =>
            {
                busy = true;
                try
                {
                    // A snapshot of the collection, so all four distinct lists are built from the
                    // same rows.
                    var all = cables.ToList();
                    Func<Func<CcCableDef, string>, bool, IEnumerable<string>> distinct = (get, numeric) =>
                    {
                        // Blank values are left out of the dropdowns, and values that differ only
                        // in case appear once. ToList below fixes each list before fill clears and
                        // refills its combo.
                        var u = all.Select(c => (get(c) ?? "").Trim()).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
                        return numeric ? (IEnumerable<string>)u.OrderBy(Num).ThenBy(v => v).ToList()
                                       : (IEnumerable<string>)u.OrderBy(v => v).ToList();
                    };
                    fill(cCores, distinct(c => c.Cores,     true));
                    fill(cSize,  distinct(c => c.Size,      true));   // numeric order, so 4 before 10
                    fill(cMat,   distinct(c => c.Material,  false));
                    fill(cIns,   distinct(c => c.Insulation,false));
                }
                finally { busy = false; }
                // Runs after busy is reset, so selections that fill forced back to All are read
                // and applied in one refresh.
                update();
            };

            foreach (var cb in new[] { cCores, cSize, cMat, cIns })
                cb.SelectionChanged += (s, e) => update();
            tb.TextChanged += (s, e) => update();
            // Clearing the text raises TextChanged, which runs update. Setting Handled stops other
            // routed handlers from also acting on the Esc key.
            tb.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) { tb.Text = ""; e.Handled = true; } };

            clr.Click += (s, e) =>
            {
                // Stops the five control resets from each triggering a refresh; the single update
                // call afterwards applies them all at once.
                busy = true;
                cCores.SelectedItem = ALL; cSize.SelectedItem = ALL; cMat.SelectedItem = ALL; cIns.SelectedItem = ALL;
                tb.Text = "";
                busy = false;
                update();
            };

            // Stacks a small caption above a control, so every filter field has a label.
            Func<string, UIElement, StackPanel> col = (label, el) =>
            {
                var sp = new StackPanel { Margin = new Thickness(0, 0, 8, 4) };
                sp.Children.Add(new TextBlock { Text = label, Foreground = SpTheme.SUB, FontSize = 10, Margin = new Thickness(0, 0, 0, 2) });
                sp.Children.Add(el);
                return sp;
            };
            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            bar.Children.Add(col("Cores", cCores));
            bar.Children.Add(col("Size (mm²)", cSize));
            bar.Children.Add(col("Material", cMat));
            bar.Children.Add(col("Insulation", cIns));
            bar.Children.Add(col("Search", tb));
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom,
                                         Margin = new Thickness(0, 0, 0, 4) };
            right.Children.Add(clr); right.Children.Add(count);
            bar.Children.Add(right);

            // rebuild whenever the bar becomes visible
            bar.IsVisibleChanged += (s, e) => { if ((bool)e.NewValue) rf(); };
            // Fills the dropdowns once at build time. The same action goes to the caller through
            // refresh, to rerun after it changes the collection.
            rf();
            refresh = rf;
            return bar;
        }
    }

    // Editable grid chrome: "+ Add" / Edit / Delete strip and a dark scrollbar skin.
    static class CcGridBar
    {
        // Thin dark scrollbars: an implicit ScrollBar style (no x:Key) that restyles both bars of the
        // grid whose resources it is merged into.
        const string ScrollXaml =
@"
<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <Style TargetType=""{x:Type ScrollBar}"">
    <Setter Property=""Background"" Value=""#FF1C1C1C""/>
    <Setter Property=""Width"" Value=""12""/>
    <Setter Property=""MinWidth"" Value=""12""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ScrollBar}"">
          <Border Background=""#FF1C1C1C"">
            <Track x:Name=""PART_Track"" IsDirectionReversed=""True"">
              <Track.DecreaseRepeatButton><RepeatButton Command=""ScrollBar.PageUpCommand"" Opacity=""0"" Focusable=""False""/></Track.DecreaseRepeatButton>
              <Track.Thumb>
                <Thumb>
                  <Thumb.Template>
                    <ControlTemplate TargetType=""{x:Type Thumb}"">
                      <Border x:Name=""T"" Background=""#FF5A5A5A"" CornerRadius=""3"" Margin=""2,0""/>
                      <ControlTemplate.Triggers>
                        <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""T"" Property=""Background"" Value=""#FF7A7A7A""/></Trigger>
                        <Trigger Property=""IsDragging"" Value=""True""><Setter TargetName=""T"" Property=""Background"" Value=""#FF0078D7""/></Trigger>
                      </ControlTemplate.Triggers>
                    </ControlTemplate>
                  </Thumb.Template>
                </Thumb>
              </Track.Thumb>
              <Track.IncreaseRepeatButton><RepeatButton Command=""ScrollBar.PageDownCommand"" Opacity=""0"" Focusable=""False""/></Track.IncreaseRepeatButton>
            </Track>
          </Border>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
    <Style.Triggers>
      <Trigger Property=""Orientation"" Value=""Horizontal"">
        <Setter Property=""Width"" Value=""Auto""/>
        <Setter Property=""MinWidth"" Value=""0""/>
        <Setter Property=""Height"" Value=""12""/>
        <Setter Property=""MinHeight"" Value=""12""/>
        <Setter Property=""Template"">
          <Setter.Value>
            <ControlTemplate TargetType=""{x:Type ScrollBar}"">
              <Border Background=""#FF1C1C1C"">
                <Track x:Name=""PART_Track"">
                  <Track.DecreaseRepeatButton><RepeatButton Command=""ScrollBar.PageLeftCommand"" Opacity=""0"" Focusable=""False""/></Track.DecreaseRepeatButton>
                  <Track.Thumb>
                    <Thumb>
                      <Thumb.Template>
                        <ControlTemplate TargetType=""{x:Type Thumb}"">
                          <Border x:Name=""T"" Background=""#FF5A5A5A"" CornerRadius=""3"" Margin=""0,2""/>
                          <ControlTemplate.Triggers>
                            <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""T"" Property=""Background"" Value=""#FF7A7A7A""/></Trigger>
                            <Trigger Property=""IsDragging"" Value=""True""><Setter TargetName=""T"" Property=""Background"" Value=""#FF0078D7""/></Trigger>
                          </ControlTemplate.Triggers>
                        </ControlTemplate>
                      </Thumb.Template>
                    </Thumb>
                  </Track.Thumb>
                  <Track.IncreaseRepeatButton><RepeatButton Command=""ScrollBar.PageRightCommand"" Opacity=""0"" Focusable=""False""/></Track.IncreaseRepeatButton>
                </Track>
              </Border>
            </ControlTemplate>
          </Setter.Value>
        </Setter>
      </Trigger>
    </Style.Triggers>
  </Style>
</ResourceDictionary>";

        // Gives one grid a dark ControlBrush and the dark scrollbars; any failure is ignored.
        public static void DarkScroll(DataGrid dg)
        {
            // XamlReader.Parse runs on every call, so each grid gets its own dictionary instance.
            // A parse or cast failure leaves the grid with its default look.
            try
            {
                // Replaces the system control brush for elements inside this grid that look it up
                // by that key.
                dg.Resources[SystemColors.ControlBrushKey] = Util.Rgb(28, 28, 28);
                dg.Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse(ScrollXaml));
            }
            catch { }
        }

        // Docked strip wrap for a DataGrid: title left, + Add / Edit / Delete right. `under` (e.g. a
        // filter bar) docks between the strip and the grid.
        public static FrameworkElement Wrap(DataGrid dg, string title, Func<object> newItem,
                                            Action<string> say, UIElement under = null)
        {
            // Children dock in the order they are added: the button strip on top, then the
            // optional under element, then the grid. The grid fills the rest because the outer
            // panel keeps its default LastChildFill.
            var outer = new DockPanel();

            var bar = new DockPanel
            {
                Margin = new Thickness(0, 8, 0, 4),
                LastChildFill = false
            };
            var add   = SpTheme.MakeButton("+ Add",  SpTheme.ACCENT, 72);
            var edit  = SpTheme.MakeButton("Edit",   SpTheme.CARD,   62);
            var del   = SpTheme.MakeButton("Delete", SpTheme.RED,    72);
            add.ToolTip  = "Add a new row and start typing in it";
            edit.ToolTip = "Edit the selected row (same as F2 / double-click)";
            del.ToolTip  = "Delete the selected row(s) - Reload brings them back until you press Save";

            add.Click  += (s, e) => AddRow(dg, newItem);
            edit.Click += (s, e) => EditRow(dg, say);
            del.Click  += (s, e) => DeleteRows(dg, say);

            DockPanel.SetDock(del, Dock.Right);
            DockPanel.SetDock(edit, Dock.Right);
            DockPanel.SetDock(add, Dock.Right);

            var t = new TextBlock
            {
                Text = title, FontWeight = FontWeights.SemiBold, Foreground = SpTheme.TEXT,
                VerticalAlignment = VerticalAlignment.Center
            };
            // All three buttons dock right, and the first one added sits furthest right. So from
            // left to right the strip reads: title (default left dock), + Add, Edit, Delete.
            // LastChildFill is false, so the title does not stretch.
            bar.Children.Add(del);
            bar.Children.Add(edit);
            bar.Children.Add(add);
            bar.Children.Add(t);

            DockPanel.SetDock(bar, Dock.Top);
            outer.Children.Add(bar);

            if (under != null)
            {
                DockPanel.SetDock(under, Dock.Top);
                outer.Children.Add(under);
            }
            outer.Children.Add(dg);
            return outer;
        }

        // All three act on the grid's own ItemsSource and selection.
        static void AddRow(DataGrid dg, Func<object> newItem)
        {
            try
            {
                // Commits any row being edited before a new one is appended. If ItemsSource is not
                // an IList, nothing happens.
                dg.CommitEdit(DataGridEditingUnit.Row, true);
                var list = dg.ItemsSource as System.Collections.IList;
                if (list == null) return;
                var item = newItem();
                list.Add(item);
                dg.SelectedItem = item;
                dg.UpdateLayout();                       // make sure the new row is realized
                dg.ScrollIntoView(item);
                dg.Focus();
                // Starts the edit in the first column. A grid with no columns throws here, and the
                // catch swallows it, leaving the item added but not in edit mode.
                dg.CurrentCell = new DataGridCellInfo(item, dg.Columns[0]);
                dg.BeginEdit();
            }
            catch { /* never break the page over the Add button */ }
        }

        // Edit = same as F2 / double-click: focus the grid, make the selected row current and begin editing
        static void EditRow(DataGrid dg, Action<string> say)
        {
            try
            {
                var sel = dg.SelectedItem;
                if (sel == null || sel == CollectionView.NewItemPlaceholder)
                { say("Select a row first, then press Edit."); return; }
                dg.Focus();
                // If the selected row is already current, the current column is kept, so editing
                // starts where the cursor already was. Otherwise it starts at the first column.
                if (!ReferenceEquals(dg.CurrentCell.Item, sel) || dg.CurrentCell.Column == null)
                    dg.CurrentCell = new DataGridCellInfo(sel, dg.Columns[0]);
                dg.BeginEdit();
            }
            catch { }
        }

        // cancel any pending edit, then remove the selected rows
        static void DeleteRows(DataGrid dg, Action<string> say)
        {
            try
            {
                var list = dg.ItemsSource as System.Collections.IList;
                if (list == null) return;
                // SelectedItems is copied into a list before any removal, because removing rows
                // changes the selection while it is being walked. The placeholder row is left out.
                var rows = System.Linq.Enumerable.Cast<object>(dg.SelectedItems)
                    .Where(o => o != CollectionView.NewItemPlaceholder).ToList();
                if (rows.Count == 0) { say("Select the row(s) to delete first."); return; }
                // Cancels the pending row edit before removal, so the grid is not left editing a
                // row that no longer exists in the list.
                dg.CancelEdit(DataGridEditingUnit.Row);
                foreach (var o in rows) list.Remove(o);
            }
            catch { }
        }
    }
}
