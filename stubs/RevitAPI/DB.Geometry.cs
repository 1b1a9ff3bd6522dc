// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Geometry: points, vectors, transforms, curves, boxes, planes and simple solids.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        /// <summary>
        /// Any index other than 0 or 1 gives Z in this stub, unlike Revit, which throws for an
        /// index outside 0 to 2.
        /// </summary>
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
        public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
        public XYZ Multiply(double f) => new XYZ(X * f, Y * f, Z * f);
        public XYZ Divide(double f) => new XYZ(X / f, Y / f, Z / f);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? new XYZ(0, 0, 0) : Divide(l); }
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tol) => DistanceTo(o) <= tol;
        public double AngleTo(XYZ o)
        {
            double d = GetLength() * o.GetLength();
            if (d < 1e-12) return 0;
            return Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(o) / d)));
        }
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            var n = normal.Normalize();
            var a = Subtract(n.Multiply(DotProduct(n)));
            var b = right.Subtract(n.Multiply(right.DotProduct(n)));
            double ang = Math.Atan2(a.CrossProduct(b).DotProduct(n), a.DotProduct(b));
            return ang < 0 ? ang + 2 * Math.PI : ang;
        }
        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);
        public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
    }

    public class UV
    {
        public static readonly UV Zero = new UV(0, 0);
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public double DistanceTo(UV o) => Math.Sqrt((U - o.U) * (U - o.U) + (V - o.V) * (V - o.V));
    }

    public class Transform
    {
        public Transform(Transform t) { Origin = t.Origin; BasisX = t.BasisX; BasisY = t.BasisY; BasisZ = t.BasisZ; }
        private Transform() { }
        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };
        public static Transform CreateTranslation(XYZ v) { var t = Identity; t.Origin = v; return t; }
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ p)
        {
            var t = Identity;
            t.BasisX = Rotate(XYZ.BasisX, axis, angle); t.BasisY = Rotate(XYZ.BasisY, axis, angle); t.BasisZ = Rotate(XYZ.BasisZ, axis, angle);
            t.Origin = p.Subtract(t.OfVector(p));
            return t;
        }
        internal static XYZ Rotate(XYZ v, XYZ axis, double a)
        {
            var k = axis.Normalize();
            return v.Multiply(Math.Cos(a)).Add(k.CrossProduct(v).Multiply(Math.Sin(a))).Add(k.Multiply(k.DotProduct(v) * (1 - Math.Cos(a))));
        }
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public XYZ OfVector(XYZ v) => BasisX.Multiply(v.X).Add(BasisY.Multiply(v.Y)).Add(BasisZ.Multiply(v.Z));
        public XYZ OfPoint(XYZ p) => Origin.Add(OfVector(p));
        public Transform Multiply(Transform r)
            => new Transform { Origin = OfPoint(r.Origin), BasisX = OfVector(r.BasisX), BasisY = OfVector(r.BasisY), BasisZ = OfVector(r.BasisZ) };
        public static Transform operator *(Transform a, Transform b) => a.Multiply(b);
        public Transform Inverse
        {
            get
            {
                // Orthonormal bases: the inverse rotation is the transpose.
                var bx = new XYZ(BasisX.X, BasisY.X, BasisZ.X);
                var by = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y);
                var bz = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z);
                var t = new Transform { BasisX = bx, BasisY = by, BasisZ = bz, Origin = XYZ.Zero };
                t.Origin = t.OfVector(Origin).Negate();
                return t;
            }
        }
    }

    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// In this stub this is a bool fixed at true, unlike Revit, where Visibility returns a
        /// value of the Visibility enumeration.
        /// </summary>
        public bool Visibility => true;
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int i);
        public abstract double Length { get; }
        public double ApproximateLength => Length;
        public bool IsBound { get; protected set; } = true;
        /// <summary>
        /// Always false in this stub, unlike Revit, where arcs and ellipses report as cyclic.
        /// </summary>
        public bool IsCyclic => false;
        public Reference Reference { get; internal set; }
        public Reference GetEndPointReference(int i) => Reference == null ? null : new Reference(Reference.ElementId) { EndIndex = i };
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract Curve CreateTransformed(Transform t);
        public abstract Curve CreateReversed();
        public Curve Clone() => (Curve)MemberwiseClone();
        /// <summary>The raw parameters of the ends: the length along a line, the angle on an arc.</summary>
        internal virtual double RawStart => 0;
        internal virtual double RawEnd => Length;
        public double GetEndParameter(int i) => i == 0 ? RawStart : RawEnd;
        public double ComputeNormalizedParameter(double raw) => Math.Abs(RawEnd - RawStart) < 1e-12 ? 0 : (raw - RawStart) / (RawEnd - RawStart);
        public double ComputeRawParameter(double norm) => RawStart + norm * (RawEnd - RawStart);
        public virtual void MakeBound(double a, double b) { }
        public virtual void MakeUnbound() { IsBound = false; }
        /// <summary>
        /// Only the origin and a finite-difference first derivative are set here, and BasisY and
        /// BasisZ stay the unit axes, unlike Revit, where they hold the second and third
        /// derivatives.
        /// </summary>
        public virtual Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double p = normalized ? parameter : ComputeNormalizedParameter(parameter);
            var t = Transform.Identity;
            t.Origin = Evaluate(p, true);
            double h = 1e-6;
            var a = Evaluate(Math.Max(0, p - h), true); var b = Evaluate(Math.Min(1, p + h), true);
            t.BasisX = b.Subtract(a).Divide(Math.Min(1, p + h) - Math.Max(0, p - h)).Divide(Math.Max(Length, 1e-12));
            t.BasisX = t.BasisX.Multiply(Length);
            return t;
        }
        /// <summary>
        /// Always 17 evenly spaced points here, even for a line, unlike Revit, which gives a line
        /// just its two end points and adapts the count to curvature.
        /// </summary>
        public virtual IList<XYZ> Tessellate()
        {
            var l = new List<XYZ>();
            for (int i = 0; i <= 16; i++) l.Add(Evaluate(i / 16.0, true));
            return l;
        }
        public abstract IntersectionResult Project(XYZ p);
        public double Distance(XYZ p) => Project(p).Distance;
        public SetComparisonResult Intersect(Curve other) => Intersect(other, out _);
        /// <summary>
        /// Works in the XY plane only, ignoring Z, and answers only Disjoint or Overlap, so
        /// overlapping collinear lines come back Disjoint here; Revit intersects in 3D, and for
        /// overlapping curves it can also answer Subset, Superset or Equal.
        /// </summary>
        public SetComparisonResult Intersect(Curve other, out IntersectionResultArray results)
        {
            results = null;
            var pts = Geom.Intersections(this, other);
            if (pts.Count == 0) return SetComparisonResult.Disjoint;
            results = new IntersectionResultArray();
            foreach (var p in pts) results.Append(new IntersectionResult { XYZPoint = p });
            return SetComparisonResult.Overlap;
        }
    }

    public class Line : Curve
    {
        private XYZ _a, _b;
        private Line() { }
        public static Line CreateBound(XYZ a, XYZ b)
        {
            if (a.DistanceTo(b) < 1.0 / 256 / 12 * 0.99)
                throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line { _a = a, _b = b };
        }
        public static Line CreateUnbound(XYZ origin, XYZ dir) => new Line { _a = origin, _b = origin.Add(dir.Normalize()), IsBound = false };
        public XYZ Origin => _a;
        public XYZ Direction => _b.Subtract(_a).Normalize();
        public override XYZ GetEndPoint(int i) => i == 0 ? _a : _b;
        public override double Length => _a.DistanceTo(_b);
        public override XYZ Evaluate(double p, bool normalized)
        {
            double t = normalized ? p : (Length < 1e-12 ? 0 : p / Length);
            return _a.Add(_b.Subtract(_a).Multiply(t));
        }
        public override Curve CreateTransformed(Transform t) => new Line { _a = t.OfPoint(_a), _b = t.OfPoint(_b), IsBound = IsBound };
        public override Curve CreateReversed() => new Line { _a = _b, _b = _a, IsBound = IsBound };
        public override void MakeBound(double a, double b) { var pa = Evaluate(a, false); var pb = Evaluate(b, false); _a = pa; _b = pb; IsBound = true; }
        public override IntersectionResult Project(XYZ p)
        {
            var d = _b.Subtract(_a); double len2 = d.DotProduct(d);
            double t = len2 < 1e-18 ? 0 : p.Subtract(_a).DotProduct(d) / len2;
            if (IsBound) t = Math.Max(0, Math.Min(1, t));
            var q = _a.Add(d.Multiply(t));
            return new IntersectionResult { XYZPoint = q, Parameter = t * Math.Sqrt(len2), Distance = q.DistanceTo(p) };
        }
    }

    public class Arc : Curve
    {
        private Arc() { }
        public XYZ Center { get; private set; }
        public double Radius { get; private set; }
        public XYZ XDirection { get; private set; }
        public XYZ YDirection { get; private set; }
        public XYZ Normal => XDirection.CrossProduct(YDirection).Normalize();
        private double _a0, _a1;
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            // Circle through three points, in their plane.
            var a = end0; var b = pointOnArc; var c = end1;
            var ab = b.Subtract(a); var ac = c.Subtract(a);
            var n = ab.CrossProduct(ac);
            if (n.GetLength() < 1e-12) throw new Exceptions.ArgumentException("The points are collinear.");
            var center = a.Add(n.CrossProduct(ab).Multiply(ac.DotProduct(ac)).Add(ac.CrossProduct(n).Multiply(ab.DotProduct(ab))).Divide(2 * n.DotProduct(n)));
            double r = center.DistanceTo(a);
            var x = a.Subtract(center).Normalize();
            var nz = n.Normalize();
            var y = nz.CrossProduct(x);
            var arc = new Arc { Center = center, Radius = r, XDirection = x, YDirection = y, _a0 = 0 };
            arc._a1 = arc.AngleOf(c);
            return arc;
        }
        public static Arc Create(XYZ center, double radius, double start, double end, XYZ xAxis, XYZ yAxis)
            => new Arc { Center = center, Radius = radius, XDirection = xAxis.Normalize(), YDirection = yAxis.Normalize(), _a0 = start, _a1 = end };
        public static Arc Create(Plane plane, double radius, double start, double end)
            => Create(plane.Origin, radius, start, end, plane.XVec, plane.YVec);
        private double AngleOf(XYZ p)
        {
            var v = p.Subtract(Center);
            double ang = Math.Atan2(v.DotProduct(YDirection), v.DotProduct(XDirection));
            return ang < 0 ? ang + 2 * Math.PI : ang;
        }
        private XYZ At(double ang) => Center.Add(XDirection.Multiply(Radius * Math.Cos(ang))).Add(YDirection.Multiply(Radius * Math.Sin(ang)));
        public override XYZ GetEndPoint(int i) => At(i == 0 ? _a0 : _a1);
        public override double Length => Radius * (_a1 - _a0);
        internal override double RawStart => _a0;
        internal override double RawEnd => _a1;
        public override XYZ Evaluate(double p, bool normalized) => At(normalized ? _a0 + (_a1 - _a0) * p : p);
        /// <summary>Keeps the part of the arc between the two angles.</summary>
        public override void MakeBound(double a, double b)
        {
            if (b <= a) throw new Exceptions.ArgumentException("The end parameter must be greater than the start parameter.");
            _a0 = a; _a1 = b; IsBound = true;
        }
        public override Curve CreateTransformed(Transform t)
            => new Arc { Center = t.OfPoint(Center), Radius = Radius, XDirection = t.OfVector(XDirection), YDirection = t.OfVector(YDirection), _a0 = _a0, _a1 = _a1 };
        public override Curve CreateReversed()
            => new Arc { Center = Center, Radius = Radius, XDirection = XDirection, YDirection = YDirection.Negate(), _a0 = 2 * Math.PI - _a1, _a1 = 2 * Math.PI - _a0 };
        /// <summary>
        /// Returns the nearest of 257 sampled points, so the point and parameter fall only on
        /// sample positions, unlike Revit's exact projection.
        /// </summary>
        public override IntersectionResult Project(XYZ p)
        {
            double best = double.MaxValue; XYZ q = null; double bp = 0;
            for (int i = 0; i <= 256; i++)
            {
                var x = Evaluate(i / 256.0, true); double d = x.DistanceTo(p);
                if (d < best) { best = d; q = x; bp = ComputeRawParameter(i / 256.0); }
            }
            return new IntersectionResult { XYZPoint = q, Parameter = bp, Distance = best };
        }
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
        public UV UVPoint { get; internal set; }
    }

    public class IntersectionResultArray : IEnumerable
    {
        private readonly List<IntersectionResult> _l = new List<IntersectionResult>();
        public int Size => _l.Count;
        public bool IsEmpty => _l.Count == 0;
        public IntersectionResult get_Item(int i) => _l[i];
        public void Append(IntersectionResult r) => _l.Add(r);
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    public enum SetComparisonResult { Disjoint, Overlap, Subset, Superset, Equal, BOverlap }

    internal static class Geom
    {
        internal static BoundingBoxXYZ Box(IEnumerable<XYZ> pts)
        {
            var l = pts?.ToList();
            if (l == null || l.Count == 0) return null;
            return new BoundingBoxXYZ { Min = new XYZ(l.Min(p => p.X), l.Min(p => p.Y), l.Min(p => p.Z)), Max = new XYZ(l.Max(p => p.X), l.Max(p => p.Y), l.Max(p => p.Z)) };
        }
        /// <summary>Crossing points of two curves in the XY plane (lines exactly, arcs by sampling).</summary>
        internal static List<XYZ> Intersections(Curve a, Curve b)
        {
            var res = new List<XYZ>();
            var pa = a is Line ? new List<XYZ> { a.GetEndPoint(0), a.GetEndPoint(1) } : a.Tessellate().ToList();
            var pb = b is Line ? new List<XYZ> { b.GetEndPoint(0), b.GetEndPoint(1) } : b.Tessellate().ToList();
            for (int i = 0; i + 1 < pa.Count; i++)
                for (int j = 0; j + 1 < pb.Count; j++)
                {
                    var p = Seg(pa[i], pa[i + 1], pb[j], pb[j + 1]);
                    if (p != null && !res.Any(r => r.DistanceTo(p) < 1e-6)) res.Add(p);
                }
            return res;
        }
        private static XYZ Seg(XYZ p1, XYZ p2, XYZ p3, XYZ p4)
        {
            double d = (p2.X - p1.X) * (p4.Y - p3.Y) - (p2.Y - p1.Y) * (p4.X - p3.X);
            if (Math.Abs(d) < 1e-12) return null;
            double t = ((p3.X - p1.X) * (p4.Y - p3.Y) - (p3.Y - p1.Y) * (p4.X - p3.X)) / d;
            double u = ((p3.X - p1.X) * (p2.Y - p1.Y) - (p3.Y - p1.Y) * (p2.X - p1.X)) / d;
            const double e = 1e-9;
            if (t < -e || t > 1 + e || u < -e || u > 1 + e) return null;
            return p1.Add(p2.Subtract(p1).Multiply(t));
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        internal BoundingBoxXYZ Copy() => new BoundingBoxXYZ { Min = Min, Max = Max, Transform = new Transform(Transform), Enabled = Enabled };
    }

    public class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
        public bool Contains(XYZ p, double tol) =>
            p.X >= MinimumPoint.X - tol && p.X <= MaximumPoint.X + tol && p.Y >= MinimumPoint.Y - tol && p.Y <= MaximumPoint.Y + tol && p.Z >= MinimumPoint.Z - tol && p.Z <= MaximumPoint.Z + tol;
        public bool Intersects(Outline o, double tol) =>
            MinimumPoint.X <= o.MaximumPoint.X + tol && o.MinimumPoint.X <= MaximumPoint.X + tol &&
            MinimumPoint.Y <= o.MaximumPoint.Y + tol && o.MinimumPoint.Y <= MaximumPoint.Y + tol &&
            MinimumPoint.Z <= o.MaximumPoint.Z + tol && o.MinimumPoint.Z <= MaximumPoint.Z + tol;
    }

    public class Plane : GeometryObject
    {
        private Plane() { }
        public XYZ Origin { get; private set; }
        public XYZ Normal { get; private set; }
        public XYZ XVec { get; private set; }
        public XYZ YVec { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            var x = Math.Abs(n.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(n).Normalize();
            if (Math.Abs(n.Z) > 0.9) x = x.Subtract(n.Multiply(x.DotProduct(n))).Normalize();
            return new Plane { Origin = origin, Normal = n, XVec = x, YVec = n.CrossProduct(x) };
        }
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ x, XYZ y)
            => new Plane { Origin = origin, XVec = x.Normalize(), YVec = y.Normalize(), Normal = x.CrossProduct(y).Normalize() };
        public static Plane CreateByThreePoints(XYZ a, XYZ b, XYZ c)
            => CreateByOriginAndBasis(a, b.Subtract(a), b.Subtract(a).CrossProduct(c.Subtract(a)).CrossProduct(b.Subtract(a)).Negate());
    }

    /// <summary>The geometry of an element, given as a list of objects.</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objs;
        internal GeometryElement(IEnumerable<GeometryObject> objs) { _objs = objs.ToList(); }
        internal static GeometryElement FromBox(BoundingBoxXYZ b, ElementId owner) => new GeometryElement(new GeometryObject[] { Solid.Box(b.Min, b.Max, owner) });
        public IEnumerator<GeometryObject> GetEnumerator() => _objs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _objs.GetEnumerator();
        public GeometryElement GetTransformed(Transform t) => new GeometryElement(_objs.Select(o =>
        {
            GeometryObject r = o is Curve c ? c.CreateTransformed(t) : o is Solid s ? s.Transformed(t) : o is PolyLine p ? PolyLine.Create(p.GetCoordinates().Select(t.OfPoint).ToList()) : o;
            if (!ReferenceEquals(r, o)) r.GraphicsStyleId = o.GraphicsStyleId;
            return r;
        }));
        public BoundingBoxXYZ GetBoundingBox()
        {
            var pts = _objs.SelectMany(Points).ToList();
            if (pts.Count == 0) return null;
            return new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)) };
        }
        private static IEnumerable<XYZ> Points(GeometryObject o) =>
            o is Curve c ? c.Tessellate() : o is Solid s ? new[] { s.Min, s.Max } : o is PolyLine pl ? pl.GetCoordinates() :
            o is GeometryInstance gi ? gi.GetInstanceGeometry().SelectMany(Points) : Enumerable.Empty<XYZ>();
    }

    /// <summary>A symbol's geometry placed by a transform (an import or family instance).</summary>
    public class GeometryInstance : GeometryObject
    {
        internal GeometryInstance(IEnumerable<GeometryObject> symbolGeometry, Transform t) { _sym = symbolGeometry.ToList(); Transform = t; }
        private readonly List<GeometryObject> _sym;
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => new GeometryElement(_sym);
        public GeometryElement GetInstanceGeometry() => new GeometryElement(_sym).GetTransformed(Transform);
        public GeometryElement GetInstanceGeometry(Transform t) => new GeometryElement(_sym).GetTransformed(t.Multiply(Transform));
    }

    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> _pts;
        private PolyLine(IEnumerable<XYZ> pts) { _pts = pts.ToList(); }
        public static PolyLine Create(IList<XYZ> pts) => new PolyLine(pts);
        public int NumberOfCoordinates => _pts.Count;
        public IList<XYZ> GetCoordinates() => _pts.ToList();
        public XYZ GetCoordinate(int i) => _pts[i];
    }

    public class Options
    {
        public View View { get; set; }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    /// <summary>A solid kept as an axis-aligned box (a geometry kernel is not rebuilt): six planar
    /// faces and twelve edges.</summary>
    public class Solid : GeometryObject
    {
        internal XYZ Min, Max;
        internal ElementId Owner = ElementId.InvalidElementId;
        internal static Solid Box(XYZ min, XYZ max, ElementId owner = null) => new Solid { Min = min, Max = max, Owner = owner ?? ElementId.InvalidElementId };
        /// <summary>
        /// Only the two stored corners are transformed and then re-boxed, so a rotation gives an
        /// axis-aligned box rather than the rotated solid that Revit's SolidUtils.CreateTransformed
        /// returns.
        /// </summary>
        internal Solid Transformed(Transform t)
        {
            var a = t.OfPoint(Min); var b = t.OfPoint(Max);
            return Box(new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)), new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)), Owner);
        }
        public double Volume => Math.Max(0, Max.X - Min.X) * Math.Max(0, Max.Y - Min.Y) * Math.Max(0, Max.Z - Min.Z);
        public double SurfaceArea
        {
            get { double dx = Max.X - Min.X, dy = Max.Y - Min.Y, dz = Max.Z - Min.Z; return Volume <= 0 ? 0 : 2 * (dx * dy + dy * dz + dx * dz); }
        }
        public BoundingBoxXYZ GetBoundingBox() => new BoundingBoxXYZ { Min = Min, Max = Max };
        public XYZ ComputeCentroid() => Min.Add(Max).Divide(2);
        public FaceArray Faces
        {
            get
            {
                var f = new FaceArray();
                if (Volume <= 0) return f;
                var c = ComputeCentroid();
                double dx = Max.X - Min.X, dy = Max.Y - Min.Y, dz = Max.Z - Min.Z;
                void Add(XYZ n, XYZ o, double area) => f.L.Add(new PlanarFace { FaceNormal = n, Origin = o, Area = area, Reference = new Reference(Owner) { GlobalPoint = o, Normal = n, ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_SURFACE } });
                Add(XYZ.BasisX.Negate(), new XYZ(Min.X, c.Y, c.Z), dy * dz); Add(XYZ.BasisX, new XYZ(Max.X, c.Y, c.Z), dy * dz);
                Add(XYZ.BasisY.Negate(), new XYZ(c.X, Min.Y, c.Z), dx * dz); Add(XYZ.BasisY, new XYZ(c.X, Max.Y, c.Z), dx * dz);
                Add(XYZ.BasisZ.Negate(), new XYZ(c.X, c.Y, Min.Z), dx * dy); Add(XYZ.BasisZ, new XYZ(c.X, c.Y, Max.Z), dx * dy);
                return f;
            }
        }
        public EdgeArray Edges
        {
            get
            {
                var e = new EdgeArray();
                if (Volume <= 0) return e;
                var pts = new List<XYZ>();
                foreach (var z in new[] { Min.Z, Max.Z }) foreach (var y in new[] { Min.Y, Max.Y }) foreach (var x in new[] { Min.X, Max.X }) pts.Add(new XYZ(x, y, z));
                for (int i = 0; i < 8; i++) for (int j = i + 1; j < 8; j++)
                {
                    int diff = (i ^ j);
                    if (diff == 1 || diff == 2 || diff == 4)
                    {
                        var l = Line.CreateBound(pts[i], pts[j]);
                        l.Reference = new Reference(Owner) { ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_LINEAR };
                        e.L.Add(new Edge(l));
                    }
                }
                return e;
            }
        }
        /// <summary>The parts of a line inside the box.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve c, SolidCurveIntersectionOptions o)
        {
            // Only lines are clipped here and the options are ignored, so any other curve gives no
            // segments, unlike Revit, which also intersects arcs and other curves with a solid.
            var r = new SolidCurveIntersection();
            if (!(c is Line l) || Volume <= 0) return r;
            XYZ p = l.GetEndPoint(0), d = l.GetEndPoint(1) - p;
            double t0 = 0, t1 = 1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12) { if (p[i] < Min[i] || p[i] > Max[i]) return r; continue; }
                double a = (Min[i] - p[i]) / d[i], b = (Max[i] - p[i]) / d[i];
                t0 = Math.Max(t0, Math.Min(a, b)); t1 = Math.Min(t1, Math.Max(a, b));
            }
            if (t1 - t0 > 1e-9) r.L.Add(Line.CreateBound(p + d * t0, p + d * t1));
            return r;
        }
    }

    public class SolidCurveIntersectionOptions { }
    public class SolidCurveIntersection
    {
        internal readonly List<Curve> L = new List<Curve>();
        public int SegmentCount => L.Count;
        public Curve GetCurveSegment(int i) => L[i];
    }

    public abstract class Face : GeometryObject
    {
        public Reference Reference { get; internal set; }
        public double Area { get; internal set; }
        public abstract XYZ ComputeNormal(UV uv);
    }
    public class PlanarFace : Face
    {
        internal PlanarFace() { }
        public XYZ FaceNormal { get; internal set; } = XYZ.BasisZ;
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public override XYZ ComputeNormal(UV uv) => FaceNormal;
    }
    /// <summary>Curved faces and curves that the stand-in's box solids never have.</summary>
    public abstract class RevolvedFace : Face { private RevolvedFace() { } }
    public abstract class RuledFace : Face { private RuledFace() { } }
    public abstract class HermiteFace : Face { private HermiteFace() { } }
    public abstract class Ellipse : Curve { private Ellipse() { } }
    public abstract class HermiteSpline : Curve { private HermiteSpline() { } }
    public abstract class NurbSpline : Curve { private NurbSpline() { } }

    public class Edge : GeometryObject
    {
        private readonly Curve _c;
        internal Edge(Curve c) { _c = c; }
        public Curve AsCurve() => _c;
        public Reference Reference => _c.Reference;
    }
    public class FaceArray : IEnumerable { internal readonly List<Face> L = new List<Face>(); public int Size => L.Count; public IEnumerator GetEnumerator() => L.GetEnumerator(); }
    public class EdgeArray : IEnumerable { internal readonly List<Edge> L = new List<Edge>(); public int Size => L.Count; public IEnumerator GetEnumerator() => L.GetEnumerator(); }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid s, Transform t) => s.Transformed(t);
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid a, Solid b, BooleanOperationsType op)
        {
            // Union and Difference throw in this stub, unlike Revit, which supports all three
            // operations.
            if (op != BooleanOperationsType.Intersect) throw new NotSupportedException("The stand-in only intersects solids.");
            var min = new XYZ(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z));
            var max = new XYZ(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z));
            if (min.X >= max.X || min.Y >= max.Y || min.Z >= max.Z) return Solid.Box(XYZ.Zero, XYZ.Zero);
            return Solid.Box(min, max);
        }
    }
}
