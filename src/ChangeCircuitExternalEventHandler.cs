/*
 * Lets a modeless window move selected electrical circuits to another panel and slot inside Revit
 * and write a circuit label parameter, all through external events. CollectCircuits turns a
 * selection of circuits, wires or family instances into distinct circuits sorted for display. When
 * the change event fires, Execute reads Requests, AddPhaseLabel and SkipParam, and RunChange
 * passes each request through ChangeOne: panel transfer, re-reading the circuit, slot move through
 * the panel schedule view, parameter write, lock, then a read-back check. Each step commits its
 * own transaction, and the results go back to the window on its UI thread.
 * ChangeParamExternalEventHandler re-picks the parameter name that TryWriteParam later uses, held
 * in a static field of AssignCircuitExternalEventHandler.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRABEBEX
{
    /// <summary>
    /// Display snapshot of one circuit built by CollectCircuits; Panel and Number fall back to "—"
    /// when unreadable, and Slot falls back to 0 when the slot parameter is missing.
    /// </summary>
    internal class ChangeCircuitInfo
    {
        public ElementId Id;
        public string Panel;
        public string Number;
        public int Slot;
    }

    /// <summary>
    /// One requested change: a null NewPanel keeps the current panel, and a blank or whitespace
    /// NewNumber skips both the slot move and the parameter write.
    /// </summary>
    internal class ChangeCircuitRequest
    {
        public ElementId CircuitId;
        public FamilyInstance NewPanel;
        public string NewNumber;
    }

    /// <summary>
    /// Outcome of one request; FinalPanel and FinalNumber are read back after every step and stay
    /// "—" and "?" when the circuit cannot be read.
    /// </summary>
    internal class ChangeCircuitResult
    {
        public ElementId CircuitId;
        public bool Ok;
        public string Line;
        public string FinalPanel;
        public string FinalNumber;
    }

    /// <summary>
    /// Grid row; each setter raises PropertyChanged with its own property name so bound columns
    /// refresh as the values change.
    /// </summary>
    internal class ChangeCircuitRow : System.ComponentModel.INotifyPropertyChanged
    {
        public ElementId CircuitId { get; set; }
        private string _curPanel, _curNumber, _newPanel, _newNumber, _status;
        public string CurrentPanel { get => _curPanel; set { _curPanel = value; N("CurrentPanel"); } }
        public string CurrentNumber { get => _curNumber; set { _curNumber = value; N("CurrentNumber"); } }
        public string NewPanelName { get => _newPanel; set { _newPanel = value; N("NewPanelName"); } }
        public string NewNumber { get => _newNumber; set { _newNumber = value; N("NewNumber"); } }
        public string Status { get => _status; set { _status = value; N("Status"); } }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Property names are passed as string literals, so renaming a property also needs the
        /// matching string here.
        /// </summary>
        private void N(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    // External event handler for the whole Change Panel request.
    internal class ChangeCircuitExternalEventHandler : Autodesk.Revit.UI.IExternalEventHandler
    {
        /// <summary>
        /// Receiver of the results; when it is null, Post returns without reporting anything.
        /// </summary>
        internal AssignCircuitModelessWindow _window;
        public List<ChangeCircuitRequest> Requests { get; set; }
        public bool AddPhaseLabel { get; set; }
        // When the Param column is blank / Ignore Param is ticked the circuit Parameter
        // must NOT be touched — only panel + slot move.
        public bool SkipParam { get; set; }
        /// <summary>
        /// _success, _msg and _results describe one Execute run only; Execute resets them at the
        /// start of every run.
        /// </summary>
        private bool _success;
        private string _msg;
        private List<ChangeCircuitResult> _results;

        public string GetName() => "DRABEBEX ChangePanel";

        public void Execute(UIApplication app)
        {
            // The reset keeps results from an earlier run from being reported again if this run
            // fails early.
            _success = false; _msg = ""; _results = new List<ChangeCircuitResult>();
            Document doc = app.ActiveUIDocument?.Document;
            // With no active document the method returns before Post, so the window gets no
            // callback at all.
            if (doc == null) return;
            // An exception escaping RunChange becomes the failure message, but transactions that
            // ChangeOne already committed stay in the model.
            try { RunChange(doc); }
            catch (Exception ex) { _success = false; _msg = ex.GetType().Name + ": " + ex.Message; }
            Post();
        }

        private void Post()
        {
            // Copying the fields into locals gives the queued lambda a snapshot, so a later
            // Execute that assigns a new _results list does not change what this callback shows.
            AssignCircuitModelessWindow w = _window;
            if (w == null) return;
            bool ok = _success; string msg = _msg; List<ChangeCircuitResult> res = _results;
            // BeginInvoke queues the call on the window's dispatcher and returns at once, so the
            // Revit thread never waits for the UI.
            w.Dispatcher.BeginInvoke(new Action(() => w.ShowChangeResults(ok, msg, res)));
        }

        // ── Resolve selected circuits (circuit / panel / load / branch) ──────
        internal static List<ChangeCircuitInfo> CollectCircuits(Document doc, IEnumerable<ElementId> ids)
        {
            List<ElectricalSystem> systems = new List<ElectricalSystem>();
            // Keyed by element id value, so a circuit reached twice, for example through a
            // selected wire and through the circuit itself, produces one row.
            HashSet<long> seen = new HashSet<long>();
            void AddEs(ElectricalSystem cand)
            {
                if (cand == null) return;
                if (seen.Add(EidVal(cand.Id))) systems.Add(cand);
            }
            // A null id collection is treated as an empty selection and returns an empty list.
            foreach (ElementId eid in ids ?? new List<ElementId>())
            {
                Element el = doc.GetElement(eid);
                // A wire contributes its MEPSystem only when that system is an ElectricalSystem;
                // otherwise the cast gives null and AddEs ignores it.
                if (el is ElectricalSystem es) { AddEs(es); }
                else if (el is Wire wire) { AddEs(wire.MEPSystem as ElectricalSystem); }
                else if (el is FamilyInstance fi)
                {
                    List<ElectricalSystem> feeds = null;
                    // If GetFeedingSystems throws, feeds stays null and this instance contributes
                    // no circuits.
                    try { feeds = DrabebexMepCompat.GetFeedingSystems(fi); } catch { /* ignore */ }
                    if (feeds != null) foreach (var s in feeds) AddEs(s);
                }
            }
            var circuits = new List<ChangeCircuitInfo>();
            foreach (ElectricalSystem es in systems)
            {
                // Each field is read in its own try, so a failure reading one still keeps the
                // other value.
                string panel = "—", num = "—";
                try { num = es.get_Parameter((BuiltInParameter)(-1140103L))?.AsString() ?? "—"; } catch { }
                try { panel = es.BaseEquipment?.Name ?? "—"; } catch { }
                circuits.Add(new ChangeCircuitInfo { Id = es.Id, Panel = panel, Number = num, Slot = StartSlot(es) });
            }
            // Sorts by panel name without regard to case, then by slot, so for the same panel slot
            // 3 comes before slot 5 and a circuit with unknown slot 0 comes first.
            return circuits.OrderBy(i => i.Panel, System.StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Slot).ToList();
        }

        // ── Re-parent: transfer panel -> move slot -> param -> lock
        private void RunChange(Document doc)
        {
            var reqs = Requests ?? new List<ChangeCircuitRequest>();
            // An empty request list leaves _success false and reports only the warning.
            if (reqs.Count == 0) { _msg = "⚠  Nothing to change."; return; }
            int okCount = 0;
            List<string> notes = new List<string>();
            // Requests run one after another and independently; a failed request does not stop the
            // ones after it.
            foreach (var rq in reqs)
            {
                var res = ChangeOne(doc, rq);
                _results.Add(res);
                if (res.Ok) okCount++; else notes.Add(res.Line);
            }
            // Success needs every request to pass: 3 of 4 passing gives "⚠  Changed 3/4
            // circuit(s)" followed by the line of the one that failed.
            _success = okCount == reqs.Count;
            _msg = (_success ? "✔  " : "⚠  ")
                 + $"Changed {okCount}/{reqs.Count} circuit(s)"
                 + (notes.Count > 0 ? "\n" + string.Join("\n", notes) : "");
        }

        /// <summary>
        /// Applies one request in up to four separate transactions, so earlier steps stay committed
        /// when a later one fails; for example, a panel transfer remains even if the slot move then
        /// fails.
        /// </summary>
        private ChangeCircuitResult ChangeOne(Document doc, ChangeCircuitRequest rq)
        {
            var res = new ChangeCircuitResult { CircuitId = rq.CircuitId, Ok = false, FinalPanel = "—", FinalNumber = "?" };
            ElementId circuitId = rq.CircuitId;
            FamilyInstance newPanel = rq.NewPanel;
            // A null newNum disables the slot move, the parameter write and the lock, leaving only
            // the panel transfer.
            string newNum = string.IsNullOrWhiteSpace(rq.NewNumber) ? null : rq.NewNumber.Trim();

            ElectricalSystem es = doc.GetElement(circuitId) as ElectricalSystem;
            if (es == null) { res.Line = "✘ circuit not found"; return res; }

            string oldNum = "?"; string oldPanel = "—";
            try { oldNum = es.get_Parameter((BuiltInParameter)(-1140103L))?.AsString() ?? "?"; } catch { }
            try { oldPanel = es.BaseEquipment?.Name ?? "—"; } catch { }
            // The label uses the values from before the change and starts every result line,
            // including failure lines.
            string label = oldPanel + " #" + oldNum;

            // ── 1. Switch panel FIRST ───────────────────────────────────────
            if (newPanel != null)
            {
                bool samePanel = false;
                // When the circuit already sits on the target panel, the transfer transaction is
                // skipped entirely.
                try { samePanel = es.BaseEquipment != null && es.BaseEquipment.Id == newPanel.Id; } catch { }
                if (!samePanel)
                {
                    using (Transaction t = new Transaction(doc, "DRABEBEX - Change Circuit Panel"))
                    {
                        t.Start();
                        try { es.SelectPanel(newPanel); }
                        catch (Exception ex) { t.RollBack(); res.Line = "✘ " + label + "  panel transfer failed: " + ex.Message; return res; }
                        t.Commit();
                    }
                }
            }

            // ── 2. Re-resolve circuit + panel on the new panel ─────────────
            es = doc.GetElement(circuitId) as ElectricalSystem;
            // The circuit is fetched again after the transfer, and the later steps use this fresh
            // object.
            if (es == null) { res.Line = "✘ " + label + "  circuit lost after panel transfer"; return res; }
            ElementId panelId = ElementId.InvalidElementId;
            try { if (es.BaseEquipment != null) panelId = es.BaseEquipment.Id; } catch { }
            // The target panel id is used when BaseEquipment cannot be read; if neither is known,
            // panelId stays invalid and slot resolution gets an invalid panel.
            if (panelId == ElementId.InvalidElementId && newPanel != null) panelId = newPanel.Id;

            // ── 3. Move circuit to the requested slot (validated) ──────────
            bool slotResolved = false, moved = false;
            string moveDbg = "—";
            int targetSlot = 0;
            bool multiPhase = false;
            string resolveDbg = null;
            // When ResolveSlot fails, slotResolved stays false and the read-back and lock checks
            // below no longer require a slot.
            if (newNum != null && DrabebexCircuitCell.ResolveSlot(doc, panelId, newNum, out targetSlot, out multiPhase, out resolveDbg))
            {
                slotResolved = true;
                // A failed move leaves moved false, so no lock is attempted; because a resolved
                // slot needs a lock, the request then fails.
                moved = MoveToSlot(doc, circuitId, panelId, targetSlot, out moveDbg);
            }

            // ── 4. Circuit Parameter — only when the engineer actually
            //      supplied one in the Param column. A blank Param / Ignore
            //      Param leaves the parameter untouched (panel move still
            //      happens).
            bool paramOk = false;
            // Writing needs a supplied number and SkipParam off; otherwise paramOk stays false but
            // counts as done in the check below.
            if (newNum != null && !SkipParam)
            {
                string val = newNum;
                // The phase label is added only for circuits that ResolveSlot did not report as
                // multi-phase; when the slot was not resolved, multiPhase keeps its false default.
                if (AddPhaseLabel && !multiPhase)
                {
                    // Prefer the label taken from the panel schedule;
                    // fall back to the label built from the number.
                    string sched = slotResolved
                        ? DrabebexCircuitCell.PhaseLabelFromSchedule(doc, panelId, doc.GetElement(circuitId) as ElectricalSystem, newNum)
                        : DrabebexCircuitCell.PhaseLabelForName(doc, panelId, doc.GetElement(circuitId) as ElectricalSystem, newNum);
                    // Both lookups may return null, and then the label is built by PhaseLabelMulti
                    // from the number text alone.
                    val = sched ?? PhaseLabel(newNum);
                }
                // The transaction is committed even when no element accepted the value, so an
                // empty write does not roll anything back.
                using (Transaction t = new Transaction(doc, "DRABEBEX - Change Circuit Param"))
                {
                    t.Start();
                    ElectricalSystem esP = doc.GetElement(circuitId) as ElectricalSystem;
                    if (esP != null)
                    {
                        // The value goes to the circuit and to each element in it; paramOk becomes
                        // true if any single element accepts the write.
                        if (TryWriteParam(esP, val)) paramOk = true;
                        try
                        {
                            ElementSet elems = esP.Elements;
                            if (elems != null)
                                foreach (Element el in elems)
                                    if (el != null && TryWriteParam(el, val)) paramOk = true;
                        }
                        catch { }
                    }
                    t.Commit();
                }
            }

            // ── 5. Lock the circuit cell as it currently sits (after the
            //      move).
            bool locked = false;
            string lockDbg = "—";
            // The lock runs only after a successful move, so a circuit whose slot was never
            // resolved is left unlocked.
            if (slotResolved && moved)
                locked = LockSlot(doc, panelId, circuitId, out lockDbg);

            // ── 6. Verify final state ──────────────────────────────────────
            es = doc.GetElement(circuitId) as ElectricalSystem;
            string finalNum = "?"; string finalPanel = "—";
            ElementId finalPid = ElementId.InvalidElementId;
            // Re-reading from the document confirms what the model actually holds after every
            // committed step.
            try { finalNum = es?.get_Parameter((BuiltInParameter)(-1140103L))?.AsString() ?? "?"; } catch { }
            try
            {
                finalPanel = es?.BaseEquipment?.Name ?? "—";
                if (es?.BaseEquipment != null) finalPid = es.BaseEquipment.Id;
            }
            catch { }

            // With no requested panel the panel check passes; otherwise the final base equipment
            // id must equal the requested panel id.
            bool panelOk = newPanel == null || finalPid == newPanel.Id;
            // Multi-phase circuits skip the comparison; otherwise the read-back string must equal
            // the trimmed request exactly, so a requested "5" read back as "5 " fails.
            bool slotOk = !slotResolved || multiPhase || finalNum == newNum;
            bool paramDone = newNum == null || SkipParam || paramOk;
            // A resolved slot also needs a lock, so a circuit that moved but could not be locked
            // is reported as failed.
            res.Ok = panelOk && slotOk && paramDone && (!slotResolved || locked);
            res.FinalPanel = finalPanel;
            res.FinalNumber = finalNum;

            string paramNote = newNum == null ? "" : (SkipParam ? "  |  Param: skipped" : (paramOk ? "  |  Param ✔" : "  |  Param ✘ (not bound / read-only)"));
            string slotNote = slotResolved
                ? "  |  Moved " + (moved ? "✔" : "✘") + "  Locked " + (locked ? "✔" : "✘")
                : "";
            // Only one debug text is appended: the move detail when the move failed, or the lock
            // detail when the move worked but the lock did not.
            string dbgNote = (slotResolved && !moved) ? "  [" + moveDbg + "]"
                : (slotResolved && moved && !locked ? "  [lock: " + lockDbg + "]" : "");
            // Example: "✔ LP-1 #3  →  LP-2 #5  |  Param ✔  |  Moved ✔  Locked ✔".
            res.Line = (res.Ok ? "✔" : "✘") + " " + label + "  →  " + finalPanel + " #" + finalNum + paramNote + slotNote + dbgNote;
            return res;
        }

        // ─────────────────────────────────────────────────────────────────
        //  SHARED HELPERS (validated versions — return real success)
        // ─────────────────────────────────────────────────────────────────

        // Move a circuit to an exact slot on a panel through the panel's
        // schedule view: the slot number is resolved through
        // GetCellsBySlotNumber, locked cells are unlocked, and the
        // transaction is committed only when the move succeeded.
        private static bool MoveToSlot(Document doc, ElementId circuitId, ElementId panelId,
                                       int targetSlot, out string dbg)
        {
            bool ok = false;
            // The "not reached" text stays only if the code before the first assignment throws,
            // because the outer catch then replaces it.
            dbg = "not reached";
            using (Transaction t = new Transaction(doc, "DRABEBEX - Change Circuit Slot"))
            {
                t.Start();
                // Regenerate inside the transaction, before reading the schedule views, so they
                // reflect the changes committed earlier.
                doc.Regenerate();
                try
                {
                    var es = doc.GetElement(circuitId) as ElectricalSystem;
                    // When several schedule views show this panel, only the first one found is
                    // used.
                    var view = new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleView))
                               .Cast<PanelScheduleView>()
                               .FirstOrDefault(v => v.GetPanel() == panelId);
                    if (es == null) { dbg = "circuit missing"; }
                    else if (view == null) { dbg = "no Panel Schedule view for the target panel"; }
                    else
                    {
                        var sLat = view.GetSectionData(SectionType.Body);

                        // Source cell: by the stored slot number.
                        int fromRow = -1, fromCol = -1;
                        int storedSlot = 0;
                        // A stored slot of 0, which is also the result when the parameter is
                        // missing or unreadable, makes the code fall back to scanning cells.
                        try { var pS = es.get_Parameter((BuiltInParameter)(-1140173L)); if (pS != null) storedSlot = pS.AsInteger(); } catch { }
                        // The fallback scan walks every body cell row by row and stops at the
                        // first cell whose circuit id matches this circuit.
                        if (storedSlot > 0)
                        {
                            IList<int> rs = null, cs = null;
                            try { view.GetCellsBySlotNumber(storedSlot, ref rs, ref cs); } catch { }
                            // When a slot maps to several cells, the first returned cell is the
                            // source.
                            if (rs != null && rs.Count > 0) { fromRow = rs[0]; fromCol = cs[0]; }
                        }
                        // Fallback: probe cells for this circuit id.
                        if (fromRow < 0)
                            for (int r = sLat.FirstRowNumber; r <= sLat.LastRowNumber && fromRow < 0; r++)
                                for (int c = sLat.FirstColumnNumber; c <= sLat.LastColumnNumber && fromRow < 0; c++)
                                    try { if (view.GetCircuitIdByCell(r, c) == es.Id) { fromRow = r; fromCol = c; } } catch { }

                        // ── Target cell: ONLY the exact requested slot, resolved by
                        //    slot number.
                        int toRow = -1, toCol = -1;
                        IList<int> trs = null, tcs = null;
                        try { view.GetCellsBySlotNumber(targetSlot, ref trs, ref tcs); } catch { }
                        // The target is only the first cell of the exact requested slot; no nearby
                        // slot is tried.
                        if (trs != null && trs.Count > 0) { toRow = trs[0]; toCol = tcs[0]; }

                        if (fromRow >= 0 && toRow >= 0)
                        {
                            // A circuit already at the target cell counts as a success with no
                            // move.
                            if (fromRow == toRow && fromCol == toCol) { ok = true; dbg = $"already at ({toRow},{toCol})"; }
                            else
                            {
                                // Unlock both endpoints — a locked cell rejects a move.
                                try { if (view.IsSlotLocked(fromRow, fromCol)) DrabebexCompat.SetLockSlot(view, fromRow, fromCol, false); } catch { }
                                // The unlocks happen inside this transaction, so a rollback also
                                // restores the lock state.
                                try { if (view.IsSlotLocked(toRow, toCol))   DrabebexCompat.SetLockSlot(view, toRow, toCol, false); } catch { }
                                try
                                {
                                    view.MoveSlotTo(fromRow, fromCol, toRow, toCol);
                                    ok = true;
                                    dbg = "OK";
                                }
                                catch (Exception ex)
                                {
                                    dbg = $"from({fromRow},{fromCol})→to({toRow},{toCol}) ERR:{ex.Message}";
                                }
                            }
                        }
                        else
                        {
                            // A value of -1 shows which endpoint could not be found; for example,
                            // toRow=-1 means the target slot has no cell on this schedule.
                            dbg = $"fromRow={fromRow} toRow={toRow} (slot {targetSlot} may not exist on this panel)";
                        }
                    }
                }
                catch (Exception ex) { dbg = "ERR:" + ex.Message; }
                // Committing only on success means a failed move leaves both the cells and their
                // locks exactly as they were.
                if (ok) t.Commit(); else t.RollBack();
            }
            return ok;
        }

        // Validated lock of the circuit's slot on the panel.
        private static bool LockSlot(Document doc, ElementId panelId, ElementId circuitId, out string dbg)
        {
            // ChangeOne calls this only after a successful move, so the lock applies to the
            // circuit's new cell.
            return DrabebexCircuitCell.EnsureLocked(doc, panelId, circuitId, out dbg);
        }

        private static int StartSlot(ElectricalSystem es)
        {
            // Returns 0 when the parameter is missing or reading it throws, which sorts the
            // circuit first within its panel.
            try { Parameter pS = es.get_Parameter((BuiltInParameter)(-1140173L)); return pS != null ? pS.AsInteger() : 0; }
            catch { return 0; }
        }

        private static string PhaseLabel(string numStr) => DrabebexCircuitCell.PhaseLabelMulti(numStr);

        // Write a value into the shared circuit Parameter. Returns true only
        // if the parameter is genuinely WRITABLE (bound to this element) and
        // Set() succeeded — "parameter does not exist" simply returns false.
        private static bool TryWriteParam(Element el, string value)
        {
            if (el == null) return false;
            try
            {
                // The name comes from the static ParamName on every call, so a new name chosen by
                // ChangeParamExternalEventHandler applies to the next change run.
                Parameter p = el.LookupParameter(AssignCircuitExternalEventHandler.ParamName);
                // Missing, read-only or non-string parameters return false instead of throwing, so
                // ChangeOne can try the next element.
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return false;
                p.Set(value);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Converts the id to its long value so it can be used as a HashSet key in CollectCircuits.
        /// </summary>
        private static long EidVal(ElementId id) => id.Value;
    }

    // ── Param popup: Change Parameter (external handler) ──
    internal class ChangeParamExternalEventHandler : IExternalEventHandler
    {
        internal AssignCircuitModelessWindow _window;
        public string GetName() => "DRABEBEX ChangeCircuitParam";

        public void Execute(UIApplication app)
        {
            AssignCircuitModelessWindow w = _window;
            Document doc = app.ActiveUIDocument?.Document;
            if (doc == null) return;

            // The name as it was before the pick, kept so that a cancelled pick or an exception
            // can restore it.
            string before = AssignCircuitExternalEventHandler.ParamName;
            bool ok = true;
            string msg;
            bool wasTopmost = false;
            try
            {
                // Topmost is turned off while the parameter picker runs, and the finally block
                // puts back whatever value was saved here.
                if (w != null) { wasTopmost = w.Topmost; w.Topmost = false; }

                // A previous “Do Not Create Parameter” must never silently make this
                // button a no-op — drop it first and do a fresh three-way pick.
                DrabebexParamSettings.ClearStored(doc, "CircuitNumberParam");
                // The delegate sets ParamName to the default name and ensures the shared parameter
                // in its own transaction; ResolveParameterName decides whether it runs.
                string chosen = DrabebexParamSettings.ResolveParameterName(
                    doc, "CircuitNumberParam", "DRABEBEX - CIRCUIT NUMBER", delegate {
                        using (Transaction t = new Transaction(doc, "DRABEBEX Bind Circuit Number Param"))
                        {
                            t.Start(); AssignCircuitExternalEventHandler.ParamName = "DRABEBEX - CIRCUIT NUMBER";
                            AssignCircuitNumberCommand.EnsureSharedParameter(doc); t.Commit();
                        }
                    }, AssignCircuitNumberCommand.GetTargetCategories(doc), "Assign Circuit Number");

                // A null result together with LastChoiceWasNone means writing was switched off, so
                // both static names are blanked and the window is told to force skipping the
                // parameter.
                if (chosen == null && DrabebexParamSettings.LastChoiceWasNone)
                {
                    // Now truly OFF for this session (Change Panel & Parameter honours it).
                    AssignCircuitExternalEventHandler.ParamName = "";
                    AssignCircuitNumberCommand._resolvedParam = "";
                    ok = true;
                    msg = "✔  Parameter writing is OFF (Do Not Create Parameter)";
                    if (w != null)
                        w.Dispatcher.BeginInvoke(new Action(() => w.ForceSkipParam()));
                }
                else if (chosen == null)
                {
                    // A null result without that flag keeps the old name and stores it again,
                    // because ClearStored removed the stored setting before the pick.
                    AssignCircuitExternalEventHandler.ParamName = before;
                    DrabebexParamSettings.SetStored(doc, "CircuitNumberParam", before);
                    msg = "Parameter unchanged:  \"" + before + "\"";
                }
                else
                {
                    AssignCircuitExternalEventHandler.ParamName = chosen;
                    // Both static names are updated so that the assign command and the change
                    // handler write to the same parameter.
                    AssignCircuitNumberCommand._resolvedParam = chosen;
                    msg = "✔  Parameter is now:  \"" + chosen + "\"";
                }
            }
            catch (Exception ex)
            {
                // On an exception only the in-memory name is restored and the result is reported
                // as failed.
                AssignCircuitExternalEventHandler.ParamName = before;
                ok = false; msg = "Change Parameter failed: " + ex.Message;
            }
            finally
            {
                // Always restore the window's Topmost state.
                if (w != null) w.Topmost = wasTopmost;
            }

            if (w != null)
            {
                // The values are copied into locals so the queued UI callback gets the final
                // message from this run.
                bool okF = ok; string msgF = msg;
                w.Dispatcher.BeginInvoke(new Action(() => w.OnParamChanged(okF, msgF)));
            }
        }
    }
}
