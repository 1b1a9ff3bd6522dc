using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;

namespace DRABEBEX
{
    // "Elements with no dimension" scan.
    // Modeless ExternalEvent (no Revit transaction) that runs the scan over the active view or the
    // whole project and hands the rows back to the palette.
    public class NoDimScanHandler : IExternalEventHandler
    {
        public bool WholeProject { get; set; }

        public string GetName() => "NoDimScanHandler";

        public void Execute(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null) return;

            List<NoDimRow> rows;
            // A failed scan is logged and shows as an empty list.
            try { rows = NoDimensionCommand.Scan(uidoc.Document, uidoc.ActiveView, WholeProject); }
            catch (Exception ex)
            {
                DimProActions.Log("NoDimScan failed: " + ex.Message);
                rows = new List<NoDimRow>();
            }

            // WholeProject is captured here so the rows and the flag sent to the palette match,
            // even if the property changes before the dispatcher runs.
            bool whole = WholeProject;
            DimProPalette.ActiveWindow?.Dispatcher.Invoke(() =>
            {
                DimProPalette.ActiveWindow?.SetNoDimRows(rows, uidoc, whole);
            });
        }
    }
}
