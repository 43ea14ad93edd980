namespace NanoCADBridge;

/// <summary>The radius from Center to ChordPoint, drawn from OverrideCenter with its jog at JogPoint, JogAngle radians.</summary>
internal sealed class JoggedRadiusDimensionSpec : EntitySpec, IDimensionCreation
{
    public required Point2 Center { get; init; }
    public required Point2 ChordPoint { get; init; }
    public required Point2 OverrideCenter { get; init; }
    public required Point2 JogPoint { get; init; }
    public double JogAngle { get; init; } = Math.PI / 4;
    public string DimensionStyle { get; init; } = "Standard";
    public string? TextOverride { get; init; }
}
