using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Mirrors the named entities in the XY plane about the line through First and Second (their Z is ignored).</summary>
internal sealed class Mirror2dSpec : EditSpec
{
    public Point3 First { get; init; } = new(0, 0, 0);
    public Point3 Second { get; init; } = new(0, 0, 0);
}
