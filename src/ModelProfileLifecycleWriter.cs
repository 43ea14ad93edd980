/*
 * The profile lifecycle: a profile is made of a live sketch of the body whose curves close into loops,
 * and comes out reusable (ModelProfileLifecycleState); only a profile no live feature consumes is
 * suppressed.
 */
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelProfileLifecycleWriter
{
    /// <summary>
    /// Resolve fills exactly one of Sketch and Profile: Sketch for create_model_profile_on_sketch
    /// and Profile for every other action. Apply branches on which one is set.
    /// </summary>
    sealed record Plan(ModelProfileLifecycleEdit Edit, Mc3dSolid Body, PlanarSketch? Sketch, SketchProfile? Profile, DocumentState State, Action Cancel);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelProfileLifecycleEdit);

    static Plan Resolve(ModelProfileLifecycleEdit edit, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, string bridge)
    {
        if (edit.Action == "create_model_profile_on_sketch")
        {
            var sketch = ModelHistoryWrite.Member<PlanarSketch>(body, edit.SketchId, cancel);
            ModelHistoryWrite.Need(!sketch.IsSuppressed && !sketch.IsInEditMode, "PRECONDITION_FAILED", "The sketch is suppressed or open for editing.", new { sketch_id = edit.SketchId });
            // The sketch must yield at least one closed region and no open chain. For example,
            // three lines forming a triangle pass, while two of those lines alone form an open
            // chain and fail.
            ModelHistoryWrite.Need(ModelProfileRegionsWriter.Regions(sketch, cancel) is { Regions.Length: > 0, Open.Length: 0 },
                "INVALID_GEOMETRY", "A profile needs a sketch whose curves close into loops with no open chains.", new { sketch_id = edit.SketchId });
            return new(edit, body, sketch, null, state, cancel);
        }
        var profile = ModelHistoryWrite.Member<SketchProfile>(body, edit.ProfileId, cancel);
        // Consumers are looked up in the body's whole history, and their ids go into the error
        // context so the caller can see what blocks a suppression.
        var consumers = ModelProfileDiscovery.Consumers(profile, ModelInventoryBudget.History(body, cancel));
        // suppress_model_profile needs an unsuppressed profile with no consumers, so a live
        // feature never loses its profile. Any other action here needs a profile that is already
        // suppressed.
        ModelHistoryWrite.Need(edit.Action == "suppress_model_profile" ? !profile.IsSuppressed && consumers.Length == 0 : profile.IsSuppressed,
            "PRECONDITION_FAILED", edit.Action == "suppress_model_profile" ? "Only an unsuppressed profile no live feature consumes is suppressed." : "The profile is not suppressed.",
            new { profile_id = edit.ProfileId, consumer_ids = consumers });
        return new(edit, body, null, profile, state, cancel);
    }

    /// <summary>
    /// Preflight runs only Resolve, so every precondition fails before anything is written.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
        => ModelHistoryWrite.Preflight<ModelProfileLifecycleEdit, Plan>(args, state, tx, cancel, Resolve);

    static object Apply(Plan plan, int index, EntityRef body, Transaction tx)
    {
        var profile = plan.Profile;
        // On the non-create path, the unnumbered else branch sets IsSuppressed to true for
        // suppress_model_profile and false otherwise. It then reads the property back to confirm
        // the native object kept the value.
        if (plan.Sketch is { } sketch)
        {
            profile = plan.Body.AddSketchProfile(sketch.ID);
            ModelHistoryWrite.Need(profile is not null, "MODEL_UPDATE_FAILED", "The sketch gave no profile.", new { index });
            profile.Name = "Profile";
            // The rebuild must succeed, and the new profile must then pass the same reusability
            // checks that a profile read applies: healthy, hosted by this body, and made from a
            // live sketch with elements.
            ModelHistoryWrite.Need(plan.Body.RebuildPart() && ModelProfileLifecycleState.Read(profile, plan.Body, plan.State, tx, plan.Cancel).profile_editing.reusable,
                "MODEL_UPDATE_FAILED", "The new profile is not a reusable profile of its sketch.", new { index });
        }
        else ModelHistoryWrite.Need((profile!.IsSuppressed = plan.Edit.Action == "suppress_model_profile") == profile.IsSuppressed, "MODEL_UPDATE_FAILED", "The profile did not take the requested state.", new { index });
        // On the create path the mapping carries the new profile's id; otherwise it carries the id
        // of the profile that was changed.
        return new ModelFeatureMapping(index, body, profile.ID.ToString(), plan.Edit.Action);
    }

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelHistoryWrite.Run<ModelProfileLifecycleEdit, Plan>(args, state, job, context, log, Resolve, Apply,
            (receipt, changes) => receipt with { feature_mappings = changes.Cast<ModelFeatureMapping>().ToArray() });
}
