/*
 * Turns a tab's grouped result rows into CSV or styled .xlsx files, uploads .xlsx bytes to Google
 * Drive as a converted spreadsheet, and keeps named filter profiles as one JSON list at
 * ProfilesPath. Save, delete and import each read the whole list with LoadProfiles, change it by
 * profile name, write it back with WriteProfiles, then rebuild the picker with RefreshProfileList.
 * LoadProfiles sets _profilesUnreadable and WriteProfiles checks it, so every write must come
 * after a fresh load. LoadProfile pushes a stored profile back into the scope, category, Value-tab
 * and rule widgets. The Revit helpers at the end read family, type, in-place flag and an elevation
 * point from an element, giving null or false when a lookup throws.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using WfMessageBox = System.Windows.Forms.MessageBox;
using WfMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WfMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using WfMessageBoxDefaultButton = System.Windows.Forms.MessageBoxDefaultButton;

namespace DRABEBEX
{
    internal partial class SmartFilterWindow : Window
    {
        // ================= Google Drive upload =================
        private async System.Threading.Tasks.Task<string> UploadToDrive(string accessToken, string fileName, byte[] bytes)
        {
            // Only double quotes in the name are escaped. The mimeType asks Drive to store the
            // upload as a native Google spreadsheet, built from the .xlsx content typed on the
            // second part.
            string metaJson = "{\"name\":\"" + fileName.Replace("\"", "\\\"")
                + "\",\"mimeType\":\"application/vnd.google-apps.spreadsheet\"}";
            // A multipart/related Drive upload expects the JSON metadata part first and the file
            // bytes second, so the two Add calls must keep this order.
            var multi = new MultipartContent("related");
            var metaPart = new StringContent(metaJson, Encoding.UTF8, "application/json");
            multi.Add(metaPart);
            var filePart = new ByteArrayContent(bytes);
            filePart.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            multi.Add(filePart);
            var req = new HttpRequestMessage(HttpMethod.Post,
                "https://www.googleapis.com/upload/drive/v3/files?uploadType=multipart&fields=id,webViewLink");
            req.Content = multi;
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            // The body is read even on failure so the error text from Drive can be shown to the
            // user.
            var resp = await _gHttp.SendAsync(req);
            string json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // Dispatcher.Invoke shows the message on the window's thread whichever thread this
                // continuation resumes on. The null return tells the caller that nothing was
                // uploaded.
                Dispatcher.Invoke(() => ShowMsg("Google Drive upload failed:\n" + json));
                return null;
            }
            var fr = DeserializeJson<GDriveFileResp>(json);
            // The request's fields parameter asks for id and webViewLink. When the link is absent,
            // a standard view URL is built from the file id.
            return fr?.WebViewLink ?? "https://drive.google.com/file/d/" + fr?.Id + "/view";
        }

        // Deserialize a small JSON string with explicit UTF-8 encoding.
        private static T DeserializeJson<T>(string json) where T : class
        {
            // Any parse failure yields null instead of an exception, so callers test the result. A
            // null string is read as zero bytes, which also fails and returns null.
            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "")))
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
            catch { return null; }
        }

        private void ExportCsv(int tabIndex)
        {
            // tabIndex selects one of the per-tab result lists in _results.
            if (_results[tabIndex].Count == 0) { Status("No results to export."); return; }
            var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "SmartFilter_ElementIDs.csv" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("ElementId,Category,Family Name,Type Name");
                // Only checked rows are exported, or every row when none is checked. Each element
                // id gets its own line, so a group of 5 elements produces 5 lines that repeat the
                // same category, family and type.
                var rows = _results[tabIndex].Where(r => r.IsChecked).ToList();
                if (rows.Count == 0) rows = _results[tabIndex].ToList();
                foreach (var r in rows)
                    foreach (var id in r.ElementIds)
                        sb.AppendLine(Util.EidVal(id).ToString(CultureInfo.InvariantCulture)
                            + "," + Csv(r.Category) + "," + Csv(r.Family) + "," + Csv(r.TypeName));
                // Encoding.UTF8 writes a byte-order mark ahead of the text.
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                Status("Exported to " + dlg.FileName);
            }
            catch (Exception ex) { ShowMsg("Export error:\n" + ex.Message); }
        }
        /// <summary>
        /// Every field is quoted and inner quotes are doubled, so commas and quotes in names cannot
        /// split a column. For example, Door "A" becomes "Door ""A""", and null becomes "".
        /// </summary>
        private static string Csv(string s) { return "\"" + (s ?? "").Replace("\"", "\"\"") + "\""; }

        // Column headers for a tab's result grid. The count is always last.
        private List<string> ExportHeaders(int tabIndex)
        {
            // Tabs 0, 2, 3 and 4 each add one extra column, and other tabs get only the base three
            // plus Count. The extras must stay in step with ExportCells. For example, tab 3 gives
            // Category, Family Name, Type Name, Parameter Value, Count.
            var h = new List<string> { "Category", "Family Name", "Type Name" };
            if (tabIndex == 0) h.Add("In-Place");
            if (tabIndex == 4) h.Add("Level");
            if (tabIndex == 3) h.Add("Parameter Value");
            if (tabIndex == 2) h.Add("Define Value");
            h.Add("Count");
            return h;
        }

        // The matching cell values for a result row (count excluded).
        private List<string> ExportCells(int tabIndex, SfGroupRow r)
        {
            // Must produce values in the same order as ExportHeaders, because cell i is written
            // under header i and Count goes in the column after the last cell.
            var c = new List<string> { r.Category, r.Family, r.TypeName };
            if (tabIndex == 0) c.Add(r.InPlaceText);
            if (tabIndex == 4) c.Add(r.LevelName);
            if (tabIndex == 3) c.Add(r.ParamValue);
            if (tabIndex == 2) c.Add(r.CreateValue);
            return c;
        }

        // Build the styled .xlsx bytes for a tab's current results.
        private byte[] BuildResultsXlsx(int tabIndex)
        {
            // The workbook is disposed once its bytes have been copied out of the memory stream.
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Smart Filter");
                var headers = ExportHeaders(tabIndex);
                for (int c = 0; c < headers.Count; c++)
                {
                    // ClosedXML rows and columns are 1-based, so headers fill row 1 starting at
                    // column 1.
                    ws.Cell(1, c + 1).Value = (XLCellValue)headers[c];
                    ws.Cell(1, c + 1).Style.Font.Bold = true;
                }
                int row = 2;
                // Unlike the CSV export, every row is written here, whatever its checked state.
                foreach (var r in _results[tabIndex])
                {
                    var cells = ExportCells(tabIndex, r);
                    // Null values become empty text. Count is written at column cells.Count + 1,
                    // which lines up with the Count header placed last.
                    for (int c = 0; c < cells.Count; c++) ws.Cell(row, c + 1).Value = (XLCellValue)(cells[c] ?? "");
                    ws.Cell(row, cells.Count + 1).Value = (XLCellValue)r.Count;
                    // Value tab: color the parameter-value cell with its gradient swatch and
                    // keep the text legible (dark text on a light fill, white on a dark fill).
                    if (tabIndex == 3 && r.ValueBrush != null)
                    {
                        // On tab 3 the cells are Category, Family, Type and Value, so cells.Count
                        // is 4 and column 4 is the Parameter Value column.
                        int vc = cells.Count; // 1-based column of the value cell
                        var col = r.ValueBrush.Color;
                        ws.Cell(row, vc).Style.Fill.BackgroundColor = XLColor.FromArgb(col.R, col.G, col.B);
                        // Weighted brightness on a 0–255 scale, with 150 as the cut-off. Pure
                        // yellow (255,255,0) gives 76.2 + 149.7 = 225.9, so black text; pure blue
                        // (0,0,255) gives 29.1, so white text.
                        double lum = 0.299 * col.R + 0.587 * col.G + 0.114 * col.B;
                        ws.Cell(row, vc).Style.Font.FontColor = lum > 150 ? XLColor.Black : XLColor.White;
                    }
                    row++;
                }
                // Widths are fitted only after every cell is filled, so the longest final value
                // sets each column.
                ws.Columns().AdjustToContents();
                // Saving to memory lets the same bytes be written to disk or passed to the Drive
                // upload.
                using (var ms = new MemoryStream()) { wb.SaveAs(ms); return ms.ToArray(); }
            }
        }

        private void ExportExcel(int tabIndex)
        {
            if (_results[tabIndex].Count == 0) { Status("No results to export."); return; }
            var dlg = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "SmartFilter_Results.xlsx" };
            if (dlg.ShowDialog() != true) return;
            // The workbook is built and written inside Run. Failures become a message box instead
            // of propagating out of the callback.
            Run(app =>
            {
                try
                {
                    File.WriteAllBytes(dlg.FileName, BuildResultsXlsx(tabIndex));
                    Status("Exported to " + dlg.FileName);
                }
                catch (Exception ex) { ShowMsg("Excel export error:\n" + ex.Message); }
            });
        }

        // ================= profiles =================
        // Re-read profiles from disk and re-point the picker at the built-in default
        // or a still-existing saved profile.
        private void RefreshProfileList()
        {
            // Returns without doing anything when the picker has not been created.
            if (_cmbProfile == null) return;
            // The selection is captured before Clear wipes it. "<Default>" is always the first
            // entry and is never a stored profile.
            string keep = _cmbProfile.SelectedItem as string;
            _cmbProfile.Items.Clear();
            _cmbProfile.Items.Add("<Default>");
            foreach (var p in LoadProfiles()) _cmbProfile.Items.Add(p.Name);
            // Falls back to "<Default>" when nothing was selected or the previous profile no
            // longer exists on disk.
            _cmbProfile.SelectedItem = (keep != null && _cmbProfile.Items.Contains(keep)) ? keep : "<Default>";
            LoadRuleFilterNames();
        }

        private void SaveProfile(bool asNew)
        {
            string sel = _cmbProfile.SelectedItem as string;
            // Prompts for a name on Save As, or when nothing or "<Default>" is selected; otherwise
            // the selected profile is overwritten under its own name. A blank or cancelled prompt
            // aborts, and trimming makes " A " and "A" the same profile.
            string name = (asNew || string.IsNullOrEmpty(sel) || sel == "<Default>")
                ? PromptText("Save Profile", "Profile name:", "") : sel;
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();

            // Scope, discipline and categories come from tab 0 only, while the Vis* fields come
            // from the Value-tab controls. Each control that does not exist falls back to a fixed
            // default.
            var p = new SfProfile
            {
                Name = name,
                ScopeStr = ScopeName(0),
                Discipline = _cmbDiscipline[0] != null ? (_cmbDiscipline[0].SelectedItem as string) : "<All Disciplines>",
                SelectedCategories = _catRows[0].Where(r => r.IsChecked).Select(r => r.Name).ToList(),
                SimpleRule = new SfSavedRule
                {
                    ParamName = _cmbFParam != null ? _cmbFParam.Text : "",
                    Condition = (_cmbFCond != null) ? (_cmbFCond.SelectedItem as string) : "equals",
                    Value = (_cmbFValue != null) ? _cmbFValue.Text : "",
                    ParamSource = (_cmbFSource != null) ? (_cmbFSource.SelectedItem as string) : "Instance"
                },
                RuleSet = ToSavedSet(_rootSet),
                VisParam = _cmbVisParam != null ? (_cmbVisParam.Text ?? "") : "",
                VisSource = (_cmbVisSource != null) ? (_cmbVisSource.SelectedItem as string) : null,
                VisGradient = (_chkGradient != null) && _chkGradient.IsChecked == true,
                VisGradientName = (_cmbGradient != null) ? (_cmbGradient.SelectedItem as string) : null
            };

            // Replacement is by exact, case-sensitive name, and the updated profile moves to the
            // end of the stored list.
            var all = LoadProfiles();
            all.RemoveAll(x => x.Name == name);
            all.Add(p);
            WriteProfiles(all);

            // The picker is rebuilt first so the new name exists as an item before it is selected.
            RefreshProfileList();
            _cmbProfile.SelectedItem = name;
            // Save As: also write the profile to a chosen destination as a shareable .json
            // file — e.g. a network-drive folder so other users can import it.
            if (asNew)
            {
                // The shared file holds just this profile, wrapped in a one-element list. This is
                // the array form that DeserializeProfilesBytes tries first on import.
                var f = new SaveFileDialog
                {
                    Filter = "Smart Filter Profile (*.json)|*.json",
                    FileName = name + ".json",
                    Title = "Save Profile — choose the location (a network folder lets other users import it)"
                };
                if (f.ShowDialog() == true)
                {
                    try
                    {
                        using (var ms = new MemoryStream())
                        {
                            new DataContractJsonSerializer(typeof(List<SfProfile>)).WriteObject(ms, new List<SfProfile> { p });
                            File.WriteAllBytes(f.FileName, ms.ToArray());
                        }
                    }
                    catch (Exception ex) { ShowMsg("Could not write the profile file:\n" + ex.Message); }
                }
            }
            Status("Profile \"" + name + "\" saved.");
        }

        private void DeleteProfile()
        {
            string name = _cmbProfile.SelectedItem as string;
            // "<Default>" is not stored, so it cannot be deleted.
            if (string.IsNullOrEmpty(name) || name == "<Default>") return;
            if (DrabebexMsg.Box("Delete profile '" + name + "'?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            var all = LoadProfiles();
            all.RemoveAll(x => x.Name == name);
            WriteProfiles(all);
            RefreshProfileList();
        }

        private void ImportProfile()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Smart Filter Profile (*.json)|*.json|All files (*.*)|*.*",
                Title = "Import Profile — pick a local or network (\\\\server\\share\\...) file"
            };
            if (dlg.ShowDialog() != true) return;

            // Read the file as raw bytes once; deserialize to catch a blank selection
            // or a non-JSON file before touching the existing profiles on disk.
            List<SfProfile> incoming;
            try
            {
                // A file that parses in neither form throws from DeserializeProfilesBytes and
                // lands in the catch below, before the stored profiles are touched.
                byte[] bytes = File.ReadAllBytes(dlg.FileName);
                incoming = DeserializeProfilesBytes(bytes);
            }
            catch (Exception ex)
            {
                DrabebexMsg.Box("Import failed: " + ex.Message, "DRABEBEX Smart Filter", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // An empty result means the file parsed but held no profile to merge.
            if (incoming == null || incoming.Count == 0)
            {
                DrabebexMsg.Box("No valid profile(s) found in that file.", "DRABEBEX Smart Filter", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var existing = LoadProfiles();
            int added = 0, replaced = 0;
            foreach (var p in incoming)
            {
                // Entries without a name are skipped and counted as neither added nor replaced.
                if (string.IsNullOrWhiteSpace(p.Name)) continue;
                // Imported profiles replace stored ones of the same name. For example, with A and
                // B stored and B and C imported, B is removed and re-added (replaced = 1) and C is
                // appended (added = 1), giving A, B, C.
                bool had = existing.RemoveAll(x => x.Name == p.Name) > 0;
                existing.Add(p);
                if (had) replaced++; else added++;
            }
            WriteProfiles(existing);
            RefreshProfileList();
            // A single imported profile is selected straight away. With several profiles, the
            // picker keeps its previous choice.
            if (incoming.Count == 1) _cmbProfile.SelectedItem = incoming[0].Name;
            Status("Imported " + incoming.Count + " profile(s) from " + Path.GetFileName(dlg.FileName) +
                   " — " + added + " new, " + replaced + " overwritten.");
        }

        // Accept both a bare profile array "[{...},...]" and a single object "{...}".
        // Try the array form first, then fall through to the single-object form.
        private List<SfProfile> DeserializeProfilesBytes(byte[] bytes)
        {
            try
            {
                using (var ms = new MemoryStream(bytes))
                {
                    // An object-form file fails here or yields nothing, and either case falls
                    // through to the single-object attempt. An array with profiles returns at
                    // once.
                    var arr = new DataContractJsonSerializer(typeof(List<SfProfile>)).ReadObject(ms) as List<SfProfile>;
                    if (arr != null && arr.Count > 0) return arr;
                }
            }
            catch { }
            // A fresh stream is needed because the first attempt has consumed the earlier one.
            // Exceptions from this second attempt are not caught and reach the caller.
            using (var ms = new MemoryStream(bytes))
            {
                var one = new DataContractJsonSerializer(typeof(SfProfile)).ReadObject(ms) as SfProfile;
                return one == null ? new List<SfProfile>() : new List<SfProfile> { one };
            }
        }

        /// <summary>
        /// The lookup uses the exact stored name. An unknown name, including "&lt;Default&gt;",
        /// leaves the window unchanged.
        /// </summary>
        private void LoadProfile(string name)
        {
            var profile = LoadProfiles().FirstOrDefault(p => p.Name == name);
            if (profile == null) return;

            // The flag is raised while the three scope radio buttons are set and is cleared in
            // finally, so it resets even if a setter throws. Any scope string other than
            // ActiveView or CurrentSelection, including null, selects the whole model.
            _suspendScopeEvents = true;
            try
            {
                if (_rbWhole[0] != null) _rbWhole[0].IsChecked = (profile.ScopeStr != "ActiveView" && profile.ScopeStr != "CurrentSelection");
                if (_rbView[0] != null) _rbView[0].IsChecked = (profile.ScopeStr == "ActiveView");
                if (_rbSel[0] != null) _rbSel[0].IsChecked = (profile.ScopeStr == "CurrentSelection");
            }
            finally { _suspendScopeEvents = false; }
            Run(app =>
            {
                FullRescan();   // repopulate categories from the latest model

                // Categories saved from tab 0 are applied case-insensitively to tabs 0, 1 and 3.
                // Saved names missing from the rescanned model are ignored, and rows not in the
                // profile are unchecked.
                var wanted = new HashSet<string>(profile.SelectedCategories ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                foreach (int ti in new[] { 0, 1, 3 })
                    foreach (var row in _catRows[ti]) row.IsChecked = wanted.Contains(row.Name);

                if (_cmbDiscipline[0] != null && !string.IsNullOrEmpty(profile.Discipline))
                {
                    // The loop does not break, so the last case-insensitive match wins. With no
                    // match, the current discipline stays selected.
                    foreach (var it in _cmbDiscipline[0].Items)
                        if (string.Equals(it as string, profile.Discipline, StringComparison.OrdinalIgnoreCase))
                            _cmbDiscipline[0].SelectedItem = it;
                }

                RefreshParams(0);  // rebuild the parameter name list Simple rule draws from

                // Rebuild the Value tab param/source/table/settings from the saved profile.
                if (!string.IsNullOrEmpty(profile.VisParam) && _cmbVisParam != null)
                {
                    // The parameter lists are refilled before anything is selected, so the saved
                    // parameter can be found in _visParamList. When it is not there, it is typed
                    // into the combo and the table is refreshed directly.
                    RefreshParams(3);
                    RefillVisParams();
                    if (!string.IsNullOrEmpty(profile.VisSource)) SelectComboText(_cmbVisSource, profile.VisSource, "<All Parameters>");
                    if (_chkGradient != null) _chkGradient.IsChecked = profile.VisGradient;
                    if (_cmbGradient != null && !string.IsNullOrEmpty(profile.VisGradientName))
                        SelectComboText(_cmbGradient, MapLegacyRamp(profile.VisGradientName), MapLegacyRamp(profile.VisGradientName));
                    if (_lbVisParams != null && _visParamList.Contains(profile.VisParam))
                        _lbVisParams.SelectedItem = profile.VisParam;
                    else { _cmbVisParam.Text = profile.VisParam; RefreshVisTable(); }
                }

                // Reflect the saved rule in the Simple rule widgets.
                var sr = profile.SimpleRule;
                // The Simple rule widgets are filled only when a rule was saved and those widgets
                // exist.
                if (sr != null && _cmbFParam != null)
                {
                    _cmbFParam.Text = sr.ParamName ?? "";
                    _cmbFValue.Text = sr.Value ?? "";
                    SelectComboText(_cmbFCond, sr.Condition, "equals");
                    SelectComboText(_cmbFSource, sr.ParamSource, "Instance");
                }

                // A profile without a rule set starts from a fresh SfSet. The rules UI is rebuilt
                // from the replaced _rootSet.
                _rootSet = profile.RuleSet != null ? FromSavedSet(profile.RuleSet) : new SfSet();
                RebuildRulesUI();

                Status("Profile \"" + profile.Name + "\" loaded.");
            });
        }

        /// <summary>
        /// Matches item text case-insensitively, so "Equals" selects "equals". A null or empty
        /// value uses the fallback, and no match at all selects index 0.
        /// </summary>
        private static void SelectComboText(System.Windows.Controls.ComboBox cb, string value, string fallback)
        {
            if (cb == null) return;
            string want = string.IsNullOrEmpty(value) ? fallback : value;
            foreach (var it in cb.Items)
                if (string.Equals(it as string, want, StringComparison.OrdinalIgnoreCase)) { cb.SelectedItem = it; return; }
            cb.SelectedIndex = 0;
        }

        private SfSavedSet ToSavedSet(SfSet s)
        {
            // Recurses through child sets, so the saved tree has the same nesting as the live one.
            // The rule's Source is stored as ParamSource.
            return new SfSavedSet
            {
                IsAnd = s.IsAnd,
                Rules = s.Rules.Select(r => new SfSavedRule { ParamName = r.ParamName, Condition = r.Condition, Value = r.Value, ParamSource = r.Source }).ToList(),
                Sets = s.Sets.Select(ToSavedSet).ToList()
            };
        }
        private SfSet FromSavedSet(SfSavedSet ss)
        {
            // A null saved set becomes an OR set with one blank rule. Missing rule fields get "",
            // "equals" or "Instance".
            var s = new SfSet { IsAnd = ss != null && ss.IsAnd };
            if (ss == null) { s.Rules.Add(new SfRule()); return s; }
            if (ss.Rules != null) foreach (var r in ss.Rules)
                    s.Rules.Add(new SfRule { ParamName = r.ParamName ?? "",
                        Condition = string.IsNullOrEmpty(r.Condition) ? "equals" : r.Condition,
                        Value = r.Value ?? "", Source = r.ParamSource ?? "Instance" });
            if (ss.Sets != null) foreach (var c in ss.Sets) s.Sets.Add(FromSavedSet(c));
            // Guarantees that no rebuilt set is empty, so each set has at least one rule row to
            // show.
            if (s.Rules.Count == 0 && s.Sets.Count == 0) s.Rules.Add(new SfRule());
            return s;
        }

        // Set when the profiles file exists but could not be read or parsed.
        private bool _profilesUnreadable;

        private List<SfProfile> LoadProfiles()
        {
            // The flag is reset on every call, so it reflects only the most recent read.
            _profilesUnreadable = false;
            try
            {
                // A missing, unreadable or unparsable store reads as no profiles. An existing
                // file that cannot be read is flagged so the next write leaves it in place.
                if (!File.Exists(ProfilesPath)) return new List<SfProfile>();
                using (var ms = new MemoryStream(File.ReadAllBytes(ProfilesPath)))
                {
                    var list = new DataContractJsonSerializer(typeof(List<SfProfile>)).ReadObject(ms) as List<SfProfile>;
                    return list ?? new List<SfProfile>();
                }
            }
            catch { _profilesUnreadable = true; return new List<SfProfile>(); }
        }
        private void WriteProfiles(List<SfProfile> profiles)
        {
            // Writing after a failed read would replace the unreadable file with a partial list,
            // so the write is refused and the path is shown.
            if (_profilesUnreadable)
            {
                ShowMsg("The saved profiles file could not be read, so it was not overwritten:\n" + ProfilesPath);
                return;
            }
            try
            {
                // Creates the profiles folder on first save. Any write failure is swallowed
                // without a message.
                Directory.CreateDirectory(Path.GetDirectoryName(ProfilesPath));
                using (var ms = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(List<SfProfile>)).WriteObject(ms, profiles);
                    File.WriteAllBytes(ProfilesPath, ms.ToArray());
                }
            }
            catch { }
        }

        // family name
        private string GetFamilyName(Document doc, Element el)
        {
            try
            {
                // Family instances report their family's name, and other elements report their
                // type's FamilyName. An element with no type falls back to its category name, and
                // any exception gives null.
                if (el == null) return null;
                if (el is FamilyInstance fi && fi.Symbol != null && fi.Symbol.Family != null)
                    return fi.Symbol.Family.Name;
                var type = doc.GetElement(el.GetTypeId()) as ElementType;
                return type != null ? type.FamilyName : (el.Category != null ? el.Category.Name : null);
            }
            catch { return null; }
        }
        // "elevation point" used for the Level grouping
        private XYZ GetElementElevationPoint(Element el)
        {
            try
            {
                // A null view asks for model-space extents, and the box center is used. Without a
                // box, the location point or the start of the location curve is used, and null is
                // returned when neither exists.
                var bb = el.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
                if (el.Location is LocationPoint lp) return lp.Point;
                if (el.Location is LocationCurve lc) return lc.Curve.GetEndPoint(0);
            }
            catch { }
            return null;
        }

        // In-place family test
        private bool GetIsInPlace(Document doc, Element el)
        {
            try
            {
                if (el == null) return false;
                // Only family instances can report an in-place family, so system elements and
                // anything that throws return false.
                if (el is FamilyInstance fi && fi.Symbol != null && fi.Symbol.Family != null)
                    return fi.Symbol.Family.IsInPlace;
                return false;
            }
            catch { return false; }
        }

        // Type name via the element's type (works for nested in-place elements).
        private string GetTypeName(Document doc, Element el)
        {
            try
            {
                if (el == null) return null;
                // Uses the type's name when the element has a type, otherwise the element's own
                // name.
                var type = doc.GetElement(el.GetTypeId()) as ElementType;
                return type != null ? type.Name : el.Name;
            }
            catch { return null; }
        }
    }
}
