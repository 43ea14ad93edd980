namespace NanoCADBridge;

/// <summary>Multiline text: its paragraphs as plain text, placed at Location by its attachment point.</summary>
internal sealed class MTextSpec : EntitySpec
{
    public required string[] Paragraphs { get; init; }
    public required Point2 Location { get; init; }
    public double Height { get; init; } = 2.5;
    public string TextStyle { get; init; } = "Standard";
    public double Width { get; init; }
    public double Rotation { get; init; }
    public string Attachment { get; init; } = "top_left";
}
