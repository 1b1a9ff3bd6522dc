/*
 * Filters Revit elements in several modes and fills the window's result lists. Parameter values
 * are read into SfVal records, tested against case-insensitive conditions, and combined through
 * nested AND/OR rule sets. Simple, Rules and Levels modes each take the base element list for
 * their mode index, test every element, and pass the matching ids to PopulateResults. Contains
 * mode needs DoLoadRooms to fill _rooms first, then DoContainsFind to fill three maps keyed by
 * element id value. RebuildContainsRows and ComputeContainsValue then read those maps to build
 * grouped rows in _results[2].
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRABEBEX
{
    // ==================== WINDOW ====================
    internal partial class SmartFilterWindow : Window
    {
        // ==================== ENGINE: PARAM ACCESS ====================
        // Find a Parameter named <paramName> according to source: "Instance", "Type" or "Both".
        private Parameter FindParameter(Element el, string paramName, string source, out bool fromType)
        {
            // The out flag must be set before any return, and it stays false unless the type
            // branch returns.
            fromType = false;
            if (el == null || string.IsNullOrWhiteSpace(paramName)) return null;
            Parameter p = null;
            // Any source other than "Type" (including "Both") looks at the instance first.
            if (source != "Type")
            {
                p = el.LookupParameter(paramName);
                // Falls back to a linear scan by definition name when LookupParameter finds
                // nothing.
                if (p == null) p = el.Parameters.Cast<Parameter>()
                                      .FirstOrDefault(x => x.Definition != null && x.Definition.Name == paramName);
                // Under "Both", an instance parameter with no value or an empty string is kept in
                // p but not returned, so a type value can win; e.g. an empty instance "Mark" with
                // a filled type "Mark" yields the type one.
                if (p != null && (source != "Both" || (p.HasValue && (p.StorageType != StorageType.String
                                                                     || !string.IsNullOrEmpty(p.AsString())))))
                    return p; // Instance hit counts when source is not Both, or (Both) the instance param holds a value.
            }
            // else fall through to type
            if (source != "Instance")
            {
                // When the element has no type, typeEl is null and the type lookup is skipped.
                Element typeEl = el.Document.GetElement(el.GetTypeId());
                if (typeEl != null)
                {
                    Parameter tp = typeEl.LookupParameter(paramName);
                    if (tp == null) tp = typeEl.Parameters.Cast<Parameter>()
                                            .FirstOrDefault(x => x.Definition != null && x.Definition.Name == paramName);
                    // A type parameter is taken when there is no instance candidate, or when it
                    // holds a value; so under "Both" an unset instance parameter beats an unset
                    // type one, and under "Type" any found type parameter is returned.
                    if (tp != null && (p == null || tp.HasValue))
                    {
                        fromType = true;
                        return tp;
                    }
                }
            }
            // Reached with null, or under "Both" with an instance parameter that had no usable
            // value and no better type parameter.
            return p; // maybe an unset instance param
        }

        // Read a value: typed v + display string
        private SfVal ReadParam(Element el, string paramName, string source)
        {
            SfVal v = new SfVal();
            bool fromType;
            Parameter p = FindParameter(el, paramName, source, out fromType);
            if (p == null)
            {
                // pseudo-params (e.g. "Reference Level" on a contained element)
                string pv = SfEngine.IsPseudoParam(paramName) ? SfEngine.PseudoValue(el, paramName) : null;
                if (pv == null) return v; // .Exists = false
                v.Exists = true;
                v.HasValue = true;
                v.Text = pv;
                return v;
            }
            v.Exists = true;
            // Exists true with HasValue false separates a present-but-empty parameter from a
            // missing one; EvalCondition's "has no value" accepts both.
            if (!p.HasValue) return v;   // set but with no stored value
            v.HasValue = true;
            switch (p.StorageType)
            {
                case StorageType.String:
                    v.Text = p.AsString() ?? "";
                    break;
                case StorageType.Integer:
                    // Num keeps the raw integer for numeric comparisons, while Text gets the
                    // formatted display string and Alt the raw digits, so "equals" can match
                    // either form.
                    v.HasNum = true;
                    v.Num = p.AsInteger();
                    {
                        string vs = null;
                        // AsValueString can throw; the error is swallowed and the invariant raw
                        // number is used as Text.
                        try { vs = p.AsValueString(); } catch { }
                        v.Text = vs ?? p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    }
                    v.Alt = p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    break;
                case StorageType.Double:
                    v.HasNum = true;
                    // Num is the stored double in Revit internal units (feet for lengths), not the
                    // displayed value, so numeric conditions compare against that raw number.
                    v.Num = p.AsDouble();
                    {
                        string vs = null;
                        try { vs = p.AsValueString(); } catch { }
                        v.Text = vs ?? p.AsDouble().ToString(CultureInfo.InvariantCulture);
                    }
                    // Alt is the raw double in invariant culture, e.g. 3.5 gives "3.5", letting
                    // "equals 3.5" match even when Text carries units.
                    v.Alt = p.AsDouble().ToString(CultureInfo.InvariantCulture);
                    break;
                case StorageType.ElementId:
                    ElementId eid = p.AsElementId();
                    // An unset reference leaves Text empty while HasValue stays true, so "has
                    // value" still fails for it.
                    if (eid == null || eid == ElementId.InvalidElementId) { v.Text = ""; break; }
                    // Reference parameters (Generic Annotation name, Tag Head text, etc.) describe how to
                    // build display text from a referenced parameter -> resolve it instead of the element id.
                    string refText = SfEngine.ElementIdParamText(p);
                    if (refText != null) { v.Text = refText; break; }
                    // The parameter's own document is used because the element can come from a
                    // linked file, as with container fields read through ContainerFieldValue.
                    Element reid = p.Element.Document.GetElement(eid); // referenced element in the parameter's document
                    // When the id no longer resolves, its numeric value is shown instead.
                    v.Text = reid != null ? reid.Name : Util.EidVal(eid).ToString();
                    break;
                default:
                    // Covers StorageType.None and any other storage kind with the display string
                    // or an empty one.
                    string vs2 = null;
                    try { vs2 = p.AsValueString(); } catch { }
                    v.Text = vs2 ?? "";
                    break;
            }
            return v;
        }

        // Condition check (ignorecase). compare may be empty for has/has-no value conditions.
        private bool EvalCondition(SfVal v, string condition, string compare)
        {
            // An empty condition means "equals"; lowercasing lets "Contains" and "contains" select
            // the same case.
            string c = string.IsNullOrEmpty(condition) ? "equals" : condition.ToLowerInvariant();
            // The two value-presence checks ignore compare and treat empty text as no value.
            if (c == "has value") return v.HasValue && !string.IsNullOrEmpty(v.Text);
            if (c == "has no value") return !v.HasValue || string.IsNullOrEmpty(v.Text);
            string s = v.Text ?? "";
            switch (c)
            {
                case "equals":
                    // Matches either the display text or the raw numeric text, ignoring case.
                    return string.Equals(s, compare, StringComparison.OrdinalIgnoreCase)
                           || (v.Alt != null && string.Equals(v.Alt, compare, StringComparison.OrdinalIgnoreCase));
                case "does not equal":
                    return !EvalCondition(v, "equals", compare);
                case "contains":
                    // A null compare becomes "", so "contains" is then always true and "does not
                    // contain" always false.
                    return s.IndexOf(compare ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
                case "does not contain":
                    return s.IndexOf(compare ?? "", StringComparison.OrdinalIgnoreCase) < 0;
                case "begins with":
                    return s.StartsWith(compare ?? "", StringComparison.OrdinalIgnoreCase);
                case "does not begin with":
                    return !s.StartsWith(compare ?? "", StringComparison.OrdinalIgnoreCase);
                case "ends with":
                    return s.EndsWith(compare ?? "", StringComparison.OrdinalIgnoreCase);
                case "does not end with":
                    return !s.EndsWith(compare ?? "", StringComparison.OrdinalIgnoreCase);
                case "less than":
                case "greater than":
                case "greater than or equal":
                case "less than or equal":
                    double num1, num2;
                    // The numeric path needs a numeric value and a compare string that parses in
                    // invariant culture; otherwise the comparison falls through to text.
                    if (v.HasNum && double.TryParse(compare, NumberStyles.Any, CultureInfo.InvariantCulture, out num2))
                    {
                        num1 = v.Num;
                        if (c == "greater than") return num1 > num2;
                        if (c == "greater than or equal") return num1 >= num2;
                        if (c == "less than") return num1 < num2;
                        return num1 <= num2;
                    }
                    // Text comparison is ordinal ignoring case, so "10" sorts before "9" because
                    // '1' is less than '9', and "less than 9" on text "10" is true.
                    int cmp = string.Compare(s, compare, StringComparison.OrdinalIgnoreCase);
                    if (c == "greater than") return cmp > 0;
                    if (c == "greater than or equal") return cmp >= 0;
                    if (c == "less than") return cmp < 0;
                    return cmp <= 0;
                default:
                    // Unknown condition names match nothing.
                    return false;
            }
        }

        // Evaluate a single rule on an element
        private bool EvalRule(Element el, SfRule rule)
        {
            // A rule with a blank parameter name passes; EvalSet already skips such rules before
            // calling here.
            if (string.IsNullOrWhiteSpace(rule.ParamName)) return true; // empty rule passes
            // Only the parameter name is trimmed; the compare value is used as typed.
            SfVal v = ReadParam(el, rule.ParamName.Trim(), rule.Source);
            return EvalCondition(v, rule.Condition, rule.Value);
        }

        // Evaluate a set recursively
        private bool EvalSet(Element el, SfSet set)
        {
            // Blank rules and deep-empty subsets are skipped, so they neither force an AND to
            // false nor an OR to true.
            List<bool> results = new List<bool>();
            foreach (SfRule r in set.Rules)
                if (!string.IsNullOrWhiteSpace(r.ParamName)) results.Add(EvalRule(el, r));
            foreach (SfSet s in set.Sets)
                if (!s.IsEmptyDeep()) results.Add(EvalSet(el, s));
            // An empty set passes, so an empty root set keeps every element.
            if (results.Count == 0) return true; // empty set -> true
            // E.g. child results [true, false] give false for an AND set and true for an OR set.
            return set.IsAnd ? results.All(b => b) : results.Any(b => b);
        }

        // ──────────────── LEVELS MODE ────────────────

        // Read the elevation of a Level or ReferencePlane by name, honouring the dropdown source kind.
        private double? GetReferenceElevationZ(Document doc, string name, string kind = null)
        {
            if (string.IsNullOrWhiteSpace(name) || doc == null) return null;
            name = name.Trim();
            // A null or unrecognised kind searches both, Levels first, so a Level and a Reference
            // Plane sharing a name resolve to the Level.
            bool wantRef = string.Equals(kind, "Reference Plane", StringComparison.OrdinalIgnoreCase);
            bool wantLevel = string.Equals(kind, "Level", StringComparison.OrdinalIgnoreCase);
            if (!wantRef)
            {
                Level lv = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
                if (lv != null) return lv.Elevation;
            }
            if (!wantLevel)
            {
                ReferencePlane rp = new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>()
                    .FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                if (rp != null)
                {
                    // Only the plane origin's Z is used, whatever the plane's orientation; a
                    // failure yields null and the rule then fails.
                    try { return rp.GetPlane().Origin.Z; } catch { return null; }
                }
            }
            return null;
        }

        // Names of all Levels and Reference Planes in a document (for the FValue dropdown in Levels mode)
        private List<string> GetLevelAndRefPlaneNames(Document doc)
        {
            var list = new System.Collections.Generic.List<string>();
            if (doc == null) return list;
            // Levels come first sorted by elevation, then Reference Planes alphabetically; unnamed
            // planes are dropped and duplicate names are kept.
            list.AddRange(new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                          .OrderBy(l => l.Elevation).Select(l => l.Name));
            list.AddRange(new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>()
                          .Select(r => r.Name).Where(n => !string.IsNullOrWhiteSpace(n)).OrderBy(n => n));
            return list;
        }

        // Evaluate one Levels-mode rule against an element. Compares the element's elevation point
        // to the chosen Level/Reference Plane elevation.
        // "Above": element Z >= reference Z (tolerance) ; "Below": element Z <= reference Z (tolerance).
        private bool EvalLevelRule(Element el, SfRule rule)
        {
            if (string.IsNullOrWhiteSpace(rule.ParamName)) return true;
            // In Levels mode the rule's ParamName holds the reference name and Source holds its
            // kind.
            double? refZ = GetReferenceElevationZ(_doc, rule.ParamName, rule.Source);
            // An unresolved reference fails the rule, unlike a blank name, which passes.
            if (!refZ.HasValue) return false; // can't resolve reference -> no match
            XYZ p = GetElementElevationPoint(el);
            if (p == null) return false;
            // Any condition other than "Below" is treated as "Above". With a 0.01 ft tolerance and
            // a reference at 10.0, Above accepts Z from 9.99 and Below accepts Z up to 10.01, so Z
            // 10.005 matches both.
            if (!string.Equals(rule.Condition, "Below", StringComparison.OrdinalIgnoreCase))
                return p.Z >= refZ.Value - 0.01;
            return p.Z <= refZ.Value + 0.01;
        }

        // Evaluate a Levels-mode set recursively (same shape as EvalSet, but with level elevation rules)
        private bool EvalLevelSet(Element el, SfSet set)
        {
            // Same combining rules as EvalSet: blank rules and empty subsets are skipped and an
            // empty set passes.
            List<bool> results = new List<bool>();
            foreach (SfRule r in set.Rules)
                if (!string.IsNullOrWhiteSpace(r.ParamName)) results.Add(EvalLevelRule(el, r));
            foreach (SfSet s in set.Sets)
                if (!s.IsEmptyDeep()) results.Add(EvalLevelSet(el, s));
            if (results.Count == 0) return true; // empty set -> true
            return set.IsAnd ? results.All(b => b) : results.Any(b => b);
        }

        // Levels-mode filter entry point: scan the base elements, keep those whose level rules pass.
        private void DoLevelsFilter()
        {
            // Mode index 4 selects both the base element list and the result list for Levels mode.
            List<SfElem> all = GetBaseElements(4);
            List<ElementId> hits = new List<ElementId>();
            foreach (SfElem se in all)
            {
                Element el = _doc.GetElement(se.Id);
                // Ids that no longer resolve in the document are skipped.
                if (el == null) continue;
                if (EvalLevelSet(el, _rootSetLevels)) hits.Add(se.Id);
            }
            PopulateResults(4, hits);
        }

        // ==================== FILTER EXECUTE (ENGINE) ====================
        private void DoSimpleFilter()
        {
            List<SfElem> all = GetBaseElements(0);
            // The combo's Text is read rather than its selection, so a typed parameter name also
            // works.
            string pName = (_cmbFParam.Text ?? "").Trim();
            List<ElementId> hits = new List<ElementId>();
            if (string.IsNullOrEmpty(pName))
            {
                // With no parameter chosen, every base element counts as a hit.
                hits = all.Select(e => e.Id).ToList();
            }
            else
            {
                // Missing selections fall back to Instance source and "equals".
                string src = (_cmbFSource.SelectedItem as string) ?? "Instance";
                string cond = (_cmbFCond.SelectedItem as string) ?? "equals";
                string val = _cmbFValue.Text ?? "";
                // The literal "Search.." text is treated as an empty compare value.
                if (val == "Search..") val = "";
                foreach (SfElem se in all)
                {
                    Element el = _doc.GetElement(se.Id);
                    if (el == null) continue;
                    SfVal v = ReadParam(el, pName, src);
                    if (EvalCondition(v, cond, val)) hits.Add(se.Id);
                }
            }
            PopulateResults(0, hits);
        }

        /// <summary>
        /// Rules mode tests each base element against the nested _rootSet tree; an all-empty tree
        /// keeps every element.
        /// </summary>
        private void DoRulesFilter()
        {
            List<SfElem> all = GetBaseElements(1);
            List<ElementId> hits = new List<ElementId>();
            foreach (SfElem se in all)
            {
                Element el = _doc.GetElement(se.Id);
                if (el == null) continue;
                if (EvalSet(el, _rootSet)) hits.Add(se.Id);
            }
            PopulateResults(1, hits);
        }

        // ==================== CONTAINS ENGINE ====================

        private void DoLoadRooms()
        {
            // Clearing first makes each load replace the previous container list.
            _rooms.Clear();
            if (_doc == null) return;

            // A missing combo or empty selection means Rooms.
            string kind = _cmbContainerKind == null ? "Rooms" : (_cmbContainerKind.SelectedItem as string ?? "Rooms");

            // host document ("No link" row)
            foreach (var r in LoadContainerRows(_doc, kind, null))
                _rooms.Add(r);

            // linked files (optional)
            if (_chkUseLinkedFiles != null && _chkUseLinkedFiles.IsChecked == true)
            {
                // A failure while enumerating links stops link loading silently, while host rows
                // already added remain.
                try
                {
                    foreach (RevitLinkInstance li in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                    {
                        Document ld = null;
                        // Links whose document is unavailable are skipped.
                        try { ld = li.GetLinkDocument(); } catch { }
                        if (ld == null) continue;
                        foreach (var r in LoadContainerRows(ld, kind, li))
                            _rooms.Add(r);
                    }
                }
                catch { }
            }

            // The count covers host and linked rows together.
            Status(_rooms.Count + " " + kind.ToLowerInvariant() + " loaded.");
        }

        // Load container rows of one kind (Rooms / Spaces / Areas / Masses / Zones) from one document.
        private List<SfRoomRow> LoadContainerRows(Document doc, string kind, RevitLinkInstance link)
        {
            var rows = new List<SfRoomRow>();
            // LinkDoc is set only for link rows; DoContainsFind uses it to resolve their ids in
            // the linked document.
            Document linkDoc = link != null ? doc : null; // non-null only for link rows
            try
            {
                // Any kind not matched below, "Rooms" included, loads Rooms.
                if (kind == "Spaces")
                {
                    // Spaces and Rooms are sorted by Number as strings; Areas, Masses and Zones
                    // keep collector order.
                    foreach (Space s in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_MEPSpaces).WhereElementIsNotElementType()
                             .Cast<Space>().OrderBy(s => s.Number))
                        rows.Add(new SfRoomRow { ElemId = s.Id, Number = s.Number, Name = s.Name, Link = link, LinkDoc = linkDoc });
                }
                else if (kind == "Areas")
                {
                    foreach (Element a in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_Areas).WhereElementIsNotElementType())
                    {
                        string num = "";
                        // Area numbers come from the ROOM_NUMBER built-in parameter; a failure
                        // leaves the number empty.
                        try { num = a.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? ""; } catch { }
                        rows.Add(new SfRoomRow { ElemId = a.Id, Number = num, Name = a.Name, Link = link, LinkDoc = linkDoc });
                    }
                }
                else if (kind == "Masses")
                {
                    foreach (Element m in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_Mass).WhereElementIsNotElementType())
                        rows.Add(new SfRoomRow { ElemId = m.Id, Number = "", Name = m.Name, Link = link, LinkDoc = linkDoc });
                }
                else if (kind == "Zones")
                {
                    foreach (Element z in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_HVAC_Zones).WhereElementIsNotElementType())
                        rows.Add(new SfRoomRow { ElemId = z.Id, Number = "", Name = z.Name, Link = link, LinkDoc = linkDoc });
                }
                else
                {
                    foreach (Room r in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                             .Cast<Room>().OrderBy(r => r.Number))
                        rows.Add(new SfRoomRow { ElemId = r.Id, Number = r.Number, Name = r.Name, Link = link, LinkDoc = linkDoc });
                }
            }
            catch { }
            return rows;
        }

        // For every ticked container, keep the base elements that lie inside it (IsInside).
        private void DoContainsFind()
        {
            // Only ticked rows are searched.
            List<SfRoomRow> selRooms = _rooms.Where(r => r.IsChecked).ToList();
            if (selRooms.Count == 0) { Status("Tick at least one container first."); return; }

            // Candidates are resolved once in the host document; ids that no longer resolve are
            // dropped.
            List<Element> cands = GetBaseElements(2).Select(e => _doc.GetElement(e.Id)).Where(e => e != null).ToList();

            // All three maps are cleared, so results reflect only this run.
            _containsMap.Clear();
            _containsMapEl.Clear();
            _containsElems.Clear();

            int done = 0;
            foreach (SfRoomRow row in selRooms)
            {
                // resolve the container element — in the host document ("No link") or in its link document
                Element roomEl = (row.Link == null) ? _doc.GetElement(row.ElemId) : row.LinkDoc.GetElement(row.ElemId);

                // inverse link transform for containers that come from a linked file
                Autodesk.Revit.DB.Transform linkInv = null;
                if (row.Link != null)
                {
                    // Link rows pass the inverse of the link's total transform to IsInside; if
                    // computing it throws, null is passed.
                    try { linkInv = row.Link.GetTotalTransform().Inverse; } catch { }
                }

                if (roomEl != null)
                {
                    foreach (Element e in cands)
                    {
                        // A host container is not tested against itself.
                        if (row.Link == null && e.Id == roomEl.Id) continue;
                        if (!IsInside(e, roomEl, linkInv)) continue;
                        // Maps are keyed by numeric id value. An element inside two containers
                        // gets two entries in both container lists, while _containsElems holds it
                        // once.
                        long key = Util.EidVal(e.Id);
                        List<ElementId> ids;
                        if (!_containsMap.TryGetValue(key, out ids)) { ids = new List<ElementId>(); _containsMap[key] = ids; }
                        ids.Add(roomEl.Id);
                        List<Element> rooms;
                        if (!_containsMapEl.TryGetValue(key, out rooms)) { rooms = new List<Element>(); _containsMapEl[key] = rooms; }
                        rooms.Add(roomEl);
                        _containsElems[key] = e;
                    }
                }

                done++;
                // Progress counts containers, e.g. after 1 of 3 it shows 33%.
                if (_txCompleted != null) _txCompleted.Text = "Completed " + (int)(100.0 * done / selRooms.Count) + "%";
            }

            // Rows are rebuilt once, after every container has been processed.
            RebuildContainsRows();

            if (_txCompleted != null) _txCompleted.Text = "Completed 100%";
            Status(_results[2].Sum(r => r.Count) + " element(s) found inside " + selRooms.Count + " container(s).");
        }

        // Group the contains matches into result rows by Category + Family + Type + Create Value.
        private void RebuildContainsRows()
        {
            var groups = new Dictionary<string, SfGroupRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _containsElems)
            {
                Element el = kv.Value;
                string fam = GetFamilyName(_doc, el) ?? "";
                string typ = GetTypeName(_doc, el) ?? "";
                string cat = el.Category != null ? el.Category.Name : "";
                string createVal = ComputeContainsValue(el.Id);
                // E.g. key "Walls|Basic Wall|Generic 200|101_Office"; the dictionary ignores case,
                // so keys differing only in case share one row.
                string key = cat + "|" + fam + "|" + typ + "|" + createVal;
                SfGroupRow g;
                if (!groups.TryGetValue(key, out g)) { g = new SfGroupRow { Category = cat, Family = fam, TypeName = typ, CreateValue = createVal }; groups[key] = g; }
                // Guards against adding the same element twice to one row.
                if (!g.ElementIds.Contains(el.Id)) g.ElementIds.Add(el.Id);
            }

            _results[2].Clear();
            // Rows are ordered by Create Value first, then Category, Family and Type.
            foreach (var g in groups.Values.OrderBy(g => g.CreateValue, StringComparer.OrdinalIgnoreCase)
                                           .ThenBy(g => g.Category).ThenBy(g => g.Family).ThenBy(g => g.TypeName))
                _results[2].Add(g);
            HookGroupChecks(2);
            UpdateTotal(2);
        }

        // Build the Create Value string for one matched element: containers joined by ", ",
        // deduped (ignore case), each formatted by the chosen params (or Number + "_" + Name).
        private string ComputeContainsValue(ElementId elemId)
        {
            List<Element> containers;
            // Elements with no container entry get an empty value.
            if (!_containsMapEl.TryGetValue(Util.EidVal(elemId), out containers) || containers.Count == 0) return "";
            var vals = containers.Select(c =>
            {
                if (c == null) return "";
                // With chosen fields, each field's value for the container is taken, empties
                // dropped, and joined with the separator character or nothing; e.g. Number and
                // Name with '-' give "101-Office".
                if (_containsValueParams.Count > 0)
                {
                    var parts = _containsValueParams.Select(pn => ContainerFieldValue(c, pn)).Where(s => !string.IsNullOrEmpty(s));
                    return string.Join(_containsUseSeparator ? _containsSeparator.ToString() : "", parts);
                }
                string num = ContainerFieldValue(c, "Number"), nm = ContainerFieldValue(c, "Name");
                // Default format is "101_Office", or just "Office" when the number is empty.
                return !string.IsNullOrEmpty(num) ? (num + "_" + nm) : nm;
            }).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // E.g. two containers give "101_Office, 102_Lab".
            return string.Join(", ", vals);
        }

        // Value of a field on a container element (Number / Name / Instance param) for the
        // multi-param Contains Value format.
        private string ContainerFieldValue(Element container, string fieldName)
        {
            if (fieldName == "Number")
            {
                try
                {
                    // Rooms and Spaces use their Number property; other containers fall back to
                    // the ROOM_NUMBER parameter, and those without it give "".
                    if (container is Room rm) return rm.Number;
                    if (container is Space sp) return sp.Number;
                    var ps = container.get_Parameter(BuiltInParameter.ROOM_NUMBER);
                    if (ps != null) return ps.AsString() ?? "";
                }
                catch { }
                return "";
            }
            if (fieldName == "Name") return container.Name ?? "";
            // Other fields are read as instance parameters through ReadParam, so they get display
            // text, pseudo-parameter values and referenced element names from the container's own
            // document.
            return ReadParam(container, fieldName, "Instance").Text ?? "";
        }
    }
}
