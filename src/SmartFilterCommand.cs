/*
 * Opens the Smart Filter window as a modeless window owned by Revit's main window, keeping at most
 * one open. A second run brings the open window to the front instead of building another, and the
 * static field holds that window until it closes.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>Smart Filter: opens the window (one at a time); its Revit work runs through its external event.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SmartFilterCommand : IExternalCommand
    {
        private static SmartFilterWindow _win;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (_win != null && _win.IsLoaded) { _win.Activate(); return Result.Succeeded; }
                _win = new SmartFilterWindow(commandData.Application);
                new System.Windows.Interop.WindowInteropHelper(_win).Owner = commandData.Application.MainWindowHandle;
                // Clearing the field on close lets the next run build a fresh window instead of
                // trying to activate a closed one.
                _win.Closed += (s, e) => _win = null;
                _win.Show();
                return Result.Succeeded;
            }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }
    }
}
