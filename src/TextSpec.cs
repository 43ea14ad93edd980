using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>text: a single-line text in a text style; the format values default to the plain form.</summary>
internal sealed class TextSpec : EntitySpec
{
    public string Text { get; init; } = "";
    public Point3 Position { get; init; } = new(0, 0, 0);
    public double Height { get; init; }
    public string TextStyle { get; init; } = "Standard";
    public double? WidthFactor { get; init; }
    public double? Oblique { get; init; }
    public double? Rotation { get; init; }
    public string? Justify { get; init; }
}
