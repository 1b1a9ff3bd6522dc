/*
 * Modal dark-themed dialog that asks which parameter a tool should write to: an existing one
 * picked from a list, a newly created default one, or none. Three radio buttons share one group,
 * so exactly one choice is active, and the default depends on whether any candidates were passed
 * in. The choice is copied into the public properties only when OK is clicked.
 * ResolveParameterName shows the dialog with ShowDialog and reads those properties only when it
 * returns true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DRABEBEX
{
    internal class DrabebexChooseParameterDialog : Window
    {
        private static readonly SolidColorBrush BG = Util.Rgb(0x1E, 0x1E, 0x1E);
        private static readonly SolidColorBrush PANEL = Util.Rgb(0x2D, 0x2D, 0x2D);
        private static readonly SolidColorBrush TEXT = Util.Rgb(0xDC, 0xDC, 0xDC);
        private static readonly SolidColorBrush SUB = Util.Rgb(0x96, 0x96, 0x96);
        private static readonly SolidColorBrush BLUE = Util.Rgb(0x00, 0x78, 0xD7);

        private readonly RadioButton _radExisting, _radNew, _radNone;
        private readonly ComboBox _cmbExisting;
        private readonly Button _btnOk;

        public bool UseExisting { get; private set; }
        public bool DoNotCreate { get; private set; }
        /// <summary>
        /// Stays null unless OK is clicked with "existing" checked and the combo holds a selected
        /// item.
        /// </summary>
        public string SelectedExisting { get; private set; }

        public DrabebexChooseParameterDialog(string toolLabel, string defaultParamName, List<string> candidates)
        {
            Title = "DRABEBEX – Choose Parameter";
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = BG;
            Foreground = TEXT;
            Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

            var root = new StackPanel { Margin = new Thickness(14) };
            root.Children.Add(new TextBlock
            {
                Text = "Which parameter should " + toolLabel + " use?\nAsked once — DRABEBEX will remember your choice for this project.",
                Foreground = SUB, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14)
            });

            // With an empty candidate list, both this option and its combo are disabled, so the
            // user can only create or skip.
            _radExisting = new RadioButton { Content = "Use an existing parameter:", Foreground = TEXT, GroupName = "drabebexParamChoice", Margin = new Thickness(0, 0, 0, 6), IsEnabled = candidates.Count > 0 };
            root.Children.Add(_radExisting);

            _cmbExisting = new ComboBox { Height = 28, Margin = new Thickness(20, 0, 0, 16), Background = PANEL, Foreground = TEXT, BorderThickness = new Thickness(0), IsEnabled = candidates.Count > 0 };
            foreach (var c in candidates)
                _cmbExisting.Items.Add(new ComboBoxItem { Content = c, Background = PANEL, Foreground = TEXT });
            // Preselecting the first entry means choosing "existing" and pressing OK always yields
            // a name when candidates exist.
            if (_cmbExisting.Items.Count > 0) _cmbExisting.SelectedIndex = 0;
            root.Children.Add(_cmbExisting);

            _radNew = new RadioButton { Content = "Create the DRABEBEX parameter (\"" + defaultParamName + "\")", Foreground = TEXT, GroupName = "drabebexParamChoice", Margin = new Thickness(0, 0, 0, 10) };
            // This runs after _radNew is constructed because it may check either button. With two
            // candidates, "existing" starts checked; with none, "create" does.
            if (candidates.Count > 0) _radExisting.IsChecked = true;
            else _radNew.IsChecked = true;
            root.Children.Add(_radNew);

            _radNone = new RadioButton { Content = "Do Not Create Parameter", Foreground = TEXT, GroupName = "drabebexParamChoice", Margin = new Thickness(0, 0, 0, 18) };
            root.Children.Add(_radNone);

            var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsDefault lets Enter trigger this button's Click handler.
            _btnOk = new Button { Content = "OK", Width = 80, Height = 28, Margin = new Thickness(0, 0, 8, 0), Background = BLUE, Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), IsDefault = true, Template = Util.MakeDarkButtonTemplate(BLUE, System.Windows.Media.Brushes.White, Util.Rgb(60,60,60), Util.Rgb(120,120,120)) };
            _btnOk.Click += (s, e) =>
            {
                // Checking _radNone first lets the caller test DoNotCreate before looking at
                // UseExisting.
                DoNotCreate = _radNone.IsChecked == true;
                UseExisting = _radExisting.IsChecked == true;
                if (UseExisting && _cmbExisting.SelectedItem is ComboBoxItem item) SelectedExisting = item.Content as string;
                // Setting DialogResult closes the window and makes ShowDialog return true.
                DialogResult = true;
            };
            // IsCancel closes the dialog on Cancel or Esc without setting the choice properties,
            // so they keep their default false and null values.
            var btnCancel = new Button { Content = "Cancel", Width = 80, Height = 28, Background = Util.Rgb(60,60,60), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), IsCancel = true };
            btns.Children.Add(_btnOk);
            btns.Children.Add(btnCancel);
            root.Children.Add(btns);

            Content = Util.WrapWithLogo(root, true);
        }
    }
}
