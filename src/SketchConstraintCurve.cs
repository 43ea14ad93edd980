namespace NanoCADBridge;

/// <summary>One curve of a contour in plane coordinates: a line, or an arc whose Bulge is the tangent of a quarter of its signed sweep (positive counter-clockwise).</summary>
internal sealed record SketchConstraintCurve(string Key, string Kind, Point2 Start, Point2 End)
{
    public double Bulge { get; init; }
}
