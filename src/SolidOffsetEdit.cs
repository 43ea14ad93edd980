namespace NanoCADBridge;

/// <summary>Offsets the whole surface of a solid by Distance (outward when positive), bound to the topology snapshot the client read.</summary>
internal sealed class SolidOffsetEdit : EditSpec
{
    public string Operation { get; init; } = "";
    public double Distance { get; init; }
    public required string TopologyToken { get; init; }
}
