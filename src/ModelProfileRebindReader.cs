using Multicad.Constants;
using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>What an extrusion's profile could be rebound to (set_model_extrusion_profile).</summary>
internal static class ModelProfileRebindReader
{
    /// <summary>
    /// The current profile and sketch, whether the profile is healthy, and the candidates: the other
    /// profiles of the same body's history that are healthy, unsuppressed and consumed by no feature.
    /// </summary>
    internal static object Describe(ExtrudeFeature extrusion)
    {
        static bool Healthy(HistoryItem? item) => item is { Status: McItemStatus.Ok or McItemStatus.NeedUpdate, IsSuppressed: false };
        var current = extrusion.ProfileID.GetObjectOfType<SketchProfile>();
        var history = extrusion.HostSolidID.GetObjectOfType<Mc3dSolid>()?.GetPartContents(false) ?? [];
        var candidates = history
            .Where(id => id != extrusion.ProfileID && id.GetObjectOfType<SketchProfile>() is { } profile && Healthy(profile) && ModelProfileDiscovery.Consumers(profile, history).Length == 0)
            .Select(id => id.ToString()).ToArray();
        return new
        {
            profile_id = ModelProfileDiscovery.Id(extrusion.ProfileID), sketch_id = current is null ? null : ModelProfileDiscovery.Id(current.ParentSketchID),
            profile_healthy = Healthy(current), candidate_profile_ids = candidates, candidate_scope = "same_body_history_unconsumed_healthy_profiles"
        };
    }
}
