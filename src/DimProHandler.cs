/*
 * Runs one center-to-center dimensioning pass in Revit's API context when its external event
 * fires. Execute checks the active document and the category set, then brings Revit's main window
 * forward. The user picks elements in those categories and then a point for the dimension line.
 * DimProActions builds the dimension in one transaction, aligned or not as UseAligned says.
 * Temporary elements reported by that call are deleted in a second transaction, and any error is
 * shown after that cleanup. SelfEvent is then raised again, unless the element pick was cancelled,
 * in which case the palette window is shown.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace DRABEBEX
{
    public class DimProHandler : IExternalEventHandler
    {
        private readonly UIApplication _uiApp;

        // Win32: bring Revit's main window to the foreground before picking.
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Raised from the finally block after each pass that was not cancelled at the element
        /// pick; when it is null, the palette is shown instead.
        /// </summary>
        public ExternalEvent SelfEvent { get; set; }
        public bool UseAligned { get; set; }
        /// <summary>
        /// Category ids the pick filter accepts; an empty set ends Execute before any pick.
        /// </summary>
        public HashSet<int> SelectedCatIds { get; set; } = new HashSet<int>();

        public DimProHandler(UIApplication uiApp) { _uiApp = uiApp; }

        public string GetName() { return "DimProHandler"; }

        public void Execute(UIApplication app)
        {
            DimProActions.Log("=== CenterToCenter: Execute start ===");
            UIDocument uidoc = app.ActiveUIDocument;
            // This return and the empty-category return sit outside the try, so the finally
            // block's raise or palette show does not run for them.
            if (uidoc == null)
            {
                DimProActions.Log("CenterToCenter: no ActiveUIDocument — abort.");
                return;
            }
            Document doc = uidoc.Document;
            View activeView = uidoc.ActiveView;

            if (SelectedCatIds.Count == 0)
            {
                DimProActions.Log("CenterToCenter: SelectedCatIds is empty — abort (no categories checked).");
                return;
            }
            DimProActions.Log($"CenterToCenter: view='{activeView?.Name}', SelectedCatIds=[{string.Join(",", SelectedCatIds)}]");

            bool showPalette;
            // Raise Revit's main window for the pick.
            try
            {
                // Any failure to get the handle or focus the window is swallowed, and the pick
                // goes ahead anyway.
                IntPtr revitHwnd = app.MainWindowHandle;
                if (revitHwnd != IntPtr.Zero)
                {
                    SetForegroundWindow(revitHwnd);
                }
            }
            catch
            {
            }

            // Stays true on every path except ESC during the element pick, and that value decides
            // what the finally block does.
            showPalette = true;
            try
            {
                // ---------------- Step 1: pick elements, ENTER to finish ----------------
                IList<Reference> refs;
                try
                {
                    refs = uidoc.Selection.PickObjects(
                        ObjectType.Element,
                        new DimProCategoryFilter(doc, SelectedCatIds),
                        "DIM PRO — select elements → ENTER when done  |  ESC to cancel");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    DimProActions.Log("CenterToCenter: element pick cancelled (ESC).");
                    showPalette = false;
                    return;
                }

                DimProActions.Log($"CenterToCenter: picked {refs.Count} reference(s).");
                // Fewer than two picks ends the pass with a message, but showPalette is still
                // true, so SelfEvent is raised.
                if (refs.Count < 2)
                {
                    DimProActions.Log("CenterToCenter: fewer than 2 elements picked — aborting with message.");
                    DrabebexMsg.Task("Dim Pro", "Select at least 2 elements.");
                    return;
                }

                List<Element> elements = refs.Select(r => doc.GetElement(r)).ToList();
                DimProActions.Log("CenterToCenter: elements = " + string.Join(", ",
                    elements.Select(e => $"{e?.Category?.Name}#{Util.EidVal(e.Id)}")));

                // ---------------- Step 2: pick dim-line point (ESC to cancel) ----------------
                XYZ dimPt;
                try
                {
                    dimPt = uidoc.Selection.PickPoint(
                        ObjectSnapTypes.None,
                        "DIM PRO — click to place dimension line  |  ESC to cancel");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    DimProActions.Log("CenterToCenter: dim-point pick cancelled (ESC).");
                    // ESC here leaves showPalette true, so unlike an element-pick cancel, the
                    // finally block raises SelfEvent.
                    return;
                }

                DimProActions.Log($"CenterToCenter: dimPt=({dimPt.X:F3},{dimPt.Y:F3},{dimPt.Z:F3})");

                // ---------------- Transaction 1: create references + dimension ----------------
                string err = null;
                List<ElementId> toDelete = null;
                using (Transaction tx = new Transaction(doc, "Dim Pro: Center-to-Center"))
                {
                    tx.Start();
                    // The chosen method returns null or an error message and fills toDelete with
                    // the temporary ids it created; the transaction commits in both cases.
                    err = UseAligned
                        ? DimProActions.CreateDimensionsAligned(doc, activeView, elements, dimPt, out toDelete)
                        : DimProActions.CreateDimensions(doc, activeView, elements, dimPt, out toDelete);
                    var status = tx.Commit();
                    DimProActions.Log($"CenterToCenter: TX1 commit status={status}, err={err ?? "<none>"}, tempIds={toDelete?.Count ?? 0}");
                }

                // ---------------- Transaction 2: delete temp reference points ----------------
                if (toDelete?.Count > 0)
                {
                    using (Transaction tx = new Transaction(doc, "Dim Pro: Cleanup"))
                    {
                        tx.Start();
                        foreach (var id in toDelete)
                        {
                            // Each delete is tried on its own so one failing id does not stop the
                            // rest; the logged count is the list size, not the number of
                            // successful deletes.
                            try { doc.Delete(id); } catch { /* best effort */ }
                        }
                        var status = tx.Commit();
                        DimProActions.Log($"CenterToCenter: TX2 cleanup commit status={status}, deleted {toDelete.Count} temp id(s).");
                    }
                }

                // The error is reported only after cleanup, so temporary elements are removed even
                // when dimensioning failed.
                if (err != null)
                {
                    DimProActions.Log("CenterToCenter: showing error to user: " + err);
                    DrabebexMsg.Fail("Dim Pro", err);
                    return;
                }
                DimProActions.Log("CenterToCenter: dimension created successfully.");
            }
            finally
            {
                DimProActions.Log("=== CenterToCenter: Execute end ===");
                if (showPalette && SelfEvent != null) { SelfEvent.Raise(); }
                else
                {
                    var w = DimProPalette.ActiveWindow;
                    // Dispatcher.Invoke runs Show on the window's own UI thread, and ActiveWindow
                    // is read again there.
                    w?.Dispatcher.Invoke(() => { DimProPalette.ActiveWindow?.Show(); });
                }
            }
        }
    }
}
