/*
 * After creation, checks that an ellipse or spline holds its spec's geometry, mapped through the
 * spec's workplane to world coordinates. A mismatch throws NATIVE_GEOMETRY_MISMATCH.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Checks that a created ellipse or spline stored the geometry its spec asked for, on its workplane.</summary>
internal static class CadPlaneCurveGeometry
{
    const double Tolerance = 1e-7;

    public static void VerifyCreated(Entity entity, EntitySpec spec, Action cancel)
    {
        cancel();
        // An ellipse is compared by center, major-axis end point and radius ratio. A spline is
        // compared by degree, control point count and each control point. Any other pairing of
        // entity and spec fails.
        bool same = (entity, spec) switch
        {
            (Ellipse e, EllipseSpec s) => Near(e.Center, DrawingWorkplaneNative.World(s, s.Center.X, s.Center.Y))
                && Near(e.Center + e.MajorAxis, DrawingWorkplaneNative.World(s, s.Center.X + s.MajorAxis.X, s.Center.Y + s.MajorAxis.Y))
                && Math.Abs(e.RadiusRatio - s.RadiusRatio) <= Tolerance,
            (Spline c, SplineSpec s) => c.Degree == s.Degree && c.NumControlPoints == s.ControlPoints.Length
                && s.ControlPoints.Select((p, i) => Near(c.GetControlPointAt(i), DrawingWorkplaneNative.World(s, p.X, p.Y))).All(x => x),
            _ => false,
        };
        if (!same) throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The created curve does not hold the requested geometry.", false, new { type = entity.GetType().Name });
    }

    /// <summary>
    /// The tolerance scales with the farther point's distance from the origin but never drops below
    /// 1e-7. At 1000 units, for example, the points may differ by 1e-4.
    /// </summary>
    static bool Near(Point3d a, Point3d b) => a.DistanceTo(b) <= Tolerance * Math.Max(1, Math.Max(a.GetAsVector().Length, b.GetAsVector().Length));
}
