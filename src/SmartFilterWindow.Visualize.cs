/*
 * Colors elements in Revit views by the value of one parameter. Checked elements from tab 3 are
 * grouped by value. The value keys get one shared order, either alphabetical or a saved shuffle,
 * and colors are taken by position in that order, so one order gives the same value-to-color pairs
 * in every view. The active host view is tracked in _visColoredIds, _visHostViewId and the legend
 * rows in _visRows; other views are tracked in _visColoredByView, so each one can be reset alone.
 * The legend rows also feed a generated legend view of text notes and colored filled-region
 * swatches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    internal partial class SmartFilterWindow
    {
        // ── Visualize actions ──────────────────────────────────────────────

        /// <summary>
        /// Group (checked) elements by a parameter value on the host (Instance) or via Type.
        /// Returns the grouping plus the basis collection (so the table can preserve row order).
        /// </summary>
        private Dictionary<string, List<ElementId>> BuildVisGroups(
            out List<string> keys, out List<SfElem> basis, out string pname)
        {
            // All outputs are nulled first, so every early return leaves them null; callers only
            // test the returned dictionary, and Status has already explained the reason.
            keys = null; basis = null; pname = null;
            if (_doc == null) { Status("No active document."); return null; }
            pname = (_cmbVisParam.Text ?? "").Trim();
            if (string.IsNullOrEmpty(pname)) { Status("Select a parameter to visualize by."); return null; }

            basis = GetBaseElements(3);
            if (basis.Count == 0) { Status("Check at least one category first."); return null; }

            // With nothing picked in the source combo, the value is read from the instance.
            string src = (_cmbVisSource.SelectedItem as string) ?? "Instance";
            // Keys compare case-insensitively, so "Wall" and "wall" share one group and one color;
            // the first spelling seen becomes the key.
            var groups = new Dictionary<string, List<ElementId>>(StringComparer.OrdinalIgnoreCase);
            foreach (var el in basis)
            {
                Element e = _doc.GetElement(el.Id);
                if (e == null) continue;
                SfVal v = ReadParam(e, pname, src);
                string key = string.IsNullOrEmpty(v.Text) ? "<none>" : v.Text;
                List<ElementId> lst;
                if (!groups.TryGetValue(key, out lst)) { lst = new List<ElementId>(); groups[key] = lst; }
                lst.Add(el.Id);
            }
            // Keys are returned alphabetically; VisKeyOrder may swap this order for a saved
            // shuffle.
            keys = groups.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
            return groups;
        }

        private void ShuffleKeys(List<string> keys)
        {
            // In-place Fisher–Yates shuffle: each step swaps position i with a random j in 0..i.
            // With 3 keys, i=2 takes j from 0..2 and then i=1 takes j from 0..1, giving any of the
            // 6 orders. With 0 or 1 keys the loop does not run.
            for (int i = keys.Count - 1; i > 0; i--)
            {
                int j = _visRng.Next(i + 1);
                string t = keys[i]; keys[i] = keys[j]; keys[j] = t;
            }
        }

        /// <summary>Paint one view with the grouped colors and return the painted IDs. Rebuilds legend rows only when asked.</summary>
        private List<ElementId> ApplyGroupsToView(View view,
            Dictionary<string, List<ElementId>> groups, List<string> keys, bool rebuildLegend)
        {
            var painted = new List<ElementId>();
            // When no solid fill pattern id is available (null), only lines can carry the color.
            ElementId solid = ClashDetectionCommand.GetSolidFillPatternId(_doc);
            if (rebuildLegend) _visRows.Clear();

            int idx = 0;
            int total = keys.Count;
            foreach (string value in keys)
            {
                // A color depends only on the key's position and the key count, so the same order
                // gives the same colors in every view painted.
                Autodesk.Revit.DB.Color c = GetColorForIndex(idx++, total);
                var ogs = new OverrideGraphicSettings();
                // Edges are colored when edge visualization is on, or as the only visible cue when
                // there is no solid pattern; 5 is a line weight value.
                if (_visEdges || solid == null)
                {
                    ogs.SetProjectionLineColor(c);
                    ogs.SetProjectionLineWeight(5);
                    ogs.SetCutLineColor(c);
                }
                if (solid != null)
                {
                    // Solid surface and cut patterns in the group color fill both projected faces
                    // and cut faces.
                    ogs.SetSurfaceForegroundPatternColor(c);
                    ogs.SetSurfaceForegroundPatternId(solid);
                    ogs.SetSurfaceForegroundPatternVisible(true);
                    ogs.SetCutForegroundPatternColor(c);
                    ogs.SetCutForegroundPatternId(solid);
                    ogs.SetCutForegroundPatternVisible(true);
                }
                foreach (var id in groups[value])
                {
                    // Failed overrides are ignored; the id is still recorded, so later clears try
                    // the same full set of elements.
                    try { view.SetElementOverrides(id, ogs); }
                    catch { /* element may not support override (unloaded, etc.) */ }
                    painted.Add(id);
                }
                // Legend rows copy the Revit color into a WPF brush with the same RGB, together
                // with the group's element count.
                if (rebuildLegend)
                    _visRows.Add(new SfVisRow
                    {
                        Value = value,
                        Count = groups[value].Count,
                        Brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.Red, c.Green, c.Blue))
                    });
            }
            return painted;
        }

        /// <summary>
        /// Stable value ordering: every apply uses the SAME ordering so re-applies
        /// keep value→color consistent. If the key set hasn't changed since the last
        /// Randomize, the shuffled order is reused; otherwise sort alphabetically.
        /// </summary>
        private List<string> VisKeyOrder(IEnumerable<string> values)
        {
            // Example: saved order [B, a, C] and values [A, b, c, c] give the sorted distinct list
            // [A, b, c]. The counts match and every value is found case-insensitively, so the
            // saved [B, a, C] is returned.
            var sorted = values.Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
            if (_visKeyOrder != null && _visKeyOrder.Count == sorted.Count &&
                sorted.All(k => _visKeyOrder.Contains(k, StringComparer.OrdinalIgnoreCase)))
                return new List<string>(_visKeyOrder);
            _visKeyOrder = null; // value set changed → drop the stale shuffle
            return sorted;
        }

        private void RefreshVisTable()
        {
            if (_doc == null) return;
            // Rows are rebuilt from the current tab-3 base elements without touching view
            // overrides.
            PopulateResults(3, GetBaseElements(3).Select(e => e.Id).ToList());
        }

        private void RandomizeVisColors()
        {
            // Shuffle without repainting the view; Apply uses the saved order.
            var ids = _results[3].SelectMany(r => r.ElementIds).ToList();
            // Keys come from the current rows' values, so the shuffle covers exactly the values
            // the table shows.
            var keys = VisKeyOrder(_results[3].Select(r => r.ParamValue));
            if (keys.Count == 0) { Status("Select a parameter first."); return; }
            ShuffleKeys(keys);             // force a genuinely new order
            _visKeyOrder = keys;           // Apply will use THIS color↔value mapping
            PopulateResults(3, ids);       // legend now shows the fresh ramp; view untouched
            Status("Colors randomized - click Apply Colors to paint the view.");
        }

        /// <summary>
        /// The earlier selection is read before the list is cleared, because clearing drops it.
        /// </summary>
        private void RefillVisParams()
        {
            // Rebuild the Parameters list from the latest scan.
            string sel = _lbVisParams != null ? _lbVisParam_Selected() : null;
            _visParamSync = true;                 // guard text<->list sync loops
            _visParamList.Clear();
            foreach (string p in _paramNames) _visParamList.Add(p);
            if (_lbVisParams != null && sel != null &&
                _visParamList.Contains(sel))
                _lbVisParams.SelectedItem = sel;  // keep the user's selection when still present
            _visParamSync = false;
        }

        /// <summary>Currently selected parameter in the Visualize list, or null.</summary>
        private string _lbVisParam_Selected()
        {
            return _lbVisParams == null ? null : _lbVisParams.SelectedItem as string;
        }

        // View in which the ids in _visColoredIds were painted.
        private ElementId _visHostViewId;

        // Resets the host paint in the view it was painted in (or the fallback when that view is gone).
        private void ClearHostPaint(View fallback)
        {
            // The view that holds the current paint is looked up from its stored id; if that view
            // was deleted or never set, the fallback is used. Callers must already hold an open
            // transaction.
            View host = (_visHostViewId != null ? _doc.GetElement(_visHostViewId) as View : null) ?? fallback;
            if (host == null) return;
            foreach (var id in _visColoredIds)
            { try { host.SetElementOverrides(id, new OverrideGraphicSettings()); } catch { } }
        }

        private void ApplyColorsCore(bool shuffle)
        {
            // A missing active view while a document is open stops here, before any grouping is
            // done.
            var view = _doc?.ActiveView;
            if (_doc != null && view == null) { Status("No active view."); return; }

            List<string> keys;
            List<SfElem> basis;
            string pname;
            Dictionary<string, List<ElementId>> groups = BuildVisGroups(out keys, out basis, out pname);
            if (groups == null) return;

            if (view == null) { Status("No active view."); return; }
            // The key order is reused from the last shuffle when the value set is unchanged, so a
            // plain Apply keeps the randomized colors.
            keys = VisKeyOrder(keys);
            // A shuffle is saved so later applies, including Apply to Views, reuse it.
            if (shuffle) { ShuffleKeys(keys); _visKeyOrder = keys; }

            using (var tx = new Transaction(_doc, "DRABEBEX Smart Filter – Visualize"))
            {
                tx.Start();
                // Clear previous paint first (host view only); ids painted in other views stay
                // tracked per view.
                ClearHostPaint(view);
                _visColoredIds.Clear();
                _visColoredIds.AddRange(ApplyGroupsToView(view, groups, keys, true));
                _visHostViewId = view.Id;
                tx.Commit();
            }
            // The table is rebuilt from basis so row order follows the match order, not the color
            // order.
            PopulateResults(3, basis.Select(e => e.Id).ToList()); // rebuild rows in match order
            Status($"Colored {groups.Count} distinct value(s) of \"{pname}\".");
        }

        private void OpenApplyToViewsDialog()
        {
            if (_doc == null) { Status("No active document."); return; }
            if (string.IsNullOrEmpty((_cmbVisParam.Text ?? "").Trim()))
            { Status("Select a parameter to visualize by first."); return; }

            // Only non-template plan, elevation, section, 3D and detail views are offered, sorted
            // by view type name and then by view name.
            var views = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate &&
                            (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan ||
                             v.ViewType == ViewType.EngineeringPlan || v.ViewType == ViewType.AreaPlan ||
                             v.ViewType == ViewType.Elevation || v.ViewType == ViewType.Section ||
                             v.ViewType == ViewType.ThreeD || v.ViewType == ViewType.Detail))
                .OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name).ToList();
            if (views.Count == 0) { Status("No model views found."); return; }

            // The active view counts as the host; its paint and legend are tracked apart from the
            // other views.
            ElementId hostId = _doc.ActiveView?.Id;
            var dlg = new SfViewPickerDialog(views, hostId);
            // An owner assignment that throws is ignored, and the dialog opens without an owner.
            try { dlg.Owner = this; } catch { }
            if (dlg.ShowDialog() != true) return;

            List<string> keys;
            List<SfElem> basis;
            string pname;
            Dictionary<string, List<ElementId>> groups = BuildVisGroups(out keys, out basis, out pname);
            if (groups == null) return;
            // Every chosen view uses this one order, so a value gets the same color in each of
            // them.
            keys = VisKeyOrder(keys);

            using (var tx = new Transaction(_doc, "DRABEBEX Smart Filter – Apply to Views"))
            {
                tx.Start();
                // The host view's earlier paint is reset, in the view it was painted in, before it is repainted.
                if (hostId != null && dlg.SelectedViewIds.Contains(hostId)) ClearHostPaint(_doc.ActiveView);
                foreach (ElementId vid in dlg.SelectedViewIds)
                {
                    var v = _doc.GetElement(vid) as View;
                    if (v == null) continue;
                    // Remove THIS view's previous overrides only (no global reset).
                    List<ElementId> prev;
                    // Only ids this window painted earlier in this view are reset; other overrides
                    // in the view stay as they are.
                    if (_visColoredByView.TryGetValue(vid, out prev))
                        foreach (var id in prev)
                        { try { v.SetElementOverrides(id, new OverrideGraphicSettings()); } catch { } }

                    // On the live host view, drive the legend from it. On other views
                    // skip the legend so it stays tied to the host view.
                    bool isHost = hostId != null && vid == hostId;
                    var painted = ApplyGroupsToView(v, groups, keys, isHost);
                    if (isHost)
                    {
                        _visColoredIds.Clear();
                        _visColoredIds.AddRange(painted);
                        _visHostViewId = vid;
                        // The host's ids now live in _visColoredIds, so dropping its per-view
                        // entry stops two records from tracking one paint.
                        _visColoredByView.Remove(vid);      // legend tracked separately
                    }
                    else
                        _visColoredByView[vid] = painted;
                }
                tx.Commit();
            }
            PopulateResults(3, basis.Select(e => e.Id).ToList()); // restore row/match order
            Status($"Applied \"{pname}\" colors to {dlg.SelectedViewIds.Count} view(s).");
        }

        /// <summary>
        /// allViews defaults to true; when false, only the active view's per-view paint is reset,
        /// plus the host paint, which is always cleared.
        /// </summary>
        private void ResetOverridesAction(bool allViews = true)
        {
            if (_doc == null) return;
            View view = _doc.ActiveView;
            using (var tx = new Transaction(_doc, "DRABEBEX Smart Filter – Reset Overrides"))
            {
                tx.Start();
                ClearHostPaint(view);

                // ToList takes a snapshot because entries are removed during the loop when
                // allViews is false.
                foreach (var kv in _visColoredByView.ToList())
                {
                    if (!allViews && (view == null || kv.Key != view.Id)) continue;
                    var v = _doc.GetElement(kv.Key) as View;
                    if (v == null) continue;
                    foreach (var id in kv.Value)
                    { try { v.SetElementOverrides(id, new OverrideGraphicSettings()); } catch { } }
                    if (!allViews) _visColoredByView.Remove(kv.Key);
                }
                tx.Commit();
            }
            // Legend rows are cleared as well, so Create Legend asks for Apply Colors again
            // afterward.
            _visColoredIds.Clear();
            if (allViews) _visColoredByView.Clear();
            _visRows.Clear();
            Status("Overrides cleared.");
        }

        private void OpenCreateLegendDialog()
        {
            // The legend is built from _visRows, which only an apply to the host view fills.
            if (_visRows.Count == 0)
            { DrabebexMsg.Box("Apply Colors first to build a legend.", "DRABEBEX Smart Filter", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            var dlg = new Window
            {
                Title = "Create Legend", Width = 380, Height = 224,
                Background = Util.Rgb(28, 28, 30),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            try { dlg.Owner = this; } catch { }

            var panel = new StackPanel { Margin = new Thickness(16) };

            panel.Children.Add(new TextBlock
            {
                Text = "Legend Name", Foreground = C_DIM, FontSize = 10,
                Margin = new Thickness(0, 0, 0, 4)
            });
            var txName = new TextBox
            {
                Text = "DRABEBEX Visualize Legend",
                Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER, BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 6, 4), FontSize = 11
            };
            panel.Children.Add(txName);

            // All-elements option: one row per element instead of one per value
            var chkItemize = new CheckBox
            {
                Content = "Itemize instances (one row per element)",
                Foreground = C_TEXT, FontSize = 10.5,
                Margin = new Thickness(0, 10, 0, 14)
            };
            panel.Children.Add(chkItemize);

            var btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            var btnCancel = new Button
            {
                Content = "Cancel", Background = C_BTN, Foreground = C_TEXT,
                BorderThickness = new Thickness(0), Padding = new Thickness(16, 5, 16, 5),
                Margin = new Thickness(0, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand
            };
            var btnCreate = new Button
            {
                Content = "Create", Background = C_ORANGE, Foreground = Brushes.White,
                BorderThickness = new Thickness(0), Padding = new Thickness(16, 5, 16, 5),
                FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand
            };
            btnCancel.Click += (s, e) => { dlg.DialogResult = false; };
            btnCreate.Click += (s, e) =>
            {
                // An empty or whitespace name keeps the dialog open and moves focus back to the
                // name box.
                if (string.IsNullOrEmpty((txName.Text ?? "").Trim())) { txName.Focus(); return; }
                dlg.DialogResult = true;
            };
            btnRow.Children.Add(btnCancel);
            btnRow.Children.Add(btnCreate);
            panel.Children.Add(btnRow);

            dlg.Content = Util.WrapWithLogo(panel, true);
            if (dlg.ShowDialog() != true) return;

            string legendName = (txName.Text ?? "").Trim();
            bool itemize = chkItemize.IsChecked == true;
            // Legend creation runs through Run, with the name and itemize flag read once the
            // dialog has closed.
            Run(app => CreateLegendViewCore(legendName, itemize));
        }

        private void CreateLegendViewCore(string legendName, bool itemize)
        {
            if (_doc == null || _visRows.Count == 0) return;

            try
            {
                // A new legend is made by duplicating the first non-template legend view found, so
                // the model needs at least one legend view.
                View legendView = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(v => v.ViewType == ViewType.Legend && !v.IsTemplate);
                if (legendView == null) { Status("No legend view in the model to duplicate; create one legend view first."); return; }

                using (var tx1 = new Transaction(_doc, "DRABEBEX Smart Filter – Create Legend"))
                {
                    tx1.Start();
                    if (legendView != null)
                    {
                        ElementId dupId = legendView.Duplicate(ViewDuplicateOption.Duplicate);
                        var dup = _doc.GetElement(dupId) as View;
                        if (dup != null) dup.Name = legendName;
                    }
                    tx1.Commit();
                }

                // The second transaction finds the new legend by name and takes the first legend
                // view with that name.
                using (var tx2 = new Transaction(_doc, "DRABEBEX Smart Filter – Legend Content"))
                {
                    tx2.Start();

                    View legend = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                        .FirstOrDefault(v => v.ViewType == ViewType.Legend && v.Name == legendName);

                    if (legend != null)
                    {
                        // Rows start at y = 0 and move down 8 mm each. For the third row, y = -16
                        // mm: the note sits at x = 10 mm and the 5 mm box runs from y = -16 to -21
                        // mm.
                        double boxX = 0;
                        double y = 0;
                        double gapMm = DrabebexUnits.ToInternal(8d, "Millimeters", "DUT_MILLIMETERS");

                        ElementId noteTypeId = new FilteredElementCollector(_doc)
                            .OfClass(typeof(TextNoteType)).FirstElementId();
                        // Each row's color is a 5 mm box at boxX: a region of the first filled
                        // region type, painted solid in that color by an override in the legend.
                        ElementId regionTypeId = new FilteredElementCollector(_doc)
                            .OfClass(typeof(FilledRegionType)).FirstElementId();
                        // FirstElementId gives InvalidElementId when no element of the class
                        // exists, and the swatch test below checks for that.
                        ElementId solid = ClashDetectionCommand.GetSolidFillPatternId(_doc);
                        double boxMm = DrabebexUnits.ToInternal(5d, "Millimeters", "DUT_MILLIMETERS");

                        // Build one line per value (optionally itemized with element count)
                        foreach (var row in _visRows)
                        {
                            // With itemize set, the row's element count follows the value, as in
                            // "Steel  (12)"; otherwise only the value is shown.
                            string text = itemize
                                ? $"{row.Value}  ({row.Count})"
                                : row.Value;

                            var opts = new TextNoteOptions(noteTypeId) { HorizontalAlignment = HorizontalTextAlignment.Left };
                            TextNote.Create(_doc, legend.Id,
                                new XYZ(boxX + DrabebexUnits.ToInternal(10d, "Millimeters", "DUT_MILLIMETERS"), y, 0),
                                text, opts);
                            // A swatch needs a filled region type and a row color; without them,
                            // the row shows text only.
                            if (regionTypeId != ElementId.InvalidElementId && row.Brush != null)
                            {
                                XYZ[] box = { new XYZ(boxX, y, 0), new XYZ(boxX + boxMm, y, 0), new XYZ(boxX + boxMm, y - boxMm, 0), new XYZ(boxX, y - boxMm, 0) };
                                var loop = new CurveLoop();
                                // (i + 1) % 4 closes the square: at i = 3, the last corner links
                                // back to corner 0.
                                for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(box[i], box[(i + 1) % 4]));
                                var swatch = FilledRegion.Create(_doc, regionTypeId, legend.Id, new List<CurveLoop> { loop });
                                var ogs = new OverrideGraphicSettings();
                                // The swatch color is rebuilt from the legend row's brush, so it
                                // matches the color painted in the host view.
                                ogs.SetSurfaceForegroundPatternColor(new Autodesk.Revit.DB.Color(row.Brush.Color.R, row.Brush.Color.G, row.Brush.Color.B));
                                if (solid != null) { ogs.SetSurfaceForegroundPatternId(solid); ogs.SetSurfaceForegroundPatternVisible(true); }
                                legend.SetElementOverrides(swatch.Id, ogs);
                            }
                            y -= gapMm;
                        }
                    }
                    tx2.Commit();
                }

                Status($"Legend view \"{legendName}\" created with {_visRows.Count} entries.");
            }
            catch (Exception ex)
            {
                // Any exception from duplicating, renaming or drawing ends the whole process and
                // is reported in the status line.
                Status("Legend creation failed: " + ex.Message);
            }
        }
    }
}
