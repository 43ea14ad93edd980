namespace NanoCADBridge;

/// <summary>A construction line (kind xline, infinite both ways) or ray (kind ray) through BasePoint along Direction.</summary>
internal sealed class ConstructionCurve : EntitySpec
{
    public string Kind { get; init; } = "xline";
    public required Point2 BasePoint { get; init; }
    public required Point2 Direction { get; init; }
}
