namespace NanoCADBridge;

/// <summary>block_definition_text: sets the text of one text member of a block definition.</summary>
internal sealed class BlockDefinitionTextEdit : StructureEdit
{
    public string Block { get; init; } = "";
    public string Handle { get; init; } = "";
    public string Text { get; init; } = "";
}
