namespace NanoCADBridge;

/// <summary>A closed, periodic spline fitted through points in the plane.</summary>
internal sealed class PeriodicFitSplineSpec : EntitySpec
{
    public required Point2[] FitPoints { get; init; }
    public int Degree { get; init; } = 3;
}
