using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// model_extrusion: a new MultiCAD body whose history holds a sketch of Profile on Plane, its
/// profile and a blind extrusion by Distance: forward along the plane's normal, reverse, or
/// symmetric (half on each side). A new body can only add material (PartOperation "add").
/// </summary>
internal sealed class ModelExtrusionSpec : EntitySpec
{
    public required ModelProfileSpec Profile { get; init; }
    public required SketchPlaneSpec Plane { get; init; }
    public double Distance { get; init; }
    public string Direction { get; init; } = "forward";
    public string PartOperation { get; init; } = "add";
}
