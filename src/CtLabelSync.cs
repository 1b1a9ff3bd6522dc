using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace DRABEBEX
{
    /// <summary>
    /// The plan labels of the cable tray sections: each label text remembers its section number,
    /// its kind ("I" the cables / size / bottom label, "S" the SECTION n-n mark) and the tray it
    /// points at, so its AT CABLE TRAY (WxH) and BOT lines can be read again from that tray.
    /// </summary>
    internal static class CtLabelSync
    {
        private static readonly Guid SchemaGuid = new Guid("e3a9b6d1-7c24-4a58-9f03-61d2c8b4e7a0");
        /// <summary>While set, tray changes do not touch the labels.</summary>
        public static bool Suspend;

        private static readonly Regex CableLine = new Regex(@"^(?:(.*?)\s{2})?FROM \((.*)\) TO \((.*)\)$");

        private static Schema GetSchema()
        {
            Schema s = Schema.Lookup(SchemaGuid);
            if (s != null) return s;
            var sb = new SchemaBuilder(SchemaGuid);
            sb.SetSchemaName("DRABEBEXCtLabel");
            sb.SetReadAccessLevel(AccessLevel.Public); sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.AddSimpleField("No", typeof(int));
            sb.AddSimpleField("Kind", typeof(string));
            sb.AddSimpleField("Tray", typeof(ElementId));
            return sb.Finish();
        }

        /// <summary>Records which section, kind and tray a label text belongs to.</summary>
        public static void Mark(TextNote tn, int no, string kind, ElementId tray)
        {
            try
            {
                var e = new Entity(GetSchema());
                e.Set("No", no);
                e.Set("Kind", kind ?? "");
                e.Set("Tray", tray ?? ElementId.InvalidElementId);
                tn.SetEntity(e);
            }
            catch { }
        }

        private static bool Read(TextNote tn, out int no, out string kind, out ElementId tray)
        {
            no = 0; kind = ""; tray = ElementId.InvalidElementId;
            try
            {
                Entity e = tn.GetEntity(GetSchema());
                if (e == null || !e.IsValid()) return false;
                no = e.Get<int>("No"); kind = e.Get<string>("Kind") ?? ""; tray = e.Get<ElementId>("Tray");
                return true;
            }
            catch { return false; }
        }

        // The label text for these cables on this tray, in the form the routes draw it.
        private static string Text(Document doc, int no, ElementId tray, List<string[]> cables)
        {
            var r = new CtRoute { No = no, Cables = cables, WidthMm = 0, HasTray = false };
            Element t = tray != null && tray != ElementId.InvalidElementId ? doc.GetElement(tray) : null;
            if (t != null)
            {
                Parameter pw = t.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                r.WidthMm = pw != null ? pw.AsDouble() * 304.8 : 0;
                r.HeightMm = CableTrayRoutes.HeightMm(doc, tray);
                r.HasTray = true;
                r.BotMm = CableTrayRoutes.BotMm(doc, tray);
            }
            return CableTrayRoutes.LabelText(r);
        }

        private static List<string[]> CablesOf(string text)
        {
            return (text ?? "").Split('\r', '\n').Select(l => CableLine.Match(l.Trim())).Where(m => m.Success)
                .Select(m => new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value }).ToList();
        }

        private static List<Tuple<TextNote, int, ElementId>> Labels(Document doc)
        {
            var list = new List<Tuple<TextNote, int, ElementId>>();
            foreach (TextNote tn in new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>())
            {
                int no; string kind; ElementId tray;
                if (Read(tn, out no, out kind, out tray) && kind == "I") list.Add(Tuple.Create(tn, no, tray));
            }
            return list;
        }

        /// <summary>The section's labels get these cables (description, from, to); call inside a transaction.</summary>
        public static void RefreshSection(Document doc, int no, List<string[]> cables)
        {
            foreach (var l in Labels(doc).Where(x => x.Item2 == no))
            {
                string txt = Text(doc, no, l.Item3, cables);
                if (l.Item1.Text != txt) l.Item1.Text = txt;
            }
        }

        /// <summary>Reads AT CABLE TRAY (WxH) and BOT again from the trays into their labels
        /// (only the labels of these trays when given); call inside a transaction. Returns how
        /// many labels changed.</summary>
        public static int RefreshLabels(Document doc, ICollection<ElementId> trays = null)
        {
            int n = 0;
            foreach (var l in Labels(doc))
            {
                if (trays != null && !trays.Contains(l.Item3)) continue;
                if (doc.GetElement(l.Item3) == null) continue;
                string txt = Text(doc, l.Item2, l.Item3, CablesOf(l.Item1.Text));
                if (l.Item1.Text == txt) continue;
                l.Item1.Text = txt;
                n++;
            }
            return n;
        }
    }

    /// <summary>Keeps the section labels on their trays: a changed tray's labels are read again.</summary>
    public class CtLabelUpdater : IUpdater
    {
        private static readonly Guid UpdaterGuid = new Guid("5a7c2e94-1b6d-4f38-b0e5-9d43a1c76f28");
        private static CtLabelUpdater? _instance;
        private readonly UpdaterId _id;
        private CtLabelUpdater(AddInId addIn) { _id = new UpdaterId(addIn, UpdaterGuid); }

        public static void Register(AddInId addIn)
        {
            if (_instance != null) return;
            _instance = new CtLabelUpdater(addIn);
            UpdaterRegistry.RegisterUpdater(_instance, true);
            UpdaterRegistry.AddTrigger(_instance._id, new ElementCategoryFilter(BuiltInCategory.OST_CableTray), Element.GetChangeTypeAny());
        }

        public static void Unregister()
        {
            if (_instance == null) return;
            UpdaterRegistry.UnregisterUpdater(_instance._id);
            _instance = null;
        }

        public void Execute(UpdaterData data)
        {
            if (CtLabelSync.Suspend) return;
            try { CtLabelSync.RefreshLabels(data.GetDocument(), data.GetModifiedElementIds()); } catch { }
        }

        public UpdaterId GetUpdaterId() => _id;
        public ChangePriority GetChangePriority() => ChangePriority.Annotations;
        public string GetUpdaterName() => "DRABEBEX Cable Tray Labels";
        public string GetAdditionalInformation() => "Reads a changed cable tray's size and bottom into its section labels.";
    }
}
