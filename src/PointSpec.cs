using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A point entity; Position's Z lifts it off its plane.</summary>
internal sealed class PointSpec : EntitySpec
{
    public required Point3 Position { get; init; }
}
