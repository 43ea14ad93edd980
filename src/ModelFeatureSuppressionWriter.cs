/*
 * Suppresses or restores one history item of a body; the part's rebuild takes a suppressed
 * feature's effect out of the body's solid and puts it back on restore.
 */
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using static NanoCADBridge.ModelFeatureEdits;

namespace NanoCADBridge;

internal static class ModelFeatureSuppressionWriter
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelFeatureSuppressionEdit);

    static (Body Body, ModelFeatureSuppressionEdit Edit, HistoryItem Item) Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
    {
        // The list pattern allows only a batch of exactly one suppression edit.
        Need(args.Operations is [ModelFeatureSuppressionEdit], "INVALID_ARGUMENT", "One suppression edit per request.");
        var e = (ModelFeatureSuppressionEdit)args.Operations[0];
        var b = ModelFeatureEdits.Resolve(args, e.ExpectedLastItemId, state, tx, cancel);
        // Only a HistoryItem of the body's current history is accepted; any other id fails inside
        // Feature.
        var item = Feature<HistoryItem>(b, e.FeatureId, cancel);
        // Asking for the state the item is already in is rejected, so every accepted edit really
        // changes it, and the message names the state it is already in.
        Need(item.IsSuppressed != e.Suppressed, "INVALID_ARGUMENT", e.Suppressed ? "The item is already suppressed." : "The item is not suppressed.");
        return (b, e, item);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel);

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        (Body Body, ModelFeatureSuppressionEdit Edit, HistoryItem Item) p = default;
        // Write sets the flag on the stored item; verify then reads it back after the rebuild,
        // since the rebuild can change the item.
        return Run(args, state, job, context, log, "MODEL_SUPPRESSION_FAILED", "MODEL_FEATURE_SUPPRESSION_CHANGED: Review the body and its drawing views.",
            tx => (p = Resolve(args, state, tx, job.CheckCancellation)).Body,
            _ => { p.Item.IsSuppressed = p.Edit.Suppressed; return p.Item.ID; },
            (_, _) => Need(p.Item.IsSuppressed == p.Edit.Suppressed, "MODEL_UPDATE_FAILED", "Native item did not keep its suppression."),
            (_, id, body) => Receipt(args, body) with { feature_suppression_changes = [new(0, body, id.ToString(), p.Edit.Suppressed)] });
    }
}
