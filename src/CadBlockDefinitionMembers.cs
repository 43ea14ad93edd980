/*
 * block_definition_members: copies top-level entities of the current space into a block
 * definition, at their coordinates taken as block coordinates, and erases members from it.
 * Resolve refuses a block that would contain itself and an edit that would leave it empty.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadBlockDefinitionMembers
{
    /// <summary>
    /// True when at least one operation in the request is a members edit; CadEdits.Edits picks the
    /// edits out later.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args) => args.Operations.Any(edit => edit is BlockDefinitionMembersEdit);

    /// <summary>True when the block record holds, at any depth, a reference to target.</summary>
    static bool Contains(BlockTableRecord block, ObjectId target, Transaction tr, HashSet<ObjectId> seen)
        => block.ObjectId == target || seen.Add(block.ObjectId) && block.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead, true)).OfType<BlockReference>()
            .Any(reference => Contains((BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead), target, tr, seen));

    /// <summary>
    /// Preflight and Execute both call this, so every check below runs once before the write and
    /// again inside the write transaction; Index is the position among members edits only, taken
    /// from Select's index overload.
    /// </summary>
    static (int Index, BlockDefinitionMembersEdit Edit, BlockTableRecord Block, Entity[] Add, Entity[] Remove)[] Resolve(StructureWriteArguments args, Database db, Transaction tr, Action cancel)
        => CadEdits.Edits<BlockDefinitionMembersEdit>(args.Operations).Select((edit, index) =>
        {
            var block = CadEdits.Block(db, tr, edit.Block);
            // An edit that lists neither additions nor removals is refused.
            CadEdits.Need(edit.Add.Length + edit.Remove.Length > 0, "block_definition_members needs add or remove.");
            var add = edit.Add.Select(handle => CadEdits.Entity<Entity>(db, tr, db.CurrentSpaceId, handle, cancel, false)).ToArray();
            // For each added reference, Contains walks its definition and every definition nested
            // in it, with a fresh seen set; reaching the target block means a cycle. Example:
            // adding a reference to B, where B holds a reference to this block A, reaches A inside
            // B and is refused.
            CadEdits.Need(add.All(entity => entity is not Viewport && (entity is not BlockReference reference || !Contains((BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead), block.ObjectId, tr, []))),
                "A block cannot contain itself or a viewport.", "INVALID_ARGUMENT");
            // Removals are looked up with the block as owner and deduplicated, so a handle listed
            // twice is erased once and counted once below.
            var remove = edit.Remove.Select(handle => CadEdits.Entity<Entity>(db, tr, block.ObjectId, handle, cancel)).DistinctBy(entity => entity.ObjectId).ToArray();
            int live = block.Cast<ObjectId>().Count(id => !id.IsErased);
            // live counts the member ids that are not erased. Any addition lets the edit pass;
            // otherwise fewer members must be removed than are live: with 3 live, removing 3 fails
            // and removing 2 passes.
            CadEdits.Need(add.Length > 0 || remove.Length < live, "The edit would leave the block definition empty.", "INVALID_ARGUMENT", new { block = edit.Block });
            return (index, edit, block, add, remove);
        }).ToArray();

    internal static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tr, Action cancel)
        => Resolve(args, state.Document.Database, tr, cancel);

    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "block_definition_members", (db, tr, started) =>
        {
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            started();
            return CadEdits.Structure(args, plans.Select(plan =>
            {
                // Reopened for write here; Resolve opened it for read.
                var block = (BlockTableRecord)tr.GetObject(plan.Block.ObjectId, OpenMode.ForWrite);
                var added = plan.Add.Select(entity =>
                {
                    job.CheckCancellation();
                    // The clone goes into the block, and the source entity is left in the current
                    // space.
                    var member = (Entity)entity.Clone();
                    var id = block.AppendEntity(member); tr.AddNewlyCreatedDBObject(member, true);
                    return id;
                }).ToArray();
                foreach (var entity in plan.Remove) tr.GetObject(entity.ObjectId, OpenMode.ForWrite).Erase();
                // Read back after the writes: every appended id must be valid and not erased, and
                // every removed member must be erased.
                CadEdits.Need(added.All(id => id.IsValid && !id.IsErased) && plan.Remove.All(entity => entity.IsErased), "The block definition did not take the member changes.", "NATIVE_GEOMETRY_MISMATCH");
                return new StructureChange(plan.Index, plan.Edit.Operation, CadEdits.Ref(args, block.ObjectId), "block", block.Name, false,
                    new { added = added.Select(id => CadEdits.Ref(args, id).handle).ToArray(), removed = plan.Remove.Select(entity => CadEdits.Ref(args, entity.ObjectId).handle).ToArray() });
            }).ToArray());
        });
}
