using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A helix about the plane's Z axis through BaseCenter: base and top radius, height and turns, counter-clockwise unless Clockwise.</summary>
internal sealed class HelixSpec : EntitySpec
{
    public required Point3 BaseCenter { get; init; }
    public double BaseRadius { get; init; }
    public double? TopRadius { get; init; }
    public double Height { get; init; }
    public double Turns { get; init; } = 1;
    public bool Clockwise { get; init; }
}
