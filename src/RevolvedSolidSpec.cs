using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A closed profile (X radial, Y height) revolved about the vertical axis through AxisOrigin from StartAngle through Angle.</summary>
internal sealed class RevolvedSolidSpec : EntitySpec
{
    public required Point2[] Profile { get; init; }
    public required Point3 AxisOrigin { get; init; }
    public double Angle { get; init; } = 2 * Math.PI;
    public double StartAngle { get; init; }
}
