/*
 * Turns native spline and elliptical arc curves into anonymous objects for serialization. Every
 * coordinate and scalar goes through F, which throws INVALID_GEOMETRY on NaN or infinity. The
 * budget callback runs once per curve and once per spline control point.
 */
using Multicad.Geometry;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Serializes spline and elliptic sketch curves (WCS, drawing units, radians); a non-finite value fails the read.</summary>
internal static class NativeSketchCurveGeometry
{
    internal static object Spline(NurbCurve3d curve, Action budget)
    {
        budget();
        var points = curve.ControlPoints.Select(point => { budget(); return P(point); }).ToArray();
        var weights = curve.Weights.Select(F).ToArray();
        // Degree must be at least 1, with more control points than the degree (degree 3 needs four
        // or more), and weights must be either absent or one per control point.
        if (curve.Degree < 1 || points.Length <= curve.Degree || weights.Length is var w && w != 0 && w != points.Length)
            throw new DomainException("INVALID_GEOMETRY", "Native spline has an inconsistent degree, control point or weight count.");
        // A spline counts as rational exactly when it has weights; knots are passed on as read.
        return new { kind = "spline", degree = curve.Degree, control_points = points, knots = curve.Knots.Select(F).ToArray(), weights = weights.Length == 0 ? null : weights, rational = weights.Length != 0 };
    }

    internal static object Ellipse(EllipArc3d arc, Action budget)
    {
        budget();
        return new { kind = "elliptical_arc", center = P(arc.Center), normal = V(arc.Normal), major_axis = V(arc.MajorAxis), major_radius = F(arc.MajorRadius), minor_radius = F(arc.MinorRadius), start_angle = F(arc.StartAng), end_angle = F(arc.EndAng), angle_unit = "radians" };
    }

    static double F(double value) => double.IsFinite(value) ? value : throw new DomainException("INVALID_GEOMETRY", "Non-finite sketch geometry.");
    static double[] P(Point3d point) => [F(point.X), F(point.Y), F(point.Z)];
    static double[] V(Vector3d vector) => [F(vector.X), F(vector.Y), F(vector.Z)];
}
