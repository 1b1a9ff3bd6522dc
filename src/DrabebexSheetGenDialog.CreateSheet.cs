/*
 * Creates one new Revit sheet for a row and, when a template sheet is given, copies its settings
 * and contents onto it. SgCreateSheet makes the sheet and opens no transaction itself, so the
 * caller must already have one running. It picks the title block, replaces a placeholder sheet and
 * sets the number and name. It then copies parameters, revisions, sheet annotations and schedules,
 * and applies the row's own values last. SgPopulateViewports then looks up the new sheet by row.Id
 * and starts its own transactions, so it has to run after the sheet exists and outside any open
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    internal partial class DrabebexSheetGenDialog : Window
    {
        /// <summary>
        /// Copies each source parameter that is writable and has a value onto the matching target
        /// parameter. Built-in parameters are matched by their BuiltInParameter, and all others by
        /// definition name. Each parameter sits in its own empty catch, so one failing Set does not
        /// stop the rest.
        /// </summary>
        private static void SgCopyParams(Element from, Element to)
        {
            foreach (Parameter p in from.Parameters)
            {
                try
                {
                    // Only the source parameter's read-only flag is checked here; the target's is
                    // checked further down, once it has been found.
                    if (p.IsReadOnly || !p.HasValue) continue;
                    InternalDefinition id = p.Definition as InternalDefinition;
                    if (id != null)
                    {
                        // Sheet number, name and sequence, and the viewport sheet fields, are
                        // skipped so the target keeps its own identity; SgCreateSheet sets the
                        // number and name itself.
                        if (id.BuiltInParameter == BuiltInParameter.SHEET_NUMBER ||
                            id.BuiltInParameter == BuiltInParameter.SHEET_NAME ||
                            id.BuiltInParameter == BuiltInParameter.SHEET_SEQUENCE_NUMBER ||
                            id.BuiltInParameter == BuiltInParameter.VIEWPORT_SHEET_NUMBER ||
                            id.BuiltInParameter == BuiltInParameter.VIEWPORT_SHEET_NAME)
                            continue;
                    }
                    Parameter tp = null;
                    // INVALID marks a shared or project parameter, which can only be found on the
                    // target by its name.
                    if (id != null && id.BuiltInParameter != BuiltInParameter.INVALID)
                        tp = to.get_Parameter(id.BuiltInParameter);
                    else
                        tp = to.LookupParameter(p.Definition.Name);
                    // The Set overload is picked by the source storage type, so a target that
                    // stores a different type is skipped rather than given the wrong kind of
                    // value.
                    if (tp == null || tp.IsReadOnly || tp.StorageType != p.StorageType) continue;
                    // StorageType.None matches no case and copies nothing.
                    switch (p.StorageType)
                    {
                        case StorageType.String: tp.Set(p.AsString()); break;
                        case StorageType.Integer: tp.Set(p.AsInteger()); break;
                        case StorageType.Double: tp.Set(p.AsDouble()); break;
                        case StorageType.ElementId: tp.Set(p.AsElementId()); break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Tries the duplicate options in turn and returns the first new view id. Must run inside
        /// an open transaction; SgPopulateViewports wraps it in TX-A. If every option is refused or
        /// throws, one line goes to the user log and InvalidElementId is returned.
        /// </summary>
        private ElementId SgDuplicateView(View v, System.Text.StringBuilder log, string num)
        {
            // The order runs from the copy with the most content (WithDetailing keeps the view's
            // detailing) down to a dependent view, which is the last resort.
            ViewDuplicateOption[] opts = new ViewDuplicateOption[] { ViewDuplicateOption.WithDetailing, ViewDuplicateOption.Duplicate, ViewDuplicateOption.AsDependent };
            foreach (ViewDuplicateOption opt in opts)
            {
                try
                {
                    bool can = v.CanViewBeDuplicated(opt);
                    SgTrace("      [" + num + "] CanViewBeDuplicated(" + opt.ToString() + ") = " + can + "  for " + SgD(_doc, v.Id));
                    if (!can) continue;
                    Stopwatch sw = Stopwatch.StartNew();
                    SgTrace("      [" + num + "] calling View.Duplicate(" + opt.ToString() + ") ...");
                    ElementId id = v.Duplicate(opt);
                    SgTrace("      [" + num + "] View.Duplicate(" + opt.ToString() + ") returned " + SgD(_doc, id) + " (" + sw.ElapsedMilliseconds + " ms)");
                    return id;
                }
                catch (Exception ex) { SgTraceEx("View.Duplicate(" + opt.ToString() + ") [" + num + "]", ex); continue; }
            }
            log.AppendLine(num + ": view '" + v.Name + "' cannot be duplicated - it was not copied to the new sheet.");
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Collects the sheet-owned elements of the listed classes and copies them onto the new
        /// sheet in one CopyElements call. Transform.Identity keeps them at the same sheet
        /// coordinates. Viewports, title blocks and schedule instances are not in the list; they
        /// are handled elsewhere.
        /// </summary>
        private void SgCopySheetAnnotations(ViewSheet src, ViewSheet ns, bool withClouds, System.Text.StringBuilder log, string num)
        {
            List<ElementId> ids = new List<ElementId>();
            try
            {
                foreach (Element e in new FilteredElementCollector(_doc, src.Id)
                    .WhereElementIsNotElementType().ToList())
                {
                    // Elements with no category are skipped, along with nulls.
                    if (e == null || e.Category == null) continue;
                    // Revision clouds are added only when withClouds is true; SgCreateSheet passes
                    // its CopyRevisions flag here.
                    if (e is TextNote || e is CurveElement || e is FilledRegion ||
                        e is ImageInstance || e is Group || (e is RevisionCloud && withClouds))
                        ids.Add(e.Id);
                }
            }
            catch (Exception ex) { log.AppendLine(num + " (sheet elements): " + ex.Message); return; }
            // With nothing collected, the copy call is not made at all.
            if (ids.Count == 0) return;
            try
            {
                CopyPasteOptions cpo = new CopyPasteOptions();
                // Duplicate type-name clashes during the paste go to SgUseDestTypesHandler.
                cpo.SetDuplicateTypeNamesHandler(new SgUseDestTypesHandler());
                ElementTransformUtils.CopyElements(src, ids, ns, Transform.Identity, cpo);
            }
            catch (Exception ex) { log.AppendLine(num + ": sheet elements not copied - " + ex.Message); }
        }

        /// <summary>
        /// Runs one action in its own named transaction and returns true only when Commit reports
        /// Committed. An exception rolls back a still-started transaction, is traced, goes to the
        /// user log, and gives false. Because each step is separate, a failing step does not undo
        /// the viewport or earlier steps. The callers shown here ignore the return value.
        /// </summary>
        private bool SgTxStep(string num, string what, System.Text.StringBuilder log, System.Action act)
        {
            Stopwatch sw = Stopwatch.StartNew();
            using (Transaction tx = new Transaction(_doc, "DRABEBEX - Sheet Creator: " + what))
            {
                try
                {
                    tx.Start(); SgQuiet(tx);
                    SgTrace("    [" + num + "] STEP '" + what + "' start");
                    act();
                    SgTrace("    [" + num + "] STEP '" + what + "' action finished (" + sw.ElapsedMilliseconds + " ms) -> commit");
                    TransactionStatus st = tx.Commit();
                    SgTrace("    [" + num + "] STEP '" + what + "' commit = " + st.ToString() + " (" + sw.ElapsedMilliseconds + " ms total)");
                    return st == TransactionStatus.Committed;
                }
                catch (Exception ex)
                {
                    // The status is checked before rollback because the exception may come from
                    // Commit, after the transaction has left the Started state. The inner catch
                    // keeps a failed rollback from hiding the original error.
                    try { if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack(); } catch { }
                    SgTraceEx("STEP '" + what + "' [" + num + "]", ex);
                    log.AppendLine(num + " (" + what + "): " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Traces the viewport's parameter names, then copies only Detail Number and Title on
        /// Sheet. It uses the same guards as SgCopyParams, but traces every skip and every failure
        /// so each one can be seen.
        /// </summary>
        private void SgCopyViewportParams(Viewport from, Viewport to, string num)
        {
            // Diagnostika: dump DOSTUPNÝCH parametrov viewportu (read-only diagnostika, nemeni nic v Revit)
            try
            {
                List<string> allNames = new List<string>();
                foreach (Parameter p in from.Parameters)
                    try { allNames.Add(p.Definition.Name); } catch { }
                // The count covers every parameter, while the name list is cut to the first 60 to
                // keep the trace line bounded.
                SgTrace("      [" + num + "] viewport exposes " + allNames.Count + " parameters (NOT copied except the 2 below): " + string.Join(", ", allNames.Take(60).ToArray()));
            }
            catch { }
            foreach (BuiltInParameter bip in new BuiltInParameter[] { BuiltInParameter.VIEWPORT_DETAIL_NUMBER, BuiltInParameter.VIEWPORT_ATTR_SHEET_TITLE })
            {
                try
                {
                    Parameter fp = from.get_Parameter(bip);
                    Parameter tp = to.get_Parameter(bip);
                    if (fp == null || tp == null) { SgTrace("      [" + num + "] param " + bip.ToString() + " not available - skipped"); continue; }
                    if (tp.IsReadOnly || !fp.HasValue) { SgTrace("      [" + num + "] param " + bip.ToString() + " read-only / empty - skipped"); continue; }
                    if (tp.StorageType != fp.StorageType) { SgTrace("      [" + num + "] param " + bip.ToString() + " storage differs - skipped"); continue; }
                    // AsValueString is used only to make the trace text readable; the copy below
                    // uses the typed getters.
                    SgTrace("      [" + num + "] setting " + bip.ToString() + " = '" + fp.AsValueString() + "' ...");
                    switch (fp.StorageType)
                    {
                        case StorageType.String: tp.Set(fp.AsString()); break;
                        case StorageType.Integer: tp.Set(fp.AsInteger()); break;
                        case StorageType.Double: tp.Set(fp.AsDouble()); break;
                        case StorageType.ElementId: tp.Set(fp.AsElementId()); break;
                    }
                    SgTrace("      [" + num + "] " + bip.ToString() + " set");
                }
                catch (Exception ex) { SgTraceEx("viewport param " + bip.ToString() + " [" + num + "]", ex); }
            }
        }

        /// <summary>
        /// Recreates the template sheet's viewports on the new sheet, one viewport at a time.
        /// Legend views are reused as they are. Any other view is first duplicated in TX-A and then
        /// placed in TX-B. After that, the type, label, rotation and parameters are each applied in
        /// their own SgTxStep transaction. A failure at any stage is logged and the loop moves on
        /// to the next viewport.
        /// </summary>
        private void SgPopulateViewports(SgSheetRow row, System.Text.StringBuilder log)
        {
            SgCreateOptions opt = row.Create;
            // With both Populate and Legends off, no viewport could be placed, so the loop is not
            // entered.
            if (opt == null || (!opt.Populate && !opt.Legends))
            {
                SgTrace("  [" + row.Number + "] populate skipped (Populate/Legends off)");
                return;
            }
            if (row.SourceSheetId == null || row.SourceSheetId == ElementId.InvalidElementId)
            {
                SgTrace("  [" + row.Number + "] populate skipped (no template sheet)");
                return;
            }
            ViewSheet src = _doc.GetElement(row.SourceSheetId) as ViewSheet;
            // row.Id must already hold the new sheet's id; SgCreateSheet only returns the sheet,
            // so the caller has to store it.
            ViewSheet ns = _doc.GetElement(row.Id) as ViewSheet;
            if (src == null || ns == null)
            {
                SgTrace("  [" + row.Number + "] populate skipped (template or new sheet not found)");
                return;
            }
            List<ElementId> vpIds = src.GetAllViewports().ToList();
            SgTrace("  [" + row.Number + "] POPULATE from template " + SgD(_doc, src.Id) + " -> new sheet " + SgD(_doc, ns.Id)
                + " | viewports on template: " + vpIds.Count + " | Populate=" + opt.Populate + " Legends=" + opt.Legends);
            int vpIdx = 0;
            foreach (ElementId vid in vpIds)
            {
                vpIdx++;
                // For example, the third of five viewports on row "A101" gives the tag "A101 vp
                // 3/5".
                string tag = row.Number + " vp " + vpIdx + "/" + vpIds.Count;
                Stopwatch vpSw = Stopwatch.StartNew();
                try
                {
                    Viewport vp = _doc.GetElement(vid) as Viewport;
                    if (vp == null) { SgTrace("  [" + tag + "] viewport element not found - skipped"); continue; }
                    View view = _doc.GetElement(vp.ViewId) as View;
                    if (view == null) { SgTrace("  [" + tag + "] view element not found - skipped"); continue; }
                    // The template's box center and viewport type are read before anything
                    // changes. They are later used to place the new viewport at the same sheet
                    // position and to give it the same type.
                    XYZ center = vp.GetBoxCenter();
                    ElementId vpTypeId = vp.GetTypeId();
                    string viewInfo = "";
                    // Each diagnostic read has its own try, so a property that fails for some view
                    // types only leaves its part out of the trace.
                    try { viewInfo = viewInfo + " | template=" + SgD(_doc, view.ViewTemplateId); } catch { }
                    try { ElementId prim = view.GetPrimaryViewId(); viewInfo = viewInfo + " | primary(dependent-of)=" + SgD(_doc, prim); } catch { }
                    try { viewInfo = viewInfo + " | dependents=" + view.GetDependentViewIds().Count; } catch { }
                    try { viewInfo = viewInfo + " | scale=" + view.Scale; } catch { }
                    SgTrace("  [" + tag + "] SOURCE viewport " + SgD(_doc, vid) + " | view " + SgD(_doc, view.Id) + " type=" + view.ViewType + " isTemplate=" + view.IsTemplate + viewInfo
                        + " | viewportType=" + SgD(_doc, vpTypeId) + " | center=(" + center.X.ToString("0.###") + "," + center.Y.ToString("0.###") + ")");

                    ElementId useViewId = ElementId.InvalidElementId;
                    if (view.ViewType == ViewType.Legend)
                    {
                        // A legend is placed by its existing id, since one legend view can appear
                        // on many sheets.
                        if (opt.Legends) { useViewId = view.Id; SgTrace("  [" + tag + "] legend - reused (not duplicated)"); }
                        else SgTrace("  [" + tag + "] legend skipped (Keep Legends off)");
                    }
                    else
                    {
                        if (opt.Populate)
                        {
                            // The duplicate is committed on its own, before placement. If TX-B
                            // later fails, the duplicated view stays in the model without a
                            // viewport.
                            using (Transaction tx = new Transaction(_doc, "DRABEBEX - Sheet Creator: duplicate view"))
                            {
                                try
                                {
                                    tx.Start(); SgQuiet(tx);
                                    SgTrace("  [" + tag + "] TX-A (duplicate view) started");
                                    useViewId = SgDuplicateView(view, log, row.Number);
                                    SgTrace("  [" + tag + "] TX-A commit ... (new view " + SgD(_doc, useViewId) + ")");
                                    TransactionStatus st = tx.Commit();
                                    SgTrace("  [" + tag + "] TX-A commit = " + st.ToString() + " (" + vpSw.ElapsedMilliseconds + " ms since vp start)");
                                    // A commit that did not succeed is treated like a failed
                                    // duplicate, so nothing is placed.
                                    if (st != TransactionStatus.Committed) useViewId = ElementId.InvalidElementId;
                                }
                                catch (Exception ex)
                                {
                                    try { if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack(); } catch { }
                                    useViewId = ElementId.InvalidElementId;
                                    SgTraceEx("TX-A duplicate view [" + tag + "]", ex);
                                    log.AppendLine(row.Number + " (duplicate view '" + view.Name + "'): " + ex.Message);
                                }
                            }
                        }
                        else SgTrace("  [" + tag + "] Populate off - view not placed");
                    }
                    // An invalid id here covers legends off, Populate off, every duplicate option
                    // refused, and a failed TX-A.
                    if (useViewId == ElementId.InvalidElementId) { SgTrace("  [" + tag + "] nothing to place - next"); continue; }

                    ElementId fNew = ElementId.InvalidElementId;
                    using (Transaction tx = new Transaction(_doc, "DRABEBEX - Sheet Creator: place viewport"))
                    {
                        try
                        {
                            tx.Start(); SgQuiet(tx);
                            // If the view cannot be added to the sheet (for example, a non-legend
                            // view that is already on a sheet), the transaction is rolled back and
                            // the viewport is skipped.
                            bool can = Viewport.CanAddViewToSheet(_doc, ns.Id, useViewId);
                            SgTrace("  [" + tag + "] TX-B (create viewport) started | CanAddViewToSheet(" + SgD(_doc, useViewId) + ") = " + can);
                            if (!can) { log.AppendLine(row.Number + ": view '" + view.Name + "' cannot be placed on the new sheet (skipped)."); tx.RollBack(); continue; }
                            SgTrace("  [" + tag + "] calling Viewport.Create ...");
                            // The new viewport is centered on the template's box center, so with
                            // the same title block it lands in the same place.
                            fNew = Viewport.Create(_doc, ns.Id, useViewId, center).Id;
                            SgTrace("  [" + tag + "] Viewport.Create returned " + fNew + " (" + vpSw.ElapsedMilliseconds + " ms since vp start) -> commit (nothing else done in this transaction)");
                            TransactionStatus st = tx.Commit();
                            SgTrace("  [" + tag + "] TX-B commit = " + st.ToString());
                            if (st != TransactionStatus.Committed) { log.AppendLine(row.Number + ": viewport for '" + view.Name + "' was not committed."); fNew = ElementId.InvalidElementId; }
                        }
                        catch (Exception ex)
                        {
                            try { if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack(); } catch { }
                            SgTraceEx("TX-B create viewport [" + tag + "]", ex);
                            log.AppendLine(row.Number + " (viewport '" + view.Name + "'): " + ex.Message);
                        }
                    }
                    // Without a committed viewport, the follow-up steps have nothing to work on.
                    if (fNew == ElementId.InvalidElementId) continue;

                    Viewport newVp0 = _doc.GetElement(fNew) as Viewport;
                    SgTrace("  [" + tag + "] new viewport type now = " + (newVp0 != null ? SgD(_doc, newVp0.GetTypeId()) : "?") + " | wanted = " + SgD(_doc, vpTypeId));
                    // The type is changed only when Viewport.Create gave a different type from the
                    // template's.
                    if (newVp0 != null && newVp0.GetTypeId() != vpTypeId)
                    {
                        // Each step looks the viewport up again by fNew inside its own transaction
                        // instead of reusing the earlier object.
                        SgTxStep(tag, "viewport type", log, () => { Viewport nv = _doc.GetElement(fNew) as Viewport; if (nv != null) nv.ChangeTypeId(vpTypeId); });
                    }
                    SgTxStep(tag, "viewport label offset / line length", log, () =>
                    {
                        Viewport nv = _doc.GetElement(fNew) as Viewport; if (nv == null) return;
                        // The offset and the line length each have their own try, so one failed
                        // setter does not block the other.
                        try { nv.LabelOffset = vp.LabelOffset; } catch { }
                        try { nv.LabelLineLength = vp.LabelLineLength; } catch { }
                    });
                    SgTxStep(tag, "viewport rotation", log, () => { Viewport nv = _doc.GetElement(fNew) as Viewport; if (nv != null) nv.Rotation = vp.Rotation; });
                    SgTxStep(tag, "viewport parameters (Detail Number / Title on Sheet only)", log, () => { Viewport nv = _doc.GetElement(fNew) as Viewport; if (nv != null) SgCopyViewportParams(vp, nv, tag); });
                    SgTrace("  [" + tag + "] DONE (" + vpSw.ElapsedMilliseconds + " ms)");
                }
                catch (Exception ex) { SgTraceEx("populate [" + tag + "]", ex); log.AppendLine(row.Number + " (view): " + ex.Message); }
            }
            SgTrace("  [" + row.Number + "] POPULATE finished");
        }

        /// <summary>
        /// Builds the sheet inside the caller's open transaction and returns it. The title block
        /// comes from the template when there is one, else from the first _titleBlocks entry. If
        /// neither exists, it stays InvalidElementId. The order matters: the placeholder is removed
        /// before the number is set, template content is copied next, and row values are applied
        /// last.
        /// </summary>
        private ViewSheet SgCreateSheet(SgSheetRow row, System.Text.StringBuilder log)
        {
            // When the row has no options, a default object is used that has Legends and Schedules
            // off.
            SgCreateOptions opt = row.Create ?? new SgCreateOptions { Legends = false, Schedules = false };
            ViewSheet src = null;
            if (row.SourceSheetId != null && row.SourceSheetId != ElementId.InvalidElementId)
                src = _doc.GetElement(row.SourceSheetId) as ViewSheet;
            ElementId tb = src != null ? SgTitleBlockTypeId(src) : ElementId.InvalidElementId;
            // Without a template, the first title block in _titleBlocks is used; an empty list
            // leaves tb invalid.
            if (src == null) { SgTitleBlockItem first = _titleBlocks.FirstOrDefault(); if (first != null) tb = first.Id; }
            ViewSheet ns = ViewSheet.Create(_doc, tb);
            if (row.ReplacesPlaceholderId != null && row.ReplacesPlaceholderId != ElementId.InvalidElementId)
            {
                ViewSheet ph = _doc.GetElement(row.ReplacesPlaceholderId) as ViewSheet;
                // The placeholder's parameters are copied first, and the placeholder is deleted
                // even if that copy fails. Deleting it frees its sheet number before the new sheet
                // takes the row's number, since Revit rejects a duplicate sheet number.
                if (ph != null) { try { SgCopyParams(ph, ns); } catch { } _doc.Delete(ph.Id); }
            }
            // The number is trimmed, but the name is assigned as given.
            ns.SheetNumber = row.Number.Trim();
            ns.Name = row.Name;
            if (src != null)
            {
                if (opt.CopyParams)
                {
                    SgCopyParams(src, ns);
                    // Besides the sheet's own parameters, those of the title block instance are
                    // also copied when both sheets have one.
                    FamilyInstance st = SgTitleBlockInstance(src), dt = SgTitleBlockInstance(ns);
                    if (st != null && dt != null) SgCopyParams(st, dt);
                }
                // Revision clouds are copied below only when both Populate and CopyRevisions are
                // on.
                if (opt.CopyRevisions) { try { ns.SetAdditionalRevisionIds(src.GetAdditionalRevisionIds()); } catch { } }
                if (opt.Populate) SgCopySheetAnnotations(src, ns, opt.CopyRevisions, log, row.Number);
                if (opt.Schedules)
                {
                    foreach (ScheduleSheetInstance ssi in new FilteredElementCollector(_doc, src.Id)
                        .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().ToList())
                    {
                        // Title block revision schedules are skipped. Each other schedule is
                        // placed at the same point as on the template.
                        try { if (ssi.IsTitleblockRevisionSchedule) continue; ScheduleSheetInstance.Create(_doc, ns.Id, ssi.ScheduleId, ssi.Point); }
                        catch (Exception ex) { log.AppendLine(row.Number + " (schedule): " + ex.Message); }
                    }
                    try
                    {
                        // The panel schedule Create(Document, ElementId, View) overload is looked
                        // up at run time. When it is not found, mk is null and panel schedules are
                        // skipped without any log entry.
                        System.Reflection.MethodInfo mk = typeof(Autodesk.Revit.DB.Electrical.PanelScheduleSheetInstance)
                            .GetMethod("Create", new Type[] { typeof(Document), typeof(ElementId), typeof(View) });
                        if (mk != null)
                        {
                            foreach (Element pssi in new FilteredElementCollector(_doc, src.Id)
                                .OfClass(typeof(Autodesk.Revit.DB.Electrical.PanelScheduleSheetInstance)).ToList())
                            {
                                try
                                {
                                    System.Reflection.PropertyInfo sidP = pssi.GetType().GetProperty("ScheduleId");
                                    // The schedule id is read by reflection; a missing property or
                                    // an invalid id skips that instance.
                                    ElementId sid = sidP != null ? sidP.GetValue(pssi, null) as ElementId : null;
                                    if (sid == null || sid == ElementId.InvalidElementId) continue;
                                    Element ni = mk.Invoke(null, new object[] { _doc, sid, ns }) as Element;
                                    System.Reflection.PropertyInfo oP = pssi.GetType().GetProperty("Origin");
                                    System.Reflection.PropertyInfo nP = ni != null ? ni.GetType().GetProperty("Origin") : null;
                                    // The template's Origin is copied only when both properties
                                    // exist and the new one is writable. Otherwise the instance
                                    // keeps the position Create gave it.
                                    if (oP != null && nP != null && nP.CanWrite) { try { nP.SetValue(ni, oP.GetValue(pssi, null), null); } catch { } }
                                }
                                catch (Exception ex) { log.AppendLine(row.Number + " (panel schedule): " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message)); }
                            }
                        }
                    }
                    catch { }
                }
            }
            // Row values are applied last, so they override anything copied from the template or
            // placeholder. Empty values are skipped so they do not blank copied values, and any
            // failure on a name is ignored.
            foreach (KeyValuePair<string, string> kv in row.Params)
                if (!string.IsNullOrEmpty(kv.Value)) try { SgSetParam(ns.LookupParameter(kv.Key), kv.Value); } catch { }
            // The sheet is returned with its number, name and copied content, but with no
            // viewports yet; SgPopulateViewports places those later.
            return ns;
        }
    }
}
