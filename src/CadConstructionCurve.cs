/*
 * Builds an xline or a ray from a base point and a direction in the XY plane, tells those two
 * exact types apart from other entities, and checks a stored curve against the request mapped
 * through the drawing workplane.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Construction lines and rays: creation, recognition and the check of what was stored.</summary>
internal static class CadConstructionCurve
{
    public static Entity Create(ConstructionCurve spec)
    {
        var direction = new Vector3d(spec.Direction.X, spec.Direction.Y, 0);
        // Rejects directions of length at most 1e-12, and NaN or infinite lengths.
        if (direction.Length <= 1e-12 || !double.IsFinite(direction.Length)) throw new DomainException("INVALID_ARGUMENT", "A construction curve needs a non-zero direction.");
        Xline curve = spec.Kind switch
        {
            "xline" => new Xline(),
            "ray" => new Ray(),
            _ => throw new DomainException("INVALID_ARGUMENT", "A construction curve is an xline or a ray."),
        };
        curve.BasePoint = new Point3d(spec.BasePoint.X, spec.BasePoint.Y, 0);
        // Stored as a unit vector: a direction of (3,4) becomes (0.6,0.8).
        curve.UnitDir = direction.GetNormal();
        return curve;
    }

    /// <summary>Construction lines and rays exactly, not other curves.</summary>
    public static bool Is(Entity entity) => entity.GetType() == typeof(Xline) || entity.GetType() == typeof(Ray);

    public static void VerifyCreated(Entity entity, ConstructionCurve spec, Action cancel)
    {
        cancel();
        var basePoint = DrawingWorkplaneNative.World(spec, spec.BasePoint.X, spec.BasePoint.Y);
        // The expected direction is the workplane image of base plus direction, minus the image of
        // base, normalized; the base point is allowed 1e-7 and the direction 1e-9.
        var direction = (DrawingWorkplaneNative.World(spec, spec.BasePoint.X + spec.Direction.X, spec.BasePoint.Y + spec.Direction.Y) - basePoint).GetNormal();
        if (entity is not Xline curve || (spec.Kind == "ray") != (entity is Ray) || curve.BasePoint.DistanceTo(basePoint) > 1e-7 || (curve.UnitDir - direction).Length > 1e-9)
            throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The created construction curve does not hold the requested base point and direction.");
    }
}
