using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Which native dimension types the bridge reads and bounds by their defining points.</summary>
internal static class DimensionGeometryReader
{
    static readonly Type[] Types = [typeof(AlignedDimension), typeof(RotatedDimension), typeof(RadialDimension), typeof(DiametricDimension),
        typeof(Point3AngularDimension), typeof(OrdinateDimension), typeof(ArcDimension), typeof(RadialDimensionLarge)];

    public static bool Supported(Type type) => Types.Contains(type);
}
