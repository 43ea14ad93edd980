/*
 * After commit: every viewport a creation reported is resident on the requested sheet with the
 * requested placement and view.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadViewportCreator
{
    /// <summary>
    /// Each item needs exactly one created change with its index; Single throws otherwise.
    /// </summary>
    internal static void VerifyCommitted(List<CadStructureWriter.Item> items, StructureChange[] changes, Database db, Action cancel)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        foreach (var item in items)
        {
            cancel();
            var edit = (ViewportEdit)item.Edit;
            var change = changes.Single(c => c.index == item.Index && c.created);
            // The tolerance is relative with an absolute floor: at a = 5000 it allows 5e-6, and at
            // a = 0.2 it allows 1e-9. A null expected value throws at .Value.
            bool Near(double a, double? b) => Math.Abs(a - b!.Value) <= 1e-9 * Math.Max(1, Math.Abs(a));
            // The viewport's owner must be the block table record of the layout that edit.Layout
            // names in the layout dictionary, and each size and centre is compared with Near.
            if (tr.GetObject(CadStructureWriter.Find(db, change.target.handle), OpenMode.ForRead) is not Viewport viewport
                || !layouts.Contains(edit.Layout!) || viewport.OwnerId != ((Layout)tr.GetObject(layouts.GetAt(edit.Layout!), OpenMode.ForRead)).BlockTableRecordId
                || !Near(viewport.CenterPoint.X, edit.Center!.X) || !Near(viewport.CenterPoint.Y, edit.Center.Y) || !Near(viewport.Width, edit.Width) || !Near(viewport.Height, edit.Height)
                || !Near(viewport.ViewCenter.X, edit.ViewCenter!.X) || !Near(viewport.ViewCenter.Y, edit.ViewCenter.Y) || !Near(viewport.ViewHeight, edit.ViewHeight))
                throw new DomainException("NATIVE_VIEWPORT_MISMATCH", "A created viewport differs from its request.", false, new { index = item.Index });
        }
    }
}
