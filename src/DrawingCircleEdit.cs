using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>drawing_circle: moves the circles to Center and gives them Radius; what is left out stays.</summary>
internal sealed class DrawingCircleEdit : EditSpec
{
    public Point3? Center { get; init; }
    public double? Radius { get; init; }
}
