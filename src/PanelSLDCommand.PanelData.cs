/*
 * Draws a panel's single line diagram into a drafting view of its own and keeps that view in step
 * with the panel's circuits. DrawCore can first prompt for, add, rename and sync the shared SLD
 * parameters. It then resolves the panel and reads it through ReadPanelData into an SldPanel. It
 * either redraws only the texts, replaces the tracked items, or deletes and recreates the view,
 * inside one transaction. Each drawn view stores a signature, its text ids and an ElementId array
 * "Items" in extensible storage, and the next run compares against these. The static _batch cache
 * carries the view type, text types and per-panel circuit map across the calls of one batch run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using ClosedXML.Excel;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Events;
using Microsoft.Win32;
using DB = Autodesk.Revit.DB;
using WF = System.Windows.Forms;
#pragma warning disable CS8618, CS8625, CS8600, CS8601, CS8602, CS8603, CS8604, CS0219
// ════════════════════════════════════════════════════════════════
// PanelSLDCommand — Panel SLD (single line diagram of a panel), drawn into its own drafting view.
// ════════════════════════════════════════════════════════════════
namespace DRABEBEX
{
    public partial class PanelSLDCommand : IExternalCommand
    {
        /// <summary>
        /// mode 2 takes the panel from the current selection, and any other mode asks the user to
        /// pick one; panelOverride skips both. paramsOnly stops after the parameter step, and batch
        /// sends a skipped panel's reason to LiveMsg instead of a dialog.
        /// </summary>
        internal static Result DrawCore(UIApplication app, ref string message, int mode, bool forceParams, Window owner, bool openView, bool paramsOnly = false,
                               Autodesk.Revit.DB.FamilyInstance panelOverride = null, bool batch = false)
        {
            // Reset first so a caller never reads the LiveMsg or view id left by an earlier call.
            LiveMsg = null; LastViewId = null;
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null) { message = "No active document."; LiveMsg = message; return Result.Failed; }
            var doc = uidoc.Document;
            var elecCatId = new ElementId(BuiltInCategory.OST_ElectricalEquipment);
            LoadSldNames();      // the chosen names win even in another session

            // Shared parameters are required. If something's missing (or the prompt is forced), pick WHICH to add.
            CableConduitCommand.LoadConfig();
            bool dp = forceParams;
            var sldStat = ParamStatus(doc);
            // The prompt opens when forced, or when it is not switched off, has not been shown
            // this session, and any ParamStatus entry is below 2.
            if (dp || (!_sldAskOff && !_askedThisSession && sldStat.Any(x => x < 2)))
            {
                // Set before the dialog opens, so cancelling still counts as asked for the rest of
                // the session.
                _askedThisSession = true;
                // names of the parameters already bound in this model
                var knownNames = new HashSet<string>(StringComparer.Ordinal);
                // Any error while iterating is swallowed and leaves the set partial; the set later
                // decides whether a renamed parameter needs a derived GUID.
                try { DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator(); while (it.MoveNext()) { string nm = it.Key != null ? it.Key.Name : null; if (!string.IsNullOrEmpty(nm)) knownNames.Add(nm); } } catch { }
                var w = new SldParamsWindow(SLD_PARAMS, sldStat, knownNames);
                if (owner != null) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
                w.Topmost = true; w.ShowDialog();
                // Cancel returns before any typed names are applied or saved.
                if (w.Choice == SldParamChoice.Cancel) return Result.Cancelled;
                ApplyTypedNames(w.Names);
                if (w.Choice == SldParamChoice.DontAsk) _sldAskOff = true;
                // Saved for every choice but Cancel, so DontAsk and the typed names persist.
                SaveSldNames();
                int copied = 0, removed = 0, syncCables = 0;
                if (w.Choice == SldParamChoice.Add)
                {
                    var toAdd = new List<SldParamDef>();
                    var copies = new List<KeyValuePair<string, SldParamDef>>();  // old name → new def, for renamed params
                    foreach (int i in w.Selected) { SldParamDef d = SLD_PARAMS[i]; string renamed;
                        // RenamedFrom maps a selected index to the parameter's old name; that pair
                        // goes into copies so the old values can be moved over.
                        if (w.RenamedFrom.TryGetValue(i, out renamed))
                        {
                            // a renamed param whose new name isn't bound in this model yet gets a GUID derived from its own and the new name
                            if (!knownNames.Contains(d.Name)) d = new SldParamDef(d.Name, DerivedGuid(d.Guid, d.Name), d.Desc, d.Example, d.Equip, d.Circuit, d.YesNo){ DefaultName = d.DefaultName };
                            copies.Add(new KeyValuePair<string, SldParamDef>(renamed, d));
                        }
                        toAdd.Add(d); }
                    // AddParams returns the names it could not add; those are left out of the
                    // value copy and the circuit sync below.
                    var failed = AddParams(doc, toAdd);
                    if (copies.Count > 0)
                    {
                        // copy the values of the old parameters into the added ones, then delete the old ones that are no SLD parameter anymore
                        var survivors = copies.Where(c => !failed.Contains(c.Value.Name)).ToList();
                        copied = CopyParamValues(doc, survivors);
                        // Old names are deduplicated case-insensitively, and any name still used
                        // by an SLD parameter is kept. So if a parameter was renamed away from a
                        // name that another SLD parameter now uses, that name is not deleted.
                        var losers = survivors.Select(c => c.Key).Distinct(StringComparer.OrdinalIgnoreCase).Where(o => !SLD_PARAMS.Any(d => d.Name.Equals(o, StringComparison.OrdinalIgnoreCase))).ToList();
                        removed = DeleteParamsByName(doc, losers);
                    }
                    // A sync error is ignored, so the parameters stay added even if the circuit
                    // elements were not updated.
                    try { syncCables = SyncCircuitParamsToElements(doc, toAdd.Where(d => !failed.Contains(d.Name)).ToList()); } catch { }
                    if (failed.Count > 0)
                    {
                        DrabebexMsg.Task("DRABEBEX – SLD parameters", "Could not add: " + string.Join(", ", failed) + "\n\nThe others were added." + (string.IsNullOrEmpty(LastSldError) ? "" : "\n\nReason: " + LastSldError));
                        // A partial failure ends the command here with Succeeded, without drawing,
                        // even when paramsOnly is false.
                        return Result.Succeeded;
                    }
                }
                // Each count clause is appended only when its count is above zero.
                LiveMsg = "SLD parameters saved." + (copied > 0 ? "  " + copied + " value(s) copied to the renamed parameter(s)." : "") + (removed > 0 ? "  " + removed + " old parameter(s) deleted." : "") + (syncCables > 0 ? "  " + syncCables + " value(s) copied to the circuit elements." : "");
            }
            if (paramsOnly) return Result.Succeeded;

            // mode: 2 = selected element, otherwise the panel is picked.
            DB.FamilyInstance panel = panelOverride;
            // The first selected element that is a FamilyInstance in Electrical Equipment wins;
            // other selected elements are ignored.
            if (panel == null && mode == 2)
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                    if (doc.GetElement(id) is DB.FamilyInstance fi && fi.Category != null && fi.Category.Id == elecCatId) { panel = fi; break; }

            // In mode 2 an empty or wrong selection cancels instead of falling back to picking.
            if (panel == null && mode == 2) { LiveMsg = "Select a panel (Electrical Equipment) in Revit first."; return Result.Cancelled; }
            if (panel == null)
            {
                Reference r;
                // ESC makes PickObject throw OperationCanceledException, which is turned into
                // Cancelled.
                try { r = uidoc.Selection.PickObject(ObjectType.Element, new PanelPickFilter(elecCatId), "Pick the panel to draw its single line diagram — ESC to stop"); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                panel = doc.GetElement(r) as DB.FamilyInstance;
            }
            if (panel == null) return Result.Cancelled;

            // ---------- read the panel ----------
            string skipMsg;
            // A null result means the panel is skipped, for example "\"LP-1\" has no circuits",
            // shown here as "Panel \"LP-1\" has no circuits.".
            SldPanel p = ReadPanelData(doc, panel, elecCatId, out skipMsg);
            if (p == null)
            {
                // In a batch no dialog is shown, so the run can go on to the next panel.
                if (batch) LiveMsg = skipMsg; else DrabebexMsg.Task("DRABEBEX – Panel SLD", "Panel " + skipMsg + ".");
                return Result.Cancelled;
            }
            // drafting view type and text type — looked up once per batch
            ViewFamilyType sldVft = _batch != null && _batch.Vft != null ? _batch.Vft : new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(vt => vt.ViewFamily == ViewFamily.Drafting);
            if (_batch != null && sldVft != null) _batch.Vft = sldVft;
            if (sldVft == null) { DrabebexMsg.Task("DRABEBEX – Panel SLD", "No Drafting View type found."); return Result.Cancelled; }
            // Likewise the first TextNoteType found is the base text type, cached for the batch.
            TextNoteType sldTxt = _batch != null && _batch.Tnt != null ? _batch.Tnt : new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault();
            if (_batch != null && sldTxt != null) _batch.Tnt = sldTxt;
            if (sldTxt == null) { DrabebexMsg.Task("DRABEBEX – Panel SLD", "No Text Note type found."); return Result.Cancelled; }

            // ---------- locate any drawn view of this panel ----------
            string sig = SldSignature(p);
            // No existing view gives a new view. An unchanged signature redraws the texts only. A
            // changed signature with tracked items deletes only those items, and without them the
            // whole view is replaced.
            var existing = FindSldView(doc, panel);
            bool textOnly = false, needsRebuild = false, destructive = false;  // destructive: only the tracked items are deleted, the view stays
            var oldIds = existing != null ? ReadSldItemIds(existing) : new List<ElementId>();
            var oldTextSet = new HashSet<ElementId>(existing != null ? ReadSldTextIds(existing) : new List<ElementId>());           // the texts saved by the last draw
            if (existing != null)
            {
                // same circuits: only the texts are redrawn
                if (ReadSldSig(existing) == sig) { textOnly = true; }
                else
                {
                    // Ask returns the index of the pressed button; anything other than 0 ("Yes")
                    // cancels.
                    if (DrabebexMsg.Ask("DRABEBEX - Panel SLD", "The circuits of this panel changed since the diagram was drawn.",
                        oldIds.Count > 0 ? "Redraw the diagram?\n(Only what DRABEBEX drew in the view is replaced - anything you added by hand stays, and the view keeps its place on its sheet.)"
                                         : "Delete the old diagram view and draw a new one?\n(The old view is deleted, so anything added or moved by hand in it is lost, and it leaves any sheet it was placed on.)",
                        DrabebexMsgKind.Question, new[] { "Yes", "No" }) != 0)
                        return Result.Cancelled;
                    needsRebuild = true;
                    destructive = oldIds.Count > 0;
                }
            }

            // leave the view being replaced (it's deleted below): if it's the current view, activate another one first
            string oldName = null;
            // Only the whole-view replacement path comes here; keeping the old name lets the new
            // view take it back.
            if (needsRebuild && !destructive && existing != null)
            {
                oldName = existing.Name;
                try
                {
                    if (uidoc.ActiveView != null && uidoc.ActiveView.Id == existing.Id)
                    {
                        ElementId keep = ElementId.InvalidElementId;
                        foreach (UIView v in uidoc.GetOpenUIViews()) { if (v.ViewId != existing.Id) { keep = v.ViewId; break; } }
                        // Falls back to the first open view that is not the one being replaced,
                        // then to the first non-template plan view. If neither exists the active
                        // view stays, and the delete below may fail.
                        if (keep == ElementId.InvalidElementId) { var vp = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().FirstOrDefault(vpl => !vpl.IsTemplate); if (vp != null) keep = vp.Id; }
                        if (keep != ElementId.InvalidElementId) { var kv = doc.GetElement(keep) as DB.View; if (kv != null) uidoc.ActiveView = kv; }
                    }
                }
                catch { }
            }

            // ---------- draw ----------
            using (Transaction tx = new Transaction(doc, "DRABEBEX – Panel SLD"))
            {
                // The warnings preprocessor has to be set before Start; if setting it throws, the
                // draw still goes on without it.
                try { FailureHandlingOptions o = tx.GetFailureHandlingOptions(); o.SetFailuresPreprocessor(new SuppressAllWarningsPreprocessor()); tx.SetFailureHandlingOptions(o); } catch { }
                tx.Start();
                try
                {
                    ViewDrafting view;
                    if (needsRebuild && existing != null && !destructive)
                    {
                        bool deleted = false;
                        try { doc.Delete(existing.Id); deleted = true; } catch { }
                        // If the delete threw, existing stays set and the branch below clears
                        // every element owned by the view instead.
                        if (deleted) existing = null;
                    }
                    if (existing != null)
                    {
                        view = existing;
                        var kill = new List<ElementId>();
                        // Destructive redraw removes only the tracked ids that still exist, so
                        // hand-added elements survive.
                        if (needsRebuild && destructive) kill.AddRange(oldIds.Where(iid => doc.GetElement(iid) != null));
                        else if (needsRebuild)
                            kill.AddRange(new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElements().Where(el => el.OwnerViewId == view.Id).Select(el => el.Id));  // the old view could not be deleted: everything in it goes
                        else foreach (ElementId iid in ReadSldTextIds(existing)) if (doc.GetElement(iid) != null) kill.Add(iid);
                        // Bulk delete first; if it throws, each id is deleted alone so one failing
                        // element does not block the rest.
                        if (kill.Count > 0) { try { doc.Delete(kill); } catch { foreach (ElementId iid in kill) try { if (doc.GetElement(iid) != null) doc.Delete(iid); } catch { } } }
                    }
                    else
                    {
                        view = ViewDrafting.Create(doc, sldVft.Id);
                        // The name comes from the replaced view if there was one, else "SLD - "
                        // plus the cleaned panel name, passed through UniqueViewName.
                        view.Name = UniqueViewName(doc, !string.IsNullOrWhiteSpace(oldName) ? oldName : "SLD - " + Clean(p.Name));
                    }


                    // The text size is in paper feet, so scaling it gives the model height, for
                    // example 0.0078 ft at scale 100 gives 0.78 ft.
                    double heightPipe = sldTxt.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble() * view.Scale;  // text size × view scale
                    ElementId textT, textBig, textName;
                    // The three text type ids are cached together, so the batch reuse always
                    // restores all three.
                    if (_batch != null && _batch.TextT != null) { textT = _batch.TextT; textBig = _batch.TextBig; textName = _batch.TextName; }
                    else
                    {
                        TextNoteType st = SldTextType(doc, sldTxt);
                        textT = st.Id; textBig = LargeTextType(doc, st).Id; textName = PanelNameTextType(doc, st).Id;
                        if (_batch != null) { _batch.TextT = textT; _batch.TextBig = textBig; _batch.TextName = textName; }
                    }
                    // TextOnly makes the sketch add texts only; Flip takes SldUp.
                    var sk = new Sketch(doc, view, textT, textBig, heightPipe, textName) { TextOnly = textOnly, Flip = SldUp };
                    sk.Draw(p);
                    // Stores the panel's UniqueId, the signature and the new text ids on the view,
                    // which the next run compares against.
                    WriteSldMeta(view, panel.UniqueId, sig, sk.TextIds);
                    var trackedIds = new List<ElementId>();
                    // In a text-only pass the kept shapes are the old tracked ids that were not
                    // texts, and the new texts are added to them.
                    if (textOnly)
                        trackedIds.AddRange(oldIds.Where(iid => !oldTextSet.Contains(iid)));  // the shapes kept from the last draw
                    else
                        trackedIds.AddRange(sk.ShapeIds);
                    trackedIds.AddRange(sk.TextIds);
                    // Skipped when a text-only pass finds no tracked list. Writing only texts
                    // there would make a later changed-circuit run delete just the texts and keep
                    // the old shapes.
                    if (!textOnly || oldIds.Count > 0) WriteSldItems(view, trackedIds);
                    tx.Commit();
                    LastViewId = view.Id;
                    if (openView) uidoc.ActiveView = view;
                    LiveMsg = "Drawn: " + view.Name;
                }
                catch (Exception ex)
                {
                    // Rollback undoes any view deletion and partial drawing; message gets the
                    // exception type, its text and at most six trimmed stack lines.
                    tx.RollBack();
                    var lines = (ex.StackTrace ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Take(6);
                    message = ex.GetType().Name + ": " + ex.Message + "\n" + string.Join("\n", lines.Select(l => l.Trim()));
                    return Result.Failed;
                }
            }
            return Result.Succeeded;
        }

        // ---------- one panel's data ----------
        static SldPanel ReadPanelData(Document doc, DB.FamilyInstance panel, ElementId elecCatId, out string skipMsg)
        {
            skipMsg = null;
            // Builds the SldPanel from the circuits fed by the panel, its feeder or main, its
            // source, info and metering.
            var r = new SldPanel { Name = PanelName(panel) };

            // Outgoing lines = the circuits fed by this panel. A batch pass (Draw All) hands over this panel's systems pre-mapped once per run.
            IEnumerable<Autodesk.Revit.DB.Electrical.ElectricalSystem> outOfThis =
                (_batch != null && _batch.Systems != null)
                    ? (_batch.Systems.TryGetValue(panel.Id, out List<Autodesk.Revit.DB.Electrical.ElectricalSystem> mine) ? mine : new Autodesk.Revit.DB.Electrical.ElectricalSystem[0])
                    : new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem)).Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>()
                        .Where(sys => sys.BaseEquipment != null && sys.BaseEquipment.Id == panel.Id && sys.Category != null && sys.Category.Name == "Power Circuits");
            // Circuits are ordered by Sequence, then by SldMark, and this order fixes the order of
            // the outgoing lines.
            List<Autodesk.Revit.DB.Electrical.ElectricalSystem> panelCircuits = outOfThis
                .OrderBy(Sequence)
                .ThenBy(SldMark).ToList();
            // A panel with no circuits returns null, which DrawCore reports with skipMsg.
            if (panelCircuits.Count == 0) { skipMsg = "\"" + r.Name + "\" has no circuits"; return null; }

            // circuits with the same key share one line; a group shows its summed power
            IEnumerable<IGrouping<string, SldFeeder>> lineGroups = panelCircuits.Select(sys => ReadFeeder(sys, elecCatId)).ToList()
                .GroupBy(FeederKey);
            foreach (IGrouping<string, SldFeeder> grp in lineGroups)
            {
                // The first circuit of a group stands for the whole line.
                SldFeeder line = grp.First();
                line.Count = grp.Count();
                if (line.Count > 1)
                {
                    double va = grp.Sum(f => f.Va);
                    // Power is replaced only for merged lines with a positive sum, for example
                    // three circuits of 1500 VA give Num(4.5) followed by " KVA".
                    if (va > 0) line.Power = Num(va / 1000) + " KVA";
                }
                r.Outgoing.Add(line);
            }

            // incoming: the circuit feeding this panel, else the panel's own main
            Autodesk.Revit.DB.Electrical.ElectricalSystem feeder = FindFeeder(doc, panel);
            if (feeder != null)
            {
                r.Incoming = ReadFeeder(feeder, elecCatId);
                try
                {
                    // Empty trip and frame values on the incoming feeder are filled from the
                    // panel's main, each only when its SldShow flag is on.
                    if (string.IsNullOrEmpty(r.Incoming.At) && SldShow.Get("MAt"))
                    {
                        double rating = MainRating(panel);
                        string mainType = SldShow.Get("MType") ? Str(panel.LookupParameter(P_MAIN_TYPE)) : "";
                        // For example a rating of 225 with main type "MCCB" gives "225A (MCCB)"; a
                        // rating of 0 or less leaves At empty.
                        if (rating > 0) r.Incoming.At = Num(rating) + "A" + (mainType.Length > 0 ? " (" + mainType + ")" : "");
                    }
                    if (string.IsNullOrEmpty(r.Incoming.Af) && SldShow.Get("MAf"))
                        r.Incoming.Af = WithUnit(Str(panel.LookupParameter(P_MAIN_AF)), "A");
                }
                catch { }
                if (feeder.BaseEquipment != null) r.Source = PanelName(feeder.BaseEquipment);
            }
            else r.Incoming = ReadMain(panel);
            // When neither a feeding circuit nor its base equipment gives a source, the "Supply
            // From" parameter is used.
            if (string.IsNullOrEmpty(r.Source)) r.Source = Str(panel.LookupParameter("Supply From"));
            string sc = ReadNative(panel, N_SC, P_MAIN_SC, " KA", 0.001);
            // The panel's value fills Sc only when the incoming line has none; ReadMain may return
            // null, which is checked first.
            if (r.Incoming != null && r.Incoming.Sc.Length == 0) r.Incoming.Sc = sc;
            r.Info = InfoText(panel, r.Name, sc);
            ReadMetering(panel, r);
            return r;
        }

        // ---------- helper: get (or create) the SLD items schema/field ----------
        static Schema GetSldItemsSchema()
        {
            // A schema with a given GUID can only be built once per session, so an existing one is
            // reused.
            Schema schema = Schema.Lookup(SldItemsSchemaGuid);
            if (schema != null) return schema;
            var sb = new SchemaBuilder(SldItemsSchemaGuid);
            sb.SetSchemaName("DRABEBEXPanelSldItems");
            // Public read and write access, so the entity can be read and written outside this
            // schema's vendor.
            sb.SetReadAccessLevel(AccessLevel.Public); sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.AddArrayField("Items", typeof(ElementId));
            return sb.Finish();
        }

        // ---------- helpers: read/write tracked ElementIds ----------
        static IList<ElementId> ReadSldItemIds(DB.View v)
        {
            try
            {
                Entity e = v.GetEntity(GetSldItemsSchema());
                // Any missing entity or error yields an empty list, which DrawCore treats as a
                // view with no tracked items.
                if (e != null && e.IsValid()) return e.Get<IList<ElementId>>("Items");
            }
            catch { }
            return new List<ElementId>();
        }

        /// <summary>
        /// Replaces the view's whole Items entity; errors are swallowed, so a failed write leaves
        /// the view without a tracked list.
        /// </summary>
        static void WriteSldItems(DB.View v, IList<ElementId> ids)
        {
            try
            {
                Entity e = new Entity(GetSldItemsSchema());
                e.Set<IList<ElementId>>("Items", ids);
                v.SetEntity(e);
            }
            catch { }
        }

        // ---------- size a panel's diagram (vertical extent drives the viewport scale) ----------
        static void SldExtent(SldPanel p, out double w, out double h)
        {
            // The bus gets 2.5 units per outgoing line plus one, at least 10, for example 5 lines
            // give 15 and 2 lines give 10; the width adds 2.
            double bus = Math.Max((p.Outgoing.Count + 1) * 2.5, 10);
            w = bus + 2;
            int max = 1;
            // max starts at 1, so an empty or one-line label still reserves one line of height.
            foreach (SldFeeder f in p.Outgoing) max = Math.Max(max, LineCount(LabelText(f)));
            // For example, with labels of at most 4 lines the height is TopExt + SldDrop(p) + 0.9
            // + 4 × LinePitch + 0.3.
            h = TopExt + SldDrop(p) + 0.9 + max * LinePitch + 0.3;
        }
    }

}
