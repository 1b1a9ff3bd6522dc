// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Electrical elements: conduits, cable trays, wires, circuits and panel schedules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Electrical
{
    public class Conduit : MEPCurve
    {
        public Conduit(Document d) : base(d) { }
        public static Conduit Create(Document doc, ElementId typeId, XYZ start, XYZ end, ElementId levelId)
        {
            doc.CheckModifiable();
            var c = new Conduit(doc);
            c.Init(typeId, Line.CreateBound(start, end), levelId, Domain.DomainCableTrayConduit, BuiltInCategory.OST_Conduit);
            return c;
        }
        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            Live("Diameter(Trade Size)", StorageType.Double, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, () => Diameter, v => Diameter = (double)v);
        }
    }

    public class ConduitType : MEPCurveType { public ConduitType(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_Conduit); } }

    public class CableTray : MEPCurve
    {
        public CableTray(Document d) : base(d) { }
        public static CableTray Create(Document doc, ElementId typeId, XYZ start, XYZ end, ElementId levelId)
        {
            doc.CheckModifiable();
            var c = new CableTray(doc);
            c.Init(typeId, Line.CreateBound(start, end), levelId, Domain.DomainCableTrayConduit, BuiltInCategory.OST_CableTray);
            foreach (var k in c.ConnectorManager.List) { k.Shape = ConnectorProfileType.Rectangular; k.Width = c.Width; k.Height = c.Height; }
            return c;
        }
        internal override double HalfHeight => Height / 2;
        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            Live("Width", StorageType.Double, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, () => Width, v => { Width = (double)v; foreach (var k in ConnectorManager.List) k.Width = Width; });
            Live("Height", StorageType.Double, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, () => Height, v => { Height = (double)v; foreach (var k in ConnectorManager.List) k.Height = Height; });
        }
    }

    public class CableTrayType : MEPCurveType { public CableTrayType(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_CableTray); } }

    public enum WiringType { Arc, Chamfer }

    /// <summary>A wire drawn in a view through its vertices.</summary>
    public class Wire : MEPCurve
    {
        public Wire(Document d) : base(d) { }
        internal List<XYZ> Vertices = new List<XYZ>();
        public WiringType WiringType { get; internal set; }
        public int NumberOfVertices => Vertices.Count;
        public XYZ GetVertex(int i) => Vertices[i];
        public ElectricalSystem MEPSystem => Document.AllElements.OfType<ElectricalSystem>().FirstOrDefault(s => s.Wires.Contains(Id));
        public static Wire Create(Document doc, ElementId typeId, ElementId viewId, WiringType wt, IList<XYZ> vertices, Connector start, Connector end)
        {
            doc.CheckModifiable();
            if (vertices == null || vertices.Count < 2) throw new Exceptions.ArgumentException("A wire needs at least two vertices.");
            var w = new Wire(doc) { WiringType = wt, Vertices = vertices.ToList() };
            w.Init(typeId, Line.CreateBound(vertices[0], vertices[vertices.Count - 1]), ElementId.InvalidElementId, Domain.DomainElectrical, BuiltInCategory.OST_Wire);
            w.OwnerViewId = viewId;
            if (start != null) w.ConnectorManager.List[0].ConnectTo(start);
            if (end != null) w.ConnectorManager.List[1].ConnectTo(end);
            return w;
        }
        internal override BoundingBoxXYZ Bounds() => Geom.Box(Vertices);
    }

    public class WireType : ElementType { public WireType(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_Wire); } }

    public enum ElectricalSystemType { UndefinedSystemType, PowerCircuit, Data }
    public enum CircuitType { Circuit, Spare, Space }

    /// <summary>A circuit: its members, its panel and the slot it sits in.</summary>
    public class ElectricalSystem : Element
    {
        public ElectricalSystem(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_ElectricalCircuit); }
        internal readonly List<ElementId> Members = new List<ElementId>();
        internal readonly List<ElementId> Wires = new List<ElementId>();
        internal ElementId PanelId = ElementId.InvalidElementId;
        internal int StartSlot;
        public ElectricalSystemType SystemType { get; internal set; }
        public CircuitType CircuitType { get; internal set; } = CircuitType.Circuit;
        public int PolesNumber { get; internal set; } = 1;
        public double Rating { get; set; } = 20;
        public string LoadName { get; set; } = "";
        /// <summary>The circuit's path: from its panel to the nearest element, from there to the
        /// nearest one left, and so on; 0 without a panel.</summary>
        public double Length
        {
            get
            {
                XYZ At(Element e) => (e?.Location as LocationPoint)?.Point ?? (e?.get_BoundingBox(null) is BoundingBoxXYZ b ? (b.Min + b.Max) / 2 : null);
                XYZ here = At(BaseEquipment);
                if (here == null) return 0;
                var left = Members.Select(Document.GetElement).Select(At).Where(p => p != null).ToList();
                double len = 0;
                while (left.Count > 0)
                {
                    XYZ next = left.OrderBy(p => p.DistanceTo(here)).First();
                    len += next.DistanceTo(here); left.Remove(next); here = next;
                }
                return len;
            }
        }
        public FamilyInstance BaseEquipment => Document.GetElement(PanelId) as FamilyInstance;
        public string PanelName => BaseEquipment?.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString() ?? BaseEquipment?.Name ?? "";
        public string CircuitNumber => StartSlot > 0 ? StartSlot.ToString() : "<unnamed>";
        public override string Name { get => PanelId == ElementId.InvalidElementId ? CircuitNumber : PanelName + "-" + CircuitNumber; set { } }
        public ElementSet Elements
        {
            get { var s = new ElementSet(); foreach (var id in Members) { var e = Document.GetElement(id); if (e != null) s.Insert(e); } return s; }
        }
        public static ElectricalSystem Create(Document doc, IList<ElementId> ids, ElectricalSystemType type)
        {
            doc.CheckModifiable();
            if (ids == null || ids.Count == 0) throw new Exceptions.ArgumentException("A circuit needs at least one element.");
            foreach (var id in ids)
                if (!(doc.GetElement(id) is FamilyInstance fi) || fi.MEPModel == null || !fi.MEPModel.ConnectorManager.List.Any(c => c.Domain == Domain.DomainElectrical))
                    throw new Exceptions.ArgumentException("An element has no electrical connector.");
            var s = new ElectricalSystem(doc) { SystemType = type };
            s.Members.AddRange(ids);
            return s;
        }
        public bool AddToCircuit(ElementSet set) { Document.CheckModifiable(); foreach (Element e in set) if (!Members.Contains(e.Id)) Members.Add(e.Id); return true; }
        public void RemoveFromCircuit(ElementSet set) { Document.CheckModifiable(); foreach (Element e in set) Members.Remove(e.Id); }
        public void SelectPanel(FamilyInstance panel)
        {
            Document.CheckModifiable();
            // Only each other circuit's start slot counts as taken, and this circuit's PolesNumber
            // is never read, so a circuit with two or three poles fills one slot here, unlike
            // Revit, where a circuit takes one slot for each pole.
            var used = new HashSet<int>(Document.AllElements.OfType<ElectricalSystem>().Where(x => x != this && x.PanelId == panel.Id).Select(x => x.StartSlot));
            int slot = 1;
            while (used.Contains(slot)) slot++;
            if (slot > PanelScheduleView.SlotCount(panel)) throw new Exceptions.InvalidOperationException("The panel has no free slot.");
            PanelId = panel.Id;
            StartSlot = slot;
        }
        public void DisconnectPanel() { Document.CheckModifiable(); PanelId = ElementId.InvalidElementId; StartSlot = 0; }
        internal override bool DependsOn(ElementId id) => Members.Count == 1 && Members[0] == id;
        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            Live("Circuit Number", StorageType.String, BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER, () => CircuitNumber, null);
            Live("Start Slot", StorageType.Integer, BuiltInParameter.RBS_ELEC_CIRCUIT_START_SLOT, () => StartSlot, null);
            Live("Load Name", StorageType.String, BuiltInParameter.RBS_ELEC_CIRCUIT_NAME, () => LoadName, v => LoadName = (string)v);
            Live("Rating", StorageType.Double, BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM, () => Rating, v => Rating = (double)v);
            Live("Length", StorageType.Double, BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM, () => Length, null);
        }
    }

    /// <summary>A panel's schedule: two slots to a body row from its first row on, the odd slot in
    /// the left column and the even one in the right (slots 1-2 on the first row, 3-4 on the
    /// next); a cell holds the circuit in its slot.</summary>
    public class PanelScheduleView : TableView
    {
        public PanelScheduleView(Document d) : base(d) { }
        internal ElementId PanelId = ElementId.InvalidElementId;
        private readonly HashSet<int> _locked = new HashSet<int>(), _spare = new HashSet<int>(), _space = new HashSet<int>();
        private const int FirstRow = 0;
        public ElementId GetPanel() => PanelId;
        internal static int SlotCount(Element panel)
        {
            var p = panel?.LookupParameter("Max Number of Single Pole Breakers") ?? panel?.get_Parameter(BuiltInParameter.RBS_ELEC_SLOT_COUNT_PARAM);
            int n = p?.AsInteger() ?? 0;
            return n > 0 ? n : 42;
        }
        /// <summary>The schedule of a panel (model building).</summary>
        public static PanelScheduleView CreateInstanceView(Document doc, ElementId panelId)
        {
            doc.CheckModifiable();
            var v = new PanelScheduleView(doc) { PanelId = panelId };
            v.InitName(doc.GetElement(panelId)?.Name ?? "Panel Schedule");
            return v;
        }
        private IEnumerable<ElectricalSystem> Circuits => Document.AllElements.OfType<ElectricalSystem>().Where(s => s.PanelId == PanelId);
        private int Slot(int row, int col)
        {
            int s = (row - FirstRow) * 2 + col + 1;
            return row >= FirstRow && (col == 0 || col == 1) && s <= SlotCount(Document.GetElement(PanelId)) ? s : -1;
        }
        public int GetSlotNumberByCell(int row, int col) => Slot(row, col);
        public void GetCellsBySlotNumber(int slot, ref IList<int> rows, ref IList<int> cols)
        {
            rows = new List<int>(); cols = new List<int>();
            if (slot < 1 || slot > SlotCount(Document.GetElement(PanelId))) return;
            rows.Add(FirstRow + (slot - 1) / 2); cols.Add((slot - 1) % 2);
        }
        public ElementId GetCircuitIdByCell(int row, int col)
        {
            int slot = Slot(row, col);
            return Circuits.FirstOrDefault(s => s.StartSlot == slot)?.Id ?? ElementId.InvalidElementId;
        }
        public bool IsSlotLocked(int row, int col) => _locked.Contains(Slot(row, col));
        public void SetLockSlot(int row, int col, bool locked) { if (locked) _locked.Add(Slot(row, col)); else _locked.Remove(Slot(row, col)); }
        public bool IsSpare(int row, int col) => _spare.Contains(Slot(row, col));
        public bool IsSpace(int row, int col) => _space.Contains(Slot(row, col));
        public void AddSpare(int row, int col) { Document.CheckModifiable(); _spare.Add(Slot(row, col)); }
        public void AddSpace(int row, int col) { Document.CheckModifiable(); _space.Add(Slot(row, col)); }
        public void RemoveSpare(int row, int col) { Document.CheckModifiable(); _spare.Remove(Slot(row, col)); }
        public void RemoveSpace(int row, int col) { Document.CheckModifiable(); _space.Remove(Slot(row, col)); }
        public void MoveSlotTo(int fromRow, int fromCol, int toRow, int toCol)
        {
            Document.CheckModifiable();
            int from = Slot(fromRow, fromCol), to = Slot(toRow, toCol);
            if (_locked.Contains(from) || _locked.Contains(to)) throw new Exceptions.InvalidOperationException("The slot is locked.");
            var a = Circuits.FirstOrDefault(s => s.StartSlot == from);
            var b = Circuits.FirstOrDefault(s => s.StartSlot == to);
            if (a != null) a.StartSlot = to;
            if (b != null) b.StartSlot = from;
        }
        public TableSectionData GetSectionData(SectionType t)
        {
            var d = new TableSectionData();
            // In this stub, every section other than the body comes back as empty section data,
            // unlike Revit, where a panel schedule also fills its header and summary sections from
            // its template.
            if (t != SectionType.Body) return d;
            int n = SlotCount(Document.GetElement(PanelId));
            d.Resize(FirstRow + (n + 1) / 2, 2);
            for (int s = 1; s <= n; s++)
                d.SetCellText(FirstRow + (s - 1) / 2, (s - 1) % 2, Circuits.FirstOrDefault(x => x.StartSlot == s)?.LoadName ?? "");
            return d;
        }
    }

    public class PanelScheduleSheetInstance : Element
    {
        public PanelScheduleSheetInstance(Document d) : base(d) { }
    }
}
