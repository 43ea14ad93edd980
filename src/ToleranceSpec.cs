using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A feature control frame: its native text (codes and values, rows split by ^J) at Position, turned by Rotation radians, in a dimension style.</summary>
internal sealed class ToleranceSpec : EntitySpec
{
    public Point3 Position { get; init; } = new(0, 0, 0);
    public string Text { get; init; } = "";
    public double Rotation { get; init; }
    public string DimensionStyle { get; init; } = "Standard";
}
