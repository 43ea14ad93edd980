/*
 * set_model_sketch_visibility: a sketch is shown by its resident drawing entity. Showing a sketch that
 * has none adds it to the body's document; hiding one without it leaves it so. The result is read back
 * through SketchVisibilityState. No coordinate changes, so any drawing units are accepted.
 */
using System.Text.Json;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Resolve only locates the sketch, so Preflight checks no more than that the sketch exists in the
/// body. Apply looks for the sketch's drawing entity by its handle, sets Entity.Visible on that
/// entity when there is one, and then reads visibility back through SketchVisibilityState. Execute
/// runs the edits through ModelHistoryWrite and fills sketch_visibility_changes.
/// </summary>
internal static class ModelSketchVisibilityWriter
{
    sealed record Plan(ModelSketchVisibilitySpec Edit, Mc3dSolid Body, PlanarSketch Sketch, DocumentState State, Action Cancel);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelSketchVisibilitySpec);

    static Plan Resolve(ModelSketchVisibilitySpec edit, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, string bridge)
        => new(edit, body, ModelHistoryWrite.Member<PlanarSketch>(body, edit.SketchId, cancel), state, cancel);

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
        => ModelHistoryWrite.Preflight<ModelSketchVisibilitySpec, Plan>(args, state, tx, cancel, Resolve);

    static object Apply(Plan plan, int index, EntityRef body, Transaction tx)
    {
        var (sketch, db) = (plan.Sketch, plan.State.Document.Database);
        // A zero handle short-circuits with id left Null. Otherwise the handle must map to an
        // ObjectId in this database, and that id must not be erased.
        bool Resident(out ObjectId id) { id = ObjectId.Null; return sketch.ID.Handle != 0 && db.TryGetObjectId(new Handle(sketch.ID.Handle), out id) && !id.IsErased; }
        // The sketch is added only when showing it and it has no live entity. It goes to the
        // sketch's own document, or to the body's owner document when the sketch has none. Success
        // needs Add2Document to return true and Resident to find the entity afterwards.
        if (!Resident(out var id) && plan.Edit.Visible)
            ModelHistoryWrite.Need(McObjectManager.Add2Document(sketch.DbEntity, sketch.DbEntity.Document ?? ModelProfileDiscovery.OwnerDocument(plan.Body, plan.State)) && Resident(out id),
                "MODEL_UPDATE_FAILED", "The sketch got no drawing representation.", new { index });
        // When id is Null, no entity is written, and the result rests on the read-back below.
        if (!id.IsNull)
        {
            var entity = (Entity)tx.GetObject(id, OpenMode.ForWrite);
            entity.Visible = plan.Edit.Visible;
        }
        // The result is judged by what SketchVisibilityState reports, not by the Visible flag that
        // was just set.
        var seen = Wire.Element(SketchVisibilityState.Observe(plan.Body, sketch, plan.Cancel)).GetProperty("visible");
        // A null "visible" counts as hidden, so it passes only a hide request; otherwise the
        // reported boolean must equal the requested one.
        ModelHistoryWrite.Need(seen.ValueKind == JsonValueKind.Null ? !plan.Edit.Visible : seen.GetBoolean() == plan.Edit.Visible,
            "MODEL_UPDATE_FAILED", "The sketch's visibility did not take the requested state.", new { index });
        return new ModelSketchVisibilityChange(index, body, sketch.ID.ToString(), plan.Edit.Visible);
    }

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelHistoryWrite.Run<ModelSketchVisibilitySpec, Plan>(args, state, job, context, log, Resolve, Apply,
            (receipt, changes) => receipt with { sketch_visibility_changes = changes.Cast<ModelSketchVisibilityChange>().ToArray() });
}
