/*
 * Builds a new solid by extruding a planar face of an existing solid outward. Resolve checks the
 * distance, opens the source solid and compares its current topology snapshot token with the token
 * the face was named from. It also checks that the face exists and is planar. Create then reopens
 * that solid, cuts it with the face's plane and extrudes the resulting region along the outward
 * normal.
 */
using NanoCAD.Contracts;
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Solids pulled from a planar face of a solid, bound to the topology snapshot that named the face.</summary>
internal static class CadSolidFaceProfileCreator
{
    public static ObjectId[] Resolve(FaceProfileSolidSpec spec, Database db, Transaction tr, ObjectId space, EntityRef source, Action cancel)
    {
        // NaN, infinity, zero and negative distances are rejected before anything is opened.
        if (!double.IsFinite(spec.Distance) || spec.Distance <= 0) throw new DomainException("INVALID_ARGUMENT", "distance must be positive.");
        var solid = CurveSources.Open<Solid3d>(spec.ProfileFace.Handle, db, tr, space, s => s.GetType() == typeof(Solid3d) && !s.IsNull, "The face's owner is a native, non-empty solid.");
        var snapshot = Wire.Element(SolidTopologyReader.Capture(solid, source, CancellationToken.None, cancel));
        // A different token means the face ID may no longer name the same face, so the request
        // stops with STALE_TOPOLOGY.
        if (snapshot.GetProperty("snapshot_token").GetString() != spec.ProfileFace.TopologyToken)
            throw new DomainException("STALE_TOPOLOGY", "Reacquire the source topology; snapshot differs.");
        // The returned plane is not used here; the call throws when the face ID is absent or the
        // face is not planar.
        Plane(solid, spec.ProfileFace.FaceId);
        return [solid.ObjectId];
    }

    /// <summary>The face's plane with its normal pointing out of the solid.</summary>
    static Plane Plane(Solid3d solid, string faceId)
    {
        using var brep = new Brep(solid);
        // A face ID is the invariant-culture decimal form of the face's subentity index.
        var face = brep.Faces.FirstOrDefault(f => f.SubentityPath.SubentId.IndexPtr.ToInt64().ToString(System.Globalization.CultureInfo.InvariantCulture) == faceId)
            ?? throw new DomainException("SUBENTITY_NOT_FOUND", "The face does not belong to the source snapshot.", false, new { face_id = faceId });
        if (face.Surface is not Plane plane) throw new DomainException("UNSUPPORTED_SUBENTITY", "Only a planar face can be pulled.", false, new { face_id = faceId });
        // When the face is not oriented with its surface, the normal is negated so it points out
        // of the solid.
        return face.IsOrientToSurface ? plane : new Plane(plane.PointOnPlane, -plane.Normal);
    }

    public static Solid3d Create(FaceProfileSolidSpec spec, ObjectId[] sources, Transaction tr, EntityRef source, Action cancel, List<string> documentation)
    {
        cancel();
        var solid = (Solid3d)tr.GetObject(sources[0], OpenMode.ForRead);
        using var plane = Plane(solid, spec.ProfileFace.FaceId);
        // The region is the solid's cross-section in the face's plane; a null region leaves
        // nothing to extrude.
        using var region = solid.GetSection(plane);
        if (region.IsNull) throw new DomainException("DEGENERATE_GEOMETRY", "The face has no area to pull.");
        using var options = new SweepOptions();
        var body = new Solid3d();
        // On success the caller owns the new body; on failure it is disposed before the exception
        // propagates.
        try { body.CreateExtrudedSolid(region, plane.Normal * spec.Distance, options); return body; }
        catch { body.Dispose(); throw; }
    }
}
