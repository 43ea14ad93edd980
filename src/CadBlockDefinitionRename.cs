/*
 * rename_block_definition: gives an ordinary block definition a new name. References point at the
 * record, not the name, so they follow it.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadBlockDefinitionRename
{
    /// <summary>
    /// True when at least one operation is a rename.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args) => args.Operations.Any(edit => edit is RenameBlockDefinition);

    static (int Index, RenameBlockDefinition Edit, BlockTableRecord Block)[] Resolve(StructureWriteArguments args, Database db, Transaction tr, Action cancel)
    {
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var edits = CadEdits.Edits<RenameBlockDefinition>(args.Operations);
        // New names are compared ignoring case, so renaming two blocks to Door and DOOR in one
        // request fails with NAME_COLLISION before any block is looked up.
        CadEdits.Need(edits.Select(edit => edit.NewName).Distinct(StringComparer.OrdinalIgnoreCase).Count() == edits.Length, "Each rename needs its own new name.", "NAME_COLLISION");
        return edits.Select((edit, index) =>
        {
            // Cancellation is checked before each edit is resolved.
            cancel();
            var block = CadEdits.Block(db, tr, edit.Block);
            // Each new name is checked against the block table as it stands before any rename in
            // this request runs.
            CadEdits.NewName(blocks, edit.NewName);
            return (index, edit, block);
        }).ToArray();
    }

    internal static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tr, Action cancel)
        => Resolve(args, state.Document.Database, tr, cancel);

    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "rename_block_definition", (db, tr, started) =>
        {
            // Resolve runs again inside the write transaction before started is called, so its
            // checks see the state that is being written.
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            started();
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return CadEdits.Structure(args, plans.Select(plan =>
            {
                job.CheckCancellation();
                var block = (BlockTableRecord)tr.GetObject(plan.Block.ObjectId, OpenMode.ForWrite);
                block.Name = plan.Edit.NewName;
                // After the assignment, the table must map the new name to this same record and
                // must no longer hold the old name.
                CadEdits.Need(blocks[plan.Edit.NewName] == block.ObjectId && !blocks.Has(plan.Edit.Block), "The block definition did not take the new name.", "NATIVE_GEOMETRY_MISMATCH");
                // previous_name is the name the request gave for the block.
                return new StructureChange(plan.Index, plan.Edit.Operation, CadEdits.Ref(args, block.ObjectId), "block", block.Name, false, new { previous_name = plan.Edit.Block });
            }).ToArray());
        });
}
