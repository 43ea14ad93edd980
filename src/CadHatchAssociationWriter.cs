/*
 * detach_hatch_association: associative hatches keep their loops and stop following their
 * boundary curves. The hatch drops its association and every source curve drops its reverse link
 * to the hatch; the curves themselves are not changed.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Preflight and Execute both go through Resolve, so the two apply the same checks in the same
/// order.
/// </summary>
internal static class CadHatchAssociationWriter
{
    /// <summary>
    /// True when any edit is a detach; Edits inside Resolve then refuses the request if other edit
    /// kinds share it.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is DetachHatchAssociation);

    /// <summary>Each hatch with the source curves it follows; a non-associative hatch is refused.</summary>
    static (Hatch Hatch, ObjectId[] Sources)[] Resolve(ModifyArguments args, Database db, Transaction tr, Action cancel)
    {
        var space = CadEdits.Space(args, db, tr);
        // Handles are de-duplicated across edits, so a hatch named twice is resolved and written
        // once.
        return CadEdits.Edits<DetachHatchAssociation>(args.Operations).SelectMany(edit => edit.Handles).Distinct().Select(handle =>
        {
            var hatch = CadEdits.Entity<Hatch>(db, tr, space, handle, cancel);
            // Refusals here throw DomainException before started is called, so Run reports them as
            // not_started.
            CadEdits.Need(hatch.Associative, "The hatch is not associative.", "PRECONDITION_FAILED", new { handle });
            using var sources = hatch.GetAssociatedObjectIds();
            foreach (ObjectId id in sources)
            {
                // Each source curve's layer must be unlocked, because the curves are written too
                // when their reactor to the hatch is removed.
                var layer = (LayerTableRecord)tr.GetObject(((Entity)tr.GetObject(id, OpenMode.ForRead)).LayerId, OpenMode.ForRead);
                CadEdits.Need(!layer.IsLocked, "A boundary curve of the hatch is on a locked layer.", "LAYER_UNAVAILABLE", new { handle, source = id.Handle.ToString() });
            }
            // The ids are copied into an array before the collection is disposed at the end of the
            // lambda.
            return (hatch, sources.ToArray());
        }).ToArray();
    }

    /// <summary>
    /// Runs the same read-only resolution with a no-op cancel when none is given, surfacing
    /// refusals without writing.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tr, Action? cancel = null)
        => Resolve(args, state.Document.Database, tr, cancel ?? (() => { }));

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "detach_hatch_association", (db, tr, started) =>
        {
            // Every hatch is resolved and checked before the first write.
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            started();
            foreach (var (target, sources) in plans)
            {
                job.CheckCancellation();
                // Resolve opened the hatch for read, so it is reopened for write by id in the same
                // transaction.
                var hatch = (Hatch)tr.GetObject(target.ObjectId, OpenMode.ForWrite);
                hatch.RemoveAssociatedObjectIds();
                foreach (var id in sources) tr.GetObject(id, OpenMode.ForWrite).RemovePersistentReactor(hatch.ObjectId);
                // A link still held on either side throws after started, so Run rolls back the
                // whole request, including hatches already detached.
                CadEdits.Need(!hatch.Associative && hatch.NumberOfLoops > 0 && sources.All(id => !tr.GetObject(id, OpenMode.ForRead).GetPersistentReactorIds().Contains(hatch.ObjectId)),
                    "The hatch or a boundary curve kept the association.", "NATIVE_HATCH_MISMATCH");
            }
            // The receipt lists each hatch followed by its sources, and Modified drops repeated
            // handles, so a curve shared by two hatches appears once.
            return CadEdits.Modified(args, plans.SelectMany(plan => plan.Sources.Prepend(plan.Hatch.ObjectId)).Select(id => CadEdits.Ref(args, id)));
        });
}
