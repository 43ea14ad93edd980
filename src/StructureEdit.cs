namespace NanoCADBridge;

/// <summary>One operation of modify_structure, read by its "type", which its Operation repeats.</summary>
internal abstract class StructureEdit
{
    public string Operation { get; init; } = "";
}
