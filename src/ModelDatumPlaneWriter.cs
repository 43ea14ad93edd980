/*
 * add_model_datum_plane: a new work plane at the end of the body's history, offset from a document
 * construction plane or a work plane of the body whose datum_token is current. Its offset lives in a
 * document variable.
 */
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Plans add_model_datum_plane edits in Resolve and creates each plane in Apply, with
/// ModelHistoryWrite driving both Preflight and Execute.
/// </summary>
internal static class ModelDatumPlaneWriter
{
    sealed record Plan(AddModelDatumPlaneEdit Edit, Mc3dSolid Body, WorkPlane Base);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is AddModelDatumPlaneEdit);

    static Plan Resolve(AddModelDatumPlaneEdit edit, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, string bridge)
    {
        // The base is searched for among all objects of the body's owner document, so a
        // construction plane can be found as well as a work plane; erased planes are refused.
        var basis = ModelDatumPlaneState.Resolve(edit.BaseId, ModelProfileDiscovery.OwnerDocument(body, state), cancel);
        // A null host marks a document construction plane; a work plane hosted by another body is
        // refused.
        ModelHistoryWrite.Need(basis.HostSolidID.IsNull || basis.HostSolidID == body.ID, "OUT_OF_SCOPE", "The base is a document construction plane or a work plane of this body.", new { base_id = edit.BaseId });
        var snapshot = ModelDatumPlaneState.Capture(basis, body, state, tx, cancel);
        // Capture includes the body's handle only when the body hosts the base, which matches the
        // way the client's datum_token was computed.
        ModelHistoryWrite.Need(snapshot.Token == edit.DatumToken, "PRECONDITION_FAILED", "Read the base's current datum_token first.", new { base_id = edit.BaseId });
        // Status holds the McItemStatus name as text, so a healthy base reads "Ok".
        ModelHistoryWrite.Need(snapshot.Read.status == "Ok" && !snapshot.Read.suppressed, "MODEL_STATE_UNAVAILABLE", "The base work plane is not healthy and active.");
        ModelHistoryWrite.Need(double.IsFinite(edit.Offset), "INVALID_ARGUMENT", "offset is a finite distance.", new { field = "offset" });
        return new(edit, body, basis);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
        => ModelHistoryWrite.Preflight<AddModelDatumPlaneEdit, Plan>(args, state, tx, cancel, Resolve);

    static object Apply(Plan plan, int index, EntityRef body, Transaction tx)
    {
        // IsOffset checks that the new plane is parallel to its base and that its origin lies
        // offset along the base normal, within 1e-9 times max(1, |offset|); for an offset of 10
        // the tolerance is 1e-8.
        var plane = plan.Body.AddWorkPlane(plan.Base.ID, plan.Edit.Offset);
        ModelHistoryWrite.Need(plane is not null && ModelDatumPlaneState.IsOffset(plane, plan.Edit.Offset), "MODEL_UPDATE_FAILED", "The work plane was not made at the offset.", new { index });
        // The name is set only after the geometry check, because Need throws before this line when
        // that check fails.
        plane.Name = "Work plane";
        // The mapping carries the new plane's id, so the receipt reports the created plane.
        return new ModelFeatureMapping(index, body, plane.ID.ToString(), "add_model_datum_plane");
    }

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelHistoryWrite.Run<AddModelDatumPlaneEdit, Plan>(args, state, job, context, log, Resolve, Apply,
            (receipt, changes) => receipt with { feature_mappings = changes.Cast<ModelFeatureMapping>().ToArray() });
}
