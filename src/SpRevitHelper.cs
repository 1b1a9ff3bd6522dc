using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRABEBEX
{
    // ─────────────────────────────────────────────────────────────────
    // SpRevitHelper — ALL Revit API calls for DRABEBEX Families.
    // Prefix: Sp  (per DRABEBEX coding standards)
    //
    // Creation strategy — OpenAndEditBinding mindset:
    //   The definition is RESOLVED FIRST (existing name + GUID match in
    //   the SP file, else create). The CategorySet is built SEPARATELY
    //   and only consulted at bind time. This guarantees one definition
    //   per GUID — no ghost duplicates that got "Update/Skip" prompts.
    // ─────────────────────────────────────────────────────────────────
    internal static class SpRevitHelper
    {
        // Technical keeps the useful Snoop-derived kinds, but UI uses
        // these user-facing technical types instead of raw symbol names.
        // Display name → token, in the order the dropdown shows them.
        private static readonly (string display, string token)[] _typeMap = new[]
        {
            ("Text",               "TEXT"),
            ("Integer",            "INTEGER"),
            ("Number",             "NUMBER"),
            ("Length",             "LENGTH"),
            ("Area",               "AREA"),
            ("Volume",             "VOLUME"),
            ("Angle",              "ANGLE"),
            ("URL",                "URL"),
            ("Currency",           "CURRENCY"),
            ("Mass Density",       "MASS_DENSITY"),
            ("Yes/No",             "YESNO"),
            ("Material",           "MATERIAL"),
            ("Image",              "IMAGE"),
            ("Multiline Text",     "MULTILINETEXT"),
            // ── Electrical ───────────────────────────────────────────────────
            ("Current",            "ELECTRICAL_CURRENT"),
            ("Voltage",            "ELECTRICAL_POTENTIAL"),
            ("Power",              "ELECTRICAL_POWER"),
            ("Apparent Power",     "ELECTRICAL_APPARENT_POWER"),
            // ── HVAC ─────────────────────────────────────────────────────────
            ("Air Flow",           "HVAC_AIR_FLOW"),
            ("HVAC Pressure",      "HVAC_PRESSURE"),
            ("HVAC Temperature",   "HVAC_TEMPERATURE"),
            // ── Piping ───────────────────────────────────────────────────────
            ("Flow",               "PIPING_FLOW"),
            ("Piping Pressure",    "PIPING_PRESSURE"),
            ("Piping Temperature", "PIPING_TEMPERATURE"),
        };

        // Display aliases let old/new names round-trip back to the DRABEBEX
        // technical type. They are not shown in the simplified dropdown.
        private static string? DisplayAlias(string display)
        {
            // Spaces and underscores are stripped and the text lower-cased, so "Air Flow",
            // "AIR_FLOW" and "airflow" all match "airflow". Bare "pressure" and "temperature"
            // resolve to the HVAC kinds, never to Piping.
            var key = (display ?? "").Replace(" ", "").Replace("_", "").ToLowerInvariant();
            return key switch
            {
                "current" or "electricalcurrent" => "ELECTRICAL_CURRENT",
                "voltage" or "electricalpotential" => "ELECTRICAL_POTENTIAL",
                "wattage" or "power" or "electricalpower" => "ELECTRICAL_POWER",
                "apparentpower" or "electricalapparentpower" => "ELECTRICAL_APPARENT_POWER",
                "airflow" or "hvacairflow" => "HVAC_AIR_FLOW",
                "hvacpressure" or "pressure" => "HVAC_PRESSURE",
                "hvactemperature" or "temperature" => "HVAC_TEMPERATURE",
                "flow" or "pipingflow" => "PIPING_FLOW",
                "pipingpressure" => "PIPING_PRESSURE",
                "pipingtemperature" => "PIPING_TEMPERATURE",
                _ => null
            };
        }

        // Dropdown display names, in display order
        public static string[] AllDisplayTypes => _typeMap.Select(t => t.display).ToArray();

        /// <summary>
        /// The tab names must match the strings DisciplineOf returns exactly. No token currently
        /// maps to "Structural" except MASS_DENSITY.
        /// </summary>
        public static readonly string[] Disciplines = { "Common", "Structural", "Electrical", "HVAC", "Piping" };

        /// <summary>Display names a user sees for the given discipline tab.</summary>
        public static List<string> TypesOfDiscipline(string disc) =>
            _typeMap.Where(t => DisciplineOf(t.token) == disc)
                    .Select(t => t.display).ToList();

        /// <summary>
        /// FirstOrDefault on a tuple array yields a default tuple whose token is null when nothing
        /// matches. That lets the chain fall through to the aliases and finally to TEXT for any
        /// unknown or null name.
        /// </summary>
        public static string DisplayToToken(string display) =>
            _typeMap.FirstOrDefault(t => t.display == display).token ?? DisplayAlias(display) ?? "TEXT";

        /// <summary>
        /// An unknown token is returned unchanged, so it still shows as something readable in the
        /// grid.
        /// </summary>
        public static string TokenToDisplay(string token) =>
            _typeMap.FirstOrDefault(t => t.token == token).display ?? token;

        /// <summary>
        /// Sorts a token onto its discipline tab by name. Unknown/new
        /// tokens default to Common rather than being hidden.
        /// </summary>
        public static string DisciplineOf(string token)
        {
            // The order of the checks decides the tab. MASS_DENSITY is tested before the substring
            // rules, and the electrical rules run before HVAC, so any token containing POWER or
            // CURRENT lands on Electrical even if it also contains HVAC. Null or blank tokens
            // reach Common.
            var t = (token ?? "").ToUpperInvariant();
            if (t == "MASS_DENSITY")
                return "Structural";

            // Known electrical type tokens.
            if (t.Contains("ELECTRIC") || t.Contains("CURRENT") || t.Contains("VOLTAGE") ||
                t.Contains("WATTAGE")  || t.Contains("POWER")   || t.Contains("APPARENT"))
                return "Electrical";
            // Known HVAC type tokens.
            if (t.Contains("HVAC") || t.Contains("AIRFLOW") || t.Contains("DUCT"))
                return "HVAC";
            // Known Piping type tokens.
            if (t.Contains("PIPING") || t.Contains("PIPE"))
                return "Piping";
            return "Common";
        }

        // ── ExternalDefinitionCreationOptions ──

        /// <summary>
        /// API-version-safe factory.
        ///
        /// Revit 2022+ (API 22+): ctor (name, ForgeTypeId)
        /// Revit 2021 and below:  ctor (name, ParameterType)
        ///
        /// We always look up the ForgeTypeId overload. When the ctor is
        /// absent we throw a clean, readable exception.
        /// </summary>
        public static ExternalDefinitionCreationOptions MakeOptions(
            string name, string dataTypeToken, string description,
            bool visible, bool userMod, Guid guid)
        {
            // ── Attempt ForgeTypeId ctor (Revit 2022+) ──
            ExternalDefinitionCreationOptions? opts = null;

            // The constructor is looked up by reflection, so the assembly loads on API versions
            // that lack this overload. The check then happens at run time instead of failing at
            // load.
            var fCtor = typeof(ExternalDefinitionCreationOptions)
                          .GetConstructor(new[] { typeof(string), typeof(ForgeTypeId) });

            if (fCtor != null)
            {
                var forgeType = TokenToForgeTypeId(dataTypeToken);
                opts = (ExternalDefinitionCreationOptions)
                       fCtor.Invoke(new object[] { name, forgeType });
            }

            // opts is only non-null when the ForgeTypeId constructor exists. There is no second
            // construction path.
            if (opts == null)
                throw new MissingMethodException(
                    "ExternalDefinitionCreationOptions(string, ForgeTypeId) not found in this Revit version.");

            opts.Description    = description;
            opts.Visible        = visible;
            opts.UserModifiable = userMod;

            // A failed GUID assignment is swallowed. The created definition may then carry a
            // different GUID, and the GUID match in ResolveOrCreateExternalDefinition will not
            // find it on the next run.
            try { opts.GUID = guid; }
            catch { /* non-fatal — GUID will be auto-generated */ }

            return opts;
        }

        public static ExternalDefinitionCreationOptions MakeOptions(
            string name, string dataTypeToken, string description,
            bool visible, bool userMod, Guid guid, bool hideWhenNoValue)
        {
            // Everything except HideWhenNoValue comes from the six-argument overload, so both
            // overloads build identical options apart from that flag.
            var opts = MakeOptions(name, dataTypeToken, description, visible, userMod, guid);

            // Apply HideWhenNoValue via reflection — the property only exists
            // in Revit 2023+ so we guard at runtime rather than compile time.
            try
            {
                var prop = typeof(ExternalDefinitionCreationOptions)
                              .GetProperty("HideWhenNoValue");
                // CanWrite is checked because a read-only property of that name would throw on
                // SetValue.
                if (prop != null && prop.CanWrite)
                    prop.SetValue(opts, hideWhenNoValue);
            }
            catch { /* ignore — Revit 2022 or earlier */ }

            return opts;
        }

        /// <summary>
        /// Returns the first SpecTypeId property found among the given
        /// names; falls back to Number when none resolves.
        /// </summary>
        private static ForgeTypeId? SpecByName(params string[] names)
        {
            foreach (var name in names)
            {
                try
                {
                    // Each candidate is a static property name on SpecTypeId. The names differ
                    // between API versions, so the first one present wins.
                    var prop = typeof(SpecTypeId).GetProperty(
                        name,
                        BindingFlags.Public | BindingFlags.Static);
                    if (prop is null) continue;

                    // A property that exists but is not a ForgeTypeId is skipped like a missing
                    // one.
                    if (prop.GetValue(null) is ForgeTypeId spec)
                        return spec;
                }
                catch { /* Try next known API name. */ }
            }

            // Final fallback — treat as plain number if nothing resolved.
            return SpecTypeId.Number;
        }

        /// <summary>Maps our internal token strings to Revit's spec ForgeTypeIds.</summary>
        private static ForgeTypeId TokenToForgeTypeId(string token) => token switch
        {
            "ELECTRICAL_CURRENT"         => SpecByName("Current", "ElectricalCurrent")!,
            "ELECTRICAL_POTENTIAL"       => SpecByName("ElectricalPotential", "Voltage")!,
            "ELECTRICAL_POWER"           => SpecByName("ElectricalPower", "Power", "Wattage")!,
            "ELECTRICAL_APPARENT_POWER"  => SpecByName("ApparentPower", "ElectricalApparentPower")!,
            "HVAC_AIR_FLOW"              => SpecByName("AirFlow", "Airflow", "HvacAirFlow")!,
            "HVAC_PRESSURE"              => SpecByName("HvacPressure", "Pressure")!,
            "HVAC_TEMPERATURE"           => SpecByName("HvacTemperature", "Temperature")!,
            "PIPING_FLOW"                => SpecByName("PipingFlow", "Flow")!,
            "PIPING_PRESSURE"            => SpecByName("PipingPressure", "Pressure")!,
            "PIPING_TEMPERATURE"         => SpecByName("PipingTemperature", "Temperature")!,
            "INTEGER"                    => SpecTypeId.Int.Integer,
            "NUMBER"                     => SpecTypeId.Number,
            "LENGTH"                     => SpecTypeId.Length,
            "AREA"                       => SpecTypeId.Area,
            "VOLUME"                     => SpecTypeId.Volume,
            "ANGLE"                      => SpecTypeId.Angle,
            "YESNO"                      => SpecTypeId.Boolean.YesNo,
            "MATERIAL"                   => SpecTypeId.Reference.Material,
            "IMAGE"                      => SpecTypeId.Reference.Image,
            "URL"                        => SpecTypeId.String.Url,
            "CURRENCY"                   => SpecTypeId.Currency,
            "MASS_DENSITY"               => SpecTypeId.MassDensity,
            "MULTILINETEXT"              => SpecTypeId.String.MultilineText,
            _                            => SpecTypeId.String.Text  // TEXT and anything else
        };

        // ── Resolve-or-create definition ──

        /// <summary>
        /// THE single most important method in this class.
        ///
        /// 1. Scan open SP file for an EXISTING definition with the same name and GUID.
        /// 2. If found → return it. No "Create" call → no ghost parameter.
        /// 3. If not found → create into the target group, return it.
        ///
        /// This means we ALWAYS bind one known definition and NEVER
        /// trigger the "Update or Skip?" from a GUID/name mismatch.
        /// </summary>
        private static ExternalDefinition? ResolveOrCreateExternalDefinition(
            UIApplication uiApp,
            SpParamEntry param,
            List<string> log)
        {
            ExternalDefinition? def = null;

            try
            {
                var dFile = uiApp.Application.OpenSharedParameterFile();
                if (dFile is null)
                {
                    log.Add($"✗ {param.Name}: No shared parameters file loaded.");
                    return null;
                }

                // Step 1 — hunt by name across every group, accept only a GUID match
                foreach (DefinitionGroup grp in dFile.Groups)
                {
                    // The name lookup runs per group. A definition with the same name but a
                    // different GUID is ignored, so the loop can finish with null and a new
                    // definition is created below.
                    def = grp.Definitions[param.Name] as ExternalDefinition;

                    // Resetting to null matters: without it a name-only hit from the last group
                    // would leak out of the loop and be bound as if its GUID matched.
                    if (def is null || def.GUID != param.Guid)
                    {
                        def = null;
                    }
                    else break;
                }

                // Step 2 — not found → create fresh
                if (def is null)
                {
                    // The missing group is created on demand, so an unknown GroupName never blocks
                    // creation.
                    var group = dFile.Groups[param.GroupName];
                    if (group is null)
                        group = dFile.Groups.Create(param.GroupName);

                    // HideWhenNoValue is guarded at runtime via MakeOptions.
                    var opts = MakeOptions(
                        param.Name,
                        param.DataType,
                        param.Description,
                        param.Visible,
                        param.UserModifiable,
                        param.Guid,
                        param.HideWhenNoValue);

                    // Explicit cast — group.Definitions.Create() returns Definition (base class)
                    def = group.Definitions.Create(opts) as ExternalDefinition;
                }

                // Logged here so that every null return from ResolveOrCreateExternalDefinition
                // leaves exactly one log line explaining it.
                if (def is null)
                    log.Add($"✗ {param.Name}: Cannot obtain ExternalDefinition.");

                return def;
            }
            catch (Exception ex)
            {
                log.Add($"✗ {param.Name}: {ex.Message}");
                return null;
            }
        }

        // ── ApplyParamFamily ──

        /// <summary>
        /// Family-document route: add the shared definition as a FAMILY
        /// PARAMETER. When the family already carries this GUID, its
        /// instance/type kind and name are brought in line with the row.
        /// </summary>
        public static (int ok, int fail, List<string> log) ApplyParamFamily(
            UIApplication uiApp,
            Document doc,
            SpParamEntry param,
            bool isInstance)
        {
            var log = new List<string>();

            ExternalDefinition? def = ResolveOrCreateExternalDefinition(uiApp, param, log);
            if (def is null)
                return (0, 1, log);

            try
            {
                var fm = doc.FamilyManager;
                FamilyParameter? existing = null;
                foreach (FamilyParameter fp in fm.Parameters)
                {
                    // An existing family parameter is matched by GUID alone. Matching by name
                    // would miss one that was renamed, and could hit an unrelated parameter with
                    // the same name.
                    if (fp.IsShared && fp.GUID == param.Guid) { existing = fp; break; }
                }

                if (existing != null)
                {
                    int problems = 0;

                    if (existing.IsInstance != isInstance)
                    {
                        try
                        {
                            if (isInstance) fm.MakeInstance(existing);
                            else            fm.MakeType(existing);
                        }
                        catch (Exception kindEx)
                        {
                            log.Add($"✗ {param.Name}: Instance/Type change failed — {kindEx.Message}");
                            problems++;
                        }
                    }

                    // A null Definition is treated as already carrying the row's name, so no
                    // rename is attempted on it.
                    string currentName = existing.Definition != null ? existing.Definition.Name : param.Name;
                    if (!string.Equals(currentName, param.Name, StringComparison.Ordinal))
                    {
                        try { fm.RenameParameter(existing, param.Name); }
                        catch (Exception renEx)
                        {
                            log.Add($"✗ {param.Name}: rename from '{currentName}' failed — {renEx.Message}");
                            problems++;
                        }
                    }

                    if (problems == 0)
                        log.Add($"✓ {param.Name}: already on family (updated).");
                    // Any failed step marks the whole row as failed, even if the other change
                    // succeeded. The error lines above say which step failed.
                    return problems == 0 ? (1, 0, log) : (0, 1, log);
                }

                // Only a family without this GUID reaches the add path, so AddParameter is never
                // called twice for the same shared definition.
                if (FamilyAdd(fm, def, param.GroupUnder, isInstance) is null)
                {
                    log.Add($"✗ {param.Name}: FamilyManager.AddParameter returned null.");
                    return (0, 1, log);
                }

                log.Add($"✓ {param.Name} → family parameter added.");
                return (1, 0, log);
            }
            catch (Exception ex)
            {
                log.Add($"✗ {param.Name}: {ex.Message}");
                return (0, 1, log);
            }
        }

        // ── ApplyParam ──

        public static (int ok, int fail, List<string> log) ApplyParam(
            UIApplication uiApp,
            Document doc,
            SpParamEntry param,
            List<Category> categories,
            bool isInstance)
        {
            // ── Family documents: add a FAMILY PARAMETER instead ─────────────
            // The project-style route (CategorySet + ParameterBindings) does not
            // work in a family document.
            if (doc != null && doc.IsFamilyDocument)
                return ApplyParamFamily(uiApp, doc, param, isInstance);

            int ok = 0, fail = 0;
            var log = new List<string>();

            // Step 0 — if a parameter with this GUID already exists under a DIFFERENT
            // name, rename it to the name in the row. Without this the rows would
            // drift apart on re-apply: the GUID is the identity, the name is not.
            try
            {
                // The GUID is looked up before the definition is resolved, so a renamed row
                // updates the existing model parameter instead of creating a second one.
                var existing = SharedParameterElement.Lookup(doc, param.Guid);
                if (existing != null
                    && !string.Equals(existing.Name, param.Name, StringComparison.Ordinal))
                {
                    string oldName = existing.Name;
                    // A rejected rename may throw or be silently ignored. Success is judged only
                    // by re-reading the name below.
                    try { existing.Name = param.Name; } catch { }
                    if (string.Equals(existing.Name, param.Name, StringComparison.Ordinal))
                        log.Add($"✓ {param.Name}: renamed in model (was '{oldName}').");
                    else
                    {
                        log.Add($"✗ {param.Name}: Revit refused to rename '{oldName}' " +
                                "in the model (shared file was updated).");
                        // Stop before resolving the definition so the model and the shared file
                        // are not bound under two different names. The failure count is at least 1
                        // even when no categories were picked.
                        return (0, Math.Max(1, categories.Count), log);
                    }
                }
            }
            catch { /* non-fatal */ }

            // Step 1 — resolve (find or create) the ONE definition for this GUID
            ExternalDefinition? def = ResolveOrCreateExternalDefinition(uiApp, param, log);
            // Every picked category counts as failed when no definition could be obtained.
            if (def is null)
                return (0, categories.Count, log);

            // Step 2 — categories are optional; the parameter can be added
            // with NO category at all and filled in later. Binding then only
            // runs if the user actually picked some.
            if (categories.Count == 0)
                return (0, 0, log);

            // Step 3 — build CategorySet separately, bind once
            try
            {
                // One CategorySet and one binding cover all categories, so the definition is bound
                // in a single Insert or ReInsert call.
                var catSet = uiApp.Application.Create.NewCategorySet();
                foreach (var cat in categories)
                {
                    // A category the set rejects is skipped silently. The loop below still logs
                    // and counts every category in the input list.
                    try { catSet.Insert(cat); } catch { }
                }

                Binding binding = isInstance
                    ? uiApp.Application.Create.NewInstanceBinding(catSet)
                    : uiApp.Application.Create.NewTypeBinding(catSet);

                // Try inserting first — if that fails, fall back to
                // re-inserting (which replaces the binding).
                bool alreadyBound = false;
                try
                {
                    // Insert returns false when the definition already has a binding. The ReInsert
                    // path then replaces that binding with this category set, so categories not in
                    // the current list are dropped from it.
                    alreadyBound = BindParam(doc, def, binding, param.GroupUnder, false);
                }
                catch { alreadyBound = false; }

                // The second call also runs when Insert threw. It is the only call whose exception
                // is reported to the log and counted as a failure for every category.
                if (!alreadyBound)
                {
                    // Re-insert path — replaces an existing binding for this definition
                    try { BindParam(doc, def, binding, param.GroupUnder, true); }
                    catch (Exception bindEx) { log.Add($"✗ {param.Name}: {bindEx.Message}"); return (0, categories.Count, log); }
                }

                // The ok count is one per category, not one per parameter. For example, a binding
                // to three categories adds 3.
                foreach (var cat in categories)
                {
                    log.Add($"✓ {param.Name} → {cat.Name}");
                    ok++;
                }
            }
            catch (Exception ex)
            {
                log.Add($"✗ {param.Name}: {ex.Message}");
                fail += categories.Count;
            }

            return (ok, fail, log);
        }

        // ── Read the model's actual bindings, straight from the source ──

        /// <summary>
        /// GUID → (isInstance, categories) for every shared parameter bound
        /// in the model RIGHT NOW. This reads the binding map itself
        /// (ForwardIterator over key + binding), so the check can never
        /// disagree with what ApplyParam just did.
        /// </summary>
        public static Dictionary<Guid, (bool isInstance, List<string> cats)>
            ScanBindings(Document doc)
        {
            // Keyed by GUID. In both branches a later entry with the same GUID overwrites the
            // earlier one.
            var result = new Dictionary<Guid, (bool, List<string>)>();
            if (doc == null) return result;

            // Family document — report FAMILY PARAMETERS, not project bindings.
            if (doc.IsFamilyDocument)
            {
                try
                {
                    foreach (FamilyParameter fp in doc.FamilyManager.Parameters)
                        if (fp.IsShared)
                            result[fp.GUID] = (fp.IsInstance,
                                new List<string> { "(Family Parameter)" });
                }
                catch { }
                return result;
            }

            try
            {
                var bMap = doc.ParameterBindings;
                DefinitionBindingMapIterator iter = bMap.ForwardIterator();
                // Reset positions the iterator before the first entry, so the first MoveNext lands
                // on it.
                iter.Reset();

                while (iter.MoveNext())
                {
                    // Project (non-shared) parameters have no GUID and are left out of this map.
                    if (!(iter.Key is ExternalDefinition ed))
                        continue; // not a shared definition

                    if (!(iter.Current is ElementBinding eb))
                        continue;

                    var cats = new List<string>();
                    foreach (Category c in eb.Categories)
                        cats.Add(c.Name);

                    // InstanceBinding means instance; any other ElementBinding is reported as
                    // type.
                    result[ed.GUID] = (eb is InstanceBinding, cats);
                }
            }
            catch { /* model without a binding map — treated as empty */ }

            return result;
        }

        /// <summary>
        /// Try to obtain the GUID for a definition whose declared type is Definition
        /// but which is actually an ExternalDefinition subtype. Returns false if no
        /// GUID is available (not a shared definition).
        /// </summary>
        public static bool TryGetDefinitionGuid(Definition? def, out Guid guid)
        {
            // guid is always assigned, so callers can read it even when the method returns false.
            guid = Guid.Empty;
            if (def is null) return false;

            if (def is ExternalDefinition ed)
            {
                guid = ed.GUID;
                return true;
            }

            // Some Revit versions expose a GUID member on the Definition base.
            // Try reflection safely to avoid compile-time dependency.
            try
            {
                var prop = def.GetType().GetProperty("GUID");
                if (prop != null && prop.PropertyType == typeof(Guid))
                {
                    // An empty GUID from the property is treated as no GUID, the same as a
                    // non-shared definition.
                    guid = (Guid)prop.GetValue(def)!;
                    // Return true only if GUID is non-empty (valid GUID present)
                    return guid != Guid.Empty;
                }
            }
            catch { }

            return false;
        }

        // ══════════ PLAIN FAMILY PARAMETERS ════════════════════════════════════
        // FamilyManager.AddParameter(string, group, ForgeTypeId spec, bool) is
        // resolved via reflection: the group argument's type changed between
        // Revit versions, so the overload whose 2nd parameter matches the group
        // value is chosen, and a legacy BuiltInParameterGroup is converted via
        // ParameterUtils.GetParameterGroupTypeId when only the ForgeTypeId
        // overload exists.

        public static FamilyParameter FamilyAddPlain(
            FamilyManager fm, string name, string typeToken,
            string groupLabel, bool isInstance, object? raw = null)
        {
            var groupId = ResolveGroupId(groupLabel);
            // A raw spec from the source parameter wins over the token. This lets data types that
            // are not in _typeMap be recreated exactly instead of being collapsed to Text.
            var specId  = raw as ForgeTypeId ?? TokenToForgeTypeId(typeToken);

            object groupArg = groupId;
            var candidates = typeof(FamilyManager).GetMethods()
                .Where(m =>
                {
                    // Only four-argument AddParameter overloads with a string name and a
                    // ForgeTypeId spec are candidates. The group argument at index 1 is left open
                    // because its type differs between versions.
                    var ps = m.GetParameters();
                    return m.Name == "AddParameter" && ps.Length == 4
                        && ps[0].ParameterType == typeof(string)
                        && ps[2].ParameterType == typeof(ForgeTypeId);
                })
                .ToList();

            // The first choice is the overload whose group parameter type exactly equals the
            // runtime type of the group value.
            var method = candidates.FirstOrDefault(
                m => m.GetParameters()[1].ParameterType == groupArg.GetType());

            if (method == null)
            {
                method = candidates.FirstOrDefault(
                    m => m.GetParameters()[1].ParameterType == typeof(ForgeTypeId));

                Type? bipgType = typeof(Document).Assembly.GetType("Autodesk.Revit.DB.BuiltInParameterGroup");
                // Conversion is attempted only when a ForgeTypeId overload exists and the group
                // value is a legacy BuiltInParameterGroup.
                if (method != null && bipgType != null && bipgType.IsInstanceOfType(groupArg))
                {
                    var convert = typeof(ParameterUtils).GetMethod(
                        "GetParameterGroupTypeId", new[] { bipgType });
                    if (convert != null)
                        groupArg = convert.Invoke(null, new[] { groupArg })!;
                }
            }

            if (method == null)
                throw new InvalidOperationException(
                    "No compatible FamilyManager.AddParameter overload found in this Revit version.");

            // The argument order must match the filtered signature: name, group, spec, instance
            // flag.
            return (FamilyParameter)method.Invoke(fm, new object[] { name, groupArg, specId, isInstance })!;
        }

        /// <summary>True when the family parameter is one of Revit's built-in parameters.</summary>
        public static bool IsBuiltInFamParam(FamilyParameter fp)
        {
            try
            {
                // Shared and plain family parameters are not InternalDefinitions, so they report
                // false here. An exception also yields false.
                return fp.Definition is InternalDefinition idef
                    && idef.BuiltInParameter != BuiltInParameter.INVALID;
            }
            catch { return false; }
        }

        /// <summary>Type token (null when not in the map), type label, group label and raw spec of a family parameter.</summary>
        public static void ReadFamParam(FamilyParameter fp, out string? token,
            out string label, out string group, out object? raw)
        {
            token = null;
            label = "Text";
            group = "Data";
            raw   = null;

            Definition def = fp.Definition;
            try { label = SafeTypeLabel(def); } catch { }
            // A token is only set when the spec label equals one of the dropdown display names
            // exactly. Any other label leaves token null and keeps the real label.
            if (AllDisplayTypes.Contains(label))
                token = DisplayToToken(label);
            try { group = SafeGroupLabel(GetParamGroupOf(def)); } catch { }
            // raw keeps the exact spec so the parameter can be recreated even when token is null.
            try { raw = def.GetDataType(); } catch { }
        }

        /// <summary>Same as <see cref="ReadFamParam"/>, for any definition.</summary>
        public static void ReadDefInfo(Definition? def, out string? token,
            out string label, out string group, out object? raw)
        {
            token = null;
            label = "Text";
            group = "Data";
            raw   = null;
            // A null definition keeps the defaults: Text, Data and no token.
            if (def is null) return;

            try { label = SafeTypeLabel(def); } catch { }
            if (AllDisplayTypes.Contains(label))
                token = DisplayToToken(label);
            try { group = SafeGroupLabel(GetParamGroupOf(def)); } catch { }
            try { raw = def.GetDataType(); } catch { }
        }

        /// <summary>Every GroupTypeId label this Revit version offers, sorted and distinct.</summary>
        public static List<string> GroupLabels()
        {
            var labels = new List<string>();
            try
            {
                // Only static ForgeTypeId properties of GroupTypeId are treated as groups. Labels
                // that throw or come back empty are skipped.
                foreach (var prop in typeof(GroupTypeId).GetProperties(BindingFlags.Public | BindingFlags.Static))
                {
                    if (prop.PropertyType != typeof(ForgeTypeId)) continue;
                    try
                    {
                        string label = LabelUtils.GetLabelForGroup((ForgeTypeId)prop.GetValue(null)!);
                        // Different ids sharing one label appear once; the first one seen is kept.
                        if (!string.IsNullOrEmpty(label) && !labels.Contains(label))
                            labels.Add(label);
                    }
                    catch { }
                }
            }
            catch { }
            // The sort is culture-aware and case-insensitive, so the list order follows the user's
            // locale.
            labels.Sort(StringComparer.CurrentCultureIgnoreCase);
            return labels;
        }

        /// <summary>
        /// GroupTypeId whose label equals <paramref name="label"/>; Data when
        /// the label is blank or matches no group.
        /// </summary>
        private static ForgeTypeId ResolveGroupId(string label)
        {
            if (!string.IsNullOrEmpty(label))
            {
                foreach (var prop in typeof(GroupTypeId).GetProperties(BindingFlags.Public | BindingFlags.Static))
                {
                    if (prop.PropertyType != typeof(ForgeTypeId)) continue;
                    try
                    {
                        var id = (ForgeTypeId)prop.GetValue(null)!;
                        // The label comparison is exact and case-sensitive, and the first matching
                        // property wins when labels repeat.
                        if (LabelUtils.GetLabelForGroup(id) == label)
                            return id;
                    }
                    catch { }
                }
            }
            // Blank or unmatched labels fall back to Data, so callers always get a usable group.
            return GroupTypeId.Data;
        }

        private static bool BindParam(
            Document doc, Definition def,
            Binding binding, string groupLabel, bool reinsert)
        {
            var groupId = ResolveGroupId(groupLabel);

            if (reinsert)
            {
                // ReInsert replaces any existing binding for the definition. True is returned
                // without checking its result.
                doc.ParameterBindings.ReInsert(def, binding, groupId);
                return true;
            }

            // Insert returns false when the definition is already bound. ApplyParam relies on that
            // to switch to ReInsert.
            return doc.ParameterBindings.Insert(def, binding, groupId);
        }

        private static FamilyParameter FamilyAdd(
            FamilyManager fm, ExternalDefinition def,
            string groupLabel, bool isInstance)
        {
            // Resolve the group by label at runtime. The chain ends at Data if label misses.
            var groupId = ResolveGroupId(groupLabel);
            // The group is resolved the same way as for project bindings, so the same label gives
            // the same group in both routes.
            return fm.AddParameter(def, groupId, isInstance);
        }

        // ── Label helpers ──

        public static string SafeGroupLabel(object groupTypeIdOrBuiltInGroup)
        {
            try
            {
                if (groupTypeIdOrBuiltInGroup is ForgeTypeId gid)
                    return LabelUtils.GetLabelForGroup(gid);
            }
            catch { /* fall through */ }
            // Anything that is not a ForgeTypeId, or whose label lookup threw, is shown through
            // ToString. Null becomes "".
            return (groupTypeIdOrBuiltInGroup?.ToString() ?? "");
        }

        public static string SafeTypeLabel(Definition def)
        {
            try { return LabelUtils.GetLabelForSpec(def.GetDataType()); }
            catch { }
            // "Text" matches the dropdown's first entry, so an unreadable spec still maps to a
            // valid token.
            return "Text";
        }

        // ── ScanAllBindings — every param bound in the project ──

        public static List<SpParamEntry> ScanAllBindings(Autodesk.Revit.DB.Document doc)
        {
            var list = new List<SpParamEntry>();
            if (doc is null) return list;

            // Family document — enumerate FamilyManager parameters
            if (doc.IsFamilyDocument)
            {
                try
                {
                    var fm = doc.FamilyManager;
                    foreach (FamilyParameter fp in fm.Parameters)
                    {
                        // Non-shared (plain family) parameters are listed too.
                        if (!fp.IsShared)
                        {
                            if (fp.Definition != null &&
                                !string.IsNullOrEmpty(fp.Definition.Name))
                            {
                                list.Add(new SpParamEntry
                                {
                                    Name           = fp.Definition.Name,
                                    Guid           = Guid.Empty,
                                    GroupName      = SafeGroupLabel(GetParamGroupOf(fp.Definition)),
                                    GroupUnder     = SafeGroupLabel(GetParamGroupOf(fp.Definition)),
                                    DataType       = DisplayToToken(SafeTypeLabel(fp.Definition)),
                                    TypeLabelOverride = SafeTypeLabel(fp.Definition),
                                    IsInstanceBind = fp.IsInstance,
                                    ProjectStatus  = "Applied",
                                    AssignedCats   = "(Family Parameter)",
                                    IsLiveOnly     = true,
                                    KindOverride   = "Family Parameter",
                                    // Editor columns — formula and the current
                                    // type's value.
                                    Formula        = FamFormula(fp),
                                    ValueText      = FamValue(doc.FamilyManager, fp)
                                });
                            }
                            // Plain parameters with no usable name are dropped without a row.
                            continue;
                        }
                        list.Add(new SpParamEntry
                        {
                            Formula        = FamFormula(fp),
                            ValueText      = FamValue(doc.FamilyManager, fp),
                            Name           = fp.Definition?.Name ?? "",
                            Guid           = fp.GUID,
                            GroupName      = SafeGroupLabel(GetParamGroupOf(fp.Definition)),
                            GroupUnder     = SafeGroupLabel(GetParamGroupOf(fp.Definition)),
                            DataType       = fp.Definition != null
                                                ? DisplayToToken(SafeTypeLabel(fp.Definition))
                                                : "TEXT",
                            IsInstanceBind = fp.IsInstance,
                            ProjectStatus  = "Applied",
                            AssignedCats   = "(Family Parameter)",
                            IsLiveOnly     = true
                        });
                    }
                }
                catch { }

                return list;
            }

            // Walk the model's parameter bindings (this is what the model
            // actually says is bound, vs. what a SP file declares)
            try
            {
                var bMap = doc.ParameterBindings;
                DefinitionBindingMapIterator iter = bMap.ForwardIterator();
                iter.Reset();

                while (iter.MoveNext())
                {
                    Definition? def = iter.Key as Definition;
                    if (def is null) continue;

                    bool hasGuid = TryGetDefinitionGuid(def, out Guid defGuid);
                    // TryGetDefinitionGuid already leaves Guid.Empty on failure. The explicit
                    // reset keeps that rule visible here.
                    if (!hasGuid) defGuid = Guid.Empty;

                    if (!(iter.Current is ElementBinding eb)) continue;

                    bool isInstance = eb is InstanceBinding;
                    var catNames = new List<string>();
                    foreach (Category c in eb.Categories)
                        catNames.Add(c.Name);

                    list.Add(new SpParamEntry
                    {
                        KindOverride  = hasGuid ? null : "Project Parameter",
                        Name           = def.Name,
                        Guid           = defGuid,
                        GroupName      = SafeGroupLabel(GetParamGroupOf(def)),
                        GroupUnder     = SafeGroupLabel(GetParamGroupOf(def)),
                        DataType       = DisplayToToken(SafeTypeLabel(def)),
                        IsInstanceBind = isInstance,
                        // Present in the instantiated model = Applied.
                        ProjectStatus  = "Applied",
                        AssignedCats   = string.Join(", ", catNames),
                        IsLiveOnly     = true
                    });
                }
            }
            catch { /* non-fatal — return empty list */ }

            return list;
        }

        // ══════════ FAMILY TYPES — a single shared family document ══════════

        /// <summary>Type names of a family document's FamilyManager, sorted.</summary>
        public static List<string> FamTypeNames(Document doc)
        {
            var names = new List<string>();
            try { foreach (FamilyType ft in doc.FamilyManager.Types) names.Add(ft.Name); }
            catch { }
            // The sort is culture-aware and case-insensitive, so it follows the user's locale
            // rather than the document order.
            names.Sort(StringComparer.CurrentCultureIgnoreCase);
            return names;
        }

        /// <summary>Name of the current type, or "" when none is set.</summary>
        public static string FamCurrentTypeName(Document doc)
        {
            // Both a missing current type and a failed read yield "".
            try { return doc.FamilyManager.CurrentType?.Name ?? ""; } catch { return ""; }
        }

        // ── Family type mutations ────────────────────────────────────────────
        // Shared machinery for the Family Types editor. Every change runs in
        // its own transaction, and a transaction that fails is rolled back so
        // a typo in a formula can never leave a half-applied family behind.

        /// <summary>The family parameter named <paramref name="name"/>, or null.</summary>
        private static FamilyParameter? FamFind(FamilyManager fm, string name)
        {
            // The name match ignores case, and the first parameter in FamilyManager order wins if
            // two names differ only by case.
            foreach (FamilyParameter fp in fm.Parameters)
                if (fp.Definition != null
                    && string.Equals(fp.Definition.Name, name, StringComparison.OrdinalIgnoreCase))
                    return fp;
            return null;
        }

        private static bool FamRun(Document doc, string txName,
            Func<FamilyManager, string?> action, out string err)
        {
            err = "";
            // Each edit gets its own named transaction, so one Revit undo step reverts exactly one
            // editor change.
            using var t = new Transaction(doc, "DRABEBEX - " + txName);
            try
            {
                t.Start();
                // The action signals a validation failure by returning a message. Any non-empty
                // string rolls back everything the action did.
                string? msg = action(doc.FamilyManager);
                if (!string.IsNullOrEmpty(msg))
                {
                    err = msg;
                    t.RollBack();
                    return false;
                }
                t.Commit();
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                // RollBack is only valid while the transaction is still started. A failure after
                // Commit or RollBack must not throw a second time.
                try { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); } catch { }
                return false;
            }
        }

        /// <summary>Make <paramref name="typeName"/> the family's current type.</summary>
        public static bool FamSetCurrentType(Document doc, string typeName, out string err)
        {
            return FamRun(doc, "Family Types - switch type", fm =>
            {
                foreach (FamilyType ft in fm.Types)
                    if (ft.Name == typeName) { fm.CurrentType = ft; return null; }
                return $"Type '{typeName}' not found.";
            }, out err);
        }

        /// <summary>Add a new type. NewType copies the current type's values.</summary>
        public static bool FamNewType(Document doc, string name, out string err)
        {
            return FamRun(doc, "Family Types - new type", fm =>
            {
                if (string.IsNullOrWhiteSpace(name))
                    return "Type name cannot be empty.";
                // The duplicate check ignores case, so "Type A" is refused when "type a" exists.
                foreach (FamilyType ex in fm.Types)
                    if (string.Equals(ex.Name, name, StringComparison.OrdinalIgnoreCase))
                        return $"A type named '{name}' already exists.";
                // The stored name is trimmed.
                fm.NewType(name.Trim());
                return null;
            }, out err);
        }

        public static bool FamRenameType(Document doc, string oldName, string newName, out string err)
        {
            return FamRun(doc, "Family Types - rename type", fm =>
            {
                if (string.IsNullOrWhiteSpace(newName))
                    return "Type name cannot be empty.";
                // The type being renamed is excluded from the check, so a change of case only,
                // such as "type a" to "Type A", is allowed.
                foreach (FamilyType ex in fm.Types)
                    if (!string.Equals(ex.Name, oldName, StringComparison.Ordinal)
                        && string.Equals(ex.Name, newName, StringComparison.OrdinalIgnoreCase))
                        return $"A type named '{newName}' already exists.";
                FamilyType? ft = null;
                foreach (FamilyType x in fm.Types)
                    if (x.Name == oldName) { ft = x; break; }
                if (ft == null) return $"Type '{oldName}' not found.";
                // Switching the current type is a side effect that persists after commit. The
                // renamed type stays current.
                fm.CurrentType = ft;                 // RenameCurrentType renames the current type
                fm.RenameCurrentType(newName.Trim());
                return null;
            }, out err);
        }

        public static bool FamDeleteType(Document doc, string name, out string err)
        {
            return FamRun(doc, "Family Types - delete type", fm =>
            {
                // The check runs before the lookup, so even a name that doesn't exist gets this
                // message when only one type remains.
                if (fm.Types.Size <= 1)
                    return "The family needs at least one type - it cannot be deleted.";
                FamilyType? ft = null;
                foreach (FamilyType x in fm.Types)
                    if (x.Name == name) { ft = x; break; }
                if (ft == null) return $"Type '{name}' not found.";
                // After deletion Revit chooses the new current type. The editor should re-read it
                // rather than assume one.
                fm.CurrentType = ft;                 // DeleteCurrentType deletes the current type
                fm.DeleteCurrentType();
                return null;
            }, out err);
        }

        /// <summary>
        /// Set (or clear, when blank) a parameter's formula. A formula
        /// replaces the value entirely — Revit computes it — so this is the
        /// "drive it with an equation" path.
        /// </summary>
        public static bool FamSetFormula(Document doc, string paramName,
                                         string formula, out string err)
        {
            return FamRun(doc, "Family Types - formula", fm =>
            {
                var fp = FamFind(fm, paramName);
                if (fp == null) return $"Parameter '{paramName}' not found in the family.";
                string f = (formula ?? "").Trim();
                // A blank or whitespace-only formula is passed as null, which clears the formula
                // instead of setting an empty one.
                fm.SetFormula(fp, f.Length == 0 ? null : f);
                return null;
            }, out err);
        }

        /// <summary>
        /// Set the CURRENT type's value. <paramref name="text"/> uses the same
        /// human form the cell displays — unit display strings are parsed with
        /// <see cref="UnitFormatUtils"/> so a length typed as 2'-6" or 2.5
        /// (feet) lands as the right internal value. Refuses rows that still
        /// carry a formula — clear the formula first.
        /// </summary>
        public static bool FamSetValue(Document doc, string paramName,
                                       string text, out string err)
        {
            return FamRun(doc, "Family Types - value", fm =>
            {
                var fp = FamFind(fm, paramName);
                if (fp == null) return $"Parameter '{paramName}' not found in the family.";
                // Values are stored per type, so with no current type there is nowhere to write.
                if (fm.CurrentType == null)
                    return "The family has no type yet - add one with New Type first.";
                // Setting a value under an active formula would be overwritten or rejected, so the
                // row is refused up front.
                if (!string.IsNullOrEmpty(FamFormula(fp)))
                    return $"'{paramName}' is driven by a formula - clear the Formula to set a value.";
                string s = (text ?? "").Trim();
                switch (fp.StorageType)
                {
                    case StorageType.String:
                        // The raw text is written so leading and trailing spaces round-trip with
                        // FamValue.
                        fm.Set(fp, text ?? "");              // raw — no trim
                        return null;
                    case StorageType.Integer:
                        bool yn = false;
                        // Yes/No parameters are stored as integers, so they are told apart from
                        // plain integers by their spec.
                        try { yn = fp.Definition.GetDataType() == SpecTypeId.Boolean.YesNo; }
                        catch { }
                        if (yn)
                        {
                            string t = s.ToLowerInvariant();
                            // Only these forms are accepted, compared after trimming and
                            // lower-casing. Yes stores 1 and No stores 0.
                            if (t == "yes" || t == "1" || t == "true") { fm.Set(fp, 1); return null; }
                            if (t == "no" || t == "0" || t == "false") { fm.Set(fp, 0); return null; }
                            return "Enter Yes or No.";
                        }
                        // Invariant culture with NumberStyles.Integer means "1,000" or "1.0" is
                        // rejected.
                        if (int.TryParse(s, System.Globalization.NumberStyles.Integer,
                                         System.Globalization.CultureInfo.InvariantCulture, out int iv))
                        { fm.Set(fp, iv); return null; }
                        return "Enter a whole number.";
                    case StorageType.Double:
                        double dv;
                        bool parsedAsUnits = false;
                        // Unit-aware parsing comes first, so a length typed in the document's
                        // display units lands as the correct internal value. If that fails, the
                        // invariant-culture parse below stores the number as it stands, in
                        // internal units.
                        try { parsedAsUnits = UnitFormatUtils.TryParse(
                                  doc.GetUnits(), fp.Definition.GetDataType(), s, out dv); }
                        catch { dv = 0; }
                        // The plain-number fallback takes the number as-is, with no unit
                        // conversion. For a length, "2.5" that failed the units parse is stored as
                        // an internal value of 2.5.
                        if (!parsedAsUnits
                            && !double.TryParse(s, System.Globalization.NumberStyles.Float,
                                                System.Globalization.CultureInfo.InvariantCulture, out dv))
                            return $"Could not read '{s}' as a value for this parameter type.";
                        fm.Set(fp, dv);
                        return null;
                    // ElementId and None storage fall through here.
                    default:
                        return "Values of this kind (material / nested type) can't be edited here - use Revit's Family Types window.";
                }
            }, out err);
        }

        /// <summary>The parameter's formula text, or "" when none is set.</summary>
        private static string FamFormula(FamilyParameter fp)
        {
            try { return fp.Formula ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Current type's value as EDITABLE text; "" when the family has
        /// no current type or the value cannot be read.
        /// </summary>
        private static string FamValue(FamilyManager fm, FamilyParameter fp)
        {
            try
            {
                FamilyType ft = fm.CurrentType;
                // A missing current type is routed to the default case, so no value accessor is
                // called on null.
                switch (ft == null ? StorageType.None : fp.StorageType)
                {
                    case StorageType.String:
                        // RAW string — the cell value must round-trip losslessly.
                        return ft.AsString(fp) ?? "";
                    case StorageType.Integer:
                        string iv = ft.AsValueString(fp);
                        // The display string is preferred. The raw integer is used only when Revit
                        // gives no display string.
                        return iv ?? ft.AsInteger(fp).ToString();
                    case StorageType.Double:
                        string dv = ft.AsValueString(fp);
                        // The raw double is in internal units and uses the current culture. For
                        // example, 1.23456 shows as "1.235" and 2.5 as "2.5".
                        return dv ?? ft.AsDouble(fp).GetValueOrDefault().ToString("0.###");
                    case StorageType.ElementId:
                        var eid = ft.AsElementId(fp);
                        // An unset or invalid reference shows as blank instead of an id.
                        return (eid == null || eid == ElementId.InvalidElementId)
                            ? "" : (ft.AsValueString(fp) ?? eid.ToString());
                    default:
                        return "";
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Declared group as returned by GetGroupTypeId(), or null when
        /// it cannot be read.
        /// </summary>
        private static object? GetParamGroupOf(Definition def)
        {
            // Null here makes SafeGroupLabel return "".
            try { return def.GetGroupTypeId(); } catch { return null; }
        }

        // ══════════ DARK-THEME DATAGRID SELECTION ══════════
        // The DataGrids use DARK cell brushes, so WPF's default system
        // selection colours vary with the user's Windows theme. Opaque
        // resources keyed to the grid's own tokens keep the selection look
        // identical on every machine.
        public static void DarkSelection(DataGrid? g)
        {
            if (g is null) return;
            // The three brushes mirror the grid's own theme colours noted beside them. Changing
            // the theme means changing them here too.
            var hl      = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x64, 0xBE));  // grid Accent
            var hlInact = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x37, 0x4B, 0x69));  // grid RowHover
            var txt     = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF0, 0xF0, 0xF0));  // grid TextPrimary
            // Overriding the SystemColors keys inside the grid's own resources affects only this
            // grid, not the rest of the window.
            g.Resources[System.Windows.SystemColors.HighlightBrushKey]                  = hl;
            g.Resources[System.Windows.SystemColors.HighlightTextBrushKey]               = txt;
            // The inactive keys cover the case where the grid loses focus. Without them the
            // selection would fall back to the system colour.
            g.Resources[System.Windows.SystemColors.InactiveSelectionHighlightBrushKey]  = hlInact;
            g.Resources[System.Windows.SystemColors.InactiveSelectionHighlightTextBrushKey] = txt;
        }

        // ── Remove a bound parameter from the project ──
        //
        // Walks the model's parameter bindings, finds the one whose GUID
        // (or, for an entry without GUID, name) matches, and removes it
        // using the key instance read from the iterator. Returns true if a
        // binding was removed. The shared-parameter definition REMAINS in
        // the shared parameter file — only the project binding is severed.
        public static bool RemoveLiveBinding(Document doc, Guid guid, string name)
        {
            if (doc is null) return false;
            try
            {
                // Family document — remove the FAMILY PARAMETER directly.
                if (doc.IsFamilyDocument)
                {
                    var fmRLB = doc.FamilyManager;
                    FamilyParameter? target = null;
                    foreach (FamilyParameter fp in fmRLB.Parameters)
                    {
                        // In a family document only shared parameters are matched, and only by
                        // GUID. The name argument is not used there, so plain family parameters
                        // are never removed by this path.
                        if (!fp.IsShared) continue;
                        if (fp.GUID == guid) { target = fp; break; }
                    }
                    if (target == null) return false;
                    // This removes the parameter from the family itself, not just a binding. It
                    // must run inside an open transaction.
                    fmRLB.RemoveParameter(target);
                    return true;
                }
                var bindingMap = doc.ParameterBindings;
                DefinitionBindingMapIterator iter = bindingMap.ForwardIterator();
                iter.Reset();

                while (iter.MoveNext())
                {
                    Definition? key = iter.Key;
                    if (key is null) continue;

                    bool hasGuid = TryGetDefinitionGuid(key, out Guid keyGuid);
                    // An empty GUID marks a row without a shared definition. Those rows are
                    // matched by name, ignoring case, and only against keys that have no GUID.
                    if (guid == Guid.Empty)
                    {
                        // orphan — match by name only
                        if (hasGuid) continue;
                        if (!string.Equals(key.Name, name,
                                           StringComparison.OrdinalIgnoreCase)) continue;
                    }
                    else
                    {
                        // With a GUID, a key without a GUID or with a different one is never
                        // removed, even if the names match.
                        if (!hasGuid || keyGuid != guid) continue;
                    }

                    // Remove using the key Revit gave us.
                    return bindingMap.Remove(key);
                }
                return false;
            }
            catch { return false; }
        }

        // ── Available categories from the doc ──

        public static List<Category> GetAllCategories(Document doc)
        {
            var list = new List<Category>();
            if (doc is null) return list;

            try
            {
                foreach (Category cat in doc.Settings.Categories)
                {
                    if (cat is null) continue;
                    // Top-level categories and their subcategories are both offered when they
                    // accept bound parameters.
                    if (cat.AllowsBoundParameters)
                        list.Add(cat);

                    foreach (Category sub in cat.SubCategories)
                    {
                        if (sub is not null && sub.AllowsBoundParameters)
                            list.Add(sub);
                    }
                }
            }
            catch { /* non-fatal — return what we have */ }

            // Subcategories are mixed into one alphabetical list with their parents. Names that
            // repeat across parents appear more than once.
            list.Sort((a, b) =>
                string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return list;
        }
    }
}
