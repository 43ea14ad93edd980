namespace NanoCADBridge;

/// <summary>set_drawing_view_properties: moves, rescales or changes the display flags of one view; null leaves a setting alone.</summary>
internal sealed class SetDrawingViewPropertiesEdit : StructureEdit
{
    public DrawingViewTarget Target { get; init; } = new("", null);
    public Point2? Origin { get; init; }
    public double? ModelScale { get; init; }
    public bool? ShowHiddenLines { get; init; }
    public bool? ShowHatches { get; init; }
    public bool? ShowTangentEdges { get; init; }
}
