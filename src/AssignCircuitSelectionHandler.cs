using System.Collections.Generic;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    /// <summary>External event handler that runs inside Revit's API context
    /// (needed to call the Revit API from a modeless WPF window) — reads the
    /// current selection's existing circuit/panel assignment and, when the
    /// <see cref="Window"/> is in change mode, collects the circuits for the
    /// change list; marshals the results back to the UI thread.</summary>
    internal class AssignCircuitSelectionHandler : IExternalEventHandler
    {
        public string? CircuitResult { get; private set; }
        public string? PanelResult { get; private set; }
        public AssignCircuitModelessWindow? Window { get; set; }

        public string GetName() => "DRABEBEX AssignCircuit SelectionWatcher";

        public void Execute(UIApplication app)
        {
            // Cleared first so a failed read reports no assignment instead of the previous
            // selection's.
            CircuitResult = PanelResult = null;
            List<ChangeCircuitInfo>? chgList = null;
            try
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (doc == null) return;

                // Change-mode list build, kept in the external event so model
                // data is never read on the UI thread.
                bool changing = Window != null && Window.ChangeModeActive;
                // Change-mode circuit collection runs only while the window is in that mode;
                // otherwise chgList stays null and the list is left untouched.
                if (changing)
                    chgList = ChangeCircuitExternalEventHandler.CollectCircuits(doc, uiDoc.Selection.GetElementIds());

                DrabebexMepCompat.ReadCurrentAssignment(doc, uiDoc.Selection.GetElementIds(), out string? circuit, out string? panel);
                CircuitResult = circuit;
                PanelResult = panel;
            }
            catch { /* treat as empty */ }

            // Marshal back to the UI-thread window to update the current
            // assignment and the change list.
            var win = Window;
            // The window is captured once so it cannot become null between the check and the
            // dispatch.
            if (win != null)
            {
                var chg = chgList;
                // Posted asynchronously so Revit's API thread never waits on the UI thread; the
                // properties are read later, when the posted call runs.
                win.Dispatcher.InvokeAsync(() =>
                {
                    win.UpdateCurrentAssignment(CircuitResult, PanelResult);
                    if (chg != null) win.UpdateChangeList(chg);
                }, DispatcherPriority.Normal);
            }
        }
    }
}
