/*
 * A WPF dialog asks once for the view name and the horizontal and vertical gaps used when several
 * panels are drawn into one draft view, and offers two either/or choices stored through SldShow.
 * The name and gaps start from the values saved the last time Draw was pressed, read from
 * PanelSldLiveWindow.NameFile and GapFile. Draw copies the typed values into ViewName, GapX and
 * GapY, saves them back to those files and closes with DialogResult true. Cancel closes without
 * touching the public fields or the files, so callers should read the fields only after a true
 * result.
 */
using System;
using System.IO;
using RevitTask = Autodesk.Revit.DB.Plumbing.Pipe;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace DRABEBEX
{
    // "Draw N panels" asks for a view name ONCE and gives them all a gap.
    internal class CtDrawDialog : System.Windows.Window
    {
        private System.Windows.Controls.TextBox _name, _gx, _gy;
        public string ViewName = "";
        /// <summary>
        /// Both gaps start at 30 and keep that value unless Draw is pressed, where they are parsed
        /// from the text boxes.
        /// </summary>
        public double GapX = 30, GapY = 30;
        public CtDrawDialog(int count)
        {
            Title = "DRABEBEX — Draw " + count + " panels";
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            Background = SpTheme.BG;
            Foreground = SpTheme.TEXT;
            FontSize = 11;
            Util.AddDarkButtonStyle(Resources);
            // Defaults for when nothing is saved or the saved values can't be read; the two reads
            // below only replace them on success.
            string nextName = "SLD - PART1", gx = "30", gy = "30";
            // the name the user last used - they are drawing the next part of
            // the same job, so it defaults to that
            try
            {
                if (System.IO.File.Exists(PanelSldLiveWindow.NameFile))
                {
                    string v = System.IO.File.ReadAllText(PanelSldLiveWindow.NameFile).Trim();
                    // An empty saved name is ignored, and so is "SLD - Multiple Panels", which
                    // falls back to "SLD - PART1"; any other saved text is shown as it stands.
                    if (v.Length > 0 && v != "SLD - Multiple Panels") nextName = v;
                }
            }
            catch { }
            // the gap the user last used, so repeated draws stay the same
            try
            {
                if (System.IO.File.Exists(PanelSldLiveWindow.GapFile))
                {
                    string[] g = System.IO.File.ReadAllLines(PanelSldLiveWindow.GapFile);
                    // The gap file holds the horizontal gap on its first line and the vertical gap
                    // on its second; with only one line the vertical gap stays "30".
                    if (g.Length > 0) gx = g[0].Trim();
                    if (g.Length > 1) gy = g[1].Trim();
                }
            }
            catch { }
            var root = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(14) };
            root.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = count + " panels will be drawn together in ONE draft view.",
                Foreground = SpTheme.SUB,
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            });
            root.Children.Add(new System.Windows.Controls.TextBlock { Text = "View name", Foreground = SpTheme.SUB, Margin = new System.Windows.Thickness(0, 0, 0, 3) });
            _name = SpTheme.MakeTextBox(""); _name.Width = 300; _name.Text = nextName;
            _name.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _name.ToolTip = "Name of the draft view (a number is added if the name already exists)";
            root.Children.Add(_name);
            // gap between the panels, horizontal / vertical
            var gapRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 10, 0, 0)
            };
            var gxBox = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 12, 0) };
            gxBox.Children.Add(new System.Windows.Controls.TextBlock { Text = "Gap horizontal (mm)", Foreground = SpTheme.SUB, Margin = new System.Windows.Thickness(0, 0, 0, 3) });
            _gx = SpTheme.MakeTextBox(""); _gx.Width = 110; _gx.Text = gx;
            gxBox.Children.Add(_gx);
            var gyBox = new System.Windows.Controls.StackPanel();
            gyBox.Children.Add(new System.Windows.Controls.TextBlock { Text = "Gap vertical (mm)", Foreground = SpTheme.SUB, Margin = new System.Windows.Thickness(0, 0, 0, 3) });
            _gy = SpTheme.MakeTextBox(""); _gy.Width = 110; _gy.Text = gy;
            gyBox.Children.Add(_gy);
            gapRow.Children.Add(gxBox);
            gapRow.Children.Add(gyBox);
            root.Children.Add(gapRow);
            // the two options for the draw
            Func<string, string, string, string, string, string, Action<bool>, Func<bool>,
                System.Windows.Controls.StackPanel> pair = (label, tipA, txtA, tipB, txtB, key,
                    setter, getter) =>
            {
                var box = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
                box.Children.Add(new System.Windows.Controls.TextBlock { Text = label, Foreground = SpTheme.SUB, Margin = new System.Windows.Thickness(0, 0, 0, 3) });
                var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                var a = new System.Windows.Controls.Button { Template = Util.MakeToggleButtonTemplate(), Content = txtA, ToolTip = tipA,
                    Padding = new System.Windows.Thickness(14, 3, 14, 3), Margin = new System.Windows.Thickness(0, 0, 4, 0),
                    BorderThickness = new System.Windows.Thickness(0), Foreground = SpTheme.TEXT, Cursor = System.Windows.Input.Cursors.Hand };
                var b = new System.Windows.Controls.Button { Template = Util.MakeToggleButtonTemplate(), Content = txtB, ToolTip = tipB,
                    Padding = new System.Windows.Thickness(14, 3, 14, 3),
                    BorderThickness = new System.Windows.Thickness(0), Foreground = SpTheme.TEXT, Cursor = System.Windows.Input.Cursors.Hand };
                Action show = () =>
                {
                    // The highlight comes from the getter rather than from the button clicked, so
                    // it shows the stored value: true lights the first button, false the second.
                    bool t = getter();
                    a.Background = t ? SpTheme.ACCENT : SpTheme.CARD;
                    b.Background = t ? SpTheme.CARD : SpTheme.ACCENT;
                };
                a.Click += (s, e) => { setter(true); show(); };
                b.Click += (s, e) => { setter(false); show(); };
                // Called once at build time so the buttons show the stored choice as soon as the
                // dialog opens.
                show();
                row.Children.Add(a);
                row.Children.Add(b);
                box.Children.Add(row);
                return box;
            };
            // True means Tree, false means each panel on its own; GetOr is given true here.
            root.Children.Add(pair("If some panels feed each other",
                "The main panel on top, the panels it feeds below it, joined with lines", "Tree",
                "Every panel on its own in a grid, no lines between them", "Each on its own",
                "SldTree", v => SldShow.Set("SldTree", v), () => SldShow.GetOr("SldTree", true)));
            // True means Replace, false means New copy; GetOr is given true here as well.
            root.Children.Add(pair("If a view with this name already exists",
                "Replace removes only what DRABEBEX drew in that view - anything you added by hand stays",
                "Replace", "Draw a new view (a number is added to the name)", "New copy",
                "SldReplace", v => SldShow.Set("SldReplace", v), () => SldShow.GetOr("SldReplace", true)));
            var btns = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 14, 0, 0)
            };
            var ok = SpTheme.MakeButton("Draw", SpTheme.ACCENT, 80);
            // With IsDefault, Enter presses Draw; with IsCancel below, Esc closes the dialog with
            // a false result and nothing is saved.
            ok.IsDefault = true;
            var cancel = SpTheme.MakeButton("Cancel", SpTheme.CARD, 80);
            cancel.IsCancel = true;
            ok.Click += (s, e) =>
            {
                // The public fields are filled before anything is written, so a failed save still
                // hands the typed values to the caller.
                ViewName = (_name.Text ?? "").Trim();
                // Each gap is parsed by PanelSldLiveWindow.ParseGap with 30 passed as the second
                // argument, the same value the fields start at.
                GapX = PanelSldLiveWindow.ParseGap(_gx.Text, 30);
                GapY = PanelSldLiveWindow.ParseGap(_gy.Text, 30);
                // remember the name and the gap for the next ones
                try
                {
                    // Creates the folder of NameFile first so the writes don't fail when it
                    // doesn't exist yet.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PanelSldLiveWindow.NameFile));
                    System.IO.File.WriteAllText(PanelSldLiveWindow.NameFile, ViewName);
                    // The raw box texts are saved, not the parsed numbers, so the next dialog
                    // shows exactly what was typed.
                    System.IO.File.WriteAllLines(PanelSldLiveWindow.GapFile, new[] { _gx.Text ?? "", _gy.Text ?? "" });
                }
                catch { }
                // Setting DialogResult on a window shown as a dialog closes it and returns true to
                // the caller.
                DialogResult = true;
            };
            btns.Children.Add(ok);
            btns.Children.Add(cancel);
            root.Children.Add(btns);
            Content = root;
            // Focusing and selecting the remembered name lets the user type over it at once, or
            // press Enter to keep it.
            Loaded += (s, e) => { _name.Focus(); _name.SelectAll(); };
        }
    }
}
