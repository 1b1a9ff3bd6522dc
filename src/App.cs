using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ImagingColor = System.Drawing.Color;
using ImagingPanel = System.Windows.Controls.Panel;
using Autodesk.Revit.UI.Events;
using AWC = ClosedXML.Excel.XLColor;
using PathCtrl = global::System.Windows.Shapes.Path;
using WpfSelectionMode = System.Windows.Controls.SelectionMode;

namespace DRABEBEX
{
    public class ConduitFilter : ISelectionFilter
    {
        /// <summary>
        /// Only conduit elements can be selected; references are never accepted.
        /// </summary>
        public bool AllowElement(Element elem) => elem is Autodesk.Revit.DB.Electrical.Conduit;
        public bool AllowReference(Reference r, XYZ pt) => false;
    }

    public class ConvertExecuteHandler : IExternalEventHandler
    {
        private readonly Document _doc;
        private readonly UIDocument _uiDoc;
        private ConvertDialogResult _pending;

        public ConvertExecuteHandler(Document doc, UIDocument uiDoc)
        { _doc = doc; _uiDoc = uiDoc; }

        public void SetPending(ConvertDialogResult result) { _pending = result; }

        /// <summary>
        /// Runs on the Revit API thread when the external event is raised; SetPending must have
        /// been called first or nothing happens.
        /// </summary>
        public void Execute(UIApplication app)
        {
            if (_pending == null) return;
            try   { ConvertToConduitCommand.RunConversion(_doc, _uiDoc, _pending); }
            catch (Exception ex) { DrabebexMsg.Task("DRABEBEX Convert Error", ex.Message + "\n\n" + ex.StackTrace); }
            finally { _pending = null; }
        }

        public string GetName() => "DRABEBEX Convert Execute";
    }

    public class DrabebexConnPickItem
    {
        public Autodesk.Revit.DB.Connector Conn;   // null = non-connector entry (surface midpoint)
        public XYZ Pt;
        public bool IsCond;
        public XYZ Dir;
        public string Label;
        public bool Busy;
        public string Text;
        public override string ToString() => Text;
    }

    // =========================================================================
    // DRABEBEX CONNECTOR PICKER — every connector on both elements,
    // position + axis shown; supports pick-in-view override.
    // Returns A/B as picked items.
    // =========================================================================
    public class DrabebexConnectorPickWindow : Window
    {
        private readonly UIDocument _uiDoc;
        private readonly ListBox _lbA, _lbB;
        private readonly List<DrabebexConnPickItem> _itemsA, _itemsB;
        private ListBox _pickLb;
        private List<DrabebexConnPickItem> _pickItems;
        private string _pickTag = "";
        public bool Confirmed { get; private set; }
        public DrabebexConnPickItem PickedA { get; private set; }
        public DrabebexConnPickItem PickedB { get; private set; }

        // set by the "pick" button; the view selection itself runs later
        // through RunPendingPick
        public bool PickRequested { get; private set; }

        public DrabebexConnectorPickWindow(UIDocument uiDoc,
            Autodesk.Revit.DB.Element elA, Autodesk.Revit.DB.Element elB)
        {
            _uiDoc = uiDoc;
            _itemsA = BuildItems(elA);
            _itemsB = BuildItems(elB);

            Title = "CHOOSE CONNECTOR POINTS";
            Width = 540;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = BG;
            Topmost = true;
            try
            {
                // Makes the Revit main window the owner so this dialog stays with it; any failure
                // is ignored and the window opens unowned.
                new System.Windows.Interop.WindowInteropHelper(this).Owner = uiDoc.Application.MainWindowHandle;
            }
            catch { }

            // Esc cancels and Enter accepts, the same as the Cancel and OK buttons.
            KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { Confirmed = false; Close(); }
                else if (e.Key == Key.Enter) Accept();
            };

            var root = new StackPanel();
            root.Children.Add(Util.DrabebexLogoBar(true));
            Content = root;

            _lbA = AddSection(root, "A", "START", Util.Rgb(255, 200, 0),
                Describe(elA), _itemsA);
            _lbB = AddSection(root, "B", "END", Util.Rgb(0, 190, 255),
                Describe(elB), _itemsB);

            var rowBtn = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 10, 8, 6) };
            var ok = new Button
            {
                Content = "✔ OK  (Enter)", Height = 36, Width = 200, FontSize = 13,
                FontWeight = FontWeights.Bold, Background = GREEN, Foreground = System.Windows.Media.Brushes.Black,
                Margin = new Thickness(0, 0, 8, 0), BorderThickness = new Thickness(0)
            };
            ok.Click += (s, e) => Accept();
            rowBtn.Children.Add(ok);
            var cancel = new Button
            {
                Content = "✕ Cancel", Height = 36, Width = 100, FontSize = 12,
                Background = SECT, Foreground = TXT, BorderThickness = new Thickness(0)
            };
            cancel.Click += (s, e) => { Confirmed = false; Close(); };
            rowBtn.Children.Add(cancel);
            root.Children.Add(rowBtn);

            root.Children.Add(new TextBlock
            {
                Text = "Pick a connector for each element from the list, or press \"Pick point in view\" and click near the one you want.\nAUTO = nearest open connector (default). Rows marked [no link] only place the conduit end there.",
                FontSize = 9, Foreground = DIM, Margin = new Thickness(10, 0, 10, 8),
                TextWrapping = TextWrapping.Wrap
            });
        }

        private ListBox AddSection(StackPanel root, string tag, string role,
            SolidColorBrush col, string desc, List<DrabebexConnPickItem> items)
        {
            var hd = new Border
            {
                Background = SECT, Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(8, 6, 10, 6),
                BorderBrush = col, BorderThickness = new Thickness(0, 0, 0, 2)
            };
            var hs = new StackPanel { Orientation = Orientation.Horizontal };
            var badge = new Border { Background = col, CornerRadius = new CornerRadius(4),
                Width = 34, Height = 34, Margin = new Thickness(0, 0, 10, 0) };
            badge.Child = new TextBlock
            {
                Text = tag, FontSize = 20, FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.Black, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            hs.Children.Add(badge);
            var hsp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            hsp.Children.Add(new TextBlock
            {
                Text = "ELEMENT " + tag + "  —  " + role, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = col
            });
            hsp.Children.Add(new TextBlock
            {
                Text = desc, FontSize = 10, Foreground = TXT, MaxWidth = 440,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            hs.Children.Add(hsp);
            hd.Child = hs;
            root.Children.Add(hd);

            var lb = new ListBox
            {
                Margin = new Thickness(10, 4, 10, 0), Height = 118, FontSize = 11,
                Background = SECT, Foreground = TXT, BorderBrush = col, BorderThickness = new Thickness(2, 0, 0, 0)
            };
            foreach (DrabebexConnPickItem it in items) lb.Items.Add(it);
            // Defaults to AUTO, which is always item 0.
            lb.SelectedIndex = 0;
            root.Children.Add(lb);

            var pb = new Button
            {
                Content = "◉  Pick point in view for " + tag + "  (nearest connector)", Height = 26,
                FontSize = 11, Background = SECT, Foreground = col,
                BorderThickness = new Thickness(0), Margin = new Thickness(10, 4, 10, 0)
            };
            // The tag is stored so the pick prompt names the element being picked.
            pb.Click += (s, e) => { _pickTag = tag; RequestPick(lb, items); };
            root.Children.Add(pb);
            return lb;
        }

        // Captures a view-pick request; the pick itself runs in RunPendingPick
        private void RequestPick(ListBox lb, List<DrabebexConnPickItem> items)
        {
            _pickLb = lb; _pickItems = items;
            PickRequested = true;
            Hide();
        }

        /// <summary>
        /// Clears the request flag before picking so a cancelled or failed pick does not leave it
        /// set.
        /// </summary>
        public void RunPendingPick()
        {
            PickRequested = false;
            if (_pickLb != null && _pickItems != null) PickInView(_pickLb, _pickItems);
        }

        private void Accept()
        {
            var a = _lbA.SelectedItem as DrabebexConnPickItem;
            var b = _lbB.SelectedItem as DrabebexConnPickItem;
            // A null result means "let the caller choose": AUTO rows and any row without a
            // position both map to null rather than to an item.
            PickedA = (a != null && a.Pt != null) ? a : null;
            PickedB = (b != null && b.Pt != null) ? b : null;
            Confirmed = true;
            Close();
        }

        /// <summary>
        /// Picks the item nearest to the clicked point. In plan views only X and Y count, since the
        /// picked point lies on the work plane and its Z need not match the connector's height.
        /// </summary>
        private void PickInView(ListBox lb, List<DrabebexConnPickItem> items)
        {
            XYZ p = null;
            try { p = _uiDoc.Selection.PickPoint("ELEMENT " + _pickTag + ": click near the connector you want  (Esc = cancel)"); }
            catch { p = null; }
            // Esc or any pick failure leaves the current selection unchanged.
            if (p == null) return;
            bool flat = _uiDoc.ActiveView is ViewPlan;
            DrabebexConnPickItem best = null; double bd = double.MaxValue;
            foreach (DrabebexConnPickItem it in items)
            {
                // Skips the AUTO row, which has no position.
                if (it.Pt == null) continue;
                double d = flat ? Util.Dist2D(it.Pt, p) : Util.Dist(it.Pt, p);
                // Strict less-than keeps the first of several equally near items.
                if (d < bd) { bd = d; best = it; }
            }
            if (best != null) { lb.SelectedItem = best; lb.ScrollIntoView(best); }
        }

        // ---- build the connector list for one element ----
        private static List<DrabebexConnPickItem> BuildItems(Autodesk.Revit.DB.Element el)
        {
            // The first row is always AUTO with no Conn and no Pt; Accept turns a null Pt into a
            // null pick, so AUTO reaches the caller as null.
            var list = new List<DrabebexConnPickItem> { new DrabebexConnPickItem { Text = "●  AUTO  (nearest open connector)" } };
            int n = 0;
            foreach (Autodesk.Revit.DB.Connector c in Util.GetConnectors(el))
            {
                bool skip = false;
                // Any API exception while classifying or reading a connector just leaves that
                // field at its default, so one bad connector never aborts the list.
                try { skip = Util.IsMainSurfaceConn(c); } catch { }
                if (skip) continue;
                Autodesk.Revit.DB.XYZ o = null;
                try { o = c.Origin; } catch { }
                // Connectors without an origin cannot be placed or picked, so they are dropped and
                // do not use up a number.
                if (o == null) continue;
                // Only listed connectors are counted, so #n numbers stay continuous.
                n++;
                bool isCond = false; string dom = ""; string sz = ""; string ax = ""; string con = ""; Autodesk.Revit.DB.XYZ cd = null;
                try { isCond = c.Domain == Autodesk.Revit.DB.Domain.DomainCableTrayConduit; } catch { }
                try { dom = isCond ? "Conduit" : c.Domain.ToString().Replace("Domain", ""); } catch { }
                try {
                    // 304.8 converts Revit internal feet to millimetres; e.g. radius 0.0656 ft
                    // gives a diameter of 0.1312 ft, shown as Ø40 mm.
                    if (c.Shape == Autodesk.Revit.DB.ConnectorProfileType.Round)
                        sz = "  Ø" + (c.Radius * 2.0 * 304.8).ToString("0") + " mm";
                } catch { }
                // The connector's outward axis is the Z axis of its coordinate system.
                try { cd = c.CoordinateSystem.BasisZ; ax = "  " + AxisText(cd); } catch { }
                try { con = c.IsConnected ? "   [connected]" : "   [free]"; } catch { }
                list.Add(new DrabebexConnPickItem
                {
                    Conn = c,
                    Pt = o,
                    IsCond = isCond,
                    Text = "#" + n + "  " + dom + sz + ax + "   " + XyzText(o) + con + (isCond ? "" : "   [no link]")
                });
            }
            int s = 0;
            foreach (Tuple<Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.XYZ> sm in Util.AllMainSurfacePts(el))
            {
                s++;
                list.Add(new DrabebexConnPickItem
                {
                    Conn = null,
                    Pt = sm.Item1,
                    IsCond = false,
                    Text = "S" + s + "  Surface  " + AxisText(sm.Item2) + "   " + XyzText(sm.Item1) + "   [link manually]"
                });
            }
            return list;
        }

        /// <summary>
        /// Shows internal feet as whole millimetres; e.g. X = 1.0 ft is shown as "X 305".
        /// </summary>
        private static string XyzText(Autodesk.Revit.DB.XYZ o)
        {
            return "X " + (o.X * 304.8).ToString("0") + "  Y " + (o.Y * 304.8).ToString("0") + "  Z " + (o.Z * 304.8).ToString("0");
        }

        /// <summary>
        /// Names the dominant axis of a direction. Ties go to X, then Y; e.g. (0.7, 0.7, 0) gives
        /// "dir +X".
        /// </summary>
        private static string AxisText(Autodesk.Revit.DB.XYZ v)
        {
            if (v == null) return "";
            double ax = Math.Abs(v.X), ay = Math.Abs(v.Y), az = Math.Abs(v.Z);
            if (ax >= ay && ax >= az) return v.X >= 0 ? "dir +X" : "dir -X";
            if (ay >= ax && ay >= az) return v.Y >= 0 ? "dir +Y" : "dir -Y";
            return v.Z >= 0 ? "dir +Z (up)" : "dir -Z (down)";
        }

        private static string Describe(Autodesk.Revit.DB.Element el)
        {
            string cat = ""; string nm = "";
            try { cat = el.Category?.Name ?? ""; } catch { }
            try { nm = el.Name ?? ""; } catch { }
            return cat + " : " + nm + "  [" + Util.EidVal(el.Id) + "]";
        }

        private static readonly SolidColorBrush BG = Util.Rgb(28, 28, 28);
        private static readonly SolidColorBrush SECT = Util.Rgb(48, 48, 48);
        private static readonly SolidColorBrush TXT = Util.Rgb(220, 220, 220);
        private static readonly SolidColorBrush GREEN = Util.Rgb(50, 200, 70);
        private static readonly SolidColorBrush ACCENT = Util.Rgb(255, 200, 0);
        private static readonly SolidColorBrush DIM = Util.Rgb(150, 150, 150);
    }

    public class AnyFilter : ISelectionFilter
    {
        /// <summary>
        /// Allows any non-null element; references such as faces and edges are never accepted.
        /// </summary>
        public bool AllowElement(Element elem) => elem != null;
        public bool AllowReference(Reference r, XYZ pt) => false;
    }

    public class LevelOrRefPlaneFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => elem is Level || elem is ReferencePlane;
        public bool AllowReference(Reference r, XYZ pt) => false;
    }

    public class ConnectExecuteHandler : IExternalEventHandler
    {
        private readonly Document _doc;
        private readonly UIDocument _uiDoc;
        private readonly List<ConnectToElementCommand.ConduitTypeProxy> _conduitTypes;
        private readonly Dictionary<string, string> _cfg;
        private readonly List<string> _wsNames;
        private readonly List<Autodesk.Revit.DB.WorksetId> _wsIds;
        private readonly string _cfgPath;
        private readonly double[] _diamsMm;

        private string _opMode; private string _routeMode;
        private int _ctIdx; private int _diamIdx; private Autodesk.Revit.DB.WorksetId _wsId;

        public ConnectToElementCommand.ConnectDialog Dialog { get; set; }

        public ConnectExecuteHandler(Document doc, UIDocument uiDoc,
            List<ConnectToElementCommand.ConduitTypeProxy> conduitTypes,
            Dictionary<string, string> cfg, List<string> wsNames,
            List<Autodesk.Revit.DB.WorksetId> wsIds, string cfgPath,
            double[] diamsMm)
        {
            _doc = doc; _uiDoc = uiDoc; _conduitTypes = conduitTypes;
            _cfg = cfg; _wsNames = wsNames; _wsIds = wsIds;
            _cfgPath = cfgPath; _diamsMm = diamsMm;
        }

        public void SetPending(string opMode, string routeMode,
            int ctIdx, int diamIdx,
            Autodesk.Revit.DB.WorksetId wsId)
        {
            _opMode = opMode; _routeMode = routeMode;
            _ctIdx = ctIdx; _diamIdx = diamIdx; _wsId = wsId;
        }

        /// <summary>
        /// Uses whatever SetPending last stored; the fields are not cleared, so raising again
        /// repeats the last request.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                ConnectToElementCommand.RunConnect(_doc, _uiDoc, _conduitTypes, _cfg,
                    _wsNames, _wsIds, _cfgPath, _diamsMm,
                    _opMode, _routeMode,
                    _ctIdx, _diamIdx, _wsId);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex)
            {
                try { DrabebexMsg.Task("DRABEBEX Connect Error", ex.Message + "\n\n" + ex.StackTrace); } catch { }
            }
            finally { try { Dialog?.Show(); } catch { } }
        }

        public string GetName() => "DRABEBEX Connect Execute";
    }
}
