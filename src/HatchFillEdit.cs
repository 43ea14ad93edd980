namespace NanoCADBridge;

/// <summary>hatch_fill: gives the hatches a predefined pattern (SOLID for a solid fill) at a scale and angle.</summary>
internal sealed class HatchFillEdit : EditSpec
{
    public string PatternName { get; init; } = "";
    public double PatternScale { get; init; } = 1;
    public double PatternAngle { get; init; }
}
