/*
 * Runs one circuit-assignment request inside Revit's API context for a modeless window. The window
 * fills the public properties and raises the external event, and Revit then calls Execute. Execute
 * takes one of two paths. The SPARE / SPACE path hands the request to DrabebexCircuitCell. The
 * normal path builds or reuses a power circuit on the chosen panel and writes a label parameter;
 * it then moves the circuit into the resolved schedule slot, locks it, and rewrites the label from
 * the board layout. Document changes are split across separate transactions for create, move and
 * label. The outcome lands in LastSuccess and LastResultMsg and is queued to the window's UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DRABEBEX
{
    /// <summary>
    /// Revit calls Execute on its API thread after the window raises the matching external event,
    /// so every input property must be set before that raise.
    /// </summary>
    internal class AssignCircuitExternalEventHandler : IExternalEventHandler
    {
        // Shared parameter that receives the circuit number.
        public static string ParamName = "DRABEBEX - CIRCUIT NUMBER";

        /// <summary>
        /// Target for ShowResult; while this is null, results are still stored in LastSuccess and
        /// LastResultMsg but nothing is shown.
        /// </summary>
        internal AssignCircuitModelessWindow _window;

        /// <summary>
        /// The UIApplication passed to Execute is what is actually used, not this property.
        /// </summary>
        public UIApplication App            { get; set; }
        /// <summary>
        /// The panel is used only through its Id and Name; only the SPARE path checks it for null
        /// before use.
        /// </summary>
        public FamilyInstance ChosenPanel   { get; set; }
        /// <summary>
        /// Fed to ResolveSlot and to every phase-label routine; it may name a slot or be a plain
        /// name that resolves to no slot.
        /// </summary>
        public string CircuitNumber         { get; set; }
        public bool   AddPhaseLabel         { get; set; }
        /// <summary>
        /// When true, no label parameter is written at all, including the final schedule-based
        /// label.
        /// </summary>
        public bool   SkipParam             { get; set; }
        /// <summary>
        /// A null list is treated as empty; ids whose elements no longer exist are dropped.
        /// </summary>
        public List<ElementId> SelectedIds  { get; set; }

        // Non-null, non-empty → run the SPARE / SPACE path instead of the normal
        // move/lock/label path.
        public string SpareText { get; set; }

        /// <summary>
        /// These two are reset at the start of every Execute and read by ShowResult when the queued
        /// UI call runs.
        /// </summary>
        public string LastResultMsg { get; private set; }
        public bool   LastSuccess   { get; private set; }

        /// <summary>
        /// The name Revit reports for this handler.
        /// </summary>
        public string GetName() => "DRABEBEX AssignCircuit";

        public void Execute(UIApplication app)
        {
            // Cleared first so any early exit leaves a failed, empty result rather than the
            // previous run's values.
            LastSuccess   = false;
            LastResultMsg = "";

            // ── Re-resolve the document at execute time ──────────────────
            // Rebind to the app's currently active UI doc.
            UIDocument actUidoc = app.ActiveUIDocument;
            Document doc = actUidoc?.Document;
            // Without an open document the method returns before ShowResult, so the window
            // receives no update for this run.
            if (doc == null) return;

            // ── SPARE / SPACE path ──────────────────────────────────
            // Runs instead of the normal circuit path when a SPARE or SPACE
            // request is set.
            if (!string.IsNullOrEmpty(SpareText))
            {
                // The request is copied and cleared before any work, so even a throw during
                // parsing or placement leaves the next Execute on the normal path.
                string sreq = SpareText;
                SpareText = null;   // one-shot — never linger into the next confirm
                try
                {
                    // A null panel or an unparsable request both give the warning message, with
                    // LastSuccess still false from the reset.
                    if (ChosenPanel != null &&
                        DrabebexCircuitCell.TryParseSpareRequest(sreq,
                            out bool isSpace, out List<int> sslots, out bool erDbl))
                    {
                        // No transaction is opened here; the document, panel id, parsed slots and
                        // flags go straight to PlaceSpareSpace, which returns both the message and
                        // the success flag.
                        LastResultMsg = DrabebexCircuitCell.PlaceSpareSpace(
                            doc, ChosenPanel.Id, isSpace, sslots, erDbl, out bool sok);
                        LastSuccess   = sok;
                    }
                    else
                        LastResultMsg = "⚠  Could not read the SPARE / SPACE request.";
                }
                catch (Exception sex)
                {
                    // The exception type name is kept in front of the message so the window shows
                    // what kind of failure occurred.
                    LastResultMsg = sex.GetType().Name + ": " + sex.Message;
                }
                ShowResult();
                return;
            }

            try
            {
                // Stale ids resolve to null in GetElement and are filtered out here.
                var elements = (SelectedIds ?? new List<ElementId>())
                               .Select(id => doc.GetElement(id))
                               .Where(e => e != null)
                               .ToList();

                // Stopping here means no transaction is ever started for an empty selection.
                if (elements.Count == 0)
                {
                    LastResultMsg = "No elements selected.";
                    ShowResult();
                    return;
                }

                // ── Resolve the target slot ──────────────────────────────
                // Done before anything in the document is changed.
                bool slotHasTarget = DrabebexCircuitCell.ResolveSlot(
                    doc, ChosenPanel.Id, CircuitNumber,
                    out int targetSlot, out bool slotUnresolved,
                    out string resolveErr);

                // Provisional label written during creation: the multi-phase form only when
                // requested and the number resolved to a slot, otherwise the raw CircuitNumber. It
                // may be replaced later by a layout-based label.
                string phaseLabel = (AddPhaseLabel && !slotUnresolved)
                                    ? GetPhaseLabel(CircuitNumber) : CircuitNumber;
    
                ElectricalSystem circuit = null;
                // Stays InvalidElementId when no circuit comes out of the first transaction; the
                // later re-fetches key on it.
                ElementId createdId = ElementId.InvalidElementId;
                bool reused = false;
    
                // First transaction: filter, reuse or create, panel assignment and the first label
                // write, committed together or rolled back together.
                using (Transaction tx = new Transaction(doc, "DRABEBEX - Create Circuit"))
                {
                    tx.Start();
    
                    // Only family instances with at least one electrical-domain connector are
                    // kept; other selected elements are ignored without a message.
                    var fis = elements.OfType<FamilyInstance>()
                              .Where(fi => fi.MEPModel?.ConnectorManager != null &&
                                           fi.MEPModel.ConnectorManager.Connectors
                                               .Cast<Connector>().Any(
                                                   c => c.Domain == Domain.DomainElectrical))
                              .ToList();
    
                    if (fis.Count == 0)
                    {
                        // The transaction is already started, so it must be rolled back before
                        // returning.
                        tx.RollBack();
                        LastResultMsg = "No selected elements have electrical connectors.";
                        ShowResult();
                        return;
                    }

                    // ── Reuse an existing circuit on this panel? ─────────
                    // Reused only when every selected element is already on
                    // one common circuit of this panel.
                    List<ElectricalSystem> onCkts = GetCircuitsOf(fis[0])
                        .Where(es => es.BaseEquipment?.Id == ChosenPanel.Id)
                        .ToList();
                    // Only count element ids that can be read from the circuit.
                    if (onCkts.Count > 0)
                    {
                        // Picks the panel circuit holding the most selected elements. Example:
                        // with 3 selected, circuit A holding 2 and B holding 3, B wins and is
                        // reused. If the best holds only 2, a new circuit is created. Candidates
                        // come only from the first element's circuits, and on equal counts the
                        // first circuit keeps the lead because the comparison is strict.
                        ElectricalSystem best = null;
                        int bestHits = 0;
                        foreach (var es in onCkts)
                        {
                            // Member ids are compared as long values through EidVal so the set
                            // lookup is by number.
                            HashSet<long> esIds = new HashSet<long>();
                            try
                            {
                                if (es.Elements != null)
                                    foreach (Element m in es.Elements)
                                        if (m != null) esIds.Add(EidVal(m.Id));
                            }
                            catch { }
                            // Counts selected elements whose id appears among this circuit's
                            // members.
                            int hits = fis.Count(fi => esIds.Contains(EidVal(fi.Id)));
                            if (hits > bestHits) { best = es; bestHits = hits; }
                        }
                        if (best != null && bestHits == fis.Count)
                        {
                            circuit = best;
                            reused  = true;
                        }
                    }
                    
                    if (!reused)
                    {
                        // Fresh circuit. A failure rolls back and reports a
                        // readable error.
                        try
                        {
                            // All filtered ids go into one power circuit; an exception from Create
                            // or from SelectPanel lands in the catch below and undoes the whole
                            // transaction.
                            circuit = ElectricalSystem.Create(doc,
                                fis.Select(fi => fi.Id).ToList(),
                                ElectricalSystemType.PowerCircuit);
                    
                            if (circuit != null)
                            {
                                // A failed panel assignment rolls back like a failed create
                                // and reports the error.
                                circuit.SelectPanel(ChosenPanel);
                            }
                        }
                        catch (Exception exCreate)
                        {
                            tx.RollBack();
                            LastResultMsg = "Circuit create error: " + exCreate.Message;
                            ShowResult();
                            return;
                        }
                    }

                    // A null result from Create is not treated as an error: the label writes are
                    // skipped and the transaction still commits.
                    if (circuit != null)
                    {
                        createdId = circuit.Id;

                        if (!SkipParam)
                        {
                            // The label goes on the circuit and on each member element;
                            // TryWriteParam skips any element without a writable text parameter of
                            // that name.
                            TryWriteParam(circuit, phaseLabel);
                            try
                            {
                                if (circuit.Elements != null)
                                    foreach (Element m in circuit.Elements)
                                        if (m != null) TryWriteParam(m, phaseLabel);
                            }
                            catch { }
                        }
                    }

                    tx.Commit();
                }

                // Re-fetch the committed circuit by Id.
                if (createdId != ElementId.InvalidElementId)
                    circuit = doc.GetElement(createdId) as ElectricalSystem;

                // ── Move into the schedule slot ───────────────────────────
                bool slotMoved = false;
                // Holds the reason text appended to the result message when the move does not
                // happen.
                string slotMoveMsg = "not reached";
                // Slot moves are attempted only when ResolveSlot produced a target slot.
                if (circuit != null && slotHasTarget)
                {
                    // The requested slot is copied before the schedule is read, so the target
                    // stays the one resolved before the circuit was created.
                    int preMoveTarget = targetSlot;
                    using (Transaction ptx = new Transaction(doc,
                               "DRABEBEX - Move Circuit Slot"))
                    {
                        ptx.Start();
                        // Regenerate runs inside the new transaction so the schedule reflects the
                        // circuit committed above before any cell is read.
                        doc.Regenerate();

                        try
                        {
                            // The first panel schedule view whose panel is the chosen one; without
                            // such a view nothing moves and the transaction rolls back with "not
                            // reached".
                            PanelScheduleView view = new FilteredElementCollector(doc)
                                .OfClass(typeof(PanelScheduleView))
                                .Cast<PanelScheduleView>()
                                .FirstOrDefault(v => v.GetPanel() == ChosenPanel.Id);

                            if (view != null)
                            {
                                TableSectionData tsd = view.GetSectionData(SectionType.Body);
                                int liveSlot  = -1;
                                int liveRow   = -1;
                                // Despite its name, this ends up holding the column of the
                                // circuit's current cell.
                                int liveSlot2 = -1;
                                try
                                {
                                    // The circuit's current start slot, read from its built-in
                                    // parameter; it stays -1 if the parameter is missing or
                                    // unreadable.
                                    Parameter p = circuit.get_Parameter(
                                        BuiltInParameter.RBS_ELEC_CIRCUIT_START_SLOT);
                                    if (p != null) liveSlot = p.AsInteger();
                                }
                                catch { }

                                if (liveSlot > 0)
                                {
                                    IList<int> rs2 = null, cs2 = null;
                                    // Maps the current slot to cells; the first returned row and
                                    // column are taken as the circuit's position.
                                    try { view.GetCellsBySlotNumber(liveSlot, ref rs2, ref cs2); }
                                    catch { }
                                    if (rs2 != null && rs2.Count > 0)
                                    {
                                        liveRow  = rs2[0];
                                        liveSlot2 = cs2[0];
                                    }
                                }

                                if (liveRow < 0)
                                {
                                    // Fallback when the slot lookup found no cell: scans every
                                    // body cell for this circuit's id, and the loop conditions
                                    // stop both loops at the first match.
                                    for (int rr = tsd.FirstRowNumber;
                                         rr <= tsd.LastRowNumber && liveRow < 0; rr++)
                                    for (int cc = tsd.FirstColumnNumber;
                                         cc <= tsd.LastColumnNumber && liveRow < 0; cc++)
                                    {
                                        try
                                        {
                                            if (view.GetCircuitIdByCell(rr, cc) == circuit.Id)
                                            {
                                                liveRow  = rr;
                                                liveSlot2 = cc;
                                            }
                                        }
                                        catch { }
                                    }
                                }

                                int rowFrom = liveRow;
                                int rowTo   = -1;
                                int colTo   = -1;

                                IList<int> rs = null, cs = null;
                                // Maps the requested slot to its target cell, again taking the
                                // first row and column returned.
                                try { view.GetCellsBySlotNumber(preMoveTarget, ref rs, ref cs); }
                                catch { }

                                if (rs != null && rs.Count > 0)
                                {
                                    rowTo = rs[0];
                                    colTo = cs[0];
                                }

                                // Both cells must be found; otherwise the message records the row
                                // indices, where -1 means not found.
                                if (rowFrom >= 0 && rowTo >= 0)
                                {
                                    // A circuit already in the target cell counts as moved, with
                                    // no schedule change.
                                    if (rowFrom == rowTo && liveSlot2 == colTo)
                                    {
                                        slotMoved   = true;
                                        slotMoveMsg="already at ("
                                                    + rowTo + "," + colTo + ")";
                                    }
                                    else
                                    {
                                        // Unlock both cells before the move;
                                        // the lock is set again afterwards.
                                        try
                                        {
                                            // Locked cells are unlocked first; failures to read or
                                            // change a lock are swallowed and the move is still
                                            // attempted.
                                            if (view.IsSlotLocked(rowFrom, liveSlot2))
                                                DrabebexCompat.SetLockSlot(view,
                                                    rowFrom, liveSlot2, false);
                                        }
                                        catch { }
                                        try
                                        {
                                            if (view.IsSlotLocked(rowTo, colTo))
                                                DrabebexCompat.SetLockSlot(view,
                                                    rowTo, colTo, false);
                                        }
                                        catch { }
                                        try
                                        {
                                            // Only a move that returns without throwing marks
                                            // success; the exception text becomes the reason shown
                                            // to the user.
                                            view.MoveSlotTo(rowFrom, liveSlot2, rowTo, colTo);
                                            slotMoved   = true;
                                            slotMoveMsg = "OK";
                                        }
                                        catch (Exception exMove)
                                        {
                                            slotMoveMsg = "ERR:" + exMove.Message;
                                        }
                                    }
                                }
                                else
                                    slotMoveMsg = $"fromRow={rowFrom} targetRow={rowTo}";
                            }
                        }
                        catch { }

                        // Committing only on success means a failed move also discards the
                        // regeneration and any unlocks made above.
                        if (slotMoved)
                            ptx.Commit();
                        else
                            ptx.RollBack();
                    }
                }

                // ── Lock the slot ─────────────────────────────────────────
                bool slotLocked = false;
                string slotLockMsg = "not reached";
                // Locking runs whenever a target slot existed, even if the move failed, and it
                // works by the circuit's id.
                if (circuit != null && slotHasTarget)
                    slotLocked = DrabebexCircuitCell.EnsureLocked(
                        doc, ChosenPanel.Id, createdId, out slotLockMsg);

                // ── Final phase label from the board's layout ─────────────
                if (AddPhaseLabel && !SkipParam && circuit != null && !slotUnresolved)
                {
                    try
                    {
                        // Re-read after the move so the label is computed from the circuit's
                        // current state.
                        ElectricalSystem fresh = doc.GetElement(createdId) as ElectricalSystem;
                        // With a slot target the label comes from the schedule layout; with a
                        // name-only number it comes from the name-based routine.
                        string finalLabel = slotHasTarget
                            ? DrabebexCircuitCell.PhaseLabelFromSchedule(
                                  doc, ChosenPanel.Id, fresh, CircuitNumber)
                            : DrabebexCircuitCell.PhaseLabelForName(
                                  doc, ChosenPanel.Id, fresh, CircuitNumber);

                        // A third transaction is opened only when there is a non-empty label that
                        // differs from the one already written.
                        if (fresh != null && !string.IsNullOrEmpty(finalLabel)
                            && finalLabel != phaseLabel)
                        {
                            using (Transaction ltx = new Transaction(doc, "DRABEBEX - Phase Label"))
                            {
                                ltx.Start();
                                TryWriteParam(fresh, finalLabel);
                                try
                                {
                                    foreach (Element m in fresh.Elements)
                                        if (m != null) TryWriteParam(m, finalLabel);
                                }
                                catch { }
                                ltx.Commit();
                            }
                            // Updated so the summary shows the label actually stored.
                            phaseLabel = finalLabel;
                        }
                    }
                    catch { }
                }

                // Re-read so the summary reflects the final state; the earlier reference is kept
                // if the lookup fails.
                if (createdId != ElementId.InvalidElementId)
                    circuit = doc.GetElement(createdId) as ElectricalSystem ?? circuit;

                // The circuit's number as Revit now reports it, or "?" when there is no circuit or
                // no value.
                string slotFromNowMsg = ((Element)circuit)?.get_Parameter(
                    BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER)
                    ?.AsString() ?? "?";
    
                // Slot number currently held by the circuit.
                int slotNow = 0;
                // Read separately from the number so the summary shows the numeric start slot; it
                // stays 0 when unavailable.
                try
                {
                    Parameter ps = ((Element)circuit)?.get_Parameter(
                        BuiltInParameter.RBS_ELEC_CIRCUIT_START_SLOT);
                    if (ps != null) slotNow = ps.AsInteger();
                }
                catch {}

                // OK requires: when a slot was requested, both the slot MOVE
                // and the slot LOCK succeeded; otherwise no resolve error.
                bool slotFailed = slotHasTarget && !(slotMoved && slotLocked);
                // Traced: with no slot target and no resolve error it gives true. With a target
                // that was both moved and locked it gives true. A target with a failed move or
                // lock gives false.
                LastSuccess = !slotFailed && string.IsNullOrEmpty(resolveErr)
                           || (slotHasTarget && slotMoved && slotLocked);
    
                // One summary line, then an optional resolve error for name-only numbers, then
                // separate paragraphs for a slot that was not applied and for a lock failure.
                LastResultMsg =
                    $"{(LastSuccess ? "✔" : "⚠")}  {(reused ? "Reused" : "New")} circuit  |  " +
                    $"Panel: {ChosenPanel.Name}  |  Circuit#: {slotFromNowMsg}  |  Slot: {slotNow}  |  " +
                    (SkipParam ? "Param: skipped  |  " : $"Param: \"{phaseLabel}\"  |  ") +
                    (slotHasTarget
                        ? "Moved: " + (slotMoved ? "✔" : "✘") +
                          "  Locked: " + (slotLocked ? "✔" : "✘")
                        : "Label only (name, not a slot)" +
                          (string.IsNullOrEmpty(resolveErr)
                              ? "" : "\n" + resolveErr)) +
                    (slotHasTarget && !slotMoved
                        ? $"\n\nSlot {targetSlot} ({CircuitNumber}) was NOT applied — circuit is still #{slotFromNowMsg}.\nReason: {slotMoveMsg}"
                        : "") +
                    (slotHasTarget && !slotLocked
                        ? $"\n\nLock failed: {slotLockMsg}"
                        : "");
            }
            catch (Exception ex) { LastResultMsg = ex.GetType().Name + ": " + ex.Message; }
    
            // Local function called above; it only forwards to PhaseLabelMulti.
            string GetPhaseLabel(string numStr)
            {
                return DrabebexCircuitCell.PhaseLabelMulti(numStr);
            }
    
            // Reached after normal completion and after a caught exception, so the window always
            // hears the outcome of the normal path.
            ShowResult();
        }
    
        // Marshals back to the modeless window's UI thread to show the result inline.
        private void ShowResult()
        {
            // No window to update; the results stay in the properties.
            if (_window == null) return;
            // BeginInvoke queues the call on the window's UI thread and returns at once. The
            // lambda reads the properties when it runs, not when it was queued.
            _window.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                _window.ShowResult(LastSuccess, LastResultMsg);
            }));
        }
    
        // ── Circuit list ──────────────────────────────────────────────

        private static List<ElectricalSystem> GetCircuitsOf(Element el)
        {
            // Anything that is not a family instance, or that has no MEP model or no systems,
            // yields an empty list, so callers can filter without null checks.
            if (!(el is FamilyInstance fi)) return new List<ElectricalSystem>();
            return (fi.MEPModel?.GetElectricalSystems()
                    ?.Cast<ElectricalSystem>().ToList())
                   ?? new List<ElectricalSystem>();
        }

        // ── Param write helper ────────────────────────────────────────
        private static bool TryWriteParam(Element el, string value)
        {
            // Returns true only when the value was actually stored.
            if (el == null) return false;
            try
            {
                // Looked up by the name in ParamName, so an element without that parameter is
                // simply skipped.
                Parameter param = el.LookupParameter(ParamName);
                if (param == null || param.IsReadOnly) return false;
                // Only text parameters are written, because the label is a string.
                if (param.StorageType != StorageType.String) return false;
                param.Set(value);
                return true;
            }
            catch { return false; }
        }

        // ── ElementId value ───────────────────────────────────────────
        private static long EidVal(ElementId id) => id.Value;
    }
}
