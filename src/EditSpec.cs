namespace NanoCADBridge;

/// <summary>One edit of modify_entities, read by its "type"; Handles names the entities it edits.</summary>
internal abstract class EditSpec
{
    public string[] Handles { get; init; } = [];
}
