/*
 * Shows a Revit panel that gathers the elements of the whole model or the active view, together
 * with the distinct element types they use. It builds one sorted list of parameter names from
 * them, kept apart as instance and type entries, and lets the user narrow that list by kind and
 * name. For the chosen parameter it finds elements whose displayed value contains some text,
 * selects the matches in the active view, or adds a prefix or suffix, sets a value or clears it
 * across the targets. Reload fills the shared `_instances`, `_types` and `_items` collections, and
 * every handler reads from them. `_found` holds the last Find result, and selecting another
 * parameter, clearing the inputs or reloading resets it to null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Grid = System.Windows.Controls.Grid;
using Binding = System.Windows.Data.Binding;

namespace DRABEBEX
{
    // ONE PARAMETER — pick a parameter, filter by value, edit in bulk.
    //
    //   • The parameter list is built ONCE (model reload) and kept in an
    //     ObservableCollection with a group filter bound to a combo-box —
    //     picking Type/Instance or typing in the search box only refreshes
    //     the view, nothing is rebuilt.
    //   • Element reads go through the API directly.
    //   • Prefix/Suffix and the value edits run over the Find'd subset (or all
    //     elements of the parameter) inside ONE Transaction wrapped in a
    //     try/catch that ROLLS BACK on an exception.
    internal class SpOneParamPanel
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// Host callbacks for status text, percent progress and "data changed"; the constructor
        /// swaps a null callback for an empty delegate so every call site can invoke them without a
        /// check.
        /// </summary>
        private readonly Action<string> _status;
        private readonly Action<int> _progress;
        private readonly Action _changed;

        /// <summary>
        /// The only store behind the parameter list: Reload clears and refills it, and `_view`
        /// filters it without copying.
        /// </summary>
        private ObservableCollection<SpOpParam> _items = new ObservableCollection<SpOpParam>();
        private ICollectionView _view;
        private ListBox _lst;
        private RadioButton _rbModel;
        private RadioButton _rbView;
        private ComboBox _cmbKind;
        /// <summary>
        /// Holds "All", "Instance" or "Type", set from the combo index and compared as a string by
        /// ItemFilter and the two kind buttons.
        /// </summary>
        private string _kind = "All";
        private TextBox _txSearch, _txFilter, _txPrefix, _txSuffix, _txValue;
        private CheckBox _chkCase;
        private TextBlock _lblTotal;
        /// <summary>
        /// `_building` keeps the scope radio handlers from reloading until the constructor
        /// finishes; `_loaded` is only set true, at the end of a successful Reload; `_busy` blocks
        /// a second Reload while one is running.
        /// </summary>
        private bool _building = true, _loaded, _busy;

        // The active scope: instances (in model) + distinct types used by them.
        private readonly List<Element> _instances = new List<Element>();
        /// <summary>
        /// Keyed by type id, so a type shared by many instances is stored once.
        /// </summary>
        private readonly Dictionary<ElementId, Element> _types = new Dictionary<ElementId, Element>();

        // Find result for the selected parameter (null = whole group).
        private List<Element> _found;

        /// <summary>
        /// Created with Visibility Collapsed in Build, so it stays hidden until something outside
        /// this class shows it.
        /// </summary>
        public Grid Root { get; private set; }

        /// <summary>
        /// Builds the UI only; no elements are read here, so loading waits for Refresh, the Reload
        /// button, a scope switch or the first action that reaches NeedParam.
        /// </summary>
        public SpOneParamPanel(UIApplication uiApp, Document doc,
            Action<string> status, Action<int> progress, Action changed)
        {
            _uiApp = uiApp;
            _doc = doc;
            _status = status ?? (new Action<string>(delegate { }));
            _progress = progress ?? (new Action<int>(delegate { }));
            _changed = changed ?? (new Action(delegate { }));

            Build();
            _building = false;
        }

        /// <summary>
        /// Reports the state of the last Reload, so before any load every count is zero.
        /// </summary>
        public string CountsText()
        {
            return "Parameters: " + _items.Count + "      Elements in scope: " +
                   _instances.Count + "      Types: " + _types.Count;
        }

        /// <summary>
        /// Loads only the first time; after that, new model data needs the Reload button or a scope
        /// switch.
        /// </summary>
        public void Refresh()
        {
            if (!_loaded)
            {
                Reload();
            }
        }

        // ---- UI ---------------------------------------------------------
        private static TextBlock Cap(string t)
        {
            // Shared caption style for the right-hand sections; the top margin separates each
            // section from the row above it.
            return new TextBlock
            {
                Text = t,
                Foreground = SpTheme.SUB,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 3)
            };
        }

        /// <summary>
        /// Lays out a header row (clear, scope, reload) over a body with the parameter list on the
        /// left and the editors on the right, and wires every event to the handlers below.
        /// </summary>
        private void Build()
        {
            Grid root = new Grid();
            root.Background = SpTheme.BG;
            root.Visibility = Visibility.Collapsed;
            Root = root;

            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Header: clear + scope + reload
            Border hdr = new Border
            {
                Background = SpTheme.PANEL,
                BorderBrush = SpTheme.BORDER,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 5, 8, 5)
            };
            StackPanel hp = new StackPanel { Orientation = Orientation.Horizontal };

            Button bClear = SpTheme.MakeButton("Clear inputs", SpTheme.CARD, 90);
            bClear.ToolTip = "Clear all fields and start on another parameter";
            bClear.Click += delegate { ClearInputs(); };

            _rbModel = new RadioButton
            {
                Content = "Whole Model",
                Foreground = SpTheme.TEXT,
                FontSize = 11,
                IsChecked = true,
                GroupName = "DrabebexOpScope",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0)
            };
            _rbView = new RadioButton
            {
                Content = "Active View",
                Foreground = SpTheme.TEXT,
                FontSize = 11,
                GroupName = "DrabebexOpScope",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            // Checked fires only for the button that becomes checked, so one switch of scope
            // causes one Reload.
            _rbModel.Checked += delegate { if (!_building) Reload(); };
            _rbView.Checked += delegate { if (!_building) Reload(); };

            Button bReload = SpTheme.MakeButton("Reload", SpTheme.CARD, 70);
            bReload.ToolTip = "Re-read the parameters and elements from the model";
            bReload.Click += delegate { Reload(); };
            bReload.Margin = new Thickness(14, 2, 3, 2);

            hp.Children.Add(bClear);
            hp.Children.Add(_rbModel);
            hp.Children.Add(_rbView);
            hp.Children.Add(bReload);
            hdr.Child = hp;
            Grid.SetRow(hdr, 0);
            root.Children.Add(hdr);

            // Body: list | editor
            Grid body = new Grid { Margin = new Thickness(8) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270), MinWidth = 220 });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 320 });

            // Left — parameter list with combo + search + Instance/Type buttons
            DockPanel left = new DockPanel { LastChildFill = true };
            TextBlock lLbl = new TextBlock
            {
                Text = "SELECT PARAMETER",
                Foreground = SpTheme.SUB,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            };
            DockPanel.SetDock(lLbl, Dock.Top);
            left.Children.Add(lLbl);

            // Index 0, labelled "Instance.Type", maps to "All"; 1 maps to "Instance" and 2 to
            // "Type" in the handler below.
            _cmbKind = SpTheme.MakeCombo(new string[] { "Instance.Type", "Instance", "Type" });
            _cmbKind.SelectedIndex = 0;
            _cmbKind.Margin = new Thickness(0, 0, 0, 4);
            // Smooth: only the CollectionView is refreshed — no list rebuild.
            _cmbKind.SelectionChanged += delegate
            {
                int i = _cmbKind.SelectedIndex;
                _kind = (i == 1) ? "Instance" : (i == 2) ? "Type" : "All";
                // `_view` is only assigned further down in Build, hence the null check.
                if (_view != null) _view.Refresh();
            };
            DockPanel.SetDock(_cmbKind, Dock.Top);
            left.Children.Add(_cmbKind);

            _txSearch = SpTheme.MakeTextBox("Search Parameter");
            _txSearch.ToolTip = "Search Parameter";
            _txSearch.Margin = new Thickness(0, 0, 0, 4);
            _txSearch.TextChanged += delegate { if (_view != null) _view.Refresh(); };
            DockPanel.SetDock(_txSearch, Dock.Top);
            left.Children.Add(_txSearch);

            // Instance / Type buttons side by side under the list.
            Grid kindRow = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            kindRow.ColumnDefinitions.Add(new ColumnDefinition());
            kindRow.ColumnDefinitions.Add(new ColumnDefinition());
            // These two colours are the same as the list row backgrounds set at 229 and 233, so
            // each button matches the rows it filters to.
            Button bInst = SpTheme.MakeButton("Instance", Util.Rgb(48, 72, 44), 0);
            Button bType = SpTheme.MakeButton("Type", Util.Rgb(98, 78, 36), 0);
            bInst.Height = 32;
            bType.Height = 32;
            bInst.ToolTip = "Show only Instance parameters (click again for all)";
            bType.ToolTip = "Show only Type parameters (click again for all)";
            // Works as a toggle: if Instance is already shown it goes back to index 0 (All),
            // otherwise to index 1. Setting SelectedIndex fires SelectionChanged, which updates
            // `_kind` and refreshes the view.
            bInst.Click += delegate { _cmbKind.SelectedIndex = (_kind == "Instance") ? 0 : 1; };
            bType.Click += delegate { _cmbKind.SelectedIndex = (_kind == "Type") ? 0 : 2; };
            Grid.SetColumn(bInst, 0);
            Grid.SetColumn(bType, 1);
            kindRow.Children.Add(bInst);
            kindRow.Children.Add(bType);
            // Docked to the bottom; the list box is added last, so LastChildFill gives it all the
            // space between the top controls and this row.
            DockPanel.SetDock(kindRow, Dock.Bottom);
            left.Children.Add(kindRow);

            // Bound to the observable model — nothing rebuilt per keystroke.
            _view = CollectionViewSource.GetDefaultView(_items);
            _view.Filter = new Predicate<object>(ItemFilter);

            _lst = new ListBox
            {
                ItemsSource = _view,
                DisplayMemberPath = "Name",
                Background = SpTheme.CARD,
                Foreground = SpTheme.TEXT,
                BorderBrush = SpTheme.BORDER,
                FontSize = 11,
                SelectionMode = SelectionMode.Single
            };
            Style itm = new Style(typeof(ListBoxItem));
            itm.Setters.Add(new Setter(Control.BackgroundProperty, Util.Rgb(48, 72, 44)));
            itm.Setters.Add(new Setter(Control.ForegroundProperty, SpTheme.TEXT));
            itm.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 2, 6, 2)));
            // Rows for type parameters get the second colour; IsType is set once when the item is
            // created, so the trigger needs no change notification.
            DataTrigger dt = new DataTrigger { Binding = new Binding("IsType"), Value = true };
            dt.Setters.Add(new Setter(Control.BackgroundProperty, Util.Rgb(98, 78, 36)));
            itm.Triggers.Add(dt);
            // Added after the IsType trigger, so when both match the selection colour is the one
            // applied.
            Trigger tr = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            tr.Setters.Add(new Setter(Control.BackgroundProperty, SpTheme.ACCENT));
            itm.Triggers.Add(tr);
            _lst.ItemContainerStyle = itm;
            // Every selection change, including the reset in ClearInputs, drops the Find result
            // through OnParamSelected.
            _lst.SelectionChanged += delegate { OnParamSelected(); };
            left.Children.Add(_lst);

            Grid.SetColumn(left, 0);
            body.Children.Add(left);

            // Right — find + prefix/suffix + value, with the total counter
            DockPanel right = new DockPanel { LastChildFill = true };
            _lblTotal = new TextBlock
            {
                Text = "Total items: 0",
                Foreground = SpTheme.SUB,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 6, 0, 0)
            };
            DockPanel.SetDock(_lblTotal, Dock.Bottom);
            right.Children.Add(_lblTotal);

            StackPanel col = new StackPanel();

            col.Children.Add(Cap("FILTER BY PARAMETER VALUE"));
            DockPanel findRow = new DockPanel { LastChildFill = true };
            Button bFind = SpTheme.MakeButton("Find", SpTheme.ACCENT, 70);
            bFind.ToolTip = "Find the elements whose value contains the text (empty = no filter)";
            bFind.Click += delegate { OnFind(); };
            Button bSel = SpTheme.MakeButton("👁", SpTheme.CARD, 34);
            bSel.ToolTip = "Select the found elements in the current view";
            bSel.Click += delegate { OnSelectInView(); };
            _chkCase = new CheckBox
            {
                Content = "Aa",
                ToolTip = "Case sensitive",
                Foreground = SpTheme.TEXT,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 4, 0)
            };
            // Any failure to get the dark style leaves the checkbox with its default look.
            try { _chkCase.Style = (Style)Util.DarkComboResourceDict()[typeof(CheckBox)]; }
            catch { }
            _txFilter = SpTheme.MakeTextBox("Value to find");
            // Enter in the value box runs Find.
            _txFilter.KeyDown += delegate(object s, KeyEventArgs ev)
            {
                if (ev.Key == Key.Enter) OnFind();
            };
            // Right-docked children stack inward from the right edge in the order they are added:
            // Find outermost, then the eye button, then the case box, with the filter text box
            // filling the rest.
            DockPanel.SetDock(bFind, Dock.Right);
            DockPanel.SetDock(bSel, Dock.Right);
            DockPanel.SetDock(_chkCase, Dock.Right);
            findRow.Children.Add(bFind);
            findRow.Children.Add(bSel);
            findRow.Children.Add(_chkCase);
            findRow.Children.Add(_txFilter);
            col.Children.Add(findRow);

            col.Children.Add(Cap("PREFIX / SUFFIX"));
            _txPrefix = SpTheme.MakeTextBox("Prefix..");
            _txSuffix = SpTheme.MakeTextBox("Suffix..");
            Button bPre = SpTheme.MakeButton("+", SpTheme.CARD, 34);
            Button bSuf = SpTheme.MakeButton("+", SpTheme.CARD, 34);
            bPre.Click += delegate { OnPrefixSuffix(true); };
            bSuf.Click += delegate { OnPrefixSuffix(false); };
            col.Children.Add(Row("Prefix", _txPrefix, bPre));
            col.Children.Add(Row("Suffix", _txSuffix, bSuf));

            col.Children.Add(Cap("PARAMETER VALUE"));
            _txValue = SpTheme.MakeTextBox("Value..");
            Button bSet = SpTheme.MakeButton("→", SpTheme.CARD, 34);
            bSet.ToolTip = "Add the value to the selected parameter in bulk";
            Button bClr = SpTheme.MakeButton("🧹", SpTheme.CARD, 34);
            bClr.ToolTip = "Clear parameter value";
            bSet.Click += delegate { OnSetValue(false); };
            bClr.Click += delegate { OnSetValue(true); };
            DockPanel valRow = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 4) };
            // bClr is added first, so it sits at the far right with bSet to its left.
            DockPanel.SetDock(bClr, Dock.Right);
            DockPanel.SetDock(bSet, Dock.Right);
            valRow.Children.Add(bClr);
            valRow.Children.Add(bSet);
            valRow.Children.Add(_txValue);
            col.Children.Add(valRow);

            TextBlock hint = new TextBlock
            {
                Text = "If values were filtered with Find, Prefix/Suffix and Parameter Value act only on the filtered elements.",
                Foreground = SpTheme.SUB,
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 14, 0, 0)
            };
            col.Children.Add(hint);

            right.Children.Add(new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Grid.SetColumn(right, 2);
            body.Children.Add(right);

            Grid.SetRow(body, 1);
            root.Children.Add(body);
        }

        /// <summary>
        /// Puts the button at the right edge and lets the text box fill the rest of the row.
        /// </summary>
        private static UIElement Row(string label, TextBox tb, Button b)
        {
            DockPanel dp = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(b, Dock.Right);
            dp.Children.Add(b);
            dp.Children.Add(tb);
            return dp;
        }

        /// <summary>
        /// Called by the view for each item on every Refresh. With `_kind` "Type" and search " mark
        /// ", an instance "Mark" is hidden and the type parameter "Type Mark" is shown, because the
        /// query is trimmed and compared without case.
        /// </summary>
        private bool ItemFilter(object o)
        {
            SpOpParam p = (SpOpParam)o;
            if (_kind == "Instance" && p.IsType) return false;
            if (_kind == "Type" && !p.IsType) return false;
            string q = (_txSearch != null ? _txSearch.Text : null) ?? "";
            q = q.Trim();
            return q.Length == 0 || p.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns null when nothing is selected or the list has not been built yet.
        /// </summary>
        private SpOpParam Selected()
        {
            return _lst != null ? _lst.SelectedItem as SpOpParam : null;
        }

        /// <summary>
        /// Resets the inputs without reloading. Clearing the selection fires OnParamSelected,
        /// emptying the search text refreshes the view, and index 0 puts `_kind` back to "All"; the
        /// loaded scope and the parameter list stay as they are.
        /// </summary>
        private void ClearInputs()
        {
            _lst.SelectedItem = null;
            _txSearch.Text = "";
            _txFilter.Text = "";
            _txPrefix.Text = "";
            _txSuffix.Text = "";
            _txValue.Text = "";
            _chkCase.IsChecked = false;
            _cmbKind.SelectedIndex = 0;
            _found = null;
            _lblTotal.Text = "Total items: 0";
            _progress(0);
        }

        // ---- Data load (once per scope) ---------------------------------
        private void Reload()
        {
            // A return or exception inside the try still runs the finally block, so `_busy` and
            // the cursor are restored on every exit.
            if (_busy) return;
            _busy = true;
            // Keeps whatever override cursor was active so the finally block can put it back.
            Cursor busy = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Everything is cleared before collecting, so an early return or an exception
                // leaves the panel empty rather than showing stale data.
                _found = null;
                _instances.Clear();
                _types.Clear();
                _items.Clear();
                _lblTotal.Text = "Total items: 0";

                FilteredElementCollector col;
                if (_rbView.IsChecked == true)
                {
                    View av = _doc.ActiveView;
                    if (av == null)
                    {
                        _status("OneParameter: no active view.");
                        return;
                    }
                    try
                    {
                        // The view-scoped collector constructor can throw for views it cannot
                        // collect from, which is reported as a status message instead of an error.
                        col = new FilteredElementCollector(_doc, av.Id);
                    }
                    catch
                    {
                        _status("OneParameter: the active view cannot be used as a scope — switch to a model view.");
                        return;
                    }
                }
                else
                {
                    col = new FilteredElementCollector(_doc);
                }

                // Only instances are walked, and elements without a category are skipped; their
                // type ids fill `_types`.
                foreach (Element e in col.WhereElementIsNotElementType())
                {
                    if (e.Category == null) continue;
                    _instances.Add(e);
                    ElementId tid = e.GetTypeId();
                    // Elements with no type report InvalidElementId and add nothing; each distinct
                    // type is fetched from the document only once.
                    if (tid != null && tid != ElementId.InvalidElementId && !_types.ContainsKey(tid))
                    {
                        Element t = _doc.GetElement(tid);
                        if (t != null) _types[tid] = t;
                    }
                }

                // Build the parameter list ONCE over the instances + distinct
                // types; instances are read once per category/type pair.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                // Key is category id plus type id. For example, 500 walls of two wall types give
                // two keys, so instance parameters are read from just two walls, on the premise
                // that instances sharing category and type share parameter names.
                HashSet<string> typeOwner = new HashSet<string>(StringComparer.Ordinal);
                List<SpOpParam> all = new List<SpOpParam>();

                // Progress is reported every 300 items: with 1,200 instances and 40 types, total
                // is 1,240 and done = 300 gives 300 * 100 / 1240 = 24 percent.
                int done = 0, total = _instances.Count + _types.Count;
                foreach (Element e in _instances)
                {
                    string key = e.Category.Id + "|" + e.GetTypeId();
                    if (typeOwner.Add(key)) AddParams(e, false, seen, all);
                    if (++done % 300 == 0) _progress(done * 100 / Math.Max(1, total));
                }
                // Every distinct type is read, each contributing its type parameters.
                foreach (Element e in _types.Values)
                {
                    AddParams(e, true, seen, all);
                    if (++done % 300 == 0) _progress(done * 100 / Math.Max(1, total));
                }

                // Sorted without regard to case. Because `seen` prefixes keys with "I|" or "T|",
                // the same name can appear twice, once as an instance parameter and once as a type
                // parameter.
                foreach (SpOpParam p in all.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    _items.Add(p);
                }

                _loaded = true;
                _progress(100);
                _status("OneParameter: " + _items.Count + " parameter(s) in " +
                    _instances.Count + " element(s) (" + (_rbView.IsChecked == true ? "active view" : "whole model") + ").");
                // Runs only after a full load, so the host refreshes its view of the counts.
                _changed();
            }
            catch (Exception ex)
            {
                // Anything thrown during collection ends up as status text, and the lists may hold
                // only part of the scope.
                _status("OneParameter: " + ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = busy;
                _busy = false;
            }
        }

        /// <summary>
        /// Skips parameters with no definition, no name or StorageType None. The first element that
        /// has a given name and kind creates the entry, and later duplicates are dropped by `seen`.
        /// </summary>
        private static void AddParams(Element e, bool isType, HashSet<string> seen, List<SpOpParam> into)
        {
            foreach (Parameter p in e.Parameters)
            {
                Definition d = p.Definition;
                if (d == null || string.IsNullOrEmpty(d.Name) || p.StorageType == StorageType.None) continue;
                if (!seen.Add((isType ? "T|" : "I|") + d.Name)) continue;
                into.Add(new SpOpParam { Name = d.Name, IsType = isType });
            }
        }

        // The elements a param acts on when nothing was Find'd yet.
        private List<Element> TargetsFor(SpOpParam prm)
        {
            // Recomputed on every call from the loaded scope: type parameters look in `_types`,
            // instance parameters in `_instances`, keeping only elements where a parameter of that
            // name is found.
            return (prm.IsType ? _types.Values : (IEnumerable<Element>)_instances).Where(e => e.LookupParameter(prm.Name) != null).ToList();
        }

        // Display value: the unit-formatted string ("3'-7""), which is what
        // Prefix/Suffix and the editors work with. (StorageType.String returns
        // the string as is.)
        private static string ReadValue(Element e, string name)
        {
            // Returns null when the parameter is missing or has no value, which OnFind excludes
            // and Edit treats as "".
            Parameter p = e.LookupParameter(name);
            if (p == null || !p.HasValue) return null;
            if (p.StorageType == StorageType.String) return p.AsString() ?? "";
            // Integer, Double and ElementId values come back as the project-formatted display
            // string; ElementId parameters can be read this way, but WriteValue returns false for
            // them.
            return p.AsValueString() ?? "";
        }

        /// <summary>
        /// Returns false for an empty numeric value, for storage types other than String, Integer
        /// and Double, and for any exception, so the caller counts it as failed instead of
        /// aborting.
        /// </summary>
        private static bool WriteValue(Parameter p, string v)
        {
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        // Set returns whether the value was accepted, and that result is passed
                        // straight back.
                        return p.Set(v ?? "");
                    case StorageType.Integer:
                    case StorageType.Double:
                        // Feet-inches/meters strings need the formatted setter
                        // or Set() rejects them — this is what lets a number
                        // parameter get a "3'-7"" typed in.
                        if (string.IsNullOrEmpty(v)) return false;
                        // Parses the text in the document's units; text such as "A-3'-7"" that
                        // cannot be parsed comes back false or throws, and either way it counts as
                        // a failed write.
                        return p.SetValueString(v);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        // ---- Handlers ----------------------------------------------------
        private void OnParamSelected()
        {
            // Picking another parameter drops the old Find result, and the counter shows every
            // element the new parameter would act on.
            _found = null;
            SpOpParam prm = Selected();
            _lblTotal.Text = "Total items: " + (prm != null ? TargetsFor(prm).Count : 0);
        }

        /// <summary>
        /// Shows a message and returns false when nothing is selected; otherwise it loads the scope
        /// if needed.
        /// </summary>
        private bool NeedParam(out SpOpParam prm)
        {
            prm = Selected();
            if (prm == null)
            {
                DrabebexMsg.Box("Select a parameter in the list first.", "OneParameter");
                return false;
            }
            if (!_loaded) Reload();
            return true;
        }

        private void OnFind()
        {
            SpOpParam prm;
            if (!NeedParam(out prm)) return;
            // Not trimmed, unlike the search box, so leading or trailing spaces are part of what
            // is matched.
            string q = _txFilter.Text ?? "";
            List<Element> targets = TargetsFor(prm);
            // An empty query resets `_found`, so the edits go back to acting on all targets.
            if (q.Length == 0)
            {
                _found = null;
                _lblTotal.Text = "Total items: " + targets.Count;
                _status("Filter cleared — actions apply to all " + targets.Count + " item(s).");
                return;
            }
            // With "Aa" unchecked, query "ab" matches "Abc"; checked, it does not.
            StringComparison cmp = _chkCase.IsChecked == true
                ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // A snapshot taken now: edits do not update it, so an element changed by an edit stays
            // in the list until Find runs again.
            _found = targets.Where(e =>
            {
                string v = ReadValue(e, prm.Name);
                return v != null && v.IndexOf(q, cmp) >= 0;
            }).ToList();
            _lblTotal.Text = "Total items: " + _found.Count;
            _status("Found " + _found.Count + " item(s) with \"" + q + "\" in " + prm.Name + ".");
        }

        private void OnSelectInView()
        {
            SpOpParam prm;
            if (!NeedParam(out prm)) return;
            // Selecting in view works only from a Find result, not from the full target list.
            if (_found == null)
            {
                DrabebexMsg.Box("Run Find first.", "OneParameter");
                return;
            }
            UIDocument ui = _uiApp.ActiveUIDocument;
            // Without an active UI document or view there is nothing to select, and it returns
            // without a message.
            if (ui == null || _doc.ActiveView == null) return;

            // Never selects a type (or another element) that isn't in the
            // active view — only the Find result's own instances that are
            // actually visible here.
            try
            {
                // Only instances collected from the active view count as visible.
                HashSet<ElementId> visible = new HashSet<ElementId>(
                    new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                        .WhereElementIsNotElementType().ToElementIds());
                List<ElementId> choose = new List<ElementId>();
                // For a type parameter, `_found` holds types, which are never placed in a view, so
                // they are mapped back to the loaded instances of those types that are visible.
                if (prm.IsType)
                {
                    HashSet<ElementId> foundTypes = new HashSet<ElementId>(_found.Select(t => t.Id));
                    foreach (Element e in _instances)
                    {
                        if (!visible.Contains(e.Id)) continue;    // HARD guard: only what is truly shown
                        if (foundTypes.Contains(e.GetTypeId())) choose.Add(e.Id);
                    }
                }
                else
                {
                    foreach (Element e in _found)
                    {
                        if (visible.Contains(e.Id)) choose.Add(e.Id);
                    }
                }

                // Replaces the current selection; an empty list clears it.
                ui.Selection.SetElementIds(choose);
                _status("Selected " + choose.Count + " element(s) in the current view.");
            }
            catch (Exception ex)
            {
                _status("Select in view: " + ex.Message);
            }
        }

        private void OnPrefixSuffix(bool prefix)
        {
            // Not trimmed, so any spaces typed are kept in the result.
            string add = prefix ? _txPrefix.Text : _txSuffix.Text;
            if (string.IsNullOrEmpty(add))
            {
                DrabebexMsg.Box("Enter the " + (prefix ? "prefix" : "suffix") + " first.", "OneParameter");
                return;
            }
            // With prefix "A-" a value of "101" becomes "A-101"; on numeric parameters the
            // combined text has to parse in WriteValue, or the element is counted as failed.
            Edit(prefix ? "Add prefix" : "Add suffix", delegate(string cur)
            {
                return prefix ? add + cur : cur + add;
            });
        }

        private void OnSetValue(bool clear)
        {
            // Clearing passes "", which String parameters accept, but WriteValue returns false for
            // numeric ones, so they show up as failed.
            string v = clear ? "" : (_txValue.Text ?? "");
            if (!clear && v.Length == 0)
            {
                DrabebexMsg.Box("Enter a value first (or use Clear value).", "OneParameter");
                return;
            }
            // The current value is ignored; elements that already hold v compare equal and are
            // counted as unchanged.
            Edit(clear ? "Clear value" : "Set value", delegate(string cur) { return v; });
        }

        // One Transaction over all targets; a per-element write that fails is
        // counted, not fatal. The whole pass is wrapped in try/catch that
        // ROLLS BACK if anything throws mid-way.
        private void Edit(string what, Func<string, string> fn)
        {
            SpOpParam prm;
            if (!NeedParam(out prm)) return;
            // A Find result, even an empty one, takes priority over the full target list of the
            // parameter.
            List<Element> targets = _found ?? TargetsFor(prm);
            if (targets.Count == 0)
            {
                DrabebexMsg.Box("No elements to edit.", "OneParameter");
                return;
            }
            // Anything other than Yes cancels before a transaction is opened.
            if (DrabebexMsg.Box(what + " on \"" + prm.Name + "\" for " + targets.Count + " " +
                (prm.IsType ? "type(s)" : "element(s)") + "?", "OneParameter",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            int changed = 0, unchanged = 0, failed = 0;
            _progress(0);
            using (Transaction t = new Transaction(_doc, "OneParameter — " + what + " (" + prm.Name + ")"))
            {
                try
                {
                    t.Start();
                    for (int i = 0; i < targets.Count; i++)
                    {
                        Element e = targets[i];
                        Parameter p = e.LookupParameter(prm.Name);
                        // Missing or read-only parameters are counted as failed and left
                        // untouched.
                        if (p == null || p.IsReadOnly)
                        {
                            failed++;
                        }
                        else
                        {
                            // A missing value reads as "", so a prefix on an empty parameter
                            // writes just the prefix, and clearing it counts as unchanged.
                            string cur = ReadValue(e, prm.Name) ?? "";
                            string next = fn(cur);
                            // Ordinal string equality decides unchanged, so changing only the
                            // letter case still counts as a write.
                            if (next == cur) { unchanged++; }
                            else if (WriteValue(p, next)) { changed++; }
                            else failed++;
                        }
                        // With 250 targets, progress is reported at i = 0, 100 and 200 as 0, 40
                        // and 80 percent, then 100 after the loop.
                        if (i % 100 == 0) _progress((i + 1) * 100 / targets.Count);
                    }
                    // One commit for every write, so the whole edit is a single undo step.
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // The inner try keeps an error during rollback from hiding the original
                    // message.
                    try { if (t.HasStarted()) t.RollBack(); } catch { }
                    DrabebexMsg.Box("Edit failed and was rolled back:\n" + ex.Message, "OneParameter");
                    // Returning here skips the 100 percent progress and the summary status.
                    return;
                }
            }
            _progress(100);
            // The failed count covers read-only or missing parameters as well as writes that
            // WriteValue rejected.
            _status("OneParameter — " + what + ": changed " + changed + ", unchanged " + unchanged +
                (failed > 0 ? ", failed " + failed + " (read-only or not text/number)" : "") + ".");
        }
    }

    // One parameter of the list. IsType drives the "type" highlight on its
    // row and the scope the actions apply to.
    internal class SpOpParam
    {
        /// <summary>
        /// Used as the lookup name on every element for reading, finding and writing; both
        /// properties are set once in AddParams and never raise change notifications.
        /// </summary>
        public string Name { get; set; }
        public bool IsType { get; set; }
    }
}
