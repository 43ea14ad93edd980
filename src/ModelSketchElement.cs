using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using P3 = Multicad.Geometry.Point3d;

namespace NanoCADBridge;

/// <summary>
/// A sketch line (Start, End) or arc (Center, Radius, StartAngle to EndAngle in radians, counter-clockwise
/// from the sketch X axis) in sketch coordinates; ElementId names the element an edit changes or removes.
/// </summary>
internal sealed class ModelSketchElement
{
    public string? ElementId { get; init; }
    public Point2? Start { get; init; }
    public Point2? End { get; init; }
    public Point2? Center { get; init; }
    public double Radius { get; init; }
    public double StartAngle { get; init; }
    public double EndAngle { get; init; }

    bool Arc => Center is not null;
    static P3 P(Point2 p) => new(p.X, p.Y, 0);

    /// <summary>A finite line of nonzero length or an arc of positive radius and sweep (INVALID_GEOMETRY otherwise).</summary>
    internal void Check(int index)
    {
        static bool F(params double[] v) => v.All(double.IsFinite);
        ModelHistoryWrite.Need(Arc ? F(Center!.X, Center.Y, Radius, StartAngle, EndAngle) && Radius > 0 && EndAngle != StartAngle && Math.Abs(EndAngle - StartAngle) <= 2 * Math.PI
            : Start is not null && End is not null && F(Start.X, Start.Y, End.X, End.Y) && (Start.X != End.X || Start.Y != End.Y),
            "INVALID_GEOMETRY", "An element is a line (start, end) or an arc (center, radius > 0, start_angle, end_angle) with finite values.", new { index });
    }

    internal McObjectId Add(PlanarSketch sketch) => Arc ? sketch.AddArc(P(Center!), Radius, StartAngle, EndAngle) : sketch.AddLine(P(Start!), P(End!));

    internal bool Set(PlanarSketch sketch, McObjectId id) => Arc ? sketch.SetArc(id, P(Center!), Radius, StartAngle, EndAngle) : sketch.SetLine(id, P(Start!), P(End!));

    /// <summary>The element of the sketch this one names (SUBENTITY_NOT_FOUND otherwise).</summary>
    internal McObjectId Find(PlanarSketch sketch, int index)
    {
        var id = sketch.GetContainingObjects(true, false, false).FirstOrDefault(x => x.ToString().Equals(ElementId, StringComparison.OrdinalIgnoreCase));
        ModelHistoryWrite.Need(!id.IsNull, "SUBENTITY_NOT_FOUND", "The element is not in the sketch.", new { index, element_id = ElementId });
        return id;
    }

    /// <summary>When a profile is made of the sketch, its loops must stay closed after an edit (INVALID_GEOMETRY otherwise).</summary>
    internal static void KeepClosed(PlanarSketch sketch, Mc3dSolid body, Action cancel)
    {
        var profiled = body.GetPartContents(false).Any(id => id.GetObjectOfType<SketchProfile>()?.ParentSketchID == sketch.ID);
        ModelHistoryWrite.Need(!profiled || ModelProfileRegionsWriter.Regions(sketch, cancel) is { Regions.Length: > 0, Open.Length: 0 },
            "INVALID_GEOMETRY", "The edit leaves a profiled sketch without closed loops or with open chains.", new { sketch_id = sketch.ID.ToString() });
    }
}
