/*
 * Runs an interactive Revit dimensioning loop as an external event handler. The user picks an
 * element, then a face, then a point where the dimension line goes, and the handler dimensions
 * from the element's center reference to that face. Each step sets _phase and raises SelfEvent, so
 * the next Execute call runs the next step. Fields carry state between calls: the center point,
 * the center references, the face reference, and the ids of scaffold reference planes. Two
 * dimension attempts are made per element, then the loop returns to element picking. ESC on the
 * element pick, a change of active view, or an unhandled exception ends the session through
 * Finish. In linear mode the dimension line is horizontal or vertical, chosen by the dominant X/Y
 * offset. In aligned mode the line follows the element's own axis, with a reference plane created
 * along that axis.
 */
namespace DRABEBEX
{
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using System.Collections.Generic;
using System.Linq;
using System;
    using Grid    = Autodesk.Revit.DB.Grid;
    using Level   = Autodesk.Revit.DB.Level;
    using Element = Autodesk.Revit.DB.Element;
    using View    = Autodesk.Revit.DB.View;
    using Line    = Autodesk.Revit.DB.Line;
    using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

    /// <summary>
    /// ElementToPoint workflow: element → face → dim-line point, two dims per element.
    /// CenterLeftRight / CenterFrontBack on the element are used as H/V refs directly;
    /// scaffold reference planes are only created for linked or unsupported elements.
    /// </summary>
    public class DimBetweenHandler : IExternalEventHandler
    {
        /// <summary>
        /// External event that the handler raises on itself to queue the next phase. Every phase
        /// calls SelfEvent?.Raise(), so while this is null the loop silently stops after the
        /// current step.
        /// </summary>
        public ExternalEvent SelfEvent { get; set; }
        /// <summary>
        /// When true, ExecutePickPt lays the dimension line along the element's own axis and
        /// creates a reference plane along it. When false, it builds a purely horizontal or
        /// vertical line.
        /// </summary>
        public bool UseAligned { get; set; } = false;   // default = Linear (axis-aligned)
        /// <summary>
        /// Category ids handed to DimProCategoryFilter for the element pick. Which elements pass is
        /// decided by that filter.
        /// </summary>
        public HashSet<int> SelectedCatIds { get; set; } = new HashSet<int>();

        /// <summary>
        /// Phase order is PickElements, PickFace, PickPt, then PickFace and PickPt again for the
        /// second dimension, then back to PickElements. Idle reaches the default branch in Execute
        /// and calls Finish.
        /// </summary>
        private enum Phase { Idle, PickElements, PickFace, PickPt }
        private Phase _phase = Phase.Idle;

        /// <summary>
        /// Primary reference of the current element. For host elements it is the horizontal center
        /// ref, or the vertical one when that is missing. For link instances it is the horizontal
        /// scaffold plane ref.
        /// </summary>
        private Reference _rfA;
        /// <summary>
        /// Horizontal-direction ref for host elements. It comes from GetCenterReferencePublic or,
        /// when that returns null, from a scaffold reference plane.
        /// </summary>
        private Reference _rfAH;
        private Reference _rfAV;
        /// <summary>
        /// Scaffold plane refs built only when the picked element is a RevitLinkInstance.
        /// ExecutePickPt falls back to them when the host refs are null.
        /// </summary>
        private Reference _rfALinkedH;
        private Reference _rfALinkedV;
        /// <summary>
        /// Element center in host coordinates. For a linked element it is mapped through the link
        /// instance's total transform. Every offset and span in ExecutePickPt is measured from this
        /// point.
        /// </summary>
        private XYZ       _centerA;

        /// <summary>
        /// Ids of scaffold reference planes created for the current element. HideRPs hides them in
        /// the view rather than deleting them, then clears the list.
        /// </summary>
        private List<ElementId> _rpIds;

        // Element queue (loop-based workflow)
        private List<ElementId> _elementQueue;
        /// <summary>
        /// LinkedElementId of the picked reference. It is read only when the picked element is a
        /// RevitLinkInstance, to find the element inside the link document.
        /// </summary>
        private ElementId _linkedElemId = ElementId.InvalidElementId;
        /// <summary>
        /// Index into _elementQueue. The queue is built with only the one picked element, so every
        /// assignment here sets 0.
        /// </summary>
        private int _elemIdx  = 0;
        /// <summary>
        /// Dimension attempts for the current element. It is incremented after each PickPt whether
        /// the dimension was created, skipped or failed, and reaching 2 advances to the next
        /// element.
        /// </summary>
        private int _dimCount = 0;

        /// <summary>
        /// Elevation used for every dimension-line point and scaffold plane. It is the view origin
        /// Z in floor and ceiling plans, otherwise the element center Z.
        /// </summary>
        private double _z;

        /// <summary>
        /// Active view id captured when the element is picked. Execute ends the session if a later
        /// phase runs in a different view.
        /// </summary>
        private ElementId _savedViewId = null;
        /// <summary>
        /// Picked face reference and its hit point, with the point flattened to _z. Both are
        /// cleared after each dimension attempt so the second dimension needs a fresh face.
        /// </summary>
        private Reference _rfFace;
        private XYZ       _ptFace;

        private readonly UIApplication _uiApp;

        /// <summary>
        /// Win32 call that Execute uses to bring Revit's main window to the front before the pick
        /// prompts run.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public DimBetweenHandler(UIApplication uiApp) { _uiApp = uiApp; }
        public string GetName() => "DimBetweenHandler";

        /// <summary>
        /// Arms the handler so that the next Execute starts at element picking. The caller still
        /// has to raise SelfEvent, and per-element fields are rebuilt by LoadCurrentElement after
        /// the pick.
        /// </summary>
        public void ResetPhase() { _phase = Phase.PickElements; }

        // ================================================================
        // Execute dispatcher
        // ================================================================
        public void Execute(UIApplication app)
        {
            // Runs once per raise of the external event, inside Revit's API context. The pick
            // prompts block inside this call until the user clicks or presses ESC.
            DimProActions.Log($"=== ElementToPoint: Execute phase={_phase} ===");
            UIDocument uidoc = app.ActiveUIDocument;
            // Without an open document nothing can be picked, so the session ends at once.
            if (uidoc == null) { DimProActions.Log("no ActiveUIDocument"); Finish(null); return; }
            Document doc = uidoc.Document;
            View     view = uidoc.ActiveView;

            try
            {
                // Focusing the window is best-effort; any failure is swallowed so the phase still
                // runs.
                IntPtr hwnd = app.MainWindowHandle;
                if (hwnd != IntPtr.Zero) SetForegroundWindow(hwnd);
            }
            catch { }

            // From PickFace onward, the stored references, points and scaffold planes belong to
            // the saved view. Switching views ends the session instead of dimensioning in the
            // wrong view. PickElements is exempt because it captures the view anew.
            if (_phase != Phase.PickElements && _savedViewId != null)
            {
                if (view?.Id != _savedViewId)
                {
                    DimProActions.Log("ElementToPoint: view changed — resetting.");
                    Finish(uidoc);
                    return;
                }
            }

            try
            {
                // Each branch either re-raises SelfEvent with a new _phase or ends the loop. Pick
                // cancellations are handled inside the branches and never reach the catch below.
                switch (_phase)
                {
                    case Phase.PickElements: ExecutePickElements(uidoc, doc, view); break;
                    case Phase.PickFace:     ExecutePickFace(uidoc, doc, view);     break;
                    case Phase.PickPt:       ExecutePickPt(uidoc, doc, view);       break;
                    default:                 Finish(uidoc); break;
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes a phase is logged, shown to the user and ends the
                // whole session.
                DimProActions.Log("ElementToPoint: unhandled: " + ex);
                DrabebexMsg.Task("Dim Pro", "Error: " + ex.Message);
                Finish(uidoc);
            }
        }

        // ================================================================
        // PHASE 1 — pick one element
        // ================================================================
        private void ExecutePickElements(UIDocument uidoc, Document doc, View view)
        {
            Reference firstRef;
            try
            {
                // The pick is restricted by the category filter. ESC throws
                // OperationCanceledException rather than returning null.
                firstRef = uidoc.Selection.PickObject(ObjectType.Element,
                    new DimProCategoryFilter(doc, SelectedCatIds),
                    "DIM FROM POINT — pick element  |  ESC to finish");
            }
            catch (OperationCanceledException)
            {
                // ESC at the element prompt is the only user action that ends the whole loop.
                DimProActions.Log("ElementToPoint: PickElement cancelled — finishing.");
                Finish(uidoc, true);
                return;
            }
            catch (Exception ex)
            {
                DimProActions.Log($"ElementToPoint: PickElement threw: {ex}");
                Finish(uidoc, true);
                return;
            }
            if (firstRef == null) { Finish(uidoc, true); return; }

            // The queue holds just this element. For a pick inside a linked model, ElementId is
            // the link instance and LinkedElementId identifies the element in the link document.
            _elementQueue = new List<ElementId> { firstRef.ElementId };
            _linkedElemId = firstRef.LinkedElementId;
            _elemIdx      = 0;
            // Recorded for the view guard in Execute.
            _savedViewId  = view.Id;

            DimProActions.Log($"ElementToPoint: element {firstRef.ElementId.Value} picked.");
            // If loading fails on a missing element or center, the refs stay null. ExecutePickPt
            // then finds hasRefsOk false, skips creation and only advances the counter.
            LoadCurrentElement(doc, view);
            _phase = Phase.PickFace;
            SelfEvent?.Raise();
        }

        // ================================================================
        // LoadCurrentElement — sets up rfA (and orthogonal refs) for dim.
        //
        // H/V DIMS USE DIRECT REFS:
        //   CenterLeftRight (rfAH) and CenterFrontBack (rfAV) are valid AnyVertical /
        //   AnyHorizontal references on any element (floor, wall, pipe, beam…).
        //   No ReferencePlane needed. NewDimension will succeed directly.
        //
        // SCAFFOLD (fallback only):
        //   Grid, Level, RevitLinkInstance — can't always provide reliable directional refs.
        // ================================================================
        private void LoadCurrentElement(Document doc, View view)
        {
            // Clears everything up front so that any early return below leaves the refs null
            // rather than holding values from the previous element.
            _rfA = _rfAH = _rfAV = _rfALinkedH = _rfALinkedV = null;
            _rfFace = null; _ptFace = null;
            _rpIds = new List<ElementId>();
            _dimCount = 0;

            ElementId  eid = _elementQueue[_elemIdx];
            Element    first = doc.GetElement(eid);
            if (first == null) { DimProActions.Log($"ElementToPoint: element #{_elemIdx} is null — skipping."); return; }

            // Only floor and ceiling plans take their dimension elevation from the view; other
            // views use the element center's Z.
            bool isPlanView = view.ViewType == Autodesk.Revit.DB.ViewType.FloorPlan ||
                              view.ViewType == Autodesk.Revit.DB.ViewType.CeilingPlan;

            XYZ c;
            if (first is RevitLinkInstance lnk)
            {
                // The linked element's center is computed in link coordinates with no view, then
                // mapped into host coordinates by the instance's total transform.
                Element linked = lnk.GetLinkDocument()?.GetElement(_linkedElemId);
                XYZ lc = linked != null ? DimProActions.GetCenterPublic(linked, null) : null;
                if (lc == null) { DimProActions.Log("ElementToPoint: linked center null."); return; }
                c = lnk.GetTotalTransform().OfPoint(lc);
            }
            else
            {
                c = DimProActions.GetCenterPublic(first, view);
                if (c == null) { DimProActions.Log("ElementToPoint: center null."); return; }
            }

            _centerA = c;
            // For example, a floor plan whose origin Z is 10 with an element centered at Z 3.5
            // gives _z = 10, so every line and plane is drawn at the view's elevation.
            _z = isPlanView ? view.Origin.Z : c.Z;

            if (first is RevitLinkInstance)
            {
                // ---- Link path: scaffold still needed for directional RPs ----
                double _ert = 30;
                using (var _erpTx = new Transaction(doc, "Dim Pro: Scaffold RP (linked)"))
                {
                    // The transaction commits even if MakeRP throws, keeping any plane created
                    // before the exception.
                    _erpTx.Start();
                    try
                    {
                        var (eH, eRH) = DimProActions.MakeRP(doc, view,
                            new XYZ(c.X, c.Y - _ert, _z), new XYZ(c.X, c.Y + _ert, _z), XYZ.BasisX);
                        // Each created plane's id is recorded so HideRPs can hide it when the
                        // element is finished or re-picked.
                        _rfALinkedH = eRH; if (eH != null) _rpIds.Add(eH.Id);
                        var (eV, eRV) = DimProActions.MakeRP(doc, view,
                            new XYZ(c.X - _ert, c.Y, _z), new XYZ(c.X + _ert, c.Y, _z), XYZ.BasisY);
                        _rfALinkedV = eRV; if (eV != null) _rpIds.Add(eV.Id);
                    }
                    catch (Exception ex) { DimProActions.Log($"Scaffold RP threw: {ex}"); }
                    _erpTx.Commit();
                }
                _rfA = _rfALinkedH;   // fallback for Escape-restart
            }
            else
            {
                // ----------------------------------------------------------------
                // HOST (non-linked) path — NO scaffold RPs for H/V dims.
                // CenterLeftRight and CenterFrontBack are valid direct refs on any host element.
                // ----------------------------------------------------------------
                Reference ehDirect = DimProActions.GetCenterReferencePublic(first, view, isHorizontal: true);
                // A null from either call marks an element, such as a grid or level, that needs a
                // scaffold plane for that direction.
                Reference evDirect = DimProActions.GetCenterReferencePublic(first, view, isHorizontal: false);

                // Fallback: Grid / Level / unsupported — use scaffold RPs only when center ref is null
                if (ehDirect == null || evDirect == null)
                {
                    double _rt = 30;
                    using (var _th = new Transaction(doc, "Dim Pro: Scaffold RP (host center)"))
                    {
                        _th.Start();
                        try
                        {
                            if (ehDirect == null)
                            {
                                var (rH, rRH) = DimProActions.MakeRP(doc, view,
                                    new XYZ(c.X, c.Y - _rt, _z), new XYZ(c.X, c.Y + _rt, _z), XYZ.BasisX);
                                ehDirect = rRH; if (rH != null) _rpIds.Add(rH.Id);
                            }
                            if (evDirect == null)
                            {
                                var (rV, rRV) = DimProActions.MakeRP(doc, view,
                                    new XYZ(c.X - _rt, c.Y, _z), new XYZ(c.X + _rt, c.Y, _z), XYZ.BasisY);
                                evDirect = rRV; if (rV != null) _rpIds.Add(rV.Id);
                            }
                        }
                        catch (Exception ex) { DimProActions.Log($"Host scaffold RP threw: {ex}"); }
                        _th.Commit();
                    }
                }

                _rfAH = ehDirect;   // CenterLeftRight (or scaffold EW RP)
                _rfAV = evDirect;   // CenterFrontBack (or scaffold NS RP)
                // The horizontal ref is preferred, with the vertical one used when the horizontal
                // is null.
                _rfA  = ehDirect ?? evDirect;   // prefer H; V is fallback
            }

            DimProActions.Log($"ElementToPoint: element #{_elemIdx} loaded, center=({c.X:F2},{c.Y:F2}), rfA={(_rfA != null ? "ok" : "NULL")}.");
        }

        // ================================================================
        // PHASE 2 — pick face
        // ================================================================
        private void ExecutePickFace(UIDocument uidoc, Document doc, View view)
        {
            // Prompt text only. The count is 1 and the index 0 here, so the prompt reads "Element
            // 1/1".
            int    total  = _elementQueue?.Count ?? 0;
            int    elNum  = _elemIdx + 1;
            string eName  = "(element)";
            // Name lookup is for the prompt alone; failures keep the placeholder.
            try { eName = doc.GetElement(_elementQueue[_elemIdx])?.Name ?? eName; } catch { }

            // _dimCount decides both the label and what ESC does: on face 1 it re-picks the
            // element, on face 2 it skips to the next element.
            string faceLabel = _dimCount == 0 ? "FACE 1" : "FACE 2";
            Reference rFace;
            try
            {
                string hint = _dimCount == 0 ? "ESC = re-pick element" : "ESC = next element";
                rFace = uidoc.Selection.PickObject(ObjectType.Face,
                    $"DIM FROM POINT — Element {elNum}/{total}: {eName}  |  pick {faceLabel}  |  {hint}");
            }
            catch (OperationCanceledException)
            {
                // ESC before any dimension abandons this element. Its scaffold planes are hidden
                // and its refs cleared, but the session continues at element picking.
                if (_dimCount == 0)
                {
                    DimProActions.Log("ElementToPoint: ESC on FACE 1 — restarting element pick.");
                    HideRPs(doc, view);
                    _rfA = _rfAH = _rfAV = _rfALinkedH = _rfALinkedV = null;
                    _rpIds = new List<ElementId>(); _dimCount = 0;
                    _phase = Phase.PickElements; SelfEvent?.Raise();
                }
                else
                {
                    // ESC on the second face skips the second dimension; the first one stays in
                    // the model.
                    DimProActions.Log($"ElementToPoint: ESC on FACE 2 — advancing from element {_elemIdx}.");
                    AdvanceToNextElement(uidoc, doc, view);
                }
                return;
            }
            catch (Exception ex)
            {
                // Any other pick failure also moves on to a new element rather than ending the
                // session.
                DimProActions.Log($"ElementToPoint: PickFace threw: {ex}");
                AdvanceToNextElement(uidoc, doc, view);
                return;
            }

            // Same phase is re-raised, so the user is prompted for the same face again.
            if (rFace == null || doc.GetElement(rFace.ElementId) == null)
            {
                DrabebexMsg.Task("Dim Pro", "Invalid face. Please click directly on a wall, floor, or element face.");
                _phase = Phase.PickFace; SelfEvent?.Raise(); return;
            }

            XYZ gpFace = rFace.GlobalPoint;
            // The face point is flattened to _z when it differs by more than 0.001 ft. For
            // example, a hit at Z 12.3 with _z = 10 becomes (x, y, 10), so the face point lies on
            // the dimension plane.
            _ptFace = Math.Abs(gpFace.Z - _z) > 0.001 ? new XYZ(gpFace.X, gpFace.Y, _z) : gpFace;
            if (Math.Abs(gpFace.Z - _z) > 0.001)
                DimProActions.Log($"ElementToPoint: ptFace Z flattened {gpFace.Z:F3} → {_z:F3} (RVT Link face).");
            _rfFace = rFace;
            DimProActions.Log($"ElementToPoint: {faceLabel} picked on elem {rFace.ElementId.Value}.");
            _phase = Phase.PickPt; SelfEvent?.Raise();
        }

        // ================================================================
        // PHASE 3 — pick dim-line placement point, create dimension
        // ================================================================
        private void ExecutePickPt(UIDocument uidoc, Document doc, View view)
        {
            // Linked scaffold refs stand in when host refs are null. Creation needs at least one
            // center ref, a face, its point and a center.
            XYZ       ptS      = _ptFace;
            Reference rfS      = _rfFace;
            Reference rfAH     = _rfAH ?? _rfALinkedH;
            Reference rfAV     = _rfAV ?? _rfALinkedV;
            bool      hasRefsOk = (rfAH != null || rfAV != null) && rfS != null && ptS != null && _centerA != null;

            XYZ landPt = null;
            if (hasRefsOk)
            {
                try
                {
                    // ESC here only skips placing this dimension. The code below still increments
                    // _dimCount, so the attempt counts.
                    landPt = uidoc.Selection.PickPoint("DIM FROM POINT — click to place dim line  |  ESC to skip");
                }
                catch (OperationCanceledException)
                {
                    DimProActions.Log("ElementToPoint: PickPt ESC — skipping placement.");
                }
                catch (Exception ex)
                {
                    DimProActions.Log($"ElementToPoint: PickPt threw: {ex}");
                }
            }

            if (landPt != null && hasRefsOk)
            {
                // ---- Z snapping (all views) ----
                double z = _z;
                
                Line       usedLine;
                Reference  rfAUsed;

                bool refExists;

                // Aligned mode: find the element's axis in XY, lay the line along it offset toward
                // the clicked point, add a reference plane along that axis, then dimension.
                if (UseAligned)
                {
                    // For a pick inside a linked model this is the RevitLinkInstance itself, not
                    // the linked element.
                    var element = doc.GetElement(_elementQueue[_elemIdx]);
                    
                    // ============================================================
                    // ELEMENT DIRECTION RESOLUTION
                    // Priority order:
                    //   1. FamilyInstance.GetTransform().BasisX  (exact CAD/family angle)
                    //   2. Curve.ComputeDerivatives(0.5) tangent (walls & curve-based elements)
                    //   3. LocationPoint.Rotation               (stairs, point-based families)
                    //   4. Fallback: ptS - centerA              (face-oriented, not true elem dir)
                    // ============================================================
                    XYZ nElem = null;
                    string dirSource = "fallback";

                    if (element is FamilyInstance fi)
                    {
                        try
                        {
                            XYZ bx = fi.GetTransform().BasisX;          // true element axis
                            // Only the XY part of the axis is used. An instance whose BasisX
                            // points straight up has near-zero flat length and falls through to
                            // the next source.
                            var flat = new XYZ(bx.X, bx.Y, 0);
                            if (flat.GetLength() > 1e-6)
                            {
                                nElem    = flat.Normalize();
                                dirSource = "FamilyInstance.GetTransform().BasisX";
                            }
                        }
                        catch { }
                    }

                    if (nElem == null)
                    {
                        if (element?.Location is LocationCurve lc)
                        {
                            try
                            {
                                // With normalized parameter 0.5, this is the tangent at the
                                // curve's midpoint, which matters for arcs and other non-straight
                                // curves.
                                XYZ tangent = lc.Curve.ComputeDerivatives(0.5, true).BasisX;
                                var flat = new XYZ(tangent.X, tangent.Y, 0);
                                if (flat.GetLength() > 1e-6)
                                {
                                    nElem    = flat.Normalize();
                                    dirSource = "LocationCurve tangent";
                                }
                            }
                            catch { }
                        }
                    }

                    if (nElem == null)
                    {
                        if (element?.Location is LocationPoint lp)
                        {
                            try
                            {
                                double rot = lp.Rotation;
                                // Rotation is the angle about Z from +X. For example, rot = π/2
                                // gives (0,1,0).
                                nElem    = new XYZ(Math.Cos(rot), Math.Sin(rot), 0).Normalize();
                                dirSource = $"LocationPoint.Rotation={rot:F4}rad";
                            }
                            catch { }
                        }
                    }

                    if (nElem == null)
                    {
                        // Direction from element center to the picked face point; this is not
                        // the true element axis, the dir source is logged below.
                        XYZ fb = ptS - _centerA;
                        var fbFlat = new XYZ(fb.X, fb.Y, 0);
                        // If the face point coincides with the center in XY, +X is used so later
                        // math never divides by zero length.
                        nElem = fbFlat.GetLength() > 1e-6 ? fbFlat.Normalize() : XYZ.BasisX;
                        dirSource = "fallback (ptS-centerA)";
                    }

                    // 90° reorientation — if FamilyInstance, check whether the face offset is
                    // closer to BasisY than BasisX, and swap axis if so.
                    bool swappedAxis = false;
                    // This check applies only when the axis came from the instance transform. It
                    // keeps whichever local axis the face offset lies more along. For example,
                    // with nElem (1,0) and testDir (0.2,1.5), projX = 0.2 and projY = 1.5, so the
                    // axis swaps to (0,1).
                    if (dirSource == "FamilyInstance.GetTransform().BasisX")
                    {
                        XYZ nPerp = new XYZ(-nElem.Y, nElem.X, 0);
                        XYZ testDir = ptS - _centerA;
                        double projX = Math.Abs(testDir.DotProduct(nElem));
                        double projY = Math.Abs(testDir.DotProduct(nPerp));
                        if (projY > projX)
                        {
                            nElem = nPerp;
                            swappedAxis = true;
                        }
                        DimProActions.Log($"ElementToPoint ALIGNED: local axis = {(swappedAxis ? "Y (BasisY)" : "X (BasisX)")}  projX={projX:F3} projY={projY:F3}");
                    }

                    // Perpendicular offset direction to nElem
                    XYZ nElemPerp = new XYZ(-nElem.Y, nElem.X, 0);
                    
                    // Offset distance: project landPt delta onto nElemPerp
                    XYZ d = landPt - _centerA;
                    // Signed distance of the clicked point from the center, measured across the
                    // axis. Its sign picks the side of the element on which the line sits.
                    double offset = d.DotProduct(nElemPerp);
                    
                    // Dimension span: project ptS→centerA vector onto nElem, add ±0.5 ft buffer
                    XYZ d2 = ptS - _centerA;
                    // Position of the face along the axis. The range always covers both 0 (the
                    // center) and tSpan, padded by 0.5 ft. For example, tSpan = -3 gives tMin =
                    // -3.5 and tMax = 0.5.
                    double tSpan = d2.DotProduct(nElem);
                    double tMin = Math.Min(0, tSpan) - 0.5;
                    double tMax = Math.Max(0, tSpan) + 0.5;
                    
                    // Dim line start/end: both anchored at center + offset*perp + t*elemDir
                    XYZ dimBasColl = _centerA + (nElemPerp * offset);
                    XYZ start = new XYZ((dimBasColl + (nElem * tMin)).X, (dimBasColl + (nElem * tMin)).Y, z);
                    XYZ   end   = new XYZ((dimBasColl + (nElem * tMax)).X, (dimBasColl + (nElem * tMax)).Y, z);
                    
                    // Degenerate guard
                    if ((end - start).GetLength() < 0.1)
                    {
                        end = new XYZ(start.X + nElem.X, start.Y + nElem.Y, z);
                    }
                    
                    var lineAligned = Line.CreateBound(start, end);

                    usedLine  = lineAligned;
                    // Placeholder until the reference is resolved; it is assigned rfDirect after
                    // creation.
                    rfAUsed   = null; 
                    
                    // --- FULL ALIGNED ANGLE DEBUG LOG ---
                    var lineDir    = (end - start).Normalize();
                    // The line counts as horizontal or vertical when its direction is within about
                    // 2.6° of an axis, since |component| > 0.999. These values feed only the log.
                    bool isH       = Math.Abs(lineDir.X) > 0.999;
                    bool isV       = Math.Abs(lineDir.Y) > 0.999;
                    // Expected angle of the axis from +X in degrees. It is compared with the
                    // line's angle after creation.
                    double expectedAngleDeg = Math.Atan2(nElem.Y, nElem.X) * (180.0 / Math.PI);

                    string elemCat  = element?.Category?.Name ?? "?";
                    string elemFam  = (element as FamilyInstance)?.Symbol?.FamilyName ?? "?";
                    string elemType = (element as FamilyInstance)?.Symbol?.Name ?? "?";

                    DimProActions.Log("============================================================");
                    DimProActions.Log("DIM PRO — ELEMENT TO POINT — ALIGNED ANGLE DEBUG");
                    DimProActions.Log("============================================================");
                    DimProActions.Log($"  Element ID          : {element?.Id.Value}");
                    DimProActions.Log($"  Category            : {elemCat}");
                    DimProActions.Log($"  Family              : {elemFam}");
                    DimProActions.Log($"  Type                : {elemType}");
                    DimProActions.Log($"  Dir source          : {dirSource}");
                    DimProActions.Log($"  Element direction   : ({nElem.X:F6},{nElem.Y:F6},0)");
                    DimProActions.Log($"  Element angle (°)   : {expectedAngleDeg:F3}");
                    DimProActions.Log($"  Element center      : ({_centerA.X:F3},{_centerA.Y:F3},{_centerA.Z:F3})");
                    DimProActions.Log($"  Face/Point (ptS)    : ({ptS.X:F3},{ptS.Y:F3},{ptS.Z:F3})");
                    DimProActions.Log($"  Perp offset dir     : ({nElemPerp.X:F3},{nElemPerp.Y:F3},0)");
                    DimProActions.Log($"  Offset distance     : {offset:F3}");
                    DimProActions.Log($"  tSpan (proj)        : {tSpan:F3}  tMin={tMin:F3}  tMax={tMax:F3}");
                    DimProActions.Log($"  Dim line start      : ({start.X:F3},{start.Y:F3},{start.Z:F3})");
                    DimProActions.Log($"  Dim line end        : ({end.X:F3},{end.Y:F3},{end.Z:F3})");
                    DimProActions.Log($"  Dim line direction  : ({lineDir.X:F3},{lineDir.Y:F3},{lineDir.Z:F3})");
                    DimProActions.Log($"  Is Horizontal       : {isH}");
                    DimProActions.Log($"  Is Vertical         : {isV}");
                    DimProActions.Log($"  Is Diagonal         : {!isH && !isV}");
                    DimProActions.Log($"  rfFace={(rfS != null ? "ok" : "NULL")}  diagonal-RP=pending");
                    DimProActions.Log("============================================================");

                    // ---- Reference selection ----
                    // Priority 1: for a FamilyInstance with a true transform axis, use its own
                    // CenterLeftRight / CenterFrontBack (or strong / other) reference.
                    // Priority 2: host element refs (rfAH / rfAV) by dominant element direction.
                    // A diagonal RP along nElem through the dim line base is then created.
                    
                    ElementId diagonalRpId = null;
                    Reference rfDirect = null;

                    var fi2 = element as FamilyInstance;
                    if (fi2 != null && dirSource == "FamilyInstance.GetTransform().BasisX")
                    {
                        // swappedAxis = element is oriented along BasisY → use CenterFrontBack
                        FamilyInstanceReferenceType[] candidateRefTypes = new[]
                        {
                            swappedAxis
                                ? FamilyInstanceReferenceType.CenterFrontBack
                                : FamilyInstanceReferenceType.CenterLeftRight,
                            FamilyInstanceReferenceType.StrongReference,
                            FamilyInstanceReferenceType.NotAReference
                        };

                        foreach (var refType in candidateRefTypes)
                        {
                            try
                            {
                                var refList = fi2.GetReferences(refType);
                                if (refList != null && refList.Count > 0)
                                {
                                    rfDirect = refList[0];
                                    break;
                                }
                            }
                            catch { }
                        }
                    }

                    // Fallback: if FamilyInstance direct refs weren't found, use host refs
                    if (rfDirect == null)
                    {
                        // Host refs are chosen by the axis's dominant component, with ties going
                        // to the horizontal ref. The other ref is used when the preferred one is
                        // null.
                        rfDirect = Math.Abs(nElem.X) >= Math.Abs(nElem.Y) ? (rfAH ?? rfAV) : (rfAV ?? rfAH);
                    }

                    if (rfDirect == null)
                    {
                        DimProActions.Log("ElementToPoint ALIGNED: no center ref (rfAH/rfAV) — aborting.");
                        refExists = false;
                    }
                    else
                    {
                        refExists = true;
                    }

                    if (refExists)
                    {
                        using (var tx = new Transaction(doc, "Dim Pro: Aligned RP"))
                        {
                            // Failures raised during the transaction go to
                            // DimProFailureSuppressor, and any remaining failures are cleared if
                            // the transaction rolls back.
                            FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                            fho.SetFailuresPreprocessor(new DimProFailureSuppressor());
                            fho.SetClearAfterRollback(true);
                            tx.SetFailureHandlingOptions(fho);

                            tx.Start();
                            try
                            {
                                // The plane is 60 ft long, centered on the dimension-line base and
                                // running along nElem. With BasisZ as the cut vector, the plane
                                // stands vertical through that line.
                                double ext = 30.0;
                                // RP spans along nElem direction through the dim line base point
                                XYZ rpStart = new XYZ(
                                    dimBasColl.X - nElem.X * ext,
                                    dimBasColl.Y - nElem.Y * ext,
                                    z);
                                XYZ rpEnd = new XYZ(
                                    dimBasColl.X + nElem.X * ext,
                                    dimBasColl.Y + nElem.Y * ext,
                                    z);

                                var diagRP = doc.Create.NewReferencePlane(rpStart, rpEnd, XYZ.BasisZ, view);
                                if (diagRP == null)
                                {
                                    DimProActions.Log("ElementToPoint ALIGNED: diagonal RP returned null — aborting.");
                                    refExists = false;
                                }
                                else
                                {
                                    diagonalRpId = diagRP.Id;
                                    DimProActions.Log($"ElementToPoint ALIGNED: diagonal RP Id={diagRP.Id.Value} created.");
                                }
                            }
                            catch (Exception ex)
                            {
                                DimProActions.Log($"ElementToPoint ALIGNED: RP tx threw: {ex.GetType().Name}: {ex.Message}");
                                refExists = false;
                            }

                            // The plane is kept only if it was created; otherwise the transaction
                            // is rolled back.
                            if (refExists) tx.Commit();
                            else tx.RollBack();
                        }
                    }

                    if (refExists)
                    {
                        using (var ta = new Transaction(doc, "Dim Pro: Dim from Point (Aligned)"))
                        {
                            FailureHandlingOptions fho = ta.GetFailureHandlingOptions();
                            fho.SetFailuresPreprocessor(new DimProFailureSuppressor());
                            fho.SetClearAfterRollback(true);
                            ta.SetFailureHandlingOptions(fho);

                            ta.Start();
                            try
                            {
                                ReferenceArray refs = new ReferenceArray();
                                // Reference order sets the dimension's direction: the element
                                // reference is the start and the picked face is the end.
                                refs.Append(rfDirect);  // element ref (first ref = dim start)
                                refs.Append(rfS);       // picked face (second ref = dim end)
                                Dimension dim = doc.Create.NewDimension(view, usedLine, refs);
                                if (dim != null)
                                {
                                    DimProActions.Log($"ElementToPoint: NewDimension SUCCESS — Id={dim.Id.Value} UseAligned=True");
                                    // Reference identity shows which source supplied rfDirect.
                                    // Anything other than the host refs came from the
                                    // FamilyInstance lookup.
                                    string refLabel = ReferenceEquals(rfDirect, rfAH) ? "rfAH(CenterLR)"
                                                    : ReferenceEquals(rfDirect, rfAV) ? "rfAV(CenterFB)"
                                                    : "direct CenterLeftRight";
                                    DimProActions.Log($"  rfA_aligned={refLabel}  (dirSource={dirSource})");
                                    double actualAngleDeg = Math.Atan2(lineDir.Y, lineDir.X) * (180.0 / Math.PI);
                                    double angleDiff = Math.Abs(expectedAngleDeg - actualAngleDeg);
                                    // Folds the difference into 0–180°, so 179° against -179°
                                    // reports 2° rather than 358°.
                                    if (angleDiff > 180.0) angleDiff = 360.0 - angleDiff;
                                    // The absolute dot product ignores line direction. A value
                                    // above 0.9999, within about 0.8°, counts as a match.
                                    double dot = Math.Abs(nElem.DotProduct(lineDir));
                                    DimProActions.Log($"  Expected angle: {expectedAngleDeg:F3}°  Actual angle: {actualAngleDeg:F3}°  Diff: {angleDiff:F3}°  Dot: {dot:F4}");
                                    DimProActions.Log(dot > 0.9999 ? "  Angle: PASS" : "  Angle: MISMATCH");
                                }
                                else
                                {
                                    DimProActions.Log("ElementToPoint: NewDimension returned null.");
                                    refExists = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                DimProActions.Log($"ElementToPoint: dim tx threw: {ex.GetType().Name}: {ex.Message}");
                                DimProActions.Log($"  rfFace type={rfS.ElementReferenceType}  view={view.Id.Value} type={view.ViewType}");
                                refExists = false;
                            }

                            if (refExists) ta.Commit();
                            else ta.RollBack();
                        }
                    }

                    // Hide the diagonal RP right after the dimension is created
                    // so it doesn't clutter the view afterwards.
                    if (diagonalRpId != null && refExists)
                    {
                        try
                        {
                            using (var t2 = new Transaction(doc, "Dim Pro: Hide diag RP"))
                            {
                                t2.Start();
                                view.HideElements(new List<ElementId> { diagonalRpId });
                                t2.Commit();
                            }
                        }
                        catch (Exception ex) { DimProActions.Log($"HideDiagRP threw: {ex.Message}"); }
                    }

                    // Records which reference the aligned dimension used.
                    rfAUsed = rfDirect;
                }
                else
                {
                    // ---- LINEAR: axis H/V dim by dominant offset between element center and face ----
                    double dx = Math.Abs(_centerA.X - ptS.X);
                    double dy = Math.Abs(_centerA.Y - ptS.Y);
                    bool isH = dx >= dy;
                    if (dx < 0.0001) isH = false;
                    if (dy < 0.0001) isH = true;
                    // Always reference the element's own H or V center ref.
                    Reference rpLocked = isH ? (rfAH ?? rfAV) : (rfAV ?? rfAH);
                    rfAUsed = rpLocked;
                    DimProActions.Log($"ElementToPoint LINEAR: isH={isH} rfA_use={(rfAUsed != null ? "ok" : "NULL")} rfFace={(rfS != null ? "ok" : "NULL")}");
                    DimProActions.Log($"  centerA=({_centerA.X:F3},{_centerA.Y:F3}) ptS=({ptS.X:F3},{ptS.Y:F3}) landPt=({landPt.X:F3},{landPt.Y:F3})");
                    // H dim: span along X between both ptS and element X, placed at landPt.Y
                    // V dim: span along Y between both ptS and element Y, placed at landPt.X
                    // Extent is clamped to actual ptS and element positions — no extension past element.
                    if (isH)
                    {
                        // Example: center (0,0), ptS (4,1) and landPt (2,6) give a line from
                        // (-0.1,6) to (4.1,6). It spans just past both positions at the clicked Y.
                        double x1 = Math.Min(_centerA.X, ptS.X) - 0.1;
                        double x2 = Math.Max(_centerA.X, ptS.X) + 0.1;
                        usedLine = Line.CreateBound(new XYZ(x1, landPt.Y, z), new XYZ(x2, landPt.Y, z));
                    }
                    else
                    {
                        double y1 = Math.Min(_centerA.Y, ptS.Y) - 0.1;
                        double y2 = Math.Max(_centerA.Y, ptS.Y) + 0.1;
                        usedLine = Line.CreateBound(new XYZ(landPt.X, y1, z), new XYZ(landPt.X, y2, z));
                    }
                }

                // Aligned mode has already created its dimension above, so this block handles
                // linear mode only.
                if (!UseAligned && rfAUsed != null)
                {
                    using (var t = new Transaction(doc, "Dim Pro: Dim from Point"))
                    {
                        FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                        // Same failure handling as the aligned transactions, so Revit warnings do
                        // not interrupt the loop.
                        fho.SetFailuresPreprocessor(new DimProFailureSuppressor());
                        fho.SetClearAfterRollback(true);
                        t.SetFailureHandlingOptions(fho);

                        t.Start();
                        try
                        {
                            ReferenceArray refs = new ReferenceArray();
                            refs.Append(rfAUsed);   // element edge (first ref = dim start)
                            refs.Append(rfS);       // clicked point edge (second ref = dim end)
                            Dimension dim = doc.Create.NewDimension(view, usedLine, refs);
                            if (dim != null)
                                DimProActions.Log($"ElementToPoint: NewDimension SUCCESS — Id={dim.Id.Value} UseAligned={UseAligned}");
                            else
                                DimProActions.Log("ElementToPoint: NewDimension returned null.");
                        }
                        catch (Exception ex)
                        {
                            DimProActions.Log($"ElementToPoint: dim tx threw: {ex.GetType().Name}: {ex.Message}");
                            DimProActions.Log($"  rfA_use type={rfAUsed.ElementReferenceType}  rfFace type={rfS.ElementReferenceType}");
                            DimProActions.Log($"  view={view.Id.Value} type={view.ViewType}");
                        }
                        // Committed whether or not creation succeeded; an exception inside is only
                        // logged.
                        t.Commit();
                    }

                    try
                    {
                        // Regeneration runs inside its own transaction, followed by a view
                        // refresh, so the new dimension appears before the next prompt. Errors are
                        // ignored.
                        using (var t4 = new Transaction(doc, "Dim Pro: Regenerate"))
                        {
                            t4.Start();
                            doc.Regenerate();
                            t4.Commit();
                        }
                        uidoc.RefreshActiveView();
                    }
                    catch { }
                }

                // Force immediate Regenerate + RefreshActiveView after each dimension.
                // This prevents Revit from holding dirty state into the next loop iteration
                // and ensures the view updates even in elevation/section.
                if (UseAligned)
                {
                    try
                    {
                        using (var t3 = new Transaction(doc, "Dim Pro: Regenerate"))
                        {
                            t3.Start();
                            doc.Regenerate();
                            t3.Commit();
                        }
                        uidoc.RefreshActiveView();
                    }
                    catch { }
                }
            }

            // Reset face state; keep rfA intact for second dim
            _rfFace = null; _ptFace = null;
            // Counts attempts, not successes: a skipped or failed placement still uses up one of
            // the two dimensions.
            _dimCount++;

            // After two attempts the element is finished and picking starts over.
            if (_dimCount >= 2)
            {
                // Both dims done for this element — move on to the next element.
                DimProActions.Log($"ElementToPoint: 2 dims done for element {_elemIdx} — auto-advancing.");
                AdvanceToNextElement(uidoc, doc, view);
            }
            else
            {
                // First dim done — prompt for Face 2 for the second dim.
                DimProActions.Log($"ElementToPoint: dim 1 done for element {_elemIdx} — looping to Face 2.");
                _phase = Phase.PickFace; SelfEvent?.Raise();
            }
        }

        // ================================================================
        // Helpers
        // ================================================================
        private void AdvanceToNextElement(UIDocument uidoc, Document doc, View view)
        {
            // Scaffold planes are hidden before the next pick, and the phase returns to element
            // picking. The session ends only through ESC at that prompt, a view change or an
            // error.
            HideRPs(doc, view);
            _elementQueue = null; _elemIdx = 0; _dimCount = 0;
            DimProActions.Log("ElementToPoint: element done — looping back to pick next element (ESC to finish).");
            _phase = Phase.PickElements; SelfEvent?.Raise();
        }

        private void HideRPs(Document doc, View view)
        {
            // Does nothing when the list is null or empty. Planes are hidden in this view, not
            // deleted, and the list is cleared afterwards.
            if (_rpIds?.Count > 0)
            {
                using (var t = new Transaction(doc, "Dim Pro: Hide Scaffold RPs"))
                {
                    t.Start();
                    try { view.HideElements(_rpIds); }
                    catch (Exception ex) { DimProActions.Log($"HideRPs threw: {ex}"); }
                    t.Commit();
                }
                _rpIds.Clear();
            }
        }

        private void Finish(UIDocument uidoc, bool endAll = false)
        {
            DimProActions.Log($"=== ElementToPoint: Finish(endAll={endAll}) ===");
            // Drops every stored reference and point and sets Idle, so a later Execute without
            // ResetPhase goes straight to Finish.
            _rfA = null; _rfAH = null; _rfAV = null; _rfALinkedH = null; _rfALinkedV = null;
            _rfFace = null; _ptFace = null;
            _rpIds = new List<ElementId>();
            _elementQueue = null; _elemIdx = 0;
            _phase = Phase.Idle;
            // The palette window is shown through its WPF dispatcher, which runs Show on the
            // thread that owns the window.
            if (DimProPalette.ActiveWindow is System.Windows.Window win)
                win.Dispatcher.Invoke(() => DimProPalette.ActiveWindow?.Show());
        }

    }
}
