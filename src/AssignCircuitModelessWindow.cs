/*
 * Runs a modeless, always-on-top WPF form beside Revit for numbering electrical circuits, in two
 * modes that share one status bar and one action button. Assign mode sends a panel and circuit
 * number for the current Revit selection, or a spare/space request that needs no selection. Change
 * Panel mode lists circuits from the selection in a grid so that each row can get a new panel
 * and/or number. The form writes nothing to the model itself: it fills request properties on
 * handler objects and raises their ExternalEvents, and its public methods take the results back. A
 * Revit Idling hook fingerprints the selection and raises the selection event when it changes, and
 * GetOrCreate keeps a single shared instance until the window closes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;

namespace DRABEBEX
{
    /// <summary>
    /// The constructor builds the whole form in code and puts both mode sections in one StackPanel.
    /// SetMode only toggles their visibility, so inputs in the hidden section keep their values
    /// while the other mode is shown.
    /// </summary>
    internal class AssignCircuitModelessWindow : Window
    {
        /// <summary>
        /// These are the Assign-mode event and handler supplied by the caller. The same handler
        /// object is reused for every click, so OnAssignClick sets or clears every request property
        /// it relies on before each Raise.
        /// </summary>
        private readonly ExternalEvent _extEvent;
        private readonly AssignCircuitExternalEventHandler _handler;
        private readonly UIApplication _uiApp;

        private ComboBox _cmbPanel;
        private TextBox _txtNumber;
        private CheckBox _chkPhase;
        private CheckBox _chkSkipParam;
        private Button _btnAssign;
        private TextBlock _lblStatus;
        private Border _statusBorder;
        private TextBlock _lblCurrentCircuit;
        private TextBlock _lblCurrentPanel;
        private AssignCircuitSelectionHandler _selHandler;
        private ExternalEvent _selEvent;

        /// <summary>
        /// Static brushes are created once and shared by every instance of the window.
        /// </summary>
        private static readonly SolidColorBrush BG = Util.Rgb(30, 30, 30);
        private static readonly SolidColorBrush PANEL = Util.Rgb(45, 45, 45);
        private static readonly SolidColorBrush TEXT = Util.Rgb(220, 220, 220);
        private static readonly SolidColorBrush SUB = Util.Rgb(80, 80, 80);
        private static readonly SolidColorBrush BLUE = Util.Rgb(0, 120, 215);
        private static readonly SolidColorBrush GREEN = Util.Rgb(40, 167, 69);
        private static readonly SolidColorBrush RED = Util.Rgb(200, 50, 50);

        /// <summary>
        /// Static, so the last panel used survives closing the window and preselects that panel in
        /// the next window created in the same Revit session.
        /// </summary>
        private static string _lastPanelName = null;

        // ── Assign / Change Panel mode ──
        private const string KeepPanelLabel = "(Keep current panel)";
        /// <summary>
        /// Selects which section is visible. It also decides whether the shared button runs
        /// OnAssignClick's own path or OnChangeClick, and which rule Validate applies.
        /// </summary>
        private bool _changeMode;
        private StackPanel _assignSection;
        private StackPanel _changeSection;
        private Border _tabAssign, _tabChange;
        private DataGrid _chgGrid;
        /// <summary>
        /// Bound as the grid's ItemsSource, so Clear and Add in UpdateChangeList redraw the rows
        /// directly.
        /// </summary>
        private ObservableCollection<ChangeCircuitRow> _chgRows = new ObservableCollection<ChangeCircuitRow>();
        /// <summary>
        /// This one list instance feeds every row's New Panel combo and the bulk combo. Its first
        /// entry is always KeepPanelLabel.
        /// </summary>
        private List<string> _panelNames;
        /// <summary>
        /// Maps each display key in _panelNames to its panel element. OnChangeClick resolves a
        /// row's chosen name through this map.
        /// </summary>
        private Dictionary<string, FamilyInstance> _panelByName;
        private ComboBox _cmbChgAllPanel;
        private TextBox _txtChgStart;
        private TextBlock _lblChgCount;
        private CheckBox _chkChgPhase;
        private CheckBox _chkChgSkipParam;
        private ChangeCircuitExternalEventHandler _chgHandler;
        private ExternalEvent _chgEvent;
        private TextBlock _lblParam;
        private ChangeParamExternalEventHandler _paramHandler;
        private ExternalEvent _paramEvent;
        /// <summary>
        /// The last selection fingerprint seen by OnRevitIdling. The selection event is raised only
        /// when a new fingerprint differs from it.
        /// </summary>
        private string _lastSelKey;
        /// <summary>
        /// Set only by GetOrCreate and cleared in the Closed handler. A window built directly with
        /// new is not tracked here.
        /// </summary>
        private static AssignCircuitModelessWindow _instance;

        public AssignCircuitModelessWindow(
            List<FamilyInstance> panels,
            ExternalEvent extEvent,
            AssignCircuitExternalEventHandler handler,
            UIApplication uiApp,
            string currentCircuit = null, string currentPanel = null)
        {
            _extEvent = extEvent;
            _handler = handler;
            _uiApp = uiApp;
            // Gives the Assign handler a back-reference to this window. The Closed handler sets it
            // to null again.
            handler._window = this;

            Title = "Assign Circuit Number";
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Topmost with no taskbar entry keeps this modeless window in front of Revit while the
            // user picks elements in the model.
            Topmost = true;
            Background = BG;
            Foreground = TEXT;
            ShowInTaskbar = false;
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            var sp = new StackPanel { Margin = new Thickness(14) };

            // ── Current assignment info box (gray) ──
            var infoBox = new Border
            {
                Background = Util.Rgb(40, 40, 40),
                BorderBrush = SUB,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, 14),
                Padding = new Thickness(10, 8, 10, 8)
            };
            var infoStack = new StackPanel();
            infoStack.Children.Add(new TextBlock
            {
                Text = "Current Assignment",
                Foreground = SUB,
                FontSize = 10,
                Margin = new Thickness(0, 0, 0, 4)
            });
            var infoGrid = new Grid();
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            infoGrid.RowDefinitions.Add(new RowDefinition());
            infoGrid.RowDefinitions.Add(new RowDefinition());
            // An empty or null value shows as an em dash, the same rule UpdateCurrentAssignment
            // applies later.
            _lblCurrentCircuit = MakeInfoVal(currentCircuit);
            _lblCurrentPanel   = MakeInfoVal(currentPanel);
            AddInfoRow(infoGrid, 0, "Circuit:", _lblCurrentCircuit);
            AddInfoRow(infoGrid, 1, "Panel:",   _lblCurrentPanel);
            infoStack.Children.Add(infoGrid);
            infoBox.Child = infoStack;
            sp.Children.Add(infoBox);

            // ── Mode tabs: Assign / Change Panel ──
            var modeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            _tabAssign = MakeModeTab("Assign", () => SetMode(false));
            _tabChange = MakeModeTab("Change Panel", () => SetMode(true));
            modeRow.Children.Add(_tabAssign);
            modeRow.Children.Add(_tabChange);
            sp.Children.Add(modeRow);

            // ── Assign section ──
            _assignSection = new StackPanel();
            _assignSection.Children.Add(Lbl("Distribution Panel"));

            _cmbPanel = new ComboBox
            {
                Margin = new Thickness(0, 4, 0, 12),
                Height = 28,
                Background = PANEL, Foreground = TEXT,
                BorderThickness = new Thickness(0)
            };
            // Preselects the first panel unless one matches the remembered name. The loop keeps
            // overwriting defaultIdx, so the last match wins: with "DB-1" remembered and matching
            // items at 0 and 3, index 3 is selected.
            int defaultIdx = 0;
            for (int i = 0; i < panels.Count; i++)
            {
                // Tag carries the FamilyInstance itself. OnAssignClick reads the panel from it
                // instead of looking up the displayed name.
                _cmbPanel.Items.Add(new ComboBoxItem
                {
                    Content = panels[i].Name,
                    Tag = panels[i],
                    Background = PANEL, Foreground = TEXT
                });
                if (panels[i].Name == _lastPanelName)
                    defaultIdx = i;
            }
            if (_cmbPanel.Items.Count > 0)
                _cmbPanel.SelectedIndex = defaultIdx;
            _assignSection.Children.Add(_cmbPanel);

            _assignSection.Children.Add(Lbl("Circuit Number"));

            _txtNumber = new TextBox
            {
                Margin = new Thickness(0, 4, 0, 16),
                Height = 28
            };
            // Every keystroke re-runs Validate, which enables Assign once the text is not blank.
            _txtNumber.TextChanged += (s, e) => Validate();
            _assignSection.Children.Add(_txtNumber);

            // The phase-label choice is saved through AssignCircuitPrefs on each toggle and read
            // back here, so it carries over to new windows. The skip-parameter box below is not
            // saved and starts unchecked every time.
            _chkPhase = new CheckBox
            {
                Content = "Add Phase Label  (1R 2R 3Y 4Y 5B 6B …)",
                Foreground = TEXT,
                Margin = new Thickness(0, 0, 0, 8),
                IsChecked = AssignCircuitPrefs.Get("AddPhase", false),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            _chkPhase.Checked   += (s_, e_) => AssignCircuitPrefs.Set("AddPhase", true);
            _chkPhase.Unchecked += (s_, e_) => AssignCircuitPrefs.Set("AddPhase", false);
            _assignSection.Children.Add(_chkPhase);

            _chkSkipParam = new CheckBox
            {
                Content = "Don't write Circuit Number parameter",
                Foreground = TEXT,
                Margin = new Thickness(0, 0, 0, 16),
                IsChecked = false,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            _assignSection.Children.Add(_chkSkipParam);

            _assignSection.Children.Add(new TextBlock
            {
                Text = "Select elements in Revit, then click Assign.\n" +
                       "Window stays open — select new elements and assign again.\n" +
                       "Numbers only (15, 11-13) = slot.  Names with letters (RYB15) = label only.\n" +
                       "Spare / Space (no selection):  SPARE 15  |  SPACE 15-18  |  SPARE ALL",
                Foreground = SUB,
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });

            sp.Children.Add(_assignSection);

            // ── Change Panel section (hidden by default) ──
            _changeSection = new StackPanel { Visibility = Visibility.Collapsed };

            // Panel names may repeat, and the grid combos bind by string, so each name that is
            // already taken gets its element id appended. Two panels named "DB-1" become "DB-1"
            // and "DB-1  [id]", where id is the second element's id.
            _panelNames = new List<string> { KeepPanelLabel };
            _panelByName = new Dictionary<string, FamilyInstance>();
            foreach (var p in panels)
            {
                string key = p.Name;
                if (_panelByName.ContainsKey(key))
                    key = p.Name + "  [" + p.Id + "]";
                _panelByName[key] = p;
                _panelNames.Add(key);
            }

            _lblChgCount = new TextBlock
            {
                Text = "No circuits in the current selection",
                Foreground = SUB, FontSize = 11,
                Margin = new Thickness(0, 0, 0, 6)
            };
            _changeSection.Children.Add(_lblChgCount);

            // The grid is read-only for DataGrid editing, yet its New Panel and New Circuit #
            // cells stay usable, because their CellTemplate holds live controls bound two-way.
            _chgGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                IsReadOnly = true,
                ItemsSource = _chgRows,
                Height = 240,
                Background = Util.Rgb(35, 35, 40),
                Foreground = TEXT,
                BorderBrush = SUB,
                RowBackground = Util.Rgb(42, 42, 48),
                AlternatingRowBackground = Util.Rgb(50, 50, 58),
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = SUB,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                SelectionMode = DataGridSelectionMode.Single,
                CanUserSortColumns = false,
                FontSize = 11
            };
            _chgGrid.ColumnHeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            _chgGrid.ColumnHeaderStyle.Setters.Add(new Setter(Control.BackgroundProperty, Util.Rgb(30, 30, 34)));
            _chgGrid.ColumnHeaderStyle.Setters.Add(new Setter(Control.ForegroundProperty, Util.Rgb(150, 150, 150)));
            _chgGrid.ColumnHeaderStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
            _chgGrid.ColumnHeaderStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));

            // Builds a display-only star-width column. Long text is cut with an ellipsis, and the
            // tooltip binds to the same path so the full value is still readable.
            Func<string, string, double, DataGridTextColumn> roCol = (header, path, w) =>
            {
                var tc = new DataGridTextColumn
                {
                    Header = header,
                    Binding = new System.Windows.Data.Binding(path),
                    IsReadOnly = true,
                    Width = new DataGridLength(w, DataGridLengthUnitType.Star)
                };
                var es = new Style(typeof(TextBlock));
                es.Setters.Add(new Setter(TextBlock.ForegroundProperty, TEXT));
                es.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(4, 3, 4, 3)));
                es.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
                es.Setters.Add(new Setter(ToolTipProperty, new System.Windows.Data.Binding(path)));
                tc.ElementStyle = es;
                return tc;
            };

            // Star widths share the grid width in proportion. With 1.4, 0.6, 1.6, 0.9 and 2.4,
            // totalling 6.9, the Result column gets 2.4/6.9, about 35%.
            _chgGrid.Columns.Add(roCol("Current Panel", "CurrentPanel", 1.4));
            _chgGrid.Columns.Add(roCol("Circuit #",    "CurrentNumber", 0.6));

            var panelCol = new DataGridTemplateColumn { Header = "New Panel", Width = new DataGridLength(1.6, DataGridLengthUnitType.Star) };
            var cmbFactory = new FrameworkElementFactory(typeof(ComboBox));
            cmbFactory.SetValue(ComboBox.ItemsSourceProperty, _panelNames);
            cmbFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
            cmbFactory.SetValue(FrameworkElement.HeightProperty, 24.0);
            // SelectedItem binds to the row's NewPanelName string, so that value has to be one of
            // the _panelNames entries for the combo to show it. The PropertyChanged trigger writes
            // each pick straight to the row.
            cmbFactory.SetBinding(Selector.SelectedItemProperty,
                new System.Windows.Data.Binding("NewPanelName") { Mode = System.Windows.Data.BindingMode.TwoWay,
                                                                  UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            panelCol.CellTemplate = new DataTemplate { VisualTree = cmbFactory };
            _chgGrid.Columns.Add(panelCol);

            var numCol = new DataGridTemplateColumn { Header = "New Circuit #", Width = new DataGridLength(0.9, DataGridLengthUnitType.Star) };
            var txtFactory = new FrameworkElementFactory(typeof(TextBox));
            txtFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
            txtFactory.SetValue(FrameworkElement.HeightProperty, 24.0);
            txtFactory.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            // With the PropertyChanged trigger, each keystroke updates NewNumber at once, and
            // OnChgRowChanged can then re-run Validate.
            txtFactory.SetBinding(TextBox.TextProperty,
                new System.Windows.Data.Binding("NewNumber") { Mode = System.Windows.Data.BindingMode.TwoWay,
                                                               UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            numCol.CellTemplate = new DataTemplate { VisualTree = txtFactory };
            _chgGrid.Columns.Add(numCol);

            _chgGrid.Columns.Add(roCol("Result", "Status", 2.4));

            _changeSection.Children.Add(_chgGrid);

            // Bulk-fill row
            var bulkRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
            _cmbChgAllPanel = new ComboBox
            {
                Width = 230, Height = 26, Margin = new Thickness(0, 0, 6, 0),
                Background = PANEL, Foreground = TEXT, BorderThickness = new Thickness(0),
                ItemsSource = _panelNames, SelectedIndex = 0
            };
            bulkRow.Children.Add(_cmbChgAllPanel);
            bulkRow.Children.Add(MiniBtn("Set panel for all", 130, () =>
            {
                // With nothing picked in the bulk combo, every row falls back to KeepPanelLabel.
                string p = _cmbChgAllPanel.SelectedItem as string ?? KeepPanelLabel;
                foreach (var r in _chgRows) r.NewPanelName = p;
            }));
            _txtChgStart = new TextBox
            {
                Width = 60, Height = 26, Margin = new Thickness(16, 0, 6, 0),
                ToolTip = "Start number"
            };
            bulkRow.Children.Add(_txtChgStart);
            // Numbers the rows in grid order from the start value. With start 10 and three rows,
            // the post-increment gives "10", "11" and "12". A non-integer start shows an error and
            // leaves the rows unchanged.
            bulkRow.Children.Add(MiniBtn("Sequential #", 100, () =>
            {
                int start;
                if (!int.TryParse((_txtChgStart.Text ?? "").Trim(), out start))
                {
                    ShowResult(false, "⚠  Enter a numeric start value for the sequential numbering.");
                    return;
                }
                int i = 0;
                foreach (var r in _chgRows) r.NewNumber = (start + i++).ToString();
            }));
            _changeSection.Children.Add(bulkRow);

            _chkChgPhase = new CheckBox
            {
                Content = "Add Phase Label  (1R 2R 3Y 4Y 5B 6B …)",
                Foreground = TEXT,
                Margin = new Thickness(0, 0, 0, 6),
                IsChecked = AssignCircuitPrefs.Get("ChgAddPhase", false),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            _chkChgPhase.Checked   += (s_, e_) => AssignCircuitPrefs.Set("ChgAddPhase", true);
            _chkChgPhase.Unchecked += (s_, e_) => AssignCircuitPrefs.Set("ChgAddPhase", false);
            _changeSection.Children.Add(_chkChgPhase);

            _chkChgSkipParam = new CheckBox
            {
                Content = "Don't write Circuit Number parameter",
                Foreground = TEXT,
                Margin = new Thickness(0, 0, 0, 10),
                IsChecked = false,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            _changeSection.Children.Add(_chkChgSkipParam);

            _changeSection.Children.Add(new TextBlock
            {
                Text = "Select circuits (or elements on them) in Revit — each one gets a row. " +
                       "Pick a New Panel and/or type a New Circuit # per row, then click Change Panel.\n" +
                       "Leave New Circuit # empty to only move a circuit to another panel.",
                Foreground = SUB,
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });

            sp.Children.Add(_changeSection);

            // ── Status bar (shared) ──
            _lblStatus = new TextBlock { Foreground = TEXT, FontSize = 11, TextWrapping = TextWrapping.Wrap };
            _statusBorder = new Border
            {
                Background       = Util.Rgb(45, 45, 45),
                BorderBrush      = SUB,
                BorderThickness  = new Thickness(1),
                CornerRadius     = new CornerRadius(3),
                Padding          = new Thickness(8, 6, 8, 6),
                Margin           = new Thickness(0, 0, 0, 12),
                Child            = _lblStatus,
                Visibility       = Visibility.Collapsed
            };
            sp.Children.Add(_statusBorder);

            // ── Buttons ──
            var actRow = new StackPanel
            {
                Orientation        = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // Starts disabled, and Validate alone decides its state from then on. In Change Panel
            // mode the same button is relabelled and routed to OnChangeClick.
            _btnAssign = new Button
            {
                Content    = "Assign",
                Width      = 90, Height = 28,
                Margin     = new Thickness(0, 0, 8, 0),
                Background = BLUE, Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                IsEnabled  = false,  // enabled once number is typed
                Template   = Util.MakeDarkButtonTemplate(BLUE, Brushes.White, Util.Rgb(60,60,60), Util.Rgb(120,120,120))
            };
            _btnAssign.Click += OnAssignClick;

            var btnClose = new Button
            {
                Content    = "Close",
                Width      = 80, Height = 28,
                Background = Util.Rgb(60, 60, 60), Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            btnClose.Click += (s, e) => Close();

            actRow.Children.Add(_btnAssign);
            actRow.Children.Add(btnClose);

            var btnParam = new Button
            {
                Content    = "Change Parameter",
                Width      = 140, Height = 28,
                Background = Util.Rgb(60, 60, 60), Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor     = System.Windows.Input.Cursors.Hand,
                ToolTip    = "Choose which project parameter receives the circuit number",
                Template   = Util.MakeDarkButtonTemplate(Util.Rgb(60, 60, 60), Brushes.White, Util.Rgb(45, 45, 45), Util.Rgb(120, 120, 120))
            };
            // Shows a neutral "waiting" status, then raises the parameter-picker event.
            // OnParamChanged refreshes the parameter label from the static ParamName.
            btnParam.Click += (s, e) =>
            {
                _lblStatus.Text = "Choose the parameter in the dialog…";
                _lblStatus.Foreground = TEXT;
                _statusBorder.Background = Util.Rgb(45, 45, 45);
                _statusBorder.BorderBrush = SUB;
                _statusBorder.Visibility = Visibility.Visible;
                _paramEvent.Raise();
            };

            // LastChildFill is false, so the parameter button stays docked left and the
            // Assign/Close row stays docked right, instead of the last child stretching across.
            var btnDock = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(btnParam, Dock.Left);
            DockPanel.SetDock(actRow, Dock.Right);
            btnDock.Children.Add(btnParam);
            btnDock.Children.Add(actRow);

            sp.Children.Add(btnDock);

            // Reads the static ParamName when built. An empty name also forces SkipParam on in
            // both request paths.
            _lblParam = new TextBlock
            {
                Text = "Parameter:  " + AssignCircuitExternalEventHandler.ParamName,
                Foreground = SUB, FontSize = 10,
                Margin = new Thickness(0, 8, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            sp.Children.Add(_lblParam);

            Content = Util.WrapWithLogo(sp, true);

            // Selection-change handler and its ExternalEvent
            _selHandler = new AssignCircuitSelectionHandler { Window = this };
            _selEvent = ExternalEvent.Create(_selHandler);

            // Change-circuit handler and its ExternalEvent
            _chgHandler = new ChangeCircuitExternalEventHandler { _window = this };
            _chgEvent = ExternalEvent.Create(_chgHandler);

            // Parameter-picker handler and its ExternalEvent
            _paramHandler = new ChangeParamExternalEventHandler { _window = this };
            _paramEvent = ExternalEvent.Create(_paramHandler);

            // After layout, watch the Revit selection through the Idling event.
            Loaded += (s, e) =>
            {
                _uiApp.Idling += OnRevitIdling;
                _tabAssign.Background = BLUE;
                _txtNumber.Focus();
                Validate();
            };
            // Unhooking Idling stops Revit from calling into a closed window. Nulling the handler
            // back-references and _instance means later events find no window, and GetOrCreate
            // builds a new one.
            Closed += (s, e) =>
            {
                _uiApp.Idling -= OnRevitIdling;
                _selHandler.Window = null;
                if (_chgHandler != null) _chgHandler._window = null;
                if (_paramHandler != null) _paramHandler._window = null;
                handler._window = null;
                _instance = null;
            };
        }

        /// <summary>
        /// Refreshes the parameter label from AssignCircuitExternalEventHandler.ParamName before
        /// showing the outcome.
        /// </summary>
        public void OnParamChanged(bool ok, string msg)
        {
            _lblParam.Text = "Parameter:  " + AssignCircuitExternalEventHandler.ParamName;
            ShowResult(ok, msg);
        }

        private void OnAssignClick(object sender, RoutedEventArgs e)
        {
            // The shared button means Change Panel clicks arrive here too.
            if (_changeMode) { OnChangeClick(); return; }
            if (_cmbPanel.SelectedItem == null) return;

            // The selected item is always a ComboBoxItem whose Tag holds the panel, as built in
            // the constructor.
            FamilyInstance panel = (FamilyInstance)((ComboBoxItem)_cmbPanel.SelectedItem).Tag;
            _lastPanelName = panel.Name;   // remember for next panel cycle

            bool spareSpace, spareAll; List<int> spareSlots;
            // Text that parses as a spare/space request (for example "SPARE 15" or "SPARE ALL")
            // goes out with only the panel and the text. No Revit selection is needed, and the
            // Current Assignment labels are left as they were.
            if (DrabebexCircuitCell.TryParseSpareRequest(_txtNumber.Text.Trim(),
                                                     out spareSpace, out spareSlots, out spareAll))
            {
                _handler.ChosenPanel = panel;
                _handler.SpareText   = _txtNumber.Text.Trim();
                _btnAssign.IsEnabled = false;
                _lblStatus.Text = "Working…";
                _lblStatus.Foreground = TEXT;
                _statusBorder.Visibility = Visibility.Visible;
                _extEvent.Raise();
                return;
            }
            // Clears any spare text left from an earlier click on the reused handler, so a normal
            // assignment is not taken for a spare request.
            _handler.SpareText = null;

            // Any null link in the chain, such as no active document, yields an empty list, which
            // the next check reports as "no selection".
            List<ElementId> ids = _uiApp.ActiveUIDocument?.Selection?.GetElementIds()?.ToList()
                                  ?? new List<ElementId>();

            if (ids.Count == 0)
            {
                ShowResult(false, "⚠  No elements selected in Revit. Select elements first, then click Assign.");
                return;
            }

            // The Current Assignment box is updated as soon as the request is sent, before the
            // handler has run.
            _lblCurrentCircuit.Text = _txtNumber.Text.Trim();
            _lblCurrentPanel.Text   = panel.Name;

            _handler.ChosenPanel = panel;
            _handler.CircuitNumber = _txtNumber.Text.Trim();
            _handler.AddPhaseLabel = _chkPhase.IsChecked == true;
            // Skips the parameter write when the user asks for it, or when no parameter name has
            // been chosen.
            _handler.SkipParam = _chkSkipParam.IsChecked == true
                                 || string.IsNullOrEmpty(AssignCircuitExternalEventHandler.ParamName);
            _handler.SelectedIds   = ids;

            // Disable while running so rapid clicks don't queue multiple events
            _btnAssign.IsEnabled = false;
            _lblStatus.Text = "Working…";
            _lblStatus.Foreground = TEXT;
            _statusBorder.Visibility = Visibility.Visible;
            _extEvent.Raise();
        }

        /// <summary>
        /// Paints the status green or red, re-enables the button and then runs Validate. The order
        /// matters: Validate has the final word, so a blank number or unchanged rows leave the
        /// button disabled even after success.
        /// </summary>
        public void ShowResult(bool success, string msg)
        {
            _statusBorder.Visibility = Visibility.Visible;
            _statusBorder.Background = success ? Util.Rgb(20, 60, 30) : Util.Rgb(60, 20, 20);
            _statusBorder.BorderBrush = success ? GREEN : RED;
            _lblStatus.Foreground = success ? GREEN : RED;
            _lblStatus.Text = msg;
            _btnAssign.IsEnabled = true;
            Validate();
        }

        /// <summary>
        /// Returns early until the button exists.
        /// </summary>
        private void Validate()
        {
            if (_btnAssign == null) return;
            if (_changeMode)
            {
                // In Change Panel mode, the button is enabled while at least one row has a change
                // that RowHasChange accepts.
                _btnAssign.IsEnabled = _chgRows.Any(RowHasChange);
            }
            else
            {
                // In Assign mode, a selected panel and non-blank text are required: "15" enables
                // the button, while "" or "  " does not.
                _btnAssign.IsEnabled = _cmbPanel?.SelectedItem != null
                                       && !string.IsNullOrWhiteSpace(_txtNumber?.Text);
            }
        }

        /// <summary>
        /// A row counts as changed when it names a real panel (not empty and not KeepPanelLabel) or
        /// has a non-whitespace number.
        /// </summary>
        private static bool RowHasChange(ChangeCircuitRow r)
        {
            bool panelChanged = !string.IsNullOrEmpty(r.NewPanelName) && r.NewPanelName != KeepPanelLabel;
            bool numChanged   = !string.IsNullOrWhiteSpace(r.NewNumber);
            return panelChanged || numChanged;
        }

        /// <summary>
        /// A Border with a mouse-up handler acts as the tab. SetMode and Loaded set its background
        /// to mark the active mode.
        /// </summary>
        private Border MakeModeTab(string text, System.Action onClick)
        {
            var lbl = new TextBlock
            {
                Text = text,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var tab = new Border
            {
                MinWidth = 90, Height = 26,
                Padding = new Thickness(12, 0, 12, 0),
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 6, 0),
                Child = lbl
            };
            tab.Background = PANEL;
            tab.Cursor = System.Windows.Input.Cursors.Hand;
            tab.MouseLeftButtonUp += (s, e) => onClick();
            return tab;
        }

        /// <summary>
        /// A small dark button used in the bulk-fill row. Clicking runs the given action.
        /// </summary>
        private Button MiniBtn(string text, double width, System.Action onClick)
        {
            var b = new Button
            {
                Content = text,
                Width = width, Height = 26,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Template = Util.MakeDarkButtonTemplate(Util.Rgb(70, 70, 70), Brushes.White,
                                                       Util.Rgb(60, 60, 60), Util.Rgb(120, 120, 120))
            };
            b.Click += (s, e) => onClick();
            return b;
        }

        /// <summary>
        /// Switches section visibility, tab colours, title, width and button label. Height follows
        /// on its own because SizeToContent is Height.
        /// </summary>
        private void SetMode(bool change)
        {
            _changeMode = change;
            _assignSection.Visibility = change ? Visibility.Collapsed : Visibility.Visible;
            _changeSection.Visibility = change ? Visibility.Visible : Visibility.Collapsed;
            _tabAssign.Background = change ? PANEL : BLUE;
            _tabChange.Background = change ? BLUE : PANEL;
            Title = change ? "Change Panel" : "Assign Circuit Number";
            Width = change ? 720 : 380;
            _btnAssign.Content = change ? "Change Panel" : "Assign";
            _btnAssign.Width = change ? 120 : 90;
            // Hides the previous mode's status so it is not read as a result for the new mode.
            _statusBorder.Visibility = Visibility.Collapsed;
            Validate();
            if (change) _selEvent.Raise();   // populate with the current selection
        }

        /// <summary>
        /// Replaces all rows with the circuits passed in. Handlers are detached from the old rows
        /// first, so dropped rows no longer reach Validate. Each new row starts at KeepPanelLabel
        /// with an empty number, so RowHasChange is false and Validate disables the button until
        /// the user edits a row.
        /// </summary>
        public void UpdateChangeList(List<ChangeCircuitInfo> list)
        {
            foreach (var r in _chgRows)
                r.PropertyChanged -= OnChgRowChanged;
            _chgRows.Clear();
            foreach (var c in list)
            {
                var r = new ChangeCircuitRow
                {
                    CircuitId     = c.Id,
                    CurrentPanel  = c.Panel,
                    CurrentNumber = c.Number,
                    NewPanelName  = KeepPanelLabel,
                    NewNumber     = ""
                };
                r.PropertyChanged += OnChgRowChanged;
                _chgRows.Add(r);
            }
            // With 3 circuits the label reads "3 circuit(s) in the selection".
            _lblChgCount.Text = list.Count == 0
                ? "No circuits in the current selection"
                : list.Count + " circuit(s) in the selection";
            Validate();
        }

        /// <summary>
        /// Only edits to the two input properties affect whether the button is enabled. Changes to
        /// Status or the current values do not re-run Validate.
        /// </summary>
        private void OnChgRowChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "NewPanelName" || e.PropertyName == "NewNumber")
                Validate();
        }

        /// <summary>
        /// Builds one request per row with a real change. The panel comes from _panelByName, and
        /// the number is trimmed, so "  " counts as no number.
        /// </summary>
        private void OnChangeClick()
        {
            var reqs = new List<ChangeCircuitRequest>();
            foreach (var r in _chgRows)
            {
                FamilyInstance newPanel = null;
                // A name missing from _panelByName leaves newPanel null, and such a row is sent
                // only if it also has a number.
                if (!string.IsNullOrEmpty(r.NewPanelName) && r.NewPanelName != KeepPanelLabel)
                    _panelByName.TryGetValue(r.NewPanelName, out newPanel);
                string newNum = (r.NewNumber ?? "").Trim();
                // A row with neither a new panel nor a number is skipped. If every row is skipped,
                // an error is shown and no event is raised.
                if (newPanel == null && newNum.Length == 0) continue;
                reqs.Add(new ChangeCircuitRequest
                {
                    CircuitId = r.CircuitId,
                    NewPanel  = newPanel,
                    NewNumber = newNum
                });
            }
            if (reqs.Count == 0)
            {
                ShowResult(false,
                    "⚠  Nothing to change. Select circuits in Revit, then set a New Panel and/or New Circuit # on at least one row.");
                return;
            }

            // Clears every row's old Result text before the run, so the only results shown
            // afterwards are the ones ShowChangeResults writes back.
            foreach (var r in _chgRows) r.Status = "";
            _chgHandler.Requests = reqs;
            _chgHandler.AddPhaseLabel = _chkChgPhase.IsChecked == true;
            // Uses the same rule as Assign mode: the parameter write is skipped when the box is
            // checked or no parameter name is set.
            _chgHandler.SkipParam = _chkChgSkipParam.IsChecked == true
                                    || string.IsNullOrEmpty(AssignCircuitExternalEventHandler.ParamName);

            _btnAssign.IsEnabled = false;
            _lblStatus.Text = "Working…";
            _lblStatus.Foreground = TEXT;
            _statusBorder.Background = Util.Rgb(45, 45, 45);
            _statusBorder.BorderBrush = SUB;
            _statusBorder.Visibility = Visibility.Visible;
            _chgEvent.Raise();
        }

        /// <summary>
        /// Writes each result line to the row with the same CircuitId, skipping results that have
        /// no row. It then hands the overall outcome to ShowResult.
        /// </summary>
        public void ShowChangeResults(bool success, string msg, List<ChangeCircuitResult> results)
        {
            if (results != null)
            {
                foreach (var res in results)
                {
                    // Matches by CircuitId, so results can arrive in any order. When several rows
                    // share an id, only the first is updated.
                    var row = _chgRows.FirstOrDefault(r => r.CircuitId == res.CircuitId);
                    if (row == null) continue;
                    row.Status = res.Line;
                    if (res.Ok)
                    {
                        // Reflect the change so a follow-up change starts from the new state
                        row.CurrentPanel  = res.FinalPanel;
                        row.CurrentNumber = res.FinalNumber;
                        // Resetting the inputs makes RowHasChange false for rows that succeeded,
                        // so Validate disables the button until the user enters a new change.
                        row.NewPanelName  = KeepPanelLabel;
                        row.NewNumber     = "";
                    }
                }
            }
            ShowResult(success, msg);
        }

        /// <summary>
        /// Runs on each Revit Idling event while the window is open. It raises the selection event
        /// only when the selection fingerprint changes, and any exception here is swallowed.
        /// </summary>
        private void OnRevitIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            try
            {
                var uiDoc = _uiApp.ActiveUIDocument;
                if (uiDoc == null) return;

                // Build a fingerprint from element count + all IDs + title so we can
                // detect actual selection changes without keeping a full ID set.
                var ids = uiDoc.Selection.GetElementIds();
                int count = ids.Count;
                // With two ids whose hash codes are 5 and 7, fp goes 2, then 2*31+5 = 67, then
                // 67*31+7 = 2084. The key is then "Title|2084". The arithmetic wraps rather than
                // throwing in C#'s default unchecked context.
                int fp = count;
                foreach (var id in ids) fp = fp * 31 + id.GetHashCode();
                // Including the document title lets switching to another document with a matching
                // fingerprint still count as a change.
                string key = uiDoc.Document.Title + "|" + fp;

                if (key == _lastSelKey) return;
                _lastSelKey = key;

                // The key is stored before Raise, so later Idling calls with the same selection do
                // not queue the event again.
                _selEvent.Raise();
            }
            catch { /* document might be closing — ignore */ }
        }

        /// <summary>
        /// Checks and disables both skip-parameter boxes, one per mode, so every later request from
        /// this window skips the parameter write.
        /// </summary>
        public void ForceSkipParam()
        {
            // Lock and pre-check "don't write parameter".
            // Clears automatically when a new window is created.
            try
            {
                if (_chkSkipParam != null)
                {
                    _chkSkipParam.IsChecked = true;
                    _chkSkipParam.IsEnabled = false;
                }
                if (_chkChgSkipParam != null)
                {
                    _chkChgSkipParam.IsChecked = true;
                    _chkChgSkipParam.IsEnabled = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Null or empty values show an em dash, matching how the info box was first filled.
        /// </summary>
        public void UpdateCurrentAssignment(string circuit, string panel)
        {
            _lblCurrentCircuit.Text = string.IsNullOrEmpty(circuit) ? "—" : circuit;
            _lblCurrentPanel.Text   = string.IsNullOrEmpty(panel) ? "—" : panel;
        }

        /// <summary>
        /// A read-only view of _changeMode for code outside the window.
        /// </summary>
        public bool ChangeModeActive { get { return _changeMode; } }

        /// <summary>
        /// Section caption in the main text colour with a small gap below.
        /// </summary>
        private TextBlock Lbl(string text) =>
            new TextBlock { Text = text, Foreground = TEXT, Margin = new Thickness(0, 0, 0, 2) };

        /// <summary>
        /// Builds a bold value label for the Current Assignment box. The fields kept from it are
        /// rewritten later by OnAssignClick and UpdateCurrentAssignment.
        /// </summary>
        private TextBlock MakeInfoVal(string value) =>
            new TextBlock
            {
                Text = string.IsNullOrEmpty(value) ? "—" : value,
                Foreground = TEXT,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };

        /// <summary>
        /// Puts the grey caption in the auto-width column 0 and the value in the star column 1 of
        /// the given row.
        /// </summary>
        private void AddInfoRow(Grid grid, int row, string label, TextBlock val)
        {
            var lbl = new TextBlock
            {
                Text = label,
                Foreground = SUB,
                Margin = new Thickness(0, 0, 8, 2),
                FontSize = 11
            };
            Grid.SetRow(lbl, row);    Grid.SetColumn(lbl, 0);
            Grid.SetRow(val, row);    Grid.SetColumn(val, 1);
            grid.Children.Add(lbl);
            grid.Children.Add(val);
        }

        /// <summary>
        /// Returns null when no window is open.
        /// </summary>
        public static AssignCircuitModelessWindow Instance => _instance;

        /// <summary>
        /// Returns the live window if there is one, or else builds a new one from the arguments. It
        /// does not show the window. When an existing window is reused, the arguments are ignored,
        /// including the panel list and the current-assignment values.
        /// </summary>
        public static AssignCircuitModelessWindow GetOrCreate(
            List<FamilyInstance> panels,
            ExternalEvent extEvent,
            AssignCircuitExternalEventHandler handler,
            UIApplication uiApp,
            string currentCircuit = null, string currentPanel = null)
        {
            // A window that is not loaded, whether closed or not yet shown, is replaced with a new
            // instance rather than reused.
            if (_instance == null || !_instance.IsLoaded)
            {
                _instance = new AssignCircuitModelessWindow(
                    panels, extEvent, handler, uiApp, currentCircuit, currentPanel);
            }
            return _instance;
        }
    }
}
