/*
 * Catalogues elements of the active Revit document and drives the per-tab state of the Smart
 * Filter window: bottom bars, totals, resets, scopes, category lists and parameter combos.
 * FullRescan reads the active tab's scope into the shared _scan list and rebuilds each tab's
 * category rows except Selections. A tab's universe is either its entry in _recordedElems or that
 * shared scan, and GetBaseElements narrows it to the ticked categories. RefreshParams and
 * LoadValues sample those base elements to fill parameter and value combos. SendToTab stores
 * another tab's found elements as the target tab's recording, which replaces the scan until
 * ResetTab removes it. Most state lives in arrays and dictionaries indexed by the data tab number
 * 0 to 6.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using WinColor = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using ComboBox = System.Windows.Controls.ComboBox;
using Binding = System.Windows.Data.Binding;

namespace DRABEBEX
{
    // ---------------------------------------------------------------
    // Smart Filter window  (7 tabs)
    // tab 0 = Filter, 1 = Rules & Sets, 2 = Contains,
    // tab 3 = Visualize, 4 = Levels, 5 = Selections, 6 = Rule Filters
    // ---------------------------------------------------------------
    internal partial class SmartFilterWindow : Window
    {
        // ===========================================================
        //  ORANGE / GREEN actions (open a dialog, act in the model)
        // ===========================================================

        List<ElementId> HighlightedResultIds(DataGrid dg) =>
            dg.SelectedItems.Cast<SfGroupRow>().SelectMany(r => r.ElementIds).Distinct().ToList();

        /// <summary>Column showing the actual value of the parameter in each group
        /// (number or text), with the same colour coding as row visualization.</summary>
        DataGridTemplateColumn VisValueColumn()
        {
            // The cell is a Border whose background binds to ValueBrush, wrapping a TextBlock
            // bound to ParamValue and ValueFg, so row objects need those three properties. A width
            // of 1.2 star gives this column 1.2 shares of the leftover width against 1-star
            // columns.
            var col = new DataGridTemplateColumn { Header = "Parameter Value", Width = new DataGridLength(1.2, DataGridLengthUnitType.Star) };
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new Binding("ValueBrush"));
            var tb = new FrameworkElementFactory(typeof(TextBlock));
            tb.SetBinding(TextBlock.TextProperty, new Binding("ParamValue"));
            tb.SetBinding(TextBlock.ForegroundProperty, new Binding("ValueFg"));
            tb.SetValue(TextBlock.PaddingProperty, new Thickness(4, 2, 4, 2));
            border.AppendChild(tb);
            col.CellTemplate = new DataTemplate { VisualTree = border };
            return col;
        }

        // Define Value - button in the header, text in rows
        DataGridTemplateColumn CreateValueColumn()
        {
            // The header is a live Button rather than text, so the value dialog opens from the
            // column header itself; each row only shows its CreateValue text in green.
            var col = new DataGridTemplateColumn { Width = 200 };
            var btn = new Button { Content = "Define Value", Background = C_GREEN, Foreground = Brushes.Black,
                BorderThickness = new Thickness(0), Padding = new Thickness(6, 3, 6, 3), FontSize = 10, Cursor = Cursors.Hand };
            btn.Click += (s, e) => OpenCreateValueDialog();
            col.Header = btn;
            var tb = new FrameworkElementFactory(typeof(TextBlock));
            tb.SetBinding(TextBlock.TextProperty, new Binding("CreateValue"));
            tb.SetValue(TextBlock.ForegroundProperty, C_GREEN);
            tb.SetValue(TextBlock.PaddingProperty, new Thickness(4, 2, 4, 2));
            col.CellTemplate = new DataTemplate { VisualTree = tb };
            return col;
        }

        /// <summary>
        /// Builds a two-column grid: the star column on the left holds the total text, and the auto
        /// column on the right holds the buttons. Extra buttons come after the navigation buttons,
        /// so Select is always the rightmost button.
        /// </summary>
        UIElement BuildBottomBar(int tabIndex, UIElement extraButtons)
        {
            var bar = new Border { Background = C_HEADER, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 6, 0, 0) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The TextBlock must be stored in _txTotal before UpdateTotal runs, because
            // UpdateTotal returns early while that slot is null.
            _txTotal[tabIndex] = new TextBlock { Foreground = C_DIM, FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
            UpdateTotal(tabIndex);
            Grid.SetColumn(_txTotal[tabIndex], 0);

            // right side
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            var btnReset = new Button { Content = "Reset", Background = C_BTN, Foreground = C_TEXT,
                BorderThickness = new Thickness(0), Padding = new Thickness(14, 5, 14, 5), FontSize = 11, Cursor = Cursors.Hand };
            btnReset.Margin = new Thickness(0, 0, 6, 0);
            btnReset.Click += (s, e) => ResetTab(tabIndex);
            stack.Children.Add(btnReset);

            // Navigate: move the found elements to the next tab (a real button, like Reset)
            System.Func<string, int, Button> mkNav = (txt, toTab) =>
            {
                var b = new Button { Content = txt, Background = C_BTN, Foreground = C_TEXT,
                    BorderThickness = new Thickness(0), Padding = new Thickness(14, 5, 14, 5), FontSize = 11, Cursor = Cursors.Hand };
                b.Margin = new Thickness(0, 0, 6, 0);
                b.ToolTip = "Open the " + TabTitle(toTab) + " tab with the found elements";
                // The closure captures fromTab and toTab when the button is built. CheckedOrAllIds
                // is read only at click time, so the current checks are what get sent.
                b.Click += (s, e) => Run(app => SendToTab(tabIndex, toTab));
                return b;
            };
            // Levels gets both Contains and Visualize; the Visualize tab gets neither. For tab 4
            // the bar reads: Reset, Contains, Visualize, extras, Select.
            if (tabIndex == 4) stack.Children.Add(mkNav("Contains", 2));   // Levels -> Contains
            if (tabIndex != 3) stack.Children.Add(mkNav("Visualize", 3));  // everything -> Visualize

            if (extraButtons != null)
            {
                // The extra buttons get the same 6-pixel right margin as the other buttons, so the
                // spacing stays even.
                extraButtons.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
                stack.Children.Add(extraButtons);
            }
            var btnSel = new Button { Content = "Select", Background = C_ORANGE, Foreground = Brushes.White,
                BorderThickness = new Thickness(0), Padding = new Thickness(18, 5, 18, 5), FontSize = 11, Cursor = Cursors.Hand };
            btnSel.FontWeight = FontWeights.SemiBold;
            // The ids are taken when the button is clicked, not when the bar is built.
            btnSel.Click += (s, e) => Run(app => ActSelectInView(CheckedOrAllIds(tabIndex)));
            stack.Children.Add(btnSel);

            Grid.SetColumn(stack, 1);
            grid.Children.Add(_txTotal[tabIndex]);
            grid.Children.Add(stack);
            bar.Child = grid;
            return bar;
        }

        // ===========================================================
        //  Total count + action-button state
        // ===========================================================

        void UpdateTotal(int tabIndex)
        {
            // Tabs whose bottom bar has not been built yet have no TextBlock, and nothing is
            // updated for them.
            if (_txTotal[tabIndex] == null) return;
            // Example: two result rows with Count 3 and 5, only the second checked, give "found 8
            // | Selected 5".
            int total = _results[tabIndex].Sum(r => r.Count);          // total found
            int sel = _results[tabIndex].Where(r => r.IsChecked).Sum(r => r.Count); // total selected
            _txTotal[tabIndex].Text = "Total number of elements found " + total + "  |  Selected " + sel;
            RefreshActionButtons(tabIndex);
        }
        void RefreshActionButtons(int tabIndex)
        {
            // Save is enabled only when the tab has result rows. Isolate is also enabled with no
            // rows whenever IsIsolatedByUs returns true.
            bool has = _results[tabIndex].Count > 0;
            if (_btnSaveSel[tabIndex] != null) _btnSaveSel[tabIndex].IsEnabled = has;
            if (_btnIsoSel[tabIndex] != null) _btnIsoSel[tabIndex].IsEnabled = has || IsIsolatedByUs();
        }

        // ===========================================================
        // Reset = clear the filter AND the values recorded in THIS tab:
        // elements recorded there go back to the model scan
        // ===========================================================
        void ResetTab(int tabIndex)
        {
            // Remove returns true only if the tab held recorded elements; only then are its
            // category rows rebuilt from the shared scan.
            bool wasRecorded = _recordedElems.Remove(tabIndex);   // back to the scan
            // Unticking first means RebuildCategoryRows finds no checked names to keep, so the
            // rebuilt rows start unticked.
            foreach (var r in _catRows[tabIndex]) r.IsChecked = false;
            if (wasRecorded) RebuildCategoryRows(tabIndex);
            // Results are cleared before UpdateTotal, so the total shows 0 and the action buttons
            // are re-evaluated.
            _results[tabIndex].Clear();
            UpdateTotal(tabIndex);
            if (tabIndex == 0)
            {
                // The Filter inputs return to empty text and to the first condition and source
                // entries.
                _cmbFParam.Text = ""; _cmbFValue.Text = "";
                _cmbFCond.SelectedIndex = 0; _cmbFSource.SelectedIndex = 0;
            }
            if (tabIndex == 1)
            {
                // fresh start: new empty root set
                _rootSet = new SfSet();
                // The rule UI is rebuilt from the new empty root set.
                RebuildRulesUI();
            }
            if (tabIndex == 2)
            {
                // unmark the rooms but keep the rooms/schedule structure
                foreach (var r in _rooms) r.IsChecked = false;
                // Both containment maps are cleared, while the room rows stay in place.
                _containsMap.Clear(); _containsMapEl.Clear();
                if (_txCompleted != null) _txCompleted.Text = "Completed 0%";
            }
            // _visParamSync is true only while the list selection is cleared, so code that checks
            // the flag can tell this change apart from a user pick.
            if (tabIndex == 3) { if (_cmbVisParam != null) _cmbVisParam.Text = ""; _visRows.Clear(); _visKeyOrder = null; if (_lbVisParams != null) { _visParamSync = true; _lbVisParams.SelectedItem = null; _visParamSync = false; } }
            // The Levels root set is recreated with IsAnd true, unlike the plain SfSet used by
            // Rules & Sets.
            if (tabIndex == 4) { _rootSetLevels = new SfSet { IsAnd = true }; RebuildLevelRulesUI(); }
            // With _scanSelections emptied and any recording already removed above, rebuilding tab
            // 5 leaves it with no category rows.
            if (tabIndex == 5) { foreach (var r in _selRows) r.IsChecked = false; _scanSelections.Clear(); RebuildCategoryRows(5); }
            if (tabIndex == 6) { foreach (var r in _rfRows) r.IsChecked = false; }
            Status("Cleared.");
        }

        // ---------------------------------------------------------------
        // Scope
        // ---------------------------------------------------------------
        string ScopeName(int tabIndex)
        {
            // radio mapping per tab structure
            if (tabIndex == 0) return _rbView[0]?.IsChecked == true ? "ActiveView" : _rbSel[0]?.IsChecked == true ? "CurrentSelection" : "WholeModel";
            // Tabs 0 and 3 offer three scopes; the others offer only view or model. A missing
            // radio button gives null through ?. and does not equal true, so the next choice wins.
            // An unknown index falls through to WholeModel.
            if (tabIndex == 1) return _rbView[1]?.IsChecked == true ? "ActiveView" : "WholeModel";
            if (tabIndex == 3) return _rbView[3]?.IsChecked == true ? "ActiveView" : _rbSel[3]?.IsChecked == true ? "CurrentSelection" : "WholeModel";
            if (tabIndex == 4) return _rbView[4]?.IsChecked == true ? "ActiveView" : "WholeModel";
            if (tabIndex == 2) return _rbView[2]?.IsChecked == true ? "ActiveView" : "WholeModel";
            if (tabIndex == 5 || tabIndex == 6) return _rbView[tabIndex]?.IsChecked == true ? "ActiveView" : "WholeModel";
            return "WholeModel";
        }

        /// <summary>
        /// Returns null with error set when there is no document or the Revit selection is empty.
        /// Otherwise it returns ids, and both collector scopes skip element types.
        /// </summary>
        ICollection<ElementId> GetScopeIds(int tabIndex, out string error)
        {
            error = null;
            if (_doc == null) { error = "No active document."; return null; }

            string scope = ScopeName(tabIndex);
            if (scope == "CurrentSelection")
            {
                var sel = _uiApp.ActiveUIDocument.Selection.GetElementIds();
                if (sel == null || sel.Count == 0) { error = "No elements selected in Revit."; return null; }
                return sel;
            }
            // The collector built with the active view's id returns only elements visible in that
            // view.
            if (scope == "ActiveView")
                return new FilteredElementCollector(_doc, _uiApp.ActiveUIDocument.ActiveView.Id)
                    .WhereElementIsNotElementType().ToElementIds();
            return new FilteredElementCollector(_doc)
                .WhereElementIsNotElementType().ToElementIds();
        }

        // ===========================================================
        //  Data - catalogue
        // ===========================================================

        // Tab currently on screen (its Tag holds the data tab index).
        int ActiveDataTab()
        {
            // The data index comes from the TabItem's Tag, not from its position. With no selected
            // tab, or a Tag that is not an int, it falls back to 0.
            var ti = _tabControl?.SelectedItem as TabItem;
            return ti?.Tag is int g ? g : 0;
        }

        // Tab whose scope governs what a Refresh scans (falls back to Filter).
        int ScanScopeTab()
        {
            int act = ActiveDataTab();
            // Only Selections (5) or an unknown index maps back to the Filter tab's scope.
            return act == 0 || act == 1 || act == 2 || act == 3 || act == 4 || act == 6 ? act : 0;
        }

        void FullRescan()
        {
            // The old scan is cleared first. If GetScopeIds fails, _scan stays empty, the category
            // lists are rebuilt empty, and the status shows the error.
            _scan.Clear();
            // What to catalogue is driven by the ACTIVE tab's scope.
            // Falls back to Filter for the Selections tab.
            int scopeTab = ScanScopeTab();
            _lastScanScope = ScopeName(scopeTab);

            string err;
            var ids = GetScopeIds(scopeTab, out err);
            if (err == null && ids != null)
            {
                foreach (var id in ids)
                {
                    var e = _doc.GetElement(id);
                    // Elements with no category or no category name are skipped; a null family or
                    // type name becomes an empty string.
                    if (e?.Category == null || e.Category.Name == null) continue;
                    string cat = e.Category.Name;
                    string fam = GetFamilyName(_doc, e) ?? "";
                    string typ = GetTypeName(_doc, e) ?? "";
                    _scan.Add(new SfElem { Id = id, Cat = cat, Fam = fam, Type = typ,
                        Discipline = SfDiscipline.Classify(cat) });
                }
            }

            // Rebuild the Category lists of every tab, except the
            // Selections source list (_catRows[5]) which must not be wiped
            // by an unrelated Refresh.
            foreach (int t in new[] { 0, 1, 2, 3, 4, 6 }) RebuildCategoryRows(t);
            // Only the Filter tab's parameter lists are refreshed here.
            RefreshParams(0);

            Status(err ?? (_scan.Count + " elements scanned."));
        }

        /// <summary>Rebuilds the category rows from the CURRENT universe while preserving checks.</summary>
        void RebuildCategoryRows(int tabIndex)
        {
            // Checked names are captured case-insensitively before clearing, so ticks survive a
            // rebuild. A category that no longer occurs loses its tick.
            var checkedNames = new HashSet<string>(_catRows[tabIndex].Where(r => r.IsChecked).Select(r => r.Name),
                                                    StringComparer.OrdinalIgnoreCase);
            _catRows[tabIndex].Clear();

            var tally = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var discByCat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in UniverseFor(tabIndex))
            {
                // Example: three walls and one door give the rows Doors 1 and Walls 3, ordered by
                // name. Discipline keeps the value from the last element of each category.
                tally[e.Cat] = tally.TryGetValue(e.Cat, out int c) ? c + 1 : 1;
                discByCat[e.Cat] = e.Discipline;
            }
            foreach (var kv in tally.OrderBy(k => k.Key))
                _catRows[tabIndex].Add(new SfCatRow
                {
                    Name = kv.Key, Count = kv.Value,
                    Discipline = discByCat[kv.Key],
                    IsChecked = checkedNames.Contains(kv.Key)
                });
        }

        // The "universe" a tab searches in: its own recording when that tab holds
        // recorded elements, otherwise the shared model scan. (Selections reads
        // _scanSelections instead of the model scan.)
        List<SfElem> UniverseFor(int tabIndex)
        {
            // A recorded list takes precedence over both the model scan and _scanSelections.
            if (_recordedElems.TryGetValue(tabIndex, out var rec)) return rec;
            return tabIndex == 5 ? _scanSelections : _scan;
        }

        static string TabTitle(int dataIndex)
        {
            switch (dataIndex)
            {
                case 0: return "Filter";
                case 1: return "Rules & Sets";
                case 2: return "Contains";
                case 3: return "Visualize";
                case 4: return "Levels";
                case 5: return "Selections";
                case 6: return "Rule Filters";
                // Any index outside 0 to 6 reads as "tab" in tooltips and status messages.
                default: return "tab";
            }
        }
        void GoToTab(int dataIndex)
        {
            if (_tabControl == null) return;
            // If no TabItem carries the index, the selection is left unchanged.
            foreach (var it in _tabControl.Items)
                if (it is TabItem ti && ti.Tag is int g && g == dataIndex) { _tabControl.SelectedItem = ti; return; }
        }
        /// <summary>Moves the checked/found elements of one tab to another: they become
        /// the other tab's recorded elements, its categories are built from them and
        /// ticked, and the other tab is opened.</summary>
        void SendToTab(int fromTab, int toTab)
        {
            // Nothing is recorded when the source tab has no checked or found ids.
            var ids = CheckedOrAllIds(fromTab);
            if (ids.Count == 0) { Status("Nothing found yet - check categories / run the filter first."); return; }

            var elems = new List<SfElem>();
            foreach (var id in ids)
            {
                var e = _doc.GetElement(id);
                // The same skip and naming rules as FullRescan apply, so a recording matches what
                // a scan of those ids would give.
                if (e?.Category == null || e.Category.Name == null) continue;
                string cat = e.Category.Name;
                elems.Add(new SfElem { Id = id, Cat = cat, Fam = GetFamilyName(_doc, e) ?? "",
                    Type = GetTypeName(_doc, e) ?? "", Discipline = SfDiscipline.Classify(cat) });
            }
            if (elems.Count == 0) { Status("The found elements have no category to record."); return; }

            // record from the model as if it were this tab's own entry/refresh
            _recordedElems[toTab] = elems;
            // Rebuilding from the recording and then ticking every row makes GetBaseElements
            // return the whole recording.
            RebuildCategoryRows(toTab);
            foreach (var r in _catRows[toTab]) r.IsChecked = true;
            // For a target other than 0 this still refills every shared parameter combo, but it
            // leaves the Filter tab's instance and type name lists alone.
            RefreshParams(toTab);
            // Visualize drops its old rows and key order, then refills its parameter list and
            // table from the new recording.
            if (toTab == 3) { _visRows.Clear(); _visKeyOrder = null; RefillVisParams(); RefreshVisTable(); }
            // Contains: the previous results and the old per-room
            // containment data are cleared
            if (toTab == 2)
            {
                _results[2].Clear();
                _containsMap.Clear(); _containsMapEl.Clear();
                UpdateTotal(2);
            }
            // The target tab opens only after its data is in place.
            GoToTab(toTab);
            Status(elems.Count + " element(s) recorded in the " + TabTitle(toTab) + " tab.");
        }

        // ===========================================================
        //  Parameter names - union over the tab's element set
        // ===========================================================

        /// <summary>The elements a tab's OWN filters should run over: the ticked
        /// Categories of that tab. If none is ticked, the Contains tab uses its
        /// entire universe while all other tabs get no elements.</summary>
        List<SfElem> GetBaseElements(int tabIndex)
        {
            // Example: with no category ticked, Contains gets its whole universe while Filter gets
            // an empty list. The result is always a new list.
            var universe = UniverseFor(tabIndex);
            var cats = new HashSet<string>(
                _catRows[tabIndex].Where(r => r.IsChecked).Select(r => r.Name),
                StringComparer.OrdinalIgnoreCase);
            if (cats.Count == 0)
                return (tabIndex == 0 || tabIndex == 1 || tabIndex == 3 || tabIndex == 4 || tabIndex == 5 || tabIndex == 6)
                    ? new List<SfElem>()
                    : universe.ToList();
            return universe.Where(e => cats.Contains(e.Cat)).ToList();
        }

        // Filter-tab Parameter list depends on Source: Instance / Type / Any
        void FillFilterParamCombo()
        {
            if (_cmbFParam == null || _cmbFSource == null) return;
            // With nothing selected, the source defaults to Instance; any value other than
            // Instance or Type takes the case-insensitive union of both lists.
            string source = _cmbFSource.SelectedItem as string ?? "Instance";
            IEnumerable<string> src = source == "Instance" ? _instParamNames
                                    : source == "Type" ? (IEnumerable<string>)_typeParamNames
                                    : _instParamNames.Union(_typeParamNames, StringComparer.OrdinalIgnoreCase);
            // The typed text is saved and restored, so refilling the items does not lose what the
            // user entered.
            string cur = _cmbFParam.Text;
            _cmbFParam.Items.Clear();
            // the pseudo-parameters are always offered, whatever the source
            foreach (var p in src.Union(SfEngine.PseudoParams, StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                _cmbFParam.Items.Add(p);
            _cmbFParam.Text = cur;
        }

        void RefreshParams(int tabIndex)
        {
            var baseElems = GetBaseElements(tabIndex);

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var instNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var typeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            const int maxSample = 300;
            int n = 0;
            foreach (var r in baseElems)
            {
                // n is compared before it is incremented, so up to 301 elements are read. Names
                // from elements past that point are not offered.
                if (n++ > maxSample) break;
                var e = _doc.GetElement(r.Id);
                if (e == null) continue;

                foreach (Parameter p in e.Parameters)
                    if (p.Definition != null) { names.Add(p.Definition.Name); instNames.Add(p.Definition.Name); }

                // Type parameters come from the element's type and are collected apart from the
                // instance ones, so FillFilterParamCombo can offer each source separately.
                var t = _doc.GetElement(e.GetTypeId());
                if (t != null)
                    foreach (Parameter p in t.Parameters)
                        if (p.Definition != null) { names.Add(p.Definition.Name); typeNames.Add(p.Definition.Name); }
            }

            // Only the Filter tab keeps the split instance and type lists that its Source combo
            // uses.
            if (tabIndex == 0) { _instParamNames = instNames; _typeParamNames = typeNames; }

            // Pseudo-parameters are always added, even when no element was sampled.
            foreach (var ps in SfEngine.PseudoParams) names.Add(ps);
            _paramNames = names.OrderBy(x => x).ToList();

            // The list is copied before looping, and every registered combo is refilled from this
            // tab's names, whichever tab the combo belongs to.
            foreach (var cmb in _paramCombos.ToList())
            {
                string cur = cmb.Text;
                cmb.Items.Clear();
                foreach (var p in _paramNames) cmb.Items.Add(p);
                cmb.Text = cur;
            }
            FillFilterParamCombo();
        }

        // ===========================================================
        //  Controls
        // ===========================================================

        ComboBox NewParamCombo()
        {
            var cmb = DarkCombo();
            cmb.IsEditable = true;
            foreach (var p in _paramNames) cmb.Items.Add(p);
            // Registering the combo in _paramCombos lets later RefreshParams calls refill it.
            _paramCombos.Add(cmb);
            return cmb;
        }

        void LoadValues(ComboBox cmb, string paramName, string source, int tabIndex)
        {
            // Nothing happens for a null combo, a blank name or no document, and the old items
            // stay.
            if (cmb == null || string.IsNullOrWhiteSpace(paramName) || _doc == null) return;
            var baseElems = GetBaseElements(tabIndex);
            var vals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            foreach (var r in baseElems)            // distinct values over the SET of the tab
            {
                // As with the parameter sampling, the post-increment check reads up to 501
                // elements.
                if (n++ > 500) break;
                var e = _doc.GetElement(r.Id);
                if (e == null) continue;
                SfVal v = ReadParam(e, paramName, source);
                // Empty values are dropped, and values that differ only in case collapse to the
                // first spelling met.
                if (v.HasValue && !string.IsNullOrEmpty(v.Text)) vals.Add(v.Text);
            }
            cmb.Items.Clear();
            foreach (var v in vals.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) cmb.Items.Add(v);
        }
    }
}
