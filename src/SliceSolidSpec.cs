using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Slices each named solid by a plane; the source keeps one side and the other side becomes a new solid.</summary>
internal sealed class SliceSolidSpec : EditSpec
{
    public Point3 PlaneOrigin { get; init; } = new(0, 0, 0);
    public Point3 PlaneNormal { get; init; } = new(0, 0, 1);
}
