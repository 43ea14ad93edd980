/*
 * nested_attribute: sets the value of one attribute of a block reference that sits inside a block
 * definition, so every reference to that outer block shows the new value. Top-level references
 * are refused here: their attributes are ordinary entity edits.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadNestedAttributeEditor
{
    internal static bool Handles(StructureWriteArguments args) => args.Operations.Any(edit => edit is NestedAttributeEdit);

    /// <summary>
    /// Each plan keeps the edit's position among the nested attribute edits, the block definition
    /// that owns the reference, and the matched attribute.
    /// </summary>
    static (int Index, NestedAttributeEdit Edit, BlockTableRecord Owner, AttributeReference Attribute)[] Resolve(StructureWriteArguments args, Database db, Transaction tr, Action cancel)
        => CadEdits.Edits<NestedAttributeEdit>(args.Operations).Select((edit, index) =>
        {
            // The reference is looked up with ObjectId.Null as its space.
            var reference = CadEdits.Entity<BlockReference>(db, tr, ObjectId.Null, edit.Reference, cancel, false);
            var owner = (BlockTableRecord)tr.GetObject(reference.OwnerId, OpenMode.ForRead);
            // A layout owner means the reference is top-level, so the edit is OUT_OF_SCOPE.
            CadEdits.Need(!owner.IsLayout, "The reference is top-level, not nested in a block definition.", "OUT_OF_SCOPE", new { reference = edit.Reference });
            CadEdits.Block(db, tr, owner.Name);
            // A value must be a single line of at most 4096 characters, so "A\nB" is refused.
            CadEdits.Need(!edit.Value.Contains('\n') && edit.Value.Length <= 4096, "An attribute value is one line of up to 4096 characters.");
            // Tags are matched without regard to case, erased attributes are skipped, and the
            // first match wins when tags repeat.
            var attribute = reference.AttributeCollection.Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<AttributeReference>()
                .FirstOrDefault(a => !a.IsErased && string.Equals(a.Tag, edit.Tag, StringComparison.OrdinalIgnoreCase));
            CadEdits.Need(attribute is not null, $"The reference has no attribute tagged {edit.Tag}.", "OBJECT_NOT_FOUND", new { reference = edit.Reference, tag = edit.Tag });
            CadEdits.Need(!attribute!.IsConstant, "A constant attribute cannot be set.", "INVALID_ARGUMENT", new { tag = edit.Tag });
            CadEdits.Entity<AttributeReference>(db, tr, reference.ObjectId, attribute.Handle.ToString(), cancel);
            return (index, edit, owner, attribute);
        }).ToArray();

    internal static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tr, Action cancel)
        => Resolve(args, state.Document.Database, tr, cancel);

    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "nested_attribute", (db, tr, started) =>
        {
            // Plans are built again inside the write transaction before started() is called.
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            started();
            return CadEdits.Structure(args, plans.Select(plan =>
            {
                job.CheckCancellation();
                // The attribute is reopened for write by its id, because the plan holds the copy
                // that was opened for read.
                var attribute = (AttributeReference)tr.GetObject(plan.Attribute.ObjectId, OpenMode.ForWrite);
                attribute.TextString = plan.Edit.Value;
                // Reading TextString back confirms the attribute kept the exact value.
                CadEdits.Need(attribute.TextString == plan.Edit.Value, "The attribute did not keep the value.", "NATIVE_GEOMETRY_MISMATCH");
                // The change is reported on the outer block definition, because every reference to
                // that block shows the new value.
                return new StructureChange(plan.Index, plan.Edit.Operation, CadEdits.Ref(args, plan.Owner.ObjectId), "block", plan.Owner.Name, false,
                    new { reference = plan.Edit.Reference, tag = attribute.Tag, value = attribute.TextString });
            }).ToArray());
        });
}
