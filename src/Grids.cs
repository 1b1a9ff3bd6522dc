/*
 * A WPF cell that displays one view slot of an SgSheetRow, plus a picker-row wrapper for a scanned
 * viewport. SgViewCell lays out a type tag, the view name and a "…" button in one row. It follows
 * its DataContext row through Attach and re-renders when the Index property changes or the row
 * reports a ViewSlots or all-properties change. The button passes the row, the slot index and
 * itself to the Handler delegate. SgPickRow exposes a scan row's type, name and scale, and
 * resolves parameter values by key through two dictionaries.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Windows;
using System.Windows.Controls;
using System.Windows.Input; using System.Windows.Media;
namespace DRABEBEX {


// The clickable "<View name>" cell that shows the assigned viewport's
// viewport-type tag before the name, and opens the grid-level viewport picker.
internal class SgViewCell : Grid
{
    // Index of this row's view slot that the cell shows. Custom DPs drive
    // rebinding a recycled cell.
    public static readonly DependencyProperty IndexProperty =
        DependencyProperty.Register("Index", typeof(int), typeof(SgViewCell),
            new PropertyMetadata(0, (d, e) => ((SgViewCell)d).Render()));
    // Called with the row, the slot index and the button that was clicked.
    public static readonly DependencyProperty HandlerProperty =
        DependencyProperty.Register("Handler",
            typeof(Action<SgSheetRow, int, FrameworkElement>), typeof(SgViewCell), new PropertyMetadata(null));

    /// <summary>
    /// Setting Index re-renders through the property callback. Handler has no CLR wrapper and is
    /// read with GetValue only when the button is clicked, so a handler assigned after construction
    /// still applies.
    /// </summary>
    public int Index { get { return (int)GetValue(IndexProperty); } set { SetValue(IndexProperty, value); } }

    readonly Border _tag;
    readonly TextBlock _tagTx;
    readonly TextBlock _name;
    readonly Button _btn;
    /// <summary>
    /// The row whose PropertyChanged this cell is subscribed to; Attach keeps it to at most one
    /// subscription.
    /// </summary>
    SgSheetRow _row;

    public SgViewCell()
    {
        // The tag and button columns size to their content and the name takes the rest, so long
        // names are trimmed with an ellipsis rather than pushing the button out.
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _tagTx = new TextBlock { FontSize = 9, Foreground = Util.Rgb(190, 190, 190), VerticalAlignment = VerticalAlignment.Center };
        _tag = new Border { Background = Util.Rgb(62, 62, 62), CornerRadius = new CornerRadius(2),
            Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(2, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center, Child = _tagTx, Visibility = Visibility.Collapsed };
        Grid.SetColumn(_tag, 0); Children.Add(_tag);
        _name = new TextBlock { FontSize = 10.5, Foreground = Util.Rgb(220, 220, 220),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(_name, 1); Children.Add(_name);
        _btn = new Button { Content = "…", Width = 22, Height = 18, Padding = new Thickness(0), FontSize = 10,
            Margin = new Thickness(4, 0, 2, 0), Background = Util.Rgb(60, 60, 60), Foreground = Util.Rgb(220, 220, 220),
            BorderBrush = Util.Rgb(90, 90, 90), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, ToolTip = "More options" };
        _btn.Click += (s, e) =>
        {
            // A click does nothing when no handler is set or no row is attached.
            var h = GetValue(HandlerProperty) as Action<SgSheetRow, int, FrameworkElement>;
            if (h != null && _row != null) h(_row, Index, _btn);
        };
        Grid.SetColumn(_btn, 2); Children.Add(_btn);
        DataContextChanged += (s, e) => Attach(e.NewValue as SgSheetRow);
        // Detaching on unload drops the event subscription that would otherwise hold the cell from
        // the row.
        Unloaded += (s, e) => Attach(null);
        // If the cell is loaded again with the same DataContext, DataContextChanged does not fire,
        // so this re-attaches.
        Loaded += (s, e) => { if (_row == null) Attach(DataContext as SgSheetRow); };
    }

    void Attach(SgSheetRow row)
    {
        // Unsubscribing first keeps a switch of rows from leaving a second handler on the old row.
        if (_row != null) _row.PropertyChanged -= OnRowChanged;
        _row = row;
        if (_row != null) _row.PropertyChanged += OnRowChanged;
        Render();
    }

    void OnRowChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An empty or null property name signals that all properties changed, so it also forces a
        // redraw.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "ViewSlots") Render();
    }

    void Render()
    {
        var row = _row; int i = Index;
        // An out-of-range slot falls through; for example, Index 2 with two assigned views reads
        // no assigned view and moves on to the original slots.
        var s = row != null && i >= 0 && i < row.AssignedViews.Count ? row.AssignedViews[i] : null;
        if (s != null) // assigned view with an existing viewport
        {
            _name.Text = s.Label ?? ""; _name.Foreground = Util.Rgb(220, 220, 220);
            SetTag(s.TypeLabel);
            return;
        }
        // For rows that are not new, a slot that once held a view shows a grey "<None>" with the
        // old type tag; otherwise the cell is blank.
        var orig = row != null && !row.IsNew && i >= 0 && i < row.OrigSlots.Count ? row.OrigSlots[i] : null;
        if (orig != null)
        {
            _name.Text = "<None>"; _name.Foreground = Util.Rgb(130, 130, 130);
            SetTag(orig.TypeLabel);
            return;
        }
        _name.Text = ""; SetTag(null);
    }

    void SetTag(string t)
    {
        // A collapsed tag gives the Auto column zero width, so the name starts at the left edge.
        if (string.IsNullOrEmpty(t)) { _tag.Visibility = Visibility.Collapsed; return; }
        _tagTx.Text = t; _tag.Visibility = Visibility.Visible;
    }
}

// One scanned viewport on a project sheet, shaped for the per-slot viewport
// picker row. Type is the viewport-type label.
internal class SgPickRow
{
    public SgViewRow V;                              // full scan row behind this option
    public Dictionary<string, string> Vals;          // param name -> value
    public Dictionary<string, string> KeyToName;     // key -> param name

    /// <summary>
    /// These read V directly, so V must be set before they are used.
    /// </summary>
    public string Type { get { return V.TypeLabel; } }
    public string ViewName { get { return V.Name; } }
    public string ViewScale { get { return V.Scale; } }

    // Key lookup; "" when not mapped.
    public string this[string key]
    {
        get
        {
            // A lookup maps key to parameter name, then name to value, and yields "" when
            // KeyToName is null, either lookup misses, or the value is null.
            string name; string val;
            if (KeyToName != null && KeyToName.TryGetValue(key, out name)
                && Vals.TryGetValue(name, out val)) return val ?? "";
            return "";
        }
    }
}
}
