using Multicad;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>Which variables of a body's sketch drive its length dimensions.</summary>
internal static class ModelSketchParameter
{
    /// <summary>A length dimension of a sketch and the kind of control it is.</summary>
    internal sealed record UnitBinding(string SketchId, string ConstraintId, string Kind);

    static readonly ConstraintType[] Lengths = [ConstraintType.DimLinear, ConstraintType.DimHorizontal, ConstraintType.DimVertical, ConstraintType.DimRadial, ConstraintType.DimDiametric];

    /// <summary>
    /// The variables of the host sketch's length dimensions, keyed by variable. Empty when the host is
    /// not a sketch in the body's current history or its constraints cannot be read.
    /// </summary>
    internal static IReadOnlyDictionary<McObjectId, UnitBinding> ReadUnits(Mc3dSolid body, McObjectId host, Action cancel)
    {
        var result = new Dictionary<McObjectId, UnitBinding>();
        var sketch = host.IsNull ? null : host.GetObjectOfType<PlanarSketch>();
        if (sketch is null || sketch.ID != host || body.GetPartContents(false)?.Contains(host) != true) return result;
        using var manager = NativeSketchMembers.Manager(sketch, false);
        if (manager is null || manager.PlanarSketchId != host) return result;
        foreach (var id in manager.GetAllConstraints() ?? [])
        {
            cancel();
            using var info = manager.GetConstraintInfo(id);
            if (info is { IsDimensional: true, VarId.IsNull: false } && Lengths.Contains(info.Type))
                result[info.VarId] = new(host.ToString(), id.ToString(), "sketch_" + NativeSketchMembers.Kind(info.Type));
        }
        return result;
    }
}
