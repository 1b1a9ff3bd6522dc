/*
 * Builds a topmost, fixed-width settings window for connecting fixtures with wires, and passes its
 * actions on to the owning ConnectByBoundaryPanel. The constructor lays out, in code, a header,
 * four cards (line style and sizes, connection type and point, wire shape, UCS), a Pick & Connect
 * button and a status bar. It stores the interactive controls in fields. Buttons call the panel's
 * Raise methods or the window's own handlers, and radio Checked/Unchecked events show or hide
 * dependent sub-panels. RestoreValues runs last, once every control and handler exists, and
 * SetStatus later reports progress through the status text and dot.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
namespace DRABEBEX
{
    public partial class ConnectByBoundaryPanel : System.Windows.Controls.UserControl
    {
        internal partial class WiringProFloatingWindow : System.Windows.Window
        {
            /// <summary>
            /// Holds ElementIds and starts empty for each window; readonly fixes the list instance
            /// for the window's life, while its contents can still change.
            /// </summary>
            private readonly System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> _styleIds = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();

            /// <summary>
            /// Needs the owning panel, kept in _panel, because the Define point, Set UCS and Pick
            /// &amp; Connect clicks are routed through it. The UI is built top to bottom here, and
            /// then stored values are restored.
            /// </summary>
            public WiringProFloatingWindow(DRABEBEX.ConnectByBoundaryPanel panel)
            {
                _panel = panel;
                base.Title = "Wiring Pro — Connect fixtures";
                // The window width and the content's LayoutTransform further down use the same
                // WiringProUiScale, so the window grows with the 360-unit layout. With a scale of
                // 1.25 the window is 450 units wide.
                base.Width = 360.0 * DRABEBEX.ConnectByBoundaryPanel.WiringProUiScale;
                base.FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");
                base.FontSize = 12.0;
                // Only the height follows the content; the width stays at the scaled value set
                // above. Showing or collapsing sub-panels therefore makes the window taller or
                // shorter but never wider.
                base.SizeToContent = System.Windows.SizeToContent.Height;
                // Manual start location is needed for the Left and Top values below to be honored.
                base.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                System.Windows.Rect workArea = System.Windows.SystemParameters.WorkArea;
                // Places the right edge 24 units inside the work area. Example: with a work area
                // right of 1920 and a width of 450, Left = 1920 - 450 - 24 = 1446. Top sits 40
                // units below the work area top.
                base.Left = workArea.Right - base.Width - 24.0;
                base.Top = workArea.Top + 40.0;
                // The user can minimize the window but not resize it, and Topmost keeps it above
                // other windows while the user works in the model.
                base.ResizeMode = System.Windows.ResizeMode.CanMinimize;
                base.Topmost = true;
                base.Background = DRABEBEX.ConnectByBoundaryPanel.DkBg;
                // Merged into the window's own resources so every combo box below finds the
                // dictionary by resource lookup. ApplyWiringProStyles runs next, before any
                // control is created.
                base.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
                ApplyWiringProStyles();
                System.Windows.Controls.StackPanel stackPanel = new System.Windows.Controls.StackPanel();
                stackPanel.Margin = new System.Windows.Thickness(14.0, 12.0, 14.0, 14.0);
                stackPanel.Background = DRABEBEX.ConnectByBoundaryPanel.DkBg;
                System.Windows.Controls.StackPanel stackPanel2 = stackPanel;
                // Scaling the whole content by the same factor as the window width keeps the
                // 360-unit design filling the scaled window.
                stackPanel2.LayoutTransform = new System.Windows.Media.ScaleTransform(DRABEBEX.ConnectByBoundaryPanel.WiringProUiScale, DRABEBEX.ConnectByBoundaryPanel.WiringProUiScale);
                System.Windows.Controls.StackPanel stackPanel3 = new System.Windows.Controls.StackPanel();
                stackPanel3.Margin = new System.Windows.Thickness(2.0, 0.0, 2.0, 12.0);
                System.Windows.Controls.StackPanel stackPanel4 = stackPanel3;
                // Header with title and subtitle, placed first in the content stack above the
                // cards.
                stackPanel4.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Wiring Pro",
                    FontSize = 18.0,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = System.Windows.Media.Brushes.White
                });
                stackPanel4.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Connect fixtures with clean wire routes",
                    FontSize = 11.0,
                    Foreground = DRABEBEX.ConnectByBoundaryPanel.DkSubtext,
                    Margin = new System.Windows.Thickness(0.0, 1.0, 0.0, 0.0)
                });
                stackPanel2.Children.Add(stackPanel4);
                // These four panels become the bodies of the Line, Connection, Wire Shape and UCS
                // cards. They are only added to the window after all of them are filled.
                System.Windows.Controls.StackPanel stackPanel5 = new System.Windows.Controls.StackPanel();
                System.Windows.Controls.StackPanel stackPanel6 = new System.Windows.Controls.StackPanel();
                System.Windows.Controls.StackPanel stackPanel7 = new System.Windows.Controls.StackPanel();
                System.Windows.Controls.StackPanel stackPanel8 = new System.Windows.Controls.StackPanel();
                stackPanel5.Children.Add(MakeLabel("Line style"));
                System.Windows.Controls.ComboBox comboBox = new System.Windows.Controls.ComboBox();
                comboBox.Height = 28.0;
                comboBox.Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 2.0);
                comboBox.Background = DRABEBEX.ConnectByBoundaryPanel.DkSurface;
                comboBox.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                comboBox.BorderBrush = DRABEBEX.ConnectByBoundaryPanel.DkBorder;
                comboBox.BorderThickness = new System.Windows.Thickness(1.0);
                _styleCombo = comboBox;
                _styleCombo.ItemContainerStyle = Util.DarkComboItemStyle(DRABEBEX.ConnectByBoundaryPanel.DkSurface, DRABEBEX.ConnectByBoundaryPanel.DkText);
                // The combo starts with a single "(default)" entry, selected at index 0; this
                // constructor adds no other entries.
                _styleCombo.Items.Add("(default)");
                _styleCombo.SelectedIndex = 0;
                stackPanel5.Children.Add(_styleCombo);
                // Both boxes start at "0", and MakeUnitField below shows each with an "mm" unit
                // label.
                _radiusBox = MakeTextBox("0");
                _diagBox = MakeTextBox("0");
                System.Windows.Controls.Grid grid = new System.Windows.Controls.Grid();
                grid.Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 4.0);
                System.Windows.Controls.Grid grid2 = grid;
                // Three columns: two equal star columns with a fixed 10-unit gap between them. The
                // radius field goes in column 0, the diagonal field in column 2, and column 1
                // stays empty.
                grid2.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                {
                    Width = new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star)
                });
                grid2.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                {
                    Width = new System.Windows.GridLength(10.0)
                });
                grid2.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                {
                    Width = new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star)
                });
                System.Windows.Controls.StackPanel stackPanel9 = new System.Windows.Controls.StackPanel();
                stackPanel9.Children.Add(MakeLabel("Fillet radius"));
                stackPanel9.Children.Add(MakeUnitField(_radiusBox, "mm"));
                System.Windows.Controls.StackPanel stackPanel10 = new System.Windows.Controls.StackPanel();
                stackPanel10.Children.Add(MakeLabel("Diagonal length"));
                stackPanel10.Children.Add(MakeUnitField(_diagBox, "mm"));
                System.Windows.Controls.Grid.SetColumn(stackPanel9, 0);
                System.Windows.Controls.Grid.SetColumn(stackPanel10, 2);
                grid2.Children.Add(stackPanel9);
                grid2.Children.Add(stackPanel10);
                stackPanel5.Children.Add(grid2);
                stackPanel6.Children.Add(MakeLabel("Connection type"));
                // Each radio is built through a local that refers to this window and is then
                // stored in its field, so later handlers and methods can read it.
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow = this;
                // The connection-type radios set no GroupName. WPF groups such radios by their
                // parent, so their mutual exclusion rests on how MakeSegRow contains them.
                // Elem↔Elem starts checked.
                System.Windows.Controls.RadioButton radioButton = new System.Windows.Controls.RadioButton();
                radioButton.Content = "Elem↔Elem";
                radioButton.IsChecked = true;
                radioButton.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                radioButton.Margin = new System.Windows.Thickness(0.0, 0.0, 10.0, 0.0);
                wiringProFloatingWindow._radioElemElem = radioButton;
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow2 = this;
                System.Windows.Controls.RadioButton radioButton2 = new System.Windows.Controls.RadioButton();
                radioButton2.Content = "Elem→Pt";
                radioButton2.IsChecked = false;
                radioButton2.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                radioButton2.Margin = new System.Windows.Thickness(0.0, 0.0, 10.0, 0.0);
                wiringProFloatingWindow2._radioElemPt = radioButton2;
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow3 = this;
                System.Windows.Controls.RadioButton radioButton3 = new System.Windows.Controls.RadioButton();
                radioButton3.Content = "Pt→Pt";
                radioButton3.IsChecked = false;
                radioButton3.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                wiringProFloatingWindow3._radioPtPt = radioButton3;
                stackPanel6.Children.Add(MakeSegRow(_radioElemElem, _radioElemPt, _radioPtPt));
                stackPanel6.Children.Add(MakeLabel("Connection point"));
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow4 = this;
                System.Windows.Controls.RadioButton radioButton4 = new System.Windows.Controls.RadioButton();
                // Boundary, Center and Custom also have no GroupName. Boundary starts checked, and
                // checking Custom reveals _customPanel through the handlers added further down.
                radioButton4.Content = "Boundary";
                radioButton4.IsChecked = true;
                radioButton4.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                radioButton4.Margin = new System.Windows.Thickness(0.0, 0.0, 10.0, 0.0);
                wiringProFloatingWindow4._radioBoundary = radioButton4;
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow5 = this;
                System.Windows.Controls.RadioButton radioButton5 = new System.Windows.Controls.RadioButton();
                radioButton5.Content = "Center";
                radioButton5.IsChecked = false;
                radioButton5.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                radioButton5.Margin = new System.Windows.Thickness(0.0, 0.0, 10.0, 0.0);
                wiringProFloatingWindow5._radioCenter = radioButton5;
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow6 = this;
                System.Windows.Controls.RadioButton radioButton6 = new System.Windows.Controls.RadioButton();
                radioButton6.Content = "Custom";
                radioButton6.IsChecked = false;
                radioButton6.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                wiringProFloatingWindow6._radioCustom = radioButton6;
                stackPanel6.Children.Add(MakeSegRow(_radioBoundary, _radioCenter, _radioCustom));
                // Any change of connection type calls UpdateModeRowEnabled. These handlers are
                // attached after the initial IsChecked values are set, so Elem↔Elem starting
                // checked does not fire them.
                _radioPtPt.Checked += delegate
                {
                    UpdateModeRowEnabled();
                };
                _radioElemElem.Checked += delegate
                {
                    UpdateModeRowEnabled();
                };
                _radioElemPt.Checked += delegate
                {
                    UpdateModeRowEnabled();
                };
                // All six wire-shape radios share GroupName "WireShape", so they stay exclusive
                // even though they sit in two separate rows. Automatic starts checked.
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow7 = this;
                System.Windows.Controls.RadioButton radioButton7 = new System.Windows.Controls.RadioButton();
                radioButton7.Content = "Automatic";
                radioButton7.IsChecked = true;
                radioButton7.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                radioButton7.Margin = new System.Windows.Thickness(0.0, 0.0, 10.0, 0.0);
                radioButton7.GroupName = "WireShape";
                wiringProFloatingWindow7._radioShapeAuto = radioButton7;
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow8 = this;
                System.Windows.Controls.RadioButton radioButton8 = new System.Windows.Controls.RadioButton();
                radioButton8.Content = "L-shape";
                radioButton8.IsChecked = false;
                radioButton8.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                radioButton8.GroupName = "WireShape";
                wiringProFloatingWindow8._radioShapeLShape = radioButton8;
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow9 = this;
                System.Windows.Controls.RadioButton radioButton9 = new System.Windows.Controls.RadioButton();
                radioButton9.Content = "S-Auto";
                radioButton9.IsChecked = false;
                radioButton9.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                radioButton9.Margin = new System.Windows.Thickness(0.0, 0.0, 10.0, 0.0);
                radioButton9.GroupName = "WireShape";
                radioButton9.ToolTip = "Manual L-corner: you choose 1 or 2 points that define the corner direction/location";
                wiringProFloatingWindow9._radioShapeSAuto = radioButton9;
                // Row order is Automatic, S-Auto, L-shape, which differs from the order of
                // creation. L-shape has no right margin because it ends the row.
                stackPanel7.Children.Add(MakeSegRow(_radioShapeAuto, _radioShapeSAuto, _radioShapeLShape));
                System.Windows.Media.SolidColorBrush dkAccent = DRABEBEX.ConnectByBoundaryPanel.DkAccent;
                // Fixed RGB brush for the S-Auto sub-panel background, paired with a 3-unit accent
                // bar on its left edge.
                System.Windows.Media.SolidColorBrush background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 42, 54));
                System.Windows.Controls.StackPanel stackPanel11 = new System.Windows.Controls.StackPanel();
                stackPanel11.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "↳ S-Auto — how many points?",
                    Foreground = DRABEBEX.ConnectByBoundaryPanel.DkHeader,
                    FontSize = 11.0,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 3.0)
                });
                // The point-count radios use their own group, "SAutoPts", so choosing 1 or 2
                // points never unchecks the wire shape. 1 Point starts checked.
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow10 = this;
                System.Windows.Controls.RadioButton radioButton10 = new System.Windows.Controls.RadioButton();
                radioButton10.Content = "1 Point";
                radioButton10.IsChecked = true;
                radioButton10.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                radioButton10.Margin = new System.Windows.Thickness(0.0, 0.0, 12.0, 0.0);
                radioButton10.GroupName = "SAutoPts";
                radioButton10.ToolTip = "Select one point to define the L-corner direction.";
                wiringProFloatingWindow10._radioSAuto1 = radioButton10;
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow11 = this;
                System.Windows.Controls.RadioButton radioButton11 = new System.Windows.Controls.RadioButton();
                radioButton11.Content = "2 Points";
                radioButton11.IsChecked = false;
                radioButton11.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                radioButton11.GroupName = "SAutoPts";
                radioButton11.ToolTip = "Select two points to define two L-corners.";
                wiringProFloatingWindow11._radioSAuto2 = radioButton11;
                // Same row helper as the main rows, given a small top margin so it sits under the
                // sub-panel caption.
                System.Windows.Controls.Border border = MakeSegRow(_radioSAuto1, _radioSAuto2);
                border.Margin = new System.Windows.Thickness(0.0, 2.0, 0.0, 0.0);
                stackPanel11.Children.Add(border);
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow12 = this;
                System.Windows.Controls.Border border2 = new System.Windows.Controls.Border();
                border2.Margin = new System.Windows.Thickness(14.0, 0.0, 0.0, 6.0);
                border2.Padding = new System.Windows.Thickness(8.0, 4.0, 6.0, 5.0);
                border2.Background = background;
                border2.BorderBrush = dkAccent;
                border2.BorderThickness = new System.Windows.Thickness(3.0, 0.0, 0.0, 0.0);
                border2.CornerRadius = new System.Windows.CornerRadius(0.0, 3.0, 3.0, 0.0);
                // Starts collapsed because S-Auto starts unchecked. The two handlers below keep
                // its visibility in step with S-Auto's checked state.
                border2.Visibility = System.Windows.Visibility.Collapsed;
                border2.Child = stackPanel11;
                wiringProFloatingWindow12._sautoPanel = border2;
                stackPanel7.Children.Add(_sautoPanel);
                // Hooked before RestoreValues runs, so a restored S-Auto selection also opens the
                // sub-panel.
                _radioShapeSAuto.Checked += delegate
                {
                    _sautoPanel.Visibility = System.Windows.Visibility.Visible;
                };
                _radioShapeSAuto.Unchecked += delegate
                {
                    _sautoPanel.Visibility = System.Windows.Visibility.Collapsed;
                };
                // Diag@P1, Diag@P2 and Diag@P1+P2 join the same "WireShape" group. Choosing one
                // clears Automatic, S-Auto or L-shape in the row above, and fires S-Auto's
                // Unchecked handler when S-Auto was selected, which collapses its sub-panel.
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow13 = this;
                System.Windows.Controls.RadioButton radioButton12 = new System.Windows.Controls.RadioButton();
                radioButton12.Content = "Diag@P1";
                radioButton12.IsChecked = false;
                radioButton12.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                radioButton12.Margin = new System.Windows.Thickness(0.0, 0.0, 8.0, 0.0);
                radioButton12.GroupName = "WireShape";
                wiringProFloatingWindow13._radioShapeDiagP1 = radioButton12;
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow14 = this;
                System.Windows.Controls.RadioButton radioButton13 = new System.Windows.Controls.RadioButton();
                radioButton13.Content = "Diag@P2";
                radioButton13.IsChecked = false;
                radioButton13.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                radioButton13.Margin = new System.Windows.Thickness(0.0, 0.0, 8.0, 0.0);
                radioButton13.GroupName = "WireShape";
                wiringProFloatingWindow14._radioShapeDiagP2 = radioButton13;
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow15 = this;
                System.Windows.Controls.RadioButton radioButton14 = new System.Windows.Controls.RadioButton();
                radioButton14.Content = "Diag@P1+P2";
                radioButton14.IsChecked = false;
                radioButton14.Foreground = DRABEBEX.ConnectByBoundaryPanel.DkText;
                radioButton14.GroupName = "WireShape";
                wiringProFloatingWindow15._radioShapeDiagBoth = radioButton14;
                stackPanel7.Children.Add(MakeSegRow(_radioShapeDiagP1, _radioShapeDiagP2, _radioShapeDiagBoth));
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow16 = this;
                System.Windows.Controls.StackPanel stackPanel12 = new System.Windows.Controls.StackPanel();
                stackPanel12.Margin = new System.Windows.Thickness(0.0, 2.0, 0.0, 4.0);
                // The custom-point tools stay hidden until Custom is checked, and the panel is
                // added to the Connection card after the type count label is built.
                stackPanel12.Visibility = System.Windows.Visibility.Collapsed;
                wiringProFloatingWindow16._customPanel = stackPanel12;
                // Asks the owning panel to start defining a custom point; this window does no
                // picking itself.
                System.Windows.Controls.Button button = MakeIconBtn("\uE70F", "Define point for type", DRABEBEX.ConnectByBoundaryPanel.DkHeader, 30.0);
                button.Margin = new System.Windows.Thickness(0.0, 2.0, 0.0, 6.0);
                button.Click += delegate
                {
                    _panel.RaiseDefineCustomPoint();
                };
                _customPanel.Children.Add(button);
                System.Windows.Thickness thickness = new System.Windows.Thickness(0.0, 0.0, 0.0, 4.0);
                // A two-column uniform grid gives Export and Import equal widths. Only the left
                // button has a 6-unit right margin, which forms the gap between them.
                System.Windows.Controls.Primitives.UniformGrid uniformGrid = new System.Windows.Controls.Primitives.UniformGrid();
                uniformGrid.Columns = 2;
                uniformGrid.Margin = thickness;
                System.Windows.Thickness thickness2 = new System.Windows.Thickness(0.0, 0.0, 6.0, 0.0);
                // Export and Import are wired to this window's own OnExport and OnImport handlers,
                // not to the panel.
                System.Windows.Controls.Button button2 = MakeIconBtn("\uE898", "Export", null, 28.0);
                button2.Margin = thickness2;
                button2.Click += OnExport;
                uniformGrid.Children.Add(button2);
                System.Windows.Controls.Button button3 = MakeIconBtn("\uE896", "Import", null, 28.0);
                button3.Click += OnImport;
                uniformGrid.Children.Add(button3);
                _customPanel.Children.Add(uniformGrid);
                System.Windows.Thickness thickness3 = new System.Windows.Thickness(0.0, 0.0, 0.0, 4.0);
                System.Windows.Controls.Primitives.UniformGrid uniformGrid2 = new System.Windows.Controls.Primitives.UniformGrid();
                uniformGrid2.Columns = 2;
                uniformGrid2.Margin = thickness3;
                System.Windows.Thickness thickness4 = new System.Windows.Thickness(0.0, 0.0, 6.0, 0.0);
                System.Windows.Controls.Button button4 = MakeIconBtn("\uE8FD", "Manage", null, 28.0);
                button4.Margin = thickness4;
                button4.ToolTip = "View and selectively remove defined types";
                button4.Click += OnManageTypes;
                uniformGrid2.Children.Add(button4);
                // Clear all is drawn with DkRed and its tooltip says every defined point is
                // removed, while Manage covers selective removal. Both run handlers of this
                // window.
                System.Windows.Controls.Button button5 = MakeIconBtn("\uE74D", "Clear all", DRABEBEX.ConnectByBoundaryPanel.DkRed, 28.0);
                button5.ToolTip = "Remove ALL defined connection points";
                button5.Click += OnClearAll;
                uniformGrid2.Children.Add(button5);
                _customPanel.Children.Add(uniformGrid2);
                // The text is a snapshot of CustomPointsStore.Count taken when the window is
                // built; nothing in this constructor refreshes it afterward.
                _typeCountLabel = new System.Windows.Controls.TextBlock
                {
                    Text = $"Types defined: {DRABEBEX.ConnectByBoundaryPanel.CustomPointsStore.Count}",
                    FontSize = 10.0,
                    Foreground = DRABEBEX.ConnectByBoundaryPanel.DkSubtext,
                    Margin = new System.Windows.Thickness(0.0, 2.0, 0.0, 0.0)
                };
                _customPanel.Children.Add(_typeCountLabel);
                stackPanel6.Children.Add(_customPanel);
                // Visibility follows Custom's checked state. The null check makes the handler do
                // nothing while _customPanel has no value.
                _radioCustom.Checked += delegate
                {
                    if (_customPanel != null)
                    {
                        _customPanel.Visibility = System.Windows.Visibility.Visible;
                    }
                };
                _radioCustom.Unchecked += delegate
                {
                    if (_customPanel != null)
                    {
                        _customPanel.Visibility = System.Windows.Visibility.Collapsed;
                    }
                };
                System.Windows.Controls.StackPanel stackPanel13 = new System.Windows.Controls.StackPanel();
                stackPanel13.Orientation = System.Windows.Controls.Orientation.Horizontal;
                stackPanel13.Margin = new System.Windows.Thickness(0.0, 2.0, 0.0, 4.0);
                System.Windows.Controls.StackPanel stackPanel14 = stackPanel13;
                System.Windows.Controls.Button button6 = MakeIconBtn("\uE7AD", "Set UCS", null, 28.0);
                button6.Margin = new System.Windows.Thickness(0.0, 0.0, 6.0, 0.0);
                button6.ToolTip = "Pick an edge — its direction becomes UCS X'";
                // Picking the edge for the UCS is left to the owning panel through RaiseSetUcs.
                button6.Click += delegate
                {
                    _panel.RaiseSetUcs();
                };
                stackPanel14.Children.Add(button6);
                System.Windows.Controls.Button button7 = MakeIconBtn("\uE774", "World", null, 28.0);
                button7.Margin = new System.Windows.Thickness(0.0, 0.0, 10.0, 0.0);
                button7.ToolTip = "Reset UCS to global X/Y axes";
                // Resets the shared UCS first so that UpdateUcsLabel reads the reset state, then
                // reports a non-error status.
                button7.Click += delegate
                {
                    DRABEBEX.ConnectByBoundaryPanel.ResetUcs();
                    UpdateUcsLabel();
                    SetStatus("UCS reset to World.", false);
                };
                stackPanel14.Children.Add(button7);
                // The initial text is "World". UpdateUcsLabel is what changes it, for example
                // after the World button resets the UCS.
                _ucsLabel = new System.Windows.Controls.TextBlock
                {
                    Text = "World",
                    FontSize = 11.0,
                    Foreground = DRABEBEX.ConnectByBoundaryPanel.DkSubtext,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                stackPanel14.Children.Add(_ucsLabel);
                stackPanel8.Children.Add(stackPanel14);
                // The cards are stacked in this order under the header, and each MakeCard call
                // wraps one of the four panels filled above.
                stackPanel2.Children.Add(MakeCard("Line", stackPanel5));
                stackPanel2.Children.Add(MakeCard("Connection", stackPanel6));
                stackPanel2.Children.Add(MakeCard("Wire Shape", stackPanel7));
                stackPanel2.Children.Add(MakeCard("UCS", stackPanel8));
                System.Windows.Controls.StackPanel stackPanel15 = new System.Windows.Controls.StackPanel();
                stackPanel15.Orientation = System.Windows.Controls.Orientation.Horizontal;
                stackPanel15.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                System.Windows.Controls.StackPanel stackPanel16 = stackPanel15;
                stackPanel16.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "\uE768",
                    FontFamily = DRABEBEX.ConnectByBoundaryPanel.IconFont,
                    FontSize = 13.0,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(0.0, 0.0, 8.0, 0.0)
                });
                stackPanel16.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Pick & Connect",
                    FontSize = 13.5,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                // Main action button: its content is an icon and a caption in a horizontal panel.
                // Its look comes from a custom template that MakeButtonTemplate builds from two
                // fixed RGB brushes.
                System.Windows.Controls.Button button8 = new System.Windows.Controls.Button();
                button8.Content = stackPanel16;
                button8.Height = 40.0;
                button8.Margin = new System.Windows.Thickness(0.0, 2.0, 0.0, 10.0);
                button8.Background = DRABEBEX.ConnectByBoundaryPanel.DkAccent;
                button8.Foreground = System.Windows.Media.Brushes.White;
                button8.BorderBrush = DRABEBEX.ConnectByBoundaryPanel.DkAccent;
                button8.BorderThickness = new System.Windows.Thickness(0.0);
                System.Windows.Controls.Button button9 = button8;
                button9.Template = MakeButtonTemplate(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 151, 234)), new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 98, 163)));
                // Only raises the panel's Pick & Connect request; the field values are not read
                // here.
                button9.Click += delegate
                {
                    _panel.RaisePickAndConnect();
                };
                stackPanel2.Children.Add(button9);
                DRABEBEX.ConnectByBoundaryPanel.WiringProFloatingWindow wiringProFloatingWindow17 = this;
                System.Windows.Shapes.Ellipse ellipse = new System.Windows.Shapes.Ellipse();
                ellipse.Width = 8.0;
                ellipse.Height = 8.0;
                ellipse.Fill = DRABEBEX.ConnectByBoundaryPanel.StatusOk;
                ellipse.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                ellipse.Margin = new System.Windows.Thickness(0.0, 0.0, 8.0, 0.0);
                // The status dot starts with the StatusOk fill, and SetStatus switches it between
                // StatusOk and DkRed.
                wiringProFloatingWindow17._statusDot = ellipse;
                _statusText = new System.Windows.Controls.TextBlock
                {
                    Text = "Ready — set values then click Pick & Connect.",
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Foreground = DRABEBEX.ConnectByBoundaryPanel.DkSubtext,
                    FontSize = 11.0,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                // The dot is docked left, and the text, added last, fills the remaining width and
                // wraps long messages.
                System.Windows.Controls.DockPanel dockPanel = new System.Windows.Controls.DockPanel();
                System.Windows.Controls.DockPanel.SetDock(_statusDot, System.Windows.Controls.Dock.Left);
                dockPanel.Children.Add(_statusDot);
                dockPanel.Children.Add(_statusText);
                System.Windows.Controls.UIElementCollection children = stackPanel2.Children;
                System.Windows.Controls.Border border3 = new System.Windows.Controls.Border();
                border3.Background = DRABEBEX.ConnectByBoundaryPanel.DkCard;
                border3.BorderBrush = DRABEBEX.ConnectByBoundaryPanel.DkBorder;
                border3.BorderThickness = new System.Windows.Thickness(1.0);
                border3.CornerRadius = new System.Windows.CornerRadius(8.0);
                border3.Padding = new System.Windows.Thickness(11.0, 8.0, 11.0, 8.0);
                border3.Child = dockPanel;
                children.Add(border3);
                // The card stack is wrapped by Util.WrapWithLogo, so the window content is that
                // wrapper rather than stackPanel2 itself.
                base.Content = Util.WrapWithLogo(stackPanel2, true);
                // Runs last so that every control and every Checked/Unchecked handler exists when
                // saved values are applied. Restored radio choices then show or hide their
                // sub-panels just as a click would.
                RestoreValues();
            }

            /// <summary>
            /// Shows msg in the status bar. With isError true, the text and dot turn DkRed; with
            /// false, the text goes back to DkSubtext and the dot to StatusOk. _statusText is
            /// assigned in the constructor, so calls are valid once construction finishes. For
            /// example, SetStatus("UCS reset to World.", false) gives subtext-coloured text and the
            /// OK dot.
            /// </summary>
            public void SetStatus(string msg, bool isError = false)
            {
                _statusText.Text = msg;
                _statusText.Foreground = (isError ? DRABEBEX.ConnectByBoundaryPanel.DkRed : DRABEBEX.ConnectByBoundaryPanel.DkSubtext);
                // The dot is recolored only when _statusDot has a value; the text is updated
                // regardless.
                if (_statusDot != null)
                {
                    _statusDot.Fill = (isError ? DRABEBEX.ConnectByBoundaryPanel.DkRed : DRABEBEX.ConnectByBoundaryPanel.StatusOk);
                }
            }
        }
    }
}
