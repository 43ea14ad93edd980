/*
 * Applies suppress, unsuppress and erase to drawing views through the native view objects. Capture
 * takes a snapshot of views, sections, layouts, entities and bodies in a short read transaction;
 * Select resolves each target from it and checks its token and state. Execute derives the metadata
 * each surviving view must show afterwards, writes under a McUndoPoint, and runs Check against a
 * fresh snapshot before and after the undo point closes. Any failure after writing began is
 * reported as an unknown outcome rather than a plain error.
 */
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using static NanoCADBridge.CadDrawingViewEditState;

namespace NanoCADBridge;

/// <summary>
/// Suppresses, unsuppresses or erases drawing views whose view_token is current, under an undo point,
/// and proves before and after it closes that every other view, section, body and entity is unchanged.
/// </summary>
internal static class DrawingViewLifecycleWriter
{
    const string Erase = "erase_drawing_view";
    /// <summary>
    /// Passed with every committed result from Execute.
    /// </summary>
    const string Rollback = "ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id.";

    /// <summary>
    /// True only when there is at least one operation and every operation is a lifecycle edit; an
    /// empty list or a mix is not handled here.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args) => args.Operations.Length > 0 && args.Operations.All(edit => edit is DrawingViewLifecycleEdit);

    /// <summary>Each target resolved once, its token current; an erased view must be a plain leaf nothing depends on.</summary>
    static (View View, DrawingViewLifecycleEdit Edit)[] Select(StructureWriteArguments args, Snapshot snapshot, Transaction tx, Action cancel)
    {
        // Tree runs on the snapshot before any target is resolved, and again on the after snapshot
        // in Check.
        Tree(snapshot, cancel);
        var picked = args.Operations.Cast<DrawingViewLifecycleEdit>().Select(edit =>
        {
            var view = Resolve(new(edit.Handle, null), snapshot, tx, cancel);
            // The token is recomputed from the view's current native state, entity and layout; any
            // difference from the client's token refuses the edit.
            Need(CadDrawingViewLifecycleState.Token(view.Native, (Entity)tx.GetObject(view.Entity, OpenMode.ForRead), view.Layout, tx, cancel) == edit.ViewToken,
                "The view changed since its view_token was read; refresh get_drawing_views.", "PRECONDITION_FAILED");
            // Erase needs a plain view with no child views and no dependents; suppress needs the
            // view currently unsuppressed, and unsuppress needs it suppressed.
            if (edit.Operation == Erase)
            {
                Plain(view);
                Need(view.Native.ChildViews.Count == 0 && view.Native.GetAllDependent(false).Count == 0,
                    "Only a view without children or dependents is erased; use delete_drawing_views for a view group.", "DRAWING_VIEW_DEPENDENTS");
            }
            else Need(view.Native.IsSuppressed != (edit.Operation == "suppress_drawing_view"), "The view is already in the requested state.", "INVALID_ARGUMENT");
            return (view, edit);
        }).ToArray();
        // Duplicates are compared by resolved view id, so two handle strings that name the same
        // view are refused as well.
        Need(picked.Select(item => item.view.Id).Distinct().Count() == picked.Length, "Each view is named once.", "INVALID_ARGUMENT");
        return picked;
    }

    internal static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tx, Action cancel) =>
        Select(args, Capture(state, tx, cancel), tx, cancel);

    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // tracker holds the open undo point; started records that native writing began, which
        // decides whether a failure is reported as unknown.
        McUndoPoint? tracker = null; var started = false;
        // Close clears tracker before stopping it, so a second call does nothing, and Dispose runs
        // even when Stop throws.
        void Close() { var current = tracker; tracker = null; if (current is null) return; try { current.Stop(); } finally { current.Dispose(); } }
        try
        {
            Snapshot before; (View View, DrawingViewLifecycleEdit Edit)[] picked;
            // The before snapshot and the selection come from a read transaction that ends before
            // any native write.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            { before = Capture(state, tx, job.CheckCancellation); picked = Select(args, before, tx, job.CheckCancellation); }
            var deleted = picked.Where(item => item.Edit.Operation == Erase).Select(item => item.View.Id).ToHashSet();
            // Every view's OrderObjBefore, as it stood before the edit, is handed to Expected for
            // each surviving view.
            var previous = before.Views.ToDictionary(view => view.Id, view => view.Native.OrderObjBefore);
            // Expected metadata is built only for views that survive; for a picked view the
            // suppressed field is then overwritten with the requested state, for example true for
            // suppress_drawing_view.
            var expected = before.Views.Where(view => !deleted.Contains(view.Id)).ToDictionary(view => view.Id, view =>
            {
                var node = JsonNode.Parse(Expected(view, null, deleted, previous).GetRawText())!;
                if (picked.FirstOrDefault(item => item.View.Id == view.Id).Edit is { } edit) node["suppressed"] = edit.Operation == "suppress_drawing_view";
                return Wire.Element(node);
            });
            // The undo point starts only after every check and expectation succeeded, so earlier
            // failures are reported as not_started.
            tracker = new McUndoPoint(false); tracker.Start(); started = true;
            foreach (var (view, edit) in picked)
            {
                job.CheckCancellation();
                // A false return from the native erase becomes NATIVE_ERASE_FAILED.
                if (edit.Operation == Erase) Need(view.Native.DbEntity.Erase(), "Native erase refused the view.", "NATIVE_ERASE_FAILED");
                else view.Native.IsSuppressed = edit.Operation == "suppress_drawing_view";
            }
            // Native objects are updated before Check reads the new state.
            McObjectManager.UpdateAll();
            void Check()
            {
                Snapshot after;
                using (var tx = state.Document.Database.TransactionManager.StartTransaction()) after = Capture(state, tx, job.CheckCancellation);
                // Erased views' entity handles, normalized, are used to drop their rows from the
                // before entity list, which is matched on each row's id.
                var erased = before.Views.Where(view => deleted.Contains(view.Id)).Select(view => Validation.NormalizeHandle(view.Entity.Handle.ToString())).ToHashSet();
                // Context, layouts, sections, the remaining entity rows and the bodies (compared
                // on id, entity, geometry, contents and nodes) must all be equivalent before and
                // after.
                Need(ModelParameterSnapshot.Equivalent(before.Context, after.Context) && ModelParameterSnapshot.Equivalent(before.Layouts, after.Layouts)
                    && ModelParameterSnapshot.Equivalent(before.Sections, after.Sections)
                    && ModelParameterSnapshot.Equivalent(Wire.Element(before.Entities.EnumerateArray().Where(row => !erased.Contains(row.GetProperty("id").GetString()!))), after.Entities)
                    && ModelParameterSnapshot.Equivalent(Wire.Element(before.Bodies.Select(b => new { b.Id, b.Entity, b.Geometry, b.Contents, b.Nodes })),
                        Wire.Element(after.Bodies.Select(b => new { b.Id, b.Entity, b.Geometry, b.Contents, b.Nodes }))),
                    "The lifecycle edit changed something besides its views.", "DRAWING_VIEW_UPDATE_MISMATCH");
                // The after view set must have exactly the expected ids with matching metadata,
                // and every erased view's entity must be gone.
                Need(after.Views.Length == expected.Count && after.Views.All(view => expected.TryGetValue(view.Id, out var want) && ModelParameterSnapshot.Equivalent(want, view.Metadata))
                    && picked.All(item => !deleted.Contains(item.View.Id) || Gone(item.View.Entity)),
                    "A view's state differs from the requested lifecycle state.", "DRAWING_VIEW_UPDATE_MISMATCH");
                Tree(after, job.CheckCancellation);
            }
            Check();
            // Cancellation is last checked before BeginCommit; the undo point is then closed and
            // Check repeated, so the state after closing is verified as well.
            job.CheckCancellation(); job.BeginCommit(); Close(); Check();
            // Change indexes follow picked, which keeps the order of the operations.
            var changes = picked.Select((item, index) => new StructureChange(index, item.Edit.Operation,
                new EntityRef(args.BridgeId, args.DocumentId, item.Edit.Handle), "drawing_view", item.View.Native.Name)).ToArray();
            // The index maps each change back to its picked item, so erased lists only the refs of
            // erase operations.
            var result = Result.Ok(job.OriginalRequestId, new ModifiedStructure(args.OperationId, "committed", false, changes, "not_guaranteed",
                erased: changes.Where((_, index) => deleted.Contains(picked[index].View.Id)).Select(change => change.target).ToArray()), context, [Rollback]);
            // Once recorded, this result is what the catch returns for any later exception.
            job.RecordCommit(result);
            return result;
        }
        catch (Exception error)
        {
            // After a commit was recorded, a later failure does not turn the committed outcome
            // into an error.
            if (job.CommittedResult is { } committed) return committed;
            Exception? close = null;
            // The undo point is closed on the failure path too; an error from closing is kept as
            // cleanup_error and does not replace the original error.
            try { Close(); } catch (Exception failure) { close = failure; }
            var code = error is DomainException domain ? domain.Error.code : error is OperationCanceledException ? "CANCELLED" : "MODEL_UPDATE_FAILED";
            // For example, a stale token refused in Select reports its own code with not_started,
            // while a failed Check after writing reports WRITE_OUTCOME_UNKNOWN with the code as
            // cause.
            var unknown = started || close is not null;
            log.Write(job.Operation, job.OriginalRequestId, "drawing_view_lifecycle_failed", 0, code, job.OperationId);
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code,
                unknown ? "The view lifecycle edit started but was not verified; inspect the views with get_drawing_views before another write." : error.Message,
                unknown ? "unknown" : "not_started", context, new { cause = code, message = error.Message, cleanup_error = close?.GetType().Name });
        }
    }
}
