/*
 * Validates a SplineSpec and builds a NURBS spline from its control points, flattened to Z = 0,
 * with its knots and weights.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Builds a NURBS spline in local XY, refusing knots and weights that do not fit its control points.</summary>
internal static class CadSplineCreator
{
    public static Spline Create(SplineSpec spec)
    {
        int n = spec.ControlPoints.Length;
        // Degree 3 with 5 control points needs 9 non-decreasing knots; equal neighbouring knots
        // are allowed.
        if (spec.Degree is < 1 or > 11 || n < spec.Degree + 1 || spec.Knots.Length != n + spec.Degree + 1
            || spec.Knots.Zip(spec.Knots.Skip(1)).Any(k => k.Second < k.First) || spec.Weights is { } w && (w.Length != n || w.Any(x => x <= 0)))
            throw new DomainException("INVALID_ARGUMENT", "A spline needs degree+1 control points or more, control count + degree + 1 non-decreasing knots, and one positive weight per control point.");
        // Rational only if some weight differs from 1 by more than 1e-12; missing weights pass an
        // empty collection.
        var rational = spec.Weights is { } weights && weights.Any(x => Math.Abs(x - 1) > 1e-12);
        return new Spline(spec.Degree, rational, spec.Closed, false, new Point3dCollection(spec.ControlPoints.Select(p => new Point3d(p.X, p.Y, 0)).ToArray()),
            new DoubleCollection(spec.Knots), new DoubleCollection(spec.Weights ?? []), 0, 0);
    }
}
