/*
 * Creates a fit spline at Z = 0 through the spec's points. It later checks the stored spline
 * against those points mapped to world by the spec's workplane.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Fit splines in the plane: built through their fit points, and checked to keep them.</summary>
internal static class CadFitSplineCreator
{
    public static Spline CreateLocal(FitSplineSpec spec, Action? cancel)
    {
        var points = spec.FitPoints.Select(p => new Point3d(p.X, p.Y, 0)).ToArray();
        // At least two fit points are required, and the degree is passed along to the same check.
        CadSpatialCurveCreator.RequireFitPoints(points, 2, spec.Degree);
        cancel?.Invoke();
        Vector3d Tangent(Point2? t) => t is null ? new Vector3d() : new Vector3d(t.X, t.Y, 0);
        // The spline order is degree + 1, a missing tangent becomes the zero vector, and the final
        // 0 is the fit tolerance.
        return new Spline(new Point3dCollection(points), Tangent(spec.StartTangent), Tangent(spec.EndTangent), spec.Degree + 1, 0);
    }

    public static void VerifyCreated(Spline spline, FitSplineSpec spec, Action cancel)
        => CadSpatialCurveCreator.VerifyFit(spline, spec.FitPoints.Select(p => DrawingWorkplaneNative.World(spec, p.X, p.Y)).ToArray(), false, cancel);
}
