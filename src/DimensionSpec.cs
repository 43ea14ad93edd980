namespace NanoCADBridge;

/// <summary>
/// dimension: an aligned or rotated dimension between First and Second with its line through
/// DimLinePoint, or a radial or diametric one with LeaderLength; Associations binds its points to
/// the entities they measure.
/// </summary>
internal sealed class DimensionSpec : EntitySpec, IDimensionCreation
{
    public string Kind { get; init; } = "aligned";
    public required Point2 First { get; init; }
    public required Point2 Second { get; init; }
    public Point2 DimLinePoint { get; init; } = new(0, 0);
    public double Rotation { get; init; }
    public double LeaderLength { get; init; }
    public string DimensionStyle { get; init; } = "Standard";
    public string TextOverride { get; init; } = "";
    public DimensionAssociationBinding[]? Associations { get; init; }
}
