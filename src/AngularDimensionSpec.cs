namespace NanoCADBridge;

/// <summary>The angle at Center from First to Second, measured on the side of ArcPoint.</summary>
internal sealed class AngularDimensionSpec : EntitySpec, IDimensionCreation
{
    public required Point2 Center { get; init; }
    public required Point2 First { get; init; }
    public required Point2 Second { get; init; }
    public required Point2 ArcPoint { get; init; }
    public string DimensionStyle { get; init; } = "Standard";
    public string? TextOverride { get; init; }
}
