namespace NanoCADBridge;

/// <summary>A surface swept by a spline of the drawing along its plane's normal by Height; the spline stays.</summary>
internal sealed class CurveSplineSpec : EntitySpec
{
    public required string SplineHandle { get; init; }
    public double Height { get; init; }
}
