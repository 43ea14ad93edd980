/*
 * What the model history writers share. A batch holds edits of one kind, each naming one model body.
 * Run resolves every edit, then applies them under one MultiCAD undo point, rebuilds the bodies and
 * commits with a receipt; any failure before the commit undoes the whole step (rolled_back once an
 * edit was applied, not_started before; unknown when the undo or its check fails).
 */
using System.Diagnostics.CodeAnalysis;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelHistoryWrite
{
    internal delegate P Resolver<T, P>(T edit, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, string bridge);

    internal static void Need([DoesNotReturnIf(false)] bool ok, string code, string message, object? details = null)
    { if (!ok) throw new DomainException(code, message, false, details); }

    /// <summary>The body's member with this id: a live T of its current history (OUT_OF_SCOPE, UNSUPPORTED_ENTITY_TYPE otherwise).</summary>
    internal static T Member<T>(Mc3dSolid body, string? id, Action cancel) where T : HistoryItem
    {
        var item = ModelProfileDiscovery.Find<T>(body, id ?? "", cancel);
        Need(item.Status != Multicad.Constants.McItemStatus.Erased, "OBJECT_ERASED", "The history member is erased.", new { id });
        return item;
    }

    /// <summary>A face of the body named by its model_face_id in a face inventory whose face_token is still current (STALE_TOPOLOGY, SUBENTITY_NOT_FOUND otherwise).</summary>
    internal static Multicad.McObjectId Face(Mc3dSolid body, string? faceId, string? token, DocumentState state, Transaction tx, string bridge, Action cancel)
    {
        var faces = Wire.Element(ModelFaceReader.Capture(ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel), state, bridge, CancellationToken.None, cancel));
        Need(faces.GetProperty("face_token").GetString() == token, "STALE_TOPOLOGY", "Read the body's current model faces (face_token) first.");
        var rows = faces.GetProperty("faces").EnumerateArray().Where(f => f.GetProperty("model_face_id").GetString()!.Equals(faceId, StringComparison.OrdinalIgnoreCase)).ToArray();
        Need(rows.Length == 1, "SUBENTITY_NOT_FOUND", "The face is not a current face of the body.", new { face_id = faceId });
        return Multicad.McObjectId.FromGsMarker(body.ID, long.Parse(rows[0].GetProperty("marker").GetString()!, System.Globalization.CultureInfo.InvariantCulture));
    }

    static T[] Edits<T>(ModifyArguments args) where T : EditSpec
    {
        WriteSpace.Check(args);
        Need(args.TargetSpace == "model", "OUT_OF_SCOPE", "Model history lives in Model space.");
        Need(args.Operations.Length > 0 && args.Operations.All(o => o is T), "INVALID_ARGUMENT", "These model edits cannot share a batch with other edit kinds.");
        return args.Operations.Cast<T>().ToArray();
    }

    static (P Plan, Mc3dSolid Body, string Handle) Resolve<T, P>(T edit, Resolver<T, P> resolve, DocumentState state, Transaction tx, Action cancel, string bridge) where T : EditSpec
    {
        Need(edit.Handles.Length == 1, "INVALID_ARGUMENT", "Name exactly one model body in handles.");
        var body = ModelProfileDiscovery.Body(edit.Handles[0], state, tx);
        var handle = Validation.NormalizeHandle(ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel).Handle.ToString());
        return (resolve(edit, body, state, tx, cancel, bridge), body, handle);
    }

    internal static void Preflight<T, P>(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel, Resolver<T, P> resolve) where T : EditSpec
    {
        foreach (var edit in Edits<T>(args)) Resolve(edit, resolve, state, tx, cancel ?? (() => { }), args.BridgeId);
    }

    /// <summary>apply makes one edit and returns its change record; receipt puts the records in the receipt; restored checks an undo.</summary>
    internal static Result Run<T, P>(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log,
        Resolver<T, P> resolve, Func<P, int, EntityRef, Transaction, object> apply, Func<ModifiedEntities, object[], ModifiedEntities> receipt, Func<bool>? restored = null) where T : EditSpec
    {
        McUndoPoint? undo = null;
        var (started, stage) = (false, "preparation");
        try
        {
            var edits = Edits<T>(args);
            job.CheckCancellation();
            undo = new McUndoPoint(false);
            undo.Start();
            using var tx = state.Document.Database.TransactionManager.StartTransaction();
            var plans = edits.Select(edit => Resolve(edit, resolve, state, tx, job.CheckCancellation, args.BridgeId)).ToArray();
            (started, stage) = (true, "native_edit");
            var changes = plans.Select((plan, index) => { job.CheckCancellation(); return apply(plan.Plan, index, new(args.BridgeId, args.DocumentId, plan.Handle), tx); }).ToArray();
            stage = "rebuild";
            foreach (var body in plans.Select(p => p.Body).Distinct())
                Need(body.RebuildPart(), "MODEL_UPDATE_FAILED", "The body's history does not rebuild after the edit.", new { body_id = body.ID.ToString() });
            tx.Commit();
            var bodies = plans.Select(p => p.Handle).Distinct().Select(h => new EntityRef(args.BridgeId, args.DocumentId, h)).ToArray();
            var result = Result.Ok(job.OriginalRequestId, receipt(new ModifiedEntities(args.OperationId, "committed", false, bodies, [], [], [], "single_command"), changes), context, []);
            stage = "native_commit";
            ModelUndoStep.Commit(job, ref undo, result);
            log.Write(job.Operation, job.OriginalRequestId, "model_history_edit", 0L, WireTypes.NameOf(typeof(T)), job.OperationId);
            return result;
        }
        catch (Exception ex) { return ModelUndoStep.Fail(job, undo, ex, context, stage, "MODEL_EDIT_FAILED", "The model edit started and could not be undone; inspect the document before another write and do not repeat it with a new operation_id.", started, restored); }
    }
}
