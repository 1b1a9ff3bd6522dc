/*
 * Shows a dark modal dialog where the user picks a name for each of six parameters (Cable,
 * Conduit, From, To, AT, AF): either the fixed default or a typed name of their own. There is also
 * one check for drawing the conduit on the Panel SLD. The constructor builds every row through
 * AddRow and keeps each row's default radio and text box in parallel arrays. The OK handler reads
 * those arrays back, validates all six names and only then copies them into the public fields and
 * sets Ok. Callers construct the window, show it, and read Ok before trusting any of the name
 * fields.
 */
namespace DRABEBEX;

/// <summary>Dark prompt for the Cable & Conduit parameter names - the ones that will be fed
/// from that day on. Each one can be the DRABEBEX default or a name of your own.
/// One check decides whether the conduit is drawn on the Panel SLD; the cable is always drawn.
/// Esc / X = cancel (Ok stays false).</summary>
class CableConduitParamsWindow : System.Windows.Window
{
    /// <summary>
    /// Set to true only after all six names pass validation; Cancel, Esc and the title-bar X all
    /// leave it false.
    /// </summary>
    public bool Ok = false;
    /// <summary>
    /// These stay null unless OK succeeds, so callers must check Ok first.
    /// </summary>
    public string Cable, Conduit, From, To, At, Af;
    /// <summary>
    /// Overwritten only on a successful OK; otherwise it keeps its initial true, not the
    /// curSldConduit value passed in.
    /// </summary>
    public bool SldConduit = true;

    // cannot contain : { } [ ] | ; < > and the other characters Revit refuses in a name
    static readonly System.Text.RegularExpressions.Regex BadName =
        new(@"[\\:{}\[\]|;<>?`~]");

    public CableConduitParamsWindow(string curCable, string curConduit, string curFrom,
        string curTo, string curAt, string curAf, bool curSldConduit = true)
    {
        Title = "DRABEBEX — Cable & Conduit parameters";
        // Width is fixed and height follows the content, capped by MaxHeight below so a tall
        // dialog cannot run past the screen's work area.
        Width = 600; SizeToContent = System.Windows.SizeToContent.Height;
        ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip;
        MinWidth = 420; MinHeight = 280;
        MaxHeight = System.Windows.SystemParameters.WorkArea.Height - 20;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

        var bg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(36, 36, 36));
        var fg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 220, 220));
        var fgDim = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 150, 150));
        var panelBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(62, 62, 62));
        var accent = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 120, 215));
        Background = bg;
        // dark ComboBox styling
        Resources.MergedDictionaries.Add(DRABEBEX.Util.DarkComboResourceDict());

        var root = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(18, 14, 18, 6) };

        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Which parameters should Cable & Conduit & CB use?",
            FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = fg,
            Margin = new System.Windows.Thickness(0, 0, 0, 4),
        });
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Use the DRABEBEX default, or type the name of your own parameter. A parameter that is "
                + "not in the project yet is added (Electrical Circuits + the electrical categories); "
                + "one that exists is used as it is. You can change this later from the same button.",
            TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = fgDim,
            Margin = new System.Windows.Thickness(0, 0, 0, 10),
        });

        // titles, defs and cur are parallel: index k is the same parameter in all three, and the
        // order must match the field assignments in the OK handler.
        string[] titles = { "Cable", "Conduit", "From", "To", "AT  (breaker Ampere Trip)", "AF  (breaker Ampere Frame)" };
        string[] defs   = { "SLD_CABLE", "SLD_CONDUIT",
                            "SLD_FROM",  "SLD_TO",
                            "SLD_AT",    "SLD_AF" };
        string[] cur = { curCable, curConduit, curFrom, curTo, curAt, curAf };

        var rDef = new System.Windows.Controls.RadioButton[6];
        var tbs = new System.Windows.Controls.TextBox[6];
        // The "my own" radio is discarded because its behaviour is wired inside AddRow, and OK
        // only needs to ask whether the default radio is checked.
        for (int k = 0; k < 6; k++)
            AddRow(root, titles[k], defs[k], cur[k], k, fg, out rDef[k], out _, out tbs[k]);

        // one check: draw the conduit on the Panel SLD, or leave it out.
        // The cable itself is always drawn.
        var chkSld = new System.Windows.Controls.CheckBox
        {
            Content = "Draw the conduit on the Panel SLD (cable is always drawn)",
            IsChecked = curSldConduit, Foreground = fg,
            Margin = new System.Windows.Thickness(0, 4, 0, 6),
        };
        root.Children.Add(chkSld);

        // OK / Cancel pinned under the rows (the wrapper below), so they stay reachable even if
        // the content were ever taller than the window.
        var btnRow = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(18, 4, 18, 12),
        };
        var ok = new System.Windows.Controls.Button
        {
            Content = "OK", Padding = new System.Windows.Thickness(22, 5, 22, 5),
            Margin = new System.Windows.Thickness(0, 0, 8, 0), IsDefault = true,
            Background = accent, Foreground = fg, BorderThickness = new System.Windows.Thickness(0),
        };
        var cancel = new System.Windows.Controls.Button
        {
            Content = "Cancel", Padding = new System.Windows.Thickness(16, 5, 16, 5),
            IsCancel = true, Background = panelBg, Foreground = fg,
            BorderThickness = new System.Windows.Thickness(0),
        };
        ok.Click += (s, e) =>
        {
            var names = new string[6];
            for (int k = 0; k < 6; k++)
            {
                // A row with the default radio checked yields the fixed default name; otherwise it
                // yields the trimmed text, so input of only spaces becomes empty and is rejected
                // just below.
                names[k] = rDef[k].IsChecked == true ? defs[k] : tbs[k].Text.Trim();
                if (names[k].Length == 0)
                {
                    // The first word of the title names the row, e.g. "AT  (breaker Ampere Trip)"
                    // gives "AT".
                    DrabebexMsg.Box($"Type the {titles[k].Split(' ')[0]} parameter name, or choose the DRABEBEX default.", "DRABEBEX");
                    return;
                }
                if (BadName.IsMatch(names[k]))
                {
                    DrabebexMsg.Box($"The {titles[k].Split(' ')[0]} parameter name has a character Revit does not allow:\n{names[k]}", "DRABEBEX");
                    return;
                }
            }
            // Compares all 15 pairs ignoring case. For example, typing "sld_from" as the To
            // parameter while From keeps its default SLD_FROM is rejected.
            for (int a = 0; a < 6; a++)
                for (int b = a + 1; b < 6; b++)
                    if (names[a].Equals(names[b], System.StringComparison.OrdinalIgnoreCase))
                    {
                        DrabebexMsg.Box($"{titles[a].Split(' ')[0]} and {titles[b].Split(' ')[0]} need two different parameters.", "DRABEBEX");
                        return;
                    }
            // Nothing is written to the public fields until every check has passed, so an aborted
            // OK leaves them exactly as they were.
            SldConduit = chkSld.IsChecked == true;
            Cable = names[0]; Conduit = names[1]; From = names[2]; To = names[3]; At = names[4]; Af = names[5];
            Ok = true; Close();
        };
        cancel.Click += (s, e) => { Ok = false; Close(); };
        btnRow.Children.Add(ok);
        btnRow.Children.Add(cancel);

        // The rows scroll inside this viewer, while the button row sits outside it and stays
        // visible.
        var body = new System.Windows.Controls.ScrollViewer
        {
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Content = root,
        };
        var wrap = DRABEBEX.Util.WrapWithLogo(body, true);
        System.Windows.Controls.DockPanel.SetDock(btnRow, System.Windows.Controls.Dock.Bottom);
        // The button row is docked to the bottom and inserted at index 1 of the wrapper's
        // children, so its position among those children sets where it is laid out.
        wrap.Children.Insert(1, btnRow);
        Content = wrap;
    }

    // -- one parameter: title, the DRABEBEX default or an optional "your own" text box.
    //    The "my own" box keeps its own text instead of being wiped when you switch back to the DRABEBEX name.
    static void AddRow(System.Windows.Controls.StackPanel root, string title, string defName, string current,
        int idx, System.Windows.Media.Brush fgMain,
        out System.Windows.Controls.RadioButton rDef, out System.Windows.Controls.RadioButton rOwn,
        out System.Windows.Controls.TextBox tb)
    {
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = title, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = fgMain, Margin = new System.Windows.Thickness(0, 4, 0, 2),
        });

        // A current name that matches the default in any letter case counts as the default. For
        // example, "sld_cable" selects the default radio and leaves the text box empty.
        bool own = !string.IsNullOrEmpty(current) && !current.Equals(defName, System.StringComparison.OrdinalIgnoreCase);
        // Each row gets its own group name so its two radios exclude only each other and not the
        // radios of other rows.
        string group = "cc_param_" + idx;
        rDef = new System.Windows.Controls.RadioButton
        {
            Content = $"DRABEBEX default  ({defName.Replace("_", "__")})", GroupName = group, Foreground = fgMain,
            IsChecked = !own, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(8, 0, 12, 0),
        };
        rOwn = new System.Windows.Controls.RadioButton
        {
            Content = "My own parameter", GroupName = group, Foreground = fgMain,
            IsChecked = own, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
        };
        tb = new System.Windows.Controls.TextBox
        {
            Text = own ? current : "", Padding = new System.Windows.Thickness(4, 2, 4, 2),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 45)),
            Foreground = fgMain, BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(90, 90, 90)),
            CaretBrush = fgMain, IsEnabled = own,
        };
        // An out parameter cannot be captured by a lambda, so the handlers below use this local
        // copy.
        var box = tb;
        rOwn.Checked += (s, e) => { box.IsEnabled = true; box.Focus(); };
        // Only disables the box, so the typed text survives a switch back to the default.
        rDef.Checked += (s, e) => { box.IsEnabled = false; };

        var row = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        // The radios take their natural width and the text box takes the remaining width, never
        // narrower than 120.
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), MinWidth = 120 });
        System.Windows.Controls.Grid.SetColumn(rDef, 0); System.Windows.Controls.Grid.SetColumn(rOwn, 1);
        System.Windows.Controls.Grid.SetColumn(tb, 2);
        row.Children.Add(rDef); row.Children.Add(rOwn); row.Children.Add(tb);
        root.Children.Add(row);
    }
}
