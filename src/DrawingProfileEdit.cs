using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>drawing_profile: replaces a polyline's vertices with straight segments through Points, closed or open.</summary>
internal sealed class DrawingProfileEdit : EditSpec
{
    public Point3[] Points { get; init; } = [];
    public bool Closed { get; init; }
}
