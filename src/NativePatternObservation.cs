using Multicad;
using Multicad.Geometry;
using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>Reads the direction bindings of native patterns without failing the surrounding read.</summary>
internal static class NativePatternObservation
{
    /// <summary>
    /// Direction index 0 (first direction or rotation axis) or 1 (second direction), measured from its
    /// bound object: a work axis or linear edge gives its direction, a circular edge or cylindrical
    /// face its axis, a planar face its normal. Null when the binding is missing, unreadable or
    /// degenerate, so callers report incomplete bindings instead of failing.
    /// </summary>
    internal static ModelPatternDirectionBinding? TryRead(ArrayFeature pattern, int index)
    {
        try
        {
            var bound = pattern.GetDirection(index);
            if (bound is null || bound.IsNull) return null;
            var id = bound.ID;
            (string kind, Point3d origin, Vector3d direction) value;
            if (id.GetObjectOfType<WorkAxis>() is { } axis)
            {
                using var line = axis.PositionAsLineSeg;
                value = ("work_axis", line.StartPoint, line.EndPoint - line.StartPoint);
            }
            else
            {
                using var geometry = Service.GetFEVGeometry(id);
                if (geometry?.LineSeg is { } line) value = ("linear_edge", line.StartPoint, line.EndPoint - line.StartPoint);
                else if (geometry?.CircArc is { } arc) value = ("circular_edge_axis", arc.Center, arc.Normal);
                else if (geometry?.CylinderSurf is { } cylinder) value = ("cylindrical_face_axis", cylinder.BasePnt, cylinder.Axis);
                else if (geometry?.Plane is { } plane) value = ("planar_face_normal", plane.Origin, plane.Normal);
                else return null;
            }
            var length = value.direction.Length;
            var (o, d) = (value.origin, value.direction / length);
            double[] origin = [o.X, o.Y, o.Z], direction = [d.X, d.Y, d.Z];
            return length > 1e-12 && origin.Concat(direction).All(double.IsFinite)
                ? new(index, id.ToString(), value.kind, origin, direction) : null;
        }
        catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException) { return null; }
    }
}
