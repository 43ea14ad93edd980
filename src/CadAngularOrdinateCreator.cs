using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Angular and ordinate dimensions: built in local XY, and checked after append to measure what the spec's points give.</summary>
internal static class CadAngularOrdinateCreator
{
    static Point3d P(Point2 p) => new(p.X, p.Y, 0);

    public static Dimension Create(EntitySpec spec, ObjectId style) => spec switch
    {
        AngularDimensionSpec a when a.Center != a.First && a.Center != a.Second && a.First != a.Second
            => new Point3AngularDimension(P(a.Center), P(a.First), P(a.Second), P(a.ArcPoint), a.TextOverride ?? "", style),
        OrdinateDimensionSpec o when o.Axis is "x" or "y" => new OrdinateDimension(o.Axis == "x", P(o.Point), P(o.LeaderEnd), o.TextOverride ?? "", style),
        _ => throw new DomainException("INVALID_ARGUMENT", "An angular dimension needs three distinct points; an ordinate's axis is x or y."),
    };

    /// <summary>The counter-clockwise angle at center from a to b, or its complement when arc lies outside it.</summary>
    internal static double Sweep(Point2 center, Point2 a, Point2 b, Point2 arc)
    {
        double Angle(Point2 p) { var t = Math.Atan2(p.Y - center.Y, p.X - center.X) - Math.Atan2(a.Y - center.Y, a.X - center.X); return t < 0 ? t + 2 * Math.PI : t; }
        return Angle(arc) <= Angle(b) ? Angle(b) : 2 * Math.PI - Angle(b);
    }

    /// <summary>The appended dimension keeps its style and measures, in its plane, the value the spec's points define.</summary>
    public static void Verify(Dimension dimension, EntitySpec spec, ObjectId style)
    {
        double expected = spec switch
        {
            AngularDimensionSpec a => Sweep(a.Center, a.First, a.Second, a.ArcPoint),
            OrdinateDimensionSpec o => Math.Abs(o.Axis == "x" ? o.Point.X : o.Point.Y),
            _ => double.NaN,
        };
        if (dimension.DimensionStyle != style || !(Math.Abs(dimension.Measurement - expected) <= 1e-7 * Math.Max(1, Math.Abs(expected))))
            throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The created dimension does not measure the requested geometry.", false, new { expected, actual = dimension.Measurement });
    }
}
