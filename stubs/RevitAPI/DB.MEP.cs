// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// MEP curves (conduits, trays, pipes, wires), their connectors, and the fittings that join them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 3, Reference = 4, Logical = 8, MasterSurface = 16, NodeReference = 32 }
    public enum ConnectorProfileType { Invalid, Round, Rectangular, Oval }
    public enum Domain { Undefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }

    /// <summary>A connection point of an element. Connectors that are connected refer to each other.</summary>
    public class Connector
    {
        internal Connector(ConnectorManager m, int id, XYZ origin, XYZ dir)
        { Manager = m; Id = id; _origin = origin; _dir = dir ?? XYZ.BasisX; }
        internal ConnectorManager Manager;
        private XYZ _origin, _dir;
        internal readonly List<Connector> Refs = new List<Connector>();
        public int Id { get; }
        public Element Owner => Manager.Owner;
        public XYZ Origin
        {
            get
            {
                if (Owner is MEPCurve mc && mc.Location is LocationCurve lc && ConnectorType == ConnectorType.End && Id < 2) return lc.Curve.GetEndPoint(Id);
                return _origin;
            }
            internal set => _origin = value;
        }
        public ConnectorType ConnectorType { get; internal set; } = ConnectorType.End;
        public Domain Domain { get; internal set; } = Domain.DomainCableTrayConduit;
        public ConnectorProfileType Shape { get; internal set; } = ConnectorProfileType.Round;
        /// <summary>
        /// Every connector in this stub returns this radius whatever its Shape is, while Revit's
        /// Connector.Radius throws when the profile is not round.
        /// </summary>
        public double Radius { get; internal set; } = 1.0 / 48;
        /// <summary>
        /// Width and Height here return their fixed defaults for round connectors too, while Revit
        /// throws when the shape is not rectangular or oval.
        /// </summary>
        public double Width { get; set; } = 1;
        public double Height { get; set; } = 1.0 / 3;
        public string Description { get; internal set; } = "";
        public Transform CoordinateSystem
        {
            get
            {
                var z = _dir;
                if (Owner is MEPCurve mc && mc.Location is LocationCurve lc && Id < 2)
                {
                    var d = (lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0)).Normalize();
                    z = Id == 0 ? d.Negate() : d;
                }
                var x = Math.Abs(z.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(z).Normalize();
                var t = Transform.Identity;
                t.Origin = Origin; t.BasisZ = z.Normalize(); t.BasisX = x; t.BasisY = z.Normalize().CrossProduct(x);
                return t;
            }
        }
        public bool IsConnected => Refs.Count > 0;
        public ConnectorSet AllRefs => new ConnectorSet(Refs);
        public bool IsConnectedTo(Connector c) => Refs.Contains(c);
        public void ConnectTo(Connector c)
        {
            Owner.Document.CheckModifiable();
            if (c == null || c == this || Refs.Contains(c)) return;
            Refs.Add(c); c.Refs.Add(this);
        }
        public void DisconnectFrom(Connector c)
        {
            Owner.Document.CheckModifiable();
            if (!Refs.Remove(c)) throw new Exceptions.InvalidOperationException("The connectors are not connected.");
            c.Refs.Remove(this);
        }
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _l;
        internal ConnectorSet(IEnumerable<Connector> l) { _l = l.ToList(); }
        public int Size => _l.Count;
        public bool IsEmpty => _l.Count == 0;
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    public class ConnectorManager
    {
        internal ConnectorManager(Element owner) { Owner = owner; }
        public Element Owner { get; }
        internal readonly List<Connector> List = new List<Connector>();
        public ConnectorSet Connectors => new ConnectorSet(List);
        public ConnectorSet UnusedConnectors => new ConnectorSet(List.Where(c => !c.IsConnected));
        public Connector Lookup(int id) => List.FirstOrDefault(c => c.Id == id);
        /// <summary>Adds a connector at a point, facing a direction (model building).</summary>
        public Connector Add(XYZ origin, XYZ direction, Domain domain, ConnectorType type = ConnectorType.End)
        {
            // Revit's ConnectorManager has no public Add, because connectors come from the
            // element's family or type, so code that calls this method builds only against this
            // stub.
            var c = new Connector(this, List.Count, origin, direction) { Domain = domain, ConnectorType = type };
            List.Add(c);
            return c;
        }
        internal void Translate(XYZ d) { foreach (var c in List) c.Origin = c.Origin.Add(d); }
        internal void DropAll() { foreach (var c in List) foreach (var o in c.Refs.ToList()) { o.Refs.Remove(c); } }
    }

    /// <summary>A connector placed in a family document on a face of the family's body: its point
    /// and outward direction in the family's coordinates.</summary>
    public class ConnectorElement : Element
    {
        private ConnectorElement(Document d) : base(d) { }
        public Domain Domain { get; private set; }
        public XYZ Origin { get; private set; }
        internal XYZ Direction;
        private double _radius = 1.0 / 48;
        public double Radius { get => _radius; set { Document.CheckModifiable(); _radius = value; } }
        public static ConnectorElement CreateConduitConnector(Document familyDocument, Reference planarFace)
        {
            if (!familyDocument.IsFamilyDocument) throw new Exceptions.ArgumentException("Connectors are added in a family document.");
            familyDocument.CheckModifiable();
            if (planarFace?.Normal == null) throw new Exceptions.ArgumentException("The reference is not a planar face.");
            return new ConnectorElement(familyDocument) { Domain = Domain.DomainCableTrayConduit, Origin = planarFace.GlobalPoint, Direction = planarFace.Normal };
        }
    }

    /// <summary>A straight MEP run: a location line, two end connectors, and its size.</summary>
    public class MEPCurve : Element
    {
        public MEPCurve(Document d) : base(d) { ConnectorManager = new ConnectorManager(this); }
        public ConnectorManager ConnectorManager { get; }
        public double Diameter { get; set; } = 1.0 / 24;
        public double Width { get; set; } = 1.0;
        public double Height { get; set; } = 1.0 / 3;
        public ElementId ReferenceLevelId => LevelId;
        public MEPCurveType MEPType => Document.GetElement(_typeId) as MEPCurveType;
        internal void Init(ElementId typeId, Curve c, ElementId levelId, Domain domain, BuiltInCategory cat)
        {
            _typeId = typeId;
            LevelId = levelId;
            _category = Document.Cat(cat);
            Location = new LocationCurve(this, c);
            var d = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
            ConnectorManager.Add(c.GetEndPoint(0), d.Negate(), domain);
            ConnectorManager.Add(c.GetEndPoint(1), d, domain);
            if (MEPType is MEPCurveType t) { Diameter = t.DefaultDiameter; Width = t.DefaultWidth; Height = t.DefaultHeight; }
        }
        internal override BoundingBoxXYZ Bounds()
        {
            var c = (Location as LocationCurve)?.Curve;
            if (c == null) return null;
            var b = Geom.Box(new[] { c.GetEndPoint(0), c.GetEndPoint(1) });
            double r = Math.Max(Diameter, Math.Max(Width, Height)) / 2;
            return new BoundingBoxXYZ { Min = b.Min - new XYZ(r, r, r), Max = b.Max + new XYZ(r, r, r) };
        }
        internal override void OnDeleted() => ConnectorManager.DropAll();
        internal override void OnMoved()
        {
            // Moving a run breaks its end connections that no longer meet.
            foreach (var c in ConnectorManager.List.Where(c => c.Id < 2))
                foreach (var o in c.Refs.ToList())
                    if (o.Origin.DistanceTo(c.Origin) > 1e-3) { c.Refs.Remove(o); o.Refs.Remove(c); }
        }
        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            Live("Reference Level", StorageType.ElementId, BuiltInParameter.RBS_START_LEVEL_PARAM, () => LevelId, v => LevelId = (ElementId)v);
            Live("Bottom Elevation", StorageType.Double, BuiltInParameter.RBS_CTC_BOTTOM_ELEVATION, () => BottomElevation,
                v => { var lc = (LocationCurve)Location; double dz = (double)v - BottomElevation; lc.Curve = lc.Curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, dz))); });
        }
        private double LevelElevation => (Document.GetElement(LevelId) as Level)?.Elevation ?? 0;
        internal virtual double HalfHeight => Diameter / 2;
        private double BottomElevation
        {
            get { var c = ((LocationCurve)Location).Curve; return Math.Min(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z) - HalfHeight - LevelElevation; }
        }
    }

    public class MEPCurveType : ElementType
    {
        public MEPCurveType(Document d) : base(d) { }
        public RoutingPreferenceManager RoutingPreferenceManager { get; } = new RoutingPreferenceManager();
        internal double DefaultDiameter = 1.0 / 24, DefaultWidth = 1.0, DefaultHeight = 1.0 / 3;
    }

    public enum RoutingPreferenceRuleGroupType { Undefined, Segments, Elbows, Junctions, Crosses, Transitions, Unions, MechanicalJoints, TransitionsRectangularToRound, TransitionsRectangularToOval, TransitionsOvalToRound, Caps }
    public class RoutingPreferenceRule
    {
        public RoutingPreferenceRule(ElementId partId, string description) { MEPPartId = partId; Description = description; }
        public ElementId MEPPartId { get; }
        public string Description { get; }
    }
    public class RoutingPreferenceManager
    {
        private readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> _rules = new Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>>();
        public int GetNumberOfRules(RoutingPreferenceRuleGroupType g) => _rules.TryGetValue(g, out var l) ? l.Count : 0;
        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType g, int i) => _rules[g][i];
        public void AddRule(RoutingPreferenceRuleGroupType g, RoutingPreferenceRule r)
        {
            if (!_rules.TryGetValue(g, out var l)) _rules[g] = l = new List<RoutingPreferenceRule>();
            l.Add(r);
        }
    }
}
