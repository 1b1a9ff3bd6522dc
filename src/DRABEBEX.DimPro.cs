/*
 * Implements a Revit external command that opens one modeless dimensioning palette and wires four
 * ExternalEvent handlers for it to raise. It also defines the handler that lists the model
 * categories in the active view. Execute wraps ExecuteCore so that a Revit cancellation becomes
 * Result.Cancelled and any other exception goes to DrabebexSafe.Fail. The static
 * DimProPalette.ActiveWindow is the shared state: the command checks it to avoid opening a second
 * palette. The refresh handler uses it to hand its results back on the palette's dispatcher.
 */
#nullable disable warnings

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Color = System.Windows.Media.Color;

namespace DRABEBEX
{
    /// <summary>
    /// Manual mode means Revit opens no transaction around this command, so any model change has to
    /// start its own transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DimProCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            try
            {
                return ExecuteCore(cd, ref msg, els);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation, such as the user aborting an operation, is reported as
                // Cancelled rather than as a failure.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Every other exception is passed to DrabebexSafe.Fail with this class's name, and
                // its Result is returned unchanged.
                return DrabebexSafe.Fail(GetType().Name, ex, ref msg);
            }
        }

        private Result ExecuteCore(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // Single-instance guard: a second command launch just re-activates the existing window.
            if (DimProPalette.ActiveWindow != null)
            {
                DimProActions.Log("Command: palette already open — activating existing window.");
                // Any exception from Activate is swallowed, so the command still reports success.
                try { DimProPalette.ActiveWindow.Activate(); } catch { }
                return Result.Succeeded;
            }

            DimProActions.Log("Command: opening new Dim Pro palette.");
            UIApplication uiApp = cd.Application;

            // Wire up the Revit ExternalEvents before showing the palette.
            DimProHandler automHandler = new DimProHandler(uiApp);
            ExternalEvent automEvt = ExternalEvent.Create(automHandler);
            // The event can only be created from an existing handler, so the handler gets its own
            // event afterwards through SelfEvent.
            automHandler.SelfEvent = automEvt;

            DimBetweenHandler betweenHandler = new DimBetweenHandler(uiApp);
            ExternalEvent betweenEvt = ExternalEvent.Create(betweenHandler);
            betweenHandler.SelfEvent = betweenEvt;

            DimProRefreshHandler refreshHandler = new DimProRefreshHandler(uiApp);
            // The refresh and no-dimension handlers are not given their own events.
            ExternalEvent refreshEvt = ExternalEvent.Create(refreshHandler);

            // "No dimension" module — scan for elements without dimensions.
            NoDimScanHandler noDimHandler = new NoDimScanHandler();
            ExternalEvent noDimEvt = ExternalEvent.Create(noDimHandler);

            // The palette receives each event with its handler, so code in the modeless window can
            // queue work that Revit runs later in an API context.
            DimProPalette palette = new DimProPalette(automEvt, automHandler,
                                                      betweenEvt, betweenHandler,
                                                      refreshEvt, refreshHandler,
                                                      uiApp.MainWindowHandle,
                                                      noDimEvt, noDimHandler);

            // Parent the owned window to Revit so focus moves correctly.
            IntPtr hwndRevit = uiApp.MainWindowHandle;
            if (hwndRevit != IntPtr.Zero)
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(palette);
                // Revit's main window is a Win32 handle rather than a WPF Window, so ownership is
                // set through WindowInteropHelper. When the handle is zero, the palette is shown
                // without an owner.
                helper.Owner = hwndRevit;
            }

            // Show rather than ShowDialog keeps the palette modeless, so the command returns while
            // the window stays open.
            palette.Show();
            return Result.Succeeded;
        }
    }

    public class DimProRefreshHandler : IExternalEventHandler
    {
        private readonly UIApplication _uiApp;

        public DimProRefreshHandler(UIApplication uiApp)
        {
            _uiApp = uiApp;
        }

        public string GetName() => "DimProRefreshHandler";

        public void Execute(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            // Without an active document or view, the handler logs and returns, and the palette is
            // left as it was.
            if (uidoc == null) { DimProActions.Log("RefreshHandler: no ActiveUIDocument — abort."); return; }

            var doc  = uidoc.Document;
            var view = uidoc.ActiveView;
            if (view == null) { DimProActions.Log("RefreshHandler: no ActiveView — abort."); return; }

            // Scan the view's category usage — modelless, no modal selection.
            var cat = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .ToElements();

            // Keeps only model-category elements that have a Location, then collapses them to one
            // entry per category id, named after the first element in each group. For example, 12
            // walls and 3 doors give two entries.
            var catMap = cat
                .Where(e => e?.Category != null && e.Category.CategoryType == CategoryType.Model && e.Location != null)
                .GroupBy(e => (int)Util.EidVal(e.Category.Id))
                .ToDictionary(g => g.Key, g => g.First().Category.Name);

            // Sort alphabetically so dropdown order is stable across scans.
            var sortedMap = catMap
                .OrderBy(kv => kv.Value)
                .ToDictionary(kv => kv.Key, kv => kv.Value);

            // The log line lists the category names in their sorted order.
            DimProActions.Log("RefreshHandler: view='" + view.Name + "' found " + sortedMap.Count + " dimensionable categories: " + string.Join(", ", sortedMap.Values));

            // Marshal the refresh back onto the palette's own dispatcher.
            DimProPalette.ActiveWindow?.Dispatcher.Invoke(() =>
            {
                // Invoke runs synchronously on the palette's UI thread. ActiveWindow is checked
                // again inside because the palette may have closed by then. The palette's current
                // category ids are passed along, or an empty set if there are none.
                DimProPalette.ActiveWindow?.RefreshCategories(sortedMap, DimProPalette.ActiveWindow?.CurrentSelectedCatIds ?? new HashSet<int>());
            });
        }
    }
}
