using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Workplanes in contract form: the WCS XY plane and vector helpers on Point3.</summary>
internal static class DrawingWorkplane
{
    public static SketchPlaneSpec XY { get; } = new(new Point3(0, 0, 0), new Point3(1, 0, 0), new Point3(0, 1, 0));
    public static double Dot(Point3 a, Point3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    /// <summary>The unit normal: X axis cross Y axis.</summary>
    public static Point3 Normal(SketchPlaneSpec plane)
    {
        var (x, y) = (plane.XAxis, plane.YAxis);
        var n = new Point3(x.Y * y.Z - x.Z * y.Y, x.Z * y.X - x.X * y.Z, x.X * y.Y - x.Y * y.X);
        var length = Math.Sqrt(Dot(n, n));
        return length == 0 ? n : new Point3(n.X / length, n.Y / length, n.Z / length);
    }
}
