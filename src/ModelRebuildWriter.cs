/*
 * Rebuilds a body from its history; every unsuppressed item must come out healthy.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using static NanoCADBridge.ModelFeatureEdits;

namespace NanoCADBridge;

internal static class ModelRebuildWriter
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelRebuildEdit);

    static Body Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
    {
        // The list pattern accepts exactly one operation, and it must be a ModelRebuildEdit; a
        // second edit of any kind is refused.
        Need(args.Operations is [ModelRebuildEdit], "INVALID_ARGUMENT", "One rebuild per request.");
        return ModelFeatureEdits.Resolve(args, ((ModelRebuildEdit)args.Operations[0]).ExpectedLastItemId, state, tx, cancel);
    }

    /// <summary>
    /// Preflight only resolves, so the argument and body checks fail before the write job starts.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel);

    /// <summary>
    /// After the rebuild, every history item in the body's contents must be suppressed or have
    /// status Ok. Items that are not history items are ignored.
    /// </summary>
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log) =>
        Run(args, state, job, context, log, "MODEL_REBUILD_FAILED", "MODEL_REBUILT: The body was rebuilt from its history.",
            tx => Resolve(args, state, tx, job.CheckCancellation), b => b.Solid.ID,
            (b, _) => Need(b.Contents.All(id => id.GetObject() is not Multicad.Mc3D.HistoryItem i || i.IsSuppressed || i.Status.ToString() == "Ok"), "MODEL_UPDATE_FAILED", "A history item did not rebuild."),
            (_, _, body) => Receipt(args, body));
}
