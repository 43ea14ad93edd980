using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>One entity of create_entities, read by its "type", drawn on its layer and, where given, on a workplane instead of the WCS XY plane.</summary>
internal abstract class EntitySpec
{
    public string Layer { get; init; } = "0";
    public SketchPlaneSpec? Workplane { get; init; }
}
