using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A 3D polyline of straight segments through its vertices.</summary>
internal sealed class Polyline3dSpec : EntitySpec
{
    public required Point3[] Vertices { get; init; }
    public bool Closed { get; init; }
}
