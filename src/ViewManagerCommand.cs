/*
 * Opens the view manager window for the active document and blocks until it closes. Execute wraps
 * ExecuteCore in an outer guard that maps cancellation to Cancelled and passes any escaping
 * exception to DrabebexSafe.Fail. ExecuteCore shows a message and cancels when no document is
 * open; its own catch reports other errors in a dialog and returns Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>
    /// View Manager command: opens the view manager window for the active document.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ViewManagerCommand : IExternalCommand
    {
        /// <summary>
        /// The command's icon image, stored as a Base64-encoded string.
        /// </summary>
        public const string IconBase64 =
            "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAkklEQVR42mNgGAUDDBjRBbwm3PxPDYO3FagzEqOOaaBDgIVSH1AagoM3BEj1EbkhNvhDgJAPKc01Ax4Cow5goVX+Hj4hQG7+Hn5pgNJ6AVdIDu4QIDXlk5NeqBYFMMtJdQTOFhE5viElxGDmD+00QI0ygqrZEN1BxGRDFmr7kNQ0NHjTAK1qP7oWxbSuyEYBVQAAuws5hfap5TgAAAAASUVORK5CYII=";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A Revit cancellation becomes Cancelled rather than a failure; anything else escaping
            // ExecuteCore goes to the shared failure helper.
            try { return ExecuteCore(commandData, ref message, elements); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uidoc = commandData.Application.ActiveUIDocument;
                // ActiveUIDocument is null when no project is open, and the null-conditional check
                // covers that case as well as a missing document.
                if (uidoc?.Document == null)
                {
                    DrabebexMsg.Task("DRABEBEX – View Manager", "No active Revit document found.");
                    return Result.Cancelled;
                }
                var win = new ViewManagerWindow(uidoc.Document);
                // ShowDialog blocks until the window closes. With manual transaction mode, any
                // model changes must run in transactions the window opens itself.
                win.ShowDialog();
                // Succeeded is returned however the window was closed, including when nothing was
                // applied.
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                DrabebexMsg.Task(
                    "DRABEBEX – View Manager",
                    "Unexpected error:\n" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
