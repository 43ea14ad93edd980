/*
 * Maps space, a layout name and a block name to one block table record opened for read, returned
 * as a Scope whose kind is model, paper or block_definition and whose ScopeId is the record's
 * handle. Names that resolve to nothing raise OBJECT_NOT_FOUND; a layout block named as a block
 * definition, or an unknown space, raises INVALID_ARGUMENT.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Resolves the block whose contents inspect_block walks: Model space, the active paper layout or
/// a named paper layout (block_space), or a named block definition.
/// </summary>
internal static class CadBlockSpace
{
    internal sealed record Scope(string Kind, BlockTableRecord Block, string ScopeId);

    public static Scope Resolve(Transaction tr, Database db, string? space, string? blockSpace, string? blockName)
    {
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        BlockTableRecord Open(ObjectId id) => (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
        // With no space given, a block name selects block and its absence selects model.
        switch (space ?? (blockName is null ? "model" : "block"))
        {
            case "model":
                var model = Open(blocks[BlockTableRecord.ModelSpace]);
                return new Scope("model", model, model.Handle.ToString());
            // This guarded case must stay above the plain paper case, which takes the active
            // layout when no layout is named.
            case "paper" when blockSpace is not null:
                var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                // The named entry must exist and must be a Layout whose ModelType is false.
                if (!layouts.Contains(blockSpace) || tr.GetObject(layouts.GetAt(blockSpace), OpenMode.ForRead) is not Layout { ModelType: false } layout)
                    throw new DomainException("OBJECT_NOT_FOUND", "No paper layout has that name.");
                var sheet = Open(layout.BlockTableRecordId);
                return new Scope("paper", sheet, sheet.Handle.ToString());
            case "paper":
                var active = Open(CadWriteSpace.Resolve(db, tr, "paper"));
                return new Scope("paper", active, active.Handle.ToString());
            case "block":
                if (string.IsNullOrEmpty(blockName) || !blocks.Has(blockName)) throw new DomainException("OBJECT_NOT_FOUND", "No block definition has that name.");
                var definition = Open(blocks[blockName]);
                if (definition.IsLayout) throw new DomainException("INVALID_ARGUMENT", "block_name names a layout; use space model or paper.");
                return new Scope("block_definition", definition, definition.Handle.ToString());
            default:
                throw new DomainException("INVALID_ARGUMENT", "space must be model, paper or block.");
        }
    }
}
