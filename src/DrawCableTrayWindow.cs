/*
 * Keeps the Draw Cable Tray settings and builds the WPF view that edits them only when it is shown
 * or cast to a Window. The constructor seeds the settings from CableTrayState; a run button copies
 * the size fields and, through its read action, its tab's fields into both this object and
 * CableTrayState, saves the preferences, sets Mode and raises RunRequested. SetStatus, SetPicking
 * and SetLayers pass their data on only while a view exists. Ui is reached only through
 * non-inlined helpers, and when the view closes _ui is cleared and Closed is raised.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DRABEBEX
{
    /// <summary>
    /// The Draw Cable Tray window: the settings the command reads (type, size, elevation, route,
    /// avoidance, options) and the operation to run in <see cref="Mode"/>. The settings live here
    /// and the WPF view (<see cref="Ui"/>) is built only when the window is shown, so a redraw
    /// that needs the settings alone (a run following its equipment, Auto - Connect) never opens
    /// one.
    /// </summary>
    public class DrawCableTrayWindow
    {
        /// <summary>Called when the operation in Mode has to run.</summary>
        public Action RunRequested;
        /// <summary>"draw" | "layers" | "pickdwg" | "connect" | "auto"</summary>
        public string Mode = "draw";
        /// <summary>
        /// Stays invalid when no tray types were passed in.
        /// </summary>
        public ElementId TypeId = ElementId.InvalidElementId;
        public string TypeLabel = "";
        public string LevelName;
        public double WidthMm, HeightMm, OffsetMm;
        // DWG layers: the import, the chosen graphics styles and each style's own width (mm)
        public long LayerDwg;
        public List<long> LayerSel = new List<long>();
        /// <summary>
        /// Only ticked layers with a width above 0 get an entry, so its keys are a subset of
        /// LayerSel's.
        /// </summary>
        public Dictionary<long, double> LayerWidth = new Dictionary<long, double>();
        // Connect
        public string ConnectOp, ConnectRoute, ConnectChain, ConnectAvoid;
        public double ConnectElevMm;
        public bool ConnectTrayElev, ConnectPreview, ConnectReal, ConnectPickPt;
        // avoidance and the automatic height
        public string EquipAvoid, CrossMode;
        public double AutoClearMm, AutoSlopeDeg, AutoElMm, ArcDeg, JoinMm;
        public bool AutoCut, AutoEl, DrawPreview, ReplaceOld, DrawReal;
        /// <summary>Set by the Finish button while lines are being picked.</summary>
        public bool FinishRequested;
        /// <summary>
        /// The Finish button posts its Esc to this handle.
        /// </summary>
        public IntPtr MainWindowHandle;
        /// <summary>
        /// Raised when the view closes, or by Close directly when there is no view.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Never null after construction; an empty list if null was passed.
        /// </summary>
        internal readonly List<CableTrayType> Types;
        internal string Status = "";
        /// <summary>
        /// Typed as object so this class's fields name no WPF type; NewUi sets it and the view's
        /// Closed handler resets it to null.
        /// </summary>
        private object _ui;   // the WPF view, once shown

        public DrawCableTrayWindow(List<CableTrayType> types, string level, double widthMm)
        {
            Types = types ?? new List<CableTrayType>();
            LevelName = level;
            // Picks the type whose label equals the remembered DrawTypeName, else the first type.
            CableTrayType t = Types.FirstOrDefault(x => LabelOf(x) == CableTrayState.DrawTypeName) ?? Types.FirstOrDefault();
            if (t != null) { TypeId = t.Id; TypeLabel = LabelOf(t); }
            // Width falls back from the passed value to the remembered one to 300 mm; e.g. widthMm
            // 0 with nothing remembered gives 300. Height falls back to 100 mm; the offset is
            // taken as remembered, 0 or negative included.
            WidthMm = widthMm > 0 ? widthMm : CableTrayState.DrawWidthMm > 0 ? CableTrayState.DrawWidthMm : 300;
            HeightMm = CableTrayState.DrawHeightMm > 0 ? CableTrayState.DrawHeightMm : 100;
            OffsetMm = CableTrayState.DrawOffsetMm;
            ConnectOp = CableTrayState.ConnectOp; ConnectRoute = CableTrayState.ConnectRoute; ConnectChain = CableTrayState.ConnectChain;
            ConnectElevMm = CableTrayState.ConnectElevMm; ConnectTrayElev = CableTrayState.ConnectTrayElev;
            ConnectPreview = CableTrayState.ConnectPreview; ConnectReal = CableTrayState.ConnectReal; ConnectPickPt = CableTrayState.ConnectPickPt;
            // ConnectAvoid starts from the Draw tab's remembered tray avoidance, not from
            // CableTrayState.ConnectAvoid.
            ConnectAvoid = CableTrayState.DrawAvoidTray; EquipAvoid = CableTrayState.DrawAvoidEquip;
            AutoClearMm = CableTrayState.DrawClearMm; AutoSlopeDeg = CableTrayState.DrawSlopeDeg;
            CrossMode = CableTrayState.DrawCross; ArcDeg = CableTrayState.DrawArcDeg; JoinMm = CableTrayState.DrawJoinMm;
            AutoEl = CableTrayState.DrawAutoEl; AutoElMm = CableTrayState.DrawAutoElMm; AutoCut = CableTrayState.DrawAutoCut;
            DrawPreview = CableTrayState.DrawPreview; ReplaceOld = CableTrayState.DrawReplace; DrawReal = CableTrayState.DrawReal;
        }

        /// <summary>The name a tray type is listed and remembered by.</summary>
        public static string LabelOf(CableTrayType t)
        {
            if (t == null) return "";
            // Listed as "family : type" unless the family name is empty or equal to the type name;
            // FamilyName can throw, which is treated as no family. Example: family "Ladder" and
            // type "300 mm" give "Ladder : 300 mm".
            string fam = "";
            try { fam = t.FamilyName ?? ""; } catch { }
            return fam.Length > 0 && fam != t.Name ? fam + " : " + t.Name : t.Name;
        }

        /// <summary>
        /// Status is stored whether or not a view exists; the view's text changes only while it is
        /// open.
        /// </summary>
        public void SetStatus(string text) { Status = text ?? ""; if (_ui != null) UiStatus(); }
        public void SetPicking(bool on) { if (_ui != null) UiPicking(on); }
        public void SetLayers(long dwgId, string dwgName, List<Tuple<long, string, int>> layers)
        {
            // LayerDwg is remembered even without a view, but the rows are built only in an open
            // view.
            LayerDwg = dwgId;
            if (_ui != null) UiLayers(dwgName, layers);
        }

        /// <summary>
        /// Show builds a view on the first call and after each close, otherwise reusing the open
        /// one. Activate throws when no view is open, and Close with no view still raises Closed so
        /// listeners hear of it.
        /// </summary>
        public void Show() { if (_ui == null) _ui = NewUi(); UiShow(); }
        public void Activate() { if (_ui == null) throw new InvalidOperationException("The window is not open."); UiActivate(); }
        public void Close() { if (_ui != null) UiClose(); else Closed?.Invoke(this, EventArgs.Empty); }

        /// <summary>For WindowInteropHelper and Owner: the WPF window of this view.</summary>
        public static implicit operator System.Windows.Window(DrawCableTrayWindow w) { if (w._ui == null) w._ui = w.NewUi(); return (System.Windows.Window)w._ui; }

        // The view's members are reached only through these, so the settings above never load WPF.
        [MethodImpl(MethodImplOptions.NoInlining)] private object NewUi() { var u = new Ui(this); u.Closed += (s, e) => { _ui = null; Closed?.Invoke(this, e); }; return u; }
        /// <summary>
        /// Each helper casts _ui and assumes it is set; the public callers above check for null
        /// first, except Activate, which throws instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private void UiShow() => ((Ui)_ui).Show();
        [MethodImpl(MethodImplOptions.NoInlining)] private void UiActivate() => ((Ui)_ui).Activate();
        [MethodImpl(MethodImplOptions.NoInlining)] private void UiClose() => ((Ui)_ui).Close();
        [MethodImpl(MethodImplOptions.NoInlining)] private void UiStatus() => ((Ui)_ui).ShowStatus(Status);
        [MethodImpl(MethodImplOptions.NoInlining)] private void UiPicking(bool on) => ((Ui)_ui).ShowPicking(on);
        [MethodImpl(MethodImplOptions.NoInlining)] private void UiLayers(string name, List<Tuple<long, string, int>> layers) => ((Ui)_ui).ShowLayers(name, layers);

        /// <summary>
        /// PostMessage queues the message and returns at once, so the Finish click does not wait
        /// for Revit to handle the key.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>The WPF view: three tabs (Draw, Connect, Auto) over the settings.</summary>
        private sealed class Ui : System.Windows.Window
        {
            /// <summary>
            /// The settings object that every read action writes into.
            /// </summary>
            private readonly DrawCableTrayWindow _m;
            private readonly System.Windows.Controls.TextBlock _status = CtUi.Hint("");
            private readonly System.Windows.Controls.StackPanel _layers = new System.Windows.Controls.StackPanel();
            private readonly System.Windows.Controls.TextBlock _dwg = CtUi.Hint("No DWG picked.");
            /// <summary>
            /// Layer id to its tick box and width box; rebuilt by ShowLayers and read by the layer
            /// button's action.
            /// </summary>
            private readonly Dictionary<long, Tuple<System.Windows.Controls.CheckBox, System.Windows.Controls.TextBox>> _layerRows = new Dictionary<long, Tuple<System.Windows.Controls.CheckBox, System.Windows.Controls.TextBox>>();
            /// <summary>
            /// Set through DrawTab's out parameter, since a readonly field can be assigned only in
            /// the constructor; hidden until ShowPicking(true).
            /// </summary>
            private readonly System.Windows.Controls.Button _finish;
            private readonly System.Windows.Controls.ComboBox _type;
            private readonly System.Windows.Controls.TextBox _w, _h, _off;

            internal Ui(DrawCableTrayWindow m)
            {
                _m = m;
                Title = "DRABEBEX — Draw Cable Tray";
                Width = 380; SizeToContent = System.Windows.SizeToContent.Height; ResizeMode = System.Windows.ResizeMode.NoResize;
                CtUi.CenterOnScreen(this);
                Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
                Background = SpTheme.BG; Foreground = SpTheme.TEXT; FontSize = 12;
                Topmost = true;

                var root = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(12, 8, 12, 12) };
                root.Children.Add(CtUi.Header("Draw cable tray", "Level " + (m.LevelName ?? "")));
                _type = SpTheme.MakeCombo(m.Types.Select(LabelOf));
                // A label not among the items leaves nothing selected; Run then finds no type and
                // keeps the window's TypeId.
                _type.SelectedItem = m.TypeLabel;
                _w = CtUi.Input(Num(m.WidthMm)); _h = CtUi.Input(Num(m.HeightMm)); _off = CtUi.Input(Num(m.OffsetMm));
                var size = new System.Windows.Controls.StackPanel();
                size.Children.Add(CtUi.Row("Type", _type));
                size.Children.Add(CtUi.Row("Width (mm)", _w));
                size.Children.Add(CtUi.Row("Height (mm)", _h));
                size.Children.Add(CtUi.Row("Bottom (mm)", _off));
                root.Children.Add(CtUi.Card(size));

                var tabs = new System.Windows.Controls.TabControl { Background = SpTheme.PANEL };
                // Each tab builds its controls once, here; its button's action reads them only
                // when pressed.
                tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "Draw", Content = DrawTab(out _finish) });
                tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "Connect", Content = ConnectTab() });
                tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "Auto", Content = AutoTab() });
                root.Children.Add(tabs);
                root.Children.Add(_status);
                Content = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = root };
            }

            /// <summary>
            /// At most one decimal in the invariant culture: 12.345 shows as 12.3 and 300 as 300.
            /// </summary>
            private static string Num(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
            /// <summary>
            /// A comma is read as the decimal mark and blank or unparsable text gives fallback;
            /// "1,5" reads as 1.5, and "1,000" as 1.
            /// </summary>
            private static double Read(System.Windows.Controls.TextBox t, double fallback)
                => double.TryParse((t.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;
            /// <summary>
            /// A current value missing from items leaves the combo unselected, so its read action
            /// stores null.
            /// </summary>
            private static System.Windows.Controls.ComboBox Pick(string current, params string[] items)
            {
                var c = SpTheme.MakeCombo(items);
                if (items.Contains(current)) c.SelectedItem = current;
                return c;
            }
            private static System.Windows.Controls.CheckBox Chk(string text, bool on)
                => new System.Windows.Controls.CheckBox { Content = text, IsChecked = on, Foreground = SpTheme.TEXT, Margin = new System.Windows.Thickness(0, 2, 0, 4), FontSize = 11 };

            // Takes the shared size fields, remembers them and runs the operation.
            private void Run(string mode, Action read)
            {
                // The typed size is written to the window before the check, so a width or height
                // at or below 0 stays in m, but nothing is remembered, saved or run.
                var m = _m;
                string label = _type.SelectedItem as string ?? "";
                CableTrayType t = m.Types.FirstOrDefault(x => LabelOf(x) == label);
                // An unmatched label leaves TypeId, TypeLabel and the remembered DrawTypeName as
                // they were.
                if (t != null) { m.TypeId = t.Id; m.TypeLabel = label; CableTrayState.DrawTypeName = label; }
                m.WidthMm = Read(_w, m.WidthMm); m.HeightMm = Read(_h, m.HeightMm); m.OffsetMm = Read(_off, m.OffsetMm);
                if (m.WidthMm <= 0 || m.HeightMm <= 0) { ShowStatus("Width and height must be greater than 0."); return; }
                // The width is remembered under both LastWidthMm and DrawWidthMm.
                CableTrayState.LastWidthMm = CableTrayState.DrawWidthMm = m.WidthMm;
                CableTrayState.DrawHeightMm = m.HeightMm; CableTrayState.DrawOffsetMm = m.OffsetMm;
                // The tab's read runs after the size is stored and before SavePrefs, so its values
                // are saved with it; Mode is set last, just before RunRequested.
                read?.Invoke();
                CableTrayState.SavePrefs();
                m.Mode = mode;
                m.RunRequested?.Invoke();
            }

            private System.Windows.Controls.StackPanel DrawTab(out System.Windows.Controls.Button finish)
            {
                var m = _m;
                var p = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(6) };
                var avoidT = Pick(CableTrayState.DrawAvoidTray, "off", "over", "under");
                var avoidE = Pick(CableTrayState.DrawAvoidEquip, "off", "over", "under", "skip");
                var cross = Pick(CableTrayState.DrawCross, "cross", "over", "under");
                var clear = CtUi.Input(Num(CableTrayState.DrawClearMm)); var slope = CtUi.Input(Num(CableTrayState.DrawSlopeDeg));
                var arc = CtUi.Input(Num(CableTrayState.DrawArcDeg)); var join = CtUi.Input(Num(CableTrayState.DrawJoinMm));
                var autoElMm = CtUi.Input(Num(CableTrayState.DrawAutoElMm));
                var preview = Chk("Preview before drawing", CableTrayState.DrawPreview);
                var replace = Chk("Replace the trays already on these lines", CableTrayState.DrawReplace);
                var autoEl = Chk("Join free ends to electrical equipment", CableTrayState.DrawAutoEl);
                var cut = Chk("Cut where a tray crosses a floor", CableTrayState.DrawAutoCut);
                var real = Chk("Connect to the equipment for real", CableTrayState.DrawReal);
                Action read = () =>
                {
                    // The Draw tab's tray choice goes to m.ConnectAvoid, the field the Connect and
                    // Auto tabs also write, so the tab pressed last decides it.
                    m.ConnectAvoid = CableTrayState.DrawAvoidTray = (string)avoidT.SelectedItem;
                    m.EquipAvoid = CableTrayState.DrawAvoidEquip = (string)avoidE.SelectedItem;
                    m.CrossMode = CableTrayState.DrawCross = (string)cross.SelectedItem;
                    // Unreadable fields fall back to clearance 50 mm, slope 30°, arc step 15°,
                    // join 15 mm and extra height 0.
                    m.AutoClearMm = CableTrayState.DrawClearMm = Read(clear, 50); m.AutoSlopeDeg = CableTrayState.DrawSlopeDeg = Read(slope, 30);
                    m.ArcDeg = CableTrayState.DrawArcDeg = Read(arc, 15); m.JoinMm = CableTrayState.DrawJoinMm = Read(join, 15);
                    m.AutoElMm = CableTrayState.DrawAutoElMm = Read(autoElMm, 0);
                    m.DrawPreview = CableTrayState.DrawPreview = preview.IsChecked == true;
                    m.ReplaceOld = CableTrayState.DrawReplace = replace.IsChecked == true;
                    m.AutoEl = CableTrayState.DrawAutoEl = autoEl.IsChecked == true;
                    m.AutoCut = CableTrayState.DrawAutoCut = cut.IsChecked == true;
                    m.DrawReal = CableTrayState.DrawReal = real.IsChecked == true;
                };
                var bDraw = SpTheme.MakeButton("Draw on lines", SpTheme.ACCENT);
                bDraw.ToolTip = "Click CAD lines / detail lines in the plan, then press Finish.";
                bDraw.Click += (s, e) => Run("draw", read);
                finish = SpTheme.MakeButton("Finish select and draw", SpTheme.GREEN);
                finish.Visibility = System.Windows.Visibility.Collapsed;
                finish.Click += (s, e) =>
                {
                    // The flag is set before the key is posted, and a failed post is ignored,
                    // leaving the flag set.
                    m.FinishRequested = true;
                    // Esc ends the pick in Revit; the draw goes on with the lines picked so far.
                    try { PostMessage(m.MainWindowHandle, 0x0100, (IntPtr)0x1B, IntPtr.Zero); } catch { }
                };
                var bDwg = SpTheme.MakeButton("Pick DWG", SpTheme.CARD);
                // Pick DWG reads no tab options but still stores and saves the type and size.
                bDwg.Click += (s, e) => Run("pickdwg", null);
                var bLayers = SpTheme.MakeButton("Draw ticked layers", SpTheme.ACCENT);
                bLayers.Click += (s, e) => Run("layers", () =>
                {
                    // The layer run also takes every Draw option before the ticked layers.
                    read();
                    m.LayerSel = _layerRows.Where(kv => kv.Value.Item1.IsChecked == true).Select(kv => kv.Key).ToList();
                    // Example: layer 7 ticked with "150" and layer 9 ticked with a blank box give
                    // LayerSel 7 and 9 and LayerWidth {7: 150}; unticked rows are in neither.
                    m.LayerWidth = _layerRows.Where(kv => kv.Value.Item1.IsChecked == true && Read(kv.Value.Item2, 0) > 0)
                        .ToDictionary(kv => kv.Key, kv => Read(kv.Value.Item2, 0));
                });
                p.Children.Add(bDraw); p.Children.Add(finish);
                p.Children.Add(CtUi.Step("", "DWG layers")); p.Children.Add(bDwg); p.Children.Add(_dwg); p.Children.Add(_layers); p.Children.Add(bLayers);
                var opt = new System.Windows.Controls.StackPanel();
                opt.Children.Add(CtUi.Row("Other trays", avoidT)); opt.Children.Add(CtUi.Row("Equipment", avoidE)); opt.Children.Add(CtUi.Row("Crossings", cross));
                opt.Children.Add(CtUi.Row("Clearance (mm)", clear)); opt.Children.Add(CtUi.Row("Slope (°)", slope));
                opt.Children.Add(CtUi.Row("Arc step (°)", arc)); opt.Children.Add(CtUi.Row("Join over (mm)", join)); opt.Children.Add(CtUi.Row("Extra height (mm)", autoElMm));
                foreach (var c in new[] { preview, replace, autoEl, cut, real }) opt.Children.Add(c);
                p.Children.Add(CtUi.Fold("Options", opt));
                return p;
            }

            private System.Windows.Controls.StackPanel ConnectTab()
            {
                var m = _m;
                var p = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(6) };
                // These start from the window's fields, which the constructor copied from
                // CableTrayState; the avoid combo instead reads CableTrayState.ConnectAvoid.
                var op = Pick(m.ConnectOp, "tray", "el");
                var route = Pick(m.ConnectRoute, "hv", "vh");
                var chain = Pick(m.ConnectChain, "off", "first", "prev");
                var avoid = Pick(CableTrayState.ConnectAvoid, "off", "over", "under");
                var elev = CtUi.Input(Num(m.ConnectElevMm));
                var trayElev = Chk("At the tray's own elevation", m.ConnectTrayElev);
                var preview = Chk("Preview before drawing", m.ConnectPreview);
                var real = Chk("Connect to the equipment for real", m.ConnectReal);
                var pickPt = Chk("Pick the point on the element", m.ConnectPickPt);
                p.Children.Add(CtUi.Row("From", op)); p.Children.Add(CtUi.Row("Route", route)); p.Children.Add(CtUi.Row("Chain", chain));
                p.Children.Add(CtUi.Row("Stay over/under", avoid)); p.Children.Add(CtUi.Row("Elevation (mm)", elev));
                foreach (var c in new[] { trayElev, preview, real, pickPt }) p.Children.Add(c);
                var b = SpTheme.MakeButton("Connect", SpTheme.ACCENT);
                b.Click += (s, e) => Run("connect", () =>
                {
                    m.ConnectOp = CableTrayState.ConnectOp = (string)op.SelectedItem;
                    m.ConnectRoute = CableTrayState.ConnectRoute = (string)route.SelectedItem;
                    m.ConnectChain = CableTrayState.ConnectChain = (string)chain.SelectedItem;
                    m.ConnectAvoid = CableTrayState.ConnectAvoid = (string)avoid.SelectedItem;
                    // One over/under choice covers trays and equipment alike here; "skip" is not
                    // offered.
                    m.EquipAvoid = m.ConnectAvoid;
                    // An unreadable elevation falls back to 3000 mm.
                    m.ConnectElevMm = CableTrayState.ConnectElevMm = Read(elev, 3000);
                    m.ConnectTrayElev = CableTrayState.ConnectTrayElev = trayElev.IsChecked == true;
                    m.ConnectPreview = CableTrayState.ConnectPreview = preview.IsChecked == true;
                    m.ConnectReal = CableTrayState.ConnectReal = real.IsChecked == true;
                    m.ConnectPickPt = CableTrayState.ConnectPickPt = pickPt.IsChecked == true;
                });
                p.Children.Add(b);
                return p;
            }

            private System.Windows.Controls.StackPanel AutoTab()
            {
                var m = _m;
                var p = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(6) };
                p.Children.Add(CtUi.Hint("Draws the trays of the cable tray sections' routes, joined to their panels."));
                var avoidT = Pick(CableTrayState.AutoAvoidTray, "off", "over", "under");
                var avoidE = Pick(CableTrayState.AutoAvoidEquip, "off", "over", "under", "skip");
                var clear = CtUi.Input(Num(CableTrayState.AutoClearMm)); var slope = CtUi.Input(Num(CableTrayState.AutoSlopeDeg));
                p.Children.Add(CtUi.Row("Other trays", avoidT)); p.Children.Add(CtUi.Row("Equipment", avoidE));
                p.Children.Add(CtUi.Row("Clearance (mm)", clear)); p.Children.Add(CtUi.Row("Slope (°)", slope));
                var b = SpTheme.MakeButton("Auto from sections", SpTheme.ACCENT);
                b.Click += (s, e) => Run("auto", () =>
                {
                    // Auto remembers its avoidance, clearance and slope under its own
                    // CableTrayState keys but fills the same window fields as the Draw tab.
                    m.ConnectAvoid = CableTrayState.AutoAvoidTray = (string)avoidT.SelectedItem;
                    m.EquipAvoid = CableTrayState.AutoAvoidEquip = (string)avoidE.SelectedItem;
                    m.AutoClearMm = CableTrayState.AutoClearMm = Read(clear, 50);
                    m.AutoSlopeDeg = CableTrayState.AutoSlopeDeg = Read(slope, 30);
                    // Forces element start, no chain and no preview on the window only;
                    // CableTrayState keeps the Connect tab's choices.
                    m.ConnectPreview = false; m.ConnectChain = "off"; m.ConnectOp = "el";
                });
                p.Children.Add(b);
                return p;
            }

            internal void ShowStatus(string t) { _status.Text = t ?? ""; }
            /// <summary>
            /// Shows Finish only while picking is on.
            /// </summary>
            internal void ShowPicking(bool on) { _finish.Visibility = on ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
            internal void ShowLayers(string name, List<Tuple<long, string, int>> layers)
            {
                // Replaces every row, so ticks and widths start empty on each call; each tuple
                // gives the layer's id, its name and a number shown in brackets.
                _dwg.Text = name + ": " + layers.Count + " layer(s)";
                _layers.Children.Clear(); _layerRows.Clear();
                foreach (var l in layers)
                {
                    var cb = Chk(l.Item2 + "  (" + l.Item3 + ")", false);
                    var w = CtUi.Input(""); w.Width = 60; w.ToolTip = "Width of this layer's trays (mm); empty = the width above";
                    var row = new System.Windows.Controls.DockPanel();
                    // Docked right and added first, the width box leaves the rest of the row to
                    // the tick box, which as last child fills it.
                    System.Windows.Controls.DockPanel.SetDock(w, System.Windows.Controls.Dock.Right);
                    row.Children.Add(w); row.Children.Add(cb);
                    _layers.Children.Add(row);
                    // A repeated id keeps only its last row in the map, though every row is shown.
                    _layerRows[l.Item1] = Tuple.Create(cb, w);
                }
            }
        }
    }
}
