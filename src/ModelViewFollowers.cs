using Multicad;
using Multicad.Constants;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Drawing views that follow a body: views kept in its history after the last model item
/// (ViewIds), and every view of the drawing that shows the body (Views). A feature is inserted
/// after the last model item, ahead of any history view, and the views must still resolve after
/// the rebuild.
/// </summary>
internal static class ModelViewFollowers
{
    internal sealed record Snapshot(McObjectId[] ViewIds, McObjectId LastModelItem, McObjectId LastHistoryItem, McObjectId[] Views)
    {
        internal bool HasFollowers => ViewIds.Length + Views.Length > 0;
    }

    static void Need(bool ok, string message) { if (!ok) throw new DomainException("MODEL_STATE_UNAVAILABLE", message, false); }

    /// <summary>Strict: history views must all trail the model items.</summary>
    internal static Snapshot Resolve(Mc3dSolid body, McObjectId[] contents, Action? cancel, bool strict)
    {
        cancel?.Invoke();
        var followers = contents.Where(id => id.GetObject() is DrawingView).ToArray();
        var model = contents.LastOrDefault(id => id.GetObject() is not DrawingView);
        Need(!strict || contents.SkipWhile(id => id.GetObject() is not DrawingView).All(followers.Contains), "History views are interleaved with model items.");
        var views = body.DbEntity.Document?.GetObjectIds().Where(id => id.GetObject() is DrawingView { Status: not McItemStatus.Erased } v
            && v.GetTop3dEntitiesInView()?.Contains(body.ID) == true).ToArray() ?? [];
        return new(followers, model, contents.LastOrDefault(), views);
    }

    /// <summary>Every following view must still be live before a feature goes in.</summary>
    internal static void PrepareInsertion(Snapshot s, bool suppress) =>
        Need(s.ViewIds.Concat(s.Views).All(id => id.GetObject() is HistoryItem { Status: not McItemStatus.Erased }), "A following drawing view is erased.");

    /// <summary>The new item goes right after the last model item.</summary>
    internal static void CompleteInsertion(Snapshot s, McObjectId created)
    {
        if (s.ViewIds.Length != 0 && created.GetObject() is HistoryItem item && item.OrderObjBefore != s.LastModelItem)
            Need(item.SetOrderObjBefore(s.LastModelItem, false), "The feature could not be placed ahead of the history views.");
    }

    /// <summary>The body stands on its own (no Boolean operand) and its history has not moved since the snapshot.</summary>
    internal static void CheckStandalone(Mc3dSolid body, Snapshot s, Action cancel)
    {
        cancel();
        if (!body.HostBooleanFeatureID.IsNull || body.LastPartItemID != s.LastHistoryItem)
            throw new DomainException("PRECONDITION_FAILED", "The body is a Boolean operand or its history changed.", false);
    }

    /// <summary>The views still resolve; strict also needs them rebuilt without error.</summary>
    internal static void Verify(Mc3dSolid body, Snapshot s, Action cancel, bool strict)
    {
        foreach (var id in s.ViewIds.Concat(s.Views))
        {
            cancel();
            Need(id.GetObject() is DrawingView v && v.Status != McItemStatus.Erased && (!strict || v.Status == McItemStatus.Ok), "A following drawing view did not rebuild.");
        }
    }

    internal static void VerifyAfterInsertion(Mc3dSolid body, Snapshot s, McObjectId created, Action cancel, bool strict)
    {
        Need(s.ViewIds.Length == 0 || created.GetObject() is HistoryItem item && item.OrderObjBefore == s.LastModelItem, "The feature is not ahead of the history views.");
        Verify(body, s, cancel, strict);
    }

    internal static Result WithWarnings(Result result, Snapshot s) => s.Views.Length == 0 ? result : result with
    {
        warnings = [.. result.warnings, $"MODEL_VIEWS_FOLLOW: {s.Views.Length} drawing view(s) show this body and were regenerated; review their dimensions."]
    };
}
