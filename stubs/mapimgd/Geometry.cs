// Stands in for nanoCAD's managed API (Multicad.Geometry): nanoCAD is not on these machines.
// Points, vectors, planes and the curve pieces that sketches, faces, edges and views hand out.
namespace Multicad.Geometry;

public readonly struct Vector3d
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public double Length => Math.Sqrt(DotProduct(this));
    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
    public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    public Vector3d GetNormal() => Length is var l && l > 0 ? this / l : this;
    /// <summary>The arbitrary-axis choice of a first in-plane direction for this normal.</summary>
    internal Vector3d Perpendicular() => (Math.Abs(X) < 1.0 / 64 && Math.Abs(Y) < 1.0 / 64 ? YAxis : ZAxis).CrossProduct(this).GetNormal();
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static Vector3d operator /(Vector3d a, double k) => new(a.X / k, a.Y / k, a.Z / k);
}

public readonly struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Point3d Origin => new(0, 0, 0);
    internal static Point3d NaN => new(double.NaN, double.NaN, double.NaN);
    internal double DistanceTo(Point3d p) => (p - this).Length;
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d a, Vector3d v) => new(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
    public static Point3d operator -(Point3d a, Vector3d v) => new(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
}

/// <summary>A plane with an origin and two in-plane directions; the normal is DirU × DirV.</summary>
public class Plane3d : IDisposable
{
    public Plane3d(Point3d origin, Vector3d normal) : this(origin, normal.Perpendicular(), normal.GetNormal().CrossProduct(normal.Perpendicular())) { }
    public Plane3d(Point3d origin, Vector3d dirU, Vector3d dirV) { Origin = origin; DirU = dirU; DirV = dirV; }
    public Point3d Origin { get; }
    public Vector3d DirU { get; }
    public Vector3d DirV { get; }
    public Vector3d Normal => DirU.CrossProduct(DirV).GetNormal();
    internal Point3d ToWorld(double u, double v, double w = 0) => Origin + DirU * u + DirV * v + Normal * w;
    internal (double U, double V) ToPlane(Point3d p) => ((p - Origin).DotProduct(DirU), (p - Origin).DotProduct(DirV));
    public void Dispose() { }
}

public abstract class Curve3d : IDisposable
{
    public abstract Point3d StartPoint { get; }
    public abstract Point3d EndPoint { get; }
    public abstract double LengthOfCurve { get; }
    public void Dispose() { }
}

public class LineSeg3d : Curve3d
{
    public LineSeg3d(Point3d start, Point3d end) { Start = start; End = end; }
    readonly Point3d Start, End;
    public override Point3d StartPoint => Start;
    public override Point3d EndPoint => End;
    public override double LengthOfCurve => (End - Start).Length;
    public bool IsParallelTo(LineSeg3d other, double tolerance) =>
        (End - Start).GetNormal().CrossProduct((other.End - other.Start).GetNormal()).Length <= tolerance;
}

/// <summary>A circular arc from StartAng to EndAng (radians) measured from RefVector about Normal.</summary>
public class CircArc3d : Curve3d
{
    public CircArc3d(Point3d center, Vector3d normal, Vector3d refVector, double radius, double startAng, double endAng)
    { Center = center; Normal = normal.GetNormal(); RefVector = refVector.GetNormal(); Radius = radius; StartAng = startAng; EndAng = endAng; }
    public Point3d Center { get; }
    public Vector3d Normal { get; }
    public Vector3d RefVector { get; }
    public double Radius { get; }
    public double StartAng { get; }
    public double EndAng { get; }
    internal Point3d PointAt(double angle) => Center + (RefVector * Math.Cos(angle) + Normal.CrossProduct(RefVector) * Math.Sin(angle)) * Radius;
    public override Point3d StartPoint => PointAt(StartAng);
    public override Point3d EndPoint => PointAt(EndAng);
    public override double LengthOfCurve => Radius * Math.Abs(EndAng - StartAng);
}

/// <summary>A cylindrical face: axis from BasePnt along Axis over Length.</summary>
public class Cylinder3d : IDisposable
{
    public Cylinder3d(Point3d basePoint, Vector3d axis, double radius, double length) { BasePnt = basePoint; Axis = axis; Radius = radius; Length = length; }
    public Point3d BasePnt { get; }
    public Vector3d Axis { get; }
    public double Radius { get; }
    public double Length { get; }
    public void Dispose() { }
}

/// <summary>A spline piece: degree, control points, knots, and weights (empty when not rational). The stand-in's sketches hold lines, arcs and polylines only.</summary>
public sealed class NurbCurve3d : IDisposable
{
    internal NurbCurve3d(int degree, Point3d[] points, double[] knots, double[] weights) { Degree = degree; _points = points; _knots = knots; _weights = weights; }
    readonly Point3d[] _points;
    readonly double[] _knots, _weights;
    public int Degree { get; }
    public Point3d[] ControlPoints => (Point3d[])_points.Clone();
    public double[] Knots => (double[])_knots.Clone();
    public double[] Weights => (double[])_weights.Clone();
    public void Dispose() { }
}
/// <summary>An elliptic arc from StartAng to EndAng (radians) measured from MajorAxis about Normal.</summary>
public sealed class EllipArc3d : IDisposable
{
    internal EllipArc3d(Point3d center, Vector3d normal, Vector3d majorAxis, double majorRadius, double minorRadius, double startAng, double endAng)
    { Center = center; Normal = normal.GetNormal(); MajorAxis = majorAxis.GetNormal(); MajorRadius = majorRadius; MinorRadius = minorRadius; StartAng = startAng; EndAng = endAng; }
    public Point3d Center { get; }
    public Vector3d Normal { get; }
    public Vector3d MajorAxis { get; }
    public double MajorRadius { get; }
    public double MinorRadius { get; }
    public double StartAng { get; }
    public double EndAng { get; }
    public void Dispose() { }
}

public enum EntityGeometryType { Line, CircArc, Polyline, Nurb, Ellipse }
/// <summary>Names of projected view geometry kinds.</summary>
public static class GeomType
{
    public const EntityGeometryType kLineSeg = EntityGeometryType.Line;
    public const EntityGeometryType kCircArc = EntityGeometryType.CircArc;
}
public enum SegPlType { Line, Arc, NurbsCurve, Ellips }

/// <summary>One geometric element of a sketch or of a view projection, in world coordinates.</summary>
public class EntityGeometry : IDisposable
{
    internal EntityGeometry(Curve3d curve) { GeometryType = curve is LineSeg3d ? EntityGeometryType.Line : EntityGeometryType.CircArc; Curve = curve; }
    internal EntityGeometry(PolylineGeometry polyline) { GeometryType = EntityGeometryType.Polyline; Polyline = polyline; }
    readonly Curve3d? Curve;
    public EntityGeometryType GeometryType { get; }
    public LineSeg3d? LineSeg => Curve as LineSeg3d;
    public CircArc3d? CircArc => Curve as CircArc3d;
    /// <summary>
    /// Always null in this stub, whose constructors set GeometryType only to Line, CircArc or
    /// Polyline. In nanoCAD this gives the spline when the geometry is of the Nurb kind.
    /// </summary>
    public NurbCurve3d? Nurb => null;
    public EllipArc3d? EllipArc => null;
    public PolylineGeometry? Polyline { get; }
    public void Dispose() { }
}

public class PolylineGeometry : IDisposable
{
    internal PolylineGeometry(List<Curve3d> segments, bool closed) { Segments = new PolylineSegments(segments); _closed = closed; }
    readonly bool _closed;
    public PolylineSegments Segments { get; }
    public bool IsClosed() => _closed;
    public void Dispose() { }
}

public class PolylineSegments : IDisposable
{
    readonly List<Curve3d> _items;
    internal PolylineSegments(List<Curve3d> items) { _items = items; }
    public int Count => _items.Count;
    public SegPlType SegType(uint index) => _items[(int)index] is LineSeg3d ? SegPlType.Line : SegPlType.Arc;
    public LineSeg3d? GetLineSegAt(uint index) => _items[(int)index] as LineSeg3d;
    public CircArc3d? GetArcSegAt(uint index) => _items[(int)index] as CircArc3d;
    /// <summary>
    /// This and the next getter always give null here, and SegType never reports NurbsCurve or
    /// Ellips, because any segment that is not a line counts as an arc. In nanoCAD these getters
    /// return the spline or elliptic segment at that index.
    /// </summary>
    public NurbCurve3d? GetNurbSegAt(uint index) => null;
    public EllipArc3d? GetEllipsSegAt(uint index) => null;
    public void Dispose() { }
}
