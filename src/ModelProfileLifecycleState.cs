using Multicad.Constants;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>The lifecycle state of a sketch profile: where it comes from, who consumes it and whether it can be reused.</summary>
internal static class ModelProfileLifecycleState
{
    /// <summary>
    /// A profile is reusable when it is healthy (Ok or NeedUpdate, not suppressed), hosted by this body
    /// with a current drawing representation, and its sketch is a live sketch of the same body's
    /// history that holds curves; reason names the first condition that fails.
    /// </summary>
    internal static ModelProfileRead Read(SketchProfile profile, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel)
    {
        cancel();
        var representation = ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel);
        var sketch = profile.ParentSketchID.GetObjectOfType<PlanarSketch>();
        var history = ModelInventoryBudget.History(body, cancel);
        var elements = sketch?.GetContainingObjects(true, false, false) ?? [];
        var consumers = ModelProfileDiscovery.Consumers(profile, history);
        var reason = profile.Status is not (McItemStatus.Ok or McItemStatus.NeedUpdate) ? "profile_status_" + profile.Status
            : profile.IsSuppressed ? "profile_suppressed"
            : profile.HostSolidID != body.ID || !history.Contains(profile.ID) ? "profile_not_hosted_by_body"
            : sketch is null || sketch.Status == McItemStatus.Erased || sketch.HostSolidID != body.ID || !history.Contains(sketch.ID) ? "sketch_unavailable"
            : elements.Count == 0 ? "sketch_has_no_elements" : null;
        return new("profile", profile.ID.ToString(), ModelProfileDiscovery.Id(profile.ParentSketchID), ModelProfileDiscovery.Id(profile.HostSolidID),
            Validation.NormalizeHandle(representation.Handle.ToString()), profile.Status.ToString(), profile.IsSuppressed,
            elements.Select(id => id.ToString()).ToArray(), new(reason is null, reason, consumers));
    }
}
