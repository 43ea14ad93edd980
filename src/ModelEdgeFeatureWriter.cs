/*
 * Adds one native fillet or chamfer to a top-level model body and proves that the result is
 * exactly what was asked for. Resolve checks the request against a fresh topology snapshot and the
 * MultiCAD history, and returns a Binding with the body, history, view followers, metrics and
 * model-space inventory. Execute runs Resolve in a short-lived transaction and starts an undo
 * point. It then maps each snapshot edge to a unique native edge, appends the feature after the
 * recorded anchor and rebuilds. Verify runs before and after the undo point is stopped. Any
 * failure once the undo point exists is reported as an unknown outcome rather than as not started.
 */
using System.Text.Json;
using Multicad;
using Multicad.Constants;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class ModelEdgeFeatureWriter
{
    /// <summary>
    /// Attached to the successful result and to every error result, because the undo point does not
    /// guarantee rollback.
    /// </summary>
    private const string RollbackWarning =
        "ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. " +
        "A started failure may leave partial changes; inspect the document before further writes. " +
        "Never treat unknown as rolled_back or repeat it with a new operation_id.";

    /// <summary>
    /// Returns true if any operation is an edge feature; Resolve later rejects the request unless
    /// that operation is the only one.
    /// </summary>
    internal static bool Handles(ModifyArguments args) =>
        args.Operations.Any(e => e is ModelEdgeFeatureSpec);

    /// <summary>
    /// Because of the DoesNotReturnIf attribute, the compiler treats the checked values as valid
    /// after each call, which is why later code can use them without null handling.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool valid, string code, string message)
    {
        if (!valid) throw new DomainException(code, message);
    }

    /// <summary>
    /// Takes the set of model-space object ids in its own transaction. Binding stores one copy
    /// before the edit and Verify compares it with a new copy to detect entities that were added or
    /// removed.
    /// </summary>
    private static HashSet<ObjectId> Inventory(DocumentState state)
    {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        var db = state.Document.Database;
        var mid = ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        return ((BlockTableRecord)tx.GetObject(mid, OpenMode.ForRead)).Cast<ObjectId>().ToHashSet();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Binding Resolve(ModelEdgeFeatureSpec edit, ModifyArguments args, DocumentState state, Transaction tx,
        Action? cancel = null)
    {
        Need(args.Operations.Length == 1, "INVALID_ARGUMENT", "Native edge feature must be the sole operation.");
        // Only checks that the MultiCAD assemblies are already in the AppDomain; it never loads
        // them itself.
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Need(loaded.Contains("mapimgd") && loaded.Contains("MapiBaseTypes"), "CAPABILITY_UNAVAILABLE", "MultiCAD runtime must already be loaded.");
        var db = state.Document.Database;
        var modelId = ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        Need(db.CurrentSpaceId == modelId, "OUT_OF_SCOPE", "Activate Model Space for native feature editing.");
        var source = CadStructureWriter.Find(db, edit.Handles.Single());
        // The exact-type comparison rejects subclasses of Solid3d, and the owner check rejects
        // bodies that are nested in blocks.
        if (tx.GetObject(source, OpenMode.ForRead) is not Solid3d body ||
            body.GetType() != typeof(Solid3d) || body.OwnerId != modelId || body.IsNull)
            throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Select one nonempty top-level native model representation.");
        var layer = (LayerTableRecord)tx.GetObject(body.LayerId, OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsFrozen && !layer.IsOff && !layer.IsDependent,
            "LAYER_UNAVAILABLE", "Model layer is unavailable.");
        // The handle is normalized so that the reference matches the one the topology reader
        // issues for this body.
        var bodyRef = new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(source.Handle.ToString()));
        var topology = Wire.Element(SolidTopologyReader.Capture(body, bodyRef, CancellationToken.None, cancel));
        // A missing token yields null and fails, because the comparison must be exactly true; any
        // difference means the B-rep changed since the caller inspected it.
        Need(topology.GetProperty("snapshot_token").GetString()?.Equals(edit.TopologyToken, StringComparison.OrdinalIgnoreCase) == true,
            "STALE_TOPOLOGY", "Native model B-rep changed; inspect_solid_topology again.");
        // For each requested id, returns the single snapshot edge with that native_id; an id that
        // is not found becomes a default JsonElement whose ValueKind is Undefined, which the next
        // check rejects.
        var edges = edit.EdgeIds.Select(edge => topology.GetProperty("edges").EnumerateArray()
            .SingleOrDefault(item => item.GetProperty("native_id").GetString() == edge)).ToArray();
        Need(edges.All(e => e.ValueKind == JsonValueKind.Object), "SUBENTITY_NOT_FOUND", "Selected B-rep edge does not belong to the current model snapshot.");

        // Edges that are not circles are later matched by their endpoints, so each one needs two
        // vertex arrays and a nonzero span; for example, vertices (0,0,0) and (3,4,0) give a span
        // of 5.
        foreach (var edge in edges)
        {
            if (!edge.TryGetProperty("circle", out var circle) || circle.ValueKind != JsonValueKind.Object)
            {
                var start = ReadVector(edge, "start_vertex");
                var end = ReadVector(edge, "end_vertex");
                Need(start != null && end != null, "SUBENTITY_GEOMETRY_UNAVAILABLE", "This edge has no two explicit vertices for native identity mapping.");
                Need(Math.Sqrt(start.Zip(end).Sum(p => (p.First - p.Second) * (p.First - p.Second))) > 1e-8,
                    "SUBENTITY_GEOMETRY_UNAVAILABLE", "Selected edge has no usable span for native identity mapping.");
            }
        }

        // Converts the Teigha handle into a MultiCAD id within the active document. The
        // LastPartItemID comparison then confirms that the history tip still equals the anchor the
        // caller saw.
        var document = McDocument.ActiveDocument;
        var mcBody = McObjectId.FromHandle(source.Handle.Value, document.ID);
        var solid = mcBody.GetObjectOfType<Mc3dSolid>();
        Need(solid != null && solid.ID == mcBody && solid.LastPartItemID.ToString().Equals(
            edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase), "OBJECT_IDENTITY_MISMATCH", "Body identity or history anchor changed.");
        // A body with no history items cannot take an appended feature, so an empty list fails
        // here.
        var contents = ModelInventoryBudget.History(solid, cancel);
        Need(contents.Count > 0, "HISTORY_UNAVAILABLE", "Require healthy existing native history.");
        var views = ModelViewFollowers.Resolve(solid, contents.ToArray(), cancel, true);
        ModelViewFollowers.PrepareInsertion(views, suppress: true);
        // Checks that the projected sources of the history can be read and are healthy before
        // anything is written.
        var sources = ProjectedHistorySources.Read(solid, contents.ToArray(), state, tx, cancel);
        ProjectedHistorySources.Healthy(contents.ToArray(), sources);
        // The volume and inventory taken here before the change are what Verify and the change
        // record compare against.
        return new Binding(solid, source, body.Layer, contents.ToArray(), topology, ModelFeatureOracle.Read(body), Inventory(state), views);
    }
    /// <summary>
    /// Runs the full resolution only to surface errors; the Binding is discarded.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx,
        Action? cancel = null) =>
        Resolve(args.Operations.OfType<ModelEdgeFeatureSpec>().First(), args, state, tx, cancel);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job,
        ReadContext context, JsonLog log)
    {
        // These values are declared outside the try block so that the catch block can report them
        // and stop the undo point.
        Binding? binding = null; Multicad.DatabaseServices.McUndoPoint? tracker = null; var featureId = McObjectId.Null;
        // Becomes true as soon as the undo point exists; from then on, any failure is reported as
        // WRITE_OUTCOME_UNKNOWN.
        var owned = false;
        var stage = "preparation";
        void Point(string point) { stage = point; log.Write(job.Operation, job.OriginalRequestId, "model_edge_feature_checkpoint", 0, point, job.OperationId); }
        // Clears the field before stopping, so a second call does nothing, and disposes the undo
        // point even if Stop throws.
        void Stop() { var t = tracker; tracker = null; if (t is not null) { try { t.Stop(); } finally { t.Dispose(); } } }
        try
        {
            var edit = (ModelEdgeFeatureSpec)args.Operations.Single();
            Transaction tx = state.Document.Database.TransactionManager.StartTransaction();
            // The resolution transaction is disposed before any mutation, so the native edits run
            // without a Teigha transaction open.
            try { binding = Resolve(edit, args, state, tx, job.CheckCancellation); } finally { tx.Dispose(); }
            job.CheckCancellation();
            ModelViewFollowers.CheckStandalone(binding.Body, binding.Views, job.CheckCancellation);
            tracker = new Multicad.DatabaseServices.McUndoPoint(false); tracker.Start(); Point("native_edge_mapping_before");
            owned = true;
            // Re-read native identity immediately before mutation.
            var topologyNow = ModelEdgeReader.Capture(binding.Source, state, args.BridgeId, CancellationToken.None, job.CheckCancellation);
            Need(topologyNow.last_item_id.Equals(edit.ExpectedLastItemId, StringComparison.OrdinalIgnoreCase),
                "STALE_TOPOLOGY", "Native history anchor changed before edge mapping.");
            var selected = new List<McObjectId>();
            // Snapshot edge ids cannot be used natively, so each one is matched by its geometry
            // against the live edge list.
            foreach (var edgeId in edit.EdgeIds)
            {
                var topologyEdge = binding.Topology.GetProperty("edges").EnumerateArray()
                    .Single(e => e.GetProperty("native_id").GetString() == edgeId);
                ModelEdgeReader.Edge[] candidates;
                // A circular edge matches on radius, center and normal, and the normal may point
                // either way, because direction is not fixed for the same circle.
                if (topologyEdge.TryGetProperty("circle", out var circle) && circle.ValueKind == JsonValueKind.Object)
                {
                    var center = circle.GetProperty("center").EnumerateArray().Select(p => p.GetDouble()).ToArray();
                    var normal = circle.GetProperty("normal").EnumerateArray().Select(p => p.GetDouble()).ToArray();
                    var radius = circle.GetProperty("radius").GetDouble();
                    candidates = topologyNow.edges.Where(e => e.circle is { } c &&
                        Close(c.radius, radius) && CloseAll(c.center, center) &&
                        (CloseAll(c.normal, normal) || CloseAll(c.normal, normal.Select(v => -v).ToArray()))).ToArray();
                }
                else
                {
                    var start = topologyEdge.GetProperty("start_vertex").EnumerateArray().Select(x => x.GetDouble()).ToArray();
                    var end = topologyEdge.GetProperty("end_vertex").EnumerateArray().Select(x => x.GetDouble()).ToArray();
                    var length = Math.Sqrt(start.Zip(end).Sum(p => (p.First - p.Second) * (p.First - p.Second)));
                    // A line matches on length and endpoints taken in either order, so an edge
                    // stored from end to start still matches.
                    candidates = topologyNow.edges.Where(e => e.circle == null && Close(e.length, length) &&
                        ((CloseAll(e.start, start) && CloseAll(e.end, end)) || (CloseAll(e.start, end) && CloseAll(e.end, start)))).ToArray();
                }
                // If no native edge matches, or more than one does, the selection is ambiguous and
                // the write stops.
                Need(candidates.Length == 1, "SUBENTITY_IDENTITY_UNAVAILABLE",
                    "B-rep edge has no unique native MultiCAD edge with matching endpoints and length.");
                // The marker is parsed with the invariant culture, so the current culture cannot
                // change how the number is read.
                var marker = long.Parse(candidates[0].marker, System.Globalization.CultureInfo.InvariantCulture);
                // Rebuilds the edge id from the marker and requires it to be an edge of this body
                // that has the same string id as the live edge list reported.
                var matched = McObjectId.FromGsMarker(binding.Body.ID, marker);
                Need(!matched.IsNull && matched.IsEdge && matched.ParentId == binding.Body.ID &&
                    matched.ToString() == candidates[0].model_edge_id, "SUBENTITY_IDENTITY_UNAVAILABLE",
                    "Matched native edge identity changed before feature creation.");
                selected.Add(matched);
            }
            // Two snapshot edges that resolve to one native edge would make the feature's edge set
            // smaller than the request.
            Need(selected.Distinct().Count() == selected.Count, "SUBENTITY_IDENTITY_UNAVAILABLE",
                "Several B-rep selections mapped to the same native edge.");
            ModelViewFollowers.PrepareInsertion(binding.Views, suppress: false); Point("append_before");
            // Any Kind other than add_model_fillet creates a chamfer.
            var feature = edit.Kind == "add_model_fillet"
                ? binding.Body.AddFilletFeature(selected, edit.Size)
                : (HistoryItem)binding.Body.AddChamferFeature(selected, edit.Size);
            Need(feature != null, "MODEL_UPDATE_FAILED", "Native edge feature creation failed.");
            featureId = feature.ID;
            // The feature must sit right after the history item recorded as the last model item,
            // ahead of any view followers.
            var anchor = binding.Views.LastModelItem;
            if (feature.OrderObjBefore != anchor)
                Need(feature.SetOrderObjBefore(anchor, false), "MODEL_UPDATE_FAILED",
                    "Native feature predecessor was rejected.");
            Need(feature.OrderObjBefore == anchor, "MODEL_UPDATE_FAILED",
                "Native feature order differs from its requested predecessor.");
            ModelViewFollowers.CompleteInsertion(binding.Views, featureId);
            // UpdateAll rebuilds the model; the checkpoints on each side show whether a failure
            // happened during the rebuild.
            Point("update_before"); McObjectManager.UpdateAll(); Point("update_returned");
            // Exact feature, selection, parameter and native body truth.
            (EntityRef bodyRef, ModelFeatureOracle.Metrics after, McObjectId parameter) Verify()
            {
                job.CheckCancellation();
                var currentContents = ModelInventoryBudget.History(binding.Body, job.CheckCancellation);
                // With no views, the new feature must be the last history item; with views, the
                // last item must be the view followers' last history item.
                Need(currentContents is not null && binding.Contents.All(currentContents.Contains) &&
                    currentContents.Contains(featureId) && binding.Body.LastPartItemID == (binding.Views.ViewIds.Length == 0
                        ? featureId : binding.Views.LastHistoryItem), "MODEL_STATE_UNAVAILABLE",
                    "Prior history or new edge feature is missing.");
                if (binding.Views.HasFollowers)
                    ModelViewFollowers.VerifyAfterInsertion(binding.Body, binding.Views, featureId,
                        job.CheckCancellation, true);
                var created = featureId.GetObjectOfType<HistoryItem>();
                Need(created is not null && created.HostSolidID == binding.Body.ID && !created.IsSuppressed &&
                    created.Status.ToString() == "Ok" && created.OrderObjBefore == anchor,
                    "MODEL_STATE_UNAVAILABLE", "Native edge feature status, owner or order differs.");
                McObjectId parameterId; McObjectId[] featureEdges;
                if (edit.Kind == "add_model_fillet")
                {
                    var fillet = featureId.GetObjectOfType<FilletFeature>();
                    // The size is compared with an absolute tolerance of 1e-7 in drawing units.
                    Need(fillet is not null && Math.Abs(fillet.Radius - edit.Size) < 1e-7,
                        "MODEL_STATE_UNAVAILABLE", "Fillet radius differs from request.");
                    parameterId = fillet.RadiusParamVarID; featureEdges = fillet.GetEdges()?.ToArray() ?? [];
                }
                else
                {
                    var chamfer = featureId.GetObjectOfType<ChamferFeature>();
                    Need(chamfer is not null && Math.Abs(chamfer.Distance - edit.Size) < 1e-7,
                        "MODEL_STATE_UNAVAILABLE", "Chamfer width differs from request.");
                    parameterId = chamfer.DistanceParamVarID; featureEdges = chamfer.GetEdges()?.ToArray() ?? [];
                }
                // The set comparison plus the count comparison require the feature to hold exactly
                // the selected edges, with none lost and none added.
                Need(!parameterId.IsNull && featureEdges.Length == selected.Count && featureEdges.ToHashSet().SetEquals(selected),
                    "MODEL_STATE_UNAVAILABLE", "Native feature lost its bound size variable or selected edges.");
                var now = Inventory(state);
                using var vt = state.Document.Database.TransactionManager.StartTransaction();
                // Finds the model-space Solid3d objects that map to the same MultiCAD body; the
                // rebuild may have replaced the original entity with one that has a new handle.
                var matches = now.Where(id => vt.GetObject(id, OpenMode.ForRead) is Solid3d &&
                    McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument.ID) == binding.Body.ID).ToArray();
                Need(matches.Length == 1 && (matches[0] == binding.Source || !now.Contains(binding.Source)),
                    "OBJECT_IDENTITY_MISMATCH", "Cannot identify exactly one resulting body representation.");
                // The only change allowed in model space is the source being swapped for the
                // single resulting body.
                Need(now.Except(binding.Inventory).All(id => id == matches[0]) &&
                    binding.Inventory.Except(now).All(id => id == binding.Source),
                    "MODEL_STATE_UNAVAILABLE", "Unexpected top-level entities were created or removed.");
                var result = (Solid3d)vt.GetObject(matches[0], OpenMode.ForRead);
                var metrics = ModelFeatureOracle.Read(result);
                Need(result.Layer == binding.Layer && metrics.Volume > 0,
                    "NATIVE_GEOMETRY_MISMATCH", "Finished model is empty or no longer on its original layer.");
                return (new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(matches[0].Handle.ToString())),
                    metrics, parameterId);
            }
            // The first check runs while the undo point is still open, and the second runs after
            // Stop, so the recorded result describes the state after the undo point has closed.
            Verify(); Point("feature_verified");
            job.BeginCommit(); Stop();
            var (bodyRef, after, parameterId) = Verify();
            var sourceRef = new EntityRef(args.BridgeId, args.DocumentId, edit.Handles[0]);
            // A different handle means the rebuild replaced the entity, and the payload then lists
            // the source as removed and the body as added.
            var replaced = sourceRef.handle != bodyRef.handle;
            var change = new ModelEdgeFeatureChange(sourceRef, bodyRef, binding.Body.ID.ToString(), featureId.ToString(),
                parameterId.ToString(), edit.Kind, selected.Select(i => i.ToString()).ToArray(), edit.Size,
                binding.Before.Volume, after.Volume, replaced);
            // Builds the positional payload, which includes the change record and the rollback
            // status not_guaranteed.
            ModifiedEntities Payload(string status) => new(args.OperationId, status, false, [bodyRef], replaced ? [sourceRef] : [], replaced ? [bodyRef] : [],
                [], "not_guaranteed", null, null, null, null, null, null, null, null, null, null, null, [change],
                null, null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null);
            var result = Result.Ok(job.OriginalRequestId, Payload("committed"), context,
                [RollbackWarning,
                 "MODEL_EDGE_FEATURE_APPENDED: Refresh model history, edge inventory, variables and drawing " +
                 "views. Native rebuild can update dependents; verify the engineering model visually."]);
            result = ModelViewFollowers.WithWarnings(result, binding.Views);
            // Once the commit is recorded, any later exception returns the committed result
            // instead of an error.
            job.RecordCommit(result); Point("commit_recorded");
            return result;
        }
        catch (Exception error)
        {
            // If a result was already recorded, that result is returned unchanged.
            var committed = job.CommittedResult;
            if (committed is not null) return committed;
            Exception? stopError = null;
            // A failure to stop the undo point is kept and reported instead of hiding the original
            // error, and it also makes the outcome unknown.
            try { Stop(); } catch (Exception ex) { stopError = ex; }
            var unknown = owned || stopError != null;
            // The cause code is kept in the details even when the outcome is reported as unknown.
            var code = error is DomainException d ? d.Error.code : error is OperationCanceledException ? "CANCELLED" :
                "MODEL_EDGE_FEATURE_FAILED";
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code, unknown
                ? "Native edge feature result is unverified; partial history may remain. Inspect this model and refresh its history before another dependent edit."
                : "Native edge feature did not start.", unknown ? "unknown" : "not_started", context,
                new { cause = code, stage, message = error.Message,
                    feature_id = featureId.ToString(), body_mc_id = binding?.Body.ID.ToString(),
                    cleanup_error = stopError?.Message }) with
            { warnings = [RollbackWarning] };
        }
    }

    /// <summary>
    /// Returns null only when the property exists but is not an array; GetProperty throws if the
    /// property is missing.
    /// </summary>
    internal static double[]? ReadVector(JsonElement edge, string name)
    {
        var a = edge.GetProperty(name);
        return a.ValueKind != JsonValueKind.Array ? null : a.EnumerateArray().Select(v => v.GetDouble()).ToArray();
    }

    /// <summary>
    /// Uses an absolute tolerance of 1e-6 below magnitude 1 and a relative one above it; for
    /// example, 1000 and 1000.0009 differ by 9e-4, which is within the 1e-3 tolerance, so they
    /// count as close.
    /// </summary>
    internal static bool Close(double a, double b) => Math.Abs(a - b) <= 1e-6 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));

    /// <summary>
    /// Pairs elements by position, so only the length the two arrays share is compared.
    /// </summary>
    internal static bool CloseAll(double[] a, double[] b) => a.Zip(b).All(p => Close(p.First, p.Second));

    /// <summary>
    /// Holds everything Resolve established, so that Execute and Verify work from one consistent
    /// snapshot taken before the change.
    /// </summary>
    private sealed record Binding(Mc3dSolid Body, ObjectId Source, string Layer, McObjectId[] Contents,
        JsonElement Topology, ModelFeatureOracle.Metrics Before, HashSet<ObjectId> Inventory, ModelViewFollowers.Snapshot Views);
}
