/*
 * A button that opens a popup list of checkable names and keeps the ticked names in Selected,
 * raising Changed whenever the selection changes. SetAvailable supplies the names, drops ticks
 * that are no longer listed and rebuilds the checkboxes only when something changed. A Clear
 * button in the popup empties the selection. UpdateText keeps the button label, the open/closed
 * arrow and the tooltip in step with Selected and the popup state.
 */
using System;
using System.IO;
using System.Linq;
using RevitTask = Autodesk.Revit.DB.Plumbing.Pipe;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using WpfPath = System.Windows.Shapes.Path;

namespace DRABEBEX
{
    // "Select panel faster" - a control that picks from a list with a plain
    // LEFT-CLICK (no right-click), like a dropdown but with checkable items.
    // A click outside the open list also dismisses it (StaysOpen=false).
    internal class CtMultiPick : System.Windows.Controls.Button
    {
        private readonly string _allText;
        private readonly System.Windows.Controls.StackPanel _items = new System.Windows.Controls.StackPanel();
        private readonly System.Windows.Controls.Primitives.Popup _pop;
        private System.Collections.Generic.List<string> _avail = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Matching ignores case, so "DB-1" and "db-1" count as the same name.
        /// </summary>
        public readonly System.Collections.Generic.HashSet<string> Selected =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        public event System.Action Changed;
        /// <summary>
        /// Time the popup last closed; the Click handler uses it to tell a real click from one that
        /// only dismissed the popup.
        /// </summary>
        private DateTime _closedAt = DateTime.MinValue;

        public CtMultiPick(string allText)
        {
            _allText = allText;
            Background = SpTheme.CARD;
            Foreground = SpTheme.TEXT;
            BorderThickness = new System.Windows.Thickness(0);
            Height = 26;
            FontSize = 11;
            Cursor = System.Windows.Input.Cursors.Hand;
            Template = Util.MakeDarkButtonTemplate(SpTheme.CARD, SpTheme.TEXT, SpTheme.CARD, SpTheme.SUB);

            // the "All" option - clears all the ticks
            var all = SpTheme.MakeButton("Clear  (show all)", SpTheme.ACCENT, 0);
            all.Height = 24;
            all.Margin = new System.Windows.Thickness(0, 0, 0, 4);
            all.Click += (s, e) =>
            {
                // Returns early when nothing is ticked, so Changed is raised only for a real
                // change.
                if (Selected.Count == 0) return;
                Selected.Clear();
                Refill(); UpdateText();
                // Copying the event to a local first means a handler removed in between can't turn
                // the call into a null call.
                var ch = Changed; if (ch != null) ch();
            };
            var scroll = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                MaxHeight = 280,
                Content = _items
            };
            var pop = new System.Windows.Controls.Border
            {
                Background = SpTheme.PANEL,
                BorderBrush = SpTheme.BORDER,
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(6),
                MinWidth = 150,
                Child = new System.Windows.Controls.StackPanel { Children = { all, scroll } }
            };
            pop.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            _pop = new System.Windows.Controls.Primitives.Popup
            {
                StaysOpen = false,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                PlacementTarget = this,
                Child = pop,
                AllowsTransparency = false
            };
            // Closing records the time and flips the arrow back to closed; opening refreshes the
            // arrow too.
            _pop.Closed += (s, e) => { _closedAt = DateTime.UtcNow; UpdateText(); };
            _pop.Opened += (s, e) => UpdateText();

            // plain left-click opens / closes the list (no right-click needed)
            Click += (s, e) =>
            {
                // A click while the list is still open closes it.
                if (_pop.IsOpen) { _pop.IsOpen = false; return; }
                // With StaysOpen false, pressing this button while the list is open closes it
                // first, then Click arrives a few milliseconds later; without this 300 ms guard it
                // would reopen the list at once.
                if ((DateTime.UtcNow - _closedAt).TotalMilliseconds < 300) return;
                // The list is at least as wide as the button, and never narrower than 150.
                _pop.MinWidth = Math.Max(ActualWidth, 150);
                _pop.IsOpen = true;
            };

            UpdateText();
        }

        public void SetAvailable(System.Collections.Generic.List<string> avail)
        {
            // Counts are compared first, so lists of different length skip the element-by-element
            // check.
            bool changed = avail.Count != _avail.Count
                || !avail.SequenceEqual(_avail);
            _avail = avail;
            // drop selections that no longer exist, then refill only when it changed
            int before = Selected.Count;
            // Removes ticks whose names are not in the new list, comparing without case to match
            // Selected.
            Selected.RemoveWhere(x => !_avail.Contains(x, System.StringComparer.OrdinalIgnoreCase));
            // Rebuilds only if the names or the ticks changed, so an unchanged call leaves the
            // checkboxes as they are.
            if (changed || before != Selected.Count) Refill();
            UpdateText();
        }

        private void Refill()
        {
            _items.Children.Clear();
            foreach (var name in _avail)
            {
                var n = name;
                var cb = new System.Windows.Controls.CheckBox
                {
                    Content = n,
                    IsChecked = Selected.Contains(n),
                    Foreground = SpTheme.TEXT,
                    FontSize = 11,
                    Margin = new System.Windows.Thickness(0, 2, 0, 2)
                };
                cb.Click += (s, e) =>
                {
                    // Each checkbox adds or removes only its own name, then refreshes the label
                    // and raises Changed.
                    if (cb.IsChecked == true) Selected.Add(n); else Selected.Remove(n);
                    UpdateText();
                    var ch = Changed; if (ch != null) ch();
                };
                _items.Children.Add(cb);
            }
            // An empty list shows "(nothing)" instead of a blank popup.
            if (_avail.Count == 0)
                _items.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "(nothing)",
                    Foreground = SpTheme.SUB,
                    Margin = new System.Windows.Thickness(2)
                });
        }

        private void UpdateText()
        {
            // No ticks show the all text, one tick shows that name, and three ticks show "3
            // selected".
            string label = Selected.Count == 0 ? _allText
                : Selected.Count == 1 ? Selected.First()
                : Selected.Count + " selected";
            Content = label + "  " + ((_pop != null && _pop.IsOpen) ? "▴" : "▾");
            // With ticks, the tooltip lists every selected name joined by commas.
            ToolTip = Selected.Count == 0
                ? _allText + " - click to tick one or more"
                : string.Join(", ", Selected);
        }
    }
}
