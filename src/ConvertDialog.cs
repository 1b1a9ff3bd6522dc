/*
 * Builds a WPF window where the user picks Revit views and sets, for each line style, a conduit
 * type, diameter, elevation, workset and colour option, then turns those choices into a
 * ConvertDialogResult. The constructor fills a two-panel grid: view checkboxes on the left
 * (BuildViewPanel) and one row of controls per style on the right (BuildStylePanel), with rows
 * prefilled from SessionMemory.LastConfig. Convert reads the live controls, while Quick Convert
 * reuses the enabled entries of LastConfig across every view with lines. Both store the result in
 * Result, pass it to the handler with SetPending, raise the external event and close the window,
 * so the conversion itself runs later inside the handler.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Grid = System.Windows.Controls.Grid;
using System.Windows.Media;

namespace DRABEBEX
{
    public class ConvertDialog : Window
    {
        /// <summary>
        /// Views offered for selection, in display order; filtering and selection helpers walk this
        /// list rather than the checkbox dictionary.
        /// </summary>
        private readonly List<View> _validViews;
        /// <summary>
        /// Line counts looked up by view name, not unique id; a view missing from the map counts as
        /// zero lines.
        /// </summary>
        private readonly Dictionary<string, int> _viewLineCounts;
        /// <summary>
        /// One style row is built per entry, in this order.
        /// </summary>
        private readonly List<string> _styleNames;
        /// <summary>
        /// Must hold at least one type: conduit type lookups fall back to the first element, which
        /// throws on an empty list.
        /// </summary>
        private readonly List<ConduitType> _conduitTypes;
        /// <summary>
        /// Workset names shown in every row's workset combo.
        /// </summary>
        private readonly List<string> _wsNames;
        private readonly Document _doc;
        private readonly ExternalEvent _convertEvent;
        private readonly ConvertExecuteHandler _convertHandler;

        private StackPanel _viewListPanel;
        private TextBox _viewSearch;
        private CheckBox _delCb;

        public ConvertDialogResult Result { get; private set; }

        private readonly Dictionary<string, CheckBox> _viewChecks = new Dictionary<string, CheckBox>();

        private class StyleRow
        {
            public CheckBox Enable;
            public ComboBox CtCombo;
            public ComboBox DCombo;
            public ComboBox WsCombo;
            public TextBox ElevTb;
            public CheckBox ColorCb;
        }

        /// <summary>
        /// Keyed by style name, so a repeated name keeps only the last row built for it, and only
        /// that row is read on Convert.
        /// </summary>
        private readonly Dictionary<string, StyleRow> _styleRows = new Dictionary<string, StyleRow>();

        public ConvertDialog(List<View> views, Dictionary<string, int> viewLineCounts,
            List<string> styleNames, List<ConduitType> conduitTypes, List<string> wsNames,
            Document doc, ExternalEvent convertEvent, ConvertExecuteHandler convertHandler)
        {
            _validViews = views;
            _viewLineCounts = viewLineCounts;
            _styleNames = styleNames;
            _conduitTypes = conduitTypes;
            _wsNames = wsNames;
            _doc = doc;
            _convertEvent = convertEvent;
            _convertHandler = convertHandler;

            Title = "DRABEBEX - Convert Detail Lines to Conduit";
            // The view panel takes a fixed 240 px column, an 8 px gap follows, and the style panel
            // gets the remaining star width.
            Width = 1150; Height = 720; MinWidth = 920;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = 240; Top = 240;
            Background = Util.Rgb(30, 30, 35);
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            var grid = new Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Content = Util.WrapWithLogo(grid, useRoot: true);

            var viewPanel = BuildViewPanel();
            var stylePanel = BuildStylePanel();

            Grid.SetColumn(viewPanel, 0);
            grid.Children.Add(viewPanel);
            Grid.SetColumn(stylePanel, 2);
            grid.Children.Add(stylePanel);
        }

        // ---- Views Panel ----
        private StackPanel BuildViewPanel()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };

            panel.Children.Add(new TextBlock
            {
                Text = "Views  (lines in view)",
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Util.Rgb(220, 220, 220),
                Margin = new Thickness(0, 0, 0, 6)
            });

            _viewSearch = new TextBox
            {
                Height = 26, FontSize = 12,
                Margin = new Thickness(0, 0, 0, 4),
                Background = Util.Rgb(50, 50, 55), Foreground = Util.Rgb(220, 220, 220),
                BorderThickness = new Thickness(0), Padding = new Thickness(4, 2, 4, 2)
            };
            _viewSearch.TextChanged += FilterViews;
            panel.Children.Add(_viewSearch);

            _viewListPanel = new StackPanel();
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _viewListPanel
            };
            var border = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = Util.Rgb(80, 80, 90),
                Child = scroll,
                MaxHeight = 560
            };
            panel.Children.Add(border);

            foreach (var v in _validViews)
            {
                // A view missing from the count map shows as "(0)" and is drawn in the dimmer
                // grey.
                int lc = _viewLineCounts.TryGetValue(v.Name, out var c) ? c : 0;
                var cb = new CheckBox
                {
                    Content = $"{v.Name} ({lc})",
                    FontSize = 11,
                    Margin = new Thickness(4, 3, 4, 3),
                    IsChecked = false,
                    Foreground = lc == 0 ? Util.Rgb(160, 160, 168) : Util.Rgb(220, 220, 220),
                };
                _viewListPanel.Children.Add(cb);
                // Keyed by the view's unique id, so views sharing a name each get their own
                // checkbox; the filter and select helpers rely on every view's unique id being a key.
                _viewChecks[v.UniqueId] = cb;
            }

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            // Each tuple pairs a button label with its click action; "With Lines" gets a wider
            // button because its label is longer.
            foreach (var (label, handler) in new[]
            {
                ("All",        new RoutedEventHandler((s, e) => SelectAllViews())),
                ("None",       new RoutedEventHandler((s, e) => SelectNoViews())),
                ("With Lines", new RoutedEventHandler((s, e) => SelectViewsWithLines())),
            })
            {
                var btn = new Button
                {
                    Content = label,
                    Width = label == "With Lines" ? 75 : 50,
                    Height = 22, FontSize = 11,
                    Margin = new Thickness(0, 0, 6, 0),
                    Background = Util.Rgb(60, 60, 70), Foreground = Util.Rgb(220, 220, 220),
                    BorderThickness = new Thickness(0)
                };
                btn.Click += handler;
                btnRow.Children.Add(btn);
            }
            panel.Children.Add(btnRow);

            return panel;
        }

        // ---- Style Panel ----
        private StackPanel BuildStylePanel()
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Line Style Configuration",
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Util.Rgb(220, 220, 220),
                Margin = new Thickness(0, 0, 0, 6)
            });

            // The header grid and every style row share this width array, so each header stays
            // aligned with its column; the seven widths sum to 898 px.
            int[] widths = { 44, 185, 225, 100, 120, 150, 72 };
            string[] headers = { "✓", "Line Style", "Conduit Type", "Diameter", "Elevation (mm)", "Workset", "Color" };

            var hdrGrid = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            foreach (var w in widths) hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
            for (int i = 0; i < headers.Length; i++)
            {
                var tb = new TextBlock
                {
                    Text = headers[i], FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = Util.Rgb(150, 150, 160), Margin = new Thickness(4, 2, 4, 2)
                };
                Grid.SetColumn(tb, i);
                hdrGrid.Children.Add(tb);
            }
            panel.Children.Add(hdrGrid);
            panel.Children.Add(new Separator { Margin = new Thickness(0, 0, 0, 4) });

            var scrollContent = new StackPanel();
            var styleScroll = new ScrollViewer
            {
                MaxHeight = 480,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = scrollContent
            };

            // Names are taken once and reused for every row's conduit type combo.
            var conduitNames = _conduitTypes.Select(ct => ct.Name).ToList();

            for (int idx = 0; idx < _styleNames.Count; idx++)
            {
                string styleName = _styleNames[idx];
                var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
                // Alternating backgrounds stripe the rows by even and odd index.
                if (idx % 2 == 0) row.Background = Util.Rgb(40, 40, 48);
                else row.Background = Util.Rgb(34, 34, 42);

                for (int i = 0; i < widths.Length; i++)
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[i]) });

                // Leaves saved null when the style has no remembered entry, which is why each
                // control below falls back to a default through ?. and ??.
                SessionMemory.LastConfig.TryGetValue(styleName, out var saved);

                // Enable checkbox
                var enableCb = new CheckBox
                {
                    IsChecked = saved?.Enabled ?? false,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetColumn(enableCb, 0);
                row.Children.Add(enableCb);

                // Style name
                var nameTb = new TextBlock
                {
                    Text = styleName, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                    Foreground = Util.Rgb(220, 220, 220), VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 3, 8, 3)
                };
                Grid.SetColumn(nameTb, 1);
                row.Children.Add(nameTb);

                // Conduit type combo
                var ctCb = MakeCombo(conduitNames, 11, saved?.ConduitTypeName);
                Grid.SetColumn(ctCb, 2);
                row.Children.Add(ctCb);

                // Picks the conduit type for the initial diameter list from the combo's current
                // item, which MakeCombo has set to the saved name or the first entry; a name match
                // that fails uses the first type.
                var ct = _conduitTypes.FirstOrDefault(c => c.Name == ComboText(ctCb.SelectedItem))
                         ?? _conduitTypes[0];
                // Only the size labels (Item1) go into the combo; OnConvert looks up the numeric
                // value again from the label.
                var dList = ConduitSizes.GetForType(_doc, ct).Select(s => s.Item1).ToList();

                // Diameter combo
                var dCb = MakeCombo(dList, 11, saved?.DiameterStr);
                if (dCb.SelectedIndex < 0 && dCb.Items.Count > 1) dCb.SelectedIndex = 1;
                Grid.SetColumn(dCb, 3);
                row.Children.Add(dCb);

                // Update diameter when conduit type changes
                ctCb.SelectionChanged += (s, e) =>
                {
                    string selName = ComboText((s as ComboBox)?.SelectedItem);
                    var ctNew = _conduitTypes.FirstOrDefault(c => c.Name == selName);
                    // A name with no matching type leaves the diameter list unchanged.
                    if (ctNew == null) return;
                    var newSizes = ConduitSizes.GetForType(_doc, ctNew);
                    // Read before Clear, since clearing the items also drops the selection.
                    string prev = ComboText(dCb.SelectedItem);
                    dCb.Items.Clear();
                    foreach (var item in newSizes) dCb.Items.Add(item.Item1);
                    // restore selection
                    if (prev != null)
                        for (int i = 0; i < dCb.Items.Count; i++)
                            if (dCb.Items[i] as string == prev) { dCb.SelectedIndex = i; break; }
                    // If the previous diameter is not among the new sizes and there are at least
                    // two, the second size is chosen; with a single size nothing is selected.
                    if (dCb.SelectedIndex < 0 && dCb.Items.Count > 1) dCb.SelectedIndex = 1;
                };

                // Elevation
                var elevTb = new TextBox
                {
                    Text = saved != null ? $"{(int)saved.ElevationMm}" : "3000",
                    FontSize = 11, Height = 24,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 2, 4, 2),
                    Background = Util.Rgb(50, 50, 50), Foreground = Util.Rgb(220, 220, 220),
                    BorderThickness = new Thickness(0), Padding = new Thickness(4, 0, 4, 0)
                };
                Grid.SetColumn(elevTb, 4);
                row.Children.Add(elevTb);

                // Workset
                var wsCb = MakeCombo(_wsNames, 11, saved?.WorksetName);
                Grid.SetColumn(wsCb, 5);
                row.Children.Add(wsCb);

                // Color
                var colorCb = new CheckBox
                {
                    Content = "Color", FontSize = 10,
                    IsChecked = saved?.ApplyColor ?? false,
                    Foreground = Util.Rgb(220, 220, 220),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetColumn(colorCb, 6);
                row.Children.Add(colorCb);

                scrollContent.Children.Add(row);

                // Keeps references to the row's input controls so OnConvert can read them; the
                // name TextBlock is not stored because it never changes.
                _styleRows[styleName] = new StyleRow
                {
                    Enable = enableCb, CtCombo = ctCb, DCombo = dCb,
                    ElevTb = elevTb, WsCombo = wsCb, ColorCb = colorCb
                };
            }

            panel.Children.Add(styleScroll);

            // Bottom buttons
            var btnGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            // Star column for the delete checkbox, then Quick, Cancel and Convert buttons at fixed
            // widths with 10 px spacers between them.
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });

            _delCb = new CheckBox
            {
                Content = "Delete original Detail Lines after conversion",
                IsChecked = false, FontSize = 11,
                Foreground = Util.Rgb(220, 220, 220),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_delCb, 0);
            btnGrid.Children.Add(_delCb);

            var btnQuick = MakeBtn("⚡ Quick Convert", Util.Rgb(220, 80, 0), Util.Rgb(255, 240, 200));
            // Quick Convert is clickable only when at least one remembered style is enabled,
            // matching the check OnQuick repeats before it builds a result.
            btnQuick.IsEnabled = SessionMemory.LastConfig.Any(kv => kv.Value.Enabled);
            if (!btnQuick.IsEnabled) btnQuick.ToolTip = "Run once first to save a config";
            btnQuick.Template = Util.MakeDarkButtonTemplate(Util.Rgb(220, 80, 0), Util.Rgb(255, 240, 200),
                                                             Util.Rgb(100, 40, 0), Util.Rgb(160, 110, 70));
            btnQuick.Click += OnQuick;
            Grid.SetColumn(btnQuick, 1);
            btnGrid.Children.Add(btnQuick);

            var btnCancel = MakeBtn("Cancel", Util.Rgb(60, 60, 70), Util.Rgb(220, 220, 220));
            // Closing through Cancel leaves Result null and raises no event.
            btnCancel.Click += (s, e) => Close();
            Grid.SetColumn(btnCancel, 3);
            btnGrid.Children.Add(btnCancel);

            var btnConvert = MakeBtn("Convert", Util.Rgb(50, 180, 70), Util.Rgb(0, 0, 0));
            btnConvert.Click += OnConvert;
            Grid.SetColumn(btnConvert, 5);
            btnGrid.Children.Add(btnConvert);
            panel.Children.Add(btnGrid);

            return panel;
        }

        /// <summary>
        /// Case-insensitive substring match on view name; an empty or whitespace-only box matches
        /// every view, since Contains("") is true.
        /// </summary>
        private void FilterViews(object s, TextChangedEventArgs e)
        {
            string f = _viewSearch.Text.ToLower().Trim();
            foreach (var v in _validViews)
                _viewChecks[v.UniqueId].Visibility =
                    v.Name.ToLower().Contains(f) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Checks only views matching the current filter text and leaves other checkboxes
        /// unchanged, so earlier selections of hidden views stay checked.
        /// </summary>
        private void SelectAllViews()
        {
            string f = _viewSearch.Text.ToLower().Trim();
            foreach (var v in _validViews)
                if (v.Name.ToLower().Contains(f))
                    _viewChecks[v.UniqueId].IsChecked = true;
        }

        /// <summary>
        /// Clears every checkbox, including those hidden by the filter.
        /// </summary>
        private void SelectNoViews()
        {
            foreach (var cb in _viewChecks.Values)
                cb.IsChecked = false;
        }

        /// <summary>
        /// Sets every view, hidden or not, to checked exactly when its name has a positive line
        /// count, which also unchecks views without lines.
        /// </summary>
        private void SelectViewsWithLines()
        {
            foreach (var v in _validViews)
                _viewChecks[v.UniqueId].IsChecked =
                    _viewLineCounts.TryGetValue(v.Name, out int c) && c > 0;
        }

        /// <summary>
        /// Ignores the view checkboxes and the style rows: it takes every view with a positive line
        /// count and only the enabled entries of the remembered config.
        /// </summary>
        private void OnQuick(object s, RoutedEventArgs e)
        {
            var selected = _validViews
                .Where(v => _viewLineCounts.TryGetValue(v.Name, out int c) && c > 0)
                .ToList();
            if (!selected.Any()) { DrabebexMsg.Box("No views with detail lines found."); return; }

            var config = new Dictionary<string, StyleConfig>();
            foreach (var kv in SessionMemory.LastConfig)
                if (kv.Value.Enabled) config[kv.Key] = kv.Value;
            if (!config.Any()) { DrabebexMsg.Box("No enabled styles in last config."); return; }

            // Quick Convert hands its result to the external event handler, as Convert does. It
            // never deletes original lines.
            Result = new ConvertDialogResult { Views = selected, StyleConfig = config, DeleteAfter = false };
            _convertHandler.SetPending(Result);
            _convertEvent.Raise();
            Close();
        }

        private void OnConvert(object s, RoutedEventArgs e)
        {
            // Only checkboxes explicitly true count; IsChecked is a nullable bool, so null is
            // treated as unchecked.
            var selected = _validViews.Where(v => _viewChecks[v.UniqueId].IsChecked == true).ToList();
            if (!selected.Any()) { DrabebexMsg.Box("Select at least one View!"); return; }

            var newConfig = new Dictionary<string, StyleConfig>();
            // Disabled rows are skipped, and the first enabled row with an unparseable elevation
            // stops the whole conversion with no result stored.
            foreach (var kv in _styleRows)
            {
                if (kv.Value.Enable.IsChecked != true) continue;
                // double.TryParse uses the current culture, so the accepted decimal separator
                // follows the system settings.
                if (!double.TryParse(kv.Value.ElevTb.Text, out double elevMm))
                { DrabebexMsg.Box("Invalid elevation for: " + kv.Key); return; }

                string ctName = ComboText(kv.Value.CtCombo.SelectedItem) ?? "";
                // An empty or unknown type name falls back to the first conduit type, the same
                // rule used when the rows were built.
                var ctObj = _conduitTypes.FirstOrDefault(c => c.Name == ctName) ?? _conduitTypes[0];
                string dStr = ComboText(kv.Value.DCombo.SelectedItem) ?? "";
                var sizes = ConduitSizes.GetForType(_doc, ctObj);
                // Maps the chosen size label back to its numeric value (Item2) by re-querying
                // sizes for the resolved type.
                double diaFt = sizes.FirstOrDefault(x => x.Item1 == dStr).Item2;
                // A zero or negative size falls back to 1/12 ft, which is one inch.
                if (diaFt <= 0) diaFt = 1.0 / 12.0;

                string wsName = ComboText(kv.Value.WsCombo.SelectedItem) ?? "";
                WorksetId wsId = null;
                // Stays null when the document is not workshared, when "< Default >" is chosen, or
                // when no user workset has that name.
                if (doc_IsWorkshared(_doc) && wsName != "< Default >")
                    foreach (var ws in new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset))
                        if (ws.Name == wsName) { wsId = ws.Id; break; }

                newConfig[kv.Key] = new StyleConfig
                {
                    ConduitType = ctObj,
                    DiameterFt = diaFt,
                    ElevationFt = elevMm * 0.0032808398950131233,
                    ElevationMm = elevMm,
                    DiameterStr = dStr, ConduitTypeName = ctName,
                    WorksetId = wsId, WorksetName = wsName,
                    StyleName = kv.Key,
                    ApplyColor = kv.Value.ColorCb.IsChecked == true,
                    Enabled = true
                };
            }

            // Reached when no row is enabled, since invalid rows return earlier.
            if (!newConfig.Any()) { DrabebexMsg.Box("Enable at least one Line Style!"); return; }

            Result = new ConvertDialogResult
            {
                Views = selected, StyleConfig = newConfig,
                DeleteAfter = _delCb.IsChecked == true
            };
            // SetPending must run before Raise so the handler finds this result when the external
            // event fires.
            _convertHandler.SetPending(Result);
            _convertEvent.Raise();
            Close();
        }

        /// <summary>
        /// Any exception while reading IsWorkshared is treated as not workshared.
        /// </summary>
        private static bool doc_IsWorkshared(Document doc)
        { try { return doc.IsWorkshared; } catch { return false; } }

        /// <summary>
        /// Handles both ComboBoxItem wrappers and plain strings; the combos here are filled with
        /// strings, and anything else yields null.
        /// </summary>
        private static string ComboText(object item)
        {
            var cbi = item as ComboBoxItem;
            if (cbi != null) return cbi.Content as string;
            return item as string;
        }

        /// <summary>
        /// Selects the entry equal to the given text, else the first entry; an empty list leaves
        /// nothing selected.
        /// </summary>
        private static ComboBox MakeCombo(List<string> items, int fontSize, string selected = null)
        {
            var cb = new ComboBox
            {
                FontSize = fontSize, Height = 24,
                Margin = new Thickness(2, 2, 6, 2),
                Background = Util.Rgb(50, 50, 50), Foreground = Util.Rgb(220, 220, 220),
                BorderThickness = new Thickness(0),
                ItemContainerStyle = Util.DarkComboItemStyle(Util.Rgb(45, 45, 45), Util.Rgb(220, 220, 220))
            };
            foreach (var item in items) cb.Items.Add(item);
            if (selected != null)
                for (int i = 0; i < cb.Items.Count; i++)
                    if (cb.Items[i] as string == selected) { cb.SelectedIndex = i; break; }
            if (cb.SelectedIndex < 0 && cb.Items.Count > 0) cb.SelectedIndex = 0;
            return cb;
        }

        private static Button MakeBtn(string text, SolidColorBrush bg, SolidColorBrush fg)
        {
            return new Button
            {
                Content = text, Height = 28, FontSize = 12,
                Background = bg, Foreground = fg,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 0, 8, 0)
            };
        }
    }
}
