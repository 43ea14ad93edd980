namespace NanoCADBridge;

/// <summary>nested_attribute: sets the value of one attribute of a block reference that sits inside a block definition.</summary>
internal sealed class NestedAttributeEdit : StructureEdit
{
    public string Reference { get; init; } = "";
    public string Tag { get; init; } = "";
    public string Value { get; init; } = "";
}
