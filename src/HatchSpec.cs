namespace NanoCADBridge;

/// <summary>
/// A hatch over closed loops in the plane: each loop is a polygon (Vertices, with optional Bulges)
/// or a circle (Center and Radius); the first loop is the outer boundary, later ones its islands.
/// </summary>
internal sealed class HatchSpec : EntitySpec
{
    internal sealed record Loop(Point2[]? Vertices = null, double[]? Bulges = null, Point2? Center = null, double Radius = 0);
    public required Loop[] Loops { get; init; }
    public string Pattern { get; init; } = "SOLID";
    public double PatternScale { get; init; } = 1;
    public double PatternAngle { get; init; }
    public string Style { get; init; } = "normal";
}
