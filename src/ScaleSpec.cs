using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Scales the named entities uniformly about Center.</summary>
internal sealed class ScaleSpec : EditSpec
{
    public Point3 Center { get; init; } = new(0, 0, 0);
    public double Factor { get; init; }
}
