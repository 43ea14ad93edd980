namespace NanoCADBridge;

/// <summary>A region bounded by closed planar source curves; they must bound exactly one region.</summary>
internal sealed class RegionSpec : EntitySpec
{
    public required string[] SourceHandles { get; init; }
}
