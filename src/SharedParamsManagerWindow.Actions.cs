/*
 * Implements the window's parameter actions: edit, duplicate, delete, category assignment,
 * applying to the open Revit document, and import/export through shared-parameter text files and
 * Excel workbooks. Rows come from `_groups`, the in-memory copy of the loaded shared parameters
 * file. Live-only rows sit in `_liveGroup`, are bound in the model and are not stored in the file.
 * Handlers that change file-backed rows finish by calling `SaveFile` and then the refresh helpers,
 * so the file and lists match the in-memory groups. Any step that touches the model runs inside
 * one Revit `Transaction` per action, and afterwards `RefreshLiveProjectParameters` re-reads the
 * model.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DRABEBEX
{
    internal partial class SharedParamsManagerWindow : Window
    {
        // -- live-only (in-model) parameter helpers --------------------------

        /// Convert a live-only row into a file-backed one and move it into <paramref name="grp"/>.
        private void AdoptLiveRow(SpParamEntry p, SpGroupEntry grp)
        {
            // Takes the row out of the live-only bucket first, so it is never listed twice.
            // Clearing `IsLiveOnly` and `KindOverride` makes it an ordinary file row. The
            // `Contains` check keeps a repeat adoption from adding it to `grp` a second time.
            _liveGroup.Params.Remove(p);
            p.IsLiveOnly    = false;
            p.KindOverride  = null;
            p.GroupName     = grp.Name;
            if (!grp.Params.Contains(p))
                grp.Params.Add(p);
        }

        /// Returns true (and explains) when an action affects the shared parameters file, but the row is a
        /// family-only parameter (bound in the live model without a GUID) — those are not shared parameters.
        private bool BlockIfLiveOnly(SpParamEntry p, string action)
        {
            // Lets a row through when it is null, is already file-backed, or passes `CanAdopt`.
            // Only live-only rows that cannot be adopted are stopped with the message. `action` is
            // a past participle such as "edited", which is placed into the sentence.
            if (p == null || !p.IsLiveOnly || CanAdopt(p)) return false;
            DrabebexMsg.Box($"\"{p.Name}\" is not a shared parameter (no GUID), so it can't be {action} from here.\n\n" + "Only shared parameters can be kept in the Shared Parameters file. You can delete this row to unbind it from the model.", "Not A Shared Parameter", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        // -- operation handlers ----------------------------------------

        private void OnEditParam(object s, RoutedEventArgs e)
        {
            var p = GetSingleSelected();
            if (p == null) return;
            if (BlockIfLiveOnly(p, "edited")) return;

            // A live row is not edited directly. The dialog gets a clone already set up as a file
            // row in its target group, and the original is adopted only if the dialog is
            // confirmed. Cancelling therefore leaves the live row unchanged.
            bool wasLive = p.IsLiveOnly;
            SpGroupEntry dupTargetGroup = null;
            SpParamEntry target = p;
            if (wasLive)
            {
                dupTargetGroup = DupTargetGroup(p);
                target = p.Clone();
                target.IsLiveOnly   = false;
                target.KindOverride = null;
                target.GroupName    = dupTargetGroup.Name;
            }

            var dlg = new SpParamEditDialog(_groups, target) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            var updated = dlg.Result;

            if (wasLive)
            {
                // Compares against the values from before the edit. A rename or an instance/type
                // switch changes how the model binding would look, so a row marked "Applied"
                // becomes "Modified".
                bool bindingChanged = updated.Name != p.Name || updated.IsInstanceBind != p.IsInstanceBind;
                // Records the first name only. After later renames `OriginalName` still holds the
                // name the row had when it was first renamed.
                if (updated.Name != p.Name && p.OriginalName == null) p.OriginalName = p.Name;
                AdoptLiveRow(p, dupTargetGroup);
                if (bindingChanged && p.ProjectStatus == "Applied") p.ProjectStatus = "Modified";
            }

            // Copies the dialog result field by field onto the existing object, so the same
            // instance stays in its group list and keeps any state the dialog does not handle.
            p.Name             = updated.Name;
            p.GroupName        = updated.GroupName;
            p.DataType         = updated.DataType;
            p.Description      = updated.Description;
            p.Visible          = updated.Visible;
            p.UserModifiable   = updated.UserModifiable;
            p.HideWhenNoValue  = updated.HideWhenNoValue;
            p.IsInstanceBind   = updated.IsInstanceBind;

            // Move to the correct group if GroupName changed
            foreach (var g in _groups)
            {
                // Finds the one group that holds `p` but whose name no longer matches the edited
                // `GroupName`, and moves `p` to the group with that name. It stops after the first
                // move, since a row belongs to only one group.
                if (g.Params.Contains(p) && g.Name != p.GroupName)
                {
                    g.Params.Remove(p);
                    var newGroup = _groups.FirstOrDefault(x => x.Name == p.GroupName);
                    if (newGroup != null) newGroup.Params.Add(p);
                    break;
                }
            }

            // Saves before refreshing, so the list is rebuilt from data that is already written
            // out.
            SaveFile();
            RefreshParamList();
            SetStatus("Updated parameter: " + p.Name);
        }

        private void OnDuplicateParam(object s, RoutedEventArgs e)
        {
            var src = GetSingleSelected();
            if (src == null) return;

            // The clone gets a new GUID and a " (Copy)" suffix, so it cannot clash with the source
            // by identity. For example, "Fire Rating" becomes "Fire Rating (Copy)" as the default
            // in the dialog.
            var dup = src.Clone();
            dup.Guid = Guid.NewGuid();
            dup.Name = dup.Name + " (Copy)";
            if (src.IsLiveOnly)
                MakeFileCopy(dup, DupTargetGroup(src));     // GUID-distinct copy of a live-only parameter

            var dlg = new SpParamEditDialog(_groups, dup) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // The dialog result, not `dup`, is what gets added. Its `GroupName` picks the
            // destination group, matched by exact name here.
            var newParam = dlg.Result;
            var grp = _groups.FirstOrDefault(g => g.Name == newParam.GroupName);
            if (grp == null) { DrabebexMsg.Box("Group not found."); return; }

            grp.Params.Add(newParam);
            SaveFile();
            RefreshParamList();
        }

        /// Group a duplicated live-only parameter is added to: the group it already lives in, else the group selected in the
        /// left tree, else a group matching its own GroupName, else the first group (or a new one if the file is empty).
        private SpGroupEntry DupTargetGroup(SpParamEntry p)
        {
            // Checks in order: the group that already contains the row; the group selected in the
            // tree, unless it is the live bucket or is not in `_groups`; a group whose name
            // matches case-insensitively; and finally the first group.
            var g = _groups.FirstOrDefault(x => x.Params.Contains(p));
            if (g != null) return g;
            if (_selectedGroup != null && _selectedGroup != _liveGroup && _groups.Contains(_selectedGroup)) return _selectedGroup;
            g = _groups.FirstOrDefault(x => string.Equals(x.Name, p.GroupName, StringComparison.OrdinalIgnoreCase)) ?? _groups.FirstOrDefault();
            if (g == null)
            {
                // Runs only when `_groups` is empty. A "Data" group is created with the next free
                // id, and the group and filter lists are refreshed so it appears at once.
                g = new SpGroupEntry { Id = SpFileIo.NextGroupId(_groups), Name = "Data" };
                _groups.Add(g);
                RefreshGroupList();
                RefreshFilterCombos();
            }
            return g;
        }

        /// Turn a (cloned) live-only parameter into a file-backed one in <paramref name="grp"/>: fresh GUID, column-value data vacated.
        private static void MakeFileCopy(SpParamEntry c, SpGroupEntry grp)
        {
            c.IsLiveOnly    = false;
            c.KindOverride  = null;
            // "Not Applied" together with empty `AssignedCats` means the copy has no bindings yet,
            // so it must have categories assigned before Apply will bind it.
            c.ProjectStatus = "Not Applied";
            c.AssignedCats  = "";
            c.Formula       = "";
            c.ValueText     = "";
            c.Checked       = false;
            c.GroupName     = grp.Name;
            // Sets the GUID last, so the result always has a GUID different from the live
            // parameter it came from.
            c.Guid          = Guid.NewGuid();
        }

        private void OnDeleteParam(object s, RoutedEventArgs e)
        {
            // Live-only rows and file rows are handled in separate ways. File rows are removed
            // from the shared parameters file. Live rows are unbound in the model, and the file is
            // not touched.
            var targets = SelectedOrChecked(false);
            if (targets.Count == 0) { DrabebexMsg.Box("Select one or more parameters first."); return; }

            var toRemove  = targets.Where(p => !p.IsLiveOnly).ToList();   // leave the Shared Parameters file
            var toUnbind  = targets.Where(p =>  p.IsLiveOnly).ToList();   // unbind from the active Revit model (no file change)

            // The confirmation lists at most five names. With 8 targets it shows five bullets and
            // then "… and 3 more". Live rows are tagged so the user can see they will be unbound
            // rather than removed from the file.
            var sb = string.Join("\n", targets.Take(5).Select(p => "  • " + p.Name + (p.IsLiveOnly ? "  (unbind from model — not in file)" : "")));
            if (targets.Count > 5) sb += $"\n  … and {targets.Count - 5} more";
            if (DrabebexMsg.Box($"Delete {targets.Count} parameter(s)?\n\n{sb}",
                    "Delete Parameters", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Removes each row from every group instead of only its own, so no group keeps a stray
            // reference.
            foreach (var p in toRemove)
                foreach (var g in _groups)
                    g.Params.Remove(p);
            // Saves only when file rows were removed. A delete of live-only rows leaves the file
            // unchanged.
            if (toRemove.Count > 0) SaveFile();

            int bound = 0, unbindFail = 0;
            if (toUnbind.Count > 0 && _doc != null)
            {
                // All unbinds share one transaction and one undo step. Each call reports success
                // or failure on its own, and the results are counted instead of aborting.
                using (var t = new Transaction(_doc, "DRABEBEX: Unbind Parameter"))
                {
                    t.Start();
                    foreach (var p in toUnbind)
                    {
                        if (SpRevitHelper.RemoveLiveBinding(_doc, p.Guid, p.Name)) bound++; else unbindFail++;
                    }
                    t.Commit();
                }
            }
            // Runs even when nothing was unbound, so the live rows shown always match the model
            // after a delete.
            RefreshLiveProjectParameters();

            string msg = $"Deleted {toRemove.Count} parameter(s).";
            // Reports unbinds as successes over attempts. For example, 3 live rows with 1 failure
            // gives "Unbound 2/3 live parameter(s) (1 failed)."
            if (toUnbind.Count > 0) msg += $" Unbound {bound}/{toUnbind.Count} live parameter(s){(unbindFail > 0 ? $" ({unbindFail} failed)" : "")}.";
            SetStatus(msg);
        }

        private void OnAssignCategories(object s, RoutedEventArgs e)
        {
            var p = GetSingleSelected();
            if (p == null) { DrabebexMsg.Box("Select a single parameter first."); return; }
            if (BlockIfLiveOnly(p, "reassigned")) return;
            if (_doc == null) { DrabebexMsg.Box("No active Revit document."); return; }

            bool wasLive = p.IsLiveOnly;

            // Use AssignedCats string (tracked from clicks/DB) instead of ProjectParameters
            // which is unreliable for non-applied params
            var assignedNames = p.AssignedCats.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select(n => n.Trim())
                                    .ToArray();
            // Names are matched exactly and with case, so a category is pre-checked only when its
            // name is exactly the same as in `AssignedCats`.
            var preChecked    = SpRevitHelper.GetAllCategories(_doc)
                                    .Where(c => assignedNames.Contains(c.Name))
                                    .ToList();

            var dlg = new SpCategoryManagerDialog(_doc, p, preChecked) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // Keeps the values from before the change, so the code can tell afterwards whether the
            // binding really changed.
            var oldCats = p.AssignedCats;
            var oldInst = p.IsInstanceBind;

            // A live row is adopted into a file group only after the dialog is confirmed, so
            // cancelling leaves it live-only.
            if (wasLive) AdoptLiveRow(p, DupTargetGroup(p));

            p.IsInstanceBind = dlg.IsInstance;
            // Stores the chosen categories as a ", "-joined list, the same format the split above
            // reads back.
            p.AssignedCats   = string.Join(", ", dlg.SelectedCategories.Select(c => c.Name));

            if (wasLive)
            {
                if (oldCats != p.AssignedCats || oldInst != p.IsInstanceBind)
                {
                    if (p.ProjectStatus == "Applied")
                        p.ProjectStatus = "Modified";
                }
                SaveFile();
                RefreshParamList();
            }

            // Re-runs the view's filter and sort, so the new categories show in the grid at once.
            _cvs.View?.Refresh();
            SetStatus("Categories updated for " + p.Name + ": " + p.AssignedCats);
        }

        private void OnApplyToProject(object s, RoutedEventArgs e)
        {
            // Checks in order: a document, then a loaded file, then a selection. The first missing
            // item stops the action with its own message.
            if (_doc == null) { DrabebexMsg.Box("No active Revit document."); return; }

            if (string.IsNullOrEmpty(_filePath))
            { DrabebexMsg.Box("No shared parameters file loaded."); return; }

            var targets = SelectedOrChecked(false);
            if (targets.Count == 0)
            { DrabebexMsg.Box("Select one or more parameters to apply."); return; }

            // Rows that are only bound in the live model (no GUID, not in the loaded file) have no file entry to apply —
            // the live bindings already exist untouched. Only the file-backed ones are (re)applied.
            int skippedLive = targets.Count(p => p.IsLiveOnly);
            // `skippedLive` is counted before filtering, so the summary can report how many
            // selected rows were dropped.
            targets = targets.Where(p => !p.IsLiveOnly).ToList();
            if (targets.Count == 0)
            { DrabebexMsg.Box("The selected parameter(s) are only bound in the live model and aren't in the loaded Shared Parameters file — nothing to (re)apply. Delete the row to unbind, or load the correct file first."); return; }

            // Modify the app-level shared parameter file path so ExternalDefinition lookup works
            try { _uiApp.Application.SharedParametersFilename = _filePath; }
            catch { }

            bool isFamily = _doc.IsFamilyDocument;
            // A family document is handled without categories, so the category lookup runs only
            // for a project document.
            var allCats   = isFamily ? new List<Category>() : SpRevitHelper.GetAllCategories(_doc);
            int totalOk = 0, totalFail = 0;
            var opLog   = new List<string>();

            // All parameters are applied in one transaction. A parameter that fails is logged and
            // counted, and the loop moves on to the next instead of rolling back.
            using (var t = new Transaction(_doc, "DRABEBEX: Apply Shared Parameters"))
            {
                t.Start();
                foreach (var p in targets)
                {
                    if (isFamily)
                    {
                        var (added, failed, rows) = SpRevitHelper.ApplyParamFamily(_uiApp, _doc, p, p.IsInstanceBind);
                        totalOk += added; totalFail += failed; opLog.AddRange(rows);
                        // In a family document any failure marks the row "Failed". Otherwise it is
                        // "Applied".
                        p.ProjectStatus = failed == 0 ? "Applied" : "Failed";
                    }
                    else
                    {
                        var catNames = p.AssignedCats.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(n => n.Trim())
                                        .ToHashSet();

                        // A project row with no categories is skipped. It adds a warning line to
                        // the log and keeps its old `ProjectStatus`.
                        if (catNames.Count == 0)
                        {
                            opLog.Add("⚠ " + p.Name + ": No categories assigned — skipped.");
                            continue;
                        }

                        // Category names that do not match a document category drop out here, so
                        // only existing categories are passed on.
                        var catSet = allCats.Where(c => catNames.Contains(c.Name)).ToList();
                        var (added, failed, rows) = SpRevitHelper.ApplyParam(_uiApp, _doc, p, catSet, p.IsInstanceBind);
                        totalOk += added; totalFail += failed; opLog.AddRange(rows);
                        // The status depends on the counts. Added 3 and failed 0 gives "Applied".
                        // Added 0 and failed 2 gives "Failed". Added 1 and failed 2 gives
                        // "Partially Applied".
                        p.ProjectStatus = failed == 0 ? "Applied"
                                        : added   == 0 ? "Failed" : "Partially Applied";
                    }
                }
                t.Commit();
            }

            // Re-reads the live model after the commit, so statuses and live rows reflect what
            // Revit now holds.
            RefreshLiveProjectParameters();

            string msg = $"Shared Parameters Applied\n\nParameters: {targets.Count}\nSuccessful: {totalOk}\nFailed: {totalFail}";
            if (skippedLive > 0) msg += $"\n\n{skippedLive} selected row(s) were skipped (bound in the model but not in the loaded file).";
            // Only log lines starting with "✗" count as failures, and at most ten are shown to
            // keep the message box short.
            if (totalFail > 0)
                msg += "\n\nFailed operations:\n" +
                       string.Join("\n", opLog.Where(l => l.StartsWith("✗")).Take(10));
            DrabebexMsg.Box(msg, "Apply Complete",
                        MessageBoxButton.OK,
                        totalFail == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);

            SetStatus($"Applied: {totalOk} OK, {totalFail} failed.");
        }

        private void OnImport(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Shared Parameters File (*.txt)|*.txt|All Files (*.*)|*.*",
                Title  = "Import From Shared Parameters File"
            };
            if (dlg.ShowDialog() != true) return;

            // `Read` returns either groups or an error text. A non-null error stops the import
            // before anything in memory changes.
            var (groups, error) = SpFileIo.Read(dlg.FileName);
            if (error != null)
            { DrabebexMsg.Box("Cannot read file:\n" + error); return; }

            if (!groups.Any())
            { DrabebexMsg.Box("No parameters found in the selected file."); return; }

            // The dialog gets both the current and the incoming groups and returns in `ToImport`
            // the rows the user chose. A null result is treated as a cancel.
            var importDlg = new SpImportDialog(_groups, groups) { Owner = this };
            if (importDlg.ShowDialog() != true || importDlg.ToImport == null) return;

            int added = 0;
            foreach (var p in importDlg.ToImport)
            {
                // Groups are matched by name without regard to case, so "Data" and "data" end up
                // in the same group. A missing group is created with the next free id.
                var target = _groups.FirstOrDefault(g => string.Equals(g.Name, p.GroupName, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    target = new SpGroupEntry { Id = SpFileIo.NextGroupId(_groups), Name = p.GroupName };
                    _groups.Add(target);
                }
                // Skips a row whose GUID already exists in any group. Because rows added earlier
                // in this loop are counted too, a GUID repeated in the source is added only once.
                if (!_groups.SelectMany(g => g.Params).Any(x => x.Guid == p.Guid))
                { target.Params.Add(p); added++; }
            }

            // Saves once and then refreshes the group, parameter and filter lists, since new
            // groups may have been created.
            SaveFile();
            RefreshGroupList();
            RefreshParamList();
            RefreshFilterCombos();
            SetStatus($"Imported {added} parameter(s).");
        }

        private void OnExport(object s, RoutedEventArgs e)
        {
            // All valid params anywhere on the tree (not only the selected group)
            var toExport = SelectedOrChecked(false).Where(p => p != null && !p.IsLiveOnly).ToList();
            if (toExport.Count == 0)
            {
                DrabebexMsg.Box("Check or select the parameters you want to export first.", "Export");
                return;
            }

            // Ask for the group name up front so both the groups file and the spreadsheet carry it
            var defaultGroup = string.IsNullOrEmpty(_lastExportGroup)
                ? "DRABEBEX Export" : _lastExportGroup;
            string groupName = Util.DrabebexInputBox(
                "Group name for the exported parameters:",
                "Export (" + toExport.Count + " parameter(s))",
                defaultGroup);
            // A blank or whitespace-only name cancels the export. Otherwise the name is trimmed
            // and remembered for the next export.
            if (string.IsNullOrWhiteSpace(groupName)) return;
            groupName = groupName.Trim();
            _lastExportGroup = groupName;

            var dlg = new SaveFileDialog
            {
                Filter     = "Shared Parameters File (*.txt)|*.txt",
                Title      = "Export Shared Parameters",
                FileName   = groupName + ".txt",
                OverwritePrompt = true
            };
            if (dlg.ShowDialog() != true) return;

            // All exported rows go into one group with id 1, whatever groups they came from.
            var exportGroup = new SpGroupEntry { Id = 1, Name = groupName };
            foreach (var p in toExport)
            {
                // Works on clones, so changing the group name for the export leaves the manager's
                // own rows and their groups unchanged.
                var clone = p.Clone();
                clone.GroupName = groupName;        // row's group (column / grouping) follows the export group
                exportGroup.Params.Add(clone);
            }

            var exported = new List<SpGroupEntry> { exportGroup };
            // `Write` returns an error text instead of throwing. Only a null result leads to the
            // success message.
            var error    = SpFileIo.Write(dlg.FileName, exported);
            if (error != null)
            { DrabebexMsg.Box("Export error:\n" + error); return; }

            DrabebexMsg.Box($"Exported {toExport.Count} parameter(s) to group \"{groupName}\":\n{dlg.FileName}",
                            "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            SetStatus($"Exported {toExport.Count} parameters -> {dlg.FileName}");
        }

        private void OnTransferSettings(object s, RoutedEventArgs e)
        {
            var selected = SelectedOrChecked(false);
            // Needs at least two rows: the first in the returned list is the source, and every
            // later row is a target.
            if (selected.Count < 2)
            { DrabebexMsg.Box("Select a source parameter plus one or more targets (2+ total)."); return; }

            var source  = selected[0];
            var targets = selected.Skip(1).ToList();

            // The confirmation lists at most eight target names. For example, 10 targets shows
            // eight names and then "… and 2 more".
            var names = string.Join("\n", targets.Take(8).Select(p => "  • " + p.Name));
            if (targets.Count > 8) names += $"\n  … and {targets.Count - 8} more";

            var r = DrabebexMsg.Box(
                $"Transfer settings from \"{source.Name}\" to:\n\n{names}\n\n" +
                "This copies Categories, Instance/Type binding, Visible and User Modifiable.\nName and GUID of each target are left untouched.",
                "Transfer Parameter Settings", MessageBoxButton.YesNo);
            if (r != MessageBoxResult.Yes) return;

            foreach (var t in targets)
            {
                // Only these four settings are copied. Name, GUID, data type, group and
                // description of each target stay as they were.
                t.AssignedCats    = source.AssignedCats;
                t.IsInstanceBind  = source.IsInstanceBind;
                t.Visible         = source.Visible;
                t.UserModifiable  = source.UserModifiable;
            }

            SaveFile();
            RefreshParamList();
            SetStatus($"Transferred settings from {source.Name} to {targets.Count} parameter(s).");
        }

        // -- Excel export / import ------------------------

        private void OnExportExcel(object s, RoutedEventArgs e)
        {
            // With nothing selected the user can export every parameter instead. Answering No
            // cancels the export.
            var selected = SelectedOrChecked(false);
            if (selected.Count == 0)
            {
                var ans = DrabebexMsg.Box("No parameters selected.\nExport ALL parameters to Excel?",
                    "Export to Excel", MessageBoxButton.YesNo);
                if (ans != MessageBoxResult.Yes) return;
                selected = SpFileIo.AllParams(_groups);
            }

            var dlg = new SaveFileDialog
            {
                Filter   = "Excel Workbook (*.xlsx)|*.xlsx",
                Title    = "Export Shared Parameters to Excel",
                FileName = $"DRABEBEX_SharedParameters_{DateTime.Now:yyyy-MM-dd_HHmm}.xlsx"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // The first row is the header. Each data row below gives its values in the same
                // ten-column order.
                var data = new List<string[]>
                {
                    new[] { "Name", "GUID", "Type", "Data Type", "Group", "Instance/Type", "Categories", "Description", "Visible", "User Modifiable" }
                };

                foreach (var p in selected)
                    data.Add(new[]
                    {
                        p.Name,
                        p.Guid.ToString("D"),
                        "Shared Parameter",
                        SpRevitHelper.TokenToDisplay(p.DataType),
                        p.GroupName,
                        p.IsInstanceBind ? "Instance" : "Type",
                        p.AssignedCats,
                        p.Description,
                        p.Visible ? "Yes" : "No",
                        p.UserModifiable ? "Yes" : "No"
                    });

                // Writing the workbook and showing the message both sit inside the try. Any
                // exception becomes a message box, and the status line is then not updated.
                Util.WriteXlsx(dlg.FileName, "Shared Parameters", data);
                DrabebexMsg.Box($"Exported {selected.Count} parameter(s) to:\n{dlg.FileName}",
                    "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                SetStatus($"Exported {selected.Count} parameters → {dlg.FileName}");
            }
            catch (Exception ex)
            {
                DrabebexMsg.Box("Excel export error:\n" + ex.Message);
            }
        }

        private void OnImportExcel(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                Title  = "Import Shared Parameters From Excel"
            };
            if (dlg.ShowDialog() != true) return;

            List<SpGroupEntry> groups;
            // Any exception from reading the workbook is shown as a message and stops the import
            // with no change.
            try { groups = ReadParamsFromExcel(dlg.FileName); }
            catch (Exception ex)
            { DrabebexMsg.Box("Cannot read Excel file:\n" + ex.Message); return; }

            // Counts as empty when no group has a parameter, even if the sheet produced empty
            // groups. The message names the columns the reader uses.
            if (!groups.Any(g => g.Params.Count > 0))
            {
                DrabebexMsg.Box("No parameters found in the selected Excel file.\n\n" +
                            "Expected columns: Name, GUID, Data Type, Group, Instance/Type, Categories, Description.");
                return;
            }

            var importDlg = new SpImportDialog(_groups, groups) { Owner = this };
            if (importDlg.ShowDialog() != true || importDlg.ToImport == null) return;

            int added = 0;
            foreach (var p in importDlg.ToImport)
            {
                // Merges like the text-file import: groups are matched without regard to case and
                // made when missing, and a GUID already in any group is never added twice.
                var grp = _groups.FirstOrDefault(g => string.Equals(g.Name, p.GroupName, StringComparison.OrdinalIgnoreCase));
                if (grp == null)
                {
                    grp = new SpGroupEntry { Id = SpFileIo.NextGroupId(_groups), Name = p.GroupName };
                    _groups.Add(grp);
                }
                if (!_groups.SelectMany(g => g.Params).Any(x => x.Guid == p.Guid))
                { grp.Params.Add(p); added++; }
            }

            // Saves once after the merge and refreshes every list, since groups may have been
            // created.
            SaveFile();
            RefreshGroupList();
            RefreshParamList();
            RefreshFilterCombos();
            SetStatus($"Imported {added} parameter(s) from Excel.");
        }
    }
}
