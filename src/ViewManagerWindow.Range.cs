/*
 * Builds the View Range tab of the View Manager window and loads the data behind it and behind the
 * templates tab. BuildRangeTab lays out three rows: a toolbar with search and batch buttons, a
 * DataGrid of VmRangeRow items, and a footer with Apply/Cancel. The grid has a checkbox column, a
 * status glyph column, an info column, the view name, a type-filter header and four level/offset
 * column pairs. LoadRangeData refills the shared level lists that the level combo columns use as
 * their choices, then builds one row per floor, ceiling or engineering plan in the document.
 * LoadTemplatesData lists the view templates with a count of the views that use each one. The
 * _rngBusy and _tplBusy flags stay raised while these lists and filter combos are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Grid = System.Windows.Controls.Grid;

namespace DRABEBEX
{
    /// <summary>
    /// View Manager window - View Range tab and data loading.
    /// </summary>
    internal partial class ViewManagerWindow : Window
    {
        // ====================== VIEW RANGE TAB ======================
        private Grid BuildRangeTab()
        {
            // Toolbar and footer size to their content, and the grid takes all the remaining
            // height.
            var root = new Grid { Background = BG };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });           // toolbar
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // grid
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });           // footer

            // toolbar: right = search; left = Batch View Change / clear
            var toolbar = new Border {
                Background = CARD, BorderBrush = BORDER,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 6, 10, 6)
            };
            // LastChildFill is off so the left-hand tool stack keeps its natural width. The search
            // host is added first and docked right, so it stays pinned to the right edge.
            var tbGrid = new DockPanel { LastChildFill = false };

            _rangeSearch = MakeSearchBox("Search");
            // Every keystroke reapplies the filter, so the grid narrows while typing.
            _rangeSearch.TextChanged += (s, e) => ApplyRangeFilter();
            var rngSearchHost = XferSearchHost(_rangeSearch);
            rngSearchHost.Width = 200; rngSearchHost.ToolTip = "Search";
            DockPanel.SetDock(rngSearchHost, Dock.Right);
            tbGrid.Children.Add(rngSearchHost);

            var toolsLeft = new StackPanel { Orientation = Orientation.Horizontal };
            var editBtn  = MakeToolBtn("Batch View Change", CARD);
            editBtn.ToolTip = "Change the Top / Cut Plane / Bottom / View Depth levels and offsets of the checked views";
            var clearBtn = MakeToolBtn("⟳", GOLD);
            clearBtn.ToolTip = "Clear all modifications";
            editBtn .Click += (s, e) => BatchEditViewRange(null);
            // Clearing reloads every row from the document, which discards unsaved edits held in
            // the rows. It then reapplies the filter so search, type and hide-unchecked settings
            // still hold on the fresh rows.
            clearBtn.Click += (s, e) => { LoadRangeData(); ApplyRangeFilter(); SetStatus("All modifications cleared."); };
            toolsLeft.Children.Add(editBtn);
            toolsLeft.Children.Add(clearBtn);
            toolsLeft.Children.Add(new TextBlock {
                Text = "ℹ  All View Range settings must respect Revit's view range rules or they will not be applied.",
                Foreground = GOLD, FontSize = 9,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            });
            tbGrid.Children.Add(toolsLeft);

            toolbar.Child = tbGrid;
            Grid.SetRow(toolbar, 0);
            root.Children.Add(toolbar);

            // ---- the combined grid ---------------------------------------
            _rangeGrid = BuildDarkDataGrid(true);
            // Extended selection lets several rows be selected with Ctrl or Shift.
            _rangeGrid.SelectionMode = DataGridSelectionMode.Extended;
            _rangeGrid.RowStyle      = VmRowStyle();

            // Checkbox column header = select/clear all shown views
            var chkAll = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        ToolTip = "Select / clear all shown views" };
            // Acts on whatever the grid's ItemsSource currently holds. The ToList snapshot is
            // taken before any IsChecked setter runs. If ItemsSource is not a VmRangeRow sequence,
            // nothing is toggled, but the footer is still refreshed.
            chkAll.Click += (s, e) => {
                bool v = chkAll.IsChecked == true;
                if (_rangeGrid.ItemsSource is IEnumerable<VmRangeRow> rs)
                    foreach (var r in rs.ToList()) r.IsChecked = v;
                UpdateRangeFooter();
            };
            // PropertyChanged as the trigger pushes a tick to the row at once, instead of waiting
            // for the cell to lose focus.
            _rangeGrid.Columns.Add(new DataGridCheckBoxColumn {
                Header = chkAll,
                Binding = new System.Windows.Data.Binding("IsChecked")
                { Mode = System.Windows.Data.BindingMode.TwoWay,
                  UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(34), CanUserSort = false,
                CellStyle = VmCellStyle()
            });

            // The glyph is read-only and OneWay, so it only reflects row state and cannot be typed
            // into.
            _rangeGrid.Columns.Add(new DataGridTextColumn {
                Header = "✎", Binding = new System.Windows.Data.Binding("StatusGlyph")
                { Mode = System.Windows.Data.BindingMode.OneWay },
                IsReadOnly = true, Width = new DataGridLength(30), CanUserSort = false,
                CellStyle = VmStateCellStyle()
            });

            // The info cell always shows the same glyph; only its tooltip varies, bound to the
            // row's Info text.
            var infoCell = new FrameworkElementFactory(typeof(TextBlock));
            infoCell.SetValue(TextBlock.TextProperty, "ℹ");
            infoCell.SetValue(TextBlock.ForegroundProperty, Util.Rgb(0, 160, 255));
            infoCell.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            infoCell.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            infoCell.SetValue(FrameworkElement.CursorProperty, Cursors.Help);
            infoCell.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("Info"));
            _rangeGrid.Columns.Add(new DataGridTemplateColumn {
                Header = "ℹ", IsReadOnly = true, Width = new DataGridLength(28),
                CanUserSort = false, CellStyle = VmCellStyle(),
                CellTemplate = new DataTemplate {
                    VisualTree = infoCell
                }
            });
            _rangeGrid.Columns.Add(new DataGridTextColumn {
                Header = "View Name", Binding = new System.Windows.Data.Binding("ViewName")
                { Mode = System.Windows.Data.BindingMode.OneWay },
                IsReadOnly = true, Width = new DataGridLength(230),
                CellStyle = VmCellStyle()
            });

            // View type column HEADER carries a "view type" filter ComboBox in its top band.
            _rangeTypeFilter = MakeDarkCombo(new[] { "All" });
            _rangeTypeFilter.Width = 110;
            _rangeTypeFilter.SelectionChanged += (s, e) => ApplyRangeFilter();
            // The header is the type filter combo rather than text. It starts with only "All" and
            // is filled by LoadRangeData once the rows exist.
            _rangeGrid.Columns.Add(new DataGridTextColumn {
                Header = _rangeTypeFilter,
                Binding = new System.Windows.Data.Binding("ViewType")
                { Mode = System.Windows.Data.BindingMode.OneWay },
                IsReadOnly = true, Width = new DataGridLength(130), CanUserSort = false,
                CellStyle = VmCellStyle()
            });

            // four level combos + four offset text columns
            AddRngLevelCol("Top Level", "TopLevel", _rngTopItems);
            // The level columns take _rngTopItems and the other lists by reference, so
            // LoadRangeData can refill them without rebuilding the columns.
            AddRngOffsetCol("Top Offset", "TopOffset");
            AddRngLevelCol("Cut Plane Level", "CutLevel", _rngCutItems);
            AddRngOffsetCol("Cut Plane Offset", "CutOffset");
            AddRngLevelCol("Bottom Level", "BotLevel", _rngBotItems);
            AddRngOffsetCol("Bottom Offset", "BotOffset");
            AddRngLevelCol("Depth Level", "DepthLevel", _rngDepthItems);
            AddRngOffsetCol("Depth Offset", "DepthOffset");

            _rangeGrid.ContextMenuOpening += RangeGrid_ContextMenu;
            // Editing a level or offset cell is refused on rows whose range is locked by a
            // template. The checkbox column is not in _rngEditCols, so locked rows can still be
            // checked.
            _rangeGrid.BeginningEdit += (s, e) => {
                if (e.Row?.Item is VmRangeRow row && row.Locked && _rngEditCols.Contains(e.Column))
                {
                    e.Cancel = true;
                    SetStatus("'" + row.ViewName + "': the View Range is controlled by the view template \"" + row.TemplateName + "\".");
                }
            };
            // CellEditEnding fires before the edited value reaches the row. Deferring the footer
            // update to Background priority lets the commit finish first, so the footer counts the
            // new value.
            _rangeGrid.CellEditEnding += (s, e) => Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background, (Action)(() => UpdateRangeFooter()));

            Grid.SetRow(_rangeGrid, 1);
            root.Children.Add(_rangeGrid);

            // footer
            var footer = new Border {
                Background = PANEL, BorderBrush = BORDER,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(10, 6, 10, 6)
            };
            var fpanel = new DockPanel();
            var btnApply  = MakeToolBtn("Apply", ACCENT);  btnApply.Width = 84;  btnApply.Height = 28;
            var btnCancel = MakeToolBtn("Cancel", CARD);   btnCancel.Width = 84; btnCancel.Height = 28;
            btnApply .Click += (s, e) => ApplyRangeChanges();
            btnCancel.Click += (s, e) => CancelViews();
            var fRight = new StackPanel { Orientation = Orientation.Horizontal };
            fRight.Children.Add(btnCancel); fRight.Children.Add(btnApply);
            // Docked children stack inward from the right: the Apply/Cancel pair sits outermost
            // and the hide-unchecked box sits to its left. The footer text, added last, fills what
            // remains.
            DockPanel.SetDock(fRight, Dock.Right);
            fpanel.Children.Add(fRight);
            _rngHideUnchecked = new CheckBox {
                Content = "Hide Unchecked Views", Foreground = TEXT, FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0),
                Cursor = Cursors.Hand, ToolTip = "Show only the checked views"
            };
            // Ticking this only refilters the rows; it does not change which rows are checked.
            _rngHideUnchecked.Click += (s, e) => ApplyRangeFilter();
            DockPanel.SetDock(_rngHideUnchecked, Dock.Right);
            fpanel.Children.Add(_rngHideUnchecked);
            _rngFooter = new TextBlock { Foreground = SUB, FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
            fpanel.Children.Add(_rngFooter);
            footer.Child = fpanel;
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);

            return root;
        }

        /// <summary>
        /// Adds a combo column whose choices are the given list and whose selection binds two-way
        /// to the named row property. Each new column is recorded in _rngEditCols so the lock check
        /// in BeginningEdit covers it.
        /// </summary>
        private void AddRngLevelCol(string header, string prop, List<string> items)
        {
            var col = new DataGridComboBoxColumn {
                Header = header, ItemsSource = items,
                SelectedItemBinding = new System.Windows.Data.Binding(prop)
                { Mode = System.Windows.Data.BindingMode.TwoWay,
                  UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(130), CanUserSort = false,
                CellStyle = RngCellStyle(), EditingElementStyle = VmComboEditStyle()
            };
            _rngEditCols.Add(col);
            _rangeGrid.Columns.Add(col);
        }

        /// <summary>
        /// The offset column keeps the default update trigger, so typed text reaches the row when
        /// the cell edit commits. It is also registered in _rngEditCols so locked rows cannot edit
        /// it.
        /// </summary>
        private void AddRngOffsetCol(string header, string prop)
        {
            var col = new DataGridTextColumn {
                Header = RngHdr(header, "Offset in millimetres - double-click to edit"),
                Binding = new System.Windows.Data.Binding(prop) { Mode = System.Windows.Data.BindingMode.TwoWay },
                Width = new DataGridLength(100), CanUserSort = false,
                CellStyle = RngCellStyle(), EditingElementStyle = DrabebexSheetGenDialog.DarkEditBox()
            };
            _rngEditCols.Add(col);
            _rangeGrid.Columns.Add(col);
        }

        private void LoadAllData()
        {
            // Reloads the data behind every tab in a fixed sequence.
            LoadViewsData();
            LoadTemplatesData();
            LoadRangeData();
            LoadTransferData();
        }

        // ====================== DATA LOADING ======================
        private void LoadTemplatesData()
        {
            // Rows are rebuilt from scratch on each load, so earlier renames in the list are
            // dropped.
            _templateRows.Clear();

            // all view templates (IsTemplate)
            var templates = new FilteredElementCollector(_doc)
                .OfClass(typeof(View)).Cast<View>()
                .Where(v => v.IsTemplate)
                .OrderBy(v => v.Name)
                .ToList();

            // count views referencing each template id
            var usage = new Dictionary<ElementId, int>();
            // Counts template use in a single pass over non-template views. Example: if three
            // views have ViewTemplateId 5, usage[5] becomes 3. Views with no template carry
            // InvalidElementId and are skipped.
            var allViews = new FilteredElementCollector(_doc)
                .OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate);
            foreach (View view in allViews)
            {
                ElementId tid = view.ViewTemplateId;
                if (tid != ElementId.InvalidElementId)
                {
                    if (!usage.ContainsKey(tid)) usage[tid] = 0;
                    usage[tid]++;
                }
            }

            foreach (View t in templates)
            {
                // Discipline param BuiltInParameter.VIEW_DISCIPLINE
                string disc = "—";
                // If the parameter is missing, throws, or has no value string, disc stays "—".
                try
                {
                    Parameter p = t.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
                    if (p != null) disc = p.AsValueString() ?? disc;
                }
                catch { }

                // TryGetValue leaves cnt at 0 for templates that no view references.
                usage.TryGetValue(t.Id, out int cnt);

                // OrigName and TemplateName start equal; CheckedChanged lets the row refresh the
                // templates footer itself.
                _templateRows.Add(new VmTemplateRow
                {
                    Id = t.Id, OrigName = t.Name, TemplateName = t.Name,
                    Discipline = disc, ViewType = VmViewTypeName(t.ViewType),
                    ViewsUsing = cnt, CheckedChanged = UpdateTemplatesFooter
                });
            }

            RefreshTemplateFilterCombos();
        }

        private void RefreshTemplateFilterCombos()
        {
            // Does nothing until both combos exist. _tplBusy is raised because clearing and
            // reselecting raises SelectionChanged on the combos.
            if (_templatesDiscFilter == null || _templatesTypeFilter == null) return;
            _tplBusy = true;
            try
            {
                FillFilterCombo(_templatesDiscFilter, _templateRows.Select(r => r.Discipline));
                FillFilterCombo(_templatesTypeFilter, _templateRows.Select(r => r.ViewType));
            }
            finally { _tplBusy = false; }
        }

        // fill with "All" + distinct non-empty values (case-insensitive sort), restore selection
        private static void FillFilterCombo(ComboBox cb, IEnumerable<string> values)
        {
            // The previous selection is kept and found again after the refill. If it is gone, or
            // nothing was selected, the combo falls back to "All" at index 0. Example:
            // "Mechanical" was selected but no row has it now, so IndexOf gives -1 and "All" is
            // chosen. Distinct keeps the first spelling met among case variants.
            string keep = cb.SelectedItem as string;
            cb.Items.Clear();
            cb.Items.Add("All");
            foreach (string v in values.Where(x => !string.IsNullOrEmpty(x))
                                       .Distinct(StringComparer.OrdinalIgnoreCase)
                                       .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                cb.Items.Add(v);
            int idx = keep != null ? cb.Items.IndexOf(keep) : 0;
            cb.SelectedIndex = idx >= 0 ? idx : 0;
        }

        // ====================== VIEW RANGE ======================
        private void LoadRangeData()
        {
            // _rngBusy stays raised for the whole rebuild and is cleared in finally, even when
            // loading throws.
            _rngBusy = true;
            try
            {
                _rangeRows.Clear();

                // Sorting by elevation puts the lowest level first in every level combo.
                var levels = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();

                // level combos map name -> ElementId; specials map to their reserved ids
                _rngLevelIds = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
                // Lookup by name is case-insensitive, and a duplicate name keeps the last level's
                // id. The special entries are written after the levels, so they win over any level
                // that shares their text.
                foreach (Level l in levels) _rngLevelIds[l.Name] = l.Id;
                _rngLevelIds[RNG_UNLIMITED] = PlanViewRange.Unlimited;
                _rngLevelIds[RNG_ABOVE]     = PlanViewRange.LevelAbove;
                _rngLevelIds[RNG_BELOW]     = PlanViewRange.LevelBelow;

                var levelNames = levels.Select(l => l.Name).ToList();
                // Each list gets its special entries first and then the level names, in elevation
                // order.
                void FillLevelLists(List<string> lst, string[] special)
                {
                    lst.Clear();
                    lst.AddRange(special);
                    lst.AddRange(levelNames);
                }
                // Top offers level-above and unlimited, bottom and depth offer level-below and
                // unlimited, and the cut plane offers only real levels.
                FillLevelLists(_rngTopItems,  new[] { RNG_ABOVE, RNG_UNLIMITED });
                FillLevelLists(_rngCutItems,  new string[0]);
                FillLevelLists(_rngBotItems,  new[] { RNG_BELOW, RNG_UNLIMITED });
                FillLevelLists(_rngDepthItems, new[] { RNG_BELOW, RNG_UNLIMITED });

                // One dictionary is shared by every RngControlledByTemplate call during this load.
                var tplWithRange = new Dictionary<long, bool>();

                // Only non-template floor, ceiling and engineering plans are listed, sorted by
                // name.
                var plans = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                    .Where(v => !v.IsTemplate && (v.ViewType == ViewType.FloorPlan
                                               || v.ViewType == ViewType.CeilingPlan
                                               || v.ViewType == ViewType.EngineeringPlan))
                    .OrderBy(v => v.Name)
                    .ToList();

                foreach (ViewPlan v in plans)
                {
                    // Any plan whose range cannot be read is skipped silently, so the grid can
                    // hold fewer rows than the plans found.
                    try
                    {
                        // GetOffset returns feet, Revit's internal length unit, and multiplying by
                        // 304.8 gives millimetres; for example, an offset of 4 ft becomes 1219.2
                        // mm before MmText formats it.
                        PlanViewRange r = v.GetViewRange();
                        var row = new VmRangeRow {
                            Id = v.Id, ViewName = v.Name,
                            ViewType = VmViewTypeName(v.ViewType)
                        };
                        bool locked = RngControlledByTemplate(v, tplWithRange, out string tplName);
                        row.Locked = locked;
                        row.TemplateName = tplName;
                        row.Init(
                            RngLevelName(r.GetLevelId(PlanViewPlane.TopClipPlane)),
                            VmRangeRow.MmText(r.GetOffset(PlanViewPlane.TopClipPlane) * 304.8),
                            RngLevelName(r.GetLevelId(PlanViewPlane.CutPlane)),
                            VmRangeRow.MmText(r.GetOffset(PlanViewPlane.CutPlane) * 304.8),
                            RngLevelName(r.GetLevelId(PlanViewPlane.BottomClipPlane)),
                            VmRangeRow.MmText(r.GetOffset(PlanViewPlane.BottomClipPlane) * 304.8),
                            RngLevelName(r.GetLevelId(PlanViewPlane.ViewDepthPlane)),
                            VmRangeRow.MmText(r.GetOffset(PlanViewPlane.ViewDepthPlane) * 304.8));
                        // Changed is assigned after Init, so the footer callback is wired only
                        // once the row holds its loaded values.
                        row.Changed = UpdateRangeFooter;
                        _rangeRows.Add(row);
                    }
                    catch { }
                }

                // populate the View type column filter with only the types present in the data
                if (_rangeTypeFilter != null)
                    FillFilterCombo(_rangeTypeFilter, _rangeRows.Select(r => r.ViewType));
            }
            finally { _rngBusy = false; }
        }
    }
}
