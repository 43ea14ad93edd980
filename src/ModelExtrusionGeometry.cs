using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Maps points between a sketch plane's X and Y and WCS.</summary>
internal static class ModelExtrusionGeometry
{
    internal static Point3 World(SketchPlaneSpec plane, Point2 point)
    {
        var (o, x, y) = (plane.Origin, plane.XAxis, plane.YAxis);
        return new(o.X + x.X * point.X + y.X * point.Y, o.Y + x.Y * point.X + y.Y * point.Y, o.Z + x.Z * point.X + y.Z * point.Y);
    }

    /// <summary>A WCS point as the plane's X and Y and its signed distance along the plane's normal.</summary>
    internal static (Point2 Point, double Offset) Local(SketchPlaneSpec plane, Point3 point)
    {
        var d = new Point3(point.X - plane.Origin.X, point.Y - plane.Origin.Y, point.Z - plane.Origin.Z);
        return (new(DrawingWorkplane.Dot(d, plane.XAxis), DrawingWorkplane.Dot(d, plane.YAxis)), DrawingWorkplane.Dot(d, DrawingWorkplane.Normal(plane)));
    }
}
