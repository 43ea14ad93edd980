namespace NanoCADBridge;

/// <summary>A polyline through Points whose segments are arcs following the curve's turn at each point.</summary>
internal sealed class SmoothPolylineSpec : EntitySpec
{
    public required Point2[] Points { get; init; }
    public bool Closed { get; init; }
}
