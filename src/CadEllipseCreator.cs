/*
 * Turns an ellipse spec into a native Ellipse in the Z = 0 plane with a +Z normal, checking the
 * spec first so the constructor never sees a degenerate axis.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Builds an ellipse in local XY from its spec, refusing a degenerate one.</summary>
internal static class CadEllipseCreator
{
    public static Ellipse Create(EllipseSpec spec)
    {
        var major = new Vector3d(spec.MajorAxis.X, spec.MajorAxis.Y, 0);
        // The major axis keeps only its X and Y; a ratio of exactly 1 is allowed.
        if (major.Length <= 1e-9 || spec.RadiusRatio is <= 0 or > 1 || !double.IsFinite(spec.StartAngle) || !double.IsFinite(spec.EndAngle))
            throw new DomainException("INVALID_ARGUMENT", "An ellipse needs a non-zero major axis, a radius ratio in (0, 1] and finite angles.");
        return new Ellipse(new Point3d(spec.Center.X, spec.Center.Y, 0), Vector3d.ZAxis, major, spec.RadiusRatio, spec.StartAngle, spec.EndAngle);
    }
}
