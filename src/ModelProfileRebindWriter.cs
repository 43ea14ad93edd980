/*
 * set_model_extrusion_profile: rebinds an extrusion to another profile of its body. The profile must be a
 * current candidate of ModelProfileRebindReader (healthy, unconsumed) that comes before the extrusion.
 */
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelProfileRebindWriter
{
    /// <summary>
    /// Old is the profile the extrusion points to before rebinding. It is null when that id no
    /// longer resolves to a SketchProfile.
    /// </summary>
    sealed record Plan(ExtrudeFeature Feature, SketchProfile Profile, SketchProfile? Old, Mc3dSolid Body);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is SetModelExtrusionProfileEdit);

    static Plan Resolve(SetModelExtrusionProfileEdit edit, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, string bridge)
    {
        var feature = ModelHistoryWrite.Member<ExtrudeFeature>(body, edit.FeatureId, cancel);
        // The candidate list is the reader's own output turned into JSON, so a rebind is accepted
        // on exactly the rules the read reports. Ids are compared ignoring case.
        var candidates = Wire.Element(ModelProfileRebindReader.Describe(feature)).GetProperty("candidate_profile_ids").EnumerateArray().Select(x => x.GetString()!);
        ModelHistoryWrite.Need(candidates.Contains(edit.ProfileId, StringComparer.OrdinalIgnoreCase), "PRECONDITION_FAILED",
            "The profile is not a candidate: a healthy profile of the same body that no feature consumes.", new { profile_id = edit.ProfileId });
        var profile = ModelHistoryWrite.Member<SketchProfile>(body, edit.ProfileId, cancel);
        var history = ModelInventoryBudget.History(body, cancel);
        // A profile must come before the extrusion in history order. For example, with the profile
        // at index 2 and the extrusion at 5, the check passes; swapped, it fails.
        ModelHistoryWrite.Need(history.IndexOf(profile.ID) < history.IndexOf(feature.ID), "PRECONDITION_FAILED", "The profile comes after the extrusion in the body's history.", new { profile_id = edit.ProfileId });
        return new(feature, profile, feature.ProfileID.GetObjectOfType<SketchProfile>(), body);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
        => ModelHistoryWrite.Preflight<SetModelExtrusionProfileEdit, Plan>(args, state, tx, cancel, Resolve);

    static object Apply(Plan plan, int index, EntityRef body, Transaction tx)
    {
        // The history is read once here and reused for both consumer checks after SetProfileID.
        var history = plan.Body.GetPartContents(false);
        // Success needs three things: SetProfileID returns true, the new profile lists this
        // feature as a consumer, and the old profile, if any, no longer does.
        ModelHistoryWrite.Need(plan.Feature.SetProfileID(plan.Profile.ID) && ModelProfileDiscovery.Consumers(plan.Profile, history).Contains(plan.Feature.ID.ToString())
            && (plan.Old is null || !ModelProfileDiscovery.Consumers(plan.Old, history).Contains(plan.Feature.ID.ToString())),
            "MODEL_UPDATE_FAILED", "The extrusion is not built from the requested profile alone.", new { index });
        return new ModelFeatureMapping(index, body, plan.Feature.ID.ToString(), "set_model_extrusion_profile");
    }

    /// <summary>
    /// Apply runs inside ModelHistoryWrite.Run, and the receipt's feature_mappings are the mappings
    /// Apply returns.
    /// </summary>
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelHistoryWrite.Run<SetModelExtrusionProfileEdit, Plan>(args, state, job, context, log, Resolve, Apply,
            (receipt, changes) => receipt with { feature_mappings = changes.Cast<ModelFeatureMapping>().ToArray() });
}
