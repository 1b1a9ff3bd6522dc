using System;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>
    /// External-event bridge so the modeless panel can run Revit work on Revit's main thread.
    /// </summary>
    internal class CcActionHandler : IExternalEventHandler
    {
        public Action<UIApplication> Work;
        public void Execute(UIApplication app)
        {
            // The delegate is cleared before it runs, so each raise executes queued work at most
            // once, and work that throws is not repeated.
            var a = Work;
            Work = null;
            if (a != null) a(app);
        }
        public string GetName() { return "DRABEBEX_CableConduit_Live"; }
    }
}
