using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Interop;

namespace DRABEBEX
{
    [Transaction(TransactionMode.Manual)]
    public class WriteWireInfoToConduit : IExternalCommand
    {
        private const string TargetParamName = "Wire Info";
        private const string WireInfoGuidStr = "c3d4e5f6-a7b8-9012-cdef-123456789012";
        private const string CircuitParamName = "Circuit Info";
        private const string CircuitInfoGuidStr = "e5f6a7b8-c9d0-1234-ef01-23456789013b";

        // Idempotently ensure a free-form Text instance parameter with a FIXED GUID,
        // bound to Conduit + Wire. If a binding with this name already exists, make
        // sure it covers both categories; otherwise write a one-parameter shared
        // parameter file and bind the definition from it.
        private static void EnsureTextParameter(Document doc, string paramName, string guidStr, string spFileName, string description)
        {
            Autodesk.Revit.ApplicationServices.Application app = doc.Application;

            CategorySet bindCats = app.Create.NewCategorySet();
            Category conduitCat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Conduit);
            Category wireCat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Wire);
            // Without a Conduit category there is nothing to bind, so the method does nothing.
            if (conduitCat == null) return;
            bindCats.Insert(conduitCat);
            if (wireCat != null) bindCats.Insert(wireCat);

            long conduitEid = Util.EidVal(conduitCat.Id);
            long wireEid = wireCat != null ? Util.EidVal(wireCat.Id) : -1;

            // Already bound? Ensure both categories are covered.
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                if (string.Equals(it.Key?.Name, paramName, StringComparison.OrdinalIgnoreCase))
                {
                    InstanceBinding ib = it.Current as InstanceBinding;
                    if (ib != null)
                    {
                        bool hasCond = false;
                        // When the project has no Wire category, the wire check is treated as
                        // already satisfied, so only conduit coverage decides whether to rebind.
                        bool hasWire = (wireEid < 0);
                        foreach (Category bc in ib.Categories)
                        {
                            long eid = Util.EidVal(bc.Id);
                            if (eid == conduitEid) hasCond = true;
                            if (eid == wireEid) hasWire = true;
                        }
                        if (hasCond && hasWire) return; // bound on both → done
                        if (!hasCond) ib.Categories.Insert(conduitCat);
                        if (!hasWire && wireCat != null) ib.Categories.Insert(wireCat);
                        // ReInsert needs an open transaction, so this method must be called inside
                        // one. Any failure here is swallowed, and the caller later detects a
                        // missing parameter through LookupParameter.
                        try { doc.ParameterBindings.ReInsert(it.Key, ib, GroupTypeId.ElectricalLoads); } catch { }
                    }
                    // A matching name whose binding is not an InstanceBinding, such as a type
                    // binding, also ends here. In that case no new definition is created.
                    return;
                }
            }

            // (Re)create the shared parameter with the fixed GUID in its own file.
            string debugDir = @"C:\ProgramData\DRABEBEX";
            Directory.CreateDirectory(debugDir);
            string spPath = Path.Combine(debugDir, spFileName);
            // The file is overwritten on every call, so it only ever holds this one definition.
            // The fields are tab-separated and the GROUP column value 1 refers to the DRABEBEX
            // group row.
            File.WriteAllText(spPath,
                "# This is a Revit shared parameter file.\r\n" +
                "*GROUP\tID\tNAME\r\n" +
                "Group\t1\tDRABEBEX\r\n" +
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\r\n" +
                $"Param\t{guidStr}\t{paramName}\tTEXT\t\t1\t1\t{description}\t1\r\n");

            string origSpPath = null;
            try { origSpPath = app.SharedParametersFilename; } catch { }
            try
            {
                // Pointing the application at the private file changes a session-wide setting. The
                // finally block restores the user's file, but only when the original path could be
                // read.
                app.SharedParametersFilename = spPath;
                DefinitionFile df = app.OpenSharedParameterFile();
                if (df == null) return;

                DefinitionGroup grp = df.Groups.get_Item("DRABEBEX") ?? df.Groups.Create("DRABEBEX");

                // Reuse an existing definition with this name; else create with the fixed GUID.
                Definition def = null;
                try { def = grp.Definitions.get_Item(paramName) as ExternalDefinition; } catch { }
                if (def == null)
                {
                    ExternalDefinitionCreationOptions defOpts = DrabebexDefOptions.Text(paramName);
                    // The fixed GUID keeps the parameter identical across projects and runs. If
                    // guidStr does not parse, the definition is created with a new GUID.
                    try { defOpts.GUID = new Guid(guidStr); } catch { }
                    def = grp.Definitions.Create(defOpts) as ExternalDefinition;
                }
                if (def == null) return;

                InstanceBinding binding = app.Create.NewInstanceBinding(bindCats);
                // Insert also requires an open transaction. The binding covers Conduit and, when
                // it exists, Wire.
                doc.ParameterBindings.Insert(def, binding, GroupTypeId.ElectricalLoads);
            }
            catch (Exception ex)
            {
                try { File.AppendAllText(Path.Combine(debugDir, "wireinfo_debug.log"), $"{DateTime.Now:u}  EnsureTextParameter({paramName}): {ex}\r\n"); } catch { }
            }
            finally
            {
                try { if (origSpPath != null) app.SharedParametersFilename = origSpPath; } catch { }
            }
        }

        private static void EnsureWireInfoParameter(Document doc)
        {
            // The file names differ per parameter so the two calls do not overwrite each other's
            // definition file.
            EnsureTextParameter(doc, TargetParamName, WireInfoGuidStr, "DRABEBEX_WireInfo_Params.txt", "Wire cable summary for Conduit");
        }

        private static void EnsureCircuitInfoParameter(Document doc)
        {
            EnsureTextParameter(doc, CircuitParamName, CircuitInfoGuidStr, "DRABEBEX_CircuitInfo_Params.txt", "Circuit name for Conduit/Wire");
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        // Returns the circuit name (number, or number/panel) of the electrical
        // system linked to the element.
        internal static string GetCircuitNameFromElement(Element el)
        {
            string FormatES(ElectricalSystem es)
            {
                string num = es?.CircuitNumber;
                if (string.IsNullOrWhiteSpace(num)) return null;
                string panel = es.PanelName;
                // Produces "number/panel", or just the number when no panel is set.
                return string.IsNullOrWhiteSpace(panel) ? num : num + "/" + panel;
            }
            if (el == null) return null;

            // Device (FamilyInstance) — ask GetElectricalSystems directly
            if (el is FamilyInstance fiDev && fiDev.MEPModel != null)
            {
                // Device systems are checked first. The first one with a non-blank circuit number
                // wins.
                ISet<ElectricalSystem> essDev = fiDev.MEPModel.GetElectricalSystems();
                if (essDev != null)
                    foreach (ElectricalSystem es in essDev.OfType<ElectricalSystem>())
                    {
                        string ns = FormatES(es); if (ns != null) return ns;
                    }
            }

            ConnectorManager cm = null;
            if (el is MEPCurve mc2) cm = mc2.ConnectorManager;
            else if (el is FamilyInstance fi2) cm = fi2.MEPModel?.ConnectorManager;
            else if (el is Wire wr2) { string rw = wr2.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME)?.AsString(); if (!string.IsNullOrWhiteSpace(rw)) return rw; }

            if (cm != null)
                foreach (Connector conn in cm.Connectors)
                    if (conn.IsConnected)
                        foreach (Connector r in conn.AllRefs)
                            if (r.Owner is ElectricalSystem es3)
                            {
                                string n = FormatES(es3); if (n != null) return n;
                            }

            if (el is Autodesk.Revit.DB.Electrical.Wire)
            {
                string circName = el.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME)?.AsString();
                if (!string.IsNullOrWhiteSpace(circName))
                {
                    string panelName = string.Empty;
                    Parameter panelParam = el.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                    if (panelParam != null) panelName = panelParam.AsString() ?? string.Empty;
                    return string.IsNullOrWhiteSpace(panelName) ? circName : circName + "/" + panelName;
                }
            }

            var elId = el.Id;
            // Last resort: scan every electrical system in the document for the element as base
            // equipment or member. The cost grows with the number of circuits in the project.
            foreach (ElectricalSystem es in new FilteredElementCollector(el.Document)
                .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
                .Cast<ElectricalSystem>())
            {
                // An element that is base equipment of a circuit with no number falls through, and
                // the scan goes on to the next system.
                if (es.BaseEquipment?.Id == elId) { string n = FormatES(es); if (n != null) return n; }
                ElementSet el2 = es.Elements;
                if (el2 != null)
                    foreach (Element m in el2)
                        if (m.Id == elId) { string n = FormatES(es); if (n != null) return n; }
            }
            return null;
        }

        // Returns the ElectricalSystem linked to the element.
        internal static ElectricalSystem GetElectricalSystemFromElement(Element el)
        {
            if (el == null) return null;

            // Device: ask the connector manager for assigned electrical systems directly
            if (el is FamilyInstance fiDevice && fiDevice.MEPModel != null)
            {
                ISet<ElectricalSystem> essDevice = fiDevice.MEPModel.GetElectricalSystems();
                if (essDevice != null)
                    foreach (ElectricalSystem es in essDevice.OfType<ElectricalSystem>())
                        if (es != null) return es;
            }

            ConnectorManager cm = null;
            if (el is MEPCurve mc) cm = mc.ConnectorManager;
            else if (el is FamilyInstance fi) cm = fi.MEPModel?.ConnectorManager;

            if (cm != null)
                foreach (Connector conn in cm.Connectors)
                    if (conn.IsConnected)
                        foreach (Connector r in conn.AllRefs)
                            if (r.Owner is ElectricalSystem es) return es;

            if (el is Autodesk.Revit.DB.Electrical.Wire wr)
            {
                var wireId = el.Id;
                foreach (ElectricalSystem es in new FilteredElementCollector(el.Document)
                    .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
                    .Cast<ElectricalSystem>())
                {
                    var esElems = es.Elements;
                    if (esElems != null)
                        foreach (Element m in esElems)
                            if (m.Id == wireId) return es;
                }
            }

            // Fallback: FilteredElementCollector scan (already done above for Wire;
            // this covers the other device-related cases)
            var elId = el.Id;
            foreach (ElectricalSystem es in new FilteredElementCollector(el.Document)
                .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
                .Cast<ElectricalSystem>())
            {
                if (es.BaseEquipment?.Id == elId) return es;
                ElementSet elems = es.Elements;
                if (elems != null)
                    foreach (Element m in elems)
                        if (m.Id == elId) return es;
            }
            return null;
        }

        // Reads the assigned Loop number from a device/fitting/wire element.
        // Priority: element params → electrical system params.
        internal static string GetLoopFromElement(Element el)
        {
            if (el == null) return null;
            try
            {
                // The names are tried in this order, and the first non-blank value wins. Integer
                // parameters are converted to text. Other storage types go through AsString.
                string[] loopNames = { "Loop", "DRABEBEX - LOOP", "DRABEBEX Loop", "Circuit Loop" };

                foreach (string name in loopNames)
                {
                    Parameter p = el.LookupParameter(name);
                    if (p == null) continue;
                    // Instance or type param on the family/conduit itself
                    string val = p.StorageType == StorageType.Integer
                        ? p.AsInteger().ToString()
                        : p.AsString();
                    if (!string.IsNullOrWhiteSpace(val)) return val;
                }

                // Try electrical system parameters via BaseEquipment / Elements
                ElectricalSystem es = GetElectricalSystemFromElement(el);
                if (es != null)
                    foreach (string name in loopNames)
                    {
                        Parameter p = es.LookupParameter(name);
                        if (p == null) continue;
                        string val = p.StorageType == StorageType.Integer
                            ? p.AsInteger().ToString()
                            : p.AsString();
                        if (!string.IsNullOrWhiteSpace(val)) return val;
                    }
            }
            catch { }
            return null;
        }

        // ── IExternalCommand ──────────────────────────────────────────────────

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Cancelling a pick or dialog anywhere inside is reported to Revit as Cancelled
            // instead of as an error.
            try { return ExecuteCore(commandData, ref message, elements); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // 1. Pick one or more conduits (whole-run traversal subsumed by manual multi-select)
            IList<Reference> refs;
            try
            {
                refs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new ConduitSelectionFilter(),
                    "Select one or more Conduit segments — each segment's full run is traversed automatically");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }

            if (refs == null || refs.Count == 0) return Result.Cancelled;

            // Check active view BEFORE opening cable selection
            if (!(doc.ActiveView is ViewPlan))
            {
                message = "Wires can only be created in a floor plan or reflected ceiling plan view.\n" +
                          "Switch to a plan view and try again.";
                return Result.Failed;
            }

            // 2. Traverse each selected conduit's full run via connector graph
            var processedIds = new HashSet<ElementId>();
            // Collect path segments as [conduit list, polyline points list]
            var paths = new List<(List<Conduit> conduits, List<XYZ> pts, string label)>();

            foreach (Reference r in refs)
            {
                Conduit selected = doc.GetElement(r) as Conduit;
                if (selected == null) continue;
                // A run reached from an earlier pick is skipped, so picking two segments of one
                // run still draws the wires once.
                if (processedIds.Contains(selected.Id)) continue; // already visited via another selection

                List<Conduit> run = TraverseConduitRun(doc, selected);
                // Also sweep all conduits in the document geometrically (catches conduits
                // that touch endpoints without an explicit fitting) and use whichever
                // result found more segments.
                {
                    string geoDebugPath = @"C:\ProgramData\DRABEBEX\debug.log";
                    Directory.CreateDirectory(Path.GetDirectoryName(geoDebugPath));
                    System.IO.File.AppendAllText(geoDebugPath,
                        $"TraverseConduitRun(BFS) → {run?.Count ?? 0} seg(s) for Id={Util.EidVal(selected.Id)}\n");
                }
                List<Conduit> geoRun = TraverseConduitRunGeometric(doc, selected);
                System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log",
                    $"TraverseConduitRunGeometric → {geoRun.Count} seg(s)\n");
                // The geometric sweep wins when it finds strictly more segments. On a tie the
                // connector-graph result is kept.
                if (run == null || run.Count == 0 ||
                    (geoRun.Count > run.Count)) // pick whichever found more segments
                {
                    string geoDebugPath2 = @"C:\ProgramData\DRABEBEX\debug.log";
                    System.IO.File.AppendAllText(geoDebugPath2,
                        $"  → using Geometric result ({geoRun.Count} > {run?.Count ?? 0})\n");
                    run = geoRun;
                }
                else
                {
                    System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log",
                        $"  → using BFS result ({run.Count} segments)\n");
                }

                // Only conduits are recorded. Fittings visited by the graph walk do not appear in
                // run.
                foreach (Conduit c in run) processedIds.Add(c.Id);

                List<XYZ> polyPts = BuildRunPath(run);
                // Runs that yield fewer than two path points are dropped here without any message.
                // Only when all runs fail is the command reported as failed.
                if (polyPts != null && polyPts.Count >= 2)
                {
                    string circuitLabel = GetCircuitLabel(doc, run);
                    paths.Add((run, polyPts, circuitLabel));
                }
            }

            if (paths.Count == 0)
            {
                message = "Could not build a path from the selected conduit run(s).";
                return Result.Failed;
            }

            // 3. Load catalog + show cable selection window
            List<CableDefinition> catalog;
            try
            {
                // Catalog rows with a blank Size are ignored entirely.
                catalog = (CableConduitCatalogStore.Load()?.Cables ?? new List<CcCableDef>())
                    .Where(c => !string.IsNullOrWhiteSpace(c.Size))
                    .Select(c => new CableDefinition
                    {
                        Size = c.Size, Material = c.Material, Insulation = c.Insulation,
                        DisplayName = c.Display
                    })
                    .ToList();
            }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
            if (catalog == null || catalog.Count == 0)
            {
                message = "The cable catalog is empty. Use Edit Catalog to add cables first.";
                return Result.Failed;
            }

            // Pre-fill circuit name and loop from the first conduit of the first path
            string prefilledCircuit = paths[0].label; // may be empty string
            string prefilledLoop = null;
            try
            {
                Conduit firstCond = paths[0].conduits.Count > 0 ? paths[0].conduits[0] : null;
                if (firstCond != null) prefilledLoop = WriteWireInfoToConduit.GetLoopFromElement(firstCond);
            }
            catch { }

            var cableWin = new CableSelectionWindow(catalog, prefilledCircuit, uidoc, prefilledLoop);

            // Owner the modeless window to Revit's main window
            new WindowInteropHelper(cableWin).Owner = commandData.Application.MainWindowHandle;
            // The window is modeless, but the nested dispatcher frame below keeps Execute from
            // returning until it closes. Revit's API context therefore stays valid for the
            // transactions that follow.
            cableWin.Show();

            // Block this thread until the window closes
            var frame = new System.Windows.Threading.DispatcherFrame();
            // The handler must be attached before PushFrame, otherwise the frame would never be
            // released.
            cableWin.Closed += (s, ev) => frame.Continue = false;
            System.Windows.Threading.Dispatcher.PushFrame(frame);

            // Closing the window without selecting cables cancels the whole command before
            // anything is written to the model.
            if (cableWin.SelectedCables == null || cableWin.SelectedCables.Count == 0)
                return Result.Cancelled;

            string circuitNumber = cableWin.CircuitNumber;

            // ── 3.5 Catalog-driven WireType resolution ────────────────────────
            // User-curated catalog is the source of truth:
            //   (a) Wire Type name MATCHES a Catalog Cable Display  → use that,
            //   (b) Wire Type name does NOT match any Catalog Display
            //         → auto-duplicate an existing Wire Type and rename,
            //   (c) no Wire Type at all exists in the project
            //         → fail with a clear message, nothing else.
            // We do NOT silently substitute a similar cable. The user decides
            // what to install by editing the catalog.
            List<WireType> wireTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(WireType))
                .Cast<WireType>()
                .ToList();

            WireType fallbackClone = wireTypes.FirstOrDefault();
            if (fallbackClone == null)
            {
                message = "No Wire Types exist in the project.\n" +
                          "Create at least one Wire Type first (Manage tab → MEP Settings → " +
                          "Electrical Settings → Wire Types).";
                return Result.Failed;
            }

            // Pre-resolve every selected Cables row to a WireType. Rows whose
            // catalog Display matches an existing WireType are "direct" matches;
            // rows that don't match get queued for auto-duplication (we still
            // need a single transaction to duplicate them, so we collect now
            // and act inside the transaction).
            var resolved = new List<(WireType wt, int qty, CableDefinition def)>();
            var pendingCreate = new List<CableRow>(); // rows that don't match any WireType

            foreach (CableRow row in cableWin.SelectedCables)
            {
                // Matching is by wire type name against the catalog display name, ignoring case.
                // When several types qualify, the first one collected wins.
                WireType match = wireTypes.FirstOrDefault(wt =>
                    string.Equals(wt.Name, row.Definition.DisplayName, StringComparison.OrdinalIgnoreCase));

                if (match != null)
                    resolved.Add((match, row.Qty, row.Definition));
                else
                    pendingCreate.Add(row);
            }

            // ── 4. Bind "Wire Info" + "Circuit Info" params (own transaction) ──
            using (Transaction tx = new Transaction(doc, "DRABEBEX - Bind Wire Info Params"))
            {
                tx.Start();
                EnsureWireInfoParameter(doc);
                EnsureCircuitInfoParameter(doc);
                // Regenerate makes the new bindings visible to LookupParameter on the conduit
                // below.
                doc.Regenerate();
                tx.Commit();
            }

            // Only the first conduit of the first run is checked. Conduits in other runs are
            // stamped only where the parameter is writable text.
            Parameter targetParam = paths[0].conduits[0].LookupParameter(TargetParamName);
            if (targetParam == null)
            {
                message = "Could not create or find the 'Wire Info' shared parameter.\n" +
                          "Please add it manually: Manage → Shared Parameters → bind to Conduits category (Text type).";
                return Result.Failed;
            }
            if (targetParam.IsReadOnly)
            {
                message = "The 'Wire Info' parameter is read-only.";
                return Result.Failed;
            }

            int totalCreated = 0;
            int totalSegments = 0;
            var newWireTypeNames = new List<string>();

            using (Transaction tx = new Transaction(doc, "Add Cables to Conduit Run"))
            {
                tx.Start();

                // Duplicate the existing Wire Type for each unmatched row, give it
                // the catalog Display as its name, and add it into `resolved` so
                // the existing wire-creation loop picks it up.
                foreach (CableRow row in pendingCreate)
                {
                    // Each unmatched row becomes a copy of the first wire type in the project.
                    // Only the name is taken from the catalog, so the electrical properties are
                    // inherited from that first type.
                    ElementType dup = (ElementType)fallbackClone.Duplicate(row.Definition.DisplayName);
                    WireType newWT = dup as WireType;
                    resolved.Add((newWT, row.Qty, row.Definition));
                    newWireTypeNames.Add(row.Definition.DisplayName);
                }

                // Pre-compute the single Wire Info string used for BOTH conduits
                // AND every wire we create (all wires are stamped — CCC-style).
                string summaryStr = string.Join(" + ",
                    resolved.Select(x => x.qty == 1
                        ? x.def.DisplayName
                        : $"{x.qty} NO. ({x.def.DisplayName})"));

                string circuitStr = circuitNumber ?? string.Empty;

                // Create one Wire per unit count — CCC-style, all wires inside EVERY
                // conduit of the (possibly multi-segment) run get the Wire Info stamp.
                foreach (var path in paths)
                {
                    List<Conduit> runConduits = path.conduits;
                    // BuildRunPath returns an arcFlag list parallel to the polyline points.
                    List<bool> runArcFlags;
                    // The path is rebuilt here to get the arc flags. The points from the first
                    // pass are not reused.
                    List<XYZ> rawRunPath = BuildRunPath(runConduits, out runArcFlags);
                    {
                        var sb = new System.Text.StringBuilder();
                        sb.AppendLine($"=== Run #{paths.IndexOf(path)} — {runConduits.Count} segment(s) ===");
                        foreach (Conduit seg in runConduits)
                        {
                            Curve c = (seg.Location as LocationCurve)?.Curve;
                            string kind = c is Arc ? "Arc " : "Line";
                            XYZ p0 = c?.GetEndPoint(0);
                            XYZ p1 = c?.GetEndPoint(1);
                            sb.AppendLine($"  [{kind}] Id={Util.EidVal(seg.Id)} " +
                                $"P0=({p0?.X:F3},{p0?.Y:F3},{p0?.Z:F3}) " +
                                $"P1=({p1?.X:F3},{p1?.Y:F3},{p1?.Z:F3})");
                        }
                        System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log", sb.ToString());
                    }
                    if (rawRunPath == null || rawRunPath.Count < 2)
                    {
                        System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log",
                            $"BuildRunPath returned <2 pts for run with {runConduits.Count} segments — skipped\n");
                        // Skipped runs still add to the segment count in the final message, so
                        // that count can be larger than the number of conduits actually stamped.
                        totalSegments += runConduits.Count;
                        continue; // skip this run, count its segments, do NOT abort cable creation
                    }
                    {
                        var dbg = new System.Text.StringBuilder();
                        dbg.AppendLine($"  BuildRunPath → {rawRunPath.Count} pts:");
                        for (int i = 0; i < rawRunPath.Count; i++)
                            dbg.AppendLine($"    [{i}] ({rawRunPath[i].X:F3},{rawRunPath[i].Y:F3},{rawRunPath[i].Z:F3}) arc={runArcFlags[i]}");
                        System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log", dbg.ToString());
                    }

                    List<XYZ> runPath = rawRunPath; // assign raw first so filter has a source

                    // Filter path for PLAN VIEW wire creation: merge points that are
                    // closer than 0.01 ft in XY, then drop near-duplicate points.
                    runPath = FilterPlanPath(runPath);
                    if (runPath == null || runPath.Count < 2)
                    {
                        System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log",
                            "FilterPlanPath reduced run to <2 pts — skipped\n");
                        totalSegments += runConduits.Count;
                        continue;
                    }

                    // This runs after FilterPlanPath, which already merged points within 0.01 ft
                    // in XY. With the same tolerance, it mostly catches any repeats left behind.
                    runPath = DeduplicatePlanPath(runPath, 0.01);
                    if (runPath == null || runPath.Count < 2)
                    {
                        System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log",
                            "DeduplicatePlanPath reduced run to <2 pts — skipped\n");
                        totalSegments += runConduits.Count;
                        continue;
                    }

                    foreach (var entry in resolved)
                    {
                        // One wire is created for each unit of quantity, and all of them follow
                        // the same path. A failed wire is logged and skipped, and the transaction
                        // still commits.
                        for (int i = 0; i < entry.qty; i++)
                        {
                            try
                            {
                                Wire newWire = Wire.Create(
                                    doc,
                                    entry.wt.Id,
                                    doc.ActiveView.Id,
                                    WiringType.Chamfer,
                                    (IList<XYZ>)runPath,
                                    null,
                                    null);

                                if (newWire != null)
                                {
                                    // Stamp BOTH params on every wire (CCC-style).
                                    Parameter wireTargetParam = newWire.LookupParameter(TargetParamName);
                                    if (wireTargetParam != null && !wireTargetParam.IsReadOnly
                                        && wireTargetParam.StorageType == StorageType.String)
                                        wireTargetParam.Set(summaryStr);

                                    Parameter wireCircuitParam = newWire.LookupParameter(CircuitParamName);
                                    if (wireCircuitParam != null && !wireCircuitParam.IsReadOnly
                                        && wireCircuitParam.StorageType == StorageType.String)
                                        wireCircuitParam.Set(circuitStr);

                                    totalCreated++;
                                }
                                else
                                {
                                    System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log",
                                        $"Wire.Create returned null for {entry.def.DisplayName}\n" +
                                        $"  runPath pts: {runPath.Count}, first: {runPath[0]}, last: {runPath[runPath.Count - 1]}\n");
                                }
                            }
                            catch (Exception wireEx)
                            {
                                System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log",
                                    $"Wire.Create EXCEPTION: {wireEx.Message}\n" +
                                    $"  runPath pts: {runPath.Count}, first: {runPath[0]}, last: {runPath[runPath.Count - 1]}\n");
                            }
                        }
                    }

                    // Stamp Wire Info onto each conduit
                    foreach (Conduit cond in runConduits)
                    {
                        Parameter condParam = cond.LookupParameter(TargetParamName);
                        if (condParam != null && !condParam.IsReadOnly
                            && condParam.StorageType == StorageType.String)
                        {
                            condParam.Set(summaryStr);
                        }
                        Parameter condCircuitParam = cond.LookupParameter(CircuitParamName);
                        if (condCircuitParam != null && !condCircuitParam.IsReadOnly
                            && condCircuitParam.StorageType == StorageType.String)
                        {
                            condCircuitParam.Set(circuitStr);
                        }
                    }

                    totalSegments += runConduits.Count;
                }

                // The duplicated wire types, wires and stamps are committed together in one
                // transaction.
                tx.Commit();

                string autoCreatedNote = newWireTypeNames.Count > 0
                    ? $"\n\n⚡ Auto-created {newWireTypeNames.Count} new Wire Type(s):\n" +
                      string.Join("\n", newWireTypeNames)
                    : string.Empty;

                string circuitNote = string.IsNullOrWhiteSpace(circuitNumber)
                    ? string.Empty
                    : $"\n\nCircuit: {circuitNumber}";

                DrabebexMsg.Task("Done",
                    $"Created {totalCreated} wire(s) across {paths.Count} run(s) ({totalSegments} segment(s)):\n" +
                    $"\n{summaryStr}" +
                    $"{circuitNote}" +
                    $"{autoCreatedNote}");
            }
            return Result.Succeeded;
        }

        // ── Run traversal ─────────────────────────────────────────────────────

        private static List<Conduit> TraverseConduitRun(Document doc, Conduit start)
        {
            // Breadth-first walk over connector references. Conduits and conduit fittings are
            // followed, while equipment and devices stop the walk, so a run ends at a panel or
            // box.
            var visited = new HashSet<ElementId>();
            var result = new List<Conduit>();
            var queue = new Queue<Element>();

            queue.Enqueue(start);
            visited.Add(start.Id);

            while (queue.Count > 0)
            {
                Element current = queue.Dequeue();

                if (current is Conduit c)
                    result.Add(c);

                // Traverse via ConnectorManager (covers MEPCurve and FamilyInstance)
                ConnectorManager cm = null;
                if (current is MEPCurve mep) cm = mep.ConnectorManager;
                else if (current is FamilyInstance fi) cm = fi.MEPModel?.ConnectorManager;

                if (cm == null) continue;

                foreach (Connector conn in cm.Connectors)
                {
                    if (!conn.IsConnected) continue;
                    foreach (Connector neighbor in conn.AllRefs)
                    {
                        Element owner = neighbor.Owner;
                        if (owner == null || visited.Contains(owner.Id)) continue;
                        // An owner is marked as visited even when it is not enqueued. Equipment is
                        // therefore checked only once.
                        visited.Add(owner.Id);
                        // Only traverse along conduits and fittings (not electrical equipment)
                        if (owner is Conduit) queue.Enqueue(owner);
                        else if (owner is FamilyInstance ownerFi)
                        {
                            // Conduit fittings are FamilyInstances with OST_ConduitFitting category
                            ElementId catId = ownerFi.Category?.Id;
                            // Fittings are recognised by category id alone. A fitting of any other
                            // category ends the walk.
                            if (catId != null && Util.EidVal(catId) == (long)BuiltInCategory.OST_ConduitFitting)
                                queue.Enqueue(owner);
                        }
                    }
                }
            }

            return result;
        }

        // Geometric sweep: finds all Conduit instances in the document that have an
        // endpoint within tolFeet of an endpoint of an already-found conduit.  This
        // catches conduits that the Revit connector graph misses — e.g. conduits drawn
        // end-to-end whose ends don't have connector references because no fitting
        // was placed at the joint.
        private static List<Conduit> TraverseConduitRunGeometric(Document doc,
                                                                   Conduit start,
                                                                   double tolFeet = 0.05 /* ~15 mm */)
        {
            var found = new List<Conduit> { start };
            var allConduits = new FilteredElementCollector(doc)
                .OfClass(typeof(Conduit))
                .Cast<Conduit>()
                .ToList();

            // Build endpoint cache
            var epCache = new List<(Conduit c, XYZ p0, XYZ p1)>();
            foreach (var c in allConduits)
            {
                Curve curve = (c.Location as LocationCurve)?.Curve;
                if (curve == null) continue;
                epCache.Add((c, curve.GetEndPoint(0), curve.GetEndPoint(1)));
            }

            // Find start entry in cache
            var startEntry = epCache.FirstOrDefault(e => e.c.Id == start.Id);
            if (startEntry.c == null) return found; // shouldn't happen

            var visited = new HashSet<ElementId> { start.Id };
            var queue = new Queue<(XYZ front, XYZ back)>();
            queue.Enqueue((startEntry.p0, startEntry.p1));

            while (queue.Count > 0)
            {
                var (front, back) = queue.Dequeue();
                // Each newly found conduit is compared against every conduit in the document, so
                // the worst case grows with the square of the conduit count.
                foreach (var (c, p0, p1) in epCache)
                {
                    if (visited.Contains(c.Id)) continue;
                    // Check if any endpoint is close to either current end of the run
                    if (p0.DistanceTo(front) <= tolFeet || p0.DistanceTo(back) <= tolFeet ||
                        p1.DistanceTo(front) <= tolFeet || p1.DistanceTo(back) <= tolFeet)
                    {
                        visited.Add(c.Id);
                        found.Add(c);
                        // The run grows from the new conduit's ends as well, so an end-to-end
                        // chain of any length is followed.
                        queue.Enqueue((p0, p1));
                    }
                }
            }

            return found;
        }

        private static List<XYZ> BuildRunPath(List<Conduit> segments)
        {
            // The arc flags are discarded here. This form only decides whether a run gives a
            // usable path.
            List<bool> _unused; return BuildRunPath(segments, out _unused);
        }

        /// <summary>
        /// Builds the ordered 3D polyline for a conduit run.
        /// arcFlags[i] is true when polyline point i was generated by TessellateBendArc
        /// or by the Bezier bend inserted between two straight segments.
        /// False for: the start point, start/end of straight segments and straight
        /// gap points.
        /// BuildCornerPath uses this to skip miter-intersection at arc vertices.
        /// </summary>
        private static List<XYZ> BuildRunPath(List<Conduit> segments, out List<bool> arcFlags)
        {
            arcFlags = new List<bool>();
            // Returns an ordered 3D path tracing the centerline of the conduit run.
            //
            // For a single segment (common case): simply returns the two curve endpoints.
            //
            // For multiple segments: uses chain-walk through shared endpoints rather than
            // sorting by proximity to the initial start point.  Proximity-sorting fails when
            // the run bends 90 degrees because the endpoint of the first segment that is
            // closest to "start" may be a MIDDLE node of the bend (reachable from two
            // directions), causing two segments to be picked and the path to terminate early.
            //
            // Chain-walk requires that each subsequent segment shares an endpoint (within
            // breakThreshold) with the segment already added.
            if (segments == null || segments.Count == 0) return null;

            if (segments.Count == 1)
            {
                Curve c = (segments[0].Location as LocationCurve)?.Curve;
                // A single conduit without a location curve has no path, and the run is dropped.
                if (c == null) return null;

                // For a Revit Arc conduit element, tessellate the arc into intermediate
                // 3D points. For Line conduits, return just the two endpoints.
                if (c is Arc arc)
                {
                    var tess = TessellateBendArc(arc, false);
                    arcFlags.AddRange(Enumerable.Repeat(true, tess.Count)); // every tessellated point is arc geometry
                    return tess;
                }

                arcFlags.Add(false); // both endpoints of a straight segment
                arcFlags.Add(false);
                return new List<XYZ> { c.GetEndPoint(0), c.GetEndPoint(1) };
            }

            var pts = new List<(ElementId id, XYZ p0, XYZ p1, Curve curve)>();
            foreach (Conduit seg in segments)
            {
                Curve c = (seg.Location as LocationCurve)?.Curve;
                if (c == null) continue;
                pts.Add((seg.Id, c.GetEndPoint(0), c.GetEndPoint(1), c));
            }

            // When no segment has a location curve, the run has no path.
            if (pts.Count == 0) return null;

            // ── Compute break threshold ────────────────────────────────────────────
            // Compute minimum distance between any DIFFERENT segments' endpoints.
            // Connected conduits sit at distance ~0 (same point); separate chains are
            // far apart.  We break when the best connection exceeds 2x the observed gap,
            // clamped to [0.5, 3.0] ft (handles cases where gap is tiny but non-zero).
            double breakThreshold = 0.5;
            if (pts.Count >= 2)
            {
                double minCrossGap = double.MaxValue;
                for (int _i = 0; _i < pts.Count; _i++)
                for (int _j = _i + 1; _j < pts.Count; _j++)
                {
                    double gap00 = pts[_i].p0.DistanceTo(pts[_j].p0);
                    double gap01 = pts[_i].p0.DistanceTo(pts[_j].p1);
                    double gap10 = pts[_i].p1.DistanceTo(pts[_j].p0);
                    double gap11 = pts[_i].p1.DistanceTo(pts[_j].p1);
                    double g = Math.Min(Math.Min(gap00, gap01), Math.Min(gap10, gap11));
                    if (g < minCrossGap) minCrossGap = g;
                }
                if (minCrossGap < double.MaxValue)
                {
                    // Worked example: a 0.2 ft minimum gap gives 0.4, which is raised to 0.5; a
                    // 1.2 ft gap gives 2.4; a 2 ft gap gives 4, which is capped at 3.0. A run of
                    // touching conduits (gap 0) therefore always uses 0.5 ft.
                    breakThreshold = Math.Max(0.5, Math.Min(minCrossGap * 2.0, 3.0));
                }

                System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log",
                    $"  BuildRunPath: minCrossGap={minCrossGap:F4}ft -> breakThreshold={breakThreshold:F4}ft\n");
            }
            // ──────────────────────────────────────────────────────────────────────

            var ordered = new List<XYZ>();
            var used = new HashSet<ElementId>();

            // Pick the endpoint of segment A that is NOT shared with segment B.
            // Filter to non-Arc segments only.  Arc conduit segments always have
            // their endpoints IN the middle of the run (P0/P1 are at the tangent junctions
            // with neighbouring straight segments).  Using Arc endpoints as "free" start
            // points corrupts the chain by jumping to a middle bend point and creating a
            // duplicate mid-run section.  Straight segments have P0 at one end of the run
            // and P1 at the other — their free endpoints are the true run ends.
            // Fallback to all segments only if every segment is an Arc (pure bend run).
            XYZ FindFreeEnd(List<(ElementId id, XYZ p0, XYZ p1, Curve curve)> list)
            {
                // Prefer non-Arc segments so that neighbours across arc junctions are NOT
                // treated as shared endpoints (avoids chain-walk breaking at bend corners).
                var straightList = list.Where(s => !(s.curve is Arc)).ToList();
                var searchList = straightList.Count > 0 ? straightList : list;

                System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log",
                    $"  FindFreeEnd: total={list.Count} straight={straightList.Count} searching={searchList.Count}\n");

                foreach (var s in searchList)
                {
                    // An end is free when no other segment has an endpoint within breakThreshold
                    // of it. The check runs against the full list, arcs included, even though only
                    // straight segments are tried as candidates.
                    bool p0Free = list.All(o => o.id == s.id ||
                        (o.p0.DistanceTo(s.p0) > breakThreshold &&
                         o.p1.DistanceTo(s.p0) > breakThreshold));
                    if (p0Free)
                    {
                        System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log",
                            $"  FindFreeEnd → P0 free: Id={Util.EidVal(s.id)} pt=({s.p0.X:F3},{s.p0.Y:F3},{s.p0.Z:F3})\n");
                        return s.p0;
                    }
                    bool p1Free = list.All(o => o.id == s.id ||
                        (o.p0.DistanceTo(s.p1) > breakThreshold &&
                         o.p1.DistanceTo(s.p1) > breakThreshold));
                    if (p1Free)
                    {
                        System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log",
                            $"  FindFreeEnd → P1 free: Id={Util.EidVal(s.id)} pt=({s.p1.X:F3},{s.p1.Y:F3},{s.p1.Z:F3})\n");
                        return s.p1;
                    }
                }
                // Fallback: first segment's P0
                System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log",
                    $"  FindFreeEnd → FALLBACK pts[0].P0=({pts[0].p0.X:F3},{pts[0].p0.Y:F3},{pts[0].p0.Z:F3})\n");
                // A closed loop has no free end, so the walk starts at the first segment's P0.
                return pts[0].p0;
            }

            XYZ current = FindFreeEnd(pts);
            ordered.Add(current);
            arcFlags.Add(false); // start point — not arc geometry

            while (used.Count < pts.Count)
            {
                // Find segment with an endpoint closest to `current` (not yet used)
                var best = (id: ElementId.InvalidElementId, p0: XYZ.Zero, p1: XYZ.Zero, curve: (Curve)null);
                double bestDist = double.MaxValue;
                bool bestUseP0 = false;

                foreach (var s in pts)
                {
                    if (used.Contains(s.id)) continue;
                    double dP0 = s.p0.DistanceTo(current);
                    double dP1 = s.p1.DistanceTo(current);
                    // The flags are deliberately inverted. bestUseP0 is true when P1 is nearest to
                    // current, meaning the segment is entered at P1 and walked towards P0. The arc
                    // and straight branches below both rely on this meaning.
                    if (dP0 < bestDist) { bestDist = dP0; best = s; bestUseP0 = false; }
                    if (dP1 < bestDist) { bestDist = dP1; best = s; bestUseP0 = true; }
                }

                // If no unused segment lies within breakThreshold, the walk stops. The segments
                // left over are dropped from the wire path and no error is raised.
                if (best.id == ElementId.InvalidElementId || bestDist > breakThreshold)
                {
                    System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\debug.log",
                        $"  chain-walk BREAK: used={used.Count}/{pts.Count}, bestDist={bestDist:F4} (>{breakThreshold:F4}ft), current=({current.X:F3},{current.Y:F3},{current.Z:F3})\n");
                    break;
                }

                used.Add(best.id);

                if (best.curve is Arc arc)
                {
                    // The arc's endpoints are just the TANGENT junction points — NOT the
                    // bend apex. Tessellate the arc into sample points and mark each
                    // of them as arc geometry.
                    var tess = TessellateBendArc(arc, bestUseP0);
                    // tess[0] == current (the arc's junction endpoint we came from)
                    // Append the remaining sample points; mark each as arc geometry.
                    for (int _t = 1; _t < tess.Count; _t++)
                    {
                        ordered.Add(tess[_t]);
                        arcFlags.Add(true);
                    }
                    // After an arc, current is the arc's exit junction. The next straight segment
                    // then starts from there with a zero gap.
                    current = tess[tess.Count - 1];
                }
                else
                {
                    XYZ entryPt = bestUseP0 ? best.p1 : best.p0; // near current
                    XYZ exitPt = bestUseP0 ? best.p0 : best.p1; // far end of conduit

                    double connGap = entryPt.DistanceTo(current);
                    bool arcAdded = false;

                    // For short gaps between straight segments, add a Bezier bend through
                    // the intersection of the two conduit lines
                    if (connGap > 0.0001)
                    {
                        XYZ dir1 = null;
                        // The incoming direction needs two points already in the path. Right after
                        // the start point there is no direction, so the first gap is never bent.
                        if (ordered.Count >= 2)
                        {
                            XYZ prev2 = ordered[ordered.Count - 2];
                            XYZ prev1 = ordered[ordered.Count - 1];
                            if (prev2.DistanceTo(prev1) > 1e-6)
                                dir1 = (prev1 - prev2).Normalize();
                        }

                        XYZ dir2 = null;
                        if (entryPt.DistanceTo(exitPt) > 1e-6)
                            dir2 = (exitPt - entryPt).Normalize();

                        if (dir1 != null && dir2 != null)
                        {
                            XYZ neg_dir2 = new XYZ(-dir2.X, -dir2.Y, -dir2.Z);
                            // The second line is passed with the negated direction so that both
                            // lines point towards the joint. The result is the point on the
                            // incoming line closest to the outgoing line. It is null when the two
                            // lines are parallel.
                            XYZ joinPt = LineLineClosestPoint3D(current, dir1, entryPt, neg_dir2);
                            // The Bezier bend is only inserted when the joint lies within four
                            // times the gap of both ends. Example: with a 0.1 ft gap, the joint
                            // must be closer than 0.4 ft to each end. Otherwise a near-parallel
                            // intersection far away would bulge the wire, so a straight gap point
                            // is added instead.
                            if (joinPt != null &&
                                joinPt.DistanceTo(current) < connGap * 4.0 &&
                                joinPt.DistanceTo(entryPt) < connGap * 4.0)
                            {
                                // Add curve points for smooth bend (8 points via quadratic Bezier)
                                const int nBendPts = 8;
                                for (int _b = 1; _b <= nBendPts; _b++)
                                {
                                    // t runs from 1/8 to 8/8, so the last bend point equals
                                    // entryPt and current is never repeated. Because of this,
                                    // entryPt is not added a second time below.
                                    double t = _b / (double)nBendPts;
                                    double mt = 1.0 - t;
                                    ordered.Add(new XYZ(
                                        mt * mt * current.X + 2 * mt * t * joinPt.X + t * t * entryPt.X,
                                        mt * mt * current.Y + 2 * mt * t * joinPt.Y + t * t * entryPt.Y,
                                        mt * mt * current.Z + 2 * mt * t * joinPt.Z + t * t * entryPt.Z));
                                    arcFlags.Add(true); // Bezier is a micro-arc
                                }
                                current = entryPt;
                                arcAdded = true;
                            }
                        }
                    }

                    // Gaps at or below 1e-6 ft add nothing. Gaps between 1e-6 and 0.0001 ft skip
                    // the bend attempt but still add entryPt as a straight point.
                    if (!arcAdded && connGap > 1e-6)
                    {
                        ordered.Add(entryPt); // straight gap — not arc
                        arcFlags.Add(false);
                    }

                    // Add the conduit's free (far) endpoint — NOT arc geometry
                    ordered.Add(exitPt);
                    arcFlags.Add(false);
                    current = exitPt;
                }
            }

            if (ordered.Count < 2) return null;
            return ordered;
        }

        /// <summary>
        /// Tessellates a Revit Arc conduit into intermediate 3D sample points,
        /// one sub-segment per ~10° of arc angle, minimum 8.
        /// </summary>
        private static List<XYZ> TessellateBendArc(Arc arc, bool reversed)
        {
            // arc.Length is the ARC LENGTH (not the angle); Length/Radius gives the
            // angle in radians, converted to degrees for the sub-segment count.
            int nSeg = Math.Max((int)(Math.Abs(arc.Length / arc.Radius) * 180.0 / Math.PI / 10.0), 8);

            var pts = new List<XYZ>(nSeg + 1);
            for (int _k = 0; _k <= nSeg; _k++)
            {
                double t = (double)_k / (double)nSeg;
                double p = reversed ? 1.0 - t : t;
                // With normalized evaluation, parameter 0 is the arc's P0 and 1 is its P1.
                // reversed walks from P1 to P0.
                pts.Add(arc.Evaluate(p, true));
            }
            return pts;
        }

        /// <summary>
        /// Replaces each interior vertex of the raw path by the miter intersection of
        /// its two adjacent segment lines. Points flagged as arc geometry are kept as-is.
        /// If the adjacent lines are parallel, the midpoint between the vertex and the
        /// start of the next segment is used.
        /// </summary>
        private static List<XYZ> BuildCornerPath(List<Conduit> segments, List<XYZ> rawPath, List<bool> arcFlags = null)
        {
            // A single segment or a two-point path has no interior corner to replace.
            if (segments.Count <= 1 || rawPath.Count <= 2) return rawPath;

            // Non-degenerate segments as (start point, unit direction)
            var segLines = new List<(XYZ start, XYZ dir)>();
            for (int i = 0; i < rawPath.Count - 1; i++)
            {
                XYZ delta = rawPath[i + 1] - rawPath[i];
                double len = delta.GetLength();
                // Zero-length steps are skipped so that the unit direction is defined. Because of
                // this, segLines indices can drift from rawPath indices when duplicates are
                // present.
                if (len < 1e-9) continue;
                segLines.Add((rawPath[i], delta.Divide(len)));
            }

            if (segLines.Count < 2) return rawPath;

            var result = new List<XYZ> { segLines[0].start };
            for (int i = 0; i < segLines.Count - 1; i++)
            {
                int vertex = i + 1;
                // The flag lookup uses the segment index plus one. This matches the rawPath vertex
                // only when no zero-length step was skipped above.
                if (arcFlags != null && vertex < arcFlags.Count && arcFlags[vertex])
                {
                    // Arc geometry is already smooth — keep the point
                    result.Add(rawPath[vertex]);
                    continue;
                }

                XYZ corner = LineLineClosestPoint3D(segLines[i].start, segLines[i].dir,
                                                    segLines[i + 1].start, segLines[i + 1].dir);
                if (corner == null)
                {
                    XYZ p = rawPath[vertex];
                    XYZ q = segLines[i + 1].start;
                    // For parallel adjacent lines there is no intersection, so the midpoint is
                    // used instead.
                    corner = new XYZ((p.X + q.X) * 0.5, (p.Y + q.Y) * 0.5, (p.Z + q.Z) * 0.5);
                }
                result.Add(corner);
            }
            result.Add(rawPath[rawPath.Count - 1]);
            return result;
        }

        // Point on line A (pA + t·dA) closest to line C (pC + s·dC), for unit
        // directions. Returns null if the lines are parallel.
        private static XYZ LineLineClosestPoint3D(XYZ pA, XYZ dA, XYZ pC, XYZ dC)
        {
            XYZ w = pA - pC;
            double dirDot = dA.DotProduct(dC);
            double denom = 1.0 - dirDot * dirDot;
            // 1e-8 on sin²θ corresponds to lines within about 0.006° of each other.
            if (Math.Abs(denom) < 1e-8) return null;

            double dw = dA.DotProduct(w);
            double cw = dC.DotProduct(w);
            // Closed-form parameter along line A for the closest point between two skew lines with
            // unit directions. denom = 1 − cos²θ = sin²θ, which is why near-parallel lines are
            // rejected by the 1e-8 check above.
            double t = (dirDot * cw - dw) / denom;
            return new XYZ(pA.X + dA.X * t, pA.Y + dA.Y * t, pA.Z + dA.Z * t);
        }

        /// <summary>
        /// Rounds the corners of a polyline. First merges pairs of consecutive points
        /// closer than 0.5 ft in XY into their midpoint, then replaces each interior
        /// vertex by a quadratic Bezier (nPts points) running from the midpoint of the
        /// incoming segment to the midpoint of the outgoing segment.
        /// </summary>
        private static List<XYZ> SmoothElbowJoints(List<XYZ> path, int nPts = 5)
        {
            if (path == null || path.Count < 3 || nPts < 2) return path;

            var merged = new List<XYZ> { path[0] };
            int idx = 1;
            while (idx < path.Count)
            {
                if (idx < path.Count - 1)
                {
                    XYZ a = path[idx];
                    XYZ b = path[idx + 1];
                    double dXY = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                    // Merging consumes two points at once. Example: points 0.3 ft apart in XY
                    // become their midpoint, and the next point is compared afresh.
                    if (dXY < 0.5)
                    {
                        merged.Add(new XYZ((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5));
                        idx += 2;
                        continue;
                    }
                }
                merged.Add(path[idx]);
                idx++;
            }

            // If merging leaves fewer than three points, there is no corner to round and the input
            // is returned unchanged.
            if (merged.Count < 3) return path;

            var smoothed = new List<XYZ> { merged[0] };
            for (int k = 1; k < merged.Count - 1; k++)
            {
                XYZ prev = merged[k - 1];
                XYZ corner = merged[k];
                XYZ next = merged[k + 1];
                XYZ midIn = new XYZ((prev.X + corner.X) * 0.5, (prev.Y + corner.Y) * 0.5, (prev.Z + corner.Z) * 0.5);
                XYZ midOut = new XYZ((corner.X + next.X) * 0.5, (corner.Y + next.Y) * 0.5, (corner.Z + next.Z) * 0.5);

                smoothed.Add(midIn);
                for (int m = 1; m < nPts; m++)
                {
                    // m starts at 1 because m = 0 would repeat midIn, which was just added. Each
                    // corner therefore adds nPts points.
                    double t = (double)m / (nPts - 1);
                    double mt = 1.0 - t;
                    smoothed.Add(new XYZ(
                        mt * mt * midIn.X + 2 * mt * t * corner.X + t * t * midOut.X,
                        mt * mt * midIn.Y + 2 * mt * t * corner.Y + t * t * midOut.Y,
                        mt * mt * midIn.Z + 2 * mt * t * corner.Z + t * t * midOut.Z));
                }
            }
            smoothed.Add(merged[merged.Count - 1]);

            return smoothed.Count < 2 ? path : smoothed;
        }

        /// <summary>
        /// Filters the conduit run polyline for PLAN VIEW wire creation.
        /// A point that lies within 0.01 ft (in XY) of the previously kept point
        /// replaces it; all other points are kept.
        ///
        /// Returns null if fewer than 2 points remain.
        /// </summary>
        private static List<XYZ> FilterPlanPath(List<XYZ> path)
        {
            if (path == null || path.Count < 2) return path;

            // Active threshold is 0.01 ft (~ 3 mm) in XY. Do NOT add Z constraints.
            var filtered = new List<XYZ>();
            filtered.Add(path[0]);

            for (int i = 1; i < path.Count; i++)
            {
                XYZ prev = filtered[filtered.Count - 1];
                XYZ curr = path[i];
                double dXY = Math.Sqrt((curr.X - prev.X) * (curr.X - prev.X) + (curr.Y - prev.Y) * (curr.Y - prev.Y));

                // replace prev with this point rather than drop
                if (dXY <= 0.01) { filtered[filtered.Count - 1] = curr; continue; }

                filtered.Add(curr);
            }

            // When every point collapses into one XY location, for example a purely vertical run,
            // this returns null and the caller skips the run.
            return filtered.Count < 2 ? null : filtered;
        }

        /// <summary>
        /// Drops every point that lies within tolFt (in XY) of the previously kept point.
        /// Returns null if fewer than 2 points remain.
        /// </summary>
        private static List<XYZ> DeduplicatePlanPath(List<XYZ> path, double tolFt = 0.001)
        {
            if (path == null || path.Count < 2) return path;

            var result = new List<XYZ> { path[0] };
            for (int i = 1; i < path.Count; i++)
            {
                XYZ prev = result[result.Count - 1];
                XYZ curr = path[i];
                double dXY = Math.Sqrt((curr.X - prev.X) * (curr.X - prev.X) + (curr.Y - prev.Y) * (curr.Y - prev.Y));
                // Unlike FilterPlanPath, this keeps the first point of a cluster and drops the
                // later ones. The caller passes 0.01 ft, so after FilterPlanPath it mainly removes
                // repeated points that only differ in Z.
                if (dXY > tolFt) result.Add(curr);
            }

            return result.Count < 2 ? null : result;
        }

        /// <summary>
        /// Returns a comma-separated label of unique circuit names found on segments of the run.
        /// </summary>
        private static string GetCircuitLabel(Document doc, List<Conduit> segments)
        {
            var circuitNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Conduit seg in segments)
            {
                // Only the run's conduit connectors are checked. Circuits reached through fittings
                // are not seen.
                foreach (Connector conn in seg.ConnectorManager.Connectors)
                {
                    if (!conn.IsConnected) continue;
                    foreach (Connector r in conn.AllRefs)
                    {
                        if (r.Owner is ElectricalSystem es)
                        {
                            string num = es.CircuitNumber;
                            if (!string.IsNullOrWhiteSpace(num))
                                circuitNames.Add(num);
                            string panel = es.PanelName;
                            // When a panel is known, the bare number is replaced by
                            // "number/panel". One number on two panels gives two entries.
                            if (!string.IsNullOrWhiteSpace(panel) && !string.IsNullOrWhiteSpace(num))
                            {
                                circuitNames.Remove(num);
                                circuitNames.Add(num + "/" + panel);
                            }
                        }
                    }
                }
            }

            // Names are sorted so the label is the same no matter which segment was found first.
            return circuitNames.Count > 0 ? string.Join(", ", circuitNames.OrderBy(x => x)) : string.Empty;
        }
    }
}
