/*
 * Deletes one empty paper layout: a layout other than Model, not the active one and not the last
 * sheet, whose block holds nothing but its own sheet viewport. Resolve checks that reading only;
 * Apply checks it again in its own transaction, erases the layout, its dictionary entry and its
 * block, and calls the caller's commit callback just before Commit.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadEmptyLayoutDeletionWriter
{
    internal sealed record Resolved(ObjectId Layout, ObjectId Block, string Name);

    static DomainException Fail(string code, string message, object? details = null) => new(code, message, false, details);

    internal static Resolved Resolve(StructureWriteArguments args, StructureLifecycleEdit edit, Database db, Transaction tr, Action cancel)
    {
        cancel();
        var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        if (string.IsNullOrEmpty(edit.Name) || !layouts.Contains(edit.Name))
            throw Fail("OBJECT_NOT_FOUND", "No layout has that name.", new { layout = edit.Name });
        var layout = (Layout)tr.GetObject(layouts.GetAt(edit.Name), OpenMode.ForRead);
        if (layout.ModelType) throw Fail("OUT_OF_SCOPE", "The Model layout cannot be deleted.", new { layout = edit.Name });
        if (layout.BlockTableRecordId == db.CurrentSpaceId)
            throw Fail("LAYOUT_ACTIVE", "Activate another layout before deleting this one.", new { layout = edit.Name });
        var sheets = layouts.Cast<DBDictionaryEntry>().Count(e => !((Layout)tr.GetObject(e.Value, OpenMode.ForRead)).ModelType);
        if (sheets < 2) throw Fail("LAST_LAYOUT", "The last paper layout cannot be deleted.", new { layout = edit.Name });
        var block = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
        foreach (ObjectId id in block)
        {
            cancel();
            if (id.IsErased) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Viewport { Number: 1 })
                throw Fail("LAYOUT_NOT_EMPTY", "Only an empty layout is deleted; erase or move its objects first.", new { layout = edit.Name, handle = Validation.NormalizeHandle(id.Handle.ToString()) });
        }
        return new Resolved(layout.ObjectId, block.ObjectId, layout.LayoutName);
    }

    /// <summary>Erases the layout's sheet viewport, block, dictionary entry and the layout itself in tr.</summary>
    internal static void Erase(Resolved resolved, Database db, Transaction tr)
    {
        var block = (BlockTableRecord)tr.GetObject(resolved.Block, OpenMode.ForWrite);
        foreach (ObjectId id in block) if (!id.IsErased) tr.GetObject(id, OpenMode.ForWrite).Erase();
        ((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForWrite)).Remove(resolved.Layout);
        tr.GetObject(resolved.Layout, OpenMode.ForWrite).Erase();
        block.Erase();
    }

    internal static StructureChange Apply(int index, StructureWriteArguments args, Resolved resolved, Database db, WriteJob job, Action beginCommit)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var current = Resolve(args, (StructureLifecycleEdit)args.Operations[index], db, tr, job.CheckCancellation);
        if (current != resolved) throw Fail("LAYOUT_CHANGED", "The layout changed since it was resolved.", new { layout = resolved.Name });
        var reference = new EntityRef(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(resolved.Layout.Handle.ToString()));
        Erase(current, db, tr);
        beginCommit();
        tr.Commit();
        return new StructureChange(index, "delete_layout", reference, "layout", resolved.Name);
    }
}
