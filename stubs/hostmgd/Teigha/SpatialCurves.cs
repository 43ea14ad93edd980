// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// 3D polylines, construction lines and rays, and helices.
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices;

public enum Poly3dType { SimplePoly, QuadSplinePoly, CubicSplinePoly }

/// <summary>A 3D polyline: straight segments through its vertices.</summary>
public class Polyline3d : Curve
{
    List<Point3d> _vertices = new();
    bool _closed;
    public Polyline3d() { }
    public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed) { PolyType = type; _vertices = vertices.ToList(); _closed = closed; }
    public Poly3dType PolyType { get; }
    public new bool Closed { get => _closed; set => _closed = value; }
    public int NumberOfVertices => _vertices.Count;
    public Point3d GetVertexAt(int index) => _vertices[index];
    int Segments => _closed ? _vertices.Count : Math.Max(0, _vertices.Count - 1);
    public override double EndParam => Segments;
    public override bool IsPlanar { get { if (_vertices.Count < 4) return true; var n = (_vertices[1] - _vertices[0]).CrossProduct(_vertices[2] - _vertices[0]); return n.IsZeroLength() || _vertices.All(p => Math.Abs(n.GetNormal().DotProduct(p - _vertices[0])) < 1e-9); } }
    public override Point3d PointAt(double param)
    {
        if (_vertices.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Empty polyline.");
        if (Segments == 0) return _vertices[0];
        int i = Math.Clamp((int)Math.Floor(param), 0, Segments - 1); double t = param - i;
        var a = _vertices[i]; var b = _vertices[(i + 1) % _vertices.Count];
        return a + (b - a) * t;
    }
    public override double LengthBetween(double from, double to)
    {
        double length = 0; var previous = PointAt(from);
        foreach (var p in Enumerable.Range((int)Math.Floor(from) + 1, Math.Max(0, (int)Math.Ceiling(to) - (int)Math.Floor(from) - 1)).Select(k => PointAt(k)).Append(PointAt(to))) { length += previous.DistanceTo(p); previous = p; }
        return length;
    }
    public override void TransformBy(Matrix3d m) => _vertices = _vertices.Select(v => v.TransformBy(m)).ToList();
}

/// <summary>A construction line, infinite both ways through its base point.</summary>
public class Xline : Curve
{
    public Point3d BasePoint { get; set; }
    public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
    public Point3d SecondPoint { get => BasePoint + UnitDir; set => UnitDir = (value - BasePoint).GetNormal(); }
    public override double StartParam => double.NegativeInfinity;
    public override double EndParam => double.PositiveInfinity;
    public override bool Closed => false;
    public override Point3d PointAt(double param) => BasePoint + UnitDir * param;
    /// <summary>An unbounded curve has no extents.</summary>
    public override Extents3d GeometricExtents => throw new Runtime.Exception(ErrorStatus.NotApplicable, "An infinite line has no extents.");
    public override void TransformBy(Matrix3d m) { var second = SecondPoint.TransformBy(m); BasePoint = BasePoint.TransformBy(m); UnitDir = (second - BasePoint).GetNormal(); }
}

/// <summary>A ray: infinite one way from its base point.</summary>
public class Ray : Xline
{
    public override double StartParam => 0;
}

/// <summary>A helix around an axis through its base center: radius changes from base to top over its turns.</summary>
public class Helix : Curve
{
    public Point3d BaseCenter { get; set; }
    public Vector3d AxisVector { get; set; } = Vector3d.ZAxis;
    Point3d _start = new(1, 0, 0);
    /// <summary>Where the helix starts, on its base circle.</summary>
    public override Point3d StartPoint { get => _start; set => _start = value; }
    public double BaseRadius => _start.DistanceTo(BaseCenter + AxisVector.GetNormal() * AxisVector.GetNormal().DotProduct(_start - BaseCenter));
    public double TopRadius { get; set; } = 1;
    public double Turns { get; set; } = 1;
    public double Height { get; set; } = 1;
    public bool Twist { get; set; } = true;
    public double TurnHeight => Height / Turns;
    public double TotalAngle => 2 * Math.PI * Turns;
    public void SetAxisPoint(Point3d basePoint, Point3d top) { BaseCenter = basePoint; AxisVector = (top - basePoint).GetNormal(); Height = top.DistanceTo(basePoint); }
    public override double EndParam => TotalAngle;
    public override bool Closed => false;
    public override bool IsPlanar => Height == 0;
    /// <summary>Counter-clockwise about the axis when Twist is true; the radius varies linearly with the angle.</summary>
    public override Point3d PointAt(double param)
    {
        var axis = AxisVector.GetNormal(); var start = _start - BaseCenter; var radial = (start - axis * axis.DotProduct(start)).GetNormal();
        var side = axis.CrossProduct(radial); double f = TotalAngle == 0 ? 0 : param / TotalAngle, angle = Twist ? param : -param;
        double radius = BaseRadius + (TopRadius - BaseRadius) * f;
        return BaseCenter + axis * (Height * f) + (radial * Math.Cos(angle) + side * Math.Sin(angle)) * radius;
    }
    public override void TransformBy(Matrix3d m) { var top = (BaseCenter + AxisVector.GetNormal() * Height).TransformBy(m); var scale = Vector3d.XAxis.TransformBy(m).Length; _start = _start.TransformBy(m); SetAxisPoint(BaseCenter.TransformBy(m), top); TopRadius *= scale; }
}

/// <summary>A wipeout: a polygonal area, in the plane of its normal, that masks what lies behind it.</summary>
public class Wipeout : Entity
{
    List<Point3d> _boundary = new();
    public Vector3d Normal { get; private set; } = Vector3d.ZAxis;
    public bool ShowFrame { get; set; } = true;
    /// <summary>Sets the boundary from a closed vertex list (first vertex repeated last) in WCS, with the plane's normal.</summary>
    public void SetFrom(Point2dCollection points, Vector3d normal)
    {
        if (points.Count < 4 || points[0] != points[^1]) throw new Runtime.Exception(ErrorStatus.InvalidInput, "A wipeout boundary is closed: its first vertex is repeated last.");
        Normal = normal.GetNormal();
        _boundary = points.Select(p => new Point3d(p.X, p.Y, 0).TransformBy(Matrix3d.PlaneToWorld(Normal))).ToList();
    }
    public Point3dCollection GetVertices() => new(_boundary.ToArray());
    protected override IEnumerable<Point3d> ExtentPoints() => _boundary;
    public override void TransformBy(Matrix3d m) { _boundary = _boundary.Select(p => p.TransformBy(m)).ToList(); Normal = Normal.TransformBy(m).GetNormal(); }
}

/// <summary>A surface swept by a profile curve along a straight direction.</summary>
public class ExtrudedSurface : Entity
{
    Curve? _profile;
    public Vector3d Direction { get; private set; }
    public void CreateExtrudedSurface(Entity profile, Vector3d direction, SweepOptions sweepOptions)
    {
        if (profile is not Curve curve || direction.IsZeroLength()) throw new Runtime.Exception(ErrorStatus.InvalidInput, "An extruded surface needs a profile curve and a direction.");
        _profile = (Curve)curve.Clone(); Direction = direction;
    }
    /// <summary>Profile length times the height across it: exact for a planar profile and a direction square to its plane.</summary>
    public double GetArea() => _profile is null ? 0 : _profile.Length * Direction.Length;
    protected override IEnumerable<Point3d> ExtentPoints() => _profile is null ? [] : Enumerable.Range(0, 65).Select(i => _profile.PointAt(_profile.StartParam + (_profile.EndParam - _profile.StartParam) * i / 64)).SelectMany(p => new[] { p, p + Direction });
    public override void TransformBy(Matrix3d m) { _profile = (Curve?)_profile?.GetTransformedCopy(m); Direction = Direction.TransformBy(m); }
}
