namespace NanoCADBridge;

/// <summary>A lightweight polyline; each vertex's bulge is the tangent of a quarter of its segment's included angle.</summary>
internal sealed class PolylineSpec : EntitySpec
{
    internal sealed record Vertex(Point2 Point, double Bulge = 0);
    public required Vertex[] Vertices { get; init; }
    public bool Closed { get; init; }
}
