/*
 * After commit: every created or edited block definition is resident under its name with the
 * requested base point, comments and explodability.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadBlockWriter
{
    /// <summary>
    /// Opens its own transaction on the database; for each item, exactly one change must have the
    /// same index, since Single throws otherwise.
    /// </summary>
    internal static void VerifyCommitted(StructureWriteArguments args, List<CadStructureWriter.Item> items, StructureChange[] changes, Database db, Action cancel)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (var item in items)
        {
            // Cancellation is checked for each item.
            cancel();
            var edit = (BlockEdit)item.Edit;
            var change = changes.Single(c => c.index == item.Index);
            // The record under the requested name must carry the handle reported in the change;
            // origin, comments and explodability are compared only when the request set them, and
            // origin uses IsEqualTo's default tolerance.
            if (!table.Has(edit.Name) || Validation.NormalizeHandle(table[edit.Name].Handle.ToString()) != change.target.handle
                || tr.GetObject(table[edit.Name], OpenMode.ForRead) is not BlockTableRecord block
                || edit.Origin is { } o && !block.Origin.IsEqualTo(new Point3d(o.X, o.Y, o.Z))
                || edit.Comments is { } comments && block.Comments != comments || edit.Explodable is { } explodable && block.Explodable != explodable)
                throw new DomainException("BLOCK_DEFINITION_MISMATCH", "A committed block definition differs from its request.", false, new { index = item.Index, block = edit.Name, operation = args.Operations[item.Index].Operation });
        }
    }
}
