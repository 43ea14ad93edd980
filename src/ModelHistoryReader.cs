/*
 * Reads the modelling history of selected solid parts. It first checks each requested DWG handle
 * against the database and Model Space, then maps each one into the active MultiCAD document as an
 * Mc3dSolid. It walks the part's contents in the order MultiCAD returns them and emits one node
 * per entry, with its type, status, direct dependencies and feature parameters. Entries that are
 * not history items are backed by verified sketch or projection bindings, or else they get a
 * failure reason that clears the body's complete flag. With profile editing on, extra readers run
 * after all bodies are read. Their observations and the deduplicated native history notices come
 * back as warnings in a HistoryOutcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Stateless. Every collection lives inside one ReadMultiCad call, so separate calls share nothing.
/// </summary>
internal static class ModelHistoryReader
{
    /// <summary>
    /// Runs as a gate before any MultiCAD work: every handle must pass every check, so one bad
    /// handle fails the whole request and no body is read.
    /// </summary>
    public static object Read(Arguments args, DocumentState state, Transaction transaction, ObjectId modelId, string instance, System.Threading.CancellationToken cancellationToken, Action? cancel = null, bool includeProfileEditing = false)
    {
        // Only looks at assemblies already loaded in the AppDomain and never loads them; names are
        // compared case-insensitively.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!assemblies.Contains("mapimgd") || !assemblies.Contains("MapiBaseTypes"))
            throw new DomainException("CAPABILITY_UNAVAILABLE", "MultiCAD runtime is not already loaded in this nanoCAD session.");
        // Checks run in a fixed order (found, not erased, top-level entity), so an erased handle
        // reports OBJECT_ERASED and never OUT_OF_SCOPE.
        foreach (var handle in args.Handles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Handles are hex text; the ulong is reinterpreted as long with unchecked, so
            // "FFFFFFFFFFFFFFFF" becomes -1 instead of overflowing.
            var raw = ulong.Parse(handle, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            // A failed lookup, a null id and an invalid id all collapse into the same
            // OBJECT_NOT_FOUND error.
            if (!state.Document.Database.TryGetObjectId(new Handle(unchecked((long)raw)), out var id) || id.IsNull || !id.IsValid)
                throw new DomainException("OBJECT_NOT_FOUND", "History source handle was not found.");
            if (id.IsErased || id.IsEffectivelyErased)
                throw new DomainException("OBJECT_ERASED", "History source was erased.");
            // Non-entities and entities owned by anything other than modelId, such as block
            // contents, are rejected.
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity || entity.OwnerId != modelId)
                throw new DomainException("OUT_OF_SCOPE", "History inspection requires top-level Model Space entities.");
        }
        // Only reached once every handle has passed; the body walk below parses the same handles
        // again for the MultiCAD side.
        return ReadMultiCad(args, state, transaction, instance, cancellationToken, cancel, includeProfileEditing);
    }

    /// <summary>
    /// NoInlining keeps this method a separate JIT unit, so the MultiCAD types it uses are resolved
    /// only when it is first called, after Read's assembly check has passed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static object ReadMultiCad(Arguments args, DocumentState state, Transaction transaction, string instance, System.Threading.CancellationToken cancellationToken, Action? cancel, bool includeProfileEditing)
    {
        // Shared cancellation point handed to every helper: the optional cancel callback runs
        // first, then the token is checked.
        void Checkpoint() { cancel?.Invoke(); cancellationToken.ThrowIfCancellationRequested(); }
        var currentDocument = McDocument.ActiveDocument;
        // Only a saved, named drawing qualifies; both paths are normalised with GetFullPath and
        // compared case-insensitively, so the MultiCAD view and the DWG view must be the same
        // file.
        if (currentDocument is null || !state.Document.IsNamedDrawing || !string.Equals(System.IO.Path.GetFullPath(currentDocument.Path), System.IO.Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase))
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "MultiCAD active document does not match the requested named DWG.");
        var bodies = new List<object>();
        // Every node and every distinct notice is charged to this budget, which also receives
        // Checkpoint.
        var byteBudget = new ModelInventoryBudget(Checkpoint);
        var historyNotices = new List<string>();
        // Ordinal dedup set used by Notice, so the same notice text raised by several nodes is
        // recorded once.
        var distinctNotices = new HashSet<string>(StringComparer.Ordinal);
        // Requested sketch ids, compared case-insensitively; a null list means no sketches were
        // requested.
        var selectedSketchIds = new HashSet<string>(args.SketchGeometryIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Filled as each requested sketch is actually found in a body; compared with
        // selectedSketchIds once all bodies are walked.
        var selectedSketchObjectIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var handleText in args.Handles)
        {
            Checkpoint();
            var dwgHandle = ulong.Parse(handleText, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            // Converts the DWG handle into a MultiCAD id scoped to the active document's ID.
            var bodyId = McObjectId.FromHandle(unchecked((long)dwgHandle), currentDocument.ID);
            if (bodyId.IsNull) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "DWG handle could not be mapped to this MultiCAD document.");
            var body = bodyId.GetObjectOfType<Mc3dSolid>() ?? throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Source is not a MultiCAD Mc3dSolid.");
            // Rejects a lookup that resolved to a different object than the id that was asked for.
            if (body.ID != bodyId) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "MultiCAD lookup returned a different object identity.");
            // A null result means the contents could not be read and is kept apart from an empty
            // list.
            var ids = ModelInventoryBudget.History(body, Checkpoint);
            Checkpoint();
            // Null aborts the request; an empty list passes and yields a body with no nodes and
            // complete still true.
            if (ids is null) throw new DomainException("HISTORY_UNAVAILABLE", "MultiCAD did not return the part contents; no empty-history claim is made.");
            var nodes = new List<object>();
            var complete = true;
            // Keyed by the node id string: Details holds verified bindings, Failures holds
            // per-node failure reasons.
            var sketchBindings = NativePathSources.Inspect(ids, Checkpoint);
            ProjectedHistorySources.Source[] projectedSources = Array.Empty<ProjectedHistorySources.Source>();
            string? projectedSourceFailure = null;
            // A projected-source failure is captured instead of thrown, so the other nodes are
            // still reported; its "code: message" text becomes the reason for any entry that
            // nothing else resolves.
            try { projectedSources = ProjectedHistorySources.Read(body, ids.ToArray(), state, transaction, Checkpoint); }
            catch (DomainException error) { projectedSourceFailure = error.Error.code + ": " + error.Message; }
            // Case-insensitive lookup matching how node ids are formatted with ToString.
            var projectedSourcesById = projectedSources.ToDictionary(source => source.id, StringComparer.OrdinalIgnoreCase);
            foreach (var nodeId in ids)
            {
                Checkpoint();
                var node = nodeId.GetObjectOfType<HistoryItem>();
                // Entries that are not HistoryItems still become nodes, so the list mirrors the
                // full part contents.
                if (node is null)
                {
                    var found = sketchBindings.Details.TryGetValue(nodeId.ToString(), out var sketchBinding);
                    // Sketch bindings take precedence; a projected source is only used when no
                    // sketch binding exists for this id.
                    if (!found && projectedSourcesById.TryGetValue(nodeId.ToString(), out var discovered))
                    {
                        found = true;
                        sketchBinding = new
                        {
                            kind = "projected_source",
                            id = discovered.id,
                            handle = discovered.handle,
                            projection_ids = discovered.projection_ids,
                            revolution_axis_ids = discovered.revolution_axis_ids,
                            rotation_anchor_ids = discovered.rotation_anchor_ids,
                            verification = "current_native_identity_and_projection_owner"
                        };
                    }
                    // An explicit binding failure wins even when a binding was found. Otherwise an
                    // unresolved entry takes projectedSourceFailure or the generic reason, and a
                    // resolved one gets null. Example: no binding, no projected source, no
                    // captured failure gives "not_a_history_item_or_verified_source".
                    var failure = sketchBindings.Failures.TryGetValue(nodeId.ToString(), out var observedFailure) ? observedFailure : !found ? projectedSourceFailure ?? "not_a_history_item_or_verified_source" : null;
                    if (failure is not null) complete = false;
                    // History-only fields are filled with typed nulls so every node serialises
                    // with the same shape.
                    nodes.Add(new { mc_id = nodeId.ToString(), runtime_type = nodeId.QueryObjectType()?.FullName ?? "Unknown", name = (string?)null, status = (string?)null, suppressed = (bool?)null, host_solid_id = (string?)null, native_order_before_id = (string?)null, dependencies = Array.Empty<string>(), parameters = sketchBinding, detail_unavailable_reason = failure });
                    byteBudget.Add(nodes[^1]);
                    continue;
                }
                // Native status notices are only collected in profile-editing mode and go through
                // Notice for dedup and budgeting.
                if (includeProfileEditing) ReadNativeHistoryNotices(node, handleText, bodyId, nodeId, Checkpoint, Notice);
                // Direct dependencies only; a null list aborts the request instead of being
                // reported as an item with no dependencies.
                var dependencies = node.GetDependsOn(recursive: false, forWrite: false) ?? throw new DomainException("HISTORY_UNAVAILABLE", "MultiCAD did not return dependencies for a history item.");
                object? sketch = null;
                // A requested sketch must be a PlanarSketch with the same id and must be hosted by
                // this body. Anything else throws OUT_OF_SCOPE and fails the whole request.
                if (selectedSketchIds.Contains(nodeId.ToString()))
                {
                    var planarSketch = nodeId.GetObjectOfType<PlanarSketch>();
                    if (planarSketch is null || planarSketch.ID != nodeId || node.HostSolidID != bodyId) throw new DomainException("OUT_OF_SCOPE", "Selected sketch must belong to the requested body's current history.");
                    sketch = SketchGeometryReader.Read(planarSketch, Checkpoint);
                    selectedSketchObjectIds.Add(nodeId.ToString());
                }
                // Profile state is only read when this node is not a requested sketch, so sketch
                // geometry takes precedence.
                var profile = includeProfileEditing ? nodeId.GetObjectOfType<SketchProfile>() : null;
                if (sketch is null && profile is not null) sketch = ModelProfileLifecycleState.Read(profile, body, state, transaction, Checkpoint);
                var extrude = nodeId.GetObjectOfType<ExtrudeFeature>();
                // Precedence is sketch or profile first, then extrusion. Finite throws
                // INVALID_GEOMETRY on NaN or infinity, so one bad parameter fails the request.
                // Distances are in drawing units and angles in radians.
                object? feature = sketch ?? (extrude is null ? null : new { kind = "extrusion", profile_id = Id(extrude.ProfileID), part_operation = extrude.PartOperation.ToString(), extent = extrude.Extent.ToString(), profile_rebind = includeProfileEditing ? ModelProfileRebindReader.Describe(extrude) : null, native_order_before_id = Id(extrude.OrderObjBefore), terminal = ModelExtrusionExtentEditor.Read(extrude), direction = extrude.Direction.ToString(), distance = Finite(extrude.Distance), taper_angle = Finite(extrude.Angle), extent2 = extrude.Extent2.ToString(), distance2 = Finite(extrude.Distance2), taper_angle2 = Finite(extrude.Angle2), distance_variable_id = Id(extrude.DistanceParamVarID), taper_angle_variable_id = Id(extrude.TaperAngleParamVarID), distance2_variable_id = Id(extrude.Distance2ParamVarID), taper_angle2_variable_id = Id(extrude.TaperAngle2ParamVarID), distance_unit = "drawing_units", angle_unit = "radians" });
                // Fallback order is shell, then rectangular pattern, then revolution, then
                // projection, then the helper chain, where the first non-null result wins and all
                // null leaves parameters null.
                if (feature is null)
                {
                    var revolution = nodeId.GetObjectOfType<RevolveFeature>();
                    var projection = nodeId.GetObjectOfType<ProjectionSketchEnt>();
                    var pattern = nodeId.GetObjectOfType<RectangularPatternFeature>();
                    var shell = nodeId.GetObjectOfType<ThicknessFeature>();
                    // A null suppression list is reported as empty with
                    // suppressed_elements_complete false, so "none suppressed" is not claimed.
                    var patternSuppressed = pattern?.GetSuppressedElementsIndices();
                    // Directions are read by index 0 and 1; direction_bindings_complete is true
                    // only when both reads return a value.
                    var firstDirection = pattern is null ? null : NativePatternObservation.TryRead(pattern, 0);
                    var secondDirection = pattern is null ? null : NativePatternObservation.TryRead(pattern, 1);
                    // A null OutFaces becomes an empty array flagged open_faces_complete false;
                    // thickness is read with McObjectId.Null as the face argument.
                    feature = shell is not null
                        ? new { kind = "shell", surface_id = Id(shell.SurfaceId), direction = shell.Direction.ToString(), open_face_ids = (shell.OutFaces ?? new List<McObjectId>()).Select(face => face.ToString()).ToArray(), open_faces_complete = shell.OutFaces is not null, host_feature_id = Id(shell.HostFeatureID), thickness = Finite(shell.GetFaceThickness(McObjectId.Null)), thickness_unit = "drawing_units" }
                        : pattern is not null
                            ? new
                            {
                                kind = "rectangular_pattern",
                                native_source_item_ids = Enumerable.Range(0, pattern.SourceItemsCount).Select(index =>
                                {
                                    // Checked once per source item, so a pattern with many sources
                                    // stays cancellable.
                                    Checkpoint();
                                    return Id(pattern.GetSourceItemFeature(index));
                                }).ToArray(),
                                source_history_feature_id = ModelPatternSources.LegacySource(pattern, ids.ToArray(), Checkpoint),
                                count_x = pattern.SizeX,
                                count_y = pattern.SizeY,
                                step_x = Finite(pattern.DistancesX),
                                step_y = Finite(pattern.DistancesY),
                                count_x_variable_id = Id(pattern.SizeXParamVarID),
                                count_y_variable_id = Id(pattern.SizeYParamVarID),
                                step_x_variable_id = Id(pattern.DistancesXParamVarID),
                                step_y_variable_id = Id(pattern.DistancesYParamVarID),
                                direction_x = firstDirection,
                                direction_y = secondDirection,
                                direction_bindings_complete = firstDirection is not null && secondDirection is not null,
                                source_items_count = pattern.SourceItemsCount,
                                source_items_complete = true,
                                has_sub_feature_items = pattern.HasSubFeatureItems,
                                suppressed_elements = (patternSuppressed ?? new List<ArrayElementIndex>()).Select(index => { Checkpoint(); return new[] { index.Index1, index.Index2 }; }).ToArray(),
                                suppressed_elements_complete = patternSuppressed is not null
                            }
                            : revolution is not null
                                ? new { kind = "revolution", profile_id = Id(revolution.ProfileID), axis_object_id = Id(revolution.Axis.ID), part_operation = revolution.PartOperation.ToString(), full_turn = revolution.IsFull, extent = revolution.Extent.ToString(), extent2 = revolution.Extent2.ToString(), terminal = ModelRevolutionTerminationReader.Read(revolution), direction = revolution.Direction.ToString(), angle = Finite(revolution.Angle), angle2 = Finite(revolution.Angle2), angle_unit = "radians", angle_variable_id = Id(revolution.RotationAngleParamVarID), angle2_variable_id = Id(revolution.RotationAngle2ParamVarID) }
                                : projection is not null
                                    ? new { kind = "projection", source_object_id = Id(projection.SrcObjectID), host_sketch_id = Id(projection.HostSketchID), planar_object_id = Id(projection.PlanarObjectID) }
                                    : ModelManufacturingHistory.Parameters(nodeId, Checkpoint) ?? ModelEdgeFeatureHistory.Parameters(nodeId) ?? ModelPlacementHistory.Parameters(nodeId) ?? SheetMetalHistory.Read(nodeId, bodyId);
                }
                // Binding failures can also be recorded for real history items; any such reason
                // marks the body incomplete.
                var bindingFailure = sketchBindings.Failures.TryGetValue(nodeId.ToString(), out var recordedFailure) ? recordedFailure : null;
                if (bindingFailure is not null) complete = false;
                // runtime_type falls back to the CLR type of the HistoryItem wrapper when MultiCAD
                // reports no type.
                nodes.Add(new { mc_id = nodeId.ToString(), runtime_type = nodeId.QueryObjectType()?.FullName ?? node.GetType().FullName, name = Limit(node.Name), status = node.Status.ToString(), suppressed = node.IsSuppressed, host_solid_id = Id(node.HostSolidID), native_order_before_id = Id(node.OrderObjBefore), dependencies = dependencies.Select(x => x.ToString()).ToArray(), parameters = feature, detail_unavailable_reason = bindingFailure });
                byteBudget.Add(nodes[^1]);
            }
            // Edit routes are derived from the finished node list of this body only.
            bodies.Add(new { @ref = new EntityRef(instance, state.Id, handleText), mc_id = bodyId.ToString(), mc_document_id = currentDocument.ID.ToString(), last_item_id = Id(body.LastPartItemID), complete, nodes, edit_routes = ModelEditRoutes.Describe(nodes) });
        }
        Checkpoint();
        // Validate selected sketch ownership before any result can be
        // accepted.
        if (!selectedSketchIds.SetEquals(selectedSketchObjectIds))
            throw new DomainException("OUT_OF_SCOPE", "One or more selected sketches are absent from the requested bodies' current history.");
        // Document-wide readers run only after every body, and the selected-sketch check, have
        // succeeded. Each one needs profile editing plus its own include flag or a non-empty id
        // list.
        var profileDiscovery = includeProfileEditing && (args.IncludeDocumentProfiles || (args.ModelProfileIds is { Length: > 0 })) ? ModelProfileDiscovery.Read(state, transaction, Checkpoint, args.IncludeDocumentProfiles, args.DocumentProfileCursor, args.ModelProfileIds, args.Handles) : null;
        var sketchDiscovery = includeProfileEditing && (args.IncludeDocumentSketches || (args.ModelSketchIds is { Length: > 0 })) ? ModelSketchLifecycleReader.Read(state, transaction, Checkpoint, args.IncludeDocumentSketches, args.DocumentSketchCursor, args.ModelSketchIds, args.Handles, instance) : null;
        // These per-id readers take args.Handles.Single(), so they need exactly one requested
        // handle; Single throws otherwise.
        var profileElements = includeProfileEditing && args.ModelProfileElementIds is { Length: > 0 }
            ? ModelProfileElementsWriter.Read(args.Handles.Single(), args.ModelProfileElementIds, args, state, transaction, Checkpoint)
            : null;
        var profileRegions = includeProfileEditing && args.ModelProfileRegionIds is { Length: > 0 }
            ? ModelProfileRegionsWriter.Read(args.Handles.Single(), args.ModelProfileRegionIds, args, state, transaction, Checkpoint)
            : null;
        var extrusionExtents = includeProfileEditing && args.ModelExtrusionExtentIds is { Length: > 0 }
            ? ModelExtrusionExtentsReader.Read(args.Handles.Single(), args.ModelExtrusionExtentIds, args, state, transaction, Checkpoint)
            : null;
        var datumDiscovery = includeProfileEditing && (args.IncludeDocumentDatumPlanes || (args.ModelDatumPlaneIds is { Length: > 0 })) ? ModelDatumPlaneReader.Read(state, transaction, Checkpoint, args.IncludeDocumentDatumPlanes, args.DocumentDatumCursor, args.ModelDatumPlaneIds, args.Handles) : null;
        // The exact inspect route is deliberately independent of the
        // document-wide profile or datum inventories.
        var parameterEdits = includeProfileEditing && args.SketchConstraintParameterIds is { Length: > 0 }
            ? ModelSketchConstraintParameterReader.Read(args, state, transaction, Checkpoint)
            : null;
        // Runs only with profile editing and a non-empty ModelFeatureDeletionIds list; it receives
        // the full args and no single handle.
        var featureDeletions = includeProfileEditing && args.ModelFeatureDeletionIds is { Length: > 0 }
            ? ModelFeatureDeletionReader.Read(args, state, transaction, Checkpoint)
            : null;
        var datumRevisions = includeProfileEditing && args.ModelDatumPlaneRevisionIds is { Length: > 0 }
            ? ModelDatumPlaneRevisionReader.Read(args.Handles.Single(), args.ModelDatumPlaneRevisionIds, args, state, transaction, Checkpoint)
            : null;
        // When no extra reader ran, the plain history shape is returned without the extra
        // inventory fields.
        if (profileDiscovery is null && sketchDiscovery is null && profileElements is null && profileRegions is null && extrusionExtents is null && datumDiscovery is null && datumRevisions is null && featureDeletions is null && parameterEdits is null)
        {
            object legacy = new
            {
                identity_scope = "bridge_document_revision_no_persistent_face_identity",
                graph_scope = "part_contents_and_direct_dependencies_no_recursive_closure_or_order_claim",
                items = bodies,
            };
            // In profile-editing mode the collected native notices still come back, wrapped in a
            // HistoryOutcome.
            return includeProfileEditing ? new ModelSketchConstraintObservation.HistoryOutcome(legacy, historyNotices.ToArray()) : legacy;
        }
        object result = new
        {
            identity_scope = "bridge_document_revision_no_persistent_face_identity",
            graph_scope = "part_contents_and_direct_dependencies_no_recursive_closure_or_order_claim",
            items = bodies,
            document_sketch_inventory = sketchDiscovery?.Inventory,
            document_sketches = sketchDiscovery?.Sketches ?? Array.Empty<ModelSketchRead>(),
            document_profile_inventory = profileDiscovery?.Inventory,
            document_profiles = profileDiscovery?.Profiles ?? Array.Empty<ModelProfileRead>(),
            profile_regions = profileRegions ?? Array.Empty<ModelProfileRegionsRead>(),
            profile_elements = profileElements ?? Array.Empty<ModelProfileElementsRead>(),
            extrusion_extents = extrusionExtents ?? Array.Empty<ModelExtrusionExtentsRead>(),
            document_datum_plane_inventory = datumDiscovery?.Inventory,
            datum_planes = datumDiscovery?.Planes ?? Array.Empty<ModelDatumPlaneRead>(),
            datum_plane_revisions = datumRevisions ?? Array.Empty<ModelDatumPlaneRevisionRead>(),
            feature_deletions = featureDeletions ?? Array.Empty<ModelFeatureDeletionRead>(),
            sketch_constraint_parameter_edits = parameterEdits ?? Array.Empty<ModelSketchConstraintParameterRead>(),
        };
        // Warnings are built from the constraint observations of extrusion extents (several per
        // read), profile regions and profile elements (one per read).
        var extentWarnings = ModelSketchConstraintObservation.Warnings((extrusionExtents ?? Array.Empty<ModelExtrusionExtentsRead>()).SelectMany(value => value.constraint_observations).Concat((profileRegions ?? Array.Empty<ModelProfileRegionsRead>()).Select(value => value.constraint_observation)).Concat((profileElements ?? Array.Empty<ModelProfileElementsRead>()).Select(value => value.constraint_observation)));
        // Extent, assoc-manager and history-notice warnings are merged and deduplicated by ordinal
        // comparison, keeping the first occurrence in that order.
        var warnings = extentWarnings.Concat(NativeAssocManagerObservation.Warnings((extrusionExtents ?? Array.Empty<ModelExtrusionExtentsRead>()).SelectMany(value => value.owned_metadata_observations))).Concat(historyNotices).Distinct(StringComparer.Ordinal).ToArray();
        return new ModelSketchConstraintObservation.HistoryOutcome(result, warnings);

        // Local helper used by ReadNativeHistoryNotices; it captures distinctNotices, byteBudget
        // and historyNotices from the enclosing call.
        void Notice(string value)
        {
            Checkpoint();
            // Only the first occurrence of a notice text is charged to the budget and added to the
            // list.
            if (distinctNotices.Add(value)) { byteBudget.Add(value); historyNotices.Add(value); }
        }
    }

    /// <summary>
    /// Turns one history item's native status records into notice strings, so a failure here is
    /// reported instead of aborting the read.
    /// </summary>
    private static void ReadNativeHistoryNotices(HistoryItem node, string handle, McObjectId partId, McObjectId nodeId, Action checkpoint, Action<string> notice)
    {
        // Prefix added to every notice so it can be traced back to its part handle, part id and
        // node id.
        var owner = $"part_handle={handle}; part_id={Id(partId)}; node_id={Id(nodeId)}";
        try
        {
            checkpoint();
            var status = node.StatusInfo;
            // A null StatusInfo is reported as unavailable, but a null Records list returns
            // silently with no notice.
            if (status is null)
            {
                notice($"NATIVE_HISTORY_NOTICES_UNAVAILABLE: {owner}; native_status_info=null");
                return;
            }
            var records = status.Records;
            if (records is null) return;
            for (var index = 0; index < records.Count; index++)
            {
                checkpoint();
                var record = records[index];
                // A null record is reported with its index and the remaining records are still
                // read.
                if (record is null) { notice($"NATIVE_HISTORY_NOTICES_UNAVAILABLE: {owner}; record_index={index}; native_record=null"); continue; }
                // Severity is written both as its enum name and as its integer value.
                notice($"NATIVE_HISTORY_NOTICE: {owner}; severity={record.Severity}({(int)record.Severity}); description={record.Description}");
            }
        }
        catch (Exception error) when (error is not OperationCanceledException and not DomainException and not OutOfMemoryException)
        {
            // Cancellation, DomainException and out-of-memory errors still propagate; any other
            // failure becomes one unavailable notice naming only the exception type.
            notice("NATIVE_HISTORY_NOTICES_UNAVAILABLE: " + owner + "; error_type=" + error.GetType().Name);
        }
    }
    private static string? Limit(string text) => text;
    /// <summary>
    /// Lets finite values through unchanged; NaN and both infinities throw INVALID_GEOMETRY.
    /// </summary>
    private static double Finite(double value) => double.IsFinite(value) ? value : throw new DomainException("INVALID_GEOMETRY", "Non-finite feature parameter.");

    /// <summary>
    /// Turns a null MultiCAD id into a JSON null instead of the id's string form.
    /// </summary>
    internal static string? Id(McObjectId id) => id.IsNull ? null : id.ToString();
}
