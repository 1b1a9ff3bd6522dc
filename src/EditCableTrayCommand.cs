using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>Edit Cable Tray: opens the edit window; its operations run through EditCtHandler.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class EditCableTrayCommand : IExternalCommand
    {
        private static EditCableTrayWindow _win;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (_win != null) { try { _win.Activate(); return Result.Succeeded; } catch { _win = null; } }
                Document doc = commandData.Application.ActiveUIDocument.Document;
                var win = new EditCableTrayWindow();
                var handler = new EditCtHandler { Win = win, DocTitle = doc.Title };
                ExternalEvent ev = ExternalEvent.Create(handler);
                win.RunRequested = () => { win.SetBusy(true); ev.Raise(); };
                win.Closed += (s, e) => { _win = null; try { ev.Dispose(); } catch { } };
                if (doc.ActiveView is ViewPlan plan && plan.GenLevel != null) win.SetLevel(plan.GenLevel.Name);
                new System.Windows.Interop.WindowInteropHelper(win).Owner = commandData.Application.MainWindowHandle;
                _win = win;
                win.Show();
                return Result.Succeeded;
            }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }
    }
}
