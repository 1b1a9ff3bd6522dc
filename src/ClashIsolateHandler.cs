/*
 * Brings a set of clash elements into focus in a Revit view: the caller fills the public fields,
 * then Execute makes TargetView the active view and takes one of two paths. When HasLinks is set,
 * it selects the elements through link-aware references and zooms to their combined box in host
 * coordinates, with no transaction. Otherwise, inside one transaction, it resets the view's
 * temporary hide/isolate, isolates the elements (optionally with nearby context from
 * GetContextIds), and paints PendingRefA red and PendingRefB blue. It then selects and shows those
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace DRABEBEX
{
    /// <summary>
    /// IExternalEventHandler - sets View.ActiveView + isolates elements.
    /// Must run on Revit's main thread via ExternalEvent.
    /// Supports multi-clash: PendingRefs holds all clash elements; PendingRefA/PendingRefB are colored red/blue on the view.
    /// </summary>
    public class ClashIsolateHandler : IExternalEventHandler
    {
        /// <summary>
        /// Execute returns at once, doing nothing, when this or TargetView is null.
        /// </summary>
        public Document Document;
        public View TargetView;

        /// <summary>All elements involved in the pending clash.</summary>
        public List<ClashElementRef> PendingRefs = new List<ClashElementRef>();

        // Host elements colored red (A) and blue (B)
        public ClashElementRef PendingRefA;
        public ClashElementRef PendingRefB;

        /// <summary>
        /// When true, the host path still clears any temporary isolate but skips isolation and
        /// colouring, so the view shows everything.
        /// </summary>
        public bool ShowAll;
        /// <summary>
        /// Chooses the link path, which never opens a transaction and applies no isolation or
        /// colour overrides.
        /// </summary>
        public bool HasLinks;
        /// <summary>
        /// Read only on the host path, and only when ShowAll is false.
        /// </summary>
        public bool WithContext;

        public void Execute(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null || Document == null || TargetView == null)
                return;

            // Switch to the clash view
            try
            {
                // Comparing ids avoids reassigning an already active view; any failure is
                // swallowed so selection and isolation still run.
                if (TargetView.Id != uidoc.ActiveView?.Id)
                {
                    uidoc.ActiveView = TargetView;
                }
            }
            catch { }

            if (HasLinks)
            {
                // LINK ELEMENT PATH
                var selRefs = new List<Reference>();
                BoundingBoxXYZ combinedBbox = null;
                foreach (var r in PendingRefs)
                {
                    try
                    {
                        // For linked elements the plain reference is converted with
                        // CreateLinkReference so the selection points at the element inside that
                        // link instance.
                        var elemRef = new Reference(r.Elem);
                        if (r.IsLink)
                        {
                            elemRef = elemRef.CreateLinkReference(r.LinkInstance);
                        }
                        selRefs.Add(elemRef);
                    }
                    catch { }
                    try
                    {
                        var bb = r.Elem.get_BoundingBox(null);
                        // A linked element's box is in the link's coordinates, so it is moved into
                        // host space with XForm before being merged; host boxes are used as is.
                        var bbInView = r.IsLink ? ClashDetectionCommand.TransformBBox(bb, r.XForm) : bb;
                        if (bbInView != null) combinedBbox = combinedBbox == null ? bbInView : UnionBox(combinedBbox, bbInView);
                    }
                    catch { }
                }

                try { DrabebexCompat.SetReferences(uidoc, selRefs); }
                catch { }

                // Zoom to combined bbox of clash refs (host-space)
                if (combinedBbox != null)
                {
                    try
                    {
                        var uiViewZoom = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == TargetView.Id);
                        if (uiViewZoom != null)
                        {
                            // Padding in Revit internal units (feet): a box from (0,0,0) to
                            // (2,1,1) zooms to (-3,-3,-3) through (5,4,4).
                            const double pad = 3.0;
                            var zMin = new XYZ(combinedBbox.Min.X - pad, combinedBbox.Min.Y - pad, combinedBbox.Min.Z - pad);
                            var zMax = new XYZ(combinedBbox.Max.X + pad, combinedBbox.Max.Y + pad, combinedBbox.Max.Z + pad);
                            uiViewZoom.ZoomAndCenterRectangle(zMin, zMax);
                        }
                    }
                    catch { }
                }

                return; // done with link path
            }

            var pendingIds = PendingRefs.Select(r => r.Elem.Id).ToList();

            // HOST ELEMENT PATH
            using (var t = new Transaction(Document, "DRABEBEX - Clash Isolate"))
            {
                t.Start();
                try
                {
                    // Turning off any earlier temporary hide/isolate first means the new isolate
                    // replaces the old one rather than acting on an already reduced view.
                    if (TargetView.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                        TargetView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);

                    if (!ShowAll && pendingIds.Count > 0)
                    {
                        var isolateIds = WithContext ? GetContextIds(pendingIds) : pendingIds;
                        TargetView.IsolateElementsTemporary(isolateIds);

                        // Apply graphic overrides to the clash pair
                        var solidFillId = ClashDetectionCommand.GetSolidFillPatternId(Document);
                        // Null refs and linked refs are skipped, since overrides are set by the
                        // element's id in the host view.
                        void PaintRef(ClashElementRef r, Color clr)
                        {
                            if (r == null || r.IsLink) return;
                            var ogs = new OverrideGraphicSettings();
                            ogs.SetProjectionLineColor(clr);
                            ogs.SetProjectionLineWeight(6);
                            ogs.SetCutLineColor(clr);
                            ogs.SetCutLineWeight(6);
                            // Without a solid fill pattern only line colour and weight change;
                            // surfaces stay unfilled.
                            if (solidFillId != null)
                            {
                                ogs.SetSurfaceForegroundPatternColor(clr);
                                ogs.SetSurfaceForegroundPatternId(solidFillId);
                                ogs.SetSurfaceForegroundPatternVisible(true);
                                ogs.SetCutForegroundPatternColor(clr);
                                ogs.SetCutForegroundPatternId(solidFillId);
                                ogs.SetCutForegroundPatternVisible(true);
                            }
                            try { TargetView.SetElementOverrides(r.Elem.Id, ogs); } catch { }
                        }
                        var red  = new Color(230, 30,  30);
                        var blue = new Color(30,  120, 255);
                        PaintRef(PendingRefA, red);
                        PaintRef(PendingRefB, blue);
                    }
                }
                catch { }
                // Commit runs even after a caught failure, so any isolation or colouring done
                // before it is kept.
                t.Commit();
            }

            // Visual SELECTION (secondary cue)
            try { uidoc.Selection.SetElementIds(pendingIds); }
            catch { }

            if (pendingIds.Count > 0)
            {
                // Runs after the commit, so the view shown already has the isolation applied.
                try { uidoc.ShowElements(pendingIds); }
                catch { }
            }
        }

        /// <summary>Returns clash IDs + all visible elements within a padded bbox around them.</summary>
        private List<ElementId> GetContextIds(List<ElementId> clashIds)
        {
            // Compute combined bbox from all clash elements
            BoundingBoxXYZ bbox = null;
            // Ids that cannot be resolved or that have no model box are skipped rather than
            // stopping the loop.
            foreach (var id in clashIds)
            {
                try
                {
                    var box = Document.GetElement(id)?.get_BoundingBox(null);
                    if (box != null) bbox = bbox == null ? box : UnionBox(bbox, box);
                }
                catch { }
            }
            // With no usable box, the plain clash ids are returned and no context is added.
            if (bbox == null) return clashIds;

            // Expand by 3 ft on each axis
            const double pad = 3.0;
            var outline = new Outline(
                new XYZ(bbox.Min.X - pad, bbox.Min.Y - pad, bbox.Min.Z - pad),
                new XYZ(bbox.Max.X + pad, bbox.Max.Y + pad, bbox.Max.Z + pad));

            // Seeding the set with the clash ids keeps them in the result even if the collector
            // fails, and stops duplicates when the collector finds them again.
            var result = new HashSet<ElementId>(clashIds);
            try
            {
                // Scoping the collector to TargetView limits context to elements visible there;
                // element types are excluded because they have no place in the model.
                var nearby = new FilteredElementCollector(Document, TargetView.Id)
                    .WherePasses(new BoundingBoxIntersectsFilter(outline))
                    .WhereElementIsNotElementType()
                    .Select(e => e.Id);
                foreach (var id in nearby) result.Add(id);
            }
            catch { }
            return result.ToList();
        }

        /// <summary>Returns the minimal bbox encompassing both bbox a and bbox b.</summary>
        internal static BoundingBoxXYZ UnionBox(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            // Takes the per-axis minimum of the Min corners and maximum of the Max corners:
            // (0,0,0)-(1,1,1) and (2,-1,0)-(3,0,2) give (0,-1,0)-(3,1,2).
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
                Max = new XYZ(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z))
            };
        }

        /// <summary>Exposes the external-event name.</summary>
        public string GetName() => "DRABEBEX Clash Isolate";
    }
}
