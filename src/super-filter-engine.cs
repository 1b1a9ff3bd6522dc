/*
 * Reads values from Revit elements and tests them against filter rules, and also sorts category
 * names into disciplines by keyword. ReadParam finds a parameter through FindParameter, searching
 * the instance, the type or both. When no real parameter exists it falls back to pseudo values
 * such as Category or Family, and it packs the result into an SfVal with display text, an optional
 * number and a raw alternate string. EvalCondition compares that SfVal with a rule's value,
 * EvalRule joins the two, and EvalSet combines rule and child-set results with AND or OR.
 * FromSavedSet rebuilds a saved filter tree as an SfSet, filling in defaults so no set is left
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>
    /// Lectura / validación de parámetros y evaluación de condiciones.
    /// </summary>
    internal static class SfEngine
    {
        public static readonly string[] PseudoParams = new[] { "Category", "Family", "Family and Type", "Type" };

        /// <summary>
        /// True only when the trimmed name equals one of PseudoParams, ignoring case; null, empty
        /// or whitespace-only names give false.
        /// </summary>
        public static bool IsPseudoParam(string name) =>
            !string.IsNullOrEmpty(name) && PseudoParams.Any(x => string.Equals(x, name.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Builds Category, Family, Type or "Family and Type" text from the element and its type;
        /// returns null for null input, an unrecognized name or any exception while reading.
        /// </summary>
        public static string PseudoValue(Element el, string name)
        {
            if (el == null || string.IsNullOrEmpty(name)) return null;
            var n = name.Trim();
            try
            {
                // If the type is missing or not an ElementType, the family name is empty and the
                // type name falls back to the element's own name.
                var et = el.Document.GetElement(el.GetTypeId()) as ElementType;
                var famName = et != null ? et.FamilyName : "";
                var typeName = et != null ? et.Name : el.Name;
                // A missing category gives an empty string rather than null, so ReadParam still
                // counts the pseudo value as existing.
                if (string.Equals(n, "Category", StringComparison.OrdinalIgnoreCase)) return el.Category != null ? el.Category.Name : "";
                if (string.Equals(n, "Family", StringComparison.OrdinalIgnoreCase)) return famName;
                if (string.Equals(n, "Type", StringComparison.OrdinalIgnoreCase)) return typeName;
                // Example: family "Desk" and type "A" give "Desk: A"; with an empty family name
                // only "A" is returned.
                if (string.Equals(n, "Family and Type", StringComparison.OrdinalIgnoreCase))
                    return string.IsNullOrEmpty(famName) ? typeName : famName + ": " + typeName;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the parameter's display string only for the built-in parameter ids checked
        /// below, and only when that string is non-empty; otherwise, or on an exception, it returns
        /// null so that ReadParam resolves the referenced element's name itself.
        /// </summary>
        public static string ElementIdParamText(Parameter p)
        {
            try
            {
                var ev = Util.EidVal(p.Id);
                // For these built-in parameters we want the display text of the target element.
                if (ev == -1002052L || ev == -1002051L || ev == -1002050L || ev == -1140362L)
                {
                    var v = p.AsValueString();
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Busca el parámetro en instancia y/o tipo; con "Both" se prefiere la instancia salvo que esté vacía.</summary>
        public static Parameter FindParameter(Element el, string paramName, string source, out bool fromType)
        {
            // Set first so that every early return leaves fromType false.
            fromType = false;
            if (el == null || string.IsNullOrWhiteSpace(paramName)) return null;
            Parameter instParam = null;
            // Only "Type" skips the instance; any other source, including null or an unknown
            // string, searches the instance first.
            if (source != "Type")
            {
                instParam = el.LookupParameter(paramName);
                // Fallback scan by exact, case-sensitive definition name when LookupParameter
                // finds nothing.
                if (instParam == null) instParam = el.Parameters.Cast<Parameter>().FirstOrDefault(x => x.Definition != null && x.Definition.Name == paramName);
                // Under "Both" the instance parameter wins only if it has a value and, for
                // strings, a non-empty one; under any other non-"Type" source a found instance
                // parameter returns at once, valued or not.
                if (instParam != null && (source != "Both" || (instParam.HasValue && (instParam.StorageType != StorageType.String || !string.IsNullOrEmpty(instParam.AsString())))))
                    return instParam;
            }
            Parameter typParam = null;
            if (source != "Instance")
            {
                var t = el.Document.GetElement(el.GetTypeId());
                if (t != null)
                {
                    typParam = t.LookupParameter(paramName);
                    if (typParam == null) typParam = t.Parameters.Cast<Parameter>().FirstOrDefault(x => x.Definition != null && x.Definition.Name == paramName);
                }
            }
            // The type parameter replaces the instance one only if it has a value or no instance
            // parameter was found, so an empty-string instance value beats an unvalued type
            // parameter.
            if (typParam != null && (instParam == null || typParam.HasValue))
            {
                fromType = true;
                return typParam;
            }
            // May be null, or an instance parameter that has no value.
            return instParam;
        }

        /// <summary>
        /// Exists marks that a parameter or pseudo value was found and HasValue that it holds data;
        /// numeric storage also fills Num and Alt. A name with neither a parameter nor a pseudo
        /// value returns the default SfVal.
        /// </summary>
        public static SfVal ReadParam(Element el, string paramName, string source)
        {
            var v = new SfVal();
            var p = FindParameter(el, paramName, source, out _);
            if (p == null)
            {
                // Pseudo values are used only when no real parameter matches, so a real parameter
                // named "Type" hides the pseudo one.
                if (!IsPseudoParam(paramName)) return v;
                var ps = PseudoValue(el, paramName);
                if (ps == null) return v;
                v.Exists = true; v.HasValue = true; v.Text = ps;
                return v;
            }
            v.Exists = true;
            // A parameter that exists but is unset returns with HasValue false, which "has no
            // value" then matches.
            if (!p.HasValue) return v;
            v.HasValue = true;
            switch (p.StorageType)
            {
                case StorageType.String:
                    v.Text = p.AsString() ?? "";
                    break;
                case StorageType.Integer:
                    // Text prefers the formatted value string and falls back to the invariant
                    // integer; Alt keeps the raw integer so "equals" can match either form.
                    v.HasNum = true; v.Num = p.AsInteger();
                    { string s = null; try { s = p.AsValueString(); } catch { } v.Text = s ?? p.AsInteger().ToString(CultureInfo.InvariantCulture); }
                    v.Alt = p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    break;
                case StorageType.Double:
                    // Num and Alt hold the stored double, which may be in different units from the
                    // formatted Text, so numeric comparisons use the stored number.
                    v.HasNum = true; v.Num = p.AsDouble();
                    { string s2 = null; try { s2 = p.AsValueString(); } catch { } v.Text = s2 ?? p.AsDouble().ToString(CultureInfo.InvariantCulture); }
                    v.Alt = p.AsDouble().ToString(CultureInfo.InvariantCulture);
                    break;
                case StorageType.ElementId:
                    {
                        var eidv = p.AsElementId();
                        // An unset or invalid id gives empty text while HasValue stays true.
                        if (eidv == null || eidv == ElementId.InvalidElementId) v.Text = "";
                        else
                        {
                            var id = ElementIdParamText(p);
                            if (id != null) v.Text = id;
                            else
                            {
                                // Looks up the target in the owning element's document; if no
                                // element is found, the text is the result of Util.EidVal.
                                var e = p.Element.Document.GetElement(eidv);
                                v.Text = e != null ? e.Name : Util.EidVal(eidv).ToString();
                            }
                        }
                    }
                    break;
                // Other storage types keep only the value string, or empty text if it is
                // unavailable or throws.
                default:
                    { string s = null; try { s = p.AsValueString(); } catch { } v.Text = s ?? ""; }
                    break;
            }
            return v;
        }

        /// <summary>Evalúa una condición (igualdad, contiene, comenzar/terminar, &lt;…).</summary>
        public static bool EvalCondition(SfVal v, string condition, string compare)
        {
            // A null or empty condition means "equals"; conditions are matched after lower-casing,
            // and an unknown one returns false.
            var c = (string.IsNullOrEmpty(condition) ? "equals" : condition).ToLowerInvariant();
            // Requires non-empty Text, so an empty string or an ElementId parameter without a
            // target counts as having no value.
            if (c == "has value") return v.HasValue && !string.IsNullOrEmpty(v.Text);
            if (c == "has no value") return !v.HasValue || string.IsNullOrEmpty(v.Text);
            var t = v.Text ?? "";
            switch (c)
            {
                // Text is tried first, then Alt, so a compare value of "3" also matches an integer
                // whose formatted text differs.
                case "equals": return string.Equals(t, compare, StringComparison.OrdinalIgnoreCase) || (v.Alt != null && string.Equals(v.Alt, compare, StringComparison.OrdinalIgnoreCase));
                case "does not equal":
                    return !EvalCondition(v, "equals", compare);
                // A null compare becomes "", which every text contains, so "contains" gives true
                // and "does not contain" gives false.
                case "contains": return t.IndexOf(compare ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
                case "does not contain": return t.IndexOf(compare ?? "", StringComparison.OrdinalIgnoreCase) < 0;
                case "begins with": return t.StartsWith(compare ?? "", StringComparison.OrdinalIgnoreCase);
                case "does not begin with": return !t.StartsWith(compare ?? "", StringComparison.OrdinalIgnoreCase);
                case "ends with": return t.EndsWith(compare ?? "", StringComparison.OrdinalIgnoreCase);
                case "does not end with": return !t.EndsWith(compare ?? "", StringComparison.OrdinalIgnoreCase);
                case "less than": case "greater than": case "greater than or equal": case "less than or equal":
                    {
                        double num;
                        // A numeric comparison needs a numeric value and a compare string that
                        // parses in invariant culture; e.g. Num 2.5 with "less than" and "10"
                        // gives true.
                        if (v.HasNum && double.TryParse(compare, NumberStyles.Any, CultureInfo.InvariantCulture, out num))
                        {
                            var a = v.Num;
                            if (c == "greater than") return a > num;
                            if (c == "greater than or equal") return a >= num;
                            if (c == "less than") return a < num;
                            return a <= num;
                        }
                        // Otherwise the comparison is ordinal and ignores case, so "10" sorts
                        // before "9".
                        var cmp = string.Compare(t, compare, StringComparison.OrdinalIgnoreCase);
                        if (c == "greater than") return cmp > 0;
                        if (c == "greater than or equal") return cmp >= 0;
                        if (c == "less than") return cmp < 0;
                        return cmp <= 0;
                    }
                default: return false;
            }
        }

        public static bool EvalRule(Element el, SfRule rule)
        {
            // A rule with a blank parameter name passes; the name is trimmed before the lookup.
            if (string.IsNullOrWhiteSpace(rule.ParamName)) return true;
            var v = ReadParam(el, rule.ParamName.Trim(), rule.Source);
            return EvalCondition(v, rule.Condition, rule.Value);
        }

        /// <summary>Evalúa un grupo recursivamente.</summary>
        public static bool EvalSet(Element el, SfSet set)
        {
            // Blank rules and deep-empty child sets are skipped, not counted, so they affect
            // neither AND nor OR.
            var results = new List<bool>();
            foreach (var r in set.Rules)
            {
                if (string.IsNullOrWhiteSpace(r.ParamName)) continue;
                results.Add(EvalRule(el, r));
            }
            foreach (var s in set.Sets)
            {
                if (s.IsEmptyDeep()) continue;
                results.Add(EvalSet(el, s));
            }
            // A set with nothing to evaluate matches every element in both modes.
            if (results.Count == 0) return true;
            return set.IsAnd ? results.All(b => b) : results.Any(b => b);
        }

        /// <summary>UI model builder.</summary>
        public static SfSet FromSavedSet(SfSavedSet ss)
        {
            // A null saved set yields an OR set holding one blank rule.
            var set = new SfSet { IsAnd = ss != null && ss.IsAnd };
            if (ss == null) { set.Rules.Add(new SfRule()); return set; }
            // Missing fields get defaults: empty name and value, the "equals" condition and the
            // "Instance" source.
            if (ss.Rules != null)
                foreach (var r in ss.Rules)
                    set.Rules.Add(new SfRule { ParamName = r.ParamName ?? "", Condition = string.IsNullOrEmpty(r.Condition) ? "equals" : r.Condition, Value = r.Value ?? "", Source = r.ParamSource ?? "Instance" });
            // Recursive; a null child becomes its own set with one blank rule.
            if (ss.Sets != null)
                foreach (var chld in ss.Sets)
                    set.Sets.Add(FromSavedSet(chld));
            // Keeps every set non-empty; the blank rule added here is skipped by EvalSet.
            if (set.Rules.Count == 0 && set.Sets.Count == 0) set.Rules.Add(new SfRule());
            return set;
        }
    }

    internal static class SfDiscipline
    {
        public static readonly string[] All = { "Architecture", "Structural", "Mechanical", "Electrical", "Plumbing", "Site" };

        /// <summary>
        /// Lower-cases the name and tries substring groups in the order Mechanical, Electrical,
        /// Plumbing, Structural, Site, where the first match wins; e.g. "Conduit Fittings" gives
        /// Electrical, while null or an unmatched name gives Architecture.
        /// </summary>
        public static string Classify(string categoryName)
        {
            var n = (categoryName ?? "").ToLowerInvariant();
            var mg = new[] { "duct", "mechanical", "air terminal", "damper", "hvac", "flex duct" };
            var ge = new[] { "electrical", "conduit", "cable tray", "lighting", "fire alarm", "communication", "data device", "nurse call",
                "security", "telephone", "wire" };
            var gs = new[] { "pipe", "plumbing", "sprinkler" };
            var str = new[] { "structural", "rebar", "foundation", "framing", "truss", "bracing", "beam system" };
            var site = new[] { "site", "planting", "parking", "topography", "roads" };
            if (mg.Any(k => n.Contains(k))) return "Mechanical";
            if (ge.Any(k => n.Contains(k))) return "Electrical";
            if (gs.Any(k => n.Contains(k))) return "Plumbing";
            if (str.Any(k => n.Contains(k))) return "Structural";
            if (site.Any(k => n.Contains(k))) return "Site";
            return "Architecture";
        }
    }
}
