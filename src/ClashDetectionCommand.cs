using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    [Transaction(TransactionMode.Manual)]
    public class ClashDetectionCommand : IExternalCommand
    {
        // External event shared by every run; created on first use.
        private static ClashTickEventHandler _tickHandler;
        private static ExternalEvent _tickEvent;

        // The user's last category selection — pre-seeded into the next dialog so
        // re-running just means clicking OK.
        private static HashSet<string> _lastSelectedA = new();
        private static HashSet<string> _lastSelectedB = new();
        internal static HashSet<string> LastSelectedA => _lastSelectedA;
        internal static HashSet<string> LastSelectedB => _lastSelectedB;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A user cancel inside the Revit API maps to Cancelled. Any other exception goes to
            // DrabebexSafe.Fail, so the command never throws back to Revit.
            try { return ExecuteCore(commandData, ref message, elements); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uidoc = uiApp.ActiveUIDocument;
            Document doc = uidoc.Document;
            View activeView = uidoc.ActiveView;

            // The handler and external event are created once per Revit session and shared by
            // every run and every results window. ExternalEvent.Create has to be called from a
            // valid API context such as this command.
            if (_tickHandler == null)
            {
                _tickHandler = new ClashTickEventHandler(null);
                _tickEvent = ExternalEvent.Create(_tickHandler);
            }

            // Re-running from the toolbar while a results window is open: just hand the
            // re-run to it instead of opening a second window.
            var existing = ClashResultsWindow.ActiveWindow;
            // When a results window is already open, the dialogs are skipped entirely and that
            // window re-runs with the same handler and event.
            if (existing != null)
            {
                existing.RerunFromRibbon(uiApp, _tickHandler, _tickEvent);
                return Result.Succeeded;
            }

            // Scope + category prompts.
            if (!PromptForScopeAndCategories(uiApp, doc, activeView,
                out bool wholeProject, out View view, out var listA, out var listB))
                return Result.Cancelled;

            // The runner is constructed and then dropped by this method, so anything it does after
            // construction has to be started from its constructor.
            new ClashDetectionRunner(uiApp, doc, view, wholeProject, listA, listB, null, _tickEvent, _tickHandler);
            return Result.Succeeded;
        }

        /// <summary>Entry flow: the scope dialog, a fresh element collection (open elements + loaded
        /// links in scope, with their total transforms), the empty-scope message, and the category
        /// pick (pre-seeds from — and writes back to — the last selection). False when the user
        /// cancels either dialog or there's nothing to check. `listA`/`listB` are the picked halves.</summary>
        internal static bool PromptForScopeAndCategories(UIApplication uiApp, Document doc,
            View activeView, out bool wholeProject,
            out View resolvedView, out List<ClashElementRef> listA, out List<ClashElementRef> listB)
        {
            // defaults for a Back-out/cancel path
            wholeProject = false; resolvedView = activeView; listA = null; listB = null;
            IntPtr hwnd = uiApp.MainWindowHandle;

            // Step 0 — scope: active view vs entire project.
            var scopeDlg = new ClashScopeDialog();
            // A zero handle means no owner is set and the dialog opens unparented. Otherwise it
            // stays on top of the Revit window.
            if (hwnd != IntPtr.Zero)
                new WindowInteropHelper(scopeDlg) { Owner = hwnd };
            // A dialog closed without OK gives null, which is treated as a cancel.
            if (!scopeDlg.ShowDialog().GetValueOrDefault()) return false;
            wholeProject = scopeDlg.WholeProject;

            // In active-view scope the collector returns only elements visible in that view, so
            // hidden or cropped-out elements never take part.
            var hostElems = (wholeProject
                    ? new FilteredElementCollector(doc)
                    : new FilteredElementCollector(doc, activeView.Id))
                .WhereElementIsNotElementType().ToElements()
                .Where(e => IsClashCandidate(e)).ToList();

            // linked models, also scoped: whole project → every loaded instance in the
            // host model; active-view scope → only the links visible in that view
            var linkInstances = (wholeProject
                    ? new FilteredElementCollector(doc)
                    : new FilteredElementCollector(doc, activeView.Id))
                .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                .Where(li => li.GetLinkDocument() != null).ToList();

            var allRefs = new List<ClashElementRef>();
            // Main-model elements: identity transform into their category group.
            foreach (var e in hostElems)
                allRefs.Add(new ClashElementRef { Elem = e, SourceDoc = doc,
                    LinkInstance = null, XForm = Transform.Identity });
            // Linked-model elements: keep their link instance + total transform.
            foreach (var li in linkInstances)
            {
                var ld = li.GetLinkDocument();
                // The collector already dropped unloaded links, but GetLinkDocument is read again
                // here and a null is skipped rather than dereferenced.
                if (ld == null) continue;
                // Every element from one link shares the same total transform, including any
                // nesting placement, which carries its coordinates into host space.
                var xf = li.GetTotalTransform();
                foreach (var e in new FilteredElementCollector(ld).WhereElementIsNotElementType().ToElements()
                             .Where(e => IsClashCandidate(e)))
                    allRefs.Add(new ClashElementRef { Elem = e, SourceDoc = ld,
                        LinkInstance = li, XForm = xf });
            }

            // Fewer than two candidates can never form a pair, so the category dialog is skipped
            // entirely.
            if (allRefs.Count < 2)
            {
                DrabebexMsg.Task("DRABEBEX – Clash Detection",
                    "Not enough model elements found in this scope (including any selected links) to check.");
                return false;
            }

            // stable element index
            for (int i = 0; i < allRefs.Count; i++) allRefs[i].Uid = i;

            // category summary, grouped by SOURCE (0 = the main model) + category
            var rows = allRefs.GroupBy(r => (src: r.IsLink ? Util.EidVal(r.LinkInstance.Id) : 0L,
                                             cat: Util.EidVal(r.Elem.Category.Id)))
                .Select(g => new ClashCategoryRow { SourceId = g.Key.src, CategoryId = g.Key.cat,
                    Category = g.First().Elem.Category, ElementCount = g.Count(),
                    SourceLabel = g.Key.src == 0 ? "" : g.First().LinkName })
                .OrderBy(r => r.SourceId).ThenBy(r => r.Category.Name).ToList();

            // category selection, with the last run's picks pre-filled. Keys are the link
            // instance id plus the category id — link names are not unique across instances.
            string CategoryKey(ClashElementRef r) =>
                $"{(r.IsLink ? Util.EidVal(r.LinkInstance.Id) : 0L)}_{Util.EidVal(r.Elem.Category.Id)}";
            var catDlg = new ClashCategoryDialog(rows, _lastSelectedA, _lastSelectedB);
            if (hwnd != IntPtr.Zero)
                new WindowInteropHelper(catDlg) { Owner = hwnd };
            // A cancelled category dialog returns before the write-back, so the previous run's
            // picks survive and are offered again next time.
            if (!catDlg.ShowDialog().GetValueOrDefault()) return false;
            // The picks are copied into new sets rather than kept by reference, so later changes
            // to the dialog's collections cannot alter what the next run pre-seeds.
            _lastSelectedA = new HashSet<string>(catDlg.SelectedA);
            _lastSelectedB = new HashSet<string>(catDlg.SelectedB);

            // One key can appear in both SelectedA and SelectedB, so a single element may end up
            // in both lists.
            listA = allRefs.Where(r => catDlg.SelectedA.Contains(CategoryKey(r))).ToList();
            listB = allRefs.Where(r => catDlg.SelectedB.Contains(CategoryKey(r))).ToList();

            // The run needs at least one element on each side. An empty half shows a message and
            // returns false, the same as a cancel, so the caller starts nothing.
            if (listA.Count == 0 || listB.Count == 0)
            {
                DrabebexMsg.Task("DRABEBEX – Clash Detection",
                    "Pick at least one category in each group (A and B) to run a clash check.");
                return false;
            }
            return true;
        }

        // --------------------------------------------------------------------------
        //  Fresh element collection — same host + linked-model walk as the prompt flow.
        //  Returns both halves of the category selection.

        /// <summary>Re-collects the checkable elements, then re-applies the category selection (keyed by
        /// source and category id). False when there is nothing to check anymore or the
        /// selected categories match zero elements.</summary>
        internal static bool CollectFreshLists(Document doc, View view, bool wholeProject,
            HashSet<string> keysA, HashSet<string> keysB,
            out List<ClashElementRef> listA, out List<ClashElementRef> listB)
        {
            // The lists start empty rather than null, so callers get empty lists even when the
            // catch path returns false.
            listA = new List<ClashElementRef>(); listB = new List<ClashElementRef>();
            try
            {
                var hosts = (wholeProject ? new FilteredElementCollector(doc)
                        : new FilteredElementCollector(doc, view.Id))
                    .WhereElementIsNotElementType().ToElements()
                    .Where(e => IsClashCandidate(e)).ToList();
                var linkInst = (wholeProject ? new FilteredElementCollector(doc)
                        : new FilteredElementCollector(doc, view.Id))
                    .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                    .Where(li => li.GetLinkDocument() != null).ToList();
                var refs = new List<ClashElementRef>();
                // Main-model elements: identity transform into their category group.
                foreach (var e in hosts)
                    refs.Add(new ClashElementRef { Elem = e, SourceDoc = doc,
                        LinkInstance = null, XForm = Transform.Identity });
                // Linked-model elements: keep their link instance + total transform.
                foreach (var li in linkInst)
                {
                    var ld = li.GetLinkDocument();
                    // GetLinkDocument is not null-checked here. A link unloaded between the two
                    // reads throws and falls to the catch below, returning false.
                    var xf = li.GetTotalTransform();
                    foreach (var e in new FilteredElementCollector(ld).WhereElementIsNotElementType()
                                 .ToElements().Where(e => IsClashCandidate(e)))
                        refs.Add(new ClashElementRef { Elem = e, SourceDoc = ld,
                            LinkInstance = li, XForm = xf });
                }
                for (int i = 0; i < refs.Count; i++) refs[i].Uid = i;
                // per-instance key (links can share a name across instances)
                string CategoryKey(ClashElementRef r) =>
                    $"{(r.IsLink ? Util.EidVal(r.LinkInstance.Id) : 0L)}_{Util.EidVal(r.Elem.Category.Id)}";
                listA = refs.Where(r => keysA.Contains(CategoryKey(r))).ToList();
                listB = refs.Where(r => keysB.Contains(CategoryKey(r))).ToList();
                // False covers both an empty scope and saved keys that no longer match anything,
                // for example after a link instance was deleted and re-placed with a new id.
                return listA.Count > 0 && listB.Count > 0;
            }
            catch { return false; } // the link was unloaded etc. — the run simply fails
        }

        // --------------------------------------------------------------------------
        //  Scope/eligibility filter — clash detection is narrowed to real model
        //  components: anything that can take a host stays, plus a set of hard-clash
        //  categories that qualify even when they can't take a host.

        /// <summary>True if this element is in a clashable category and is either in a
        /// hard-clash category or able to take a host.</summary>
        internal static bool IsClashCandidate(Element e)
        {
            // Model-instance categories only — the whole filter lives in
            // IsClashableCategory.
            if (!IsClashableCategory(e)) return false;
            // Any exception from the category check or from CanHaveHost excludes the element
            // instead of aborting the whole collection.
            try
            {
                // Hard-clash categories: qualify even when they can't take a host.
                if (IsHardClashCategory(e)) return true;

                // Everything else: same host rule as the Show Element Hosts tool.
                return ShowElementHostsCommand.CanHaveHost(e);
            }
            catch { return false; }
        }

        /// <summary>Hard-clash categories that are checkable even though they can't take a host (e.g.
        /// mechanical equipment, plumbing fixtures, lighting fixtures).</summary>
        internal static bool IsHardClashCategory(Element e)
        {
            BuiltInCategory bic;
            // Category ids are read as 64-bit values and narrowed to int for the enum. A failure
            // to read the id counts as not hard-clash.
            try { bic = (BuiltInCategory)(int)Util.EidVal(e.Category.Id); }  // 64-bit-safe unwrap
            catch { return false; }
            switch (bic)
            {
                case BuiltInCategory.OST_Walls:
                case BuiltInCategory.OST_Windows:
                case BuiltInCategory.OST_Doors:
                case BuiltInCategory.OST_Floors:
                case BuiltInCategory.OST_Roofs:
                case BuiltInCategory.OST_Ceilings:
                case BuiltInCategory.OST_Furniture:
                case BuiltInCategory.OST_Columns:
                case BuiltInCategory.OST_Stairs:
                case BuiltInCategory.OST_StairsRailing:
                case BuiltInCategory.OST_GenericModel:
                case BuiltInCategory.OST_CurtainWallPanels:
                case BuiltInCategory.OST_CurtainWallMullions:
                // Listed by raw value because no named enum member is used for it. The cast only
                // compares numbers and does not need the name.
                case (BuiltInCategory)(-2000175):
                case BuiltInCategory.OST_Ramps:
                case BuiltInCategory.OST_Casework:
                case BuiltInCategory.OST_ElectricalEquipment:
                case BuiltInCategory.OST_ElectricalFixtures:
                case BuiltInCategory.OST_FurnitureSystems:
                case BuiltInCategory.OST_LightingFixtures:
                case BuiltInCategory.OST_MechanicalEquipment:
                case BuiltInCategory.OST_PlumbingFixtures:
                case BuiltInCategory.OST_StructuralFoundation:
                case BuiltInCategory.OST_StructuralFraming:
                case BuiltInCategory.OST_StructuralColumns:
                case BuiltInCategory.OST_StructuralTruss:
                case BuiltInCategory.OST_SpecialityEquipment:
                case BuiltInCategory.OST_DuctCurves:
                case BuiltInCategory.OST_DuctFitting:
                case BuiltInCategory.OST_DuctTerminal:
                case BuiltInCategory.OST_DuctAccessory:
                case BuiltInCategory.OST_FlexDuctCurves:
                case BuiltInCategory.OST_PipeCurves:
                case BuiltInCategory.OST_PipeFitting:
                case BuiltInCategory.OST_FlexPipeCurves:
                case BuiltInCategory.OST_PipeAccessory:
                case BuiltInCategory.OST_TelephoneDevices:
                case BuiltInCategory.OST_NurseCallDevices:
                case BuiltInCategory.OST_SecurityDevices:
                case BuiltInCategory.OST_CommunicationDevices:
                case BuiltInCategory.OST_DataDevices:
                case BuiltInCategory.OST_FireAlarmDevices:
                case BuiltInCategory.OST_LightingDevices:
                case BuiltInCategory.OST_Sprinklers:
                case BuiltInCategory.OST_CableTrayFitting:
                case BuiltInCategory.OST_ConduitFitting:
                case BuiltInCategory.OST_CableTray:
                case BuiltInCategory.OST_Conduit:
                case BuiltInCategory.OST_Rebar:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Model-only gate: real model-instance category, not an import, not the
        /// project internal origin, not view-specific, not a curve element.</summary>
        internal static bool IsClashableCategory(Element e)
        {
            // Elements without a category, such as some internal or system elements, are rejected
            // before any category property is read.
            if (e?.Category == null) return false;
            if (e.Category.CategoryType != CategoryType.Model) return false;   // drop dimensions/text/annotations
            if (e is ImportInstance) return false;        // imported CAD geometry — heavy, not model objects
            if (DrabebexCompat.IsInternalOrigin(e)) return false; // project internal origin
            if (e.ViewSpecific) return false;             // drop view-/sheet-placed annotation & details
            if (e is CurveElement) return false;          // model/detail lines, room separators, etc.
            // This category is matched by display name, which depends on the Revit UI language.
            if (string.Equals(e.Category.Name, "Area Based Load Type", StringComparison.OrdinalIgnoreCase)) return false;

            BuiltInCategory bic;
            // An id that cannot be read as a built-in category rejects the element.
            try { bic = (BuiltInCategory)(int)Util.EidVal(e.Category.Id); } catch { return false; }

            switch (bic)
            {
                // annotations / layout / curve-ish categories that sneak through as "model"
                case BuiltInCategory.OST_TextNotes:
                case BuiltInCategory.OST_Viewers:
                case BuiltInCategory.OST_Cameras:
                case BuiltInCategory.OST_ElectricalCircuit:
                case BuiltInCategory.OST_Grids:
                case BuiltInCategory.OST_SWallRectOpening:     // subelement, not a standalone shape
                case BuiltInCategory.OST_Mass:                 // top-level Conceptual Mass container
                case BuiltInCategory.OST_Entourage:            // people/cars/trees — not real model content
                    return false;
            }
            return true;
        }

        // --------------------------------------------------------------------------
        //  Geometry helpers (used by the worker)

        /// <summary>Flattens an element's geometry into individual Solids. Handles nested
        /// GeometryInstances (families, symbols) recursively. Skips near-zero-volume
        /// solids so they don't trigger clashes.</summary>
        internal static void CollectSolidsRecursive(GeometryElement geom, List<Solid> outList)
        {
            foreach (GeometryObject obj in geom)
            {
                // The volume threshold is in cubic feet, Revit's internal unit. Solids at or below
                // it, and solids with no faces, are dropped so empty or degenerate geometry never
                // reports a clash.
                if (obj is Solid s && s.Volume > 1e-9 && s.Faces.Size > 0)
                {
                    outList.Add(s);
                }
                else if (obj is GeometryInstance gi)
                {
                    // GetInstanceGeometry returns the nested geometry already placed by the
                    // instance transform, so solids from families land in the element's document
                    // coordinates. Any link transform is applied separately.
                    GeometryElement instGeom = gi.GetInstanceGeometry();
                    if (instGeom != null) CollectSolidsRecursive(instGeom, outList);
                }
            }
        }

        /// <summary>Transforms an axis-aligned BoundingBoxXYZ (in a link document's coordinates) into
        /// host coordinates via the affine Transform — conservative axis-aligned resulting bbox.</summary>
        internal static BoundingBoxXYZ TransformBBox(BoundingBoxXYZ box, Transform xf)
        {
            if (box == null) return null;
            // Identity is returned as the same instance rather than a copy, so host-model boxes
            // pass through unchanged and callers share the element's own box object.
            if (xf.IsIdentity) return box;
            var corners = new[]
            {
                new XYZ(box.Min.X, box.Min.Y, box.Min.Z), new XYZ(box.Max.X, box.Min.Y, box.Min.Z),
                new XYZ(box.Min.X, box.Max.Y, box.Min.Z), new XYZ(box.Max.X, box.Max.Y, box.Min.Z),
                new XYZ(box.Min.X, box.Min.Y, box.Max.Z), new XYZ(box.Max.X, box.Min.Y, box.Max.Z),
                new XYZ(box.Min.X, box.Max.Y, box.Max.Z), new XYZ(box.Max.X, box.Max.Y, box.Max.Z)
            };
            // All eight corners are transformed because a rotated link can move any corner to the
            // extreme. A 10×2 box rotated 90° about Z comes back as 2×10, and under 45° it grows
            // to the box enclosing the diamond, so the result is never tighter than the source.
            var first = xf.OfPoint(corners[0]);
            double minX = first.X, maxX = first.X, minY = first.Y, maxY = first.Y, minZ = first.Z, maxZ = first.Z;
            foreach (var p in corners.Skip(1))
            {
                var c = xf.OfPoint(p);
                // Each axis is widened independently, so the output is axis-aligned in host
                // coordinates even when the link is rotated.
                if (c.X < minX) minX = c.X; if (c.X > maxX) maxX = c.X;
                if (c.Y < minY) minY = c.Y; if (c.Y > maxY) maxY = c.Y;
                if (c.Z < minZ) minZ = c.Z; if (c.Z > maxZ) maxZ = c.Z;
            }
            // Only Min and Max are set. The new box keeps the default identity transform, so its
            // coordinates are read directly as host coordinates.
            return new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) };
        }

        /// <summary>Reuses our existing "DRABEBEX - Clash Detection" 3D view if there is one, otherwise
        /// creates a fresh isometric.</summary>
        internal static View3D GetOrCreateClashView3D(Document doc)
        {
            // The view is found by exact name and must not be a template. A renamed copy will not
            // be found, and a new view is created instead.
            var existing = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == "DRABEBEX - Clash Detection");
            if (existing != null) return existing;

            var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            // Null is returned when the document has no 3D view family type, and callers must
            // handle that.
            if (vft == null) return null;

            // The new view becomes part of the document, so this has to run inside an open
            // transaction.
            var v3 = View3D.CreateIsometric(doc, vft.Id);
            // If setting the name fails, the view keeps its default name. The next call will then
            // not find it by name and creates another view.
            try { v3.Name = "DRABEBEX - Clash Detection"; } catch { /* name collision fallback keeps a generic name */ }
            return v3;
        }

        /// <summary>Finds the solid fill pattern by its IsSolidFill flag rather than
        /// guessing the locale-specific display name.</summary>
        internal static ElementId GetSolidFillPatternId(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(f => f.GetFillPattern().IsSolidFill)?.Id;
        }
    }
}
