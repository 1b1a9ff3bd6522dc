/*
 * Lets the panel's pick-and-connect routine run inside a Revit API context: when the external
 * event is raised, Execute calls OnPickAndConnect with null sender and arguments.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    public partial class ConnectByBoundaryPanel
    {
        // ===================== External Event Handlers =====================
        private class PickAndConnectHandler : IExternalEventHandler
        {
            private readonly ConnectByBoundaryPanel _panel;
            public PickAndConnectHandler(ConnectByBoundaryPanel panel) { _panel = panel; }
            public void Execute(UIApplication app) { _panel.OnPickAndConnect(null, null); }
            public string GetName() { return "ConnectByBoundary_PickAndConnect"; }
        }
    }
}
