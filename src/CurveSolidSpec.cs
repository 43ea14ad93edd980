namespace NanoCADBridge;

/// <summary>A pipe: a circle of Radius swept along a path curve of the drawing, which stays.</summary>
internal sealed class CurveSolidSpec : EntitySpec
{
    public required string PathHandle { get; init; }
    public double Radius { get; init; }
}
