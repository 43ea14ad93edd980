namespace NanoCADBridge;

/// <summary>
/// An inline closed profile in its plane's X and Y: a circle (Center, Radius), a polygon (Vertices)
/// or a polycurve (Vertices with one bulge per edge, edge i running from vertex i to vertex i + 1
/// and the last back to the first; a bulge is the tangent of a quarter of the edge's signed sweep).
/// </summary>
internal sealed class ModelProfileSpec
{
    public string Kind { get; init; } = "";
    public Point2? Center { get; init; }
    public double Radius { get; init; }
    public Point2[] Vertices { get; init; } = [];
    public double[]? Bulges { get; init; }
}
