namespace NanoCADBridge;

/// <summary>text_format: sets the given format values of single-line texts; what is left out stays.</summary>
internal sealed class TextFormatEdit : EditSpec
{
    public double? WidthFactor { get; init; }
    public double? Oblique { get; init; }
    public double? Rotation { get; init; }
    public string? Justify { get; init; }
}
