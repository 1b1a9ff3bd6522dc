/*
 * Tests whether Revit elements lie inside rooms, spaces, zones, areas, masses or bounding boxes,
 * groups found element ids into result rows per tab, and runs the Revit actions (select, select in
 * view, show, isolate toggle, save as selection filter) on those ids. PopulateResults fills the
 * `_results` collection for a tab and then wires each row's check box to the tab total.
 * CheckedOrAllIds turns the rows back into ids for the action methods. `_isoViewId` is shared
 * between the isolate toggle and the button labels, so a view isolated here can later be
 * unisolated from the same button.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ClosedXML.Excel;

namespace DRABEBEX
{
    internal partial class SmartFilterWindow : Window
    {
        /// <summary>
        /// Reduces the element to the centre of its bounding box and tests that single point
        /// against the container, so an element counts as inside when its centre is, whatever its
        /// extent. Any exception ends in false.
        /// </summary>
        bool IsInside(Element el, Element container, Autodesk.Revit.DB.Transform toLink)
        {
            XYZ pt = Util.BBoxCenter(el);
            // Moves the point into the container's coordinate system when a link transform is
            // given; if the transform throws, the untransformed point is used.
            if (toLink != null && pt != null) { try { pt = toLink.OfPoint(pt); } catch { } }
            try
            {
                if (container is Room room)
                {
                    try { return room.IsPointInRoom(pt); } catch { return false; }
                }
                if (container is Space sp)
                {
                    try { return sp.IsPointInSpace(pt); } catch { return false; }
                }
                if (container is Zone zone) // zone = union of its spaces
                {
                    try
                    {
                        foreach (Space s in zone.Spaces)
                            if (s != null && s.IsPointInSpace(pt)) return true;
                    }
                    catch { }
                    // Reached when no space of the zone contains the point, or when reading the
                    // spaces threw part way.
                    return false;
                }
                if (container is Area area)
                    return IsPointInArea(area, pt);

                // Conceptual mass: test against its actual solid
                if (container.Category != null && Util.EidVal(container.Category.Id) == (long)BuiltInCategory.OST_Mass)
                {
                    // A null result means the mass solid could not be read, so the test falls
                    // through to the bounding-box check below.
                    bool? mass = IsPointInMassSolid(container, pt);
                    if (mass.HasValue) return mass.Value;
                }

                // Fallback for every other container: an axis-aligned box test with a tolerance of
                // 1.0 (Revit internal feet) on Z only. With Min.Z = 0 and Max.Z = 10, a point at Z
                // = 10.5 counts as inside and Z = 11.5 does not.
                var bb = container.get_BoundingBox(null);
                if (bb == null) return false;
                return pt.X >= bb.Min.X && pt.X <= bb.Max.X
                    && pt.Y >= bb.Min.Y && pt.Y <= bb.Max.Y
                    && pt.Z >= bb.Min.Z - 1.0 && pt.Z <= bb.Max.Z + 1.0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Is the point really inside the area? Checks the footprint (odd–even ray cast, to honour holes)
        /// and that the z is within the area's level band — an area only lives on its level, so a point on an
        /// upper floor is correctly *not* in a lower-level area even though the x/y overlap it.
        /// </summary>
        bool IsPointInArea(Area area, XYZ pt)
        {
            try
            {
                var loops = area.GetBoundarySegments(new SpatialElementBoundaryOptions());
                if (loops == null || loops.Count == 0) return false;

                // Vertical band: the area's own level .. the next level up
                double zLow = double.MinValue, zHigh = double.MaxValue;
                // When the area's level cannot be resolved, the band stays unbounded and only the
                // footprint decides.
                if (area.Document.GetElement(area.LevelId) is Level lvl)
                {
                    zLow = lvl.Elevation;
                    // The next level is the lowest one strictly above this level (more than 1e-6
                    // higher), so levels at the same elevation are skipped.
                    var upper = new FilteredElementCollector(area.Document).OfClass(typeof(Level)).Cast<Level>()
                                    .Where(l => l.Elevation > lvl.Elevation + 1e-6)
                                    .OrderBy(l => l.Elevation).FirstOrDefault();
                    if (upper != null) zHigh = upper.Elevation;
                }
                // The lower bound has a 0.01 tolerance and the upper bound is exclusive. With
                // levels at 0 and 12, Z = -0.005 passes and Z = 12 fails.
                if (pt.Z < zLow - 0.01 || pt.Z >= zHigh) return false;

                bool inside = false;
                foreach (var loop in loops)
                {
                    // Builds each loop's polygon from the start point of every segment, so an arc
                    // boundary is treated as the straight chord between its ends.
                    var poly = new List<XYZ>();
                    foreach (BoundarySegment s in loop)
                    {
                        Curve c = s.GetCurve();
                        if (c != null) poly.Add(c.GetEndPoint(0));
                    }
                    if (poly.Count < 3) continue;
                    bool hit = false;
                    // Crossing test: counts the edges that a ray from the point towards +X
                    // crosses. The Y-straddle condition guarantees the two Y values differ, so the
                    // division never divides by zero.
                    for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                        if (((poly[i].Y > pt.Y) != (poly[j].Y > pt.Y))
                            && (pt.X < (poly[j].X - poly[i].X) * (pt.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X))
                            hit = !hit;
                    // Each loop that contains the point flips the result. A point in a hole is hit
                    // by both the outer loop and the hole loop, so it ends back at false.
                    if (hit) inside = !inside; // outer loop on, inner loop (a hole) off
                }
                return inside;
            }
            catch { return false; }
        }

        /// <summary>
        /// Is the point inside the (conceptual) mass' actual 3D solid? Casts a ray straight up from the point;
        /// the point is inside when a segment of the ray within the solid starts at the point.
        /// null if the solid can't be read.
        /// </summary>
        bool? IsPointInMassSolid(Element mass, XYZ pt)
        {
            try
            {
                // Coarse geometry without references is enough here, since only solid volumes are
                // read.
                var opt = new Options { DetailLevel = ViewDetailLevel.Coarse, ComputeReferences = false };
                var solids = new List<Solid>();
                foreach (GeometryObject g0 in mass.get_Geometry(opt))
                {
                    // Zero-volume solids are skipped. Solids inside a geometry instance are
                    // collected from one nesting level only.
                    if (g0 is Solid s && s.Volume > 1e-9) solids.Add(s);
                    else if (g0 is GeometryInstance inst)
                        foreach (GeometryObject go in inst.GetInstanceGeometry())
                            if (go is Solid s2 && s2.Volume > 1e-9) solids.Add(s2);
                }
                if (solids.Count == 0) return null;

                // The ray is 1000 feet long. A point below the mass gives a segment that starts at
                // the mass surface, not at the point, and so returns false.
                var ray = Line.CreateBound(pt, pt + new XYZ(0, 0, 1000));
                foreach (Solid s in solids)
                {
                    SolidCurveIntersection ix = s.IntersectWithCurve(ray, new SolidCurveIntersectionOptions());
                    if (ix == null) continue;
                    for (int i = 0; i < ix.SegmentCount; i++)
                        if (ix.GetCurveSegment(i).GetEndPoint(0).DistanceTo(pt) < 1e-4) return true; // ray starts on/in the mass
                }
                return false;
            }
            catch { return null; }
        }

        void PopulateResults(int tabIndex, List<ElementId> ids)
        {
            // Tab 4 adds the level to the grouping key and tab 3 adds the parameter value; other
            // tabs group by category, family and type only.
            bool needLevel = tabIndex == 4;
            bool needParam = tabIndex == 3;
            string paramName = needParam && _cmbVisParam != null ? (_cmbVisParam.Text ?? "").Trim() : "";
            string src = needParam && _cmbVisSource != null ? ((_cmbVisSource.SelectedItem as string) ?? "Instance") : "Instance";

            var groups = new Dictionary<string, SfGroupRow>(StringComparer.OrdinalIgnoreCase);
            foreach (ElementId id in ids)
            {
                Element el = _doc.GetElement(id);
                if (el == null) continue;
                string fam = GetFamilyName(_doc, el);
                string typ = GetTypeName(_doc, el);
                string cat = el.Category != null ? el.Category.Name : "";
                string lvl = needLevel ? GetElementLevelName(_doc, el) : null;     // blank when level is unresolved
                string val = "";
                if (needParam && paramName.Length > 0)
                {
                    SfVal sv = ReadParam(el, paramName, src);
                    val = string.IsNullOrEmpty(sv.Text) ? "<none>" : sv.Text;
                }
                // The key is compared case-insensitively, so values that differ only in letter
                // case share one row. The row keeps the spelling of the first element met. When
                // the level is not needed, the null `lvl` concatenates as empty.
                string key = cat + "|" + fam + "|" + typ + "|" + lvl + "|" + val;

                SfGroupRow g;
                if (!groups.TryGetValue(key, out g))
                {
                    // The row's fields, including the in-place flag, are taken from the first
                    // element that produced this key.
                    g = new SfGroupRow
                    {
                        Category = cat,
                        Family = fam ?? "",
                        TypeName = typ ?? "",
                        IsInPlace = GetIsInPlace(_doc, el),
                        LevelName = lvl ?? "",
                        ParamValue = val
                    };
                    groups[key] = g;
                }
                g.ElementIds.Add(id);
            }

            // Visualization: colour each group by its parameter value
            if (needParam && paramName.Length > 0)
            {
                // The position of a value in the returned order is the index that GetColorForIndex
                // maps to a colour.
                var keys = VisKeyOrder(groups.Values.Select(g => g.ParamValue));
                if (_chkPreviewColors == null || _chkPreviewColors.IsChecked == true)
                {
                    var brushes = new Dictionary<string, SolidColorBrush>(StringComparer.OrdinalIgnoreCase);
                    var fgs = new Dictionary<string, SolidColorBrush>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < keys.Count; i++)
                    {
                        Autodesk.Revit.DB.Color c = GetColorForIndex(i, keys.Count);
                        var b = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.Red, c.Green, c.Blue));
                        // Freezing makes the brush immutable, which lets WPF share it across rows
                        // cheaply.
                        b.Freeze();
                        // Weighted brightness on a 0–255 scale. Yellow (255,255,0) gives about
                        // 226, so black text; blue (0,0,255) gives about 29, so white text.
                        double lum = 0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue;
                        brushes[keys[i]] = b;
                        fgs[keys[i]] = lum > 150 ? Brushes.Black : Brushes.White;   // readable text on the shade
                    }
                    foreach (var g in groups.Values)
                    {
                        SolidColorBrush b;
                        // A row whose value is missing from the ordered keys keeps its default
                        // brushes.
                        if (brushes.TryGetValue(g.ParamValue, out b)) g.ValueBrush = b;
                        SolidColorBrush fg;
                        if (fgs.TryGetValue(g.ParamValue, out fg)) g.ValueFg = fg;
                    }
                }
            }

            // The tab's rows are replaced, not merged, on each call.
            _results[tabIndex].Clear();
            // The sort is category, family and type, then the parameter value or level when that
            // tab groups by it.
            IOrderedEnumerable<SfGroupRow> ord = groups.Values
                .OrderBy(g => g.Category).ThenBy(g => g.Family).ThenBy(g => g.TypeName);
            if (needParam) ord = ord.ThenBy(g => g.ParamValue);
            if (needLevel) ord = ord.ThenBy(g => g.LevelName);
            foreach (var g in ord) _results[tabIndex].Add(g);
            // Must run after the rows are added, because only rows present now get the check
            // handler.
            HookGroupChecks(tabIndex);
            UpdateTotal(tabIndex);
            Status(_results[tabIndex].Sum(r => r.Count) + " element(s) found.");
        }

        string GetElementLevelName(Document doc, Element el)
        {
            try
            {
                if (el == null) return "";

                ElementId lvlId = ElementId.InvalidElementId;
                // Reading LevelId can throw for some elements; the invalid id is kept in that
                // case.
                try { lvlId = el.LevelId; } catch { }

                // No level of its own: derive it from the element's elevation
                if (lvlId == null || lvlId == ElementId.InvalidElementId)
                {
                    XYZ elevationPoint = GetElementElevationPoint(el);
                    if (elevationPoint != null) lvlId = Util.GetLevelId(doc, elevationPoint);
                }

                // Any id that does not resolve to a Level, including the invalid id, yields an
                // empty name.
                return doc.GetElement(lvlId) is Level lvl ? lvl.Name : "";
            }
            catch { return ""; }
        }

        void HookGroupChecks(int tabIndex)
        {
            // The handler captures `tabIndex`, so ticking a row recomputes the total of its own
            // tab only.
            foreach (var g in _results[tabIndex])
                g.PropertyChanged += (s, e) => { if (e.PropertyName == "IsChecked") UpdateTotal(tabIndex); };
        }

        List<ElementId> CheckedOrAllIds(int tabIndex)
        {
            var groups = _results[tabIndex].Where(r => r.IsChecked).ToList();
            // With no row ticked, the action applies to every row of the tab.
            if (groups.Count == 0) groups = _results[tabIndex].ToList();
            // Distinct removes ids that occur in more than one row.
            return groups.SelectMany(r => r.ElementIds).Distinct().ToList();
        }

        void ActSelect(List<ElementId> ids)
        {
            if (ids.Count == 0) { Status("Nothing to select."); return; }
            // Replaces the current Revit selection rather than adding to it.
            try { _uiApp.ActiveUIDocument.Selection.SetElementIds(ids); Status(ids.Count + " element(s) selected in Revit."); }
            catch (Exception ex) { ShowMsg("Select error:\n" + ex.Message); }
        }

        /// <summary>Select only the elements that have a representation in the active view.</summary>
        void ActSelectInView(List<ElementId> ids)
        {
            if (ids.Count == 0) { Status("Nothing to select."); return; }
            try
            {
                View view = _uiApp.ActiveUIDocument.ActiveView;
                var inView = new HashSet<long>();
                // A collector scoped to the view id returns only elements that are visible in that
                // view. Ids are compared by numeric value via `Util.EidVal`.
                foreach (ElementId v in new FilteredElementCollector(_doc, view.Id).WhereElementIsNotElementType().ToElementIds())
                    inView.Add(Util.EidVal(v));

                var visible = ids.Where(i => inView.Contains(Util.EidVal(i))).ToList();
                if (visible.Count == 0) { Status("None of the " + ids.Count + " found element(s) is in the current view."); return; }

                _uiApp.ActiveUIDocument.Selection.SetElementIds(visible);
                Status(visible.Count + " element(s) selected in the current view"
                    + (visible.Count < ids.Count ? " (" + (ids.Count - visible.Count) + " not in this view)." : "."));
            }
            catch (Exception ex) { ShowMsg("Select error:\n" + ex.Message); }
        }

        void ActShow(List<ElementId> ids)
        {
            if (ids.Count == 0) { Status("Nothing to show."); return; }
            try { _uiApp.ActiveUIDocument.ShowElements(ids); Status(ids.Count + " element(s) shown."); }
            catch (Exception ex) { ShowMsg("Show error:\n" + ex.Message); }
        }

        /// <summary>True when the active view is still isolated by our temporary isolation.</summary>
        bool IsIsolatedByUs()
        {
            try
            {
                View v = _uiApp != null && _uiApp.ActiveUIDocument != null ? _uiApp.ActiveUIDocument.ActiveView : null;
                // False once the user leaves the isolation by other means, even if `_isoViewId`
                // still points at this view.
                return v != null && _isoViewId != null && v.Id == _isoViewId
                       && v.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            }
            catch { return false; }
        }

        void RefreshIsoButtons()
        {
            string label = IsIsolatedByUs() ? "Unisolate Selection" : "Isolate Selection";
            foreach (Button b in _isoButtons) b.Content = label;
            // Refreshes the action buttons of tabs 0 to 6.
            for (int i = 0; i < 7; i++) RefreshActionButtons(i);
        }

        void ActIsolateToggle(List<ElementId> ids)
        {
            if (IsIsolatedByUs())
            {
                View view = _uiApp.ActiveUIDocument.ActiveView;
                try
                {
                    using (var t = new Transaction(_doc, "DRABEBEX Smart Filter – Unisolate"))
                    {
                        t.Start();
                        view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                        t.Commit();
                    }
                    Status("Isolation removed - the view is restored.");
                }
                catch (Exception ex) { ShowMsg("Unisolate error:\n" + ex.Message); }
                // The stored view is cleared even when unisolating failed, so the button goes back
                // to "Isolate".
                _isoViewId = ElementId.InvalidElementId;
            }
            else
            {
                ActIsolate(ids);
                try
                {
                    View view = _uiApp.ActiveUIDocument.ActiveView;
                    // The view is recorded only when isolation really took effect, so a failed or
                    // empty isolate leaves the toggle in the isolate state.
                    if (ids.Count > 0 && view != null && view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                        _isoViewId = view.Id;
                }
                catch { }
            }
            RefreshIsoButtons();
        }

        void ActIsolate(List<ElementId> ids)
        {
            if (ids.Count == 0) { Status("Nothing to isolate."); return; }
            View view = _uiApp.ActiveUIDocument.ActiveView;
            if (view == null) return;
            try
            {
                using (var t = new Transaction(_doc, "DRABEBEX Smart Filter – Isolate"))
                {
                    t.Start();
                    // An existing temporary hide/isolate is switched off first, so the new
                    // isolation replaces it instead of being layered on it. Both steps share one
                    // transaction.
                    if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                        view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    view.IsolateElementsTemporary(ids);
                    t.Commit();
                }
                Status(ids.Count + " element(s) isolated.");
            }
            catch (Exception ex) { ShowMsg("Isolate error:\n" + ex.Message); }
        }

        void ActSaveSelection(List<ElementId> ids, string name)
        {
            if (ids.Count == 0) { Status("Nothing to save."); return; }
            using (var t = new Transaction(_doc, "DRABEBEX Smart Filter – Save Selection"))
            {
                t.Start();
                // The name match is exact and case-sensitive. An existing filter of that name has
                // its ids overwritten, not extended.
                var existing = new FilteredElementCollector(_doc).OfClass(typeof(SelectionFilterElement))
                                   .Cast<SelectionFilterElement>().FirstOrDefault(s => s.Name == name);
                if (existing != null) { existing.SetElementIds(ids); }
                else
                {
                    var sel = SelectionFilterElement.Create(_doc, name);
                    sel.SetElementIds(ids);
                }
                t.Commit();
            }
            // Both saved-selection lists are reloaded only after the commit, so they show the new
            // or updated filter.
            RefreshMgrSelections();
            LoadSavedSelectionNames();
            Status("Saved selection \"" + name + "\" (" + ids.Count + " elements). Manage it in the Selection Manager tab.");
        }
    }
}
