namespace NanoCADBridge;

/// <summary>An ellipse or elliptical arc: center, the major axis vector, minor/major ratio, and parameter angles.</summary>
internal sealed class EllipseSpec : EntitySpec
{
    public required Point2 Center { get; init; }
    public required Point2 MajorAxis { get; init; }
    public double RadiusRatio { get; init; } = 1;
    public double StartAngle { get; init; }
    public double EndAngle { get; init; } = 2 * Math.PI;
}
