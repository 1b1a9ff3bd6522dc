// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Element kinds of a model: categories, levels, families, instances, curves, text, tags, dimensions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    /// <summary>A category of a document: the built-in ones, their subcategories, and import categories.</summary>
    public class Category
    {
        private static long _nextSub = -3000000;
        internal static Category Make(BuiltInCategory bic)
        {
            string n = bic.ToString();
            if (n.StartsWith("OST_")) n = n.Substring(4);
            n = System.Text.RegularExpressions.Regex.Replace(n.Replace("_", " "), "(?<=[a-z])(?=[A-Z])", " ");
            if (bic == BuiltInCategory.OST_ElectricalCircuit) n = "Power Circuits";   // how circuits of the power system type are named
            bool annotation = n.EndsWith("Tags") || n == "Text Notes" || n == "Lines" || n == "Title Blocks" || n == "Viewers" || n == "Sections" || n == "Grids";
            return new Category { Id = new ElementId(bic), Name = n, BuiltInCategory = bic, CategoryType = annotation ? CategoryType.Annotation : CategoryType.Model };
        }
        public ElementId Id { get; private set; }
        public string Name { get; private set; }
        public BuiltInCategory BuiltInCategory { get; private set; } = BuiltInCategory.INVALID;
        public CategoryType CategoryType { get; private set; }
        public Category Parent { get; private set; }
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model && Parent == null;
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public Material Material { get; set; }
        internal int LineWeight = 1;
        internal ElementId LinePatternId = ElementId.InvalidElementId;
        /// <summary>
        /// The style type is ignored, so projection and cut share one weight. Revit keeps a
        /// separate weight for each graphics style type.
        /// </summary>
        public void SetLineWeight(int w, GraphicsStyleType t) => LineWeight = w;
        /// <summary>
        /// The style type is ignored here as well, so one pattern serves projection and cut. Revit
        /// keeps a separate pattern for each.
        /// </summary>
        public void SetLinePatternId(ElementId id, GraphicsStyleType t) => LinePatternId = id;
        internal readonly CategoryNameMap _subs = new CategoryNameMap();
        public CategoryNameMap SubCategories => _subs;
        internal readonly Dictionary<GraphicsStyleType, GraphicsStyle> _styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType t) => _styles.TryGetValue(t, out var g) ? g : null;
        public static Category GetCategory(Document doc, BuiltInCategory bic) => bic == BuiltInCategory.INVALID ? null : doc.Cat(bic);
        public static Category GetCategory(Document doc, ElementId id) =>
            doc.Settings.Categories.Cast<Category>().SelectMany(c => new[] { c }.Concat(c.SubCategories.Cast<Category>())).FirstOrDefault(c => c.Id == id);
        internal static Category NewImportCategory(Document doc, string fileName)
            => new Category { Id = new ElementId(_nextSub--), Name = fileName, CategoryType = CategoryType.Model };
        internal static Category NewSub(Document doc, Category parent, string name)
        {
            var c = new Category { Id = new ElementId(_nextSub--), Name = name, Parent = parent, CategoryType = parent.CategoryType };
            parent._subs.Add(c);
            var gs = new GraphicsStyle(doc) { GraphicsStyleCategory = c, GraphicsStyleType = GraphicsStyleType.Projection };
            gs.InitName(name);
            c._styles[GraphicsStyleType.Projection] = gs;
            return c;
        }
    }

    public class CategoryNameMap : IEnumerable
    {
        private readonly List<Category> _l = new List<Category>();
        internal void Add(Category c) => _l.Add(c);
        public int Size => _l.Count;
        public bool IsEmpty => _l.Count == 0;
        public bool Contains(string name) => _l.Any(c => c.Name == name);
        public Category get_Item(string name) => _l.FirstOrDefault(c => c.Name == name);
        public Category get_Item(BuiltInCategory bic) => _l.FirstOrDefault(c => c.BuiltInCategory == bic);
        [System.Runtime.CompilerServices.IndexerName("ByCategory")] public Category this[BuiltInCategory bic] => get_Item(bic);
        [System.Runtime.CompilerServices.IndexerName("ByCategory")] public Category this[string name] => get_Item(name);
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    public class Categories : CategoryNameMap
    {
        private readonly Document _doc;
        internal Categories(Document doc)
        {
            _doc = doc;
            foreach (BuiltInCategory b in Enum.GetValues(typeof(BuiltInCategory))) if (b != BuiltInCategory.INVALID) Add(Category.Make(b));
        }
        public Category NewSubcategory(Category parent, string name) { _doc.CheckModifiable(); return Category.NewSub(_doc, parent, name); }
    }

    public class Settings
    {
        internal Settings(Document d) { Categories = new Categories(d); }
        public Categories Categories { get; }
    }
    public class Level : Element
    {
        public Level(Document d) : base(d) { }
        public static Level Create(Document doc, double elevation) { doc.CheckModifiable(); return new Level(doc) { Elevation = elevation }; }
        public double Elevation { get; set; }
        /// <summary>
        /// This always equals Elevation. In Revit, Elevation is measured from the level type's
        /// elevation base, so the two can differ.
        /// </summary>
        public double ProjectElevation => Elevation;
    }

    public abstract class Location
    {
        internal Element Owner;
        public virtual bool Move(XYZ v) => false;
        public virtual bool Rotate(Line axis, double angle) => false;
    }

    public class LocationCurve : Location
    {
        private Curve _c;
        internal LocationCurve(Element owner, Curve c) { Owner = owner; _c = c; }
        public Curve Curve
        {
            get => _c;
            set { Owner?.Document?.CheckModifiable(); _c = value; Owner?.OnMoved(); Owner?.Document?.NoteModified(Owner.Id); }
        }
        public override bool Move(XYZ v) { Curve = _c.CreateTransformed(Transform.CreateTranslation(v)); return true; }
        public override bool Rotate(Line axis, double angle) { Curve = _c.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin)); return true; }
    }

    public class LocationPoint : Location
    {
        private XYZ _p;
        internal LocationPoint(Element owner, XYZ p) { Owner = owner; _p = p; }
        public XYZ Point
        {
            get => _p;
            set { Owner?.Document?.CheckModifiable(); var d = value.Subtract(_p); _p = value; Owner?.OnTranslated(d); Owner?.Document?.NoteModified(Owner.Id); }
        }
        public double Rotation { get; internal set; }
        public override bool Move(XYZ v) { Point = _p.Add(v); return true; }
        public override bool Rotate(Line axis, double angle)
        {
            Owner?.Document?.CheckModifiable();
            Rotation += angle;
            Point = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin).OfPoint(_p);
            return true;
        }
    }

    /// <summary>A model or detail curve: its line or arc, and its line style.</summary>
    public class CurveElement : Element
    {
        public CurveElement(Document d) : base(d) { }
        public Curve GeometryCurve => (Location as LocationCurve)?.Curve;
        /// <summary>
        /// overrideJoins is ignored here. Revit uses it to decide how the curve's existing joins
        /// are handled when the curve is replaced.
        /// </summary>
        public void SetGeometryCurve(Curve c, bool overrideJoins) { ((LocationCurve)Location).Curve = c; }
        private Element _style;
        public Element LineStyle
        {
            get => _style;
            set { Document?.CheckModifiable(); _style = value; }
        }
        public ICollection<ElementId> GetLineStyleIds() =>
            Category?.SubCategories.Cast<Category>().Select(c => c.GetGraphicsStyle(GraphicsStyleType.Projection)?.Id).Where(i => i != null).ToList() ?? new List<ElementId>();
        internal void Init(Curve c, View view)
        {
            c = c.Clone();
            Location = new LocationCurve(this, c);
            c.Reference = new Reference(this);
            _category = Document.Cat(BuiltInCategory.OST_Lines);
            if (view != null) OwnerViewId = view.Id;
            _style = Document.DefaultLineStyle();
        }
        internal override BoundingBoxXYZ Bounds() => Geom.Box(GeometryCurve?.Tessellate());
    }
    public class ModelCurve : CurveElement { public ModelCurve(Document d) : base(d) { } }
    public class DetailCurve : CurveElement { public DetailCurve(Document d) : base(d) { } }
    public class DetailLine : DetailCurve { public DetailLine(Document d) : base(d) { } }
    public class DetailArc : DetailCurve { public DetailArc(Document d) : base(d) { } }
    public class ModelLine : ModelCurve { public ModelLine(Document d) : base(d) { } }

    public class GraphicsStyle : Element
    {
        public GraphicsStyle(Document d) : base(d) { }
        public Category GraphicsStyleCategory { get; internal set; }
        public GraphicsStyleType GraphicsStyleType { get; internal set; }
    }
    public enum GraphicsStyleType { Projection, Cut }

    public class Group : Element
    {
        public Group(Document d) : base(d) { }
        internal List<ElementId> Members = new List<ElementId>();
        public GroupType GroupType => Document.GetElement(_typeId) as GroupType;
        public IList<ElementId> GetMemberIds() => Members.ToList();
        public ICollection<ElementId> UngroupMembers()
        {
            Document.CheckModifiable();
            foreach (var id in Members) { var e = Document.GetElement(id); if (e != null) e.GroupId = ElementId.InvalidElementId; }
            var m = Members.ToList();
            Document.Delete(Id);
            return m;
        }
    }
    public class GroupType : ElementType { public GroupType(Document d) : base(d) { } }

    public class ReferencePlane : Element
    {
        public ReferencePlane(Document d) : base(d) { }
        internal XYZ Bubble, Free, Cut;
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, Bubble);
        public XYZ Normal => Free.Subtract(Bubble).CrossProduct(Cut).Normalize();
        public XYZ BubbleEnd => Bubble;
        public XYZ FreeEnd => Free;
        public Reference GetReference() => new Reference(this);
    }

    public class Grid : Element
    {
        public Grid(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_Grids); }
        public Curve Curve { get; internal set; }
    }

    /// <summary>Insulation or lining on a host duct or pipe.</summary>
    public abstract class InsulationLiningBase : Element
    {
        protected InsulationLiningBase(Document d) : base(d) { }
        public ElementId HostElementId { get; internal set; } = ElementId.InvalidElementId;
    }

    /// <summary>An imported or linked CAD file: its geometry as a symbol placed by a transform.</summary>
    public class ImportInstance : Element
    {
        public ImportInstance(Document d) : base(d) { }
        public bool IsLinked { get; internal set; }
        internal List<GeometryObject> Symbol = new List<GeometryObject>();
        internal Transform Placement = Transform.Identity;
        public Transform GetTotalTransform() => Placement;
        public override GeometryElement get_Geometry(Options o) => new GeometryElement(new GeometryObject[] { new GeometryInstance(Symbol, Placement) });
        internal override BoundingBoxXYZ Bounds() => get_Geometry(null).GetBoundingBox();
        /// <summary>Places CAD geometry in the document; layers are subcategories of the import's category (model building).</summary>
        public static ImportInstance Create(Document doc, View view, string fileName, IEnumerable<(string layer, GeometryObject curve)> curves, Transform placement = null)
        {
            doc.CheckModifiable();
            var imp = new ImportInstance(doc) { Placement = placement ?? Transform.Identity };
            var parent = Category.NewImportCategory(doc, fileName);
            imp._category = parent;
            if (view != null) imp.OwnerViewId = view.Id;
            foreach (var (layer, c) in curves)
            {
                var sub = parent.SubCategories.get_Item(layer) ?? Category.NewSub(doc, parent, layer);
                var cc = c is Curve cv ? cv.Clone() : c;
                cc.GraphicsStyleId = sub.GetGraphicsStyle(GraphicsStyleType.Projection).Id;
                imp.Symbol.Add(cc);
            }
            return imp;
        }
    }

    public class RevitLinkInstance : Element
    {
        public RevitLinkInstance(Document d) : base(d) { }
        internal Document Linked;
        internal Transform Placement = Transform.Identity;
        public Document GetLinkDocument() => Linked;
        public Transform GetTotalTransform() => Placement;
    }

    public class DataStorage : Element
    {
        public DataStorage(Document d) : base(d) { }
        public static DataStorage Create(Document doc) { doc.CheckModifiable(); return new DataStorage(doc); }
    }

    public class SelectionFilterElement : Element
    {
        public SelectionFilterElement(Document d) : base(d) { }
        private List<ElementId> _ids = new List<ElementId>();
        public static SelectionFilterElement Create(Document doc, string name)
        {
            doc.CheckModifiable();
            if (new FilteredElementCollector(doc).OfClass(typeof(SelectionFilterElement)).Any(e => e.Name == name))
                throw new Exceptions.ArgumentException("The name is already in use.");
            var f = new SelectionFilterElement(doc); f.InitName(name); return f;
        }
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) { Document.CheckModifiable(); _ids = ids.ToList(); }
    }

    public class ParameterFilterElement : Element
    {
        public ParameterFilterElement(Document d) : base(d) { }
        internal List<ElementId> Categories = new List<ElementId>();
        internal ElementFilter Filter;
        public ICollection<ElementId> GetCategories() => Categories.ToList();
        public ElementFilter GetElementFilter() => Filter;
    }

    public class ParameterElement : Element
    {
        public ParameterElement(Document d) : base(d) { }
        internal Definition Def;
        public Definition GetDefinition() => Def;
    }
    public class SharedParameterElement : ParameterElement
    {
        public SharedParameterElement(Document d) : base(d) { }
        public Guid GuidValue => (Def as ExternalDefinition)?.GUID ?? Guid.Empty;
        public static SharedParameterElement Lookup(Document doc, Guid g) => doc.AllElements.OfType<SharedParameterElement>().FirstOrDefault(p => p.GuidValue == g);
    }

    public class Material : Element { public Material(Document d) : base(d) { } }
    public class Phase : Element { public Phase(Document d) : base(d) { } }
    public class Wall : Element { public Wall(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_Walls); } }
    public class Floor : Element { public Floor(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_Floors); } }
    public class Ceiling : Element { public Ceiling(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_Ceilings); } }
    public class Opening : Element { public Opening(Document d) : base(d) { } public Element Host { get; internal set; } }
    public class SpatialElement : Element
    {
        public SpatialElement(Document d) : base(d) { }
        public string Number { get; set; } = "";
        internal List<List<Curve>> Boundary = new List<List<Curve>>();
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions o)
            => Boundary.Select(l => (IList<BoundarySegment>)l.Select(c => new BoundarySegment(c)).ToList()).ToList();
        internal bool Inside(XYZ p)
        {
            var b = Bounds();
            return b != null && p.X >= b.Min.X && p.X <= b.Max.X && p.Y >= b.Min.Y && p.Y <= b.Max.Y && p.Z >= b.Min.Z && p.Z <= b.Max.Z;
        }
    }
    public class Area : SpatialElement { public Area(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_Areas); } }
    public class BoundarySegment { internal BoundarySegment(Curve c) { _c = c; } private readonly Curve _c; public Curve GetCurve() => _c; }
    public class SpatialElementBoundaryOptions { }

    public class CopyPasteOptions
    {
        internal IDuplicateTypeNamesHandler Handler;
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler h) => Handler = h;
    }
    public interface IDuplicateTypeNamesHandler { DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args); }
    public class DuplicateTypeNamesHandlerArgs { }
    public enum DuplicateTypeAction { Abort, UseDestinationTypes }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document doc, ElementId id, XYZ v) { doc.CheckModifiable(); doc.GetElement(id)?.Location?.Move(v); }
        public static void MoveElements(Document doc, ICollection<ElementId> ids, XYZ v) { foreach (var id in ids) MoveElement(doc, id, v); }
        public static void RotateElement(Document doc, ElementId id, Line axis, double angle) { doc.CheckModifiable(); doc.GetElement(id)?.Location?.Rotate(axis, angle); }
        /// <summary>
        /// The options are ignored, so a duplicate type names handler is never called. Revit calls
        /// it when a copied type's name clashes with a type in the destination.
        /// </summary>
        public static ICollection<ElementId> CopyElements(Document src, ICollection<ElementId> ids, Document dst, Transform t, CopyPasteOptions o)
        {
            dst.CheckModifiable();
            return ids.Select(id => src.GetElement(id)).Where(e => e != null).Select(e => e.CopyInto(dst, t).Id).ToList();
        }
        public static ICollection<ElementId> CopyElements(Document doc, ICollection<ElementId> ids, XYZ v)
        {
            doc.CheckModifiable();
            var t = Transform.CreateTranslation(v);
            return ids.Select(id => doc.GetElement(id)).Where(e => e != null).Select(e => { var c = e.CopyInto(doc, t); if (e.ViewSpecific) c.OwnerViewId = e.OwnerViewId; return c.Id; }).ToList();
        }
        /// <summary>
        /// As above, the options and their handler take no part in the copy.
        /// </summary>
        public static ICollection<ElementId> CopyElements(View src, ICollection<ElementId> ids, View dst, Transform t, CopyPasteOptions o)
        {
            dst.Document.CheckModifiable();
            return ids.Select(id => src.Document.GetElement(id)).Where(e => e != null).Select(e => { var c = e.CopyInto(dst.Document, t ?? Transform.Identity); if (e.ViewSpecific) c.OwnerViewId = dst.Id; return c.Id; }).ToList();
        }
    }

    public class WorksetId : IEquatable<WorksetId>
    {
        public static readonly WorksetId InvalidWorksetId = new WorksetId(-1);
        public WorksetId(int v) { IntegerValue = v; }
        public int IntegerValue { get; }
        public bool Equals(WorksetId o) => o is not null && o.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as WorksetId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }
    public enum WorksetKind { UserWorkset, FamilyWorkset, StandardWorkset, ViewWorkset, OtherWorkset }
    public class Workset
    {
        internal Workset(WorksetId id, string name, WorksetKind kind) { Id = id; Name = name; Kind = kind; }
        public WorksetId Id { get; }
        public string Name { get; internal set; }
        public WorksetKind Kind { get; }
        public bool IsVisibleByDefault { get; internal set; } = true;
        /// <summary>
        /// These are fixed at true. Revit reports whether the workset is open and whether the
        /// current user may edit it.
        /// </summary>
        public bool IsOpen => true;
        public bool IsEditable => true;
        /// <summary>Adds a user workset to a workshared document.</summary>
        public static Workset Create(Document doc, string name)
        {
            doc.CheckModifiable();
            if (!doc.IsWorkshared) throw new Exceptions.InvalidOperationException("The document is not workshared.");
            return doc.GetWorksetTable().Add(name);
        }
    }
    public class WorksetTable
    {
        private readonly List<Workset> _l = new List<Workset>();
        private WorksetId _active;
        internal WorksetTable(Document d) { _active = Add("Workset1").Id; }
        internal Workset Add(string name) { var w = new Workset(new WorksetId(_l.Count + 1), name, WorksetKind.UserWorkset); _l.Add(w); return w; }
        internal IEnumerable<Workset> All => _l;
        public Workset GetWorkset(WorksetId id) => _l.FirstOrDefault(w => w.Id == id);
        public WorksetId GetActiveWorksetId() => _active;
        public void SetActiveWorksetId(WorksetId id) => _active = id;
        public static bool IsWorksetNameUnique(Document doc, string name) => !doc.GetWorksetTable().All.Any(w => w.Name == name);
        public static void RenameWorkset(Document doc, WorksetId id, string name)
        {
            doc.CheckModifiable();
            var w = doc.GetWorksetTable().GetWorkset(id) ?? throw new Exceptions.ArgumentException("No such workset.");
            if (string.IsNullOrWhiteSpace(name) || !IsWorksetNameUnique(doc, name)) throw new Exceptions.ArgumentException("The workset name is empty or already in use.");
            w.Name = name;
        }
    }
    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> _q;
        public FilteredWorksetCollector(Document doc) { _q = doc.IsWorkshared ? doc.GetWorksetTable().All.ToList() : new List<Workset>(); }
        public FilteredWorksetCollector OfKind(WorksetKind k) { _q = _q.Where(w => w.Kind == k).ToList(); return this; }
        public IList<Workset> ToWorksets() => _q.ToList();
        public IEnumerator<Workset> GetEnumerator() => _q.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
