/*
 * Provides the Revit command that opens the Panel SLD window and draws single-line diagrams for
 * electrical panels, plus the shared-parameter naming those diagrams read from. Parameter names
 * start from fixed defaults; a per-user text file can override them, and five of them are taken
 * from CableConduitCommand settings, which win over the file. PN resolves each name, and the
 * SLD_PARAMS table is rebuilt from PN whenever the names are reloaded or changed. The modeless
 * window sends its actions back through an ExternalEvent to RunLive or RunSelected. Both of these
 * call DrawCore, and RunSelected first groups every electrical system by its panel into the shared
 * _batch, which DrawCore calls can read until the run ends.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using DB = Autodesk.Revit.DB;
using E = Autodesk.Revit.DB.Electrical;

namespace DRABEBEX
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class PanelSLDCommand : IExternalCommand
    {
        public const string IconBase64 = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAERElEQVR42u2XTUxcVRTH/+e892aGjwEGKG2RtAnUL0jU0BiXTLspsuiiCWzcGRdaP4Jo0o3J47nDhRVNqbqzbgyTuCm21DYRjDGaZmpqrLSiNGgYU0oZCgzMvHn3Hhdvhg4K8jWs9Oxu8nvn/O87595zD2EL1maLCYxgtDeqOs9Mly16yVEIxPMq2y6/uW8JBAAkW/FpbgUedcgDABvC31XN1ppstJJpQWOuAbT/lm0LOw52Q4DQ4Y/i5r5s5AXPTY87PXTl2OkxiMgilBcSgwjbNN4I6BwUAyDZkyo9UhppGLCs0gsdp2+dsEorps1QWTkHQqZkkNmugI2VixB6Qe3V4zUs+CxQXnXUS6dEedmTJHJfRKovvv7ogO9ta/nfnIC8CCJp778QNOTQOaussksrD9l06tTF7kfeAYRyrrYvwLaFf25ZT1AME8lGLk8syGhvVHV88OsZKxR+iQ0T6fmZT5bmgi8u1t9T5YkFqWuJbiii+QbEcUgXCBDa6vF5tn+8x7QCfaLFTMvyQ1defTyxtb37MSn/e4/1XW8tqaqtddPzWVHrV7WGYosN0VqHhI3PCWRqyPOk5Q+DTVLaW3cjZIgEQhXW8tzMzKVTT16DiB+o/b2bT5tm8HsiJhENYiOXeg2IrJk5IoLKpv2jZFr/Uk4EYv+wiVYgYoho8bzMM8Pdj11ddQ8QG4AQPHdZAwIzUMLEBmQN91IgjNgEEa3Lrfizcv6ULpCXT8G711uDJbUHVXo+IsRniSiglX4FhCkCsUC0nwLNDNZEqIHgLDFbG3KgASIKiOiXzWD4z8zy/clLPc0PUlBYhMf7xsJekKaJjFCGvXWLa+ecHzOXApI2+yuzriUqy4mJCJD172ltVHUOyp1IEpyMQAPARDLOjZHDenucquoclDvNN0BOrq+sXMWjGNGxLlKiPLWSP61UrIvU/gRUrItUrItUPHFebZ8zVKyLFAC96V6w2/a/gFUCbNtmMrJGfm2A2bblHyKLya0sOltayHEcrd2UC5AporXOJBcch3Rhkyo2RzmpDMfR7f2/NJmG9aGIHPHbO30r3vLJL7qbf0JeuUNF4vyY/k0IoP398TCLjgcr9x5aujupAY3SmoOcWbiX0ISnhl97eGY3OG7rhQEikaw6EayoOzT/+49u4ptPeerrczx3+wc3VLmnHp73HIjE59yicW0jMHixPk4AwCxNxKZamr7N7vwMsqkklqZ/Y5ChiKXxQePBjjmQNAEARgCzPLEguS/iWrlGeUOLm747qUV7CB94QolWQa342opjoh1zTBwvLEKybaGhehh7l24Ol1Q3HM0szAAAAuEapGenrnJpKjqUOJ+20YvicBXRocTHaTi9fgHmW/LxvrGwVxJ4m0AdgDARLruu9daXbxyYzRdrUbm/vaKpcBbwx7DC99uucauf3/4gUjCUyBpwsbm1X6ybAYvN/RftL4Pqb0uEZG+FAAAAAElFTkSuQmCC";

        private const string P_WIRE_SIZE = "Wire Size";
        private const string P_HOT_SIZE = "Hot Conductor Size";
        private const string P_GROUND_SIZE = "Ground Conductor Size";
        private const string P_WIRE_TYPE = "Wire Type";
        private const string P_HOT = "Number of Hot Conductors";
        private const string P_NEUTRAL = "Number of Neutral Conductors";
        private const string P_GROUND = "Number of Ground Conductors";
        internal const string N_FRAME = "Frame";
        internal const string N_NOTES = "Circuit Notes";
        internal const string N_SC = "Short Circuit Rating";
        private const bool DRAW_METERING = true;
        private const int MaxOpenViews = 10;
        private const int CableWrap = 45;
        private const string MultiViewName = "SLD - PART1";

        /// <summary>
        /// Lazily built table of parameter definitions; set back to null wherever names are loaded
        /// or changed, so the next SLD_PARAMS read rebuilds it with the current names.
        /// </summary>
        private static SldParamDef[] _sldParams;
        /// <summary>
        /// True when the names file holds the line ASK=NO; SaveSldNames writes that line back only
        /// while this is set.
        /// </summary>
        private static bool _sldAskOff;
        private static bool _askedThisSession;
        private const string INFO_FREQ = "50HZ";
        /// <summary>
        /// The one open Panel SLD window, or null; the Closed handler clears it so the next click
        /// opens a fresh window.
        /// </summary>
        private static PanelSldLiveWindow _live;
        internal static string LiveMsg;
        internal static ElementId LastViewId;
        /// <summary>
        /// Systems grouped by base equipment for the current RunSelected batch; set before drawing
        /// starts and cleared in that method's finally block.
        /// </summary>
        private static SldBatch _batch;
        private static Dictionary<string, DB.Parameter> _pmap;
        private static ElementId _pmapId;
        private const double LinePitch = 0.22;
        private const double TopExt = 9.6;

        private static string P_SLD_CABLE { get { return PN("SLD_CABLE"); } }
        private static string P_SLD_TYPE { get { return PN("SLD_BREAKER_TYPE"); } }
        private static string P_SLD_AF { get { return PN("SLD_AF"); } }
        private static string P_SLD_SC { get { return PN("SLD_SC"); } }
        private static string P_SLD_LEN { get { return PN("SLD_CABLE_LENGTH"); } }
        private static string P_SLD_NOTE { get { return PN("SLD_NOTE"); } }
        private static string P_MAIN_TYPE { get { return PN("MAIN_SLD_BREAKER_TYPE"); } }
        private static string P_MAIN_AF { get { return PN("MAIN_SLD_AF"); } }
        private static string P_MAIN_SC { get { return PN("MAIN_SLD_SC"); } }
        private static string P_MAIN_CABLE { get { return PN("MAIN_SLD_CABLE"); } }
        private static string P_MAIN_CONDUIT { get { return PN("MAIN_SLD_CONDUIT"); } }
        private static string P_SLD_DPM { get { return PN("SLD_DPM"); } }
        private static string P_SLD_LAMPS { get { return PN("SLD_LAMPS"); } }

        /// <summary>
        /// Reads the stored "SldDirUp" setting from SldShow, falling back to false when it has not
        /// been saved.
        /// </summary>
        internal static bool SldUp
        {
            get { return SldShow.GetOr("SldDirUp", false); }
        }

        internal static SldParamDef[] SLD_PARAMS
        {
            get { return _sldParams ?? (_sldParams = BuildSldParams()); }
        }

        /// <summary>
        /// Builds a definition whose name is resolved through PN at build time, while DefaultName
        /// keeps the fixed key that the names file and the Cable &amp; Conduit settings are matched
        /// against.
        /// </summary>
        private static SldParamDef Def(string defaultName, string guid, string desc, string example, bool equip, bool circuit)
        {
            return new SldParamDef(PN(defaultName), guid, desc, example, equip, circuit, false) { DefaultName = defaultName };
        }

        private static SldParamDef[] BuildSldParams()
        {
            return new[] {
                Def("SLD_CABLE",          "5a1f3c7e-2b64-4d1a-9c58-7e0d41b6a301",
                    "Circuit: cable text, written on the circuit and on its elements (the Cable & Conduit & CB window writes it)",
                    "(4X35+16 mm2) CU/XLPE/PVC", true, true),
                Def("SLD_CONDUIT",        "c92e84d0-6f13-4b7a-8a25-13fd5e9b7c02",
                    "Circuit: conduit text, drawn beside the cable on the Panel SLD",
                    "3x25 mm PVC   /   PVC 20mm", true, true),
                Def("SLD_FROM",           "7b3d92a4-1c58-4e0f-b6a7-2d94f0c85e03",
                    "Circuit: where it comes from (panel name)",
                    "LP-1", true, true),
                Def("SLD_TO",             "e4a61c3b-9d27-4f85-a1b0-58c7d3e92f04",
                    "Circuit: where it goes to (circuit number / panel name)",
                    "3/LP-1", true, true),
                Def("SLD_AT",             "3e9b7a52-84d1-4c06-b2f3-91a0d5c6e7b4",
                    "Circuit breaker: Ampere Trip (AT), drawn under the breaker",
                    "100   /   20", true, true),
                Def("SLD_AF",             "8d14c2a7-5b39-4e60-a7d2-0c93f1e4b852",
                    "Circuit breaker: Ampere Frame (AF)",
                    "250   (drawn as  250 A)", true, true),
                Def("SLD_BREAKER_TYPE",   "4375fd4b-c66f-4abc-b248-68e83f0e5efc",
                    "Breaker type, written after the rating:  100A (MCCB)",
                    "ACB   /   MCCB   /   MCB", false, true),
                Def("SLD_CABLE_LENGTH",   "b7d2e1a4-3c5f-4a96-8e10-6f2c9d7a5b13",
                    "Cable length (m), written beside the conduit text (alone when there is no conduit):  PVC 20mm - 46.5 m",
                    "46.5   /   120", false, true),
                Def("SLD_NOTE",           "3683766b-9b53-49cc-a359-bb1783681abd",
                    "Circuit: DRABEBEX note (one Panel Schedule column). Items separated by comma / + : ELCB [30mA], CONT. [text], P.B [text] draw the symbols on the feeder; any other text is written under the load. Empty = nothing",
                    "ELCB 30mA, CONT. 20A-3PH, P.B   /   CONT.+P.B   /   Spare", false, true),
                Def("SLD_SC",             "f6a40aee-f08d-45ea-923b-71b9edb55737",
                    "Short-circuit rating drawn under each circuit breaker",
                    "16   (drawn as  16 KA)", false, true),
                Def("SLD_DPM",            "11ae688e-1d89-4410-8c13-d4cc89479f84",
                    "Panel: text inside the meter box. Empty = no meter box and no text.  NO or - = hide the meter box and lamps",
                    "DPM   /   PM   /   NO", true, false),
                Def("SLD_LAMPS",          "19721274-82a7-476b-9a9e-41813b2ffa71",
                    "Panel: indicator lamps next to the meter (max 4). Empty = R Y B.  NO or - = no lamps",
                    "R Y B   /   L1 L2 L3   /   NO", true, false),
                Def("MAIN_SLD_BREAKER_TYPE", "ae94aec6-1315-4e9b-85ee-8f82bde9a8c2",
                    "Panel: MAIN breaker type, written after its rating:  1000A (ACB)",
                    "ACB   /   MCCB", true, false),
                Def("MAIN_SLD_AF",        "5b0de1f6-c84b-47a7-b461-2b4f16754751",
                    "Panel: MAIN breaker frame size (AF)",
                    "1500   (drawn as  1500 A)", true, false),
                Def("MAIN_SLD_SC",        "c672645f-24fb-4b07-aaf9-687b89f18486",
                    "Panel: short-circuit rating of the MAIN breaker and of the info block (\"50HZ, 25 KA\"). Used when the panel's own \"Short Circuit Rating\" is empty",
                    "25   (drawn as  25 KA)", true, false),
                Def("MAIN_SLD_CABLE",     "e78050fd-56aa-442d-99de-5325ad7299d1",
                    "Panel: MAIN feeder cable text",
                    "9(3X35+16 mm2+E16 mm2) CU/XLPE/PVC", true, false),
                Def("MAIN_SLD_CONDUIT",   "6c1f9a52-7d3e-4b84-9a0f-2e5b8d41c7a9",
                    "Panel: MAIN feeder conduit text, drawn beside the main cable",
                    "PVC 63mm   /   GI 50mm", true, false)
            };
        }

        /// <summary>
        /// Per-user file under the roaming application data folder, one DEFAULT_NAME=Your Name pair
        /// per line, with # starting a comment line.
        /// </summary>
        private static string SldNamesFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "DRABEBEX", "SldParamNames.txt"); }
        }

        /// <summary>
        /// Each of these accessors reloads the names file first, so edits made to it since the last
        /// call take effect; reloading also drops the cached SLD_PARAMS table.
        /// </summary>
        internal static string AfParamName() { LoadSldNames(); return P_SLD_AF; }

        internal static string ScParamName() { LoadSldNames(); return P_SLD_SC; }

        internal static string TypeParamName() { LoadSldNames(); return P_SLD_TYPE; }

        internal static string SldName(string defaultName) { LoadSldNames(); return PN(defaultName); }

        /// <summary>
        /// Case-insensitive match on the default name, so "sld_af" finds the SLD_AF definition;
        /// returns null when no definition has that default name.
        /// </summary>
        internal static SldParamDef SldDef(string defaultName)
        {
            LoadSldNames();
            return SLD_PARAMS.FirstOrDefault(d => string.Equals(d.DefaultName, defaultName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reloads before editing so other saved overrides are kept; a blank name or "SLD_AF"
        /// itself removes the override, leaving PN to fall back to the default. The change is
        /// written straight to the names file.
        /// </summary>
        internal static void SetAfParamName(string name)
        {
            LoadSldNames();
            string n = (name ?? "").Trim();
            if (n.Length == 0 || n.Equals("SLD_AF", StringComparison.OrdinalIgnoreCase)) _sldNames.Remove("SLD_AF");
            else _sldNames["SLD_AF"] = n;
            _sldParams = null;
            SaveSldNames();
        }

        /// <summary>
        /// Resolves a default name in three steps: a Cable &amp; Conduit name first, then a
        /// non-blank override from the names file, then the default itself. For example, with the
        /// file line SLD_SC=KA Rating, PN("SLD_SC") returns "KA Rating", and without that line it
        /// returns "SLD_SC".
        /// </summary>
        private static string PN(string defaultName)
        {
            // Names set in the Cable & Conduit & CB window take precedence.
            string c = CcName(defaultName);
            if (c != null) return c;
            string v;
            return _sldNames.TryGetValue(defaultName, out v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : defaultName;
        }

        /// <summary>
        /// Only SLD_CABLE, SLD_CONDUIT, SLD_FROM, SLD_TO and SLD_AT map to Cable &amp; Conduit
        /// settings; any other name, or a blank setting, yields null so PN goes on to the names
        /// file.
        /// </summary>
        private static string CcName(string defaultName)
        {
            string n = null;
            switch ((defaultName ?? "").ToUpperInvariant())
            {
                case "SLD_CABLE":   n = CableConduitCommand.CableParam; break;
                case "SLD_CONDUIT": n = CableConduitCommand.ConduitParam; break;
                case "SLD_FROM":    n = CableConduitCommand.FromParam; break;
                case "SLD_TO":      n = CableConduitCommand.ToParam; break;
                case "SLD_AT":      n = CableConduitCommand.AtParam; break;
            }
            return !string.IsNullOrWhiteSpace(n) ? n.Trim() : null;
        }

        /// <summary>
        /// Rebuilds the name overrides from scratch on every call, so a key removed from the file
        /// stops applying, and resets the ASK flag and the cached definition table.
        /// </summary>
        private static void LoadSldNames()
        {
            _sldNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _sldAskOff = false;
            _sldParams = null;
            try
            {
                if (!File.Exists(SldNamesFile)) return;
                foreach (string raw in File.ReadAllLines(SldNamesFile))
                {
                    // A line with no '=' or one that starts with '=' has no key and is skipped;
                    // "ASK = no" sets the ask-off flag, while other pairs need both a key and a
                    // value to be stored.
                    int eq = raw.IndexOf('=');
                    if (eq <= 0) continue;
                    if (raw.TrimStart().StartsWith("#")) continue;
                    string key = raw.Substring(0, eq).Trim();
                    string val = raw.Substring(eq + 1).Trim();
                    if (key.Equals("ASK", StringComparison.OrdinalIgnoreCase))
                        _sldAskOff = val.Equals("NO", StringComparison.OrdinalIgnoreCase);
                    else if (key.Length > 0 && val.Length > 0)
                        _sldNames[key] = val;
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the header, then ASK=NO when set, then overrides sorted by key; an entry whose
        /// value equals its key ignoring case is left out because PN would return the default
        /// anyway. Write errors are swallowed.
        /// </summary>
        private static void SaveSldNames()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SldNamesFile));
                var lines = new List<string> {
                    "# DRABEBEX Panel SLD parameter names:  DEFAULT_NAME=Your Name   (ASK=NO stops the add-parameters window)"
                };
                if (_sldAskOff) lines.Add("ASK=NO");
                foreach (var kv in _sldNames.OrderBy(k => k.Key))
                    if (!kv.Key.Equals(kv.Value, StringComparison.OrdinalIgnoreCase))
                        lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(SldNamesFile, lines);
            }
            catch { }
        }

        /// <summary>
        /// The typed array must line up index by index with SLD_PARAMS, and a length mismatch or
        /// null leaves every name unchanged. A blank entry means the default name.
        /// </summary>
        private static void ApplyTypedNames(string[] typed)
        {
            SldParamDef[] defs = SLD_PARAMS;
            if (typed == null || typed.Length != defs.Length) return;
            bool changedCb = false;
            for (int i = 0; i < defs.Length; i++)
            {
                string d = defs[i].DefaultName;
                string name = (typed[i] ?? "").Trim();
                if (name.Length == 0) name = d;

                // These names are stored by the Cable & Conduit & CB window.
                switch (d.ToUpperInvariant())
                {
                    case "SLD_CABLE":
                        CableConduitCommand.CableParam = name; changedCb = true; _sldNames.Remove(d); continue;
                    case "SLD_CONDUIT":
                        CableConduitCommand.ConduitParam = name; changedCb = true; _sldNames.Remove(d); continue;
                    case "SLD_FROM":      CableConduitCommand.FromParam = name; changedCb = true; _sldNames.Remove(d); continue;
                    case "SLD_TO":        CableConduitCommand.ToParam = name; changedCb = true; _sldNames.Remove(d); continue;
                    case "SLD_AT":        CableConduitCommand.AtParam = name; changedCb = true; _sldNames.Remove(d); continue;
                }
                // A name equal to its default, ignoring case, clears the override instead of
                // storing a redundant entry.
                if (name.Equals(d, StringComparison.OrdinalIgnoreCase)) _sldNames.Remove(d);
                else _sldNames[d] = name;
            }
            // Cable & Conduit settings are saved only when one of those five names was assigned in
            // the loop; the table is then dropped so it is rebuilt with the new names.
            if (changedCb) CableConduitCommand.SaveConfig();
            _sldParams = null;
        }

        /// <summary>
        /// A Revit cancellation inside the command becomes Result.Cancelled; any other exception is
        /// passed to DrabebexSafe.Fail together with the command's type name and the message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try { return ExecuteCore(commandData, ref message, elements); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;

            // Only one window at a time: a second click brings the open one forward.
            if (_live != null && _live.IsLoaded)
            {
                _live.Activate();
                return Result.Succeeded;
            }

            // Shift + click: read the parameters once before the window opens.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                string quickMsg = "";
                DrawCore(uiapp, ref quickMsg, 1, true, null, false, true, null, false);
            }

            // The window cannot call the Revit API from its own events, so its actions are queued
            // through this ExternalEvent and run by the handler when Revit raises it.
            var handler = new CcActionHandler();
            ExternalEvent extEvent = ExternalEvent.Create(handler);

            _live = new PanelSldLiveWindow(handler, extEvent);
            // Clearing the reference on close lets the single-window check above open a new window
            // next time.
            _live.Closed += (s, e) => { _live = null; };
            _live.Show();
            return Result.Succeeded;
        }

        /// <summary>
        /// Mode 2 without paramsOnly goes to the ticked-list batch. Mode 1 repeats DrawCore until
        /// it returns something other than Succeeded, such as a cancelled pick, counting each
        /// finished diagram; other modes or paramsOnly run once.
        /// </summary>
        internal static void RunLive(UIApplication app, PanelSldLiveWindow win, int mode, bool paramsOnly)
        {
            if (mode == 2 && !paramsOnly) { RunSelected(app, win); return; }
            int drawn = 0;
            string info = "";
            try
            {
                do
                {
                    string msgR = "";
                    Result r = DrawCore(app, ref msgR, mode, paramsOnly, win, win.OpenAfter, paramsOnly, null, false);
                    // LiveMsg, filled in by DrawCore, is kept as extra status text; the last
                    // non-empty value wins.
                    if (!string.IsNullOrEmpty(LiveMsg)) info = LiveMsg;
                    if (r == Result.Failed) { win.SetStatus("Error: " + msgR, true); return; }
                    if (r != Result.Succeeded) break;          // cancelled
                    if (!paramsOnly) drawn++;
                } while (mode == 1 && !paramsOnly);
            }
            catch (Exception ex) { win.SetStatus("Error: " + ex.Message, true); return; }

            // Status after the loop: for example, two diagrams drawn and then a cancelled pick
            // gives "2 diagram(s) drawn.  " plus the info text; with nothing drawn, info starting
            // with "Select" is shown as an error.
            if (paramsOnly) { win.SetStatus(string.IsNullOrEmpty(info) ? "Ready." : info, false); return; }
            if (drawn > 0) win.SetStatus(drawn.ToString() + " diagram(s) drawn.  " + info, false);
            else win.SetStatus(string.IsNullOrEmpty(info) ? "Nothing drawn." : info, info.StartsWith("Select"));
        }

        // Draws the panels ticked in the window's list, either each on its own view or all in one view.
        internal static void RunSelected(UIApplication app, PanelSldLiveWindow win)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null) { win.SetStatus("No active document.", true); return; }
            Document doc = uidoc.Document;
            ElementId catId = new ElementId(BuiltInCategory.OST_ElectricalEquipment);
            List<FamilyInstance> panels = new List<FamilyInstance>();
            HashSet<ElementId> seen = new HashSet<ElementId>();
            // Entries are looked up through the string overload of GetElement; elements that are
            // not family instances of the electrical equipment category, or duplicates, are
            // dropped.
            foreach (string id in win.DrawUids)
            {
                FamilyInstance p = doc.GetElement(id) as FamilyInstance;
                if (p != null && p.Category != null && p.Category.Id == catId && seen.Add(p.Id)) panels.Add(p);
            }
            if (panels.Count == 0) { win.SetStatus("Tick at least one panel in the list first (or use Pick panel).", true); return; }

            // Drawing into one view needs at least two panels; with a single panel this stays
            // false and the panel is drawn on its own view.
            bool oneView = win.OneView && panels.Count > 1;
            _multiName = string.IsNullOrWhiteSpace(win.ViewName) ? MultiViewName : win.ViewName.Trim();
            PanelGapX = win.GapX;
            PanelGapY = win.GapY;

            TransactionGroup tg = null;
            try
            {
                string prepMsg = "";
                // A first pass of DrawCore runs before the transaction group is opened, and its
                // failure or cancellation stops the batch before anything is drawn.
                Result prep = DrawCore(app, ref prepMsg, 2, false, win, false, true, null, false);
                if (prep == Result.Failed) { win.SetStatus("Error: " + prepMsg, true); return; }
                if (prep != Result.Succeeded) { win.SetStatus("Cancelled.", false); return; }

                // Group all electrical systems by their base equipment once for the whole batch.
                SldBatch batch = new SldBatch { Systems = new Dictionary<ElementId, List<E.ElectricalSystem>>() };
                // One collector pass over every electrical system replaces a search per panel;
                // systems with no base equipment belong to no panel and are skipped.
                foreach (E.ElectricalSystem cb in new FilteredElementCollector(doc).OfClass(typeof(E.ElectricalSystem)).Cast<E.ElectricalSystem>())
                {
                    ElementId bId = cb.BaseEquipment != null ? cb.BaseEquipment.Id : null;
                    if (bId == null) continue;
                    List<E.ElectricalSystem> lst;
                    if (!batch.Systems.TryGetValue(bId, out lst))
                        batch.Systems[bId] = lst = new List<E.ElectricalSystem>();
                    lst.Add(cb);
                }
                _batch = batch;

                // All per-panel transactions run inside this group so that they can be merged into
                // one undo step or all rolled back.
                tg = new TransactionGroup(doc, "DRABEBEX – Panel SLD (" + panels.Count.ToString() + " panels)");
                tg.Start();

                int drawn = 0;
                bool cancelled = false;
                bool merged = false;
                string mergedName = "";
                List<string> skipped = new List<string>();
                List<string> failed = new List<string>();
                List<ElementId> views = new List<ElementId>();

                if (oneView)
                {
                    var data = new List<KeyValuePair<FamilyInstance, SldPanel>>();
                    foreach (FamilyInstance p in panels)
                    {
                        string why;
                        // Panels whose data cannot be read are listed as skipped with the reason
                        // ReadPanelData gives.
                        SldPanel sp = ReadPanelData(doc, p, catId, out why);
                        if (sp == null) skipped.Add(why);
                        else data.Add(new KeyValuePair<FamilyInstance, SldPanel>(p, sp));
                    }
                    if (data.Count >= 2)
                    {
                        bool tree = false;
                        // When the window says not to ask, the stored tree choice is used;
                        // otherwise the user is asked only if the panels feed each other. Answer 0
                        // means tree, 1 means grid, and any other answer, such as Cancel, cancels
                        // the whole batch.
                        if (HasPanelHierarchy(doc, data) && !win.AskTree)
                        {
                            tree = win.TreeMode;
                        }
                        else if (HasPanelHierarchy(doc, data))
                        {
                            int ans = DrabebexMsg.Ask("DRABEBEX - Panel SLD", "These panels feed each other.",
                                "Draw them as a TREE (the main panel on top, the panels it feeds below it, joined with lines) or each panel on its own (grid, no lines)?",
                                DrabebexMsgKind.Question, new[] { "Tree", "Each on its own", "Cancel" });
                            if (ans == 0) tree = true;
                            else if (ans != 1) cancelled = true;
                        }
                        if (!cancelled)
                        {
                            MultiReplaceMode = win.ReplaceMode;
                            win.SetStatus("Drawing " + data.Count.ToString() + " panels in one view ...", false);
                            string mergeMsg = "";
                            ViewDrafting mergedView;
                            Result mr = DrawMerged(app, data, out mergedView, ref mergeMsg, tree);
                            if (mr == Result.Succeeded)
                            {
                                drawn = data.Count;
                                merged = true;
                                mergedName = mergedView.Name;
                                views.Add(mergedView.Id);
                            }
                            else if (mr == Result.Failed) failed.Add(mergeMsg.Split('\n')[0]);
                            else cancelled = true;
                        }
                    }
                    else
                    {
                        // With fewer than two readable panels there is nothing to merge, so the
                        // list is cut down to the readable panels and they are drawn one by one
                        // below.
                        panels = data.Select(kv => kv.Key).ToList();
                    }
                }

                // The per-panel loop runs when the merged view was not drawn and nothing was
                // cancelled, but not after a merged drawing failed. For example, three ticked
                // panels of which only one is readable fall through to here and give one diagram.
                if (!cancelled && !merged && (!oneView || failed.Count <= 0))
                {
                    for (int i = 0; i < panels.Count; i++)
                    {
                        FamilyInstance p = panels[i];
                        string pMsg = "";
                        win.SetStatus("Drawing " + (i + 1).ToString() + " / " + panels.Count.ToString() + " ...", false);
                        // Each panel is drawn on its own view; LastViewId, set by DrawCore, gives
                        // the view so it can be opened afterwards.
                        Result r = DrawCore(app, ref pMsg, 2, false, win, false, false, p, true);
                        if (r == Result.Succeeded)
                        {
                            drawn++;
                            if (LastViewId != null) views.Add(LastViewId);
                        }
                        else if (r == Result.Failed) failed.Add(PanelName(p) + ": " + pMsg.Split('\n')[0]);
                        else skipped.Add(!string.IsNullOrEmpty(LiveMsg) ? LiveMsg : PanelName(p) + " skipped");
                    }
                }

                // Cancelling undoes everything drawn in this batch, including panels finished
                // before the cancel.
                if (cancelled)
                {
                    tg.RollBack();
                    tg = null;
                    win.SetStatus("Cancelled.", false);
                    return;
                }
                // Assimilate merges the inner transactions into one undo entry; a batch that drew
                // nothing is rolled back instead.
                if (drawn > 0) tg.Assimilate();
                else tg.RollBack();
                tg = null;

                // After a successful merged drawing the window moves its view name on, so the next
                // merged run does not reuse the name just taken.
                if (merged && drawn > 0) win.BumpViewName(_multiName);

                int opened = 0;
                // Activating each view opens its tab, up to MaxOpenViews; a view that cannot be
                // activated is skipped without counting toward the limit.
                if (win.OpenAfter && views.Count > 0)
                {
                    View first = null;
                    foreach (ElementId vId in views)
                    {
                        if (opened >= MaxOpenViews) break;
                        View v = doc.GetElement(vId) as View;
                        if (v == null) continue;
                        try
                        {
                            uidoc.ActiveView = v;
                            opened++;
                            if (first == null) first = v;
                        }
                        catch { }
                    }
                    // After several views are opened the first one is activated again so it ends
                    // up in front.
                    if (first != null && opened > 1)
                    {
                        try { uidoc.ActiveView = first; } catch { }
                    }
                }

                string status = merged
                    ? drawn.ToString() + " panels drawn in ONE view: " + mergedName + "."
                    : drawn.ToString() + " diagram(s) drawn.";
                // The cap notice applies only to separate views, when more views were drawn than
                // were opened; it replaces the normal status text and is also shown as a message
                // box.
                bool tooMany = win.OpenAfter && !merged && views.Count > MaxOpenViews;
                if (tooMany)
                    status = "Drew " + drawn.ToString() + " panels, opened only the first " + MaxOpenViews.ToString() + ". The rest are in the Project Browser.";
                if (skipped.Count > 0) status += "  Skipped: " + string.Join("; ", skipped) + ".";
                if (failed.Count > 0) status += "  Failed: " + string.Join("; ", failed) + ".";
                win.SetStatus(status, failed.Count > 0 || drawn == 0);
                if (tooMany)
                    DrabebexMsg.Ask("DRABEBEX - Panel SLD", null,
                        "Drew " + drawn.ToString() + " panels, opened only the first " + MaxOpenViews.ToString() + ". The rest are in the Project Browser.",
                        DrabebexMsgKind.Info, new[] { "OK" });
            }
            catch (Exception ex)
            {
                // On an unexpected error a started group is rolled back, and a rollback failure is
                // ignored so the error text still reaches the window.
                try { if (tg != null && tg.HasStarted()) tg.RollBack(); } catch { }
                win.SetStatus("Error: " + ex.Message, true);
            }
            finally
            {
                // Clearing the shared batch here, on every exit path, stops later single-panel
                // draws from reusing this run's system grouping.
                _batch = null;
            }
        }
    }
}
