namespace NanoCADBridge;

/// <summary>The X (Axis x) or Y (Axis y) ordinate of Point from the plane's origin, labelled at LeaderEnd.</summary>
internal sealed class OrdinateDimensionSpec : EntitySpec, IDimensionCreation
{
    public string Axis { get; init; } = "x";
    public required Point2 Point { get; init; }
    public required Point2 LeaderEnd { get; init; }
    public string DimensionStyle { get; init; } = "Standard";
    public string? TextOverride { get; init; }
}
