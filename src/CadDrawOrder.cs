/*
 * Changes the native drawing order of chosen top-level entities in one layout space and reports
 * the outcome as a receipt. Execute opens a single transaction, and Resolve checks the space, the
 * draw-order table, entity ownership and target layers before anything is written. Each plan then
 * snapshots the order with Order, applies one move, and Verify re-reads and checks the order.
 * Preflight runs the same Resolve checks without writing. A failure before the first move reports
 * not_started; a failure after it, or a failed cleanup, reports unknown.
 */
namespace NanoCADBridge;

internal static class CadDrawOrder
{
    /// <summary>
    /// Appended to both the success receipt and the error reply, next to the rollback warning.
    /// </summary>
    internal const string Warning = "NATIVE_DRAW_ORDER: Changes only the selected entities' native drawing order in their owning space. Entity geometry, content, source associations and shared definitions are retained. Undo/rollback is not guaranteed; unknown outcome must be inspected rather than repeated.";

    /// <summary>
    /// Every validation failure goes through here as a DomainException, whose error code Execute
    /// later reports as the cause.
    /// </summary>
    private static void Need(bool condition, string message, string code = "OUT_OF_SCOPE")
    { if (!condition) throw new NanoCAD.Contracts.DomainException(code, message); }
    /// <summary>
    /// An id counts only if it is non-null, valid and not erased, directly or effectively; Order
    /// silently skips ids that fail this.
    /// </summary>
    private static bool Live(Teigha.DatabaseServices.ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased;
    internal static bool Handles(NanoCAD.Contracts.ModifyArguments args) => args.Operations.Any(edit => edit is NanoCAD.Contracts.SetDrawOrder);

    /// <summary>
    /// One plan per operation; Anchor stays ObjectId.Null when the edit has no relative_to, and
    /// Owner and Table are shared by all plans.
    /// </summary>
    private sealed record Plan(
        NanoCAD.Contracts.SetDrawOrder Edit,
        Teigha.DatabaseServices.ObjectId[] Selected,
        Teigha.DatabaseServices.ObjectId Anchor,
        Teigha.DatabaseServices.ObjectId Owner,
        Teigha.DatabaseServices.ObjectId Table);

    /// <summary>
    /// Runs every read-only check and opens objects only ForRead, so a throw here always happens
    /// before any mutation and Execute reports it as not_started.
    /// </summary>
    private static Plan[] Resolve(NanoCAD.Contracts.ModifyArguments args, Teigha.DatabaseServices.Database db, Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        NanoCAD.Contracts.DrawOrderValidation.Batch(args.Operations);
        NanoCAD.Contracts.WriteSpace.Check(args);
        var owner = CadWriteSpace.Resolve(db, tr, args.TargetSpace);
        var block = (Teigha.DatabaseServices.BlockTableRecord)tr.GetObject(owner, Teigha.DatabaseServices.OpenMode.ForRead);
        // IsLayout rules out ordinary block definitions as owners, and external-reference owners
        // are refused as well.
        Need(block.IsLayout && !block.IsFromExternalReference, "Drawing order requires a local Model or active ordinary Paper owner.");
        var table = block.DrawOrderTableId;
        Need(Live(table) && tr.GetObject(table, Teigha.DatabaseServices.OpenMode.ForRead) is Teigha.DatabaseServices.DrawOrderTable, "Native drawing-order table is unavailable.", "NATIVE_DRAW_ORDER_UNAVAILABLE");
        return args.Operations.Cast<NanoCAD.Contracts.SetDrawOrder>().Select(edit =>
        {
            // Anchors (target false) only need to be top-level entities in the same owner; only
            // moved entities (target true) must sit on a layer that is neither locked nor
            // dependent.
            Teigha.DatabaseServices.ObjectId Resolve(string handle, bool target)
            {
                // Cancellation is polled once per handle, so a long selection can be abandoned
                // part way through resolution.
                cancel();
                var id = CadStructureWriter.Find(db, handle);
                var value = tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead);
                // OwnerId equal to the space record means the entity is top-level there and not
                // nested inside a block.
                Need(value is Teigha.DatabaseServices.Entity && value.Database == db && value.OwnerId == owner, "Every selected/relative entity must remain top-level in the requested actual space.");
                if (target)
                {
                    var layer = (Teigha.DatabaseServices.LayerTableRecord)tr.GetObject(((Teigha.DatabaseServices.Entity)value).LayerId, Teigha.DatabaseServices.OpenMode.ForRead);
                    Need(!layer.IsLocked && !layer.IsDependent, "Selected drawing-order targets must belong to local unlocked layers.", "LAYER_UNAVAILABLE");
                }
                return id;
            }
            var selected = edit.Handles.Select(h => Resolve(h, true)).ToArray();
            return new Plan(edit, selected, edit.RelativeTo == null ? Teigha.DatabaseServices.ObjectId.Null : Resolve(edit.RelativeTo, false), owner, table);
        }).ToArray();
    }

    /// <summary>
    /// Builds the plans and discards them, so callers get the same validation errors as Execute;
    /// without a cancel callback it uses a no-op.
    /// </summary>
    internal static void Preflight(NanoCAD.Contracts.ModifyArguments args, DocumentState state, Teigha.DatabaseServices.Transaction tr, Action? cancel = null)
        => Resolve(args, state.Document.Database, tr, cancel ?? new Action(() => { }));

    /// <summary>
    /// Returns the live draw sequence of the space, first-drawn first, and throws if an id repeats
    /// or belongs to another owner, so both later snapshots compare like with like.
    /// </summary>
    private static Teigha.DatabaseServices.ObjectId[] Order(Teigha.DatabaseServices.DrawOrderTable table, Teigha.DatabaseServices.ObjectId owner,
        Teigha.DatabaseServices.Transaction tr, Action cancel)
    {
        using var full = table.GetFullDrawOrder(0);
        var values = new List<Teigha.DatabaseServices.ObjectId>();
        var seen = new HashSet<Teigha.DatabaseServices.ObjectId>();
        foreach (Teigha.DatabaseServices.ObjectId id in full)
        {
            cancel();
            if (!Live(id)) continue;
            Need(seen.Add(id) && tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead) is Teigha.DatabaseServices.Entity entity && entity.OwnerId == owner,
                "Native drawing order contains duplicate or foreign identities.", "NATIVE_DRAW_ORDER_MISMATCH");
            values.Add(id);
        }
        return values.ToArray();
    }

    /// <summary>
    /// Accepts the move only if the set of ids is unchanged, every selected id is present, and the
    /// unselected ids keep their relative sequence, e.g. before A,B,C,D with B moved to top must
    /// give A,C,D,B.
    /// </summary>
    private static void Verify(Plan plan, Teigha.DatabaseServices.ObjectId[] before, Teigha.DatabaseServices.ObjectId[] after,
        Teigha.DatabaseServices.DrawOrderTable table, Action cancel)
    {
        var selected = plan.Selected.ToHashSet();
        Need(before.Length == after.Length && before.ToHashSet().SetEquals(after) && plan.Selected.All(after.Contains),
            "Native drawing-order change lost, added or substituted entity identities.", "NATIVE_DRAW_ORDER_MISMATCH");
        Need(before.Where(id => !selected.Contains(id)).SequenceEqual(after.Where(id => !selected.Contains(id))),
            "Native drawing-order change reordered unselected entities.", "NATIVE_DRAW_ORDER_MISMATCH");
        // MoveBelow must make each selected entity drawn before the anchor, so the check expects
        // true for below and false for above.
        if (plan.Edit.Position is "above" or "below")
        {
            foreach (var id in plan.Selected)
            {
                cancel();
                Need(table.FirstEntityIsDrawnBeforeSecond(id, plan.Anchor) == (plan.Edit.Position == "below"),
                    "Native order does not place every selected entity on the requested side of relative_to.", "NATIVE_DRAW_ORDER_MISMATCH");
            }
            return;
        }
        var unselected = after.Where(id => !selected.Contains(id)).ToArray();
        // When every entity in the order is selected, any arrangement counts as both top and
        // bottom.
        if (unselected.Length == 0) return;
        bool bottom = plan.Edit.Position == "bottom";
        // Positions of the selected ids within the after snapshot; in A,C,D,B with B selected this
        // gives [3].
        var indexes = after.Select((id, i) => (id, i)).Where(x => selected.Contains(x.id)).Select(x => x.i).ToArray();
        if (bottom)
        {
            // For bottom, the last selected position must come before the first unselected one,
            // e.g. B,A,C,D gives max 0 < 1, and the table must also agree that B is drawn before
            // A.
            Need(indexes.Max() < Array.FindIndex(after, id => !selected.Contains(id)), "Native bottom order interleaves selected and unselected entities.", "NATIVE_DRAW_ORDER_MISMATCH");
            Need(table.FirstEntityIsDrawnBeforeSecond(after[indexes.Max()], unselected[0]), "Native selected bottom boundary is not drawn first.", "NATIVE_DRAW_ORDER_MISMATCH");
        }
        else
        {
            // For top, the first selected position must come after the last unselected one: in
            // A,C,D,B it is 3 > 2, and D must be drawn before B.
            Need(indexes.Min() > Array.FindLastIndex(after, id => !selected.Contains(id)), "Native top order interleaves selected and unselected entities.", "NATIVE_DRAW_ORDER_MISMATCH");
            Need(table.FirstEntityIsDrawnBeforeSecond(unselected[^1], after[indexes.Min()]), "Native selected top boundary is not drawn last.", "NATIVE_DRAW_ORDER_MISMATCH");
        }
    }

    /// <summary>
    /// Built before any move so that an oversized receipt fails as not_started; handles are
    /// deduplicated with ordinal comparison across all operations.
    /// </summary>
    private static NanoCAD.Contracts.Result Outcome(NanoCAD.Contracts.ModifyArguments args, NanoCAD.Ipc.WriteJob job, NanoCAD.Contracts.ReadContext context)
    {
        var handles = args.Operations.SelectMany(edit => edit.Handles)
            .Distinct(StringComparer.Ordinal)
            .Select(handle => new NanoCAD.Contracts.EntityRef(args.BridgeId, args.DocumentId, handle))
            .ToArray();
        var result = NanoCAD.Contracts.Result.Ok(job.OriginalRequestId, new NanoCAD.Contracts.ModifiedEntities(
            args.OperationId, "committed", false, handles, Array.Empty<NanoCAD.Contracts.EntityRef>(),
            Array.Empty<NanoCAD.Contracts.EntityRef>(), Array.Empty<NanoCAD.Contracts.CopyMapping>(), "not_guaranteed",
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null,
            null), context, new[] {
            "ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id.",
            CadDrawOrder.Warning });
        // The receipt is serialized exactly as it will be sent, so the byte limit applies to the
        // real wire size.
        if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result, NanoCAD.Contracts.Wire.Json).Length > 241664)
            throw new NanoCAD.Contracts.DomainException("RESPONSE_LIMIT_EXCEEDED", "The complete selected drawing-order receipt exceeds actual response bytes; reduce the requested group before writing.");
        return result;
    }

    /// <summary>
    /// Any exception is caught and turned into an error reply; only a result that the job recorded
    /// as committed is returned as success.
    /// </summary>
    internal static NanoCAD.Contracts.Result Execute(NanoCAD.Contracts.ModifyArguments args, DocumentState state, NanoCAD.Ipc.WriteJob job, NanoCAD.Contracts.ReadContext context, NanoCAD.Ipc.JsonLog log)
    {
        Teigha.DatabaseServices.Transaction? tr = null;
        Exception? work = null;
        bool mutated = false;
        string phase = "preparation";
        try
        {
            var db = state.Document.Database;
            tr = db.TransactionManager.StartTransaction();
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            var result = Outcome(args, job, context);
            foreach (var plan in plans)
            {
                job.CheckCancellation();
                var drawTable = (Teigha.DatabaseServices.DrawOrderTable)tr.GetObject(plan.Table, Teigha.DatabaseServices.OpenMode.ForRead);
                // Each plan snapshots the order after the previous plans' moves, because all of
                // them run in one uncommitted transaction.
                var before = Order(drawTable, plan.Owner, tr, job.CheckCancellation);
                // Repeats the ownership check against the actual order, since an entity that
                // Resolve accepted may still be missing from the table's sequence.
                Need(plan.Selected.All(before.Contains) && (plan.Anchor.IsNull || before.Contains(plan.Anchor)),
                    "Selected/relative entity is absent from the actual native order.", "NATIVE_DRAW_ORDER_MISMATCH");
                var writable = (Teigha.DatabaseServices.DrawOrderTable)tr.GetObject(plan.Table, Teigha.DatabaseServices.OpenMode.ForWrite);
                using var selected = new Teigha.DatabaseServices.ObjectIdCollection(plan.Selected);
                phase = "native_draw_order";
                job.CheckCancellation();
                // Set before the native call, so an exception raised inside the move itself is
                // already reported as an unknown outcome.
                mutated = true;
                switch (plan.Edit.Position)
                {
                    case "top": writable.MoveToTop(selected); break;
                    case "bottom": writable.MoveToBottom(selected); break;
                    case "above": writable.MoveAbove(selected, plan.Anchor); break;
                    case "below": writable.MoveBelow(selected, plan.Anchor); break;
                }
                job.CheckCancellation();
                // Re-reads the order from the write-opened table so the check sees this
                // transaction's change.
                Verify(plan, before, Order(writable, plan.Owner, tr, job.CheckCancellation), writable, job.CheckCancellation);
            }
            phase = "native_commit";
            // BeginCommit comes before tr.Commit and RecordCommit after it; if anything fails in
            // between, no result is recorded and the reply becomes unknown.
            job.BeginCommit();
            tr.Commit();
            job.RecordCommit(result);
        }
        catch (Exception ex) { work = ex; }
        Exception? cleanup = null;
        // Disposal is attempted even after a failure, and its own exception is kept apart from the
        // work exception so that each can be reported.
        try { tr?.Dispose(); } catch (Exception ex) { cleanup = ex; }
        var committed = job.CommittedResult;
        // A recorded commit wins over any later exception; a cleanup failure only adds a warning
        // to the receipt.
        if (committed is not null)
        {
            if (cleanup is not null) committed = committed with { warnings = committed.warnings.Append("POST_COMMIT_CLEANUP_FAILED: Drawing-order commit is recorded; refresh current state before further writes.").ToArray() };
            job.RecordCommit(committed); return committed;
        }
        // The cause falls back from the domain error code to CANCELLED and then to a generic
        // native failure code.
        string code = work is NanoCAD.Contracts.DomainException d ? d.Error.code : work is OperationCanceledException ? "CANCELLED" : "NATIVE_DRAW_ORDER_FAILED";
        // Unknown when a move was started or cleanup failed, since the document may then hold
        // partial changes; otherwise nothing was written and not_started is reported.
        bool unknown = mutated || cleanup is not null;
        return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code,
            unknown ? "Native drawing-order mutation started or cleanup failed; inspect the current visible result and preserve the exact request. Do not submit another operation_id." : work?.Message ?? "Drawing-order change did not complete.",
            unknown ? "unknown" : "not_started", context, new { cause = code, stage = phase, native_error_status = (work as Teigha.Runtime.Exception)?.ErrorStatus.ToString(), cleanup_error = cleanup?.GetType().Name })
            with { warnings = new[] { "ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id.", Warning } };
    }
}
