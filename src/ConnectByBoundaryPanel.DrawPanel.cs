/*
 * Opens the connect-by-boundary tool as one floating window. If the static window is still loaded
 * it is brought forward; otherwise a new panel gets the application and three external events
 * (pick-and-connect, define custom point, set UCS), is hosted in a new window, and is then shown.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Threading;

namespace DRABEBEX
{
    public partial class ConnectByBoundaryPanel
    {
        public class StandaloneRunner
        {
            private readonly UIApplication _uiapp;
            private static WiringProFloatingWindow _floatingWin;

            public StandaloneRunner(UIApplication uiapp) { _uiapp = uiapp; }

            public void Run()
            {
                // The window field is static, so calling Run again while the window is loaded
                // reuses it instead of building a second panel.
                if (_floatingWin != null && _floatingWin.IsLoaded)
                {
                    _floatingWin.Activate();
                    return;
                }

                var panel = new ConnectByBoundaryPanel();
                panel.SetApplication(_uiapp);

                var evt = ExternalEvent.Create(new PickAndConnectHandler(panel));
                panel.SetExternalEvent(evt);

                var defineEvt = ExternalEvent.Create(new DefineCustomPointHandler(panel));
                panel._defineExtEvent = defineEvt;

                var ucsEvt = ExternalEvent.Create(new SetUcsHandler(panel));
                panel._ucsExtEvent = ucsEvt;

                _floatingWin = new WiringProFloatingWindow(panel);
                panel.FloatingWindow = _floatingWin;

                var doc = _uiapp.ActiveUIDocument?.Document;
                if (doc != null)
                {
                    // The line styles offered are projection styles whose category's parent is the
                    // Lines category, passed as (name, id) pairs sorted by name; this step is
                    // skipped when no document is open.
                    var lineStyles = new FilteredElementCollector(doc)
                        .OfClass(typeof(GraphicsStyle))
                        .Cast<GraphicsStyle>()
                        .Where(gs => gs.GraphicsStyleType == GraphicsStyleType.Projection
                                  && gs.GraphicsStyleCategory?.Parent?.Id == new ElementId(BuiltInCategory.OST_Lines))
                        .OrderBy(gs => gs.Name)
                        .Select(gs => (gs.Name, gs.Id));
                    _floatingWin.SetLineStyles(lineStyles);
                }

                _floatingWin.Show();
            }
        }
    }
}
