/*
 * Registers the connection panel as a dockable pane docked at the bottom, and lets the UI
 * application be passed on to it once created.
 */
using Autodesk.Revit.UI;
using System.Windows.Controls;

namespace DRABEBEX
{
    // ══════════════════════════════════════════════════════════════
    // DOCKABLE PANE PROVIDER (Chỉ để đăng ký panel)
    // ══════════════════════════════════════════════════════════════
    public class ConnectByBoundaryPaneProvider : IDockablePaneProvider
    {
        private ConnectByBoundaryPanel _panel;

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            _panel = new ConnectByBoundaryPanel();
            data.FrameworkElement = _panel;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Bottom
            };
        }

        public void SetApplication(UIApplication uiapp)
        {
            // When SetupDockablePane has not yet created the panel, this call does nothing.
            _panel?.SetApplication(uiapp);
        }
    }
}
