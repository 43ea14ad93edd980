namespace NanoCADBridge;

/// <summary>
/// A finished copy of an existing solid, bound to the topology snapshot the client read:
/// fillet_copy rounds Subentities (edges) by Size; chamfer_copy cuts them by Size and OtherSize
/// on BaseFace; shell_copy hollows the body to wall Size on ShellSide, opening the Subentities (faces).
/// </summary>
internal sealed class SolidFinishingCopySpec : EntitySpec
{
    public required string SourceHandle { get; init; }
    public required string Kind { get; init; }
    public required string TopologyToken { get; init; }
    public string[] Subentities { get; init; } = [];
    public string? BaseFace { get; init; }
    public double Size { get; init; }
    public double OtherSize { get; init; }
    public string ShellSide { get; init; } = "inside";
}
