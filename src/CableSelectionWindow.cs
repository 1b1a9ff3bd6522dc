/*
 * Shows a window where the user enters integer quantities for entries of a cable catalog and sets
 * a circuit label and a loop label. On OK it exposes the rows with Qty above zero and the two
 * trimmed labels through read-only properties. The constructor wraps each catalog entry in a row,
 * creates a filtered collection view over those rows and then builds the layout. The filter bar
 * and the grid both read that view, so it must exist before BuildUi runs. The search box and three
 * dropdowns re-run CableFilter through ApplyFilter, which also refreshes the status count. The
 * Pick button hides the window while the user clicks a Revit element, fills both text boxes from
 * lookups on that element, and OK commits grid edits before reading quantities and closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Binding = System.Windows.Data.Binding;

namespace DRABEBEX
{
    /// <summary>
    /// The caller reads SelectedCables, CircuitNumber and Loop after the window closes. Only a
    /// successful OK assigns them, so after Cancel or closing from the title bar all three are
    /// still null.
    /// </summary>
    public class CableSelectionWindow : Window
    {
        // ── State ──────────────────────────────────────────────────────────────
    private ObservableCollection<CableRow> _rows;
        /// <summary>
        /// Assigned in BuildUi only after BuildFilterBar has run, so any code reachable while the
        /// filter bar is built must handle this field being null.
        /// </summary>
        private DataGrid _grid;
        /// <summary>
        /// May hold the placeholder text "No Circuit", which BtnOk_Click turns back into an empty
        /// CircuitNumber.
        /// </summary>
        private TextBox _circuitBox;
        /// <summary>
        /// May hold the placeholder text "No Loop", which BtnOk_Click turns back into an empty
        /// Loop.
        /// </summary>
        private TextBox _loopBox;
        private UIDocument _uidoc;
        
        /// <summary>
        /// Holds the same CableRow instances the grid edits, taken from every row rather than only
        /// the visible ones, so a row hidden by the current filter is still included if its Qty is
        /// above zero.
        /// </summary>
        public List<CableRow> SelectedCables { get; private set; }
        /// <summary>
        /// Empty when the box still shows the placeholder at OK time; otherwise the box text with
        /// surrounding spaces trimmed.
        /// </summary>
        public string CircuitNumber          { get; private set; }
public string Loop { get; private set; }

        // Filter controls
        private ICollectionView _view;
        private TextBox         _searchBox;
        private ComboBox        _cbSize;
        private ComboBox        _cbMaterial;
        private ComboBox        _cbInsulation;
        private TextBlock       _statusText;
        /// <summary>
        /// Always inserted at index 0 of each dropdown. MatchCombo tests the selected index rather
        /// than this text, so a catalog value spelled the same way is still treated as a real
        /// filter value.
        /// </summary>
        private const string    AllItem = "(All)";

        // ── Colors (dark theme) ───────────────────────────────────────────────
        private static readonly Color BgDark    = Color.FromRgb(30,  30,  30);
        private static readonly Color BgPanel   = Color.FromRgb(37,  37,  38);
        private static readonly Color BgAlt     = Color.FromRgb(45,  45,  48);
        private static readonly Color Border    = Color.FromRgb(63,  63,  70);
        private static readonly Color Text      = Color.FromRgb(224, 224, 224);
        private static readonly Color TextHdr   = Color.FromRgb(204, 204, 204);
        private static readonly Color BtnBg     = Color.FromRgb(63,  63,  70);
        private static readonly Color SaveBg    = Color.FromRgb(0,   122, 204);
        private static readonly Color SaveBd    = Color.FromRgb(0,   90,  158);

        // ── Constructor ───────────────────────────────────────────────────────
        public CableSelectionWindow(List<CableDefinition> catalog, string detectedCircuit = null, UIDocument uidoc = null, string detectedLoop = null)
        {
            _uidoc = uidoc;
        Title          = "Add Cables to Conduit";
            Height         = 670;
            Width          = 560;
            ResizeMode     = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background     = new SolidColorBrush(BgDark);
            Foreground     = new SolidColorBrush(Text);
            FontFamily     = new FontFamily("Segoe UI");
            FontSize       = 13;

            // Build rows — one per catalog entry, Qty=0 default.
            _rows = new ObservableCollection<CableRow>(
                catalog.ConvertAll(c => new CableRow { Definition = c, Qty = 0 }));
            // Refresh the "Showing X of Y" status whenever a row's Qty changes.
            foreach (var r in _rows)
                r.PropertyChanged += (s, e) => UpdateStatus();

            // Filtered view over the rows collection. Filter combines: (1) text search on Description,
            // (2) Size dropdown, (3) Material dropdown, (4) Insulation dropdown. (All) on a dropdown disables that filter.
            _view = CollectionViewSource.GetDefaultView(_rows);

BuildUi(detectedCircuit, detectedLoop);
        }

        // ── UI builder ────────────────────────────────────────────────────────
        private void BuildUi(string detectedCircuit, string detectedLoop = null)
        {
            // Five rows: header, grid, circuit, loop and buttons. Only the grid row is star-sized,
            // so it takes whatever height of the fixed 670-pixel window the other rows leave.
            var root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // – header + filter bar
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // – datagrid
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // – circuit
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // – loop
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // – button row

            // ── Header: title + filter bar combined ────────────────────────────
            var headerStack = new StackPanel();
            // Header row contents: the title, with the search box, dropdowns and status line
            // stacked beneath it.
            var title = new TextBlock
            {
                Text       = "Select cables and enter the quantity of each inside the conduit",
                Margin     = new Thickness(0, 0, 0, 10),
                FontSize   = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(TextHdr),
                TextWrapping = TextWrapping.Wrap
            };
            headerStack.Children.Add(title);
            headerStack.Children.Add(BuildFilterBar());
            Grid.SetRow(headerStack, 0);
            root.Children.Add(headerStack);

            // ── DataGrid ───────────────────────────────────────────────────────
            _grid = BuildDataGrid();
            Grid.SetRow(_grid, 1);
            root.Children.Add(_grid);

            // ── Circuit panel ─────────────────────────────────────────────────
            var circuitRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin      = new Thickness(0, 10, 0, 4),
                VerticalAlignment = VerticalAlignment.Center
            };

            var cLabel = new TextBlock
            {
                Text              = "Circuit No.:",
                Foreground        = new SolidColorBrush(TextHdr),
                VerticalAlignment = VerticalAlignment.Center,
                Width             = 90,
                FontWeight        = FontWeights.SemiBold
            };

            // The placeholder is ordinary editable text rather than a watermark. The grey
            // foreground is the only visual cue, and OK treats an exact trimmed "No Circuit" as no
            // circuit.
            string circuitDisplay = string.IsNullOrEmpty(detectedCircuit) ? "No Circuit" : detectedCircuit;
            _circuitBox = new TextBox
            {
                Width              = 200,
                Height             = 28,
                Background         = new SolidColorBrush(BgPanel),
                Foreground         = string.IsNullOrEmpty(detectedCircuit)
                                            ? new SolidColorBrush(Color.FromRgb(128, 128, 128))
                                            : new SolidColorBrush(Text),
                BorderBrush        = new SolidColorBrush(Border),
                BorderThickness    = new Thickness(1),
                Padding            = new Thickness(4, 2, 4, 2),
                VerticalContentAlignment = VerticalAlignment.Center,
                Text               = circuitDisplay
            };

            // Reflects detection at construction only; BtnPick_Click never updates this hint, so
            // it can still read auto-detected after a pick.
            var hint = new TextBlock
            {
                Text              = string.IsNullOrEmpty(detectedCircuit) ? string.Empty : "  ✓ auto-detected",
                Foreground        = new SolidColorBrush(Color.FromRgb(128, 128, 128)),
                VerticalAlignment = VerticalAlignment.Center,
                FontStyle         = FontStyles.Italic
            };

            circuitRow.Children.Add(cLabel);
            circuitRow.Children.Add(_circuitBox);
            circuitRow.Children.Add(hint);

            // ── Pick circuit button ────────────────────────────────────────────
            if (_uidoc != null)
            {
                var pickBtn = MakeButton("Pick", BtnBg, Border);
                pickBtn.Margin = new Thickness(10, 0, 0, 0);
                pickBtn.Padding = new Thickness(12, 4, 12, 4);
                pickBtn.Click += BtnPick_Click;
                circuitRow.Children.Add(pickBtn);
            }

            Grid.SetRow(circuitRow, 2);
            root.Children.Add(circuitRow);

            // ── Loop panel ─────────────────────────────────────────────────────
            var loopRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin      = new Thickness(0, 0, 0, 10),
                VerticalAlignment = VerticalAlignment.Center
            };

            var lLabel = new TextBlock
            {
                Text              = "Loop:",
                Foreground        = new SolidColorBrush(TextHdr),
                VerticalAlignment = VerticalAlignment.Center,
                Width             = 90,
                FontWeight        = FontWeights.SemiBold
            };

            // Same placeholder rule as the circuit box: an exact trimmed "No Loop" becomes an
            // empty Loop on OK.
            string loopDisplay = string.IsNullOrEmpty(detectedLoop) ? "No Loop" : detectedLoop;
            _loopBox = new TextBox
            {
                Width              = 200,
                Height             = 28,
                Background         = new SolidColorBrush(BgPanel),
                Foreground         = string.IsNullOrEmpty(detectedLoop)
                                            ? new SolidColorBrush(Color.FromRgb(128, 128, 128))
                                            : new SolidColorBrush(Text),
                BorderBrush        = new SolidColorBrush(Border),
                BorderThickness    = new Thickness(1),
                Padding            = new Thickness(4, 2, 4, 2),
                VerticalContentAlignment = VerticalAlignment.Center,
                Text               = loopDisplay
            };

            // Like the circuit hint, this is set once here and not changed by a later pick.
            var lHint = new TextBlock
            {
                Text              = string.IsNullOrEmpty(detectedLoop) ? string.Empty : "  ✓ auto-detected",
                Foreground        = new SolidColorBrush(Color.FromRgb(128, 128, 128)),
                VerticalAlignment = VerticalAlignment.Center,
                FontStyle         = FontStyles.Italic
            };

            loopRow.Children.Add(lLabel);
            loopRow.Children.Add(_loopBox);
            loopRow.Children.Add(lHint);

            Grid.SetRow(loopRow, 3);
            root.Children.Add(loopRow);

            // ── Button row ────────────────────────────────────────────────────
            var btnPanel = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var cancelBtn = MakeButton("Cancel", BtnBg, Border);
            cancelBtn.Margin = new Thickness(0, 0, 8, 0);
            // Closes without assigning any result property, which is how the caller can tell
            // Cancel apart from OK.
            cancelBtn.Click += (s, e) => { Close(); };

            // OK uses the accent colours; its handler validates quantities and may keep the window
            // open.
            var okBtn = MakeButton("OK", SaveBg, SaveBd);
            okBtn.Click += BtnOk_Click;

            btnPanel.Children.Add(cancelBtn);
            btnPanel.Children.Add(okBtn);

            Grid.SetRow(btnPanel, 4);
            root.Children.Add(btnPanel);

            Content = Util.WrapWithLogo(root, true);

        }
        
       // ── Filter bar (Description search + Size/Material/Insulation dropdowns) ──
        private UIElement BuildFilterBar()
        {
            // Besides returning the panel, this assigns _searchBox, the three dropdowns and
            // _statusText, installs the view filter and hooks Loaded. BuildUi calls it before
            // _grid exists.
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };

            // Row 1: text search with a small Clear button.
            var searchGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var searchLabel = new TextBlock
            {
                Text                 = "Search:",
                Foreground           = new SolidColorBrush(TextHdr),
                VerticalAlignment    = VerticalAlignment.Center,
                FontWeight           = FontWeights.SemiBold,
                Width                = 62
            };
            Grid.SetColumn(searchLabel, 0);

            _searchBox = new TextBox
            {
                Height                   = 28,
                Background               = new SolidColorBrush(BgPanel),
                Foreground               = new SolidColorBrush(Text),
                CaretBrush               = new SolidColorBrush(Text),
                BorderBrush              = new SolidColorBrush(Border),
                BorderThickness          = new Thickness(1),
                Padding                  = new Thickness(4, 2, 4, 2),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip                  = "Type part of the name, size, material or insulation. Several words = all must match."
            };
            // Refilters on every keystroke, so each character typed re-runs CableFilter over all
            // rows.
            _searchBox.TextChanged += (s, e) => ApplyFilter();
            Grid.SetColumn(_searchBox, 1);

            var clearBtn = MakeButton("Clear", BtnBg, Border);
            clearBtn.Margin  = new Thickness(8, 0, 0, 0);
            clearBtn.Padding = new Thickness(12, 4, 12, 4);
            clearBtn.Click += (s, e) => ClearFilters();
            Grid.SetColumn(clearBtn, 2);

            searchGrid.Children.Add(searchLabel);
            searchGrid.Children.Add(_searchBox);
            searchGrid.Children.Add(clearBtn);
            stack.Children.Add(searchGrid);

            // Row 2: three dropdowns: Size / Material / Insulation — populated from the catalog.
            var catalogValues = _rows.Select(r => r.Definition).Where(d => d != null).ToList();
            _cbSize      = MakeFilterCombo(DistinctSorted(catalogValues.Select(d => d.Size)));
            _cbMaterial  = MakeFilterCombo(DistinctSorted(catalogValues.Select(d => d.Material)));
            _cbInsulation= MakeFilterCombo(DistinctSorted(catalogValues.Select(d => d.Insulation)));

            var comboGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            // Six columns, one auto-width label and one star-width combo per filter, so the three
            // combos share the leftover width equally.
            for (int i = 0; i < 3; i++)
            {
                comboGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                comboGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            string[] labels = { "Size:", "Material:", "Insulation:" };
            ComboBox[] boxes = { _cbSize, _cbMaterial, _cbInsulation };
            for (int i = 0; i < 3; i++)
            {
                var lbl = new TextBlock
                {
                    Text              = labels[i],
                    Foreground        = new SolidColorBrush(TextHdr),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight        = FontWeights.SemiBold
                };
                // Label and combo pair up by index; for example Material (i = 1) puts its label in
                // column 2 and its combo in column 3.
                Grid.SetColumn(lbl,  i * 2);
                Grid.SetColumn(boxes[i], i * 2 + 1);
                comboGrid.Children.Add(lbl);
                comboGrid.Children.Add(boxes[i]);
            }
            stack.Children.Add(comboGrid);

            // Status line that shows filtered count vs. total.
            _statusText = new TextBlock
            {
                Foreground   = new SolidColorBrush(Color.FromRgb(128, 128, 128)),
                FontStyle    = FontStyles.Italic,
                FontSize     = 12
            };
            stack.Children.Add(_statusText);

            // Assigned only after all three combos and the search box exist, because CableFilter
            // reads them. The UpdateStatus call then shows the starting counts, with every row
            // that has a definition visible.
            _view.Filter = CableFilter;
            UpdateStatus();

            // Focus search box when the dialog opens.
            Loaded += (s, e) => { try { _searchBox.Focus(); } catch { } };

            return stack;
        }
        
       /// <summary>
       /// Items are added and index 0 is selected before SelectionChanged is hooked, so building
       /// the combo does not trigger ApplyFilter while the window is still being set up.
       /// </summary>
       private ComboBox MakeFilterCombo(IEnumerable<string> values)
        {
            var cb = new ComboBox
            {
                Height                   = 26,
                Margin                   = new Thickness(4, 0, 10, 0),
                Foreground               = System.Windows.Media.Brushes.Black,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            cb.Items.Add(AllItem);
            foreach (var v in values)
                cb.Items.Add(v);
            cb.SelectedIndex = 0;
            cb.SelectionChanged += (s, e) => ApplyFilter();
            return cb;
        }

        /// <summary>
        /// Values are ordered by leading number first, then alphabetically ignoring case. For
        /// example, {"12 awg", "4/0 awg", "2", "abc"} gives keys 12, 4, 2 and MaxValue, so the
        /// order is "2", "4/0 awg", "12 awg", "abc". Among case-insensitive duplicates, the first
        /// spelling met in catalog order is kept.
        /// </summary>
        private static IEnumerable<string> DistinctSorted(IEnumerable<string> src)
        {
            return src.Where(s => !string.IsNullOrWhiteSpace(s))
                      .Select(s => s.Trim())
                      .Distinct(StringComparer.OrdinalIgnoreCase)
                      .OrderBy(LeadingNumber)
                      .ThenBy(s => s, StringComparer.OrdinalIgnoreCase)
                      .ToList();
        }

        // Leading integer / decimal — "4/0 awg" → 4.0, "4000 kcmil" → 4000.0. Non-numeric strings sort last.
        private static double LeadingNumber(string s)
        {
            // Leading spaces are allowed, and a comma or dot decimal part is taken: "1,5 mm"
            // captures "1,5", which becomes "1.5" and parses as 1.5. "#10" does not match, because
            // the digits must come first.
            var m = Regex.Match(s ?? "", @"^\s*(\d+(?:[.,]\d+)?)");
            // Strings without a leading number get the largest double, so they sort after every
            // numeric value.
            if (!m.Success) return double.MaxValue;
            return double.TryParse(m.Groups[1].Value.Replace(',', '.'),
                                  NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                 ? v
                 : double.MaxValue;
        }

        /// <summary>
        /// Called from search typing, dropdown changes and ClearFilters. It returns quietly while
        /// the view does not exist yet.
        /// </summary>
        private void ApplyFilter()
        {
            if (_view == null) return;

            // End any pending edit so the filter doesn't hide rows still editing.
            try { _grid?.CommitEdit(DataGridEditingUnit.Row, true); } catch { /* no pending edit */ }

            // Refresh can throw while the grid is still in an edit transaction. The fallback
            // cancels the edit, which discards any uncommitted text, and then tries the refresh
            // once more.
            try { _view.Refresh(); }
            catch
            {
                // Recover from an edit-state conflict.
                try { _grid?.CancelEdit(); _view.Refresh(); }
                catch { /* ignore */ }
            }
            UpdateStatus();
        }

        /// <summary>
        /// Each reset raises its own event and so its own ApplyFilter. The final call covers the
        /// case where nothing changed, such as an already empty box, which raises no TextChanged.
        /// </summary>
        private void ClearFilters()
        {
            if (_searchBox != null)    _searchBox.Text = string.Empty;
            if (_cbSize != null)       _cbSize.SelectedIndex = 0;
            if (_cbMaterial != null)   _cbMaterial.SelectedIndex = 0;
            if (_cbInsulation != null) _cbInsulation.SelectedIndex = 0;
            ApplyFilter();
            try { _searchBox?.Focus(); } catch { /* ignore */ }
        }

        // ── Filter callback (called by ICollectionView for every row) ──────────
       private bool CableFilter(object o)
        {
            var row = o as CableRow;
            var def = row?.Definition;
            if (def == null) return false;

            // (1) Dropdown filters — independent of the text search.
            if (!MatchCombo(_cbSize,      def.Size))      return false;
            if (!MatchCombo(_cbMaterial,  def.Material))  return false;
            if (!MatchCombo(_cbInsulation,def.Insulation))return false;

            // (2) Free-text search across Description + Size + Material + Insulation.
            //     Splits the query on whitespace so "Neutral 4 copper" requires all tokens.
            string q = _searchBox?.Text?.Trim();
            // An empty or all-space query leaves the decision to the dropdowns alone.
            if (string.IsNullOrEmpty(q)) return true;
            string haystack = $"{def.DisplayName} {def.Size} {def.Material} {def.Insulation}";
            // Splits on spaces only and matches substrings ignoring case. For example, "cu 4"
            // keeps a row whose haystack is "Neutral 14 AWG Copper THHN", because "cu" is found in
            // "Copper" and "4" is found in "14".
            foreach (var tok in q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (haystack.IndexOf(tok, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }
            return true;
        }

        private static bool MatchCombo(ComboBox cb, string value)
        {
            // Index 0 is the "(All)" entry and -1 means nothing is selected; both leave this
            // filter switched off.
            if (cb == null || cb.SelectedIndex <= 0) return true;  // (All) or null
            // Both sides are trimmed before comparing, ignoring case. Dropdown items were trimmed
            // by DistinctSorted, so a definition value like " Copper" still matches "Copper", and
            // a null value compares as an empty string.
            return string.Equals((cb.SelectedItem as string ?? "").Trim(), (value ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Guards against calls made before the status line exists, since row PropertyChanged
        /// handlers are attached in the constructor before BuildUi.
        /// </summary>
        private void UpdateStatus()
        {
            if (_statusText == null || _view == null || _rows == null) return;
            int total    = _rows.Count;
            // Counts by enumerating the filtered view. The selected count below uses every row, so
            // the line can read "Showing 3 of 40 cables | 5 selected" when selected rows are
            // hidden.
            int filtered = _view.Cast<object>().Count();
            int qty      = _rows.Count(r => r.Qty > 0);
            _statusText.Text = $"Showing {filtered} of {total} cables   |   {qty} selected (qty > 0)";
        }
        /// <summary>
        /// The grid shows the filtered view, so rows hidden by the filter stay in _rows with their
        /// Qty intact.
        /// </summary>
        private DataGrid BuildDataGrid()
        {
            var dg = new DataGrid
            {
                Margin                     = new Thickness(0, 0, 0, 10),
                Background                 = new SolidColorBrush(BgPanel),
                Foreground                 = new SolidColorBrush(Text),
                BorderBrush                = new SolidColorBrush(Border),
                BorderThickness            = new Thickness(1),
                RowBackground              = new SolidColorBrush(BgPanel),
                AlternatingRowBackground   = new SolidColorBrush(BgAlt),
                HorizontalGridLinesBrush   = new SolidColorBrush(Border),
                VerticalGridLinesBrush     = new SolidColorBrush(Border),
                SelectionMode              = DataGridSelectionMode.Single,
                CanUserAddRows             = false,
                CanUserDeleteRows          = false,
                CanUserResizeRows          = false,
                AutoGenerateColumns        = false,
                HeadersVisibility          = DataGridHeadersVisibility.Column,
                ItemsSource                = _view                                 // ← filter wiring
            };

            // Column: Cable name (Description + size). Read-only.
            dg.Columns.Add(new DataGridTextColumn
            {
                Header            = "Cable",
                Binding           = new Binding("Definition.DisplayName"),
                IsReadOnly        = true,
                Width             = new DataGridLength(1, DataGridLengthUnitType.Star)
            });

            // Commit the qty edit when leaving the cell so the binding updates.
            dg.CellEditEnding += (s, ev) =>
            {
                // Only committed edits are handled, and only the Qty column can reach here because
                // the Cable column is read-only. Text that int.TryParse rejects leaves Qty
                // unchanged in this handler. Negative numbers are accepted, but OK ignores them
                // because it keeps Qty > 0 only.
                if (ev.EditAction == DataGridEditAction.Commit)
                {
                    var row  = ev.Row.Item as CableRow;
                    var box  = ev.EditingElement as TextBox;
                    if (row != null && box != null && int.TryParse(box.Text, out int n))
                        row.Qty = n;
                }
            };

            // Column: Qty (plain cell — just type a number and move on; no extra click needed).
            dg.Columns.Add(new DataGridTextColumn
            {
                Header          = "Qty",
                Binding         = new Binding("Qty") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width           = 80
            });


            // Header style — dark theme.
            var headerStyle = new Style(typeof(DataGridColumnHeader));
            // Column headers do not inherit the grid's dark brushes, so they get their own style.
            headerStyle.Setters.Add(new Setter(BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(45, 45, 48))));
            headerStyle.Setters.Add(new Setter(ForegroundProperty,
                new SolidColorBrush(Color.FromRgb(255, 255, 255))));
            headerStyle.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold));
            headerStyle.Setters.Add(new Setter(PaddingProperty,    new Thickness(6, 4, 6, 4)));
            headerStyle.Setters.Add(new Setter(BorderBrushProperty,
                new SolidColorBrush(Color.FromRgb(63, 63, 70))));
            headerStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            dg.ColumnHeaderStyle = headerStyle;

            return dg;
        }

        // ── Button helpers ────────────────────────────────────────────────────
        private Button MakeButton(string content, Color bg, Color border)
        {
            // Callers change Margin and Padding afterwards as needed; only colours and content
            // come in through the parameters.
            var btn = new Button
            {
                Content         = content,
                Background      = new SolidColorBrush(bg),
                Foreground      = new SolidColorBrush(Text),
                BorderBrush     = new SolidColorBrush(border),
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(18, 6, 18, 6),
                Cursor          = System.Windows.Input.Cursors.Hand
            };
            return btn;
        }

        // ── Pick circuit from Revit element ───────────────────────────────────
        private void BtnPick_Click(object sender, RoutedEventArgs e)
        {
            // Without a Revit UI document there is nothing to pick from.
            if (_uidoc == null) return;

            // Hide the window so the user can see the Revit canvas.
            Visibility = Visibility.Hidden;
            // The finally block shows and activates the window again on every exit path, including
            // Escape and any exception from the lookups.
            try
            {
                // Pick element — allows wire, element, or any object.
                Reference pickRef;
                try
                {
                    // PickObject blocks until the user clicks an element or presses Escape; Escape
                    // surfaces as OperationCanceledException.
                    pickRef = _uidoc.Selection.PickObject(ObjectType.Element,
                        "Click any element on the circuit (panel, breaker, device, wire, conduit...)");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Returning still runs the finally block, and both text boxes keep their
                    // previous contents.
                    return; // user pressed Escape
                }

                Element element = _uidoc.Document.GetElement(pickRef);
                // The electrical system found here is used only in the diagnostic log below.
                var electricalSystem = WriteWireInfoToConduit.GetElectricalSystemFromElement(element);

                // ── Diagnostic dump: what did we actually pick? ───────────────────
                try
                {
                    // Any failure while building or writing the log is swallowed, so the log can
                    // never stop a pick from filling the boxes.
                    const string logPath = @"C:\ProgramData\DRABEBEX\debug.log";
                    var dbg = new StringBuilder();
                    dbg.AppendLine($"[Pick Circuit Debug] {DateTime.Now:HH:mm:ss}");
                    dbg.AppendLine($"Element ID: {Util.EidVal(element.Id)}");
                    dbg.AppendLine($"Element Category: {element.Category?.Name ?? "—"}");
                    dbg.AppendLine($"Electrical System ID: {(electricalSystem != null ? Util.EidVal(electricalSystem.Id).ToString() : "none")}");
                    dbg.AppendLine($"Circuit Number: {electricalSystem?.CircuitNumber ?? "—"}");
                    dbg.AppendLine($"Loop: {WriteWireInfoToConduit.GetLoopFromElement(element) ?? "—"}");
                    File.AppendAllText(logPath, dbg.ToString());
                }
                catch { }

                // The circuit label shown in the box comes from this lookup, not from the
                // electrical system used in the log.
                string circuit = WriteWireInfoToConduit.GetCircuitNameFromElement(element);
                
                // A blank result puts the grey placeholder back and shows a warning, but the loop
                // is still looked up and filled in afterwards.
                if (string.IsNullOrWhiteSpace(circuit))
                {
                    _circuitBox.Text = "No Circuit";
                    _circuitBox.Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 128));
                    // Show warning message
                    DrabebexMsg.Task("Pick Circuit", 
                        "Couldn't find a circuit on the selected element.\n" +
                        "Pick an element that's part of an electrical circuit (panel, breaker, receptacle, wire, conduit...).");
                }
                else
                {
                    _circuitBox.Text = circuit;
                    _circuitBox.Foreground = new SolidColorBrush(Text);
                }
                
                // Get loop from the picked element
                string loop = WriteWireInfoToConduit.GetLoopFromElement(element);
                
                // A missing loop only restores the grey placeholder; unlike the circuit, no
                // message is shown.
                if (string.IsNullOrWhiteSpace(loop))
                {
                    _loopBox.Text = "No Loop";
                    _loopBox.Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 128));
                }
                else
                {
                    _loopBox.Text = loop;
                    _loopBox.Foreground = new SolidColorBrush(Text);
                }
            }
            finally
            {
                // Runs whether the pick succeeded, was cancelled or threw, so the window is never
                // left hidden.
                Visibility = Visibility.Visible;
                Activate();
            }
        }

        // ── Save ──────────────────────────────────────────────────────────────
        private bool _okFired = false;   // ← guards against re-entrant clicks.

        /// <summary>
        /// Runs at most once until the validation below fails, which re-arms it. Quantities are
        /// read only after grid edits are committed, so a number still being typed is counted.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The flag and the disabled button together block a second click from running the
            // harvest and Close twice.
            if (_okFired) return;
            _okFired = true;
            
            // Disable OK button to prevent double-click
            if (sender is Button okBtn) okBtn.IsEnabled = false;

            // Collects a trace that is appended to the log file only at the two exit points below.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[OK clicked] {DateTime.Now:HH:mm:ss}");

            // Commit pending edits — BEFORE anything else (avoid DataGridException).
            try
            {
                // The cell-level commit comes first, so the value in the editing TextBox reaches
                // CellEditEnding and the Qty binding. Failures are recorded rather than thrown, so
                // OK still goes ahead.
                _grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                sb.AppendLine("CommitEdit Cell: OK");
            }
            catch (Exception ex)
            {
                sb.AppendLine("CommitEdit Cell FAILED: " + ex.Message);
            }
            try
            {
                // The row-level commit ends the row's edit transaction before the quantities are
                // read.
                _grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                sb.AppendLine("CommitEdit Row: OK");
            }
            catch (Exception ex)
            {
                sb.AppendLine("CommitEdit Row FAILED: " + ex.Message);
            }

            // Move focus off the current row before we harvest Qty.
            var col  = _grid.CurrentColumn as System.Windows.Controls.DataGridTextColumn;
            // Moving focus to the next element pulls it out of the current row, so no cell on that
            // row stays focused for editing when the quantities are read.
            var item = _grid.CurrentItem as CableRow;
            if (col != null && item != null)
            {
                // ContainerFromItem returns null when the row has no generated container, for
                // example when it is scrolled out of view, and then the focus move is skipped.
                var row = _grid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
                if (row != null)
                {
                    row.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
                }
            }

            sb.AppendLine($"Rows count: {_rows.Count}");
            foreach (var row in _rows)
            {
                sb.AppendLine($"  {row.Definition?.DisplayName}: Qty={row.Qty}");
            }

            // Built from every row, not from the filtered view, so filtering never drops a cable
            // that has a quantity.
            SelectedCables = _rows.Where(r => r.Qty > 0).ToList();
            sb.AppendLine($"SelectedCables.Count: {SelectedCables.Count}");
            
            // With nothing selected the window stays open. The guard is reset and the button
            // re-enabled so the user can enter a quantity and press OK again; SelectedCables is
            // left as an empty list.
            if (SelectedCables.Count == 0)
            {
                sb.AppendLine("→ Showing warning (no cables selected)");
                File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log", sb.ToString());
                DrabebexMsg.Box("Enter a quantity greater than zero for at least one cable.",
                                "Add Cables to Conduit", MessageBoxButton.OK, MessageBoxImage.Warning);
                _okFired = false;
                if (sender is Button retryBtn) retryBtn.IsEnabled = true;
                return;
            }
            
            // Only the exact placeholder text, after trimming, counts as no circuit; any other
            // text is passed through unchanged.
            string cn = _circuitBox?.Text?.Trim() ?? string.Empty;
            CircuitNumber = (cn == "No Circuit") ? string.Empty : cn;
            sb.AppendLine($"CircuitNumber: {CircuitNumber}");

            string lp = _loopBox?.Text?.Trim() ?? string.Empty;
            Loop = (lp == "No Loop") ? string.Empty : lp;
            sb.AppendLine($"Loop: {Loop}");

            sb.AppendLine("→ Calling Close()");
            File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log", sb.ToString());

            // No DialogResult is set here, so the caller relies on the non-null result properties
            // to detect a successful OK.
            Close();
        }
    }
}
