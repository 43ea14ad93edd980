namespace NanoCADBridge;

/// <summary>A NURBS curve in the plane: degree, control points, knots and optional weights.</summary>
internal sealed class SplineSpec : EntitySpec
{
    public int Degree { get; init; } = 3;
    public required Point2[] ControlPoints { get; init; }
    public required double[] Knots { get; init; }
    public double[]? Weights { get; init; }
    public bool Closed { get; init; }
}
