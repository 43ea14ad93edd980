/*
 * The sketch lifecycle: one sketch of the drawing may be open for editing at a time; a sketch open for
 * editing is not suppressed, and one whose profiles feed live features is not suppressed either.
 */
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Resolve checks each action's lifecycle rule before the native call, and then Apply confirms that
/// the sketch reports the requested state.
/// </summary>
internal static class ModelSketchLifecycleWriter
{
    sealed record Plan(ModelSketchLifecycleEdit Edit, PlanarSketch Sketch);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelSketchLifecycleEdit);

    static Plan Resolve(ModelSketchLifecycleEdit edit, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, string bridge)
    {
        var sketch = ModelHistoryWrite.Member<PlanarSketch>(body, edit.SketchId, cancel);
        var history = ModelInventoryBudget.History(body, cancel);
        // These are the features that consume any profile of this sketch; they block suppression
        // and are reported when a rule fails.
        var consumers = history.Select(id => id.GetObjectOfType<SketchProfile>()).Where(p => p?.ParentSketchID == sketch.ID)
            .SelectMany(p => ModelProfileDiscovery.Consumers(p!, history)).ToArray();
        // Opening requires that no sketch anywhere is open for editing, this one included. Any
        // action other than the first three is treated as unsuppress, which needs a suppressed
        // sketch.
        var (ok, reason) = edit.Action switch
        {
            "enter_model_sketch_edit" => (!sketch.IsSuppressed && Service.GetActiveEditSketchID().IsNull, "Close the sketch open for editing first; a suppressed sketch is not opened."),
            "exit_model_sketch_edit" => (sketch.IsInEditMode, "The sketch is not open for editing."),
            "suppress_model_sketch" => (!sketch.IsSuppressed && !sketch.IsInEditMode && consumers.Length == 0, "Only an unsuppressed sketch that is not open and feeds no live feature is suppressed."),
            _ => (sketch.IsSuppressed, "The sketch is not suppressed.")
        };
        // The failure details carry the ids of the consumer features.
        ModelHistoryWrite.Need(ok, "PRECONDITION_FAILED", reason, new { sketch_id = edit.SketchId, consumer_feature_ids = consumers });
        return new(edit, sketch);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
        => ModelHistoryWrite.Preflight<ModelSketchLifecycleEdit, Plan>(args, state, tx, cancel, Resolve);

    static object Apply(Plan plan, int index, EntityRef body, Transaction tx)
    {
        var (sketch, action) = (plan.Sketch, plan.Edit.Action);
        // Enter and exit succeed only when the call returns true and the edit state reads back as
        // requested.
        var done = action switch
        {
            "enter_model_sketch_edit" => sketch.EnterEditMode() && sketch.IsInEditMode,
            "exit_model_sketch_edit" => sketch.ExitEditMode() && !sketch.IsInEditMode,
            _ => (sketch.IsSuppressed = action == "suppress_model_sketch") == sketch.IsSuppressed
        };
        ModelHistoryWrite.Need(done, "MODEL_UPDATE_FAILED", "The sketch did not take the requested state.", new { index });
        return new ModelSketchChange(index, body, sketch.ID.ToString(), action);
    }

    /// <summary>
    /// Resolve and Apply are handed to ModelHistoryWrite.Run, and each change that Apply returns is
    /// cast back to ModelSketchChange for the receipt.
    /// </summary>
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelHistoryWrite.Run<ModelSketchLifecycleEdit, Plan>(args, state, job, context, log, Resolve, Apply,
            (receipt, changes) => receipt with { sketch_changes = changes.Cast<ModelSketchChange>().ToArray() });
}
