/*
 * delete_sketch_constraints: removes relations of one native part sketch (a dimension's variable
 * goes with it), solves the sketch and rebuilds the part under one undo point, which puts all of it
 * back on a failure before the commit. Resolve reads the sketch and checks every id names one of
 * its relations; Execute then proves that exactly those are gone and every other one remains.
 */
using System.Text.Json;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class NativeSketchConstraintRemoval
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is DeleteSketchConstraints);

    static void Need(bool ok, string code, string message) => NativeSketchMembers.Need(ok, code, message);
    static JsonElement[] Rows(NativeSketchConstraintState.Snapshot state) => [.. state.Relations.GetProperty("constraints").EnumerateArray()];

    static NativeSketchConstraintState.Snapshot Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        // The pattern admits exactly one operation, a DeleteSketchConstraints on exactly one body
        // handle; anything more fails with INVALID_OPERATION_ORDER.
        Need(args.Operations is [DeleteSketchConstraints { Handles.Length: 1 }], "INVALID_OPERATION_ORDER", "delete_sketch_constraints is the sole operation, on one body.");
        var edit = (DeleteSketchConstraints)args.Operations[0];
        // Ids are compared case-insensitively, so "C1" and "c1" count as a duplicate, and an empty
        // list is refused. Distinct ids are what make the count check in Execute exact.
        Need(edit.ConstraintIds.Length > 0 && edit.ConstraintIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() == edit.ConstraintIds.Length,
            "INVALID_ARGUMENT", "Name one or more distinct relation ids.");
        // plan is false, so this read does not replace the thread's planned write.
        var before = NativeSketchConstraintState.Capture(edit.Handles[0], edit.SketchId, args, state, tx, cancel, false);
        Need(!before.Sketch.Sketch.IsInEditMode, "SKETCH_EDIT_UNAVAILABLE", "The sketch is open in its editor.");
        // Every id must name one of the captured relations before anything is removed; one unknown
        // id rejects the whole request.
        foreach (var id in edit.ConstraintIds)
            Need(Rows(before).Any(row => NativeSketchConstraintState.Same(row.GetProperty("id").GetString(), id)), "OBJECT_NOT_FOUND", $"The sketch has no relation '{id}'.");
        return before;
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel ?? (() => { }));

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // Stays null until the undo point is created, and is passed by ref to Commit or as it
        // stands to Fail.
        McUndoPoint? undo = null;
        var stage = "preparation";
        // Each checkpoint is logged and kept in stage, which the catch reports as where the
        // failure happened.
        void Trace(string next) { stage = next; log.Write(job.Operation, job.OriginalRequestId, "sketch_constraint_removal_checkpoint", 0L, next, job.OperationId); }
        try
        {
            var db = state.Document.Database;
            var edit = (DeleteSketchConstraints)args.Operations[0];
            NativeSketchConstraintState.Snapshot before;
            // The snapshot is read in a transaction that closes before the undo point opens, so
            // none stays open across the native removals.
            using (var read = db.TransactionManager.StartTransaction()) before = Resolve(args, state, read, job.CheckCancellation);
            bool Requested(string? id) => edit.ConstraintIds.Contains(id, StringComparer.OrdinalIgnoreCase);
            var sketch = before.Sketch.Sketch;
            job.CheckCancellation();
            undo = new McUndoPoint(false);
            undo.Start();
            Trace("undo_point_started");
            var variables = new List<Multicad.McObjectId>();
            // Native keys are matched by their string form against the requested ids,
            // case-insensitively, as Resolve matched the rows.
            using (var manager = NativeSketchMembers.Manager(sketch, false))
                foreach (var key in manager!.GetAllConstraints()!.Where(k => Requested(k.ToString())))
                {
                    job.CheckCancellation();
                    // A dimensional relation's variable id is read before the relation goes, so
                    // the final check can prove the variable was deleted with it.
                    using (var info = manager.GetConstraintInfo(key)) if (info is { VarId.IsNull: false }) variables.Add(info.VarId);
                    Need(manager.RemoveConstraint(key), "CONSTRAINT_REJECTED", "The native sketch refused to remove a relation.");
                }
            Trace("relations_removed");
            // One explicit solve follows all removals; then the sketch entity is updated and the
            // part rebuilt, with UpdateAll before and after the rebuild.
            Need(sketch.ApplyConstraints(true), "CONSTRAINT_SOLVE_FAILED", "Native explicit sketch solve failed.");
            sketch.DbEntity.Update();
            McObjectManager.UpdateAll();
            Need(before.Part.Body.RebuildPart(), "MODEL_UPDATE_FAILED", "Native retained part rebuild failed.");
            McObjectManager.UpdateAll();
            Trace("part_rebuilt");
            NativeSketchConstraintState.Snapshot after;
            // A fresh transaction after the rebuild reads the sketch as it now stands.
            using (var read = db.TransactionManager.StartTransaction())
                after = NativeSketchConstraintState.Capture(edit.Handles[0], edit.SketchId, args, state, read, job.CheckCancellation, false);
            var kept = Rows(after).Select(row => row.GetProperty("id").GetString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Every prior relation must be gone exactly when it was requested, no relation may be
            // new, and no removed variable may still be found. For example, with 5 relations and 2
            // ids, kept must hold the other 3 and neither removed id.
            using (var owner = sketch.DbEntity.Document!.GetDocumentVariablesManager(Constraint2dNetType.DraftingStandard))
                Need(Rows(before).All(row => Requested(row.GetProperty("id").GetString()) != kept.Contains(row.GetProperty("id").GetString())) &&
                    kept.Count == Rows(before).Length - edit.ConstraintIds.Length && variables.All(v => owner.GetVariableInfo(v) is null),
                    "MODEL_UPDATE_FAILED", "The sketch does not hold exactly its other relations after the removal.");
            ModelViewFollowers.Verify(after.Part.Body, before.Part.Views, job.CheckCancellation, true);
            // Receipt rows come from the before snapshot, because removed relations no longer
            // appear after; the stored type name is parsed back to a ConstraintType to get its
            // kind.
            var changes = Rows(before).Where(row => Requested(row.GetProperty("id").GetString())).Select(row => new SketchConstraintChange(edit.SketchId,
                row.GetProperty("id").GetString()!, NativeSketchMembers.Kind(Enum.Parse<ConstraintType>(row.GetProperty("type").GetString()!)),
                row.GetProperty("first"), row.GetProperty("second"), row.GetProperty("variable_id").GetString(), row.GetProperty("value"), row.GetProperty("third"))).ToArray();
            // The body is reported by the handle of its representation as read after the rebuild.
            var body = new EntityRef(context.bridge_id, state.Id, after.Part.Representation.Handle.ToString());
            var result = Result.Ok(job.OriginalRequestId, new ModifiedEntities(args.OperationId, "committed", false, [body], [], [], [], "single_command",
                sketch_constraint_changes: changes), context, after.Part.Warnings);
            Trace("native_commit");
            return ModelUndoStep.Commit(job, ref undo, result);
        }
        catch (Exception ex) { return ModelUndoStep.Fail(job, undo, ex, context, stage, "SKETCH_CONSTRAINT_WRITE_FAILED", "The relation removal started and could not be undone; inspect the sketch before another write."); }
    }
}
