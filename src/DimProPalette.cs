using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>
    /// The Dim Pro palette: the dimensionable categories of the active view, the dimension style
    /// (linear or aligned), and the actions — center-to-center, dimension between, and the scan
    /// for elements with no dimension. Every action is handed to its ExternalEvent.
    /// </summary>
    public class DimProPalette : Window
    {
        static readonly SolidColorBrush BG     = Util.Rgb(28, 28, 28);
        static readonly SolidColorBrush PANEL  = Util.Rgb(40, 40, 40);
        static readonly SolidColorBrush TEXT   = Util.Rgb(220, 220, 220);
        static readonly SolidColorBrush SUB    = Util.Rgb(140, 140, 140);
        static readonly SolidColorBrush ACCENT = Util.Rgb(0, 120, 215);

        public static DimProPalette? ActiveWindow { get; private set; }

        private readonly ExternalEvent _automEvt, _betweenEvt, _refreshEvt, _noDimEvt;
        private readonly DimProHandler _automHandler;
        private readonly DimBetweenHandler _betweenHandler;
        private readonly NoDimScanHandler _noDimHandler;
        private readonly StackPanel _catList = new StackPanel();
        private readonly Dictionary<int, CheckBox> _catChecks = new Dictionary<int, CheckBox>();
        private readonly RadioButton _rbLinear, _rbAligned;

        /// <summary>The ticked categories, by category id.</summary>
        public HashSet<int> CurrentSelectedCatIds => new HashSet<int>(_catChecks.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key));

        public DimProPalette(ExternalEvent automEvt, DimProHandler automHandler,
                             ExternalEvent betweenEvt, DimBetweenHandler betweenHandler,
                             ExternalEvent refreshEvt, DimProRefreshHandler refreshHandler,
                             IntPtr revitHwnd, ExternalEvent noDimEvt, NoDimScanHandler noDimHandler)
        {
            _automEvt = automEvt; _automHandler = automHandler;
            _betweenEvt = betweenEvt; _betweenHandler = betweenHandler;
            _refreshEvt = refreshEvt;
            _noDimEvt = noDimEvt; _noDimHandler = noDimHandler;
            ActiveWindow = this;
            Closed += (s, e) => ActiveWindow = null;

            Title = "DRABEBEX – Dim Pro";
            Width = 320; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            Background = BG;

            var root = new StackPanel { Margin = new Thickness(10) };
            root.Children.Add(Label("CATEGORIES (active view)"));
            root.Children.Add(new Border { Background = PANEL, Padding = new Thickness(6), Child = new ScrollViewer { Content = _catList, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
            var refresh = Button("⟳  Refresh categories", PANEL);
            refresh.Click += (s, e) => _refreshEvt.Raise();
            root.Children.Add(refresh);

            root.Children.Add(Label("STYLE"));
            var styleRow = new StackPanel { Orientation = Orientation.Horizontal };
            _rbLinear = new RadioButton { Content = "Linear", IsChecked = true, Foreground = TEXT, Margin = new Thickness(0, 0, 16, 0) };
            _rbAligned = new RadioButton { Content = "Aligned", Foreground = TEXT };
            styleRow.Children.Add(_rbLinear); styleRow.Children.Add(_rbAligned);
            root.Children.Add(styleRow);

            var c2c = Button("Center to Center", ACCENT);
            c2c.Click += (s, e) => Run(() => { _automHandler.SelectedCatIds = CurrentSelectedCatIds; _automHandler.UseAligned = _rbAligned.IsChecked == true; _automEvt.Raise(); });
            var between = Button("Dimension Between", ACCENT);
            between.Click += (s, e) => Run(() => { _betweenHandler.SelectedCatIds = CurrentSelectedCatIds; _betweenHandler.UseAligned = _rbAligned.IsChecked == true; _betweenHandler.ResetPhase(); _betweenEvt.Raise(); });
            root.Children.Add(c2c);
            root.Children.Add(between);

            root.Children.Add(Label("NO DIMENSION"));
            var scanRow = new StackPanel { Orientation = Orientation.Horizontal };
            var scanView = Button("Active View", PANEL); scanView.Width = 140;
            var scanAll = Button("Whole Project", PANEL); scanAll.Width = 140; scanAll.Margin = new Thickness(6, 4, 0, 0);
            scanView.Click += (s, e) => { _noDimHandler.WholeProject = false; _noDimEvt.Raise(); };
            scanAll.Click += (s, e) => { _noDimHandler.WholeProject = true; _noDimEvt.Raise(); };
            scanRow.Children.Add(scanView); scanRow.Children.Add(scanAll);
            root.Children.Add(scanRow);

            Content = Util.WrapWithLogo(root, true);
            Loaded += (s, e) => _refreshEvt.Raise();
        }

        /// <summary>Starts a picking action: the palette hides while the user picks in the view.</summary>
        private void Run(Action raise)
        {
            if (CurrentSelectedCatIds.Count == 0) { DrabebexMsg.Task("Dim Pro", "Tick at least one category."); return; }
            Hide();
            raise();
        }

        /// <summary>Rebuilds the category list; ticks that were on stay on.</summary>
        public void RefreshCategories(Dictionary<int, string> categories, HashSet<int> keepSelected)
        {
            _catList.Children.Clear();
            _catChecks.Clear();
            foreach (var kv in categories)
            {
                var cb = new CheckBox { Content = kv.Value, IsChecked = keepSelected.Contains(kv.Key), Foreground = TEXT, Margin = new Thickness(0, 2, 0, 2) };
                _catChecks[kv.Key] = cb;
                _catList.Children.Add(cb);
            }
            if (categories.Count == 0) _catList.Children.Add(new TextBlock { Text = "No dimensionable elements in this view.", Foreground = SUB });
        }

        /// <summary>Shows the result of a No Dimension scan.</summary>
        public void SetNoDimRows(List<NoDimRow> rows, UIDocument uidoc, bool wholeProject)
        {
            if (rows.Count == 0) { DrabebexMsg.Task("No Dimension", "Every element in scope has a dimension."); return; }
            new NoDimensionDialog(rows, uidoc, wholeProject) { Owner = this }.Show();
        }

        private static TextBlock Label(string t) => new TextBlock { Text = t, Foreground = SUB, FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) };

        private static Button Button(string t, SolidColorBrush bg) => new Button
        {
            Content = t, Height = 28, Margin = new Thickness(0, 4, 0, 0), Foreground = Brushes.White,
            Template = Util.MakeDarkButtonTemplate(bg, Brushes.White, PANEL, SUB)
        };
    }
}
