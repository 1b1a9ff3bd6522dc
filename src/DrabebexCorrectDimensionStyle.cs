using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>
    /// Applies DRABEBEX's standard equipment-dimension style to a copied/new
    /// DimensionType: millimetre units, no symbol, 0.01 accuracy, small text
    /// size, millimetre-based offsets, fixed line colour and a configurable
    /// text colour. Each property is set independently inside its own Set
    /// attempt so one failure doesn't cascade into losing all the others.
    /// </summary>
    internal static class DrabebexDimFmt
    {
        /// <summary>Set the standard dim-type params on <paramref name="dt"/>
        /// and pick the preferred tick mark from the element types loaded in
        /// <paramref name="doc"/>.</summary>
        internal static void ApplyAll(Document doc, DimensionType dt, int textColor = 65535)
        {
            // A null type is a no-op, so callers can pass the result of a failed duplicate
            // straight in.
            if (dt == null) return;
            // Unit formatting goes first and on its own; if reflection fails there, the remaining
            // parameters are still applied.
            try { ApplyMm1(dt); } catch { }
            // Values are in Revit internal feet, so millimetre sizes appear as feet:
            // 0.00426509186351706 ft is 1.3 mm text, 0.026246719160104987 ft is 8 mm snap
            // distance.
            Action<string, double> set = (nm, v) =>
            {
                // Missing or read-only parameters are skipped silently, since parameter names vary
                // by language and release.
                try
                {
                    var p = ((Element)dt).LookupParameter(nm);
                    if (p == null || p.IsReadOnly) return;
                    // Integer-stored parameters such as colours and Yes/No flags get the rounded
                    // value, so 1 becomes true and 65535 stays exact.
                    if (p.StorageType == StorageType.Double) p.Set(v);
                    else if (p.StorageType == StorageType.Integer) p.Set((int)System.Math.Round(v));
                }
                catch { }
            };
            set("Text Size",                   0.00426509186351706);
            set("Text Offset",                 0.0026246719160104987);
            set("Text Width Factor",           0.65);
            set("Text Background",             1);
            set("Alternate Units",             0);
            set("Dimension Line Extension",    0);
            set("Witness Line Extension",      0.004921259842519685);
            set("Witness Line Gap to Element", 0);
            set("Dimension Line Snap Distance",0.026246719160104987);
            set("Color",                       255);
            set("Text Color",                  textColor);
            // The tick mark is optional styling; any failure here leaves the rest of the style in
            // place.
            try
            {
                var tm = ((Element)dt).LookupParameter("Tick Mark");
                if (tm != null && !tm.IsReadOnly && tm.StorageType == StorageType.ElementId)
                {
                    // Rank the loaded tick-mark types: filled arrows first, then diagonals.
                    // Each candidate is tried in order; the first successful Set wins.
                    var sC = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, ElementId>>();
                    // Only element types are scanned; the name ranking below decides which of them
                    // count as tick marks.
                    foreach (Element e in new FilteredElementCollector(doc).WhereElementIsElementType())
                    {
                        if (!(e is ElementType)) continue;
                        string tn = e.Name ?? "";
                        // Lower rank wins: exact "Arrow Filled" 0, "Arrow Filled 15..." 1, other
                        // filled arrows 2, diagonals 90/91; everything else 98/99 and dropped.
                        int pref =
                            tn.Trim().Equals("Arrow Filled", StringComparison.OrdinalIgnoreCase)   ? 0 :
                            tn.StartsWith("Arrow Filled 15", StringComparison.OrdinalIgnoreCase)   ? 1 :
                            (tn.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) >= 0 &&
                             tn.IndexOf("Filled", StringComparison.OrdinalIgnoreCase) >= 0)       ? 2 :
                            // plain filled ticks (not arrows, not dots) are ranked out
                            (tn.IndexOf("Filled", StringComparison.OrdinalIgnoreCase) >= 0 &&
                             tn.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) < 0 &&
                             tn.IndexOf("Dot", StringComparison.OrdinalIgnoreCase) < 0)           ? 98 :
                            tn.StartsWith("Diagonal 3mm", StringComparison.OrdinalIgnoreCase)      ? 90 :
                            (tn.IndexOf("Diagonal", StringComparison.OrdinalIgnoreCase) >= 0)      ? 91 : 99;
                        // Ranks 98 and 99 never enter the list, so with no arrow or diagonal types
                        // the tick mark is left unchanged.
                        if (pref < 98) sC.Add(new System.Collections.Generic.KeyValuePair<int, ElementId>(pref, e.Id));
                    }
                    // OrderBy is stable, so equal ranks keep collector order; Set rejects non-tick
                    // types, and the loop moves on to the next candidate.
                    foreach (var c in System.Linq.Enumerable.OrderBy(sC, q => q.Key))
                    {
                        try { if (tm.Set(c.Value)) break; } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>Install millimetre numeric formatting on <paramref name="dt"/>:
        /// no symbol, 0.01 accuracy, trailing zeros suppressed, leading zeros kept,
        /// no digit grouping. Resolved through reflection so it binds on both the
        /// ForgeTypeId and the older DisplayUnitType API.</summary>
        internal static void ApplyMm1(DimensionType dt)
        {
            // Everything here is reflection, so a missing type or member on this Revit release
            // ends the method without touching the dimension type.
            if (dt == null) return;
            try
            {
                var asm = typeof(Document).Assembly;

                var foT = asm.GetType("Autodesk.Revit.DB.FormatOptions");
                if (foT == null) return;
                // A fresh FormatOptions; UseDefault must be turned off below or the project units
                // override these settings.
                object fo = Activator.CreateInstance(foT);  // empty FormatOptions

                Action<string, object> setFO = (nm, val) =>
                {
                    var pi = foT.GetProperty(nm);
                    if (pi != null && pi.CanWrite) pi.SetValue(fo, val, null);
                };

                // Set before the unit and accuracy so they take effect rather than being ignored
                // in favour of project defaults.
                setFO("UseDefault", false);

                // UnitTypeId only exists on the ForgeTypeId API; its absence selects the
                // enum-based branch.
                var utType = asm.GetType("Autodesk.Revit.DB.UnitTypeId");
                if (utType != null)
                {
                    object mm    = utType.GetProperty("Millimeters").GetValue(null, null);
                    // FormatOptions.SetUnitTypeId(ForgeTypeId)
                    foT.GetMethod("SetUnitTypeId").Invoke(fo, new object[] { mm });

                    var stType = asm.GetType("Autodesk.Revit.DB.SymbolTypeId");
                    // Without SymbolTypeId.None, an empty ForgeTypeId is used as the no-symbol
                    // value.
                    object none = stType != null && stType.GetProperty("None") != null
                        ? stType.GetProperty("None").GetValue(null, null)
                        : Activator.CreateInstance(asm.GetType("Autodesk.Revit.DB.ForgeTypeId"));  // empty ForgeTypeId
                    var sstMethod = foT.GetMethod("SetSymbolTypeId");
                    if (sstMethod != null) sstMethod.Invoke(fo, new object[] { none });
                }
                else
                {
                    // Pre-Revit-2021 API. DisplayUnits / UnitSymbol are enums.
                    var dutType = asm.GetType("Autodesk.Revit.DB.DisplayUnitType");
                    // Enum.Parse throws if the enum or name is absent; the outer catch then leaves
                    // the type unchanged.
                    setFO("DisplayUnits", Enum.Parse(dutType, "DUT_MILLIMETERS"));
                    var ustType = asm.GetType("Autodesk.Revit.DB.UnitSymbolType");
                    setFO("UnitSymbol", Enum.Parse(ustType, "UST_NONE"));
                }

                // Accuracy is in display units, so 0.01 means hundredths of a millimetre; with
                // trailing zeros suppressed 12.50 shows as 12.5.
                setFO("Accuracy", 0.01);
                setFO("SuppressTrailingZeros", true);
                setFO("SuppressLeadingZeros",  false);
                setFO("UseDigitGrouping",      false);

                // Looked up by name so a release without SetUnitsFormatOptions skips the final
                // apply instead of failing to bind.
                var m = typeof(DimensionType).GetMethod("SetUnitsFormatOptions");
                if (m != null) m.Invoke(dt, new object[] { fo });
            }
            catch { }
        }
    }

    /// <summary>Error-handling helper for the commands. Fail(...) returns the
    /// result to hand back from Execute; as a side effect it appends timestamp +
    /// exception + Revit version to C:\ProgramData\DRABEBEX\error.log and writes the
    /// message the caller shows to the user.</summary>
    internal static class DrabebexSafe
    {
        /// <summary>
        /// Always returns Failed; message is overwritten even when writing the log fails.
        /// </summary>
        internal static Autodesk.Revit.UI.Result Fail(string cmd, System.Exception ex, ref string message)
        {
            // Unwrap to the innermost exception — it carries the interesting text.
            System.Exception inner = ex;
            while (inner.InnerException != null) inner = inner.InnerException;
            // Logging is best-effort: a locked or unwritable log must not replace the original
            // failure with a new one.
            try
            {
                System.IO.Directory.CreateDirectory(@"C:\ProgramData\DRABEBEX");
                // The log keeps the outer exception's full ToString, including every inner
                // exception and stack, while the message below shows only the innermost one.
                System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\error.log",
                    "[" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + cmd
                    + " | Revit " + SafeVer() + System.Environment.NewLine + ex + System.Environment.NewLine + System.Environment.NewLine);
            }
            catch { }
            // Few-frame summary keeps the message readable. Full report lives in error.log.
            var st = (inner.StackTrace ?? "").Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            // At most the first four stack lines of the innermost exception go into the dialog
            // text.
            string top = string.Join(System.Environment.NewLine,
                st.Length > 4 ? new[] { st[0], st[1], st[2], st[3] } : st);
            message = cmd + " failed (" + inner.GetType().Name + "):" + System.Environment.NewLine
                + inner.Message + System.Environment.NewLine + System.Environment.NewLine
                + top + System.Environment.NewLine + System.Environment.NewLine
                + @"Full log: C:\ProgramData\DRABEBEX\error.log";
            return Autodesk.Revit.UI.Result.Failed;
        }
        private static string SafeVer()
        { try { return typeof(Autodesk.Revit.DB.Document).Assembly.GetName().Version.ToString(); } catch { return "?"; } }
    }

    /// <summary>Revit-API version-skew shims. Methods that may not exist in
    /// every Revit release are resolved through reflection so the add-in
    /// binds on all supported versions.</summary>
    internal static class DrabebexCompat
    {
        /// <summary>Lock/unlock the (row, col) cell on a PanelScheduleView via
        /// SetLockSlot. Returns false if the method isn't available (caller
        /// should warn, not crash).</summary>
        internal static bool SetLockSlot(Autodesk.Revit.DB.Electrical.PanelScheduleView psv, int row, int col, bool locked)
        {
            // Exact signature (int, int, bool) is required; an overload with other parameter types
            // is not picked.
            System.Reflection.MethodInfo mi =
                typeof(Autodesk.Revit.DB.Electrical.PanelScheduleView).GetMethod(
                    "SetLockSlot", new System.Type[] { typeof(int), typeof(int), typeof(bool) });
            if (mi == null) return false;
            // Exceptions thrown by SetLockSlot itself arrive wrapped in TargetInvocationException.
            mi.Invoke(psv, new object[] { row, col, locked });
            return true;
        }

        /// <summary>Replace the selection with explicit References, version-skew tolerant.
        /// Uses Selection.SetReferences when available, otherwise falls back to
        /// SetElementIds with the non-linked references only.</summary>
        internal static void SetReferences(Autodesk.Revit.UI.UIDocument uiDoc, System.Collections.Generic.IList<Autodesk.Revit.DB.Reference> refs)
        {
            System.Reflection.MethodInfo mi =
                typeof(Autodesk.Revit.UI.Selection.Selection).GetMethod(
                    "SetReferences", new System.Type[] { typeof(System.Collections.Generic.IList<Autodesk.Revit.DB.Reference>) });
            if (mi != null)
            {
                // The reference list goes through unchanged, linked references included.
                mi.Invoke(uiDoc.Selection, new object[] { refs });
                return;
            }
            // Fallback: ElementId-only path (linked references are skipped)
            System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> ids =
                new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();
            foreach (Autodesk.Revit.DB.Reference r in refs)
            {
                if (r == null) continue;
                // Only host-model references are kept, because an ElementId cannot address an
                // element inside a link.
                if (r.LinkedElementId == null || r.LinkedElementId == Autodesk.Revit.DB.ElementId.InvalidElementId)
                    ids.Add(r.ElementId);
            }
            // Runs even when nothing was kept, which clears the selection.
            uiDoc.Selection.SetElementIds(ids);
        }

        /// <summary>True when <paramref name="e"/> is the InternalOrigin element,
        /// detected by its runtime type name.</summary>
        internal static bool IsInternalOrigin(Autodesk.Revit.DB.Element e)
        {
            // Matched by type name so the code compiles against releases with no InternalOrigin
            // class.
            return e != null && e.GetType().Name == "InternalOrigin";
        }
    }

    /// <summary>Version-skew Definition options.
    /// ExternalDefinitionCreationOptions takes (string, ForgeTypeId) on newer
    /// releases and (string, ParameterType) on older ones; the constructor is
    /// resolved through reflection so the right one binds everywhere.</summary>
    internal static class DrabebexDefOptions
    {
        /// <summary>Plain Text definition options for <paramref name="name"/>.</summary>
        internal static ExternalDefinitionCreationOptions Text(string name)
        {
            return Make(name, false);
        }

        /// <summary>
        /// yesNo selects a Yes/No definition; otherwise Text.
        /// </summary>
        internal static ExternalDefinitionCreationOptions Make(string name, bool yesNo)
        {
            var asm = typeof(Autodesk.Revit.DB.Document).Assembly;
            Autodesk.Revit.DB.ExternalDefinitionCreationOptions o = null;
            System.Reflection.ConstructorInfo ctor = null;
            foreach (var c in typeof(Autodesk.Revit.DB.ExternalDefinitionCreationOptions).GetConstructors())
            {
                var ps = c.GetParameters();
                // The first two-argument constructor taking a string is used; its second parameter
                // type tells which API generation is loaded.
                if (ps.Length == 2 && ps[0].ParameterType == typeof(string)) { ctor = c; break; }
            }
            if (ctor == null) throw new System.MissingMethodException("ExternalDefinitionCreationOptions(string, type) not found.");
            var typeArg = ctor.GetParameters()[1].ParameterType;
            object type;
            // An enum second parameter means the older ParameterType API; otherwise a ForgeTypeId
            // from the nested SpecTypeId classes.
            if (typeArg.IsEnum)
                type = System.Enum.Parse(typeArg, yesNo ? "YesNo" : "Text");   // ParameterType enum on older releases
            else
                type = asm.GetType(yesNo ? "Autodesk.Revit.DB.SpecTypeId+Boolean" : "Autodesk.Revit.DB.SpecTypeId+String").GetProperty(yesNo ? "YesNo" : "Text").GetValue(null, null);
            o = (Autodesk.Revit.DB.ExternalDefinitionCreationOptions)ctor.Invoke(new object[] { name, type });
            // Both set so the created parameter shows in the UI and users can edit it.
            o.Visible = true; o.UserModifiable = true;
            return o;
        }
    }

    /// <summary>Per-project record of which parameter DRABEBEX stores a value in
    /// (either an existing parameter the project already has, or the DRABEBEX
    /// parameter it created the first time). Backed by a project-info
    /// Extensible Storage Entity, so the choice is kept inside the .rvt and
    /// travels with it.</summary>
    internal static class DrabebexParamSettings
    {
        /// <summary>Set by <see cref="ResolveParameterName"/>: true = the answer it returned
        /// was &quot;Do Not Create Parameter&quot; (not &quot;couldn't find/create one&quot;).</summary>
        internal static bool LastChoiceWasNone;

        /// <summary>
        /// Fixed GUID: changing it orphans the settings already saved in existing projects.
        /// </summary>
        private static readonly System.Guid SchemaGuid = new System.Guid("7d9f9a10-4b1c-4e2a-9f3d-6a2b1c9e7d40");

        private static Autodesk.Revit.DB.ExtensibleStorage.Schema GetSchema()
        {
            try
            {
                // A schema is registered once per session; Lookup first avoids building it twice.
                var s = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuid);
                if (s != null) return s;
                var sb = new Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder(SchemaGuid);
                sb.SetSchemaName("DRABEBEX_ParamSettings");
                sb.SetReadAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
                sb.SetWriteAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
                sb.AddSimpleField("CircuitNumberParam", typeof(string));
                sb.AddSimpleField("SwitchLabelParam",  typeof(string));
                return sb.Finish();
            }
            catch { return Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuid); }
        }

        private static string GetStored(Autodesk.Revit.DB.Document doc, string fieldName)
        {
            try
            {
                var s = GetSchema();
                var pi = s == null ? null : doc.ProjectInformation;
                if (s == null || pi == null) return null;
                var e = ((Autodesk.Revit.DB.Element)pi).GetEntity(s);
                // A project that never saved a setting has no valid entity; that reads as not set.
                if (e == null || !e.IsValid()) return null;
                var f = s.GetField(fieldName);
                if (f == null) return null;
                var v = e.Get<string>(f);
                // Blank values count as not set, which is how ClearStored's empty string makes the
                // next run prompt again.
                return string.IsNullOrWhiteSpace(v) ? null : v;
            }
            catch { return null; }
        }

        /// <summary>Store the resolved parameter name in the project-info Extensible
        /// Storage Entity, inside its own transaction.</summary>
        internal static void SetStored(Autodesk.Revit.DB.Document doc, string fieldName, string value)
        {
            try
            {
                var s = GetSchema();
                var pi = doc.ProjectInformation;
                if (s == null || pi == null) return;

                var e = ((Autodesk.Revit.DB.Element)pi).GetEntity(s);
                // A new entity is built when the project has none; SetEntity below attaches it.
                if (e == null || !e.IsValid()) e = new Autodesk.Revit.DB.ExtensibleStorage.Entity(s);
                var f = s.GetField(fieldName);
                if (f == null) return;
                // Extensible Storage does not accept null strings, so clearing stores an empty
                // string.
                e.Set(f, value ?? "");

                // Opens its own transaction, so it cannot run while the caller already has one
                // open on doc.
                using (var tx = new Autodesk.Revit.DB.Transaction(doc, "DRABEBEX - Save Parameter Setting"))
                {
                    tx.Start();
                    ((Autodesk.Revit.DB.Element)pi).SetEntity(e);
                    tx.Commit();
                }
            }
            catch { }
        }

        /// <summary>The single resolution path every parameter-using tool goes
        /// through. Returns the parameter name to use, or null to mean "write
        /// nothing" (either the user picked Do Not Create, or the dialog was
        /// cancelled).
        /// Order: (1) stored setting for this project; (2) ask the user (list
        /// existing candidates + "Do Not Create", or create the default), then
        /// store the answer.</summary>
        public static string ResolveParameterName(
            Autodesk.Revit.DB.Document doc, string fieldName, string defaultParamName,
            System.Action createDefaultParam,
            System.Collections.Generic.List<Autodesk.Revit.DB.Category> candidateCategories,
            string toolLabel)
        {
            // Reset on every call so a previous call's Do Not Create answer never leaks into this
            // one.
            LastChoiceWasNone = false;
            var stored = GetStored(doc, fieldName);
            // A saved choice is returned without checking that the parameter still exists in the
            // project.
            if (stored != null) return stored;

            var candidates = GetCandidateParameterNames(doc, candidateCategories, defaultParamName);
            var dlg = new DrabebexChooseParameterDialog(toolLabel, defaultParamName, candidates);
            // Cancel or closing the window returns null and saves nothing, so the next run asks
            // again.
            if (dlg.ShowDialog() != true) return null;

            // Do Not Create is not saved either, so the dialog shows again on every run.
            if (dlg.DoNotCreate) { LastChoiceWasNone = true; return null; }
            string chosen;
            // Choosing "existing" with no item selected falls through to creating the default
            // parameter.
            if (dlg.UseExisting && !string.IsNullOrWhiteSpace(dlg.SelectedExisting)) chosen = dlg.SelectedExisting;
            else
            {
                // Creation runs before the name is saved; if it throws, nothing is stored.
                if (createDefaultParam != null) createDefaultParam();
                chosen = defaultParamName;
            }
            SetStored(doc, fieldName, chosen);
            return chosen;
        }

        /// <summary>Clears the stored value for this field, so the next run
        /// re-prompts for it.</summary>
        public static void ClearStored(Autodesk.Revit.DB.Document doc, string fieldName)
        {
            SetStored(doc, fieldName, null);
        }

        private static System.Collections.Generic.List<string> GetCandidateParameterNames(
            Autodesk.Revit.DB.Document doc, System.Collections.Generic.List<Autodesk.Revit.DB.Category> cats, string exclude)
        {
            // Category ids are compared as numbers because ElementId instances from different
            // categories are not reference-equal.
            var catIds = new System.Collections.Generic.HashSet<long>(cats.Select(c => Util.EidVal(c.Id)));
            var result = new System.Collections.Generic.List<string>();
            try
            {
                var it = doc.ParameterBindings.ForwardIterator();
                while (it.MoveNext())
                {
                    var def = it.Key;
                    // The default name is left out because the dialog offers it as a separate
                    // choice.
                    if (def == null || def.Name == exclude) continue;
                    var ib = it.Current as Autodesk.Revit.DB.InstanceBinding;
                    // Type bindings are skipped; only instance parameters can hold per-device
                    // values.
                    if (ib == null) continue;
                    bool onCategory = false;
                    foreach (Autodesk.Revit.DB.Category c in ib.Categories)
                        if (catIds.Contains(Util.EidVal(c.Id))) { onCategory = true; break; }
                    if (onCategory) result.Add(def.Name);
                }
            }
            catch { }
            // Revit's built-in fallback params are always worth offering too.
            foreach (var builtIn in new[] { "Comments", "Mark" })
                if (builtIn != exclude) result.Add(builtIn);
            // Distinct drops a bound parameter that duplicates Comments or Mark; sorting ignores
            // case.
            return result.Distinct().OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
