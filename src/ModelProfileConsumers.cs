using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// The features of a document built from one profile, taken before a write so that the write can
/// prove it changed no consumer but the feature it edited or added.
/// </summary>
internal static class ModelProfileConsumers
{
    internal sealed record Snapshot(McObjectId Profile, McObjectId Host, string[] Consumers);

    internal static Snapshot Capture(SketchProfile profile, McDocument owner, Action cancel) =>
        new(profile.ID, profile.HostSolidID, ModelProfileDiscovery.Consumers(profile, ModelProfileDiscovery.Ids<HistoryItem>(owner, cancel)));

    /// <summary>The profile and all its consumers belong to this body.</summary>
    internal static void RequireBody(Snapshot s, Mc3dSolid body)
    {
        if (s.Host != body.ID || s.Consumers.Any(c => body.GetPartContents(false).All(x => x.ToString() != c)))
            throw new DomainException("PROFILE_OWNERSHIP_MISMATCH", "The profile or one of its consumers belongs to another body.", false, new { profile_id = s.Profile.ToString() });
    }

    /// <summary>The consumers are those before, give or take the edited feature, plus the added one.</summary>
    internal static void VerifyRetained(Snapshot before, SketchProfile profile, McDocument owner, Action cancel, McObjectId edited, McObjectId added)
    {
        var now = Capture(profile, owner, cancel).Consumers.ToHashSet();
        var free = new[] { edited, added }.Where(x => !x.IsNull).Select(x => x.ToString()).ToArray();
        now.ExceptWith(free);
        if (!now.SetEquals(before.Consumers.Except(free)))
            throw new DomainException("MODEL_STATE_UNAVAILABLE", "Another consumer of a selected profile changed.", false, new { profile_id = before.Profile.ToString() });
    }
}
