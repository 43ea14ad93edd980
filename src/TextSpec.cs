namespace NanoCADBridge;

/// <summary>text: a single-line text in a text style; the format values default to the plain form.</summary>
internal sealed class TextSpec : EntitySpec
{
    public string Text { get; init; } = "";
    public required Point2 Position { get; init; }
    public double Height { get; init; } = 2.5;
    public string TextStyle { get; init; } = "Standard";
    public double? WidthFactor { get; init; }
    public double? Oblique { get; init; }
    public double? Rotation { get; init; }
    public string? Justify { get; init; }
}
