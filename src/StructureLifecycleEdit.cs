using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Creates, renames or deletes a paper layout by name.</summary>
[WireType("create_layout", "rename_layout", "delete_layout")]
internal sealed class StructureLifecycleEdit : StructureEdit
{
    public string Name { get; init; } = "";
    public string? NewName { get; init; }
}
