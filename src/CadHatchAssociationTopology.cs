/*
 * Checks boundary curve groups before they become a hatch and returns each group's measurement.
 * Every curve must lie at the hatch elevation in its plane, each group must chain into a closed
 * loop with area, and islands must fall within the first loop's box. It then appends the groups as
 * loops to the supplied hatch, evaluates it and verifies its loops against the measurements, so
 * the hatch is left holding those loops.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// Checks that boundary groups make a hatch: each group one closed loop in the hatch plane, the
/// islands inside the outer loop's box, and every loop enclosing an area. The throwaway hatch
/// takes the loops, is evaluated and measured against them.
/// </summary>
internal static class CadHatchAssociationTopology
{
    internal static CadHatchAssociationGeometry.Boundary[] Validate(Entity[][] groups, Hatch measure, Action cancel)
    {
        var toPlane = Matrix3d.WorldToPlane(measure.Normal);
        var size = groups.SelectMany(g => g).Select(e => e.GeometricExtents).Aggregate((a, b) => a.Add(b));
        // A single tolerance serves every check: 1e-7 of the diagonal of all the groups' combined
        // extents, at least 1e-7, so a 3000 by 4000 extent gives 5e-4.
        double tolerance = 1e-7 * Math.Max(1, size.MinPoint.DistanceTo(size.MaxPoint));
        var boundaries = groups.Select((group, loop) =>
        {
            cancel();
            var curves = group.Cast<Curve>().ToArray();
            // Nine samples per curve, ends included, must each lie within tolerance of the hatch
            // elevation in plane coordinates.
            foreach (var curve in curves)
                if (Enumerable.Range(0, 9).Any(i => Math.Abs(curve.PointAt(curve.StartParam + (curve.EndParam - curve.StartParam) * i / 8).TransformBy(toPlane).Z - measure.Elevation) > tolerance))
                    throw new DomainException("UNSUPPORTED_HATCH_BOUNDARY", "Every boundary curve must lie in the hatch plane.", false, new { loop });
            var boundary = CadHatchAssociationGeometry.Measure(loop, curves, measure.Normal, tolerance);
            // Area is compared with the tolerance squared, so with a tolerance of 5e-4 a loop must
            // enclose more than 2.5e-7.
            if (boundary.Area <= tolerance * tolerance) throw new DomainException("UNSUPPORTED_HATCH_BOUNDARY", "A boundary loop encloses no area.", false, new { loop });
            return boundary;
        }).ToArray();
        var outer = boundaries[0];
        // Islands are tested by box containment only, against the first group's box.
        if (boundaries.Skip(1).Any(b => b.MinX < outer.MinX - tolerance || b.MinY < outer.MinY - tolerance || b.MaxX > outer.MaxX + tolerance || b.MaxY > outer.MaxY + tolerance))
            throw new DomainException("UNSUPPORTED_HATCH_BOUNDARY", "Island loops must lie inside the first (outer) loop.");
        for (int i = 0; i < groups.Length; i++)
        {
            using var ids = new ObjectIdCollection(groups[i].Select(e => e.ObjectId).ToArray());
            // The first group becomes the external loop and the rest default loops, the same
            // outer-first order the box check relies on.
            measure.AppendLoop(i == 0 ? HatchLoopTypes.External : HatchLoopTypes.Default, ids);
        }
        measure.EvaluateHatch(true);
        CadHatchAssociationGeometry.Verify(measure, boundaries, cancel);
        return boundaries;
    }
}
