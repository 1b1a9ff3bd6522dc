// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Annotation: text notes, tags, dimensions, references, filled regions, patterns, colours, revisions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Annotation classes held in memory: text notes, tags and dimensions derive points and bounds
    /// from the elements they refer to, revisions number themselves from their order in the
    /// document, and most setters and creators first check that the document can be modified.
    /// </summary>
    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid => true;
    }

    /// <summary>Graphic overrides of an element in a view; only what is set is kept.</summary>
    public class OverrideGraphicSettings
    {
        internal readonly Dictionary<string, object> Set = new Dictionary<string, object>();
        private OverrideGraphicSettings Put(string k, object v) { Set[k] = v; return this; }
        public Color ProjectionLineColor => Set.TryGetValue("ProjectionLineColor", out var c) ? (Color)c : null;
        public Color SurfaceForegroundPatternColor => Set.TryGetValue("SurfaceForegroundPatternColor", out var c) ? (Color)c : null;
        public OverrideGraphicSettings SetProjectionLineColor(Color c) => Put("ProjectionLineColor", c);
        public OverrideGraphicSettings SetProjectionLineWeight(int w) => Put("ProjectionLineWeight", w);
        public OverrideGraphicSettings SetCutLineColor(Color c) => Put("CutLineColor", c);
        public OverrideGraphicSettings SetCutLineWeight(int w) => Put("CutLineWeight", w);
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) => Put("SurfaceForegroundPatternColor", c);
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) => Put("SurfaceForegroundPatternId", id);
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool v) => Put("SurfaceForegroundPatternVisible", v);
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color c) => Put("CutForegroundPatternColor", c);
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) => Put("CutForegroundPatternId", id);
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool v) => Put("CutForegroundPatternVisible", v);
    }

    public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE, REFERENCE_TYPE_FOREIGN, REFERENCE_TYPE_INSTANCE, REFERENCE_TYPE_CUT_EDGE, REFERENCE_TYPE_MESH, REFERENCE_TYPE_SUBELEMENT }

    public class Reference
    {
        public Reference(Element e) : this(e.Id) { }
        internal Reference(ElementId id) { ElementId = id; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; internal set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; internal set; }
        public ElementReferenceType ElementReferenceType { get; internal set; } = ElementReferenceType.REFERENCE_TYPE_NONE;
        internal int EndIndex = -1;
        internal FamilyInstanceReferenceType? Kind;
        /// <summary>For a planar face: its outward normal.</summary>
        internal XYZ Normal;
        public Reference CreateLinkReference(RevitLinkInstance link) => new Reference(link.Id) { LinkedElementId = ElementId, GlobalPoint = GlobalPoint, ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_FOREIGN };
        public Reference CreateReferenceInLink() => new Reference(LinkedElementId) { GlobalPoint = GlobalPoint };
    }

    public class ReferenceArray : IEnumerable
    {
        internal readonly List<Reference> L = new List<Reference>();
        public void Append(Reference r) => L.Add(r);
        public int Size => L.Count;
        public bool IsEmpty => L.Count == 0;
        public Reference get_Item(int i) => L[i];
        public IEnumerator GetEnumerator() => L.GetEnumerator();
    }

    public enum FindReferenceTarget { Element, Mesh, Edge, Curve, Face, All }

    public class ReferenceWithContext
    {
        internal ReferenceWithContext(Reference r, double d) { _r = r; Proximity = d; }
        private readonly Reference _r;
        public double Proximity { get; }
        public Reference GetReference() => _r;
    }

    /// <summary>Casts a ray through the element boxes of a 3D view and returns what it hits, nearest first.</summary>
    public class ReferenceIntersector
    {
        private readonly ElementFilter _f; private readonly FindReferenceTarget _t; private readonly View3D _v;
        public ReferenceIntersector(ElementFilter f, FindReferenceTarget t, View3D v) { _f = f; _t = t; _v = v; }
        public bool FindReferencesInRevitLinks { get; set; }
        /// <summary>
        /// Each element is hit-tested against its bounding box rather than its faces, every hit is
        /// reported as a surface reference at the box entry point, and the target kind and
        /// FindReferencesInRevitLinks are ignored, unlike Revit, which intersects the elements'
        /// actual geometry and honours both settings.
        /// </summary>
        public IList<ReferenceWithContext> Find(XYZ origin, XYZ dir)
        {
            var res = new List<ReferenceWithContext>();
            var d = dir.Normalize();
            foreach (var e in _v.Document.AllElements.Where(e => _v.Shows(e) && (_f == null || _f.PassesElement(e))))
            {
                var b = e.get_BoundingBox(null);
                if (b == null) continue;
                double t0 = 0, t1 = double.MaxValue; bool hit = true;
                for (int i = 0; i < 3 && hit; i++)
                {
                    double o = origin[i], v = d[i], lo = b.Min[i], hi = b.Max[i];
                    if (Math.Abs(v) < 1e-12) { if (o < lo || o > hi) hit = false; continue; }
                    double a = (lo - o) / v, c = (hi - o) / v;
                    t0 = Math.Max(t0, Math.Min(a, c)); t1 = Math.Min(t1, Math.Max(a, c));
                    if (t0 > t1) hit = false;
                }
                if (hit) res.Add(new ReferenceWithContext(new Reference(e) { GlobalPoint = origin + d * t0, ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_SURFACE }, t0));
            }
            return res.OrderBy(r => r.Proximity).ToList();
        }
    }

    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum TextNoteLeaderTypes { TNLT_ARC_R, TNLT_ARC_L, TNLT_STRAIGHT_R, TNLT_STRAIGHT_L }

    public class TextNoteType : ElementType { public TextNoteType(Document d) : base(d) { } }

    public class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
        public double Rotation { get; set; }
    }

    public class Leader
    {
        public XYZ End { get; set; }
        public XYZ Elbow { get; set; }
        public XYZ Anchor { get; internal set; }
    }

    public abstract class TextElement : Element
    {
        protected TextElement(Document d) : base(d) { }
        /// <summary>The narrowest a text of this type may be: one character of its size.</summary>
        public static double GetMinimumAllowedWidth(Document doc, ElementId typeId) => 1.0 / 12 / 25.4 * 2.5;
    }

    /// <summary>Text placed in a view at a point.</summary>
    public class TextNote : TextElement
    {
        public TextNote(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_TextNotes); }
        private string _text = "";
        public string Text { get => _text; set { Document.CheckModifiable(); _text = value ?? ""; } }
        public XYZ Coord { get => ((LocationPoint)Location).Point; set => ((LocationPoint)Location).Point = value; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public double Width { get; set; } = 0.1;
        public TextNoteType TextNoteType => Document.GetElement(_typeId) as TextNoteType;
        private readonly List<Leader> _leaders = new List<Leader>();
        public int LeaderCount => _leaders.Count;
        public IList<Leader> GetLeaders() => _leaders.ToList();
        public void SetLeaders(IList<Leader> leaders) { Document.CheckModifiable(); _leaders.Clear(); _leaders.AddRange(leaders); }
        public Leader AddLeader(TextNoteLeaderTypes t)
        {
            Document.CheckModifiable();
            var side = t == TextNoteLeaderTypes.TNLT_STRAIGHT_L || t == TextNoteLeaderTypes.TNLT_ARC_L ? -1 : 1;
            var l = new Leader { Anchor = Coord, Elbow = Coord + new XYZ(side * 0.02, 0, 0), End = Coord + new XYZ(side * 0.04, -0.02, 0) };
            _leaders.Add(l);
            return l;
        }
        public static TextNote Create(Document doc, ElementId viewId, XYZ pos, string text, ElementId typeId) => Create(doc, viewId, pos, text, new TextNoteOptions(typeId));
        public static TextNote Create(Document doc, ElementId viewId, XYZ pos, double width, string text, TextNoteOptions o) { var t = Create(doc, viewId, pos, text, o); t.Width = width; return t; }
        public static TextNote Create(Document doc, ElementId viewId, XYZ pos, string text, TextNoteOptions o)
        {
            doc.CheckModifiable();
            if (!(doc.GetElement(viewId) is View)) throw new Exceptions.ArgumentException("The view does not exist.");
            if (!(doc.GetElement(o.TypeId) is TextNoteType)) throw new Exceptions.ArgumentException("The text type does not exist.");
            var t = new TextNote(doc) { OwnerViewId = viewId, _text = text ?? "", HorizontalAlignment = o.HorizontalAlignment };
            t._typeId = o.TypeId;
            t.Location = new LocationPoint(t, pos) { Rotation = o.Rotation };
            return t;
        }
        internal override BoundingBoxXYZ Bounds()
        {
            var p = Coord; double w = Width, h = 0.01 * Math.Max(1, _text.Split('\n').Length);
            return new BoundingBoxXYZ { Min = new XYZ(p.X - (HorizontalAlignment == HorizontalTextAlignment.Left ? 0 : HorizontalAlignment == HorizontalTextAlignment.Center ? w / 2 : w), p.Y - h, p.Z), Max = new XYZ(p.X + (HorizontalAlignment == HorizontalTextAlignment.Left ? w : HorizontalAlignment == HorizontalTextAlignment.Center ? w / 2 : 0), p.Y, p.Z) };
        }
        internal override void OnTranslated(XYZ d) { foreach (var l in _leaders) { l.Anchor = l.Anchor + d; } }
    }

    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }
    public enum LeaderEndCondition { Attached = 0, Free = 1 }

    /// <summary>A tag of an element in a view: its head, and its leader (end and elbow) to the element.</summary>
    public class IndependentTag : Element
    {
        public IndependentTag(Document d) : base(d) { }
        internal ElementId Tagged = ElementId.InvalidElementId;
        private XYZ _head, _end, _elbow;
        public XYZ TagHeadPosition { get => _head; set { Document.CheckModifiable(); _head = value; } }
        public bool HasLeader { get; set; }
        public TagOrientation TagOrientation { get; set; }
        public LeaderEndCondition LeaderEndCondition { get; set; } = LeaderEndCondition.Attached;
        public ICollection<ElementId> GetTaggedLocalElementIds() => new List<ElementId> { Tagged };
        public IList<Reference> GetTaggedReferences() => new List<Reference> { new Reference(Tagged) };
        private XYZ TaggedPoint()
        {
            var e = Document.GetElement(Tagged);
            if (e?.Location is LocationPoint lp) return lp.Point;
            if (e?.Location is LocationCurve lc) return lc.Curve.Evaluate(0.5, true);
            var b = e?.get_BoundingBox(null);
            return b == null ? _head : (b.Min + b.Max) / 2;
        }
        private void Check(Reference r)
        {
            if (!HasLeader) throw new Exceptions.InvalidOperationException("The tag has no leader.");
            if (r == null || r.ElementId != Tagged) throw new Exceptions.ArgumentException("The reference is not tagged by this tag.");
        }
        public XYZ GetLeaderEnd(Reference r)
        {
            Check(r);
            if (LeaderEndCondition == LeaderEndCondition.Attached) return TaggedPoint();
            return _end ?? TaggedPoint();
        }
        public void SetLeaderEnd(Reference r, XYZ p)
        {
            Check(r); Document.CheckModifiable();
            if (LeaderEndCondition != LeaderEndCondition.Free) throw new Exceptions.InvalidOperationException("The leader end is attached.");
            _end = p;
        }
        public bool HasLeaderElbow(Reference r) { Check(r); return _elbow != null; }
        public XYZ GetLeaderElbow(Reference r) { Check(r); return _elbow ?? throw new Exceptions.InvalidOperationException("The leader has no elbow."); }
        public void SetLeaderElbow(Reference r, XYZ p) { Check(r); Document.CheckModifiable(); _elbow = p; }
        public void RemoveLeaderElbow(Reference r) { Check(r); Document.CheckModifiable(); _elbow = null; }
        /// <summary>
        /// The tag mode is ignored here and the tag gets no type id, unlike Revit, where the mode
        /// decides the kind of tag created.
        /// </summary>
        public static IndependentTag Create(Document doc, ElementId viewId, Reference r, bool leader, TagMode mode, TagOrientation o, XYZ head)
            => Create(doc, ElementId.InvalidElementId, viewId, r, leader, o, head);
        public static IndependentTag Create(Document doc, ElementId typeId, ElementId viewId, Reference r, bool leader, TagOrientation o, XYZ head)
        {
            doc.CheckModifiable();
            var e = doc.GetElement(r.ElementId) ?? throw new Exceptions.ArgumentException("The reference does not resolve to an element.");
            var t = new IndependentTag(doc) { OwnerViewId = viewId, Tagged = e.Id, _head = head, HasLeader = leader, TagOrientation = o };
            t._typeId = typeId;
            t._category = doc.Cat(e.Category?.BuiltInCategory == BuiltInCategory.OST_CableTray ? BuiltInCategory.OST_CableTrayTags : BuiltInCategory.OST_MultiCategoryTags);
            return t;
        }
        internal override BoundingBoxXYZ Bounds() => _head == null ? null : new BoundingBoxXYZ { Min = _head - new XYZ(0.02, 0.01, 0), Max = _head + new XYZ(0.02, 0.01, 0) };
        internal override bool DependsOn(ElementId id) => id == Tagged || id == OwnerViewId;
        internal override void OnTranslated(XYZ d) { }
    }

    public enum DimensionStyleType { Linear, Angular, Radial, Diameter, ArcLength, SpotElevation, SpotCoordinate, SpotSlope, Alignment, LinearFixed, DiameterLinked }
    public class DimensionType : ElementType
    {
        public DimensionType(Document d) : base(d) { }
        public DimensionStyleType StyleType { get; internal set; } = DimensionStyleType.Linear;
    }

    /// <summary>A linear dimension between references, measured along its line.</summary>
    public class Dimension : Element
    {
        public Dimension(Document d) : base(d) { }
        public Curve Curve { get; internal set; }
        public ReferenceArray References { get; internal set; }
        public DimensionType DimensionType => Document.GetElement(_typeId) as DimensionType;
        public string Above { get; set; } = "";
        public string Below { get; set; } = "";
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        /// <summary>
        /// With three or more references this stub gives the span between the outermost points,
        /// while Revit's Value is null for a dimension with several segments.
        /// </summary>
        public double? Value
        {
            get
            {
                var pts = References.Cast<Reference>().Select(Point).Where(p => p != null).ToList();
                if (pts.Count < 2 || !(Curve is Line l)) return null;
                var ts = pts.Select(p => (p - l.Origin).DotProduct(l.Direction)).ToList();
                return ts.Max() - ts.Min();
            }
        }
        private XYZ Point(Reference r)
        {
            var e = Document.GetElement(r.ElementId);
            if (r.GlobalPoint != null) return r.GlobalPoint;
            if (e is ReferencePlane rp) return rp.BubbleEnd;
            if (e?.Location is LocationPoint lp) return lp.Point;
            if (e?.Location is LocationCurve lc) return r.EndIndex >= 0 ? lc.Curve.GetEndPoint(r.EndIndex) : lc.Curve.Evaluate(0.5, true);
            var b = e?.get_BoundingBox(null);
            return b == null ? null : (b.Min + b.Max) / 2;
        }
        internal override bool DependsOn(ElementId id) => References.Cast<Reference>().Any(r => r.ElementId == id) || id == OwnerViewId;
    }

    public class CurveArray : IEnumerable
    {
        internal readonly List<Curve> L = new List<Curve>();
        public void Append(Curve c) => L.Add(c);
        public int Size => L.Count;
        public IEnumerator GetEnumerator() => L.GetEnumerator();
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _l = new List<Curve>();
        public void Append(Curve c) => _l.Add(c);
        public int NumberOfCurves() => _l.Count;
        /// <summary>
        /// Only the first curve's start and the last curve's end are compared; gaps between
        /// consecutive curves go unnoticed, unlike Revit, which checks that every curve joins the
        /// next.
        /// </summary>
        public bool IsOpen() => _l.Count == 0 || _l[0].GetEndPoint(0).DistanceTo(_l[_l.Count - 1].GetEndPoint(1)) > 1e-6;
        public IEnumerator<Curve> GetEnumerator() => _l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _l.GetEnumerator();
    }

    public enum FillPatternTarget { Drafting, Model }
    public enum FillPatternHostOrientation { ToView, ToHost }
    public class FillPattern
    {
        /// <summary>
        /// IsSolidFill here comes from the name containing "solid" and the orientation argument is
        /// dropped, whereas in Revit solidity depends on the pattern's definition, not its name.
        /// </summary>
        public FillPattern(string name, FillPatternTarget t, FillPatternHostOrientation o) { Name = name; Target = t; IsSolidFill = name.IndexOf("solid", StringComparison.OrdinalIgnoreCase) >= 0; }
        public string Name { get; }
        public FillPatternTarget Target { get; }
        public bool IsSolidFill { get; }
    }
    public class FillPatternElement : Element
    {
        public FillPatternElement(Document d) : base(d) { }
        private FillPattern _p;
        public FillPattern GetFillPattern() => _p;
        public static FillPatternElement Create(Document doc, FillPattern p) { doc.CheckModifiable(); var e = new FillPatternElement(doc) { _p = p }; e.InitName(p.Name); return e; }
        public static FillPatternElement GetFillPatternElementByName(Document doc, FillPatternTarget t, string name) =>
            doc.AllElements.OfType<FillPatternElement>().FirstOrDefault(e => e.Name == name && e._p.Target == t);
    }

    public class FilledRegionType : ElementType
    {
        public FilledRegionType(Document d) : base(d) { }
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color ForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
    }
    public class ImageInstance : Element { public ImageInstance(Document d) : base(d) { } }
    public class FilledRegion : Element
    {
        public FilledRegion(Document d) : base(d) { }
        internal List<CurveLoop> Loops = new List<CurveLoop>();
        public IList<CurveLoop> GetBoundaries() => Loops.ToList();
        public static FilledRegion Create(Document doc, ElementId typeId, ElementId viewId, IList<CurveLoop> loops)
        {
            doc.CheckModifiable();
            if (loops == null || loops.Count == 0 || loops.Any(l => l.IsOpen())) throw new Exceptions.ArgumentException("The boundary loops are not closed.");
            var r = new FilledRegion(doc) { OwnerViewId = viewId, Loops = loops.ToList() };
            r._typeId = typeId;
            return r;
        }
        internal override BoundingBoxXYZ Bounds() => Geom.Box(Loops.SelectMany(l => l).SelectMany(c => c.Tessellate()));
    }

    public enum LinePatternSegmentType { Dash, Space, Dot }
    public class LinePatternSegment { public LinePatternSegment(LinePatternSegmentType t, double len) { Type = t; Length = len; } public LinePatternSegmentType Type { get; } public double Length { get; } }
    public class LinePattern
    {
        public LinePattern(string name) { Name = name; }
        public string Name { get; }
        internal IList<LinePatternSegment> Segments = new List<LinePatternSegment>();
        public void SetSegments(IList<LinePatternSegment> s) => Segments = s.ToList();
        public IList<LinePatternSegment> GetSegments() => Segments.ToList();
    }
    public class LinePatternElement : Element
    {
        public LinePatternElement(Document d) : base(d) { }
        private LinePattern _p;
        public LinePattern GetLinePattern() => _p;
        public static LinePatternElement Create(Document doc, LinePattern p) { doc.CheckModifiable(); var e = new LinePatternElement(doc) { _p = p }; e.InitName(p.Name); return e; }
    }

    public enum RevisionVisibility { Hidden, CloudAndTagVisible, TagVisible }
    public class Revision : Element
    {
        public Revision(Document d) : base(d) { }
        public string Description { get; set; } = "";
        public bool Issued { get; set; }
        public string IssuedBy { get; set; } = "";
        public string IssuedTo { get; set; } = "";
        public string RevisionDate { get; set; } = "";
        public RevisionVisibility Visibility { get; set; } = RevisionVisibility.CloudAndTagVisible;
        public ElementId RevisionNumberingSequenceId { get; set; } = ElementId.InvalidElementId;
        internal int Order;
        public int SequenceNumber => Ordered(Document).IndexOf(this) + 1;
        static List<Revision> Ordered(Document doc) => doc.AllElements.OfType<Revision>().OrderBy(r => r.Order).ThenBy(r => r.Id.Value).ToList();
        public static void ReorderRevisionSequence(Document document, IList<ElementId> newSequence)
        { document.CheckModifiable(); int i = 0; foreach (var id in newSequence) ((Revision)document.GetElement(id)).Order = ++i; }
        public static ElementId CombineWithNext(Document document, ElementId revisionId) => Combine(document, revisionId, 1);
        public static ElementId CombineWithPrevious(Document document, ElementId revisionId) => Combine(document, revisionId, -1);
        // The revision is deleted and the sheets that showed it show its neighbour instead.
        static ElementId Combine(Document doc, ElementId id, int step)
        {
            doc.CheckModifiable();
            var all = Ordered(doc);
            int at = all.FindIndex(r => r.Id == id), i = at + step;
            if (at < 0 || i < 0 || i >= all.Count) throw new Autodesk.Revit.Exceptions.ArgumentException("There is no revision to combine with.");
            foreach (var sh in doc.AllElements.OfType<ViewSheet>().Where(v => v.AdditionalRevisions.Contains(id)))
                sh.AdditionalRevisions = sh.AdditionalRevisions.Select(x => x == id ? all[i].Id : x).Distinct().ToList();
            doc.Delete(id);
            return all[i].Id;
        }
        public string RevisionNumber
        {
            get
            {
                var seq = Document.GetElement(RevisionNumberingSequenceId) as RevisionNumberingSequence;
                int n = Document.AllElements.OfType<Revision>().Where(r => r.RevisionNumberingSequenceId == RevisionNumberingSequenceId && r.Id.Value <= Id.Value).Count();
                return seq == null ? n.ToString() : seq.Format(n);
            }
        }
        public static Revision Create(Document doc) { doc.CheckModifiable(); return new Revision(doc); }
    }
    public class RevisionCloud : Element { public RevisionCloud(Document d) : base(d) { } }
}

namespace Autodesk.Revit.DB
{
    /// <summary>A revision numbering sequence: a prefix and numbers, or letters.</summary>
    public class RevisionNumberingSequence : Element
    {
        public RevisionNumberingSequence(Document d) : base(d) { }
        internal string Prefix = "", Suffix = "";
        internal bool Alphabetic;
        internal int Start = 1, Digits = 1;
        internal List<string> Symbols = new List<string>();
        internal string Format(int n) => Prefix + (Alphabetic
            ? (Symbols.Count > 0 ? Symbols[(n - 1) % Symbols.Count] : ((char)('A' + (n - 1) % 26)).ToString())
            : (Start + n - 1).ToString("D" + Math.Max(1, Digits))) + Suffix;
        public static RevisionNumberingSequence CreateNumericSequence(Document document, string name, string prefix, string suffix, int startNumber, int minimumDigits)
            => Make(document, name, () => new RevisionNumberingSequence(document) { Prefix = prefix ?? "", Suffix = suffix ?? "", Start = startNumber, Digits = minimumDigits });
        public static RevisionNumberingSequence CreateAlphanumericSequence(Document document, string name, string prefix, string suffix, IList<string> sequence)
            => Make(document, name, () => new RevisionNumberingSequence(document) { Prefix = prefix ?? "", Suffix = suffix ?? "", Alphabetic = true, Symbols = sequence?.ToList() ?? new List<string>() });
        private static RevisionNumberingSequence Make(Document doc, string name, Func<RevisionNumberingSequence> make)
        {
            doc.CheckModifiable();
            if (string.IsNullOrWhiteSpace(name) || doc.AllElements.OfType<RevisionNumberingSequence>().Any(x => x.Name == name)) throw new Exceptions.ArgumentException("The sequence name is empty or already in use.");
            var s = make();
            s.InitName(name);
            return s;
        }
        public static IList<ElementId> GetAllRevisionNumberingSequences(Document doc) => doc.AllElements.OfType<RevisionNumberingSequence>().Select(s => s.Id).ToList();
    }
}
