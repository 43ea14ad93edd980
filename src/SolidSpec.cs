using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// A primitive solid placed by its centroid at Center: box and wedge take Size; sphere Radius;
/// cylinder Radius and Height; frustum also TopRadius; torus Radius and MinorRadius; pyramid
/// Height, Sides, Radius and TopRadius.
/// </summary>
internal sealed class SolidSpec : EntitySpec
{
    public required string Kind { get; init; }
    public required Point3 Center { get; init; }
    public Point3? Size { get; init; }
    public double Radius { get; init; }
    public double Height { get; init; }
    public double? TopRadius { get; init; }
    public double? MinorRadius { get; init; }
    public int? Sides { get; init; }
}
