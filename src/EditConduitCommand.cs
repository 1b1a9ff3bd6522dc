using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    /// <summary>Edit Conduit: opens the edit window; its operations run in EditConduitEngine.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class EditConduitCommand : IExternalCommand
    {
        private static EditConduitWindow _win;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (_win != null) { try { _win.Activate(); return Result.Succeeded; } catch { _win = null; } }
                Document doc = commandData.Application.ActiveUIDocument.Document;
                var win = new EditConduitWindow();
                var handler = new Handler { Win = win, DocTitle = doc.Title };
                ExternalEvent ev = ExternalEvent.Create(handler);
                win.RunRequested = () => ev.Raise();
                win.Closed += (s, e) => { _win = null; try { ev.Dispose(); } catch { } };
                new System.Windows.Interop.WindowInteropHelper(win).Owner = commandData.Application.MainWindowHandle;
                _win = win;
                win.Show();
                return Result.Succeeded;
            }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        /// <summary>Runs the window's operation where Revit allows edits.</summary>
        private class Handler : IExternalEventHandler
        {
            public EditConduitWindow Win;
            public string DocTitle;
            public void Execute(UIApplication app)
            {
                try
                {
                    UIDocument uidoc = app.ActiveUIDocument;
                    if (uidoc == null) return;
                    if (DocTitle != null && uidoc.Document.Title != DocTitle)
                    {
                        DrabebexMsg.Task("DRABEBEX - Edit Conduit", "The window was opened in the project \"" + DocTitle + "\". Switch back to it, or close the window and open Edit Conduit again here.");
                        return;
                    }
                    EditConduitEngine.EditRun(uidoc, uidoc.Document, Win);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                catch (Exception ex) { DrabebexMsg.Task("DRABEBEX - Edit Conduit", ex.Message); }
                finally { Win.SetBusy(false); }
            }
            public string GetName() { return "DRABEBEX Edit Conduit"; }
        }
    }

    /// <summary>Allows conduits and conduit fittings.</summary>
    public class CondOrFitFilter : ISelectionFilter
    {
        public bool AllowElement(Element e)
        {
            if (e == null || e.Category == null) return false;
            long v = Util.EidVal(e.Category.Id);
            return v == (long)BuiltInCategory.OST_Conduit || v == (long)BuiltInCategory.OST_ConduitFitting;
        }
        public bool AllowReference(Reference r, XYZ p) { return false; }
    }

    /// <summary>Allows conduits only.</summary>
    public class CondPickFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) { return e is Autodesk.Revit.DB.Electrical.Conduit; }
        public bool AllowReference(Reference r, XYZ p) { return false; }
    }
}
