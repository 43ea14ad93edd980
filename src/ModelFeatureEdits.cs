/*
 * The common frame of the model feature writers that CadWriter names alone: Resolve checks the one
 * edit's body (a current top-level Model Space representation on a usable layer whose history still
 * ends where the client read it), Run applies a write under an undo point, rebuilds the body (its
 * features make its solid there), verifies and commits; a failure before the commit is undone and
 * reported as rolled_back.
 */
using System.Diagnostics.CodeAnalysis;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelFeatureEdits
{
    /// <summary>
    /// Contents is the body's history as it was at resolve time, and Views is the drawing-view
    /// snapshot taken from that same history; Run later compares the history against both.
    /// </summary>
    internal sealed record Body(Mc3dSolid Solid, ObjectId Source, string Layer, McObjectId[] Contents, ModelViewFollowers.Snapshot Views);

    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat ok as true after the call, so the code after
    /// a Need can rely on the condition it checked.
    /// </summary>
    internal static void Need([DoesNotReturnIf(false)] bool ok, string code, string message, object? details = null)
    { if (!ok) throw new DomainException(code, message, false, details); }

    internal static Body Resolve(ModifyArguments args, string expectedLastItemId, DocumentState state, Transaction tx, Action? cancel)
    {
        // Each writer also checks the operation's kind; this check only enforces a single
        // operation.
        Need(args.Operations.Length == 1, "INVALID_ARGUMENT", "One model history edit per request.");
        var space = CadWriteSpace.Resolve(state.Document.Database, tx, "model");
        // Single() throws unless the operation names exactly one handle.
        var solid = ModelProfileDiscovery.Body(args.Operations[0].Handles.Single(), state, tx);
        var source = ModelHistoryEditGuard.CurrentRepresentation(solid, state, tx, cancel ?? (() => { }));
        var entity = (Solid3d)tx.GetObject(source, OpenMode.ForRead);
        // The entity's owner must be the Model Space block, which makes it a top-level entity, and
        // it must not be an empty solid.
        Need(entity.OwnerId == space && !entity.IsNull, "OUT_OF_SCOPE", "Use a nonempty top-level body.");
        var layer = (LayerTableRecord)tx.GetObject(entity.LayerId, OpenMode.ForRead);
        // A locked, off, frozen or dependent layer fails with LAYER_UNAVAILABLE before any undo
        // point exists.
        Need(!layer.IsLocked && !layer.IsOff && !layer.IsFrozen && !layer.IsDependent, "LAYER_UNAVAILABLE", "Body layer is unavailable.");
        // The comparison ignores case, and the current last item id goes back in the error details
        // so the client can read the history again.
        Need(solid.LastPartItemID.ToString().Equals(expectedLastItemId, StringComparison.OrdinalIgnoreCase), "PRECONDITION_FAILED",
            "The body's history changed since it was read; inspect_model_history again.", new { last_item_id = solid.LastPartItemID.ToString() });
        var contents = ModelInventoryBudget.History(solid, cancel).ToArray();
        // Views are resolved against the same contents array stored in Body.
        return new(solid, source, entity.Layer, contents, ModelViewFollowers.Resolve(solid, contents, cancel, true));
    }

    /// <summary>The body's history item of type T with this id: OUT_OF_SCOPE when absent, UNSUPPORTED_ENTITY_TYPE when of another kind.</summary>
    internal static T Feature<T>(Body b, string? id, Action? cancel) where T : class => ModelProfileDiscovery.Find<T>(b.Solid, id ?? "", cancel ?? (() => { }));

    /// <summary>
    /// Maps the wire values add and cut to the native operation; the writers' Resolve methods call
    /// it only to reject any other value early.
    /// </summary>
    internal static PartFeatureOperation Operation(string value) => value switch
    {
        "add" => PartFeatureOperation.OperAdd, "cut" => PartFeatureOperation.OperCut,
        _ => throw new DomainException("INVALID_ARGUMENT", "part_operation is add or cut.", false)
    };

    /// <summary>The body's solid volume now.</summary>
    internal static double Volume(Body b, DocumentState state)
    {
        // Opens its own short transaction and reads the volume from b.Source, the entity resolved
        // at the start of the edit.
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        return ModelFeatureOracle.Read((Solid3d)tx.GetObject(b.Source, OpenMode.ForRead)).Volume;
    }

    internal static ModifiedEntities Receipt(ModifyArguments args, EntityRef body) => new(args.OperationId, "committed", false, [body], [], [], [], "single_command");

    /// <summary>Write returns the feature it added or changed; Verify checks it after the rebuild.</summary>
    internal static Result Run(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log, string failure, string warning,
        Func<Transaction, Body> resolve, Func<Body, McObjectId> write, Action<Body, McObjectId> verify, Func<Body, McObjectId, EntityRef, ModifiedEntities> receipt)
    {
        McUndoPoint? undo = null;
        var stage = "preparation";
        try
        {
            Body b;
            // Resolution runs in a transaction that is disposed without a commit, so it only
            // reads.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction()) b = resolve(tx);
            job.CheckCancellation();
            ModelViewFollowers.CheckStandalone(b.Solid, b.Views, job.CheckCancellation);
            // The undo point starts only after resolution and the standalone check, so a refused
            // precondition leaves no undo step behind.
            undo = new McUndoPoint(false);
            undo.Start();
            stage = "native_write";
            log.Write(job.Operation, job.OriginalRequestId, "model_feature_checkpoint", 0L, stage, job.OperationId);
            var feature = write(b);
            stage = "rebuild";
            // All objects are updated before the rebuild; if RebuildPart reports errors, the throw
            // goes to the catch block, which undoes the step.
            McObjectManager.UpdateAll();
            Need(b.Solid.RebuildPart(), "MODEL_UPDATE_FAILED", "The body did not rebuild without errors.");
            stage = "verify";
            verify(b, feature);
            // If the history still ends at the item recorded in the view snapshot, the views are
            // checked as they were; otherwise the change is checked as an insertion of feature.
            if (b.Solid.LastPartItemID == b.Views.LastHistoryItem) ModelViewFollowers.Verify(b.Solid, b.Views, job.CheckCancellation, true);
            else ModelViewFollowers.VerifyAfterInsertion(b.Solid, b.Views, feature, job.CheckCancellation, true);
            EntityRef body;
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                // The representation is looked up again after the rebuild instead of reusing
                // b.Source; the receipt names that entity, and it must be non-empty and on the
                // original layer.
                var id = ModelHistoryEditGuard.CurrentRepresentation(b.Solid, state, tx, job.CheckCancellation);
                var solid = (Solid3d)tx.GetObject(id, OpenMode.ForRead);
                Need(!solid.IsNull && solid.Layer == b.Layer, "MODEL_UPDATE_FAILED", "The body is empty or changed layer.");
                body = new(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(id.Handle.ToString()));
            }
            var result = ModelViewFollowers.WithWarnings(Result.Ok(job.OriginalRequestId, receipt(b, feature, body), context, [warning]), b.Views);
            // Commit takes undo by ref; the catch block passes the current stage so Fail can
            // report where the edit stopped.
            return ModelUndoStep.Commit(job, ref undo, result);
        }
        catch (Exception ex) { return ModelUndoStep.Fail(job, undo, ex, context, stage, failure, "The model edit started and could not be undone; inspect the body before another write."); }
    }
}
