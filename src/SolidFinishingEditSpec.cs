namespace NanoCADBridge;

/// <summary>Shells a solid in place: wall Size on ShellSide, opening the Subentities (faces) of the snapshot TopologyToken names.</summary>
internal sealed class SolidFinishingEditSpec : EditSpec
{
    public string Kind { get; init; } = "shell";
    public required string TopologyToken { get; init; }
    public string[] Subentities { get; init; } = [];
    public double Size { get; init; }
    public string ShellSide { get; init; } = "inside";
}
