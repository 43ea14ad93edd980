/*
 * Creates a front drawing view of the scoped Model sources on one Paper sheet, then derives any
 * top, side or isometric child views from it. Execute prepares the scope, opens an undo point,
 * builds and registers each view, and reads everything back through Terminal. The readback runs
 * twice: once before commit, only to check the response size, and again after the undo point
 * closes, to build the returned result. Register and Resident make sure each fresh view has
 * exactly one representation, in the requested layout. Any failure after the undo point starts is
 * reported as an unknown outcome rather than not started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

internal static partial class PaperDrawingViewWriter {
    /// <summary>
    /// One requested view: the suffix for its name, its native direction, and its sheet XY origin.
    /// </summary>
    internal sealed record Placement(string Name, DrawingView.ViewDirectionType Direction, Point2 Origin);

    /// <summary>
    /// Front always comes first, then the optional Top, then the projected views in request order.
    /// Terminal pairs placements[i] with views[i], so this order must match the creation loop.
    /// Example: a TopOrigin plus one "left" entry gives [Front, Top, Left]. Any other direction
    /// string throws INVALID_ARGUMENT before anything is created.
    /// </summary>
    internal static Placement[] Placements(CreateDrawingViewsEdit spec) {
        var result = new List<Placement> { new("Front", DrawingView.ViewDirectionType.Front, spec.FrontOrigin) };
        if (spec.TopOrigin is { } top) result.Add(new("Top", DrawingView.ViewDirectionType.Top, top));
        foreach (var view in spec.ProjectedViews) {
            var item = view.Direction switch {
                "bottom" => ("Bottom", DrawingView.ViewDirectionType.Bottom),
                "left" => ("Left", DrawingView.ViewDirectionType.Left),
                "right" => ("Right", DrawingView.ViewDirectionType.Right),
                "iso_top_left" => ("IsoTopLeft", DrawingView.ViewDirectionType.IsoTopLeft),
                "iso_top_right" => ("IsoTopRight", DrawingView.ViewDirectionType.IsoTopRight),
                "iso_bottom_left" => ("IsoBottomLeft", DrawingView.ViewDirectionType.IsoBottomLeft),
                "iso_bottom_right" => ("IsoBottomRight", DrawingView.ViewDirectionType.IsoBottomRight),
                _ => throw new DomainException("INVALID_ARGUMENT",
                    "Unsupported native child direction.", false, null)
            };
            result.Add(new(item.Item1, item.Item2, view.Origin));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Sheet placement plane at Z 0 with world X and Y axes; Terminal later requires the origin's Z
    /// to stay within 1e-8 of zero.
    /// </summary>
    private static Plane3d Place(Point2 point) => new(new(point.X, point.Y, 0), Vector3d.XAxis, Vector3d.YAxis);
    /// <summary>
    /// With no requested projection plane, the plane is built from the world origin and the X axis.
    /// Otherwise it is copied from the request's origin and its two axes.
    /// </summary>
    private static Plane3d Projection(CreateDrawingViewsEdit spec) => spec.ProjectionPlane is not { } plane
        ? new(Point3d.Origin, Vector3d.XAxis)
        : new(new(plane.Origin.X, plane.Origin.Y, plane.Origin.Z),
            new(plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z),
            new(plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z));

    /// <summary>
    /// Scans every layout's block table record for entities whose handle maps to this view's
    /// McObjectId, skipping ids that Gone reports. Each match must be owned by that record in this
    /// database and have the host runtime type ImpCurve. Returns false when there is no match. More
    /// than one match is rejected, and a single match must sit in the scope's space and layout.
    /// cancel runs per layout and per entity, so a long scan can stop early.
    /// </summary>
    private static bool Resident(DrawingView view, PaperDrawingViewScope.Scope scope, DocumentState state,
        Action cancel) {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        var layouts = (DBDictionary)tx.GetObject(state.Document.Database.LayoutDictionaryId, OpenMode.ForRead);
        var hits = new List<(ObjectId Entity, ObjectId Owner, ObjectId Layout)>();
        foreach (DBDictionaryEntry entry in layouts) {
            cancel();
            var layout = (Layout)tx.GetObject(entry.Value, OpenMode.ForRead);
            var record = (BlockTableRecord)tx.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
            foreach (var id in record) {
                cancel();
                if (CadDrawingViewEditState.Gone(id)
                    || McObjectId.FromHandle(id.Handle.Value, scope.Lookup.ID) != view.ID) continue;
                var entity = tx.GetObject(id, OpenMode.ForRead) as Entity;
                PaperDrawingViewScope.Need(entity != null && entity.Database == state.Document.Database
                        && entity.OwnerId == record.ObjectId
                        // Independent host identity, not the plug-in-authored textual type claim.
                        && entity.GetType().FullName == "Teigha.DatabaseServices.ImpCurve",
                    "Fresh native view has an invalid resident representation.", "OBJECT_IDENTITY_MISMATCH");
                hits.Add((id, record.ObjectId, layout.ObjectId));
            }
        }
        PaperDrawingViewScope.Need(hits.Count <= 1,
            "Fresh native view has multiple physical representations.", "OBJECT_IDENTITY_MISMATCH");
        if (hits.Count == 0) return false;
        PaperDrawingViewScope.Need(hits[0].Owner == scope.Space && hits[0].Layout == scope.Layout
                && view.DbEntity.DocumentID == scope.Sheet.ID && view.DbEntity.Document.ID == scope.Sheet.ID,
            "Native factory placed a fresh view in another layout or native document.",
            "OBJECT_IDENTITY_MISMATCH");
        return true;
    }

    /// <summary>
    /// Must run right after the view is constructed, before its properties are set. It rejects a
    /// null id, an id already present in the pre-edit snapshot, or one already created in this run.
    /// A view not yet resident is added to the sheet and must then become resident. The final check
    /// also inserts the id into created, so a duplicate fails here; because of short-circuiting,
    /// the id is added only when the earlier conditions hold.
    /// </summary>
    private static void Register(DrawingView view, PaperDrawingViewScope.Scope scope, DocumentState state,
        HashSet<McObjectId> created, Action cancel) {
        cancel();
        var old = view.ID;
        PaperDrawingViewScope.Need(!old.IsNull && scope.Before.Views.All(item => item.Id != old)
                && !created.Contains(old),
            "Native factory returned an existing/duplicate/null view identity.",
            "OBJECT_IDENTITY_MISMATCH");
        var db = view.DbEntity;
        PaperDrawingViewScope.Need(db is not null
                && (db.DocumentID.IsNull || db.DocumentID == scope.Sheet.ID),
            "Fresh native view has foreign document affinity.", "OBJECT_IDENTITY_MISMATCH");
        // A factory-made child may already be resident; only a view without a representation is
        // added to the document.
        if (!Resident(view, scope, state, cancel)) {
            PaperDrawingViewScope.Need(McObjectManager.Add2Document(db, scope.Sheet),
                "Native registration in the exact Paper sheet was rejected.", "NATIVE_INSERT_FAILED");
            PaperDrawingViewScope.Need(Resident(view, scope, state, cancel),
                "Native registration supplied no unique exact Paper representation.",
                "OBJECT_IDENTITY_MISMATCH");
        }
        PaperDrawingViewScope.Need(view.ID == old && view.DbEntity.DocumentID == scope.Sheet.ID
            && view.DbEntity.Document.ID == scope.Sheet.ID && created.Add(old),
            "New native view registration changed identity or acquired another document.",
            "OBJECT_IDENTITY_MISMATCH");
    }

    /// <summary>
    /// Classifies the native projection inventory into a status string and never treats a missing
    /// getter as failure. For example, a NotSupportedException gives
    /// "native_projection_getter_not_supported", and a non-empty list gives
    /// "..._rendered_image_pending".
    /// </summary>
    private static string? Geometry(DrawingView view, Action cancel) {
        cancel();
        List<EntityGeometry>? snapshot = null;
        string? status = null;
        try { snapshot = view.GetViewGeometry(true, 0); }
        catch (NotSupportedException) { cancel(); status = "native_projection_getter_not_supported"; }
        catch (NotImplementedException) { cancel(); status = "native_projection_getter_not_implemented"; }
        status ??= snapshot is null ? "native_projection_inventory_null"
            : snapshot.Count == 0 ? "native_projection_empty"
            : "native_projection_elements_observed_rendered_image_pending";
        var failures = new List<Exception>();
        // Each distinct wrapper, compared by reference, is disposed once. Every disposal is
        // attempted, and any failures are then raised together.
        if (snapshot is not null) foreach (var item in snapshot.Distinct(ReferenceEqualityComparer.Instance)) {
            if (item is not IDisposable disposable) continue;
            try { disposable.Dispose(); } catch (Exception ex) { failures.Add(ex); }
        }
        if (failures.Count > 0) throw new AggregateException("Paper projection wrapper cleanup failed.", failures);
        cancel(); return status;
    }

    private static bool Same(JsonElement left, JsonElement right) => ModelParameterSnapshot.Equivalent(left, right);

    /// <summary>
    /// Both planes are serialised to the wire shape and compared component by component across
    /// origin, axis_u, axis_v and normal, with an absolute tolerance of 1e-8. Example: origins
    /// whose X values differ by 2e-8 make it return false.
    /// </summary>
    private static bool RequestedPlane(Plane3d actual, Plane3d requested) {
        var a = Wire.Element(CadDrawingViewEditState.Plane(actual));
        var b = Wire.Element(CadDrawingViewEditState.Plane(requested));
        foreach (var field in new[] { "origin", "axis_u", "axis_v", "normal" })
            for (var i = 0; i < 3; i++)
                if (Math.Abs(a.GetProperty(field)[i].GetDouble() - b.GetProperty(field)[i].GetDouble()) > 1e-8)
                    return false;
        return true;
    }

    /// <summary>
    /// Order matters here: the scope is prepared, placements are parsed, the scope is re-checked,
    /// and only then does the undo point start. Errors before that point report "not_started" with
    /// their own code.
    /// </summary>
    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job,
        ReadContext context, JsonLog log) {
        McUndoPoint? tracker = null; var started = false;
        var nativeIds = new List<string>();
        try {
            PaperDrawingViewScope.Scope scope;
            // The preparation transaction is disposed before any native edits begin.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
                scope = PaperDrawingViewScope.Prepare(args, state, tx, job.CheckCancellation);
            var spec = (CreateDrawingViewsEdit)args.Operations[0];
            var placements = Placements(spec);
            PaperDrawingViewScope.Current(scope, state, job.CheckCancellation);
            // From here on, started is true, so any failure is reported as WRITE_OUTCOME_UNKNOWN.
            tracker = new McUndoPoint(false); tracker.Start(); started = true;
            var created = new HashSet<McObjectId>();
            var views = new List<DrawingView>();
            // The id is recorded before Register so that the failure report lists it even when
            // registration rejects it.
            var front = new DrawingView(); nativeIds.Add(front.ID.ToString());
            Register(front, scope, state, created, job.CheckCancellation);
            front.DirectionType = DrawingView.ViewDirectionType.Front;
            front.SetIsSection(false);
            front.ProjPlane = Projection(spec);
            front.ViewPlane = Place(spec.FrontOrigin);
            // The front view receives exactly the scoped sources; Terminal later requires every
            // view's observed sources to match them.
            front.Set3dEntsIds(scope.Sources, true);
            front.Name = $"{spec.NamePrefix} Front";
            // DScale carries the requested scale while Scale stays fixed at 1.0, and Terminal
            // checks both values.
            front.DbEntity.DScale = spec.Scale;
            front.DbEntity.Scale = 1.0;
            views.Add(front);
            foreach (var item in placements.Skip(1)) {
                job.CheckCancellation();
                // Children are created from the front view, so Terminal expects front as both root
                // and parent for each of them.
                var child = front.CreateChildView(item.Direction, Place(item.Origin));
                PaperDrawingViewScope.Need(child is not null, "Native projection factory returned no child.",
                    "NATIVE_INSERT_FAILED");
                nativeIds.Add(child!.ID.ToString());
                Register(child, scope, state, created, job.CheckCancellation);
                child.Name = $"{spec.NamePrefix} {item.Name}";
                child.DbEntity.DScale = spec.Scale; child.DbEntity.Scale = 1.0;
                views.Add(child);
            }
            // Views are updated before readback so the checked state reflects the edits.
            McObjectManager.UpdateAll();
            job.CheckCancellation();
            // This pre-commit readback is used only for the size check below; its result is not
            // returned.
            var value = Terminal(scope, placements, front, spec, views, created, state, job, args);
            var warnings = new[] {
                "ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id.",
                "NATIVE_PAPER_VIEW_CREATION: Fresh views belong to the explicit active native Paper sheet; their selected sources remain Model solids. Opaque source internals are unobserved; layout transfer and annotation association are not inferred. Inspect the rendered sheet before relying on projection detail."
            };
            // The serialised response must fit within the wire byte limit before committing, so an
            // oversized result fails while the outcome can still be reported.
            PaperDrawingViewScope.Need(JsonSerializer.SerializeToUtf8Bytes(Terminal(value, job, args, context, warnings),
                    Wire.Json).Length <= 237568,
                "Actual Paper view response exceeds wire bytes.", "RESPONSE_LIMIT_EXCEEDED");
            // After BeginCommit the undo point is closed, and the readback is repeated so the
            // returned result describes the committed state.
            job.CheckCancellation(); job.BeginCommit(); CloseTransaction(ref tracker);
            var final = Terminal(Terminal(scope, placements, front, spec, views, created, state, job, args),
                job, args, context, warnings);
            PaperDrawingViewScope.Need(JsonSerializer.SerializeToUtf8Bytes(final, Wire.Json).Length <= 237568,
                "Committed Paper view response exceeds wire bytes.", "RESPONSE_LIMIT_EXCEEDED");
            job.RecordCommit(final); return final;
        } catch (Exception error) {
            // Once a committed result has been recorded, it is returned instead of an error.
            if (job.CommittedResult is { } retained) return retained;
            Exception? close = null;
            try { CloseTransaction(ref tracker); } catch (Exception ex) { close = ex; }
            // Example: a DomainException thrown while the scope is prepared, before the undo point
            // starts, is reported with its own code and "not_started". A failure after the undo
            // point starts, or in closing it, is reported as WRITE_OUTCOME_UNKNOWN and "unknown".
            var outcome = started || close is not null ? "WRITE_OUTCOME_UNKNOWN"
                : error is DomainException denied ? denied.Error.code : "MODEL_UPDATE_FAILED";
            return job.Error(outcome,
                "Native Paper view creation did not complete verified readback; inspect the exact affected sheet and Model sources.",
                started || close is not null ? "unknown" : "not_started", context,
                new { error_type = error.GetType().Name, message = error.Message,
                    native_details = (error as DomainException)?.Error.details,
                    observed_native_view_ids = nativeIds, cleanup_error = close?.GetType().Name });
        }
    }

    /// <summary>
    /// Clears the caller's reference first, so a second call from the catch path does nothing.
    /// Dispose runs even when Stop throws.
    /// </summary>
    private static void CloseTransaction(ref McUndoPoint? tracker) {
        var current = tracker;
        tracker = null;
        if (current is null) return;
        try { current.Stop(); } finally { current.Dispose(); }
    }

    /// <summary>
    /// Reads back the created views in a fresh transaction against a new lifecycle capture. It
    /// checks identity, layout, name, direction, status, scale, section state, tree, placement and
    /// sources for each view before building the change and creation records.
    /// </summary>
    private static (StructureChange[] Changes, PaperDrawingViewCreation[] Creations) Terminal(
        PaperDrawingViewScope.Scope scope, Placement[] placements, DrawingView front,
        CreateDrawingViewsEdit spec, List<DrawingView> views, HashSet<McObjectId> createdSet,
        DocumentState state, WriteJob job, StructureWriteArguments args) {
        PaperDrawingViewScope.Current(scope, state, job.CheckCancellation);
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        var after = CadDrawingViewLifecycleState.Capture(state, tx, job.CheckCancellation);
        // The ids created in this run are passed along with the pre-edit scope and the new
        // capture.
        Retained(scope, after, createdSet.ToArray(), state.Document.Database, tx, job.CheckCancellation);
        var changes = new List<StructureChange>();
        var creations = new List<PaperDrawingViewCreation>();
        for (var index = 0; index < views.Count; index++) {
            var native = views[index];
            // SingleOrDefault throws when the capture holds two entries with the same id, so
            // duplicates never pass silently.
            var current = after.Views.SingleOrDefault(view => view.Id == native.ID);
            var placement = placements[index];
            PaperDrawingViewScope.Need(current is not null && current.Space == scope.Space
                    && current.Layout == scope.Layout && native.DbEntity.DocumentID == scope.Sheet.ID,
                "New native view has no unique representation in the exact requested Paper layout.",
                "OBJECT_IDENTITY_MISMATCH");
            PaperDrawingViewScope.Need(native.Name == $"{spec.NamePrefix} {placement.Name}"
                    && native.DirectionType == placement.Direction
                    && native.Status.ToString() == "Ok" && !native.IsSuppressed
                    && native.DbEntity.DScale == spec.Scale && native.DbEntity.Scale == 1.0
                    && native.SectionID.IsNull && !native.IsBasedOnSection && !native.IsSlice,
                "New ordinary Paper view name/direction/status/scale/section state differs.",
                "DRAWING_VIEW_UPDATE_MISMATCH");
            // The root has a null parent; each child must name front as both its parent and its
            // root.
            PaperDrawingViewScope.Need(native.RootViewID == front.ID
                    && (index == 0 ? native.ParentViewID.IsNull : native.ParentViewID == front.ID),
                "Created native projection tree differs.", "DRAWING_VIEW_UPDATE_MISMATCH");
            PaperDrawingViewScope.Need(Math.Abs(native.ViewPlane.Origin.X - placement.Origin.X) <= 1e-8
                    && Math.Abs(native.ViewPlane.Origin.Y - placement.Origin.Y) <= 1e-8
                    && Math.Abs(native.ViewPlane.Origin.Z) <= 1e-8,
                "Native Paper placement differs from requested sheet XY coordinates.",
                "DRAWING_VIEW_UPDATE_MISMATCH");
            // Only the root carries the requested projection basis, so only index 0 is compared
            // against it.
            if (index == 0) PaperDrawingViewScope.Need(RequestedPlane(native.ProjPlane, Projection(spec)),
                "Native root projection basis differs from requested WCS basis.", "DRAWING_VIEW_UPDATE_MISMATCH");
            var observed = DrawingViewSources.Capture(native, job.CheckCancellation);
            DrawingViewSources.Exact(observed, scope.Sources, job.CheckCancellation);
            var refs = CadDrawingViewLifecycleState.SourceRefs(scope.Sources, state.Document.Database, tx,
                args.BridgeId, args.DocumentId, job.CheckCancellation);
            PaperDrawingViewScope.Need(refs.Refs is not null,
                "New native Paper sources cannot resolve to current Model references.",
                "SOURCE_SCOPE_MISMATCH");
            var reference = new EntityRef(args.BridgeId, args.DocumentId, CadDrawingViewLifecycleState.Handle(current!.Entity));
            var entity = (Entity)tx.GetObject(current.Entity, OpenMode.ForRead);
            CadNativeStyleIdentityMetadata.Metadata(entity, state.Document.Database, tx, job.CheckCancellation);
            string? token = null;
            string? adapter = null;
            // Only UNSUPPORTED_OWNED_METADATA is tolerated. The token then stays null and the
            // adapter note marks the view as not ready for lifecycle edits; any other error
            // propagates.
            try {
                token = CadDrawingViewLifecycleState.Token(native, entity, current.Layout, tx,
                    job.CheckCancellation);
            } catch (DomainException denied) when (denied.Error.code == "UNSUPPORTED_OWNED_METADATA") {
                // Fresh exact DrawingView classes/DrawingViewSources have no independently
                // populated HiddenPost mpInnerStateN AND-ID shape yet. Never synthesize enable
                // evidence; return an accepted factory terminal and fail lifecycle edits closed.
                job.CheckCancellation();
                adapter = "native_owned_inner_state_adapter_unavailable; refresh get_drawing_views before lifecycle edits";
            }
            changes.Add(new StructureChange(0, spec.Operation, reference, "drawing_view",
                native.Name, true, null));
            creations.Add(new PaperDrawingViewCreation(reference,
                new EntityRef(args.BridgeId, args.DocumentId, spec.LayoutHandle),
                scope.Sheet.ID.ToString(), token, adapter, refs.Refs!,
                observed.top_source_ids, CadDrawingViewEditState.Id(native.ParentViewID),
                native.RootViewID.ToString(), CadDrawingViewEditState.Ids(native.ChildViews, "Created view children")!,
                Geometry(native, job.CheckCancellation)));
        }
        // The root's children must be exactly the created child views, and no child may have
        // children of its own.
        PaperDrawingViewScope.Need(front.ChildViews.ToHashSet().SetEquals(views.Skip(1).Select(view => view.ID))
                && views.Skip(1).All(view => view.ChildViews.Count == 0),
            "New native group has unexpected children.", "DRAWING_VIEW_UPDATE_MISMATCH");
        return (changes.ToArray(), creations.ToArray());
    }

    /// <summary>
    /// Wraps the readback as a committed modification whose rollback is marked "not_guaranteed",
    /// together with the given warnings.
    /// </summary>
    private static Result Terminal((StructureChange[] Changes, PaperDrawingViewCreation[] Creations) value,
        WriteJob job, StructureWriteArguments args, ReadContext context, string[] warnings)
        => Result.Ok(job.OriginalRequestId, new ModifiedStructure(args.OperationId, "committed", false, value.Changes,
            "not_guaranteed", null, null, null, value.Creations, null), context, warnings);
}
