/*
 * set_model_datum_plane_offset: moves an offset work plane of the body by setting its offset variable,
 * which must hold a plain number (a formula stays with set_model_parameter). Sketches on the plane follow it.
 */
using System.Globalization;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Plans each set_model_datum_plane_offset edit in Resolve and applies it in Apply; the same
/// Resolve is handed to both Preflight and Run.
/// </summary>
internal static class ModelDatumPlaneRevisionWriter
{
    sealed record Plan(SetModelDatumPlaneOffsetEdit Edit, WorkPlane Plane);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is SetModelDatumPlaneOffsetEdit);

    static Plan Resolve(SetModelDatumPlaneOffsetEdit edit, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, string bridge)
    {
        // Revised reads the plane again and rejects a stale revision_token, or a plane that lacks
        // a parameter variable or has other than one definition parameter, so only offset planes
        // reach the checks below.
        var plane = ModelDatumPlaneState.Revised(body, edit.Handles[0], edit.DatumId, edit.RevisionToken, state, tx, cancel);
        ModelHistoryWrite.Need(double.IsFinite(edit.Offset), "INVALID_ARGUMENT", "offset is a finite distance.", new { field = "offset" });
        using var variables = ModelProfileDiscovery.OwnerDocument(body, state).GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
        // The expression must parse as an invariant-culture float; a formula such as d1*2, or a
        // missing variable info, fails here rather than being overwritten by a plain number.
        ModelHistoryWrite.Need(double.TryParse(variables.GetVariableInfo(plane.ParamVarID)?.Expression, NumberStyles.Float, CultureInfo.InvariantCulture, out _),
            "MODEL_STATE_UNAVAILABLE", "The offset is driven by a formula; change it with set_model_parameter.", new { variable_id = plane.ParamVarID.ToString() });
        return new(edit, plane);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
        => ModelHistoryWrite.Preflight<SetModelDatumPlaneOffsetEdit, Plan>(args, state, tx, cancel, Resolve);

    static object Apply(Plan plan, int index, EntityRef body, Transaction tx)
    {
        // Uses the plane's own document rather than the owner document that Resolve looked up.
        using var variables = plan.Plane.DbEntity.Document!.GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
        // The R format gives a string that parses back to the same double, for example 12.5
        // becomes "12.5", so IsOffset can compare the moved plane against the exact requested
        // offset and confirm it moved.
        ModelHistoryWrite.Need(variables.SetVariableExpression(plan.Plane.ParamVarID, plan.Edit.Offset.ToString("R", CultureInfo.InvariantCulture))
            && ModelDatumPlaneState.IsOffset(plan.Plane, plan.Edit.Offset), "MODEL_UPDATE_FAILED", "The work plane did not move to the offset.", new { index });
        return new ModelFeatureMapping(index, body, plan.Plane.ID.ToString(), "set_model_datum_plane_offset");
    }

    /// <summary>
    /// The receipt's feature_mappings are the ModelFeatureMapping objects that Apply returned.
    /// </summary>
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelHistoryWrite.Run<SetModelDatumPlaneOffsetEdit, Plan>(args, state, job, context, log, Resolve, Apply,
            (receipt, changes) => receipt with { feature_mappings = changes.Cast<ModelFeatureMapping>().ToArray() });
}
