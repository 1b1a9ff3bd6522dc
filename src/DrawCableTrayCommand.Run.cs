/*
 * Runs the Draw Cable Tray window's operation from an external-event handler and supplies
 * equipment boxes for routing. Execute turns away a document whose title differs from the one the
 * window was opened in, hands the UIDocument to CableTrayRoutes and dispatches on the window's
 * Mode. BoxOf turns bounding boxes, linked ones through the link's transform, into six-number
 * host-coordinate boxes; EquipBoxesAll gathers them, EquipBoxForPick chooses one for a click and
 * FindEquipmentInWay tests them against a straight run. Two selection filters limit picks to DWG
 * imports or to lines and DWG content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    public partial class DrawCableTrayCommand
    {
        /// <summary>Runs the window's operation (its Mode) where Revit allows edits.</summary>
        private partial class CtRunHandler : IExternalEventHandler
        {
            /// <summary>
            /// Exceptions end the run with a task dialog rather than reaching Revit; an
            /// OperationCanceledException, raised when the user cancels a pick, ends it with no
            /// message.
            /// </summary>
            public void Execute(UIApplication app)
            {
                DrawCableTrayWindow win = Win;
                try
                {
                    UIDocument uidoc = app.ActiveUIDocument;
                    if (uidoc == null) return;
                    Document doc = uidoc.Document;
                    // The window belongs to the project it was opened in.
                    if (DocTitle != null && doc.Title != DocTitle)
                    {
                        DrabebexMsg.Task("DRABEBEX - Draw Cable Tray", "The window was opened in the project \"" + DocTitle + "\". Switch back to it, or close the window and open Draw Cable Tray again here.");
                        return;
                    }
                    ViewPlan plan = doc.ActiveView as ViewPlan;
                    // Set before dispatch, so anything reading CableTrayRoutes.UiDoc during this
                    // run sees the current UIDocument.
                    CableTrayRoutes.UiDoc = uidoc;
                    // Any other Mode, "draw" and "layers" included, goes to DoDraw.
                    switch (win.Mode)
                    {
                        case "pickdwg": PickDwg(uidoc, doc, win); break;
                        case "connect": ConnectPick(uidoc, doc, plan, win); break;
                        case "auto": AutoFromSections(uidoc, doc, plan, win); break;
                        default: DoDraw(uidoc, doc, plan, win); break;
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                catch (Exception ex) { DrabebexMsg.Task("DRABEBEX - Draw Cable Tray", ex.Message); }
            }
            public string GetName() { return "DRABEBEX Draw Cable Tray"; }
        }

        private static readonly long[] EquipCats = { (long)BuiltInCategory.OST_ElectricalEquipment, (long)BuiltInCategory.OST_MechanicalEquipment, (long)BuiltInCategory.OST_SpecialityEquipment };

        private static bool IsEquip(Element e) => e != null && e.Category != null && EquipCats.Contains(Util.EidVal(e.Category.Id));

        // A box's six numbers after a transform (a linked model's placement).
        private static double[] BoxOf(BoundingBoxXYZ bb, Transform t)
        {
            var pts = new List<XYZ>();
            // Bits 0, 1 and 2 of i choose Max over Min for X, Y and Z, so all eight corners are
            // transformed; i = 5 (binary 101) is (Max.X, Min.Y, Max.Z). Taking the extremes
            // afterwards keeps the result axis-aligned under a rotating transform.
            for (int i = 0; i < 8; i++)
                pts.Add(t.OfPoint(new XYZ((i & 1) == 0 ? bb.Min.X : bb.Max.X, (i & 2) == 0 ? bb.Min.Y : bb.Max.Y, (i & 4) == 0 ? bb.Min.Z : bb.Max.Z)));
            return new[] { pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z), pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z) };
        }

        /// <summary>Every piece of equipment with its box (lx, ly, lz, hx, hy, hz, feet) and id;
        /// equipment of linked models comes with id -1, so it never counts as an end.</summary>
        internal static List<Tuple<Element, double[], long>> EquipBoxesAll(Document doc)
        {
            var list = new List<Tuple<Element, double[], long>>();
            // Host equipment keeps its own id; elements with no bounding box are left out.
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(IsEquip))
            {
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb != null) list.Add(Tuple.Create(e, BoxOf(bb, Transform.Identity), Util.EidVal(e.Id)));
            }
            foreach (RevitLinkInstance li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                // A link whose document is not loaded gives null and is skipped; the other links'
                // boxes are moved into host coordinates by their total transform.
                Document ld = li.GetLinkDocument();
                if (ld == null) continue;
                Transform t = li.GetTotalTransform();
                foreach (Element e in new FilteredElementCollector(ld).WhereElementIsNotElementType().Where(IsEquip))
                {
                    BoundingBoxXYZ bb = e.get_BoundingBox(null);
                    if (bb != null) list.Add(Tuple.Create(e, BoxOf(bb, t), -1L));
                }
            }
            return list;
        }

        /// <summary>The box to go over / under for a clicked element: its own box, or for a linked
        /// model the box of its equipment under the click. Null with the reason otherwise.</summary>
        internal static BoundingBoxXYZ EquipBoxForPick(Element el, XYZ click, out string err)
        {
            err = null;
            double[] b = null;
            if (el is RevitLinkInstance li)
            {
                Document ld = li.GetLinkDocument();
                Transform t = li.GetTotalTransform();
                // Keeps the linked boxes whose plan footprint (X and Y only, edges included) holds
                // the click, or all of them when click is null, and takes the smallest footprint,
                // so a small unit inside a larger one wins.
                if (ld != null)
                    b = new FilteredElementCollector(ld).WhereElementIsNotElementType().Where(IsEquip)
                        .Select(e => e.get_BoundingBox(null)).Where(bb => bb != null).Select(bb => BoxOf(bb, t))
                        .Where(x => click == null || (click.X >= x[0] && click.X <= x[3] && click.Y >= x[1] && click.Y <= x[4]))
                        .OrderBy(x => (x[3] - x[0]) * (x[4] - x[1])).FirstOrDefault();
                // b is also null here when the link's document is not loaded.
                if (b == null) { err = "No equipment of the linked model was found where you clicked."; return null; }
            }
            else
            {
                BoundingBoxXYZ bb = el?.get_BoundingBox(null);
                if (bb == null) { err = "The clicked element has no 3D extent."; return null; }
                b = BoxOf(bb, Transform.Identity);
            }
            return new BoundingBoxXYZ { Min = new XYZ(b[0], b[1], b[2]), Max = new XYZ(b[3], b[4], b[5]) };
        }

        /// <summary>The equipment that stands in a straight run from p0 along (ux, uy) for len,
        /// w wide and h high around zc (with clearFt above and below), nearest to the click.</summary>
        internal static Element FindEquipmentInWay(Document doc, XYZ p0, double ux, double uy, double len, double w, double h,
            double zc, double clearFt, XYZ click, out double dist, out BoundingBoxXYZ box)
        {
            // dist starts at MaxValue so the first hit is taken; when nothing is in the way it
            // stays MaxValue, box stays null and null is returned.
            dist = double.MaxValue; box = null;
            Element best = null;
            foreach (var e in EquipBoxesAll(doc))
            {
                if (e.Item3 < 0) continue;
                double[] b = e.Item2;
                double minDot = double.MaxValue, maxDot = double.MinValue, minPer = double.MaxValue, maxPer = double.MinValue;
                // Projects the four plan corners onto the run: dot is the distance along it from
                // p0, per the signed offset to its left, in feet when (ux, uy) has length 1.
                // Example: p0 (0, 0), direction (1, 0) and corner (5, 2) give dot 5 and per 2.
                for (int c = 0; c < 4; c++)
                {
                    double cx = (c & 1) == 0 ? b[0] : b[3], cy = (c & 2) == 0 ? b[1] : b[4];
                    double dot = (cx - p0.X) * ux + (cy - p0.Y) * uy, per = -(cx - p0.X) * uy + (cy - p0.Y) * ux;
                    minDot = Math.Min(minDot, dot); maxDot = Math.Max(maxDot, dot); minPer = Math.Min(minPer, per); maxPer = Math.Max(maxPer, per);
                }
                // Skipped when the corners all lie before p0, beyond len, or outside the
                // half-width on one side; an edge exactly on the strip's border still counts.
                if (maxDot < 0 || minDot > len || maxPer < -w / 2 || minPer > w / 2) continue;
                // The box, grown by clearFt up and down, must overlap the band zc ± h/2, touching
                // not counting. Example: zc 10, h 0.5 and clearFt 0.25 give 9.75 to 10.25, so a
                // box topped at 9.5 reaches 9.75 and is skipped.
                if (b[5] + clearFt <= zc - h / 2 || b[2] - clearFt >= zc + h / 2) continue;
                double cxm = (b[0] + b[3]) / 2, cym = (b[1] + b[4]) / 2;
                // Without a click every hit has d 0, and the strict d < dist keeps the first one
                // found.
                double d = click == null ? 0 : Math.Sqrt((cxm - click.X) * (cxm - click.X) + (cym - click.Y) * (cym - click.Y));
                if (d < dist) { dist = d; best = e.Item1; box = new BoundingBoxXYZ { Min = new XYZ(b[0], b[1], b[2]), Max = new XYZ(b[3], b[4], b[5]) }; }
            }
            return best;
        }
    }

    /// <summary>Allows imported / linked DWGs only.</summary>
    public class CtDwgFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) { return e is ImportInstance; }
        public bool AllowReference(Reference r, XYZ p) { return false; }
    }

    /// <summary>Lines to draw on: detail / model lines, and the lines inside a DWG.</summary>
    public class CtPickFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) { return e is CurveElement || e is ImportInstance; }
        /// <summary>
        /// Unlike CtDwgFilter, every reference passes here as well as the elements allowed above.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) { return true; }
    }
}
