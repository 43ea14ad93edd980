using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A copy of an existing solid with a cylindrical hole from Start along Direction.</summary>
internal sealed class DrilledSolidCopySpec : EntitySpec
{
    public required string SourceHandle { get; init; }
    public required Point3 Start { get; init; }
    public required Point3 Direction { get; init; }
    public double Radius { get; init; }
    public double Depth { get; init; }
}
