namespace NanoCADBridge;

/// <summary>An arc counter-clockwise from StartAngle through SweepAngle, in radians.</summary>
internal sealed class ArcSpec : EntitySpec
{
    public required Point2 Center { get; init; }
    public double Radius { get; init; }
    public double StartAngle { get; init; }
    public double SweepAngle { get; init; }
}
