/*
 * Builds the Visualize tab of the SmartFilter window and supplies the colour logic behind its
 * legend. BuildVisualizeTab puts together the scope radios, toolbars, category panel, parameter
 * picker and results grid. The preview, gradient and parameter controls refresh the table through
 * Run(_ => RefreshVisTable()), and the bottom buttons send work to the reset, legend,
 * apply-to-views and apply-colors actions. Each row's colour comes from GetColorForIndex, which
 * picks either a fixed palette with a seeded random fallback or a gradient ramp, built in or taken
 * from _customRamps. LoadRamps and WriteRamps read and write a list of SfColorRamp as JSON at
 * RampsPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Runtime.Serialization.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Electrical = Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    internal partial class SmartFilterWindow : Window
    {
        private TabItem BuildVisualizeTab()
        {
            // The value 3 used throughout this method is this tab's slot in the shared per-tab
            // arrays and helpers (_rbWhole, _rbView, _rbSel, _recordedElems, BuildToolbar,
            // BuildCategoryPanel, BuildBottomBar, BuildResultsGrid), so every call here must pass
            // the same number.
            var tab = DarkTab("Visualize");
            var root = new DockPanel { Background = C_BG, Margin = new Thickness(6) };

            var scopeRow = new StackPanel { Orientation = Orientation.Horizontal };
            // Whole Model is created already checked, before any handler is attached, so building
            // the tab does not trigger a rescan.
            _rbWhole[3]   = Radio("Whole Model", true);
            _rbView[3]    = Radio("Active View", false);
            _rbSel[3]     = Radio("Current Selection", false);
            // The IsLoaded guard ignores Checked events raised before the window is shown.
            // Otherwise the handler drops this tab's entry from _recordedElems and then calls
            // FullRescan. Each radio that becomes checked raises this once.
            RoutedEventHandler rescan = (s, e) => { if (IsLoaded) Run(_ => { _recordedElems.Remove(3); FullRescan(); }); };
            _rbWhole[3].Checked += rescan; _rbView[3].Checked += rescan; _rbSel[3].Checked += rescan;
            scopeRow.Children.Add(_rbWhole[3]);
            scopeRow.Children.Add(_rbView[3]);
            scopeRow.Children.Add(_rbSel[3]);

            var topBar = BuildToolbar(3, scopeRow);
            // DockPanel docks children in the order they are added, so both bars must be added
            // before mainGrid. Being the last child, mainGrid then fills whatever space is left.
            DockPanel.SetDock(topBar, Dock.Top);
            root.Children.Add(topBar);

            var btnResetBottom = new Button { Content = "Reset Overrides ▾", Background = C_BTN, Foreground = C_TEXT, BorderThickness = new Thickness(0), Padding = new Thickness(10, 4, 10, 4), FontSize = 10.5, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 0, 4, 0) };
            // The context menu is built anew on every click and placed under the button. The false
            // and true arguments select the active view or all views, matching the two labels.
            btnResetBottom.Click += (s, e) =>
            {
                var menu = new System.Windows.Controls.ContextMenu();
                AddMenu(menu, "Reset Overrides in Active View", () => Run(_ => ResetOverridesAction(false)));
                AddMenu(menu, "Reset Overrides in All Views",   () => Run(_ => ResetOverridesAction(true)));
                menu.PlacementTarget = btnResetBottom;
                menu.IsOpen = true;
            };
            var btnLegend = new Button { Content = "Create Legend", Background = C_BTN, Foreground = C_TEXT, BorderThickness = new Thickness(0), Padding = new Thickness(10, 4, 10, 4), FontSize = 10.5, Cursor = System.Windows.Input.Cursors.Hand };
            btnLegend.Click += (s, e) => OpenCreateLegendDialog();
            btnLegend.Margin = new Thickness(0, 0, 4, 0);
            var btnAV     = new Button { Content = "Apply to Views", Background = C_GREEN, Foreground = Brushes.Black, BorderThickness = new Thickness(0), Padding = new Thickness(10, 4, 10, 4), FontSize = 10.5, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 0, 4, 0) };
            btnAV.Click   += (s, e) => Run(_ => OpenApplyToViewsDialog());
            var btnApply  = new Button { Content = "Apply Colors",    Background = C_GREEN, Foreground = Brushes.Black, BorderThickness = new Thickness(0), Padding = new Thickness(10, 4, 10, 4), FontSize = 10.5, FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand };
            // Apply Colors is the only button here that calls ApplyColorsCore, always with false.
            btnApply.Click += (s, e) => Run(_ => ApplyColorsCore(false));

            var rightPanel = new StackPanel { Orientation = Orientation.Horizontal };
            rightPanel.Children.Add(btnResetBottom);
            rightPanel.Children.Add(btnLegend);
            rightPanel.Children.Add(btnAV);
            rightPanel.Children.Add(btnApply);

            var bottomBar = BuildBottomBar(3, rightPanel);
            DockPanel.SetDock(bottomBar, Dock.Bottom);
            root.Children.Add(bottomBar);

            var mainGrid = new System.Windows.Controls.Grid();
            // The left column is fixed at 300 pixels and the results take the rest. The left side
            // is split into two equal star rows: categories on top and the parameter picker below.
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var left = new System.Windows.Controls.Grid();
            left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var catPanel = BuildCategoryPanel(3);
            System.Windows.Controls.Grid.SetRow(catPanel, 0);
            left.Children.Add(catPanel);
            var colorPanel = BuildColorPanel();
            System.Windows.Controls.Grid.SetRow(colorPanel, 1);
            left.Children.Add(colorPanel);
            System.Windows.Controls.Grid.SetColumn(left, 0);
            mainGrid.Children.Add(left);

            var resultsGrid = BuildResultsGrid(3, false);
            var rightContent = new DockPanel();
            var visTopBar = BuildVisTopBar();
            DockPanel.SetDock(visTopBar, Dock.Top);
            rightContent.Children.Add(visTopBar);
            // The results grid is added after the docked vis top bar, so it fills the rest of
            // rightContent.
            rightContent.Children.Add(resultsGrid);
            System.Windows.Controls.Grid.SetColumn(rightContent, 1);
            mainGrid.Children.Add(rightContent);

            root.Children.Add(mainGrid);
            tab.Content = root;
            return tab;
        }
        private UIElement BuildVisTopBar()
        {
            // Creates _chkPreviewColors, _chkGradient and _cmbGradient and stores them in fields.
            // GetColorForIndex reads the gradient pair, so colours fall back to the palette until
            // this method has run.
            var bar = new Border
            {
                Background      = C_PANEL,
                Padding         = new Thickness(8, 5, 8, 5),
                Margin          = new Thickness(6, 0, 0, 6),
                BorderBrush     = C_BORDER,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(3),
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal };

            _chkPreviewColors = new CheckBox
            {
                Content           = "Preview Colors",
                IsChecked         = true,
                Foreground        = C_TEXT,
                FontSize          = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 12, 0),
            };
            // Click fires only on user toggles, unlike Checked, so setting IsChecked in code does
            // not refresh. The initial true value causes no refresh either.
            _chkPreviewColors.Click += (s, e) => Run(_ => RefreshVisTable());
            row.Children.Add(_chkPreviewColors);

            _chkGradient = new CheckBox
            {
                Content           = "Gradient Colors",
                Foreground        = C_TEXT,
                FontSize          = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 8, 0),
            };
            _cmbGradient = DarkCombo();
            _cmbGradient.Width = 140;
            foreach (var r in _builtInRampNames) _cmbGradient.Items.Add(r);
            // The ramp combo starts disabled and is enabled only while Gradient Colors is checked.
            // The two handlers below keep that pairing in sync.
            _cmbGradient.SelectedItem = DefaultRampName;
            _cmbGradient.IsEnabled    = false;
            _chkGradient.Checked += (s, e) =>
            {
                _cmbGradient.IsEnabled = true;
                if (IsLoaded) Run(_ => RefreshVisTable());
            };
            _chkGradient.Unchecked += (s, e) =>
            {
                _cmbGradient.IsEnabled = false;
                if (IsLoaded) Run(_ => RefreshVisTable());
            };
            _cmbGradient.SelectionChanged += (s, e) =>
            {
                // Changing the ramp while gradients are off is ignored, because GetColorForIndex
                // does not read the combo in that state.
                if (IsLoaded && _chkGradient.IsChecked == true)
                    Run(_ => RefreshVisTable());
            };
            row.Children.Add(_chkGradient);
            row.Children.Add(_cmbGradient);

            var btnRand = new Button { Content = "Randomize", Background = C_ORANGE, Foreground = Brushes.White, BorderThickness = new Thickness(0), Padding = new Thickness(12, 4, 12, 4), FontSize = 10.5, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(12, 0, 6, 0) };
            btnRand.Click += (s, e) => Run(_ => RandomizeVisColors());
            row.Children.Add(btnRand);

            var btnRampPrefs = new Button { Content = "Preferences", Background = C_BTN, Foreground = C_TEXT, BorderThickness = new Thickness(0), Padding = new Thickness(12, 4, 12, 4), FontSize = 10.5, Cursor = System.Windows.Input.Cursors.Hand };
            btnRampPrefs.Click += (s, e) => OpenRampPreferences();
            row.Children.Add(btnRampPrefs);

            bar.Child = row;
            return bar;
        }

        //  Color / Gradient panel (bottom-left) 

        private UIElement BuildColorPanel()
        {
            var dp = new DockPanel { Background = C_PANEL, Margin = new Thickness(0, 6, 0, 0) };
            var hdr = new TextBlock { Text = "Select Parameter", Foreground = C_ORANGE, FontWeight = FontWeights.Bold, FontSize = 11, Margin = new Thickness(6, 6, 6, 4) };
            DockPanel.SetDock(hdr, Dock.Top);
            dp.Children.Add(hdr);

            _cmbVisSource = DarkCombo();
            // Index 0, "<All Parameters>", is selected before the handler is attached. Later
            // changes refresh the table only once the window is loaded.
            foreach (var s in new[] { "<All Parameters>", "Instance", "Type" }) _cmbVisSource.Items.Add(s);
            _cmbVisSource.SelectedIndex  = 0;
            _cmbVisSource.Margin         = new Thickness(6, 0, 6, 4);
            _cmbVisSource.SelectionChanged += (s, e) => { if (IsLoaded) Run(_ => RefreshVisTable()); };
            DockPanel.SetDock(_cmbVisSource, Dock.Top);
            dp.Children.Add(_cmbVisSource);

            // _cmbVisParam is not placed in this panel. It is kept as a field whose Text the list
            // box below sets to the chosen parameter name.
            _cmbVisParam = NewParamCombo();

            _txVisParamSearch = new System.Windows.Controls.TextBox { Margin = new Thickness(6, 0, 6, 4), Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER, BorderThickness = new Thickness(1), Padding = new Thickness(6, 3, 6, 3), FontSize = 11 };
            SetPlaceholder(_txVisParamSearch, "Search..");
            // Refreshing the default view makes WPF run the Filter predicate below again against
            // every entry of _visParamList.
            _txVisParamSearch.TextChanged += (s, e) => CollectionViewSource.GetDefaultView(_visParamList).Refresh();
            DockPanel.SetDock(_txVisParamSearch, Dock.Top);
            dp.Children.Add(_txVisParamSearch);

            // An empty search shows every item. Otherwise an item is kept when Has accepts it, and
            // non-string items are tested as the empty string.
            CollectionViewSource.GetDefaultView(_visParamList).Filter = o =>
            {
                var filter = GetRealText(_txVisParamSearch);
                if (filter.Length == 0) return true;
                return Has(o as string ?? "", filter);
            };

            _lbVisParams = new ListBox
            {
                ItemsSource     = _visParamList,
                Background      = C_INPUT,
                Foreground      = C_TEXT,
                BorderThickness = new Thickness(0),
                FontSize        = 11,
                Margin          = new Thickness(2),
            };
            _lbVisParams.SelectionChanged += (s, e) =>
            {
                // While _visParamSync is true the handler does nothing, so selection changes made
                // during that time neither change the combo text nor refresh.
                if (_visParamSync) return;
                var chosen = _lbVisParams.SelectedItem as string;
                if (chosen == null) return;
                _cmbVisParam.Text = chosen;
                // _visKeyOrder is cleared before the refresh so the order kept for the previous
                // parameter is not applied to the new one.
                _visKeyOrder = null;
                Run(_ => RefreshVisTable());
            };
            dp.Children.Add(_lbVisParams);

            var border = new Border { Child = dp };
            border.BorderBrush     = C_BORDER;
            border.BorderThickness = new Thickness(1);
            border.CornerRadius    = new CornerRadius(3);
            return border;
        }

        //  Legend row template 

        private DataTemplate VisRowTemplate()
        {
            // Each legend row is a horizontal stack: a 12x12 swatch bound to Brush, then Value,
            // then Count in dim text. For example, Value "Level 1" with Count 5 shows as "Level 1
            // (5)" after the swatch.
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(WidthProperty,  12.0);
            root.SetValue(HeightProperty, 12.0);
            root.SetValue(MarginProperty, new Thickness(4, 2, 6, 2));
            root.SetBinding(BackgroundProperty, new System.Windows.Data.Binding("Brush"));

            var txtValue = new FrameworkElementFactory(typeof(TextBlock));
            txtValue.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Value"));
            txtValue.SetValue(TextBlock.ForegroundProperty, C_TEXT);
            txtValue.SetValue(TextBlock.FontSizeProperty,   10.5);
            txtValue.SetValue(VerticalAlignmentProperty,    VerticalAlignment.Center);

            var txtCount = new FrameworkElementFactory(typeof(TextBlock));
            txtCount.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Count") { StringFormat = "  ({0})" });
            txtCount.SetValue(TextBlock.ForegroundProperty, C_DIM);
            txtCount.SetValue(TextBlock.FontSizeProperty,   10.5);
            txtCount.SetValue(VerticalAlignmentProperty,    VerticalAlignment.Center);

            var sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            sp.AppendChild(root);
            sp.AppendChild(txtValue);
            sp.AppendChild(txtCount);

            var tpl = new DataTemplate();
            tpl.VisualTree = sp;
            return tpl;
        }

        private Autodesk.Revit.DB.Color GetVisColor(int i)
        {
            // Indices inside _visPalette use the fixed palette. Past its end, a Random seeded with
            // i * 97 + 13 gives the same colour for the same index on every call. For i = 20 the
            // seed is 1953. Each channel is in 40..219, since the upper bound of Next is
            // exclusive, which avoids near-black and near-white.
            if (i < _visPalette.Length) return _visPalette[i];
            var r = new System.Random(i * 97 + 13);
            return new Autodesk.Revit.DB.Color(
                (byte)r.Next(40, 220),
                (byte)r.Next(40, 220),
                (byte)r.Next(40, 220));
        }

        //  Gradient colour helpers 

        private Autodesk.Revit.DB.Color GetGradientColor(int i, int total, string preset)
        {
            // t places the row between 0 and 1. For example, i = 2 and total = 5 gives 2 / 4 =
            // 0.5, while a single row (total 1 or less) uses the midpoint 0.5. Casting 255 * 0.5
            // to byte truncates 127.5 to 127.
            double t = total <= 1 ? 0.5 : (double)i / (total - 1);
            // Legacy ramp names are mapped first, so old saved names still reach a case below.
            preset = MapLegacyRamp(preset);
            switch (preset)
            {
                case DefaultRampName:
                    // Runs from red (255,0,0) at t = 0 to green (0,255,0) at t = 1. At t = 0.5 it
                    // gives (127,127,0).
                    return new Autodesk.Revit.DB.Color((byte)(255 * (1 - t)), (byte)(255 * t), 0);
                case "Gradient 3":
                    // Runs from blue (0,0,255) to yellow (255,255,0).
                    return new Autodesk.Revit.DB.Color((byte)(255 * t), (byte)(255 * t), (byte)(255 * (1 - t)));
                case "Gradient 1":
                    // Runs from green (0,255,0) to red (255,0,0).
                    return new Autodesk.Revit.DB.Color((byte)(255 * t), (byte)(255 * (1 - t)), 0);
                case "Gradient 4":
                    // Blue stays 255, so this runs from white (255,255,255) to blue (0,0,255).
                    return new Autodesk.Revit.DB.Color((byte)(255 * (1 - t)), (byte)(255 * (1 - t)), 255);
                default:
                    // Any other name is looked up in _customRamps, and the first ramp with that
                    // exact Name wins. A ramp with null stops or fewer than two stops is not
                    // interpolated.
                    var custom = _customRamps.FirstOrDefault(r => r.Name == preset);
                    if (custom != null && custom.Stops != null && custom.Stops.Count >= 2)
                        return InterpolateRamp(custom.Stops, t);
                    break;
            }
            // Reached when the name is unknown or the custom ramp is unusable, so the row gets its
            // palette colour instead.
            return GetVisColor(i);
        }

        private static Autodesk.Revit.DB.Color InterpolateRamp(List<SfColorStop> stops, double t)
        {
            // Sorting a copy by Position means stops may be stored in any order. A t before the
            // first stop or after the last one is clamped to that stop's colour.
            var sorted = stops.OrderBy(s => s.Position).ToList();
            if (t <= sorted[0].Position) return new Autodesk.Revit.DB.Color(sorted[0].R, sorted[0].G, sorted[0].B);
            var last = sorted[sorted.Count - 1];
            if (t >= last.Position) return new Autodesk.Revit.DB.Color(last.R, last.G, last.B);

            for (int i = 0; i < sorted.Count - 1; i++)
            {
                var a = sorted[i];
                var b = sorted[i + 1];
                // Each channel is interpolated linearly between the pair of stops around t. For
                // example, stops (0,0,0) at 0 and (200,100,0) at 1 with t = 0.25 give (50,25,0).
                // Byte casts truncate fractions.
                if (t >= a.Position && t <= b.Position)
                {
                    double span = b.Position - a.Position;
                    // Two stops at the same position would divide by zero, so local is 0 and the
                    // first stop of the pair is used.
                    double local = span < 1e-9 ? 0 : (t - a.Position) / span;
                    return new Autodesk.Revit.DB.Color(
                        (byte)(a.R + local * (b.R - a.R)),
                        (byte)(a.G + local * (b.G - a.G)),
                        (byte)(a.B + local * (b.B - a.B)));
                }
            }
            // Returns the last stop's colour if the loop finds no pair around t.
            return new Autodesk.Revit.DB.Color(last.R, last.G, last.B);
        }

        private Autodesk.Revit.DB.Color GetColorForIndex(int i, int total)
        {
            // Gradients apply only when the checkbox exists and is checked. If nothing is selected
            // in the ramp combo, DefaultRampName is used.
            if (_chkGradient != null && _chkGradient.IsChecked == true)
            {
                var preset = _cmbGradient?.SelectedItem as string ?? DefaultRampName;
                return GetGradientColor(i, total, preset);
            }
            return GetVisColor(i);
        }

        private static System.Collections.Generic.List<SfColorRamp> LoadRamps()
        {
            // A missing file, any read or parse exception, or a null result all give an empty
            // list. Callers therefore always receive a list, never null.
            if (!File.Exists(RampsPath)) return new System.Collections.Generic.List<SfColorRamp>();
            try
            {
                using (var ms = new MemoryStream(File.ReadAllBytes(RampsPath)))
                {
                    var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(System.Collections.Generic.List<SfColorRamp>));
                    return ser.ReadObject(ms) as System.Collections.Generic.List<SfColorRamp>
                           ?? new System.Collections.Generic.List<SfColorRamp>();
                }
            }
            catch { return new System.Collections.Generic.List<SfColorRamp>(); }
        }

        private static void WriteRamps(System.Collections.Generic.List<SfColorRamp> ramps)
        {
            try
            {
                // The folder is created first so the write below cannot fail for a missing
                // directory. The JSON is built in memory and written in a single WriteAllBytes
                // call. Every exception is swallowed, so a failed save is silent to callers.
                Directory.CreateDirectory(Path.GetDirectoryName(RampsPath)!);
                using (var ms = new MemoryStream())
                {
                    var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(System.Collections.Generic.List<SfColorRamp>));
                    ser.WriteObject(ms, ramps);
                    File.WriteAllBytes(RampsPath, ms.ToArray());
                }
            }
            catch { }
        }
    }
}
