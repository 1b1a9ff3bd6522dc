/*
 * Builds two code-only WPF dialogs that use no XAML files. The larger one lists optional SLD
 * parameters, each with a checkbox, an editable name box and a note. It records what the user
 * ticked, the final names and the renames in public fields before closing. The smaller one asks
 * for a copy count and clamps it before confirming. Callers construct a dialog, show it and then
 * read these fields; no state is shared between the two classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace DRABEBEX;

/// <summary>
/// The “Add missing SLD parameters?” dialog: a CheckBox per parameter with its description, example
/// and the category it will be added to. Everything not yet added is ticked by default (already
/// present ones are shown greyed out).
///
/// RENAME: next to every checkbox there is an editable name box. Typing a new name for a parameter
/// that already exists, ticking it and pressing “Add” records the original name in
/// <see cref="RenamedFrom"/>, so its values can be copied into the new parameter and the old one
/// deleted. For an already added parameter, editing the name ticks and enables its checkbox.
///
/// Result is left in <see cref="Choice"/>, the chosen indexes in <see cref="Selected"/> and the
/// (possibly edited) names in <see cref="Names"/>.
/// </summary>
internal class SldParamsWindow : Window
{
    /// <summary>
    /// Starts as Cancel, so closing the window with its title-bar button leaves Cancel and also
    /// leaves Names null.
    /// </summary>
    public SldParamChoice Choice = SldParamChoice.Cancel;
    public List<int> Selected = new();      // indexes of the ticked parameters
    public string[] Names;                  // the (possibly renamed) name of every parameter
    /// <summary>
    /// Only the Add button fills this, and only for rows that are enabled, ticked, have a non-zero
    /// status and have a trimmed, non-empty name that differs from the original ignoring case.
    /// </summary>
    public Dictionary<int, string> RenamedFrom = new(); // param index → ORIGINAL name when renamed (copy+delete old)

    private readonly List<CheckBox> _boxes = new();
    private readonly List<TextBox> _names = new();

    /// <summary>
    /// defs and status are parallel arrays read by the same index, so status needs at least
    /// defs.Length entries. projectNames only chooses the wording of the rename note and may be
    /// null.
    /// </summary>
    public SldParamsWindow(SldParamDef[] defs, int[] status, HashSet<string> projectNames = null)
    {
        // Captured before any editing, so every rename check compares against the names the dialog
        // opened with.
        string[] origNames = defs.Select(x => x.Name).ToArray();
        Title = "DRABEBEX — SLD parameters";
        Width = 580;
        SizeToContent = SizeToContent.Height;
        // Caps growth from SizeToContent at the work area, so a long list scrolls inside the
        // ScrollViewer instead of running off screen.
        MaxHeight = System.Windows.SystemParameters.WorkArea.Height - 20;
        ResizeMode = ResizeMode.CanResizeWithGrip; MinWidth = 420; MinHeight = 280;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var bg    = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24));
        var fg    = new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xDC));
        var fgDim = new SolidColorBrush(Color.FromRgb(0x96, 0x96, 0x96));
        var ctl   = new SolidColorBrush(Color.FromRgb(0x3E, 0x3E, 0x3E));
        var accent= new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD7));
        Background = bg;
        Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
        Util.AddDarkButtonStyle(Resources);
        // Parsed once at runtime and shared by every checkbox. Hover turns the border blue,
        // checking fills the box and shows the tick, and disabled rows drop to half opacity.
        var cbTemplate = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n" +
            "                                   xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"CheckBox\">\n" +
            "                    <StackPanel Orientation=\"Horizontal\" Background=\"Transparent\">\n" +
            "                      <Border x:Name=\"box\" Width=\"16\" Height=\"16\" CornerRadius=\"2\" VerticalAlignment=\"Center\"\n" +
            "                              Background=\"#2D2D2D\" BorderBrush=\"#7A7A7A\" BorderThickness=\"1\">\n" +
            "                        <Path x:Name=\"tick\" Data=\"M2.5,7 L5.5,10 L11,3.5\" Stroke=\"White\" StrokeThickness=\"2\"\n" +
            "                              HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" Visibility=\"Collapsed\"/>\n" +
            "                      </Border>\n" +
            "                      <ContentPresenter Margin=\"8,0,0,0\" VerticalAlignment=\"Center\"/>\n" +
            "                    </StackPanel>\n" +
            "                    <ControlTemplate.Triggers>\n" +
            "                      <Trigger Property=\"IsMouseOver\" Value=\"True\">\n" +
            "                        <Setter TargetName=\"box\" Property=\"BorderBrush\" Value=\"#0078D7\"/>\n" +
            "                      </Trigger>\n" +
            "                      <Trigger Property=\"IsChecked\" Value=\"True\">\n" +
            "                        <Setter TargetName=\"box\" Property=\"Background\" Value=\"#0078D7\"/>\n" +
            "                        <Setter TargetName=\"box\" Property=\"BorderBrush\" Value=\"#0078D7\"/>\n" +
            "                        <Setter TargetName=\"tick\" Property=\"Visibility\" Value=\"Visible\"/>\n" +
            "                      </Trigger>\n" +
            "                      <Trigger Property=\"IsEnabled\" Value=\"False\">\n" +
            "                        <Setter Property=\"Opacity\" Value=\"0.5\"/>\n" +
            "                      </Trigger>\n" +
            "                    </ControlTemplate.Triggers>\n" +
            "                  </ControlTemplate>");

        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(new TextBlock { Text = "Optional parameters for the Panel SLD text", FontSize = 15,
            FontWeight = System.Windows.FontWeights.SemiBold, Foreground = fg, Margin = new Thickness(0, 0, 0, 4) });
        stack.Children.Add(new TextBlock { Text = "Tick the ones you want. Each one is added only to the category shown under it, and any text left empty is simply not drawn. You can change a name in its box (it is remembered) - also for a parameter that is already added: type the new name, tick it and press Add; the new parameter gets the values of the old one and the old one is deleted. \"Don't ask again\" stops this window (Shift + click on Panel SLD opens it again).",
            TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = fgDim, Margin = new Thickness(0, 0, 0, 14) });
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            // Rows with status 2 start unticked and disabled, and every other row starts ticked.
            var cb = new CheckBox { Content = d.Name, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = fg, Template = cbTemplate, IsChecked = status[i] != 2, IsEnabled = status[i] != 2 };
            _boxes.Add(cb);
            stack.Children.Add(cb);
            // editable name box (also for already-present params - type a new name, tick it, press Add)
            var tb = new TextBox { Text = d.Name, Margin = new Thickness(22, 3, 0, 2), Padding = new Thickness(4, 2, 4, 2),
                Background = new SolidColorBrush(Color.FromRgb(0x2D, 0x2D, 0x2D)), Foreground = fg,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x5A, 0x5A, 0x5A)), CaretBrush = fg,
                ToolTip = "Parameter name — edit it to use your own name" };
            _names.Add(tb);
            stack.Children.Add(tb);
            // Status 2 and 1 get a fixed suffix and status 0 gets none; this suffix is restored
            // whenever the name box is back to an unchanged name.
            string note = status[i] == 2 ? "   ✔ already added" :
                          status[i] == 1 ? "   (exists — will be extended to its category)" : "";
            string bodyTxt = d.Desc + "\ne.g.  " + d.Example + "\nAdded to: " + d.Where;
            var noteTb = new TextBlock { Text = bodyTxt + note, TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = fgDim, Margin = new Thickness(22, 1, 0, 12) };
            stack.Children.Add(noteTb);
            // Per-iteration copies for the handler below, because a C# for-loop variable is shared
            // across iterations and a captured i would read defs.Length once the loop ends.
            int idx = i;
            string orig = origNames[i];
            var cbRow = cb;
            tb.TextChanged += (s0, e0) =>
            {
                string t = (tb.Text ?? "").Trim();
                // Trimmed and compared ignoring case, so " voltage " against an original "Voltage"
                // is not a change. Rows with status 0 never count as renamed, because their new
                // name is just used as typed.
                bool changed = status[idx] != 0 && t.Length > 0 && !t.Equals(orig, StringComparison.OrdinalIgnoreCase);
                // Only status 2 rows have their checkbox driven by the name. Status 1 rows keep
                // whatever tick the user set.
                if (status[idx] == 2)
                {
                    // already added - editing the name enables “add with the new name”, clearing disables it again
                    cbRow.IsEnabled = changed;
                    cbRow.IsChecked = changed;
                }
                // Without projectNames the "added as a NEW parameter" text is always shown, even
                // if the target name exists.
                string n2 = !changed ? note :
                    (projectNames != null && projectNames.Contains(t))
                        ? "   ➜ \"" + t + "\" exists - the values of \"" + orig + "\" are copied into it where it is empty, then \"" + orig + "\" is DELETED"
                        : "   ➜ \"" + t + "\" is added as a NEW parameter, the values of \"" + orig + "\" are copied into it, then \"" + orig + "\" is DELETED";
                noteTb.Text = bodyTxt + n2;
                // Editing can enable or disable a status 2 checkbox, so the Add button's state is
                // worked out again after each change.
                UpdateAddBtn();
            };
        }

        var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(18, 8, 18, 14) };
        var add  = new Button { Content = "Add selected", Padding = new Thickness(16, 5, 16, 5),
            Margin = new Thickness(0, 0, 8, 0), IsDefault = true, IsEnabled = status.Any(x => x != 2),
            Background = accent, Foreground = fg, BorderThickness = new Thickness(0) };
        var never = new Button { Content = "Don't ask again", Padding = new Thickness(16, 5, 16, 5),
            Margin = new Thickness(0, 0, 8, 0), Background = ctl, Foreground = fg, BorderThickness = new Thickness(0) };
        var skip  = new Button { Content = "Skip", Padding = new Thickness(16, 5, 16, 5),
            Margin = new Thickness(0, 0, 8, 0), Background = ctl, Foreground = fg, BorderThickness = new Thickness(0) };
        var cancel= new Button { Content = "Cancel", Padding = new Thickness(16, 5, 16, 5), IsCancel = true,
            Background = ctl, Foreground = fg, BorderThickness = new Thickness(0) };
        // Stored for UpdateAddBtn. The name boxes get their initial text before their handlers are
        // attached, so no handler runs before this assignment.
        _addBtn = add;
        // Names keeps the raw, untrimmed text of every box, ticked or not; trimming is used only
        // for the rename test.
        add.Click    += (s, e) => { Names = _names.Select(t => t.Text).ToArray();
                                    for (int i = 0; i < _boxes.Count; i++)
                                        if (_boxes[i].IsEnabled && _boxes[i].IsChecked == true)
                                        {
                                            Selected.Add(i);
                                            string nm = (Names[i] ?? "").Trim();
                                            if (status[i] != 0 && nm.Length > 0 && !nm.Equals(origNames[i], StringComparison.OrdinalIgnoreCase))
                                                RenamedFrom[i] = origNames[i];     // old parameter to remove after copying its values
                                        }
                                    // Pressing Add with nothing selected is reported as Skip, so
                                    // callers never get Add with an empty Selected list.
                                    Choice = Selected.Count > 0 ? SldParamChoice.Add : SldParamChoice.Skip; Close(); };
        // Skip and Don't ask again still keep the edited names, so callers can remember them
        // without adding anything.
        skip.Click   += (s, e) => { Names = _names.Select(t => t.Text).ToArray(); Choice = SldParamChoice.Skip; Close(); };
        never.Click  += (s, e) => { Names = _names.Select(t => t.Text).ToArray(); Choice = SldParamChoice.DontAsk; Close(); };
        // Names is not filled here, so after Cancel it stays null.
        cancel.Click += (s, e) => { Choice = SldParamChoice.Cancel; Close(); };
        btns.Children.Add(add); btns.Children.Add(skip); btns.Children.Add(never); btns.Children.Add(cancel);

        // custom chrome — logo header followed by the dialog body
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
        var root = Util.WrapWithLogo(scroll, showButtons: true);
        // The attached Dock value only takes effect if the wrapper's root is a DockPanel;
        // inserting at index 1 places the buttons right after the wrapper's first child.
        System.Windows.Controls.DockPanel.SetDock(btns, System.Windows.Controls.Dock.Bottom);
        root.Children.Insert(1, btns);
        Content = root;
    }

    private Button _addBtn;

    /// <summary>
    /// Enabled when any row's checkbox is enabled, ticked or not. A press with nothing ticked still
    /// ends as Skip through the Add handler.
    /// </summary>
    private void UpdateAddBtn()
    {
        if (_addBtn != null) _addBtn.IsEnabled = _boxes.Any(b => b.IsEnabled);
    }
}

/// <summary>A tiny WPF input box asking how many copies of the placeholder sheets to make.</summary>
internal class SgPhCopiesDialog : Window
{
    private readonly TextBox _tx;

    /// <summary>The number of copies the user asked for (1 when left as is, at most 200).</summary>
    public int Count { get; private set; } = 1;

    /// <summary>
    /// Shows a single number box prefilled with 1 and puts the parsed, clamped value in Count when
    /// Duplicate is pressed.
    /// </summary>
    public SgPhCopiesDialog()
    {
        Title = "Duplicate Placeholder Sheets";
        Width = 320; Height = 150; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        // CenterOwner centres on the window set as Owner, which the caller sets before showing.
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = SgUi.BG;

        var panel = new StackPanel { Margin = new Thickness(14) };
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(SgUi.Lbl("Number of Copies:"));
        _tx = SgUi.Txt(60);
        _tx.Text = "1";
        _tx.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(_tx);
        panel.Children.Add(row);

        var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var ok = SgUi.Btn("Duplicate", true);
        var cancel = SgUi.Btn("Cancel", false);
        ok.Click += (s, e) => {
            int n;
            // Empty, non-numeric, zero or negative input falls back to 1. For example "abc" gives
            // 1 and "-3" gives 1.
            if (!int.TryParse((_tx.Text ?? "").Trim(), out n) || n < 1) n = 1;
            // Caps the result, so "350" gives 200 while "12" stays 12.
            Count = Math.Min(n, 200);
            // Setting DialogResult closes a window shown with ShowDialog, and ShowDialog then
            // returns true. Doing this on a window opened with Show raises
            // InvalidOperationException.
            DialogResult = true;
        };
        // Count keeps its last value, which is 1 unless Duplicate set it first, so callers check
        // the dialog result before reading Count.
        cancel.Click += (s, e) => { DialogResult = false; };
        // Cancel is added first, so Duplicate ends up as the rightmost button.
        btns.Children.Add(cancel);
        btns.Children.Add(ok);
        panel.Children.Add(btns);
        Content = panel;
    }
}
