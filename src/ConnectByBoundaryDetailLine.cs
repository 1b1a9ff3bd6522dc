/*
 * Runs the boundary-connection tool as a standalone Revit command. Execute delegates to
 * ExecuteCore, which builds a ConnectByBoundaryPanel.StandaloneRunner from the UI application and
 * runs it. User cancellation is rethrown by ExecuteCore and becomes Result.Cancelled in Execute.
 * Any other exception inside ExecuteCore puts its text into message and returns Result.Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    // ══════════════════════════════════════════════════════════════
    // ENTRY POINT: External Command
    // ══════════════════════════════════════════════════════════════
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class ConnectByBoundaryDetailLine : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                return ExecuteCore(commandData, ref message, elements);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {

                return Result.Cancelled;
            }
            catch (System.Exception ex)
            {
                // Hands any exception that escapes ExecuteCore's own handling to the shared
                // DrabebexSafe helper, along with the command's class name and message by
                // reference.
                return DrabebexSafe.Fail(GetType().Name, ex, ref message);
            }
        }
        private Result ExecuteCore(
          ExternalCommandData commandData,
          ref string message,
          ElementSet elements)
        {
            try
            {
                var runner = new ConnectByBoundaryPanel.StandaloneRunner(commandData.Application);
                runner.Run();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Rethrown rather than handled here, so the outer Execute turns it into
                // Result.Cancelled instead of this method's Result.Failed branch.
                throw;
            }
            catch (System.Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
