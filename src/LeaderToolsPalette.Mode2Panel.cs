/*
 * Builds the Tag Tools panel of the leader tools palette: one dark rounded section holding button
 * pairs for operation, target scope and leader, two offset rows with direction toggles, an angle
 * row, a status line and an Execute button. Button clicks write into shared fields (_m2IsCreate,
 * _m2ScopeSelected, _m2HorizRight, _m2VertTop, _m2LeaderYes) and restyle the buttons, while text
 * boxes, combos and labels are kept in fields so other members of the class can reach them. The
 * category combos fill lazily the first time their panel becomes visible, and a selection change
 * cascades from category to family to type. Offset and angle boxes start from values read from
 * DrabebexUserSettings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DRABEBEX
{
    public partial class LeaderToolsPalette : Window
    {
        // =================================================================
        // Mode 2 — Tag Tools
        // =================================================================
        private StackPanel BuildMode2Panel()
        {
            // The returned outer panel only wraps the styled section, so the caller receives a
            // plain StackPanel whatever the section's look.
            var outer = new StackPanel();
            var section = new Border { Background = C_SECT, CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 10) };
            var stack = new StackPanel();

            stack.Children.Add(SectLabel("Operation"));
            var cmRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            var btnCreate = new Button { Content = "Create", Height = 26, Width = 115, FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 4, 0), BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            var btnPos    = new Button { Content = "Position", Height = 26, Width = 115, FontSize = 10, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            // The starting highlight shows Create as active. This method does not assign
            // _m2IsCreate, so the flag keeps whatever value it already holds until one of the
            // buttons is clicked.
            ApplyDirBtnStyle(btnCreate, "Create", true);
            ApplyDirBtnStyle(btnPos,    "Position", false);
            // Each handler sets the flag and then restyles both buttons, so exactly one of the
            // pair looks active after any click, including a repeated click on the same button.
            btnCreate.Click += (s, e) => { _m2IsCreate = true;  ApplyDirBtnStyle(btnCreate, "Create", true);    ApplyDirBtnStyle(btnPos, "Position", false); };
            btnPos.Click    += (s, e) => { _m2IsCreate = false; ApplyDirBtnStyle(btnCreate, "Create", false);   ApplyDirBtnStyle(btnPos, "Position", true); };
            cmRow.Children.Add(btnCreate);
            cmRow.Children.Add(btnPos);
            stack.Children.Add(cmRow);

            stack.Children.Add(SectLabel("Target"));
            var tgtRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            var btnSel = new Button { Content = "Selected", Height = 26, Width = 115, FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 4, 0), BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            var btnCat = new Button { Content = "Category", Height = 26, Width = 115, FontSize = 10, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            // Selected starts highlighted, which matches the info panel starting visible and the
            // category panel starting collapsed below.
            ApplyDirBtnStyle(btnSel, "Selected", true);
            ApplyDirBtnStyle(btnCat, "Category", false);

            var selectedInfoPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 6), Visibility = Visibility.Visible };
            var selCatRow = TwoColGrid();
            selCatRow.Children.Add(Lbl("Category"));
            // These three labels start with a placeholder. They are fields so other code can write
            // the detected category, family and type into them when the Selected scope is used.
            _m2SelCatLabel = new TextBlock { Text = "— auto —", FontSize = 10, Foreground = C_SUB, VerticalAlignment = VerticalAlignment.Center };
            // The value goes in column 1 of the two-column grid, and the label added just before
            // stays in the default column 0.
            Grid.SetColumn(_m2SelCatLabel, 1); selCatRow.Children.Add(_m2SelCatLabel);
            selectedInfoPanel.Children.Add(selCatRow);
            var selFamRow = TwoColGrid();
            selFamRow.Margin = new Thickness(0, 4, 0, 0);
            selFamRow.Children.Add(Lbl("Tag Family"));
            _m2SelFamilyLabel = new TextBlock { Text = "— auto —", FontSize = 10, Foreground = C_SUB, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(_m2SelFamilyLabel, 1); selFamRow.Children.Add(_m2SelFamilyLabel);
            selectedInfoPanel.Children.Add(selFamRow);
            var selTypeRow2 = TwoColGrid();
            selTypeRow2.Margin = new Thickness(0, 4, 0, 0);
            selTypeRow2.Children.Add(Lbl("Tag Type"));
            _m2SelTypeLabel = new TextBlock { Text = "— auto —", FontSize = 10, Foreground = C_SUB, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(_m2SelTypeLabel, 1); selTypeRow2.Children.Add(_m2SelTypeLabel);
            selectedInfoPanel.Children.Add(selTypeRow2);

            var categoryPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 6), Visibility = Visibility.Collapsed };
            var catRow = TwoColGrid();
            catRow.Children.Add(Lbl("Category"));
            _cmbM2Category = new ComboBox { Height = 22, FontSize = 10, Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER, BorderThickness = new Thickness(1) };
            // Each combo merges its own copy of the dark resource dictionary, so its drop-down
            // follows the palette's colours.
            _cmbM2Category.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            Grid.SetColumn(_cmbM2Category, 1); catRow.Children.Add(_cmbM2Category);
            categoryPanel.Children.Add(catRow);
            var famRow = TwoColGrid();
            famRow.Margin = new Thickness(0, 4, 0, 0);
            famRow.Children.Add(Lbl("Tag Family"));
            _cmbM2TagFamily = new ComboBox { Height = 22, FontSize = 10, Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER, BorderThickness = new Thickness(1) };
            _cmbM2TagFamily.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            Grid.SetColumn(_cmbM2TagFamily, 1); famRow.Children.Add(_cmbM2TagFamily);
            categoryPanel.Children.Add(famRow);
            var typeRow = TwoColGrid();
            typeRow.Margin = new Thickness(0, 4, 0, 0);
            typeRow.Children.Add(Lbl("Tag Type"));
            _cmbM2TagType = new ComboBox { Height = 22, FontSize = 10, Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER, BorderThickness = new Thickness(1) };
            _cmbM2TagType.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            Grid.SetColumn(_cmbM2TagType, 1); typeRow.Children.Add(_cmbM2TagType);
            categoryPanel.Children.Add(typeRow);

            // The flag is captured by the closure below, so it belongs to this one built panel and
            // is not shared across rebuilds.
            bool categoriesLoaded = false;
            categoryPanel.IsVisibleChanged += (s, e) =>
            {
                // e.NewValue is the boxed new IsVisible value. Categories load only on the first
                // change to visible. For example, clicking Category loads the list, clicking
                // Selected hides it, and clicking Category again reuses the list already loaded.
                if ((bool)e.NewValue && !categoriesLoaded)
                {
                    PopulateM2Categories();
                    categoriesLoaded = true;
                }
            };
            // The cascade works through events: a category change refills the families, and a
            // family selection change in turn runs PopulateM2TagTypes.
            _cmbM2Category.SelectionChanged  += (s, e) => PopulateM2TagFamilies();
            _cmbM2TagFamily.SelectionChanged += (s, e) => PopulateM2TagTypes();

            btnSel.Click += (s, e) =>
                { _m2ScopeSelected = true;  ApplyDirBtnStyle(btnSel, "Selected", true);  ApplyDirBtnStyle(btnCat, "Category", false);
                  // Setting SizeToContent to Height again makes the window recompute its height
                  // after one panel collapses and the other appears. Without it, the window can
                  // keep the old height.
                  selectedInfoPanel.Visibility = Visibility.Visible;   categoryPanel.Visibility = Visibility.Collapsed; SizeToContent = SizeToContent.Height; };
            btnCat.Click += (s, e) =>
                { _m2ScopeSelected = false; ApplyDirBtnStyle(btnSel, "Selected", false); ApplyDirBtnStyle(btnCat, "Category", true);
                  selectedInfoPanel.Visibility = Visibility.Collapsed; categoryPanel.Visibility = Visibility.Visible; SizeToContent = SizeToContent.Height; };
            tgtRow.Children.Add(btnSel); tgtRow.Children.Add(btnCat);
            stack.Children.Add(tgtRow);
            stack.Children.Add(selectedInfoPanel);
            stack.Children.Add(categoryPanel);

            stack.Children.Add(SectLabel("Offset"));
            // Three columns: the label takes the remaining width with a star width, the input is a
            // fixed 75 px, and the direction button sizes to its content.
            var _rowH = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            _rowH.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _rowH.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(75) });
            _rowH.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _rowH.Children.Add(Lbl("Horiz Offset (mm)"));
            // The box starts with the stored M2_HorizOffset string. Nothing here parses or checks
            // it.
            _tbM2HorizOff = InputBox(DrabebexUserSettings.GetString("M2_HorizOffset"));
            Grid.SetColumn(_tbM2HorizOff, 1); _rowH.Children.Add(_tbM2HorizOff);
            // _m2HorizRight is reset to true on each build, so the toggle always starts at Right,
            // whatever was chosen before.
            _btnM2HorizDir = DirToggleBtn("Right"); _m2HorizRight = true;
            ApplyDirBtnStyle(_btnM2HorizDir, "Right", true);
            // A single button flips between the two directions. It is always styled active, and
            // only its text changes. For example, Right becomes Left after one click and Right
            // again after a second click.
            _btnM2HorizDir.Click += (s,e) => { _m2HorizRight = !_m2HorizRight; ApplyDirBtnStyle(_btnM2HorizDir, _m2HorizRight ? "Right" : "Left", true); };
            Grid.SetColumn(_btnM2HorizDir, 2); _rowH.Children.Add(_btnM2HorizDir);
            stack.Children.Add(_rowH);

            var _rowV = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            _rowV.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _rowV.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(75) });
            _rowV.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _rowV.Children.Add(Lbl("Vert Offset (mm)"));
            _tbM2VertOff = InputBox(DrabebexUserSettings.GetString("M2_VertOffset"));
            Grid.SetColumn(_tbM2VertOff, 1); _rowV.Children.Add(_tbM2VertOff);
            // The vertical toggle works like the horizontal one: _m2VertTop starts true on each
            // build, and each click switches between Top and Bottom.
            _btnM2VertDir = DirToggleBtn("Top"); _m2VertTop = true;
            ApplyDirBtnStyle(_btnM2VertDir, "Top", true);
            _btnM2VertDir.Click += (s,e) => { _m2VertTop = !_m2VertTop; ApplyDirBtnStyle(_btnM2VertDir, _m2VertTop ? "Top" : "Bottom", true); };
            Grid.SetColumn(_btnM2VertDir, 2); _rowV.Children.Add(_btnM2VertDir);
            stack.Children.Add(_rowV);

            stack.Children.Add(SectLabel("Leader"));
            var leaderRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            _btnM2LeaderYes = new Button { Content = "YES", Height = 26, Width = 80, FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 4, 0), BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            _btnM2LeaderNo  = new Button { Content = "NO",  Height = 26, Width = 80, FontSize = 10, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            ApplyDirBtnStyle(_btnM2LeaderYes, "YES", true);
            ApplyDirBtnStyle(_btnM2LeaderNo, "NO", false);
            // The handlers use _m2AngleRow when they run, not when they are attached. The field is
            // assigned further down, before any click can occur. YES shows the angle row and NO
            // collapses it, and either way the window height is refitted.
            _btnM2LeaderYes.Click += (s, e) => { _m2LeaderYes = true;  ApplyDirBtnStyle(_btnM2LeaderYes, "YES", true);  ApplyDirBtnStyle(_btnM2LeaderNo,  "NO", false); _m2AngleRow.Visibility = Visibility.Visible;   SizeToContent = SizeToContent.Height; };
            _btnM2LeaderNo.Click  += (s, e) => { _m2LeaderYes = false; ApplyDirBtnStyle(_btnM2LeaderYes, "YES", false); ApplyDirBtnStyle(_btnM2LeaderNo,  "NO", true);  _m2AngleRow.Visibility = Visibility.Collapsed; SizeToContent = SizeToContent.Height; };
            leaderRow.Children.Add(_btnM2LeaderYes);
            leaderRow.Children.Add(_btnM2LeaderNo);
            stack.Children.Add(leaderRow);

            // The angle row starts visible, which matches YES being highlighted. This method does
            // not assign _m2LeaderYes.
            _m2AngleRow = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            var angleRow = new Grid();
            angleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            angleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(75) });
            angleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            angleRow.Children.Add(Lbl("Angle (°)"));
            _tbM2Angle = InputBox(DrabebexUserSettings.GetString("M2_LeaderAngle"));
            Grid.SetColumn(_tbM2Angle, 1); angleRow.Children.Add(_tbM2Angle);
            // This row's third column holds a degree sign instead of a direction toggle, which
            // keeps the input aligned with the offset boxes above.
            var angleUnit = new TextBlock { Text = "°", Foreground = C_TEXT, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) };
            Grid.SetColumn(angleUnit, 2); angleRow.Children.Add(angleUnit);
            _m2AngleRow.Children.Add(angleRow);
            stack.Children.Add(_m2AngleRow);

            // The status line starts empty and wraps, so longer messages written to it later grow
            // the panel downward instead of being clipped.
            _m2StatusLabel = new TextBlock { Text = "", FontSize = 9, Foreground = C_SUB, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
            stack.Children.Add(_m2StatusLabel);

            // The template supplies the normal, foreground, pressed and extra colours. The
            // Background and Foreground set here match its first two arguments.
            var btnExec = new Button
            {
                Content = "Execute", Height = 30, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, Background = C_BTN_HO, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 6, 0, 0),
                Template = Util.MakeDarkButtonTemplate(C_BTN_HO, Brushes.White, C_BTN_PR, Util.Rgb(0, 130, 240))
            };
            // Execute only calls DoMode2Execute. The panel performs no tagging itself and just
            // keeps state in the fields set above.
            btnExec.Click += (s, e) => DoMode2Execute();
            stack.Children.Add(btnExec);

            // The stack is placed inside the bordered section last, after every row has been added
            // in display order.
            section.Child = stack;
            outer.Children.Add(section);
            return outer;
        }
    }
}
