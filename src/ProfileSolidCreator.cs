/*
 * Resolve checks the height and finds the profile. Create reopens that profile by its id and
 * extrudes a clone of it into a new Solid3d that the caller owns.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Solids extruded from a profile of the drawing along its normal.</summary>
internal static class ProfileSolidCreator
{
    public static ObjectId Resolve(ProfileSolidSpec spec, Database db, Transaction tr, ObjectId space)
    {
        // A negative height passes and extrudes against the normal, because the extrusion vector
        // is normal times Height.
        if (!double.IsFinite(spec.Height) || spec.Height == 0) throw new DomainException("INVALID_ARGUMENT", "height must be finite and non-zero.");
        // Only a non-empty region or a closed planar curve is accepted, and only its id is
        // returned.
        return CurveSources.Open<Entity>(spec.ProfileHandle, db, tr, space, e => e is Region { IsNull: false } || e is Curve c && CurveSources.ClosedPlanar(c),
            "A profile is a closed planar curve or a region.").ObjectId;
    }

    public static Solid3d Create(ProfileSolidSpec spec, ObjectId source, Transaction tr)
    {
        var profile = (Entity)tr.GetObject(source, OpenMode.ForRead);
        var normal = profile switch { Region r => r.Normal, Curve c => PlaneOf(c), _ => throw new DomainException("INVALID_ARGUMENT", "Unsupported profile.") };
        // The clone is extruded, so the drawing's profile is left unchanged.
        using var copy = (Entity)profile.Clone();
        using var options = new SweepOptions();
        var body = new Solid3d();
        // On failure, the solid that was not handed out is disposed before the exception is
        // rethrown.
        try { body.CreateExtrudedSolid(copy, normal * spec.Height, options); return body; }
        catch { body.Dispose(); throw; }
    }

    /// <summary>The unit normal of a planar curve's plane, from three of its points that are not in line.</summary>
    static Teigha.Geometry.Vector3d PlaneOf(Curve curve)
    {
        // Sixteen samples start at StartParam and stop short of EndParam. For parameters 0 to 4,
        // they fall at 0, 0.25, and so on up to 3.75.
        var points = Enumerable.Range(0, 16).Select(i => curve.GetPointAtParameter(curve.StartParam + (curve.EndParam - curve.StartParam) * i / 16)).ToArray();
        // The first cross product from points[0] longer than 1e-9 fixes the normal, so its sign
        // follows the sample order.
        foreach (var b in points.Skip(1)) foreach (var c in points.Skip(2)) { var n = (b - points[0]).CrossProduct(c - points[0]); if (n.Length > 1e-9) return n.GetNormal(); }
        throw new DomainException("DEGENERATE_GEOMETRY", "The profile has no plane.");
    }
}
