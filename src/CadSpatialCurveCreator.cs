/*
 * Builds fit splines and simple 3D polylines from the points of a spec, and afterwards checks that
 * the native objects hold those points. Both Create methods copy the contract points unchanged,
 * validate them with RequireFitPoints, give the cancel callback a chance and only then construct
 * the entity. The VerifyCreated methods map the spec points through DrawingWorkplaneNative.World
 * and compare them with the created curve within 1e-7.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Curves through points in space: fit splines and 3D polylines, and the checks that they kept their points.</summary>
internal static class CadSpatialCurveCreator
{
    static Point3d P(Point3 p) => new(p.X, p.Y, p.Z);

    public static Spline Create(SpatialFitSplineSpec spec, Action? cancel)
    {
        var points = spec.FitPoints.Select(P).ToArray();
        RequireFitPoints(points, 2, spec.Degree);
        cancel?.Invoke();
        // Order is degree + 1, so degree 3 gives order 4; both end tangents are zero vectors and
        // the fit tolerance is 0.
        return new Spline(new Point3dCollection(points), new Vector3d(), new Vector3d(), spec.Degree + 1, 0);
    }

    public static Polyline3d Create(Polyline3dSpec spec, Action? cancel)
    {
        var points = spec.Vertices.Select(P).ToArray();
        // A closed polyline needs 3 vertices, an open one 2; degree 1 is passed only to satisfy
        // the degree range.
        RequireFitPoints(points, spec.Closed ? 3 : 2, 1);
        cancel?.Invoke();
        return new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(points), spec.Closed);
    }

    /// <summary>Finite points, at least minimum of them, no two consecutive ones equal, and a degree from 1 to 3.</summary>
    internal static void RequireFitPoints(Point3d[] points, int minimum, int degree)
    {
        // Only neighbours are compared: (0,0,0), (1,0,0), (0,0,0) passes, and the last-to-first
        // pair of a closed polyline is not checked. The minimum does not grow with the degree.
        if (points.Length < minimum || degree is < 1 or > 3 || points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
            || points.Zip(points.Skip(1)).Any(s => s.First.DistanceTo(s.Second) <= 1e-9))
            throw new DomainException("INVALID_ARGUMENT", $"The curve needs at least {minimum} finite points, no two consecutive ones equal, and a degree from 1 to 3.");
    }

    public static void VerifyCreated(Spline spline, SpatialFitSplineSpec spec, Action cancel)
        => VerifyFit(spline, spec.FitPoints.Select(p => DrawingWorkplaneNative.World(spec, p.X, p.Y, p.Z)).ToArray(), false, cancel);

    public static void VerifyCreated(Polyline3d polyline, Polyline3dSpec spec, Action cancel)
    {
        cancel();
        var expected = spec.Vertices.Select(p => DrawingWorkplaneNative.World(spec, p.X, p.Y, p.Z)).ToArray();
        if (polyline.NumberOfVertices != expected.Length || polyline.Closed != spec.Closed || expected.Where((p, i) => polyline.GetVertexAt(i).DistanceTo(p) > 1e-7).Any())
            throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The created 3D polyline does not hold the requested vertices.");
    }

    /// <summary>The spline keeps fit data, passes through each fit point in order, and is periodic exactly when asked.</summary>
    internal static void VerifyFit(Spline spline, Point3d[] expected, bool periodic, Action cancel)
    {
        cancel();
        // Fit point i is also expected on the curve at parameter i, so the check assumes the fit
        // points sit at parameters 0, 1, 2 and so on.
        if (!spline.HasFitData || spline.IsPeriodic != periodic || spline.NumFitPoints != expected.Length
            || expected.Where((p, i) => spline.GetFitPointAt(i).DistanceTo(p) > 1e-7 || spline.GetPointAtParameter(i).DistanceTo(p) > 1e-7).Any())
            throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The created spline does not pass through the requested fit points.");
    }
}
