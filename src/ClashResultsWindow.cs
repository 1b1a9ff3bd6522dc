using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Grid = System.Windows.Controls.Grid;

namespace DRABEBEX
{
    /// <summary>
    /// The clash list of a run: one row per clashing pair. Picking a row isolates that pair in the
    /// result view, Show All clears the isolation and selects every clashing element, and Re-run
    /// checks the same categories again and refreshes the list.
    /// </summary>
    public class ClashResultsWindow : Window
    {
        static readonly SolidColorBrush BG = Util.Rgb(28, 28, 28), PANEL = Util.Rgb(40, 40, 40), TEXT = Util.Rgb(220, 220, 220), SUB = Util.Rgb(140, 140, 140), ACCENT = Util.Rgb(0, 120, 215);

        public static ClashResultsWindow? ActiveWindow { get; private set; }

        private readonly Document _doc;
        private View _resultView;
        private bool _hasLinks;
        private readonly bool _wholeProject;
        private readonly View _view;
        private readonly List<ClashElementRef> _elemsA, _elemsB;
        private ClashTickEventHandler _tickHandler;
        private ExternalEvent _tickEvent;
        private List<ClashInfo> _infos;
        private readonly ClashIsolateHandler _isolate = new ClashIsolateHandler();
        private readonly ExternalEvent _isolateEvent;
        private readonly ListBox _list = new ListBox();
        private readonly TextBlock _status = new TextBlock();
        private CheckBox _context = new CheckBox();

        public ClashResultsWindow(List<ClashInfo> infos, Document doc, View resultView, bool hasLinks, UIApplication uiApp,
            List<ClashElementRef> elemsA, List<ClashElementRef> elemsB, bool wholeProject, View view,
            ClashTickEventHandler tickHandler, ExternalEvent extEvent)
        {
            _infos = infos; _doc = doc; _resultView = resultView; _hasLinks = hasLinks;
            _elemsA = elemsA; _elemsB = elemsB; _wholeProject = wholeProject; _view = view;
            _tickHandler = tickHandler; _tickEvent = extEvent;
            _isolateEvent = ExternalEvent.Create(_isolate);
            ActiveWindow = this;
            Closed += (s, e) => ActiveWindow = null;

            Title = "DRABEBEX – Clash Results";
            Width = 620; Height = 480; MinHeight = 280;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = BG;

            var root = new DockPanel { Margin = new Thickness(10) };
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(bar, Dock.Bottom);
            var showAll = Btn("Show All"); showAll.Click += (s, e) => Isolate(null);
            var rerun = Btn("Re-run"); rerun.Click += (s, e) => Rerun(uiApp);
            var close = Btn("Close"); close.Click += (s, e) => Close();
            _context = new CheckBox { Content = "With context", Foreground = TEXT, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            bar.Children.Add(_context); bar.Children.Add(showAll); bar.Children.Add(rerun); bar.Children.Add(close);
            root.Children.Add(bar);
            _status.Foreground = SUB; _status.Margin = new Thickness(0, 0, 0, 6);
            DockPanel.SetDock(_status, Dock.Top);
            root.Children.Add(_status);
            _list.Background = PANEL; _list.Foreground = TEXT; _list.BorderThickness = new Thickness(0);
            _list.SelectionChanged += (s, e) => { if (_list.SelectedItem is ListBoxItem it && it.Tag is ClashInfo ci) Isolate(ci); };
            root.Children.Add(_list);
            Content = Util.WrapWithLogo(root, true);
            Fill();
        }

        private Button Btn(string t) => new Button { Content = t, Width = 90, Height = 28, Margin = new Thickness(6, 0, 0, 0), Template = Util.MakeDarkButtonTemplate(ACCENT, Brushes.White, PANEL, SUB) };

        private void Fill()
        {
            _list.Items.Clear();
            int n = 0;
            foreach (var ci in _infos)
            {
                n++;
                string a = $"{ci.CategoryA} · {ci.FamilyA} · {ci.TypeA}" + (string.IsNullOrEmpty(ci.LinkA) ? "" : $" [{ci.LinkA}]");
                string b = $"{ci.CategoryB} · {ci.FamilyB} · {ci.TypeB}" + (string.IsNullOrEmpty(ci.LinkB) ? "" : $" [{ci.LinkB}]");
                _list.Items.Add(new ListBoxItem { Content = $"{n}.  {a}   ✕   {b}", Tag = ci, Foreground = TEXT });
            }
            _status.Text = $"Clash pairs: {_infos.Count}";
        }

        /// <summary>One pair, or every clashing element when ci is null, isolated in the result view.</summary>
        private void Isolate(ClashInfo? ci)
        {
            _isolate.Document = _doc;
            _isolate.TargetView = _resultView;
            _isolate.HasLinks = _hasLinks;
            _isolate.WithContext = _context.IsChecked == true;
            _isolate.ShowAll = ci == null;
            _isolate.PendingRefA = ci?.RefA;
            _isolate.PendingRefB = ci?.RefB;
            _isolate.PendingRefs = ci == null ? _infos.SelectMany(i => new[] { i.RefA, i.RefB }).Distinct().ToList() : new List<ClashElementRef> { ci.RefA, ci.RefB };
            _isolateEvent.Raise();
        }

        private static string Key(ClashElementRef r) => $"{(r.IsLink ? Util.EidVal(r.LinkInstance.Id) : 0L)}_{Util.EidVal(r.Elem.Category.Id)}";

        /// <summary>Checks the same categories again with a fresh collection; the list refreshes when the run ends.</summary>
        private void Rerun(UIApplication uiApp)
        {
            var keysA = new HashSet<string>(_elemsA.Select(Key)); var keysB = new HashSet<string>(_elemsB.Select(Key));
            if (!ClashDetectionCommand.CollectFreshLists(_doc, _view, _wholeProject, keysA, keysB, out var a, out var b))
            {
                _status.Text = "Nothing left to check in the chosen categories.";
                return;
            }
            _status.Text = "Re-running…";
            new ClashDetectionRunner(uiApp, _doc, _view, _wholeProject, a, b, (infos, view, links) =>
            {
                _infos = infos; _resultView = view; _hasLinks = links;
                Fill();
                Activate();
            }, _tickEvent, _tickHandler);
        }

        /// <summary>The ribbon was pressed while this window is open: re-run here instead of opening another.</summary>
        public void RerunFromRibbon(UIApplication uiApp, ClashTickEventHandler tickHandler, ExternalEvent tickEvent)
        {
            _tickHandler = tickHandler; _tickEvent = tickEvent;
            Activate();
            Rerun(uiApp);
        }
    }
}
