using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DRABEBEX
{
    internal static class DrabebexCircuitCell
    {
        /// <summary>
        /// A token is any run of characters other than commas, semicolons and whitespace. "1, 3;5"
        /// yields "1", "3" and "5".
        /// </summary>
        private static readonly Regex TokenRx = new Regex(@"[^,;\s]+");
        private static MethodInfo _psvCellText;
        private static bool _psvCellTextInit;

        // Letters anywhere in the token make it a label ("L1-1", "LP 2/1", "PP01.1") —
        // the trailing digits are a counter, not a slot, so it stays text whatever it holds.
        private static bool HasLetter(string t)
        {
            foreach (char ch in t) if (char.IsLetter(ch)) return true;
            return false;
        }

        // Number spans a token contributes as slots. A token holding any letter
        // contributes no slot at all.
        private static List<Match> SlotMatches(string token)
        {
            List<Match> m = Regex.Matches(token, @"\d+").Cast<Match>().ToList();
            // "12A" or "20A" holds a letter, so it never counts as a slot even though it has
            // digits.
            if (m.Count == 0 || HasLetter(token)) return new List<Match>();
            return m;
        }

        internal static bool TryParseStartSlot(string text, out int slot)
        {
            slot = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Every complete number of every letter-free token is a slot the circuit could use.
            // Act on the LOWEST one: "…-SP541 (33)" uses 33, and a comp note with no
            // circuit numbers ("GFI, 20A, 1P") yields no slot at all.
            int slot_out = int.MaxValue;
            foreach (Match tokenMatch in TokenRx.Matches(text))
                foreach (Match num in SlotMatches(tokenMatch.Value))
                {
                    int v;
                    // Numbers that overflow int fail TryParse and are ignored, and so is 0. With
                    // none left, the method returns false.
                    if (int.TryParse(num.Value, out v) && v >= 1 && v < slot_out) slot_out = v;
                }
            if (slot_out == int.MaxValue) return false;
            slot = slot_out;
            return true;
        }

        // Phase of a slot by the schedule convention, cycling R-Y-B in pairs:
        // slots 1-2 -> R, 3-4 -> Y, 5-6 -> B, then 7-8 -> R again…
        private static string PhaseOfSlotFormula(int n)
        {
            // Gives the position of the slot within its 6-slot cycle. Slot 7 gives r=1, so it is R
            // again. Callers only pass n>=1.
            int r = (n - 1) % 6 + 1;
            if (r <= 2) return "R";
            if (r <= 4) return "Y";
            return "B";
        }

        // In circuit text every number of a letter-free token is a slot: append its phase,
        // in place — "1,3" -> "1R,3Y". Tokens with letters or without digits are untouched.
        internal static string PhaseLabelMulti(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            return TokenRx.Replace(text, delegate (Match tk)
            {
                string token = tk.Value;
                List<Match> nums = SlotMatches(token);
                if (nums.Count == 0) return token;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                int pos = 0;
                foreach (Match m in nums)
                {
                    sb.Append(token, pos, m.Index - pos);
                    sb.Append(m.Value);
                    int n;
                    if (int.TryParse(m.Value, out n) && n >= 1) sb.Append(PhaseOfSlotFormula(n));
                    pos = m.Index + m.Length;
                }
                sb.Append(token, pos, token.Length - pos);
                return sb.ToString();
            });
        }

        internal static bool TryParseSpareRequest(string text, out bool space, out List<int> slots, out bool all)
        {
            space = false;
            slots = new List<int>();
            all = false;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // The lookahead rejects "SPARES" or "SPACEX". Separators after the keyword are
            // optional, so "SPARE:5" and "SPACE 5" both parse.
            Match m = Regex.Match(text.Trim(), @"^(SPARE|SPACE)(?![A-Za-z])[\s:=,\-]*(.*)$", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            space = m.Groups[1].Value.Equals("SPACE", StringComparison.OrdinalIgnoreCase);
            string rest = m.Groups[2].Value.Trim();
            // A bare "SPARE" or "SPACE" with nothing after it is not a request.
            if (rest.Length == 0) return false;
            if (rest.Equals("ALL", StringComparison.OrdinalIgnoreCase)) { all = true; return true; }
            // Collapses spaces around dashes so "3 - 7" stays one range token instead of being
            // split.
            rest = Regex.Replace(rest, @"\s*-\s*", "-");
            foreach (string part in Regex.Split(rest, @"[,;\s]+"))
            {
                if (part.Length == 0) continue;
                Match rng = Regex.Match(part, @"^(\d+)-(\d+)$");
                if (rng.Success)
                {
                    int a = int.Parse(rng.Groups[1].Value), b = int.Parse(rng.Groups[2].Value);
                    // Reversed ranges are accepted. "9-5" covers 5 to 9.
                    if (a > b) { int t = a; a = b; b = t; }
                    // A range adds at most 200 slots. A slot of 0 is dropped.
                    for (int n = a; n <= b && n - a < 200; n++) if (n >= 1) slots.Add(n);
                }
                else
                {
                    MatchCollection nums = Regex.Matches(part, @"\d+");
                    int s;
                    // A non-range part contributes its last number only. "#12" gives 12, and "5a6"
                    // gives 6.
                    if (nums.Count > 0 && int.TryParse(nums[nums.Count - 1].Value, out s) && s >= 1) slots.Add(s);
                }
            }
            return slots.Count > 0;
        }

        /// <summary>
        /// Any API failure on a cell is read as "no circuit here".
        /// </summary>
        private static ElementId CircuitAt(PanelScheduleView psv, int r, int c)
        {
            try { return psv.GetCircuitIdByCell(r, c); }
            catch { return ElementId.InvalidElementId; }
        }

        // Spare/Space the given slots — or, for "ALL", every slot of the schedule body
        // that has no circuit and is not already spare/space. `slots` is the slot NUMBER
        // (ints straight off the schedule), never a pole index. Returns a short summary.
        internal static string PlaceSpareSpace(Document doc, ElementId panelId, bool space,
            List<int> slots, bool all, out bool ok)
        {
            ok = false;
            string word = space ? "SPACE" : "SPARE";
            PanelScheduleView psv = PsvOf(doc, panelId);
            if (psv == null) return "✘  No Panel Schedule view for this panel — create one first.";
            List<string> done = new List<string>(), skipped = new List<string>();
            using (Transaction t = new Transaction(doc, "DRABEBEX - " + word))
            {
                t.Start();
                try
                {
                    // {slot, row, col}
                    List<int[]> targets = new List<int[]>();
                    if (all)
                    {
                        TableSectionData td = psv.GetSectionData(SectionType.Body);
                        for (int r = td.FirstRowNumber; r <= td.LastRowNumber; r++)
                            for (int c = td.FirstColumnNumber; c <= td.LastColumnNumber; c++)
                            {
                                try
                                {
                                    int sl = psv.GetSlotNumberByCell(r, c);
                                    // A slot can span several cells. Only its first cell found in
                                    // row-major order is targeted.
                                    if (sl <= 0 || targets.Any(x => x[0] == sl)) continue;
                                    if (CircuitAt(psv, r, c) != ElementId.InvalidElementId) continue;
                                    // Slots already marked spare or space are left out, so "ALL"
                                    // only reports slots that actually change.
                                    if (psv.IsSpare(r, c) || psv.IsSpace(r, c)) continue;
                                    targets.Add(new int[] { sl, r, c });
                                }
                                catch { }
                            }
                    }
                    else
                    {
                        foreach (int s in slots.Distinct())
                        {
                            IList<int> rs = null, cs = null;
                            try { psv.GetCellsBySlotNumber(s, ref rs, ref cs); } catch { }
                            if (rs == null || rs.Count == 0) { skipped.Add(s + " (no such slot)"); continue; }
                            // Only the first cell the API returns for the slot is used.
                            targets.Add(new int[] { s, rs[0], cs[0] });
                        }
                    }
                    // Targets are sorted so the summary lists slots in ascending order.
                    foreach (int[] sp in targets.OrderBy(x => x[0]))
                    {
                        int s = sp[0], r = sp[1], c = sp[2];
                        try
                        {
                            // Checked again here because explicitly listed slots were not screened
                            // for circuits when they were collected.
                            if (CircuitAt(psv, r, c) != ElementId.InvalidElementId)
                            { skipped.Add(s + " (has a circuit)"); continue; }
                            bool isS = psv.IsSpare(r, c), isP = psv.IsSpace(r, c);
                            // Slots that already carry the requested mark count as done and are
                            // not touched again.
                            if ((space && isP) || (!space && isS))
                            { done.Add(s + " (already)"); continue; }
                            // The opposite mark is removed before the new one is added, so a slot
                            // switches between spare and space.
                            if (isS) psv.RemoveSpare(r, c);
                            if (isP) psv.RemoveSpace(r, c);
                            if (space) psv.AddSpace(r, c); else psv.AddSpare(r, c);
                            done.Add(s.ToString());
                        }
                        catch (Exception ee) { skipped.Add(s + " (" + ee.Message + ")"); }
                    }
                    // Commits if anything counts as done, including "already". Otherwise it rolls
                    // back, so an all-failed run leaves no transaction.
                    if (done.Count > 0) t.Commit(); else t.RollBack();
                }
                catch (Exception ex)
                {
                    try { t.RollBack(); } catch { }
                    return "✘  " + word + " failed: " + ex.Message;
                }
            }
            // Any skipped slot turns the result into a warning, even when others succeeded.
            ok = skipped.Count == 0 && done.Count > 0;
            if (done.Count == 0 && skipped.Count == 0) return "⚠  No empty slots found.";
            string msg = (ok ? "✔  " : "⚠  ") + word +
                (done.Count > 0 ? ":  slot " + string.Join(", ", done) : "");
            if (skipped.Count > 0) msg += "\nNot done:  " + string.Join(", ", skipped);
            return msg;
        }

        // One-column panels: ONE breaker holds several poles on a CONTINUOUS R-Y-B
        // sequence — slots 1,2,3 are "RYB1", 4,5,6 are "RYB2"; a run crossing a group
        // boundary is split (slots 3,4,5 are "B1RY2"). `start` = first slot of the circuit.
        internal static string OneColumnName(int start, int poles)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string grp = ""; int seq = -1;
            for (int k = 0; k < poles; k++)
            {
                int slot = start + k;
                string ph = "RYB".Substring((slot - 1) % 3, 1);
                // This is the group number of the slot. Slots 1-3 are group 1 and slot 4 is group
                // 2, because (4+2)/3=2.
                int q = (slot + 2) / 3;
                // A change of group flushes the letters gathered so far with their group number.
                // Start 3 with 3 poles gives "B1", then "RY2", for "B1RY2".
                if (seq >= 0 && q != seq) { sb.Append(grp).Append(seq); grp = ""; }
                grp += ph; seq = q;
            }
            return sb.Append(grp).Append(seq).ToString();
        }

        // Body text of one cell: the PSV's own GetCellText where the API offers it,
        // else the section data's text.
        private static string CellTxt(PanelScheduleView psv, TableSectionData body, int r, int c)
        {
            string txt = null;
            try
            {
                // The reflection lookup runs once per process. A null result is remembered, so
                // later calls go straight to the section data.
                if (!_psvCellTextInit)
                {
                    _psvCellTextInit = true;
                    _psvCellText = typeof(PanelScheduleView).GetMethod("GetCellText",
                        new Type[] { typeof(SectionType), typeof(int), typeof(int) });
                }
                if (_psvCellText != null)
                    txt = _psvCellText.Invoke(psv, new object[] { SectionType.Body, r, c }) as string;
            }
            catch { }
            // An empty result from the view's method also falls back to the section data text.
            if (string.IsNullOrEmpty(txt)) { try { txt = body.GetCellText(r, c); } catch { } }
            return (txt ?? "").Trim();
        }

        // name -> slot, resolved against the schedule's live cells:
        //  1. EXACT: the name already exists in this panel's schedule -> its lowest slot.
        //  2. MULTI-POLE: "R5Y5", "R5Y5B5" -> anchored at pole 1's cell, after checking
        //     each following pole is on the panel, in R-Y-B order, and not already named
        //     as a different circuit.
        //  3. ONE COLUMN: the name must equal the rails of its slots ("RYB2").
        // Only CIRCUIT-SHAPED names (phase letters + number, repeated) go past step 1; a
        // free-text comp note ("To poolpump", "GFI, 20A, 1P") is never offered a slot. For
        // circuit-shaped names that don't resolve, the outcome is ALWAYS a `why` line.
        internal static bool TryNameToSlot(Document doc, ElementId panelId, string text, out int startSlot, out string why)
        {
            startSlot = 0; why = null;
            if (doc == null || string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            // Text with no letters is handled by TryParseStartSlot. Text with no digits cannot
            // name a slot.
            if (!HasLetter(t) || !t.Any(char.IsDigit)) return false;         // comp notes: no slot, no query

            // Matches a chain of 1-3 phase letters, each followed by a number. Only these names
            // are checked in steps 2-4 and given a `why` line.
            bool shaped = Regex.IsMatch(t, @"^([RYBryb]{1,3}\d+)+$");        // "R5", "RY5", "B1RY2"
            PanelScheduleView psv = PsvOf(doc, panelId);
            if (psv == null) { if (shaped) why = "No Panel Schedule view for this panel — \"" + t + "\" kept as a label only."; return false; }
            TableSectionData body = psv.GetSectionData(SectionType.Body);
            int last = body.LastRowNumber;

            // Live read of the schedule: every usable cell, addressed by CELL.
            Dictionary<long, int> cellSlot = new Dictionary<long, int>();     // r*100000+c -> slot
            Dictionary<int, int> slotRow = new Dictionary<int, int>();        // slot -> its row
            Dictionary<int, double> slotSum = new Dictionary<int, double>();  // slot -> its column sum (for the averages)
            Dictionary<int, int> slotCnt = new Dictionary<int, int>();        // slot -> its cell count
            int SlotAt(int rr, int cc)
            {
                int s;
                // Cells are keyed as row*100000+col, so two cells get distinct keys only while the
                // column number stays below 100000.
                if (cellSlot.TryGetValue(rr * 100000L + cc, out s)) return s;
                // Fallback for a cell with no slot of its own, such as a merged or label cell. It
                // picks the slot on the same row whose mean column is closest, and returns 0 when
                // the row has no slot at all.
                int best = 0; double bd = double.MaxValue;                    // nearest slot on the same row
                foreach (KeyValuePair<int, int> kv in slotRow)
                    if (kv.Value == rr)
                    {
                        // The mean column of a slot that spans columns 2 and 3 is 2.5, so a cell
                        // in column 4 is 1.5 away from it.
                        double dd = Math.Abs(slotSum[kv.Key] / slotCnt[kv.Key] - cc);
                        if (dd < bd) { bd = dd; best = kv.Key; }
                    }
                return best;
            }
            Dictionary<int, int> colMin = new Dictionary<int, int>(); // slot -> leftmost column
            Dictionary<long, string> cellTxt = new Dictionary<long, string>(); // r*100000+c -> text
            List<Tuple<int, int, string>> all = new List<Tuple<int, int, string>>();       // every non-empty cell
            Regex circShape = new Regex(@"^[RYBryb]{1,3}\d+$");               // a circuit name, not a comp note
            int nonEmpty = 0, namedCircuits = 0;

            for (int r = body.FirstRowNumber; r <= last; r++)
                for (int c = body.FirstColumnNumber; c <= body.LastColumnNumber; c++)
                {
                    int slot = 0;
                    try { slot = psv.GetSlotNumberByCell(r, c); } catch { slot = 0; }
                    if (slot > 0)
                    {
                        cellSlot[r * 100000L + c] = slot;
                        if (!slotRow.ContainsKey(slot)) { slotRow[slot] = r; slotSum[slot] = 0; slotCnt[slot] = 0; }
                        slotSum[slot] += c; slotCnt[slot]++;
                        int mn;
                        if (!colMin.TryGetValue(slot, out mn) || c < mn) colMin[slot] = c;
                    }
                    string txt = CellTxt(psv, body, r, c);
                    if (txt.Length == 0) continue;
                    nonEmpty++;
                    all.Add(Tuple.Create(r, c, txt));
                    cellTxt[r * 100000L + c] = txt;
                    if (circShape.IsMatch(txt)) namedCircuits++;
                }

            // 1) EXACT name hit.
            List<int> exactSlots = new List<int>();
            foreach (Tuple<int, int, string> cs in all)
                if (cs.Item3.Equals(t, StringComparison.OrdinalIgnoreCase))
                {
                    int es = SlotAt(cs.Item1, cs.Item2);
                    if (es > 0 && !exactSlots.Contains(es)) exactSlots.Add(es);
                }
            // When the name appears more than once, the lowest slot is used, the same as in
            // TryParseStartSlot.
            if (exactSlots.Count > 0) { startSlot = exactSlots.Min(); return true; }
            if (!shaped) return false;                                 // free-text note: never guess a label→slot

            // 2) Multi-pole run: one phase letter per pole, each with its number.
            List<Match> poles = Regex.Matches(t, @"([RYBryb]{1,3})(\d+)").Cast<Match>().ToList();
            List<KeyValuePair<char, int>> phs = new List<KeyValuePair<char, int>>();
            foreach (Match p in poles)
            {
                // A number that fails to parse or is below 1 empties the pole list, which skips
                // steps 2 and 3 and goes straight to the `why` text.
                int n; if (!int.TryParse(p.Groups[2].Value, out n) || n < 1) { phs.Clear(); break; }
                string grp = p.Groups[1].Value;
                for (int i = 0; i < grp.Length; i++) phs.Add(new KeyValuePair<char, int>(char.ToUpperInvariant(grp[i]), n));
            }
            // The multi-pole check only runs when the schedule already has circuit names, and for
            // at most 3 poles, which is one breaker.
            if (namedCircuits > 0 && phs.Count >= 1 && phs.Count <= 3)
            {
                string baseName = phs[0].Key.ToString() + phs[0].Value;
                bool baseSeen = false; string baseErr = null;
                foreach (Tuple<int, int, string> bb in all)
                    if (bb.Item3.Equals(baseName, StringComparison.OrdinalIgnoreCase))
                    {
                        int bs = SlotAt(bb.Item1, bb.Item2);
                        if (bs <= 0) continue;
                        baseSeen = true;
                        bool good = true;
                        int baseIdx = "RYB".IndexOf(phs[0].Key);
                        for (int i = 1; i < phs.Count && good; i++)
                        {
                            // Each following pole is expected one row below, in the same column as
                            // pole 1's cell.
                            int nr = bb.Item1 + i;
                            if (nr > last || SlotAt(nr, bb.Item2) <= 0) { good = false; baseErr = "pole " + (i + 1) + " would fall outside the panel"; break; }
                            // The order wraps, so a run starting at B expects R next, then Y.
                            if (phs[i].Key != "RYB"[(baseIdx + i) % 3]) { good = false; baseErr = "the phase letters are not in R-Y-B order"; break; }
                            string want = phs[i].Key.ToString() + phs[i].Value, have;
                            // A following cell that is empty or free text does not block the run.
                            // Only a different circuit-shaped name does.
                            if (cellTxt.TryGetValue(nr * 100000L + bb.Item2, out have)
                                && circShape.IsMatch(have) && !have.Equals(want, StringComparison.OrdinalIgnoreCase))
                            { good = false; baseErr = "after \"" + baseName + "\" this panel continues with \"" + have + "\", not \"" + want + "\""; break; }
                        }
                        if (good) { startSlot = bs; return true; }
                    }
                // This is only reached when pole 1's name was found but every place it appears
                // failed a check. The last failure is reported.
                if (baseSeen) { why = "\"" + t + "\" is not a valid multi-pole name on this panel (" + baseErr + ") — kept as a label only."; return false; }
            }

            // 3) One-column panel (no circuit names yet, every slot in the same column):
            //    the name must be exactly the rails of the slots it starts at, and all of
            //    those slots must exist.
            int distinctCols = colMin.Values.Distinct().Count();
            // A one-column panel is recognised by every slot sharing the same leftmost column,
            // with no circuit names written yet.
            bool oneCol = namedCircuits == 0 && colMin.Count > 0 && distinctCols == 1;
            if (oneCol && phs.Count >= 1 && phs.Count <= 3)
            {
                string grp = string.Concat(phs.Select(x => x.Key));
                int n = phs[0].Value;
                // Inverts OneColumnName. For "Y2", n=2 and Y sits at index 1, so the start is
                // 3*1+1+1=5, and OneColumnName(5,1) gives "Y2" back.
                int oneStart = 3 * (n - 1) + "RYB".IndexOf(grp[0]) + 1;
                string want = OneColumnName(oneStart, grp.Length);
                // Rebuilding the name from the computed start and comparing it with the text
                // rejects runs that skip a rail. For example, "RB1" rebuilds as "RY1" and fails.
                if (!want.Equals(t, StringComparison.OrdinalIgnoreCase))
                { why = "\"" + t + "\" is not a valid circuit name on this one-column panel (slot " + oneStart + " is named \"" + want + "\") — kept as a label only."; return false; }
                for (int i = 0; i < grp.Length; i++)
                    if (!colMin.ContainsKey(oneStart + i))
                    { why = "\"" + t + "\" needs slot " + (oneStart + i) + " — the panel has only " + colMin.Keys.Max() + " slots. Kept as a label only."; return false; }
                startSlot = oneStart;
                return true;
            }

            // 4) Still nothing: say WHY.
            string baseShown = phs.Count > 0 ? phs[0].Key.ToString() + phs[0].Value : t;
            if (namedCircuits > 0)
            {
                int maxNum = 0;
                foreach (Tuple<int, int, string> cs in all)
                    if (circShape.IsMatch(cs.Item3))
                    {
                        // Takes the first number of each circuit name to report the highest
                        // circuit number present.
                        Match mm = Regex.Match(cs.Item3, @"\d+"); int nn;
                        if (mm.Success && int.TryParse(mm.Value, out nn) && nn > maxNum) maxNum = nn;
                    }
                why = "\"" + baseShown + "\" is not in this panel's schedule (its circuits end at " + maxNum + ") — kept as a label only.";
            }
            else
                why = "Could not read the circuit labels of this panel's schedule — \"" + t + "\" kept as a label only.";
            return false;
        }

        internal static bool ResolveSlot(Document doc, ElementId panelId, string text, out int slot, out bool fromName, out string why)
        {
            fromName = false; why = null;
            // Plain numbers win. A text with any letter-free number never reaches the name lookup,
            // so "3" is always slot 3.
            if (TryParseStartSlot(text, out slot)) return true;
            if (TryNameToSlot(doc, panelId, text, out slot, out why)) { fromName = true; return true; }
            slot = 0; return false;
        }

        // The name with the circuit's phases inserted after its last number (or appended
        // when it has none) — one letter per slot the circuit occupies, taken from the
        // row's position (row offset mod 3 -> R/Y/B). Null if the circuit is not found.
        internal static string PhaseLabelForName(Document doc, ElementId panelId, ElectricalSystem es, string name)
        {
            try
            {
                if (doc == null || es == null || string.IsNullOrEmpty(name)) return null;
                PanelScheduleView psv = PsvOf(doc, panelId);
                if (psv == null) return null;
                TableSectionData body = psv.GetSectionData(SectionType.Body);
                // Every slot of the circuit, with the row it sits on.
                List<int[]> cells = new List<int[]>();
                for (int r = body.FirstRowNumber; r <= body.LastRowNumber; r++)
                    for (int c = body.FirstColumnNumber; c <= body.LastColumnNumber; c++)
                    {
                        try
                        {
                            if (psv.GetCircuitIdByCell(r, c) != es.Id) continue;
                            int slot = psv.GetSlotNumberByCell(r, c);
                            if (slot > 0 && !cells.Any(x => x[1] == slot)) cells.Add(new int[] { r, slot });
                        }
                        catch { }
                    }
                if (cells.Count == 0) return null;
                string[] ph = { "R", "Y", "B" };
                // Rows are consecutive rails: row offset mod 3 is its phase.
                string ph1 = string.Concat(cells.OrderBy(x => x[1])
                    .Select(x => ph[(x[0] - body.FirstRowNumber) % 3]));
                MatchCollection nums = Regex.Matches(name, @"\d+");
                if (nums.Count == 0) return name + ph1;
                Match last_ = nums[nums.Count - 1];
                int after = last_.Index + last_.Length;
                // The phases go right after the last number and the tail is kept. For "L1-1" on
                // two rows R and Y this gives "L1-1RY".
                return name.Substring(0, after) + ph1 + name.Substring(after);
            }
            catch { return null; }
        }

        internal static string PhaseLabelFromSchedule(Document doc, ElementId panelId, ElectricalSystem es, string typed)
        {
            try
            {
                // Name prefix/suffix from the typed text's slot token, if any (kept).
                string prefix = "", suffix = "";
                Match tk = TokenRx.Match(typed ?? "");
                if (tk.Success)
                {
                    List<Match> nums = Regex.Matches(tk.Value, @"\d+").Cast<Match>().ToList();
                    if (nums.Count > 0 && HasLetter(tk.Value))
                    { prefix = tk.Value.Substring(0, nums[0].Index);
                      suffix = tk.Value.Substring(nums[0].Index + nums[0].Length); }
                }
                if (doc == null || es == null) return null;
                PanelScheduleView psv = PsvOf(doc, panelId);
                if (psv == null) return null;
                TableSectionData body = psv.GetSectionData(SectionType.Body);
                // Every slot of the circuit, with the row it sits on.
                List<int[]> cells = new List<int[]>(); // {row, slot}
                for (int r = body.FirstRowNumber; r <= body.LastRowNumber; r++)
                    for (int c = body.FirstColumnNumber; c <= body.LastColumnNumber; c++)
                    {
                        try
                        {
                            if (psv.GetCircuitIdByCell(r, c) != es.Id) continue;
                            int slot = psv.GetSlotNumberByCell(r, c);
                            if (slot > 0 && !cells.Any(x => x[1] == slot)) cells.Add(new int[] { r, slot });
                        }
                        catch { }
                    }
                if (cells.Count == 0) return null;
                string[] ph = { "R", "Y", "B" };
                return string.Join(",", cells.OrderBy(x => x[1])
                    .Select(x => prefix + x[1] + ph[(x[0] - body.FirstRowNumber) % 3] + suffix));
            }
            catch { return null; }
        }

        // Every cell of a circuit in the schedule, as {row, col} pairs: first the cells of
        // its start slot that belong to it; failing that, every body cell that does.
        internal static List<int[]> FindAll(PanelScheduleView psv, ElectricalSystem circuit)
        {
            List<int[]> hits = new List<int[]>();
            if (psv == null || circuit == null) return hits;
            int slot = 0;
            try
            {
                Parameter sp = circuit.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_START_SLOT);
                if (sp != null) slot = sp.AsInteger();
            }
            catch { }
            if (slot > 0)
            {
                IList<int> rs = null, cs = null;
                try { psv.GetCellsBySlotNumber(slot, ref rs, ref cs); } catch { }
                if (rs != null)
                    for (int i = 0; i < rs.Count; i++)
                        try
                        {
                            if (psv.GetCircuitIdByCell(rs[i], cs[i]) == circuit.Id)
                                hits.Add(new int[] { rs[i], cs[i] });
                        }
                        catch { }
            }
            // Cells read through the start slot are returned as they are. The full grid scan only
            // runs when that read gives nothing.
            if (hits.Count > 0) return hits;        // direct slot read-back is authoritative
            try
            {
                TableSectionData body = psv.GetSectionData(SectionType.Body);
                for (int r = body.FirstRowNumber; r <= body.LastRowNumber; r++)
                    for (int c = body.FirstColumnNumber; c <= body.LastColumnNumber; c++)
                        try
                        {
                            if (psv.GetCircuitIdByCell(r, c) == circuit.Id)
                                hits.Add(new int[] { r, c });
                        }
                        catch { }
            }
            catch { }
            return hits;
        }

        internal static bool Find(PanelScheduleView psv, ElectricalSystem circuit, out int row, out int col)
        {
            row = -1; col = -1;
            List<int[]> cells = FindAll(psv, circuit);
            if (cells.Count == 0) return false;
            row = cells[0][0]; col = cells[0][1];
            return true;
        }

        private static PanelScheduleView PsvOf(Document doc, ElementId panelId)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>()
                .FirstOrDefault(v => v.GetPanel() == panelId);
        }

        // Verify-and-lock: lock every cell of the circuit in its own transaction, then read
        // back after commit whether the lock held; up to 3 attempts. Returns true only when
        // the committed read-back shows the circuit's first cell locked.
        internal static bool EnsureLocked(Document doc, ElementId panelId, ElementId circuitId, out string dbg)
        {
            dbg = "not reached";
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    using (Transaction t = new Transaction(doc, "DRABEBEX - Lock Circuit"))
                    {
                        t.Start();
                        // Regenerates before reading the schedule, so the lookup sees the
                        // document's current state.
                        doc.Regenerate();
                        PanelScheduleView psv = PsvOf(doc, panelId);
                        ElectricalSystem es = doc.GetElement(circuitId) as ElectricalSystem;
                        // A missing schedule view ends all attempts. A circuit not yet in the grid
                        // only ends this attempt.
                        if (psv == null) { dbg = "no Panel Schedule view for the panel"; t.RollBack(); return false; }
                        List<int[]> cells = FindAll(psv, es);
                        if (cells.Count == 0) { dbg = "circuit not found in the schedule grid"; t.RollBack(); continue; }
                        // Lock every cell of the circuit.
                        string lastErr = null;
                        foreach (int[] sp in cells)
                            try { DrabebexCompat.SetLockSlot(psv, sp[0], sp[1], true); }
                            catch (Exception ex) { lastErr = ex.Message; }
                        // Errors on single cells do not stop the commit. Only the last message is
                        // kept in `dbg`.
                        if (lastErr != null) dbg = "SetLockSlot ERR: " + lastErr;
                        t.Commit();
                    }
                }
                catch (Exception ex) { dbg = "attempt " + attempt + " ERR: " + ex.Message; continue; }

                // After commit: does the read-back show it locked?
                try
                {
                    PanelScheduleView psv = PsvOf(doc, panelId);
                    ElectricalSystem es = doc.GetElement(circuitId) as ElectricalSystem;
                    List<int[]> cells = FindAll(psv, es);
                    // Success is judged by the first cell only, read after commit with a fresh
                    // view and circuit.
                    if (cells.Count > 0 && psv.IsSlotLocked(cells[0][0], cells[0][1]))
                    {
                        int got = 0;
                        try { Parameter sp = es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_START_SLOT); if (sp != null) got = sp.AsInteger(); }
                        catch { }
                        dbg = "OK — slot " + got + ", cell(" + cells[0][0] + "," + cells[0][1] +
                              "), " + cells.Count + " cell(s) locked";
                        return true;
                    }
                    dbg = "attempt " + attempt + ": lock was not retained after commit";
                }
                catch (Exception ex) { dbg = "verify ERR: " + ex.Message; }
            }
            return false;
        }
    }
}
