namespace NanoCADBridge;

/// <summary>
/// One relation to add to a sketch: its kind (the native kinds by name, or "length" of one line),
/// the members it binds by element id (a polyline's segment by index), the point roles on them
/// (start, end, center), a third member (the symmetry axis) and, for a dimension, its value in
/// millimetres or radians.
/// </summary>
internal sealed record SketchConstraintSpec(string Kind, string First, string? Second, string? FirstPoint, string? SecondPoint, double? Value)
{
    public string? Third { get; init; }
    public int? FirstSegmentIndex { get; init; }
    public int? SecondSegmentIndex { get; init; }
}
