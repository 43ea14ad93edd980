using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>block_definition_geometry: scales, rotates (about Z) and moves every member of a block definition about its base point, so all references change shape alike.</summary>
internal sealed class BlockDefinitionGeometryEdit : StructureEdit
{
    public string Block { get; init; } = "";
    public double Scale { get; init; } = 1;
    public double Rotation { get; init; }
    public Point3? Move { get; init; }
}
