using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Moves the named entities by a displacement.</summary>
internal sealed class MoveSpec : EditSpec
{
    public Point3 Displacement { get; init; } = new(0, 0, 0);
}
