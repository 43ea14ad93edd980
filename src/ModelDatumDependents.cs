using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Who depends on a work plane, as far as a sketch support may change it.</summary>
internal static class ModelDatumDependents
{
    /// <summary>Every item built on the plane must be a document-level item of the owner or an item of this body (SUPPORT_SCOPE_MISMATCH otherwise).</summary>
    internal static void RequireConsumerScope(WorkPlane datum, Mc3dSolid body, McDocument owner, Action cancel)
    {
        var history = ModelInventoryBudget.History(body, cancel);
        foreach (var id in datum.GetDependent())
        {
            cancel();
            var item = id.GetObjectOfType<HistoryItem>();
            ModelSketchLifecycleReader.Need(item is not null && (item.HostSolidID.IsNull ? item.DbEntity.Document?.ID == owner.ID : item.HostSolidID == body.ID && history.Contains(id)),
                "SUPPORT_SCOPE_MISMATCH", "The work plane is used by another part; it is not shared into this one.");
        }
    }

    /// <summary>
    /// The stored support node before the write, with the one change a new sketch on it makes admitted:
    /// its direct dependents may gain exactly that sketch.
    /// </summary>
    internal static JsonElement SupportAcquisition(JsonElement before, JsonElement after, string bodyKey, string newSketch, Action cancel)
    {
        cancel();
        var node = JsonNode.Parse(before.GetRawText())!.AsObject();
        if (node["dependents"] is JsonArray prior && after.TryGetProperty("dependents", out var current))
        {
            var old = prior.Select(x => x!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var now = current.EnumerateArray().Select(x => x.GetString()!).ToArray();
            if (old.IsSubsetOf(now) && now.All(x => old.Contains(x) || x.Equals(newSketch, StringComparison.OrdinalIgnoreCase)))
                node["dependents"] = JsonNode.Parse(current.GetRawText());
        }
        return Wire.Element(node);
    }
}
