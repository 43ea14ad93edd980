/*
 * Checks where create_drawing_views writes before the write, then rechecks it later. Prepare
 * validates the single operation and resolves the paper layout from its handle. It requires that
 * layout to be the active layout and sheet, maps each source handle to the native id of a Model
 * solid, and snapshots the existing views. Current later confirms that the same drawing, layout,
 * sheet and sources still hold. Every failed check throws a DomainException with its own code.
 */
using System.Diagnostics.CodeAnalysis;
using Multicad;
using Multicad.DatabaseServices;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Where create_drawing_views writes: the active paper layout's sheet, and the Model solids its views show.</summary>
internal static class PaperDrawingViewScope
{
    /// <summary>The sheet and the MultiCAD drawing (Lookup), the source bodies, the layout and its block record, and the views before.</summary>
    internal sealed record Scope(McDocument Sheet, McDocument Lookup, McObjectId[] Sources, ObjectId Layout, ObjectId Space,
        CadDrawingViewLifecycleState.Snapshot Before);

    internal static void Need([DoesNotReturnIf(false)] bool ok, string message, string code) { if (!ok) throw new DomainException(code, message); }

    /// <summary>
    /// A handle that the database does not know, or one whose object is erased, yields
    /// ObjectId.Null.
    /// </summary>
    static ObjectId Find(Database db, string handle) =>
        db.TryGetObjectId(new Handle((long)Convert.ToUInt64(Validation.NormalizeHandle(handle), 16)), out var id) && !id.IsErased ? id : ObjectId.Null;

    internal static Scope Prepare(StructureWriteArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        // The list pattern accepts exactly one operation, and only a CreateDrawingViewsEdit, which
        // makes the cast below valid.
        Need(args.Operations is [CreateDrawingViewsEdit], "create_drawing_views is written alone.", "INVALID_OPERATION_ORDER");
        var spec = (CreateDrawingViewsEdit)args.Operations[0];
        Need(double.IsFinite(spec.Scale) && spec.Scale > 0 && !string.IsNullOrWhiteSpace(spec.NamePrefix) && spec.SourceHandles.Length > 0,
            "create_drawing_views needs a name prefix, a positive scale and source handles.", "INVALID_ARGUMENT");
        var db = state.Document.Database;
        var lookup = CadDrawingViewEditState.Context(state);
        var layoutId = Find(db, spec.LayoutHandle);
        Need(!layoutId.IsNull, "Layout not found.", "OBJECT_NOT_FOUND");
        var layout = tx.GetObject(layoutId, OpenMode.ForRead) as Layout;
        Need(layout is { ModelType: false } && layout.OwnerId == db.LayoutDictionaryId, "layout_handle must name a paper layout of this drawing.", "OUT_OF_SCOPE");
        var sheet = McDocumentsManager.GetActiveSheet();
        // The layout must be both the database's current space and the active MultiCAD sheet,
        // compared by mapping the layout's block record handle into the lookup drawing.
        Need(db.CurrentSpaceId == layout.BlockTableRecordId && sheet is { IsModel: false }
            && sheet.ID == McObjectId.FromHandle(layout.BlockTableRecordId.Handle.Value, lookup.ID),
            "The requested paper layout must be the active layout.", "DOCUMENT_CONTEXT_MISMATCH");
        var model = ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var sources = spec.SourceHandles.Select(handle =>
        {
            cancel();
            var id = Find(db, handle);
            // Comparing OwnerId with the Model Space record keeps sources to top-level Model
            // solids; a solid owned by any other block record fails.
            Need(!id.IsNull && tx.GetObject(id, OpenMode.ForRead) is Solid3d solid && solid.OwnerId == model,
                "source_handles must name live top-level Model solids.", "SOURCE_SCOPE_MISMATCH");
            var body = McObjectId.FromHandle(id.Handle.Value, lookup.ID);
            Need(!body.IsNull, "A source solid has no native identity.", "SOURCE_SCOPE_MISMATCH");
            return body;
        }).ToArray();
        // Duplicates are checked after mapping, so two handles that resolve to the same solid also
        // fail.
        Need(sources.Distinct().Count() == sources.Length, "Each source is named once.", "SOURCE_SCOPE_MISMATCH");
        return new(sheet, lookup, sources, layoutId, layout.BlockTableRecordId, CadDrawingViewLifecycleState.Capture(state, tx, cancel));
    }

    /// <summary>The scope still holds: same drawing, active layout and sheet, and every source still resident.</summary>
    internal static void Current(Scope scope, DocumentState state, Action cancel)
    {
        cancel();
        var db = state.Document.Database;
        Need(CadDrawingViewEditState.Context(state).ID == scope.Lookup.ID && db.CurrentSpaceId == scope.Space && !scope.Layout.IsErased
            && McDocumentsManager.GetActiveSheet()?.ID == scope.Sheet.ID, "The active paper layout or drawing changed.", "DOCUMENT_CONTEXT_MISMATCH");
        // Sources are rechecked by their native handle in the database; a zero handle counts as
        // gone.
        Need(scope.Sources.All(source => source.Handle != 0 && db.TryGetObjectId(new Handle(source.Handle), out var id) && !id.IsErased),
            "A source solid is gone.", "SOURCE_SCOPE_MISMATCH");
    }
}
