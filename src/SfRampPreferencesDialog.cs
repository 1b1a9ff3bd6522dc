/*
 * Lets the user browse four fixed two-stop gradients and a private copy of the caller's custom
 * ramps, edit a custom ramp's name and stops, and hand the edited list back. The constructor
 * copies the ramps into _custom, builds the layout and fills the list; each selection change loads
 * a ramp into _current and rebuilds one editor row per stop, sorted by position. Stop edits are
 * parsed when a field loses focus, and then the swatch and the horizontal gradient preview are
 * redrawn. Ramps are matched by name in the list, in lookups and on deletion, so creating and
 * saving refuse duplicate names. Apply or Save Ramp sets ResultRamps to the working list and
 * closes with DialogResult true; Close leaves ResultRamps null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DRABEBEX
{
    /// <summary>
    /// Dialog for editing and previewing color ramps.
    /// </summary>
    internal class SfRampPreferencesDialog : Window
    {
        // ── DRABEBEX Dark Theme Colors ──
        private static readonly SolidColorBrush C_BG     = new SolidColorBrush(Color.FromRgb(28,  28,  28));
        private static readonly SolidColorBrush C_PANEL  = new SolidColorBrush(Color.FromRgb(36,  36,  36));
        private static readonly SolidColorBrush C_HEADER = new SolidColorBrush(Color.FromRgb(22,  22,  22));
        private static readonly SolidColorBrush C_TEXT   = new SolidColorBrush(Color.FromRgb(220, 220, 220));
        private static readonly SolidColorBrush C_DIM    = new SolidColorBrush(Color.FromRgb(130, 130, 130));
        private static readonly SolidColorBrush C_BORDER = new SolidColorBrush(Color.FromRgb(60,  60,  60));
        private static readonly SolidColorBrush C_BTN    = new SolidColorBrush(Color.FromRgb(55,  55,  55));
        private static readonly SolidColorBrush C_BLUE   = new SolidColorBrush(Color.FromRgb(0,   120, 215));
        private static readonly SolidColorBrush C_INPUT  = new SolidColorBrush(Color.FromRgb(45,  45,  45));
        private static readonly SolidColorBrush C_RED    = new SolidColorBrush(Color.FromRgb(200, 60,  60));

        // Built-ins cannot be deleted, but custom ramp points are fully adjustable
        private static readonly string[] BuiltInNames = { "Gradient 1", "Gradient 2", "Gradient 3", "Gradient 4" };

        // ── State ──
        private readonly List<SfColorRamp> _custom;
        /// <summary>
        /// The ramp shown in the editor. For a built-in it is a fresh object from BuiltInStops, so
        /// edits to it are never kept; for a custom ramp it is the entry inside _custom itself.
        /// </summary>
        private SfColorRamp _current;
        /// <summary>
        /// Set on every selection change from the list item's Tag, and read by the stop rows,
        /// OnAddStop and OnSaveRamp to decide whether editing is allowed.
        /// </summary>
        private bool _isBuiltIn;

        private ListBox        _lb;
        private TextBox        _txName;
        private Rectangle      _previewRect;
        private StackPanel     _stopsHost;
        private Button         _btnSaveRamp;
        private CheckBox       _chkEdges;
        /// <summary>
        /// Holds the constructor argument until BuildUI creates the checkbox that shows it.
        /// </summary>
        private readonly bool  _edgesInit;

        /// <summary>
        /// Returns two stops at positions 0 and 1 for each built-in name. For example, "Gradient 2"
        /// gives (255,0,0) at 0.0 and (0,255,0) at 1.0. Each call builds new stop objects, so
        /// changes made to one selection never carry over to the next.
        /// </summary>
        private static List<SfColorStop> BuiltInStops(string name)
        {
            switch (name)
            {
                case "Gradient 2": return Stops(255, 0, 0, 0, 255, 0);
                case "Gradient 3": return Stops(0, 0, 255, 255, 255, 0);
                case "Gradient 1": return Stops(0, 255, 0, 255, 0, 0);
                case "Gradient 4": return Stops(255, 255, 255, 0, 0, 255);
                default: return Stops(0, 0, 0, 255, 255, 255);
            }
        }

        /// <summary>
        /// Builds the two-stop list at positions 0.0 and 1.0; the int arguments are cast to byte,
        /// so callers must pass values from 0 to 255.
        /// </summary>
        private static List<SfColorStop> Stops(int r1, int g1, int b1, int r2, int g2, int b2) =>
            new List<SfColorStop>
            {
                new SfColorStop { Position = 0.0, R = (byte)r1, G = (byte)g1, B = (byte)b1 },
                new SfColorStop { Position = 1.0, R = (byte)r2, G = (byte)g2, B = (byte)b2 },
            };

        /// <summary>
        /// Null until Apply or Save Ramp runs. When set, it is the dialog's working copy, not the
        /// list passed to the constructor.
        /// </summary>
        public List<SfColorRamp> ResultRamps { get; private set; }

        /// <summary>True if "Visualize Edges" is checked when the dialog is dismissed with OK.</summary>
        public bool VisualizeEdges => _chkEdges?.IsChecked == true;

        /// <summary>
        /// The incoming ramps are copied field by field, so the caller's list is not changed by any
        /// edit and keeps its state if the dialog is closed without Apply.
        /// </summary>
        public SfRampPreferencesDialog(List<SfColorRamp> currentCustomRamps, bool visualizeEdges = false)
        {
            _edgesInit = visualizeEdges;
            // Builds new ramp and stop objects from the inputs. Deleting or renaming in _custom
            // therefore never touches the caller's list.
            _custom = currentCustomRamps.Select(r => new SfColorRamp
            {
                Name  = r.Name,
                Stops = r.Stops.Select(s => new SfColorStop
                {
                    Position = s.Position, R = s.R, G = s.G, B = s.B
                }).ToList()
            }).ToList();

            Title                 = "DRABEBEX – Color Ramp Preferences";
            Width                 = 720;
            Height                = 554;
            MinWidth              = 560;
            MinHeight             = 400;
            Background            = C_BG;
            Foreground            = C_TEXT;
            WindowStyle           = WindowStyle.ToolWindow;
            ResizeMode            = ResizeMode.CanResizeWithGrip;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // BuildUI must run before PopulateList, because PopulateList and the selection handler
            // it triggers use _lb, _txName, _stopsHost, _previewRect and _btnSaveRamp.
            Content = Util.WrapWithLogo(BuildUI(), true);

            PopulateList();
            if (_lb.Items.Count > 0) _lb.SelectedIndex = 0;
        }

        // ─────────────────────────────────────────────────
        // BUILD UI
        // ─────────────────────────────────────────────────
        private UIElement BuildUI()
        {
            // Docking order matters: the bottom bar is added first so it spans the full width, the
            // left panel docks next, and the scroll viewer is added last so the root DockPanel
            // fills the remaining space with it.
            var root = new DockPanel { Background = C_BG };

            // ── Bottom bar ───────────────────────────────
            var bottomBar = new Border
            {
                Background      = C_HEADER,
                Padding         = new Thickness(10, 6, 10, 6),
                BorderBrush     = C_BORDER,
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            var btnClose = Btn("Close", C_BTN, 80);
            var btnOk    = Btn("Apply", C_BLUE, 80);
            btnOk.Margin = new Thickness(0, 0, 6, 0);
            btnClose.Click += (s, e) => DialogResult = false;
            // Apply closes with whatever is in _custom, including unsaved edits to stops. Stop
            // edits go straight into the ramp objects in _custom, not through Save Ramp.
            btnOk.Click    += (s, e) =>
            {
                // Keeps a list already set by Save Ramp. Both paths point to the same _custom list
                // anyway.
                if (ResultRamps == null) ResultRamps = _custom;
                DialogResult = true;
            };
            // "Visualize Edges" toggle (placed on the left of the button row).
            _chkEdges = new CheckBox
            {
                Content    = "Visualize Edges",
                IsChecked  = _edgesInit,
                Foreground = C_TEXT,
                FontSize   = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            // With LastChildFill off, the buttons keep their width. Docking Close right first and
            // Apply right second places Apply to the left of Close.
            var bottomRow = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(_chkEdges, Dock.Left);
            bottomRow.Children.Add(_chkEdges);
            DockPanel.SetDock(btnClose, Dock.Right);
            bottomRow.Children.Add(btnClose);
            DockPanel.SetDock(btnOk, Dock.Right);
            bottomRow.Children.Add(btnOk);
            bottomBar.Child = bottomRow;
            DockPanel.SetDock(bottomBar, Dock.Bottom);
            root.Children.Add(bottomBar);

            // ── Left panel: ramp list ─────────────────────
            var leftPanel = new DockPanel { Width = 200, Background = C_PANEL, LastChildFill = true };

            var listHeader = new TextBlock
            {
                Text       = "Color Ramps",
                Foreground = C_BLUE,
                FontWeight = FontWeights.SemiBold,
                FontSize   = 11,
                Margin     = new Thickness(8, 8, 8, 4),
            };
            DockPanel.SetDock(listHeader, Dock.Top);
            leftPanel.Children.Add(listHeader);

            // New / Delete buttons
            var listBtns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 4, 8, 8) };
            var btnNew = Btn("+ New", C_BLUE, 60);
            var btnDel = Btn("🗑", C_RED,  32);
            btnDel.ToolTip = "Delete selected custom ramp";
            btnNew.Click += OnNewRamp;
            btnDel.Click += OnDeleteRamp;
            listBtns.Children.Add(btnNew);
            listBtns.Children.Add(new Border { Width = 4 });
            listBtns.Children.Add(btnDel);
            // Docked to the bottom before the ListBox is added, so the ListBox, as the last child,
            // fills the height between the header and the buttons.
            DockPanel.SetDock(listBtns, Dock.Bottom);
            leftPanel.Children.Add(listBtns);

            _lb = new ListBox
            {
                Background      = C_BG,
                Foreground      = C_TEXT,
                BorderBrush     = C_BORDER,
                BorderThickness = new Thickness(0),
                FontSize        = 11,
            };
            // Every selection change, including those made in code by PopulateList, reloads the
            // editor through this handler.
            _lb.SelectionChanged += OnListSelectionChanged;
            leftPanel.Children.Add(_lb);

            var leftBorder = new Border
            {
                Child           = leftPanel,
                BorderBrush     = C_BORDER,
                BorderThickness = new Thickness(0, 0, 1, 0)
            };
            DockPanel.SetDock(leftBorder, Dock.Left);
            root.Children.Add(leftBorder);

            // ── Right panel: editor ───────────────────────
            var rightScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = C_BG };
            var editorPanel = new StackPanel { Margin = new Thickness(16, 12, 16, 12) };

            // Ramp name row
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            nameRow.Children.Add(new TextBlock { Text = "Name:", Foreground = C_DIM, FontSize = 11, Width = 54, VerticalAlignment = VerticalAlignment.Center });
            _txName = new TextBox
            {
                Background                   = C_INPUT,
                Foreground                   = C_TEXT,
                CaretBrush                   = C_TEXT,
                BorderBrush                  = C_BORDER,
                BorderThickness              = new Thickness(1),
                FontSize                     = 11,
                Height                       = 26,
                Padding                      = new Thickness(6, 0, 6, 0),
                VerticalContentAlignment     = VerticalAlignment.Center,
                MinWidth                     = 260
            };
            // Typing a name only redraws the preview, which uses stops alone. The name is
            // committed to the ramp only in OnSaveRamp.
            _txName.TextChanged += (s, e) => UpdatePreview();
            nameRow.Children.Add(_txName);
            editorPanel.Children.Add(nameRow);

            // Preview rect
            editorPanel.Children.Add(new TextBlock { Text = "Preview", Foreground = C_DIM, FontSize = 10, Margin = new Thickness(0, 0, 0, 3) });
            _previewRect = new Rectangle { Height = 22, RadiusX = 3, RadiusY = 3, Margin = new Thickness(0, 0, 0, 10) };
            editorPanel.Children.Add(_previewRect);

            // Stops header + add button
            var stopsHeader = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            stopsHeader.Children.Add(new TextBlock { Text = "Color Stops", Foreground = C_DIM, FontSize = 10, VerticalAlignment = VerticalAlignment.Center });
            stopsHeader.Children.Add(new Border { Width = 8 });
            var btnAddStop = Btn("+ Stop", C_BTN, 56);
            btnAddStop.FontSize = 10;
            btnAddStop.Height   = 22;
            btnAddStop.Click   += OnAddStop;
            stopsHeader.Children.Add(btnAddStop);
            editorPanel.Children.Add(stopsHeader);

            // Column headers
            var colHeaders = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            // These six widths must match the ones in BuildStopRow, or the headers will not line
            // up with the stop fields below them.
            foreach (double w in new[] { 64, 52, 52, 52, 40, 28 })
                colHeaders.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(w) });
            string[] hdrs = { "Position", "R", "G", "B", "Color", "" };
            for (int i = 0; i < hdrs.Length; i++)
            {
                var t = new TextBlock { Text = hdrs[i], Foreground = C_DIM, FontSize = 9.5, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(t, i);
                colHeaders.Children.Add(t);
            }
            editorPanel.Children.Add(colHeaders);

            // Stops host
            _stopsHost = new StackPanel();
            // Filled by RebuildStopsUI with one Grid row per stop.
            editorPanel.Children.Add(_stopsHost);

            // Save button
            _btnSaveRamp = Btn("💾  Save Ramp", C_BLUE, 130);
            _btnSaveRamp.Margin               = new Thickness(0, 12, 0, 0);
            _btnSaveRamp.HorizontalAlignment   = HorizontalAlignment.Left;
            _btnSaveRamp.Click               += OnSaveRamp;
            editorPanel.Children.Add(_btnSaveRamp);

            rightScroll.Content = editorPanel;
            root.Children.Add(rightScroll);
            return root;
        }

        // ─────────────────────────────────────────────────
        // LIST POPULATION
        // ─────────────────────────────────────────────────
        private void PopulateList()
        {
            // The selected name is read before the list is cleared, so the same ramp can be
            // selected again once the items are rebuilt.
            var savedName = (_lb.SelectedItem as ListBoxItem)?.Content as string;

            _lb.Items.Clear();

            // Built-in ramps
            foreach (var bn in BuiltInNames)
                _lb.Items.Add(MakeListItem(bn, isBuiltIn: true));

            // The separator is not a ListBoxItem, so the name matching below skips it. If it is
            // selected, the selection handler clears the editor.
            _lb.Items.Add(new Separator { Background = C_BORDER, Margin = new Thickness(4, 2, 4, 2), Height = 1 });

            // Custom ramps
            foreach (var r in _custom)
                _lb.Items.Add(MakeListItem(r.Name, isBuiltIn: false));

            // Restore selection if still valid
            if (savedName != null)
            {
                // Matches the first item with that name, and a built-in comes before any custom
                // ramp with the same text. Renames and deletions make the old name fail to match,
                // and the fallback then selects the first built-in.
                foreach (ListBoxItem li in _lb.Items.OfType<ListBoxItem>())
                {
                    if ((string)li.Content == savedName)
                    {
                        _lb.SelectedItem = li;
                        return;
                    }
                }
            }
            // With items present, index 0 is always "Gradient 1", because the built-ins are added
            // first.
            if (_lb.Items.Count > 0) _lb.SelectedIndex = 0;
        }

        /// <summary>
        /// The Tag string "builtin" or "custom" is what the selection and delete handlers check.
        /// The Content string is the ramp name used for all lookups.
        /// </summary>
        private ListBoxItem MakeListItem(string name, bool isBuiltIn)
        {
            var li = new ListBoxItem
            {
                Content    = name,
                Foreground = isBuiltIn ? C_DIM : C_TEXT,
                Background = System.Windows.Media.Brushes.Transparent,
                Tag        = isBuiltIn ? "builtin" : "custom"
            };
            return li;
        }

        // ─────────────────────────────────────────────────
        // SELECTION CHANGED → LOAD EDITOR
        // ─────────────────────────────────────────────────
        private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = _lb.SelectedItem as ListBoxItem;
            // Reached when nothing is selected, for example after Items.Clear, or when the
            // separator is selected.
            if (item == null) { ClearEditor(); return; }

            var name   = item.Content as string;
            _isBuiltIn = (string)item.Tag == "builtin";

            if (_isBuiltIn)
            {
                _current = new SfColorRamp { Name = name, Stops = BuiltInStops(name) };
            }
            else
            {
                // Lookup by name: if _custom held two ramps with the same name, only the first
                // could ever be edited.
                _current = _custom.FirstOrDefault(r => r.Name == name);
                if (_current == null) { ClearEditor(); return; }
            }

            _txName.Text           = _current.Name;
            // A built-in's name cannot be edited and it cannot be saved. Its stop rows are
            // disabled as well, through _isBuiltIn in BuildStopRow.
            _txName.IsEnabled      = !_isBuiltIn;
            _btnSaveRamp.IsEnabled = !_isBuiltIn;

            RebuildStopsUI();
            UpdatePreview();
        }

        // ─────────────────────────────────────────────────
        // STOPS UI
        // ─────────────────────────────────────────────────
        private void RebuildStopsUI()
        {
            _stopsHost.Children.Clear();
            if (_current == null) return;

            // Rows are shown in position order, but the Stops list itself keeps its insertion
            // order. Only the rows are sorted.
            var sorted = _current.Stops.OrderBy(s => s.Position).ToList();
            foreach (var stop in sorted)
                _stopsHost.Children.Add(BuildStopRow(stop));
        }

        private UIElement BuildStopRow(SfColorStop stop)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            // Same six widths as the column headers in BuildUI: position, R, G, B, swatch and
            // delete.
            foreach (double w in new[] { 64, 52, 52, 52, 40, 28 })
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(w) });

            // Position is shown with two decimals, so 0.625 is displayed as "0.63". That rounded
            // text is parsed back the next time any field in this row loses focus.
            var txPos = NumBox(stop.Position.ToString("F2"));
            Grid.SetColumn(txPos, 0);

            var txR = NumBox(stop.R.ToString());
            Grid.SetColumn(txR, 1);

            var txG = NumBox(stop.G.ToString());
            Grid.SetColumn(txG, 2);

            var txB = NumBox(stop.B.ToString());
            Grid.SetColumn(txB, 3);

            var swatch = new Rectangle
            {
                Width = 30, Height = 20, RadiusX = 2, RadiusY = 2,
                Margin = new Thickness(2, 0, 2, 0),
                Fill   = new SolidColorBrush(Color.FromRgb(stop.R, stop.G, stop.B))
            };
            Grid.SetColumn(swatch, 4);

            // Sync RGB fields → swatch & preview
            Action syncSwatch = () =>
            {
                // Runs when any of the four fields loses focus and reparses all four. Text that
                // fails to parse leaves the old value in the stop but stays visible in its box.
                // Position is clamped to 0..1, so 1.7 becomes 1 and -0.2 becomes 0. byte.TryParse
                // rejects 256 or -5, and the channel keeps its previous value.
                if (double.TryParse(txPos.Text, out double p))
                    stop.Position = Math.Max(0, Math.Min(1, p));
                if (byte.TryParse(txR.Text, out byte r)) stop.R = r;
                if (byte.TryParse(txG.Text, out byte g)) stop.G = g;
                if (byte.TryParse(txB.Text, out byte b)) stop.B = b;
                swatch.Fill = new SolidColorBrush(Color.FromRgb(stop.R, stop.G, stop.B));
                // The rows are not rebuilt here, so changing a position does not re-sort them
                // until the next RebuildStopsUI; the preview sorts on its own.
                UpdatePreview();
            };
            txPos.LostFocus += (s, e) => syncSwatch();
            txR.LostFocus   += (s, e) => syncSwatch();
            txG.LostFocus   += (s, e) => syncSwatch();
            txB.LostFocus   += (s, e) => syncSwatch();

            // Delete button
            var btnDel = Btn("×", C_RED, 24);
            btnDel.FontSize  = 11;
            btnDel.Height    = 22;
            btnDel.IsEnabled = !_isBuiltIn;
            btnDel.Click    += (s, e) =>
            {
                // A ramp keeps at least two stops: with exactly two, the click does nothing.
                if (_current == null || _current.Stops.Count <= 2) return;
                _current.Stops.Remove(stop);
                // The rows are rebuilt because this row's stop is gone, and every other row's
                // handlers still point at their own stops.
                RebuildStopsUI();
                UpdatePreview();
            };
            Grid.SetColumn(btnDel, 5);

            // Built-in rows show their values but cannot be edited. The delete button above is
            // disabled the same way.
            txPos.IsEnabled = txR.IsEnabled = !_isBuiltIn;
            txG.IsEnabled   = txB.IsEnabled = !_isBuiltIn;

            row.Children.Add(txPos);
            row.Children.Add(txR);
            row.Children.Add(txG);
            row.Children.Add(txB);
            row.Children.Add(swatch);
            row.Children.Add(btnDel);
            return row;
        }

        // ─────────────────────────────────────────────────
        // PREVIEW
        // ─────────────────────────────────────────────────
        private void UpdatePreview()
        {
            // The preview needs at least two stops. With fewer, the rectangle is cleared instead
            // of showing a single-colour or empty brush.
            if (_current == null || _current.Stops.Count < 2)
            {
                _previewRect.Fill = System.Windows.Media.Brushes.Transparent;
                return;
            }
            // Start and end points at the vertical middle give a left-to-right gradient, with each
            // stop's position used directly as its offset.
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
            foreach (var s in _current.Stops.OrderBy(x => x.Position))
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(s.R, s.G, s.B), s.Position));
            _previewRect.Fill = brush;
        }

        // ─────────────────────────────────────────────────
        // ADD STOP
        // ─────────────────────────────────────────────────
        private void OnAddStop(object sender, RoutedEventArgs e)
        {
            // Built-ins get no new stops. Their stops would be thrown away on the next selection
            // anyway.
            if (_current == null || _isBuiltIn) return;

            var sorted = _current.Stops.OrderBy(s => s.Position).ToList();
            // Find midpoint of widest gap
            double midPos = 0.5;
            // With fewer than two stops there is no gap, so the new stop goes at 0.5.
            if (sorted.Count >= 2)
            {
                double maxGap = 0; int gapIdx = 0;
                for (int i = 0; i < sorted.Count - 1; i++)
                {
                    double gap = sorted[i + 1].Position - sorted[i].Position;
                    // A strict comparison keeps the first of several equal gaps. Example:
                    // positions 0, 0.25 and 1 give gaps of 0.25 and 0.75, so gapIdx is 1 and
                    // midPos is (0.25+1)/2 = 0.625. If all positions are equal, maxGap stays 0 and
                    // the new stop lands at that shared position.
                    if (gap > maxGap) { maxGap = gap; gapIdx = i; }
                }
                midPos = (sorted[gapIdx].Position + sorted[gapIdx + 1].Position) / 2.0;
            }

            // The new stop takes the colour the ramp already has at that position, so adding it
            // does not change the gradient until it is edited.
            var interpColor = RampInterpolate(_current.Stops, midPos);
            _current.Stops.Add(new SfColorStop { Position = midPos, R = interpColor.R, G = interpColor.G, B = interpColor.B });
            RebuildStopsUI();
            UpdatePreview();
        }

        /// <summary>Local linear-interpolation helper for ramp visualization.</summary>
        private static (byte R, byte G, byte B) RampInterpolate(List<SfColorStop> stops, double t)
        {
            // With no stops it returns mid-grey (128,128,128). Positions before the first stop or
            // after the last one take that end stop's colour.
            if (stops == null || stops.Count == 0) return (128, 128, 128);

            var sorted = stops.OrderBy(s => s.Position).ToList();

            if (t <= sorted[0].Position) return (sorted[0].R, sorted[0].G, sorted[0].B);
            var last = sorted[sorted.Count - 1];
            if (t >= last.Position) return (last.R, last.G, last.B);

            for (int i = 0; i < sorted.Count - 1; i++)
            {
                var a = sorted[i]; var b = sorted[i + 1];
                if (t >= a.Position && t <= b.Position)
                {
                    // Stops at the same position would divide by zero, so the left stop's colour
                    // is used. Example: t=0.625 between R=0 at 0.25 and R=255 at 1 gives local 0.5
                    // and R=127.5, which the byte cast truncates to 127.
                    double local = (b.Position - a.Position < 1e-9) ? 0 : (t - a.Position) / (b.Position - a.Position);
                    return ((byte)(a.R + local * (b.R - a.R)), (byte)(a.G + local * (b.G - a.G)), (byte)(a.B + local * (b.B - a.B)));
                }
            }
            // Only reached if no pair brackets t, for example with NaN positions, where every
            // comparison is false.
            return (last.R, last.G, last.B);
        }

        // ─────────────────────────────────────────────────
        // NEW / DELETE RAMP
        // ─────────────────────────────────────────────────
        private void OnNewRamp(object sender, RoutedEventArgs e)
        {
            // PromptName returns null when its window is closed without OK, and the whitespace
            // check treats that the same as a blank name.
            string name = PromptName("New Ramp", "Ramp name:", "My Ramp");
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();

            // Built-in names are refused too, so name lookups in the list and in _custom can't mix
            // up a custom ramp with a built-in.
            if (BuiltInNames.Contains(name) || _custom.Any(r => r.Name == name))
            {
                DrabebexMsg.Box("A ramp with that name already exists.", "DRABEBEX");
                return;
            }

            // New ramps always start with two stops, which meets the two-stop minimum that the
            // preview and Save Ramp require.
            var newRamp = new SfColorRamp
            {
                Name  = name,
                Stops = new List<SfColorStop>
                {
                    new SfColorStop { Position = 0.0, R = 255, G = 80,  B = 0   },
                    new SfColorStop { Position = 1.0, R = 0,   G = 180, B = 255 },
                }
            };
            _custom.Add(newRamp);
            // Rebuilding keeps the previous selection. The loop below then moves it to the new
            // ramp by name.
            PopulateList();

            foreach (ListBoxItem li in _lb.Items.OfType<ListBoxItem>())
            {
                if ((string)li.Content == name) { _lb.SelectedItem = li; return; }
            }
        }

        private void OnDeleteRamp(object sender, RoutedEventArgs e)
        {
            var item = _lb.SelectedItem as ListBoxItem;
            // Also reached with no selection or with the separator selected, which shows the same
            // message.
            if (item == null || (string)item.Tag == "builtin")
            {
                DrabebexMsg.Box("Built-in ramps cannot be deleted.", "DRABEBEX");
                return;
            }

            var name = item.Content as string;
            if (DrabebexMsg.Box($"Delete ramp \"{name}\"?", "DRABEBEX", System.Windows.MessageBoxButton.YesNo) != System.Windows.MessageBoxResult.Yes)
                return;

            // Removes every custom ramp with that name, not just the selected one.
            _custom.RemoveAll(r => r.Name == name);
            // _current is reset so that stop handlers and OnAddStop find no ramp until something
            // is selected again.
            _current = null;
            PopulateList();
            ClearEditor();
        }

        // ─────────────────────────────────────────────────
        // SAVE RAMP
        // ─────────────────────────────────────────────────
        private void OnSaveRamp(object sender, RoutedEventArgs e)
        {
            if (_current == null || _isBuiltIn) return;

            // Commit any pending field edits before saving
            System.Windows.Input.Keyboard.ClearFocus();

            // The name is trimmed before every check, so "  Gradient 1 " counts as the built-in
            // name.
            string newName = _txName.Text.Trim();
            if (string.IsNullOrWhiteSpace(newName))
            {
                DrabebexMsg.Box("Name cannot be empty.", "DRABEBEX");
                return;
            }
            if (BuiltInNames.Contains(newName))
            {
                DrabebexMsg.Box("Cannot use a built-in ramp name.", "DRABEBEX");
                return;
            }
            // Keeping the ramp's current name is allowed; only a name owned by a different custom
            // ramp is rejected.
            if (newName != _current.Name && _custom.Any(r => r.Name == newName))
            {
                DrabebexMsg.Box("A ramp with that name already exists.", "DRABEBEX");
                return;
            }

            // The new name is assigned before the stop-count check, so a save refused for too few
            // stops still leaves the ramp renamed in _custom.
            _current.Name = newName;
            if (_current.Stops.Count < 2)
            {
                DrabebexMsg.Box("A ramp must have at least 2 stops.", "DRABEBEX");
                return;
            }

            // Saving also closes the dialog, handing back the whole working list, not only this
            // ramp.
            ResultRamps = _custom;
            DialogResult = true;
        }

        private void ClearEditor()
        {
            // _current is not reset here. Callers that need it gone, such as OnDeleteRamp, set it
            // to null themselves.
            _txName.Text = "";
            _stopsHost.Children.Clear();
            _previewRect.Fill    = System.Windows.Media.Brushes.Transparent;
            // Only the Save button is disabled. The name box keeps whatever enabled state the last
            // selection left it in.
            _btnSaveRamp.IsEnabled = false;
        }

        // ─────────────────────────────────────────────────
        // UI HELPERS
        // ─────────────────────────────────────────────────
        private static Button Btn(string content, SolidColorBrush bg, double width)
        {
            // Shared factory for the dialog's flat buttons: fixed width, 26 high, no border, light
            // text on the given background.
            var b = new Button
            {
                Content                   = content,
                Background                = bg,
                Foreground                = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                BorderThickness           = new Thickness(0),
                Width                     = width,
                Height                    = 26,
                Padding                   = new Thickness(4, 0, 4, 0),
                FontSize                  = 11,
                Cursor                    = System.Windows.Input.Cursors.Hand,
            };
            return b;
        }

        /// <summary>
        /// Editor field for one stop value. Its colours match C_INPUT, C_TEXT and C_BORDER but are
        /// built as new brushes for each box.
        /// </summary>
        private static TextBox NumBox(string value) =>
            new TextBox
            {
                Text                         = value,
                Width                        = 48,
                Background                   = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                Foreground                   = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                CaretBrush                   = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                BorderBrush                  = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                BorderThickness              = new Thickness(1),
                FontSize                     = 10.5,
                Height                       = 22,
                Padding                      = new Thickness(4, 0, 4, 0),
                VerticalContentAlignment     = VerticalAlignment.Center,
                Margin                       = new Thickness(0, 0, 4, 0)
            };

        /// <summary>
        /// Shows a modal name prompt and returns the typed text untrimmed, or null if the window is
        /// closed any way other than OK.
        /// </summary>
        private static string PromptName(string title, string label, string def)
        {
            var dlg = new Window
            {
                Title                 = title,
                Width                 = 340,
                Height                = 174,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background            = new SolidColorBrush(Color.FromRgb(36, 36, 36)),
                ResizeMode            = ResizeMode.NoResize,
                WindowStyle           = WindowStyle.SingleBorderWindow,
            };

            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(new TextBlock { Text = label, Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)), FontSize = 11, Margin = new Thickness(0, 0, 0, 6) });

            var tb = new TextBox
            {
                Text                         = def,
                Background                   = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                Foreground                   = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                CaretBrush                   = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                BorderBrush                  = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                BorderThickness              = new Thickness(1),
                FontSize                     = 11,
                Height                       = 26,
                Padding                      = new Thickness(6, 0, 6, 0),
                VerticalContentAlignment     = VerticalAlignment.Center
            };
            // The default text starts selected, so typing replaces it.
            tb.SelectAll();
            panel.Children.Add(tb);

            var btnOk = new Button
            {
                Content         = "OK",
                Width           = 70, Height = 26,
                Margin          = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Background      = new SolidColorBrush(Color.FromRgb(0, 120, 215)),
                Foreground      = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                BorderThickness = new Thickness(0),
                Cursor          = System.Windows.Input.Cursors.Hand,
            };
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            btnOk.Click += (s, e) => { dlg.DialogResult = true; };
            panel.Children.Add(btnOk);
            dlg.Content = Util.WrapWithLogo(panel, true);

            // Focus is requested before ShowDialog so the text box has the caret once the window
            // opens.
            tb.Focus();
            if (dlg.ShowDialog() != true) return null;
            return tb.Text;
        }
    }
}
