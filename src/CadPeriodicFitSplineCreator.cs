/*
 * Builds a closed periodic fit spline from 2D fit points at Z 0 in local coordinates. Afterwards
 * it checks that the stored spline fits those points, each mapped through the spec's workplane to
 * world coordinates, and that the spline is closed.
 */
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Closed periodic fit splines in the plane.</summary>
internal static class CadPeriodicFitSplineCreator
{
    public static Spline CreateLocal(PeriodicFitSplineSpec spec, Action? cancel)
    {
        var points = spec.FitPoints.Select(p => new Point3d(p.X, p.Y, 0)).ToArray();
        // At least three fit points are needed for the given degree.
        CadSpatialCurveCreator.RequireFitPoints(points, 3, spec.Degree);
        cancel?.Invoke();
        // The true flag makes the spline periodic. It uses chord parameterization and a fit
        // tolerance of 0.
        return new Spline(new Point3dCollection(points), true, KnotParameterizationEnum.Chord, spec.Degree, 0);
    }

    public static void VerifyCreated(Spline spline, PeriodicFitSplineSpec spec, Action cancel)
    {
        CadSpatialCurveCreator.VerifyFit(spline, spec.FitPoints.Select(p => DrawingWorkplaneNative.World(spec, p.X, p.Y)).ToArray(), true, cancel);
        if (!spline.Closed) throw new NanoCAD.Contracts.DomainException("NATIVE_GEOMETRY_MISMATCH", "The created periodic spline is not closed.");
    }
}
