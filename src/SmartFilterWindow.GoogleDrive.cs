/*
 * Lets the user write container values (from Areas, Masses, Rooms, Spaces or Zones) into a text
 * parameter of the checked result elements, and uploads result workbooks to Google Drive. The
 * set-value path builds a modal dialog that offers only parameters shared by every checked
 * element, then passes the chosen parameter and the multi-container mode to DoSetParameterValue.
 * That method writes all values in one Revit transaction. The export path builds the workbook
 * bytes first, then runs token retrieval and upload on a background task, sending UI work back
 * through the Dispatcher. The token is cached in _gdriveToken and on disk, and is renewed by
 * refresh or by a device-code authorization.
 */
using System;
using System.IO;
using ClosedXML.Excel;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DRABEBEX
{
    internal partial class SmartFilterWindow : Window
    {
        private void OpenSetParameterValueDialogImpl()
        {
            // Resets the cursor to the arrow so the dialog does not open under a busy cursor.
            Cursor = Cursors.Arrow;
            var dlg = new Window { Title = "Set Parameter Value", Width = 460, Height = 454, Background = C_BG, Foreground = C_TEXT, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var root = new DockPanel { Margin = new Thickness(12) };

            // The docked children are added in order: top items stack downward, the bottom button
            // bar is docked before the list, and the list is added last so it fills the space
            // left.
            var desc = new TextBlock { Text = "Please select the option for elements that are contained in multiple Areas, Mass, Rooms, Spaces or Zones:", Foreground = C_DIM, FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(desc, Dock.Top);
            root.Children.Add(desc);

            var opt1 = new RadioButton { Content = "Set parameter values in comma separated format", Foreground = C_TEXT, IsChecked = true, GroupName = "multi", Margin = new Thickness(0, 2, 0, 2) };
            var opt2 = new RadioButton { Content = "Set parameter values as the first alphabetically found container", Foreground = C_TEXT, GroupName = "multi", Margin = new Thickness(0, 2, 0, 2) };
            var opt3 = new RadioButton { Content = "Don't set parameter values", Foreground = C_TEXT, GroupName = "multi", Margin = new Thickness(0, 2, 0, 8) };
            // All three buttons share the GroupName "multi", so checking one clears the others;
            // opt1 (comma separated) starts checked.
            foreach (var rb in new[] { opt1, opt2, opt3 }) rb.Template = Util.MakeDarkRadioButtonTemplate(C_TEXT, C_ORANGE);
            var optPanel = new StackPanel();
            optPanel.Children.Add(opt1);
            optPanel.Children.Add(opt2);
            optPanel.Children.Add(opt3);
            DockPanel.SetDock(optPanel, Dock.Top);
            root.Children.Add(optPanel);

            var instruction = new TextBlock { Text = "Please select the instance parameter to apply the created parameter value to:", Foreground = C_DIM, FontSize = 10.5, Margin = new Thickness(0, 4, 0, 4) };
            DockPanel.SetDock(instruction, Dock.Top);
            root.Children.Add(instruction);

            var search = new TextBox { Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER, BorderThickness = new Thickness(1), Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 0, 0, 6) };
            SetPlaceholder(search, "Search..");
            DockPanel.SetDock(search, Dock.Top);
            root.Children.Add(search);

            var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            var applyBtn = new Button { Content = "Apply", Background = C_ORANGE, Foreground = Brushes.White, BorderThickness = new Thickness(0), Padding = new Thickness(16, 6, 16, 6), FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand };
            bottom.Children.Add(applyBtn);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            // Elements of every checked row in the results table.
            var allIds = _results[2].Where(r => r.IsChecked).SelectMany(r => r.ElementIds).Distinct().ToList();
            // Returns before the dialog is shown, so the user gets a status message and no empty
            // dialog.
            if (allIds.Count == 0) { Status("Check at least one row in the table first."); return; }
            // Every writable instance text parameter present on EVERY checked element (so Set won't fail on some).
            var pmap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> common = null;
            foreach (var eid in allIds)
            {
                // Elements that no longer resolve in the document are skipped and do not narrow
                // the common set.
                var el = _doc.GetElement(eid); if (el == null) continue;
                var onThis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Parameter p in el.Parameters)
                {
                    // Only writable string parameters are offered, which matches the checks
                    // DoSetParameterValue makes before calling Set.
                    if (p.Definition == null || p.IsReadOnly || p.StorageType != StorageType.String) continue;
                    var nm = p.Definition.Name;
                    onThis.Add(nm);
                    // The first occurrence of a name sets its type label: shared parameters are
                    // "Shared", a negative id value gives "Builtin", and anything else is
                    // "Project".
                    if (!pmap.ContainsKey(nm)) pmap[nm] = p.IsShared ? "Shared" : Util.EidVal(p.Id) < 0 ? "Builtin" : "Project";
                }
                // The first element's names seed the set and each later element intersects it.
                // Example: A has {Comments, Mark} and B has {Mark}, so only Mark is left.
                if (common == null) common = onThis; else common.IntersectWith(onThis);
                // Once the intersection is empty, no later element can add names back, so the loop
                // stops early.
                if (common.Count == 0) break;
            }
            // common stays null only when no element resolved, and then pmap is already empty;
            // otherwise names missing from any element are dropped.
            if (common != null)
                foreach (var name in pmap.Keys.ToList())
                    if (!common.Contains(name)) pmap.Remove(name);
            // Rows are sorted case-insensitively by name, so the list and every filtered view keep
            // alphabetical order.
            var sortedParams = pmap.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select(kv => new SfParamRow { Name = kv.Key, Kind = kv.Value }).ToList();
            var lb = new ListView { Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER, BorderThickness = new Thickness(1), SelectionMode = System.Windows.Controls.SelectionMode.Single };
            var gridView = new GridView { AllowsColumnReorder = false };
            // The header template is replaced with a plain Border around a ContentPresenter so the
            // column headers pick up the dark panel colours.
            var ghStyle = new Style(typeof(GridViewColumnHeader));
            var ghBorder = new FrameworkElementFactory(typeof(Border));
            ghBorder.SetValue(Border.BackgroundProperty, C_PANEL);
            ghBorder.SetValue(Border.BorderBrushProperty, C_BORDER);
            ghBorder.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 1));
            ghBorder.SetValue(Border.PaddingProperty, new Thickness(6, 3, 6, 3));
            var ghContent = new FrameworkElementFactory(typeof(ContentPresenter));
            ghContent.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
            ghBorder.AppendChild(ghContent);
            ghStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(GridViewColumnHeader)) { VisualTree = ghBorder }));
            ghStyle.Setters.Add(new Setter(Control.ForegroundProperty, C_TEXT));
            gridView.ColumnHeaderContainerStyle = ghStyle;
            gridView.Columns.Add(new GridViewColumn { Header = "Parameter", Width = 250, DisplayMemberBinding = new System.Windows.Data.Binding("Name") });
            gridView.Columns.Add(new GridViewColumn { Header = "Parameter Type", Width = 110, DisplayMemberBinding = new System.Windows.Data.Binding("Kind") });
            lb.View = gridView;
            var liStyle = new Style(typeof(ListViewItem));
            // The Border is named "ibd" so the hover and selection triggers below can target its
            // Background by that name.
            var liBorder = new FrameworkElementFactory(typeof(Border)) { Name = "ibd" };
            liBorder.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            liBorder.SetValue(Border.PaddingProperty, new Thickness(2, 1, 2, 1));
            var liContent = new FrameworkElementFactory(typeof(GridViewRowPresenter));
            // The GridViewRowPresenter needs the item's content and the GridView's columns bound
            // in, or the row cells would not render in the custom template.
            liContent.SetValue(GridViewRowPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
            liContent.SetValue(GridViewRowPresenter.ColumnsProperty, new TemplateBindingExtension(GridView.ColumnCollectionProperty));
            liBorder.AppendChild(liContent);
            var liTpl = new ControlTemplate(typeof(ListViewItem)) { VisualTree = liBorder };
            var hov = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hov.Setters.Add(new Setter(Border.BackgroundProperty, C_BTN, "ibd"));
            liTpl.Triggers.Add(hov);
            // This trigger is added after the hover trigger, so it takes precedence and a selected
            // row keeps the blue background under the mouse.
            var sel = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            sel.Setters.Add(new Setter(Border.BackgroundProperty, Util.Rgb(0, 90, 170), "ibd"));
            liTpl.Triggers.Add(sel);
            liStyle.Setters.Add(new Setter(Control.TemplateProperty, liTpl));
            liStyle.Setters.Add(new Setter(Control.ForegroundProperty, C_TEXT));
            lb.ItemContainerStyle = liStyle;
            foreach (var p in sortedParams) lb.Items.Add(p);
            // Each keystroke rebuilds the list from sortedParams, so clearing the search restores
            // every row; an empty filter text shows all rows.
            search.TextChanged += (s, e) => { lb.Items.Clear(); var f = GetRealText(search); foreach (var p in sortedParams) if (f.Length == 0 || Has(p.Name, f)) lb.Items.Add(p); };
            root.Children.Add(lb);   // last child fills the rest

            // These stay null unless Apply succeeds, so closing the dialog another way leaves
            // targetParam null and nothing is written.
            string targetParam = null, multiMode = null;
            applyBtn.Click += (s, e) => {
                var picked = lb.SelectedItem as SfParamRow;
                var chosen = picked != null ? picked.Name : null;
                if (string.IsNullOrEmpty(chosen)) { ShowMsg("Pick a parameter first."); return; }
                targetParam = chosen;
                // The mode becomes "csv", "first" or "none", which are the strings
                // DoSetParameterValue compares against.
                multiMode = (opt1.IsChecked == true) ? "csv" : (opt2.IsChecked == true) ? "first" : "none";
                dlg.Close();
            };
            dlg.Content = Util.WrapWithLogo(root, true);
            dlg.ShowDialog();
            // ShowDialog blocks until the dialog closes, so the write runs after the user's choice
            // and on the calling thread.
            if (!string.IsNullOrEmpty(targetParam)) DoSetParameterValue(allIds, targetParam, multiMode);
        }

        /// <summary>Writes a parameter value on every checked element (from its containers), in one transaction.</summary>
        private void DoSetParameterValue(List<ElementId> ids, string targetParam, string multiMode)
        {
            // Counts only successful Set calls; elements that are skipped or throw are not
            // included.
            int updated = 0;
            using (var tx = new Transaction(_doc, "DRABEBEX Smart Filter – Set Parameter Value"))
            {
                tx.Start();
                foreach (var eid in ids)
                {
                    var el = _doc.GetElement(eid);
                    List<Element> containers;
                    // Elements with no entry in _containsMapEl, or with an empty container list,
                    // are left unchanged.
                    if (el == null || !_containsMapEl.TryGetValue(Util.EidVal(eid), out containers) || containers.Count == 0) continue;
                    // In "none" mode an element inside several containers is skipped, but an
                    // element in exactly one container is still written.
                    if (containers.Count > 1 && multiMode == "none") continue;
                    string val;
                    // "first" applies only to elements with more than one container; a
                    // single-container element always takes the ComputeContainsValue path.
                    if (containers.Count > 1 && multiMode == "first")
                    {
                        // first container alphabetically (case-insensitive)
                        val = containers.Where(c => c != null).Select(c => BuildOneContainerValue(c)).Where(x => !string.IsNullOrEmpty(x)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).FirstOrDefault() ?? "";
                    }
                    else
                    {
                        // Used in "csv" mode, and for elements with one container in every mode.
                        val = ComputeContainsValue(eid);
                    }
                    // Empty values are never written, so an existing value is not overwritten with
                    // blank text.
                    if (string.IsNullOrEmpty(val)) continue;
                    var p = el.LookupParameter(targetParam);
                    // Looked up by name on each element; an element without a writable string
                    // parameter of that name is skipped.
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) continue;
                    // A failed Set is ignored, so one bad element does not abort the transaction
                    // for the others.
                    try { p.Set(val); updated++; } catch { }
                }
                // Commits even when no element was updated.
                tx.Commit();
            }
            Status($"{updated} element(s) updated on \"{targetParam}\".");
        }

        /// <summary>Builds the Set-Parameter value for one container: [Number]_[Name] (or the Value Parameters, optionally joined by the Field Separator).</summary>
        private string BuildOneContainerValue(Element c)
        {
            // When value parameters are configured they replace the default format. Example:
            // parameters [Level, Name] with the separator '-' enabled give "L1-Office"; with the
            // separator off they give "L1Office".
            if (_containsValueParams.Count > 0)
            {
                // Empty field values are dropped before joining, so a missing field adds no
                // doubled separator.
                var vals = _containsValueParams.Select(pn => ContainerFieldValue(c, pn)).Where(s => !string.IsNullOrEmpty(s));
                return string.Join(_containsUseSeparator ? _containsSeparator.ToString() : "", vals);
            }
            var num = ContainerFieldValue(c, "Number");
            var nm = ContainerFieldValue(c, "Name");
            // Example: Number "101" and Name "Office" give "101_Office"; an empty Number gives
            // just "Office".
            return !string.IsNullOrEmpty(num) ? num + "_" + nm : nm;
        }

        /// <summary>Writes the results to a .xlsx workbook and uploads it to Google Drive.</summary>
        private void ExportGoogleDrive(int tabIndex)
        {
            // Checked before any work, so an empty tab never reaches authorization.
            if (_results[tabIndex].Count == 0) { Status("No results to export."); return; }
            byte[] bytes;
            // The workbook is built before Task.Run, so the background task only handles tokens
            // and network calls and a build error is reported at once.
            try { bytes = BuildResultsXlsx(tabIndex); }
            catch (Exception ex) { ShowMsg("Export error:\n" + ex.Message); return; }
            // The timestamp makes each upload name unique to the second; no extension is appended
            // here.
            var fileName = "SmartFilter_Results_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            Task.Run(async () =>
            {
                try
                {
                    // EnsureGDriveToken may show the authorization dialog; it marshals that onto
                    // the UI thread itself.
                    var token = await EnsureGDriveToken();
                    if (token == null) { Dispatcher.Invoke(() => ShowMsg("Google Drive: authorization failed or cancelled.")); return; }
                    // A null id means the upload did not return a file; webUrl is opened only
                    // after a successful upload.
                    var (id, webUrl) = await UploadToGoogleDrive(fileName, bytes, token);
                    if (id == null) { Dispatcher.Invoke(() => ShowMsg("Google Drive: upload failed (file too large or API error).")); return; }
                    Dispatcher.Invoke(() => ShowMsg($"Report uploaded to Google Drive:\n\n{fileName}\n\nOpens in a new browser tab."));
                    // A failure to open the browser is ignored, because the upload has already
                    // succeeded and been reported.
                    try { Process.Start(new ProcessStartInfo(webUrl) { UseShellExecute = true }); } catch { }
                }
                catch (Exception ex) { Dispatcher.Invoke(() => ShowMsg("Export failed:\n" + ex.Message)); }
            });
        }

        /// <summary>Returns a valid Google Drive OAuth token; refreshes silently or runs device-code flow.</summary>
        private async Task<string> EnsureGDriveToken()
        {
            // Keeps a 60-second margin. Example: ExpiresAt is now + 3599, so the cached token is
            // reused for about 3539 seconds and then renewed.
            if (_gdriveToken != null && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < _gdriveToken.ExpiresAt - 60)
                return _gdriveToken.AccessToken;
            // The disk copy is loaded only when nothing is cached in memory; its access token is
            // not reused but goes through refresh.
            if (_gdriveToken == null) _gdriveToken = LoadGDriveToken();
            if (_gdriveToken?.RefreshToken != null)
            {
                // A failed refresh (revoked or expired refresh token, network error) falls through
                // to a new device-code authorization.
                var t = await RefreshGDriveToken(_gdriveToken.RefreshToken);
                if (t != null) return t;
            }
            return await RunGDriveDeviceCodeFlow();
        }

        // Persist the refresh token so the user doesn't re-authorize every session.
        private SfGDriveToken LoadGDriveToken()
        {
            try
            {
                // A missing file, or any read or deserialization error, returns null, which leads
                // to a fresh authorization.
                if (!File.Exists(GDriveTokenPath)) return null;
                using (var fs = File.OpenRead(GDriveTokenPath))
                    return (SfGDriveToken)new DataContractJsonSerializer(typeof(SfGDriveToken)).ReadObject(fs);
            }
            catch { return null; }
        }

        /// <summary>
        /// Overwrites the token file and creates its folder if needed; errors are ignored, so the
        /// token then lives only in memory for this session.
        /// </summary>
        private void SaveGDriveToken(SfGDriveToken t)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(GDriveTokenPath));
                using (var fs = File.Create(GDriveTokenPath))
                    new DataContractJsonSerializer(typeof(SfGDriveToken)).WriteObject(fs, t);
            }
            catch { }
        }

        private async Task<string> RefreshGDriveToken(string refreshToken)
        {
            try
            {
                var content = new FormUrlEncodedContent(new[] {
                    new KeyValuePair<string, string>("client_id", _gClientId),
                    new KeyValuePair<string, string>("client_secret", _gClientSecret),
                    new KeyValuePair<string, string>("refresh_token", refreshToken),
                    new KeyValuePair<string, string>("grant_type", "refresh_token") });
                // Standard OAuth refresh_token grant; the response carries a new access token and
                // its lifetime in seconds.
                var resp = await _gHttp.PostAsync("https://oauth2.googleapis.com/token", content);
                var resp2 = DeserializeJson<GDriveTokenResp>(await resp.Content.ReadAsStringAsync());
                // An error response or a missing access token gives null, which sends
                // EnsureGDriveToken to the device-code flow.
                if (resp2?.AccessToken == null || resp2.Error != null) return null;
                // The refresh response is not read for a refresh token, so the existing one is
                // kept and saved with the new access token.
                _gdriveToken = new SfGDriveToken {
                    AccessToken = resp2.AccessToken, RefreshToken = refreshToken,
                    ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + resp2.ExpiresIn };
                SaveGDriveToken(_gdriveToken);
                return _gdriveToken.AccessToken;
            }
            catch { return null; }
        }

        // Device-code flow (desktop app): show user code URL, poll for authorization.
        private async Task<string> RunGDriveDeviceCodeFlow()
        {
            var req = new FormUrlEncodedContent(new[] {
                new KeyValuePair<string, string>("client_id", _gClientId),
                new KeyValuePair<string, string>("scope", _gScope) });
            var resp = await _gHttp.PostAsync("https://oauth2.googleapis.com/device/code", req);
            var json = await resp.Content.ReadAsStringAsync();
            // The response provides the user code, verification URL, device code, polling interval
            // and lifetime.
            var dc = DeserializeJson<GDriveDeviceCodeResp>(json);
            if (dc?.UserCode == null)
            { Dispatcher.Invoke(() => ShowMsg("Google Drive: could not start authorization.")); return null; }

            bool proceed = false;
            // The dialog must run on the UI thread; Invoke blocks this task until the user
            // answers.
            Dispatcher.Invoke(() =>
            {
                var w = new GDriveAuthDialog(dc.UserCode, dc.VerificationUrl);
                w.Owner = this;
                proceed = w.ShowDialog() == true;
                // The browser opens only when the user confirms the dialog.
                if (proceed) Process.Start(new ProcessStartInfo(dc.VerificationUrl) { UseShellExecute = true });
            });
            if (!proceed) return null;

            // The interval never drops below 5 seconds, even when the server sends a smaller or
            // zero value.
            int interval = Math.Max(dc.Interval, 5);
            int deadline = dc.ExpiresIn;
            int waited = 0;
            // waited counts only the delays, not request time. Example: interval 5 and ExpiresIn
            // 1800 give at most 360 polls, fewer after a slow_down.
            while (waited < deadline)
            {
                await Task.Delay(interval * 1000);
                waited += interval;
                var poll = new FormUrlEncodedContent(new[] {
                    new KeyValuePair<string, string>("client_id", _gClientId),
                    new KeyValuePair<string, string>("client_secret", _gClientSecret),
                    new KeyValuePair<string, string>("device_code", dc.DeviceCode),
                    new KeyValuePair<string, string>("grant_type", "urn:ietf:params:oauth:grant-type:device_code") });
                var pollResp = await _gHttp.PostAsync("https://oauth2.googleapis.com/token", poll);
                json = await pollResp.Content.ReadAsStringAsync();
                var pt = DeserializeJson<GDriveTokenResp>(json);
                // The device-code grant returns a refresh token here; saving it lets later
                // sessions skip the dialog.
                if (pt?.AccessToken != null)
                {
                    _gdriveToken = new SfGDriveToken {
                        AccessToken = pt.AccessToken, RefreshToken = pt.RefreshToken,
                        ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + pt.ExpiresIn };
                    SaveGDriveToken(_gdriveToken);
                    return _gdriveToken.AccessToken;
                }
                // authorization_pending and slow_down mean keep polling; any other error ends the
                // flow, while an unparsable response also keeps polling.
                if (pt?.Error != null && pt.Error != "authorization_pending" && pt.Error != "slow_down")
                {
                    Dispatcher.Invoke(() => ShowMsg("Google Drive authorization failed: " + pt.Error)); return null;
                }
                // Follows the device-code rule that slow_down adds 5 seconds to the polling
                // interval for all later polls.
                if (pt?.Error == "slow_down") interval += 5;
            }
            // Reached when the device code's lifetime runs out without the user approving access.
            Dispatcher.Invoke(() => ShowMsg("Google Drive: authorization timed out. Please try again."));
            return null;
        }
    }
}
