using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// associative_hatch: a hatch over existing curves that follows them. Boundaries lists the loops as
/// groups of curve handles, the outer loop first; OriginOcs is the pattern origin in the hatch plane.
/// </summary>
internal sealed class AssociativeHatchSpec : EntitySpec
{
    public string[][] Boundaries { get; init; } = [];
    public string PatternName { get; init; } = "SOLID";
    public double PatternScale { get; init; } = 1;
    public double PatternAngle { get; init; }
    public string? HatchStyle { get; init; }
    public Point2? OriginOcs { get; init; }

    /// <summary>The loops' handles, normalized; an empty list or loop is refused.</summary>
    public string[][] Groups()
    {
        if (Boundaries.Length == 0 || Boundaries.Any(group => group.Length == 0))
            throw new DomainException("INVALID_ARGUMENT", "An associative hatch needs at least one boundary group, each with at least one curve.");
        return Boundaries.Select(group => group.Select(Validation.NormalizeHandle).ToArray()).ToArray();
    }

    public IEnumerable<string> SourceHandles() => Groups().SelectMany(group => group);
}
