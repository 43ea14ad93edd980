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

    /// <summary>The appended dimension keeps its style and measures, in its plane, the value the spec's points define.</summary>
    public static void Verify(Dimension dimension, EntitySpec spec, ObjectId style)
    {
        double expected = spec switch
        {
            AngularDimensionSpec a => Point3AngularDimension.Sweep(P(a.Center), P(a.First), P(a.Second), P(a.ArcPoint), Vector3d.ZAxis),
            OrdinateDimensionSpec o => Math.Abs(o.Axis == "x" ? o.Point.X : o.Point.Y),
            _ => double.NaN,
        };
        if (dimension.DimensionStyle != style || !(Math.Abs(dimension.Measurement - expected) <= 1e-7 * Math.Max(1, Math.Abs(expected))))
            throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The created dimension does not measure the requested geometry.", false, new { expected, actual = dimension.Measurement });
    }
}
