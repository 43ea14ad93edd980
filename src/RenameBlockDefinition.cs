namespace NanoCADBridge;

/// <summary>rename_block_definition: gives a block definition a new name; its references follow it.</summary>
internal sealed class RenameBlockDefinition : StructureEdit
{
    public string Block { get; init; } = "";
    public string NewName { get; init; } = "";
}
