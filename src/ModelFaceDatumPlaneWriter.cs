/*
 * set_model_datum_plane_face: an offset work plane of the body is redefined on a planar face of the same
 * body (by a current face_token), keeping its offset.
 */
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelFaceDatumPlaneWriter
{
    /// <summary>
    /// Offset is the work plane's current offset, kept so Apply can check that the plane still has
    /// it on the new face.
    /// </summary>
    sealed record Plan(WorkPlane Plane, McObjectId Face, double Offset);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is SetModelDatumPlaneFaceEdit);

    static Plan Resolve(SetModelDatumPlaneFaceEdit edit, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, string bridge)
    {
        // The work plane comes through ModelDatumPlaneState.Revised with the edit's revision
        // token; the face is checked against its face_token.
        var plane = ModelDatumPlaneState.Revised(body, edit.Handles[0], edit.DatumId, edit.RevisionToken, state, tx, cancel);
        var face = ModelHistoryWrite.Face(body, edit.FaceId, edit.FaceToken, state, tx, bridge, cancel);
        // A face with no geometry also fails, since null never equals eFEVPlane.
        ModelHistoryWrite.Need(Service.GetFEVGeometry(face)?.GeometryType == FEVGeometryType.eFEVPlane, "UNSUPPORTED_FACE_TYPE", "Choose a planar face.", new { face_id = edit.FaceId });
        // The offset is taken from a fresh revision read of this datum; a null parameter_value
        // refuses the edit.
        var read = ModelDatumPlaneRevisionReader.Read(edit.Handles[0], [edit.DatumId], new Arguments(), state, tx, cancel)[0];
        return new(plane, face, read.parameter_value ?? throw new DomainException("MODEL_STATE_UNAVAILABLE", "The work plane's offset has no value."));
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
        => ModelHistoryWrite.Preflight<SetModelDatumPlaneFaceEdit, Plan>(args, state, tx, cancel, Resolve);

    static object Apply(Plan plan, int index, EntityRef body, Transaction tx)
    {
        // The face becomes the plane's only definition parameter, and the result must still be
        // offset by the value read in Resolve. If either fails, the edit is refused.
        ModelHistoryWrite.Need(plan.Plane.SetDefinitionParams([new McGeomParam { ID = plan.Face }]) && ModelDatumPlaneState.IsOffset(plan.Plane, plan.Offset),
            "MODEL_UPDATE_FAILED", "The work plane was not redefined on the face.", new { index });
        return new ModelFeatureMapping(index, body, plan.Plane.ID.ToString(), "set_model_datum_plane_face");
    }

    /// <summary>
    /// Run drives Resolve and Apply, and the mapping each Apply returns goes into the receipt's
    /// feature_mappings.
    /// </summary>
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelHistoryWrite.Run<SetModelDatumPlaneFaceEdit, Plan>(args, state, job, context, log, Resolve, Apply,
            (receipt, changes) => receipt with { feature_mappings = changes.Cast<ModelFeatureMapping>().ToArray() });
}
