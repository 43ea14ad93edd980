using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// create_drawing_views: a front view of the Model solids on the active paper layout, then an
/// optional top view and projected children at their sheet origins.
/// </summary>
internal sealed class CreateDrawingViewsEdit : StructureEdit
{
    /// <summary>A child view: bottom, left, right or iso_(top|bottom)_(left|right), at its sheet origin.</summary>
    internal sealed record Projected(string Direction, Point2 Origin);
    /// <summary>The Model plane the front view looks at.</summary>
    internal sealed record Basis(Point3 Origin, Point3 XAxis, Point3 YAxis);

    public string LayoutHandle { get; init; } = "";
    public string[] SourceHandles { get; init; } = [];
    public string NamePrefix { get; init; } = "";
    public double Scale { get; init; } = 1;
    public Point2 FrontOrigin { get; init; } = new(0, 0);
    public Point2? TopOrigin { get; init; }
    public Projected[] ProjectedViews { get; init; } = [];
    public Basis? ProjectionPlane { get; init; }
}
