/*
 * Deletes one history item of a body with every item built from it, as a fresh deletion read
 * describes them (its token must still hold and the item must be eligible). Dependents go first,
 * latest first; the part's rebuild takes each deleted feature's effect out of the body's solid.
 */
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using static NanoCADBridge.ModelFeatureEdits;

namespace NanoCADBridge;

internal static class ModelFeatureDeletionWriter
{
    /// <summary>
    /// True when any operation is a feature deletion; Resolve then requires it to be the only
    /// operation, so a mixed batch is routed here and rejected.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelFeatureDeletionEdit);

    static (Body Body, McObjectId[] Doomed) Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
    {
        // The list pattern matches only a batch of exactly one operation that is a deletion edit.
        Need(args.Operations is [ModelFeatureDeletionEdit], "INVALID_ARGUMENT", "One feature deletion per request.");
        var e = (ModelFeatureDeletionEdit)args.Operations[0];
        var b = ModelFeatureEdits.Resolve(args, e.ExpectedLastItemId, state, tx, cancel);
        // Rebuilds the deletion read from the edit's own handle and feature id, so the token is
        // computed the same way as in the read the client made; a null FeatureId is passed as an
        // empty id.
        var read = ModelFeatureDeletionReader.Read(new Arguments { Handles = [e.Handles[0]], ModelFeatureDeletionIds = [e.FeatureId ?? ""] }, state, tx, cancel ?? (() => { }))[0];
        // The client must echo the token from its latest read; if the freshly computed token
        // differs, the deletion is refused before anything is written.
        Need(read.deletion_token == e.DeletionToken, "PRECONDITION_FAILED", "The deletion read changed; read it again.");
        Need(read.eligible, "MODEL_HAS_EXTERNAL_DEPENDENTS", "The item cannot be deleted: " + read.ineligible_reason + ".");
        var doomed = read.dependent_ids.Append(read.feature_id).ToHashSet();
        // Filtering Contents keeps history order, and Reverse puts the latest item first so
        // dependents are erased before what they are built from: Contents [A,B,C,D] with doomed
        // {B,D} gives [D,B].
        return (b, b.Contents.Where(x => doomed.Contains(x.ToString())).Reverse().ToArray());
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel);

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        (Body Body, McObjectId[] Doomed) p = default;
        // The resolve lambda stores the plan in p, and the write, verify and receipt lambdas read
        // it from there.
        return Run(args, state, job, context, log, "MODEL_DELETION_FAILED", "MODEL_FEATURE_DELETED: The item and those built from it were deleted; review the body and its drawing views.",
            tx => (p = Resolve(args, state, tx, job.CheckCancellation)).Body,
            _ =>
            {
                foreach (var id in p.Doomed) Need(id.GetObjectOfType<HistoryItem>()!.DbEntity.Erase(), "MODEL_UPDATE_FAILED", "Native history refused the deletion.", new { item_id = id.ToString() });
                // Returns the last id in Doomed, which is the earliest of the deleted items in
                // history order.
                return p.Doomed[^1];
            },
            (b, _) => Need(!b.Solid.GetPartContents(false).Any(p.Doomed.Contains), "MODEL_UPDATE_FAILED", "A deleted item is still in the history."),
            (_, id, body) => Receipt(args, body) with { feature_mappings = p.Doomed.Select((x, i) => new ModelFeatureMapping(i, body, x.ToString(), "deleted")).ToArray() });
    }
}
