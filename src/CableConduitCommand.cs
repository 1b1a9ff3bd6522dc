using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    /// <summary>
    /// Cable &amp; CB: writes cable, conduit, From / To and the breaker AT / AF to circuits and their
    /// elements, or to every element of a type, family or category. Also holds the parameter
    /// names the Panel SLD, the Circuit Table and the cable tray tools read and write.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CableConduitCommand : IExternalCommand
    {
        /// <summary>SLD_CABLE / SLD_CONDUIT until others are chosen or loaded, so what is written and
        /// what the Panel SLD reads agree from the first run.</summary>
        public static string CableParam = "SLD_CABLE", ConduitParam = "SLD_CONDUIT";
        public static string FromParam = "SLD_FROM", ToParam = "SLD_TO", AtParam = "SLD_AT";
        /// <summary>The AF name is kept with the Panel SLD names.</summary>
        public static string AfParam { get { return PanelSLDCommand.AfParamName(); } }
        /// <summary>Whether the Panel SLD draws the conduit text.</summary>
        public static bool SldConduit = true;

        private static readonly Dictionary<string, string> _why = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static CableConduitLiveWindow _live;

        private static string ConfigFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "CableConduitParams.txt"); }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (_live != null && _live.IsLoaded) { _live.Activate(); return Result.Succeeded; }
                LoadConfig();
                // The first run asks which parameters to use; they are kept from then on.
                if (!File.Exists(ConfigFile))
                {
                    if (!AskParams()) return Result.Cancelled;
                    Document doc = commandData.Application.ActiveUIDocument.Document;
                    List<string> failed = EnsureParams(doc, true);
                    if (failed.Count > 0) DrabebexMsg.Box("Could not add: " + string.Join(", ", failed), "DRABEBEX");
                }
                var handler = new CcActionHandler();
                _live = new CableConduitLiveWindow(handler, ExternalEvent.Create(handler), CableParam, ConduitParam);
                _live.Closed += (s, e) => { _live = null; };
                _live.Show();
                return Result.Succeeded;
            }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        // ---------------------------------------------------------------- names

        public static void LoadConfig()
        {
            try
            {
                if (!File.Exists(ConfigFile)) return;
                foreach (string line in File.ReadAllLines(ConfigFile))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim().ToUpperInvariant(), val = line.Substring(eq + 1).Trim();
                    if (key == "SLDCONDUIT") { SldConduit = !val.Equals("NO", StringComparison.OrdinalIgnoreCase); continue; }
                    if (val.Length == 0) continue;
                    switch (key)
                    {
                        case "CABLE": CableParam = val; break;
                        case "CONDUIT": ConduitParam = val; break;
                        case "FROM": FromParam = val; break;
                        case "TO": ToParam = val; break;
                        case "AT": AtParam = val; break;
                    }
                }
            }
            catch { }
        }

        public static void SaveConfig()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
                File.WriteAllLines(ConfigFile, new[] {
                    "CABLE=" + (CableParam ?? "SLD_CABLE"), "CONDUIT=" + (ConduitParam ?? "SLD_CONDUIT"),
                    "FROM=" + FromParam, "TO=" + ToParam, "AT=" + AtParam, "SLDCONDUIT=" + (SldConduit ? "YES" : "NO") });
            }
            catch { }
        }

        /// <summary>The text parameter names this tool writes.</summary>
        public static List<string> AllParamNames()
        {
            return new[] { CableParam ?? "SLD_CABLE", ConduitParam ?? "SLD_CONDUIT", FromParam, ToParam, AtParam, AfParam }
                .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // The parameters window; true when OK was pressed and the names were taken.
        private static bool AskParams()
        {
            var w = new CableConduitParamsWindow(CableParam, ConduitParam, FromParam, ToParam, AtParam, AfParam, SldConduit);
            w.ShowDialog();
            if (!w.Ok) return false;
            CableParam = w.Cable; ConduitParam = w.Conduit; FromParam = w.From; ToParam = w.To; AtParam = w.At;
            SldConduit = w.SldConduit;
            PanelSLDCommand.SetAfParamName(w.Af);
            SaveConfig();
            return true;
        }

        // ---------------------------------------------------------------- parameters

        /// <summary>Electrical Circuits and the electrical element categories the document has.</summary>
        public static List<Category> StdCategories(Document doc)
        {
            var list = new List<Category>();
            foreach (BuiltInCategory bic in new[] {
                BuiltInCategory.OST_ElectricalCircuit, BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalFixtures,
                BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingDevices, BuiltInCategory.OST_CommunicationDevices,
                BuiltInCategory.OST_DataDevices, BuiltInCategory.OST_FireAlarmDevices, BuiltInCategory.OST_SecurityDevices,
                BuiltInCategory.OST_NurseCallDevices, BuiltInCategory.OST_TelephoneDevices })
            {
                Category c = null;
                try { c = doc.Settings.Categories[bic]; } catch { }
                if (c != null) list.Add(c);
            }
            return list;
        }

        /// <summary>Widens the binding of an existing project parameter to these categories
        /// (call inside a transaction); false when there is no such parameter.</summary>
        public static bool EnsureBoundTo(Document doc, string name, IEnumerable<Category> cats)
        {
            var it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                if (it.Key == null || it.Key.Name != name) continue;
                var eb = it.Current as ElementBinding;
                CategorySet set = doc.Application.Create.NewCategorySet();
                if (eb != null) foreach (Category c in eb.Categories) set.Insert(c);
                bool added = false;
                foreach (Category c in cats) if (c != null && !set.Contains(c)) { set.Insert(c); added = true; }
                if (!added) return true;
                return doc.ParameterBindings.ReInsert(it.Key, doc.Application.Create.NewInstanceBinding(set), GroupTypeId.Data);
            }
            return false;
        }

        /// <summary>Adds the missing Cable &amp; CB parameters in a transaction of its own;
        /// bindStd also binds them to the standard categories. Returns the names that failed.</summary>
        public static List<string> EnsureParams(Document doc, bool bindStd)
        {
            var failed = new List<string>();
            using (var t = new Transaction(doc, "DRABEBEX – Cable & CB parameters"))
            {
                t.Start();
                List<Category> std = bindStd ? StdCategories(doc) : null;
                foreach (string def in new[] { "SLD_CABLE", "SLD_CONDUIT", "SLD_FROM", "SLD_TO", "SLD_AT", "SLD_AF" })
                {
                    SldParamDef d = PanelSLDCommand.SldDef(def);
                    bool ok = false;
                    try { ok = d != null && PanelSLDCommand.EnsureSldParam(doc, d) && (std == null || EnsureBoundTo(doc, d.Name, std)); } catch { }
                    if (!ok) failed.Add(d != null ? d.Name : def);
                }
                t.Commit();
            }
            return failed;
        }

        /// <summary>Remembers why a parameter could not be written, for WhyText.</summary>
        public static void NoteWhy(string param, string why) { if (!string.IsNullOrEmpty(param)) _why[param] = why; }

        /// <summary>" (reason)" for the last failure on this parameter, else "".</summary>
        public static string WhyText(string param)
        {
            string w;
            return param != null && _why.TryGetValue(param, out w) ? " (" + w + ")" : "";
        }

        /// <summary>Writes text to a text parameter; false, with the reason noted, when the element
        /// has no such parameter, it is read-only or not text.</summary>
        public static bool SetText(Element el, string param, string text)
        {
            if (el == null || string.IsNullOrEmpty(param)) return false;
            try
            {
                Parameter p = el.LookupParameter(param);
                if (p == null) { NoteWhy(param, "not on " + (el.Category != null ? el.Category.Name : "this element")); return false; }
                if (p.IsReadOnly) { NoteWhy(param, "read-only"); return false; }
                if (p.StorageType != StorageType.String) { NoteWhy(param, "not a text parameter"); return false; }
                if ((p.AsString() ?? "") == (text ?? "")) return true;
                return p.Set(text ?? "");
            }
            catch (Exception ex) { NoteWhy(param, ex.Message); return false; }
        }

        /// <summary>The breaker rating (AT, A) of the circuit.</summary>
        public static bool SetRating(ElectricalSystem es, double amps)
        {
            return SetNumber(es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM), "Rating", amps);
        }

        /// <summary>The breaker frame (AF, A) of the circuit.</summary>
        public static bool SetFrame(ElectricalSystem es, double amps)
        {
            return SetNumber(((Element)es).LookupParameter(PanelSLDCommand.N_FRAME), PanelSLDCommand.N_FRAME, amps);
        }

        private static bool SetNumber(Parameter p, string name, double v)
        {
            try
            {
                if (p == null) { NoteWhy(name, "not found on this circuit"); return false; }
                if (p.IsReadOnly) { NoteWhy(name, "read-only on this circuit"); return false; }
                if (p.StorageType == StorageType.Double) return p.Set(v);
                if (p.StorageType == StorageType.Integer) return p.Set((int)Math.Round(v));
                return p.Set(v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { NoteWhy(name, ex.Message); return false; }
        }

        /// <summary>Each circuit and the elements on it (not its panel), each once.</summary>
        public static List<Element> TargetsOf(List<ElectricalSystem> systems)
        {
            var list = new List<Element>();
            var seen = new HashSet<ElementId>();
            foreach (ElectricalSystem es in systems)
            {
                if (es == null) continue;
                if (seen.Add(es.Id)) list.Add(es);
                ElementId panel = es.BaseEquipment != null ? es.BaseEquipment.Id : null;
                try { foreach (Element e in es.Elements) if (e != null && e.Id != panel && seen.Add(e.Id)) list.Add(e); } catch { }
            }
            return list;
        }

        // ---------------------------------------------------------------- the window's work

        /// <summary>
        /// Writes the values (null = leave as is) to what each picked element reaches. scope: 0 its
        /// circuits and their elements, 1 the same type, 2 the same family, 3 the same category.
        /// extent: the ids that may be written (null = the whole project); circuits always may.
        /// AT / AF go to the circuits only. Returns how many elements were written.
        /// </summary>
        internal static int Write(Document doc, IEnumerable<Element> picked, string cable, string conduit, string from, string to,
            double? at, double? af, int scope, ICollection<ElementId> extent)
        {
            var targets = new List<Element>();
            var seen = new HashSet<ElementId>();
            Action<IEnumerable<Element>> add = els => { foreach (Element e in els) if (e != null && (extent == null || e is ElectricalSystem || extent.Contains(e.Id)) && seen.Add(e.Id)) targets.Add(e); };
            foreach (Element p in picked)
            {
                if (scope == 0)
                {
                    var systems = p is ElectricalSystem es ? new List<ElectricalSystem> { es }
                        : p is FamilyInstance fi ? DrabebexMepCompat.GetFeedingSystems(fi) : new List<ElectricalSystem>();
                    add(systems.Count > 0 ? TargetsOf(systems) : new List<Element> { p });
                    continue;
                }
                ElementId typeId = p.GetTypeId();
                string family = p is FamilyInstance pf && pf.Symbol != null ? pf.Symbol.FamilyName : null;
                ElementId catId = p.Category != null ? p.Category.Id : null;
                var peers = new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e =>
                    scope == 1 ? e.GetTypeId() == typeId
                    : scope == 2 ? family != null && e is FamilyInstance f && f.Symbol != null && f.Symbol.FamilyName == family
                    : catId != null && e.Category != null && e.Category.Id == catId).ToList();
                add(peers);
                add(peers.OfType<FamilyInstance>().SelectMany(f => DrabebexMepCompat.GetFeedingSystems(f)).Cast<Element>());
            }
            if (targets.Count == 0) return 0;

            int n = 0;
            using (var t = new Transaction(doc, "DRABEBEX – Cable & CB"))
            {
                t.Start();
                var cats = targets.Where(e => e.Category != null).Select(e => e.Category).GroupBy(c => c.Id).Select(g => g.First()).ToList();
                foreach (string name in AllParamNames()) try { EnsureBoundTo(doc, name, cats); } catch { }
                foreach (Element e in targets)
                {
                    bool any = false;
                    if (cable != null) any |= SetText(e, CableParam ?? "SLD_CABLE", cable);
                    if (conduit != null) any |= SetText(e, ConduitParam ?? "SLD_CONDUIT", conduit);
                    if (from != null) any |= SetText(e, FromParam, from);
                    if (to != null) any |= SetText(e, ToParam, to);
                    if (e is ElectricalSystem es)
                    {
                        string inv(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                        if (at.HasValue) { any |= SetRating(es, at.Value); SetText(es, AtParam, inv(at.Value)); }
                        if (af.HasValue) { any |= SetFrame(es, af.Value); SetText(es, AfParam, inv(af.Value)); }
                    }
                    if (any) n++;
                }
                t.Commit();
            }
            return n;
        }

        /// <summary>Pick &amp; Write (pick until Esc) or Write to selection, with the window's values.</summary>
        internal static void Run(UIApplication app, CableConduitLiveWindow win, bool pick)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null) { win.SetStatus("No active document.", true); return; }
            Document doc = uidoc.Document;
            if (win.CableText == null && win.ConduitText == null && win.FromText == null && win.ToText == null && win.AtAmps == null && win.AfAmps == null)
            { win.SetStatus("Choose a value to write first.", true); return; }
            ICollection<ElementId> sel = uidoc.Selection.GetElementIds();
            ICollection<ElementId> extent = win.ExtentMode == 2 ? new HashSet<ElementId>(sel)
                : win.ExtentMode == 1 ? new HashSet<ElementId>(new FilteredElementCollector(doc, doc.ActiveView.Id).ToElementIds()) : null;
            _why.Clear();
            int total = 0, rounds = 0;
            try
            {
                if (!pick)
                {
                    if (sel.Count == 0) { win.SetStatus("Select elements or circuits first.", true); return; }
                    total = Write(doc, sel.Select(doc.GetElement).Where(e => e != null).ToList(), win.CableText, win.ConduitText, win.FromText, win.ToText, win.AtAmps, win.AfAmps, win.ScopeMode, extent);
                    rounds = 1;
                }
                else
                {
                    while (true)
                    {
                        Reference r = uidoc.Selection.PickObject(ObjectType.Element, "Pick an element or circuit to write to (Esc to stop)");
                        Element e = doc.GetElement(r);
                        if (e == null) continue;
                        total += Write(doc, new[] { e }, win.CableText, win.ConduitText, win.FromText, win.ToText, win.AtAmps, win.AfAmps, win.ScopeMode, extent);
                        rounds++;
                        win.SetStatus(total + " element(s) written so far.", false);
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { win.SetStatus("Error: " + ex.Message, true); return; }
            string why = string.Join(", ", _why.Select(kv => kv.Key + ": " + kv.Value));
            win.SetStatus(rounds == 0 ? "Nothing picked." : "✔ " + total + " element(s) written." + (why.Length > 0 ? "  Not written: " + why : ""), total == 0 && rounds > 0);
        }

        /// <summary>Parameters…: choose the names again and add any that are missing.</summary>
        internal static void ChangeParams(UIApplication app, CableConduitLiveWindow win)
        {
            if (!AskParams()) return;
            win.SetParams(CableParam, ConduitParam);
            if (app.ActiveUIDocument == null) { win.SetStatus("Names saved.", false); return; }
            List<string> failed = EnsureParams(app.ActiveUIDocument.Document, true);
            win.SetStatus(failed.Count == 0 ? "Parameters ready." : "Could not add: " + string.Join(", ", failed), failed.Count > 0);
        }

        /// <summary>Fills the From or To box with the name of a picked panel.</summary>
        internal static void PickPanel(UIApplication app, CableConduitLiveWindow win, bool isFrom)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null) { win.SetStatus("No active document.", true); return; }
            try
            {
                Reference r = uidoc.Selection.PickObject(ObjectType.Element, new PanelFilter(), "Pick the " + (isFrom ? "FROM" : "TO") + " panel");
                var panel = uidoc.Document.GetElement(r) as FamilyInstance;
                if (panel != null) win.SetRoute(isFrom, panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString() ?? panel.Name);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
        }

        private class PanelFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) { return e is FamilyInstance && e.Category != null && e.Category.Id == new ElementId(BuiltInCategory.OST_ElectricalEquipment); }
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }
    }
}
