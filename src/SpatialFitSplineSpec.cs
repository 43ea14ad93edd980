using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A spline fitted through points in space.</summary>
internal sealed class SpatialFitSplineSpec : EntitySpec
{
    public required Point3[] FitPoints { get; init; }
    public int Degree { get; init; } = 3;
}
