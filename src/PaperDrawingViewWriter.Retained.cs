using Multicad;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class PaperDrawingViewWriter
{
    /// <summary>
    /// The capture after creation holds every earlier view unchanged and in order, each created view
    /// once, in the scope's layout, and nothing else.
    /// </summary>
    private static void Retained(PaperDrawingViewScope.Scope scope, CadDrawingViewLifecycleState.Snapshot after, McObjectId[] created,
        Database db, Transaction tx, Action cancel)
    {
        cancel();
        var fresh = created.ToHashSet();
        PaperDrawingViewScope.Need(after.Views.Where(view => !fresh.Contains(view.Id)).SequenceEqual(scope.Before.Views)
                && after.Views.Count(view => fresh.Contains(view.Id)) == fresh.Count,
            "Existing native views changed, or views other than the created ones appeared.", "DRAWING_VIEW_UPDATE_MISMATCH");
        foreach (var view in after.Views.Where(view => fresh.Contains(view.Id)))
        {
            cancel();
            var entity = tx.GetObject(view.Entity, OpenMode.ForRead);
            PaperDrawingViewScope.Need(entity.Database == db && entity.OwnerId == scope.Space && view.Layout == scope.Layout,
                "A created view is not resident in the requested layout.", "OBJECT_IDENTITY_MISMATCH");
        }
    }
}
