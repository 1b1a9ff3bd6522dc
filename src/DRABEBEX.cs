using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    public class HomeRunHandler : IExternalEventHandler
    {
        public enum Mode { PickGuide = 0, PickStart = 1, Draw = 2 }

        public Mode Op = Mode.PickGuide;
        public HomeRunHud Hud;

        // state chosen via the two pick modes
        private List<ElementId> _guideIds = new List<ElementId>();
        private XYZ _startPt;
        private bool _isTee;

        public string GetName() { return "HomeRunHandler"; }

        // Brings the Revit main window to the front before the action runs.
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                if (uidoc == null) return;

                // The view is checked before each mode, so a view change between steps is caught
                // at the next step.
                if (!HomeRunCommand.ViewOk(uidoc.ActiveView))
                {
                    DrabebexMsg.Task("Home Run", "Run this command in a Plan, Section, or Drafting view.");
                    return;
                }

                try
                {
                    IntPtr revitWnd = app.MainWindowHandle;
                    // A zero handle means no main window is known, so the focus call is skipped.
                    if (revitWnd != IntPtr.Zero) SetForegroundWindow(revitWnd);
                }
                catch { /* focus is best-effort */ }

                switch (Op)
                {
                    case Mode.PickGuide: PickGuide(uidoc); break;
                    case Mode.PickStart: PickStart(uidoc); break;
                    case Mode.Draw: Draw(uidoc); break;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* user pressed Esc */ }
            catch (Exception ex) { DrabebexMsg.Task("Home Run", ex.Message); }
            finally
            {
                // Runs on every exit path, including cancel and errors, so the HUD never stays
                // busy.
                try { if (Hud != null) Hud.SetBusy(false); } catch { }
            }
        }

        // First, the user's pre-selection is read:
        // If nothing is pre-selected, PickObjects starts the interactive selection.
        private void PickGuide(UIDocument uidoc)
        {
            Document doc = uidoc.Document;

            var guideFilter = new HomeRunLineFilter();

            // Pre-selection:
            List<ElementId> preIds = new List<ElementId>();
            foreach (ElementId id in uidoc.Selection.GetElementIds())
            {
                Element el = doc.GetElement(id);
                if (el != null && guideFilter.AllowElement(el)) preIds.Add(id);
            }

            // PickObjects only opens when nothing was pre-selected.
            // With pre-selection, PickObjects is skipped and the pre-selection is used.
            IList<Reference> picks = null;
            // Pre-selected elements that fail the filter are dropped, so a mixed selection still
            // skips the interactive pick as long as one guide element passes.
            if (preIds.Count == 0)
            {
                try
                {
                    picks = uidoc.Selection.PickObjects(
                        ObjectType.Element,
                        guideFilter,
                        "HOME RUN  1/2: select the guide path (Lines/Arcs — chain OK), click Finish when done");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; /* user pressed Esc */ }
                // An empty finish leaves the previous guide selection in place.
                if (picks == null || picks.Count == 0) return;
            }

            var ids = new List<ElementId>();
            // Alle gültigen Linien-/Bogen-Segmente (Einzelsegment ODER Kette).
            var segs = new List<Curve>();
            var refElements = new List<Element>();
            if (preIds.Count > 0)
            {
                // use pre-selection — skip PickObjects entirely
                foreach (ElementId id in preIds) refElements.Add(doc.GetElement(id));
            }
            else
            {
                foreach (Reference r in picks) refElements.Add(doc.GetElement(r));
            }
            foreach (Element el in refElements)
            {
                if (el is CurveElement ce && ce.GeometryCurve != null)
                {
                    Curve c = ce.GeometryCurve;
                    // Unbound curves and other curve types are skipped, so ids and segs always
                    // have the same length and order.
                    if ((c is Line || c is Arc) && c.IsBound) { ids.Add(ce.Id); segs.Add(c); }
                }
            }
            if (segs.Count == 0) { DrabebexMsg.Task("Home Run", "Selection must contain straight or arc lines / arcs."); return; }

            // Auf eine zusammenhängende Kette ordnen oder als T-Form erkennen.
            // Bei keinem von beiden: Meldung mit der größten Lücke.
            double maxGap;
            List<Curve> chain = HRUtil.OrderChain(segs, out maxGap);
            bool isTee = false;
            if (chain == null)
            {
                // A T is only tried when the segments fail to chain; no start point is passed here
                // because the start is still optional for a T at this step.
                if (HRUtil.BuildTee(segs, null) != null) isTee = true;
                else
                {
                    // Feet are multiplied by 12 to report the gap in inches, since Revit internal
                    // lengths are in feet; e.g. a gap of 0.01 ft shows as 0.12".
                    DrabebexMsg.Task("Home Run", "Selected segments don't form one continuous path.\n"
                        + "Closest gap: " + (maxGap * 12.0).ToString("0.###") + "\".\n"
                        + "Make sure every segment truly touches the next one.\n"
                        + "(A T shape - 3 arms meeting at one point - is also accepted.)");
                    return;
                }
            }

            // store the pick — no panel close, no event
            _guideIds    = ids;
            _isTee       = isTee;
            // For a T the HUD treats the start point as optional, matching the check in Draw that
            // only demands a start point when the guide is not a T.
            Hud?.SetStartOptional(isTee);
            Hud?.SetGuide(ids.Count);
        }

        // Der Nutzer klickt den Startpunkt in der Ansicht.
        // Esc = kein Start; der bisherige Startpunkt bleibt dann unverändert.
        private void PickStart(UIDocument uidoc)
        {
            XYZ pt;
            try
            {
                pt = uidoc.Selection.PickPoint(
                    HomeRunCommand.SnapMask,
                    "HOME RUN  2/2: pick the START point (the branches run toward it, e.g. the panel side)");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }

            // Set only after a completed pick; on Esc the earlier start point stays as it was.
            _startPt = pt;
            Hud?.SetStart(true);
        }

        // ---- Home Run draw ----

        private void Draw(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            // Offset, radius and style are read from the HUD, so drawing is not possible without
            // it.
            if (Hud == null) return;
            if (_guideIds.Count == 0) { DrabebexMsg.Task("Home Run", "Select the guide line first (step 1)."); return; }
            if (_startPt == null && !_isTee) { DrabebexMsg.Task("Home Run", "Pick the start point first (step 2)."); return; }
            if (!Hud.IsOffsetReady) { DrabebexMsg.Task("Home Run", "Please enter a Branch Offset (mm) (step 3)."); return; }

            // the remembered guides are re-read and re-ordered live, so an edit
            // between the pick and the draw is picked up automatically
            List<Curve> segs = new List<Curve>();
            // Only ids whose curve still passes the Line/Arc check go into this set, so elements
            // deleted or changed since the pick are left out of the draw.
            var guideIds = new HashSet<ElementId>();
            foreach (ElementId id in _guideIds)
            {
                CurveElement ce = doc.GetElement(id) as CurveElement;
                Curve c = ce?.GeometryCurve;
                if (ce != null && c != null && c.IsBound && (c is Line || c is Arc))
                {
                    segs.Add(c);
                    guideIds.Add(id);
                }
            }
            if (segs.Count == 0)
            {
                // Clearing the stored ids makes step 1 required again instead of failing the same
                // way on every later Draw.
                _guideIds.Clear();
                Hud.SetGuide(0);
                DrabebexMsg.Task("Home Run", "The guide lines no longer exist — select them again (step 1).");
                return;
            }
            double maxGap;
            List<Curve> chain = HRUtil.OrderChain(segs, out maxGap);
            if (chain == null)
            {
                // Unlike the pick step, the stored start point is passed here; it may be null for
                // a T.
                HRTee tee = HRUtil.BuildTee(segs, _startPt);
                if (tee == null)
                {
                    DrabebexMsg.Task("Home Run", "The guide segments no longer form one continuous path or a T.\n"
                        + "Closest gap: " + (maxGap * 12.0).ToString("0.###") + "\".");
                    return;
                }
                Result tres = HomeRunCommand.RunDrawTee(uidoc, tee, guideIds,
                    Hud.OffsetMm, Hud.FilletRadiusMm, Hud.CurrentStyle);
                // Picks and the start point are reset only on success, so a failed or cancelled
                // draw can be retried with the same guide and start.
                if (tres == Result.Succeeded)
                {
                    _guideIds.Clear();
                    _startPt = null;
                    _isTee   = false;
                    Hud.ResetPicks();
                    HomeRunCommand.SaveRemembered();
                }
                return;
            }
            // The chain case always has a start point here, because Draw returns earlier when it
            // is null and the guide is not a T.
            Result res = HomeRunCommand.RunDraw(uidoc, chain, guideIds, _startPt,
                Hud.OffsetMm, Hud.FilletRadiusMm, Hud.CurrentStyle);
            if (res == Result.Succeeded)
            {
                _guideIds.Clear();
                _startPt = null;
                _isTee   = false;
                Hud.ResetPicks();
                HomeRunCommand.SaveRemembered();
            }
        }
    }

    /// <summary>
    /// Pick-Guide selection filter: only Lines and Arcs are selectable.
    /// Takes any CurveElement whose GeometryCurve is a bound Line or Arc.
    /// </summary>
    class HomeRunLineFilter : ISelectionFilter
    {
        public bool AllowElement(Element e)
        {
            CurveElement ce = e as CurveElement;
            if (ce == null) return false;
            Curve c = ce.GeometryCurve;
            return c != null && c.IsBound && (c is Line || c is Arc);
        }

        /// <summary>
        /// Returning false keeps picking at element level; sub-element references are never
        /// offered.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) { return false; }
    }

    /// <summary>One picked point projected on a T-shape arm: S = distance
    /// along the arm chain, Left = which side of the arm line,
    /// D = perpendicular distance from the arm line.</summary>
    class HRTeePick
    {
        public double S;
        public bool Left;
        public double D;
        /// <summary>
        /// W is not used by the code shown here.
        /// </summary>
        public double W;
    }
    /// <summary>One arm of a T shape: an ordered chain of curves.</summary>
    class HRTeeArm
    {
        public List<Curve> Chain;
        /// <summary>
        /// TrunkFrom, ArmLen and TrunkLeft are not used by the code shown here.
        /// </summary>
        public int TrunkFrom;
        public double ArmLen;
        public bool TrunkLeft;
        public List<HRTeePick> Picks = new List<HRTeePick>();
    }
    /// <summary>A T shape: the junction point, two arms A, B and the picks
    /// belonging to the trunk.</summary>
    class HRTee
    {
        public XYZ Junction;
        public HRTeeArm A, B;
        public List<HRTeePick> TrunkPicks = new List<HRTeePick>();
    }

}
