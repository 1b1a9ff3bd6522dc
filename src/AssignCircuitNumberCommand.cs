/*
 * Opens or reuses a modeless window for assigning a circuit number to electrical equipment
 * instances, after making sure a text parameter is available to hold that number. Execute wraps
 * ExecuteCore so that a Revit cancellation becomes Result.Cancelled and any other exception goes
 * to DrabebexSafe.Fail. The external event, its handler and the resolved parameter name are
 * static, so they are set up on the first run and shared by all later runs in the session.
 * EnsureSharedParameter reads AssignCircuitExternalEventHandler.ParamName, so that name must be
 * set before Bind runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DRABEBEX
{
    /// <summary>
    /// Command that opens a modeless window to assign a circuit number to
    /// electrical equipment panels or boards.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AssignCircuitNumberCommand : IExternalCommand
    {
        /// <summary>
        /// Default parameter name passed to the settings resolver; the createDefaultParam callback
        /// copies it into the handler before binding.
        /// </summary>
        internal const string PARAM_NAME_DEFAULT = "DRABEBEX - CIRCUIT NUMBER";
        /// <summary>
        /// The same GUID string is written into the shared parameter file line and set on the
        /// definition options in CircuitDefOpts, so the two stay consistent.
        /// </summary>
        private const string PARAM_GUID_STR = "a1b2c3d4-e5f6-7890-abcd-ef1234567890";

        /// <summary>Resolved param name for this session — set once in Execute.</summary>
        internal static string? _resolvedParam;

        /// <summary>
        /// Created together on the first run and reused afterwards, so the window always raises the
        /// same event and handler instance.
        /// </summary>
        private static ExternalEvent? _extEvent;
        private static AssignCircuitExternalEventHandler? _handler;

        // ── BIC targets ──────────────────────────────────────────────────────
        private static readonly BuiltInCategory[] TargetBics = new[]
        {
            // Panels / boards
            BuiltInCategory.OST_ElectricalEquipment,
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Revit cancellation, such as pressing ESC, is reported as Cancelled rather than as a
            // failure.
            try { return ExecuteCore(commandData, ref message, elements); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp   = commandData.Application;
            UIDocument    uidoc   = uiApp.ActiveUIDocument;
            Document      doc     = uidoc.Document;

            // ── No-transaction init ───────────────────────────────────────────
            if (_handler == null)
            {
                // App holds the UIApplication from the first run only, because later runs skip
                // this block.
                _handler  = new AssignCircuitExternalEventHandler { App = uiApp };
                _extEvent = ExternalEvent.Create(_handler);
            }

            // ── Resolve parameter name ────────────────────────────────────────
            void Bind() { using var t = new Transaction(doc, "DRABEBEX Bind Circuit Number Param"); t.Start(); EnsureSharedParameter(doc); t.Commit(); }
            // Bind opens its own transaction around EnsureSharedParameter. A null name means it
            // has not yet been resolved this session, and an empty name means the user chose to
            // use no parameter. Any other name is re-bound on every later run so the binding
            // covers the target categories in the current document.
            if (_resolvedParam == null)
            {
                // The createDefaultParam callback sets ParamName before calling Bind, because
                // EnsureSharedParameter looks the binding up by that name.
                string? resolved = DrabebexParamSettings.ResolveParameterName(
                    doc,
                    fieldName:          "CircuitNumberParam",
                    defaultParamName:   PARAM_NAME_DEFAULT,
                    createDefaultParam: () => { AssignCircuitExternalEventHandler.ParamName = PARAM_NAME_DEFAULT; Bind(); },
                    candidateCategories: GetTargetCategories(doc),
                    toolLabel:          "Assign Circuit Number");
                // A null result means cancel, unless the user explicitly picked none. In that case
                // the empty string is stored. After a cancel, _resolvedParam stays null, so the
                // next run asks again.
                if (resolved == null)
                {
                    if (!DrabebexParamSettings.LastChoiceWasNone) return Result.Cancelled;
                    resolved = "";
                }
                _resolvedParam = resolved;
                AssignCircuitExternalEventHandler.ParamName = resolved;
            }
            else if (!string.IsNullOrEmpty(_resolvedParam)) Bind();

            // ── Collect candidate elements (no transaction) ───────────────────
            // Electrical equipment (panel/board) instances only; type elements excluded.
            List<FamilyInstance> panels = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .OrderBy(p => p.Name)
                .ToList();

            // With no equipment found the window is never opened, which leaves it nothing to list.
            if (panels.Count == 0)
            {
                DrabebexMsg.Task("Assign Circuit Number", "No electrical equipment (panels/boards) found in the model.");
                return Result.Cancelled;
            }

            // ── Read existing assignment from selection before opening ─────────
            string? initPanel = null;
            string? initCkt   = null;
            ICollection<ElementId> selIds = uidoc.Selection.GetElementIds();
            // The out values stay null when the selection holds no readable assignment, and the
            // window then opens empty.
            DrabebexMepCompat.ReadCurrentAssignment(doc, selIds, out initPanel, out initCkt);

            // ── Show modeless window (pre-populated if selection existed) ───────
            AssignCircuitModelessWindow win = AssignCircuitModelessWindow.GetOrCreate(
                panels, _extEvent, _handler, uiApp, initPanel, initCkt);

            // An empty name (the user chose none) tells the window to skip writing the parameter.
            if (string.IsNullOrEmpty(AssignCircuitExternalEventHandler.ParamName))
                win.ForceSkipParam();

            // GetOrCreate can return a window that is already open, so Show is called only when it
            // is hidden, and Activate brings it to the front.
            if (!win.IsVisible) win.Show();
            win.Activate();
            return Result.Succeeded;
        }

        /// <summary>
        /// Returns only those TargetBics categories that exist in the document and accept bound
        /// parameters, so the list can be empty.
        /// </summary>
        internal static List<Category> GetTargetCategories(Document doc)
        {
            List<Category> cats = new List<Category>();
            foreach (BuiltInCategory bic in TargetBics)
            {
                try
                {
                    // A category lookup that throws is skipped rather than stopping the loop.
                    Category cat = doc.Settings.Categories[bic];
                    if (cat != null && cat.AllowsBoundParameters) cats.Add(cat);
                }
                catch { /* category may not exist in this document */ }
            }
            return cats;
        }

        /// <summary>
        /// Must run inside an open transaction. If an instance binding with ParamName exists, it is
        /// widened to cover the target categories. A non-instance binding with that name is left
        /// alone. With no binding, a shared parameter file is written and a new binding is
        /// inserted.
        /// </summary>
        internal static void EnsureSharedParameter(Document doc)
        {
            Autodesk.Revit.ApplicationServices.Application app = doc.Application;

            // Collect BIC ids we need to cover
            var neededBicIds = new System.Collections.Generic.HashSet<long>();
            var newCatSet = app.Create.NewCategorySet();
            foreach (Category c in GetTargetCategories(doc))
            {
                newCatSet.Insert(c);
                neededBicIds.Add(EidVal(c.Id));
            }

            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                // Bindings are matched by parameter name only.
                if (it.Key?.Name != AssignCircuitExternalEventHandler.ParamName) continue;
                if (it.Current is not InstanceBinding existingIB) return;

                // Check if all needed categories are already bound
                var existingIds = new System.Collections.Generic.HashSet<long>();
                // Existing categories are added to newCatSet so that a replacement binding keeps
                // them. For example, an existing set of {Electrical Equipment, X} already contains
                // all needed ids, so the method returns with no change.
                foreach (Category c in existingIB.Categories) { existingIds.Add(EidVal(c.Id)); newCatSet.Insert(c); }
                if (neededBicIds.All(id => existingIds.Contains(id))) return;

                // Replace with a new binding that covers all needed categories
                InstanceBinding newIB = app.Create.NewInstanceBinding(newCatSet);
                // ReInsert replaces the existing binding with one covering the target categories
                // plus those already bound. A failure here is ignored and the binding stays as it was.
                try { doc.ParameterBindings.ReInsert(it.Key, newIB, GroupTypeId.ElectricalLoads); }
                catch { }
                // Only the first binding with a matching name is handled.
                return;
            }

            // No binding — create shared param file then bind
            string sharedDir = @"C:\ProgramData\DRABEBEX";
            // The file is overwritten each time this branch runs.
            System.IO.Directory.CreateDirectory(sharedDir);
            string paramFile = System.IO.Path.Combine(sharedDir, "DRABEBEX_Circuit_Params.txt");
            System.IO.File.WriteAllText(paramFile,
                "# This is a Revit shared parameter file.\r\n" +
                "*GROUP\tID\tNAME\r\n" +
                "Group\t1\tDRABEBEX\r\n" +
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\r\n" +
                $"Param\t{PARAM_GUID_STR}\t{AssignCircuitExternalEventHandler.ParamName}\tTEXT\t\t1\t1\tDRABEBEX Circuit Number\t1\r\n");

            // The application's shared parameter file setting is swapped temporarily. The finally
            // block restores it even when opening the file or binding throws.
            string? prevFile = app.SharedParametersFilename;
            app.SharedParametersFilename = paramFile;
            try
            {
                DefinitionFile defFile = app.OpenSharedParameterFile();
                // A group or definition that is missing from the file is created.
                DefinitionGroup? group = defFile?.Groups?["DRABEBEX"] ?? defFile?.Groups?.Create("DRABEBEX");
                Definition? def = group?.Definitions?[AssignCircuitExternalEventHandler.ParamName]
                               ?? group?.Definitions?.Create(CircuitDefOpts());
                // If no definition could be obtained, nothing is bound and no error is raised.
                if (def != null)
                {
                    InstanceBinding ib = app.Create.NewInstanceBinding(newCatSet);
                    doc.ParameterBindings.Insert(def, ib, GroupTypeId.ElectricalLoads);
                }
            }
            finally
            {
                app.SharedParametersFilename = prevFile;
            }
        }

        /// <summary>
        /// Builds text definition options that carry the fixed GUID, so a created definition
        /// matches the one written to the file.
        /// </summary>
        private static ExternalDefinitionCreationOptions CircuitDefOpts()
        {
            var opts = DrabebexDefOptions.Text(AssignCircuitExternalEventHandler.ParamName);
            opts.GUID = new System.Guid(PARAM_GUID_STR);
            return opts;
        }

        /// <summary>
        /// Converts an ElementId to its long value for the category id sets.
        /// </summary>
        private static long EidVal(ElementId id) => id.Value;
    }
}
