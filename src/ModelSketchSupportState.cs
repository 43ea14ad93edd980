/*
 * Captures the plane a part's sketch sits on, either a planar face of the selected solid or a
 * WorkPlane datum, as a Binding. The Binding holds the support id, a checked world frame, a
 * freshness token and a JSON record. For a WorkPlane, Capture walks the datum's dependency graph
 * depth-first and stores one JSON node per object it reaches. After the sketch exists,
 * RequireAttached checks that it points at that support and lies in its plane. Retained then
 * compares the before and after Bindings, relaxing only the consumer lists that may gain the new
 * sketch or admitted downstream ids. Observe reuses Capture without a token to describe an
 * existing sketch's support, returning null rather than throwing on domain failures.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Teigha.DatabaseServices;
using Multicad; using Multicad.DatabaseServices; using Multicad.Geometry; using Multicad.Mc3D; using NanoCAD.Contracts;

namespace NanoCADBridge;

// Exact old-CAD world support contract for a selected native part. No clipboard,
// side transaction, top-level archetype, numeric guess, or foreign part is used:
// every observation is derived from the requested sketch and its existing host.
internal static class ModelSketchSupportState
{
    /// <summary>
    /// The DoesNotReturnIf(false) attribute tells nullability analysis that the call does not
    /// return when ok is false. Later code can therefore rely on a checked condition such as `plane
    /// is not null` having held. Every check in this class goes through here with a stable error
    /// code.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message) =>
        ModelSketchLifecycleReader.Need(ok, code, message);
    /// <summary>
    /// The string form of an id is the single key used in JSON records, dictionary keys and request
    /// comparisons, and it is always compared case-insensitively.
    /// </summary>
    private static string Key(McObjectId id) => id.ToString();
    private static Point3 P(Point3d p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Directions are carried in Point3 without normalization, so Frame sees the raw length and can
    /// reject a non-unit axis.
    /// </summary>
    private static Point3 V(Vector3d v) => new(v.X, v.Y, v.Z);
    /// <summary>
    /// Validates rather than repairs. All nine coordinates must be finite, both squared axis
    /// lengths must be within 1e-8 of 1, and the axes' dot product must be within 1e-8 of 0.
    /// Example: x=(1,0,0), y=(0,0.6,0.8) passes, while y=(0,1.2,0) fails because dot(y,y)=1.44.
    /// </summary>
    private static SketchPlaneSpec Frame(Point3 origin, Point3 x, Point3 y)
    {
        Need(new[] { origin.X, origin.Y, origin.Z, x.X, x.Y, x.Z, y.X, y.Y, y.Z }.All(double.IsFinite) &&
             Math.Abs(DrawingWorkplane.Dot(x, x) - 1) <= 1e-8 && Math.Abs(DrawingWorkplane.Dot(y, y) - 1) <= 1e-8 &&
             Math.Abs(DrawingWorkplane.Dot(x, y)) <= 1e-8, "SKETCH_FRAME_UNAVAILABLE",
            "Native support must expose a finite orthonormal WCS frame; no guessed or normalized axes are substituted.");
        return new SketchPlaneSpec(origin, x, y);
    }
    /// <summary>
    /// A native plane's origin becomes the frame origin and its U and V directions become the X and
    /// Y axes, subject to the same orthonormal check.
    /// </summary>
    private static SketchPlaneSpec Frame(Plane3d plane) => Frame(P(plane.Origin), V(plane.DirU), V(plane.DirV));
    internal static SketchPlaneSpec Frame(PlanarSketch sketch)
    {
        // Axes come from mapping the sketch-space origin and the unit points (1,0,0) and (0,1,0)
        // to world and subtracting. Example: if the origin maps to (10,0,0) and (1,0,0) maps to
        // (10,1,0), the X axis is (0,1,0). A scaled sketch transform would yield non-unit axes and
        // fail Frame.
        var origin = sketch.TransformPointSketchToWorld(Point3d.Origin);
        return Frame(P(origin), V(sketch.TransformPointSketchToWorld(new(1, 0, 0)) - origin),
            V(sketch.TransformPointSketchToWorld(new(0, 1, 0)) - origin));
    }
    /// <summary>
    /// Two frames count as one physical plane when their normals are parallel or antiparallel
    /// (|dot| within 1e-8 of 1) and b's origin lies on a's plane within 1e-7 along a's normal.
    /// In-plane axis direction and origin position are ignored. Example: a at z=0 with normal
    /// (0,0,1) and b with origin (5,3,0) and normal (0,0,-1) give |dot|=1 and offset 0, so they
    /// match.
    /// </summary>
    internal static bool SamePhysical(SketchPlaneSpec a, SketchPlaneSpec b)
    {
        var na = DrawingWorkplane.Normal(a); var nb = DrawingWorkplane.Normal(b);
        return Math.Abs(Math.Abs(DrawingWorkplane.Dot(na, nb)) - 1) <= 1e-8 && Math.Abs(DrawingWorkplane.Dot(
            new Point3(b.Origin.X - a.Origin.X, b.Origin.Y - a.Origin.Y, b.Origin.Z - a.Origin.Z), na)) <= 1e-7;
    }

    /// <summary>
    /// The cancel callback is the only cancellation route here, since CancellationToken.None is
    /// passed to the face reader.
    /// </summary>
    private static JsonElement Faces(Mc3dSolid body, ObjectId representation, DocumentState state, string bridge, Action cancel)
    {
        var value = Wire.Element(ModelFaceReader.Capture(representation, state, bridge, CancellationToken.None, cancel));
        // The inventory must be complete and must report this body's id, so a partial or foreign
        // inventory cannot supply the face rows.
        Need(value.GetProperty("complete").GetBoolean() && value.GetProperty("body_mc_id").GetString() == Key(body.ID), "SUPPORT_SCOPE_MISMATCH", "Actual native face inventory belongs to another part.");
        return value;
    }

    /// <summary>
    /// A request Kind of "face" takes the face path; any other kind is treated as a WorkPlane id.
    /// With requireToken false, as Observe uses it, the token checks are skipped but the binding
    /// still carries a freshly read token.
    /// </summary>
    internal static Binding Capture(ModelSketchSupportSpec request, Mc3dSolid body,
        ObjectId representation, McDocument owner, DocumentState state, Transaction tx, string bridge, Action cancel,
        bool requireToken = true)
    {
        // Cancellation is checked before any native read so an aborted request touches nothing.
        cancel();
        if (request.Kind == "face")
        {
            var facesValue = Faces(body, representation, state, bridge, cancel);
            var faces = facesValue.GetProperty("faces").EnumerateArray().ToArray();
            if (requireToken)
            {
                // The request's token must equal the inventory's current face_token, so a
                // selection made from an older inspection is rejected.
                Need(facesValue.GetProperty("face_token").GetString() == request.Token, "STALE_TOPOLOGY", "Refresh inspect_solid_topology with include_native_model_faces before selecting sketch support.");
            }
            var rows = faces.Where(row => row.GetProperty("model_face_id").GetString().Equals(request.Id, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Zero matches and duplicate matches both fail, because exactly one row may name the
            // requested face.
            Need(rows.Length == 1, "SUBENTITY_NOT_FOUND", "The exact requested planar support face is absent from the selected part.");
            // The native face id is rebuilt from the body id and the row's marker, parsed with
            // invariant culture so locale settings cannot change the number.
            var face = McObjectId.FromGsMarker(body.ID,
                long.Parse(rows[0].GetProperty("marker").GetString()!, System.Globalization.CultureInfo.InvariantCulture));
            // This is a round-trip check: the rebuilt id must be a face owned by this body, and
            // its key must equal the requested id. A marker that disagrees with the inventory id
            // therefore fails.
            Need(!face.IsNull && face.IsFace && face.ParentId == body.ID && Key(face).Equals(request.Id, StringComparison.OrdinalIgnoreCase), "SUPPORT_SCOPE_MISMATCH", "The support face lacks exact native identity and selected-part ownership.");
            // Both the geometry and its plane are disposed at scope end, after Frame has copied
            // their values.
            using var geometry = Service.GetFEVGeometry(face, FEVGeometryQueryMode.All);
            using var plane = geometry?.Plane;
            // Only plane geometry is accepted, so curved faces stop here before any frame is
            // built.
            Need(geometry is { GeometryType: FEVGeometryType.eFEVPlane } && plane is not null, "UNSUPPORTED_FACE_TYPE", "Choose a real native planar face for sketch support.");
            // The full inventory row is stored so that Retained can compare the whole face record
            // later through Equivalent.
            var stored = new { kind = "face", support_id = Key(face), body_id = Key(body.ID), owner_id = Key(owner.ID), face = rows[0] };
            // The token comes from the fresh inventory, not from the request, so an untokened
            // capture still records a real token.
            return new Binding("face", face, Frame(plane), facesValue.GetProperty("face_token").GetString()!, Wire.Element(stored));
        }
        // Any non-face kind resolves request.Id as a WorkPlane in the owner document and snapshots
        // it against this body.
        var datum = ModelDatumPlaneState.Resolve(request.Id, owner, cancel);
        var snapshot = ModelDatumPlaneState.Capture(datum, body, state, tx, cancel);
        if (requireToken) Need(snapshot.Token == request.Token, "PRECONDITION_FAILED", "Refresh the actual supported WorkPlane datum_token.");
        var hostedIds = ModelInventoryBudget.History(body, cancel);
        var host = datum.HostSolidID;
        // The && binds tighter than ||. A null host is a document-level construction plane;
        // otherwise the datum must be hosted on this body and listed in the body's history.
        Need(host.IsNull || datum.HostSolidID == body.ID && hostedIds.Contains(datum.ID), "SUPPORT_SCOPE_MISMATCH", "Use document construction or a WorkPlane of this actual part; another part's datum is not reassigned.");
        Need(snapshot.Read.status == "Ok" && !snapshot.Read.suppressed && !snapshot.Read.beyond_end_of_part, "MODEL_STATE_UNAVAILABLE", "The actual WorkPlane support must be healthy and active.");
        // Build one actual retained native dependency graph. The stored original
        // datum remains itself; every other touched object is genuinely observed.
        var nodes = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // The visited set stops cycles and shared dependencies from being expanded twice. The
        // Stack gives depth-first order, but walk order does not matter because nodes are sorted
        // before storing.
        var visited = new HashSet<McObjectId>();
        var pending = new Stack<McObjectId>(new[] { datum.ID });
        while (pending.Count > 0)
        {
            cancel();
            var id = pending.Pop();
            // The body itself is skipped so the walk does not expand into the whole part.
            if (id.IsNull || id == body.ID || !visited.Add(id)) continue;
            // Face, edge and vertex sources are leaves: they are recorded as geometry and are not
            // expanded further.
            if (id.IsFace || id.IsEdge || id.IsVertex)
            {
                Need(id.ParentId == body.ID, "SUPPORT_SCOPE_MISMATCH", "Native WorkPlane sources must stay in this same part.");
                using var source = Service.GetFEVGeometry(id, FEVGeometryQueryMode.All);
                Need(source is not null, "SUBENTITY_NOT_FOUND", "A retained WorkPlane source is absent from its exact native definition geometry.");
                var nativeFeature = id.HostFeatureOrParentId;
                // The source's creating feature must be this body or an item in its history, which
                // keeps topology sources inside the part.
                Need(!nativeFeature.IsNull && (nativeFeature == body.ID || hostedIds.Contains(nativeFeature)), "SUPPORT_SCOPE_MISMATCH", "A WorkPlane topology source lacks its actual selected-part creating feature.");
                object described;
                if (id.IsFace)
                {
                    // Only a planar face can serve as a face source; other face types fail with
                    // SUPPORT_DEFINITION_UNAVAILABLE.
                    Need(source.GeometryType == FEVGeometryType.eFEVPlane, "SUPPORT_DEFINITION_UNAVAILABLE", "This support adapter observes an actual planar face definition source.");
                    using var facePlane = source.Plane;
                    Need(facePlane is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "A WorkPlane face source is not planar.");
                    var normal = V(facePlane.Normal);
                    // The plane is stored as normal plus offset = n·origin, so n·p = offset for
                    // every point on it. Example: normal (0,0,1) and origin (2,3,5) give offset 5.
                    // The record then does not depend on where the origin point sits on the plane.
                    var offset = facePlane.Normal.X * facePlane.Origin.X + facePlane.Normal.Y * facePlane.Origin.Y + facePlane.Normal.Z * facePlane.Origin.Z;
                    Need(new[] { normal.X, normal.Y, normal.Z, offset }.All(double.IsFinite), "INVALID_GEOMETRY", "The exact WorkPlane face source has nonfinite plane geometry.");
                    described = new { kind = "plane", normal = new[] { normal.X, normal.Y, normal.Z }, offset };
                }
                else if (source.GeometryType == FEVGeometryType.eFEVLine)
                {
                    using var line = source.LineSeg;
                    described = SketchGeometryReader.Line(line);
                }
                else if (source.GeometryType == FEVGeometryType.eFEVArc)
                {
                    using var arc = source.CircArc;
                    described = SketchGeometryReader.Arc(arc);
                }
                else if (NativeSketchMembers.IsPoint(source))
                {
                    var anchor = source.Point;
                    described = new { kind = "point", point = new[] { anchor.X, anchor.Y, anchor.Z } };
                }
                else throw new DomainException("SUPPORT_DEFINITION_UNAVAILABLE", "This exact WorkPlane topology source needs a typed geometric observation adapter.");
                // Topology nodes also record the creating feature id, so a source moved to another
                // feature shows up as a changed node.
                nodes[Key(id)] = Wire.Element(new
                {
                    source_id = Key(id),
                    source_feature_id = Key(nativeFeature),
                    body_id = Key(body.ID),
                    geometry_kind = source.GeometryType.ToString(),
                    source_geometry = described,
                });
                // The continue skips the dependency expansion below, which applies only to history
                // items.
                continue;
            }
            var item = id.GetObjectOfType<HistoryItem>();
            // The item must resolve to itself, live in the owner document, and follow the same
            // host rule as the root datum: document-level, or hosted on this body and in its
            // history.
            Need(item is not null && item.ID == id && item.DbEntity.Document?.ID == owner.ID && (item.HostSolidID.IsNull || item.HostSolidID == body.ID && hostedIds.Contains(id)),
                "SUPPORT_SCOPE_MISMATCH", "A support dependency lacks exact native owner/part affinity.");
            // Health is compared through the status's string form "Ok", matching how the datum
            // snapshot reports status.
            Need(item.Status.ToString() == "Ok" && !item.IsSuppressed && !item.IsBeyondEndOfPart, "MODEL_STATE_UNAVAILABLE", "A retained support dependency is unhealthy or inactive.");
            var dependsOn = item.GetDependsOn(false, false);
            Need(dependsOn is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "Native support dependency identities are unavailable.");
            ModelInventoryBudget.Ids(dependsOn, cancel);
            // Transactionally follow the bounded native definition graph: variables,
            // points/edges/faces/datums and positioning sources retained by the reactor.
            var workPlane = id.GetObjectOfType<WorkPlane>();
            var parameterId = McObjectId.Null;
            if (workPlane is not null)
            {
                nodes[Key(id)] = ModelDatumPlaneState.Capture(workPlane, body, state, tx, cancel).Stored;
                parameterId = workPlane.ParamVarID;
                // Only non-parameterized WorkPlanes have their definition references pushed. A
                // parameterized plane contributes nothing through this branch beyond its dependsOn
                // list.
                if (workPlane.DefinitionType != WPLDefinitionType.eDefParameterized)
                {
                    var references = workPlane.GetDefinitionParams();
                    Need(references is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "Native WorkPlane definition references are unavailable.");
                    foreach (var reference in references)
                    {
                        cancel();
                        Need(reference is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "A native WorkPlane definition reference is unavailable.");
                        if (!reference.ID.IsNull) pending.Push(reference.ID);
                    }
                }
            }
            else
            {
                // Other history items record their dependency, direct-dependent and all-dependent
                // id lists. The dependent lists are what Normalize later relaxes when the new
                // sketch is added.
                var dependent = item.GetDependent();
                var allDependent = item.GetAllDependent(false);
                Need(dependent is not null && allDependent is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "Native support consumer identities are unavailable.");
                ModelInventoryBudget.Ids(dependent, cancel);
                ModelInventoryBudget.Ids(allDependent, cancel);
                nodes[Key(id)] = Wire.Element(new
                {
                    native_id = Key(id),
                    owner_id = Key(owner.ID),
                    host_solid_id = ModelProfileDiscovery.Id(item.HostSolidID),
                    status = item.Status.ToString(),
                    IsSuppressed = item.IsSuppressed,
                    IsBeyondEndOfPart = item.IsBeyondEndOfPart,
                    dependencies = dependsOn.Select(Key).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray(),
                    direct = dependent.Select(Key).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray(),
                    downstream = allDependent.Select(Key).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray(),
                });
            }
            // Every dependency is pushed except a WorkPlane's parameter variable and the item's
            // OrderObjBefore id.
            foreach (var dependency in dependsOn)
                if (dependency != parameterId && dependency != item.OrderObjBefore) pending.Push(dependency);
        }
        // The support frame comes from the datum's Position after the whole graph has been
        // validated.
        using var position = datum.Position;
        Need(position is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "The actual supported WorkPlane position is unavailable.");
        var frame = Frame(position);
        ModelDatumDependents.RequireConsumerScope(datum, body, owner, cancel);
        // Nodes are sorted by id so the stored JSON is independent of walk order. The datum
        // snapshot is attached so that Retained can compare host assignment before and after.
        return new Binding("workplane", datum.ID, frame, snapshot.Token, Wire.Element(new
        {
            kind = "workplane",
            support_id = Key(datum.ID),
            body_id = Key(body.ID),
            owner_id = Key(owner.ID),
            nodes = nodes.OrderBy(row => row.Key, StringComparer.OrdinalIgnoreCase).Select(row => new { id = row.Key, state = row.Value }).ToArray(),
        }), snapshot);
    }

    /// <summary>
    /// Datum is set only on the WorkPlane path; face bindings leave it null.
    /// </summary>
    internal sealed record Binding(string Kind, McObjectId Support, SketchPlaneSpec Plane, string Token, JsonElement Stored, ModelDatumPlaneState.Snapshot? Datum = null);
    /// <summary>
    /// Runs after sketch creation. The sketch's planar entity must be exactly the bound support,
    /// and the sketch must pass the same host rule as datums, live in the owner document and be
    /// active. Its own frame is returned, which may differ from the support frame in axes or origin
    /// but must pass SamePhysical.
    /// </summary>
    internal static SketchPlaneSpec RequireAttached(Binding support, Mc3dSolid body, McDocument owner, PlanarSketch sketch, Action cancel)
    {
        cancel();
        var hostedIds = ModelInventoryBudget.History(body, cancel);
        var host = sketch.HostSolidID;
        Need(sketch.PlanarEntityID == support.Support && (host.IsNull || sketch.HostSolidID == body.ID && hostedIds.Contains(sketch.ID)) && sketch.DbEntity.Document?.ID == owner.ID && !sketch.IsSuppressed && !sketch.IsBeyondEndOfPart,
            "SKETCH_OWNERSHIP_MISMATCH", "The native support did not establish the actual selected-part sketch ownership before constraints.");
        var frame = Frame(sketch);
        Need(SamePhysical(frame, support.Plane), "SKETCH_FRAME_UNAVAILABLE", "The actual supported sketch does not lie in its retained support plane.");
        return frame;
    }

    /// <summary>
    /// Compares consumer lists only as growth and then removes them so Equivalent ignores them.
    /// With no prior, as for the left side, the lists are just stripped. Example: before direct {A}
    /// and after {A,S}, where S is the new sketch, passes. After {S} fails because A was lost, and
    /// after {A,B} fails because direct lists never admit other ids.
    /// </summary>
    private static JsonElement Normalize(JsonElement value, string newSketch,
        JsonElement? prior = null, IReadOnlySet<string>? admittedDownstream = null)
    {
        var node = JsonNode.Parse(value.GetRawText())!.AsObject();
        // Native support-plane construction may update a retained WorkPlane between
        // its pre-creation stored snapshot and its actual post-construction backref
        // evidence. Admit only that transactional native adoption: the exact new
        // sketch and, after the host is known, exact WorkPlane backrefs. Numeric
        // definitions, suppression/status and every other direct consumer remain exact.
        foreach (var name in new[] { "direct", "downstream" })
        {
            if (node[name] is JsonArray ids)
            {
                if (prior is not null)
                {
                    var before = prior.Value.GetProperty(name).EnumerateArray().Select(id => id.GetString()!).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var after = ids.Select(id => id!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Only "downstream" may also gain ids from admittedDownstream, while "direct"
                    // may gain only the new sketch.
                    Need(before.IsSubsetOf(after) && after.Except(before, StringComparer.OrdinalIgnoreCase).All(id =>
                            id.Equals(newSketch, StringComparison.OrdinalIgnoreCase) || name == "downstream" && (admittedDownstream?.Contains(id) ?? false)),
                        "SUPPORT_DEPENDENCY_CHANGED", "A retained support consumer changed outside the exact selected sketch and frozen same-part downstream graph.");
                }
                node.Remove(name);
            }
        }
        // The driver's downstream_objects list follows the same subset rule, but it admits
        // admittedDownstream ids as well as the new sketch.
        if (node["design"] is JsonObject design && design["driver"] is JsonObject driver && driver["downstream_objects"] is JsonArray downstream)
        {
            if (prior is not null)
            {
                var before = prior.Value.GetProperty("design").GetProperty("driver").GetProperty("downstream_objects").EnumerateArray().Select(id => id.GetString()!).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var after = downstream.Select(id => id!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                Need(before.IsSubsetOf(after) && after.Except(before, StringComparer.OrdinalIgnoreCase).All(id =>
                            id.Equals(newSketch, StringComparison.OrdinalIgnoreCase) || (admittedDownstream?.Contains(id) ?? false)),
                    "SUPPORT_DEPENDENCY_CHANGED", "A retained support driver acquired an unrelated consumer.");
            }
            driver.Remove("downstream_objects");
        }
        return Wire.Element(node);
    }

    // AddToDrawing may resize the resident representation under its native owner.
    // Compare every physical GS identity and display property exactly, while
    // admitting only that representation's exact native sketch reactor handle in
    // its metadata. A changed native empty-reactor count is inherently allowed.
    private static JsonElement AcquiredRepresentation(JsonElement before, JsonElement after,
        PlanarSketch target, McDocument owner, DocumentState state, Transaction tx, Action cancel)
    {
        // Brings the before record into line with the after record only where sketch acquisition
        // is allowed to change it. The record is returned unchanged when the expected shape is
        // missing, which leaves the difference for Equivalent to judge.
        var b = JsonNode.Parse(before.GetRawText())!.AsObject();
        var a = JsonNode.Parse(after.GetRawText())!.AsObject();
        if (b["representation"] is not JsonObject bRepresentation || a["representation"] is not JsonObject aRepresentation) return before;
        // Only a true-to-false visibility change is copied into before; any other visibility
        // difference still reaches Equivalent.
        if (bRepresentation["properties"] is JsonObject bProperties && aRepresentation["properties"] is JsonObject aPropertiesForVisibility &&
            bProperties["visible"]?.GetValue<bool>() == true && aPropertiesForVisibility["visible"]?.GetValue<bool>() == false)
            bProperties["visible"] = false; // only actual top-level Boolean visibility may be consequential
        if (bRepresentation["metadata"] is not JsonObject bMetadata ||
            aRepresentation["metadata"] is not JsonObject aMetadata ||
            bMetadata["reactors"] is not JsonArray bReactors || aMetadata["reactors"] is not JsonArray aReactors) return before;
        // Matching is by multiset: each after handle consumes one equal before handle. Example:
        // before [H1,H1,H2] and after [H1,H2,H7] leave H1 unmatched and fail, while after
        // [H1,H1,H2,H7] yields added [H7].
        var expected = bReactors.Select(value => value!.GetValue<string>()).ToList();
        var added = new List<string>();
        foreach (var actual in aReactors)
        {
            cancel();
            var handle = actual!.GetValue<string>(); var index = expected.FindIndex(item => item.Equals(handle, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) expected.RemoveAt(index); else added.Add(handle);
        }
        Need(expected.Count == 0, "SUPPORT_DEPENDENCY_CHANGED", "Native support acquisition removed an existing persistent reactor.");
        if (added.Count > 0)
        {
            var handleValue = target.ID.Handle;
            var drawing = ModelProfileDiscovery.DrawingDocument(state);
            // Exactly one reactor may be added. It must be the target sketch's handle, resolved in
            // the database and not erased, open as an Entity, in the owner document, and mapping
            // back to the target id through the owner or drawing document. A zero handle is
            // rejected.
            var resident = handleValue != 0 &&
                state.Document.Database.TryGetObjectId(new(handleValue), out var rid) && !rid.IsNull &&
                !rid.IsErased && !rid.IsEffectivelyErased &&
                tx.GetObject(rid, OpenMode.ForRead) is Entity &&
                target.DbEntity.Document?.ID == owner.ID &&
                (McObjectId.FromHandle(rid.Handle.Value, owner.ID) == target.ID ||
                    McObjectId.FromHandle(rid.Handle.Value, drawing.ID) == target.ID) &&
                added.Count == 1 && added[0].Equals(Validation.NormalizeHandle(rid.Handle.ToString()!), StringComparison.OrdinalIgnoreCase);
            Need(resident,
                "SUPPORT_DEPENDENCY_CHANGED", "A new support reactor is not the exact resident selected sketch.");
            // Copying the after list into before makes Equivalent see the admitted reactor as
            // unchanged.
            bMetadata["reactors"] = JsonNode.Parse(aReactors.ToJsonString());
        }
        return Wire.Element(b);
    }

    /// <summary>
    /// Identity and physical plane are checked first for both kinds. Face supports are then
    /// compared as whole stored records, with no relaxation.
    /// </summary>
    internal static void Retained(Binding before, Binding after, string newSketch, DocumentState state, Transaction tx, Action cancel, IReadOnlySet<string>? admittedDownstream = null)
    {
        Need(before.Kind == after.Kind && before.Support == after.Support && SamePhysical(before.Plane, after.Plane), "SUPPORT_DEFINITION_CHANGED", "The actual selected native support identity or physical plane changed.");
        if (before.Kind == "face")
        {
            Need(ModelProfileRebindState.Equivalent(before.Stored, after.Stored, cancel), "SUPPORT_DEFINITION_CHANGED", "Native support face geometry/identity changed.");
            return;
        }
        var prior = before.Stored.GetProperty("nodes").EnumerateArray().ToDictionary(row => row.GetProperty("id").GetString()!, row => row.GetProperty("state"), StringComparer.OrdinalIgnoreCase);
        var current = after.Stored.GetProperty("nodes").EnumerateArray().ToDictionary(row => row.GetProperty("id").GetString()!, row => row.GetProperty("state"), StringComparer.OrdinalIgnoreCase);
        // The graph must keep exactly the same node ids, so any added or dropped dependency fails
        // before node states are compared.
        Need(prior.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(current.Keys), "SUPPORT_DEFINITION_CHANGED", "The retained native support dependency graph changed.");
        foreach (var row in prior)
        {
            cancel();
            var supported = row.Key.Equals(Key(before.Support), StringComparison.OrdinalIgnoreCase);
            // The left side is only stripped, while the right side is checked against the prior
            // lists before being stripped.
            var left = Normalize(row.Value, newSketch, admittedDownstream: admittedDownstream); var right = Normalize(current[row.Key], newSketch, row.Value, admittedDownstream);
            // Native planar-support creation may item-transactionally complete a
            // graph around an already acquired native plane. First prove the stored
            // owner datum remains itself, then admit only the exact actual owner and
            // selected-part composition; no foreign object or guessed ID is accepted.
            if (supported)
            {
                Need(before.Datum is not null && after.Datum is not null, "SUPPORT_DEFINITION_UNAVAILABLE", "The selected WorkPlane lacks its actual before/after owner snapshot.");
                // This case is a document-level datum that became hosted during sketch creation.
                // It requires the new sketch and datum to be on the same body, both in its
                // history, and the datum's OrderObjBefore to be null or in that history too.
                if (before.Datum.Read.host_solid_id is null && after.Datum.Read.host_solid_id is not null)
                {
                    var body = after.Datum.Body.GetObjectOfType<Mc3dSolid>();
                    var newPlanarSketch = ModelSketchLifecycleReader.Resolve(newSketch, after.Datum.Document, cancel);
                    Need(body is not null && newPlanarSketch.HostSolidID == body.ID && newPlanarSketch.PlanarEntityID == after.Support &&
                         after.Datum.Plane.HostSolidID == body.ID && ModelInventoryBudget.History(body, cancel).Contains(newPlanarSketch.ID) &&
                         ModelInventoryBudget.History(body, cancel).Contains(after.Support) && (after.Datum.Plane.OrderObjBefore.IsNull || ModelInventoryBudget.History(body, cancel).Contains(after.Datum.Plane.OrderObjBefore)),
                        "DATUM_HOST_MISMATCH", "Native WorkPlane acquisition lacks exact selected-part composition/assigned-predecessor proof.");
                    // Only in this host-assignment case is the added sketch reactor admitted into
                    // the representation metadata.
                    left = AcquiredRepresentation(left, right, newPlanarSketch, after.Datum.Document, state, tx, cancel);
                }
                // The support node always passes through SupportAcquisition with the before body
                // key and the new sketch id before the final comparison.
                left = ModelDatumDependents.SupportAcquisition(left, right, Key(before.Datum.Body), newSketch, cancel);
            }
            // Every node, after masking, must be Equivalent, so numeric definitions, status and
            // suppression stay exact.
            Need(ModelProfileRebindState.Equivalent(left, right, cancel), "SUPPORT_DEFINITION_CHANGED", "A retained support definition/driver/geometry/owned state changed.");
        }
    }
    /// <summary>
    /// The normal is derived from the frame being described, not stored. The host field is the body
    /// id for a face support and the datum's host for a WorkPlane. The sketch host is reported only
    /// when a sketch is passed.
    /// </summary>
    internal static NanoCAD.Contracts.ModelSketchNativeSupport Describe(Binding value,
        Mc3dSolid body, McDocument owner, SketchPlaneSpec nativeFrame, PlanarSketch? sketch = null)
    {
        static double[] A(Point3 p) => new[] { p.X, p.Y, p.Z };
        return new(value.Kind, Key(value.Support), value.Token, Key(body.ID), Key(owner.ID),
            new(A(nativeFrame.Origin), A(nativeFrame.XAxis), A(nativeFrame.YAxis), A(DrawingWorkplane.Normal(nativeFrame))),
            value.Datum is null ? Key(body.ID) : ModelProfileDiscovery.Id(value.Datum.Plane.HostSolidID),
            sketch is null ? null : ModelProfileDiscovery.Id(sketch.HostSolidID));
    }

    internal static NanoCAD.Contracts.ModelSketchNativeSupport? Observe(Mc3dSolid body,
        PlanarSketch sketch, SketchPlaneSpec frame, DocumentState state, Transaction tx, string bridge, Action cancel)
    {
        var support = sketch.PlanarEntityID;
        // A sketch with no support, or one not hosted on this body, has nothing to describe here.
        if (support.IsNull || sketch.HostSolidID != body.ID) return null;
        // Domain failures turn into null so observation never fails its caller, but CANCELLED
        // still propagates. Native NotImplemented errors also yield null.
        try
        {
            string kind;
            // A face of this body is a face support. Otherwise the support must be a WorkPlane
            // that is either document-level or hosted on this body, and anything else returns
            // null.
            if (support.IsFace && support.ParentId == body.ID) kind = "face";
            else
            {
                var datum = support.GetObjectOfType<WorkPlane>();
                if (datum is null || (!datum.HostSolidID.IsNull && datum.HostSolidID != body.ID)) return null;
                kind = "workplane";
            }
            var owner = ModelProfileDiscovery.OwnerDocument(body, state);
            var representation = ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel);
            // The request carries an empty token, and requireToken is false, so no freshness check
            // applies.
            var binding = Capture(new(kind, Key(support), "", false, null, "preserve"), body, representation, owner, state, tx, bridge, cancel, false);
            // The result is discarded; the call is made only for its attachment and plane checks,
            // which throw on mismatch.
            RequireAttached(binding, body, owner, sketch, cancel);
            // The frame passed in by the caller, not the support's frame, is what gets described.
            return Describe(binding, body, owner, frame, sketch);
        }
        catch (DomainException ex) when (ex.Error.code != "CANCELLED") { return null; }
        // The installed native write lacks this item-transactional discovery API.
        // Its absence means the driver is not installed yet, not planar-support absence.
        catch (Teigha.Runtime.Exception exception) when (exception.ErrorStatus.ToString() is "NotImplemented" or "NotImplementedYet") { return null; }
    }
}
