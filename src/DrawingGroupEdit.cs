using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>create_group, set_group_members, delete_group: a named drawing group and the entities it holds.</summary>
[WireType("create_group", "set_group_members", "delete_group")]
internal sealed class DrawingGroupEdit : StructureEdit
{
    public string Name { get; init; } = "";
    public string[] Handles { get; init; } = [];
    public string? Description { get; init; }
}
