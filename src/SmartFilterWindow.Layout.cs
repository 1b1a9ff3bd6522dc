/*
 * Holds the shared state of the Smart Filter window and builds its frame: a header, a status line
 * and eight tabs. The first seven tabs take their list index as Tag and use the same index into
 * the per-tab control and collection arrays; the Manager tab has no Tag. The constructor wires
 * list filters that read those controls live, then builds the tabs. It posts the first scan and
 * list loads through Run only once the window has loaded. Rule editors redraw the whole SfSet tree
 * after every structural edit.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Grid = System.Windows.Controls.Grid;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Binding = System.Windows.Data.Binding;

namespace DRABEBEX
{
    /// <summary>
    /// The Smart Filter window's fields, its tabs and the small control helpers the other parts
    /// build with. Revit work goes through one external event (Run).
    /// </summary>
    internal partial class SmartFilterWindow
    {
        /// <summary>
        /// Sizes every per-tab array; the seven tabs built in the constructor take Tag 0 to 6 and
        /// index these arrays, so the count and that tab list must change together.
        /// </summary>
        private const int TabCount = 7;
        private const string DefaultRampName = "Gradient 2";
        /// <summary>
        /// Shared by the Filter tab's condition combo and every rule row; a rule stores the chosen
        /// text itself, defaulting to "equals", so these strings are what rules hold.
        /// </summary>
        private static readonly string[] Conditions = { "equals", "does not equal", "contains", "does not contain", "begins with", "does not begin with",
            "ends with", "does not end with", "greater than", "greater than or equal", "less than", "less than or equal", "has value", "has no value" };

        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// One handler carries every Run; its Event is created in the constructor before anything
        /// can be posted.
        /// </summary>
        private readonly FamActionHandler _handler = new FamActionHandler();
        private TabControl _tabControl;
        private TextBlock _status;

        // per data tab (0 Filter … 6 Rule Filters)
        private readonly ObservableCollection<SfCatRow>[] _catRows = new ObservableCollection<SfCatRow>[TabCount];
        private readonly ObservableCollection<SfGroupRow>[] _results = new ObservableCollection<SfGroupRow>[TabCount];
        /// <summary>
        /// One slot per data tab; a tab builder fills only the slots it needs, so a slot can stay
        /// null and readers guard with ?. .
        /// </summary>
        private readonly RadioButton[] _rbWhole = new RadioButton[TabCount], _rbView = new RadioButton[TabCount], _rbSel = new RadioButton[TabCount];
        private readonly Button[] _btnIsoSel = new Button[TabCount], _btnSaveSel = new Button[TabCount];
        private readonly CheckBox[] _chkHideUnchecked = new CheckBox[TabCount];
        private readonly ComboBox[] _cmbDiscipline = new ComboBox[TabCount];
        private readonly TextBox[] _txCatSearch = new TextBox[TabCount], _txResultSearch = new TextBox[TabCount];
        private readonly TextBlock[] _txTotal = new TextBlock[TabCount];
        /// <summary>
        /// Keyed by tab index; a scope change on a rule-set tab removes that tab's entry before it
        /// rescans.
        /// </summary>
        private readonly Dictionary<int, List<SfElem>> _recordedElems = new Dictionary<int, List<SfElem>>();
        private readonly List<SfElem> _scan = new List<SfElem>(), _scanSelections = new List<SfElem>();
        private string _lastScanScope;
        /// <summary>
        /// While true, the scope radio buttons skip their rescan, so code can set them without
        /// starting a scan.
        /// </summary>
        private bool _suspendScopeEvents;
        private ComboBox _cmbProfile;

        // parameters
        private List<string> _paramNames = new List<string>();
        /// <summary>
        /// Instance and type parameter names, matched without regard to case.
        /// </summary>
        private HashSet<string> _instParamNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase), _typeParamNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Parameter combos of the rule rows; those under the rules host are dropped from this list
        /// before the host is rebuilt.
        /// </summary>
        private readonly List<ComboBox> _paramCombos = new List<ComboBox>();

        // Filter tab
        private ComboBox _cmbFParam, _cmbFCond, _cmbFSource, _cmbFValue;
        // Rules & Sets / Levels tabs
        private SfSet _rootSet = new SfSet(), _rootSetLevels = new SfSet { IsAnd = true };
        private StackPanel _rulesHost, _levelRulesHost;

        // Contains tab
        private readonly ObservableCollection<SfRoomRow> _rooms = new ObservableCollection<SfRoomRow>();
        private readonly Dictionary<long, List<ElementId>> _containsMap = new Dictionary<long, List<ElementId>>();
        private readonly Dictionary<long, List<Element>> _containsMapEl = new Dictionary<long, List<Element>>();
        private readonly Dictionary<long, Element> _containsElems = new Dictionary<long, Element>();
        private List<string> _containsValueParams = new List<string>();
        private char _containsSeparator = '/';
        private bool _containsUseSeparator = true;
        private ComboBox _cmbContainerKind;
        private CheckBox _chkUseLinkedFiles, _chkHideUncheckedRooms;
        private TextBox _txRoomSearch;
        private TextBlock _txCompleted;

        // Visualize tab
        private readonly ObservableCollection<SfVisRow> _visRows = new ObservableCollection<SfVisRow>();
        private readonly ObservableCollection<string> _visParamList = new ObservableCollection<string>();
        private List<string> _visKeyOrder;
        private readonly Random _visRng = new Random();
        private readonly List<ElementId> _visColoredIds = new List<ElementId>();
        /// <summary>
        /// Element ids coloured per view, keyed by the view's id.
        /// </summary>
        private readonly Dictionary<ElementId, List<ElementId>> _visColoredByView = new Dictionary<ElementId, List<ElementId>>();
        private bool _visParamSync, _visEdges;
        private List<SfColorRamp> _customRamps = new List<SfColorRamp>();
        private ListBox _lbVisParams;
        private TextBox _txVisParamSearch;
        private ComboBox _cmbVisParam, _cmbVisSource, _cmbGradient;
        private CheckBox _chkGradient, _chkPreviewColors;

        // Selections / Rule Filters / Manager tabs
        private readonly ObservableCollection<SfCatRow> _selRows = new ObservableCollection<SfCatRow>(), _rfRows = new ObservableCollection<SfCatRow>();
        /// <summary>
        /// Rule-filter names, matched without regard to case, mapped to their element ids.
        /// </summary>
        private readonly Dictionary<string, ElementId> _rfIds = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rule-filter names mapped to category names, which RuleFilterRowVisible classifies by
        /// discipline for the group combo.
        /// </summary>
        private readonly Dictionary<string, List<string>> _rfCats = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private TextBox _txSelSearch, _txRfSearch;
        private CheckBox _chkSelHide, _chkRfHide;
        private ComboBox _cmbRfGroup;
        private SfSet _selectedRuleFilterSet = new SfSet();
        private TextBlock _txRuleFilterSummary;
        private StackPanel _mgrSelHost, _mgrRuleHost;

        // isolate
        private readonly List<Button> _isoButtons = new List<Button>();
        /// <summary>
        /// No isolated view until one is recorded.
        /// </summary>
        private ElementId _isoViewId = ElementId.InvalidElementId;

        // Google Drive export: the OAuth client is the user's own (settings); without one the
        // sign-in fails and the export says so.
        private readonly string _gClientId = DrabebexUserSettings.GetRaw("GDriveClientId") ?? "";
        private readonly string _gClientSecret = DrabebexUserSettings.GetRaw("GDriveClientSecret") ?? "";
        private readonly string _gScope = "https://www.googleapis.com/auth/drive.file";
        private SfGDriveToken _gdriveToken;

        public SmartFilterWindow(UIApplication uiApp)
        {
            _uiApp = uiApp;
            // With no active document this stays null.
            _doc = uiApp.ActiveUIDocument?.Document;
            // The handler needs its own ExternalEvent before any Post; creating it here, before
            // any control exists, means every Run has an event to raise.
            _handler.Event = ExternalEvent.Create(_handler);
            for (int i = 0; i < TabCount; i++)
            {
                // A per-iteration copy so each filter lambda keeps its own tab index; capturing i
                // itself would leave every filter reading its final value, 7, past the end of the
                // arrays.
                int t = i;
                _catRows[i] = new ObservableCollection<SfCatRow>();
                _results[i] = new ObservableCollection<SfGroupRow>();
                // These filters run when a view is refreshed and read the controls live; the
                // controls are created later, so the filters tolerate nulls.
                CollectionViewSource.GetDefaultView(_catRows[i]).Filter = o => CatRowVisible(t, (SfCatRow)o);
                CollectionViewSource.GetDefaultView(_results[i]).Filter = o => ResultVisible(t, (SfGroupRow)o);
            }
            // Parsed as (checked or hide box not ticked) ? search match : false: a room row shows
            // when it is checked or hiding is off, and then only if its Display contains the
            // search text.
            CollectionViewSource.GetDefaultView(_rooms).Filter = o => ((SfRoomRow)o).IsChecked || _chkHideUncheckedRooms?.IsChecked != true ? Has(((SfRoomRow)o).Display, GetRealText(_txRoomSearch)) : false;
            // Same rule for saved selections: checked or not hidden, and the name matches the
            // search.
            CollectionViewSource.GetDefaultView(_selRows).Filter = o => (((SfCatRow)o).IsChecked || _chkSelHide?.IsChecked != true) && Has(((SfCatRow)o).Name, GetRealText(_txSelSearch));
            CollectionViewSource.GetDefaultView(_rfRows).Filter = o => RuleFilterRowVisible((SfCatRow)o);
            // Loaded before the tabs are built so RefreshGradientCombo below can list the custom
            // ramps.
            _customRamps = LoadRamps();

            Title = "DRABEBEX — Smart Filter";
            Width = 1240; Height = 780; MinWidth = 900; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = C_BG; Foreground = C_TEXT; FontSize = 11;
            // Window-level dark combo resources; DarkCombo adds the same dictionary to each combo
            // as well.
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            var root = new DockPanel();
            var header = BuildHeaderBar();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            _status = new TextBlock { Foreground = C_DIM, Margin = new Thickness(10, 3, 10, 5), TextTrimming = TextTrimming.CharacterEllipsis };
            DockPanel.SetDock(_status, Dock.Bottom);
            root.Children.Add(_status);

            _tabControl = new TabControl { Background = C_BG, BorderThickness = new Thickness(0) };
            // The list order is the tab index: the Rules tab builds with index 1 and Levels with
            // 4, so these positions must match the indices their builders use.
            var tabs = new List<TabItem> { BuildFilterTab(), BuildRulesTab(), BuildContainsTab(), BuildVisualizeTab(), BuildLevelsTab(), BuildSelectionsTab(), BuildRuleFiltersTab() };
            // The Tag set here is what the tab-change handler tests to tell the data tabs from the
            // Manager tab.
            for (int i = 0; i < tabs.Count; i++) { tabs[i].Tag = i; _tabControl.Items.Add(tabs[i]); }
            // Added without a Tag, so `Tag is int` is false only for this tab.
            _tabControl.Items.Add(BuildManagerTab());
            _tabControl.SelectionChanged += (s, e) =>
            {
                // SelectionChanged also bubbles up from combos and grids inside the tabs; only the
                // tab control's own event counts, and nothing runs before the window has loaded.
                if (!ReferenceEquals(e.OriginalSource, _tabControl) || !IsLoaded) return;
                // Entering the Manager tab reloads its lists through Run.
                if (_tabControl.SelectedItem is TabItem ti && !(ti.Tag is int)) Run(app => RefreshManager());
            };
            root.Children.Add(_tabControl);
            Content = root;
            RefreshGradientCombo();

            // The first scan and the profile, selection and rule-filter lists are posted only once
            // the window is loaded.
            Loaded += (s, e) => Run(app =>
            {
                FullRescan();
                RefreshProfileList();
                LoadSavedSelectionNames();
                LoadRuleFilterNames();
            });
        }

        // ---- filters of the lists ------------------------------------------------------

        private bool CatRowVisible(int tab, SfCatRow r)
        {
            // Three tests in turn: hide-unchecked, then discipline ("<All Disciplines>" or no
            // choice passes everyone), then the search text on the name.
            if (_chkHideUnchecked[tab]?.IsChecked == true && !r.IsChecked) return false;
            string disc = _cmbDiscipline[tab]?.SelectedItem as string;
            if (!string.IsNullOrEmpty(disc) && disc != "<All Disciplines>" && r.Discipline != disc) return false;
            return Has(r.Name, GetRealText(_txCatSearch[tab]));
        }

        private bool ResultVisible(int tab, SfGroupRow r)
        {
            // The search box's hint text counts as empty.
            string q = GetRealText(_txResultSearch[tab]);
            // An empty query shows every row; otherwise a row shows if any of category, family,
            // type, value or level contains it, e.g. "l1" matches level "L1".
            return q.Length == 0 || Has(r.Category, q) || Has(r.Family, q) || Has(r.TypeName, q) || Has(r.ParamValue, q) || Has(r.LevelName, q);
        }

        private bool RuleFilterRowVisible(SfCatRow r)
        {
            if (_chkRfHide?.IsChecked == true && !r.IsChecked) return false;
            string grp = _cmbRfGroup?.SelectedItem as string;
            // With a group chosen, a row passes only if at least one of its categories classifies
            // to that group; a name with no _rfCats entry is hidden.
            if (!string.IsNullOrEmpty(grp) && grp != "All Rule-based Filters"
                && !(_rfCats.TryGetValue(r.Name, out var cats) && cats.Any(c => SfDiscipline.Classify(c) == grp))) return false;
            return Has(r.Name, GetRealText(_txRfSearch));
        }

        // ---- the tabs the other parts do not build ---------------------------------------

        /// <summary>Filter tab's parameter, condition, value and source, and its Filter button.</summary>
        private UIElement BuildSimpleFilterControls()
        {
            var p = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            _cmbFSource = DarkCombo();
            foreach (var s in new[] { "Instance", "Type", "Both" }) _cmbFSource.Items.Add(s);
            _cmbFSource.SelectedIndex = 0;
            // Changing the source refills the parameter list.
            _cmbFSource.SelectionChanged += (s, e) => FillFilterParamCombo();
            _cmbFParam = DarkCombo(); _cmbFParam.IsEditable = true;
            _cmbFCond = DarkCombo();
            foreach (var c in Conditions) _cmbFCond.Items.Add(c);
            _cmbFCond.SelectedIndex = 0;
            _cmbFValue = DarkCombo(); _cmbFValue.IsEditable = true;
            // Values are loaded only when the list opens, through Run, for the parameter text
            // typed at that moment; a missing source falls back to "Instance".
            _cmbFValue.DropDownOpened += (s, e) => Run(app => LoadValues(_cmbFValue, _cmbFParam.Text, _cmbFSource.SelectedItem as string ?? "Instance", 0));
            p.Children.Add(Lbl("Source", C_DIM, 10.5)); p.Children.Add(_cmbFSource);
            p.Children.Add(Lbl("Parameter", C_DIM, 10.5)); p.Children.Add(_cmbFParam);
            p.Children.Add(Lbl("Condition", C_DIM, 10.5)); p.Children.Add(_cmbFCond);
            p.Children.Add(Lbl("Value", C_DIM, 10.5)); p.Children.Add(_cmbFValue);
            var go = FilterButton(() => DoSimpleFilter());
            p.Children.Add(go);
            return new Border { Child = p, Background = C_PANEL, BorderBrush = C_BORDER, BorderThickness = new Thickness(1), Padding = new Thickness(6), Margin = new Thickness(0, 6, 0, 0) };
        }

        private Button FilterButton(Action filter)
        {
            var b = new Button { Content = "Filter", Background = C_ORANGE, Foreground = Brushes.White, BorderThickness = new Thickness(0),
                Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 8, 0, 0), FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand };
            // The click only posts; the filter runs later through Run, so its errors reach a
            // message box instead of the click handler.
            b.Click += (s, e) => Run(app => filter());
            return b;
        }

        /// <summary>
        /// Tab index 1, the second entry of the constructor's tab list.
        /// </summary>
        private TabItem BuildRulesTab() => BuildRuleSetTab(1, "Rules & Sets", false, out _rulesHost, () => DoRulesFilter());

        /// <summary>
        /// Tab index 4, the fifth entry of the constructor's tab list.
        /// </summary>
        private TabItem BuildLevelsTab() => BuildRuleSetTab(4, "Levels", true, out _levelRulesHost, () => DoLevelsFilter());

        // Scope, categories and a rule-set editor on the left, results on the right.
        private TabItem BuildRuleSetTab(int tabIndex, string title, bool levels, out StackPanel host, Action filter)
        {
            var tab = DarkTab(title);
            var dock = new DockPanel { Background = C_BG, Margin = new Thickness(6) };
            var rbWhole = Radio("Whole Model", true);
            var rbView = Radio("Active View", false);
            // Checked fires only on the button that becomes checked, so one scope switch causes
            // one rescan; during construction IsLoaded is false, so nothing scans. The tab's
            // recorded elements are removed before FullRescan.
            RoutedEventHandler rescan = (s, e) => { if (IsLoaded && !_suspendScopeEvents) Run(app => { _recordedElems.Remove(tabIndex); FullRescan(); }); };
            rbWhole.Checked += rescan; rbView.Checked += rescan;
            _rbWhole[tabIndex] = rbWhole; _rbView[tabIndex] = rbView;
            var scope = new StackPanel { Orientation = Orientation.Horizontal };
            scope.Children.Add(rbWhole); scope.Children.Add(rbView);
            var toolbar = BuildToolbar(tabIndex, scope);
            DockPanel.SetDock(toolbar, Dock.Top); dock.Children.Add(toolbar);
            var bottom = BuildBottomBar(tabIndex, null);
            DockPanel.SetDock(bottom, Dock.Bottom); dock.Children.Add(bottom);

            var body = new Grid();
            // Left column fixed at 360, results take the rest.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = new Grid();
            left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var cats = BuildCategoryPanel(tabIndex);
            left.Children.Add(cats);
            // The out parameter is the caller's field, such as _rulesHost, so the field is set
            // before the editor is built at the end of this method.
            host = new StackPanel();
            var rulesPanel = new DockPanel { Background = C_PANEL, Margin = new Thickness(0, 6, 0, 0) };
            var go = FilterButton(filter);
            DockPanel.SetDock(go, Dock.Bottom);
            rulesPanel.Children.Add(go);
            rulesPanel.Children.Add(new ScrollViewer { Content = host, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Grid.SetRow(rulesPanel, 1); left.Children.Add(rulesPanel);
            body.Children.Add(left);
            var results = BuildResultsGrid(tabIndex, false);
            Grid.SetColumn(results, 1); body.Children.Add(results);
            dock.Children.Add(body);
            tab.Content = dock;
            // Builds the editor once now; later edits rebuild through the parameterless overloads.
            if (levels) RebuildLevelRulesUI(host); else RebuildRulesUI(host);
            return tab;
        }

        /// <summary>
        /// The parameterless form is the rebuild callback handed to SetEditor; it reads the field
        /// each time.
        /// </summary>
        private void RebuildRulesUI() => RebuildRulesUI(_rulesHost);
        private void RebuildRulesUI(StackPanel host)
        {
            if (host == null) return;
            // Must run before Clear: IsUnder walks logical parents, and once the rows are removed
            // the walk from their combos would no longer reach the host.
            _paramCombos.RemoveAll(c => IsUnder(c, host));
            host.Children.Clear();
            host.Children.Add(SetEditor(_rootSet, null, false, RebuildRulesUI));
        }

        private void RebuildLevelRulesUI() => RebuildLevelRulesUI(_levelRulesHost);
        private void RebuildLevelRulesUI(StackPanel host)
        {
            if (host == null) return;
            // Level rows use plain combos, so there is nothing to drop from _paramCombos.
            host.Children.Clear();
            host.Children.Add(SetEditor(_rootSetLevels, null, true, RebuildLevelRulesUI));
        }

        private static bool IsUnder(DependencyObject d, DependencyObject root)
        {
            // Walks up the logical tree from d itself; true as soon as root is met, false at the
            // top.
            for (; d != null; d = LogicalTreeHelper.GetParent(d)) if (ReferenceEquals(d, root)) return true;
            return false;
        }

        // One set: AND/OR, its rules, its nested sets; buttons to add a rule or a set, and to
        // remove the set from its parent.
        private UIElement SetEditor(SfSet set, SfSet parent, bool levels, Action rebuild)
        {
            // An empty set gets one default rule while it is drawn, so the model itself changes:
            // "Above"/"Level" on the Levels tab, "equals"/"Instance" otherwise.
            if (set.Rules.Count == 0 && set.Sets.Count == 0) set.Rules.Add(new SfRule { Condition = levels ? "Above" : "equals", Source = levels ? "Level" : "Instance" });
            // Nested sets indent 14 and get a left border, the root neither.
            var box = new StackPanel { Margin = new Thickness(parent == null ? 4 : 14, 4, 4, 4) };
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            var andOr = DarkCombo(); andOr.Items.Add("AND"); andOr.Items.Add("OR"); andOr.SelectedIndex = set.IsAnd ? 0 : 1; andOr.Width = 70;
            // Writes straight to the set; the layout does not change, so no rebuild.
            andOr.SelectionChanged += (s, e) => set.IsAnd = andOr.SelectedIndex == 0;
            var addRule = SmallBtn("+ Rule", C_BTN, C_TEXT);
            // Structural edits call rebuild, which redraws the whole tree from the root set.
            addRule.Click += (s, e) => { set.Rules.Add(new SfRule { Condition = levels ? "Above" : "equals", Source = levels ? "Level" : "Instance" }); rebuild(); };
            var addSet = SmallBtn("+ Set", C_BTN, C_TEXT);
            addSet.Click += (s, e) => { set.Sets.Add(new SfSet()); rebuild(); };
            head.Children.Add(andOr); head.Children.Add(addRule); head.Children.Add(addSet);
            // Only nested sets can be removed; the root set has no delete button.
            if (parent != null)
            {
                var del = SmallBtn("✕ Set", C_RED, C_TEXT);
                del.Click += (s, e) => { parent.Sets.Remove(set); rebuild(); };
                head.Children.Add(del);
            }
            box.Children.Add(head);
            // Each rule and nested set is drawn from a copy of the list; rows and child editors
            // are built recursively.
            foreach (SfRule r in set.Rules.ToList()) box.Children.Add(levels ? LevelRuleRow(r, set, rebuild) : RuleRow(r, set, rebuild));
            foreach (SfSet child in set.Sets.ToList()) box.Children.Add(SetEditor(child, set, levels, rebuild));
            return new Border { Child = box, BorderBrush = C_BORDER, BorderThickness = new Thickness(parent == null ? 0 : 1, 0, 0, 0) };
        }

        private UIElement RuleRow(SfRule r, SfSet set, Action rebuild)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 3, 0, 3) };
            // Null Source and Condition fall back to "Instance" and "equals" for display.
            var src = DarkCombo(); foreach (var s in new[] { "Instance", "Type", "Both" }) src.Items.Add(s); src.SelectedItem = r.Source ?? "Instance"; src.Width = 80;
            var prm = NewParamCombo(); prm.Text = r.ParamName ?? ""; prm.Width = 150;
            var cond = DarkCombo(); foreach (var c in Conditions) cond.Items.Add(c); cond.SelectedItem = r.Condition ?? "equals"; cond.Width = 130;
            var val = DarkCombo(); val.IsEditable = true; val.Text = r.Value ?? ""; val.Width = 130;
            src.SelectionChanged += (s, e) => r.Source = src.SelectedItem as string ?? "Instance";
            // An editable ComboBox raises TextChanged from its inner text box; the routed handler
            // copies each keystroke into the rule.
            prm.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => r.ParamName = prm.Text ?? ""));
            cond.SelectionChanged += (s, e) => r.Condition = cond.SelectedItem as string ?? "equals";
            val.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => r.Value = val.Text ?? ""));
            // Reads the rule's ParamName and Source when the list opens, so it follows edits made
            // after the row was built.
            val.DropDownOpened += (s, e) => Run(app => LoadValues(val, r.ParamName, r.Source, 1));
            var del = SmallBtn("✕", C_RED, C_TEXT);
            del.Click += (s, e) => { set.Rules.Remove(r); rebuild(); };
            foreach (var c in new UIElement[] { src, prm, cond, val, del }) row.Children.Add(c);
            return row;
        }

        private UIElement LevelRuleRow(SfRule r, SfSet set, Action rebuild)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 3, 0, 3) };
            // Any condition other than "Below" shows as "Above"; the handler is attached after
            // this, so the rule's stored value changes only when the user picks.
            var cond = DarkCombo(); cond.Items.Add("Above"); cond.Items.Add("Below"); cond.SelectedItem = r.Condition == "Below" ? "Below" : "Above"; cond.Width = 80;
            var kind = DarkCombo(); kind.Items.Add("Level"); kind.Items.Add("Reference Plane"); kind.SelectedItem = r.Source == "Reference Plane" ? "Reference Plane" : "Level"; kind.Width = 120;
            var name = DarkCombo(); name.IsEditable = true; name.Width = 170;
            foreach (var n in GetLevelAndRefPlaneNames(_doc)) name.Items.Add(n);
            name.Text = r.ParamName ?? "";
            cond.SelectionChanged += (s, e) => r.Condition = cond.SelectedItem as string ?? "Above";
            kind.SelectionChanged += (s, e) => r.Source = kind.SelectedItem as string ?? "Level";
            name.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => r.ParamName = name.Text ?? ""));
            // Picking from the list also writes the name, alongside the typed-text handler.
            name.SelectionChanged += (s, e) => { if (name.SelectedItem is string n) r.ParamName = n; };
            var del = SmallBtn("✕", C_RED, C_TEXT);
            del.Click += (s, e) => { set.Rules.Remove(r); rebuild(); };
            foreach (var c in new UIElement[] { cond, kind, name, del }) row.Children.Add(c);
            return row;
        }

        /// <summary>Selection Manager: the saved selections and the rule filters of the model, side by side.</summary>
        private TabItem BuildManagerTab()
        {
            var tab = DarkTab("Selection Manager");
            var grid = new Grid { Margin = new Thickness(6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Each column gets its refresh action, and its host panel is returned into the field.
            var sel = BuildMgrColumn("SELECTION SETS", RefreshMgrSelections, out _mgrSelHost);
            var rules = BuildMgrColumn("RULE-BASED FILTERS", RefreshMgrRuleFilters, out _mgrRuleHost);
            ((FrameworkElement)rules).Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(rules, 1);
            grid.Children.Add(sel); grid.Children.Add(rules);
            tab.Content = grid;
            return tab;
        }

        // ---- helpers ---------------------------------------------------------------------

        /// <summary>Runs work where Revit allows it, with errors shown instead of lost.</summary>
        private void Run(Action<UIApplication> work)
        {
            // Post only queues the work; it runs later in Revit's API context, and any exception
            // is caught there and shown with its message.
            _handler.Post(app =>
            {
                try { work(app); }
                catch (Exception ex) { ShowMsg("Error:\n" + ex.Message); }
            });
        }

        /// <summary>
        /// Null text clears the status line.
        /// </summary>
        private void Status(string text) { if (_status != null) _status.Text = text ?? ""; }

        private void ShowMsg(string text) => DrabebexMsg.Box(text, "DRABEBEX - Smart Filter");

        /// <summary>A grey hint that stands in the box while it is empty; GetRealText ignores it.</summary>
        private void SetPlaceholder(TextBox tb, string hint)
        {
            // The hint is kept in Tag so GetRealText can tell it from typed text.
            tb.Tag = hint;
            // The hint appears only while the box is empty and unfocused.
            void Show() { if (string.IsNullOrEmpty(tb.Text) && !tb.IsKeyboardFocused) { tb.Text = hint; tb.Foreground = C_DIM; } }
            // Focus clears the box only when it shows the hint in the dim colour.
            tb.GotKeyboardFocus += (s, e) => { if (tb.Text == hint && tb.Foreground == C_DIM) { tb.Text = ""; tb.Foreground = C_TEXT; } };
            tb.LostKeyboardFocus += (s, e) => Show();
            Show();
        }

        private static string GetRealText(TextBox tb)
        {
            if (tb == null) return "";
            string t = tb.Text ?? "";
            // Trimmed text, or "" when the box shows its hint or is missing.
            return tb.Tag is string hint && t == hint ? "" : t.Trim();
        }

        /// <summary>
        /// An empty part matches everything; otherwise a case-insensitive substring test with null
        /// text read as "", e.g. Has("Walls", "ALL") is true.
        /// </summary>
        private static bool Has(string text, string part) => string.IsNullOrEmpty(part) || (text ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Saved ramp names of other spellings come back as the built-in ramp they name.</summary>
        private static string MapLegacyRamp(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return name;
            string n = name.Trim();
            // A case-insensitive match returns the built-in spelling, e.g. "gradient 2" becomes
            // "Gradient 2"; any other name comes back trimmed, and a blank name unchanged.
            return _builtInRampNames.FirstOrDefault(b => string.Equals(b, n, StringComparison.OrdinalIgnoreCase)) ?? n;
        }

        private TabItem DarkTab(string header) => new TabItem { Header = header, Background = C_PANEL, Foreground = C_TEXT, BorderBrush = C_BORDER, Padding = new Thickness(12, 4, 12, 4) };

        private ComboBox DarkCombo()
        {
            var c = new ComboBox { Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER, Height = 24, FontSize = 11, Margin = new Thickness(0, 2, 4, 2) };
            // Each combo also carries the dark resources itself, not only through the window.
            c.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            return c;
        }

        private RadioButton Radio(string text, bool isChecked)
        {
            var rb = new RadioButton { Content = text, IsChecked = isChecked, Foreground = C_TEXT, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            rb.Template = Util.MakeDarkRadioButtonTemplate(C_TEXT, C_ORANGE);
            return rb;
        }

        private static Button SmallBtn(string text, Brush bg, Brush fg) => new Button
        {
            Content = text, Background = bg, Foreground = fg, BorderThickness = new Thickness(0), Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(2, 0, 2, 0), FontSize = 10.5, Cursor = Cursors.Hand,
        };

        private static TextBlock Lbl(string text, Brush fg, double size) => new TextBlock { Text = text, Foreground = fg, FontSize = size, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 2) };

        private static void AddMenu(ContextMenu menu, string header, Action act)
        {
            var it = new MenuItem { Header = header };
            it.Click += (s, e) => act();
            menu.Items.Add(it);
        }

        private DataGrid NewGrid()
        {
            var g = new DataGrid
            {
                AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column,
                Background = C_PANEL, Foreground = C_TEXT, RowBackground = C_ROW, AlternatingRowBackground = C_ROWALT, BorderBrush = C_BORDER,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, HorizontalGridLinesBrush = C_BORDER, SelectionMode = DataGridSelectionMode.Extended, FontSize = 11,
            };
            var hs = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            hs.Setters.Add(new Setter(Control.BackgroundProperty, C_HEADER));
            hs.Setters.Add(new Setter(Control.ForegroundProperty, C_DIM));
            hs.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 3, 6, 3)));
            g.ColumnHeaderStyle = hs;
            return g;
        }

        /// <summary>
        /// Two-way with PropertyChanged, so a click sets the row's flag at once instead of on cell
        /// commit.
        /// </summary>
        private static DataGridColumn CheckCol(string header, string binding, double width)
            => new DataGridCheckBoxColumn { Header = header, Width = width, Binding = new Binding(binding) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } };

        /// <summary>
        /// Display only: read-only and one-way.
        /// </summary>
        private static DataGridColumn TextCol(string header, string binding, DataGridLength width)
            => new DataGridTextColumn { Header = header, Width = width, IsReadOnly = true, Binding = new Binding(binding) { Mode = BindingMode.OneWay } };

        private string PromptText(string title, string label, string initial)
        {
            var d = new TextInputDialog(title, label, initial) { Owner = this };
            // Null on cancel; OK can return an empty string.
            return d.ShowDialog() == true ? d.ResultText : null;
        }

        private void ApplyDarkListBoxStyle(ListBox lb)
        {
            lb.Background = C_INPUT; lb.Foreground = C_TEXT; lb.BorderBrush = C_BORDER;
            var st = new Style(typeof(ListBoxItem));
            st.Setters.Add(new Setter(Control.ForegroundProperty, C_TEXT));
            var sel = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            // Selected items take the orange background.
            sel.Setters.Add(new Setter(Control.BackgroundProperty, C_ORANGE2));
            st.Triggers.Add(sel);
            lb.ItemContainerStyle = st;
        }

        /// <summary>Uploads the workbook to the user's Google Drive; (null, null) when it did not go.</summary>
        private async Task<(string id, string webUrl)> UploadToGoogleDrive(string fileName, byte[] bytes, string accessToken)
        {
            // UploadToDrive gives a URL or null.
            string url = await UploadToDrive(accessToken, fileName, bytes);
            // Null gives (null, null); otherwise the URL fills both the id and the web-URL slots.
            return url == null ? (null, null) : (url, url);
        }
    }
}
