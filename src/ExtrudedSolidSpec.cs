namespace NanoCADBridge;

/// <summary>A closed polygon Profile at elevation BaseZ swept straight along Z by Height.</summary>
internal class ExtrudedSolidSpec : EntitySpec
{
    public required Point2[] Profile { get; init; }
    public double BaseZ { get; init; }
    public double Height { get; init; }
}
