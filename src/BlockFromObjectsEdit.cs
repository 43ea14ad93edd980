using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>block_from_objects: moves the entities into a new block definition and puts one reference to it in their place.</summary>
internal sealed class BlockFromObjectsEdit : StructureEdit
{
    public string Name { get; init; } = "";
    public string[] Handles { get; init; } = [];
    public Point3 BasePoint { get; init; } = new(0, 0, 0);
}
