/*
 * Adds a revolution of an existing profile of a body about a Model space line; the part's rebuild
 * revolves the profile's sketch curves.
 */
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using static NanoCADBridge.ModelFeatureEdits;

namespace NanoCADBridge;

internal static class ModelFeatureRevolutionWriter
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelFeatureRevolutionEdit);

    /// <summary>
    /// Returns everything the revolve needs: the body, the edit, the profile and the resolved axis.
    /// </summary>
    static (Body Body, ModelFeatureRevolutionEdit Edit, SketchProfile Profile, ModelRevolutionWriter.Axis Axis) Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        // The list pattern allows only a batch of exactly one revolution edit.
        Need(args.Operations is [ModelFeatureRevolutionEdit], "INVALID_ARGUMENT", "One revolution per request.");
        var e = (ModelFeatureRevolutionEdit)args.Operations[0];
        var b = ModelFeatureEdits.Resolve(args, e.ExpectedLastItemId, state, tx, cancel);
        // Called only to reject a part_operation other than add or cut; its result is not used.
        Operation(e.PartOperation);
        var profile = Feature<SketchProfile>(b, e.ProfileId, cancel);
        // The profile must not be suppressed, its status must print as Ok, and its parent sketch
        // id must resolve to a PlanarSketch.
        Need(!profile.IsSuppressed && profile.Status.ToString() == "Ok" && profile.ParentSketchID.GetObjectOfType<PlanarSketch>() is not null,
            "PRECONDITION_FAILED", "The profile and its sketch must be healthy.");
        // The axis is resolved from the Model space line handle together with the angle, so both
        // are checked in the same place.
        return (b, e, profile, ModelRevolutionWriter.ResolveAxis(e.AxisHandle, e.AngleDegrees, state, tx));
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action cancel) => Resolve(args, state, tx, cancel);

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        (Body Body, ModelFeatureRevolutionEdit Edit, SketchProfile Profile, ModelRevolutionWriter.Axis Axis) p = default;
        // The write lambda sets before to the volume just before the revolve, inside the undo
        // point, and Verify compares the result against it.
        var before = 0.0;
        return Run(args, state, job, context, log, "MODEL_REVOLUTION_FAILED", "MODEL_REVOLUTION_ADDED: Review the revolved shape and the drawing views of this body.",
            tx => (p = Resolve(args, state, tx, job.CheckCancellation)).Body,
            b => { before = Volume(b, state); return ModelRevolutionWriter.Revolve(b, p.Profile, p.Axis, p.Edit.AngleDegrees, p.Edit.PartOperation); },
            (b, id) => ModelRevolutionWriter.Verify(id, p.Profile.ID, p.Axis, p.Edit.AngleDegrees, before, b, state),
            (_, id, body) => Receipt(args, body) with { feature_revolution_mappings = [new(0, body, id.ToString(), "added")] });
    }
}
