/*
 * A WPF dialog for choosing a Revit view and mapping the CAD layers found in it to Revit line
 * styles. Selecting a view looks it up by name in the document and collects its layer names into a
 * set through Util.CountCadLinesAndLayers. The names are then sorted, and RebuildLayerRows builds
 * one checkbox-and-combo row per layer. The rows are keyed by layer name in two dictionaries that
 * OnConvert reads back. The Convert button records the selected view, and OnConvert fills
 * LayerMappings from the checked rows before closing with DialogResult true, which is when the
 * caller can read both results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;
using Grid = System.Windows.Controls.Grid;

namespace DRABEBEX
{
    public class CadToDetailDialog : Window
    {
        /// <summary>
        /// Used to find the chosen View element by name whenever the layer list is refreshed.
        /// </summary>
        private readonly Document _doc;
        private readonly List<string> _viewNames;
        /// <summary>
        /// Every row's combo offers this whole list, and RebuildLayerRows also searches it for a
        /// default style per layer.
        /// </summary>
        private readonly List<string> _styleNames;

        public string SelectedViewName { get; private set; }
        /// <summary>
        /// Maps CAD layer name to line style name; OnConvert clears and refills it, so it only
        /// reflects the last Convert click.
        /// </summary>
        public Dictionary<string, string> LayerMappings { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// Sorted, de-duplicated layer names for the current view; row order and OnConvert's
        /// iteration both follow this list, and it is replaced wholesale on each view change.
        /// </summary>
        private List<string> _layers = new List<string>();
        /// <summary>
        /// Both dictionaries are keyed by layer name and rebuilt with the rows, so OnConvert can
        /// index them with every entry of _layers without a missing-key error as long as
        /// RebuildLayerRows runs after each _layers assignment.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _layerChecks = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, ComboBox> _styleCombo = new Dictionary<string, ComboBox>();
        private StackPanel _rowsPanel;

        /// <summary>
        /// activeViewName is only used to preselect a list entry, matched case-insensitively.
        /// </summary>
        public CadToDetailDialog(Document doc, List<string> viewNames, List<string> styleNames, string activeViewName)
        {
            _doc = doc;
            _viewNames = viewNames;
            _styleNames = styleNames;

            Title = "DRABEBEX – CAD → Detail Lines";
            Width = 680; Height = 620; MinWidth = 500;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Util.Rgb(30, 30, 35);

            // Merges the shared dark combo resources so the combos created later in MakeCombo pick
            // up the theme.
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            // Children are docked in order: title and view list on top, buttons at the bottom,
            // headers on top, and the ScrollViewer added last fills the remaining space.
            var outer = new DockPanel { Margin = new System.Windows.Thickness(12) };
            Content = Util.WrapWithLogo(outer, isTitleDialog: true);

            var title = new TextBlock
            {
                Text = "Select CAD Layers to convert → Detail Lines",
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Util.Rgb(220, 220, 220),
                Margin = new System.Windows.Thickness(0, 0, 0, 8)
            };
            DockPanel.SetDock(title, Dock.Top);
            outer.Children.Add(title);

            // ── View list ─────────────────────────────────────────────────────
            var viewPanel = new StackPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(viewPanel, Dock.Top);
            outer.Children.Add(viewPanel);

            viewPanel.Children.Add(new TextBlock
            {
                Text = "View:",
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Util.Rgb(180, 180, 190),
                Margin = new System.Windows.Thickness(0, 0, 0, 3)
            });

            // View ListBox with scrollbar
            var lbViews = new ListBox
            {
                Height = 120,
                Background = Util.Rgb(40, 40, 40),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = Util.Rgb(70, 70, 70),
                BorderThickness = new System.Windows.Thickness(1)
            };
            // Style items to be consistent dark theme
            var itemStyle = new System.Windows.Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty,
                                                System.Windows.Media.Brushes.White));
            itemStyle.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty,
                                                Util.Rgb(40, 40, 40)));
            itemStyle.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty,
                                                new System.Windows.Thickness(6, 2, 6, 2)));
            var trigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            trigger.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty,
                                                Util.Rgb(0, 100, 180)));
            itemStyle.Triggers.Add(trigger);
            lbViews.ItemContainerStyle = itemStyle;

            // Items are plain view-name strings, which is why SelectedItem is later cast with as
            // string.
            foreach (var v in viewNames) lbViews.Items.Add(v);

            // Pre-select active view
            for (int i = 0; i < lbViews.Items.Count; i++)
            {
                // The first case-insensitive match wins; with no match nothing is selected and the
                // initial layer list stays empty.
                if (string.Equals(lbViews.Items[i] as string, activeViewName,
                    StringComparison.OrdinalIgnoreCase))
                { lbViews.SelectedIndex = i; lbViews.ScrollIntoView(lbViews.Items[i]); break; }
            }
            viewPanel.Children.Add(lbViews);

            // ── Buttons ───────────────────────────────────────────────────────
            var btns = new StackPanel
            {
                Orientation         = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin              = new System.Windows.Thickness(0, 10, 0, 0)
            };
            DockPanel.SetDock(btns, Dock.Bottom);
            outer.Children.Add(btns);

            var btnSelectAll = MakeBtn("Select All", Util.Rgb(60, 60, 75), Util.Rgb(200, 200, 200));
            var btnClearAll = MakeBtn("Clear All", Util.Rgb(60, 60, 75), Util.Rgb(200, 200, 200));
            var btnCancel = MakeBtn("Cancel", Util.Rgb(60, 60, 75), Util.Rgb(200, 200, 200));
            var btnOk = MakeBtn("Convert", Util.Rgb(50, 180, 70), Util.Rgb(0, 0, 0));

            // These act only on the rows currently built, since _layerChecks is cleared on every
            // rebuild.
            btnSelectAll.Click += (s, e) =>
            { foreach (var c in _layerChecks.Values) c.IsChecked = true; };
            btnClearAll.Click += (s, e) =>
            { foreach (var c in _layerChecks.Values) c.IsChecked = false; };
            btnCancel.Click += (s, e) => { DialogResult = false; Close(); };
            btnOk.Click += (s, e) =>
            {
                // SelectedViewName is set before OnConvert runs, so it stays set even when
                // OnConvert rejects the input and the dialog remains open.
                if (lbViews.SelectedItem == null) { DrabebexMsg.Box("Please select a view."); return; }
                SelectedViewName = lbViews.SelectedItem as string;
                OnConvert(s, e);
            };

            // This handler is attached after the preselection above, so the preselection does not
            // trigger it; the constructor populates the first rows explicitly further down.
            lbViews.SelectionChanged += (s, e) =>
            {
                var vName = lbViews.SelectedItem as string;
                if (string.IsNullOrEmpty(vName)) return;
                // The lookup here is an exact, case-sensitive name comparison taking the first
                // match; if no view matches, the rows from the previous view are left in place.
                var v = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(x => x.Name == vName);
                if (v == null) return;
                // The HashSet collapses repeated layer names before they are sorted with the
                // default string comparer.
                var found = new HashSet<string>();
                Util.CountCadLinesAndLayers(_doc, v, found);
                _layers = found.OrderBy(n => n).ToList();
                RebuildLayerRows();
            };

            btns.Children.Add(btnSelectAll);
            // An invisible 8-pixel separator only adds extra space between Select All and Clear
            // All.
            btns.Children.Add(new Separator { Width = 8, Visibility = Visibility.Hidden });
            btns.Children.Add(btnClearAll);
            btns.Children.Add(btnCancel);
            btns.Children.Add(btnOk);

            // ── Column headers ────────────────────────────────────────────────
            // Column widths: CheckBox | Layer | Style
            // Wide enough to show full names on screen
            int[] colW = { 34, 220, 320 };
            string[] headers = { "✓", "CAD Layer", "Revit Line Style" };
            var headerGrid = new Grid { Margin = new System.Windows.Thickness(0, 0, 0, 2) };
            DockPanel.SetDock(headerGrid, Dock.Top);
            foreach (int w in colW)
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(w) });

            for (int i = 0; i < headers.Length; i++)
            {
                var hdr = new TextBlock
                {
                    Text = headers[i],
                    FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = Util.Rgb(150, 150, 160),
                    Margin = new System.Windows.Thickness(4, 2, 4, 2)
                };
                Grid.SetColumn(hdr, i);
                headerGrid.Children.Add(hdr);
            }
            outer.Children.Add(headerGrid);

            // ── Scrollable layer rows ─────────────────────────────────────────
            _rowsPanel = new StackPanel();
            // Horizontal scrolling is disabled so long layer names wrap inside their 220-pixel
            // column instead of widening the row.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _rowsPanel
            };
            outer.Children.Add(scroll);

            // Create initial rows using the pre-selected view
            if (lbViews.SelectedItem != null)
            {
                // Same name lookup as the SelectionChanged handler, done once here because
                // preselection did not raise that event.
                var v = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(x => x.Name == lbViews.SelectedItem as string);
                if (v != null)
                {
                    var found = new HashSet<string>();
                    Util.CountCadLinesAndLayers(_doc, v, found);
                    _layers = found.OrderBy(n => n).ToList();
                }
            }
            // Runs even when no view was found, so the dialog shows the empty-list message rather
            // than a blank area.
            RebuildLayerRows();
        }
        private void RebuildLayerRows()
        {
            // The dictionaries are cleared along with the visuals so OnConvert never reads
            // controls from a previous view's rows.
            _rowsPanel.Children.Clear();
            _layerChecks.Clear();
            _styleCombo.Clear();

            int[] colW = { 34, 220, 320 };

            for (int i = 0; i < _layers.Count; i++)
            {
                var layer = _layers[i];

                var row = new Grid { Margin = new System.Windows.Thickness(0, 1, 0, 1) };
                // Rows alternate between two shades by index: even rows are the lighter one.
                row.Background = i % 2 == 0 ? Util.Rgb(40, 40, 48) : Util.Rgb(34, 34, 42);
                foreach (int w in colW)
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(w) });

                // Checkbox
                var chk = new CheckBox
                {
                    IsChecked = false,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new System.Windows.Thickness(4, 3, 4, 3)
                };
                Grid.SetColumn(chk, 0);
                row.Children.Add(chk);
                _layerChecks[layer] = chk;

                // Layer name
                var lbl = new TextBlock
                {
                    Text = layer,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Util.Rgb(220, 220, 220),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(4, 3, 8, 3)
                };
                Grid.SetColumn(lbl, 1);
                row.Children.Add(lbl);

                // Style combo — wide enough to show full name
                string guess = _styleNames.FirstOrDefault(s =>
                    s.IndexOf(layer, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    layer.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
                var cmb = MakeCombo(_styleNames, guess);
                Grid.SetColumn(cmb, 2);
                row.Children.Add(cmb);
                _styleCombo[layer] = cmb;

                _rowsPanel.Children.Add(row);
            }

            if (_layers.Count == 0)
                _rowsPanel.Children.Add(new TextBlock
                {
                    Text = "No CAD layers found in the selected view.",
                    Foreground = Util.Rgb(160, 160, 160),
                    Margin = new System.Windows.Thickness(8)
                });
        }
        /// <summary>
        /// Builds LayerMappings only from rows whose checkbox is explicitly true and whose combo
        /// has a selected style; otherwise it shows a message and leaves the dialog open with
        /// DialogResult unset.
        /// </summary>
        private void OnConvert(object sender, RoutedEventArgs e)
        {
            LayerMappings.Clear();
            foreach (var layer in _layers)
                if (_layerChecks[layer].IsChecked == true)
                {
                    var style = _styleCombo[layer].SelectedItem as string;
                    if (!string.IsNullOrEmpty(style)) LayerMappings[layer] = style;
                }
            // Reached when every row is unchecked, or when the style list is empty so no combo has
            // a selection.
            if (!LayerMappings.Any()) { DrabebexMsg.Box("Please enable at least one layer."); return; }
            DialogResult = true;
            Close();
        }

        // ── UI helpers ────────────────────────────────────────────────────────
        private static ComboBox MakeCombo(List<string> items, string selected = null)
        {
            var c = new ComboBox
            {
                FontSize = 11,
                Height = 24,
                Margin = new System.Windows.Thickness(2, 2, 6, 2),
                Background = Util.Rgb(50, 50, 50),
                Foreground = Util.Rgb(220, 220, 220),
                BorderThickness = new System.Windows.Thickness(0)
            };
            c.ItemContainerStyle = Util.DarkComboItemStyle(Util.Rgb(45, 45, 45), Util.Rgb(220, 220, 220));

            foreach (var s in items) c.Items.Add(s);
            if (selected != null)
                for (int i = 0; i < c.Items.Count; i++)
                    if (c.Items[i] as string == selected) { c.SelectedIndex = i; break; }
            if (c.SelectedIndex < 0 && c.Items.Count > 0) c.SelectedIndex = 0;
            return c;
        }

        /// <summary>
        /// Only builds a styled button with a left margin for spacing in the horizontal panel;
        /// callers attach the Click handlers themselves.
        /// </summary>
        private static System.Windows.Controls.Button MakeBtn(
            string text, System.Windows.Media.SolidColorBrush bg, System.Windows.Media.SolidColorBrush fg)
        {
            var b = new System.Windows.Controls.Button
            {
                Content = text,
                Height = 28,
                FontSize = 12,
                Background = bg,
                Foreground = fg,
                BorderThickness = new System.Windows.Thickness(0),
                Padding = new System.Windows.Thickness(12, 0, 12, 0),
                Margin = new System.Windows.Thickness(6, 0, 0, 0)
            };
            return b;
        }
    }
}
