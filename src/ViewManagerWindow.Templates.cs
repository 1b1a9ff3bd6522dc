/*
 * Partial window logic for the view-range, template-transfer and template-browser tabs, plus
 * duplicating views at a new scale. DuplicateSelectedViewsWithScale collects the checked views and
 * asks a dialog for the target scale. It then duplicates each view in one transaction and passes
 * the copy to the text, dimension and tag scaling methods. Those methods share
 * FindOrCreateScaledType, which reuses or creates a resized annotation type per source type. The
 * filter methods rebuild grid sources from the in-memory row lists and refresh the footer and
 * status text. LoadTransferData and LoadXferProps fill the transfer tab's template and property
 * lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    // =================================================================
    // ViewManagerWindow — Templates partial
    // =================================================================
    internal partial class ViewManagerWindow : Window
    {
        // ================================================================
        // Visible View Range helpers
        // ================================================================
        private string RngLevelName(ElementId id)
        {
            // Sentinel ids are checked first so they get fixed labels; a null id, or any id that
            // is not a sentinel, falls through to the ordinary level lookup.
            if (id != null)
            {
                if (id.Equals(PlanViewRange.Unlimited))  return RNG_UNLIMITED;
                if (id.Equals(PlanViewRange.LevelAbove)) return RNG_ABOVE;
                if (id.Equals(PlanViewRange.LevelBelow)) return RNG_BELOW;
            }
            return GetLevelName(_doc, id);
        }

        /// <summary>
        /// Tells whether the view's template locks the view-range parameter, whose id value is held
        /// in rangeBip. The caller supplies the cache, keyed by template id value, so each template
        /// is inspected once per pass. tplName is set before the cache lookup, so it is filled on
        /// cache hits too.
        /// </summary>
        private bool RngControlledByTemplate(View v, Dictionary<long, bool> cache, out string tplName)
        {
            tplName = null;
            try
            {
                ElementId tid = v.ViewTemplateId;
                // A view with no template, or with a template that no longer resolves to a View,
                // is never reported as controlled.
                if (tid == null || tid == ElementId.InvalidElementId) return false;
                View tpl = _doc.GetElement(tid) as View;
                if (tpl == null) return false;
                tplName = tpl.Name;
                long tk = VmIdVal(tid);
                if (cache.TryGetValue(tk, out var cached)) return cached;

                long rangeBip = -1005162L;
                bool controlled = false;
                foreach (ElementId pid in tpl.GetTemplateParameterIds())
                    if (VmIdVal(pid) == rangeBip) { controlled = true; break; }

                // A parameter counts as controlled only if it is among the template's parameters
                // and not in its non-controlled list, so both checks are needed.
                if (controlled)
                {
                    foreach (ElementId pid in tpl.GetNonControlledTemplateParameterIds())
                        if (VmIdVal(pid) == rangeBip) { controlled = false; break; }
                }
                cache[tk] = controlled;
                return controlled;
            }
            catch { return false; }
        }

        // ================================================================
        // Transfer tab helpers
        // ================================================================
        private void LoadTransferData()
        {
            // Rows that are pending creation or deletion are left out, because they do not yet
            // match a template in the document.
            var tpls = _templateRows.Where(r => !r.IsNew && !r.IsDeleted).ToList();
            _xferOriginSel  = null;
            // Origin and destination get separate row objects built from the same templates, so
            // checking a row on one side does not affect the other. TemplateName is reset to
            // OrigName, so any pending rename is not shown here.
            _xferOriginRows = tpls.Select(r => new VmTemplateRow
            {
                Id = r.Id, OrigName = r.OrigName, TemplateName = r.OrigName,
                Discipline = r.Discipline, ViewType = r.ViewType, ViewsUsing = r.ViewsUsing
            }).ToList();
            // Only destination rows are wired to UpdateXferFooter, so checking one of them
            // refreshes the footer count.
            _xferDestRows = tpls.Select(r => new VmTemplateRow
            {
                Id = r.Id, OrigName = r.OrigName, TemplateName = r.OrigName,
                Discipline = r.Discipline, ViewType = r.ViewType, ViewsUsing = r.ViewsUsing,
                CheckedChanged = () => UpdateXferFooter()
            }).ToList();
            _xferPropRows = new List<VmTransferPropRow>();
            // Refreshing is skipped while the grids have not been built yet.
            if (_xferOriginGrid != null) RefreshXferUi();
        }

        /// <summary>
        /// Rebuilds the property list from the template selected on the origin side. With no
        /// selection, or when the template ids cannot be read, the list stays empty and the
        /// select-all box stays cleared.
        /// </summary>
        private void LoadXferProps()
        {
            _xferPropRows = new List<VmTransferPropRow>();
            if (_xpAll != null) _xpAll.IsChecked = false;
            View tmpl = _xferOriginSel != null ? _doc.GetElement(_xferOriginSel.Id) as View : null;
            if (tmpl == null) return;

            ICollection<ElementId> pids = null;
            try { pids = tmpl.GetTemplateParameterIds(); } catch { }
            if (pids == null) return;

            // Several parameter ids can share a display label; the map, matched
            // case-insensitively, folds them into one row whose Ids holds every matching id.
            // Acting on that row then covers all of them.
            var map = new Dictionary<string, VmTransferPropRow>(System.StringComparer.OrdinalIgnoreCase);
            foreach (ElementId pid in pids)
            {
                string label = XferParamName(pid);
                // Ids whose label cannot be resolved get no row at all.
                if (string.IsNullOrWhiteSpace(label)) continue;
                if (!map.TryGetValue(label, out var row))
                {
                    row = new VmTransferPropRow { PropertyName = label, CheckedChanged = () => UpdateXferFooter() };
                    map[label] = row;
                    _xferPropRows.Add(row);
                }
                row.Ids.Add(pid);
            }
            // The list is sorted by label after grouping, since rows were added in the template's
            // own id order.
            _xferPropRows = _xferPropRows.OrderBy(r => r.PropertyName, System.StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Negative id values are treated as built-in parameters and labelled through LabelUtils.
        /// Other ids are looked up as ParameterElements and use the element name. Any failure, or
        /// an id that is neither, gives null.
        /// </summary>
        private string XferParamName(ElementId pid)
        {
            long iv = pid.Value;
            try
            {
                if (iv < 0)
                    return LabelUtils.GetLabelFor((BuiltInParameter)(int)iv);
                var pe = _doc.GetElement(pid) as ParameterElement;
                if (pe != null) return pe.Name;
            }
            catch { }
            return null;
        }

        // ================================================================
        // Filters
        // ================================================================
        private void ApplyTemplatesFilter()
        {
            // _tplBusy stops re-filtering while the rows are being changed in bulk.
            if (_templatesGrid == null || _tplBusy) return;
            // "All" is the no-filter choice; a missing combo box or selection behaves the same
            // way.
            string disc   = _templatesDiscFilter?.SelectedItem?.ToString() ?? "All";
            string type   = _templatesTypeFilter?.SelectedItem?.ToString() ?? "All";
            string search = _templatesSearch?.Text?.Trim().ToLowerInvariant() ?? "";
            bool hideUnch = _tplHideUnchecked?.IsChecked ?? false;
            bool hasViews = _tplHasViews?.IsChecked ?? false;

            // Search is a case-insensitive substring match on the name. For example, "sec" matches
            // "Building Section".
            var filtered = _templateRows.Where(r =>
                (disc == "All" || r.Discipline == disc) &&
                (type == "All" || r.ViewType == type) &&
                (!hideUnch || r.IsChecked) &&
                (!hasViews || r.ViewsUsing > 0) &&
                (string.IsNullOrEmpty(search) || r.TemplateName.ToLowerInvariant().Contains(search))).ToList();

            // Clearing ItemsSource before assigning the new list makes the grid rebind even when
            // the list contents look unchanged.
            _templatesGrid.ItemsSource = null;
            _templatesGrid.ItemsSource = filtered;
            UpdateTemplatesFooter();
            SetStatus($"Templates: {filtered.Count} shown of {_templateRows.Count}");
        }

        private void ApplyRangeFilter()
        {
            // Same pattern as the template filter, applied to the view-range rows and gated by
            // _rngBusy.
            if (_rangeGrid == null || _rngBusy) return;
            string type   = _rangeTypeFilter?.SelectedItem?.ToString() ?? "All";
            string search = _rangeSearch?.Text?.Trim().ToLowerInvariant() ?? "";
            bool hideUnch = _rngHideUnchecked?.IsChecked ?? false;

            var filtered = _rangeRows.Where(r =>
                (type == "All" || r.ViewType == type) &&
                (!hideUnch || r.IsChecked) &&
                (string.IsNullOrEmpty(search) || r.ViewName.ToLowerInvariant().Contains(search))).ToList();

            _rangeGrid.ItemsSource = null;
            _rangeGrid.ItemsSource = filtered;
            UpdateRangeFooter();
            SetStatus($"Range views: {filtered.Count} shown of {_rangeRows.Count}");
        }

        // ================================================================
        // Duplicate with new scale
        // ================================================================
        private static string StripVmSuffix(string name) => _vmSuffixRegex.Replace(name ?? "", "").Trim();

        /// <summary>
        /// Refuses to run while edits are pending, since the views are reloaded afterwards and
        /// those edits would be lost from the grid.
        /// </summary>
        private void DuplicateSelectedViewsWithScale()
        {
            if (VmHasPending()) { ShowMsg("Apply or clear the pending modifications first (Apply / ⟳)."); return; }
            List<VmViewRow> picked = GetCheckedViewRows();
            if (picked.Count == 0) { ShowMsg("Select at least one view (use checkboxes)."); return; }

            // Current scales are read only to show in the dialog. A missing view, or a scale that
            // is unreadable or not positive, is shown as 100.
            var oldScales = new List<int>();
            foreach (var vrow in picked)
            {
                View v = _doc.GetElement(vrow.Id) as View;
                int s = 100;
                try { s = (v != null && v.Scale > 0) ? v.Scale : 100; } catch { }
                oldScales.Add(s);
            }

            var dlg = new VmDuplicateScaleDialog(oldScales) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            int ok = 0, fail = 0;
            var errors = new List<string>();

            // All duplications share one transaction. Per-view failures are counted and caught
            // inside the loop, so the transaction still commits the views that succeeded.
            using (var tx = new Transaction(_doc, "DRABEBEX: Duplicate Views with New Scale"))
            {
                tx.Start();
                foreach (var vrow in picked)
                {
                    try
                    {
                        View source = _doc.GetElement(vrow.Id) as View;
                        if (source == null) { fail++; continue; }

                        // The source scale is read again here, because the ratio must use each
                        // view's own scale and not the list shown in the dialog.
                        int oldScale = 100;
                        try { oldScale = source.Scale > 0 ? source.Scale : 100; } catch { }
                        int newScale = dlg.NewScale;

                        if (!source.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing))
                        {
                            fail++; errors.Add($"{source.Name}: cannot duplicate with details"); continue;
                        }

                        ElementId newId = source.Duplicate(ViewDuplicateOption.WithDetailing);
                        View newView = _doc.GetElement(newId) as View;
                        if (newView == null) { fail++; continue; }

                        // A failed scale change is ignored; the copy keeps the source scale, but
                        // annotations are still resized by the ratio below.
                        try { newView.Scale = newScale; } catch { }

                        // ratio is old scale divided by new scale, with the new scale clamped to
                        // at least 1. For example, 1:100 to 1:50 gives 100 / 50 = 2, so text sizes
                        // double. 1:50 to 1:100 gives 0.5.
                        double ratio = (double)oldScale / System.Math.Max(1, newScale);

                        if (dlg.DoText)       ScaleTextNotesInView(newView, newScale, ratio);
                        if (dlg.DoDimensions) ScaleDimensionsInView(newView, newScale, ratio);
                        if (dlg.DoTags)       ScaleTagsInView(newView, newScale, ratio);
                        ok++;
                    }
                    catch (System.Exception ex) { fail++; errors.Add(ex.Message); }
                }
                tx.Commit();
            }

            // The views grid is reloaded so the new duplicates appear, then the current filter is
            // applied again.
            LoadViewsData();
            ApplyViewsFilter();
            SetStatus($"Duplicated with new scale: {ok} view(s)" + (fail > 0 ? $", {fail} failed" : ""));
            // At most six error messages are listed, to keep the message box readable.
            if (fail > 0) ShowMsg($"{ok} view(s) duplicated.\n{fail} failed:\n" +
                                   string.Join("\n", errors.Take(6)));
        }

        // ------------------------------------------------------------------
        // Type helpers
        // ------------------------------------------------------------------
        private T FindOrCreateScaledType<T>(T source, int newScale, double ratio,
                                            System.Action<ElementType, double> scaleAction)
            where T : ElementType
        {
            string baseName = StripVmSuffix(source.Name);
            // The target type name holds the new scale and the size ratio, so every view duplicated
            // to the same scale from the same original scale reuses one type. StripVmSuffix removes
            // an earlier suffix so names do not stack, e.g. "Arial 2.5 [VM 1:100 x2]" going from
            // 1:100 to 1:50 becomes "Arial 2.5 [VM 1:50 x2]".
            string newName  = $"{baseName} [VM 1:{newScale} x{ratio:0.###}]";

            // An existing type of the same class with the target name, matched case-insensitively,
            // is reused as is and is not resized again.
            T existing = new FilteredElementCollector(_doc).OfClass(typeof(T))
                .Cast<T>().FirstOrDefault(t =>
                    string.Equals(t.Name, newName, System.StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;

            T copy;
            // If duplicating under the exact name throws, the name gets a 4-character suffix from
            // a new GUID and one more try is made. If that also fails, the source type is
            // returned, so the elements keep their original type.
            try { copy = source.Duplicate(newName) as T; }
            catch
            {
                try { copy = source.Duplicate(newName + " " + System.Guid.NewGuid().ToString("N").Substring(0, 4)) as T; }
                catch { return source; }
            }
            if (copy == null) return source;

            // The resizing is done by the delegate the caller passes in, so the same lookup and
            // copy logic serves text note, dimension and tag types.
            scaleAction(copy, ratio);

            // A copied family symbol is activated when it is inactive; activation errors are
            // ignored.
            if (copy is FamilySymbol fs && !fs.IsActive)
                try { fs.Activate(); } catch { }

            try
            {
                // The description marks the type as generated; an unavailable or read-only
                // parameter is skipped.
                var p = copy.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                if (p != null && !p.IsReadOnly)
                    p.Set($"DRABEBEX View Manager — auto-created from '{baseName}' ×{ratio:0.###} for scale 1:{newScale}. Safe to reuse.");
            }
            catch { }
            return copy;
        }

        /// <summary>
        /// Multiplies a length-type parameter by ratio. Missing, read-only or non-double parameters
        /// are left alone. For example, a text size of 2.5 mm with ratio 2 becomes 5 mm.
        /// </summary>
        private static void TryScaleDoubleParam(Element el, BuiltInParameter bip, double ratio)
        {
            try
            {
                var p = el.get_Parameter(bip);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return;
                p.Set(p.AsDouble() * ratio);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Text Notes
        // ------------------------------------------------------------------
        private void ScaleTextNotesInView(View view, int newScale, double ratio)
        {
            // A ratio within 1e-6 of 1 means the scale did not really change, so no new types are
            // made.
            if (System.Math.Abs(ratio - 1.0) < 1e-6) return;
            List<TextNote> notes;
            try { notes = new FilteredElementCollector(_doc, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>().ToList(); }
            catch { return; }

            // Maps each original type id to its resized type id, so notes sharing a type trigger
            // only one lookup or copy per view.
            var typeCache = new Dictionary<ElementId, ElementId>();
            foreach (var tn in notes)
            {
                try
                {
                    ElementId oldType = tn.GetTypeId();
                    if (!typeCache.TryGetValue(oldType, out ElementId target))
                    {
                        var oldTT = _doc.GetElement(oldType) as TextNoteType;
                        // A note whose type is not a TextNoteType is skipped entirely, including
                        // its leaders.
                        if (oldTT == null) continue;
                        TextNoteType newTT = FindOrCreateScaledType(oldTT, newScale, ratio,
                            (t, r) => TryScaleDoubleParam(t, BuiltInParameter.TEXT_SIZE, r));
                        target = newTT.Id;
                        typeCache[oldType] = target;
                    }
                    if (tn.GetTypeId() != target) tn.ChangeTypeId(target);
                    ScaleTextNoteLeader(tn, ratio);
                }
                catch { }
            }
        }

        /// <summary>
        /// For each leader, sets Elbow and End to Coord + (point − Coord) × ratio, which scales
        /// their distance from the note's anchor. With Coord at (0,0,0), an End at (1,0,0) and
        /// ratio 2, End becomes (2,0,0). Points that sit on the anchor are left where they are.
        /// </summary>
        private static void ScaleTextNoteLeader(TextNote tn, double ratio)
        {
            try
            {
                if (tn.LeaderCount <= 0) return;
                XYZ pivot = tn.Coord;
                if (pivot == null) return;
                IList<Leader> leaders = tn.GetLeaders();
                if (leaders == null || leaders.Count == 0) return;
                bool any = false;
                for (int i = 0; i < leaders.Count; i++)
                {
                    Leader L = leaders[i];
                    try
                    {
                        XYZ e = L.Elbow;
                        if (e != null)
                        {
                            XYZ v = e - pivot;
                            if (v.GetLength() > 1e-9) { L.Elbow = pivot + v * ratio; any = true; }
                        }
                    }
                    catch { }
                    try
                    {
                        XYZ en = L.End;
                        if (en != null)
                        {
                            XYZ v = en - pivot;
                            if (v.GetLength() > 1e-9) { L.End = pivot + v * ratio; any = true; }
                        }
                    }
                    catch { }
                    leaders[i] = L;
                }
                System.GC.KeepAlive(any);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Dimensions
        // ------------------------------------------------------------------
        private void ScaleDimensionsInView(View view, int newScale, double ratio)
        {
            // Same type-swap pattern as text notes, except that dimensions with an invalid type id
            // are skipped and leaders are not touched.
            if (System.Math.Abs(ratio - 1.0) < 1e-6) return;
            List<Dimension> dims;
            try { dims = new FilteredElementCollector(_doc, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>().ToList(); }
            catch { return; }

            var typeCache = new Dictionary<ElementId, ElementId>();
            foreach (var d in dims)
            {
                try
                {
                    ElementId oldType = d.GetTypeId();
                    if (oldType == ElementId.InvalidElementId) continue;
                    if (!typeCache.TryGetValue(oldType, out ElementId target))
                    {
                        var oldTT = _doc.GetElement(oldType) as DimensionType;
                        if (oldTT == null) continue;
                        DimensionType newTT = FindOrCreateScaledType(oldTT, newScale, ratio,
                            (t, r) => TryScaleDoubleParam(t, BuiltInParameter.TEXT_SIZE, r));
                        target = newTT.Id;
                        typeCache[oldType] = target;
                    }
                    if (d.GetTypeId() != target) d.ChangeTypeId(target);
                }
                catch { }
            }
        }

        // ------------------------------------------------------------------
        // Tags
        // ------------------------------------------------------------------
        private void ScaleTagsInView(View view, int newScale, double ratio)
        {
            if (System.Math.Abs(ratio - 1.0) < 1e-6) return;
            List<IndependentTag> tags;
            try { tags = new FilteredElementCollector(_doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList(); }
            catch { return; }

            var typeCache = new Dictionary<ElementId, ElementId>();
            foreach (var tag in tags)
            {
                try
                {
                    ElementId oldType = tag.GetTypeId();
                    // Leader scaling below runs even when the tag has no valid type or its type is
                    // not a FamilySymbol. In that case only the type swap is skipped.
                    if (oldType != ElementId.InvalidElementId)
                    {
                        if (!typeCache.TryGetValue(oldType, out ElementId target))
                        {
                            var oldTT = _doc.GetElement(oldType) as FamilySymbol;
                            if (oldTT != null)
                            {
                                // Tag family types have no single built-in text-size parameter, so
                                // the delegate scales by parameter name instead.
                                FamilySymbol newTT = FindOrCreateScaledType(oldTT, newScale, ratio, ScaleTagSymbolTextParams);
                                target = newTT.Id;
                                typeCache[oldType] = target;
                            }
                        }
                        // The cache is read again because the branch above may have added nothing.
                        // A failed type change on one tag does not stop its leader from being
                        // scaled.
                        if (typeCache.TryGetValue(oldType, out ElementId tgt) && tag.GetTypeId() != tgt)
                        {
                            try { tag.ChangeTypeId(tgt); } catch { }
                        }
                    }
                    ScaleTagLeader(tag, ratio);
                }
                catch { }
            }
        }

        /// <summary>
        /// Scales every writable double parameter whose name contains "text size" or "text height",
        /// matched case-insensitively. A failure on one parameter does not stop the others.
        /// </summary>
        private static void ScaleTagSymbolTextParams(ElementType newType, double ratio)
        {
            try
            {
                foreach (Parameter p in newType.Parameters)
                {
                    try
                    {
                        if (p.IsReadOnly || p.StorageType != StorageType.Double) continue;
                        string n = p.Definition?.Name ?? "";
                        if (n.IndexOf("text size", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                            n.IndexOf("text height", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            p.Set(p.AsDouble() * ratio);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Works through members looked up by LeaderAlignCore.Cache() and called via Invoke with
        /// the tag's leader reference. If the leader end cannot be read, nothing is moved.
        /// </summary>
        private static void ScaleTagLeader(IndependentTag tag, double ratio)
        {
            try
            {
                if (!tag.HasLeader) return;
                LeaderAlignCore.Cache();
                Reference leaderRef = LeaderAlignCore.GetLeaderRef(tag, tag.Document);
                if (leaderRef == null) return;
                XYZ head = tag.TagHeadPosition;
                if (head == null) return;

                XYZ leaderEnd = null;
                if (LeaderAlignCore.s_miGetEnd != null)
                { try { leaderEnd = LeaderAlignCore.s_miGetEnd.Invoke(tag, new object[] { leaderRef }) as XYZ; } catch { } }
                if (leaderEnd == null) return;

                XYZ elbow = null;
                if (LeaderAlignCore.s_miGetElbow != null)
                { try { elbow = LeaderAlignCore.s_miGetElbow.Invoke(tag, new object[] { leaderRef }) as XYZ; } catch { } }

                // The head is moved so its offset from the leader end is multiplied by ratio. With
                // the end at (0,0,0), the head at (1,1,0) and ratio 0.5, the new head is
                // (0.5,0.5,0).
                XYZ v = head - leaderEnd;
                if (v.GetLength() > 1e-9)
                {
                    XYZ newHead = leaderEnd + v * ratio;
                    try { tag.TagHeadPosition = newHead; } catch { }
                }
                // The elbow is scaled about the same leader end, but only when it was read and a
                // setter member is available.
                if (elbow != null && LeaderAlignCore.s_miSetElbow != null)
                {
                    XYZ ve = elbow - leaderEnd;
                    if (ve.GetLength() > 1e-9)
                    {
                        XYZ newElbow = leaderEnd + ve * ratio;
                        try { LeaderAlignCore.s_miSetElbow.Invoke(tag, new object[] { leaderRef, newElbow }); } catch { }
                    }
                }
            }
            catch { }
        }

        // ================================================================
        // Templates-browser footer helpers
        // ================================================================
        private IEnumerable<VmTemplateRow> ShownTplRows()
            => (_templatesGrid?.ItemsSource as IEnumerable<VmTemplateRow>) ?? Enumerable.Empty<VmTemplateRow>();

        /// <summary>
        /// Reads the grid's current ItemsSource, so only rows that pass the filter are counted,
        /// unlike the footer totals.
        /// </summary>
        private List<VmTemplateRow> CheckedTplRows() => ShownTplRows().Where(r => r.IsChecked).ToList();

        /// <summary>
        /// True when any template row, shown or hidden, has an unsaved create, delete or change.
        /// </summary>
        private bool VmTplHasPending() => _templateRows.Any(r => r.IsNew || r.IsDeleted || r.IsModified);

        private void UpdateTemplatesFooter()
        {
            if (_tplFooter == null) return;
            // Counts run over all rows regardless of the filter. Rows not yet created are excluded
            // from the total, because they do not exist in the document yet.
            int totalChecked = _templateRows.Count(r => r.IsChecked);
            int totalTemplates = _templateRows.Count(r => !r.IsNew);
            int mod = _templateRows.Count(r => r.State == "Modified");
            int cre = _templateRows.Count(r => r.State == "ToCreate");
            int del = _templateRows.Count(r => r.State == "ToDelete");
            // Unmodified is total minus modified minus to-delete. For example, 10 existing
            // templates, 2 modified, 1 to delete and 3 to create give 7 unmodified out of 10.
            int unchanged = totalTemplates - mod - del;
            _tplFooter.Text = $"Selected: {totalChecked} of {totalTemplates} | Unmodified: {unchanged} | Modified: {mod} | To Create: {cre} | To Delete: {del}";
        }
    }
}
