using Multicad;
using Multicad.Constants;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// The drawing views that follow a body (views in its history or that show it) and the history
/// tip around them, so an edit of the body can refresh them and prove they followed.
/// </summary>
internal static class ModelViewFollowers
{
    /// <summary>The views of a body, its history's last non-view item and its last item.</summary>
    internal sealed record Snapshot(McObjectId[] ViewIds, McObjectId LastModelItem, McObjectId LastHistoryItem)
    {
        public bool HasFollowers => ViewIds.Length > 0;
    }

    static void Need(bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }
    static DrawingView View(McObjectId id) => id.GetObjectOfType<DrawingView>() is { Status: not McItemStatus.Erased } view ? view
        : throw new DomainException("MODEL_STATE_UNAVAILABLE", "A drawing view of the body is gone.");

    /// <summary>The body's views among its history and the drawing's objects; with strict, none may be in error.</summary>
    internal static Snapshot Resolve(Mc3dSolid body, McObjectId[] contents, Action cancel, bool strict)
    {
        var views = new List<McObjectId>();
        foreach (var id in contents.Concat(body.DbEntity.Document?.GetObjectIds() ?? []).Distinct())
        {
            cancel();
            if (id.GetObjectOfType<DrawingView>() is not { Status: not McItemStatus.Erased } view || !contents.Contains(id) && view.GetTop3dEntitiesInView()?.Contains(body.ID) != true) continue;
            Need(!strict || view.Status != McItemStatus.Error, "MODEL_STATE_UNAVAILABLE", "A drawing view of the body is in error.");
            views.Add(id);
        }
        return new([.. views], contents.LastOrDefault(id => id.GetObjectOfType<DrawingView>() is null), contents.LastOrDefault());
    }

    /// <summary>Regenerates the body's views after an edit that leaves its history order as it was.</summary>
    internal static void PrepareStandaloneRefresh(Mc3dSolid body, Snapshot views, Action cancel)
    {
        foreach (var id in views.ViewIds) { cancel(); View(id).DbEntity.Update(); }
    }

    /// <summary>The history tip is still the one the views followed, and each view is still there (with strict, up to date).</summary>
    internal static void Verify(Mc3dSolid body, Snapshot views, Action cancel, bool strict)
    {
        Need(body.LastPartItemID == views.LastHistoryItem, "MODEL_STATE_UNAVAILABLE", "The body's history tip changed around its drawing views.");
        foreach (var id in views.ViewIds)
        {
            cancel();
            Need(!strict || View(id).Status == McItemStatus.Ok, "MODEL_UPDATE_FAILED", "A drawing view of the body did not update.");
        }
    }
}
