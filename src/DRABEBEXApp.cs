/*
 * Runs as a Revit external application that sets up the plugin when Revit starts and tears it down
 * when Revit closes. OnStartup installs several UI tweaks, then picks a path: a blocking server
 * check on a fresh install, or a background update check otherwise. It then calls CheckLicense,
 * which tries a cached license, a trial, a saved key, an offline cache fallback and finally a
 * dialog, and returns Failed as soon as any gate refuses. Only after the license passes does it
 * register model updaters, build one ribbon panel of stacked buttons and split buttons, and create
 * the ExternalEvents. Those events are kept in static fields, together with the panel, so handlers
 * raised later can disable the panel and show dialogs on Revit's own thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>
    /// Revit creates this class through IExternalApplication and calls OnStartup once when the
    /// add-in loads and OnShutdown once when Revit closes. The static fields below are the only
    /// state shared with the nested handlers and with the background license task.
    /// </summary>
    public class DRABEBEXApp : IExternalApplication
    {
        /// <summary>
        /// Set in OnStartup only after the license check passes and the panel exists, so it stays
        /// null if startup stopped earlier. The handlers check for null before disabling it, and
        /// nothing in this file enables the panel again once a handler has turned it off.
        /// </summary>
        internal static RibbonPanel DrabebexPanel;
        /// <summary>
        /// Created in OnStartup around DowngradeBlockHandler. An ExternalEvent lets code that is
        /// outside a Revit API context ask Revit to run the handler on its main thread at its next
        /// idle moment. That is why these events are static and reachable from other code.
        /// </summary>
        internal static ExternalEvent BlockEvent;
        /// <summary>
        /// Wraps RevokeBlockHandler. CheckLicense's background re-check raises it through a
        /// null-conditional call, and the field is only assigned after CheckLicense returns. A
        /// re-check that finishes before that assignment therefore raises nothing.
        /// </summary>
        internal static ExternalEvent RevokeEvent;
        /// <summary>
        /// Wraps PendingMessageHandler, which reads the message and link that UpdateChecker holds
        /// in static properties at the moment the handler runs, not at the moment the event was
        /// raised.
        /// </summary>
        internal static ExternalEvent PendingMessageEvent;

        /// <summary>
        /// Disables the whole panel and tells the user to install a newer build. Unlike
        /// RevokeBlockHandler it does not clear the stored license, so only this session is blocked
        /// by it.
        /// </summary>
        private class DowngradeBlockHandler : IExternalEventHandler
        {
            /// <summary>
            /// Revit calls Execute on its main thread with a live UIApplication, so touching ribbon
            /// items here is allowed. The app argument itself is not used.
            /// </summary>
            public void Execute(UIApplication app)
            {
                if (DrabebexPanel != null)
                    DrabebexPanel.Enabled = false;
                // The panel is disabled before the message is shown, so the buttons are already
                // unusable while the text is on screen.
                DrabebexMsg.Task("DRABEBEX — Update Required",
                    "A newer version of DRABEBEX was previously activated on this machine.\n" +
                    "Please download and install the latest version to continue.");
            }
            /// <summary>
            /// Revit uses the returned string as the handler's name when it reports on the event.
            /// </summary>
            public string GetName() => "DowngradeBlock";
        }

        /// <summary>
        /// Handles a license that the server no longer accepts. It runs the same panel shutdown as
        /// the downgrade handler, but it also wipes the local license data.
        /// </summary>
        private class RevokeBlockHandler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                if (DrabebexPanel != null)
                    DrabebexPanel.Enabled = false;
                // ClearLicense runs before the message, so the local license state is already gone
                // even if the user leaves the dialog open. The background task in CheckLicense
                // also calls ClearLicense just before it raises this event, so on that path
                // ClearLicense runs twice.
                LicenseManager.ClearLicense();
                DrabebexMsg.Task("DRABEBEX — License Revoked",
                    "Your DRABEBEX license is no longer valid.\n" +
                    "The plugin has been disabled. Please contact support if you believe this is an error.");
            }
            public string GetName() => "RevokeBlock";
        }

        // Shows a pending admin message; when it carries a safe link the
        // user can open the download page from the same dialog.
        private class PendingMessageHandler : IExternalEventHandler
        {
            /// <summary>
            /// Builds a one- or two-button dialog from UpdateChecker's pending state and
            /// acknowledges the message afterwards.
            /// </summary>
            public void Execute(UIApplication app)
            {
                // Both values are read fresh on each run. A null text is shown as an empty string
                // rather than failing.
                string text = UpdateChecker.PendingMsg;
                string url = UpdateChecker.PendingUrl;
                // A link is offered only when the URL is non-blank and also passes
                // UpdateChecker.IsSafeDownloadUrl. Otherwise the dialog has just a Close button,
                // and the URL is neither shown nor opened.
                bool hasLink = !string.IsNullOrWhiteSpace(url)
                    && UpdateChecker.IsSafeDownloadUrl(url);

                // The answer is the index of the pressed button, and the code treats 0 as the
                // first label passed. With a link, index 0 is "Download update now" and index 1 is
                // "Close". Without a link, index 0 is "Close", so the answer is never used on that
                // path.
                int answer = hasLink
                    ? DrabebexMsg.Ask("DRABEBEX", "DRABEBEX", text ?? "", DrabebexMsgKind.Info,
                        "Download update now", "Close")
                    : DrabebexMsg.Ask("DRABEBEX", "DRABEBEX", text ?? "", DrabebexMsgKind.Info, "Close");

                // Both conditions are needed. Without the hasLink test, pressing the lone Close
                // button (index 0) on the no-link dialog would try to start an empty or unchecked
                // URL.
                if (hasLink && answer == 0)
                {
                    // Generic download link — opened by the user's own browser.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }

                // The message is acknowledged whichever button was chosen. If Process.Start
                // throws, this line is skipped and the exception leaves Execute before the
                // acknowledgement.
                UpdateChecker.AckPendingMessage();
            }
            /// <summary>
            /// Name Revit uses to identify this handler.
            /// </summary>
            public string GetName() => "PendingMessage";
        }

        /// <summary>
        /// Order matters. UI tweaks come first, then the install/update check, then the license
        /// gate, then the updaters, the ribbon and the events. Returning Result.Failed at either
        /// gate means no updater is registered and no button is added.
        /// </summary>
        public Result OnStartup(UIControlledApplication app)
        {
            // Sets the 16 px image on item idx of a stacked row, but only when that item is a
            // PushButton. A split button, a null list or an index past the end is skipped
            // silently. For example, SetSmallIcon(row1, 1, icon) does nothing because row1[1] is
            // the Connect split button, which gets its image separately.
            void SetSmallIcon(IList<RibbonItem> items, int idx, string icon)
            {
                if (items != null && idx < items.Count && items[idx] is PushButton button)
                    button.Image = B64Image(icon, 16);
            }

            // Each installer has its own try/catch, so one that throws does not stop the others or
            // block startup. Any failure is lost without a trace.
            try { DrabebexResizeAll.Install(); } catch { }

            try { DrabebexTitleBar.Install(); } catch { }

            try { DrabebexDarkHeaders.Install(); } catch { }

            try { DrabebexDarkSliders.Install(); } catch { }

            // ---- Fresh install: ask the server before activation,
            //      otherwise run the non-blocking update check ----
            var trialPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "trial.dat");
            var keyCachePath = LicenseManager.CacheFilePath;

            try
            {
                // A fresh install means none of the three files exists: no trial.dat, no license
                // cache and no key file. Only then does startup wait on the server before showing
                // any license UI. Any one of the files being present sends startup down the
                // non-blocking branch instead.
                if (!File.Exists(trialPath) && !File.Exists(keyCachePath) && !File.Exists(LicenseManager.KeyFilePath))
                {
                    // A false answer stops the load outright. CheckLicense is never reached and
                    // the ribbon is never built.
                    if (!UpdateChecker.CheckBeforeActivation())
                        return Result.Failed;
                }
                else
                {
                    // Non-blocking update check — show a popup if a newer version is available
                    UpdateChecker.CheckOnStartupAsync(showUpToDate: false);
                }
            }
            catch { }

            // Failed is returned before any updater, tab or button is created, so a refused
            // license leaves Revit with no plugin UI at all.
            if (!CheckLicense())
                return Result.Failed;

            // ---- Updater registrations ----
            WorksetUpdater.Register(app.ActiveAddInId);
            SldPanelCircuitSyncUpdater.Register(app.ActiveAddInId);
            // Guarded the same way as the UI installers: a failure in these two skips only that
            // feature and lets startup continue.
            try { CtLabelUpdater.Register(app.ActiveAddInId); } catch { }
            try { CtEquipLock.Init(app); } catch { }

            // ---- Ribbon tab "DRABEBEX" ----
            try { app.CreateRibbonTab("DRABEBEX"); } catch { /* already exists */ }

            RibbonPanel panel;
            // CreateRibbonPanel throws if the tab already holds a panel with this name. The
            // fallback then takes the first panel on the tab, whatever it is called, and First()
            // throws if the tab has no panels at all.
            try { panel = app.CreateRibbonPanel("DRABEBEX", "DRABEBEX"); }
            catch { panel = app.GetRibbonPanels("DRABEBEX").First(); }

            // Published only after a panel has been obtained, so the handlers never see a
            // half-created panel. It stays null on every path that returned early above.
            DrabebexPanel = panel;

            // ---- ExternalEvent handlers ----
            BlockEvent = ExternalEvent.Create(new DowngradeBlockHandler());
            RevokeEvent = ExternalEvent.Create(new RevokeBlockHandler());
            PendingMessageEvent = ExternalEvent.Create(new PendingMessageHandler());

            // Every PushButtonData below points at this same assembly file. When a button is
            // pressed, Revit loads the class named in the fourth argument from this file.
            string dllPath = typeof(DRABEBEXApp).Assembly.Location;

            // ---- First-run-after-update notice ----
            UpdateChecker.NotifyIfJustUpdated();

            // ---- Periodic seat ping while running ----
            UpdateChecker.StartPeriodicPing();

            // ---- Tools row 1 ----
            var convertLinesCmd = new PushButtonData(
                "ConvertToConduit", "Convert Lines", dllPath,
                "DRABEBEX.ConvertToConduitCommand");
            convertLinesCmd.ToolTip = "Convert Detail Lines to Conduit";

            var connectCmd = new PushButtonData(
                "ConnectToElement", "Connect", dllPath,
                "DRABEBEX.ConnectToElementCommand");
            connectCmd.ToolTip = "Connect conduit to any element";

            // A "\n" in a label breaks it over two lines where Revit shows the text under a large
            // icon.
            var editConduitCmd = new PushButtonData(
                "EditConduit", "Edit\nConduit", dllPath,
                "DRABEBEX.EditConduitCommand");
            editConduitCmd.ToolTip = "Edit Conduit -- pick a part of the conduit and change its DIAMETER / BOTTOM (fittings too), or make one conduit go OVER / UNDER another conduit (or equipment, or a typed elevation) with sloped legs, only where you need it.";

            // A SplitButtonData is only a placeholder in a stacked row. Its drop-down members are
            // attached after AddStackedItems returns the real SplitButton, through AddPushButton
            // with connectCmd and editConduitCmd.
            var convertConnectGroup = new SplitButtonData("ConduitConnectGroup", "Connect");
            var overkillCmd = new PushButtonData(
                "Overkill", "Overkill", dllPath,
                "DRABEBEX.OverkillCommand");
            overkillCmd.ToolTip = "Remove duplicate / overlapping lines, conduits, and curves (AutoCAD-style OVERKILL)";

            var cadToDetailCmd = new PushButtonData(
                "CadToDetailLine", "CAD → Detail", dllPath,
                "DRABEBEX.CadToDetailLineCommand");
            cadToDetailCmd.ToolTip = "Convert CAD Import POLYLINE/LINE segments to Detail Lines, filtered by layer";

            var wireToDetailCmd = new PushButtonData(
                "WireToDetailLine", "Wire → Detail", dllPath,
                "DRABEBEX.WireToDetailLineCommand");
            wireToDetailCmd.ToolTip = "Convert Electrical Wires to straight Detail Lines (start → end point)";

            var detailToWireCmd = new PushButtonData(
                "DetailToChamferedWire", "Detail → Wire", dllPath,
                "DRABEBEX.DetailToChamferedWireCommand");
            detailToWireCmd.ToolTip = "Convert Detail Lines to Chamfered Wire elements";

            // Placeholder whose members, Wire → Detail and Detail → Wire, are attached to the
            // returned SplitButton in the STACK 2 block.
            var wireDetailGroup = new SplitButtonData("WireDetailGroup", "Wire ⇄ Detail");

            var filletCmd = new PushButtonData(
                "FilletDetailLines", "Fillet\nLines", dllPath,
                "DRABEBEX.FilletDetailLinesCommand");
            filletCmd.ToolTip = "Fillet all corners where selected Detail Lines meet (trim + arc)";

            var filletRadiusCmd = new PushButtonData(
                "FilletRadius", "Fillet\nRadius", dllPath,
                "DRABEBEX.SetFilletRadiusCommand");
            filletRadiusCmd.ToolTip = "Set the radius used by Fillet Pick (saved and reused until you change it here again).";

            var interactiveFilletCmd = new PushButtonData(
                "InteractiveFillet", "Fillet\nPick", dllPath,
                "DRABEBEX.InteractiveFilletCommand");
            interactiveFilletCmd.ToolTip = "Pick two Detail Lines one by one and apply a fillet arc using the last saved radius. Repeats until Escape.";

            // Placeholder for the three fillet commands, which are attached in the order Fillet
            // Lines, Fillet Radius, Fillet Pick.
            var filletGroup = new SplitButtonData("FilletGroup", "Fillet");

            var homeRunCmd = new PushButtonData(
                "HomeRun", "Home Run", dllPath,
                "DRABEBEX.HomeRunCommand");
            homeRunCmd.ToolTip = "Pick a HOME RUN detail line, set offset, then pick branch endpoints — draws parallel branch lines centred on the HOME RUN";

            // The class name string has no "Command" suffix, unlike most others. It is still only
            // a name, and nothing in this file checks at startup that a matching command class
            // exists in the assembly.
            var wiringProCmd = new PushButtonData(
                "WiringPro", "Wiring Pro", dllPath,
                "DRABEBEX.ConnectByBoundaryDetailLine");
            wiringProCmd.ToolTip = "Connect fixtures inside a boundary using Detail Lines — draws wiring connections by boundary selection";


            var assignTypeWorksetCmd = new PushButtonData(
                "AssignToTypeWorkset", "Assign Workset", dllPath,
                "DRABEBEX.AssignToTypeWorksetCommand");
            assignTypeWorksetCmd.ToolTip = "Assign all MEP elements to the Workset that matches their Type name";

            var assignCircuitCmd = new PushButtonData(
                "AssignCircuitNumber", "Circuit Number", dllPath,
                "DRABEBEX.AssignCircuitNumberCommand");
            assignCircuitCmd.ToolTip = "Assign: create circuit + DRABEBEX Circuit Number on selected elements.  Change Panel: move several existing circuits to a new panel / number.";

            var distributeCmd = new PushButtonData(
                "DistributeElements", "Distribute", dllPath,
                "DRABEBEX.DistributeElementsCommand");
            distributeCmd.ToolTip = "Distribute selected elements on a grid (x / 2x spacing) inside a picked boundary rectangle";

            var switchLabelCmd = new PushButtonData(
                "SwitchLabel", "Switch Label", dllPath,
                "DRABEBEX.SwitchLabelCommand");
            switchLabelCmd.ToolTip = "Assign DRABEBEX SWITCH LABEL to Lighting Fixtures / Devices (A→Z, sequential)";

            var tagLeaderToolsCmd = new PushButtonData(
                "LeaderToolsPalette", "Tag & Leader", dllPath,
                "DRABEBEX.LeaderToolsPaletteCommand");
            tagLeaderToolsCmd.ToolTip = "Open the Tag & Leader Tools palette — Align Heads, Reverse Justification, Mirror, Arrow Type, Horizontal, Vertical";

            var showElementHostsCmd = new PushButtonData(
                "ShowElementHosts", "Show Hosts", dllPath,
                "DRABEBEX.ShowElementHostsCommand");
            showElementHostsCmd.ToolTip = "List the Host of every element that can have one (View or Whole Project) in a table";

            var junctionBoxCmd = new PushButtonData(
                "AddJunctionBox", "Junction Box", dllPath,
                "DRABEBEX.AddJunctionBoxCommand");
            junctionBoxCmd.ToolTip = "Place a Junction Box family instance on the host ceiling/surface of every Lighting Fixture in scope (Active View / Whole Project / Selection)";

            var alignToFamilyCmd = new PushButtonData(
                "AlignToFamily", "Align Family", dllPath,
                "DRABEBEX.AlignToFamilyCommand");
            alignToFamilyCmd.ToolTip = "Pick a Family Instance — breaks all Detail Lines that pass through its 2D bounding box, removing the portion inside";

            var alignedSectionCmd = new PushButtonData(
                "AlignedSection", "Section", dllPath,
                "DRABEBEX.AlignedSectionCommand");
            alignedSectionCmd.ToolTip = "From a plan: pick the start point, the end point and the depth (far clip offset) on screen - the Section View is created with exactly that depth and opened right away, even if sections are hidden. From a section / elevation: pick two points on a surface to create a section aligned to it.";

            var lineCutterCmd = new PushButtonData(
                "LineCutter", "Line Cutter", dllPath,
                "DRABEBEX.LineCutterCommand");
            lineCutterCmd.ToolTip = "Pick a reference Detail Line, then pick crossing lines one by one. Each crossing line is split at the intersection: the gap segment is removed and a break symbol (zigzag ticks) is drawn at both cut ends.";

            var clashDetectionCmd = new PushButtonData(
                "ClashDetection", "Clash Detect", dllPath,
                "DRABEBEX.ClashDetectionCommand");
            clashDetectionCmd.ToolTip = "Choose Active View or Whole Project, then check every model element against every other for real 3D geometry overlap and highlight all clashing elements in red.";

            var quantityTakeoffCmd = new PushButtonData(
                "QuantityTakeoff", "Qty Takeoff", dllPath,
                "DRABEBEX.QuantityTakeoffCommand");
            quantityTakeoffCmd.ToolTip = "Pick a Category (Active View or Whole Project) and count its elements grouped by Level → Family → Type";

            var sectionBoxCmd = new PushButtonData(
                "View3DBox", "3D View", dllPath,
                "DRABEBEX.View3DBoxCommand");
            sectionBoxCmd.ToolTip = "From a plan, section or elevation: drag a rectangle on the screen and the 3D section box is created and shown right away. The next run reuses and moves the same 3D view.";

            var exporterCmd = new PushButtonData(
                "DrabebexExporterNative", "Exporter", dllPath,
                "DRABEBEX.DrabebexExporterCommand");
            exporterCmd.ToolTip = "Batch export sheets to PDF / DWG / DWF / Images, or the model to IFC (native Revit API — no pyRevit needed)";

            var matchTypeCmd = new PushButtonData(
                "MatchTypeSelect", "Match Type", dllPath,
                "DRABEBEX.MatchTypeSelectCommand");
            matchTypeCmd.ToolTip = "Select seed elements → run → draw a box → selects all elements of the same Family Type inside the box (Active View)";

            var dimProCmd = new PushButtonData(
                "DimPro", "Dim Pro", dllPath,
                "DRABEBEX.DimProCommand");
            dimProCmd.ToolTip = "Select categories, pick elements, pick dimension line position — creates center-to-center dimensions";

            var scheduleExportCmd = new PushButtonData(
                "ScheduleExport", "Export\nSchedules", dllPath,
                "DRABEBEX.ScheduleExportCommand");
            scheduleExportCmd.ToolTip = "Export one or more Revit schedules to an Excel workbook (.xlsx)";

            var dynamicExportCmd = new PushButtonData(
                "ScheduleDynamicExport", "Dynamic\nExport", dllPath,
                "DRABEBEX.ScheduleDynamicExportCommand");
            dynamicExportCmd.ToolTip = "Export schedules to Excel with element metadata — edit values then Import Back to write them to Revit parameters";

            var dynamicImportCmd = new PushButtonData(
                "ScheduleDynamicImport", "Import\nBack", dllPath,
                "DRABEBEX.ScheduleDynamicImportCommand");
            dynamicImportCmd.ToolTip = "Import an edited Dynamic-Link Excel file and write the changed values back to Revit element parameters";

            var importExcelCmd = new PushButtonData(
                "ImportExcelAsSchedule", "Import\nSchedules", dllPath,
                "DRABEBEX.ImportExcelAsScheduleCommand");
            importExcelCmd.ToolTip = "Import a new Excel file and create a matching Revit schedule from it";

            // Placeholder whose four members are attached in the order Export, Dynamic Export,
            // Import Back, Import Schedules. That order is the order of the drop-down.
            var scheduleExcelGroup = new SplitButtonData("ScheduleExcel", "Schedule Excel");

            var writeWireInfoCmd = new PushButtonData(
                "WriteWireInfoToConduit", "Write Wire Info", dllPath,
                "DRABEBEX.WriteWireInfoToConduit");
            writeWireInfoCmd.ToolTip = "Pick one or more Conduit segments — each segment's full connected run (through elbows/fittings) is traversed automatically; choose cables from the catalog with a quantity for each, and create that many Wire elements along the conduit path; also updates the 'Wire Info' shared parameter";

            var editCableCatalogCmd = new PushButtonData(
                "EditCableCatalog", "Edit Catalog", dllPath,
                "DRABEBEX.EditCableCatalogCommand");
            editCableCatalogCmd.ToolTip = "Add, edit, or delete cable definitions (Size / Material / Insulation / Display Name) used by Write Wire Info";

            // Placeholder for Write Wire Info and Edit Catalog, which are attached in that order.
            var cableCatalogGroup = new SplitButtonData("CableCatalogGroup", "Cable Catalog");

            var addViewsCmd = new PushButtonData(
                "AddViewsAndSheets", "View Manager", dllPath,
                "DRABEBEX.ViewManagerCommand");
            addViewsCmd.ToolTip = "Manage Views, View Templates, Template Transfer and View Range in one window";

            var sheetManagerCmd = new PushButtonData(
                "DrabebexSheetGen", "Sheet Creator", dllPath,
                "DRABEBEX.DrabebexSheetGenCommand");
            sheetManagerCmd.ToolTip = "DRABEBEX Sheet Creator — create sheets, assign views & manage revisions";

            var panelSldCmd = new PushButtonData(
                "PanelSLD", "Panel SLD", dllPath,
                "DRABEBEX.PanelSLDCommand");
            panelSldCmd.ToolTip = "Draw the single line diagram of the selected panel in a new drafting view";

            var cableConduitCmd = new PushButtonData(
                "CableConduit", "Cable & CB", dllPath,
                "DRABEBEX.CableConduitCommand");
            cableConduitCmd.ToolTip = "DRABEBEX Cable & Conduit & CB — write the cable and conduit text and the CB Ampere Trip (AT) / Ampere Frame (AF) to circuits, or to every element of a Type / Family / Category. Uses the same parameters as the Panel SLD.";

            var cableTrayCmd = new PushButtonData(
                "CableTray", "Cable Tray\nSection", dllPath,
                "DRABEBEX.CableTrayCommand");
            cableTrayCmd.ToolTip = "Cable Tray — type the cables (each with its own overall diameter) and get the required cable tray width. Next steps: section, feeder table, parallel cables, no-earth cables, cable ladder.";

            var sharedParamsCmd = new PushButtonData(
                "SharedParametersManager", "Shared Params", dllPath,
                "DRABEBEX.SharedParamsCommand");
            sharedParamsCmd.ToolTip = "Open the DRABEBEX Shared Parameters Manager — create, edit, assign and apply Shared Parameters";

            var familyManagerCmd = new PushButtonData(
                "FamilyTypeManager", "Family Manager", dllPath,
                "DRABEBEX.FamilyTypeManagerCommand");
            familyManagerCmd.ToolTip = "DRABEBEX Family Manager — export, import, edit and manage Families, Types and Worksets";

            var smartFilterCmd = new PushButtonData(
                "SmartFilter", "Smart Filter", dllPath,
                "DRABEBEX.SmartFilterCommand");
            smartFilterCmd.ToolTip = "Filter, select, isolate and visualize Revit elements by Category, Family, Type and Parameters — includes the Selection Manager tab";

            var licenseCmd = new PushButtonData(
                "LicenseInfo", "License", dllPath,
                "DRABEBEX.LicenseInfoCommand");
            licenseCmd.ToolTip = "View license status / days remaining, or change your License Key";

            var updateCmd = new PushButtonData(
                "CheckForUpdate", "Update", dllPath,
                "DRABEBEX.CheckForUpdateCommand");
            updateCmd.ToolTip = "Check if a newer version of DRABEBEX is available";

            var contactCmd = new PushButtonData(
                "ContactUs", "Contact Us", dllPath,
                "DRABEBEX.ContactUsCommand");
            contactCmd.ToolTip = "Open our LinkedIn and YouTube pages";

            // ======== STACK 1 ========
            var row1 = panel.AddStackedItems(
                convertLinesCmd,
                convertConnectGroup,
                overkillCmd);
            // Stacked items are drawn small, so only the 16 px image is set. Index 1 is skipped
            // because it is a split button and SetSmallIcon would ignore it anyway.
            SetSmallIcon(row1, 0, _iconConvert);
            SetSmallIcon(row1, 2, _iconOverkill);

            // [Connect ▼]
            if (row1 != null && row1.Count > 1 &&
                row1[1] is SplitButton connectSplit)
            {
                // With synchronization off, the split button keeps showing its own face and first
                // member instead of switching to whichever member was used last. The Wire, Fillet
                // and schedule split buttons leave this setting at Revit's default.
                connectSplit.IsSynchronizedWithCurrentItem = false;
                connectSplit.Image = B64Image(_iconConnect, 16);

                // AddPushButton can return null, so each result is checked before an image is set
                // on it.
                PushButton connectBtn = connectSplit.AddPushButton(connectCmd);
                if (connectBtn != null) connectBtn.Image = B64Image(_iconConnect, 16);

                PushButton editConduitBtn = connectSplit.AddPushButton(editConduitCmd);
                if (editConduitBtn != null)
                {
                    // Both sizes are set on drop-down members so an icon is available whichever
                    // size Revit draws. Each call decodes the base64 text again at the requested
                    // size.
                    editConduitBtn.LargeImage = B64Image(_iconEditConduit, 32);
                    editConduitBtn.Image = B64Image(_iconEditConduit, 16);
                }
            }

            // ======== STACK 2 ========
            var row2 = panel.AddStackedItems(
                cadToDetailCmd,
                wireDetailGroup,
                lineCutterCmd);
            SetSmallIcon(row2, 0, _iconCadToDetail);
            SetSmallIcon(row2, 2, _iconLineCutter);

            // [Wire ⇄ Detail ▼]
            if (row2 != null && row2.Count > 1 &&
                row2[1] is SplitButton wireSplit)
            {
                // Gives the split button's face the Wire → Detail icon. The face keeps the default
                // synchronization, so Revit may show the last-used member there instead.
                wireSplit.Image = B64Image(_iconWireToDetail, 16);

                // Both members are added before either image is set. Adding them in this order
                // makes Wire → Detail the first entry of the drop-down.
                PushButton wireToDetailBtn = wireSplit.AddPushButton(wireToDetailCmd);
                PushButton detailToWireBtn = wireSplit.AddPushButton(detailToWireCmd);
                if (wireToDetailBtn != null)
                {
                    wireToDetailBtn.LargeImage = B64Image(_iconWireToDetail, 32);
                    wireToDetailBtn.Image = B64Image(_iconWireToDetail, 16);
                }
                if (detailToWireBtn != null)
                {
                    detailToWireBtn.LargeImage = B64Image(_iconDetailToWire, 32);
                    detailToWireBtn.Image = B64Image(_iconDetailToWire, 16);
                }
            }

            // ======== STACK 3 ========
            var filletRow = panel.AddStackedItems(
                homeRunCmd,
                wiringProCmd,
                filletGroup);
            // Only indexes 0 and 1 receive small icons, because index 2 is the Fillet split
            // button.
            SetSmallIcon(filletRow, 0, _iconHomeRun);
            SetSmallIcon(filletRow, 1, _iconWiringPro);

            // [Fillet ▼]
            if (filletRow != null && filletRow.Count > 2 &&
                filletRow[2] is SplitButton filletSplit)
            {
                filletSplit.Image = B64Image(_iconFillet, 16);

                // All three members use the same fillet icon at both sizes, and they appear in the
                // drop-down in the order added.
                PushButton arcSplitBtn = filletSplit.AddPushButton(filletCmd);
                PushButton arcRadiusSplitBtn = filletSplit.AddPushButton(filletRadiusCmd);
                PushButton arcDrawSplitBtn = filletSplit.AddPushButton(interactiveFilletCmd);
                if (arcSplitBtn != null)
                {
                    arcSplitBtn.LargeImage = B64Image(_iconFillet, 32);
                    arcSplitBtn.Image = B64Image(_iconFillet, 16);
                }
                if (arcRadiusSplitBtn != null)
                {
                    arcRadiusSplitBtn.LargeImage = B64Image(_iconFillet, 32);
                    arcRadiusSplitBtn.Image = B64Image(_iconFillet, 16);
                }
                if (arcDrawSplitBtn != null)
                {
                    arcDrawSplitBtn.LargeImage = B64Image(_iconFillet, 32);
                    arcDrawSplitBtn.Image = B64Image(_iconFillet, 16);
                }
            }

            // Row of three plain push buttons, so each index gets a small icon with no
            // split-button handling.
            var row3 = panel.AddStackedItems(
                alignToFamilyCmd,
                junctionBoxCmd,
                distributeCmd);
            SetSmallIcon(row3, 0, _iconAlignToFamily);
            SetSmallIcon(row3, 1, _iconJunctionBox);
            SetSmallIcon(row3, 2, _iconDistribute);

            // ======== STACK 4 ========
            var row4 = panel.AddStackedItems(
                assignTypeWorksetCmd,
                assignCircuitCmd,
                switchLabelCmd);
            SetSmallIcon(row4, 0, _iconAssignWorkset);
            SetSmallIcon(row4, 1, _iconCircuitNumber);
            SetSmallIcon(row4, 2, _iconSwitchLabel);

            // Stack of the annotation tools, all plain push buttons.
            var row5 = panel.AddStackedItems(
                tagLeaderToolsCmd,
                dimProCmd,
                showElementHostsCmd);
            SetSmallIcon(row5, 0, _iconTagLeaderTools);
            SetSmallIcon(row5, 1, _iconDimPro);
            SetSmallIcon(row5, 2, _iconShowHosts);

            // Index 2 is the View Manager button. Its icon is set below from inline base64 text
            // instead of a named constant.
            var row7 = panel.AddStackedItems(
                alignedSectionCmd,
                sectionBoxCmd,
                addViewsCmd);
            SetSmallIcon(row7, 0, _iconAlignedSection);
            SetSmallIcon(row7, 1, _icon3DView);
            // The pattern match both checks the type and binds viewManagerBtn. A null row or one
            // shorter than three items skips the icon.
            if (row7 != null && row7.Count > 2 &&
                row7[2] is PushButton viewManagerBtn)
            {
                // B64Image already returns null on bad input, so this try/catch only matters if
                // assigning the images to the button throws.
                try
                {
                    // The same base64 text is decoded twice, once for the 32 px large image and
                    // once for the 16 px image, because each call caps decoding at its own size.
                    viewManagerBtn.LargeImage = B64Image("iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAkklEQVR42mNgGAUDDBjRBbwm3PxPDYO3FagzEqOOaaBDgIVSH1AagoM3BEj1EbkhNvhDgJAPKc01Ax4Cow5goVX+Hj4hQG7+Hn5pgNJ6AVdIDu4QIDXlk5NeqBYFMMtJdQTOFhE5viElxGDmD+00QI0ygqrZEN1BxGRDFmr7kNQ0NHjTAK1qP7oWxbSuyEYBVQAAuws5hfap5TgAAAAASUVORK5CYII=", 32);
                    viewManagerBtn.Image = B64Image("iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAkklEQVR42mNgGAUDDBjRBbwm3PxPDYO3FagzEqOOaaBDgIVSH1AagoM3BEj1EbkhNvhDgJAPKc01Ax4Cow5goVX+Hj4hQG7+Hn5pgNJ6AVdIDu4QIDXlk5NeqBYFMMtJdQTOFhE5viElxGDmD+00QI0ygqrZEN1BxGRDFmr7kNQ0NHjTAK1qP7oWxbSuyEYBVQAAuws5hfap5TgAAAAASUVORK5CYII=", 16);
                }
                catch
                {
                }
            }

            // Data stack: [Schedule Excel ▼] [Cable Catalog ▼] [Qty Takeoff]
            var scheduleRow = panel.AddStackedItems(
                scheduleExcelGroup,
                cableCatalogGroup,
                quantityTakeoffCmd);
            // Only index 2 gets a small icon here. Indexes 0 and 1 are split buttons, handled
            // through schedStack and wireInfoStack.
            SetSmallIcon(scheduleRow, 2, _iconQtyTakeoff);

            // The `as` cast yields null when the row is null, too short, or holds something other
            // than a SplitButton at that index. In those cases the member block below is skipped.
            var schedStack = scheduleRow != null && scheduleRow.Count > 0
                ? scheduleRow[0] as SplitButton : null;
            var wireInfoStack = scheduleRow != null && scheduleRow.Count > 1
                ? scheduleRow[1] as SplitButton : null;
            if (schedStack != null)
            {
                // The split button's face borrows the Show Hosts icon. Its members are then set
                // from three different icons.
                schedStack.Image = B64Image(_iconShowHosts, 16);
                // All four members are added before any image, and their order here sets the order
                // of the drop-down list.
                var exportBtn = schedStack.AddPushButton(scheduleExportCmd);
                var dynExportBtn = schedStack.AddPushButton(dynamicExportCmd);
                var dynImportBtn = schedStack.AddPushButton(dynamicImportCmd);
                var importBtn = schedStack.AddPushButton(importExcelCmd);
                if (exportBtn != null) { exportBtn.LargeImage = B64Image(_iconScheduleExport, 32); exportBtn.Image = B64Image(_iconScheduleExport, 16); }
                if (dynExportBtn != null) { dynExportBtn.LargeImage = B64Image(_iconShowHosts, 32); dynExportBtn.Image = B64Image(_iconShowHosts, 16); }
                if (dynImportBtn != null) { dynImportBtn.LargeImage = B64Image(_iconScheduleImport, 32); dynImportBtn.Image = B64Image(_iconScheduleImport, 16); }
                if (importBtn != null) { importBtn.LargeImage = B64Image(_iconShowHosts, 32); importBtn.Image = B64Image(_iconShowHosts, 16); }
            }

            //              [0] Write Wire Info   [1] Edit Catalog
            if (wireInfoStack != null)
            {
                // The cable catalog split button's face reuses the Circuit Number icon, while its
                // two members get their own icons below.
                wireInfoStack.Image = B64Image(_iconCircuitNumber, 16);
                var writeWireInfoBtn = wireInfoStack.AddPushButton(writeWireInfoCmd);
                var editCableCatalogBtn = wireInfoStack.AddPushButton(editCableCatalogCmd);

                if (writeWireInfoBtn != null)
                {
                    writeWireInfoBtn.LargeImage = B64Image(_iconWriteWireInfo, 32);
                    writeWireInfoBtn.Image = B64Image(_iconWriteWireInfo, 16);
                }
                if (editCableCatalogBtn != null)
                {
                    editCableCatalogBtn.LargeImage = B64Image(_iconEditCableCatalog, 32);
                    editCableCatalogBtn.Image = B64Image(_iconEditCableCatalog, 16);
                }
            }

            // Data row "Mark": Sheet Creator + Panel SLD + Cable & CB
            var rowMark = panel.AddStackedItems(sheetManagerCmd, panelSldCmd,
                cableConduitCmd);
            // Each inline string is decoded at 16 px through SetSmallIcon, with the same
            // null-on-failure behaviour as the named icons.
            SetSmallIcon(rowMark, 0, "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAaElEQVR42mNgGAWjYIABI4zhNeHmf3pavK1AnZGBgYGBaaBDgAWXy2gF0EN68IUAqemB0hAbnCFA63Qw9NMANUNoNA0MzhCgVilHTMgOeAiMOmDUAcMrG5JTgLFQ0hYYFlEwCkbBgAMAJu0a2NrHqVIAAAAASUVORK5CYII=");
            SetSmallIcon(rowMark, 1, "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAERElEQVR42u2XTUxcVRTH/+fe92aGjwEGKG2RtAnUL0jU0BiXTLspsuiiCWzcGRdaP4Jo0o3J47nDhRVNqbqzbgyTuCm21DYRjDGaZmpqrLSiNGgYU0oZCgzMvHn3Hhdvhg4K8jWs9Oxu8nvn/O87595zD2EL1maLCYxgtDeqOs9Mly16yVEIxPMq2y6/uW8JBAAkW/FpbgUedcgDABvC31XN1ppstJJpQWOuAbT/lm0LOw52Q4DQ4Y/i5r5s5AXPTY87PXTl2OkxiMgilBcSgwjbNN4I6BwUAyDZkyo9UhppGLCs0gsdp2+dsEorps1QWTkHQqZkkNmugI2VixB6Qe3V4zUs+CxQXnXUS6dEedmTJHJfRKovvv7ogO9ta/nfnIC8CCJp778QNOTQOaussksrD9l06tTF7kfeAYRyrrYvwLaFf25ZT1AME8lGLk8syGhvVHV88OsZKxR+iQ0T6fmZT5bmgi8u1t9T5YkFqWuJbiii+QbEcUgXCBDa6vF5tn+8x7QCfaLFTMvyQ1defTyxtb37MSn/e4/1XW8tqaqtddPzWVHrV7WGYosN0VqHhI3PCWRqyPOk5Q+DTVLaW3cjZIgEQhXW8tzMzKVTT16DiB+o/b2bT5tm8HsiJhENYiOXeg2IrJk5IoLKpv2jZFr/Uk4EYv+wiVYgYoho8bzMM8Pdj11ddQ8QG4AQPHdZAwIzUMLEBmQN91IgjNgEEa3Lrfizcv6ULpCXT8G711uDJbUHVXo+IsRniSiglX4FhCkCsUC0nwLNDNZEqIHgLDFbG3KgASIKiOiXzWD4z8zy/clLPc0PUlBYhMf7xsJekKaJjFCGvXWLa+ecHzOXApI2+yuzriUqy4mJCJD172ltVHUOyp1IEpyMQAPARDLOjZHDenucquoclDvNN0BOrq+sXMWjGNGxLlKiPLWSP61UrIvU/gRUrItUrItUPHFebZ8zVKyLFAC96V6w2/a/gFUCbNtmMrJGfm2A2bblHyKLya0sOltayHEcrd2UC5AporXOJBcch3Rhkyo2RzmpDMfR7f2/NJmG9aGIHPHbO30r3vLJL7qbf0JeuUNF4vyY/k0IoP398TCLjgcr9x5aujupAY3SmoOcWbiX0ISnhl97eGY3OG7rhQEikaw6EayoOzT/+49u4ptPeerrczx3+wc3VLmnHp73HIjE59yicW0jMHixPk4AwCxNxKZamr7N7vwMsqkklqZ/Y5ChiKXxQePBjjmQNAEARgCzPLEguS/iWrlGeUOLm747qUV7CB94QolWQa342opjoh1zTBwvLEKybaGhehh7l24Ol1Q3HM0szAAAAuEapGenrnJpKjqUOJ+20YvicBXRocTHaTi9fgHmW/LxvrGwVxJ4m0AdgDARLruu9daXbxyYzRdrUbm/vaKpcBbwx7DC99uucauf3/4gUjCUyBpwsbm1X6ybAYvN/RftL4Pqb0uEZG+FAAAAAElFTkSuQmCC");
            SetSmallIcon(rowMark, 2, "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAFtklEQVR4nO1WW2xUVRTda+9z7p3pTFuK5SEIxRoRlA8jif+iIcQgfhiNGg0REjExcTVqBiQVHmFrYmvhpJEPFgC+SsZM88eTGjUFpNKHFRqqyGfUaEBXnvLWB/eJhm2ozTDpZ7c9T5n3c+cdWhVYd/3vgdBzsAQvWHf27AWfW2wCfGO9DEgCjSNDJ6KTmVBQc1Z6RWj3M9SJAYrHWwzfExNtrUcIOCXRsBENQiAcx1KOAqZDfGO5BlCfTU2nCbqjFIPiRJOrbBb7YbWxldU29jPXy26abM5W0kuHOoeaDJ8VYwh5bO+6gbvvhzfGHv/6Yk4j3cdHIP6sBiBiMB3hkKMCe06fr5x96f+2jzebZ2TPuIOfcHuhrCb+MiR27wTsvoXLDrL84hnFrm7CO7Bsu/6qg4hrXXPDzv/9ufRYJi3s0JtIGsWrp0+N3bIW7r7aa+R8jWyJ2ePk18WpvQIZZHsvxbMp9yuZtRvHnSoSBeeEzSuDTa9Q4ILdbRt9T+k47AkbkSf7aazS8r8j/XVR/qYjbr6+/Dvy/IJZ2ByeeeXf/8lgTfz19+dcXnRtnqrlwyOnL7z/0bXzlzcDhnx7/+dOfhy2edO+9v5nsP39L4Qwjt0g0ZAV1SO2D1L/XVfP/uhEVzcf0aSbkOgVcUbdv5+KvAn+KL2cGM5X1+vWZHm2v7fDIuWLTrbPn2Is4H/RJCImF8WW1XHzlG8bC+5h7O1w6fJTrj4Llk5HZPdcsPYNz4xl+eRh+qDh8/3ZS95cxEbnUs6RAvNvZ4BoV5uo3bf0hgqPYGzdbxsXFzXC4Xz7f6tJnqlwfTL81q/t3Dif/yrCPnjLUbWaNLAXafe3vY/7fNWmzUZBO33DjyJ+fPnYKixuXVcxN67YuNZRTLZQyd/1TX+6fvXz+ji0C7rW7Vb7/zV3PN6vzx79O/dd6h7v7B9bvlG0Wf9GJPzJTdZ8BXzQzN9K9GJJ7uLbl9M2zYv1vbf17g2wD/ecLDvL+dfz7Xfa6g0e3PPbsKoWXv/Tn3t1cTuPxjjafv/EUg/OuzZWtuXkqMP+dsg7eUrH7i1yZVefBf/H+4M3VmfbtB6O+/mv7PlkGUqcb5zYRtz+Wq+ar4N/fn7lnd/Py0d+/cvtqZcvL+OPCdmcvzc2Oq+f9//vR/Oh5fYNfYEuhmVGaCo3k+A8bEC+SxtdNQfTGcZ7dwKH6hvaaMwJZzoMeaPyfFbSx6f12lr2rvnBlPqX1sRGrfuRmZ+tMr0uoX2ttZ73PCrvuvx8rDWCd1MJpSuTzyZ86WMbP9xcvLPtcHW7DrFkt3NMmsBmvOVLgszTNI1/Gxt1uPc8t+PDb/nreHK7frXZR5zjTqX5MvsM5RpQP2pnFGcwdrz/a6WAj9mf34Fy8y/pqBSGrjkE7+2dhC2+ixCn0fUuaH2V7jO2HgbHp4tR+2PNpk1vbG9dT53y5PxS3fRH+RIdD69o7vPS1ke6bkaP3a/nTO7kOKXqlnY98M7bttpNz9c9uWmNE8k6/ZtSdPz3PIfHWUuqYFKvgFb2I+HDtc9NPpS+1Tj8qmH10bMvbWp9XSzFbvmmiKRUPVQrWO6/vrF6j9BfaPCfnFmsKu0o3fNoU5WTUfpk/Zi4dD48JGEXKnJLh9V/tovEq0dVbcl5xX1dn0C3PGCFT4hHjVaq6D5AxDuIMfBl3dmgp9wrbfObk2tpJvH+jH1gxVdtL9MQ1n2ZzTRP0Py0/SxIuNa0Y1uZx+LFhLGYm3EQcYxZbTFOqRWgRaXpmMG0JDupKRqPQJkd/ILVgswjR19TdIcnQ/cKc1RQG8pmD0zRjtVzN4xgTiLcbq8MCmeoGyJkYLG8NdaKeEbW6aeyV3N8bHzV3Zr4zIf5IN8o2BqL2H8KfHLbb7/8fqVg/wDBxPr9w5o3w/yAKHTl6+V2bKZMPx0B4BJ0BKx4Pp9YvUOmE75HMzLm8H+PFrYl+A8n/7Ksl7nWnH6N9T8hDyz5MMn5bBoR4ttKz1OcyqY+dlJKNkazLW67ohMc1mjhm+TWSnbgP7XXN+vLFfa5bpqu2FWQMHmfCuvrzZqUfbtb7QqXvBljSxCoCYbqu1u2dmcdpTmHCFcAmVvWPwxupoS5O1sdFFdfyWyKRv9T+OJw1mJkqb+/JqdY4L7qL73z3TyrHVx+bg0VmIXG4ktcm1sT1+cXhD2nMzspX4JI1BbgPvD+zrUpX/Qz8X1w29+HfGVpj+WdrLj/fCfVuW2ZE7XmXMcBxCpbw3Jhvt6nW4ysmgqmfn8nB1jbd8+7bdW7kaE9m41b5Y9LuXcSK7+f2eexyiEbjvjyeUZPvsqKKPu2+3nHmKH+LFuS9T+cDl79kAY0cfBwAAAAASUVORK5CYII=");

            // The cable tray commands are defined this late because they go into a separate split
            // button added with AddItem, not into a stacked row. cableTrayCmd, defined earlier,
            // becomes that split button's first member.
            var drawCableTrayCmd = new PushButtonData(
                "DrawCableTray", "Draw Cable\nTray", dllPath,
                "DRABEBEX.DrawCableTrayCommand");
            drawCableTrayCmd.ToolTip = "Draw Cable Tray -- choose the tray type, width, height and elevation in a small window, then SELECT polylines / lines of an imported or linked DWG (or detail lines) in a plan view: real Cable Tray elements are drawn along them and joined with fittings (the width is taken from the last Cable Tray calculation). Esc = draw.";

            var editCableTrayCmd = new PushButtonData(
                "EditCableTray", "Edit Cable\nTray", dllPath,
                "DRABEBEX.EditCableTrayCommand");
            editCableTrayCmd.ToolTip = "Edit Cable Tray -- pick a part of the tray and change its WIDTH / HEIGHT / BOTTOM (fittings too), or make one tray go OVER / UNDER another tray (or to a typed elevation) with sloped legs, only where you need it.";

            var refreshCtLabelsCmd = new PushButtonData(
                "RefreshCtLabels", "Refresh Cable\nTray Labels", dllPath,
                "DRABEBEX.RefreshCableTrayLabelsCommand");
            refreshCtLabelsCmd.ToolTip = "Refresh the plan labels of the Cable Tray sections: AT CABLE TRAY (WxH) and BOT are read again from the trays. (They also follow the trays by themselves when a tray is changed.)";

            var editSectionCmd = new PushButtonData(
                "EditSection", "Edit\nSection", dllPath,
                "DRABEBEX.EditSectionCommand");
            editSectionCmd.ToolTip = "Edit Section -- open the Drafting View of a cable tray section, click its SECTION n-n text, change the ORDER of its cables (Up / Down) and Apply: the section is redrawn in the same place; the same order is applied to the other sections of the same tray route. Works on sections drawn with v90.611 or later.";

            // [Cable Tray ▼]
            var cableTrayStack = panel.AddItem(
                new SplitButtonData("CableTrayGroup", "Cable\nTray"))
                as SplitButton;
            if (cableTrayStack != null)
            {
                // Five members are added in this order, which is also the drop-down order.
                // Calculate, Draw, Edit, Edit Section, then Refresh Labels.
                var cableTrayBtn = cableTrayStack.AddPushButton(cableTrayCmd);
                var drawCableTrayBtn = cableTrayStack.AddPushButton(drawCableTrayCmd);
                var editCableTrayBtn = cableTrayStack.AddPushButton(editCableTrayCmd);
                var editSectionBtn = cableTrayStack.AddPushButton(editSectionCmd);
                var refreshCtLabelsBtn = cableTrayStack.AddPushButton(refreshCtLabelsCmd);

                // Synchronization is turned off as for Connect, so the face always shows the cable
                // tray icon set on the next two lines.
                cableTrayStack.IsSynchronizedWithCurrentItem = false;
                cableTrayStack.LargeImage = B64Image(_iconCableTray, 32);
                cableTrayStack.Image = B64Image(_iconCableTray, 16);

                if (cableTrayBtn != null) { cableTrayBtn.LargeImage = B64Image(_iconCableTray, 32); cableTrayBtn.Image = B64Image(_iconCableTray, 16); }
                // The draw, edit and edit-section members reuse the Edit Conduit icon, while the
                // calculate and refresh members use the cable tray icon.
                if (drawCableTrayBtn != null) { drawCableTrayBtn.LargeImage = B64Image(_iconEditConduit, 32); drawCableTrayBtn.Image = B64Image(_iconEditConduit, 16); }
                if (editCableTrayBtn != null) { editCableTrayBtn.LargeImage = B64Image(_iconEditConduit, 32); editCableTrayBtn.Image = B64Image(_iconEditConduit, 16); }
                if (editSectionBtn != null) { editSectionBtn.LargeImage = B64Image(_iconEditConduit, 32); editSectionBtn.Image = B64Image(_iconEditConduit, 16); }
                if (refreshCtLabelsBtn != null) { refreshCtLabelsBtn.LargeImage = B64Image(_iconCableTray, 32); refreshCtLabelsBtn.Image = B64Image(_iconCableTray, 16); }
            }

            // The Smart Filter icon at index 0 comes from inline base64 text, while the other two
            // use named constants.
            var row6 = panel.AddStackedItems(
                smartFilterCmd,
                matchTypeCmd,
                clashDetectionCmd);
            SetSmallIcon(row6, 0, "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAApUlEQVR42u2WwQ2AIAxFsXEXd2EaR2Ead2EavBmjAqWU3wP2Zoz//VJb6twfs8dyf/AhJgT02LeLS7kXCPjLwGgTTdqa5RBraZjo1ugR8CGm2veE/ulgp6De0i2Cw+YJR3j4MCsBJHDSMiHNfDXrb1QbzmVAMnTIEg4vwdfdQKjsc11DqMzZG5E2sATvGkQ1+PPIc2Ui7fojFlv2rcjZiMyN/mEeJ3hsaKh5xORkAAAAAElFTkSuQmCC");
            SetSmallIcon(row6, 1, _iconMatchType);
            SetSmallIcon(row6, 2, _iconClash);

            // Stack of the shared parameter, family and export managers. Indexes 0 and 1 use
            // inline icons.
            var managerRow = panel.AddStackedItems(
                sharedParamsCmd,
                familyManagerCmd,
                exporterCmd);
            SetSmallIcon(managerRow, 0, "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAi0lEQVR42mNgGAUDDBjRBbwm3PxPDYO3FagzEqOOaaBDgIVSH1AaggMeAoM3CsgJTnKibXCHALkJcTQRjibC0UQ4fKKAltUw1RxAKKcQchATLS0nRg0LLYOdGAcOj0RIyKfo8sghxkTPFI/NQSy0iH+YBfjkBn8aILd/gOzrAcsFhNIGPSq5UUA0AADl/D2YWfnsHwAAAABJRU5ErkJggg==");
            SetSmallIcon(managerRow, 1, "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAgUlEQVR42mNgGAUDDBiJVeg14eZ/UgzeVqBOlNlMAx0CLKRqIOQzUkNqwENg6EUBqUE86EOAIuA14eZ/SkNkNBEOuAMY6ZXacRVgg78cILZSITckRxPh4MkFxKZ6alXHMHMGXy7A5UNqNcnQzRlNhIMvDVCrDiDWnKHdIhoFwwIAAH5TLbLosELXAAAAAElFTkSuQmCC");
            SetSmallIcon(managerRow, 2, _iconDrabebexExporter);

            // Row "Handy tools"
            var handyRow = panel.AddStackedItems(
                licenseCmd,
                updateCmd,
                contactCmd);
            SetSmallIcon(handyRow, 0, _iconLicense);
            SetSmallIcon(handyRow, 1, _iconUpdate);
            SetSmallIcon(handyRow, 2, _iconContact);

            // Succeeded is returned even if some buttons or icons were skipped by the null and
            // type checks above. A partly built ribbon still counts as a successful start.
            return Result.Succeeded;
        }

        /// <summary>
        /// Releases the license session first, then removes the updaters registered in OnStartup.
        /// The two guarded calls mirror the guarded registrations at startup.
        /// </summary>
        public Result OnShutdown(UIControlledApplication app)
        {
            // Close the server seat so a relaunch doesn't hit the seat cap.
            LicenseManager.CloseSession();
            // Unguarded like their Register calls, so an exception here leaves OnShutdown before
            // the guarded cleanup below runs.
            WorksetUpdater.Unregister();
            SldPanelCircuitSyncUpdater.Unregister();
            try { CtLabelUpdater.Unregister(); } catch { }
            try { CtEquipLock.Shutdown(app); } catch { }
            return Result.Succeeded;
        }

        /// <summary>Returns false if plugin must not load.</summary>
        private bool CheckLicense()
        {
            // The same trial.dat path OnStartup uses, so both methods agree on what counts as a
            // started trial.
            var trialPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "trial.dat");
            var keyCachePath = LicenseManager.CacheFilePath;

            // Fast path: a license cache without a local trial file is
            // trusted immediately.
            if (!File.Exists(trialPath) && File.Exists(keyCachePath))
            {
                // A null result means the cache could not be used, which leads to the else branch
                // below.
                var cached = LicenseManager.TryLoadCacheInstant();
                if (cached != null)
                {
                    // Setting CurrentLicense before returning lets the rest of the plugin read a
                    // license at once, before the server has been asked again.
                    LicenseManager.CurrentLicense = cached;
                    ShowLicenseNotice(cached);

                    // Background re-check — handles revocation when online
                    Task.Run(() =>
                    {
                        try
                        {
                            var key = LicenseManager.LoadSavedKey();
                            var result = LicenseManager.Validate(key);
                            if (result.Status == LicenseStatus.Invalid || result.Status == LicenseStatus.Expired)
                            {
                                LicenseManager.ClearLicense();
                                RevokeEvent?.Raise();
                            }
                        }
                        catch { }
                    });
                    // Returns without waiting for the background task, so startup does not pay for
                    // a server round trip on this path.
                    return true;
                }
                else
                {
                    // Cache exists but can't be used — close this PC's seat on
                    // the server so a retry works.
                    LicenseManager.CloseSessionFromCache();
                    try { File.Delete(keyCachePath); } catch { }
                }
            }

            // Check trial.dat — use online check to prevent time-tampering
            if (File.Exists(trialPath) && !File.Exists(keyCachePath))
            {
                // Only the Trial status grants access on this branch.
                var onlineCheck = LicenseManager.CheckTrialOnline();
                if (onlineCheck.Status == LicenseStatus.Trial)
                {
                    LicenseManager.CurrentLicense = onlineCheck;
                    ShowLicenseNotice(onlineCheck);
                    return true;
                }
                else if (onlineCheck.Status == LicenseStatus.Invalid &&
                         onlineCheck.Message == "update_required")
                {
                    // The server requires the latest plugin version to continue.
                    UpdateChecker.ShowUpdateRequiredBlocking();
                    // false makes OnStartup return Failed, so nothing is registered or added to
                    // the ribbon.
                    return false;
                }
                else
                {
                    // Trial expired or invalid — delete and fall through
                    try { File.Delete(trialPath); } catch { }
                }
            }

            // Check saved license key
            bool licenseRevoked = false;
            try
            {
                // A null or empty key skips the server call entirely and leaves licenseRevoked
                // false, so the offline fallback can still apply.
                var savedKey = LicenseManager.LoadSavedKey();
                if (!string.IsNullOrEmpty(savedKey))
                {
                    // Check with the server to detect revocation
                    LicenseManager.CloseSessionFromCache();
                    var result = LicenseManager.Validate(savedKey);
                    // Valid and Trial both grant access. ShowLicenseNotice shows a popup only for
                    // Trial, so a Valid key loads with no popup.
                    if (result.Status == LicenseStatus.Valid || result.Status == LicenseStatus.Trial)
                    {
                        ShowLicenseNotice(result);
                        return true;
                    }
                    else if (result.Status == LicenseStatus.Invalid || result.Status == LicenseStatus.Expired)
                    {
                        licenseRevoked = true;
                        // Delete stale files so they don't interfere on next startup
                        try { File.Delete(LicenseManager.KeyFilePath); } catch { }
                        try { File.Delete(LicenseManager.CacheFilePath); } catch { }
                    }
                }
            }
            catch { }

            // If license was revoked, skip expiry-tolerance and go straight to dialog
            if (!licenseRevoked)
            {
                // If the cached license belongs to this machine and hasn't
                // expired, allow an offline fallback so brief outages don't
                // lock active license holders out.
                try
                {
                    // The fallback reads three fields straight from the cache text with regular
                    // expressions instead of a JSON parser. Each pattern captures the first quoted
                    // value after its key.
                    if (File.Exists(keyCachePath))
                    {
                        var json = File.ReadAllText(keyCachePath);
                        var machineId = LicenseManager.GetMachineId();
                        // Groups[1].Value is an empty string when the pattern finds no match, so a
                        // missing field does not throw here.
                        var cachedMachineId = System.Text.RegularExpressions.Regex.Match(json, "\"MachineId\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
                        // An empty or unparseable ValidUntil makes TryParse return false, so a
                        // cache without a readable expiry never grants offline access.
                        var validUntilStr = System.Text.RegularExpressions.Regex.Match(json, "\"ValidUntil\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;

                        // The machine id comparison ignores case. RoundtripKind keeps a trailing
                        // "Z" or an offset in the parsed value, so a UTC expiry is compared
                        // against DateTime.UtcNow on the same clock.
                        if (string.Equals(cachedMachineId, machineId, StringComparison.OrdinalIgnoreCase) &&
                            DateTime.TryParse(validUntilStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var validUntil) &&
                            validUntil > DateTime.UtcNow)
                        {
                            // SessionId is optional here. If it is missing, an empty string is
                            // stored in the license result.
                            var sessionId = System.Text.RegularExpressions.Regex.Match(json, "\"SessionId\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
                            // This result is built locally and never checked with the server, and
                            // no notice is shown for it. The Message text distinguishes it from a
                            // license the server confirmed.
                            LicenseManager.CurrentLicense = new LicenseResult
                            {
                                Status = LicenseStatus.Valid,
                                Message = "Licensed (offline fallback)",
                                SessionId = sessionId
                            };
                            return true;
                        }
                    }
                }
                catch { }
            }

            // No license — show dialog and wait
            var dlg = new LicenseDialog();
            var dialogResult = dlg.ShowDialog();
            // ShowDialog returns a nullable bool, and only true counts as activated. false and
            // null, for example when the window is simply closed, both lead to the message and a
            // refused load.
            if (dialogResult != true)
            {
                DrabebexMsg.Task("DRABEBEX", "The plugin was not activated. Close Revit and try again.");
                return false;
            }

            // The null-forgiving operator relies on the dialog having set CurrentLicense when it
            // returned true. If it did not, ShowLicenseNotice receives null and returns without
            // showing anything, and the method still returns true.
            var monitorResult = LicenseManager.CurrentLicense!;
            ShowLicenseNotice(monitorResult);
            return true;
        }

        /// <summary>
        /// Shows a popup only for a Trial result. Valid, Invalid or any other status, and a null
        /// result, all pass through silently.
        /// </summary>
        private void ShowLicenseNotice(LicenseResult? result)
        {
            if (result == null) return;

            if (result.Status == LicenseStatus.Trial)
            {
                // The null-forgiving operator assumes every Trial result carries a message to
                // display.
                DrabebexMsg.Task("DRABEBEX — Trial Version", result.Message!);
            }
            // Licensed / Valid — no popup, keep startup silent
        }

        // ══════════════════════════════════════════════════════════════════
        // Icon helpers
        // ══════════════════════════════════════════════════════════════════

        private const string _iconConvert = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAABdElEQVR42mNgAAIpZR0GaXk9Bil6YTl9BjFFHQYGmOVS9LQcCQupmDPQ1+cYWJ9hAC2H4OHnAHltJzAeEAeALPboufwfhJVN/P7T3QEKOs4MXn3X/ntNuPnfsXrnf2lFI9IcAPKBum3Mf3IwLNiNwlvADgBhEJtoB8CCD6aZVAzSCzJDWtGAwaFyO1jMs+/6fxWzgP90dQDILFD8e/ZdBYs71ezCGxVUjwIYJjYqaJa/iY0Kqloqp2HNoOdX+h+EQWxiooJqUaBk7P/fteUEPNhBbDkNW4JRQbVECPMpMtb1KQb7GlQmgMWAZYS8tj2tHHANiwOKiHcAdaLgOFIUHAdGgQ2DUUQrIgoimv/TNBHKqlsxgIIdhEFsUCIkVDTTNhtWkZgNSYkCQlUuoaCnOBEiF73omJigp5kDiA16mkUBsUE/OBskQ75JNuCNUvKa5XID3i/QHzgHKOgyMCgpGQ+YA6Sl9SA9ZFAvlX4W64J9DrMcALxwkxcCxxo+AAAAAElFTkSuQmCC";
        private const string _iconConnect = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAABeElEQVR42mNgAAIpZR0GaXk9Bil6YTl9BjFFHQYGmOVS9LQcCQupmDPQ1+cYWJ9hAC2H4FEHjDpg1AEYAtKKRgyKeq4oWErRkGSDiTUHzpBVs2SwzJz736vv2n+vCTdRsEf3pf/myVP/y6iYErSYVHPgDMvMeRga0DFIMyEHkGoOJLiUjBk8+66CJXU88/6jB52efzlYzrPn8n9Q0OIMdjLMARPy2vYMMNeB2OgGI8urWoT8l9e0Y9BySfvv1nYajPX8ysAGKug6E20OTJ4oByAbDI/P3qsofJemo/9dm4/D+SA9w8cBWKPAOeW/a+vJ/65tp/7r+5ZQFgUgzaCEAZIAJRT0xKPjlQ9JPL1X8CdCMsyBawZlDULZxzJjDsFsSKo5cI2gwgGkGVRYoGsAudgifc5/GVULggURqeZgGgIsLtGDDl+w48REmjNaG446YNQBwH7agIeA/sA5QEGXgUEJ2IgYKAdIS+tBesigXir9LNYF+xxmOQDXkPEqnb9PUwAAAABJRU5ErkJggg==";
        private const string _iconOverkill = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAABP0lEQVR42u2XzWqDQBSF7zNk0YUWE03bbBIHaiCFbmuhqYY8UxbZJi8VKPnPLtn1TaZz1CFiqASiMxIUDo7XYc433jsOQyQuo90ls+mSoUoWowe7SyTNDZXmKTWeBqR25hdipNE8Vg1QA1wEHp0+tb2QQw77JKioZ4ydC4AO/nTFv2anRMdExTxj7CxEtQC0p6BeBZBpv5Lt+qUIY+cCoMPHZMGH81MpwthZiGoBFJmCZ+ZzKJsCq8UilVqEMPgZBnwp9PbicRlHGzG8kxClAcDodzzmm+8wgoDQRmyZB3BrCmSOB8JwnRjuwxHfBXF7K+7vnfNXKbwI04UGiF0wioyhgwBJmysCCM8AmdkrS8EhuDIFlSjCu1iGEiL9w/kvXoHd0NK+HTN9AK0ekeN42gBM041PyDilqjPuRTOX5n8KP1dZrgUS7gAAAABJRU5ErkJggg==";
        private const string _iconCadToDetail = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAABWklEQVR42mNgAAIpZR0GaXk9Bil6YTl9BjFFHQYGmOVS9LQcCQupmDPQ1+cYWJ9hAC2H4MHjAAVdJwa7ojX/Pfuu/veacBMn9uy98t8mf/l/OS07DMPsSzf+B2GyHACyHJ/F6NgmbxmGRTA5shwA87msqjleDXIa1gywkKCqA2Ca9QPK/9sWrcaJQfK4LBoeDiBGE6H0QZMQAIkT4wCycwE5DqBqOQBK1SBDQakcnwYZVQtILgDmGqo6AFS4kFIO2Bauoq4DQCUbqHDx7LmMvyQE+hxkuYKO8+CpCygpxqniAEqKcao4AOZzFYvQ/0rGvjixqlX4f/RinCoOgPnMOLrzv33FFpwYJI+ehYeXA/AFPwwPSAiAxIe3A2DFOCiV4wt+UC5BL8ap4gBKinGqOICSYnwQNMvlBrxfoD9wDlDQZWBQUjIeMAdIS+tBesigXir9LNYF+xxmOQCcrML+AxzQ6wAAAABJRU5ErkJggg==";
        private const string _iconWireToDetail = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAACKElEQVR42mNgAAIpZR0GaXk9Bil6YTl9BjFFHQYGmOVS9LQcCQupmDPQ1+cYWJ9hAC2H4KHvAPvSjf8dq3f+V9R3GxgHOFRs+e814eZ/985z/9UdEv7T3QEyqmYM1tkLwY7w6r/x3zi687+0ggGd04CCPoNhSN1/z77rYIfY5C37L6NqgaFOWtEIjGmWCEFRAIoKkCNAUYMSUiqmDC5NR/+DMLIj6OYAHc98sLhH13kaOAAWBf2wKFiKEQX2ZZvAcuZJk/+TFQWgICQ3EaqYB0LkgVjFNIB4B0grGjDoB5SDgxPmO7fWk//NEif+VzGDGERMNrQrWQdWY1ey/j/RuUBOyw6uESsG+tY8Zdp/h/LNeAsiWNyD1KuYBRLnABllEwaHym0QjX3XwMEK8rGysfd/kIGg0g/mENe2k/+13bKw+lzNOvK/Z89lsDqL1Bn/iS4HLNJmgjWBNKtZhWPVqO2eDbYc5hC70g1Ax+X9VzLyBjsW5GhYueBQufW/NNBTRDlAxTwYHFwgjTqeOXiLVll1SwbzlOlw9dgwKN7lNe2ILwlBPgFrLF5LdLkOiluzxEn/XVshIQJKsKC0oedfTrBYxjAIkWAC/pNdP+DIsgQdYJY8BR6fdG8PgIpHUDEJifu8gXEArLIgJQip2iLCVl2Otgnp7gAV86D/2sACiBYYZPYgdIDcgEeB/sA5QEGXgUFJyXjAHCAtrQfpIYN6qfSzWBfsc5jlAIgx8lZWCPLpAAAAAElFTkSuQmCC";
        private const string _iconDetailToWire = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAACM0lEQVR42mNgAAIpZR0GaXk9Bil6YTl9BjFFHQYGmOVS9LQcCQupmDPQ1+cYWJ9hAC2HYAwBFfOg/9qeOTTBILOp4gCD4Or/Ls1H/jvX76e+AwhhdYeE/+6d5/57Tbj536Fiy3+qRwFOrKDPYBhS99+z/zrYcpu8pf9lVC2omwakFY3AGF2RjKoZg3X2QrDFXv03/htHd/6XVjCgbiIEWezSdPQ/CMuomKIoAgU1yHJQ0IOigCa5AOQAj67zYIt0PPP+090BIGyWPAVskV3phv90jwJwFjQLhFuiYhbwH2si7IMlwmU4EyF6FJKUC0C+B4dC8dr/xGZDkMPNEif9d209CRYH5RSH8s3/9fzLCYYUloIoGBwCkLSQg9URivpuDI7VO8GWmKdMh6vHhu1K1v+X17QjrRywSJsJ8UnP5f9qVuFYHaHtnv3fte0kwiJgyIESr5KRNzj6QOkEFl0OlVv/SyubEO8AGaBih8ptEMP7roENAxmqbOwNtCT/v33pRrjFIEdou2VhdaSadSTYEyB1Fqkz/pNUEspp2THYlazDGbSgYDdPmfZfVt0SbxyDHIxI2IGk1QXSigYM+gHl4MQGK4LdgAnNLHEiZi7Bg2EeAaUHsusCUrIWZsIOhIeciimqw+nW8LAv2wR2gHnS5IFxACwtgIp75AqPbg4ARSGsshsQB+Cq7gdfo3TUAfR3gNyAh4D+wDlAQZeBQUnJeMAcIC2tB+khg3qp9LNYF+xzmOUAD3bvh6Iy2ggAAAAASUVORK5CYII=";
        private const string _iconCircuitNumber = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAACnklEQVR42u2XTU8TURSGz29w4aKlZWYq7aSf01IoLUX6MaUMMcYQgoagiTYaSI0aExPQkKhUMXZAFygbYtSExEiiC3WlcSFgIGGBVkV/zevcYslYWgUdWkyc5Czm3tNznvveae57ibTHZHOTudFLplqF1Uf7eTdRqbmpls11se9AiGq78i3hozo234i9B9DojlN4+AG6bqyg5+43Q0IeX0Qocw8WR+TXAI2uBHVNrBrWuDyS1xa2QPz0wlbOEqMXnoApYZTMnC+N2MjLYu3WzDSqAqRyy8UkpsSmKs6D5OgYRHnYowOwitFtQ/AaBKudyi1VByhJpR+LZB9VlZTN7USJSvV/m2CUAn8MYGRsE+Ar3Mq5XQlW+18AqPsW/AeoBCCR0PcCsaO9cGQW0K50QDj8GImJAnrUObibtBw+Te7hN+jKf4Jy6y2iff2wcIYBhMiVXUJb4gj8I6/gDwTAJy5DGpjTGv4A4GJkl49DEEPEKQ+RUp/D65IMABBOIpT7iJ47n9GdL0CZKqB77DaaeG0uPAm5BKD7TUPnDFL5p/A4fcYoYG65ifilK7DJs5CHTsNSmqsEIA6iZWwNiRPHjNgCifjeZ0ir61DUD+ieXNf2fBURpR0VAWyHIF1cgZw9D4437CMMk+vsItripf2Xil6uQUwQJ9+HrM7D15yE1Z4k55l3SI/mIfqT4DydZOF3CJAaf19MYEfn5jjfj+DVeXgDWUSuz0AU2HiQnNmC7mT8ov1DRhFRdafl1GsEghL0ZmfjOF6uDsDMAkti5oHTQ/xlsObM5LDa4aHZ6gDMLjHbtFuWjNm9cqe1hZZBtJ6aLhpJoxoz2dnKK9m8PWDLrXW/F/jqB8B5iAShuW4AZrN344bMbqm1a+wprrzU/Du+6wYvHmjNeAAAAABJRU5ErkJggg==";
        private const string _iconAssignWorkset = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAABoElEQVR42mNgAAIpZR0GaXk9Bil6YTl9BjFFHQYGmOVS9LQcCQupmDPQ1+cYWJ9hAC2H4FEHDC4HSCsZM5jEdP13az3532vCTaKxa8vR/4ZhTf+lFQ0ocwDIclIsRscgR1DkAJjPVS1DSTJIwy4WHhIUOQDmE3Likly9g9cB+gHl/22LVhPEIHWkOEBe2wmMB8QBysbe/z16LoMxzBF0iwJpBQMGh/LNkBzTd+2/go4zfR2g51cKz67G0Z3/aRYFyPELw3JadgweXefB8s6Nh//LqJjSLg14AuNXwyEBJSSsMhfAfa9hH/+fptkQ7IjeK3BHgCyEiYMcQvNyAGQ5jNZyTQcHOYgPigJQVFClHIAFOza9GvZx4GhAryd0fUv+U60gwucAcLADgx8WEiAMyn6gbEjQAa7NxyC+AFYupAS/mlU4tDI6AdcHdgS00FEy9vlPVFEMqk4pqY6Nozv+4yt2CTdIgA0KkCNcmo+Q2CA5AS5cpBWNRtuEQ9EBcgMeAvoD5wAFXQYGJWBTfKAcIS2tB+khg3qp9LNYF+xzmOUA1KGA2TOKWB0AAAAASUVORK5CYII=";
        private const string _iconFillet = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAABS0lEQVR42mNgAAIpZR0GaXk9Bil6YTl9BjFFHQYGmOVS9LQcCQupmDPQ1+cYWJ+B5pbIaVgz6PmV/gdhEBtdnqABMsomDGq2sf+13bL+q9vGkIS1XNL/u7Wf+e814SYYu7acADrCljgHqJgH/7cv2/Tfq/8G3ADSMaZeXZ/i/wQdALLcs/cKBRbjxro+RYQdYF++CawY5AjjqLb/ut5FZEZBGloUHAdGgQ3+KJBRMWWABbtxVPt/ShOhrLoVAyjYQRjEJpgIQQkOHlzeRf9pnUswBEApF+YAEJvuDlCzjoA7AMQedcCoA0YdMOqAUQeMPAdoOiXCHQBi09UBoPYacgMCxEZvw9HUAbq+xQTbcDR1gB5WBxT9p2MU2DCA2m342nDUd4AcaW04GoSA/sB1zRR0GRiUlIwHzAHS0nqQHjKol0o/i3XBPodZDgAQs+02QxLlCAAAAABJRU5ErkJggg==";
        private const string _iconSwitchLabel = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAACrUlEQVR42u2XS08TURiGz29w4aKDbYeWgtBOr1xrL7RMYaomGgMqiMglEqIbQqApETS0lauDJmhMIBEXbly4sInERHdAMJhg1AL+mtdzStuUi4GppGXRSb7kzEzOeZ/vMt+ZQwi9VDoj4TQCUeXL1GZynjcSkhZX5VM8y87pa0l+PT9kZlJA8T0rAhQBzhYAV2onjjszCMS+Ifj8jyITo2uwtk2A4y25AzBxpcIHjUEkneFtSVMEkPa8rL4VSkNZ4e7MRIIJN02s0fHGsWvtu0l7kWs+0/MZAANhY0lOwHR1CIoA1N45uCM/IM1tQRx/D2uNFZw9gkZ5E3UeO1T8LdREdyANDkGjtRDtjTik6SVkO6Cp8hBvKJ55Vte/hBKd42QAtke/IT4Mo8LZicprURiraWHpelA/lYC3NQjOFIZ7NgEptoDy0mpSObAFaWQUByPIirq292XmuXd0BVqj/3gAx5NtNIdeQPC3QWtIVbXWR8zDCbQ8GIDGtwhx+C2ckY+w2K7DPpaA2N2Of6WQpYClgr1jtZFdnEcC8ME38M/u0PEupJnPqHbV00WtxNC1CunxMwjtK/Dd7YMwuImGKyG45n7h0mXX6QEkw6dvJHpfBK7JHbT094CjW+cF6R1a5E/whL+jIeCEvuML/CNxBOSvsNdYjk5B3yvlKRB652EOdMHgGYUzug3x3u09KEcMPnkXQXkFVpuFlIjLaJ6n9zPLuFi234FDRXh/8eRFWNn9Af6n9CuQf0IMLaBKSNWBvhd1UzQtk69RrqNA5jF4ZTonPA6eP4XPUIysJyexpqK0BxgabqYa0UbujYi10f9txfaOqdxbMdtIGERTZDWHzWiDik/jJKLF/4EiwBkDUBc8AubCAWhNhJTSDaNQABwn7J2Q2Sk1f8KmpOdp8b/xmXO59MIBMwAAAABJRU5ErkJggg==";
        private const string _iconLeaderAlign = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAABQElEQVR42mNgAAIpZR0GaXk9Bil6YTl9BjFFHQYGmOVS9LQcCQupmDPQ1+cYWJ9hAC2H4FEHjDpgeDrAvmzTf68JN1GwTcHK/3RzALrlMDxyHGBTuArDcrvSDf/pngjx+ZwiB0grGoExIXmyHKBiHvRf2zMHjEFsdL6ma9p/946z/93az/xXtQzFKw9zALI8RQ4AGw41GGQJugPQ5Z2qd/13rN5JmgNwYUV99/+uLSfAhru2nfyvZOT1nxR5itIArSwnygG0tJygA2htOU4HmMR0/bfJX/7fs+cy2HDP3iv/TRMm/idWnmIH2OQtA1vgAbQAZIld8dr/IDFi5anjAKglYAzlEytPsQOMI1rhhsKwSXTnf2LlRxskQ8wBcgMeAvoD5wAFXQYGJSXjAXOAtLQepIcM6qXSz2JdsM9hlgMAge3NIS9ajb4AAAAASUVORK5CYII=";
        private const string _iconShowHosts = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAACM0lEQVR42u1XyU4CQRDtb+DggUWH/YIMLgw6KCYawXhQT4BbouLJ5aReNe5600Q9q5zdPkC9itvdrym7emiFYWdGxkRJXkI6NVOvq1697iGE/sxOH7G0+Im5UWgWSZPdRwhPbm5k8hyYXCHS2J0XQCQGJleg6eG+tTtAGEZg+OgDEH+LgDcyDaH5MxjYeAROoH/9AUKpU/D2TsGPEbCLMYis3X4lLYXI6jXYxai+BDzhcYgdvLME0f1naItvgbNzBKyuIEE4g6NsLbr/wmIw1iMnQBcC9sAQxA6V5PLCOdioeZSKtblDRF68yJJ4q6oSFQN42TG5WRArV4zGyEuX2XbcgCYCKDhe9nI7V8Pq7iK8HZ7eSaibAKodX4L9zUtA+y7NHLGeI/A/ruXGtCe22LPS3En9BPiooeBy16XZ4wL141puDAqTj2hNBNBa1S+3uqW8mMHdTEHM4F4mLxG2TB1TzLarIqDuf7QYgZ0nUE9EXQT0aoErOJZtwb0GEVJ7ZSJMbNYuwuS2QiylQYTo7coYvgCWtNoxtHm66Ri+KmPYMwHajIh6OzMi6nDVGJFFCFAjSitGtHIF2q2Y2inaKieBJlNu5+HldLZqryDoYcXsMJKTwEngi1ETKDIcT5wQlzQGaDy87BjrluOg63Es4HFMvb3icUzLLuh9HOdVg3o72iuO1/eF5J6tVRLc/53wl17Lmw3/MBGNIyC0EuJwdBhGwGLxK1/IphquW9rRynbOk38CUDYYIouo7RMAAAAASUVORK5CYII=";
        private const string _iconNoDimension = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAACLklEQVR42u1X7Y7SQBS9z+APf7SltOWrhba0dFdWdgVcsjUspBCCH4k/MFHjbqJxJerqW/gqPs4qGt/kOEMpWXdFIEvBTbbJSWfu3Mw5d+7MnZaIPULKJDFpk7AuyEW6rZpEEbmwTvJzuJUu03ojv4QibZA8xI2A/1tA7cNXHH45m4L3l7Xx9/UVcLMHplC3KJEuTfoOSbkqJbNbYRFjY1L2LiU4NGfsI6Z2SdbLCxW5uQ6i0YPR/Ay33YPIKlfCewaj/hS5g/ew7tUgOUcotl8gVx8gY2+ToPdRaL9Etv4WVm0f4mpWoAuz1ftzsnQfVrPLBLyC7T9C2tunhFokeW+IvMtWQqlSjglR1DgEKDuU8k+gWx4J2QZpjg+t8hr2QQvq/SF0k6fiDmXab6CtXIBSJq1xAqNUvuDjk9EeQN19h0LJZX410llqFOWqAtJNyvmnKD35hEK1BaVyCu/hEAX/GPm9B5C9AfKN5zAOP8KsVCFmAuRZ5Hl/GPaX3QNREVnmShVS2ySx/E9tikfS5ETMm/fShFE1W/V5nzXvTMe4cH0EbCwFy2/CxbDwJrwqHHZnONN7Y7595eRnQQffggB9e2caLW9zGx+7KGLlAjjRr24X3zudsQgO3uY2PharAI6eFUbLCX8wjIKQfMREPD63KrF+kHARUdRjITPIQwFyPAKiyDl+/lNAshhfChjxaNL+awoUi0jTvI1tQlG0wz9k/pe6rmPoZtxx5BH5b02IKd+sIXmOAAAAAElFTkSuQmCC";
        private const string _iconJunctionBox = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAABgUlEQVR42mNgAAIpZR0GaXk9Bil6YTl9BjFFHQYGmOVS9LQcCQupmDNQ5HP70o3/QZh8R+gzUOQDrwk3/4MwJWYMDQfIa9oxKOq5YmCYA7DJyWnYUugABX0GPb/S/26tJ//DLCIVOzce+q/tlvWfLAfo+ZWRbTE6xucInA5wbTkB1myeNPm/or4b1ijAi/Xd/1tlLYCGxGHSHCCnYQ2PXwVdZ7ITGHI6AZlJtAPkte3hGkFsch1AjDmjDiBLo4yKKYNZwoT/bu2nwRjEBonRzQFmiRMxshpIjCIHgCoVbHkYm0ZXLIWTa9tJvA5AxsgVGFkOwFY6gsoNihww4FEwpBLhaDlAcwcgV0agCoX8ysiFvMoIhF2ajoA1gqpUUNVKenXsxmCePBWaRY+T3h4ANSKo1SDR9S3+T1abUNst879LwwGyLXZtPgaxHNi8o6hRCmpgktooBTVkh0izXG7A+wX6A9c1U9BlYFBSMh6wzqm0tB6khwzqpdLPYl2wz2GWAwBfdXhkoRFPPAAAAABJRU5ErkJggg==";
        private const string _iconAlignToFamily = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAABb0lEQVR42mNgAAIpZR0GaXk9Bil6YTl9BjFFHQYGmOVS9LQcCQupmDNQ5HP70o3/QZh8R+gzUOQDrwk3/4MwJWYMDQfIa9oxKOq5YmCYA7DJyWnYUugABX0GPb/S/26tJ//DLCIVOzce+q/tlvWfLAfo+ZWRbTE6xucInA5wbTkB1myeNPm/or4b1ijAi/Xd/1tlLYCGxGHSHCCnYQ2PXwVdZ7ITGHI6AZlJtAPkte3hGkFsch1AjDmjDiBLo4yKKYNZwoT/bu2nwRjEBonRzQFmiRMxshpIjCIHgCoVbHkYm0ZXLIWTa9tJvA5AxsgVGFkOwFY6gsoNihww4FEwpBLhaDlAcwcgV0agCoX8ysiFvMoIhF2ajoA1gqpUUNVKenXsxmCePBWaRY+T3h4ANSKo1SDR9S3+T1abUNst879LwwGyLXZtPgaxHNi8o6hRCmpgktooBTVkh0izXG7A+wX6A9c1U9BlYFBSMh6wzqm0tB6khwzqpdLPYl2wz2GWAwBfdXhkoRFPPAAAAABJRU5ErkJggg==";
        private const string _icon3DView = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAINElEQVR4nMWXf3BU1RXHv+fe+95mN5vsbpYEcNBQCRCRwoCM1SpGHEWwtjNqo8Zq/aM6/lHb6jiKYO0atVriOI5t7Qx/WHHsDxtQmVo004AkKkaHCkXDj4AYhBgCSXZfspvdt+/HPf1j2RhCCPzRTr8zu/P27Dv33HPu5553H2GMGCBw4ZpOXv23bf93cQKKGVT8Taf8+WJNAEgGAADJZJYa4U1mS+WitOXTktytG/Y65+o7fkKiOCsAGHKsVZByIKflwFCwYhkApH3r0fG2YS+12hMqVRYa6q1fduQ7QL203NSaM/naLAdS4SnfBYDUc/EnrKbyWQDADFIAgCfgoxEwDX892OggZiLt7gQAzfRnEDqIgYKtXpqq7TU1N9eypSU2a/3uOTZhgx+NRv84kjY+luz7430VAaTcz3jd9JDneIm0LXcAOIQNhQKgOJsjz88Inm0NafR7+Y+NJasOVF29Oo3Y1U8CPysff9d4JdfFIkPPV7LVFFsBANwMKYpADDTFw2Xa7raaKq7lZsjisjTX18tE/TxTEkAEcNkVK0O1DXvm33Xzqzf/4oHZ19z3UHjxj376ePmCzH4Ru/LexN13lxSAT4hEXZ3iZkhuhmSAdvemRtj3ryPP2wEAqIcmZhAROLkuFil3lDViezdGHk5t3paAWtZWB7S3ewSAK+ouM6JVT06vXXDd/BW3YGrNHN/JZgVYI1Aa8ZM93Wp/+z/x5cfvfeL09z1O6fdbmQGgTgHtPjDxNhydAK+bHrKG3U2keU101f07BTVqZoDjy+aSGVpVWVN754LvNRjnXTRfM2t4dk4QCYAI2vehAgE2AgHdu69T7nvvHzi6q+N1tkd+Tan2zkLkhOAXGw3Lia8mV/wpuqb/C05ATLxYACIL744O9fQ+EJl54QMLVt4WOX/BYhjBoO9kRyQAEIlT7mdmgDWMUKlm38fhnZ+Iva2bnMGDnU1V5aW/P9H99vHPno3EakvNZCbv3VjxcGozN0PSNwOAdq2ZNsU0K4Yu/duiBtber+Zdf+uFc6+6DkYg4Du5rAQzSAhMJtYaAGCWlvpe3pFd77ei6723T2RHvJ94Xx5pSb+w19WetzL6SKrlNAir417nxdUHFuZsdadZPvXC5OG9+cHDXQyQVIZZWEY+W0dlSGUATNL6uptTRw/aUMEqpdwrDNHuDTryhrEQqqKbjGpR7hpVMFWQHdcqn32VHkodV++/8hKdP28eaq/5ASouqIFn5+B7DkjI0zInIRAIR5DuP4Y9LRtx5PPdJMIzlQpVssz02nkGvvVo37tFHyLwaD1jKHGHcrwVQg4K6ZVo9kV0zuWovOwOHD+ew9aXfoNdb76CfDaDQGn5aFBmBrOGGQoDIHz+zuvY8tuncKTrKEIzLkWoaiYAkKNJByRwbO3Up61nKmsAgBMQqviUovuOZQFcCwDB2V5YM+DnM4BQqFiwAm5mEIc6t6H708dw0bKVqLlyBZRZAmYfQip072jDvq2bkRlyEJw6D4GSMLSbB/sOiADPJx0SQDzEj2VsrwPAF7i42IrHQLhoeV8qeA8VSCIBMMO305CBUlQuuQV2qgeft7XhUEcbFt90F8xQGLs3v46Bo8dgxmtQVl0J9j1oN18s9Bg6ANsFBMMv2lSxDww0xcPVMa8TXwW/n88baTl2g5IAaw9+3oVZPhVVlzdg5Ot92P6XlwHPBoWrEa6+DAAXAlOxbXIxOZhSq5wHWLZYGcFkECouYX2yAqeoMCh7DpgZ4eqFkKaJTNcHKK2cBd/NjpI1kSSxcBi4YE1fy1kg9AeF9I0zbraT2WnHHs1Q+85p5R7v4vrCO3cIawoQTqpTMj1jQx2VxxNDOFoBZtDO1TWVvA2KmVwAfPamcy7ikx+hJ4JwXCe0OtETXGTnFUkhiIyAf27db5LgJDWgtCG9cM4DLE+sPHMndIwqeKIUuqQlc7B9WdC/wjSjMzTAYN8RhbKfvdwnM2aSpq/zadPL9kMqsd9m4IJHJoEwbevWgYGyEfS++jz1H1xq7XqrdajzXeHnLEFG0AdJBk+wQU4JDCZheGCfnFS3yn79rz1u5liDfeDN1z56cEYw9Vz8ickgXF4YKCFSXzV2AFjuOTc0OKmja0qm1c4vrV4MEYx67OYkWNOpgRkgwwd86WaOKyd56ATczO9yBjXR/o0OANTWjpileZXIFPrA6RD2PFMW53UwgEZdV1en6uvrpffVO3/Nkn3JyKHtP7c+3difO7xDQXtEZsgHCm8eJAQTKdb5YWn37vTcE5+tL3H6Lske3Pg09m5wrkrUKWbQUFbTeAhHT0T9a+NlSuIAfNwRWzW47ZvsqFhaAPUVOC9/f2jKeY9G5iwNMvva6tpOgapvk5s8AM71tyLvPJ47/MYnY3zHDoDk2ilLhXL2RB8aTn5zLEcBwjJHTRvJekEASL0QiUaF1H2O4U9/+Hi2rq5Otj27IYfL8fSSJUtb9v67/0GjfNrtETniy+T2noAeeqq7652XCcC2RHV0YVByLJZz6b5jWQZoYG08PCUO0D0DH0wCIbdKU/VyAiZ81QUlBwLw3wLAf79+ZyT1Yfyw94cqt+OuPb/MffFGw6LAvps+/GGbPHJP64wv7/3oBiAhulZPq1wUzuyLlaX7U8PuJgAYfqaswhA4gLwYTD43ZQsDxInCO8GEEPI6GGoYtwEwheQkAJTH08OWFb9dgY0+27CAhPjo48ZNNQ3hKyFDoZ5UYBho1LNnwrKs+B0AjHG+BZvmJAHMjRNtogQEn9tGP6nE5AfEc9AZg3EzCmeuPWBqhP5f2ADgPykmgUHlINK5AAAAAElFTkSuQmCC";
        private const string _iconAlignedSection = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAE60lEQVR4nM2WS2yUVRTHf+fONHSkdNpaVtaCqRBqYBZRU7gwBIomJCA7I/qqkpY6QpRfGqyVbtN1aG0bq8XImD2qxJ1KJC/PGYsdtNxLbmmSR3vdQMSIhRFIiLhzfdLVnNy5v5z7znbdfPv/3uOoAP89v31O2jJfrL22tqY5O/PFCbmiQbrVbcf9xqCi5tRp5u/pZCkWmyvl8XrZ7KbbpVgz5iEKbXD+nJ3rD3V+b8fwx/2l6Ph6F4Jd+h0bGx7cMgpfsRzHE7smQUHf7N57kvNq3qJsA1JZoe4Q8s0+r6n6ZeAD35E7h9DQiV8iT7Mke7wqmh4utlG71Gd5e8Bzq+YPrHvIl/7Azm25/vknY/e8tWHG34wtLUfGRvqYNj51OdAJ9ur94qA6WPMjXHMPlRHj2trHLgQqI3eKs8HfoezSG4oImjVuurmbd27wFy/wBgi+1T0w9v4ZYf9ZkuUHcyRFxaUw3HHQVL8/SSEj2hBlu2Wt4ge4JcPI6qhtvmr6HbLNCcX1Y/l1O+F1BK0VM8nQEw5pNl3JWt9+IDBZ2iHbAKHv4lXQ6fAWW5Q2GUVFiJX1MgjIj4+9mZaSGhtJz7xzzyROc8TIIMqFUAzSX7XSB2V6XCTIh7PsdBQKnkKOZ3e2zx+fsZfJeBN0XevwFRDn2yxWOd2Y18qjl99yt66E8O6kvU+8AuSSrbZ+6Kwp9zwGkdP3PeX9rTLCb6q/sFEoM+3b1xNzZhDhAMT5fQsGzUbq4JJI+AJ3MRB2yARoE6HP7aQ7FUi56o2kJ3Jjvrz8BQGRQqEI+9z8G8hJNLoc6FWBP3gBUjcOGXyPZmV5Nf7lYL2HVxewCmeOWnPJDNMHcAOCp8y1zNjX0tNlJWQ4Y0dDtNRK30A6VwB3B3WJQmW0DhhFBOi8R6ZOl8Mb4+3CW0o4HHIHHdq7KuxBawjkDqnOVvpD4n7fCojwZnTQwcO/oh0XgHpPB6TZVxsQsn2XPQuxMHbnK7/fK51/wY9QYRv3s48U/vRzflBbdMpG2o6S9E1LudBHuf3Z7clu1KNqXYRfGXHYWLHh+1nUOa7MDHYo4MEeLPrKfcQUCJmdCzFzdjA6ePPJUIEQ7Y/Mj3FD5nhIByYrZ0qN4/rh4z5ZdcdUl+m/+15HH+sgEmOPJk9hFvUhPTHFTE4qwiJLwOYvyeMIBdGRMUUnLQg4SfYiDMDKANjg2qxgEQdghzyG3ZENRZ/n0zcmfaMqQtcbvXsLJaq/BBpq+OQdDpVtEjlSOuL7QWY2bYhZZYv1pJ6IWVnU5mvs91D+Wp8dA2swNuXEIB8Ptuo5u//HLIQK6ZdFwT9ZdMPU7mvAmzT9T7unnLM1xlhrGsDiV/tdKu5ebo7DuB5lHd9wyW5T9zmw8ClUK3ZuoncvYyKsYWjTsh47Tl8eBGQo7IJdEgyslHW26pJmLXOT4P+5G/o0mjf0PyXMK/4GmWxjuuXnDRFIKnI2IzsR3MoA49OOQ1J23uSpQkVoIl5gGaKvslWFZo4ZzSYHMkN5Q7Xa43F2SnK2LXL15W4tk6w3Oa4+1n76R8ZL1LqugZlt6LIEn0i0IQoP8z5IJE5r9d4jD8yKfL5NdGS8RMpL9b/zWPULR0MlH/SVB1bf0fiT8q73zwM+VLNwY/Xm7hAAAAAElFTkSuQmCC";
        private const string _iconLineCutter = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAABdUlEQVR42mNgAAIpZR0GaXk9Bil6YTl9BjFFHQYGmOVS9LQcCQupmDPQ1+cYWJ9hAC2H4FEHjDqAZA3y2k5gjC4urWgExjR1AMhij57L/0FYUd/9P0xcVtWcwaXp6H8QJtURJClW0HVi8Oy7/t9rws3/lhlz4A4wDG0Ei7m1n6GtA0AYZDHIMpBDlAw9/8uomjG4tZ8Gi4EcQvM0oKjvhhIKMN+7d5z9D4oKuuQC5FAAWUyu77E6AJTQ1G1j/uPDqlbh/2GhAPO9oqHXf0L6sOUerKkcZjAuDFJjnbcUzrdImfGfWH3ojiDbAebJ0+B8m7zl1HEAsVGgaOD5H5byYWlBzTqK8iggFsNTfuf5/9jKBZrmAvR8j14u0NwB6PkevVygqQNAxSyouEXP98ihACquaeoAWKWDXOqBKiZYJYUtoVE1CnBVu7iq6dEW0agDCDtAbsBDQH/gHKCgy8CgpGQ8YA6QltaD9JBBvVT6WawL9jnMcgCiTcZcbpFW+QAAAABJRU5ErkJggg==";
        private const string _iconClash = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAABgUlEQVR42mNgAAIpZR0GaXk9Bil6YTl9BjFFHQYGmOVS9LQcCQupmDPQ1+cYWJ9hAC2H4FEHjDoAq6C0ohGDop4rXiylaEi2epwOkFWzZLDMnPvfq+/af68JN/Fij+5L/y3TZv23yp5PtHrz5Kn/ZVRMcTvAMnMeQYMoxSBHYHWAtJIxg2ffVbAiHc+8/4SCVD+wCm6ocUTrfw3HJLzYOKYLrNaz5/J/UJRhOEBe254BZiCITSjxqJj5wx2g7Z71X9k0AC9Wt4/7j818shxgAvSNfekGuIGOVTv+myVNpZ8DbPKWYTjADsgfdcDIcQAo26E7wCJtJv0cQJNsCCocQIUESIGefznBgkjXuxBuoElMD8GCyCiiBVIQ9V7BXhCBMKiYpHVRbJkx5z/OugBUUYAcAao4CBkE8oll5nxw3BOr3iJ9zn8ZVQsi2gPAqpNQFCAHI8nqR1tEow5AcYDcgIeA/sA5QEGXgUEJ2BQbKAdIS+tBesigXir9LNYF+xxmOQDwcLnwnts2KwAAAABJRU5ErkJggg==";
        private const string _iconDistribute = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAyklEQVR42mNgAAIpZR0GaXk9Bil6YTl9BjFFHQYGmOVS9LQcCQupmDPQ1+cYWJ9hAC2H4FEHjDpg1AGjDkDhGEd3/Pfsu/rfa8LN/569V/4bhjb+x6WRWmpRFMIUwTBIMS5DqaUWRSGyIhjGZSi11BJU6FSzGyumVO3QcQBdowCUOIhOWFRSi6IQlD08ey5DFAFTrnFUG05DqaV2tCQcdcCoA0YdAOynDXgI6A+cAxR0GRiUlIwHzAHS0nqQHjKol0o/i3XBPodZDgCZsdbQEAd7qQAAAABJRU5ErkJggg==";
        private const string _iconHomeRun = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAhElEQVR42mNgGAVQICWvR1c86oBRBwxeB3hNuPl/wB0AwwMaBeQ6hFj1RKcBUh1CrFqSEyGxDkFWh08t2bmAkOHoDsCljuJsiG4BNovxOYJq5QAhi3E5hKhsSCs8oA4YsCigeSKkWy4gNRsOWEE0oEXxgFZGQ786HvAGyWibcOQ6YMQCACSHft4kULuGAAAAAElFTkSuQmCC";
        private const string _iconWiringPro = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAcklEQVR42mNgGAVQICWvR1c8/B3gNeHm/5HrAJDlMDzyHIBsOT5HUMUB2CwjFlMtBMixnCZRQKzFNE0DxFo+PB0w4FGAyyK6OIBQnscmT3UHkKoOAxCKM1rID34H0BoPfgfQNQpGG6WjDhh1wIA7YMQCAJqBE7AuHJq9AAAAAElFTkSuQmCC";
        private const string _iconTagLeaderTools = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAZ0lEQVR42mNgGAVQICWvR1c86gCqOMBrws3/5OBRB1DdAeSoH7wOIDdYqRYF5BpISjohygHUigK6OIAmUTDqgAGrC0YdMOqAAXUAqcUsTUOA1qEweB0Ac8SANkoH3AGj/YIBccCIBQDhqczUEN37lgAAAABJRU5ErkJggg==";
        private const string _iconQtyTakeoff = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAdklEQVR42mNgGAVQICWvR1c8OB3gNeHmf3yYmmoGtwPQgwub4ZSqGXXAaCIcLYgGtwPQUzG2VE1IDXqc09UB2BLdyAqBQeEAfCUi3R2AzRF0dwC63Mh0ALI83UtCkkJgQItiQlUpNfDgdgA14npkO4DsRDhiAQB+8fSubTffOQAAAABJRU5ErkJggg==";
        private const string _iconDrabebexExporter = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAb0lEQVR42mNgGAVQICWvR1c8OB3gNeHmf3LxkHAAsjq8DiDFJ8TqQXfsyHIAtiijmwPwpRu8DiA24dEkFwwKB9AqEQ4dB1A7CoaeA0bTALGVzvB1wGgaGHUAuQ4gtuk2uB0wbFvFg79jMqAOGLEAAGHFcmLOCJr/AAAAAElFTkSuQmCC";
        private const string _iconMatchType = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAXklEQVR42mNgGAVQICWvR1c86oBRBwxOB3hNuPmfGIzPYGLNoLoDYOID6gBiQml4OIAaDqW5A4Z3FBCTC+jugAEvB6jigNG6YNQBlCQqUhPt0HHAaBSMRsHIccCIBQCPp4RT9REmIwAAAABJRU5ErkJggg==";
        private const string _iconDimPro = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAgklEQVR42mNgGAVQICWvR1dMNQd4Tbj5f+Q6AGQ5DNPNAciW4sI0DwFKLcfrAGINpVTd0HYANnFCaqnuAGKzJM2igJIEO+qAUQeMOmDUAaMOIKo9QKzl5KrD6wBSfE91B5Aa/KSqwxsFxLT3qIVJSoTUxoM7DZDa4SDFAXhbxSMWAABmpqtOqgS2ygAAAABJRU5ErkJggg==";
        private const string _iconScheduleExport = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAXklEQVR42mNgGAVQICWvR1c8OB3gNeHmf2rgoe8AXJoolR91wNBxwGguoHYUYBOjuQNwsQfUAch6B8wBMDGaJ0JCagbUASM3DYyscmC0LhhtD4ymgaHZMRlQB4xYAACT6Pb5e44DFQAAAABJRU5ErkJggg==";
        private const string _iconScheduleImport = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAZElEQVR42mNgGAVQICWvR1c8NB3gNeHmf2rgoe8AasiPOmBoO2Bk5AJsQUm3KEA3CJsPaOYAbBbRzQG4LKKLA6iVwChKhAPugAFPA4MiFwyKcmC0LhhtEY2mgUHrgOHdMxqxAAAA8PuPQqMGEgAAAABJRU5ErkJggg==";
        private const string _iconWriteWireInfo = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAeUlEQVR42mNgGAVQICWvR1c88hzgNeHm/wFzAMhyGKa7A5AtR3YEXRyAzXIYprkD8Fk+oCFAtzSAz/JRB+B0AL6EQwomuyQcNA7AV4ziYuPTTzUHYLMQW8gN/SgYMAeMNkgGhQNoFedDxwGjaYBWQT50HDBy08CIBQD7w8zUAhb5ZwAAAABJRU5ErkJggg==";
        private const string _iconEditCableCatalog = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAhklEQVR42mNgGAVQICWvR1eM1QFeE27+pxQPDwfAFJFi6KgDaOoAYuKYbg4YkEQ4mguGRSJEl6NrGsAmTzcH4FJDlzSAz6E0dwChUKJpIiQmimieBgg5ni6JEF/I0TQNEBNtdHPAgJSExDicpmmAmFAbvtUxsQ6jWbN8wB1AURQMaNdsxAIA/alQdR+lpDkAAAAASUVORK5CYII=";
        private const string _iconLicense = "iVBORw0KGgoAAAMBYDbXDtBJLAZNUNGiKFSCCYHfutb8KGDGhNaRMGN28i0P3ErDNNkEjZ5jmDmxmTxlfHi6juHGwcsLv9f/cxp5gLsQGyN7DXZtikGrsU+0EncWgFT7WyIQpMXA4lIupRENPWIoNo3n6YKZM4j2dHzUCFwVKhknz8lEiSAZqJG8WV7+ip/7TfNzdBpwenDjQjaX8M7NQag/lv5GZvxfvV6DoXTnOSB5J1f/WFo5jzGRcJXJLpN1Yh9N3EbqUNUhSdMESRAWEN5PhlHysj==";
        private const string _iconUpdate = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAg0lEQVR42mNgGAUUAK8JN/97Tbj5nxIzmCixHBubbg6gFhh1wKgDRh0w6oABdwAjKUUuOWBbgTojRSFAyABK9TJRyyBy9TBR20BS1TJR21ekhhYTNYOWnKhiIqeVg80iQpbjMpeJGimckpwy4AURCy0LmdG6YGinAUoroSETAqNgwAEAsr0wDBVkC7UAAAAASUVORK5CYII=";
        private const string _iconContact = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAnklEQVR42mNgGAWjYBQMMGBE5nhNuPmfHpZuK1CH28s00CHAQqxLKQH4QpaFGI3kOoSYKGXC5XNkS8lJG+h6cHmCidgoIMURyGrRPUOSA8hxBLrlZEUBuY4g1XKSsiG6I5AtQ+eTkmhZyClAYJZhCw1ScwwTpSUZsYmNqg5AdwQlBRYLJSUcNUrKAa8LRh0wOKtjejVMBkUIjIJRMAoA8iVRaN3bwSEAAAAASUVORK5CYII=";
        /// <summary>
        /// Used by the Connect split button's Edit Conduit member and by three of the cable tray
        /// members, each decoded separately at 16 and 32 px.
        /// </summary>
        private const string _iconEditConduit = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAFV0lEQVR42u2XXWwUVRTH/+fOzH6WdvsldFsM+NCHYiKB8qJiIUrShLLCwy6JMSYqUq2JxBiNiMnsJorRFxPF0kXkwQjRnQdiiwnxAbpBwwsgEK2GRJNCP7YtbbdN93Nm7vFhu9CSLi0NRB84bzOZO3Pu//zP79wh3FMwBWMQAGCEIAHixVYEY6w0/QEGgL51ICNENpYVzLSke/e4Rl3qzkHELfpZtXr1+s0AMH7j8rk4kQUwLagEF9a0dV5/QXV6OgDAyqU7TxGdgK4LRCISQEHOu4auCzCwKzpa52tYd16r8J3RKnxnfA3rzge+7PfrOgi6Lu6UHUTc1jWw21vTcFxa5iZpmZu8NQ3H27oGdiMSkcEYK0tKoAVbRNAwhMXmRy5fTXNmYvhgZmLwoMtX2wxV0SMRkq1VYa2gBFMwxso/kxDBWEwRoHfyqeS0yNt+kbf9+VRymki8DQBFX4iFjcZKMMZKsV5GKGQD2JiZHBnrbvcf6G5vOJCeGB4iVdsWOPrnitP7KFcoA7ERIvtiO5lGKGQzOMvMQPmKkhtUF6qbEcItp8YB6/no4E5SnauIqDbQNfApAKhOr59ZQtrVl3Yeu3kopZpHn/x7VebymuRWmOk8GNWkOhpVh6s8P5NMwKFIt9fnMHNDnxc7AgBontEwa7S16zfbZpbNnPhL0cz9qsP7lqI5kZuZzLoqVroUTUF6fPgqsyx3V9avAUtkkolrRMh4qv1P2KaNfGoCqtOLfGryCogmFdXtsHIzX53qeHSeCdVbRguDdx0ZrZMC3Y4yX7Nt2ZByZMrh8VUAhHwqGZNS2Z+ZHl2taW7FWVkXx+RkWW5moh3S7lBd3kYCIX1z8DMiIYXT866Znekzc+lnTu9rnL5DZVm8pKJrjRDZO6IDX3uq/HtSN4cOCoKqODzvsbSTzPb7P762Klqqjts7+ysVzX2JpeXoaffXA0DgSGKUpT3Q83r9hiKMFgKRCgBGELKQjXg6M5EYOfVGwwEACESHX2bIRE97fVRnFgjfrp0RggQDrV/A8VMHTbYdHvjZW1O/NxAd+BgQcFc+UpseT/SAmUbDvWREttolTRg0IAzABstfPbX1r+44PPAJCSHdVStrMxOJ7mCMld4wKB4ha95qAk7ruqnrLH6zrkeyybEN7qr6DwAgmxy7oJL6YcHIvRLM1BLuVeLhLTboNrhoLh5bjw3XOKVywlle8xwJgWxy7IKQCJzcW5tAOExF4yxIylkDV6x+fDMATN34/Vw8stVajDN0+wVA8NCoFz5PIJ/J2Ew0Omj3/3KxvdksidsFWnhB7hPx9s7+So+vdpuVnOo92VE3WnxeFJoABBBnNft7razsONvmi917as9ebN9kFjC7+NQrfHwOxGbnhx6e7Xehfqt53T9YijSCMVYQDs/hAAFgIBAduqq5y5vymanxCrd47LuX6lJL2v3dFWaAKdA1fE31lK+10tPXp4brGmf9RAUUy1sjMkVCKMTIKHZ2mXO7RIXAeSGEIsHpuWa+cxaIWTkJ9z+Kkoui55Y2jh9wPEzgYQIlD6Xj+XEBXRfoMwhN+vI40NdHaGpi9BkEPHUvCTBvHOrJnirJ/mXEs4O8aAJEYIABkHrF/8ra1iN7ctIkEhovSwFpZkloLpYmEYg0MAMkuGQCkqHaZt4CUGNDu6wxF57gZXJJ9RT2owIEaLaZtSBZhQ5CpHAqnq8As8vh9ammUFRSVOf9xKG0LaguL2xzxNUCiHhBjkICehgUARigjnwq+aadz6qABPP9QTLRbAmZbSL+Jh4hS9dZRCKQ/3UXgub/hbEonvkeXBjFH53/R/wLs2iPE+clJgIAAAAASUVORK5CYII=";
        /// <summary>
        /// Used for the Cable Tray split button's face and for its calculate and refresh members.
        /// </summary>
        private const string _iconCableTray = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAE5UlEQVR4nO1WTWxUVRT+zr33zW/bqaWghlRADBg0uCAxuBEaDLbVBEMYjexMNBo2lqALFfM6Go0LS2lcQAkmmhg0rRsTqGiCtpoYEBQNtpTWKFHwh5+2tp2Z92bePcfFtDrtTG1TWbDgS17ez/3Oved+5+dd4AZu4AZmINnZqZOdogGhazuvTM57nWHaLjd8Lqbi9OB9KhJzGCOnj+xYOwIRApEsbHohgOThjosxmx5fDwA6Xnn88NNLM1NjqsAryB3+tq+KFX9iopXHEOh1AJDsglro7ly3sEEvM7zMRGLHTCR2zMsMLyseM8UGTpSFfT0R5NJhUChY6MIzoWE4yGV46rl4zJTSSRFICQfXNAkJNKnk9GguWN5rhTIKlKJQPl1AF3BpzWLqTdXPGp5ibj/6NIDc/3Lg0mJQbz3NLx9EqIvIFn2xAEgs0WwrzeUA9dZT0NjW95h2Yk9CJCzM7x159o4Dk+UJTAXVFQUiLubCBocON6/ar8FcWKq0mmfNAbJKA5CGPf1ubNHyDzjIr7Qc1EZrbu1obBvoAJEkO0UlO0Un3R9CSBE/2Nq3exq3tm5fU9vAXkU6TVQ+p8sqQCCI5swDb5xKhGKJFm/kj3e6m1c9AQCN7UMtkcQS96H2Hw90PUrfTJrYTW/1LwqbqleLuU3tQ684scTLeX/sBNimiXQcMq0KZwkBKSgrnnIiq02kgr30yD7XFdWDHkW+v1/idjcLr21oHxwyOnzQBllNFt0UNmKDsQ7XdVUPNirjBfutk3+RraxTIA+K4vMMgSDQJhQS8xMHOaVNeFsqRdybqg8QMlt1KKKFcEIJv0nGbIHIJoBetzmPlDHbUqkU96bqAxtWW7UT1orUWSGE5h0CEQZsUHX4uTVXmlr7DsZvWfl8097B9YBkozVLN2eGLx49OnJooKl6++1i8zkTjmcCP/Mb573340tW7GraO3gvINnoorrNmau/fqiVfGZFVQjbkrVmb0QaYwDQveuupzJXLzxDxsRJmaX+6J8vfNy8uhGpFOfDejuYvwBoSJF5vHvnnc2ZKxd2THGzI7+/1N28Omm9IIsZP75ZFSAIC1vRUOub2s9GWUhxzv9aOeoMCyklNNHQ2r9BGVLiBbkc51/TDNKOrm3cM1Bn895xBfU9CynDnGloH9zAIssVswgRz+FAAiLZamEm7cTboHXBbaUBthAApDTADBEBhOFAAKVBpKCEJ8f/5WpmiFjYnA9tQtoP0lTqAJHAdVWs9sRY+uI9b4MoGfhpFiKa+lVPV1BABAKoqhBGGRdBUODIdC5BSESUEzbWT/eEYhO/QIRSVOhKZeOype3n6iCsCPgLQAJT93x2nGxIkc6xOFGu5lzopBOprAn88UeCIPhSmZDmIGedaKVMtwWA23BkR/XInDkA11Uf7VwxWs6xYiRbv8pO6Ju40I7l8qe77h6ey6bc6ap8f5TSA6nbAjp185mEZ2uUzo3+pwL+2OWx3paNpTVX5mhXvgyJ5J9r8v276vNV4odOhsU7p5VzTnKhkwSqCrwJhuBdrZ1zxHJWKzMYrlq8HETitoBK5pqBeZ0HACBboZVOY0U4llAS5AEiCFsIBKR0gorE9Meulu16C3Ng0nP/Qt1YLHHu/nx21LEsImxJMwgGIIZYpUXYEgA4E955AEilSuv+usPfE6ttrOBPB0MAAAAASUVORK5CYII=";

        /// <summary>
        /// Decodes base64 image text into a frozen BitmapImage capped at size × size pixels, with a
        /// default of 32. It returns null for null or empty text and for any decode failure, and a
        /// null image leaves the button with no icon.
        /// </summary>
        private static BitmapImage B64Image(string b64, int size = 32)
        {
            if (string.IsNullOrEmpty(b64)) return null;
            try
            {
                // Throws FormatException on text that is not valid base64. The catch below turns
                // that into a null result.
                var bytes = System.Convert.FromBase64String(b64);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // The stream is not disposed here. With CacheOption set to OnLoad, the whole image
                // is read during EndInit, so the bitmap no longer needs the stream afterwards.
                bmp.StreamSource = new MemoryStream(bytes);
                // Cap the decode resolution to the target icon size.
                bmp.DecodePixelWidth  = size;
                bmp.DecodePixelHeight = size;
                // OnLoad makes EndInit read and decode the image immediately, so decoding errors
                // surface inside this try and reach the catch.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // A frozen bitmap cannot be changed afterwards and can be used from threads other
                // than the one that created it.
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }
    }
}
