/*
 * Opens a single Leader Tools palette, or brings the existing one forward when
 * LeaderToolsPalette.ActiveWindow is set. A new palette gets its own handler and an ExternalEvent
 * wrapping it, is owned by Revit's main window when its handle is non-zero, and is shown modeless
 * so the command returns at once.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Windows.Interop;

namespace DRABEBEX
{
    /// Opens the Leader Tools palette. Re-activates if already open.
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class LeaderToolsPaletteCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // Revit's OperationCanceledException becomes Result.Cancelled; any other exception is
            // passed to DrabebexSafe.Fail along with msg.
            try { return ExecuteCore(cd, ref msg, els); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref msg); }
        }

        private Result ExecuteCore(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            if (LeaderToolsPalette.ActiveWindow != null)
            {
                try { LeaderToolsPalette.ActiveWindow.Activate(); } catch { }
                return Result.Succeeded;
            }

            var uiApp = cd.Application;
            var handler = new LeaderToolsHandler(uiApp);
            // ExternalEvent.Create must be called inside an API context such as this command,
            // which is why it is created here and not by the palette.
            var ext = ExternalEvent.Create(handler);
            var win = new LeaderToolsPalette(ext, handler);

            var revitHwnd = uiApp.MainWindowHandle;
            if (revitHwnd != IntPtr.Zero)
                new WindowInteropHelper(win) { Owner = revitHwnd };

            win.Show();
            return Result.Succeeded;
        }
    }
}
