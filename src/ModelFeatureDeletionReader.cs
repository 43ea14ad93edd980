using Multicad.Constants;
using Multicad.Mc3D;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Reads the history items of one body that a deletion would remove.</summary>
internal static class ModelFeatureDeletionReader
{
    /// <summary>
    /// args.Handles holds exactly one body; each requested id must be in its current history
    /// (OUT_OF_SCOPE otherwise). An item is eligible when it is not erased and every item that
    /// depends on it, directly or not, belongs to the same body's history.
    /// </summary>
    internal static ModelFeatureDeletionRead[] Read(Arguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var body = ModelProfileDiscovery.Body(args.Handles.Single(), state, tx);
        var history = ModelInventoryBudget.History(body, cancel);
        var budget = new ModelInventoryBudget(cancel);
        return (args.ModelFeatureDeletionIds ?? []).Select(id =>
        {
            var item = ModelProfileDiscovery.Find<HistoryItem>(body, id, cancel);
            var dependents = item.GetAllDependent(false);
            var reason = item.Status == McItemStatus.Erased ? "feature_erased"
                : item.HostSolidID != body.ID ? "feature_not_hosted_by_body"
                : dependents.Any(d => !history.Contains(d)) ? "dependents_outside_body_history" : null;
            var read = new ModelFeatureDeletionRead(item.ID.ToString(), item.GetType().FullName!, item.Name, item.Status.ToString(), item.IsSuppressed,
                dependents.Select(d => d.ToString()).ToArray(), reason is null, reason, body.LastPartItemID.ToString(), "");
            read = read with { deletion_token = ModelProfileDiscovery.Token(read) };
            budget.Add(read);
            return read;
        }).ToArray();
    }
}
