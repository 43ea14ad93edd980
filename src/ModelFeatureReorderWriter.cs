/*
 * Moves one history item of a body right after another (or first). Every item must still come after
 * the items it is built from.
 */
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using static NanoCADBridge.ModelFeatureEdits;

namespace NanoCADBridge;

internal static class ModelFeatureReorderWriter
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelFeatureReorderEdit);

    static (Body Body, HistoryItem Item, McObjectId After) Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
    {
        // The list pattern allows only a batch of exactly one reorder edit.
        Need(args.Operations is [ModelFeatureReorderEdit], "INVALID_ARGUMENT", "One reorder per request.");
        var e = (ModelFeatureReorderEdit)args.Operations[0];
        var b = ModelFeatureEdits.Resolve(args, e.ExpectedLastItemId, state, tx, cancel);
        var item = Feature<HistoryItem>(b, e.FeatureId, cancel);
        // A null AfterId maps to the null id, which means the item is moved to the front of the
        // history.
        var after = e.AfterId is null ? McObjectId.Null : Feature<object>(b, e.AfterId, cancel) is McObject o ? o.ID : McObjectId.Null;
        Need(after != item.ID, "INVALID_ARGUMENT", "An item cannot follow itself.");
        var order = b.Contents.Where(x => x != item.ID).ToList();
        // Builds the planned order without touching the body. For example, moving D after A in
        // [A,B,C,D] removes D to give [A,B,C], then inserts it at index 1 to give [A,D,B,C].
        order.Insert(after.IsNull ? 0 : order.IndexOf(after) + 1, item.ID);
        // Finds the first position whose critical dependencies sit later in the planned order. In
        // [A,D,B,C] with D built from C, C's index 3 is greater than D's index 1, so D is
        // reported.
        var broken = order.Select((x, i) => (x, i)).FirstOrDefault(p => p.x.GetObject() is HistoryItem h && h.GetCriticalDependsOn().Any(d => order.IndexOf(d) > p.i));
        // FirstOrDefault leaves x at its default when no item is out of place; otherwise the
        // offending item's id goes into item_id.
        Need(broken.x.IsNull, "INVALID_OPERATION_ORDER", "The new order puts an item before one it is built from.", new { item_id = broken.x.ToString() });
        return (b, item, after);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel);

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        (Body Body, HistoryItem Item, McObjectId After) p = default;
        return Run(args, state, job, context, log, "MODEL_REORDER_FAILED", "MODEL_FEATURE_REORDERED: Review the body and its drawing views.",
            tx => (p = Resolve(args, state, tx, job.CheckCancellation)).Body,
            _ => { Need(p.Item.SetOrderObjBefore(p.After, false), "MODEL_UPDATE_FAILED", "Native history rejected the order."); return p.Item.ID; },
            (_, _) => Need(p.Item.OrderObjBefore == p.After, "MODEL_UPDATE_FAILED", "Native item is not where it was put."),
            (_, id, body) => Receipt(args, body) with { feature_mappings = [new(0, body, id.ToString(), "reordered")] });
    }
}
