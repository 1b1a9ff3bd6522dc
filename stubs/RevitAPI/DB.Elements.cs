// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Element kinds of a model: categories, levels, families, instances, curves, text, tags, dimensions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    /// <summary>A category: built-in ones are shared by all documents; subcategories belong to one.</summary>
    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> _builtIn = new Dictionary<BuiltInCategory, Category>();
        private static long _nextSub = -3000000;
        internal static Category Of(BuiltInCategory bic)
        {
            lock (_builtIn)
            {
                if (_builtIn.TryGetValue(bic, out var c)) return c;
                string n = bic.ToString();
                if (n.StartsWith("OST_")) n = n.Substring(4);
                n = System.Text.RegularExpressions.Regex.Replace(n.Replace("_", " "), "(?<=[a-z])(?=[A-Z])", " ");
                bool annotation = n.EndsWith("Tags") || n == "Text Notes" || n == "Lines" || n == "Title Blocks" || n == "Viewers" || n == "Sections" || n == "Grids";
                c = new Category { Id = new ElementId(bic), Name = n, BuiltInCategory = bic,
                    CategoryType = annotation ? CategoryType.Annotation : CategoryType.Model };
                _builtIn[bic] = c;
                return c;
            }
        }
        internal static IEnumerable<Category> AllBuiltIn => Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Where(b => b != BuiltInCategory.INVALID).Select(Of);
        public ElementId Id { get; private set; }
        public string Name { get; private set; }
        public BuiltInCategory BuiltInCategory { get; private set; } = BuiltInCategory.INVALID;
        public CategoryType CategoryType { get; private set; }
        public Category Parent { get; private set; }
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model && Parent == null;
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public Material Material { get; set; }
        internal readonly CategoryNameMap _subs = new CategoryNameMap();
        public CategoryNameMap SubCategories => _subs;
        internal readonly Dictionary<GraphicsStyleType, GraphicsStyle> _styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType t) => _styles.TryGetValue(t, out var g) ? g : null;
        public static Category GetCategory(Document doc, BuiltInCategory bic) => bic == BuiltInCategory.INVALID ? null : Of(bic);
        public static Category GetCategory(Document doc, ElementId id) => doc.Settings.Categories.Cast<Category>().Concat(doc.Settings.Categories.Cast<Category>().SelectMany(c => c.SubCategories.Cast<Category>())).FirstOrDefault(c => c.Id == id);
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
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    public class Categories : CategoryNameMap
    {
        private readonly Document _doc;
        internal Categories(Document doc) { _doc = doc; foreach (var c in Category.AllBuiltIn) Add(c); }
        public Category NewSubcategory(Category parent, string name) { _doc.CheckModifiable(); return Category.NewSub(_doc, parent, name); }
    }

    public class Settings
    {
        internal Settings(Document d) { Categories = new Categories(d); }
        public Categories Categories { get; }
    }
    public class Level : Element { public Level(Document d) : base(d) { } }
    public class Family : Element { public Family(Document d) : base(d) { } internal Document EditDocument() => null; }
    public class FamilySymbol : ElementType { public FamilySymbol(Document d) : base(d) { } }
    public class FamilyInstance : Element { public FamilyInstance(Document d) : base(d) { } }
    public interface IFamilyLoadOptions { }
    public class FamilyManager { internal FamilyManager(Document d) { } }
    public class FamilyParameter { }
    public class FamilyType { }
    public class Location { }
    public class LocationCurve : Location { }
    public class LocationPoint : Location { }
    public class CurveElement : Element { public CurveElement(Document d) : base(d) { } }
    public class ModelCurve : CurveElement { public ModelCurve(Document d) : base(d) { } }
    public class DetailCurve : CurveElement { public DetailCurve(Document d) : base(d) { } }
    public class DetailLine : DetailCurve { public DetailLine(Document d) : base(d) { } }
    public class DetailArc : DetailCurve { public DetailArc(Document d) : base(d) { } }
    public class GraphicsStyle : Element
    {
        public GraphicsStyle(Document d) : base(d) { }
        public Category GraphicsStyleCategory { get; internal set; }
        public GraphicsStyleType GraphicsStyleType { get; internal set; }
    }
    public enum GraphicsStyleType { Projection, Cut }
    public class TextNote : Element { public TextNote(Document d) : base(d) { } }
    public class TextNoteType : ElementType { public TextNoteType(Document d) : base(d) { } }
    public class TextNoteOptions { }
    public class IndependentTag : Element { public IndependentTag(Document d) : base(d) { } }
    public class Dimension : Element { public Dimension(Document d) : base(d) { } }
    public class DimensionType : ElementType { public DimensionType(Document d) : base(d) { } }
    public class Reference
    {
        public Reference(Element e) : this(e.Id) { }
        internal Reference(ElementId id) { ElementId = id; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; internal set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; internal set; }
        internal int EndIndex = -1;
    }
    public class ReferenceArray { }
    public class FilledRegion : Element { public FilledRegion(Document d) : base(d) { } }
    public class FilledRegionType : ElementType { public FilledRegionType(Document d) : base(d) { } }
    public class FillPatternElement : Element { public FillPatternElement(Document d) : base(d) { } }
    public class FillPattern { }
    public class LinePatternElement : Element { public LinePatternElement(Document d) : base(d) { } }
    public class ImportInstance : Element { public ImportInstance(Document d) : base(d) { } }
    public class RevitLinkInstance : Element { public RevitLinkInstance(Document d) : base(d) { } }
    public class ReferencePlane : Element { public ReferencePlane(Document d) : base(d) { } }
    public class Grid : Element { public Grid(Document d) : base(d) { } }
    public class Group : Element { public Group(Document d) : base(d) { } }
    public class GroupType : ElementType { public GroupType(Document d) : base(d) { } }
    public class ParameterElement : Element { public ParameterElement(Document d) : base(d) { } }
    public class SharedParameterElement : ParameterElement { public SharedParameterElement(Document d) : base(d) { } }
    public class DataStorage : Element { public DataStorage(Document d) : base(d) { } }
    public class SelectionFilterElement : Element { public SelectionFilterElement(Document d) : base(d) { } }
    public class ParameterFilterElement : Element { public ParameterFilterElement(Document d) : base(d) { } }
    public class Revision : Element { public Revision(Document d) : base(d) { } }
    public class RevisionCloud : Element { public RevisionCloud(Document d) : base(d) { } }
    public class RevisionSettings : Element { public RevisionSettings(Document d) : base(d) { } }
    public class RevisionNumberingSequence : Element { public RevisionNumberingSequence(Document d) : base(d) { } }
    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid => true;
        public static Color InvalidColorValue => new Color(0, 0, 0);
    }
    public class OverrideGraphicSettings { }
    public class Material : Element { public Material(Document d) : base(d) { } }
    public class Phase : Element { public Phase(Document d) : base(d) { } }
    public class Wall : Element { public Wall(Document d) : base(d) { } }
    public class Floor : Element { public Floor(Document d) : base(d) { } }
    public class Ceiling : Element { public Ceiling(Document d) : base(d) { } }
    public class Opening : Element { public Opening(Document d) : base(d) { } }
    public class SpatialElement : Element { public SpatialElement(Document d) : base(d) { } }
    public class Area : SpatialElement { public Area(Document d) : base(d) { } }
    public class MEPCurve : Element { public MEPCurve(Document d) : base(d) { } }
    public class MEPCurveType : ElementType { public MEPCurveType(Document d) : base(d) { } }
    public class Connector { }
    public class ConnectorManager { }
    public class ConnectorSet { }
    public enum ConnectorProfileType { Invalid, Round, Rectangular, Oval }
    public enum Domain { Undefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
    public class CurveArray { }
    public class CurveLoop { }
    public class Units { public Units(UnitSystem s) { } }
    public enum UnitSystem { Metric, Imperial }
    public enum DisplayUnit { METRIC, IMPERIAL }
    public enum StorageType { None, Integer, Double, String, ElementId }
    public class CopyPasteOptions { }
    public interface IDuplicateTypeNamesHandler { }
    public class DuplicateTypeNamesHandlerArgs { }
    public enum DuplicateTypeAction { Abort, UseDestinationTypes }
    public class ElementTransformUtils { }
    public class WorksetId { public static readonly WorksetId InvalidWorksetId = new WorksetId(-1); public WorksetId(int v) { IntegerValue = v; } public int IntegerValue { get; } }
    public class Workset { }
    public class WorksetTable { internal WorksetTable(Document d) { } public WorksetId GetActiveWorksetId() => WorksetId.InvalidWorksetId; }
    public class FilteredWorksetCollector { }
    public enum WorksetKind { UserWorkset }
    public class PrintManager { internal PrintManager(Document d) { } }
    public class ViewSheetSet : Element { public ViewSheetSet(Document d) : base(d) { } }
}
