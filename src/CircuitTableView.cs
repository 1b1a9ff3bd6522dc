/*
 * Shows every circuit row, or in panel mode every panel row, that CtData.Load reads from the Revit
 * model in one filterable DataGrid, and keeps edits in memory until they are written back in one
 * pass. Each call into Revit stores a delegate in _handler.Work and raises _ev, and the delegate
 * later returns its result to this control's thread through Dispatcher.Invoke. Reload hands the
 * loaded rows to SetRows, which fills _all. The grid shows them through _view, filtered by
 * FilterRow on the mode, the three pickers and the search box. Cell edits, ApplyBulk, Paste,
 * FillDown and CopyRevitLength all change rows in memory, and ApplyToRevit sends the dirty rows to
 * CtData.Write and accepts the ones it reports as written. The _busy flag keeps a second Revit or
 * drawing request from starting while one is still pending.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IOPath = System.IO.Path;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataGridCellInfo = System.Windows.Controls.DataGridCellInfo;
using DataGridLength = System.Windows.Controls.DataGridLength;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using MessageBox = System.Windows.MessageBox;
using Separator = System.Windows.Controls.Separator;
using TextBox = System.Windows.Controls.TextBox;

namespace DRABEBEX
{
    /// <summary>
    /// Circuit Table - the Cable &amp; Conduit Setting form opened FLAT: every circuit of every panel of this
    /// model is one row, so the data can be reviewed and maintained without walking panel by panel. Panel
    /// name, circuit no. and load name are read only; Cable, Conduit, AT, AF, Type, S.C, Note and Length
    /// are editable and are written back to the elements - one transaction, one undo step.
    ///
    /// Tools: search box and filter lists. Ctrl+V pastes a range copied from a spreadsheet - rows that do
    /// not exist and read only columns are skipped, so pasting is safe. Ctrl+D copies the selected cells down.
    /// </summary>
    internal class CircuitTableView : UserControl
    {
        /// <summary>
        /// Placeholder shown as the first item of every picker list. Pick and PickEarth turn it,
        /// like blank text, into null, which means "leave this field alone".
        /// </summary>
        private const string NONE = "—";

        /// <summary>
        /// Allowed breaker types. ApplyBulk rejects a typed Type or Main type that is not one of
        /// these (the check ignores case) and then stores it upper-cased.
        /// </summary>
        private static readonly string[] BREAKER_TYPES = { "ACB", "MCCB", "MCB" };
        /// <summary>
        /// AT choices for the panel's main breaker. The circuit AT list, CCT_AT, starts lower at 6
        /// and ends at 4000.
        /// </summary>
        private static readonly string[] STD_AT = { "16", "20", "25", "32", "40", "50", "63", "80", "100", "125", "160", "200", "250", "320", "400", "500", "630", "800", "1000", "1250", "1600", "2000", "2500", "3200", "4000", "5000", "6300" };
        private static readonly string[] CCT_AT = { "6", "10", "16", "20", "25", "32", "40", "50", "63", "80", "100", "125", "160", "200", "250", "320", "400", "500", "630", "800", "1000", "1250", "1600", "2000", "2500", "3200", "4000" };
        /// <summary>
        /// AF choices for circuits. The main-breaker AF list, STD_AF, starts at 100 and goes up to
        /// 6300.
        /// </summary>
        private static readonly string[] CCT_AF = { "63", "100", "125", "160", "250", "400", "630", "800", "1000", "1250", "1600", "2000", "2500", "3200", "4000", "5000" };
        private static readonly string[] STD_AF = { "100", "160", "250", "400", "630", "800", "1000", "1250", "1600", "2000", "2500", "3200", "4000", "5000", "6300" };

        /// <summary>
        /// Shared with the host. Every Revit read or write here replaces _handler.Work and then
        /// calls _ev.Raise(), so the work runs later in Revit API context and not inside the button
        /// click.
        /// </summary>
        private readonly CcActionHandler _handler;
        private readonly ExternalEvent _ev;
        /// <summary>
        /// Holds every loaded row of both kinds. IsPanel tells circuits from panels, and FilterRow
        /// shows only the kind that matches the current mode.
        /// </summary>
        private readonly ObservableCollection<CtRow> _all = new ObservableCollection<CtRow>();
        /// <summary>
        /// Default view over _all, used as the grid's ItemsSource. Its Filter is FilterRow, so any
        /// change to the mode, the pickers or the search text must be followed by _view.Refresh().
        /// </summary>
        private ICollectionView _view;

        /// <summary>
        /// A column with no entry here (PANEL, CCT, LOAD, REVIT LEN and the two STYLE columns) is
        /// skipped by Paste, the single-value paste and FillDown.
        /// </summary>
        private readonly Dictionary<DataGridColumn, string> _colKey = new Dictionary<DataGridColumn, string>();   // grid column -> row property name
        // earth cable picker: the single earth cables of the catalogue, offered in the EARTH columns
        private readonly ObservableCollection<string> _earthItems = new ObservableCollection<string>();
        /// <summary>
        /// The collection is refilled in place instead of being replaced, because both EARTH
        /// template columns were built holding this same instance, and a new collection would never
        /// reach them.
        /// </summary>
        private void FillEarthItems(IEnumerable<string> items) { _earthItems.Clear(); foreach (string s in items) _earthItems.Add(s); }

        /// <summary>
        /// Multi-select filters. An empty Selected set means no filtering on that field (see
        /// FilterRow and M in RebuildFilterLists).
        /// </summary>
        private CtMultiPick _cmbLevel;
        private CtMultiPick _cmbFed;
        private CtMultiPick _cmbPanel;
        private DataGrid _grid;
        private ComboBox _bQtyStyle, _bMQtyStyle;
        /// <summary>
        /// The selected index (0, 1 or 2) is the mode passed to CtRow.ApplyAuto, and it is also the
        /// value persisted in AutoFile.
        /// </summary>
        private ComboBox _cmbAuto;
        /// <summary>
        /// Bulk-edit inputs read by ApplyBulk. The M-prefixed ones are the panel (main)
        /// counterparts that are shown only in panel mode.
        /// </summary>
        private ComboBox _bCable, _bConduit, _bType, _bMType, _bMCable, _bMConduit, _bMAt, _bMAf, _bEarth, _bMEarth;
        private TextBox _tbSearch, _bSc, _bLen, _bNote;
        private TextBox _bDpm, _bLamps, _bFrom, _bTo, _bQty, _bMQty, _bEQty, _bMEQty;
        private ComboBox _bAt, _bAf;
        /// <summary>
        /// _bRvt is kept as a field so that SetMode can hide it. It is added to the edit bar after
        /// _fCircuit has been captured, so the _fCircuit loop does not cover it.
        /// </summary>
        private Button _bModeC, _bModeP, _bRvt;
        private bool _panelMode;                       // false = Circuits, true = Panels
        /// <summary>
        /// Edit-bar fields toggled by SetMode: _fCircuit is visible in circuit mode and _fPanel in
        /// panel mode.
        /// </summary>
        private readonly List<UIElement> _fCircuit = new List<UIElement>();
        private readonly List<UIElement> _fPanel = new List<UIElement>();
        private readonly Dictionary<DataGridColumn, int> _colMode = new Dictionary<DataGridColumn, int>();   // 0 both, 1 circuits, 2 panels
        private TextBlock _status;
        /// <summary>
        /// Set while a Revit request or a host drawing is pending. Reload, ApplyToRevit,
        /// SelectInRevit and DrawPanels return early while it is set. The dispatched callbacks or
        /// DrawFinished clear it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Becomes true after the first successful load, so EnsureLoaded reads the model only once.
        /// </summary>
        private bool _loaded;

        // cable picker: type 4x70 (or any part of a cable name) to narrow the Cable list down to
        // the cables that contain every word - keeps the choice visible, one match is chosen for you
        private List<string> _allCables = new List<string>();
        /// <summary>
        /// The finders' filter actions, handed out by FindCableField, so that RefreshCatalog can
        /// re-run each finder's current text against the new catalogue.
        /// </summary>
        private Action _refilterC, _refilterM;

        /// <summary>
        /// The constructor builds the top bar, the edit bar, the footer and the grid, in that
        /// order, then starts in circuit mode. The rows arrive later, when EnsureLoaded or Reload
        /// runs.
        /// </summary>
        public CircuitTableView(CcActionHandler handler, ExternalEvent ev)
        {
            _handler = handler;
            _ev = ev;
            Background = SpTheme.BG;
            Foreground = SpTheme.TEXT;
            FontSize = 11;
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            // The filter is set before any row exists, so every row added later by SetRows passes
            // through FilterRow.
            _view = CollectionViewSource.GetDefaultView(_all);
            _view.Filter = FilterRow;

            // The root keeps LastChildFill, so the grid, added last, takes all the space left by
            // the two top-docked bars and the bottom-docked footer.
            DockPanel root = new DockPanel { Margin = new Thickness(10) };
            Content = root;

            // ---- top bar: filters ----
            WrapPanel bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(bar, Dock.Top);

            // The order of these three entries fixes the indexes 0, 1 and 2 that ApplyAuto and the
            // saved setting rely on.
            _cmbAuto = SpTheme.MakeCombo(new[] { "Don't fill", "Fill all", "Fill panels only" });
            _cmbAuto.Width = 130;
            _cmbAuto.ToolTip = "FROM / TO columns: Don't fill = left empty (type your own) | Fill all = every circuit gets"
                + " FROM = its panel and TO = No./Panel (or the panel it feeds) | Fill panels only ="
                + " only the circuits that feed a panel\nNothing is written to Revit until you press"
                + " Apply to Revit.";
            // The saved index is applied before the SelectionChanged handler is attached, so
            // loading it neither saves it again nor calls ApplyAutoAll.
            _cmbAuto.SelectedIndex = LoadAutoMode();
            // A change is saved to disk and applied to every loaded row, including rows hidden by
            // the filters. Before the first load, _all is empty and only the save happens.
            _cmbAuto.SelectionChanged += (s, e) => { SaveAutoMode(_cmbAuto.SelectedIndex); ApplyAutoAll(); };

            // Shared by all three pickers. RebuildFilterLists narrows the other pickers to
            // matching values first, then the view re-filters and the status count is redrawn.
            Action apply = () => { RebuildFilterLists(); _view.Refresh(); UpdateCounts(); };

            _cmbPanel = new CtMultiPick("All panels"); _cmbPanel.Width = 170;
            _cmbPanel.Changed += apply;

            _cmbLevel = new CtMultiPick("All levels"); _cmbLevel.Width = 140;
            _cmbLevel.Changed += apply;

            _cmbFed = new CtMultiPick("All Fed From"); _cmbFed.Width = 140;
            _cmbFed.Changed += apply;

            _tbSearch = SpTheme.MakeTextBox(""); _tbSearch.Width = 220;
            _tbSearch.ToolTip = "Search panel / circuit / load / cable";
            // Typing in the search box only re-filters rows. The picker lists are not narrowed by
            // the search text.
            _tbSearch.TextChanged += (s, e) => { _view.Refresh(); UpdateCounts(); };

            _bModeC = SpTheme.MakeButton("Circuits", SpTheme.ACCENT, 90);
            _bModeP = SpTheme.MakeButton("Panels", SpTheme.CARD, 90);
            _bModeC.VerticalAlignment = VerticalAlignment.Bottom;
            _bModeP.VerticalAlignment = VerticalAlignment.Bottom;
            _bModeC.ToolTip = "One row per circuit: cable, conduit, AT, AF, type, S.C, note, length";
            _bModeP.ToolTip = "One row per panel: SLD_DPM, SLD_LAMPS and the MAIN_SLD_* parameters";
            _bModeC.Click += (s, e) => SetMode(false);
            _bModeP.Click += (s, e) => SetMode(true);

            bar.Children.Add(_bModeC);
            bar.Children.Add(_bModeP);
            bar.Children.Add(Field("FROM / TO", _cmbAuto, 130));
            bar.Children.Add(Field("Level", _cmbLevel, 140));
            bar.Children.Add(Field("Fed From", _cmbFed, 140));
            bar.Children.Add(Field("Panel", _cmbPanel, 170));
            bar.Children.Add(Field("Search", _tbSearch, 220));
            Button bReload = SpTheme.MakeButton("Reload from Revit", SpTheme.CARD);
            bReload.VerticalAlignment = VerticalAlignment.Bottom;
            // confirm: true asks before rows with unapplied changes are discarded. The first load,
            // through EnsureLoaded, does not ask.
            bReload.Click += (s, e) => Reload(confirm: true);
            bar.Children.Add(bReload);
            root.Children.Add(bar);

            // ---- edit bar ----
            WrapPanel edit = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(edit, Dock.Top);

            // The catalogue is read once here. RefreshCatalog repeats the same list building
            // whenever the catalogue is saved.
            CcCatalog cat = CableConduitCatalogStore.Load();
            // NONE goes first so that the default selection means "leave alone". Catalogue entries
            // whose display text is empty are dropped.
            List<string> cableNames = new List<string> { NONE };
            cableNames.AddRange(cat.Cables.Select(c => c.Display).Where(d => d.Length > 0));
            List<string> conduitNames = new List<string> { NONE };
            conduitNames.AddRange(cat.Conduits.Select(c => c.Display).Where(d => d.Length > 0));
            List<string> typeNames = new List<string> { NONE };
            typeNames.AddRange(BREAKER_TYPES);

            _bCable = SpTheme.MakeCombo(cableNames);
            _bConduit = SpTheme.MakeCombo(conduitNames);
            List<string> earthChoices = new List<string> { NONE };
            // The same list feeds the circuit and the main earth combos. The earth entries are the
            // bracketed single-core cables, or plain sizes as a fallback (see EarthChoices).
            earthChoices.AddRange(EarthChoices(cat.Cables.Select(c => c.Display)));
            _bEarth = SpTheme.MakeCombo(earthChoices);
            // Editable so that a size missing from the catalogue can be typed. PickEarth reads the
            // typed Text, not SelectedItem.
            _bEarth.IsEditable = true;
            _bEarth.ToolTip = "Earth cable written after the bracket of the cable text of the selected rows, e.g. (1X95)mm² CU/PVC. (none) = leave alone. Needs a cable on the row. Press Apply to selected rows.";
            _bType = SpTheme.MakeCombo(typeNames);
            List<string> atNames = new List<string> { NONE };
            atNames.AddRange(CCT_AT);
            List<string> afNames = new List<string> { NONE };
            afNames.AddRange(CCT_AF);
            _bAt = SpTheme.MakeCombo(atNames);
            _bAf = SpTheme.MakeCombo(afNames);
            _bSc = SpTheme.MakeTextBox(""); _bLen = SpTheme.MakeTextBox("");
            _bQty = SpTheme.MakeTextBox("");
            _bQty.ToolTip = "Number of parallel cables, with its style if you want: 3 / 3// = 3//(...)   3X = 3X(...)   3NO. = 3 NO. (...). Just 3 keeps the style each row has. Empty = leave alone, 1 = a single cable. Select the rows (Ctrl+A = all) then press Apply to selected rows.";
            edit.Children.Add(Field("Qty", _bQty, 45));

            List<string> styleNames = new List<string> { NONE };
            styleNames.AddRange(SpTheme.QtyStyleChoices);
            _bQtyStyle = SpTheme.MakeCombo(styleNames);
            _bQtyStyle.ToolTip = "How the QTY is written for the selected rows:  //  = 3//(...)   X = 3X(...)   NO. = 3 NO. (...).  (none) = leave alone. Press Apply to selected rows.";
            edit.Children.Add(Field("Qty style", _bQtyStyle, 70));
            // The catalogue cables without the leading NONE. Both finders filter this list, and
            // their "n/total" label uses its Count as the total.
            _allCables = cableNames.Skip(1).ToList();
            // The finder sits just before its Cable combo. Its filter action comes back through
            // the out parameter into _refilterC.
            edit.Children.Add(FindCableField("Find cable", _bCable, out _refilterC));
            // The fourth argument selects the Field overload that adds an SLD checkbox stored
            // under that key ("Cable" here).
            edit.Children.Add(Field("Cable", _bCable, 230, "Cable"));
            edit.Children.Add(Field("Earth", _bEarth, 150));
            _bEQty = SpTheme.MakeTextBox("");
            _bEQty.ToolTip = "Number of EARTH cables of the selected rows (needs QTY 2 or more and an earth cable"
                + " in the cable text): QTY 3 + 2 = 3//(3X95+50)mm2 + 2//(1X25)mm2. 1 = one earth,"
                + " = QTY an earth on every cable. Rows with no earth cable are skipped. Empty ="
                + " leave alone.";
            edit.Children.Add(Field("Earth qty", _bEQty, 60));
            edit.Children.Add(Field("Conduit", _bConduit, 120, "Conduit"));
            edit.Children.Add(Field("AT (A)", _bAt, 70, "AT"));
            edit.Children.Add(Field("AF (A)", _bAf, 70, "AF"));
            edit.Children.Add(Field("Type", _bType, 70, "Type"));
            edit.Children.Add(Field("S.C (kA)", _bSc, 55, "SC"));
            edit.Children.Add(Field("Length (m)", _bLen, 65, "Len"));
            _bNote = SpTheme.MakeTextBox("");
            edit.Children.Add(Field("Note", _bNote, 150, "Note"));
            _bFrom = SpTheme.MakeTextBox(""); _bTo = SpTheme.MakeTextBox("");
            _bFrom.ToolTip = "Where the circuit comes from (its panel name)"; _bTo.ToolTip = "Where the circuit goes to: the circuit (No./Panel), or the panel it feeds";
            edit.Children.Add(Field("From", _bFrom, 110));
            edit.Children.Add(Field("To", _bTo, 110));
            // This captures the children added so far, which are all circuit-only. The panel
            // fields and the two buttons added below are not in _fCircuit, so the Apply button
            // stays visible in both modes.
            foreach (UIElement eEl in edit.Children) _fCircuit.Add(eEl);   // circuit-only, panel mode hides these
            // ---- panel mode fields ----
            List<string> pTypeNames = new List<string> { NONE };
            pTypeNames.AddRange(BREAKER_TYPES);
            _bDpm = SpTheme.MakeTextBox(""); _bLamps = SpTheme.MakeTextBox("");
            _bMType = SpTheme.MakeCombo(pTypeNames);
            List<string> mAtNames = new List<string> { NONE };
            mAtNames.AddRange(STD_AT);
            List<string> mAfNames = new List<string> { NONE };
            mAfNames.AddRange(STD_AF);
            _bMAt = SpTheme.MakeCombo(mAtNames); _bMAf = SpTheme.MakeCombo(mAfNames);
            // The main cable and main conduit combos start from the same lists as the circuit
            // ones. RefreshCatalog refills all four.
            _bMCable = SpTheme.MakeCombo(cableNames); _bMConduit = SpTheme.MakeCombo(conduitNames);
            _fPanel.Add(Field("DPM", _bDpm, 90, "Dpm"));
            _fPanel.Add(Field("Lamps", _bLamps, 110, "Lamps"));
            _fPanel.Add(Field("Main type", _bMType, 80, "MType"));
            _fPanel.Add(Field("Main AT (A)", _bMAt, 80, "MAt"));
            _fPanel.Add(Field("Main AF (A)", _bMAf, 80, "MAf"));
            _bMQty = SpTheme.MakeTextBox("");
            _bMQty.ToolTip = "Number of parallel main cables, with its style if you want: 3 / 3// , 3X , 3NO. Just 3 keeps the style each row has. Empty = leave alone, 1 = a single cable.";
            _fPanel.Add(Field("Main qty", _bMQty, 55));
            List<string> styleNamesP = new List<string> { NONE };
            styleNamesP.AddRange(SpTheme.QtyStyleChoices);
            _bMQtyStyle = SpTheme.MakeCombo(styleNamesP);
            _bMQtyStyle.ToolTip = "How the MAIN QTY is written for the selected panels:  //  X  NO.  (none) = leave alone. Press Apply to selected rows.";
            _fPanel.Add(Field("Main style", _bMQtyStyle, 70));
            _fPanel.Add(FindCableField("Find main cable", _bMCable, out _refilterM));
            _fPanel.Add(Field("Main cable", _bMCable, 230, "MCable"));
            _bMEarth = SpTheme.MakeCombo(earthChoices);
            _bMEarth.IsEditable = true;
            _bMEarth.ToolTip = "Earth cable of the main cable of the selected panels, e.g. (1X95)mm² CU/PVC. (none) = leave alone. Needs a main cable on the row. Press Apply to selected rows.";
            _fPanel.Add(Field("Main earth", _bMEarth, 150));
            _bMEQty = SpTheme.MakeTextBox("");
            _bMEQty.ToolTip = "Number of EARTH cables of the main cable of the selected panels (needs MAIN QTY 2 or"
                + " more and an earth cable). Rows with no earth cable are skipped. Empty = leave"
                + " alone.";
            _fPanel.Add(Field("Main earth qty", _bMEQty, 70));
            _fPanel.Add(Field("Main conduit", _bMConduit, 120, "MConduit"));
            // The panel fields go into the same WrapPanel as the circuit fields. SetMode collapses
            // one set or the other, so only one set takes up space at a time.
            foreach (UIElement eEl in _fPanel) edit.Children.Add(eEl);

            Button bApp = SpTheme.MakeButton("Apply to selected rows", SpTheme.ACCENT);
            bApp.VerticalAlignment = VerticalAlignment.Bottom;
            bApp.ToolTip = "Sets every filled field on the selected rows (empty / — fields are left alone). Nothing is written to Revit until you press Apply to Revit.";
            // ApplyBulk only changes rows in memory. They turn amber and stay unwritten until
            // Apply to Revit.
            bApp.Click += (s, e) => ApplyBulk();
            edit.Children.Add(bApp);

            Button bRvt = SpTheme.MakeButton("Length ← Revit", SpTheme.CARD);
            bRvt.VerticalAlignment = VerticalAlignment.Bottom;
            bRvt.ToolTip = "Copy the circuit's own computed length into the Length column of the selected rows";
            bRvt.Click += (s, e) => CopyRevitLength();
            _bRvt = bRvt;
            edit.Children.Add(bRvt);
            // Making these combos editable changes how Pick reads them: it takes the typed Text,
            // so values that are not in the list pass through, while blank text or NONE still
            // means "leave alone".
            foreach (ComboBox cb in new[] { _bQtyStyle, _bCable, _bConduit, _bAt, _bAf, _bType,
                _bMType, _bMAt, _bMAf, _bMQtyStyle, _bMCable, _bMConduit })
                if (cb != null) cb.IsEditable = true;   // type what you want when it isn't in the catalogue, e.g. 3NO. or 5NO.
            root.Children.Add(edit);

            // ---- footer: apply + status ----
            DockPanel footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            // With LastChildFill off, the Apply button docks right and the status text docks left
            // at its own width.
            footer.LastChildFill = false;
            DockPanel.SetDock(footer, Dock.Bottom);

            Button bWrite = SpTheme.MakeButton("Apply to Revit", SpTheme.ACCENT, 130);
            bWrite.ToolTip = "Writes all changed rows to Revit in ONE transaction (one undo step)";
            bWrite.Click += (s, e) => ApplyToRevit();
            DockPanel.SetDock(bWrite, Dock.Right);

            _status = new TextBlock
            {
                Foreground = SpTheme.SUB,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 8, 0),
            };

            footer.Children.Add(bWrite);
            footer.Children.Add(_status);
            root.Children.Add(footer);

            // ---- grid ----
            _grid = BuildGrid();                               // columns must be final BEFORE Loaded fires
            root.Children.Add(_grid);
            // Starts in circuit mode. This hides the panel fields and panel-only columns and runs
            // a first filter rebuild and width fit while _all is still empty.
            SetMode(false);
            // Re-read the cable / conduit catalogues in place when the catalogue window saves,
            // instead of needing to close this window first to see new or edited entries.
            Action onCatSaved = () =>
            {
                // Queued on this control's dispatcher so that the refresh runs on its own thread
                // after the save call. Any exception from queuing is swallowed.
                try { Dispatcher.BeginInvoke(new Action(RefreshCatalog)); }
                catch { }
            };
            CableConduitCatalogStore.Saved += onCatSaved;
            // The Saved event is static, so unsubscribing on Unloaded stops a closed table from
            // being refreshed and kept referenced by it.
            Unloaded += (s, e) => CableConduitCatalogStore.Saved -= onCatSaved;
        }

        /// <summary>
        /// Switches between circuit rows and panel rows. It swaps the edit-bar fields, shows the
        /// columns that belong to the mode, re-tints the two mode buttons, rebuilds the picker
        /// lists from rows of the new kind, refits the window and re-filters.
        /// </summary>
        private void SetMode(bool panels)
        {
            _panelMode = panels;
            foreach (UIElement el in _fCircuit)
            {
                el.Visibility = panels ? Visibility.Collapsed : Visibility.Visible;
            }
            foreach (UIElement el in _fPanel)
            {
                el.Visibility = panels ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_bRvt != null) _bRvt.Visibility = panels ? Visibility.Collapsed : Visibility.Visible;   // circuit-only, like _fCircuit
            if (_grid != null)
            {
                foreach (KeyValuePair<DataGridColumn, int> kv in _colMode)
                {
                    // Mode 0 columns are always shown; the others only in their own mode. For
                    // example, the AT column has mode 1, so with panels true it is compared with 2
                    // and collapsed, while MAIN AT (mode 2) becomes visible.
                    kv.Key.Visibility = (kv.Value == 0 || kv.Value == (panels ? 2 : 1)) ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            Tint(_bModeC, !panels);
            Tint(_bModeP, panels);
            RebuildFilterLists();
            FitWindowWidth();
            _view.Refresh();
            UpdateCounts();
        }

        private static void Tint(Button b, bool active)
        {
            if (b == null) return;
            // Active means the ACCENT background, inactive means CARD. The button template is
            // rebuilt with the chosen background as well as setting Background.
            System.Windows.Media.SolidColorBrush bg = active ? SpTheme.ACCENT : SpTheme.CARD;
            b.Background = bg;
            b.Template = Util.MakeDarkButtonTemplate(bg, SpTheme.TEXT, SpTheme.CARD, SpTheme.SUB);
        }

        /// <summary>Re-reads the cable / conduit catalogues (same ordering as the constructor) and
        /// refreshes the Cable, Conduit, Earth and cable-finder lists in place, so anything added
        /// or edited in the catalogue window shows up here straight away - no window reopen needed.</summary>
        public void RefreshCatalog()
        {
            CcCatalog cat = CableConduitCatalogStore.Load();
            List<string> cableNames = new List<string> { NONE };
            cableNames.AddRange(cat.Cables.Select(c => c.Display).Where(d => d.Length > 0));
            List<string> conduitNames = new List<string> { NONE };
            conduitNames.AddRange(cat.Conduits.Select(c => c.Display).Where(d => d.Length > 0));

            // The finders filter _allCables, so it must be replaced before _refilterC and
            // _refilterM run below.
            _allCables = cableNames.Skip(1).ToList();

            // FillCombo keeps each combo's current selection when it still exists in the new list.
            FillCombo(_bCable, cableNames);
            FillCombo(_bMCable, cableNames);
            if (_refilterC != null) _refilterC();     // cable finder lists the full catalogue - redo it against the new list
            if (_refilterM != null) _refilterM();
            FillCombo(_bConduit, conduitNames);
            FillCombo(_bMConduit, conduitNames);

            List<string> earthNames = new List<string> { NONE };
            earthNames.AddRange(EarthChoices(cat.Cables.Select(c => c.Display)));
            FillCombo(_bEarth, earthNames);
            FillCombo(_bMEarth, earthNames);
            // The grid's EARTH columns get the same choices without the leading NONE.
            FillEarthItems(earthNames.Skip(1));
        }

        /// <summary>Every catalogue cable that is a single earth cable (its text starts with "(1X95)" etc),
        /// de-duplicated. When the catalogue has none, a standard range of sizes is offered instead -
        /// both are editable, so another size can always be typed.</summary>
        private static List<string> EarthChoices(IEnumerable<string> displays)
        {
            // Matches text that starts, after optional spaces, with "(", the digit 1, an x, X or
            // ×, a size that may have a decimal part with a dot or comma, and ")". For example
            // "(1X95)mm² CU/PVC" matches, but "(4X70)mm²" does not.
            Regex rx = new Regex(@"^\s*\(\s*1\s*[xX×]\s*\d+(?:[.,]\d+)?\s*\)");
            // Distinct is ordinal, so two entries that differ only in letter case are both kept.
            List<string> vals = displays.Where(d => !string.IsNullOrEmpty(d) && rx.IsMatch(d)).Distinct().ToList();
            // Used only when no catalogue cable matches. These are bare sizes, not the bracketed
            // form.
            if (vals.Count == 0) vals.AddRange(new[] { "6", "10", "16", "25", "35", "50", "70", "95", "120", "150", "185", "240", "300" });
            return vals;
        }

        /// <summary>
        /// Builds a labelled search box that re-fills the given combo with the catalogue cables
        /// that CcFind.Match accepts for the typed tokens. The same refill action is returned
        /// through refilter so RefreshCatalog can re-run it.
        /// </summary>
        private StackPanel FindCableField(string label, ComboBox combo, out Action refilter)
        {
            TextBox box = SpTheme.MakeTextBox("");
            box.Width = 100;
            box.ToolTip = "Type part of a cable (e.g.  4x70  or  xlpe  or  70 cu): the Cable list keeps only the cables that contain every word. One match left = it is chosen. Esc = clear.";
            TextBlock lbl = new TextBlock { Text = label, Foreground = SpTheme.SUB, FontSize = 10, Margin = new Thickness(0, 0, 0, 2) };
            Action run = () =>
            {
                // An empty token array means no search. The label then shows just its name, and
                // the list is still rebuilt from the tokens.
                string[] toks = CcFind.Tokens(box.Text);
                List<string> list = new List<string> { NONE };
                list.AddRange(_allCables.Where(d => CcFind.Match(d, toks)));
                FillCombo(combo, list);
                // With a search active, the label shows the match count over the catalogue size.
                // For example, 3 hits out of 40 cables gives "Find cable  3/40" (the Count minus 1
                // leaves out NONE).
                lbl.Text = toks.Length == 0 ? label : label + "  " + (list.Count - 1) + "/" + _allCables.Count;
                // A count of two means NONE plus one match, so that match is selected
                // automatically. With no matches, FillCombo falls back to NONE.
                if (toks.Length != 0 && list.Count == 2) combo.SelectedIndex = 1;   // exactly one left
            };
            box.TextChanged += (s, e) => run();
            // Escape empties the box, which fires TextChanged and restores the full list.
            box.KeyDown += (s, e) => { if (e.Key == Key.Escape) { box.Text = ""; e.Handled = true; } };
            refilter = run;

            StackPanel p = new StackPanel();
            p.Margin = new Thickness(0, 0, 8, 4);
            p.Children.Add(lbl);
            p.Children.Add(box);
            return p;
        }
        /// <summary>refilled without losing the current selection</summary>
        private static void FillCombo(ComboBox c, List<string> items)
        {
            // ItemsSource is cleared before Items is touched, because WPF does not allow Items to
            // be modified while ItemsSource is set.
            if (c == null) return;
            string cur = c.SelectedItem as string;
            c.ItemsSource = null;
            c.Items.Clear();
            foreach (string s in items) c.Items.Add(s);
            // Keeps the previous selection if it is still in the new list, otherwise selects
            // items[0] (NONE in every caller).
            c.SelectedItem = (cur != null && items.Contains(cur)) ? cur : items[0];
        }

        /// <summary>
        /// The natural width of the grid = the sum of every VISIBLE column's width. Used when the table
        /// opens or the mode changes, so the window is sized to fit the columns instead of opening narrow
        /// with a horizontal scroll bar.
        /// </summary>
        public double DesiredWidth
        {
            get
            {
                double w = 0;
                if (_grid != null)
                {
                    foreach (DataGridColumn col in _grid.Columns)
                    {
                        if (col.Visibility != Visibility.Visible) continue;
                        // A column's MinWidth counts when it is set. Otherwise an absolute Width
                        // counts, and otherwise 80. For example, PANEL adds 50, while a column
                        // with no minimum and Auto width adds 80.
                        w += col.MinWidth > 0 ? col.MinWidth
                            : (col.Width.IsAbsolute ? col.Width.Value : 80.0);
                    }
                }
                return w + 50;                                   // left panel margins + grid borders + scroll bar
            }
        }

        /// <summary>
        /// Sizes the host window to fit the grid's columns (capped at the screen width) and centres it, so
        /// the table is not opened narrower than its own width.
        /// </summary>
        public void FitWindowWidth()
        {
            // Queued at Loaded priority so the column widths are measured after the visibility
            // changes from SetMode or the new rows from SetRows have been laid out.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    Window win = Window.GetWindow(this);
                    // Does nothing before the window has loaded or while this control is hidden.
                    // SetRows calls this again after each load.
                    if (win == null || !win.IsLoaded || _grid == null || !IsVisible) return;
                    _grid.UpdateLayout();
                    double w = 0;
                    foreach (DataGridColumn col in _grid.Columns)
                    {
                        if (col.Visibility != Visibility.Visible) continue;
                        w += col.ActualWidth;
                    }
                    // Zero means no column has a measured width yet, so the window is left as it
                    // is.
                    if (w <= 0) return;
                    Rect wa = SystemParameters.WorkArea;
                    // The grid width plus 62, at least the window's MinWidth and at most the work
                    // area minus 20. For example, columns of 1500 in a 1920-wide work area with
                    // MinWidth 800 give min(1900, max(800, 1562)) = 1562.
                    double newW = Math.Min(wa.Width - 20, Math.Max(win.MinWidth, w + 62));
                    // Skips changes under 2 px, so a repeated fit does not re-centre the window
                    // for no visible gain.
                    if (Math.Abs(win.Width - newW) < 2) return;
                    win.Width = newW;
                    // Centres the window horizontally in the work area. The vertical position is
                    // left alone.
                    win.Left = wa.Left + (wa.Width - win.Width) / 2;
                }
                catch { /* sizing is cosmetic - never fail the mode change over it */ }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        public void EnsureLoaded()
        {
            // Loads the model the first time the table is shown, without asking, since there are
            // no edits to lose yet.
            if (!_loaded) Reload(confirm: false);
        }

        /// <summary>
        /// The host does not run the Cable &amp; Conduit command, so the session config may be empty - the
        /// parameter names would then read back as blank. Load the saved config and default the parameters if unset.
        /// </summary>
        private static void PrepareConfig()
        {
            CableConduitCommand.LoadConfig();
            // Defaults apply only when the setting is null. An empty string read from the saved
            // config is kept as it is.
            if (CableConduitCommand.CableParam == null) CableConduitCommand.CableParam = "SLD_CABLE";
            if (CableConduitCommand.ConduitParam == null) CableConduitCommand.ConduitParam = "SLD_CONDUIT";
        }

        // ---------------------------------------------------------------- grid

        private DataGrid BuildGrid()
        {
            // Row selection is by full row with Extended mode, so Selected(), bulk apply, paste
            // and the context menu all work on whole rows. Rows cannot be added or deleted from
            // the grid.
            DataGrid g = new DataGrid
            {
                Background = Util.Rgb(28, 28, 28),
                Foreground = SpTheme.TEXT,
                RowBackground = Util.Rgb(33, 33, 33),
                AlternatingRowBackground = Util.Rgb(38, 38, 38),
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HorizontalGridLinesBrush = Util.Rgb(50, 50, 50),
                VerticalGridLinesBrush = Util.Rgb(50, 50, 50),
                BorderBrush = SpTheme.BORDER,
                BorderThickness = new Thickness(1),
                ColumnHeaderHeight = 26,
                RowHeight = 22,
                FontSize = 10,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserResizeRows = false,
                SelectionMode = DataGridSelectionMode.Extended,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                ColumnHeaderStyle = DrabebexDarkHeaders.HeaderStyle(),
                ItemsSource = _view,
            };
            Style rowStyle = new Style(typeof(DataGridRow));
            Trigger sel = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            // Selected rows are painted blue through a row-style trigger on IsSelected.
            sel.Setters.Add(new Setter(DataGrid.BackgroundProperty, Util.Rgb(0, 80, 160)));
            rowStyle.Triggers.Add(sel);
            g.RowStyle = rowStyle;

            // the WHOLE grid is dark - the header strip included (default is a bright white band)
            Style headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter));
            ControlTemplate hpTpl = new ControlTemplate(typeof(System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter));
            hpTpl.VisualTree = new FrameworkElementFactory(typeof(System.Windows.Controls.ItemsPresenter));
            headerStyle.Setters.Add(new Setter(Control.TemplateProperty, hpTpl));
            g.Resources[typeof(System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter)] = headerStyle;

            // The arguments are header, bound property, edit key (null = read only and skipped by
            // paste and fill), width, read only, flag-when-empty, mode (0 both, 1 circuits, 2
            // panels) and minimum width.
            AddCol(g, "PANEL", "PanelName", null, 90, true, false, 0, 50);
            AddCol(g, "CCT", "CircuitNo", null, 66, true, false, 1, 40);
            AddCol(g, "LOAD", "LoadName", null, 170, true, false, 1, 60);
            AddCol(g, "FROM", "From", "From", 100, false, false, 1, 60);
            AddCol(g, "TO", "To", "To", 110, false, false, 1, 60);
            AddCol(g, "QTY", "Qty", "Qty", 40, false, false, 1, 34);
            // The STYLE column has no _colKey entry, so Paste and FillDown skip it. Its value
            // changes through the Qty style field or the context menu.
            DataGridTemplateColumn stC = SpTheme.MakeStyleColumn("STYLE", "QtyStyle", 56, CellStyle(null, false));
            g.Columns.Add(stC); _colMode[stC] = 1;
            // CABLE shows CableBody but edits under the key "Cable". flagEmpty gives it the red
            // "still empty" trigger bound to CableEmpty.
            AddCol(g, "CABLE", "CableBody", "Cable", 220, false, true, 1, 90);
            // The earth items must exist before the EARTH column is built, because the column
            // keeps a reference to _earthItems.
            FillEarthItems(EarthChoices(CableConduitCatalogStore.Load().Cables.Select(c => c.Display)));
            DataGridTemplateColumn earthC = SpTheme.MakeEditableComboColumn("EARTH", "Earth", _earthItems, 70d, CellStyle("Earth", flagEmpty: false));
            g.Columns.Add(earthC);
            _colMode[earthC] = 1;
            // AddCol is not used here, so the key is registered by hand. This lets paste,
            // fill-down and the spare lock treat EARTH like the other edit columns.
            _colKey[earthC] = "Earth";
            AddCol(g, "EARTH QTY", "EQty", "EQty", 60, false, false, 1, 56);
            AddCol(g, "CONDUIT", "Conduit", "Conduit", 110, false, true, 1, 70);
            AddCol(g, "AT", "AT", "AT", 55, false, true, 1, 36);
            AddCol(g, "AF", "AF", "AF", 55, false, true, 1, 36);
            AddCol(g, "TYPE", "Type", "Type", 65, false, true, 1, 44);
            AddCol(g, "S.C (kA)", "SC", "SC", 65, false, true, 1, 52);
            AddCol(g, "NOTE", "Note", "Note", 150, false, true, 1, 70);
            AddCol(g, "LENGTH m", "Len", "Len", 75, false, true, 1, 62);
            // Read only: CopyRevitLength copies this value into LENGTH m on request.
            AddCol(g, "REVIT LEN", "RevitLen", null, 75, true, false, 1, 72);
            AddCol(g, "DPM", "Dpm", "Dpm", 100, false, false, 2, 60);
            AddCol(g, "LAMPS", "Lamps", "Lamps", 100, false, false, 2, 60);
            AddCol(g, "MAIN TYPE", "MType", "MType", 90, false, false, 2, 70);
            AddCol(g, "MAIN AT", "MAt", "MAt", 80, false, false, 2, 60);
            AddCol(g, "MAIN AF", "MAf", "MAf", 80, false, false, 2, 60);
            AddCol(g, "MAIN QTY", "MQty", "MQty", 55, false, false, 2, 50);
            DataGridTemplateColumn mC = SpTheme.MakeStyleColumn("MAIN STYLE", "MQtyStyle", 56, CellStyle(null, false));
            g.Columns.Add(mC); _colMode[mC] = 2;
            AddCol(g, "MAIN CABLE", "MCableBody", "MCable", 260, false, false, 2, 100);
            DataGridTemplateColumn meC = SpTheme.MakeEditableComboColumn("MAIN EARTH", "MEarth", _earthItems, 70d, CellStyle("MEarth", flagEmpty: false));
            g.Columns.Add(meC);
            _colMode[meC] = 2;
            _colKey[meC] = "MEarth";
            AddCol(g, "MAIN EARTH QTY", "MEQty", "MEQty", 70, false, false, 2, 64);
            AddCol(g, "MAIN CONDUIT", "MConduit", "MConduit", 110, false, false, 2, 80);

            CcGridBar.DarkScroll(g);
            // Cancels in-cell typing in the spare-locked columns (the same six keys that CellStyle
            // greys out) on spare rows. Bulk apply, paste and fill-down call SetVal directly and
            // do not pass through this handler.
            g.BeginningEdit += (s, e) =>
            {
                CtRow row = e.Row != null ? e.Row.Item as CtRow : null;
                string k;
                if (row != null && row.IsSpare && _colKey.TryGetValue(e.Column, out k)
                    && (k == "Cable" || k == "Qty" || k == "EQty" || k == "Earth" || k == "Conduit" || k == "Len"))
                    e.Cancel = true;          // locked on spare rows
            };

            // PreviewKeyDown lets Ctrl+V and Ctrl+D reach OnGridKey before the DataGrid handles
            // the keys itself.
            g.PreviewKeyDown += OnGridKey;
            g.PreviewMouseRightButtonDown += OnGridRightClick;
            // Deferred so that the count is taken after the edited value has been committed to the
            // row.
            g.CellEditEnding += (s, e) => Dispatcher.BeginInvoke(new Action(UpdateCounts));
            return g;
        }

        private void AddCol(DataGrid g, string header, string binding, string key, double width, bool readOnly, bool flagEmpty = false, int mode = 0, double minWidth = 0)
        {
            DataGridTextColumn c = new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(binding) { Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay },
                Width = DataGridLength.Auto,
                MinWidth = minWidth,
                IsReadOnly = readOnly,
                CellStyle = CellStyle(key, flagEmpty),
            };
            g.Columns.Add(c);
            _colMode[c] = mode;
            // Only columns given a key become pasteable and fillable, and they are the ones that
            // get the changed and empty highlights.
            if (key != null) _colKey[c] = key;
        }

        private static Style CellStyle(string key, bool flagEmpty)
        {
            Style cs = new Style(typeof(DataGridCell));
            cs.Setters.Add(new Setter(DataGridCell.BackgroundProperty, Brushes.Transparent));
            cs.Setters.Add(new Setter(DataGridCell.ForegroundProperty, SpTheme.TEXT));
            cs.Setters.Add(new Setter(DataGridCell.BorderThicknessProperty, new Thickness(0)));
            cs.Setters.Add(new Setter(DataGridCell.PaddingProperty, new Thickness(3, 0, 3, 0)));
            if (key != null)
            {
                if (flagEmpty)          // must be filled - highlight when it is not
                {
                    // The bound property is the key plus "Empty", e.g. CableEmpty, and it tints
                    // the cell red while true.
                    DataTrigger miss = new DataTrigger { Binding = new Binding(key + "Empty"), Value = true };
                    miss.Setters.Add(new Setter(DataGridCell.BackgroundProperty, Util.Rgb(62, 34, 34)));
                    cs.Triggers.Add(miss);
                }

                // Only spare rows are locked: CABLE, QTY, EARTH, EARTH QTY, CONDUIT and LENGTH
                // (everything else, incl. AT/AF/S.C/Note, is free to type).
                if (key == "Cable" || key == "Qty" || key == "EQty" || key == "Earth" || key == "Conduit" || key == "Len")
                {
                    // Greys the spare-locked columns on rows whose SpareLock is true.
                    DataTrigger sp = new DataTrigger { Binding = new Binding("SpareLock"), Value = true };
                    sp.Setters.Add(new Setter(DataGridCell.BackgroundProperty, Util.Rgb(34, 34, 34)));
                    sp.Setters.Add(new Setter(DataGridCell.ForegroundProperty, SpTheme.SUB));
                    cs.Triggers.Add(sp);
                }

                // The key plus "Chg", e.g. ATChg, turns the cell amber once the value differs.
                // This trigger is added last, and WPF lets later triggers win, so amber shows over
                // the grey and red tints.
                DataTrigger dirty = new DataTrigger { Binding = new Binding(key + "Chg"), Value = true };
                dirty.Setters.Add(new Setter(DataGridCell.BackgroundProperty, Util.Rgb(84, 70, 12)));
                cs.Triggers.Add(dirty);
            }
            SgUi.AddCellSelect(cs);
            return cs;
        }

        // ---------------------------------------------------------------- auto FROM / TO

        /// <summary>Sticky setting: 0 Don't fill, 1 Fill all, 2 Fill panels only.</summary>
        private static string AutoFile
        {
            // The file is DRABEBEX\CtAutoFromTo.txt under the user's roaming application data
            // folder, holding a single number.
            get { return IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "CtAutoFromTo.txt"); }
        }

        private static int LoadAutoMode()
        {
            try
            {
                int v;
                // A missing file, an unreadable file, non-numeric text or a value outside 0..2 all
                // fall back to 0 (Don't fill).
                if (File.Exists(AutoFile) && int.TryParse(File.ReadAllText(AutoFile).Trim(), out v) && v >= 0 && v <= 2)
                    return v;
            }
            catch { }
            return 0;
        }

        private static void SaveAutoMode(int v)
        {
            try
            {
                // The folder is created first. Any write error is ignored, and the setting is then
                // simply not remembered.
                Directory.CreateDirectory(IOPath.GetDirectoryName(AutoFile));
                File.WriteAllText(AutoFile, v.ToString());
            }
            catch { }
        }

        private void ApplyAutoAll()
        {
            // Math.Max maps SelectedIndex -1 (nothing selected) to 0, so ApplyAuto always gets 0,
            // 1 or 2.
            int m = _cmbAuto != null ? Math.Max(0, _cmbAuto.SelectedIndex) : 0;
            foreach (CtRow r in _all) r.ApplyAuto(m);
            if (_view != null) _view.Refresh();
            if (_status != null) UpdateCounts();
        }
        // ---------------------------------------------------------------- filters

        // Re-fill the three filter lists from the data of the current mode. While a value is
        // already selected the list is RELATED to it (level picked -> only the panels and
        // Fed From values that go with that level; and so on), so the lists only ever offer
        // combinations that exist.
        private bool _fillingFilters;

        private void RebuildFilterLists()
        {
            // Guards calls made before all three pickers exist, since the filter rebuild can run
            // from SetMode and SetRows.
            if (_cmbLevel == null || _cmbFed == null || _cmbPanel == null) return;   // still building
            if (_fillingFilters) return;                                             // ticking a box re-filters -> refills -> ticks again
            _fillingFilters = true;
            try
            {
                // An empty selection accepts every value. A null value is compared as "", so it
                // matches only a ticked empty entry.
                System.Func<HashSet<string>, string, bool> M = (sel, v) => sel.Count == 0 || sel.Contains(v ?? "");
                List<string> order = CtData.LevelOrder;   // levels not in this list go last
                // Each pass re-reads all three selections, so the second pass recomputes every
                // list from whatever selections stand after the first pass's SetAvailable calls.
                for (int pass = 0; pass < 2; pass++)      // second pass picks up what the first narrowed away
                {
                    HashSet<string> lvSel = _cmbLevel.Selected, fdSel = _cmbFed.Selected, pnSel = _cmbPanel.Selected;

                    // Each list is narrowed only by the other two pickers, never by itself, so
                    // ticking one level still leaves the other levels available to tick. Levels
                    // are sorted by their position in CtData.LevelOrder, then alphabetically.
                    _cmbLevel.SetAvailable(_all.Where(r => r.IsPanel == _panelMode && M(fdSel, r.FedFrom) && M(pnSel, r.PanelName)).Select(r => r.Level).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => { int i = order.IndexOf(x); return i >= 0 ? i : int.MaxValue; }).ThenBy(x => x, StringComparer.OrdinalIgnoreCase).ToList());
                    _cmbFed.SetAvailable(_all.Where(r => r.IsPanel == _panelMode && M(lvSel, r.Level) && M(pnSel, r.PanelName)).Select(r => r.FedFrom).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList());
                    // Panels are not sorted: they keep the order in which they first appear in
                    // _all, with case-insensitive duplicates removed.
                    _cmbPanel.SetAvailable(_all.Where(r => r.IsPanel == _panelMode && M(lvSel, r.Level) && M(fdSel, r.FedFrom)).Select(r => r.PanelName).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
                }
            }
            finally
            {
                _fillingFilters = false;
            }
        }

        private void SetRows(List<CtRow> rows)
        {
            // Replaces every row of both kinds, so any unapplied edits are lost. Reload asks
            // before it gets here.
            _all.Clear();
            foreach (CtRow r in rows) _all.Add(r);
            {
                int m = _cmbAuto != null ? Math.Max(0, _cmbAuto.SelectedIndex) : 0;
                // The FROM/TO fill runs before the filters are rebuilt, so the search sees the
                // filled values.
                foreach (CtRow r in _all) r.ApplyAuto(m);                        // FROM/TO as the FROM / TO setting says
                RebuildFilterLists();
                _view.Refresh();
                UpdateCounts();
                // UpdateCounts has just written the count, and the link note from the load is
                // appended after it.
                if (!string.IsNullOrEmpty(CtData.LinkNote)) SetStatus(_status.Text + "  |  " + CtData.LinkNote, SpTheme.SUB);
                FitWindowWidth();
            }
        }

        private bool FilterRow(object o)
        {
            CtRow r = o as CtRow;
            if (r == null) return false;
            // The mode check comes first, so panel rows never show in circuit mode and circuit
            // rows never show in panel mode.
            if (r.IsPanel != _panelMode) return false;
            if (_cmbPanel != null && _cmbPanel.Selected.Count > 0)
            {
                if (!_cmbPanel.Selected.Contains(r.PanelName ?? "")) return false;
            }
            if (_cmbLevel != null && _cmbLevel.Selected.Count > 0)
            {
                if (!_cmbLevel.Selected.Contains(r.Level ?? "")) return false;
            }
            if (_cmbFed != null && _cmbFed.Selected.Count > 0)
            {
                if (!_cmbFed.Selected.Contains(r.FedFrom ?? "")) return false;
            }

            string q = _tbSearch != null ? (_tbSearch.Text ?? "").Trim() : "";
            // The query is trimmed and compared case-insensitively as a substring of the fields
            // below. For example, "70" matches a row whose cable contains 4X70 or whose circuit
            // number contains 70.
            if (q.Length == 0) return true;
            return Has(r.PanelName, q) || Has(r.CircuitNo, q) || Has(r.LoadName, q)
                || Has(r.Cable, q) || Has(r.Conduit, q) || Has(r.Note, q)
                || Has(r.MCable, q) || Has(r.MConduit, q) || Has(r.From, q) || Has(r.To, q);
        }

        private static bool Has(string s, string q)
        {
            return (s ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void UpdateCounts()
        {
            // Counts only the rows that pass the current filter.
            int shown = _view.Cast<object>().Count();
            // Counts dirty rows of both kinds, including rows hidden by the filters or the mode.
            int dirty = _all.Count(r => r.IsDirty);
            SetStatus(shown.ToString() + (_panelMode ? " panels" : " circuits") + " shown  |  "
                + dirty.ToString() + " changed (amber)" + (_panelMode ? "" : "  |  red = still empty"), SpTheme.SUB);
        }

        private void SetStatus(string t, Brush b)
        {
            _status.Text = t;
            _status.ToolTip = t;
            _status.Foreground = b;
        }

        // ---------------------------------------------------------------- bulk

        private List<CtRow> Selected()
        {
            // In the row's own display order, not SelectedItems insertion order.
            List<CtRow> order = _view.Cast<CtRow>().ToList();
            // SelectedItems keeps the order in which rows were clicked. Sorting by the view index
            // gives top-to-bottom order, which FillDown and the single-value paste rely on.
            return _grid.SelectedItems.Cast<CtRow>().OrderBy(r => order.IndexOf(r)).ToList();
        }

        /// <summary>
        /// Copies every filled edit-bar field onto the selected rows in memory. All the typed input
        /// is checked first, so any invalid field stops the whole apply before a single row is
        /// changed.
        /// </summary>
        private void ApplyBulk()
        {
            // Commits a cell still being edited, so that its value is not lost before the bulk
            // values are applied.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            List<CtRow> rows = Selected();
            if (rows.Count == 0)
            {
                SetStatus("Select one or more rows first (Shift / Ctrl + click).", SpTheme.YELLOW);
                return;
            }
            // Each value is null when its field is blank or NONE, and null fields are not applied.
            string cable = Pick(_bCable), conduit = Pick(_bConduit), type = Pick(_bType), at = Pick(_bAt), af = Pick(_bAf);
            string sc = Box(_bSc), len = Box(_bLen), note = Box(_bNote), from = Box(_bFrom), to = Box(_bTo);
            string dpm = Box(_bDpm), lamps = Box(_bLamps);
            string mType = Pick(_bMType), mAt = Pick(_bMAt), mAf = Pick(_bMAf), mCable = Pick(_bMCable), mConduit = Pick(_bMConduit);
            string qty = Box(_bQty);                   // number of parallel cables, same in circuits (QTY) and panels (MAIN QTY)
            string mQty = Box(_bMQty);
            // qty style: switch an "n x (cable)" on the selected rows between  n//  X  NO.  or leave
            // it alone
            string qstyle = Pick(_bQtyStyle), mqstyle = Pick(_bMQtyStyle);
            // A typed qty style must equal one of SpTheme.QtyStyleChoices, ignoring case. If not,
            // the status shows the allowed choices and nothing is changed.
            foreach (string qs0 in new[] { qstyle, mqstyle })
                if (qs0 != null && !SpTheme.QtyStyleChoices.Any(c => string.Equals(c, qs0, StringComparison.OrdinalIgnoreCase)))
                { SetStatus("Qty style must be one of:  " + string.Join("   ", SpTheme.QtyStyleChoices), SpTheme.YELLOW); return; }
            List<string> allowedType = new List<string>(BREAKER_TYPES);
            foreach (string bt0 in new[] { type, mType })
                if (bt0 != null && !allowedType.Any(c => string.Equals(c, bt0, StringComparison.OrdinalIgnoreCase)))
                { SetStatus("Type must be ACB, MCCB or MCB.", SpTheme.YELLOW); return; }
            if (type != null) type = type.ToUpperInvariant();
            if (mType != null) mType = mType.ToUpperInvariant();
            // Replaces the typed spelling with the catalogue's own spelling of that style.
            if (qstyle != null) qstyle = SpTheme.QtyStyleChoices.First(c => string.Equals(c, qstyle, StringComparison.OrdinalIgnoreCase));
            if (mqstyle != null) mqstyle = SpTheme.QtyStyleChoices.First(c => string.Equals(c, mqstyle, StringComparison.OrdinalIgnoreCase));

            string eqty = Box(_bEQty), meqty = Box(_bMEQty);
            string earth = PickEarth(_bEarth), mEarth = PickEarth(_bMEarth);
            foreach (string n in new[] { eqty, meqty })      // typed EARTH qty must be a number
                if (n != null && (!int.TryParse(n, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int nn) || nn < 1))
                { SetStatus("Earth qty must be a whole number, 1 or more (1 = one earth cable).", SpTheme.YELLOW); return; }
            foreach (string q in new[] { qty, mQty })      // typed QTY must be a number (style optional) - 1 clears the cable part
                if (q != null && (!CableTrayCalc.TryParseQtyTyped(q, out int qn, out string qsty) || qn < 1))
                { SetStatus("Qty must be a whole number, 1 or more (1 = a single cable), optionally with its style: 3, 3X, 3// or 3NO.", SpTheme.YELLOW); return; }
            foreach (CtRow r in rows)
            {
                // Panel rows take only the main fields, and circuit rows only the circuit fields.
                // A filled field of the other mode is ignored for that row.
                if (r.IsPanel)
                {
                    if (dpm != null) r.SetVal("Dpm", dpm);
                    if (lamps != null) r.SetVal("Lamps", lamps);
                    if (mType != null) r.SetVal("MType", mType);
                    if (mAt != null) r.SetVal("MAt", mAt);
                    if (mAf != null) r.SetVal("MAf", mAf);
                    if (mCable != null) r.SetVal("MCable", mCable);
                    if (mQty != null) r.SetVal("MQty", mQty);
                    if (mqstyle != null) r.MQtyStyle = mqstyle;
                    if (mEarth != null) r.SetVal("MEarth", mEarth);
                    if (meqty != null) r.SetVal("MEQty", meqty);
                    if (mConduit != null) r.SetVal("MConduit", mConduit);
                }
                else
                {
                    if (note != null) r.SetVal("Note", note);
                    // Cable is set before Qty, style and Earth, whose tooltips say they need a
                    // cable on the row.
                    if (cable != null) r.SetVal("Cable", cable);
                    if (qty != null) r.SetVal("Qty", qty);
                    if (qstyle != null) r.QtyStyle = qstyle;
                    if (earth != null) r.SetVal("Earth", earth);
                    if (eqty != null) r.SetVal("EQty", eqty);
                    if (conduit != null) r.SetVal("Conduit", conduit);
                    if (from != null) r.SetVal("From", from);
                    if (to != null) r.SetVal("To", to);
                    if (at != null) r.SetVal("AT", at);
                    if (af != null) r.SetVal("AF", af);
                    if (type != null) r.SetVal("Type", type);
                    if (sc != null) r.SetVal("SC", sc);
                    if (len != null) r.SetVal("Len", len);
                }
            }
            UpdateCounts();
        }

        private static string Pick(ComboBox c)
        {
            // Editable combos are read from their Text, so a typed value not in the list is
            // accepted. Blank text or NONE gives null.
            if (c.IsEditable)
            {
                string s = (c.Text ?? "").Trim();
                return s.Length == 0 || s == NONE ? null : s;
            }
            // Non-editable combos are read from SelectedItem, so only listed values can come back.
            string v = c.SelectedItem as string;
            return v == null || v == NONE ? null : v;
        }

        private static string Box(TextBox t)
        {
            string s = (t.Text ?? "").Trim();
            return s.Length == 0 ? null : s;
        }

        /// <summary>The editable earth-cable combo: its text, or null (leave alone) when empty or NONE.</summary>
        private static string PickEarth(ComboBox c)
        {
            string s = (c.Text ?? "").Trim();
            return s.Length == 0 || s == NONE ? null : s;
        }

        /// <summary>Fill the Length column of the selected rows with the element's own computed length,
        /// so the value no longer has to be typed by hand.</summary>
        private void CopyRevitLength()
        {
            foreach (CtRow r in Selected())
            {
                // Rows whose computed length is empty keep their current Length.
                if (!string.IsNullOrEmpty(r.RevitLen)) r.SetVal("Len", r.RevitLen);
            }
            UpdateCounts();
        }

        // ---------------------------------------------------------------- keys, paste, fill

        private void OnGridKey(object sender, KeyEventArgs e)
        {
            // Requires exactly Control. Ctrl+Shift+V or Ctrl+Alt+D are left to the grid.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            if (Keyboard.FocusedElement is TextBox) return;   // let the edit box handle its own text

            if (e.Key == Key.V) { Paste(); e.Handled = true; }
            else if (e.Key == Key.D) { FillDown(); e.Handled = true; }
        }

        // ---- panel SLD from the table ------------------------------------

        /// <summary>(panel ids, one sheet, view name, gap x, gap y) raised from the grid's right click - drawn by the host.</summary>
        public event Action<List<ElementId>, bool, string, double, double> DrawRequested;

        /// <summary>The host tells us the drawing finished (or failed) so the buttons come back.</summary>
        public void DrawFinished(string text, Brush b)
        {
            // Releases _busy, which DrawPanels set before raising DrawRequested. Empty text is
            // reported as "Done.".
            _busy = false;
            SetStatus(string.IsNullOrEmpty(text) ? "Done." : text, b ?? SpTheme.SUB);
        }

        /// <summary>One context menu for the grid: SELECT the right-clicked rows in Revit, Draw SLD from every
        /// selected panel, and set the QTY style of the selected rows.</summary>
        private void OnGridRightClick(object sender, MouseButtonEventArgs e)
        {
            DependencyObject d = e.OriginalSource as DependencyObject;
            // Walks up from the clicked element to its DataGridRow. Visual parents are used for
            // visuals and logical parents for content such as text runs, which have no visual
            // parent.
            while (d != null && !(d is DataGridRow)) d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            DataGridRow row = d as DataGridRow;
            if (row == null) return;

            // Right-clicking an unselected row makes it the only selection. Right-clicking inside
            // the selection keeps the whole selection.
            if (!row.IsSelected)
            {
                _grid.SelectedItems.Clear();
                row.IsSelected = true;
            }

            // both panel rows and circuit rows carry the parent panel name, so draw-from-panel is always
            // available. Both modes also carry the element Ids, so "Select" works in both.
            List<string> names = new List<string>();
            foreach (CtRow r in Selected())
            {
                string nm = (r.PanelName ?? "").Trim();
                // Panel names are trimmed and de-duplicated without regard to case. Circuit rows
                // contribute their parent panel name.
                if (nm.Length > 0 && !names.Contains(nm, StringComparer.OrdinalIgnoreCase)) names.Add(nm);
            }

            List<ElementId> ids = new List<ElementId>();
            foreach (CtRow r in Selected())
            {
                // Null and invalid ids are left out, and each id is listed once.
                if (r.Id != null && r.Id != ElementId.InvalidElementId && !ids.Contains(r.Id)) ids.Add(r.Id);
            }

            // No menu is shown when the selected rows carry neither a panel name nor an element
            // id.
            if (names.Count == 0 && ids.Count == 0) return;

            ContextMenu menu = new ContextMenu
            {
                Background = SpTheme.PANEL, Foreground = SpTheme.TEXT, BorderBrush = SpTheme.BORDER,
            };
            if (ids.Count > 0)
            {
                MenuItem miSel = new MenuItem
                {
                    Header = "Select" + (ids.Count == 1 ? "" : "  (" + ids.Count + " circuits)"),
                    Background = SpTheme.PANEL, Foreground = SpTheme.TEXT,
                };
                // The lists are captured as they stand when the menu opens, so later selection
                // changes do not alter what the menu items act on.
                List<ElementId> idList = ids;
                miSel.Click += (s2, e2) => SelectInRevit(idList);
                menu.Items.Add(miSel);
            }
            if (names.Count > 0)
            {
                MenuItem miDraw = new MenuItem
                {
                    Header = names.Count == 1 ? "Draw  " + names[0]
                        : "Draw from selected  (" + names.Count + " panels)…",
                    Background = SpTheme.PANEL, Foreground = SpTheme.TEXT,
                };
                List<string> snapshot = names;
                miDraw.Click += (s2, e2) => DrawPanels(snapshot);
                menu.Items.Add(miDraw);
            }

            // ---- set the QTY style of the selected rows ---------------------
            List<CtRow> qtyRows = Selected();
            if (qtyRows.Count > 0)
            {
                if (menu.Items.Count > 0) menu.Items.Add(new Separator());
                // One menu item per style, each labelled by CableTrayCalc.StyleItem.
                foreach (string st in new[] { "//", "X", "NO" })
                {
                    string stz = st;
                    MenuItem miS = new MenuItem
                    {
                        Header = "QTY style:  " + CableTrayCalc.StyleItem(stz)
                            + (qtyRows.Count > 1 ? "   (" + qtyRows.Count + " rows)" : ""),
                        Background = SpTheme.PANEL, Foreground = SpTheme.TEXT,
                    };
                    miS.Click += (s2, e2) => ApplyQtyStyle(qtyRows, stz);
                    menu.Items.Add(miS);
                }
            }
            menu.PlacementTarget = _grid;
            menu.IsOpen = true;
            // Marks the click handled, so the grid does not act on the right click after this menu
            // opens.
            e.Handled = true;

        }

        /// <summary>Writes the chosen style into the selected rows (only the ones with QTY 2 or more
        /// carry the multiple-cable marker - 1 cable is always just "n(...)").</summary>
        private void ApplyQtyStyle(List<CtRow> rows, string style)
        {
            int n = 0;
            // Counts only the rows whose SetQtyStyle returned true. Zero leads to the yellow "no
            // row with a QTY of 2 or more" message.
            foreach (CtRow r in rows) { if (r != null && r.SetQtyStyle(style)) n++; }
            UpdateCounts();
            SetStatus(n == 0 ? "No row with a QTY of 2 or more in the selection."
                : n + " row(s) written as " + CableTrayCalc.StyleItem(style) + "  (amber until you Apply).",
                n == 0 ? SpTheme.YELLOW : SpTheme.GREEN);
        }

        /// <summary>Runs on the ExternalEvent - Revit selection must be set in API context.</summary>
        private void SelectInRevit(List<ElementId> ids)
        {
            // Ignored while another request is pending or when there are no ids.
            if (_busy || ids == null || ids.Count == 0) return;
            _busy = true;
            SetStatus("Selecting " + ids.Count + " circuit(s) in Revit…", SpTheme.SUB);
            // The delegate runs later in Revit API context. Its closure holds the ids list taken
            // when the menu was built.
            _handler.Work = (UIApplication app) =>
            {
                string msg; Brush col = SpTheme.GREEN;
                try
                {
                    UIDocument uidoc = app.ActiveUIDocument;
                    Document doc0 = uidoc.Document;
                    // drop any id that no longer exists (e.g. table loaded before edits)
                    List<ElementId> valid = new List<ElementId>();
                    foreach (ElementId id in ids)
                    {
                        // Ids whose element no longer exists in the document are dropped, so the
                        // selection call gets only live elements.
                        if (doc0.GetElement(id) != null) valid.Add(id);
                    }
                    // Replaces the current Revit selection with the valid ids. If none are valid,
                    // the selection is set to the empty list.
                    uidoc.Selection.SetElementIds(valid);
                    msg = valid.Count + " circuit(s) selected in Revit." + (valid.Count < ids.Count ? "  (" + (ids.Count - valid.Count) + " not found - reload the table)" : "");
                    if (valid.Count < ids.Count) col = SpTheme.YELLOW;
                }
                catch (Exception ex) { msg = "✖ " + ex.Message; col = SpTheme.RED; }
                // Invoke runs on this control's thread, where _busy and the status text can be
                // touched. The message turns yellow when some ids were not found.
                Dispatcher.Invoke(new Action(() => { _busy = false; SetStatus(msg, col); }));
            };
            _ev.Raise();
        }

        private void DrawPanels(List<string> names)
        {
            // Takes a local copy of the event, and returns when nothing is subscribed or a request
            // is already pending.
            Action<List<ElementId>, bool, string, double, double> fire = DrawRequested;
            if (fire == null || _busy) return;

            // a panel only IS a panel if it has circuits - otherwise the sheet would be an empty title block
            HashSet<string> withCircuits = new HashSet<string>(
                _all.Where(r => !r.IsPanel).Select(r => r.PanelName ?? ""), StringComparer.OrdinalIgnoreCase);

            List<ElementId> ids = new List<ElementId>();
            List<string> skipped = new List<string>();
            foreach (string name in names)
            {
                // A name is sent only if a panel row exists for it. A name that came from a
                // circuit row whose panel has no row is dropped silently.
                CtRow pr = _all.FirstOrDefault(r => r.IsPanel && string.Equals(r.PanelName, name, StringComparison.OrdinalIgnoreCase));
                if (pr == null) continue;                       // no panel row - nothing to send
                if (!withCircuits.Contains(name)) { skipped.Add(name); continue; }
                ids.Add(pr.Id);
            }

            if (ids.Count == 0)
            {
                SetStatus("Nothing to draw - the panel has no circuits.", SpTheme.YELLOW);
                return;
            }

            // several selected: give the queue one view and a spacing
            bool sheet = false; string viewName = ""; double gx = 30, gy = 30;
            // One panel is drawn with sheet false, an empty view name and gaps of 30 and 30.
            // Several panels need the dialog's view name and gaps, and cancelling the dialog stops
            // before _busy is set.
            if (ids.Count > 1)
            {
                CtDrawDialog dlg = new CtDrawDialog(ids.Count) { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() != true) return;
                sheet = true; viewName = dlg.ViewName; gx = dlg.GapX; gy = dlg.GapY;
            }

            // _busy stays set until the host calls DrawFinished.
            _busy = true;
            SetStatus("Drawing " + ids.Count + " panel(s)…"
                + (skipped.Count > 0 ? "  (skipped, no circuits: " + string.Join(", ", skipped) + ")" : ""), SpTheme.SUB);
            fire(ids, sheet, viewName, gx, gy);
        }

        private void Paste()
        {
            string text;
            // Clipboard access can throw, for example when another process holds the clipboard.
            // Ctrl+V then does nothing.
            try { text = Clipboard.GetText(); }
            catch { return; }
            if (string.IsNullOrEmpty(text)) return;

            DataGridCellInfo cell = _grid.CurrentCell;
            if (cell.Column == null || !(cell.Item is CtRow))
            {
                SetStatus("Click a cell first, then Ctrl+V.", SpTheme.YELLOW);
                return;
            }

            // Line endings are normalised, and the trailing newline that spreadsheets add is
            // removed, so the block has no empty last row. For example, "A\tB\r\nC\tD\r\n" becomes
            // two lines, "A\tB" and "C\tD".
            string[] lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            // Only visible columns, in their on-screen order, so the pasted cells land on the
            // columns the user sees to the right of the current cell.
            List<DataGridColumn> cols = _grid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();
            int startCol = cols.IndexOf(cell.Column);
            // one single value with several rows selected: it goes into that column of every selected row
            List<CtRow> sel = Selected();
            // A single value with no tab, pasted while several rows are selected, goes into the
            // current column of every selected row. If that column is read only, nothing happens.
            if (lines.Length == 1 && !lines[0].Contains('\t') && sel.Count > 1)
            {
                string key0;
                if (_colKey.TryGetValue(cell.Column, out key0))
                {
                    foreach (CtRow r in sel) r.SetVal(key0, lines[0]);
                    UpdateCounts();
                }
                return;
            }
            // Rows are counted in the filtered view, so a pasted block fills the visible rows
            // below the current one and skips rows that are hidden.
            List<CtRow> live = _view.Cast<CtRow>().ToList();
            int startRow = live.IndexOf((CtRow)cell.Item);

            // The block is anchored at the current cell, and cells beyond the last visible row or
            // column are dropped. For example, a 3-row block pasted on the second-to-last row
            // writes only two rows.
            for (int i = 0; i < lines.Length && startRow + i < live.Count; i++)
            {
                string[] parts = lines[i].Split('\t');
                for (int j = 0; j < parts.Length && startCol + j < cols.Count; j++)
                {
                    string key;
                    if (!_colKey.TryGetValue(cols[startCol + j], out key)) continue;   // read only column - skip it
                    live[startRow + i].SetVal(key, parts[j]);
                }
            }
            UpdateCounts();
        }

        private void FillDown()
        {
            string key;
            DataGridCellInfo cell = _grid.CurrentCell;
            // Works only when the current cell is in an editable column. The key is taken from
            // that column.
            if (cell.Column == null || !_colKey.TryGetValue(cell.Column, out key)) return;
            List<CtRow> sel = Selected();
            // One selected row: copy the cell of the visible row above it into it.
            if (sel.Count == 1)
            {
                CtRow d0 = sel[0];
                List<CtRow> live0 = _view.Cast<CtRow>().ToList();
                int i0 = live0.IndexOf(d0);
                // With one selected row, copies the value from the visible row above it. The top
                // row has nothing above it and is left unchanged.
                if (i0 > 0) d0.SetVal(key, live0[i0 - 1].GetVal(key));
            }
            else if (sel.Count > 1)
            {
                // With several selected rows, the topmost one (in view order, via Selected) is the
                // source for all the others.
                string v = sel[0].GetVal(key);
                for (int i = 1; i < sel.Count; i++) sel[i].SetVal(key, v);
            }
            UpdateCounts();
        }

        // ---------------------------------------------------------------- apply

        private void ApplyToRevit()
        {
            if (_busy) return;
            _grid.CommitEdit(DataGridEditingUnit.Row, true);

            // Each dirty row becomes a job holding its element id and the values that
            // ChangedValues reports, taken before the work is queued.
            List<CtJob> jobs = _all.Where(r => r.IsDirty).Select(r => new CtJob { Row = r, Id = r.Id, Vals = r.ChangedValues() }).ToList();
            if (jobs.Count == 0)
            {
                SetStatus("Nothing changed.", SpTheme.YELLOW);
                return;
            }

            _busy = true;
            SetStatus("Writing " + jobs.Count + " circuit(s) to Revit…", SpTheme.SUB);

            _handler.Work = (UIApplication app) =>
            {
                string msg;
                HashSet<ElementId> ok = null;
                Exception err = null;
                // CtData.Write returns the ids it wrote successfully. If it throws, ok stays null
                // and every row keeps its changes for another attempt.
                try { ok = CtData.Write(app.ActiveUIDocument.Document, jobs, out msg); }
                catch (Exception ex) { err = ex; msg = "✖ " + ex.Message; }

                Dispatcher.Invoke(new Action(() =>
                {
                    _busy = false;
                    if (ok != null)
                    {
                        foreach (CtJob j in jobs)
                        {
                            // A fully written row is accepted and loses its amber.
                            if (ok.Contains(j.Id)) j.Row.Accept();
                            else if (j.Failed.Count > 0) j.Row.AcceptExcept(j.Failed);   // only the failed ones stay flagged
                        }
                    }
                    UpdateCounts();
                    SetStatus(msg, err == null ? SpTheme.GREEN : SpTheme.RED);
                }));
            };
            _ev.Raise();
        }

        private void Reload(bool confirm)
        {
            if (_busy) return;
            // Asks only when called with confirm and at least one row of either kind holds
            // unapplied changes.
            if (confirm && _all.Any(r => r.IsDirty))
            {
                if (MessageBox.Show(Window.GetWindow(this), "There are changes that were not applied. Reload and lose them?",
                    "Circuit Table", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            }

            _busy = true;
            SetStatus("Reading circuits from Revit…", SpTheme.SUB);
            _handler.Work = (UIApplication app) =>
            {
                List<CtRow> rows = null;
                Exception err = null;
                // The config is prepared inside the Revit context, just before the rows are read,
                // so the parameter names are set when Load runs.
                try { PrepareConfig(); rows = CtData.Load(app.ActiveUIDocument.Document); }
                catch (Exception ex) { err = ex; }

                Dispatcher.Invoke(new Action(() =>
                {
                    _busy = false;
                    // A successful read replaces all rows and marks the table as loaded. A failed
                    // read leaves the old rows in place.
                    if (rows != null)
                    {
                        _loaded = true;
                        SetRows(rows);
                    }
                    else
                    {
                        SetStatus("✖ " + err.Message, SpTheme.RED);
                    }
                }));
            };
            _ev.Raise();
        }

        // ---------------------------------------------------------------- layout

        private static StackPanel Field(string label, UIElement el, double w, string showKey)
        {
            StackPanel sp = new StackPanel { Margin = new Thickness(0, 0, 8, 4) };

            StackPanel head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
            head.Children.Add(new TextBlock { Text = label, Foreground = SpTheme.SUB, FontSize = 10, VerticalAlignment = VerticalAlignment.Center });
            // The checkbox starts from the value SldShow holds for this key, and every tick or
            // untick is stored back under the same key.
            CheckBox show = new CheckBox { Content = "SLD", FontSize = 9, Foreground = SpTheme.SUB, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsChecked = SldShow.Get(showKey), ToolTip = "Ticked = this is drawn on the Panel SLD. Unticked = hidden on the SLD." };
            show.Checked += (s, e) => SldShow.Set(showKey, true);
            show.Unchecked += (s, e) => SldShow.Set(showKey, false);
            head.Children.Add(show);
            sp.Children.Add(head);

            FrameworkElement f = el as FrameworkElement;
            // The width is applied to the input control, not to its label. Elements that are not
            // FrameworkElements keep their own size.
            if (f != null) f.Width = w;
            sp.Children.Add(el);
            return sp;
        }

        /// <summary>Field without the per-field SLD checkbox.</summary>
        private static StackPanel Field(string label, UIElement el, double w)
        {
            // Same layout as the other overload, with only the label above the control.
            StackPanel sp = new StackPanel { Margin = new Thickness(0, 0, 8, 4) };
            sp.Children.Add(new TextBlock { Text = label, Foreground = SpTheme.SUB, FontSize = 10, Margin = new Thickness(0, 0, 0, 2) });
            FrameworkElement f = el as FrameworkElement;
            if (f != null) f.Width = w;
            sp.Children.Add(el);
            return sp;
        }
    }
}
