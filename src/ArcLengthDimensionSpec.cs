namespace NanoCADBridge;

/// <summary>The length of the arc about Center from Start to End (at the same radius), on the side of ArcPoint.</summary>
internal sealed class ArcLengthDimensionSpec : EntitySpec, IDimensionCreation
{
    public required Point2 Center { get; init; }
    public required Point2 Start { get; init; }
    public required Point2 End { get; init; }
    public required Point2 ArcPoint { get; init; }
    public string DimensionStyle { get; init; } = "Standard";
    public string? TextOverride { get; init; }
}
