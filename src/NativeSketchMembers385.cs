using System.Diagnostics.CodeAnalysis;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Shared pieces of native sketch constraint work: the sketch's own manager and the constraint kinds by name.</summary>
internal static class NativeSketchMembers385
{
    internal static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }

    /// <summary>
    /// The sketch network's manager, from the sketch's own document on the sketch plane; null when the
    /// sketch has no document, or when <paramref name="editing"/> asks for the sketch being edited and it is not.
    /// </summary>
    internal static Constraint2dManager? Manager(PlanarSketch sketch, bool editing) =>
        editing && !sketch.IsInEditMode ? null : sketch.DbEntity.Document?.Get2dConstraintsManager(Constraint2dNetType.eSketch, sketch.ID, sketch.Plane);

    static readonly (string Kind, ConstraintType Type)[] Kinds =
    [
        ("fix_point", ConstraintType.GeomFix), ("coincident", ConstraintType.GeomCoincident), ("concentric", ConstraintType.GeomConcentric),
        ("collinear", ConstraintType.GeomCollinear), ("parallel", ConstraintType.GeomParallel), ("perpendicular", ConstraintType.GeomPerpendicular),
        ("horizontal", ConstraintType.GeomHorizontal), ("vertical", ConstraintType.GeomVertical), ("tangent", ConstraintType.GeomTangent),
        ("smooth", ConstraintType.GeomSmooth), ("symmetric", ConstraintType.GeomSymmetric), ("equal", ConstraintType.GeomEqual),
        ("distance", ConstraintType.DimLinear), ("horizontal_distance", ConstraintType.DimHorizontal), ("vertical_distance", ConstraintType.DimVertical),
        ("angle", ConstraintType.DimAngular), ("radius", ConstraintType.DimRadial), ("diameter", ConstraintType.DimDiametric)
    ];

    /// <summary>The native type of a requested constraint kind.</summary>
    internal static ConstraintType Type(string kind) => Kinds.FirstOrDefault(k => k.Kind == kind) is { Kind: not null } hit ? hit.Type
        : throw new DomainException("INVALID_ARGUMENT", $"Unsupported sketch constraint kind '{kind}'.");

    /// <summary>The request kind naming a native type.</summary>
    internal static string Kind(ConstraintType type) => Kinds.First(k => k.Type == type).Kind;

    internal static bool IsPoint(FEVGeometry geometry) => geometry.GeometryType == FEVGeometryType.eFEVPoint;
}
