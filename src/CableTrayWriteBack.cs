/*
 * Writes a new cable text into the Revit model for a batch of panel rows, inside one transaction,
 * and returns a summary message. Run loads the rows with CtData.Load and finds each target panel
 * by name. It then picks the feeder circuits on the panel's Fed From panel whose "To" list names
 * that panel, and narrows them by the old cable text when more than one matches. It writes the
 * cable parameter on each chosen circuit and its targets, then the panel's MAIN_SLD_CABLE. Rows
 * that cannot be matched or written are collected as messages instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DRABEBEX
{
    internal static class CableTrayWriteBack
    {
        static bool Eq(string a, string b)
        {
            // Null counts as empty, and surrounding spaces and letter case are ignored, so " db-1
            // " equals "DB-1".
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        // name list, comma separated.
        static List<string> Names(string s)
        {
            // For example, "A, ,B," yields ["A","B"], because blank entries are dropped both by
            // the split and after trimming.
            return (s ?? "").Split(new char[] { ',' },
                       StringSplitOptions.RemoveEmptyEntries)
                   .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        // Cable text for comparing, with the quantity removed.
        static string N(string s)
        {
            return CableTrayPanelSuggest.NormName(CableTrayCalc.StripQty(s ?? ""));
        }

        // Target name pasted from a list ("TB_38 a|DB-ENG.MGA (0.25 Ω)") - first part.
        static string FirstLine(string s)
        {
            s = (s ?? "").Trim();
            // With no separator, the whole trimmed text is kept as the name.
            int i = s.IndexOfAny(new char[] { '|', '\n', '\r' });
            return (i >= 0 ? s.Substring(0, i) : s).Trim();
        }

        /// <summary>
        /// items: {SourcePanelName, TargetPanelName, NewCable, OldCableInDrawing} row list.
        /// For each target panel, the new cable is written to the feeder circuit(s)
        /// (fed from the source panel) and to the panel's MAIN_SLD_CABLE parameter.
        /// </summary>
        internal static string Run(Document doc, List<string[]> items)
        {
            // Returns an empty string, not a message, and opens no transaction when nothing is
            // given.
            if (items == null || items.Count == 0) return "";
            var rows = CtData.Load(doc);
            int n = 0, secs = 0;
            var miss = new List<string>();

            using (var txn = new Transaction(doc, "DRABEBEX – Cable Tray: cable written to the model"))
            {
                txn.Start();
                foreach (var it in items)
                {
                    // Each item needs at least four entries; the source name at index 0 is not
                    // read, and the panel's own FedFrom is used instead.
                    string to = FirstLine(it[1]);
                    string cable = (it[2] ?? "").Trim();
                    string oldC = it[3] ?? "";

                    // Takes the first panel row with a matching name; later duplicates are
                    // ignored.
                    var panel = rows.FirstOrDefault(r => r.IsPanel && Eq(r.PanelName, to));
                    if (panel == null) { miss.Add(to + ": panel not found"); continue; }

                    // feeder circuits supplying this panel (Fed From = source panel)
                    var feeders = rows.Where(r => !r.IsPanel && !r.IsSpare
                        && r.FeedsPanel && Eq(r.PanelName, panel.FedFrom)
                        && r.Defs != null
                        && Names(r.Defs.ContainsKey("To") ? r.Defs["To"] : "")
                              .Any(nm => Eq(nm, panel.PanelName))).ToList();
                    var target = feeders;
                    // With zero or one feeder nothing is narrowed. With several, only those whose
                    // stored cable equals the old drawing cable, after quantity removal and
                    // normalising, are written. If none match, the whole item is skipped, panel
                    // parameter included.
                    if (feeders.Count > 1)
                    {
                        var oldN = N(oldC);
                        var narrow = feeders.Where(f => N(f.GetVal("Cable")) == oldN).ToList();
                        if (narrow.Count == 0) { miss.Add(to + ": " + feeders.Count +
                            " feeder circuits, none with the old cable - not written"); continue; }
                        target = narrow;
                    }

                    foreach (var f in target)
                    {
                        var es = doc.GetElement(f.Id) as ElectricalSystem;
                        // write to the circuit and its targets; only the circuit itself counts.
                        if (es != null)
                        {
                            // Only the circuit's own write decides the count; results on its other
                            // targets are not reported.
                            bool done = false;
                            foreach (var t in CableConduitCommand.TargetsOf(
                                new List<ElectricalSystem> { es }))
                            {
                                bool ok = CableConduitCommand.SetText(
                                        t, CableConduitCommand.CableParam, cable);
                                if (t.Id == es.Id)
                                    done = ok;
                            }
                            if (done) n++;
                            else miss.Add(to + ": circuit " + f.CircuitNo + " cable parameter not written" +
                                          CableConduitCommand.WhyText(CableConduitCommand.CableParam));
                        }
                    }

                    // panel: main SLD cable parameter
                    var pel = doc.GetElement(panel.Id);
                    // The panel parameter is written even if circuit writes failed. A panel
                    // failure is reported only when no feeder circuit was targeted.
                    if (pel != null && CableConduitCommand.SetText(
                            pel, PanelSLDCommand.SldName("MAIN_SLD_CABLE"), cable))
                        secs++;
                    else if (target.Count == 0) miss.Add(to + ": no feeder circuit and MAIN_SLD_CABLE could not be written");
                }
                // One commit covers every item, so all successful writes land together.
                txn.Commit();
            }

            // For example, 2 circuits and 1 panel give "Model: 2 circuit(s) + 1 panel(s) written".
            string msg = "Model: " + n + " circuit(s) + " + secs + " panel(s) written";
            if (miss.Count > 0) msg += "  |  " + string.Join("; ", miss);
            return msg + ".  Draw the Panel SLD / the section again to see it.";
        }
    }
}
