namespace NanoCADBridge;

/// <summary>A new solid from two existing ones: union, intersection, or the first minus the second; the sources stay.</summary>
internal sealed class SolidBooleanSpec : EntitySpec
{
    public required string Operator { get; init; }
    public required string[] SourceHandles { get; init; }
}
