using Multicad;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class PaperDrawingViewWriter356
{
    /// <summary>
    /// The capture after creation holds every earlier view unchanged and in order, each created view
    /// once, in the scope's layout, and nothing else.
    /// </summary>
    private static void Retained(PaperDrawingViewScope356.Scope scope, CadDrawingViewLifecycleState345.Snapshot after, McObjectId[] created,
        Database db, Transaction tx, Action cancel)
    {
        cancel();
        var fresh = created.ToHashSet();
        PaperDrawingViewScope356.Need(after.Views.Where(view => !fresh.Contains(view.Id)).SequenceEqual(scope.Before.Views)
                && after.Views.Count(view => fresh.Contains(view.Id)) == fresh.Count,
            "Existing native views changed, or views other than the created ones appeared.", "DRAWING_VIEW_UPDATE_MISMATCH");
        foreach (var view in after.Views.Where(view => fresh.Contains(view.Id)))
        {
            cancel();
            var entity = tx.GetObject(view.Entity, OpenMode.ForRead);
            PaperDrawingViewScope356.Need(entity.Database == db && entity.OwnerId == scope.Space && view.Layout == scope.Layout,
                "A created view is not resident in the requested layout.", "OBJECT_IDENTITY_MISMATCH");
        }
    }
}
