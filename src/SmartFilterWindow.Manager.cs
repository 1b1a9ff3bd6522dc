/*
 * Builds the manager view, with two scrollable columns listing the document's saved selection sets
 * and its rule-based parameter filters, and holds the window's shared colour, file-path and
 * palette fields. RefreshManager clears and rebuilds both lists from the active Revit document.
 * Each list item is one BuildMgrRow card whose Select, Edit and Delete buttons capture the item's
 * name or element id. Those buttons look the element up again when clicked, so a card built before
 * a change still acts on the document's current state. Work that touches Revit goes through Run,
 * and the lists are rebuilt after each delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Color = Autodesk.Revit.DB.Color;
using Grid = System.Windows.Controls.Grid;

namespace DRABEBEX
{
    internal partial class SmartFilterWindow : Window
    {
        /// <summary>
        /// Makes one titled column as a DockPanel. The header is docked to the top and the
        /// ScrollViewer, added last, fills the remaining height. The StackPanel inside the scroller
        /// comes back through host so the caller can fill it with rows later. When extraBtn is
        /// given, it gets a 6-unit right margin and sits left of Refresh.
        /// </summary>
        private UIElement BuildMgrColumn(string title, Action refreshAction, out StackPanel host, Button extraBtn = null)
        {
            var col = new DockPanel { Background = C_BG };

            var header = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var lbl = new TextBlock { Text = title, Foreground = C_ORANGE, FontWeight = FontWeights.Bold, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
            Grid.SetColumn(lbl, 0); header.Children.Add(lbl);
            var btn = MgrMiniBtn("Refresh", C_BTN, C_TEXT);
            // The app argument is ignored; the refresh delegate only runs inside Run.
            btn.Click += (s, e) => Run(app => refreshAction());
            var btnRow = new StackPanel { Orientation = Orientation.Horizontal };
            if (extraBtn != null)
            {
                extraBtn.Margin = new Thickness(0, 0, 6, 0);
                btnRow.Children.Add(extraBtn);
            }
            btnRow.Children.Add(btn);
            Grid.SetColumn(btnRow, 1); header.Children.Add(btnRow);
            DockPanel.SetDock(header, Dock.Top);
            col.Children.Add(header);

            var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = C_PANEL };
            sv.Content = host = new StackPanel { Margin = new Thickness(4) };
            col.Children.Add(sv);
            return col;
        }

        /// <summary>
        /// Rebuilds both lists, saved selections first and then rule filters.
        /// </summary>
        private void RefreshManager() { RefreshMgrSelections(); RefreshMgrRuleFilters(); }

        private void RefreshMgrSelections()
        {
            // A null host means that column has not been built, so there is nothing to fill.
            if (_mgrSelHost == null) return;
            // The list is cleared before the document check, so with no document the column is
            // left empty rather than stale.
            _mgrSelHost.Children.Clear();
            if (_doc == null) { Status("No active document."); return; }

            // Sorts by name with the default string comparer, while the rule-filter list sorts
            // ordinal and case-insensitive.
            var sets = new FilteredElementCollector(_doc).OfClass(typeof(SelectionFilterElement))
                .Cast<SelectionFilterElement>().OrderBy(x => x.Name).ToList();

            // The hint row is the only child when no sets exist, and the status still reports "0
            // saved selection(s)".
            if (sets.Count == 0)
                _mgrSelHost.Children.Add(MgrEmptyRow("No saved selections yet. Use \"Save Selection\" in the Filter tab first."));

            foreach (var sfe in sets)
                _mgrSelHost.Children.Add(BuildMgrSelectionRow(sfe));

            Status(sets.Count + " saved selection(s).");
        }

        private UIElement BuildMgrSelectionRow(SelectionFilterElement sfe)
        {
            // Both counts stay 0 if reading the ids or their elements throws, and the row is still
            // built. Ids whose element is gone or has no category are skipped for the category
            // count. For example, 5 ids made of 3 walls, 1 door and 1 missing element give "5
            // element(s) · 2 categories".
            int elemCount = 0, catCount = 0;
            try
            {
                var ids = sfe.GetElementIds();
                elemCount = ids.Count;
                catCount  = ids.Select(i => _doc.GetElement(i)).Where(x => x != null && x.Category != null)
                               .Select(x => x.Category.Name).Distinct().Count();
            }
            catch { }
            // The name is captured because the click handlers find the set again by name rather
            // than holding the element from build time.
            string name = sfe.Name;

            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = name, Foreground = C_TEXT, FontWeight = FontWeights.SemiBold, FontSize = 11.5,
                                              TextTrimming = TextTrimming.CharacterEllipsis });
            // Only a count of exactly 1 gets "category"; 0 and 2 or more get "categories".
            info.Children.Add(new TextBlock { Text = elemCount + " element(s) · " + catCount + " categor" + (catCount == 1 ? "y" : "ies"),
                                              Foreground = C_DIM, FontSize = 10 });

            var selBtn = MgrMiniBtn("Select", C_ORANGE, Brushes.White);
            selBtn.Click += (s, e) => Run(app =>
            {
                // The set is found again by exact, case-sensitive name match at click time, so a
                // set deleted or renamed after the row was built gives the not-found status
                // instead of acting on a stale element.
                var fresh = new FilteredElementCollector(_doc).OfClass(typeof(SelectionFilterElement))
                    .Cast<SelectionFilterElement>().FirstOrDefault(x => x.Name == name);
                if (fresh == null) { Status("Selection not found (was it deleted?)."); return; }
                var ids = fresh.GetElementIds();
                // An empty set leaves the current Revit selection untouched and only reports it.
                if (ids.Count == 0) { Status("Saved selection \"" + name + "\" is empty."); return; }
                app.ActiveUIDocument.Selection.SetElementIds(ids);
                Status(ids.Count + " element(s) from \"" + name + "\" selected in Revit.");
            });

            var editBtn = MgrMiniBtn("Edit", C_BTN, C_TEXT);
            editBtn.Click += (s, e) =>
            {
                // The tab is switched first; then, inside Run, the saved-selection names are
                // reloaded before the checks are set, so the matching row exists to be checked.
                GoToTab(5);
                Run(app =>
                {
                    LoadSavedSelectionNames();
                    foreach (var r in _selRows)
                        r.IsChecked = string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase);
                    RescanSelectionsSource();
                });
            };

            var delBtn = MgrMiniBtn("Delete", C_RED, C_TEXT);
            delBtn.Click += (s, e) =>
            {
                // Nothing is deleted unless the user answers Yes.
                if (DrabebexMsg.Box("Delete saved selection '" + name + "'?", "Confirm",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                Run(app =>
                {
                    var fresh = new FilteredElementCollector(_doc).OfClass(typeof(SelectionFilterElement))
                        .Cast<SelectionFilterElement>().FirstOrDefault(x => x.Name == name);
                    // If no set has this name any more, nothing happens and no status is shown.
                    if (fresh == null) return;
                    // Deleting needs an open transaction; it is committed before the list is
                    // rebuilt, so the rebuilt list no longer holds the deleted set.
                    using (var t = new Transaction(_doc, "DRABEBEX Smart Filter – Delete Saved Selection"))
                    { t.Start(); _doc.Delete(fresh.Id); t.Commit(); }
                    RefreshMgrSelections();
                    // Also reloads the name list used by the Edit tab, keeping it in step with the
                    // document.
                    LoadSavedSelectionNames();
                    Status("Deleted \"" + name + "\".");
                });
            };

            return BuildMgrRow(info, selBtn, editBtn, delBtn);
        }

        private void RefreshMgrRuleFilters()
        {
            if (_mgrRuleHost == null) return;
            _mgrRuleHost.Children.Clear();
            if (_doc == null) { Status("No active document."); return; }

            var filters = new FilteredElementCollector(_doc).OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();

            // As with selections, the hint row stands alone and the status reports 0.
            if (filters.Count == 0)
                _mgrRuleHost.Children.Add(MgrEmptyRow("No rule-based filters in this project. Create them in Revit (View > Filters)."));

            foreach (var pf in filters)
                _mgrRuleHost.Children.Add(BuildMgrRuleRow(pf));

            Status(filters.Count + " rule-based filter(s).");
        }

        private UIElement BuildMgrRuleRow(ParameterFilterElement pf)
        {
            string name = pf.Name;
            int catCount = 0;
            // If reading the categories throws, the row shows 0 categories.
            try { catCount = pf.GetCategories().Count; } catch { }

            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = name, Foreground = C_TEXT, FontWeight = FontWeights.SemiBold, FontSize = 11.5,
                                              TextTrimming = TextTrimming.CharacterEllipsis });
            info.Children.Add(new TextBlock { Text = catCount + " categor" + (catCount == 1 ? "y" : "ies"),
                                              Foreground = C_DIM, FontSize = 10 });

            var selBtn = MgrMiniBtn("Select", C_ORANGE, Brushes.White);
            selBtn.Click += (s, e) => Run(app =>
            {
                // Looks the filter up again by id; the as-cast gives null when the id no longer
                // resolves to a ParameterFilterElement.
                var fresh = _doc.GetElement(pf.Id) as ParameterFilterElement;
                if (fresh == null) { Status("Filter not found (was it deleted?)."); return; }
                var view = app.ActiveUIDocument.ActiveView;
                // Only instances in the active view are tested, not element types, so the result
                // is limited to what that view holds.
                var viewEls = new FilteredElementCollector(_doc, view.Id)
                    .WhereElementIsNotElementType().ToElementIds();
                var ids = PassRevitFilter(fresh, viewEls);
                // With no passing element, the Revit selection is left as it was.
                if (ids.Count == 0) { Status("No element in the current view passes \"" + name + "\"."); return; }
                app.ActiveUIDocument.Selection.SetElementIds(ids);
                Status(ids.Count + " element(s) passing \"" + name + "\" selected in Revit.");
            });

            var editBtn = MgrMiniBtn("Edit", C_BTN, C_TEXT);
            editBtn.Click += (s, e) =>
            {
                // Reloads the rule-filter names inside Run, checks the row whose name matches
                // ignoring case, then calls OnRfChecksChanged so the tab reacts to the new checks.
                GoToTab(6);
                Run(app =>
                {
                    LoadRuleFilterNamesCore();
                    foreach (var r in _rfRows)
                        r.IsChecked = string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase);
                    OnRfChecksChanged();
                });
            };

            var delBtn = MgrMiniBtn("Delete", C_RED, C_TEXT);
            delBtn.Click += (s, e) =>
            {
                if (DrabebexMsg.Box("Delete the Revit filter '" + name + "'? It is also removed from every view / template that uses it.",
                    "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                Run(app =>
                {
                    // Deletes by the id captured when the row was built, then rebuilds this list
                    // and reloads the Edit tab's names.
                    using (var t = new Transaction(_doc, "DRABEBEX Smart Filter – Delete Rule Filter"))
                    { t.Start(); _doc.Delete(pf.Id); t.Commit(); }
                    RefreshMgrRuleFilters();
                    LoadRuleFilterNamesCore();
                    Status("Deleted rule filter \"" + name + "\".");
                });
            };

            return BuildMgrRow(info, selBtn, editBtn, delBtn);
        }

        /// <summary>
        /// Counts the rules whose ParamName is not blank, recursing through nested sets. For
        /// example, a set with 3 rules, one with a blank name, and one nested set with 2 named
        /// rules gives 2 + 2 = 4. A null set or null lists count as 0.
        /// </summary>
        private int MgrCountRules(SfSavedSet set)
        {
            if (set == null) return 0;
            int n = set.Rules != null ? set.Rules.Count(r => !string.IsNullOrWhiteSpace(r.ParamName)) : 0;
            if (set.Sets != null)
                foreach (var ns in set.Sets) n += MgrCountRules(ns);
            return n;
        }

        // A single manager row: info on the left, buttons on the right.
        private UIElement BuildMgrRow(UIElement info, params Button[] buttons)
        {
            // The info takes the star column and the buttons take an auto column, so long names
            // are trimmed with an ellipsis instead of pushing the buttons out.
            var border = new Border { Background = C_ROW, BorderBrush = C_BORDER, BorderThickness = new Thickness(1),
                                      CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 0, 6),
                                      Padding = new Thickness(8, 6, 8, 6) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(info, 0); grid.Children.Add(info);
            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            for (int i = 0; i < buttons.Length; i++)
            {
                // A 6-wide spacer goes between buttons but not before the first, so three buttons
                // become button, spacer, button, spacer, button.
                if (i > 0) btnRow.Children.Add(new Border { Width = 6 });
                btnRow.Children.Add(buttons[i]);
            }
            Grid.SetColumn(btnRow, 1); grid.Children.Add(btnRow);
            border.Child = grid;
            return border;
        }

        private static UIElement MgrEmptyRow(string text)
        {
            // Wraps text so long hints stay inside the narrow column.
            return new TextBlock { Text = text, Foreground = C_DIM, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
        }

        private static Button MgrMiniBtn(string text, SolidColorBrush bg, Brush fg)
        {
            // A zero border thickness and a hand cursor give the flat link-like buttons used in
            // every manager row and column header.
            return new Button { Content = text, Background = bg, Foreground = fg,
                                BorderThickness = new Thickness(0), Padding = new Thickness(10, 4, 10, 4),
                                FontSize = 10.5, Cursor = Cursors.Hand };
        }

        // ── Whole-window palette (Dark theme only) ───────────────────────────
        // Dark grey rows and panels with a blue accent.
        private static readonly SolidColorBrush C_BG      = Util.Rgb(24, 24, 26);     // dark bg
        private static readonly SolidColorBrush C_PANEL   = Util.Rgb(32, 32, 35);     // panels / scroll
        private static readonly SolidColorBrush C_HEADER  = Util.Rgb(18, 18, 20);     // header strip
        private static readonly SolidColorBrush C_INPUT   = Util.Rgb(42, 42, 46);     // search boxes
        private static readonly SolidColorBrush C_BTN     = Util.Rgb(52, 52, 56);     // secondary buttons
        /// <summary>
        /// In this file, used for column titles and the background of the Select buttons.
        /// </summary>
        private static readonly SolidColorBrush C_ORANGE  = Util.Rgb(45, 130, 220);   // accent #2D82DC
        private static readonly SolidColorBrush C_ORANGE2 = Util.Rgb(30, 100, 180);   // accent hover #1E64B4
        private static readonly SolidColorBrush C_BLUE    = Util.Rgb(52, 120, 200);   // accent-alt
        private static readonly SolidColorBrush C_GREEN   = Util.Rgb(90, 170, 90);
        private static readonly SolidColorBrush C_TEXT    = Util.Rgb(224, 224, 226);  // primary text
        /// <summary>
        /// Secondary text, such as the count lines under each row name and the empty-list hints.
        /// </summary>
        private static readonly SolidColorBrush C_DIM     = Util.Rgb(140, 140, 146);  // secondary text
        private static readonly SolidColorBrush C_BORDER  = Util.Rgb(58, 58, 64);     // borders / separators
        private static readonly SolidColorBrush C_ROWALT  = Util.Rgb(28, 28, 31);     // zebra row shade
        /// <summary>
        /// Fill of each manager row card built by BuildMgrRow.
        /// </summary>
        private static readonly SolidColorBrush C_ROW     = Util.Rgb(38, 38, 42);     // row surface
        /// <summary>
        /// Background of the Delete buttons.
        /// </summary>
        private static readonly SolidColorBrush C_RED     = Util.Rgb(120, 40, 40);     // destructive buttons
        /// <summary>
        /// Settings files sit under the user's roaming application data in a DRABEBEX folder.
        /// </summary>
        private static readonly string ProfilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "SmartFilterProfiles.json");
        /// <summary>
        /// Stored in the same application-data folder as the profiles file, under its own file
        /// name.
        /// </summary>
        private static readonly string RampsPath    = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "SmartFilterRamps.json");
        // Built-in ramp names.
        private static readonly string[] _builtInRampNames = new[] { "Gradient 1", "Gradient 2", "Gradient 3", "Gradient 4" };
        /// <summary>
        /// Also stored in the same folder, as a separate JSON file.
        /// </summary>
        private static readonly string GDriveTokenPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "gdrive_token.json");

        // Distinct, high-contrast colours.
        private static readonly Autodesk.Revit.DB.Color[] _visPalette = new Autodesk.Revit.DB.Color[] {
            new Autodesk.Revit.DB.Color(230, 126, 34), new Autodesk.Revit.DB.Color(52, 152, 219),
            new Autodesk.Revit.DB.Color( 46, 204,113), new Autodesk.Revit.DB.Color(231,  76, 60),
            new Autodesk.Revit.DB.Color(155,  89,182), new Autodesk.Revit.DB.Color(241, 196, 15),
            new Autodesk.Revit.DB.Color( 26, 188,156), new Autodesk.Revit.DB.Color(149, 165,166),
            new Autodesk.Revit.DB.Color(211, 84,  0),  new Autodesk.Revit.DB.Color( 41, 128,185),
            new Autodesk.Revit.DB.Color( 39, 174, 96), new Autodesk.Revit.DB.Color(192, 57, 43),
        };
        /// <summary>
        /// One static instance shared by every window of this class; a request that takes longer
        /// than 30 seconds is cancelled.
        /// </summary>
        private static readonly HttpClient _gHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private partial class SfViewPickerDialog : Window
        {
            /// <summary>
            /// Set only at construction, because the field is readonly.
            /// </summary>
            private readonly List<View> _allViews;
            private System.Windows.Controls.TextBox _txSearch;
            private StackPanel _listHost;
        }
    }
}
