using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>
    /// Creates a quantity-takeoff schedule for a single category. The first three fields are
    /// always Level → Family → Type (in that order), each on its own group header row.
    /// How many *additional* fields are added is chosen by <see cref="FieldMode"/>:
    ///   - <see cref="ScheduleFieldMode.None"/>: just the three above.
    ///   - <see cref="ScheduleFieldMode.All"/>:  every other field the category has.
    ///   - <see cref="ScheduleFieldMode.Pick"/>: a dialog lists them and only the ones the
    ///     user checks are added (the user can tick "Select all" to add them all).
    /// The base schedule is built in one Revit transaction, followed by a few sort/total/column-width
    /// settings; extra fields are added in a second one. If anything fails it's reported in a
    /// warning dialog once the schedule is created rather than aborting silently.
    /// </summary>
    public class QtoScheduleHandler : IExternalEventHandler
    {
        public Document Document;
        public ElementId CategoryId;
        public string CategoryName;
        public string ScheduleName;
        public ScheduleFieldMode FieldMode;
        public List<string> ExtraColumnNames = new List<string>();

        public void Execute(UIApplication app)
        {
            // Both must be set before the event is raised; otherwise nothing is created and no
            // message is shown.
            if (Document == null || CategoryId == null) return;
            var doc = Document;
            ViewSchedule schedule = null;
            var warnings = new List<string>();
            IList<SchedulableField> sfields = null;
            // This set is shared by both transactions so that no schedulable field is added twice.
            // AddField and the second pass both skip anything already in it.
            var usedSfields = new HashSet<SchedulableField>();

            using (var t = new Transaction(doc, "DRABEBEX - Create Takeoff Schedule"))
            {
                t.Start();
                try
                {
                    schedule = ViewSchedule.CreateSchedule(doc, CategoryId);
                }
                catch (Exception ex)
                {
                    // Rolling back leaves the document untouched. Returning here is what lets
                    // every later use of schedule assume it is non-null.
                    t.RollBack();
                    DrabebexMsg.Task("DRABEBEX – Quantity Takeoff",
                        "Revit couldn't create a schedule for category \"" + CategoryName + "\".\n\n" +
                        "Some categories (annotation-only, non-model, or certain system categories) don't " +
                        "support schedules in Revit.\n\nDetails:\n" + ex.Message);
                    return;
                }

                // A blank name falls back to a category-based one, e.g. "DRABEBEX Takeoff - Ducts". A
                // supplied name is trimmed first.
                string baseName = string.IsNullOrWhiteSpace(ScheduleName) ? "DRABEBEX Takeoff - " + CategoryName : ScheduleName.Trim();
                // If the rename fails, the schedule keeps Revit's default name but is still built
                // and committed.
                try { schedule.Name = MakeUniqueScheduleName(doc, baseName); }
                catch (Exception ex) { warnings.Add("Rename: " + ex.Message); }

                var def = schedule.Definition;
                sfields = null;
                try { sfields = def.GetSchedulableFields(); }
                catch (Exception ex) { warnings.Add("Reading available fields: " + ex.Message); }

                // Find the first name match (case-insensitive) among the schedulable fields,
                // add it to the definition, or null if nothing matched.
                ScheduleField AddField(string[] names)
                {
                    if (sfields == null) return null;
                    foreach (string name in names)
                    {
                        try
                        {
                            // Aliases are tried in array order and the first unused match wins. A
                            // name that matches nothing is skipped without adding a warning.
                            SchedulableField sf = sfields.FirstOrDefault(f => !usedSfields.Contains(f) && string.Equals(f.GetName(doc), name, StringComparison.OrdinalIgnoreCase));
                            if (sf != null) { usedSfields.Add(sf); return def.AddField(sf); }
                        }
                        catch (Exception ex) { warnings.Add("Field '" + name + "': " + ex.Message); }
                    }
                    return null;
                }

                // Always-on fields: Level → Family → Type (in that exact order, each on its
                // own sort/group level), placed first so they always lead the schedule.
                ScheduleField levelField = AddField(new[] { "Level", "Reference Level", "Schedule Level" });
                ScheduleField familyField = AddField(new[] { "Family" });
                ScheduleField typeField = AddField(new[] { "Type", "Family and Type" });
                // "Count" is a schedule-only count column — distinct from the header-level
                // ITEMIZE row count checkbox below, which wouldn't appear in the grid.
                ScheduleField countField = AddField(new[] { "Count" });

                // These columns follow Count in list order. Names with no matching field are
                // dropped silently.
                foreach (string extra in ExtraColumnNames)
                {
                    ScheduleField ef = AddField(new[] { extra });
                    if (ef != null)
                    {
                        // A width failure on an extra column is ignored and never reaches the
                        // warning list.
                        try { ef.GridColumnWidth = 0.25; } catch { }
                    }
                }

                ScheduleFieldId levelId = levelField?.FieldId;
                ScheduleFieldId family = familyField?.FieldId;
                ScheduleFieldId type = typeField?.FieldId;
                ScheduleFieldId countId = countField?.FieldId;

                // This warns only when all three lead fields are missing; one or two missing ones
                // pass silently.
                if (levelId == null && family == null && type == null)
                    warnings.Add("No Level/Family/Type fields were found for this category — the schedule was created with Revit's defaults instead.");
                if (countId == null)
                    warnings.Add("Couldn't find a 'Count' field for this category — add it manually from the schedule's Fields tab if needed.");

                // GridColumnWidth is in Revit internal units (feet), so 0.45 is about 137 mm on
                // the sheet.
                try
                {
                    if (levelField != null) levelField.GridColumnWidth = 0.14;
                    if (familyField != null) familyField.GridColumnWidth = 0.45;
                    if (typeField != null) typeField.GridColumnWidth = 0.30;
                    if (countField != null) countField.GridColumnWidth = 0.08;
                }
                catch (Exception ex) { warnings.Add("Column widths: " + ex.Message); }

                try
                {
                    // Call order sets grouping priority: Level first, then Family, then Type. Only
                    // the Level group gets a header row.
                    if (levelId != null) def.AddSortGroupField(new ScheduleSortGroupField(levelId) { ShowHeader = true });
                    if (family != null) def.AddSortGroupField(new ScheduleSortGroupField(family));
                    if (type != null) def.AddSortGroupField(new ScheduleSortGroupField(type));
                }
                catch (Exception ex) { warnings.Add("Sort/Group setup: " + ex.Message); }

                // With itemizing off, each Level/Family/Type combination collapses to one row, and
                // Count shows how many elements it holds.
                try { def.IsItemized = false; }
                catch (Exception ex) { warnings.Add("Auto-count (Itemize off): " + ex.Message); }

                try
                {
                    def.ShowGrandTotal = true;
                    def.ShowGrandTotalTitle = true;
                    def.GrandTotalTitle = "Grand Total";
                    def.ShowGrandTotalCount = true;
                }
                catch (Exception ex) { warnings.Add("Grand total row: " + ex.Message); }

                // The schedule has to be committed before it can become the active view below.
                t.Commit();
            }

            // Open the new schedule so the user sees it straight away.
            try { var uidoc = app.ActiveUIDocument; if (uidoc != null) uidoc.ActiveView = schedule; } catch { }

            // Optional second transaction: add extra fields (All mode adds everything; Pick
            // mode may add a user-chosen subset).
            if (sfields != null && FieldMode != ScheduleFieldMode.None)
            {
                // The list is built after the first transaction, so it excludes Level, Family,
                // Type, Count and any ExtraColumnNames already added. Names are de-duplicated
                // ignoring case, and unnamed fields are dropped.
                var extraNames = sfields
                    .Where(f => !usedSfields.Contains(f))
                    .Select(f => { try { return f.GetName(doc); } catch { return null; } })
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                List<string> toAdd = null;
                if (FieldMode == ScheduleFieldMode.All) toAdd = extraNames;
                else if (extraNames.Count > 0)
                {
                    // The dialog only opens when there is something to offer. Skip, closing the
                    // dialog, or ticking nothing leaves toAdd null, and then no second transaction
                    // is started.
                    var dlg = new SchedulePickFieldsDialog(extraNames);
                    if (dlg.ShowDialog() == true && dlg.SelectedNames.Count > 0) toAdd = dlg.SelectedNames;
                }

                if (toAdd != null && toAdd.Count > 0)
                {
                    using (var t2 = new Transaction(doc, "DRABEBEX - Add Schedule Fields"))
                    {
                        t2.Start();
                        try
                        {
                            ScheduleDefinition d2 = schedule.Definition;
                            // A failing field is recorded and the loop moves on. Only an exception
                            // outside this loop rolls back every extra field together.
                            foreach (string name in toAdd)
                            {
                                try
                                {
                                    // Names were de-duplicated above, so when two fields share a
                                    // name only the first unused one is added.
                                    SchedulableField sf = sfields.FirstOrDefault(f => !usedSfields.Contains(f) && string.Equals(f.GetName(doc), name, StringComparison.OrdinalIgnoreCase));
                                    if (sf == null) continue;
                                    usedSfields.Add(sf);
                                    ScheduleField sched = d2.AddField(sf);
                                    try { sched.GridColumnWidth = 0.3; } catch { }
                                }
                                catch (Exception ex) { warnings.Add("Extra field '" + name + "': " + ex.Message); }
                            }
                            t2.Commit();
                        }
                        catch (Exception ex)
                        {
                            t2.RollBack();
                            warnings.Add("Adding extra fields: " + ex.Message);
                        }
                    }
                }
            }

            // ---- final report ----
            var real = warnings.Where(w => !w.StartsWith("Column widths")).ToList();   // width tweaks are cosmetic
            // Failures that only affected column widths are filtered out, so a width-only problem
            // shows no dialog.
            if (real.Count > 0)
            {
                string msg = "Schedule \"" + schedule.Name + "\" was created, but some setup steps were skipped:\n• " +
                             string.Join("\n• ", real);
                DrabebexMsg.Task("DRABEBEX – Quantity Takeoff", msg);
            }
        }

        /// <summary>Returns a schedule name that doesn't clash with an existing one, appending (2), (3), ... if needed.</summary>
        private static string MakeUniqueScheduleName(Document doc, string baseName)
        {
            // The comparison ignores case. For example, if "A" and "a (2)" already exist, the
            // result is "A (3)".
            var existing = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(baseName)) return baseName;
            int i = 2;
            while (existing.Contains(baseName + " (" + i + ")")) i++;
            return baseName + " (" + i + ")";
        }

        /// <summary>
        /// This is the name Revit uses to identify the handler for the external event.
        /// </summary>
        public string GetName() { return "DRABEBEX Quantity Takeoff Schedule"; }
    }
}
