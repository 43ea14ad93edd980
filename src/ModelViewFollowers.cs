using Multicad;
using Multicad.Constants;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// The drawing views that follow a body: views kept in its history after the last model item
/// (ViewIds) and the other views of the drawing that show it (Views), with the history tip around
/// them. A feature goes in after the last model item, ahead of any history view; an edit of the
/// body refreshes the views and proves they followed.
/// </summary>
internal static class ModelViewFollowers
{
    internal sealed record Snapshot(McObjectId[] ViewIds, McObjectId LastModelItem, McObjectId LastHistoryItem, McObjectId[] Views)
    {
        public bool HasFollowers => ViewIds.Length + Views.Length > 0;
    }

    static void Need(bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }
    static DrawingView View(McObjectId id) => id.GetObjectOfType<DrawingView>() is { Status: not McItemStatus.Erased } view ? view
        : throw new DomainException("MODEL_STATE_UNAVAILABLE", "A drawing view of the body is gone.");

    /// <summary>The body's views in its history and among the drawing's objects; with strict, none may be in error and history views must trail the model items.</summary>
    internal static Snapshot Resolve(Mc3dSolid body, McObjectId[] contents, Action? cancel, bool strict)
    {
        var (inHistory, shown) = (new List<McObjectId>(), new List<McObjectId>());
        foreach (var id in contents.Concat(body.DbEntity.Document?.GetObjectIds() ?? []).Distinct())
        {
            cancel?.Invoke();
            if (id.GetObjectOfType<DrawingView>() is not { Status: not McItemStatus.Erased } view || !contents.Contains(id) && view.GetTop3dEntitiesInView()?.Contains(body.ID) != true) continue;
            Need(!strict || view.Status != McItemStatus.Error, "MODEL_STATE_UNAVAILABLE", "A drawing view of the body is in error.");
            (contents.Contains(id) ? inHistory : shown).Add(id);
        }
        Need(!strict || contents.SkipWhile(id => id.GetObjectOfType<DrawingView>() is null).All(inHistory.Contains), "MODEL_STATE_UNAVAILABLE", "History views are interleaved with model items.");
        return new([.. inHistory], contents.LastOrDefault(id => id.GetObjectOfType<DrawingView>() is null), contents.LastOrDefault(), [.. shown]);
    }

    /// <summary>Regenerates the body's views after an edit that leaves its history order as it was.</summary>
    internal static void PrepareStandaloneRefresh(Mc3dSolid body, Snapshot views, Action cancel)
    {
        foreach (var id in views.ViewIds.Concat(views.Views)) { cancel(); View(id).DbEntity.Update(); }
    }

    /// <summary>Every following view must still be live before a feature goes in.</summary>
    internal static void PrepareInsertion(Snapshot s, bool suppress)
    {
        foreach (var id in s.ViewIds.Concat(s.Views)) View(id);
    }

    /// <summary>The new item goes right after the last model item.</summary>
    internal static void CompleteInsertion(Snapshot s, McObjectId created)
    {
        if (s.ViewIds.Length != 0 && created.GetObject() is HistoryItem item && item.OrderObjBefore != s.LastModelItem)
            Need(item.SetOrderObjBefore(s.LastModelItem, false), "MODEL_UPDATE_FAILED", "The feature could not be placed ahead of the history views.");
    }

    /// <summary>The body stands on its own (no Boolean operand) and its history has not moved since the snapshot.</summary>
    internal static void CheckStandalone(Mc3dSolid body, Snapshot s, Action cancel)
    {
        cancel();
        Need(body.HostBooleanFeatureID.IsNull && body.LastPartItemID == s.LastHistoryItem, "PRECONDITION_FAILED", "The body is a Boolean operand or its history changed.");
    }

    static void Followed(Snapshot s, Action cancel, bool strict)
    {
        foreach (var id in s.ViewIds.Concat(s.Views))
        {
            cancel();
            Need(!strict || View(id).Status == McItemStatus.Ok, "MODEL_UPDATE_FAILED", "A drawing view of the body did not update.");
        }
    }

    /// <summary>The history tip is still the one the views followed, and each view is still there (with strict, up to date).</summary>
    internal static void Verify(Mc3dSolid body, Snapshot views, Action cancel, bool strict)
    {
        Need(body.LastPartItemID == views.LastHistoryItem, "MODEL_STATE_UNAVAILABLE", "The body's history tip changed around its drawing views.");
        Followed(views, cancel, strict);
    }

    /// <summary>The new item sits ahead of the history views, and each view followed.</summary>
    internal static void VerifyAfterInsertion(Mc3dSolid body, Snapshot s, McObjectId created, Action cancel, bool strict)
    {
        Need(s.ViewIds.Length == 0 || created.GetObject() is HistoryItem item && item.OrderObjBefore == s.LastModelItem, "MODEL_STATE_UNAVAILABLE", "The feature is not ahead of the history views.");
        Followed(s, cancel, strict);
    }

    internal static Result WithWarnings(Result result, Snapshot s) => s.Views.Length + s.ViewIds.Length == 0 ? result : result with
    {
        warnings = [.. result.warnings, $"MODEL_VIEWS_FOLLOW: {s.Views.Length + s.ViewIds.Length} drawing view(s) show this body and were regenerated; review their dimensions."]
    };
}
