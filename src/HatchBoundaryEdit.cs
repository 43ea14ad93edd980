namespace NanoCADBridge;

/// <summary>hatch_boundary: replaces the hatch's loops with one loop per closed curve, the first the outer one.</summary>
internal sealed class HatchBoundaryEdit : EditSpec
{
    public string[] BoundaryHandles { get; init; } = [];
}
