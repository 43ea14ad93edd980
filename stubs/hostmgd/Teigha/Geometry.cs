// Stands in for nanoCAD's managed API (Teigha.Geometry): nanoCAD is not on these machines.
// Points, vectors, matrices and planes with the real math the callers rely on.
namespace Teigha.Geometry;

public readonly struct Tolerance
{
    public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
    public double EqualVector { get; }
    public double EqualPoint { get; }
    public static Tolerance Global => new(1e-10, 1e-10);
}

public readonly struct Point2d : IEquatable<Point2d>
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public static Point2d Origin => new(0, 0);
    public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
    public Point3d To3d() => new(X, Y, 0);
    public bool Equals(Point2d o) => X == o.X && Y == o.Y;
    public override bool Equals(object? o) => o is Point2d p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);
    public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);
    public static Vector2d operator -(Point2d a, Point2d b) => new(a.X - b.X, a.Y - b.Y);
    public static Point2d operator +(Point2d a, Vector2d b) => new(a.X + b.X, a.Y + b.Y);
    public override string ToString() => FormattableString.Invariant($"({X},{Y})");
}

public readonly struct Vector2d : IEquatable<Vector2d>
{
    public Vector2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public double Length => Math.Sqrt(X * X + Y * Y);
    public double Angle => Math.Atan2(Y, X) is var a && a < 0 ? a + 2 * Math.PI : Math.Atan2(Y, X);
    public bool Equals(Vector2d o) => X == o.X && Y == o.Y;
    public override bool Equals(object? o) => o is Vector2d v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public static Vector2d operator *(Vector2d v, double s) => new(v.X * s, v.Y * s);
}

public readonly struct Point3d : IEquatable<Point3d>
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Point3d(double[] xyz) : this(xyz[0], xyz[1], xyz[2]) { }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Point3d Origin => new(0, 0, 0);
    public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1) is var r ? new(r.x, r.y, r.z) : default;
    public double DistanceTo(Point3d p) => (this - p).Length;
    public Vector3d GetAsVector() => new(X, Y, Z);
    public Point2d Convert2d(Plane plane) { var local = TransformBy(Matrix3d.WorldToPlane(plane)); return new(local.X, local.Y); }
    public bool IsEqualTo(Point3d p) => DistanceTo(p) <= Tolerance.Global.EqualPoint;
    public bool IsEqualTo(Point3d p, Tolerance t) => DistanceTo(p) <= t.EqualPoint;
    public double[] ToArray() => new[] { X, Y, Z };
    public bool Equals(Point3d o) => X == o.X && Y == o.Y && Z == o.Z;
    public override bool Equals(object? o) => o is Point3d p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
    public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator -(Point3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}

public readonly struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
    public Vector3d GetNormal() => Length is var l && l == 0 ? this : this / l;
    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
    public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    public double GetAngleTo(Vector3d v) => Math.Acos(Math.Clamp(GetNormal().DotProduct(v.GetNormal()), -1, 1));
    public bool IsParallelTo(Vector3d v) => CrossProduct(v).Length <= 1e-9 * Math.Max(1, Length * v.Length);
    public bool IsPerpendicularTo(Vector3d v) => Math.Abs(DotProduct(v)) <= 1e-9 * Math.Max(1, Length * v.Length);
    public bool IsEqualTo(Vector3d v) => (this - v).Length <= Tolerance.Global.EqualVector;
    public Vector3d Negate() => -this;
    /// <summary>The arbitrary-axis rule: the x axis a plane with this normal gets.</summary>
    public Vector3d GetPerpendicularVector() => (Math.Abs(X) < 1.0 / 64 && Math.Abs(Y) < 1.0 / 64 ? YAxis.CrossProduct(this) : ZAxis.CrossProduct(this)).GetNormal();
    public Vector3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 0) is var r ? new(r.x, r.y, r.z) : default;
    public bool Equals(Vector3d o) => X == o.X && Y == o.Y && Z == o.Z;
    public override bool Equals(object? o) => o is Vector3d v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
    public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3d operator *(double s, Vector3d a) => a * s;
    public static Vector3d operator /(Vector3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}

/// <summary>A 4x4 row-major matrix acting on column vectors.</summary>
public readonly struct Matrix3d : IEquatable<Matrix3d>
{
    readonly double[]? _m;
    public Matrix3d(double[] values) { if (values.Length != 16) throw new ArgumentException("16 values"); _m = (double[])values.Clone(); }
    double[] M => _m ?? IdentityValues;
    static readonly double[] IdentityValues = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    public double this[int row, int column] => M[row * 4 + column];
    public static Matrix3d Identity => new(IdentityValues);
    public double[] ToArray() => (double[])M.Clone();
    internal (double x, double y, double z) Apply(double x, double y, double z, double w)
    {
        var m = M;
        return (m[0] * x + m[1] * y + m[2] * z + m[3] * w, m[4] * x + m[5] * y + m[6] * z + m[7] * w, m[8] * x + m[9] * y + m[10] * z + m[11] * w);
    }
    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var r = new double[16];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j]; r[i * 4 + j] = s; }
        return new Matrix3d(r);
    }
    public Matrix3d PreMultiplyBy(Matrix3d left) => left * this;
    public Matrix3d PostMultiplyBy(Matrix3d right) => this * right;
    static Matrix3d FromAxes(Vector3d x, Vector3d y, Vector3d z, Point3d origin) => new(new[] { x.X, y.X, z.X, origin.X, x.Y, y.Y, z.Y, origin.Y, x.Z, y.Z, z.Z, origin.Z, 0, 0, 0, 1 });
    public static Matrix3d Displacement(Vector3d v) => FromAxes(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, new Point3d(v.X, v.Y, v.Z));
    public static Matrix3d Scaling(double factor, Point3d center) => Displacement(center.GetAsVector()) * new Matrix3d(new[] { factor, 0, 0, 0, 0, factor, 0, 0, 0, 0, factor, 0, 0, 0, 0, 1 }) * Displacement(-center.GetAsVector());
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var u = axis.GetNormal(); double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        var r = new Matrix3d(new[] {
            t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
            t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
            t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0, 0, 0, 0, 1 });
        return Displacement(center.GetAsVector()) * r * Displacement(-center.GetAsVector());
    }
    public static Matrix3d Mirroring(Plane plane)
    {
        var n = plane.Normal; var o = plane.PointOnPlane; double d = n.DotProduct(o.GetAsVector());
        return new Matrix3d(new[] {
            1 - 2 * n.X * n.X, -2 * n.X * n.Y, -2 * n.X * n.Z, 2 * d * n.X,
            -2 * n.X * n.Y, 1 - 2 * n.Y * n.Y, -2 * n.Y * n.Z, 2 * d * n.Y,
            -2 * n.X * n.Z, -2 * n.Y * n.Z, 1 - 2 * n.Z * n.Z, 2 * d * n.Z, 0, 0, 0, 1 });
    }
    public static Matrix3d Mirroring(Point3d point) => Scaling(-1, point);
    public static Matrix3d PlaneToWorld(Plane plane) { var cs = plane.GetCoordinateSystem(); return FromAxes(cs.Xaxis, cs.Yaxis, cs.Zaxis, cs.Origin); }
    public static Matrix3d PlaneToWorld(Vector3d normal) => PlaneToWorld(new Plane(Point3d.Origin, normal));
    public static Matrix3d WorldToPlane(Plane plane) => PlaneToWorld(plane).Inverse();
    public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();
    public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromX, Vector3d fromY, Vector3d fromZ, Point3d toOrigin, Vector3d toX, Vector3d toY, Vector3d toZ)
        => FromAxes(toX, toY, toZ, toOrigin) * FromAxes(fromX, fromY, fromZ, fromOrigin).Inverse();
    public Vector3d Translation => new(M[3], M[7], M[11]);
    public double Determinant => Minor3(0, 1, 2, 0, 1, 2);
    double Minor3(int r0, int r1, int r2, int c0, int c1, int c2) =>
        this[r0, c0] * (this[r1, c1] * this[r2, c2] - this[r1, c2] * this[r2, c1]) - this[r0, c1] * (this[r1, c0] * this[r2, c2] - this[r1, c2] * this[r2, c0]) + this[r0, c2] * (this[r1, c0] * this[r2, c1] - this[r1, c1] * this[r2, c0]);
    public Matrix3d Inverse()
    {
        // Gauss-Jordan elimination with partial pivoting.
        var a = M.ToArray(); var inv = IdentityValues.ToArray();
        for (int col = 0; col < 4; col++)
        {
            int pivot = col; for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r * 4 + col]) > Math.Abs(a[pivot * 4 + col])) pivot = r;
            if (Math.Abs(a[pivot * 4 + col]) < 1e-300) throw new InvalidOperationException("Singular matrix.");
            for (int k = 0; k < 4; k++) { (a[col * 4 + k], a[pivot * 4 + k]) = (a[pivot * 4 + k], a[col * 4 + k]); (inv[col * 4 + k], inv[pivot * 4 + k]) = (inv[pivot * 4 + k], inv[col * 4 + k]); }
            double p = a[col * 4 + col]; for (int k = 0; k < 4; k++) { a[col * 4 + k] /= p; inv[col * 4 + k] /= p; }
            for (int r = 0; r < 4; r++) if (r != col) { double f = a[r * 4 + col]; if (f == 0) continue; for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[col * 4 + k]; inv[r * 4 + k] -= f * inv[col * 4 + k]; } }
        }
        return new Matrix3d(inv);
    }
    public CoordinateSystem3d CoordinateSystem3d => new(new Point3d(M[3], M[7], M[11]), new Vector3d(M[0], M[4], M[8]), new Vector3d(M[1], M[5], M[9]));
    public bool IsEqualTo(Matrix3d o) { for (int i = 0; i < 16; i++) if (Math.Abs(M[i] - o.M[i]) > 1e-9) return false; return true; }
    public bool Equals(Matrix3d o) => M.SequenceEqual(o.M);
    public override bool Equals(object? o) => o is Matrix3d m && Equals(m);
    public override int GetHashCode() => HashCode.Combine(M[0], M[3], M[5], M[7], M[11]);
    public static bool operator ==(Matrix3d a, Matrix3d b) => a.Equals(b);
    public static bool operator !=(Matrix3d a, Matrix3d b) => !a.Equals(b);
}

public readonly struct CoordinateSystem3d
{
    public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis) { Origin = origin; Xaxis = xAxis; Yaxis = yAxis; }
    public Point3d Origin { get; }
    public Vector3d Xaxis { get; }
    public Vector3d Yaxis { get; }
    public Vector3d Zaxis => Xaxis.CrossProduct(Yaxis).GetNormal();
}

public class Plane : Surface
{
    public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }
    public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal.GetNormal(); }
    /// <summary>
    /// Only the cross product of the two axes is kept here, so GetCoordinateSystem later reports
    /// arbitrary-axis x and y directions rather than uAxis and vAxis. nanoCAD's plane keeps the
    /// given axes, and its coordinate system reports them.
    /// </summary>
    public Plane(Point3d origin, Vector3d uAxis, Vector3d vAxis) : this(origin, uAxis.CrossProduct(vAxis)) { }
    public Point3d PointOnPlane { get; }
    public Vector3d Normal { get; }
    public CoordinateSystem3d GetCoordinateSystem() { var x = Normal.GetPerpendicularVector(); return new(PointOnPlane, x, Normal.CrossProduct(x).GetNormal()); }
    public double DistanceTo(Point3d p) => Math.Abs(SignedDistanceTo(p));
    public double SignedDistanceTo(Point3d p) => Normal.DotProduct(p - PointOnPlane);
    public Point3d ClosestPointTo(Point3d p) => p - Normal * SignedDistanceTo(p);
}

public class DoubleCollection : List<double>
{
    public DoubleCollection() { }
    public DoubleCollection(int capacity) : base(capacity) { }
    public DoubleCollection(double[] values) : base(values) { }
}

public class Point3dCollection : List<Point3d>
{
    public Point3dCollection() { }
    public Point3dCollection(Point3d[] values) : base(values) { }
}

public class Point2dCollection : List<Point2d>
{
    public Point2dCollection() { }
    public Point2dCollection(Point2d[] values) : base(values) { }
}

public class ExternalBoundedSurface : Surface
{
    public bool IsPlane { get; init; }
}
