using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A multileader with text: its leader line runs through Points, from the arrow tip to where the text attaches.</summary>
[WireType("mleader")]
internal class MLeaderSpec : EntitySpec
{
    public string Text { get; init; } = "";
    public string TextStyle { get; init; } = "Standard";
    public string MLeaderStyle { get; init; } = "Standard";
    public double TextHeight { get; init; } = 2.5;
    public required Point2[] Points { get; init; }
}
