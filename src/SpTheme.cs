/*
 * Holds the dark palette as shared brushes and builds buttons, text boxes, combo boxes, labels,
 * cards, list-item styles and DataGrid columns already styled with it. Combo boxes get their dark
 * popup from Util's resource dictionary and item style. Standalone combos have these applied
 * directly, and combos created by a column's editing template get them in a Loaded handler. Each
 * column builder pairs a read-only TextBlock cell with an editing ComboBox bound to the same
 * property path, so both show and change the same value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DRABEBEX;

//
// Shared dark theme.
//

internal static class SpTheme
{
    /// <summary>
    /// Each factory below hands out these same brush instances, so any change to one shows in every
    /// control using it.
    /// </summary>
    public static readonly SolidColorBrush BG     = Util.Rgb( 28,  28,  28);
    public static readonly SolidColorBrush PANEL  = Util.Rgb( 40,  40,  40);
    public static readonly SolidColorBrush CARD   = Util.Rgb( 48,  48,  48);
    public static readonly SolidColorBrush BORDER = Util.Rgb( 65,  65,  65);
    public static readonly SolidColorBrush TEXT   = Util.Rgb(220, 220, 220);
    public static readonly SolidColorBrush SUB    = Util.Rgb(140, 140, 140);
    public static readonly SolidColorBrush ACCENT = Util.Rgb(  0, 120, 215);   // Revit highlight blue
    public static readonly SolidColorBrush GREEN  = Util.Rgb( 40, 180,  80);
    public static readonly SolidColorBrush RED    = Util.Rgb(200,  55,  55);
    public static readonly SolidColorBrush YELLOW = Util.Rgb(220, 180,  40);
    public static readonly SolidColorBrush ROW_A  = Util.Rgb( 35,  35,  35);
    public static readonly SolidColorBrush ROW_B  = Util.Rgb( 42,  42,  42);

    /// <summary>
    /// A null bg falls back to ACCENT for both the Background and the template, so the two always
    /// agree; a w of 0 or less leaves the width to layout, while Height stays fixed at 28.
    /// </summary>
    public static Button MakeButton(string text, SolidColorBrush bg = null, double w = 0)
    {
        var b = new Button
        {
            Content = text,
            Background = bg ?? ACCENT,
            Foreground = TEXT,
            BorderThickness = new Thickness(0),
            Height = 28,
            Padding = new Thickness(10, 0, 10, 0),
            Margin  = new Thickness(3, 2, 3, 2),
            FontSize = 11,
            Cursor   = System.Windows.Input.Cursors.Hand,
            Template = Util.MakeDarkButtonTemplate(bg ?? ACCENT, TEXT, CARD, SUB),
        };
        if (w > 0) b.Width = w;
        return b;
    }

    /// <summary>
    /// The placeholder is only stored in Tag; this method draws no hint text itself.
    /// </summary>
    public static TextBox MakeTextBox(string placeholder = "")
    {
        var tb = new TextBox
        {
            Background = CARD, Foreground = TEXT,
            CaretBrush = TEXT,
            BorderBrush = BORDER, BorderThickness = new Thickness(1),
            Height = 26, Padding = new Thickness(6, 0, 6, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 11, Tag = placeholder,
        };
        return tb;
    }

    /// <summary>
    /// The cast makes the call bind to the IEnumerable overload; without it a string[] argument
    /// would match this params overload again and recurse without end.
    /// </summary>
    public static ComboBox MakeCombo(params string[] items) => MakeCombo((System.Collections.Generic.IEnumerable<string>)items);

    public static ComboBox MakeCombo(System.Collections.Generic.IEnumerable<string> items)
    {
        var cb = new ComboBox
        {
            Background = CARD, Foreground = TEXT,
            BorderBrush = BORDER, BorderThickness = new Thickness(1),
            Height = 26, FontSize = 11,
        };
        // Dark dropdown popup — ComboBoxItem content elements ignore the
        // ComboBox's own Foreground in this host; classic-opaque popup needs
        // explicit brushes on every item.
        cb.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
        cb.ItemContainerStyle = Util.DarkComboItemStyle(CARD, TEXT);
        foreach (string it in items) cb.Items.Add(it);
        // With at least one item the first is preselected, e.g. MakeCombo("A", "B") shows A; an
        // empty list leaves SelectedIndex at -1.
        if (cb.Items.Count > 0) cb.SelectedIndex = 0;
        return cb;
    }

    // The QTY style choices offered by the style review columns.
    public static readonly string[] QtyStyleChoices = new string[] { "//", "X", "NO." };

    // DataGrid column: plain (read-only) text cell that switches to a dark-themed
    // style ComboBox on edit — the standard pre-roll review style selector.
    public static DataGridTemplateColumn MakeStyleColumn(string header, string binding, double minWidth, Style cellStyle)
    {
        // Auto width sizes the column to its content, never narrower than minWidth.
        var col = new DataGridTemplateColumn
        {
            Header = header, Width = DataGridLength.Auto, MinWidth = minWidth,
        };
        if (cellStyle != null) col.CellStyle = cellStyle;
        var tb = new FrameworkElementFactory(typeof(TextBlock));
        // The display cell reads the same property path that the editing combo writes to.
        tb.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(binding));
        tb.SetValue(TextBlock.ForegroundProperty, TEXT);
        tb.SetValue(TextBlock.PaddingProperty, new Thickness(6, 0, 6, 0));
        tb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        tb.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        col.CellTemplate = new DataTemplate { VisualTree = tb };

        var cb = new FrameworkElementFactory(typeof(ComboBox));
        // Every cell of this column lists the same three-entry QtyStyleChoices array.
        cb.SetValue(ComboBox.ItemsSourceProperty, QtyStyleChoices);
        cb.SetValue(Control.FontSizeProperty, 11.0);
        cb.SetValue(Control.ForegroundProperty, TEXT);
        cb.SetValue(Control.BackgroundProperty, CARD);
        cb.SetValue(Control.BorderBrushProperty, BORDER);
        // PropertyChanged pushes a pick into the source as soon as it is selected, not when the
        // cell loses focus.
        cb.SetBinding(Selector.SelectedItemProperty,
            new System.Windows.Data.Binding(binding) {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
            });
        // Dark popup — items (same content-foreground quirk as every WPF
        // ComboBox here) need explicit colors.
        cb.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((zo, ze) => {
            // The factory builds a new ComboBox for each cell edit, so the styling is applied to
            // each instance when it loads.
            if (!(zo is ComboBox z)) return;
            z.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            z.ItemContainerStyle = Util.DarkComboItemStyle(CARD, TEXT);
            // Deferred to Input priority so it runs after loading completes; the IsLoaded check
            // skips it if the combo was unloaded first. Focusing and opening the dropdown lets a
            // single action into edit mode show the three choices.
            z.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new System.Action(() => {
                if (z.IsLoaded) { z.Focus(); z.IsDropDownOpen = true; }
            }));
        }));
        col.CellEditingTemplate = new DataTemplate { VisualTree = cb };
        return col;
    }

    // Like MakeStyleColumn, but the edit cell is an IsEditable ComboBox with
    // "preset + your own value" — the user can pick a preset or type any value.
    public static DataGridTemplateColumn MakeEditableComboColumn(
        string header, string binding, System.Collections.IEnumerable items, double minWidth, Style cellStyle)
    {
        var col = new DataGridTemplateColumn
        {
            Header = header, Width = DataGridLength.Auto, MinWidth = minWidth,
        };
        if (cellStyle != null) col.CellStyle = cellStyle;
        var tb = new FrameworkElementFactory(typeof(TextBlock));
        tb.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(binding));
        tb.SetValue(TextBlock.ForegroundProperty, TEXT);
        tb.SetValue(TextBlock.PaddingProperty, new Thickness(3, 0, 3, 0));
        tb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        col.CellTemplate = new DataTemplate { VisualTree = tb };

        var cb = new FrameworkElementFactory(typeof(ComboBox));
        // Editable mode plus a binding on Text, not SelectedItem, lets any typed value round-trip,
        // not only entries from items.
        cb.SetValue(ComboBox.IsEditableProperty, true);
        cb.SetValue(ComboBox.ItemsSourceProperty, items);
        cb.SetValue(Control.FontSizeProperty, 11.0);
        cb.SetValue(Control.ForegroundProperty, TEXT);
        cb.SetValue(Control.BackgroundProperty, CARD);
        cb.SetValue(Control.BorderBrushProperty, BORDER);
        // LostFocus writes the text once, when the user leaves the box, so partial typing is not
        // pushed to the source on each keystroke.
        cb.SetBinding(ComboBox.TextProperty,
            new System.Windows.Data.Binding(binding) {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus,
            });
        cb.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((zo, ze) => {
            if (!(zo is ComboBox z)) return;
            z.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            z.ItemContainerStyle = Util.DarkComboItemStyle(CARD, TEXT);
            z.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new System.Action(() => {
                // Only focuses, leaving the dropdown closed so the user can start typing straight
                // away.
                if (z.IsLoaded) z.Focus();
            }));
        }));
        col.CellEditingTemplate = new DataTemplate { VisualTree = cb };
        return col;
    }

    public static Style MakeDarkListItemStyle()
    {
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(Control.BackgroundProperty, PANEL));
        style.Setters.Add(new Setter(Control.ForegroundProperty, TEXT));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 3, 6, 3)));
        // Trigger order matters: the hover trigger is added later and wins where both apply, so a
        // hovered selected row shows a CARD background with white text.
        var selTrig = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selTrig.Setters.Add(new Setter(Control.BackgroundProperty, ACCENT));
        selTrig.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White));
        style.Triggers.Add(selTrig);
        var hovTrig = new Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
        hovTrig.Setters.Add(new Setter(Control.BackgroundProperty, CARD));
        style.Triggers.Add(hovTrig);
        return style;
    }

    public static Label MakeLabel(string t, double w = 0, bool sub = false)
    {
        // sub selects the dimmer SUB gray instead of TEXT; a w of 0 or less keeps automatic width.
        var lbl = new Label
        {
            Content = t, Foreground = sub ? SUB : TEXT, FontSize = 11,
            VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(0),
        };
        if (w > 0) lbl.Width = w;
        return lbl;
    }

    /// <summary>
    /// Wraps any element in a rounded CARD panel with 8-unit inner padding and a 4-unit outer
    /// margin.
    /// </summary>
    public static Border MakeCard(UIElement child)
    {
        return new Border
        {
            Background = CARD, BorderBrush = BORDER, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3), Padding = new Thickness(8),
            Margin = new Thickness(4), Child = child,
        };
    }
}
