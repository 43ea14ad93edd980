/*
 * Validates a handle as a top-level Model Space solid, then walks its boundary representation to
 * build a JSON-ready topology snapshot. Edges are read first, and their bounding boxes are kept by
 * native id so that planar faces can take their bounds from their boundary edges. Faces that are
 * not planar fall back to the whole body's extents. Edges and faces are sorted, serialized,
 * size-checked and hashed, and the hash is returned as the snapshot token. The snapshot can then
 * be rebuilt as a JSON object with extra face and edge inventories attached.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Curve = Teigha.DatabaseServices.Curve;

namespace NanoCADBridge;

internal static class SolidTopologyReader
{
    public static object Read(Arguments args, DocumentState state, Transaction tx, ObjectId model, string instance, CancellationToken cancellation)
    {
        var db = state.Document.Database;
        // Only the first handle is used; it is parsed as unsigned hex and cast to long, so values
        // above long.MaxValue become negative.
        long raw = (long)ulong.Parse(args.Handles[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (!db.TryGetObjectId(new Handle(raw), out ObjectId id) || id.IsNull || !id.IsValid)
            throw new DomainException("OBJECT_NOT_FOUND", "Solid not found.");
        if (id.IsErased || id.IsEffectivelyErased)
            throw new DomainException("OBJECT_ERASED", "Solid erased.");
        // The exact type comparison rejects subclasses of Solid3d, and the owner check rejects
        // solids nested in blocks or other spaces.
        if (tx.GetObject(id, OpenMode.ForRead) is not Solid3d solid ||
            solid.GetType() != typeof(Solid3d) || solid.OwnerId != model)
            throw new DomainException("OUT_OF_SCOPE", "Topology requires a top-level native Model Space Solid3d.");
        if (solid.IsNull)
            throw new DomainException("DEGENERATE_GEOMETRY", "Solid is empty.");
        var source = new EntityRef(instance, state.Id, solid.Handle.ToString());
        return Capture(solid, source, cancellation);
    }
    internal static object AttachNativeFaces(object topology, ObjectId id, DocumentState state, string instance,
        CancellationToken cancellation, bool faces, bool edges)
    {
        // Round-trips the snapshot through JSON to get a mutable JsonObject, so the inventory
        // properties can be added beside the existing ones.
        var value = JsonNode.Parse(JsonSerializer.Serialize(topology, Wire.Json))!.AsObject();
        if (faces)
            value["native_model_faces"] = JsonSerializer.SerializeToNode(
                ModelFaceReader.Capture(id, state, instance, cancellation), Wire.Json);
        if (edges)
            value["native_model_edges"] = JsonSerializer.SerializeToNode(
                ModelEdgeReader.Capture(id, state, instance, cancellation), Wire.Json);
        return value;
    }
    internal static object Capture(Solid3d solid, EntityRef source, CancellationToken cancellation,
        Action? checkCancel = null)
    {
        // Runs the caller's cancel check before the token check, so either can abort the walk
        // between any two steps.
        void stop() { checkCancel?.Invoke(); cancellation.ThrowIfCancellationRequested(); }
        stop();
        // One budget receives every emitted edge and face item, with stop as its callback.
        var budget = new ModelInventoryBudget(stop);
        var id = solid.ObjectId;
        // Accepts a path only when it has exactly one owner, that owner is null or this solid, the
        // subentity kind matches and the index pointer is positive.
        SubentityId EntityId(BrepEntity entity, SubentityType kind)
        {
            var path = entity.SubentityPath;
            var owners = path.GetObjectIds();
            if (path.IsNull || owners.Length != 1 || (!owners[0].IsNull && owners[0] != id) || path.SubentId.Type != kind || path.SubentId.IndexPtr.ToInt64() <= 0)
                throw new DomainException("SUBENTITY_IDENTITY_UNAVAILABLE", "Native topology path does not identify this body and expected subentity kind.",
                    false, new { path_is_null = path.IsNull, parent_count = owners.Length,
                        parent_matches = owners.Length == 1 && owners[0] == id,
                        expected_kind = kind.ToString(), actual_kind = path.SubentId.Type.ToString() });
            return path.SubentId;
        }
        var facesOut = new List<FaceItem>(); var edgesOut = new List<EdgeItem>();
        var boundsByEdge = new Dictionary<string, FaceBounds>(StringComparer.Ordinal);
        var extents = solid.GeometricExtents;
        // Whole-body extents act as the conservative bounds for any face with no planar boundary
        // edges.
        var fallback = new FaceBounds(new[] { Finite(extents.MinPoint.X), Finite(extents.MinPoint.Y), Finite(extents.MinPoint.Z) },
            new[] { Finite(extents.MaxPoint.X), Finite(extents.MaxPoint.Y), Finite(extents.MaxPoint.Z) });
        var faceIds = new HashSet<string>(StringComparer.Ordinal);
        var edgeIds = new HashSet<string>(StringComparer.Ordinal);
        using (var brep = new Brep(solid))
        {
            if (brep.IsNull) throw new DomainException("OBJECT_READ_FAILED", "B-rep is unavailable.");
            // Edges must be walked before faces, because face bounds are looked up in
            // boundsByEdge, which only this loop fills.
            foreach (Teigha.BoundaryRepresentation.Edge edge in brep.Edges)
            {
                using var _ = edge;
                stop();
                var subent = EntityId(edge, SubentityType.Edge);
                // The native id is the index pointer in invariant decimal, so a pointer of 42
                // becomes "42"; a repeat id aborts the read instead of merging items.
                var nativeId = subent.IndexPtr.ToInt64().ToString(CultureInfo.InvariantCulture);
                if (!edgeIds.Add(nativeId))
                    throw new DomainException("SUBENTITY_IDENTITY_UNAVAILABLE", "Duplicate native edge identity.");
                // The copied edge must be a curve with a null ObjectId, meaning it is not in the
                // database; the using disposes it after its extents and circle data are read.
                using var transient = solid.CopyEdge(subent);
                if (transient is null || !transient.ObjectId.IsNull || transient is not Curve)
                    throw new DomainException("SUBENTITY_IDENTITY_UNAVAILABLE",
                        "Source body did not resolve the edge to an owned transient curve.");
                var extentsEdge = transient.GeometricExtents;
                boundsByEdge[nativeId] = new FaceBounds(
                    new[] { Finite(extentsEdge.MinPoint.X), Finite(extentsEdge.MinPoint.Y), Finite(extentsEdge.MinPoint.Z) },
                    new[] { Finite(extentsEdge.MaxPoint.X), Finite(extentsEdge.MaxPoint.Y), Finite(extentsEdge.MaxPoint.Z) });
                using var curve = edge.Curve;
                // Circle data is filled only when the copied curve is a Circle; every other curve
                // type gets null.
                var circle = transient is Circle rim
                    ? new ModelEdgeReader.CircleGeometry(new[] { rim.Center.X, rim.Center.Y, rim.Center.Z },
                        new[] { rim.Normal.X, rim.Normal.Y, rim.Normal.Z }, rim.Radius)
                    : null;
                // Point disposes each vertex it reads, and returns null for a missing vertex
                // instead of failing.
                var edgeItem = new EdgeItem(nativeId, curve.GetType().FullName!, Point(edge.Vertex1),
                    Point(edge.Vertex2), edge.IsOrientToCurve, circle);
                budget.Add(edgeItem);
                edgesOut.Add(edgeItem);
                stop();
            }
            foreach (var face in brep.Faces)
            {
                using var _ = face;
                stop();
                var subent = EntityId(face, SubentityType.Face);
                var nativeId = subent.IndexPtr.ToInt64().ToString(CultureInfo.InvariantCulture);
                if (!faceIds.Add(nativeId))
                    throw new DomainException("SUBENTITY_IDENTITY_UNAVAILABLE", "Duplicate native face identity.");
                using var surface = face.Surface;
                // A face counts as planar if its surface is a Plane or an external bounded surface
                // that reports itself planar; only planar faces get edge-derived bounds.
                var plane = surface is Plane || (surface is ExternalBoundedSurface exact && exact.IsPlane);
                var boundary = new List<FaceBounds>();
                // A separate budget for each face limits how many boundary edge uses one face's
                // loops may add.
                var faceBudget = new ModelInventoryBudget(stop);
                if (plane)
                    foreach (var loop in face.Loops)
                    {
                        using var _loop = loop;
                        stop();
                        foreach (Teigha.BoundaryRepresentation.Edge edgeUse in loop.Edges)
                        {
                            using var _edgeUse = edgeUse;
                            stop();
                            var use = EntityId(edgeUse, SubentityType.Edge);
                            // Every edge use in a loop must match an edge from the first pass; an
                            // unknown id means the loop is not part of this B-rep.
                            if (!boundsByEdge.TryGetValue(use.IndexPtr.ToInt64().ToString(CultureInfo.InvariantCulture), out var edgeBounds))
                                throw new DomainException("SUBENTITY_IDENTITY_UNAVAILABLE", "Face boundary edge does not belong to this B-rep.");
                            faceBudget.Add(edgeBounds);
                            boundary.Add(edgeBounds);
                        }
                    }
                // Takes the union of the edge boxes axis by axis: boxes with x from 0 to 10 and
                // from 5 to 7 give x from 0 to 10.
                var bounds = boundary.Count > 0
                    ? new FaceBounds(Enumerable.Range(0, 3).Select(i => boundary.Min(x => { stop(); return x.min[i]; })).ToArray(),
                        Enumerable.Range(0, 3).Select(i => boundary.Max(x => { stop(); return x.max[i]; })).ToArray())
                    : fallback;
                // Area is always null here, with a reason string, and bounds_kind records whether
                // the bounds came from edges or from the body fallback.
                var faceItem = new FaceItem(nativeId, surface.GetType().FullName!, null,
                    "Native face area is unavailable; topology inspection does not copy database faces.",
                    bounds, face.IsOrientToSurface,
                    boundary.Count > 0 ? "planar_boundary" : "body_conservative");
                budget.Add(faceItem);
                facesOut.Add(faceItem);
                stop();
            }
        }
        stop();
        // The ordinal sort compares ids as strings, so "10" comes before "9"; the order is stable
        // for hashing but is not numeric.
        var faces = facesOut.OrderBy(x => x.native_id, StringComparer.Ordinal).ToArray();
        var edges = edgesOut.OrderBy(x => x.native_id, StringComparer.Ordinal).ToArray();
        bool recordHistory = solid.RecordHistory, showHistory = solid.ShowHistory;
        stop();
        // The hashed payload holds the source, the sorted faces and edges, and both history flags,
        // so a change in any of them changes the token.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { source, faces, edges, record = recordHistory, show = showHistory }, Wire.Json);
        // Rejects snapshots above 8 MiB of serialized bytes before hashing or returning them.
        if (bytes.Length > ModelInventoryBudget.MaxBytes)
            throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Native solid topology snapshot exceeds the actual8MiB serialized byte budget.");
        // The snapshot token is the uppercase hex SHA-256 of the serialized bytes.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        stop();
        return new { source_ref = source, coordinate_system = "WCS", reference_scope = "bridge/document/revision/snapshot only; reacquire after edits or regeneration",
            snapshot_token = hash, complete = true,
            record_history = recordHistory, show_history = showHistory,
            faces, edges };
    }
    private static double Finite(double value)
    {
        // Rejects NaN and infinities, so every coordinate in the snapshot is a finite number.
        if (!double.IsFinite(value))
            throw new DomainException("OBJECT_READ_FAILED", "Non-finite native topology value.");
        return value;
    }
    internal static double[]? Point(Teigha.BoundaryRepresentation.Vertex vertex)
    {
        // A using on a null vertex skips the dispose, so the null check inside still returns null
        // safely.
        using (vertex)
        {
            if (vertex is null || vertex.IsNull) return null;
            var p = vertex.Point;
            return new[] { Finite(p.X), Finite(p.Y), Finite(p.Z) };
        }
    }
    /// <summary>
    /// These records' lowercase property names are the field names that appear in the serialized
    /// snapshot.
    /// </summary>
    private sealed record FaceBounds(double[] min, double[] max);
    private sealed record FaceItem(string native_id, string surface_runtime_type, double? area,
        string? area_unavailable_reason, FaceBounds bounds, bool forward, string bounds_kind);
    private sealed record EdgeItem(string native_id, string curve_runtime_type, double[]? start_vertex,
        double[]? end_vertex, bool forward, ModelEdgeReader.CircleGeometry? circle);
}
