using NanoCAD.Contracts;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Workplanes as native geometry; a workplane's axes must be orthonormal.</summary>
internal static class DrawingWorkplaneNative
{
    /// <summary>Maps workplane-local coordinates to WCS.</summary>
    public static Matrix3d Matrix(SketchPlaneSpec plane)
    {
        var (o, x, y) = (plane.Origin, plane.XAxis, plane.YAxis);
        if (new[] { o.X, o.Y, o.Z, x.X, x.Y, x.Z, y.X, y.Y, y.Z }.Any(v => !double.IsFinite(v))
            || Math.Abs(DrawingWorkplane.Dot(x, x) - 1) > 1e-8 || Math.Abs(DrawingWorkplane.Dot(y, y) - 1) > 1e-8 || Math.Abs(DrawingWorkplane.Dot(x, y)) > 1e-8)
            throw new DomainException("INVALID_ARGUMENT", "A workplane needs a finite origin and orthonormal x and y axes.");
        var n = DrawingWorkplane.Normal(plane);
        return new Matrix3d([x.X, y.X, n.X, o.X, x.Y, y.Y, n.Y, o.Y, x.Z, y.Z, n.Z, o.Z, 0, 0, 0, 1]);
    }

    public static Plane Plane(SketchPlaneSpec plane)
    {
        var m = Matrix(plane);
        return new Plane(new Point3d(plane.Origin.X, plane.Origin.Y, plane.Origin.Z), Vector3d.ZAxis.TransformBy(m));
    }

    /// <summary>Where a point given in a spec's plane lies in WCS: through its workplane when it has one.</summary>
    public static Point3d World(EntitySpec spec, double x, double y, double z = 0)
        => spec.Workplane is null ? new Point3d(x, y, z) : new Point3d(x, y, z).TransformBy(Matrix(spec.Workplane));
}
