/*
 * Implements the window's template-transfer and view-range actions, plus its tab switching and
 * shared dark-themed WPF builders. Template transfer copies the chosen template properties from an
 * origin template into the checked destination templates. It does this inside one Revit
 * transaction, through a temporary duplicate of the origin that controls only the chosen
 * parameters. View range edits are staged on the row objects, by the batch dialog among others.
 * They reach the plan views when ApplyRangeChanges compares each plane's level and offset with the
 * row's original values. The remaining helpers format levels and offsets, report status and build
 * styled controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ClosedXML.Excel;
using View = Autodesk.Revit.DB.View;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace DRABEBEX
{
    internal partial class ViewManagerWindow : Window
    {
        /// <summary>
        /// Validates the origin, the properties and the destinations before asking for
        /// confirmation, so no transaction is opened for an incomplete selection.
        /// </summary>
        private void ApplyTemplateTransfer()
        {
            if (_xferOriginSel == null)
            {
                ShowMsg("Select an Origin Template first.");
                return;
            }

            var props = _xferPropRows.Where(p => p.IsChecked).ToList();
            if (props.Count == 0)
            {
                ShowMsg("Select at least one Origin Property to transfer.");
                return;
            }

            // The origin template is excluded even when it is checked, because applying a
            // template's own values onto itself would change nothing.
            var dests = _xferDestRows.Where(r => r.IsChecked && r.Id != _xferOriginSel.Id).ToList();
            if (dests.Count == 0)
            {
                ShowMsg("Select at least one Destination Template.");
                return;
            }

            var origin = _doc.GetElement(_xferOriginSel.Id) as View;
            if (origin == null || !origin.IsTemplate)
            {
                ShowMsg("Origin template not found.");
                return;
            }

            // The plural is built inline: a count of 1 gives "property", any other count gives
            // "properties".
            if (DrabebexMsg.Task("Template Transfer",
                    $"Transfer {props.Count} propert{(props.Count == 1 ? "y" : "ies")} from \"{_xferOriginSel.OrigName}\" to {dests.Count} view template(s)?",
                    TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) != TaskDialogResult.Yes)
                return;

            // Each property row can carry several parameter ids; collecting them in a set merges
            // ids shared by several rows into one.
            var chosen = new HashSet<ElementId>();
            foreach (var p in props) foreach (var id in p.Ids) chosen.Add(id);

            int ok = 0, failed = 0, skipped = 0;
            var errs = new List<string>();

            // The wait cursor is reset in the outer finally, so it is restored even when the
            // transaction throws.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                using (var t = new Transaction(_doc, "DRABEBEX: View Manager – Template Transfer"))
                {
                    t.Start();
                    View temp = null;
                    try
                    {
                        // The duplicate acts as a scratch template. Marking every parameter except
                        // the chosen ones as non-controlled means ApplyViewTemplateParameters
                        // pushes only the chosen values onto a destination.
                        var tempId = origin.Duplicate(ViewDuplicateOption.Duplicate);
                        temp = _doc.GetElement(tempId) as View;
                        if (temp == null) throw new InvalidOperationException("Cannot create the temporary template.");

                        // Crear una plantilla de trabajo que OBLIGA a que todas las propiedades elegidas
                        // se apliquen desde el Origen: se devuelven a NO controladas en el duplicado.
                        // El resto queda controlado por el duplicado -> intacto en el destino.
                        var nonCtrl = temp.GetTemplateParameterIds().Where(pid => !chosen.Contains(pid)).ToList();
                        temp.SetNonControlledTemplateParameterIds(nonCtrl);

                        foreach (var dr in dests)
                        {
                            try
                            {
                                var dest = _doc.GetElement(dr.Id) as View;
                                // A destination that was deleted or is no longer a template counts
                                // as failed rather than aborting the loop.
                                if (dest == null || !dest.IsTemplate) { failed++; continue; }

                                // Propiedades elegidas que existen en este destino y que el TIPO admite
                                // (las no soportadas, p.ej. el Tipo de Ventana en vistas de planta, se omiten).
                                var destSet = new HashSet<ElementId>(dest.GetTemplateParameterIds());
                                var applicable = chosen.Where(pid => destSet.Contains(pid)).ToList();
                                // For example, if the chosen set has 3 ids and the destination's
                                // template parameters contain none of them, the destination is
                                // counted as skipped and left untouched.
                                if (applicable.Count == 0) { skipped++; continue; }

                                // Devolver a no controladas SÓLO las propiedades aplicables; el resto
                                // mantiene su estado (controladas) y no se toca -> intacto en el destino.
                                var destNonCtrl = new HashSet<ElementId>(dest.GetNonControlledTemplateParameterIds());
                                foreach (var pid in applicable) destNonCtrl.Remove(pid);
                                dest.SetNonControlledTemplateParameterIds(destNonCtrl.ToList());
                                // Applying after the non-controlled list is updated matters: the
                                // applicable parameters must be controlled on the destination, or
                                // the copied values would not be kept by the template.
                                dest.ApplyViewTemplateParameters(temp);
                                ok++;
                            }
                            catch (Exception ex) { failed++; errs.Add(dr.OrigName + ": " + ex.Message); }
                        }
                    }
                    finally
                    {
                        // The temporary template is deleted before Commit, so the committed model
                        // gains no extra view. A failed delete is ignored so the destination
                        // updates are still committed.
                        if (temp != null) { try { _doc.Delete(temp.Id); } catch { } }
                    }
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                // Reaching here means the transaction was disposed without Commit, which Revit
                // rolls back. Every destination is therefore reported as failed, even those
                // counted as ok inside the loop.
                failed = dests.Count; ok = 0;
                errs.Add(ex.Message);
            }
            finally { System.Windows.Input.Mouse.OverrideCursor = null; }

            // Reloads from the model so the template grid shows the values just written.
            LoadTemplatesData();
            ApplyTemplatesFilter();

            SetStatus($"Template Transfer: {ok} template(s) updated" + (skipped > 0 ? $", {skipped} skipped (properties not available for their view type)" : "") + (failed > 0 ? $", {failed} failed" : ""));
            string msg = $"Template Transfer complete.\n{ok} destination template(s) updated.";
            if (skipped > 0) msg += $"\n{skipped} skipped: the selected properties do not exist for their view type.";
            // Only the first 8 error lines are shown, to keep the dialog short; the failed count
            // still covers them all.
            if (failed > 0) msg += $"\n{failed} failed:\n" + string.Join("\n", errs.Take(8));
            ShowMsg(msg);
        }
        /// <summary>
        /// Returns a new list, so callers can add to or filter it without changing _rangeRows.
        /// </summary>
        private List<VmRangeRow> GetCheckedRangeRows()
        {
            return _rangeRows.Where(r => r.IsChecked).ToList();
        }


        // ── Apply ────────────────────────────────────────────
        private bool VmRngHasPending() { return _rangeRows.Any(r => r.IsModified); }

        /// <summary>
        /// Returns early while the footer control has not been built yet, because the row
        /// collections may change before the UI exists.
        /// </summary>
        private void UpdateRangeFooter()
        {
            if (_rngFooter == null) return;
            int total = _rangeRows.Count;
            int sel = _rangeRows.Count(r => r.IsChecked);
            int pend = _rangeRows.Count(r => r.IsModified);
            int ctrl = _rangeRows.Count(r => r.Locked);
            // Template-locked rows are taken out of the unmodified count. For example, 10 views
            // with 3 modified and 2 locked show Unmodified: 5.
            string s = $"Total views: {total} | Selected views: {sel} | Unmodified: {total - pend - ctrl} | Modified: {pend}";
            if (ctrl > 0) s += $" | Controlled by template: {ctrl}";
            _rngFooter.Text = s;
        }

        #region View Range context menu (right-click)

        /// <summary>
        /// Walks up from the clicked element to find the row under the mouse. A click on a column
        /// header, or on empty grid space, clears the menu so none appears.
        /// </summary>
        private void RangeGrid_ContextMenu(object sender, ContextMenuEventArgs e)
        {
            var dep = e.OriginalSource as DependencyObject;
            DataGridRow rowElem = null;
            while (dep != null) { if (dep is System.Windows.Controls.Primitives.DataGridColumnHeader) { _rangeGrid.ContextMenu = null; return; } if (dep is DataGridRow) { rowElem = dep as DataGridRow; break; } dep = VmParent(dep); }
            var row = rowElem?.Item as VmRangeRow;
            if (row == null) { _rangeGrid.ContextMenu = null; return; }

            var cm = VmMenu();
            cm.Items.Add(VmMi("Open View", delegate { OpenRangeRow(row); }));
            cm.Items.Add(new System.Windows.Controls.Separator());
            cm.Items.Add(VmMi("Batch View Change…", delegate { BatchEditViewRange(row); }));
            // The menu is rebuilt on every right-click, so its delegates always capture the row
            // that was clicked.
            _rangeGrid.ContextMenu = cm;
        }

        private void OpenRangeRow(VmRangeRow row)
        {
            if (row == null) return;
            // Sets the active view through a UIApplication built from the document's application.
            // A null result from GetElement or a refused switch surfaces as an exception, which is
            // reported in a message.
            try { new Autodesk.Revit.UI.UIApplication(_doc.Application).ActiveUIDocument.ActiveView = _doc.GetElement(row.Id) as View; }
            catch (Exception ex) { ShowMsg("Cannot open view:\n" + ex.Message); }
        }

        /// <summary>
        /// Batch View Change: aplica el mismo Top/Cut/Bottom/Depth a las vistas chequeadas
        /// (solo a las conocidas; no crea, borra ni renombra vistas).
        /// </summary>
        private void BatchEditViewRange(VmRangeRow only)
        {
            var list = GetCheckedRangeRows();
            // When no checkbox is ticked, the right-clicked row is used on its own, so the menu
            // works without any prior selection.
            if (list.Count == 0 && only != null) list.Add(only);
            if (list.Count == 0) { ShowMsg("Select at least one view (use the checkboxes)."); return; }
            int skipped = list.Count(r => r.Locked);
            // Rows whose view range is controlled by a view template are dropped here and reported
            // only as a count.
            list = list.Where(r => !r.Locked).ToList();   // las controladas por plantilla van en bloque
            if (list.Count == 0) { ShowMsg("The View Range of the selected views is controlled by their view templates."); return; }

            var dlg = new VmBatchRangeDialog(_rngTopItems, _rngCutItems, _rngBotItems, _rngDepthItems, list.Count);
            dlg.Owner = this;
            // Cancelling the dialog leaves every row unchanged.
            if (dlg.ShowDialog() != true) return;

            foreach (var r in list)
            {
                if (dlg.TopLevel != null) r.TopLevel = dlg.TopLevel;
                if (dlg.TopOffset != null) r.TopOffset = dlg.TopOffset;
                if (dlg.CutLevel != null) r.CutLevel = dlg.CutLevel;
                if (dlg.CutOffset != null) r.CutOffset = dlg.CutOffset;
                if (dlg.BotLevel != null) r.BotLevel = dlg.BotLevel;
                if (dlg.BotOffset != null) r.BotOffset = dlg.BotOffset;
                if (dlg.DepthLevel != null) r.DepthLevel = dlg.DepthLevel;
                if (dlg.DepthOffset != null) r.DepthOffset = dlg.DepthOffset;
            }
            // Only the rows change here; nothing reaches the model until ApplyRangeChanges runs
            // inside a transaction.
            ApplyRangeFilter();
            SetStatus($"Batch View Change staged for {list.Count} view(s)" + (skipped > 0 ? $" ({skipped} skipped - controlled by a view template)" : "") + " - click Apply to write it to the model.");
        }

        #endregion

        #region View Range apply

        /// <summary>
        /// Writes one plane of a PlanViewRange, changing only the parts that differ from the
        /// original values recorded on the row.
        /// </summary>
        private void RngWrite(PlanViewRange vr, PlanViewPlane plane, string lvl, string lvl0,
            string off, string off0)
        {
            // A level is written only if its name changed and resolves through _rngLevelIds. A
            // null name is looked up as an empty string, so an unknown or cleared level leaves the
            // plane's level as it was.
            if (lvl != lvl0 && _rngLevelIds.TryGetValue(lvl ?? "", out var lid))
                vr.SetLevelId(plane, lid);
            // Offsets are stored as millimetre text and parsed with the invariant culture. They
            // are divided by 304.8 because Revit's internal length unit is the foot: "1200"
            // becomes about 3.937 feet. Text that does not parse is silently not written.
            if (off != off0 && off != null && double.TryParse(off, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var mm))
                vr.SetOffset(plane, mm / 304.8);
        }

        private void ApplyRangeChanges()
        {
            // Only rows flagged as modified are written; all of them share one transaction.
            var changed = _rangeRows.Where(r => r.IsModified).ToList();
            if (changed.Count == 0) { ShowMsg("No pending modifications."); return; }

            int ok = 0; int fail = 0; var errs = new List<string>();
            using (var t = new Transaction(_doc, "DRABEBEX: View Manager – View Range Apply"))
            {
                t.Start();
                foreach (var r in changed)
                {
                    try
                    {
                        var v = _doc.GetElement(r.Id) as ViewPlan;
                        // A view that is missing or no longer a plan view is recorded as a
                        // failure, and the rest continue.
                        if (v == null) { fail++; errs.Add(r.ViewName + ": the view no longer exists"); continue; }
                        var vr = v.GetViewRange();
                        RngWrite(vr, PlanViewPlane.TopClipPlane, r.TopLevel, r.OrigTopLevel, r.TopOffset, r.OrigTopOffset);
                        RngWrite(vr, PlanViewPlane.CutPlane, r.CutLevel, r.OrigCutLevel, r.CutOffset, r.OrigCutOffset);
                        RngWrite(vr, PlanViewPlane.BottomClipPlane, r.BotLevel, r.OrigBotLevel, r.BotOffset, r.OrigBotOffset);
                        RngWrite(vr, PlanViewPlane.ViewDepthPlane, r.DepthLevel, r.OrigDepthLevel, r.DepthOffset, r.OrigDepthOffset);
                        // The whole range is set at once after all four planes are adjusted. Revit
                        // can reject an invalid plane order here, and that rejection is caught per
                        // view so the other views still commit.
                        v.SetViewRange(vr);
                        ok++;
                    }
                    catch (Exception ex) { fail++; errs.Add(r.ViewName + ": " + ex.Message); }
                }
                t.Commit();
            }
            // Reloading the rows from the model replaces the staged values with what Revit
            // actually stored.
            LoadRangeData(); ApplyRangeFilter();
            SetStatus($"View Range applied: {ok} view(s)" + (fail > 0 ? $", {fail} failed - check Revit's view range rules" : ""));
            if (errs.Count > 0) ShowMsg("Some View Ranges could not be applied (they must respect Revit's view range rules):\n" + string.Join("\n", errs.Take(8)));
        }

        #endregion

        #region Tabs

        /// <summary>
        /// Tab indexes are 0 Views, 1 Templates, 2 Transfer and 3 View Range. Each tab panel and
        /// its button are switched together, then the data for the tab being shown is refreshed.
        /// </summary>
        private void SwitchTab(int idx)
        {
            _tabViews.Visibility = idx == 0 ? Visibility.Visible : Visibility.Collapsed;
            _tabTemplates.Visibility = idx == 1 ? Visibility.Visible : Visibility.Collapsed;
            _tabTransfer.Visibility = idx == 2 ? Visibility.Visible : Visibility.Collapsed;
            _tabRange.Visibility = idx == 3 ? Visibility.Visible : Visibility.Collapsed;
            SetTabActive(_btnTabViews, idx == 0);
            SetTabActive(_btnTabTemplates, idx == 1);
            SetTabActive(_btnTabTransfer, idx == 2);
            SetTabActive(_btnTabRange, idx == 3);
            if (idx == 0) ApplyViewsFilter();
            else if (idx == 1) ApplyTemplatesFilter();
            else if (idx == 2) UpdateXferFooter();
            else if (idx == 3) { if (!VmRngHasPending()) LoadRangeData(); ApplyRangeFilter(); }
        }

        /// <summary>
        /// Uses the same colors and weights as MakeTabBtn, so a tab restyled here looks the same as
        /// one created active or inactive.
        /// </summary>
        private static void SetTabActive(WpfButton btn, bool active)
        {
            btn.Background = active ? Util.Rgb(0, 120, 215) : Util.Rgb(40, 40, 40);
            btn.Foreground = active ? Util.Rgb(220, 220, 220) : Util.Rgb(140, 140, 140);
            btn.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Turns a view-range level id into display text, using a dash for null, invalid or
        /// unresolvable ids.
        /// </summary>
        private static string GetLevelName(Autodesk.Revit.DB.Document doc, ElementId levelId)
        {
            if (levelId == null || levelId == ElementId.InvalidElementId)
                return "—";
            // PlanViewRange special attachment levels are extremely negative ids,
            // so they are checked by value before looking the element up.
            if (levelId.Value == -2000009L) return RNG_BELOW;
            // These fixed ids are mapped to the label constants instead of a level name.
            if (levelId.Value == -2000011L) return RNG_UNLIMITED;
            if (levelId.Value == -2000010L) return RNG_ABOVE;
            var name = doc.GetElement(levelId)?.Name;
            return name ?? "—";
        }

        /// <summary>
        /// Converts feet to millimetres rounded to whole units. For example, 1.0 foot gives 304.8
        /// mm, which prints as "305 mm".
        /// </summary>
        private static string FormatOffset(double offset)
        {
            double mm = offset * 304.8;
            return mm.ToString("0") + " mm";
        }

        private void SetStatus(string msg)
        {
            _statusBar.Text = msg;
        }

        private static void ShowMsg(string msg)
        {
            // Static so that static helpers can also report messages.
            DrabebexMsg.Task("DRABEBEX – View Manager", msg);
        }

        #endregion

        #region WPF Helpers

        /// <summary>
        /// Builds the strip shown above a panel, with a one-pixel bottom border separating it from
        /// the content below.
        /// </summary>
        private static Border MakePanelHeader(string title)
        {
            return new Border
            {
                Background = Util.Rgb(40, 40, 40),
                BorderBrush = Util.Rgb(58, 58, 58),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 6, 8, 6),
                Child = new TextBlock
                {
                    Text = title,
                    Foreground = Util.Rgb(180, 180, 180),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold
                }
            };
        }

        /// <summary>
        /// The active flag only chooses the initial colors and weight; SetTabActive changes them
        /// afterwards.
        /// </summary>
        private static WpfButton MakeTabBtn(string label, bool active)
        {
            return new WpfButton
            {
                Template = SgUi.DarkBtnTemplate(), FocusVisualStyle = null, Content = label, Height = 30, Padding = new Thickness(16, 0, 16, 0),
                Margin = new Thickness(0, 0, 2, 0),
                Background = active ? Util.Rgb(0, 120, 215) : Util.Rgb(40, 40, 40),
                Foreground = active ? Util.Rgb(220, 220, 220) : Util.Rgb(140, 140, 140),
                BorderThickness = new Thickness(0), FontSize = 11,
                FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// The caller supplies the background so different kinds of action can be told apart; the
        /// other colors are fixed.
        /// </summary>
        private static WpfButton MakeToolBtn(string label, SolidColorBrush bg)
        {
            return new WpfButton
            {
                Template = SgUi.DarkBtnTemplate(), FocusVisualStyle = null, Content = label, Height = 26, Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 4, 0),
                Background = bg,
                Foreground = Util.Rgb(220, 220, 220),
                BorderBrush = Util.Rgb(70, 70, 70),
                BorderThickness = new Thickness(1), FontSize = 10,
                FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand
            };
        }

        private static WpfTextBox MakeSearchBox(string placeholder)
        {
            return new WpfTextBox
            {
                Background = Util.Rgb(50, 50, 50),
                Foreground = Util.Rgb(220, 220, 220),
                CaretBrush = Util.Rgb(220, 220, 220),
                BorderBrush = Util.Rgb(60, 60, 60),
                BorderThickness = new Thickness(1), FontSize = 11,
                Height = 26, Padding = new Thickness(6, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Merges the dark resource dictionary and item style so the drop-down list matches the
        /// dark closed box. The first item is preselected.
        /// </summary>
        private static System.Windows.Controls.ComboBox MakeDarkCombo(string[] items)
        {
            var cb = new System.Windows.Controls.ComboBox
            {
                Background = Util.Rgb(50, 50, 50),
                Foreground = Util.Rgb(220, 220, 220),
                BorderBrush = Util.Rgb(60, 60, 60),
                BorderThickness = new Thickness(1),
                FontSize = 11,
                Height = 26,
                Margin = new Thickness(0, 0, 4, 0)
            };
            cb.Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());
            cb.ItemContainerStyle = Util.DarkComboItemStyle(Util.Rgb(50,50,50), Util.Rgb(220,220,220));
            foreach (var it in items) cb.Items.Add(it);
            cb.SelectedIndex = 0;
            return cb;
        }

        /// <summary>
        /// Columns are not generated automatically, so every grid built here needs its columns
        /// added by the caller, for example through AddCheckboxCol.
        /// </summary>
        private static DataGrid BuildDarkDataGrid(bool multiSelect)
        {
            var dg = new DataGrid
            {
                Background = Util.Rgb(28, 28, 28),
                Foreground = Util.Rgb(220, 220, 220),
                RowBackground = Util.Rgb(33, 33, 33),
                AlternatingRowBackground = Util.Rgb(38, 38, 38),
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = Util.Rgb(50, 50, 50),
                BorderBrush = Util.Rgb(60, 60, 60),
                BorderThickness = new Thickness(1),
                ColumnHeaderHeight = 28,
                RowHeight = 24,
                FontSize = 11,
                AutoGenerateColumns = false,
                SelectionMode = multiSelect ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserResizeRows = false,
                IsReadOnly = false,
                Margin = new Thickness(0)
            };

            var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, Util.Rgb(40, 40, 40)));
            headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, Util.Rgb(180, 180, 180)));
            headerStyle.Setters.Add(new Setter(Control.FontSizeProperty, 10.0));
            headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 6, 0)));
            dg.ColumnHeaderStyle = headerStyle;

            var rowStyle = new Style(typeof(DataGridRow));
            // The selected-row background is set through a trigger so it replaces the plain and
            // alternating row backgrounds while a row is selected.
            var selectedTrigger = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Util.Rgb(0, 80, 160)));
            rowStyle.Triggers.Add(selectedTrigger);
            dg.RowStyle = rowStyle;

            return dg;
        }

        /// <summary>
        /// Adds a narrow first column bound to each row's IsChecked property.
        /// </summary>
        private static void AddCheckboxCol(DataGrid dg)
        {
            dg.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "☐",
                Binding = new System.Windows.Data.Binding("IsChecked") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(34),
                CellStyle = VmCellStyle()
            });
        }

        #endregion
    }
}
