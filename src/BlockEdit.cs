using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Creates an empty block definition or changes one's base point, comments or explodability.</summary>
[WireType("create_block", "set_block")]
internal sealed class BlockEdit : StructureEdit
{
    public string Name { get; init; } = "";
    public Point3? Origin { get; init; }
    public string? Comments { get; init; }
    public bool? Explodable { get; init; }
}
