/*
 * block_definition_text: sets the text of one text member (single-line text, multiline text or
 * attribute definition default) of a block definition; every reference shows the new text.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadBlockDefinitionText
{
    /// <summary>
    /// True when at least one operation is a member text edit.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args) => args.Operations.Any(edit => edit is BlockDefinitionTextEdit);

    static (int Index, BlockDefinitionTextEdit Edit, BlockTableRecord Block, Entity Member)[] Resolve(StructureWriteArguments args, Database db, Transaction tr, Action cancel)
        => CadEdits.Edits<BlockDefinitionTextEdit>(args.Operations).Select((edit, index) =>
        {
            var block = CadEdits.Block(db, tr, edit.Block);
            // The handle is looked up with the block record as owner.
            var member = CadEdits.Entity<Entity>(db, tr, block.ObjectId, edit.Handle, cancel);
            // In the Teigha API AttributeDefinition derives from DBText, so attribute definitions
            // pass the DBText test.
            CadEdits.Need(member is DBText or MText, "The member is not a text.", "UNSUPPORTED_ENTITY_TYPE", new { handle = edit.Handle });
            // Texts hold up to 4096 characters, and a newline character is accepted only for
            // MText, so a two-line text passes for multiline text and fails for single-line text
            // and attribute definitions.
            CadEdits.Need(edit.Text.Length <= 4096 && (member is MText || !edit.Text.Contains('\n')), "A single-line text takes no line breaks; texts hold up to 4096 characters.");
            return (index, edit, block, member);
        }).ToArray();

    internal static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tr, Action cancel)
        => Resolve(args, state.Document.Database, tr, cancel);

    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "block_definition_text", (db, tr, started) =>
        {
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            started();
            return CadEdits.Structure(args, plans.Select(plan =>
            {
                job.CheckCancellation();
                // Reopened for write by id; Resolve opened the plan's member for read.
                var member = tr.GetObject(plan.Member.ObjectId, OpenMode.ForWrite);
                // MText takes Contents; everything else that reaches here passed the DBText check
                // and takes TextString.
                if (member is MText mtext) mtext.Contents = plan.Edit.Text; else ((DBText)member).TextString = plan.Edit.Text;
                // The property just written is read back and must equal the requested text
                // exactly.
                CadEdits.Need((member as MText)?.Contents == plan.Edit.Text || (member as DBText)?.TextString == plan.Edit.Text, "The member did not keep the text.", "NATIVE_GEOMETRY_MISMATCH");
                // The change targets the block and carries the edited member's handle in its
                // details.
                return new StructureChange(plan.Index, plan.Edit.Operation, CadEdits.Ref(args, plan.Block.ObjectId), "block", plan.Block.Name, false, new { member = CadEdits.Ref(args, member.ObjectId).handle });
            }).ToArray());
        });
}
