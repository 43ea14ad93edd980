/*
 * Creates a point from finite coordinates. Afterwards it checks that the stored position equals
 * the spec's position mapped through the workplane to world coordinates.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Creates point entities and checks that the stored position is the one asked for.</summary>
internal static class CadPointEditor
{
    public static DBPoint Create(PointSpec spec)
    {
        var p = spec.Position;
        // Infinite or NaN coordinates are refused with INVALID_ARGUMENT.
        if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)) throw new DomainException("INVALID_ARGUMENT", "A point needs finite coordinates.");
        return new DBPoint(new Point3d(p.X, p.Y, p.Z));
    }

    public static void VerifyCreated(DBPoint point, PointSpec spec, Action cancel)
    {
        cancel();
        var expected = DrawingWorkplaneNative.World(spec, spec.Position.X, spec.Position.Y, spec.Position.Z);
        // The allowed error is 1e-7 times the expected point's distance from the origin, with a
        // floor of 1e-7. An expected point at (3000,4000,0) allows 5e-4.
        if (point.Position.DistanceTo(expected) > 1e-7 * Math.Max(1, expected.GetAsVector().Length))
            throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The created point is not at the requested position.", false, new { expected = new[] { expected.X, expected.Y, expected.Z } });
    }
}
