// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// The creation factories: curves, dimensions, fittings, groups and reference planes of a
// document, and the binding objects of the application.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    /// <summary>
    /// Factories that build new in-memory stub elements after checking that the document can be
    /// modified; a fitting is placed where the runs of its connectors' curves cross, and each of
    /// its connectors is joined to one given connector.
    /// </summary>
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet cats) => new InstanceBinding(cats);
        public TypeBinding NewTypeBinding(CategorySet cats) => new TypeBinding(cats);
    }

    public class FamilyItemFactory { internal FamilyItemFactory(Autodesk.Revit.DB.Document d) { } }

    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        internal Document(Autodesk.Revit.DB.Document d) { _doc = d; }

        public DetailCurve NewDetailCurve(View view, Curve c)
        {
            _doc.CheckModifiable();
            if (view == null || view is View3D) throw new Autodesk.Revit.Exceptions.ArgumentException("Detail curves need a 2D view.");
            DetailCurve d = c is Arc ? new DetailArc(_doc) : c is Line ? new DetailLine(_doc) : new DetailCurve(_doc);
            d.Init(c, view);
            return d;
        }
        public DetailCurveArray NewDetailCurveArray(View view, CurveArray curves)
        {
            var a = new DetailCurveArray();
            foreach (Curve c in curves) a.Append(NewDetailCurve(view, c));
            return a;
        }
        /// <summary>
        /// The sketch plane is neither checked nor stored and the curve gets no view, unlike Revit,
        /// which hosts the model curve on that plane and rejects a curve that does not lie in it.
        /// </summary>
        public ModelCurve NewModelCurve(Curve c, SketchPlane plane)
        {
            _doc.CheckModifiable();
            var m = c is Line ? new ModelLine(_doc) : new ModelCurve(_doc);
            m.Init(c, null);
            return m;
        }
        public Dimension NewDimension(View view, Line line, ReferenceArray refs) => NewDimension(view, line, refs, null);
        public Dimension NewDimension(View view, Line line, ReferenceArray refs, DimensionType type)
        {
            _doc.CheckModifiable();
            if (refs == null || refs.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs at least two references.");
            foreach (Reference r in refs)
                if (_doc.GetElement(r.ElementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("A reference does not resolve to an element.");
            var d = new Dimension(_doc) { OwnerViewId = view.Id, Curve = line };
            d.References = new ReferenceArray();
            foreach (Reference r in refs) d.References.Append(r);
            if (type != null) d._typeId = type.Id;
            return d;
        }
        public ReferencePlane NewReferencePlane(XYZ bubble, XYZ free, XYZ cut, View view)
        {
            _doc.CheckModifiable();
            return new ReferencePlane(_doc) { Bubble = bubble, Free = free, Cut = cut, OwnerViewId = view?.Id ?? ElementId.InvalidElementId };
        }
        public Group NewGroup(ICollection<ElementId> ids)
        {
            _doc.CheckModifiable();
            var gt = new GroupType(_doc);
            int n = 1; while (_doc.AllElements.OfType<GroupType>().Any(t => t.Name == "Group " + n)) n++;
            gt.InitName("Group " + n);
            var g = new Group(_doc) { Members = ids.ToList() };
            g._typeId = gt.Id;
            foreach (var id in ids) { var e = _doc.GetElement(id); if (e != null) e.GroupId = g.Id; }
            return g;
        }

        /// <summary>
        /// The structural type argument is ignored in this stub.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ at, FamilySymbol symbol, Level level, Autodesk.Revit.DB.Structure.StructuralType st)
            => Place(at, symbol, level?.Id, null);
        public FamilyInstance NewFamilyInstance(XYZ at, FamilySymbol symbol, Element host, Autodesk.Revit.DB.Structure.StructuralType st)
            => Place(at, symbol, host?.LevelId, host);
        private FamilyInstance Place(XYZ at, FamilySymbol symbol, ElementId levelId, Element host)
        {
            _doc.CheckModifiable();
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentException("No family type.");
            var fi = new FamilyInstance(_doc) { Host = host, LevelId = levelId ?? ElementId.InvalidElementId };
            fi._typeId = symbol.Id;
            fi.Location = new LocationPoint(fi, at);
            fi.MEPModel = new MEPModel(fi);
            return fi;
        }

        public FamilyInstance NewElbowFitting(Connector a, Connector b) => Fitting(RoutingPreferenceRuleGroupType.Elbows, a, b);
        public FamilyInstance NewTransitionFitting(Connector a, Connector b) => Fitting(RoutingPreferenceRuleGroupType.Transitions, a, b);
        public FamilyInstance NewUnionFitting(Connector a, Connector b) => Fitting(RoutingPreferenceRuleGroupType.Unions, a, b);
        public FamilyInstance NewTeeFitting(Connector a, Connector b, Connector c) => Fitting(RoutingPreferenceRuleGroupType.Junctions, a, b, c);
        public FamilyInstance NewCrossFitting(Connector a, Connector b, Connector c, Connector d) => Fitting(RoutingPreferenceRuleGroupType.Crosses, a, b, c, d);

        /// <summary>A fitting of the curve type's routing preference, placed where the connectors
        /// meet, with one connector joined to each of them.</summary>
        private FamilyInstance Fitting(RoutingPreferenceRuleGroupType g, params Connector[] cons)
        {
            _doc.CheckModifiable();
            var mc = cons.Select(c => c.Owner).OfType<MEPCurve>().FirstOrDefault() ?? throw new Autodesk.Revit.Exceptions.ArgumentException("A fitting needs a connector of an MEP curve.");
            var rpm = mc.MEPType?.RoutingPreferenceManager;
            // Only the first rule of the group is taken, whatever the connector sizes, unlike
            // Revit, which chooses among the routing preference rules by their criteria; the
            // connected curves are not trimmed to the new fitting either.
            var rule = rpm != null && rpm.GetNumberOfRules(g) > 0 ? rpm.GetRule(g, 0) : null;
            if (rule == null || !(_doc.GetElement(rule.MEPPartId) is FamilySymbol sym))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert " + g.ToString().ToLowerInvariant().TrimEnd('s') + ": no fitting is defined in the routing preferences.");
            var at = Meeting(cons);
            var fi = new FamilyInstance(_doc) { MEPModel = null };
            fi._typeId = sym.Id;
            fi.Location = new LocationPoint(fi, at);
            fi.LevelId = mc.LevelId;
            fi.MEPModel = new MEPModel(fi);
            foreach (var c in cons)
            {
                var fc = fi.MEPModel.ConnectorManager.Add(c.Origin, c.CoordinateSystem.BasisZ.Negate(), c.Domain);
                fc.Shape = c.Shape; fc.Radius = c.Radius; fc.Width = c.Width; fc.Height = c.Height;
                fc.ConnectTo(c);
            }
            return fi;
        }
        /// <summary>Where the runs of the connectors' curves cross, or the first connector.</summary>
        private static XYZ Meeting(Connector[] cons)
        {
            var lines = cons.Select(c => (c.Owner.Location as LocationCurve)?.Curve as Line).Where(l => l != null).ToList();
            if (lines.Count >= 2)
            {
                XYZ p1 = lines[0].GetEndPoint(0), d1 = lines[0].Direction, p2 = lines[1].GetEndPoint(0), d2 = lines[1].Direction;
                var n = d1.CrossProduct(d2);
                if (n.GetLength() > 1e-9)
                {
                    double t = (p2 - p1).CrossProduct(d2).DotProduct(n) / n.DotProduct(n);
                    return p1 + d1 * t;
                }
            }
            return cons[0].Origin;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class DetailCurveArray : System.Collections.IEnumerable
    {
        private readonly List<DetailCurve> _l = new List<DetailCurve>();
        internal void Append(DetailCurve c) => _l.Add(c);
        public int Size => _l.Count;
        public System.Collections.IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    public class SketchPlane : Element
    {
        public SketchPlane(Document d) : base(d) { }
        public Plane GetPlane() => _plane;
        private Plane _plane;
        public static SketchPlane Create(Document doc, Plane p) { doc.CheckModifiable(); return new SketchPlane(doc) { _plane = p }; }
    }
}
