using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>One tray run locked to its equipment: what MakeLock records, so the run can be
    /// drawn again the same way when the equipment moves.</summary>
    [DataContract]
    internal class CtLockData
    {
        [DataMember] public string Id = Guid.NewGuid().ToString("N");
        [DataMember] public bool TrayMode;
        [DataMember] public string A, B;                                  // the two ends (UniqueId)
        [DataMember] public List<string> Equip = new List<string>();      // the ends that are equipment
        [DataMember] public List<string> Tail = new List<string>();       // the run's trays and fittings
        [DataMember] public long TypeId;
        [DataMember] public double WidthMm, HeightMm, ElevMm, ClearMm, SlopeDeg, AutoElMm, MinSegMm, DipClearFt, DipTan;
        [DataMember] public bool TrayElev, AutoCut, DropFirst;
        [DataMember] public string Route, Avoid, EquipAvoid, Level, JoinTag;
    }

    /// <summary>
    /// Keeps tray runs on their equipment: each piece of equipment stores its locks and the place
    /// it had when they were made; when it is moved, FollowLocks draws its runs again.
    /// </summary>
    internal static class CtEquipLock
    {
        private static readonly Guid SchemaGuid = new Guid("b4e1c7a2-5d38-4f90-8e6b-2a71c9d03f15");
        /// <summary>While set, no new lock is made.</summary>
        public static bool Suspend;
        private static ExternalEvent _ev;
        private static readonly FollowHandler _handler = new FollowHandler();

        public static void Init(UIControlledApplication app)
        {
            _ev = ExternalEvent.Create(_handler);
            app.ControlledApplication.DocumentChanged += OnChanged;
        }

        public static void Shutdown(UIControlledApplication app)
        {
            app.ControlledApplication.DocumentChanged -= OnChanged;
            if (_ev != null) { _ev.Dispose(); _ev = null; }
        }

        // Moved equipment that carries locks is handed to the external event, which may edit.
        private static void OnChanged(object sender, DocumentChangedEventArgs e)
        {
            Document doc = e.GetDocument();
            foreach (ElementId id in e.GetModifiedElementIds())
            {
                Element el = doc.GetElement(id);
                string raw;
                if (el != null && Read(el, out raw).Count > 0 && Moved(el)) _handler.Pending.Add(el.UniqueId);
            }
            if (_handler.Pending.Count > 0 && _ev != null) _ev.Raise();
        }

        private class FollowHandler : IExternalEventHandler
        {
            public readonly List<string> Pending = new List<string>();
            public void Execute(UIApplication app)
            {
                var uids = Pending.ToList();
                Pending.Clear();
                Document doc = app.ActiveUIDocument?.Document;
                if (doc == null || uids.Count == 0) return;
                string msg = DrawCableTrayCommand.FollowLocks(doc, uids);
                if (!string.IsNullOrEmpty(msg)) DrabebexMsg.Task("DRABEBEX - Cable tray follows equipment", msg);
            }
            public string GetName() { return "DRABEBEX Cable tray follows equipment"; }
        }

        private static Schema GetSchema()
        {
            Schema s = Schema.Lookup(SchemaGuid);
            if (s != null) return s;
            var sb = new SchemaBuilder(SchemaGuid);
            sb.SetSchemaName("DRABEBEXTrayLock");
            sb.SetReadAccessLevel(AccessLevel.Public); sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.AddSimpleField("Locks", typeof(string));
            sb.AddSimpleField("Pos", typeof(string));
            return sb.Finish();
        }

        /// <summary>Where the equipment stands: its point and rotation, else its box centre.</summary>
        private static string PosOf(Element el)
        {
            XYZ p; double r = 0;
            if (el.Location is LocationPoint lp) { p = lp.Point; try { r = lp.Rotation; } catch { } }
            else p = Util.BBoxCenter(el) ?? XYZ.Zero;
            return string.Join(";", new[] { p.X, p.Y, p.Z, r }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
        }

        /// <summary>The locks stored on the element; raw is the stored text.</summary>
        public static List<CtLockData> Read(Element el, out string raw)
        {
            raw = "";
            try
            {
                Entity e = el.GetEntity(GetSchema());
                if (e == null || !e.IsValid()) return new List<CtLockData>();
                raw = e.Get<string>("Locks") ?? "";
                if (raw.Length == 0) return new List<CtLockData>();
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                    return (List<CtLockData>)new DataContractJsonSerializer(typeof(List<CtLockData>)).ReadObject(ms);
            }
            catch { return new List<CtLockData>(); }
        }

        private static void Write(Element el, List<CtLockData> locks)
        {
            string json;
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(List<CtLockData>)).WriteObject(ms, locks);
                json = Encoding.UTF8.GetString(ms.ToArray());
            }
            var e = new Entity(GetSchema());
            e.Set("Locks", locks.Count == 0 ? "" : json);
            e.Set("Pos", PosOf(el));
            el.SetEntity(e);
        }

        /// <summary>Stores the lock on each of its equipment, with where the equipment stands now.</summary>
        public static void Save(Document doc, CtLockData ld)
        {
            foreach (string uid in ld.Equip)
            {
                Element el = doc.GetElement(uid);
                if (el == null) continue;
                string raw;
                var locks = Read(el, out raw).Where(x => x.Id != ld.Id).ToList();
                locks.Add(ld);
                Write(el, locks);
            }
        }

        /// <summary>Takes the lock off each of its equipment.</summary>
        public static void Remove(Document doc, CtLockData ld)
        {
            foreach (string uid in ld.Equip)
            {
                Element el = doc.GetElement(uid);
                if (el == null) continue;
                string raw;
                var locks = Read(el, out raw);
                if (locks.RemoveAll(x => x.Id == ld.Id) > 0) Write(el, locks);
            }
        }

        /// <summary>True when the equipment no longer stands where its locks were made.</summary>
        public static bool Moved(Element el)
        {
            try
            {
                Entity e = el.GetEntity(GetSchema());
                if (e == null || !e.IsValid()) return false;
                double[] a = (e.Get<string>("Pos") ?? "").Split(';').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                double[] b = PosOf(el).Split(';').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return a.Length != b.Length || a.Zip(b, (x, y) => Math.Abs(x - y)).Any(d => d > 1e-6);
            }
            catch { return false; }
        }

        /// <summary>Records where the equipment stands now, keeping its locks.</summary>
        public static void SetPos(Element el)
        {
            string raw;
            var locks = Read(el, out raw);
            if (locks.Count > 0) Write(el, locks);
        }
    }
}
