namespace NanoCADBridge;

/// <summary>A wipeout over the polygon through Vertices (closed implicitly).</summary>
internal sealed class WipeoutSpec : EntitySpec
{
    public required Point2[] Vertices { get; init; }
    public bool ShowFrame { get; init; } = true;
}
