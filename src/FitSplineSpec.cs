namespace NanoCADBridge;

/// <summary>A spline fitted through points in the plane, with optional end tangents.</summary>
internal sealed class FitSplineSpec : EntitySpec
{
    public required Point2[] FitPoints { get; init; }
    public Point2? StartTangent { get; init; }
    public Point2? EndTangent { get; init; }
    public int Degree { get; init; } = 3;
}
