/*
 * Edits or erases existing native drawing views and then proves that nothing outside the requested
 * change moved. Select is shared by Preflight and Execute. It resolves the targets against a
 * Snapshot and rejects any request whose affected views are not all named explicitly. Execute then
 * captures the state before any change, works out the expected metadata for every surviving view
 * and applies the change under an McUndoPoint. It checks the result twice with Verify, once after
 * the native update and once after the undo point stops, and commits only then. Any failure after
 * mutation begins is reported as an unknown outcome, not as a rollback.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Teigha.DatabaseServices;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using static NanoCADBridge.CadDrawingViewEditState;

namespace NanoCADBridge;
/// <summary>
/// Modifies existing native drawing views without touching the 3D source.
/// </summary>
internal static class CadDrawingViewEditWriter
{
    /// <summary>
    /// A request is either one or more property edits with no deletion mixed in, or exactly one
    /// deletion operation; an empty operation list is never handled.
    /// </summary>
    public static bool Handles(StructureWriteArguments args) =>
        (args.Operations.Length > 0 && args.Operations.All(edit => edit is SetDrawingViewPropertiesEdit))
        || (args.Operations.Length == 1 && args.Operations[0] is DeleteDrawingViewsEdit);
    /// <summary>
    /// Returns targets in request order: a deletion's own target list, or one target per property
    /// edit, so index positions line up with args.Operations.
    /// </summary>
    private static DrawingViewTarget[] Targets(StructureWriteArguments args) =>
        args.Operations[0] is DeleteDrawingViewsEdit deletion
            ? deletion.Targets
            : args.Operations.Cast<SetDrawingViewPropertiesEdit>().Select(edit => edit.Target).ToArray();
    /// <summary>
    /// Returns the resolved views in target order. It throws through Need before any mutation if
    /// the request cannot be carried out without touching unselected views.
    /// </summary>
    private static View[] Select(StructureWriteArguments args, Snapshot snapshot,
        Transaction tx, Action cancel)
    {
        Need(Handles(args), "Existing drawing-view edits require their own native request.", "INVALID_OPERATION_ORDER");
        Tree(snapshot, cancel);
        var selected = Targets(args).Select(target => Resolve(target, snapshot, tx, cancel)).ToArray();
        // A view named twice, even through two different handle spellings that resolve to one id,
        // fails here.
        Need(selected.Select(view => view.Id).Distinct().Count() == selected.Length,
            "Each native view must be selected once.", "INVALID_ARGUMENT");
        var selectedIds = selected.Select(view => view.Id).ToHashSet();
        if (args.Operations[0] is DeleteDrawingViewsEdit)
            foreach (var view in selected)
            {
                cancel(); Plain(view);
                // Every deletion check below runs against the selected set, so erasing a view can
                // never implicitly remove something the client did not list.
                Need(view.Native.ChildViews.All(selectedIds.Contains),
                    "Explicit deletion must include every child/descendant; no implicit view cascade.", "DRAWING_VIEW_DEPENDENTS");
                var dependents = view.Native.GetAllDependent(false);
                Need(dependents is not null, "Native deletion dependency inventory is unavailable.", "DRAWING_VIEW_DEPENDENTS");
                Need(dependents!.All(id => selectedIds.Contains(id)),
                    "View has unselected native history dependents; use their owning removal route.", "DRAWING_VIEW_DEPENDENTS");
                Need(view.Native.DbEntity.ChildrenIds.All(selectedIds.Contains),
                    "View owns native entities outside the explicitly selected view subtree.", "DRAWING_VIEW_DEPENDENTS");
                var parent = view.Native.DbEntity.ParentId;
                // An owner is accepted only if it is absent, selected, another known view, or a 3D
                // body that this view itself projects; any other owner fails the request.
                Need(parent.IsNull || selectedIds.Contains(parent) ||
                     snapshot.Views.Any(item => item.Id == parent) ||
                     (snapshot.Bodies.Any(item => item.Id == parent) && view.Native.GetTop3dEntitiesInView().Contains(parent)),
                    "View is owned by a native entity outside the addressable view group.", "DRAWING_VIEW_DEPENDENTS");
            }
        else
        {
            // ToDictionary throws on two edits with the same handle, and lookups below use the
            // normalized handle, so edit target handles must already be in that form.
            var edits = args.Operations.Cast<SetDrawingViewPropertiesEdit>().ToDictionary(edit => edit.Target.Handle, StringComparer.Ordinal);
            foreach (var view in selected)
            {
                cancel();
                var edit = edits[Validation.NormalizeHandle(view.Entity.Handle.ToString())];
                // Edits that only toggle display flags cannot shift descendants, so they need no
                // closure check.
                if (edit.Origin is null && edit.ModelScale is null) continue;
                // Prove the complete affected closure before any mutation.
                Placement(view);
                // Walks descendants depth first, carrying whether the placement and the scale
                // still propagate. A scale change reaches every descendant. A move reaches a child
                // only while each link in the chain has AlignOnParent set. For example, if A
                // moves, B is aligned to A and C is not aligned to B, then only B must carry an
                // origin.
                var stack = new Stack<(View item, bool placement, bool size)>();
                stack.Push((view, edit.Origin is not null, edit.ModelScale is not null));
                while (stack.Count > 0)
                {
                    var current = stack.Pop();
                    foreach (var childId in current.item.Native.ChildViews)
                    {
                        cancel();
                        // Single throws if a child id is missing from the snapshot, which also
                        // aborts the request.
                        var child = snapshot.Views.Single(item => item.Id == childId);
                        var alignedPlacement = current.placement && child.Native.AlignOnParent;
                        if (alignedPlacement || current.size)
                        {
                            Need(selectedIds.Contains(childId), "Include affected aligned descendants in this same property group.", "DRAWING_VIEW_ALIGNMENT");
                            var childEdit = edits[Validation.NormalizeHandle(child.Entity.Handle.ToString())];
                            Need((!alignedPlacement || childEdit.Origin is not null) && (!current.size || childEdit.ModelScale is not null),
                                "Supply the corresponding origin/model_scale for each affected aligned descendant.", "DRAWING_VIEW_ALIGNMENT");
                        }
                        // Children reached by neither effect are not pushed, so their subtrees are
                        // not checked for this edit.
                        if (alignedPlacement || current.size) stack.Push((child, alignedPlacement, current.size));
                    }
                }
            }
        }
        return selected;
    }
    /// <summary>
    /// Runs the same selection checks as Execute without mutating, then rejects requests whose
    /// success response would not fit the transport budget.
    /// </summary>
    public static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var snapshot = Capture(state, tx, cancel);
        var selected = Select(args, snapshot, tx, cancel);
        // Each change is built with index 0, so this measures the size of the payload rather than
        // reproducing the exact result.
        var changes = Targets(args).Select(target => new StructureChange(0, args.Operations[0].Operation,
            new EntityRef(args.BridgeId, args.DocumentId, target.Handle), "drawing_view", target.ExpectedName)).ToArray();
        // The serialized ModifiedStructure must stay at or under 237568 bytes.
        Need(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new ModifiedStructure(
            args.OperationId, "committed", false, changes, "not_guaranteed"), Wire.Json).Length <= 237568,
            "Selected view result exceeds the actual transport-byte budget.", "RESPONSE_TOO_LARGE");
    }
    /// <summary>
    /// Counts ParentViewID hops up to a root view: a root gives 0 and its grandchild gives 2.
    /// Single throws if an ancestor is not in the snapshot.
    /// </summary>
    private static int Depth(View view, Snapshot snapshot)
    {
        var depth = 0; var parent = view.Native.ParentViewID;
        while (!parent.IsNull) { depth++; parent = snapshot.Views.Single(item => item.Id == parent).Native.ParentViewID; }
        return depth;
    }
    /// <summary>
    /// Requires the updated view to yield at least one piece of native projection geometry.
    /// </summary>
    private static void Geometry(View view, Action cancel)
    {
        cancel(); var geometry = view.Native.GetViewGeometry(supergeom: true);
        try { Need(geometry is not null && geometry.Count > 0,
            "Requested view update produced unavailable/empty native projection geometry.", "MODEL_UPDATE_FAILED"); }
        finally { if (geometry is not null) foreach (var instance in geometry.Distinct(ReferenceEqualityComparer.Instance).OfType<IDisposable>()) instance.Dispose(); }
        cancel();
    }
    /// <summary>
    /// Compares the snapshots before and after the change. Deleted views and features are removed
    /// from the old state, and the predecessor links of survivors are rewritten before comparing.
    /// </summary>
    private static void Verify(Snapshot before, Snapshot after, Dictionary<McObjectId, JsonElement> expectedViews,
        HashSet<McObjectId> deleted, Dictionary<McObjectId, McObjectId> previous, Action cancel)
    {
        Need(ModelParameterSnapshot.Equivalent(before.Context, after.Context), "Native edit changed active drawing/layout/space context.", "DOCUMENT_CONTEXT_MISMATCH");
        Need(ModelParameterSnapshot.Equivalent(before.Layouts, after.Layouts), "Native update changed layout identity, space ownership or active space.", "DRAWING_VIEW_UPDATE_MISMATCH");
        var erasedHandles = before.Views.Where(view => deleted.Contains(view.Id))
            .Select(view => Validation.NormalizeHandle(view.Entity.Handle.ToString())).ToHashSet(StringComparer.Ordinal);
        // The entity list after the change must equal the old list minus the rows of erased views,
        // matched by normalized handle.
        Need(ModelParameterSnapshot.Equivalent(Wire.Element(before.Entities.EnumerateArray().Where(item => !erasedHandles.Contains(item.GetProperty("id").GetString()!)).ToArray()), after.Entities),
            "Native update changed an unselected entity identity, owner, layer or stored common property.", "DRAWING_VIEW_UPDATE_MISMATCH");
        // Every surviving view must keep its entity, layout and space and match exactly the
        // metadata precomputed by Expected; the count check rules out any new view.
        Need(after.Views.Length == expectedViews.Count && after.Views.All(view =>
                expectedViews.TryGetValue(view.Id, out var expected) &&
                before.Views.Any(old => old.Id == view.Id && old.Entity == view.Entity && old.Layout == view.Layout &&
                    old.Space == view.Space) && ModelParameterSnapshot.Equivalent(expected, view.Metadata)),
            "Native view identity, source/parent/section/cut relation or requested property differs from expected state.", "DRAWING_VIEW_UPDATE_MISMATCH");
        Need(ModelParameterSnapshot.Equivalent(before.Sections, after.Sections), "Native view update changed a section definition or its associations.", "DRAWING_VIEW_UPDATE_MISMATCH");
        Need(before.Bodies.Length == after.Bodies.Length, "Native view edit removed or added a 3D source body.", "DRAWING_VIEW_UPDATE_MISMATCH");
        foreach (var body in before.Bodies)
        {
            cancel();
            // Bodies are paired by Entity, then must keep their id, model and solid geometry.
            var actualBody = after.Bodies.SingleOrDefault(item => item.Entity == body.Entity);
            Need(actualBody is not null && actualBody.Id == body.Id && actualBody.Model == body.Model &&
                 ModelParameterSnapshot.Equivalent(body.Geometry, actualBody.Geometry),
                "Native view edit changed a 3D source identity or solid geometry.", "DRAWING_VIEW_UPDATE_MISMATCH");
            // Retained history must be the old contents minus deleted ids, and the terminal
            // feature must be the old one passed through Skip with the deleted set and predecessor
            // map.
            Need(body.Contents.Where(id => !deleted.Contains(id)).ToHashSet().SetEquals(actualBody!.Contents) &&
                 actualBody.Last == Skip(body.Last, deleted, previous),
                "Native erase changed retained source history membership or terminal feature.", "DRAWING_VIEW_UPDATE_MISMATCH");
            var expected = new List<JsonElement>();
            foreach (var node in body.Nodes.EnumerateArray())
            {
                // Maps each node back to its feature by id string so that deleted features can be
                // dropped and the rest compared in their original order.
                var feature = body.Contents.Single(item => item.ToString() == node.GetProperty("id").GetString());
                if (deleted.Contains(feature)) continue;
                var value = JsonNode.Parse(node.GetRawText())!.AsObject();
                if (body.Previous.TryGetValue(feature, out var predecessor))
                    value["previous"] = Id(Skip(predecessor, deleted, previous));
                expected.Add(JsonSerializer.SerializeToElement(value, Wire.Json));
            }
            Need(ModelParameterSnapshot.Equivalent(Wire.Element(expected), actualBody.Nodes), "Native view edit changed retained source feature status/order.", "DRAWING_VIEW_UPDATE_MISMATCH");
        }
        Tree(after, cancel);
    }
    public static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job,
        ReadContext context, JsonLog log)
    {
        // tracker and started are shared with the local Finish and the catch block; once started
        // is true, every failure is reported as an unknown outcome.
        McUndoPoint? tracker = null;
        var started = false;
        try
        {
            Snapshot before;
            View[] selected;
            // The read transaction is disposed before any native change, so the mutation below
            // runs outside it.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                before = Capture(state, tx, job.CheckCancellation);
                selected = Select(args, before, tx, job.CheckCancellation);
            }
            var deletion = args.Operations[0] is DeleteDrawingViewsEdit;
            var deleted = deletion ? selected.Select(view => view.Id).ToHashSet() : [];
            // Predecessor order is captured for all views before erasing, because erased views can
            // no longer be asked afterwards.
            var predecessors = before.Views.ToDictionary(view => view.Id, view => view.Native.OrderObjBefore);
            var edits = args.Operations.OfType<SetDrawingViewPropertiesEdit>().ToDictionary(edit => edit.Target.Handle, StringComparer.Ordinal);
            // Expected metadata is fixed now, from the state before the change, for every view
            // that should survive, including unedited ones.
            var expected = before.Views.Where(view => !deleted.Contains(view.Id))
                .ToDictionary(view => view.Id, view => Expected(view, edits.GetValueOrDefault(Validation.NormalizeHandle(view.Entity.Handle.ToString())),
                    deleted, predecessors));
            var depth = selected.ToDictionary(view => view.Id, view => Depth(view, before));
            job.CheckCancellation(); Context(state);
            tracker = new McUndoPoint(track: false); tracker.Start(); started = true;
            Stage("native_start_not_guaranteed");
            // Erase needed dependencies first; update needed sources first.
            if (deleted.Count > 0)
                foreach (var view in selected.OrderByDescending(view => depth[view.Id]))
                {
                    job.CheckCancellation();
                    Need(view.Native.DbEntity.Erase(), "Native erase refused the selected DrawingView.", "NATIVE_ERASE_FAILED");
                }
            else foreach (var view in selected.OrderBy(view => depth[view.Id]))
            {
                job.CheckCancellation(); var edit = edits[Validation.NormalizeHandle(view.Entity.Handle.ToString())];
                // The direction flag is always requested; the location flag is added only when the
                // view moves.
                var change = McDbObject.ObjChangesType.eChangeDirection;
                if (edit.Origin is not null) change |= McDbObject.ObjChangesType.eChangeLocation;
                view.Native.TryModify((uint)change);
                if (edit.Origin is not null)
                {
                    var plane = view.Native.ViewPlane;
                    // A new origin replaces only X and Y; the plane's Z and its U/V directions are
                    // kept, so the view moves without turning.
                    view.Native.ViewPlane = new Plane3d(new Point3d(edit.Origin.X, edit.Origin.Y, plane.Origin.Z),
                        plane.DirU, plane.DirV);
                }
                if (edit.ModelScale is double scale) view.Native.DbEntity.DScale = scale;
                // Each display flag is applied only when the request supplies it; a null flag
                // leaves the current setting alone.
                if (edit.ShowHiddenLines is { } hidden) view.Native.ShowHiddenLines = hidden;
                if (edit.ShowHatches is { } hatches) view.Native.ShowHatches = hatches;
                if (edit.ShowTangentEdges is { } tangent) view.Native.ShowTangentEdges = tangent;
            }
            // Re-reads the document in a fresh transaction and checks both the overall invariants
            // and the state of each selected view.
            void VerifyOutcome()
            {
                Snapshot after;
                using (var check = state.Document.Database.TransactionManager.StartTransaction())
                    after = Capture(state, check, job.CheckCancellation);
                Verify(before, after, expected, deleted, predecessors, job.CheckCancellation);
                foreach (var view in selected)
                    if (deleted.Contains(view.Id))
                        Need(Gone(view.Entity), "Erased native view representation still exists.", "NATIVE_ERASE_FAILED");
                    else
                        Geometry(after.Views.Single(item => item.Id == view.Id), job.CheckCancellation);
            }
            McObjectManager.UpdateAll();
            job.CheckCancellation(); Stage("native_update_returned"); VerifyOutcome();
            // Verification runs again after Finish stops the undo point, because stopping it could
            // itself alter the document.
            job.CheckCancellation(); job.BeginCommit(); Finish(); VerifyOutcome();
            var changes = new List<StructureChange>();
            // Deletion reports one change per erased view, all at index 0, named from the captured
            // metadata. Property edits report one change per operation at its own index.
            if (args.Operations[0] is DeleteDrawingViewsEdit)
                changes.AddRange(selected.Select(view => new StructureChange(0, "delete_drawing_views",
                    new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(view.Entity.Handle.ToString())),
                    "drawing_view", view.Metadata.GetProperty("name").GetString())));
            else
                for (var index = 0; index < args.Operations.Length; index++)
                {
                    var edit = (SetDrawingViewPropertiesEdit)args.Operations[index];
                    changes.Add(new StructureChange(index, edit.Operation, new EntityRef(args.BridgeId,
                        args.DocumentId, edit.Target.Handle), "drawing_view", edit.Target.ExpectedName));
                }
            var result = Result.Ok(job.OriginalRequestId, new ModifiedStructure(args.OperationId,
                "committed", false, changes.ToArray(), "not_guaranteed"), context,
                ["ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id."]);
            job.RecordCommit(result); Stage("commit_recorded"); return result;
        }
        catch (Exception exception)
        {
            // If the commit was already recorded and a later step such as the checkpoint log
            // failed, the committed result stands.
            var committed = job.CommittedResult; if (committed is not null) return committed;
            Exception? stopFailure = null;
            // A failure while stopping the undo point is kept only as a type name, so the original
            // cause is still the one reported.
            try { Finish(); } catch (Exception error) { stopFailure = error; }
            // Domain errors keep their own code, cancellation maps to CANCELLED, and anything else
            // maps to MODEL_UPDATE_FAILED. After start, this code only appears as the cause.
            var code = exception is DomainException domain ? domain.Error.code
                : exception is OperationCanceledException ? "CANCELLED" : "MODEL_UPDATE_FAILED";
            return job.Error(started ? "WRITE_OUTCOME_UNKNOWN" : code,
                started ? "Native drawing-view edit started but its complete outcome was not verified. Inspect selected views and retained source/history; replay only the identical request."
                    : "Existing native drawing-view request failed before changes started.",
                started ? "unknown" : "not_started", context, new
                {
                    cause = code,
                    error_type = exception.GetType().Name,
                    cleanup_error = stopFailure?.GetType().Name,
                    undo_history = started ? "not_guaranteed" : "may_contain_empty_step"
                });
        }
        // Clears tracker before stopping it, so later calls return at once. Dispose runs even when
        // Stop throws.
        void Finish()
        {
            var current = tracker; tracker = null; if (current is null) return;
            try { current.Stop(); }
            finally { current.Dispose(); }
        }
        // Writes a named checkpoint so the log shows how far a native edit got before any failure.
        void Stage(string stage) => log.Write(job.Operation, job.OriginalRequestId, "drawing_view_edit_checkpoint", 0,
            stage, job.OperationId);
    }
}
