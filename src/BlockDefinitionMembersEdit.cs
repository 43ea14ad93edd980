namespace NanoCADBridge;

/// <summary>block_definition_members: copies top-level entities into a block definition and erases members from it.</summary>
internal sealed class BlockDefinitionMembersEdit : StructureEdit
{
    public string Block { get; init; } = "";
    public string[] Add { get; init; } = [];
    public string[] Remove { get; init; } = [];
}
