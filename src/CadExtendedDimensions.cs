/*
 * Builds arc-length and jogged-radius dimensions from their specs, then, once the entity is in the
 * database, confirms that its style and measured value match what the spec's own points give.
 * Create checks each spec's geometry in the switch guard, so a bad spec falls through to the
 * throwing default arm. VerifyCreated recomputes the expected measurement on its own and compares
 * it with the measurement the entity reports.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Arc-length and jogged-radius dimensions: built in local XY, and checked after append against the spec's geometry.</summary>
internal static class CadExtendedDimensions
{
    static Point3d P(Point2 p) => new(p.X, p.Y, 0);

    /// <summary>
    /// The arc-length guard lets the start and end radii differ by 1e-9 of the start radius, or by
    /// 1e-9 when that radius is under 1; a radius of 100 allows 1e-7.
    /// </summary>
    public static Dimension Create(EntitySpec spec, ObjectId style) => spec switch
    {
        ArcLengthDimensionSpec a when Math.Abs(P(a.Center).DistanceTo(P(a.Start)) - P(a.Center).DistanceTo(P(a.End))) <= 1e-9 * Math.Max(1, P(a.Center).DistanceTo(P(a.Start))) && a.Start != a.End && a.Center != a.Start
            => new ArcDimension(P(a.Center), P(a.Start), P(a.End), P(a.ArcPoint), a.TextOverride ?? "", style),
        JoggedRadiusDimensionSpec j when j.Center != j.ChordPoint
            => new RadialDimensionLarge(P(j.Center), P(j.ChordPoint), P(j.OverrideCenter), P(j.JogPoint), j.JogAngle, j.TextOverride ?? "", style),
        _ => throw new DomainException("INVALID_ARGUMENT", "An arc-length dimension needs distinct start and end at one radius from its center; a jogged radius a chord point apart from its center."),
    };

    public static void VerifyCreated(Dimension dimension, EntitySpec spec, ObjectId style, Action cancel)
    {
        cancel();
        // An arc-length dimension expects the radius times the sweep that Sweep reports for start,
        // end and arc point. A jogged radius expects the center-to-chord distance, so center (0,0)
        // and chord point (3,4) give 5.
        double expected = spec switch
        {
            ArcLengthDimensionSpec a => P(a.Center).DistanceTo(P(a.Start)) * CadAngularOrdinateCreator.Sweep(a.Center, a.Start, a.End, a.ArcPoint),
            JoggedRadiusDimensionSpec j => P(j.Center).DistanceTo(P(j.ChordPoint)),
            _ => double.NaN,
        };
        // The negated <= makes a NaN fail, which includes the NaN from the default arm. The
        // tolerance is 1e-7 of the expected value, at least 1e-7, so an expected 500 allows 5e-5.
        if (dimension.DimensionStyle != style || !(Math.Abs(dimension.Measurement - expected) <= 1e-7 * Math.Max(1, expected)))
            throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The created dimension does not measure the requested geometry.", false, new { expected, actual = dimension.Measurement });
    }
}
