/*
 * Lets the user list the cables of one cable tray in an editable grid, recomputes the required
 * width, the standard tray width and the fill on every change, and hands the result to its caller
 * through public fields. No button here touches the model itself. Each run button sets flags such
 * as Chosen, AutoAll, AutoDrawn, PickTray, PickRiser or WriteCables, and RaiseRun then saves the
 * inputs into CableTrayState, disables the controls and invokes RunRequested; ResetRun clears
 * those flags between runs. Rows are filled from model suggestions, the catalog or typing, and the
 * _fillBusy / _earthBusy guards stop Row_Changed from re-deriving values that a fill is writing.
 * The constructor order BuildUi, LoadState and then _ready = true keeps Recalc silent until every
 * control exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace DRABEBEX
{
    /// <summary>
    /// One window instance keeps its grid rows, catalog lists and riser rows across runs; the
    /// caller reads the public result fields and flags after RunRequested fires, and
    /// ReloadFromState / RefreshRiserTable let it refresh the open window from CableTrayState.
    /// </summary>
    public class CableTrayWindow : Window
    {
        /// <summary>
        /// Item source of the cable grid. Rows_CollectionChanged hooks Row_Changed on every added
        /// row and renumbers No, so rows must be added to or removed from this collection (never
        /// swapped as a whole) for the live recalculation to keep working. The grid order is the
        /// drawing order, left to right.
        /// </summary>
        readonly ObservableCollection<CableTrayRow> _rows = new ObservableCollection<CableTrayRow>();
        DataGrid _grid;   // the cable rows
        Button _btnDelete;
        Button _btnUp, _btnDown;

        // ===================== COLOURS + HELPERS (DRABEBEX dark grey / white / blue) =====================
        static readonly Color cBg      = Color.FromRgb(0x1C, 0x1C, 0x1C);
        static readonly Color cPanel   = Color.FromRgb(0x28, 0x28, 0x28);
        static readonly Color cAlt     = Color.FromRgb(0x23, 0x23, 0x23);
        static readonly Color cLine    = Color.FromRgb(0x41, 0x41, 0x41);
        static readonly Color cText    = Color.FromRgb(0xDC, 0xDC, 0xDC);
        static readonly Color cHead    = Color.FromRgb(0xDC, 0xDC, 0xDC);
        static readonly Color cSel     = Color.FromRgb(0x00, 0x54, 0x96);
        static readonly Color cBtn     = Color.FromRgb(0x30, 0x30, 0x30);
        static readonly Color cAccent  = Color.FromRgb(0x00, 0x78, 0xD7);
        static readonly Color cDelBg   = Color.FromRgb(0x6B, 0x1A, 0x1A);
        static readonly Color cDelLine = Color.FromRgb(0x8B, 0x20, 0x20);
        static readonly Color cWarn    = Color.FromRgb(0xDC, 0xB4, 0x28);
        /// <summary>
        /// Brushes shared by the captions, the accent-coloured result text and the accent
        /// background of the active mode buttons.
        /// </summary>
        static readonly SolidColorBrush cAccTxt = Util.Rgb(70, 160, 240);
        static readonly SolidColorBrush cCap = Util.Rgb(175, 175, 175);
        static readonly SolidColorBrush cAccBtn = Util.Rgb(0, 100, 190);

        /// <summary>
        /// Makes a new brush on each call; the grid styles below call it for every setter.
        /// </summary>
        static SolidColorBrush Br(Color c) => new SolidColorBrush(c);
        /// <summary>
        /// At most one decimal with a point in any culture: 12.34 gives "12.3", 150.0 gives "150".
        /// Used for the result labels and for writing saved numbers back into the text boxes.
        /// </summary>
        static string Fmt(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        readonly List<string> _viewNames;   // existing Drafting Views (target for "add section")
        /// <summary>
        /// Set only by RecalcCore. A value above 0 enables Create Section, is required by
        /// PrepareCreate and is stored as LastWidthMm by SaveState.
        /// </summary>
        double _curWidth;                   // required tray width (mm), 0 = not computed

        // the tray width typed in the TRAY WIDTH box (0 = empty / not a number)
        public double TypedWidthMm
        {
            // ParseNum returns its fallback 0 for empty, non-numeric or negative text, so a typed
            // "-5" or "abc" reads as no width. Before BuildUi has created the box the property
            // also gives 0.
            get { try { return _tbForce == null ? 0 : ParseNum(_tbForce.Text, 0); } catch { return 0; } }
        }
        /// <summary>
        /// Same order as the EARTH CABLE combo items after its two fixed entries, (Auto) and
        /// (None); ApplyCatalogCable relies on that offset of 2.
        /// </summary>
        List<CcCableDef> _earthPickList = new List<CcCableDef>();   // earth choices offered in the EARTH CABLE list
        /// <summary>
        /// Rebuilt by ApplyCatalogFilter from _catAll; it is the item source of the CABLE combo.
        /// </summary>
        List<CcCableDef> _catCables = new List<CcCableDef>();       // catalog cables left after the filters
        /// <summary>
        /// Every catalog cable with a non-blank Size, loaded by FillCatalogCombo. It feeds the
        /// filter lists, the CABLE LIST search, the FEEDER dropdown and the typed-name lookup.
        /// </summary>
        List<CcCableDef> _catAll = new List<CcCableDef>();
        /// <summary>
        /// Copied once in the constructor and not changed afterwards; the panel lists, the FROM /
        /// TO dropdowns and the FROM + TO auto-fill all read it.
        /// </summary>
        readonly List<CtSuggestion> _sugg = new List<CtSuggestion>();
        ComboBox _cbCat, _cbEarthPick;
        ComboBox _fCores, _fSize, _fMat, _fIns;
        TextBox _fText;
        TextBlock _lblCatCount;
        /// <summary>
        /// True while the filter combos or the search text are set from code, so their change
        /// handlers skip ApplyCatalogFilter and the caller runs it once at the end.
        /// </summary>
        bool _fBusy;
        ComboBox _cbSrc, _cbPanel;
        TextBlock _lblPanelCount;
        /// <summary>
        /// Same guard for the FROM PANEL combo while FillPanelSources replaces its items.
        /// </summary>
        bool _pBusy;

        // ---- two modes in ONE box: "Panels" = fed panels (suggested by the model), "Catalog" = manual ----
        Button _btnModePanels, _btnModeCat;
        /// <summary>
        /// Both bodies sit in the same Grid cell; SetMode shows one and collapses the other.
        /// </summary>
        UIElement _bodyPanels, _bodyCat;

        // ---------- search and choose any catalog cable, then apply it to the selected rows ----------
        TextBox _tbListSearch;
        /// <summary>
        /// Captured when a FEEDER cell starts editing and read when it ends, so a changed cable
        /// text can be matched to the catalog and its previous text queued as the old cable for the
        /// model write.
        /// </summary>
        CableTrayRow _feedEditRow;        // row whose cell is currently being edited (FEEDER)
        string _feedEditBefore;           // FEEDER text at the moment the editor opened
        string _feedEditFull;             // the whole Desc at the moment the editor opened (body + earth)
        ComboBox _cbPlanLbl;              // plan labels on cable trays: ask / yes / no
        CheckBox _cbWriteModel;               // also write the change into the model (circuits, panel MAIN cable, SLD)
        /// <summary>
        /// Set by QueueWrite together with CableWrites; ResetRun clears it.
        /// </summary>
        public bool WriteCables;              // a cable change is waiting to be written to the model
        /// <summary>
        /// QueueWrite replaces this list with a new one, and ResetRun assigns a fresh empty list,
        /// so a list already read by the caller is not changed afterwards.
        /// </summary>
        public List<string[]> CableWrites = new List<string[]>();  // [fromPanel, toPanel, new cable, old cable]

        DataGrid _gridList;
        TextBlock _lblListCount;

        /// <summary>
        /// While set, Row_Changed skips AutoFillFromTo for From / To changes and the earth
        /// derivation for Desc changes.
        /// </summary>
        bool _fillBusy; // suppresses From/To auto-fill while a panel is added programmatically
        bool _earthBusy; // suppresses Earth-touching auto-fill while a panel is added programmatically

        // ===================== RESULT (read by Script.cs) =====================
        public bool Chosen;
        public double TrayWidthMm;
        public double GapMm;
        public double SideMm;
        public bool Ladder;                 // draw the section as a cable ladder (rails+rung) instead of a solid tray
        public bool AutoAll, AutoDrawn;         // "auto all panels" / "auto - from drawn tray"

        // ---------- "View per section" mode: each panel's section goes into its OWN Drafting View ----------
        Button _btnOneView, _btnPerView;
        /// <summary>
        /// Set by SetViewMode and copied into SeparateViews only when one of the two Auto buttons
        /// is pressed.
        /// </summary>
        bool _sepViews;                 // true = one Drafting View per panel (only the Auto buttons)
        public bool SeparateViews;

        // ---------- PANEL RISERS: any number of panels each with its own vertical riser (no defaults) ----------
        public bool PickRiser;                 // PICK pressed for a panel: Script.cs hides the window and picks the riser
        public bool SaveRisers;                // a riser assignment changed: Script.cs saves state.json
        public string PickRiserPanel;          // the panel whose riser the PICK is for
        /// <summary>
        /// Each child is a Grid built by AddRiserRow whose Tag holds that row's riser combo;
        /// RefreshRiserTable walks these children.
        /// </summary>
        StackPanel _riserRows;                 // the riser rows (dropdown + PICK + X per panel)

        /// <summary>
        /// Clears every run flag and the riser pick target before the next run. TrayWidthMm,
        /// Cables, TargetViewName and SeparateViews are left as they are; the next run button
        /// overwrites the ones it uses.
        /// </summary>
        public void ResetRun()
        {
            Chosen = false; AutoAll = false; AutoDrawn = false; PickTray = false;
            PickRiser = false; PickRiserPanel = null; SaveRisers = false;
            // A new list instead of Clear, so a list the caller still holds keeps its entries.
            WriteCables = false; CableWrites = new System.Collections.Generic.List<string[]>();
        }

        // ---------- panel-riser table: every panel of the model, any of them can hold a riser ----------
        List<string> AllPanelNames()
        {
            // Collects the Src and Panel of every suggestion, then every panel that already has a
            // riser, so a saved riser row still finds its panel in the list. Distinct is
            // case-insensitive and keeps the first spelling seen, so "DB-1" and "db-1" give one
            // entry.
            var names = new List<string>();
            foreach (var s in _sugg)
            {
                if (!string.IsNullOrWhiteSpace(s.Src)) names.Add(s.Src.Trim());
                if (!string.IsNullOrWhiteSpace(s.Panel)) names.Add(s.Panel.Trim());
            }
            // riser panels that are not in the suggestion list either
            foreach (var k in CableTrayState.RiserFor.Keys) names.Add(k);
            return names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Refreshes one riser combo with every riser id already assigned to any panel, so a riser
        /// picked for one panel can be chosen for others. The panel's own id is selected, or
        /// nothing when it has none.
        /// </summary>
        void FillRiserCombo(ComboBox c, string panel)
        {
            string cur = RiserText(panel);
            // Sorted as numbers before formatting, so ids 9 and 12 list as "9", "12" and not in
            // text order.
            var items = CableTrayState.RiserFor.Values.Distinct().OrderBy(x => x)
                .Select(x => x.ToString(CultureInfo.InvariantCulture)).ToList();
            if (cur != "—" && !items.Contains(cur)) items.Add(cur);
            // _riserBusy makes the riser SelectionChanged handler ignore this programmatic
            // selection; without it, refilling would save and start a run.
            _riserBusy = true;
            try { c.ItemsSource = items; c.SelectedItem = (cur == "—") ? null : cur; }
            finally { _riserBusy = false; }
        }
        // one riser row: [panel dropdown] [riser shared pick] [PICK] [X]  (Grid = all rows aligned)
        const double RiserColRiser = 92, RiserColPick = 62, RiserColDel = 34;
        /// <summary>
        /// Column layout shared by the header row and every riser row, so PANEL, RISER ID, PICK and
        /// the delete button line up: the panel column takes the rest of the width and the other
        /// three have fixed widths.
        /// </summary>
        Grid RiserGridRow()
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RiserColRiser) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RiserColPick) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RiserColDel) });
            return g;
        }
        /// <summary>
        /// "—" stands for no panel or no riser; FillRiserCombo compares against the same text to
        /// select nothing.
        /// </summary>
        static string RiserText(string panel)
        {
            long id; return panel != null && CableTrayState.RiserFor.TryGetValue(panel, out id) ? id.ToString(CultureInfo.InvariantCulture) : "—";
        }
        /// <summary>
        /// Builds one riser row and wires its four controls. All handlers share the captured
        /// variable cur, the panel the row currently stands for, so after the panel is changed
        /// PICK, delete and riser choice act on the new panel.
        /// </summary>
        void AddRiserRow(string panel)
        {
            var row = RiserGridRow();
            row.Margin = new Thickness(0, 0, 0, 4);

            var cb = new ComboBox { Height = 26, FontSize = 12, ItemsSource = AllPanelNames(), Margin = new Thickness(0, 0, 4, 0),
                                     VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Panel (every panel of the model)" };
            var cbRiser = new ComboBox { Height = 26, FontSize = 12, Margin = new Thickness(0, 0, 4, 0),
                                          HorizontalContentAlignment = HorizontalAlignment.Center,
                                          VerticalContentAlignment = VerticalAlignment.Center,
                                          ToolTip = "Riser tray (Element Id). One riser can serve many panels: PICK it once, then choose it from this list for the other panels." };
            var pick = ActBtn("PICK"); pick.Height = 26; pick.Margin = new Thickness(0, 0, 4, 0);
            pick.ToolTip = "Click the RISER tray in the model: this window hides while you pick, then comes back (ESC = cancel)";
            var del = ActBtn("✕"); del.Height = 26; del.Margin = new Thickness(0);
            del.ToolTip = "Remove this row (and its riser)";
            Grid.SetColumn(cb, 0); Grid.SetColumn(cbRiser, 1); Grid.SetColumn(pick, 2); Grid.SetColumn(del, 3);
            row.Children.Add(cb); row.Children.Add(cbRiser); row.Children.Add(pick); row.Children.Add(del);
            // RefreshRiserTable reads the riser combo from Tag; it finds the panel combo as the
            // first ComboBox child, which holds because cb is added to the row first.
            row.Tag = cbRiser;   // RefreshRiserTable refreshes it

            // cur starts as the given panel or null for a new empty row, and is updated only by
            // the panel combo handler.
            string cur = panel;
            FillRiserCombo(cbRiser, cur);
            // Refilled on every mouse press so ids assigned in other rows after this row was built
            // show up.
            cbRiser.PreviewMouseLeftButtonDown += delegate { FillRiserCombo(cbRiser, cur); };   // lists the riser ids already used by other panels
            // A riser chosen from the list is assigned to this row's panel, saved via SaveRisers
            // and a run is started so the caller can act on the change. Without a panel the choice
            // is undone by refilling and a note asks for the panel first.
            cbRiser.SelectionChanged += delegate
            {
                if (_riserBusy) return;
                string v = cbRiser.SelectedItem as string;
                long id;
                // Items are id strings; a null or unparsable selection is ignored.
                if (v == null || !long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return;
                if (string.IsNullOrEmpty(cur)) { FillRiserCombo(cbRiser, cur); if (_lblNote != null) _lblNote.Text = "PANEL RISERS: choose the panel first."; return; }
                CableTrayState.RiserFor[cur] = id;
                SaveRisers = true; Chosen = true; RaiseRun();   // remembered for later runs (state.json)
            };
            // Selects the panel before the panel handler is attached, so this initial selection
            // does not run the move-and-save logic below. The match is case-insensitive and takes
            // the list's spelling.
            if (!string.IsNullOrEmpty(panel)) cb.SelectedItem = AllPanelNames().FirstOrDefault(x => string.Equals(x, panel, StringComparison.OrdinalIgnoreCase));
            // Switching the panel moves the row's riser with it and starts a run, so the caller
            // sees the new assignment.
            cb.SelectionChanged += delegate
            {
                string np = cb.SelectedItem as string;                     // the panel REALLY picked (focus can be elsewhere)
                if (np == null || string.Equals(np, cur, StringComparison.OrdinalIgnoreCase)) return;
                long id;
                // Example: RiserFor holds A -> 1234 and the row changes from A to B; afterwards it
                // holds B -> 1234 and A has no riser. If B already had a riser it is replaced.
                if (!string.IsNullOrEmpty(cur) && CableTrayState.RiserFor.TryGetValue(cur, out id))   // the riser follows the panel it serves
                { CableTrayState.RiserFor.Remove(cur); CableTrayState.RiserFor[np] = id; }
                cur = np;
                FillRiserCombo(cbRiser, cur);
                SaveRisers = true; Chosen = true; RaiseRun();   // the run places the (possibly moved) riser first
            };
            // Sets only PickRiserPanel and Chosen; PickRiser stays as it is, which keeps this
            // per-row pick apart from the Set panel riser button.
            pick.Click += delegate
            {
                if (string.IsNullOrEmpty(cur)) { if (_lblNote != null) _lblNote.Text = "PANEL RISERS: choose the panel in the list first, then press PICK."; return; }
                PickRiserPanel = cur;
                Chosen = true;
                RaiseRun();
            };
            // Removes the panel's riser entry and the row, then runs so the removal is saved; a
            // row without a panel is only removed from the table.
            del.Click += delegate
            {
                if (!string.IsNullOrEmpty(cur)) CableTrayState.RiserFor.Remove(cur);
                _riserRows.Children.Remove(row);
                SaveRisers = true; Chosen = true; RaiseRun();
            };
            _riserRows.Children.Add(row);
        }
        /// <summary>
        /// Brings the table in line with CableTrayState.RiserFor after it was changed outside the
        /// window: each row's riser list is refilled for its selected panel, then a row is added
        /// for every riser panel that has none. Panel names are matched case-insensitively.
        /// </summary>
        internal void RefreshRiserTable()
        {
            if (_riserRows == null) return;
            // Panels already shown in a row, so the loop below adds only the missing ones.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ch in _riserRows.Children)
            {
                var g = ch as Grid; if (g == null) continue;
                var cb = g.Children.OfType<ComboBox>().FirstOrDefault();
                var cbRiser = g.Tag as ComboBox;
                string panel = cb == null ? null : cb.SelectedItem as string;
                if (cbRiser != null) FillRiserCombo(cbRiser, panel);
                if (!string.IsNullOrEmpty(panel)) seen.Add(panel);
            }
            foreach (var k in CableTrayState.RiserFor.Keys.ToList()) if (!seen.Contains(k)) AddRiserRow(k);
        }
        // re-read the saved cable rows while the window is open (another run changed them)
        public void ReloadFromState()
        {
            // Replaces the grid rows with the saved ones. Each Add goes through
            // Rows_CollectionChanged, which hooks the row, renumbers and recalculates. The saved
            // earth name is merged into the cable text so the FEEDER cell shows body plus earth.
            _rows.Clear();
            foreach (var s in CableTrayState.Rows)
                _rows.Add(new CableTrayRow { Desc = MergedDesc(s.Desc, s.EarthName), Dia = s.Dia, From = s.From, To = s.To,
                                             Earth = s.Earth, Layer = s.Layer, EarthName = s.EarthName });
            // An empty list gets one blank row so the grid has a line to type in.
            if (_rows.Count == 0) _rows.Add(new CableTrayRow());
            // A stored forced width is consumed once: copied into TRAY WIDTH and reset to 0, so it
            // is not applied again on a later reload.
            if (CableTrayState.ForceWidthMm > 0) { _tbForce.Text = Fmt(CableTrayState.ForceWidthMm); CableTrayState.ForceWidthMm = 0; }
            Recalc();
        }

        // fills the result like "Create Section" does, without starting the run; false = nothing to draw
        public bool PrepareCreate()
        {
            // Fills the same result fields as Create Section without calling RaiseRun, so the
            // caller can start the draw itself. It also returns false when no row has an overall
            // diameter above 0, and any exception gives false.
            try
            {
                // Pushes a cell still in edit mode into its row first; otherwise the last typed
                // value would be missing from Cables.
                CommitGrid();
                if (_curWidth <= 0) return false;
                // Rows without an overall diameter are left out of the drawing, matching the
                // yellow-cell warning in Recalc.
                Cables = _rows.Where(r => r.Dia > 0).ToList();
                if (Cables.Count == 0) return false;
                TrayWidthMm = _curWidth;
                GapMm  = ParseNum(_tbGap.Text, 0);
                SideMm = ParseNum(_tbSide.Text, 0);
                Ladder = _cbLadder.IsChecked == true;
                // Index 0 is "(new view)", so it gives null and a new view.
                TargetViewName = _cbView.SelectedIndex > 0 ? _cbView.SelectedItem as string : null;
                Chosen = true;
                return true;
            }
            catch { return false; }
        }

        public bool PickTray;                  // set by "Pick drawn tray" (handled by Script.cs)
        public string TargetViewName;          // existing Drafting View to add to (null = new view)
        public List<CableTrayRow> Cables = new List<CableTrayRow>();
        public Action RunRequested;            // every run button: keep the box open (Revit idling), keep the inputs

        Button _btnCreate;
        CheckBox _cbLadder;
        TextBlock _lblFill, _lblCount, _lblSum, _lblReq, _lblTray, _lblNote;
        TextBox _tbGap, _tbSide, _tbWidths, _tbForce, _tbGapH, _tbGapV, _tbPerRow;
        bool _ready;

        // ===================== LAYOUT =====================
        // a message in the note line under the result
        public void ShowNote(string s) { if (_lblNote != null) _lblNote.Text = s ?? ""; }

        // while a run is going, this window's controls are disabled
        public void SetBusy(bool busy)
        {
            // Content is the element built by BuildUi and wrapped by Util.WrapWithLogo; disabling
            // that root disables every control in it. SetBusy(true) is applied by RaiseRun, and
            // the controls stay disabled until SetBusy(false) is called.
            var root = Content as System.Windows.UIElement;
            if (root != null) root.IsEnabled = !busy;
        }
        /// <summary>
        /// Common path of every run button. State is saved first so the caller sees the current
        /// inputs in CableTrayState, and a failing save does not stop the run.
        /// </summary>
        void RaiseRun()
        {
            try { SaveState(); } catch { }
            SetBusy(true);
            if (RunRequested != null) RunRequested();
        }

        /// <summary>
        /// Takes the existing Drafting View names for ADD TO VIEW and the model suggestions for the
        /// Panels mode; both are copied, so later changes to the passed lists are not seen.
        /// </summary>
        public CableTrayWindow(IList<string> viewNames = null, IList<CtSuggestion> suggestions = null)
        {
            _viewNames = viewNames == null ? new List<string>() : viewNames.ToList();
            if (suggestions != null) _sugg.AddRange(suggestions);

            Title = "DRABEBEX — Cable Tray";
            // size to the screen so every control fits on small displays too
            double sw = SystemParameters.WorkArea.Width, sh = SystemParameters.WorkArea.Height;
            // Fits the work area minus 24 px, clamped to 640..1140 by 480..760. Example: a 1920 x
            // 1040 work area gives 1140 x 760; an 800 x 600 one gives 776 x 576.
            Width = Math.Min(1140, Math.Max(640, sw - 24));
            Height = Math.Min(760, Math.Max(480, sh - 24));
            // The minimum size never exceeds the start size: with the 776 x 576 example, MinWidth
            // is 776 and MinHeight 560.
            MinWidth = Math.Min(900, Width);
            MinHeight = Math.Min(560, Height);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // dark ComboBox theme for every combo of this window
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            Background = SpTheme.BG; Foreground = SpTheme.TEXT;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 12;

            BuildUi();
            LoadState();   // restore fields + saved cables (after controls exist)
            // LoadState sets text boxes whose TextChanged handlers call Recalc; those calls return
            // early until this flag is set, and the single Recalc below then computes everything
            // once.
            _ready = true;  // from here, Recalc is allowed to run (handlers fire during load/build)
            Recalc();
            // save every field when the window closes (not only on a Revit run)
            Closing += delegate { try { SaveState(); } catch { } };

        }

        // a labelled input field
        static StackPanel Fld(string cap, FrameworkElement el, double right)
        {
            // Caption above the control, with 8 px below and the given right margin; used for
            // every labelled field.
            var sp = new StackPanel();
            sp.Margin = new Thickness(0, 0, right, 8);
            sp.Children.Add(new TextBlock { Text = cap, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = cCap, Margin = new Thickness(0, 0, 0, 3) });
            sp.Children.Add(el);
            return sp;
        }

        // mode switch button (Panels / Catalog) - shown in the ADD CABLES header
        Button ModeBtn(string text)
        {
            // Toggle-style template; the colours that show the active side are set by SetMode and
            // SetViewMode.
            var b = new Button { Content = text, FontSize = 11, Padding = new Thickness(16, 4, 16, 4), MinHeight = 24,
                                 BorderThickness = new Thickness(0), Foreground = SpTheme.TEXT, Cursor = System.Windows.Input.Cursors.Hand };
            b.Template = Util.MakeToggleButtonTemplate();
            return b;
        }
        void SetMode(bool panels)
        {
            // The active mode button gets the accent background and white text, the other the card
            // colours; the matching body is shown and the other collapsed.
            _btnModePanels.Background = panels ? cAccBtn : SpTheme.CARD;
            _btnModePanels.Foreground = panels ? Brushes.White : SpTheme.TEXT;
            _btnModeCat.Background = panels ? SpTheme.CARD : cAccBtn;
            _btnModeCat.Foreground = panels ? SpTheme.TEXT : Brushes.White;
            _bodyPanels.Visibility = panels ? Visibility.Visible : Visibility.Collapsed;
            _bodyCat.Visibility = panels ? Visibility.Collapsed : Visibility.Visible;
        }
        // "One view" / "View per section" switch (Auto buttons only)
        void SetViewMode(bool perSection)
        {
            // Stores the choice for the Auto buttons and repaints the two buttons the same way
            // SetMode does.
            _sepViews = perSection;
            _btnOneView.Background = perSection ? SpTheme.CARD : cAccBtn;
            _btnOneView.Foreground = perSection ? SpTheme.TEXT : Brushes.White;
            _btnPerView.Background = perSection ? cAccBtn : SpTheme.CARD;
            _btnPerView.Foreground = perSection ? Brushes.White : SpTheme.TEXT;
        }

        Button Btn(string text, SolidColorBrush bg)
        {
            // Compares the brush instance: only the SpTheme.ACCENT object itself gives the accent
            // look with white SemiBold text; every other brush is used as given.
            bool acc = bg == SpTheme.ACCENT;
            var useBg = acc ? cAccBtn : bg;
            var useFg = acc ? Brushes.White : SpTheme.TEXT;
            var b = new Button { Content = text, Background = useBg, Foreground = useFg,
                BorderThickness = new Thickness(0), Height = 28, Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 6, 0), FontSize = 12,
                FontWeight = acc ? FontWeights.SemiBold : FontWeights.Normal, Cursor = System.Windows.Input.Cursors.Hand };
            b.Template = Util.MakeDarkButtonTemplate(useBg, useFg, SpTheme.CARD, cCap);
            return b;
        }

        // high-contrast small button for toggles / "new row" (white text on mid-grey, visible border)
        Button ActBtn(string text)
        {
            var b = new Button { Content = text, Foreground = Brushes.White, Height = 28,
                Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 6, 0), FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand };
            try
            {
                // The XAML template is parsed again for each button and sets its own background,
                // border and text colours, so this button's Foreground is not what the template
                // shows. If parsing throws, the button keeps the default template with a
                // border-coloured background.
                b.Template = (ControlTemplate)XamlReader.Parse(
                 @"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                     xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""{x:Type Button}"">
                     <Border x:Name=""Bd"" Background=""#4A4A4A"" BorderBrush=""#7A7A7A"" BorderThickness=""1"" CornerRadius=""3"" Padding=""12,0,12,0"" SnapsToDevicePixels=""True"">
                       <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center"" TextBlock.Foreground=""#F0F0F0"" TextBlock.FontSize=""12""/>
                     </Border>
                     <ControlTemplate.Triggers>
                       <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""#5E5E5E""/><Setter TargetName=""Bd"" Property=""BorderBrush"" Value=""#0078D7""/></Trigger>
                       <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""#0078D7""/></Trigger>
                       <Trigger Property=""IsEnabled"" Value=""False""><Setter TargetName=""Bd"" Property=""Opacity"" Value=""0.45""/></Trigger>
                     </ControlTemplate.Triggers></ControlTemplate>");
            }
            catch { b.Background = SpTheme.BORDER; }
            return b;
        }

        TextBlock Cap(string t) => new TextBlock { Text = t, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = cCap, Margin = new Thickness(0, 0, 0, 2) };

        // ===================== BUILD UI =====================
        void BuildUi()
        {
            // Two columns: the cable area (star) and a fixed 334 px settings column. Six rows: 0
            // title, 1..4 settings column, 3 cable grid, 4 result strip, 5 footer.
            var g = new Grid { Margin = new Thickness(16, 8, 16, 14) };   // tight: the controls fill the window
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(334) });   // settings panel (wider cards)
            // Only row 3, the cable grid, takes the spare height; the other rows size to their
            // content.
            for (int i = 0; i < 6; i++) g.RowDefinitions.Add(new RowDefinition { Height = (i == 3) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

            // -- title + note --
            var head = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            head.Children.Add(new TextBlock { Text = "Cable tray", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = SpTheme.TEXT });
            head.Children.Add(new TextBlock { Text = "List the cables of one tray, get the required width and the standard tray, then draw the section.",
                FontSize = 11, Foreground = cCap, Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetRow(head, 0); Grid.SetColumnSpan(head, 2); g.Children.Add(head);

            // -- settings --
            _tbGap    = MakeBox(); _tbGap.Width = 64;
            _tbSide   = MakeBox(); _tbSide.Width = 64;
            _tbForce  = MakeBox(); _tbForce.Width = 80;
            _tbWidths = MakeBox();
            _tbWidths.Width = 330;
            _tbGapH = MakeBox(); _tbGapV = MakeBox(); _tbPerRow = MakeBox();
            _tbGapH.ToolTip = "Horizontal space between two sections in the same Drafting View (mm)";
            _tbGapV.ToolTip = "Vertical space between two rows of sections (mm)";
            _tbPerRow.ToolTip = "Sections in one row. 0 = automatic: a square arrangement (columns = square root of the number of sections)";
            _tbGap.ToolTip    = "Free space left between two neighbouring cables (mm)";
            _tbSide.ToolTip   = "Free space left between the outer cables and each tray wall (mm)";
            _tbWidths.ToolTip = "Standard tray widths in mm, separated by commas. The smallest one that is wide enough is used.";
            _tbForce.ToolTip  = "Type the tray width you want (any value, e.g. 600). Empty = automatic: the smallest standard width that is wide enough. Auto buttons: used as the MINIMUM width of every section (bigger sections still get their own). If it is smaller than the required width the FILL turns red (> 100%)";
            // Each keystroke in TRAY WIDTH recalculates. GAP, SIDE and STANDARD WIDTHS are hooked
            // at the end of BuildUi.
            _tbForce.TextChanged += (s, e) => Recalc();

            _cbLadder = new CheckBox { Content = "Cable Ladder", Foreground = SpTheme.TEXT, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 0),
                ToolTip = "Draw a cable ladder (rails + rung) instead of a solid cable tray" };
            _cbLadder.Checked += (s, e) => Recalc(); _cbLadder.Unchecked += (s, e) => Recalc();

            // target view for add-section
            _cbView = new ComboBox { Width = 190, Height = 26, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
            // "(new view)" is index 0; Create Section and PrepareCreate treat any index above 0 as
            // an existing view name.
            _cbView.Items.Add("(new view)");
            foreach (var v in _viewNames) _cbView.Items.Add(v);
            _cbView.SelectedIndex = 0;
            _cbView.ToolTip = "Draw this section next to the ones already in an existing Drafting View";
            _btnOneView = ModeBtn("One view");
            _btnPerView = ModeBtn("View per section");
            _btnOneView.Margin = new Thickness(0, 0, 1, 0);
            _btnOneView.ToolTip = "Auto buttons: ALL the sections are drawn in ONE new Drafting View";
            _btnPerView.ToolTip = "Auto buttons: EVERY section gets its OWN new Drafting View";
            _btnOneView.Click += (s, e) => SetViewMode(false);
            _btnPerView.Click += (s, e) => SetViewMode(true);
            var viewRow = new StackPanel { Orientation = Orientation.Horizontal, Height = 26, HorizontalAlignment = HorizontalAlignment.Left };
            viewRow.Children.Add(_btnOneView); viewRow.Children.Add(_btnPerView);

            // NaN is automatic width, so these fields stretch to their star columns; it overrides
            // the fixed widths set above.
            _tbGap.Width = double.NaN; _tbSide.Width = double.NaN; _tbForce.Width = double.NaN; _tbWidths.Width = double.NaN; _cbView.Width = double.NaN;
            // "SIDE (mm)": free space between the outer cables and each tray wall
            var gr = new Grid();
            for (int i = 0; i < 3; i++) gr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var c1 = Fld("GAP (mm)", _tbGap, 8);  Grid.SetColumn(c1, 0); gr.Children.Add(c1);
            var c2 = Fld("SIDE (mm)", _tbSide, 8); Grid.SetColumn(c2, 1); gr.Children.Add(c2);
            var c3 = Fld("TRAY WIDTH (mm)", _tbForce, 0); Grid.SetColumn(c3, 2); gr.Children.Add(c3);

            _cbLadder.Margin = new Thickness(0, 0, 0, 8);
            var sett = new StackPanel();
            sett.Children.Add(gr);
            // Auto options (collapsible): space between the sections of ONE Drafting View and how many
            // sections go in one row - used ONLY by the Auto buttons.
            _tbGapH.Width = double.NaN; _tbGapV.Width = double.NaN; _tbPerRow.Width = double.NaN;
            var gr2 = new Grid();
            for (int i = 0; i < 3; i++) gr2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var h1 = Fld("SECTIONS GAP H (mm)", _tbGapH, 8); Grid.SetColumn(h1, 0); gr2.Children.Add(h1);
            var h2 = Fld("GAP V (mm)", _tbGapV, 8);           Grid.SetColumn(h2, 1); gr2.Children.Add(h2);
            var h3 = Fld("PER ROW (0 = square)", _tbPerRow, 0); Grid.SetColumn(h3, 2); gr2.Children.Add(h3);
            // The Auto options start collapsed; clicking the header text toggles them and swaps
            // the arrow.
            var autoBody = new StackPanel { Visibility = Visibility.Collapsed };   // collapsed by default
            autoBody.Children.Add(gr2);
            var autoHdr = new TextBlock { Text = "▸ Auto options (sections layout)", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = cAccTxt, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 0, 0, 8),
                ToolTip = "Space between the sections of one Drafting View and how many sections are in one row (used by the Auto buttons)" };
            autoHdr.MouseLeftButtonUp += (s, e) =>
            {
                bool open = autoBody.Visibility != Visibility.Visible;
                autoBody.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                autoHdr.Text = (open ? "▾" : "▸") + " Auto options (sections layout)";
            };
            sett.Children.Add(Fld("STANDARD WIDTHS (mm)", _tbWidths, 0));
            sett.Children.Add(Fld("ADD TO VIEW", _cbView, 0));
            // whether the section label + cable details are written on a tray in the plan after "Create Section"
            _cbPlanLbl = new ComboBox { Height = 26, FontSize = 12,
                ItemsSource = new List<string>{ "Ask each time", "Always (pick the tray)", "Never" },
                SelectedIndex = 0,
                ToolTip = "After Create Section: write the SECTION n-n label + cable details on a cable tray in the plan view? Ask each time / Always (you click the tray) / Never" };
            sett.Children.Add(Fld("PLAN LABELS (after Create Section)", _cbPlanLbl, 0));
            sett.Children.Add(_cbLadder);
            sett.Children.Add(autoHdr);
            sett.Children.Add(autoBody);
            var settBox = Card("SETTINGS", sett, new Thickness(0, 0, 0, 10));

            // -- add cables: ONE box, two modes (Panels / Catalog) with a switch in the header --
            _btnModePanels = ModeBtn("Panels");
            _btnModeCat = ModeBtn("Catalog");
            _btnModePanels.Margin = new Thickness(0, 0, 1, 0);
            _btnModePanels.Click += (s, e) => SetMode(true);
            _btnModeCat.Click += (s, e) => SetMode(false);
            var modeRow = new StackPanel { Orientation = Orientation.Horizontal };
            modeRow.Children.Add(_btnModePanels); modeRow.Children.Add(_btnModeCat);

            // panel-to-panel suggestions (model): pick "fed from" panel, pick the panel, add to grid
            _cbSrc = new ComboBox { Height = 26, FontSize = 12 };
            _cbSrc.ToolTip = "Show only the panels fed from this panel (All = every panel that is fed from another panel)";
            // Changing FROM PANEL refilters the PANEL list, except while FillPanelSources fills
            // it.
            _cbSrc.SelectionChanged += (s, e) => { if (!_pBusy) ApplyPanelFilter(); };
            // Items are CtSuggestion objects shown by their Label.
            _cbPanel = new ComboBox { Height = 26, FontSize = 12, DisplayMemberPath = "Label" };
            _cbPanel.ToolTip = "Panel > its feeder cable (Circuit Table / Panel SLD) and Overall Ø / Earth Ø (catalog)";
            var pRow1 = new StackPanel();
            pRow1.Children.Add(Fld("FROM PANEL", _cbSrc, 0));
            pRow1.Children.Add(Fld("PANEL", _cbPanel, 0));
            // two actions side by side (short labels: no eaten text on any panel size)
            var btnAddPanel = ActBtn("+ Add panel"); btnAddPanel.ToolTip = "Fills FROM, TO, FEEDER, Overall Ø and Earth Ø of the selected empty row (or a new row) from the chosen panel";
            btnAddPanel.Click += BtnAddPanel_Click;
            var btnAddAll = ActBtn("+ Add all"); btnAddAll.ToolTip = "Adds every panel of the list (use \"From panel\" first to add only the panels fed from one panel)";
            btnAddAll.Click += BtnAddAllPanels_Click;
            var btnPanelRiser = ActBtn("Set panel riser");
            btnPanelRiser.ToolTip = "Click a riser tray (vertical, can be behind the panels), then click the panels it feeds - one riser can serve many panels / floors (ESC = done). Click a panel again to remove its riser. Auto - From drawn tray then uses it for those panels.";
            // PickRiser without PickRiserPanel; the per-row PICK sets PickRiserPanel instead.
            btnPanelRiser.Click += (s, e) => { PickRiser = true; Chosen = true; RaiseRun(); };
            var btnPickDrawn = ActBtn("Pick drawn tray");
            btnPickDrawn.ToolTip = "Click a cable tray in the model: the cables that pass through it (read along the DRAWN trays) are put in the grid, and you are told if the drawn width is enough.";
            // Only sets PickTray; what is read from the picked tray is up to the caller.
            btnPickDrawn.Click += (s, e) => { PickTray = true; Chosen = true; RaiseRun(); };
            _lblPanelCount = new TextBlock { Foreground = cCap, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            var btnRow = new WrapPanel { Orientation = Orientation.Horizontal };
            btnRow.Children.Add(btnAddPanel); btnRow.Children.Add(btnAddAll); btnRow.Children.Add(btnPickDrawn); btnRow.Children.Add(btnPanelRiser); btnRow.Children.Add(_lblPanelCount);

            // panel-source body (panel-to-panel suggestions)
            var panelBody = new StackPanel();
            panelBody.Children.Add(pRow1);
            panelBody.Children.Add(btnRow);
            _bodyPanels = panelBody;

            // catalog filters: cores / size / material / insulation / free text
            Func<string, double, ComboBox> filterCombo = (tip, w) =>
            {
                var fc = new ComboBox { Width = w, Height = 26, FontSize = 12, ToolTip = tip };
                fc.SelectionChanged += (s2, e2) => { if (!_fBusy) ApplyCatalogFilter(); };
                return fc;
            };
            _fCores = filterCombo("Cores", 70);
            _fSize = filterCombo("Size (mm²)", 80);
            _fMat = filterCombo("Material", 84);
            _fIns = filterCombo("Insulation / armour", 150);
            _fText = new TextBox { Width = 150, Height = 26, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Free text, e.g.  swa  or  xlpe  or  70" };
            _fText.TextChanged += (s, e) => { if (!_fBusy) ApplyCatalogFilter(); };
            var btnClear = ActBtn("Clear");
            btnClear.ToolTip = "Show all catalog cables again";
            // Resets the four combos to "All" and empties the search with _fBusy set, so the
            // filter runs once at the end and not five times.
            btnClear.Click += (s, e) =>
            {
                _fBusy = true;
                foreach (var cbx in new[] { _fCores, _fSize, _fMat, _fIns }) cbx.SelectedIndex = 0;
                _fText.Text = ""; _fBusy = false;
                ApplyCatalogFilter();
            };
            _lblCatCount = new TextBlock { Foreground = cCap, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0) };
            var fRow1 = new WrapPanel { Orientation = Orientation.Horizontal };
            fRow1.Children.Add(Fld("CORES", _fCores, 10));
            fRow1.Children.Add(Fld("SIZE", _fSize, 10));
            fRow1.Children.Add(Fld("MATERIAL", _fMat, 10));
            fRow1.Children.Add(Fld("INSULATION", _fIns, 10));
            fRow1.Children.Add(Fld("SEARCH", _fText, 10));
            var clearRow = new StackPanel { Orientation = Orientation.Horizontal, Height = 26, VerticalAlignment = VerticalAlignment.Top };
            clearRow.Children.Add(btnClear); clearRow.Children.Add(_lblCatCount);
            fRow1.Children.Add(Fld(" ", clearRow, 0));

            // catalog-source body (manual: search the catalog and pick a cable)
            _cbCat = new ComboBox { Height = 26, FontSize = 12, ItemTemplate =
                (DataTemplate)XamlReader.Parse("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><TextBlock Text=\"{Binding DiaLabel}\" TextTrimming=\"CharacterEllipsis\"/></DataTemplate>") };
            _cbCat.ToolTip = "The Cable & Conduit catalog (Panel SLD > Catalog). Ø = overall diameter, E = earth conductor diameter - fill them in Edit catalog.";
            var btnAddCat = ActBtn("+ Add from catalog");
            btnAddCat.ToolTip = "Fills FEEDER, Overall Ø and Earth Ø of the selected empty row (or a new row) from the chosen catalog cable";
            btnAddCat.Click += BtnAddFromCatalog_Click;
            var btnEdit = ActBtn("Edit catalog");
            btnEdit.ToolTip = "Open the Cable & Conduit catalog editor (add cables, fill their diameters)";
            btnEdit.Click += BtnEditCatalog_Click;
            _cbEarthPick = new ComboBox { Height = 26, FontSize = 12 };
            _cbEarthPick.ToolTip = "Earth cable written with the cable: (Auto) = from the catalog cable, (None) = no separate earth cable, or choose a 1-core cable";
            // Builds the EARTH CABLE items: "(Auto)" at 0, "(None)" at 1, then the earth cables in
            // _earthPickList order. If EarthCatalog throws the combo stays empty, its
            // SelectedIndex is -1, and ApplyCatalogCable then takes the (Auto) path.
            try
            {
                _earthPickList = CableTrayPanelSuggest.EarthCatalog(true).ToList();
                var items = new List<string> { "(Auto)", "(None)" };
                items.AddRange(_earthPickList.Select(q => q.DiaLabel));
                _cbEarthPick.ItemsSource = items;
                _cbEarthPick.SelectedIndex = 0;
            }
            catch { }
            var catBody = new StackPanel();
            var catBtns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            catBtns.Children.Add(btnAddCat);
            catBtns.Children.Add(btnEdit);
            catBody.Children.Add(Fld("CABLE  (Ø = overall, E = earth)", _cbCat, 0));
            catBody.Children.Add(Fld("EARTH CABLE", _cbEarthPick, 0));
            catBody.Children.Add(catBtns);
            var catWrap = new StackPanel();
            catWrap.Children.Add(fRow1);
            catWrap.Children.Add(catBody);
            _bodyCat = catWrap;

            // both bodies in one slot: header [modes] + slot swap
            var cables = new Grid();           // slot to keep card height the same in both modes
            cables.Children.Add(panelBody);    // default (mode set below)
            cables.Children.Add(catWrap);
            var catCard = Card("ADD CABLES", cables, new Thickness(0, 0, 0, 10), modeRow);
            catCard.Margin = new Thickness(0, 0, 0, 10);

            var settCol = new StackPanel();
            settCol.Children.Add(settBox);
            settCol.Children.Add(catCard);
            settCol.Children.Add(BuildCableListCard());

            // ---------- PANEL RISERS: any number of panels, each with its own riser ----------
            // (no default riser: Auto - from drawn tray uses only the risers assigned here)
            _riserRows = new StackPanel();
            var riserHdr = RiserGridRow();
            string[] rhead = { "PANEL", "RISER ID", "", "" };
            for (int i = 0; i < 4; i++)
            {
                var t = new TextBlock { Text = rhead[i], FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = cCap,
                    TextAlignment = i == 0 ? TextAlignment.Left : TextAlignment.Center, Margin = new Thickness(0, 0, 4, 3) };
                Grid.SetColumn(t, i); riserHdr.Children.Add(t);
            }
            var addRow = ActBtn("+ Add row");
            addRow.ToolTip = "New row: choose the panel in the list, then PICK its riser in the model";
            addRow.Margin = new Thickness(0, 2, 6, 8);
            addRow.Click += (s, e) => AddRiserRow(null);
            var riserBody = new StackPanel();
            riserBody.Children.Add(riserHdr);
            riserBody.Children.Add(_riserRows);
            riserBody.Children.Add(addRow);
            // One row per panel that already has a riser, in case-insensitive name order.
            foreach (var p in CableTrayState.RiserFor.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList()) AddRiserRow(p);
            // At least one empty row is shown so the table can be used right away.
            if (_riserRows.Children.Count == 0) AddRiserRow(null);
            var riserBox = Card("PANEL RISERS", riserBody, new Thickness(0, 0, 0, 10));
            riserBox.Margin = new Thickness(0, 0, 0, 10);
            settCol.Children.Add(riserBox);

            var settScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(10, 0, 0, 0), Content = settCol };
            Grid.SetRow(settScroll, 1); Grid.SetRowSpan(settScroll, 4); Grid.SetColumn(settScroll, 1); g.Children.Add(settScroll);

            // Runs after BuildCableListCard has created the CABLE LIST and the filter combos
            // exist, since FillCatalogCombo fills all of them.
            FillCatalogCombo();
            FillPanelSources();
            // Opens in Panels mode when the model gave suggestions, otherwise in Catalog mode.
            SetMode(_sugg.Count > 0);           // suggestions found -> Panels mode

            // ---------- CABLES panel ----------
            _grid = BuildGrid();
            _grid.ItemsSource = _rows;
            _rows.CollectionChanged += Rows_CollectionChanged;

            var btnAddCable = Btn("+ Add cable", SpTheme.PANEL);
            btnAddCable.Margin = new Thickness(6, 0, 0, 0);
            btnAddCable.Click += BtnAdd_Click;
            // Enabled by the grid's SelectionChanged once a row is selected.
            _btnDelete = Btn("✕ Delete", Util.Rgb(120, 40, 40));
            _btnDelete.Margin = new Thickness(6, 0, 0, 0);
            _btnDelete.IsEnabled = false;
            _btnDelete.Click += BtnDelete_Click;

            var cableBar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            cableBar.LastChildFill = false;
            DockPanel.SetDock(cableBar, Dock.Top);
            _btnUp = Btn("▲", SpTheme.PANEL); _btnUp.Padding = new Thickness(10, 0, 10, 0); _btnUp.Margin = new Thickness(6, 0, 0, 0);
            _btnUp.IsEnabled = false; _btnUp.ToolTip = "Move the selected row up (cables are drawn left to right in the grid order)";
            _btnUp.Click += (s, e) => BtnMove_Click(-1);
            _btnDown = Btn("▼", SpTheme.PANEL); _btnDown.Padding = new Thickness(10, 0, 10, 0); _btnDown.Margin = new Thickness(6, 0, 0, 0);
            _btnDown.IsEnabled = false; _btnDown.ToolTip = "Move the selected row down";
            _btnDown.Click += (s, e) => BtnMove_Click(1);
            var cableBtns = new StackPanel { Orientation = Orientation.Horizontal };
            cableBtns.Children.Add(btnAddCable);
            cableBtns.Children.Add(_btnUp);
            cableBtns.Children.Add(_btnDown);
            cableBtns.Children.Add(_btnDelete);
            DockPanel.SetDock(cableBtns, Dock.Right);
            cableBar.Children.Add(cableBtns);
            cableBar.Children.Add(new TextBlock { Text = "CABLES", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = cCap, VerticalAlignment = VerticalAlignment.Center });

            // QTY style of the selected rows: //  X  NO.
            _cmbQtyStyle = SpTheme.MakeCombo(new List<string> { "QTY style", "//", "X", "NO." });
            _cmbQtyStyle.Width = RiserColRiser; _cmbQtyStyle.Margin = new Thickness(14, 0, 0, 0); _cmbQtyStyle.VerticalAlignment = VerticalAlignment.Center;
            _cmbQtyStyle.ToolTip = "Write the QTY of the SELECTED rows (Ctrl / Shift + click for several; nothing selected = all rows) as  //  = 3//(...)   X = 3X(...)   NO. = 3 NO. (...)";
            // Applies a QTY style to the selected rows, or to every row when none is selected,
            // then reports how many rows got it. Each row's StyleText is set; the row counts as
            // written when SplitQty finds a quantity of 2 or more with text after it and StyleOf
            // already gives the wanted style, as waiting when the quantity is below 2 or nothing
            // follows it, and as kept otherwise.
            _cmbQtyStyle.SelectionChanged += delegate
            {
                if (_zqBusy) return;
                string want = _cmbQtyStyle.SelectedItem as string;
                // Index 0 is the "QTY style" placeholder; choosing it or clearing does nothing.
                if (_cmbQtyStyle.SelectedIndex <= 0 || want == null) return;   // placeholder / cleared
                var rows = new List<CableTrayRow>();
                foreach (var o in _grid.SelectedItems) { var r = o as CableTrayRow; if (r != null) rows.Add(r); }
                // With no selection the whole grid is styled.
                if (rows.Count == 0) foreach (var r in _rows) rows.Add(r);
                int setn = 0, notn = 0, full = 0;
                string wn = CableTrayCalc.NormStyle(want);
                foreach (var r in rows)
                {
                    r.StyleText = want;            // FEEDER cell gets the matching prefix
                    // ag is the quantity found in the cable text and rq the rest; a quantity below
                    // 2 or an empty rest counts the row as waiting.
                    string rq; int ag = CableTrayCalc.SplitQty(r.Desc, out rq);
                    if (ag < 2 || rq.Length == 0) notn++;                  // QTY 1 - style used on the next draw
                    else if (CableTrayCalc.StyleOf(r.Desc) == wn) setn++;
                    else full++;
                }
                Recalc();   // to rewrite the QTY column with the (prefixed) cables that have one
                var parts = new List<string>();
                if (setn > 0) parts.Add("QTY style " + CableTrayCalc.StyleSuffix(wn) + " written on " + setn + " row(s) - see the QTY column");
                if (notn > 0) parts.Add(notn + " row(s) have QTY 1 - the style is kept for them and used as soon as you type a QTY of 2 or more (e.g. 3)");
                if (full > 0) parts.Add(full + " row(s) keep // - X and NO. need the cable text to start with a bracket (");
                if (parts.Count > 0) _lblNote.Text = string.Join(" - ", parts) + ".";
                // Puts the combo back to what the rows now hold, possibly the placeholder when the
                // rows differ.
                SyncQtyStyleCombo();
            };
            cableBar.Children.Add(_cmbQtyStyle);

            // formation of 1-core cables: how a group of 3 is drawn (remembered in the prefs)
            _cmbFormation = SpTheme.MakeCombo(new List<string> { "1-core: Trefoil", "1-core: Flat" });
            _cmbFormation.Width = 118; _cmbFormation.Margin = new Thickness(8, 0, 0, 0); _cmbFormation.VerticalAlignment = VerticalAlignment.Center;
            _cmbFormation.ToolTip = "1-core cables (3X1X95+1X50 or 3//(1X95)) are drawn in groups of 3:  Trefoil = 2 cables on the floor + 1 on top   Flat = 3 cables in a row, touching.  The earth / neutral is drawn once, on the right of the group.";
            _cmbFormation.SelectedIndex = CableTrayCalc.IsTrefoil ? 0 : 1;   // 0=Trefoil,1=Flat
            _cmbFormation.SelectionChanged += (s, e) =>
            {
                if (_cmbFormation.SelectedIndex < 0) return;
                string mode = _cmbFormation.SelectedIndex == 1 ? "flat" : "trefoil";
                // No change when the chosen mode equals the current formation, so setting the
                // index from code with the same value neither saves nor recalculates.
                if (mode == CableTrayCalc.Formation) return;
                CableTrayCalc.Formation = mode;
                CableTrayState.SavePrefs();
                // RecalcCore instead of Recalc: the result is recomputed without syncing the QTY
                // combo or adding the missing-Ø note.
                RecalcCore();   // regenerate the result with the new formation
            };
            cableBar.Children.Add(_cmbFormation);

            // The button bar is docked on top and the grid, added last, fills the rest of the
            // panel.
            var cdRow = new DockPanel();
            cdRow.Children.Add(cableBar);     // cable table fills the whole panel
            cdRow.Children.Add(_grid);

            Grid.SetRow(cdRow, 3); g.Children.Add(cdRow);

            // ---------- RESULT: one strip at the bottom of the cables panel ----------
            _lblCount   = MakeResult(false);
            _lblSum     = MakeResult(false);
            _lblReq     = MakeResult(false);
            _lblTray    = MakeResult(true);
            _lblFill    = MakeResult(false);             // "88%" - red if the tray is too small
            _lblNote = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = SpTheme.YELLOW, FontSize = 11 };
            var strip = new Grid();
            for (int i = 0; i < 4; i++) strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Four auto-width columns for CABLES, SUM OF Ø, REQUIRED WIDTH and FILL, each with 36
            // px to its right, and a star column where TRAY is right-aligned.
            Action<int, string, TextBlock, bool> cell = (col, cap, val, right) =>
            {
                var sp = new StackPanel { Margin = new Thickness(0, 0, right ? 0 : 36, 0),
                                          HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left };
                sp.Children.Add(new TextBlock { Text = cap, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = cCap, Margin = new Thickness(0, 0, 0, 2), HorizontalAlignment = sp.HorizontalAlignment });
                sp.Children.Add(val);
                Grid.SetColumn(sp, col); strip.Children.Add(sp);
            };
            cell(0, "CABLES", _lblCount, false);
            cell(1, "SUM OF Ø", _lblSum, false);
            cell(2, "REQUIRED WIDTH", _lblReq, false);
            cell(3, "FILL", _lblFill, false);
            cell(4, "TRAY", _lblTray, true);
            var resBox = new Border { Background = SpTheme.PANEL, BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(14, 9, 14, 9), Margin = new Thickness(0, 0, 0, 10) };
            var resSp = new StackPanel();
            resSp.Children.Add(strip);
            resSp.Children.Add(_lblNote);
            resBox.Child = resSp;
            Grid.SetRow(resBox, 4); g.Children.Add(resBox);

            _btnCreate = Btn("Create Section", SpTheme.ACCENT);
            _btnCreate.Margin = new Thickness(0, 0, 8, 0); _btnCreate.MinWidth = 130; _btnCreate.IsEnabled = false;
            _btnCreate.ToolTip = "Draw the tray and the cables in a new Drafting View";
            // Copies the inputs into the result fields and starts a run. The button is only
            // enabled by RecalcCore when a width was found, and the _curWidth check covers a click
            // after the grid changed.
            _btnCreate.Click += (s, e) =>
            {
                CommitGrid();
                // A pending edit committed just above can change the rows; if _curWidth is then 0
                // nothing starts.
                if (_curWidth <= 0) return;
                Cables = _rows.Where(r => r.Dia > 0).ToList();
                TrayWidthMm = _curWidth;
                GapMm  = ParseNum(_tbGap.Text, 0);
                SideMm = ParseNum(_tbSide.Text, 0);
                Ladder = _cbLadder.IsChecked == true;
                TargetViewName = _cbView.SelectedIndex > 0 ? _cbView.SelectedItem as string : null;
                Chosen = true;
                RaiseRun();
            };
            // Auto buttons: the sections are read from the model
            var btnAutoAll = Btn("⚡ Auto Draw + Auto Section", SpTheme.CARD);
            btnAutoAll.ToolTip = "No typing: reads every panel, its feeder cable (Circuit Table / Panel SLD), FROM / TO and the cable diameters (catalog) from the model and creates ALL the sections in one Drafting View.\nChange FROM / TO in the Circuit Table (From / To columns) - a value written there is used instead of the default.";
            // The Auto buttons pass gap, side, ladder and the view mode; the cables and widths
            // come from the model, and the typed width is available through TypedWidthMm.
            btnAutoAll.Click += (s, e) => { CommitGrid(); GapMm = ParseNum(_tbGap.Text, 0); SideMm = ParseNum(_tbSide.Text, 0); Ladder = _cbLadder.IsChecked == true; AutoAll = true; SeparateViews = _sepViews; Chosen = true; RaiseRun(); };
            var btnAutoDrawn = Btn("⚡ Auto - From drawn tray", SpTheme.CARD);
            btnAutoDrawn.ToolTip = "Reads the cable trays that are really drawn in the model (and their fittings), routes every feeder cable along them and creates a section for every different group of cables.\nThe drawn tray width is compared with the required one.\n\"Auto - All Sections\" (next to it) estimates the route from the positions of the panels instead.";
            btnAutoDrawn.Click += (s, e) => { CommitGrid(); GapMm = ParseNum(_tbGap.Text, 0); SideMm = ParseNum(_tbSide.Text, 0); Ladder = _cbLadder.IsChecked == true; AutoDrawn = true; SeparateViews = _sepViews; Chosen = true; RaiseRun(); };
            var btnClose = Btn("Close", SpTheme.PANEL); btnClose.Margin = new Thickness(0);
            // Commits a pending edit so the Closing handler saves it.
            btnClose.Click += (s, e) => { CommitGrid(); Close(); };
            var footer = new DockPanel { LastChildFill = true };
            var btnRowR = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };   // Create Section tall row
            DockPanel.SetDock(btnRowR, Dock.Right);
            btnRowR.Children.Add(_btnCreate); btnRowR.Children.Add(btnClose);
            // sections row: Auto buttons + view count selector
            var btnRowL = new WrapPanel { Orientation = Orientation.Horizontal };
            btnRowL.Children.Add(btnAutoAll); btnRowL.Children.Add(btnAutoDrawn);
            var viewRowPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0) };
            viewRowPanel.Children.Add(new TextBlock { Text = "SECTIONS IN", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = cCap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            viewRowPanel.Children.Add(viewRow);
            btnRowL.Children.Add(viewRowPanel);
            footer.Children.Add(btnRowR);
            footer.Children.Add(btnRowL);
            Grid.SetRow(footer, 5); Grid.SetColumnSpan(footer, 2); g.Children.Add(footer);

            // Hooked after the whole UI exists; Recalc still returns until the constructor sets
            // _ready.
            _tbGap.TextChanged += (s, e) => Recalc();
            _tbSide.TextChanged += (s, e) => Recalc();
            _tbWidths.TextChanged += (s, e) => Recalc();
            // Util.WrapWithLogo returns the window content; SetBusy disables this root element.
            Content = Util.WrapWithLogo(g, true);
        }

        static void AddCell(Grid g, int col, UIElement el)
        {
            Grid.SetColumn(el, col);
            g.Children.Add(el);
        }

        TextBlock MakeLabel(string text, Thickness margin)
        {
            return new TextBlock { Text = text, Margin = margin, VerticalAlignment = VerticalAlignment.Center, Foreground = SpTheme.TEXT };
        }
        /// <summary>
        /// big = the TRAY value: larger SemiBold accent text; the others are plain 14 px.
        /// </summary>
        TextBlock MakeResult(bool big)
        {
            return new TextBlock
            {
                Margin = new Thickness(0),
                Foreground = big ? cAccTxt : SpTheme.TEXT,
                FontSize = big ? 16 : 14,
                FontWeight = big ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap
            };
        }
        // existing Drafting View the section is added to ("(new view)" = a new one)
        ComboBox _cbView;
        /// <summary>
        /// Set while FillRiserCombo changes a riser combo's items or selection.
        /// </summary>
        bool _riserBusy;

        /// <summary>
        /// Card frame for a settings section: an accent bar and the title, an optional element
        /// docked to the right of the title (the Panels / Catalog switch), and the body below.
        /// </summary>
        Border Card(string title, UIElement body, Thickness margin, UIElement right = null)
        {
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
            if (right != null) { DockPanel.SetDock(right, Dock.Right); head.Children.Add(right); }
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            titleRow.Children.Add(new Border { Width = 3, Height = 12, Background = SpTheme.ACCENT, Margin = new Thickness(0, 0, 8, 0), CornerRadius = new CornerRadius(1) });
            titleRow.Children.Add(new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = SpTheme.TEXT });
            head.Children.Add(titleRow);
            var inner = new StackPanel();
            inner.Children.Add(head);
            inner.Children.Add(body);
            var b = new Border {
                Background = SpTheme.PANEL,
                BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                Padding = new Thickness(12, 10, 12, 4), Margin = margin
            };
            b.Child = inner;
            return b;
        }

        TextBox MakeBox()
        {
            var b = new TextBox();
            b.Height = 26; b.FontSize = 12;
            b.Background = SpTheme.CARD; b.Foreground = SpTheme.TEXT;
            b.BorderBrush = SpTheme.BORDER; b.CaretBrush = SpTheme.TEXT;
            b.Padding = new Thickness(6, 0, 6, 0); b.VerticalContentAlignment = VerticalAlignment.Center;
            return b;
        }

        // text cell style of the cable grid: display (TextBlock) or editing (dark TextBox)
        static Style CtTextStyle(bool editing)
        {
            // Display cells use a plain TextBlock with side margins; edit cells use a borderless
            // dark TextBox so the editor blends into the row.
            if (!editing)
            {
                // display-only cell: no box at all, text on the dark content area.
                var plain = new Style(typeof(TextBlock));
                plain.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
                plain.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(6, 0, 6, 0)));
                return plain;
            }
            var s = new Style(typeof(TextBox));
            s.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            s.Setters.Add(new Setter(Control.BackgroundProperty, SpTheme.CARD));
            s.Setters.Add(new Setter(Control.ForegroundProperty, SpTheme.TEXT));
            s.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, SpTheme.TEXT));
            s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5, 0, 5, 0)));
            return s;
        }

        // "new row" / "toggle" button template (parsed once, then cached)
        static ControlTemplate _ctBtnTpl;
        /// <summary>
        /// Parsed on first use and kept in a static field, so every button using it shares one
        /// template. It binds to the button's own Background, BorderBrush, Padding and Foreground,
        /// dims on hover or press, and shows fixed grey colours when disabled.
        /// </summary>
        static ControlTemplate CtBtnTemplate()
        {
            if (_ctBtnTpl == null)
                _ctBtnTpl = (ControlTemplate)XamlReader.Parse(
 @"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
     xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""{x:Type Button}"">
     <Border x:Name=""Bd"" Background=""{TemplateBinding Background}"" BorderBrush=""{TemplateBinding BorderBrush}""
             BorderThickness=""{TemplateBinding BorderThickness}"" Padding=""{TemplateBinding Padding}"" SnapsToDevicePixels=""True"">
       <ContentPresenter x:Name=""Cp"" HorizontalAlignment=""Center"" VerticalAlignment=""Center""
                         TextBlock.Foreground=""{TemplateBinding Foreground}""/>
     </Border>
     <ControlTemplate.Triggers>
       <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Bd"" Property=""Opacity"" Value=""0.85""/></Trigger>
       <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""Bd"" Property=""Opacity"" Value=""0.7""/></Trigger>
       <Trigger Property=""IsEnabled"" Value=""False"">
         <Setter TargetName=""Bd"" Property=""Background"" Value=""#FF3A3A3E""/>
         <Setter TargetName=""Bd"" Property=""BorderBrush"" Value=""#FF3A3A3E""/>
         <Setter TargetName=""Cp"" Property=""TextBlock.Foreground"" Value=""#FF7A7A7E""/>
       </Trigger>
     </ControlTemplate.Triggers>
   </ControlTemplate>");
            return _ctBtnTpl;
        }

        /// <summary>
        /// Delegates to SpTheme.MakeButton with the given background and sets the font size.
        /// </summary>
        Button MakeButton(string content, Color bg, Color border)
        {
            var b = SpTheme.MakeButton(content, new SolidColorBrush(bg), 0);   // icon-row button
            b.FontSize = 12; return b;
        }

        // ===================== CABLE GRID =====================
        DataGrid BuildGrid()
        {
            // Extended selection lets Ctrl / Shift select several rows for the catalog, list and
            // QTY style actions.
            var grid = new DataGrid { Margin = new Thickness(0, 0, 0, 10) };
            grid.Background = Br(cPanel); grid.Foreground = Br(cText); grid.BorderBrush = Br(cLine); grid.BorderThickness = new Thickness(1);
            grid.HorizontalGridLinesBrush = Br(cLine); grid.VerticalGridLinesBrush = Br(cLine);
            grid.SelectionMode = DataGridSelectionMode.Extended;   // Ctrl / Shift + click for several rows
            // Rows cannot be added or deleted from the grid itself, so every change goes through
            // _rows and Rows_CollectionChanged.
            grid.CanUserAddRows = false; grid.CanUserDeleteRows = false; grid.CanUserResizeRows = false;
            grid.AutoGenerateColumns = false; grid.HeadersVisibility = DataGridHeadersVisibility.Column;
            grid.AlternationCount = 2;
            grid.RowHeight = 30; grid.ColumnHeaderHeight = 30; grid.FontSize = 12;
            grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;

            // Selected cells stay transparent so the row's selection background (cSel, set in the
            // row style) shows across the whole row.
            var cellStyle = new Style(typeof(DataGridCell));
            cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, Br(cText)));
            cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            var selTrig = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            selTrig.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            selTrig.Setters.Add(new Setter(Control.ForegroundProperty, Br(cText)));
            cellStyle.Triggers.Add(selTrig);
            grid.CellStyle = cellStyle;
            var rowStyle = new Style(typeof(DataGridRow));
            rowStyle.Setters.Add(new Setter(Control.ForegroundProperty, Br(cText)));
            rowStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            rowStyle.Setters.Add(new Setter(Control.BackgroundProperty, Br(cPanel)));
            var altTrig = new Trigger { Property = ItemsControl.AlternationIndexProperty, Value = 1 };
            altTrig.Setters.Add(new Setter(Control.BackgroundProperty, Br(cAlt)));
            rowStyle.Triggers.Add(altTrig);
            var selRowTrig = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            selRowTrig.Setters.Add(new Setter(Control.BackgroundProperty, Br(cSel)));
            rowStyle.Triggers.Add(selRowTrig);
            grid.RowStyle = rowStyle;
            var headStyle = new Style(typeof(DataGridColumnHeader));
            headStyle.Setters.Add(new Setter(Control.BackgroundProperty, Br(Color.FromRgb(0x19, 0x19, 0x19))));
            headStyle.Setters.Add(new Setter(Control.ForegroundProperty, cCap));
            headStyle.Setters.Add(new Setter(Control.FontSizeProperty, 11.0));
            headStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 4, 8, 4)));
            headStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            headStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Br(cLine)));
            headStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
            grid.ColumnHeaderStyle = headStyle;

            // Read-only; No is rewritten by Rows_CollectionChanged as the 1-based position.
            grid.Columns.Add(new DataGridTextColumn { Header = "No.", IsReadOnly = true, Binding = new Binding("No"), Width = new DataGridLength(40) });
            // UpdateSourceTrigger PropertyChanged writes each keystroke into the row, so
            // Row_Changed and the result strip follow typing live.
            Func<string, string, DataGridLength, DataGridTextColumn> textCol = (h, p, w) =>
                new DataGridTextColumn { Header = h, Binding = new Binding(p) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = w };

            // every panel name of the model (FROM list, and TO list when nothing matches)
            var panelNames = new List<string>();
            foreach (var s in _sugg)
                foreach (var v in new[] { s.Src, s.Panel, s.From, s.To })
                    if (!string.IsNullOrWhiteSpace(v) && !panelNames.Contains(v.Trim(), StringComparer.OrdinalIgnoreCase)) panelNames.Add(v.Trim());
            panelNames.Sort(StringComparer.OrdinalIgnoreCase);
            // TO list: the panels fed from the row's FROM panel
            Func<CableTrayRow, List<string>> toItems = rw =>
            {
                string from = rw == null ? "" : (rw.From ?? "").Trim();
                if (from.Length == 0) return panelNames;
                var list = new List<string>();
                foreach (var s in _sugg)
                {
                    if (!string.Equals((s.Src ?? "").Trim(), from, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals((s.From ?? "").Trim(), from, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var v in new[] { s.Panel, s.To })
                        if (!string.IsNullOrWhiteSpace(v) && !list.Contains(v.Trim(), StringComparer.OrdinalIgnoreCase)) list.Add(v.Trim());
                }
                if (list.Count == 0) return panelNames;
                list.Sort(StringComparer.OrdinalIgnoreCase);
                return list;
            };
            // text cell that is edited in an editable dropdown
            Func<string, string, DataGridLength, Func<CableTrayRow, List<string>>, DataGridTemplateColumn> comboCol = (h, pr, w, items) =>
            {
                // Display template: a padded TextBlock bound to the property. Edit template: an
                // editable ComboBox bound two-way to the same property, so typed text and picked
                // items both land in the row.
                var col = new DataGridTemplateColumn { Header = h, Width = w };
                var show = new FrameworkElementFactory(typeof(TextBlock));
                show.SetBinding(TextBlock.TextProperty, new Binding(pr));
                show.SetValue(TextBlock.PaddingProperty, new Thickness(6, 0, 6, 0));
                show.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                col.CellTemplate = new DataTemplate { VisualTree = show };
                var editor = new FrameworkElementFactory(typeof(ComboBox));
                editor.SetValue(ComboBox.IsEditableProperty, true);
                editor.SetValue(Control.FontSizeProperty, 12.0);
                editor.SetValue(Control.ForegroundProperty, SpTheme.TEXT);
                editor.SetValue(Control.BackgroundProperty, SpTheme.CARD);
                editor.SetBinding(ComboBox.TextProperty, new Binding(pr) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                // Items are chosen when the editor loads, from the row in its DataContext, so a TO
                // dropdown follows the FROM value of that row at that moment.
                editor.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((o, ev) =>
                {
                    var cb = o as ComboBox;
                    if (cb == null) return;
                    var lst = items == null ? panelNames : items(cb.DataContext as CableTrayRow);
                    // Setting ItemsSource on an editable ComboBox can change its Text; the typed
                    // value is saved and restored.
                    string keep = cb.Text;
                    cb.ItemsSource = lst;
                    if (cb.Text != keep) cb.Text = keep;   // setting the items can clear the typed text
                    // Deferred to Input priority so the cell editor is fully in place before focus
                    // moves into it; it opens the dropdown when there are items.
                    cb.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The edit may already have ended before this runs; an unloaded combo is
                        // left alone.
                        if (!cb.IsLoaded) return;
                        if (string.IsNullOrEmpty(cb.Text) && !string.IsNullOrEmpty(keep)) cb.Text = keep;
                        cb.Focus();
                        // PART_EditableTextBox is the named text box part of the standard WPF
                        // ComboBox template; focusing it and moving the caret to the end lets
                        // typing continue after the existing text.
                        var tb = cb.Template == null ? null : cb.Template.FindName("PART_EditableTextBox", cb) as TextBox;
                        if (tb != null)
                        {
                            tb.Focus();
                            tb.CaretIndex = tb.Text == null ? 0 : tb.Text.Length;
                        }
                        if (lst.Count > 0) cb.IsDropDownOpen = true;
                    }), DispatcherPriority.Input);
                }));
                col.CellEditingTemplate = new DataTemplate { VisualTree = editor };
                return col;
            };
            grid.Columns.Add(comboCol("FROM", "From", new DataGridLength(100), null));
            grid.Columns.Add(comboCol("TO", "To", new DataGridLength(100), toItems));
            // FEEDER edits DescBody; its dropdown offers every distinct non-blank catalog name.
            var feedCol = comboCol("FEEDER (mm²)", "DescBody", new DataGridLength(1, DataGridLengthUnitType.Star),
                rw => _catAll.Select(c => c.Display).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct().ToList());
            feedCol.MinWidth = 190;
            grid.Columns.Add(feedCol);
            grid.Columns.Add(textCol("QTY", "QtyText", new DataGridLength(66)));
            var diaCol = textCol("Overall Ø (mm)", "DiaText", new DataGridLength(120));
            var diaStyle = new Style(typeof(DataGridCell), cellStyle);
            // Rows whose DiaMissing is true get a dark yellow Overall Ø cell and a tooltip saying
            // the cable is ignored.
            var missTrig = new DataTrigger { Binding = new Binding("DiaMissing"), Value = true };
            missTrig.Setters.Add(new Setter(Control.BackgroundProperty, Br(Color.FromRgb(104, 84, 16))));
            missTrig.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, "Overall Ø is missing - this cable is ignored. Type it, or fill it in the catalog (Edit catalog)."));
            diaStyle.Triggers.Add(missTrig);
            diaCol.CellStyle = diaStyle;
            grid.Columns.Add(diaCol);
            grid.Columns.Add(textCol("Earth Ø (mm)", "EarthText", new DataGridLength(110)));
            grid.Columns.Add(textCol("Earth QTY", "EarthQtyText", new DataGridLength(84)));
            grid.Columns.Add(textCol("Layer", "LayerText", new DataGridLength(64)));
            // Only plain text columns get these styles; the dropdown columns use their own
            // templates.
            foreach (var col in grid.Columns)
            {
                var tc = col as DataGridTextColumn;
                if (tc == null) continue;
                tc.ElementStyle = CtTextStyle(false);
                tc.EditingElementStyle = CtTextStyle(true);
            }

            // FEEDER edits: a typed catalog name fills the row from the catalog
            grid.BeginningEdit += (s, e) =>
            {
                if (e.Column != feedCol) return;
                _feedEditRow = e.Row == null ? null : e.Row.Item as CableTrayRow;
                _feedEditBefore = _feedEditRow == null ? null : _feedEditRow.DescBody;
                _feedEditFull = _feedEditRow == null ? null : _feedEditRow.Desc;
            };
            // After a committed FEEDER edit, a changed text is matched against the catalog. The
            // match is deferred at Background priority so it runs after the edit has been written
            // into the row.
            grid.CellEditEnding += (s, e) =>
            {
                if (e.Column != feedCol) return;
                var rw = e.Row == null ? null : e.Row.Item as CableTrayRow;
                if (rw == null) return;
                // When the ending row is not the one captured at BeginningEdit, its current values
                // are used as "before", so the texts compare equal and no catalog match runs.
                bool same = rw == _feedEditRow;
                string before = same ? _feedEditBefore : rw.DescBody;
                string oldFull = same ? _feedEditFull : rw.Desc;
                _feedEditRow = null;
                // The captured row is cleared before this check, so a cancelled edit also leaves
                // no stale capture.
                if (e.EditAction != DataGridEditAction.Commit) return;
                // Example: before "4X70", after "4X70 XLPE" gives a different Ordinal text, so
                // TryApplyCatalogByText runs with the full earlier Desc as the old cable.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    string now = rw.DescBody;
                    if (!string.Equals(now, before, StringComparison.Ordinal)) TryApplyCatalogByText(rw, now, oldFull);
                }), DispatcherPriority.Background);
            };
            // Delete needs a selection; the move buttons and the QTY combo follow the selected
            // rows.
            grid.SelectionChanged += (s, e) =>
            {
                _btnDelete.IsEnabled = _grid.SelectedItem != null;
                UpdateMoveButtons();
                SyncQtyStyleCombo();
            };

            // right-click menu: QTY style of the row
            var menu = new ContextMenu { Background = SpTheme.PANEL, Foreground = SpTheme.TEXT, BorderBrush = SpTheme.BORDER };
            foreach (var st in new[] { "//", "X", "NO" })
            {
                string style = st;
                var mi = new MenuItem { Header = "QTY style:  " + CableTrayCalc.StyleItem(style), Background = SpTheme.PANEL, Foreground = SpTheme.TEXT };
                mi.Click += (s, e) =>
                {
                    // Acts only on SelectedItem, one row, even when several are selected; the
                    // toolbar combo handles multiple rows.
                    var rw = _grid.SelectedItem as CableTrayRow;
                    if (rw == null) return;
                    rw.SetQtyStyle(style);
                    Recalc();
                };
                menu.Items.Add(mi);
            }
            grid.ContextMenu = menu;
            // right-click selects the row under the mouse first
            grid.PreviewMouseRightButtonDown += (s, e) =>
            {
                var d = e.OriginalSource as DependencyObject;
                // Walks up from the clicked element to its DataGridRow, using the visual parent
                // for visuals and the logical parent otherwise, for elements outside the visual
                // tree such as text runs.
                while (d != null && !(d is DataGridRow))
                    d = (d is Visual || d is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
                var row = d as DataGridRow;
                if (row != null) row.IsSelected = true;
            };
            return grid;
        }

        /// <summary>
        /// Keeps per-row change hooks matched to the collection: removed rows are unhooked and
        /// added rows hooked. A Move lists the same row as old and new item, so it is unhooked then
        /// hooked again and still has one handler.
        /// </summary>
        void Rows_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (var o in e.OldItems) ((CableTrayRow)o).PropertyChanged -= Row_Changed;
            if (e.NewItems != null)
                foreach (var o in e.NewItems) ((CableTrayRow)o).PropertyChanged += Row_Changed;
            // Renumbers every row after any change; deleting row 2 of 4 makes rows 3 and 4 become
            // 2 and 3.
            for (int i = 0; i < _rows.Count; i++) _rows[i].No = i + 1;
            Recalc();
            UpdateMoveButtons();
        }

        // FROM + TO typed: take the feeder cable of that panel pair from the model suggestions
        void AutoFillFromTo(CableTrayRow rw)
        {
            // Fills a row from the model when both FROM and TO are filled. The match is
            // case-insensitive on trimmed text and takes the first suggestion with a cable text
            // whose Src or From equals FROM and whose Panel or To equals TO; with no match the row
            // is left as typed.
            if (rw == null) return;
            string fr = (rw.From ?? "").Trim();
            string to = (rw.To ?? "").Trim();
            if (fr.Length == 0 || to.Length == 0) return;
            Func<string, string, bool> eq = (a, b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
            // Suggestions without a cable text are skipped, so the match cannot blank out the
            // row's cable.
            var sg = _sugg.FirstOrDefault(x => !string.IsNullOrEmpty(x.Desc)
                && (eq(x.Src, fr) || eq(x.From, fr)) && (eq(x.Panel, to) || eq(x.To, to)));
            if (sg == null) return;
            // Both guards are set while the row is written, so Row_Changed neither starts another
            // FROM / TO fill nor derives an earth from the new Desc; the earth comes from the
            // suggestion.
            _fillBusy = true; _earthBusy = true;
            try { rw.Desc = sg.Desc; rw.Dia = sg.Dia; rw.Earth = sg.Earth; rw.EarthName = sg.EarthName ?? ""; }
            finally { _fillBusy = false; _earthBusy = false; }
            // When the suggestion has an earth name but no earth diameter, the diameter is looked
            // up in the earth catalog by normalised name; a catalog entry without a diameter
            // leaves Earth at 0.
            if (rw.Earth <= 0 && !string.IsNullOrEmpty(rw.EarthName))
            {
                string ek = CableTrayPanelSuggest.NormName(rw.EarthName);
                var ecat = CableTrayPanelSuggest.EarthCatalog(false).FirstOrDefault(c => CableTrayPanelSuggest.NormName(c.Display) == ek);
                if (ecat != null && ecat.OverallDiaMm > 0) rw.Earth = ecat.OverallDiaMm;
            }
            // Merging the earth into Desc under _earthBusy keeps Row_Changed from reading the
            // merged text back as a typed earth.
            _earthBusy = true;
            try { MergeEarth(rw); }
            finally { _earthBusy = false; }
            Recalc();
        }

        // cable text + its earth cable as one text ("body + earth"), unless the earth is already in it
        internal static string MergedDesc(string desc, string earthName)
        {
            // Joins the cable text and its earth name. Example: "4X70 XLPE" and "1X35" give "4X70
            // XLPE + 1X35". An empty part returns the trimmed text unchanged.
            desc = (desc ?? "").Trim();
            earthName = (earthName ?? "").Trim();
            if (desc.Length == 0 || earthName.Length == 0) return desc;
            // Compared on NormName of both, so an earth already written in the cable text is not
            // added a second time.
            if (CableTrayPanelSuggest.NormName(desc).IndexOf(CableTrayPanelSuggest.NormName(earthName), StringComparison.Ordinal) >= 0) return desc;
            return desc + " + " + earthName;
        }
        static void MergeEarth(CableTrayRow rw)
        {
            // Assigns only when the merged text differs, so an unchanged row does not get a new
            // Desc value.
            if (rw == null) return;
            string merged = MergedDesc(rw.Desc, rw.EarthName);
            if (merged != (rw.Desc ?? "")) rw.Desc = merged;
        }

        /// <summary>
        /// Reacts to edits of one row. Diameter, layer and missing-Ø changes recalculate; FROM / TO
        /// changes try the suggestion fill; a typed cable text derives or clears the earth; a typed
        /// earth name looks up the earth diameter.
        /// </summary>
        void Row_Changed(object sender, PropertyChangedEventArgs e)
        {
            // Returns right after Recalc, so the branches below never see these properties.
            if (e.PropertyName == "Dia" || e.PropertyName == "Layer" || e.PropertyName == "DiaMissing") { Recalc(); return; }
            // Skipped while AddSuggestion writes From / To, otherwise the suggestion lookup could
            // overwrite the values being set.
            if ((e.PropertyName == "From" || e.PropertyName == "To") && !_fillBusy) { AutoFillFromTo(sender as CableTrayRow); return; }
            // A typed cable text decides the earth. An earth found by FindEarth in the text is
            // written as EarthName (guarded, so the EarthName branch does not look it up again)
            // and its diameter is used when above 0.
            if (e.PropertyName == "Desc" && !_fillBusy && !_earthBusy)
            {
                var rw = sender as CableTrayRow;
                if (rw == null) return;
                // The first argument is null, so FindEarth gets only the cable text.
                var earth = CableTrayPanelSuggest.FindEarth(null, rw.Desc);
                bool hasPlus = (rw.Desc ?? "").IndexOf('+') >= 0;
                if (earth != null)
                {
                    _earthBusy = true;
                    try { rw.EarthName = earth.Display; }
                    finally { _earthBusy = false; }
                    if (earth.OverallDiaMm > 0) rw.Earth = earth.OverallDiaMm;
                    Recalc();
                    return;
                }
                // No earth found and no '+' in the text clears a previous earth. Example: changing
                // "4X70 + 1X35" to "4X70" removes both earth name and diameter. With a '+' but no
                // recognised earth, the old earth is kept.
                if (!hasPlus && (rw.Earth > 0 || !string.IsNullOrEmpty(rw.EarthName)))
                {
                    _earthBusy = true;
                    try { rw.EarthName = ""; }
                    finally { _earthBusy = false; }
                    rw.Earth = 0;
                    Recalc();
                }
            }
            else if (e.PropertyName == "EarthName" && !_earthBusy)
            {
                // A typed or changed earth name takes its diameter from the earth catalog when a
                // normalised name matches and that entry has a diameter above 0; otherwise Earth
                // stays as it is.
                var rw = sender as CableTrayRow;
                string key = CableTrayPanelSuggest.NormName(rw == null ? "" : rw.EarthName);
                var ecat = key.Length == 0 ? null : CableTrayPanelSuggest.EarthCatalog(false).FirstOrDefault(c => CableTrayPanelSuggest.NormName(c.Display) == key);
                if (rw != null && ecat != null && ecat.OverallDiaMm > 0)
                {
                    rw.Earth = ecat.OverallDiaMm;
                    Recalc();
                }
            }
        }

        /// <summary>
        /// Ends a pending cell edit and then the row edit, so the bound row holds the edited value
        /// before it is read. Exceptions are ignored and callers go on with what the rows already
        /// hold.
        /// </summary>
        void CommitGrid()
        {
            try
            {
                _grid.CommitEdit(DataGridEditingUnit.Cell, true);
                _grid.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch { }
        }

        /// <summary>
        /// Adds a blank row, selects it and opens it for editing straight away.
        /// </summary>
        void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            CommitGrid();
            var row = new CableTrayRow();
            _rows.Add(row);
            _grid.ScrollIntoView(row);
            _grid.SelectedItem = row;
            // Column index 2 is TO, counting No, FROM, TO, FEEDER, so editing starts in the TO
            // cell.
            _grid.CurrentCell = new DataGridCellInfo(row, _grid.Columns[2]);
            _grid.Focus();
            _grid.BeginEdit();
        }
        /// <summary>
        /// Removes one row, the grid's SelectedItem, even if several are selected; deleting the
        /// last row leaves the grid empty.
        /// </summary>
        void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            CommitGrid();
            // The removal goes through Rows_CollectionChanged, which unhooks the row, renumbers
            // and recalculates.
            var row = _grid.SelectedItem as CableTrayRow;
            if (row != null) _rows.Remove(row);
        }
        /// <summary>
        /// With 3 rows: the first row selected enables only Down, the last only Up, no selection
        /// neither.
        /// </summary>
        void UpdateMoveButtons()
        {
            if (_btnUp == null || _btnDown == null || _grid == null) return;
            int idx = _grid.SelectedItem == null ? -1 : _rows.IndexOf(_grid.SelectedItem as CableTrayRow);
            _btnUp.IsEnabled = idx > 0;
            _btnDown.IsEnabled = idx >= 0 && idx < _rows.Count - 1;
        }
        /// <summary>
        /// dir is -1 for up and +1 for down; a move past either end does nothing.
        /// </summary>
        void BtnMove_Click(int dir)
        {
            CommitGrid();
            var row = _grid.SelectedItem as CableTrayRow;
            if (row == null) return;
            int from = _rows.IndexOf(row);
            int to = from + dir;
            if (from < 0 || to < 0 || to >= _rows.Count) return;
            // Move raises CollectionChanged, so the rows are renumbered and the result is
            // recalculated in the new drawing order; selection and scroll are then set again on
            // the moved row.
            _rows.Move(from, to);
            _grid.SelectedItem = row;
            _grid.ScrollIntoView(row);
            UpdateMoveButtons();
        }

        // ---------- catalog: the cables with a size, the filter lists and the filtered list ----------
        void FillCatalogCombo()
        {
            // Reloads the catalog and refreshes everything built from it: the filter lists, the
            // CABLE combo and the CABLE LIST. A failure leaves the previous lists in place.
            try
            {
                // Cables without a Size are dropped here, so they appear in none of the lists and
                // cannot be matched by typed text.
                _catAll = CableConduitCatalogStore.Load().Cables.Where(c => !string.IsNullOrWhiteSpace(c.Size)).ToList();
                FillFilterLists();
                ApplyCatalogFilter();
                RefreshCableList();
            }
            catch { }
        }
        /// <summary>
        /// Filter key of a catalog field: trimmed and upper case, with blank as "-". Example: "
        /// xlpe " gives "XLPE"; an empty Material groups under "-".
        /// </summary>
        static string FNorm(string s)
        {
            s = (s ?? "").Trim().ToUpperInvariant();
            return s.Length != 0 ? s : "-";
        }
        /// <summary>
        /// Sort key for numeric filter values: a comma is read as a decimal point, so "2,5" gives
        /// 2.5; text such as "-" gives 1e9 and sorts last.
        /// </summary>
        static double FNum(string s)
        {
            double v;
            return double.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 1e9;
        }
        /// <summary>
        /// Fills the CORES, SIZE, MATERIAL and INSULATION combos with the distinct values of the
        /// catalog, "All" first, under _fBusy so the handlers do not filter while the lists change.
        /// </summary>
        void FillFilterLists()
        {
            _fBusy = true;
            try
            {
                Action<ComboBox, IEnumerable<string>, bool> fill = (cb, vals, numeric) =>
                {
                    string keep = cb.SelectedItem as string;
                    var list = vals.Distinct().ToList();
                    // Numeric lists sort by value with the text as tie-break: "10", "1.5", "2.5"
                    // become 1.5, 2.5, 10.
                    list = numeric ? list.OrderBy(v => FNum(v)).ThenBy(v => v).ToList() : list.OrderBy(v => v).ToList();
                    list.Insert(0, "All");
                    cb.ItemsSource = list;
                    // A value that still exists stays selected after a reload; otherwise the combo
                    // falls back to "All".
                    cb.SelectedItem = keep != null && list.Contains(keep) ? keep : "All";
                };
                fill(_fCores, _catAll.Select(c => FNorm(c.Cores)), true);
                fill(_fSize, _catAll.Select(c => FNorm(c.Size)), true);
                fill(_fMat, _catAll.Select(c => FNorm(c.Material)), false);
                fill(_fIns, _catAll.Select(c => FNorm(c.Insulation)), false);
            }
            finally { _fBusy = false; }
        }
        /// <summary>
        /// Rebuilds the CABLE combo from _catAll with every active filter applied together, and
        /// updates the shown / total count.
        /// </summary>
        void ApplyCatalogFilter()
        {
            try
            {
                var keepItem = _cbCat.SelectedItem as CcCableDef;
                string keepName = keepItem == null ? null : keepItem.Display;
                Func<ComboBox, string> pick = cb =>
                {
                    string v = cb.SelectedItem as string;
                    return v != null && v != "All" ? v : null;
                };
                string fc = pick(_fCores), fs = pick(_fSize), fm = pick(_fMat), fi = pick(_fIns);
                string ft = (_fText.Text ?? "").Trim().ToUpperInvariant();
                // A cable passes when each chosen filter equals its FNorm value and, when search
                // text is typed, its upper-case name contains that text. Example: SIZE "70" with
                // search "SWA" keeps 70 mm² cables with "SWA" in the name.
                _catCables = _catAll.Where(c =>
                    (fc == null || FNorm(c.Cores) == fc) &&
                    (fs == null || FNorm(c.Size) == fs) &&
                    (fm == null || FNorm(c.Material) == fm) &&
                    (fi == null || FNorm(c.Insulation) == fi) &&
                    (ft.Length == 0 || c.Display.ToUpperInvariant().Contains(ft))).ToList();
                // Items are cleared and set again, then the previously selected cable is selected
                // again by name if it is still in the filtered list.
                _cbCat.ItemsSource = null;
                _cbCat.ItemsSource = _catCables;
                // Selection is restored by Display name because the filtered list holds the same
                // objects only while the catalog was not reloaded.
                if (keepName != null)
                {
                    var again = _catCables.FirstOrDefault(c => c.Display == keepName);
                    if (again != null) _cbCat.SelectedItem = again;
                }
                if (_lblCatCount != null) _lblCatCount.Text = _catCables.Count + " / " + _catAll.Count;
            }
            catch { }
        }
        /// <summary>
        /// Writes the chosen catalog cable into the grid. With rows selected every selected row
        /// gets it and the change is queued for the model; without a selection an empty row is
        /// filled or a new one added, and nothing is queued.
        /// </summary>
        void BtnAddFromCatalog_Click(object sender, RoutedEventArgs e)
        {
            CommitGrid();
            var cab = _cbCat.SelectedItem as CcCableDef;
            if (cab == null) { _lblNote.Text = "Pick a cable from the catalog list first."; return; }
            // Cast assumes the grid holds only CableTrayRow items, which holds since its
            // ItemsSource is _rows.
            var sel = _grid.SelectedItems.Cast<CableTrayRow>().ToList();
            if (sel.Count > 0)
            {
                var olds = new Dictionary<CableTrayRow, string>();
                foreach (var r in sel) { olds[r] = r.Desc ?? ""; ApplyCatalogCable(r, cab); }
                Recalc();
                _lblNote.Text = cab.Display + " written in " + sel.Count + " selected row(s)."
                    + (cab.OverallDiaMm <= 0 ? "  The overall Ø of this cable is empty in the catalog - type it in the rows, or fill it once in Edit catalog." : "");
                QueueWrite(sel, olds);
                return;
            }
            // An untouched row: no cable text, no diameters, no FROM and no TO.
            Func<CableTrayRow, bool> fresh = r => string.IsNullOrWhiteSpace(r.Desc) && r.Dia <= 0 && r.Earth <= 0
                                                && string.IsNullOrWhiteSpace(r.From) && string.IsNullOrWhiteSpace(r.To);
            var row = _grid.SelectedItem as CableTrayRow;
            // Only reached with nothing selected, so SelectedItem is null and the first empty row
            // is taken; a new row is added when none is left.
            if (row == null || !fresh(row)) row = _rows.FirstOrDefault(fresh);
            if (row == null) { row = new CableTrayRow(); _rows.Add(row); }
            ApplyCatalogCable(row, cab);
            _grid.ScrollIntoView(row); _grid.SelectedItem = row;
            Recalc();
            if (cab.OverallDiaMm <= 0) _lblNote.Text = "The overall Ø of this cable is empty in the catalog - type it in the row, or fill it once in Edit catalog.";
        }
        // a catalog cable into a row; the earth follows the EARTH CABLE choice ((Auto) / (None) / a 1-core cable)
        void ApplyCatalogCable(CableTrayRow row, CcCableDef c)
        {
            // Body text, overall diameter and the catalog's earth diameter come first; the EARTH
            // CABLE choice below may then change the earth.
            row.DescBody = c.Display;
            row.Dia = c.OverallDiaMm;
            row.Earth = c.EarthDiaMm;
            _earthBusy = true;
            try
            {
                // 0 = (Auto), 1 = (None), 2 and up = _earthPickList[idx - 2]. An empty combo gives
                // -1, which takes the (Auto) path.
                int idx = _cbEarthPick == null ? 0 : _cbEarthPick.SelectedIndex;
                // (None) clears earth name and diameter; the finally block still resets _earthBusy
                // on this early return.
                if (idx == 1) { row.EarthName = ""; row.Earth = 0; return; }
                // A chosen 1-core earth cable replaces the catalog earth diameter with that
                // cable's overall diameter and is merged into the cable text.
                if (idx >= 2 && idx - 2 < _earthPickList.Count)
                {
                    var ec = _earthPickList[idx - 2];
                    row.EarthName = ec.Display;
                    row.Earth = ec.OverallDiaMm;
                    MergeEarth(row);
                    return;
                }
                // (Auto): the earth name is derived from the catalog cable and merged; the earth
                // diameter stays the catalog's EarthDiaMm.
                row.EarthName = CableTrayPanelSuggest.EarthNameFor(c, c.Display);
                MergeEarth(row);
            }
            finally { _earthBusy = false; }
        }

        // typed FEEDER text -> the matching catalog cable (exact name first, else the longest name inside the text)
        void TryApplyCatalogByText(CableTrayRow row, string txt, string oldFull)
        {
            // Matches a typed FEEDER text to a catalog cable, applies it like the catalog list and
            // queues the model write with the row's full previous text as the old cable. Blank
            // text or no match leaves the row as typed, and any exception is ignored.
            try
            {
                if (row == null) return;
                string k = CableTrayPanelSuggest.NormName(txt);
                if (k.Length == 0) return;
                // An exact match on normalised names is tried first.
                CcCableDef hit = _catAll.FirstOrDefault(x => CableTrayPanelSuggest.NormName(x.Display) == k);
                // Otherwise the catalog cable with the longest normalised name found inside the
                // typed text wins; names of 3 characters or fewer are ignored, which keeps very
                // short names from matching almost any text. Example: if both a short and a longer
                // cable name are contained in the text, the longer one is applied.
                if (hit == null)
                {
                    // partial / stale text: take the catalog cable whose full name is inside the typed text (longest wins).
                    hit = _catAll.Where(x => { string d = CableTrayPanelSuggest.NormName(x.Display); return d.Length > 3 && k.Contains(d); })
                                 .OrderByDescending(x => CableTrayPanelSuggest.NormName(x.Display).Length).FirstOrDefault();
                }
                if (hit == null) return;
                ApplyCatalogCable(row, hit);
                Recalc();
                if (hit.OverallDiaMm <= 0 && _lblNote != null)
                    _lblNote.Text = "The overall Ø of this cable is empty in the catalog - type it in the row, or fill it once in Edit catalog.";
                // write the committed cable back to the model like the catalog list does (see ApplyListToSelected / QueueWrite)
                var rows = new List<CableTrayRow> { row };
                // Keyed by row, as QueueWrite expects; an unknown earlier text is sent as "".
                var olds = new Dictionary<CableTrayRow, string>();
                olds[row] = oldFull ?? "";
                QueueWrite(rows, olds);
            }
            catch { }
        }
        /// <summary>
        /// Queues model writes for changed rows when the write checkbox is ticked. Rows without a
        /// TO panel or with an empty cable text are skipped, and when no row is left nothing is
        /// queued and no run starts.
        /// </summary>
        void QueueWrite(List<CableTrayRow> rows, Dictionary<CableTrayRow, string> olds)
        {
            if (_cbWriteModel == null || _cbWriteModel.IsChecked != true) return;
            var w = new List<string[]>();
            foreach (var r in rows)
            {
                // The array order is From, To, new cable, old cable, as documented on CableWrites.
                if (string.IsNullOrWhiteSpace(r.To) || string.IsNullOrWhiteSpace(r.Desc)) continue;   // no TO panel / a clear is never written back
                string old; olds.TryGetValue(r, out old);
                w.Add(new[] { r.From ?? "", r.To ?? "", r.Desc ?? "", old ?? "" });
            }
            if (w.Count == 0) return;
            // Replaces any earlier queued writes rather than adding to them.
            CableWrites = w;
            WriteCables = true;
            Chosen = true;
            RaiseRun();   // polling script picks it up and writes the model
        }

        // a framed list with a search box: search any words (in any order) and choose/apply a cable
        Border BuildCableListCard()
        {
            // Search box of the CABLE LIST. Enter applies the selected cable, selecting the first
            // one when none is; Up and Down move the selection within the list. Handled is set so
            // the text box does not also act on these keys.
            _tbListSearch = MakeBox();
            _tbListSearch.ToolTip = "Type any words of the cable, in any order (e.g.  4x70 xlpe  or  swa 95). Enter = apply the selected cable (the first one if none) to the selected rows.";
            _tbListSearch.TextChanged += (s, e) => RefreshCableList();
            // The keys are ignored until the list exists.
            _tbListSearch.KeyDown += (s, e) =>
            {
                if (_gridList == null) return;
                if (e.Key == Key.Return)
                {
                    if (_gridList.SelectedItem == null && _gridList.Items.Count > 0) _gridList.SelectedIndex = 0;
                    ApplyListToSelected(); e.Handled = true;
                    return;
                }
                if (e.Key == Key.Down && _gridList.Items.Count > 0)
                {
                    // From no selection (index -1) the first Down selects index 0; at the last row
                    // Down stays there.
                    _gridList.SelectedIndex = Math.Min(_gridList.Items.Count - 1, _gridList.SelectedIndex + 1);
                    if (_gridList.SelectedItem != null) _gridList.ScrollIntoView(_gridList.SelectedItem);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Up && _gridList.Items.Count > 0)
                {
                    // Math.Max keeps Up at the first row; from no selection it also selects index
                    // 0.
                    _gridList.SelectedIndex = Math.Max(0, _gridList.SelectedIndex - 1);
                    if (_gridList.SelectedItem != null) _gridList.ScrollIntoView(_gridList.SelectedItem);
                    e.Handled = true;
                }
            };

            // Read-only, single selection and a fixed 260 px height, so the settings column keeps
            // its size whatever the list length.
            var list = new DataGrid();
            list.Height = 260; list.Margin = new Thickness(0, 0, 0, 8);
            list.Background = SpTheme.CARD; list.Foreground = Br(cText); list.BorderBrush = Br(cLine); list.BorderThickness = new Thickness(1);
            list.HorizontalGridLinesBrush = Br(cLine); list.VerticalGridLinesBrush = Br(cLine);
            list.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            list.SelectionMode = DataGridSelectionMode.Single;
            list.IsReadOnly = true;
            list.CanUserAddRows = false; list.CanUserDeleteRows = false; list.CanUserResizeRows = false;
            list.AutoGenerateColumns = false; list.HeadersVisibility = DataGridHeadersVisibility.Column;
            list.RowHeight = 26; list.ColumnHeaderHeight = 26; list.FontSize = 11;
            list.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            list.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            var lCellStyle = new Style(typeof(DataGridCell));
            lCellStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            lCellStyle.Setters.Add(new Setter(Control.ForegroundProperty, Br(cText)));
            lCellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            var lSelTrig = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            lSelTrig.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            lSelTrig.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            lCellStyle.Triggers.Add(lSelTrig);
            list.CellStyle = lCellStyle;
            var lRowStyle = new Style(typeof(DataGridRow));
            lRowStyle.Setters.Add(new Setter(Control.ForegroundProperty, Br(cText)));
            lRowStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            lRowStyle.Setters.Add(new Setter(Control.BackgroundProperty, Br(cPanel)));
            var lAltTrig = new Trigger { Property = ItemsControl.AlternationIndexProperty, Value = 1 };
            lAltTrig.Setters.Add(new Setter(Control.BackgroundProperty, Br(cAlt)));
            lRowStyle.Triggers.Add(lAltTrig);
            var lSelRowTrig = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            lSelRowTrig.Setters.Add(new Setter(Control.BackgroundProperty, Br(cSel)));
            lRowStyle.Triggers.Add(lSelRowTrig);
            list.RowStyle = lRowStyle;
            list.AlternationCount = 2;
            var lHeadStyle = new Style(typeof(DataGridColumnHeader));
            lHeadStyle.Setters.Add(new Setter(Control.BackgroundProperty, Br(Color.FromRgb(0x19,0x19,0x19))));
            lHeadStyle.Setters.Add(new Setter(Control.ForegroundProperty, cCap));
            lHeadStyle.Setters.Add(new Setter(Control.FontSizeProperty, 10.0));
            lHeadStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 3, 6, 3)));
            lHeadStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            lHeadStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Br(cLine)));
            lHeadStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
            list.ColumnHeaderStyle = lHeadStyle;
            Func<string, string, DataGridLength, double, DataGridTextColumn> lcol = (h, p, w, mw) =>
            {
                var c = new DataGridTextColumn { Header = h, IsReadOnly = true, Width = w, MinWidth = mw,
                    Binding = new System.Windows.Data.Binding(p) { Mode = System.Windows.Data.BindingMode.OneWay } };
                return c;
            };
            // Binds to Display, OverallDia and EarthDia of the catalog cable; only CABLE
            // stretches.
            list.Columns.Add(lcol("CABLE", "Display", new DataGridLength(1, DataGridLengthUnitType.Star), 150));
            list.Columns.Add(lcol("Ø", "OverallDia", new DataGridLength(42), 36));
            list.Columns.Add(lcol("E", "EarthDia", new DataGridLength(38), 32));
            // double-click a row = apply that cable to the selected row(s) of the CABLES grid
            list.MouseDoubleClick += (s, e) =>
            {
                // Double-click applies the cable only when the click lies inside a row; a header
                // or empty area gives no row container and does nothing.
                var src = e.OriginalSource as System.Windows.DependencyObject;
                if (src == null) return;
                var rowItem = ItemsControl.ContainerFromElement(list, src) as DataGridRow;
                if (rowItem != null) ApplyListToSelected();
            };
            _gridList = list;

            var apply = ActBtn("Apply to selected rows");
            apply.ToolTip = "Writes the chosen cable (FEEDER, Overall Ø, Earth Ø) in every row selected in the CABLES grid (Ctrl / Shift for several rows). Double-click a cable does the same.";
            apply.Click += (s, e) => ApplyListToSelected();

            _lblListCount = new TextBlock { Foreground = cCap, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0) };
            var applyRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            applyRow.Children.Add(apply); applyRow.Children.Add(_lblListCount);

            // Ticked by default, so list, catalog and typed FEEDER changes with a TO panel are
            // written back unless the user unticks it.
            _cbWriteModel = new CheckBox
            {
                Content = "Also write to the model (circuit cable + panel MAIN cable, SLD)",
                IsChecked = true, Foreground = SpTheme.TEXT, Margin = new Thickness(0, 0, 0, 8),
                ToolTip = "The changed cable is also written to the feeder circuit(s) of the TO panel and to the panel's MAIN cable parameter, so the Panel SLD and the Circuit Table show it. Rows without a TO panel are only changed here."
            };
            var body = new StackPanel();
            body.Children.Add(Fld("SEARCH", _tbListSearch, 0));
            body.Children.Add(list);
            body.Children.Add(applyRow);
            body.Children.Add(_cbWriteModel);
            var box = Card("CABLE LIST", body, new Thickness(0, 0, 0, 10));
            // Filled after _lblListCount exists so the count label is set on the first pass.
            RefreshCableList();
            return box;
        }

        // ---------- list filtering (called when typing) ----------
        void RefreshCableList()
        {
            // Keeps catalog cables whose upper-case name contains every typed word, in any order:
            // "xlpe 4x70" matches "4X70 XLPE". An empty search keeps every cable. The selected
            // cable stays selected if it is still in the list.
            try
            {
                if (_gridList == null) return;
                var keepItem = _gridList.SelectedItem as CcCableDef;
                string keepName = keepItem == null ? null : keepItem.Display;
                string q = _tbListSearch == null ? "" : _tbListSearch.Text ?? "";
                // Splits on spaces and tabs and drops empty parts, so extra spaces do not add
                // empty words that would match everything.
                string[] words = q.ToUpperInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var list = _catAll.Where(c =>
                {
                    string d = (c.Display ?? "").ToUpperInvariant();
                    foreach (var w in words) if (d.IndexOf(w, StringComparison.Ordinal) < 0) return false;
                    return true;
                }).ToList();
                _gridList.ItemsSource = list;
                // Restored by name because ItemsSource is a new list on each refresh.
                if (keepName != null)
                {
                    var nk = list.FirstOrDefault(c => c.Display == keepName);
                    if (nk != null) _gridList.SelectedItem = nk;   // keep the selected cable selected
                }
                if (_lblListCount != null) _lblListCount.Text = list.Count + " / " + _catAll.Count;
            }
            catch { }
        }
        // apply the chosen list cable to the SELECTED cable-list rows (Ctrl / Shift for several)
        void ApplyListToSelected()
        {
            // Writes the CABLE LIST's selected cable into the selected grid rows and queues the
            // model write. Unlike the catalog button it needs both a list cable and at least one
            // selected grid row, and gives a note when either is missing.
            CommitGrid();
            var cb = _gridList == null ? null : _gridList.SelectedItem as CcCableDef;
            if (cb == null) { _lblNote.Text = "Pick a cable in the CABLE LIST first."; return; }
            var rows = _grid.SelectedItems.Cast<CableTrayRow>().ToList();
            if (rows.Count == 0) { _lblNote.Text = "Select one or more rows in the CABLES grid first (Ctrl / Shift for several), then apply."; return; }
            var olds = new Dictionary<CableTrayRow, string>();
            foreach (var r in rows) { olds[r] = r.Desc ?? ""; ApplyCatalogCable(r, cb); }
            Recalc();
            _lblNote.Text = cb.Display + " written in " + rows.Count + " row(s)."
                + (cb.OverallDiaMm <= 0 ? "  The overall Ø of this cable is empty in the catalog - type it in the rows, or fill it once in Edit catalog." : "");
            QueueWrite(rows, olds);   // also write back to the model (feeder circuit cable + panel MAIN cable)
        }


        // ---------- fills the "Fed from" list with the distinct panels that have suggestions ----------
        void FillPanelSources()
        {
            // Fills FROM PANEL with the distinct source panels in case-insensitive order, with
            // "(All)" first; _pBusy keeps the change handler from filtering until the list is
            // complete, then the filter runs once.
            _pBusy = true;
            try
            {
                var panels = _sugg.Select(s => s.Src).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
                panels.Insert(0, "(All)");
                _cbSrc.ItemsSource = panels;
                _cbSrc.SelectedIndex = 0;
            }
            finally { _pBusy = false; }
            ApplyPanelFilter();
        }

        // suggestions shown after the "fed from" filter
        List<CtSuggestion> ShownSuggestions()
        {
            // "(All)" or no selection shows every suggestion; otherwise only those whose Src
            // equals the chosen panel, case-insensitively.
            string src = _cbSrc.SelectedItem as string;
            bool all = (src == null || src == "(All)");
            return _sugg.Where(s => all || string.Equals(s.Src, src, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        void ApplyPanelFilter()
        {
            var shown = ShownSuggestions();
            // The item source is cleared and set again, then the first panel is selected so + Add
            // panel works without another click.
            _cbPanel.ItemsSource = null; _cbPanel.ItemsSource = shown;
            if (shown.Count > 0) _cbPanel.SelectedIndex = 0;
            // Count text such as "3 / 17", or a note when the model gave no suggestions at all.
            _lblPanelCount.Text = (_sugg.Count == 0) ? "no panel fed from another panel was found" : (shown.Count + " / " + _sugg.Count);
        }

        // ---------- prefill / add model suggestions ----------
        static bool SameRow(CableTrayRow r, CtSuggestion s)
        {
            // A row matches a suggestion when FROM and TO equal it case-insensitively and the
            // cable text equals either the suggestion's text or that text merged with its earth
            // name. The texts are not trimmed here.
            if (string.Equals(r.From ?? "", s.From, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(r.To ?? "", s.To, StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(r.Desc ?? "", s.Desc, StringComparison.OrdinalIgnoreCase)) return true;
                return string.Equals(r.Desc ?? "", MergedDesc(s.Desc, s.EarthName), StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }
        bool AddSuggestion(CtSuggestion s, bool useSelectedRow)
        {
            // Fills a row from one suggestion; false means the same feed with the same cable is
            // already in the grid. useSelectedRow lets + Add panel fill a selected empty row; +
            // Add all uses the first empty row or a new one.
            if (_rows.Any(r => SameRow(r, s))) return false;       // same panel feed + same cable already in the grid
            Func<CableTrayRow, bool> fresh = r => string.IsNullOrWhiteSpace(r.Desc) && r.Dia <= 0 && r.Earth <= 0
                                                && string.IsNullOrWhiteSpace(r.From) && string.IsNullOrWhiteSpace(r.To);
            CableTrayRow row = null;
            if (useSelectedRow)
            {
                row = _grid.SelectedItem as CableTrayRow;
                // A selected row that already holds data is not overwritten; the first empty row
                // is used instead.
                if (row != null && !fresh(row)) row = null;   // only fill an empty row
            }
            if (row == null) row = _rows.FirstOrDefault(fresh);
            if (row == null) { row = new CableTrayRow(); _rows.Add(row); }
            // _fillBusy stops the From / To change handlers from starting AutoFillFromTo while
            // these two values are set.
            _fillBusy = true;
            try { row.From = s.From; row.To = s.To; }
            finally { _fillBusy = false; }
            // Desc is set before Earth, so any earth the Desc change handler derives is
            // overwritten by the Earth value and guarded earth name that follow.
            row.Desc = s.Desc; row.Dia = s.Dia; row.Earth = s.Earth;   // values from the suggestion, never from what was typed before
            _earthBusy = true;
            try { row.EarthName = s.EarthName ?? ""; }
            finally { _earthBusy = false; }
            // With an earth name but no earth diameter, the diameter is looked up in the earth
            // catalog, as in AutoFillFromTo; the overall diameter keeps the suggestion's value.
            if (row.Earth <= 0 && !string.IsNullOrEmpty(row.EarthName))
            {
                // catalog cable row: take its earth conductor diameter (overall stays the suggestion's)
                string ek = CableTrayPanelSuggest.NormName(row.EarthName);
                var ecat = CableTrayPanelSuggest.EarthCatalog(false).FirstOrDefault(c => CableTrayPanelSuggest.NormName(c.Display) == ek);
                if (ecat != null && ecat.OverallDiaMm > 0) row.Earth = ecat.OverallDiaMm;
            }
            // The merge runs under _earthBusy so the merged text is not read back as a typed
            // earth.
            _earthBusy = true;                                // same rule as the edit path: one merge decision
            try { MergeEarth(row); }                          // body + earth -> one desc
            finally { _earthBusy = false; }
            _grid.ScrollIntoView(row); _grid.SelectedItem = row;
            return true;
        }
        /// <summary>
        /// Adds the chosen PANEL to the grid and explains in the note why nothing was added or what
        /// is still missing. Each branch writes its note after Recalc, which clears the note line.
        /// </summary>
        void BtnAddPanel_Click(object sender, RoutedEventArgs e)
        {
            CommitGrid();
            var s = _cbPanel.SelectedItem as CtSuggestion;
            if (s == null)
            {
                Recalc();
                _lblNote.Text = _sugg.Count == 0
                    ? "No panel fed from another panel was found in the model (check Fed From / Supply From of the panels)."
                    : "Pick a panel from the list first.";
                return;
            }
            // true = a row was filled; false = the feed and cable are already in the grid.
            bool added = AddSuggestion(s, true);
            Recalc();
            if (!added) { _lblNote.Text = "This panel and cable are already in the grid."; return; }
            if (s.Desc.Length == 0) _lblNote.Text = "No feeder cable was found for " + s.Panel + " - type it in the row, or fill the Cable column of its feeder circuit in the Circuit Table.";
            else if (s.Dia <= 0) _lblNote.Text = "The overall Ø of this cable is empty in the catalog - type it in the row, or fill it once in Edit catalog.";
        }
        // add every panel of the current list (after the "From panel" filter) in one go
        void BtnAddAllPanels_Click(object sender, RoutedEventArgs e)
        {
            // Adds every panel shown after the FROM PANEL filter and reports the counts in one
            // note, for example "5 panel(s) added - 2 already in the grid."
            CommitGrid();
            var shown = ShownSuggestions();
            if (shown.Count == 0) { Recalc(); _lblNote.Text = "No panel to add."; return; }
            int added = 0, dup = 0, noFeed = 0, noDia = 0;
            foreach (var s in shown)
            {
                // Duplicates are counted and skipped; each added panel is also checked for a
                // missing cable text or a missing overall diameter.
                if (!AddSuggestion(s, false)) { dup++; continue; }
                added++;
                if (s.Desc.Length == 0) noFeed++; else if (s.Dia <= 0) noDia++;
            }
            Recalc();
            var parts = new List<string> { added + " panel(s) added" };
            if (dup > 0) parts.Add(dup + " already in the grid");
            if (noFeed > 0) parts.Add(noFeed + " with no feeder cable (type it)");
            if (noDia > 0) parts.Add(noDia + " with no overall Ø in the catalog (type it, or fill Edit catalog)");
            _lblNote.Text = string.Join(" - ", parts) + ".";
        }
        /// <summary>
        /// Opens the catalog editor as a modal dialog owned by this window; errors while opening
        /// are ignored.
        /// </summary>
        void BtnEditCatalog_Click(object sender, RoutedEventArgs e)
        {
            CommitGrid();
            try { new CableConduitCatalogWindow(CableConduitCatalogStore.Load()) { Owner = this }.ShowDialog(); }
            catch { }
            // Runs after the dialog closes, so the catalog lists show the edited catalog.
            FillCatalogCombo();   // re-read catalog after editing
        }

        /// <summary>
        /// Reads a non-negative number with either a comma or a point as decimal mark. Examples:
        /// "2,5" gives 2.5; "", "abc" and "-3" give the fallback; "1,234.5" becomes "1.234.5",
        /// fails and gives the fallback.
        /// </summary>
        static double ParseNum(string s, double fallback)
        {
            double v;
            var t = (s ?? "").Trim().Replace(',', '.');
            if (t.Length == 0) return fallback;
            return (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0) ? v : fallback;
        }

        // the toolbar style combo follows the QTY written on the selected rows: placeholder
        // when they disagree, the matching style when they all use the same one
        void SyncQtyStyleCombo()
        {
            // Sets the QTY style combo from the selected rows, or from every row when none is
            // selected. All rows with "//" select 1, all with "X" select 2, any other shared value
            // selects 3, and differing values select the placeholder 0. _zqBusy keeps the combo
            // handler from applying the style back to the rows.
            var cb = _cmbQtyStyle;
            if (cb == null || _grid == null) return;
            var rows = new List<CableTrayRow>();
            foreach (var o in _grid.SelectedItems) { var r = o as CableTrayRow; if (r != null) rows.Add(r); }
            if (rows.Count == 0) rows.AddRange(_rows);
            string common = null; bool mixed = false;
            foreach (var r in rows)
            {
                string st = r.StyleText;
                if (common == null) common = st;
                else if (common != st) { mixed = true; break; }
            }
            // Example: "//" and "//" give 1; "//" and "X" give 0.
            int want = (common == null || mixed) ? 0 : common == "//" ? 1 : common == "X" ? 2 : 3;
            if (cb.SelectedIndex == want) return;
            _zqBusy = true;
            try { cb.SelectedIndex = want; }
            finally { _zqBusy = false; }
        }
        void Recalc()
        {
            // Full refresh used by most handlers: RecalcCore, the QTY combo sync, then the warning
            // about rows without an overall diameter.
            if (!_ready) return;
            RecalcCore();
            SyncQtyStyleCombo();   // follow the rows' QTY style (//, X, NO.)
            // warn about rows without an overall diameter (they are ignored)
            int miss = _rows.Count(r => r.DiaMissing);
            if (miss > 0) _lblNote.Text = (_lblNote.Text.Length > 0 ? _lblNote.Text + "\n" : "")
                + miss + " row(s) have no overall Ø (yellow cell) - they are ignored.";
        }

        // the actual recalculation (kept separate from Recalc so the formation switch can force a refresh)
        void RecalcCore()
        {
            // Computes the result strip and _curWidth from the rows and settings. Each layer's
            // required width comes from CableTrayCalc.RequiredRows and the widest layer decides;
            // the standard width is picked from the STANDARD WIDTHS list and a typed TRAY WIDTH
            // replaces it.
            if (!_ready) return;

            double gapMm  = ParseNum(_tbGap.Text, 0);
            double sideMm = ParseNum(_tbSide.Text, 0);   // free space left beside the outer cables

            // Expand gives one entry per drawn cable, so the CABLES count and the sum of diameters
            // follow the drawn cables rather than the grid rows.
            var expanded = CableTrayCalc.Expand(_rows);       // one entry per drawn cable
            // group by the LAYER the user put each cable in
            var dias = expanded.Select(r => r.Dia).ToList();
            double totalSum = dias.Sum();
            double req = 0;
            // Cables of different layers are not added together: the required width is the largest
            // single-layer requirement.
            foreach (var lyr in expanded.GroupBy(r => r.Layer))   // the widest layer decides the required width
                req = Math.Max(req, CableTrayCalc.RequiredRows(lyr, gapMm, sideMm));

            // standard widths from the STANDARD WIDTHS box: the smallest one that is wide enough
            var widths = CableTrayCalc.ParseWidths(_tbWidths.Text);
            // The standard width chosen for req from the parsed width list.
            double calcW = CableTrayCalc.Standard(req, widths);
            // a tray width typed into the TRAY WIDTH box overrides the automatic one
            double forceW = _tbForce == null ? 0 : ParseNum(_tbForce.Text, 0);
            // A typed width replaces the standard one only when something needs space (req above
            // 0).
            if (forceW > 0 && req > 0) calcW = forceW;
            _curWidth = 0;
            _btnCreate.IsEnabled = false;
            _lblCount.Text = dias.Count.ToString();
            _lblSum.Text = Fmt(totalSum) + " mm"; _lblNote.Text = ""; _lblFill.Text = "-";
            _lblFill.Foreground = SpTheme.TEXT; _lblTray.Foreground = cAccTxt;
            // Nothing to draw: Create stays disabled and the required and tray values show "-".
            if (dias.Count == 0) { _lblReq.Text = "-"; _lblTray.Text = "-"; return; }
            _lblReq.Text = Fmt(req) + " mm";
            // No valid standard widths: the typed width, or else the exact requirement, is used
            // directly and Create is enabled.
            if (widths.Count == 0)
            {
                _curWidth = forceW > 0 ? forceW : req;   // no normal list: use the typed width or the required one
                _lblTray.Text = Fmt(_curWidth) + " mm"; _lblNote.Text = forceW > 0 ? "" : "No valid standard widths - the exact required width is shown."; _btnCreate.IsEnabled = true;
                return;
            }
            // Reached when no width was typed (or req is 0) and Standard gave no positive width:
            // the tray shows more than the last listed width, the fill shows more than 100 % and
            // Create stays disabled.
            if (calcW <= 0)
            {
                _lblTray.Text = "> " + Fmt(widths[widths.Count - 1]) + " mm - needs layer 2"; _lblTray.Foreground = SpTheme.YELLOW;
                _lblFill.Text = "> 100%"; _lblFill.Foreground = SpTheme.RED;
                _lblNote.Text = "The cables do not fit the widest standard tray in one layer - put some of them in layer 2 (Layer column), split them over two trays or add a wider size to the list.";
                return;
            }
            _curWidth = calcW;
            _btnCreate.IsEnabled = true;
            // Fill is required width over tray width: 420 mm needed in a 450 mm tray gives 93 %,
            // shown in yellow from 90 % up.
            double fill = (req / calcW) * 100.0;              // how full the drawn tray is (width)
            _lblFill.Text = Math.Round(fill).ToString(CultureInfo.InvariantCulture) + "%";
            if (fill >= 90) _lblFill.Foreground = SpTheme.YELLOW;
            // The small tolerance keeps an exactly full tray (100 %) from turning red through
            // rounding. Example: 420 mm needed with 400 typed gives 105 % in red.
            if (fill > 100.0 + 1e-9)                          // only possible with a tray width typed below the requirement
            {
                _lblFill.Foreground = SpTheme.RED;
                _lblNote.Text = "The typed width is smaller than the required width (" + Fmt(req) + " mm) - the cables do not fit in one layer.";
            }
            // The width is shown in centimetres with a fixed second figure of 10 cm: 450 mm gives
            // "CABLE TRAY WIDTH (45cmx10cm)", or LADDER when Cable Ladder is ticked.
            _lblTray.Text = "CABLE " + (_cbLadder != null && _cbLadder.IsChecked == true ? "LADDER" : "TRAY")
                + " WIDTH (" + Fmt(calcW / 10.0) + "cmx" + Fmt(10.0) + "cm)";
        }

        void LoadState()
        {
            // Preferences are loaded first so the formation combo and every field below show the
            // stored values. Setting the texts fires TextChanged, but Recalc returns until the
            // constructor sets _ready.
            CableTrayState.LoadPrefs();
            // the formation combo follows the remembered formation
            if (_cmbFormation != null) _cmbFormation.SelectedIndex = CableTrayCalc.IsTrefoil ? 0 : 1;   // 0=Trefoil,1=Flat
            _tbGap.Text = Fmt(CableTrayState.Gap);
            _tbSide.Text = Fmt(CableTrayState.Side);
            _tbWidths.Text = CableTrayState.Widths;
            _tbGapH.Text = Fmt(CableTrayState.GapH);
            _tbGapV.Text = Fmt(CableTrayState.GapV);
            _tbPerRow.Text = CableTrayState.PerRow.ToString(CultureInfo.InvariantCulture);
            _cbLadder.IsChecked = CableTrayState.Ladder;
            SetViewMode(CableTrayState.SeparateViews);
            // "yes" maps to index 1, "no" to 2 and anything else to 0 ("ask"), the same mapping
            // SaveState writes.
            _cbPlanLbl.SelectedIndex = CableTrayState.PlanLabels == "yes" ? 1 : (CableTrayState.PlanLabels == "no" ? 2 : 0);

            // Saved rows are added with their earth merged into the cable text; each Add is hooked
            // and numbered by Rows_CollectionChanged.
            foreach (var s in CableTrayState.Rows)
                _rows.Add(new CableTrayRow { Desc = MergedDesc(s.Desc, s.EarthName), Dia = s.Dia, From = s.From, To = s.To, Earth = s.Earth, Layer = s.Layer, EarthName = s.EarthName });
            // An empty list still gets one blank row to type in.
            if (_rows.Count == 0) _rows.Add(new CableTrayRow());

            // A stored forced width is applied once and reset, as in ReloadFromState.
            if (CableTrayState.ForceWidthMm > 0) { _tbForce.Text = Fmt(CableTrayState.ForceWidthMm); CableTrayState.ForceWidthMm = 0; }
        }

        void SaveState()
        {
            // Commits a pending edit, then copies every field into CableTrayState; invalid numbers
            // are stored as their fallback.
            CommitGrid();
            CableTrayState.Gap  = ParseNum(_tbGap.Text, 0);
            CableTrayState.Side = ParseNum(_tbSide.Text, 0);
            CableTrayState.Widths = _tbWidths.Text;
            // Empty or invalid section gaps fall back to 300 mm; Math.Max keeps them at 0 or more.
            CableTrayState.GapH = Math.Max(0, ParseNum(_tbGapH.Text, 300));
            CableTrayState.GapV = Math.Max(0, ParseNum(_tbGapV.Text, 300));
            // PER ROW is rounded to a whole number: "2.6" is stored as 3, empty as 0 (square
            // layout).
            CableTrayState.PerRow = Math.Max(0, (int)Math.Round(ParseNum(_tbPerRow.Text, 0)));
            CableTrayState.Ladder = _cbLadder.IsChecked == true;
            CableTrayState.SeparateViews = _sepViews;
            CableTrayState.PlanLabels = _cbPlanLbl == null ? "ask" : (_cbPlanLbl.SelectedIndex == 1 ? "yes" : (_cbPlanLbl.SelectedIndex == 2 ? "no" : "ask"));
            // LastWidthMm keeps the last computed width; when nothing is computed the previous
            // value stays.
            if (_curWidth > 0) CableTrayState.LastWidthMm = _curWidth;
            // The rows are copied into CableTrayState.Rows after SavePrefs has run, with Desc
            // holding the merged body + earth text.
            CableTrayState.SavePrefs();
            // the cable rows
            CableTrayState.Rows = _rows.Select(r => new CableTrayState.Saved
                { Desc = r.Desc, Dia = r.Dia, From = r.From, To = r.To, Earth = r.Earth, Layer = r.Layer, EarthName = r.EarthName }).ToList();
        }

        /// <summary>
        /// Toolbar QTY style combo: index 0 is the placeholder, then "//", "X" and "NO.".
        /// </summary>
        ComboBox _cmbQtyStyle;
        /// <summary>
        /// Set while SyncQtyStyleCombo changes the QTY combo, so its handler does not restyle the
        /// rows.
        /// </summary>
        bool _zqBusy;
        ComboBox _cmbFormation;

    }
}
