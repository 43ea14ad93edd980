/*
 * Captures the faces of one selected 3D solid in the active saved drawing as a serializable,
 * hashed snapshot. Capture first confirms that the native active document is the same file the
 * bridge state names, then resolves the solid by handle. It enumerates the solid's face markers
 * and resolves each to a face id. From each face's middle geometry it records a planar origin and
 * normal, cylinder data, or a reason when neither is usable. Each descriptor is charged to a
 * ModelInventoryBudget, faces are sorted by numeric marker, and the serialized body is
 * size-checked and hashed into a face token. Cancellation is polled between native steps through
 * Stop.
 */
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelFaceReader
{
    internal static object Capture(ObjectId representation, DocumentState state, string instance, CancellationToken cancel,
        Action? checkCancel = null)
    {
        // Runs the optional external check before the token, so either source can abort; it is
        // called again before each native step and for every marker.
        void Stop() { checkCancel?.Invoke(); cancel.ThrowIfCancellationRequested(); }
        Stop();
        var budget = new ModelInventoryBudget(Stop);
        var document = Multicad.DatabaseServices.McDocument.ActiveDocument;
        // Both paths are expanded with GetFullPath and compared case-insensitively. An unnamed
        // drawing fails here, and the `document!` below relies on this check having thrown when
        // the document is null.
        Need(state.Document.IsNamedDrawing && document is not null && !string.IsNullOrWhiteSpace(document.Path) &&
             string.Equals(Path.GetFullPath(document.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase),
            "DOCUMENT_CONTEXT_MISMATCH", "Native model faces require the exact active named DWG.");
        var modelId = Multicad.McObjectId.FromHandle(representation.Handle.Value, document!.ID);
        NativeTopologyReadTrace.Observe("face_body_id");
        var model = modelId.GetObjectOfType<Multicad.Mc3D.Mc3dSolid>();
        NativeTopologyReadTrace.Observe("face_body_lookup");
        // The lookup must return the same id and a non-null LastPartItemID; that id is later
        // emitted as last_item_id.
        Need(model is not null && model.ID == modelId && !model.LastPartItemID.IsNull, "UNSUPPORTED_ENTITY_TYPE",
            "Selected Solid3d has no native model history.");
        Stop();
        var body = model!.GetSolidBody();
        NativeTopologyReadTrace.Observe("face_solid_body");
        Need(body is not null, "HISTORY_UNAVAILABLE", "Native model body geometry is unavailable.");
        var markers = body!.GetFaces();
        Stop();
        NativeTopologyReadTrace.Observe("face_markers");
        Need(markers is { Length: > 0 }, "SUBENTITY_IDENTITY_UNAVAILABLE", "Native model contains no readable faces.");
        var values = new List<Face>();
        var seen = new HashSet<long>();
        foreach (var marker in markers!)
        {
            Stop();
            // HashSet.Add returns false on a repeat, so a marker such as 7 appearing twice aborts
            // the whole capture instead of producing two faces.
            Need(marker > 0 && seen.Add(marker), "SUBENTITY_IDENTITY_UNAVAILABLE", "Duplicate or invalid native model face marker.");
            var face = Multicad.McObjectId.FromGsMarker(modelId, marker);
            NativeTopologyReadTrace.Observe("face_native_id", marker);
            // Round-trip check: the resolved id must be a face whose parent is this model and
            // whose marker is unchanged.
            Need(!face.IsNull && face.IsFace && face.ParentId == modelId && face.GsMarker == marker, "SUBENTITY_IDENTITY_UNAVAILABLE",
                "Marker did not resolve to a face owned by this model.");
            using var geometry = Multicad.Mc3D.Service.GetFEVGeometry(face, Multicad.Mc3D.FEVGeometryQueryMode.Middle);
            NativeTopologyReadTrace.Observe("face_subentity_geometry", marker);
            using var surface = geometry?.Plane;
            using var cylinderSurface = geometry is { GeometryType: Multicad.Mc3D.Mc3dGeometryType.Cylinder }
                ? geometry.CylinderSurf : null;
            Plane? plane = null;
            if (surface is not null)
            {
                var origin = surface.Origin;
                var normal = surface.Normal;
                var coordinates = new[] { origin.X, origin.Y, origin.Z, normal.X, normal.Y, normal.Z };
                // Requires all six components to be finite and the squared normal length to exceed
                // 1e-18, meaning length above 1e-9; the normal is stored as read, not normalized.
                if (coordinates.All(double.IsFinite) && normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z > 1e-18d)
                    plane = new Plane(new[] { origin.X, origin.Y, origin.Z }, new[] { normal.X, normal.Y, normal.Z });
            }
            var identity = marker.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var nativeId = face.ToString();
            var type = surface?.GetType().Name ?? geometry?.GeometryType.ToString();
            // The reason is null when a plane exists. Otherwise it is native_surface_unavailable
            // when there is no geometry, null when a cylinder was read, and
            // not_a_finite_planar_support in every other case.
            values.Add(new Face(identity, nativeId, type, plane,
                plane is null ? geometry is null ? "native_surface_unavailable" : cylinderSurface is null ? "not_a_finite_planar_support" : null : null,
                cylinderSurface is null ? null : new CylinderGeometry(
                    new[] { cylinderSurface.BasePnt.X, cylinderSurface.BasePnt.Y, cylinderSurface.BasePnt.Z },
                    new[] { cylinderSurface.Axis.X, cylinderSurface.Axis.Y, cylinderSurface.Axis.Z },
                    cylinderSurface.Radius, cylinderSurface.Length)));
            budget.Add(values[^1]);
            NativeTopologyReadTrace.Observe("face_descriptor", marker);
        }
        // Sorts numerically, so marker 10 follows 9 where string order would reverse them; parsing
        // cannot fail because each marker string came from long.ToString in the invariant culture.
        var ordered = values.OrderBy(f => long.Parse(f.marker, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        var key = new EntityRef(instance, state.Id, Validation.NormalizeHandle(representation.Handle.ToString()!));
        var actual = model.LastPartItemID.ToString()!;
        Stop();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { source = key, body_mc_id = modelId.ToString(), last_item_id = actual,
            faces = ordered }, Wire.Json);
        // MaxBytes is 8,388,608 bytes; the limit is checked on the serialized bytes, not
        // on the face count.
        if (payload.LongLength > ModelInventoryBudget.MaxBytes)
            throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Native model face snapshot exceeds the actual8MiB serialized byte budget.", false);
        // The hash covers the payload object, whose field is named source; the returned object
        // reuses the same values under source_ref and adds the token fields.
        var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload));
        Stop();
        return new { source_ref = key, body_mc_id = modelId.ToString(), last_item_id = actual, face_token = digest,
            identity_scope = "current_bridge_document_revision_model_snapshot", complete = true, faces = ordered };
    }

    private sealed record Plane(double[] origin, double[] normal);
    private sealed record Face(string marker, string model_face_id, string? surface_type, Plane? plane, string? detail_unavailable_reason,
        CylinderGeometry? cylinder = null);
    private sealed record CylinderGeometry(double[] axis_origin, double[] axis_direction, double radius, double length);
    /// <summary>
    /// Throws a DomainException built from the code and message whenever a precondition fails.
    /// </summary>
    private static void Need(bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }
}
