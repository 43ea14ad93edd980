using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// A paper viewport: create_viewport on the named layout (Center, Width, Height, ViewCenter,
/// ViewHeight), set_viewport, delete_viewport, or clip_viewport by a closed polyline of the same
/// sheet (Boundary; left out, the clipping is removed). Handle names the viewport of the last three.
/// </summary>
[WireType("create_viewport", "set_viewport", "delete_viewport", "clip_viewport")]
internal sealed class ViewportEdit : StructureEdit
{
    public string? Handle { get; init; }
    public string? Layout { get; init; }
    public Point3? Center { get; init; }
    public double? Width { get; init; }
    public double? Height { get; init; }
    public Point3? ViewCenter { get; init; }
    public double? ViewHeight { get; init; }
    public bool? Locked { get; init; }
    public bool? On { get; init; }
    public string? Boundary { get; init; }
}
