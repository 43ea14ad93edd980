using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Rotates the named entities about the Z axis through Center by Angle radians, counterclockwise.</summary>
internal sealed class RotateSpec : EditSpec
{
    public Point3 Center { get; init; } = new(0, 0, 0);
    public double Angle { get; init; }
}
