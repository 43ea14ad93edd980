/*
 * set_model_extrusion_extent: how an extrusion ends. The extent read's token must be current; a blind
 * distance replaces only a plain number (a formula stays with set_model_parameter); the result is read
 * back through ModelExtrusionExtentEditor.
 */
using System.Globalization;
using Multicad;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelExtrusionExtentsWriter
{
    /// <summary>
    /// Direction is null when the edit leaves it unchanged; Face is McObjectId.Null unless the
    /// extent is to_face.
    /// </summary>
    sealed record Plan(SetModelExtrusionExtentEdit Edit, Mc3dSolid Body, ExtrudeFeature Feature, ExtrudeParamExtType Extent, FeatureDirection? Direction, McObjectId Face);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is SetModelExtrusionExtentEdit);

    /// <summary>
    /// Checks run in this order: the feature is in the body's history, and the token matches a
    /// fresh read. Then extent and direction must be known, and through-all is allowed only on a
    /// cut. A blind distance must be valid and plainly numeric, and a to_face face must resolve.
    /// </summary>
    static Plan Resolve(SetModelExtrusionExtentEdit edit, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, string bridge)
    {
        var feature = ModelHistoryWrite.Member<ExtrudeFeature>(body, edit.FeatureId, cancel);
        // The token of a fresh read of this one feature, taken through the first handle, must
        // equal the edit's token.
        var read = ModelExtrusionExtentsReader.Read(edit.Handles[0], [edit.FeatureId], new Arguments(), state, tx, cancel)[0];
        ModelHistoryWrite.Need(read.extent_token == edit.ExtentToken, "PRECONDITION_FAILED", "Read the extrusion's current extent_token first.", new { feature_id = edit.FeatureId });
        // Only three ends are accepted here; thin, which ModelExtrusionExtentEditor can read, is
        // refused.
        var extent = edit.Extent switch
        {
            "blind" => ExtrudeParamExtType.Blind, "through_all" => ExtrudeParamExtType.ThroughAll, "to_face" => ExtrudeParamExtType.ToFace,
            _ => throw new DomainException("INVALID_ARGUMENT", "extent is blind, through_all or to_face.", false, new { field = "extent" })
        };
        FeatureDirection? direction = edit.Direction switch
        {
            null => null, "forward" => FeatureDirection.Forward, "reverse" => FeatureDirection.Reverse, "symmetric" => FeatureDirection.Symmetric,
            _ => throw new DomainException("INVALID_ARGUMENT", "direction is forward, reverse or symmetric.", false, new { field = "direction" })
        };
        // Through-all is accepted only for an extrusion whose operation is cut; add and other
        // operations are refused.
        ModelHistoryWrite.Need(extent != ExtrudeParamExtType.ThroughAll || feature.PartOperation == PartFeatureOperation.OperCut,
            "INVALID_GEOMETRY", "Through-all requires a subtractive extrusion with material to cut.");
        if (extent == ExtrudeParamExtType.Blind)
        {
            // The pattern rejects a missing distance, NaN, zero, negatives and positive infinity.
            ModelHistoryWrite.Need(edit.Distance is > 0 and < double.PositiveInfinity, "INVALID_ARGUMENT", "A blind extent needs a finite positive distance.", new { field = "distance" });
            using var variables = ModelProfileDiscovery.OwnerDocument(body, state).GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
            // The current expression must parse as a plain number. For example, 12.5 passes, while
            // a formula naming another variable fails and is left to set_model_parameter.
            ModelHistoryWrite.Need(double.TryParse(variables.GetVariableInfo(feature.DistanceParamVarID)?.Expression, NumberStyles.Float, CultureInfo.InvariantCulture, out _),
                "MODEL_STATE_UNAVAILABLE", "The distance is driven by a formula; change it with set_model_parameter.", new { variable_id = feature.DistanceParamVarID.ToString() });
        }
        // A face is resolved and its token checked only for to_face; for other ends, Apply leaves
        // the feature's terminal face as it is.
        var face = extent == ExtrudeParamExtType.ToFace ? ModelHistoryWrite.Face(body, edit.FaceId, edit.FaceToken, state, tx, bridge, cancel) : McObjectId.Null;
        return new(edit, body, feature, extent, direction, face);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
        => ModelHistoryWrite.Preflight<SetModelExtrusionExtentEdit, Plan>(args, state, tx, cancel, Resolve);

    /// <summary>
    /// Writes the extent, then direction, face and distance, then reads the feature back through
    /// ModelExtrusionExtentEditor just as the reader would.
    /// </summary>
    static object Apply(Plan plan, int index, EntityRef body, Transaction tx)
    {
        var feature = plan.Feature;
        feature.Extent = plan.Extent;
        if (plan.Direction is { } direction) feature.Direction = direction;
        if (!plan.Face.IsNull) feature.TerminalFaceId = plan.Face;
        if (plan.Edit.Distance is { } distance && plan.Extent == ExtrudeParamExtType.Blind)
        {
            using var variables = feature.DbEntity.Document!.GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
            // The round-trip R format keeps the double exact in any culture, e.g. 12.5 is written
            // as 12.5.
            ModelHistoryWrite.Need(variables.SetVariableExpression(feature.DistanceParamVarID, distance.ToString("R", CultureInfo.InvariantCulture)), "MODEL_UPDATE_FAILED", "The distance was not set.", new { index });
        }
        var read = Wire.Element(ModelExtrusionExtentEditor.Read(feature));
        // The read-back must name the requested extent and report complete, so a to_face face
        // still resolves. For blind, the distance must also match within a relative 1e-9.
        ModelHistoryWrite.Need(read.GetProperty("extent").GetString() == plan.Edit.Extent && read.GetProperty("complete").GetBoolean()
            && (plan.Extent != ExtrudeParamExtType.Blind || Math.Abs(read.GetProperty("distance").GetDouble() - plan.Edit.Distance!.Value) <= 1e-9 * plan.Edit.Distance),
            "MODEL_UPDATE_FAILED", "The extrusion does not read back with the requested extent.", new { index });
        return new ModelFeatureMapping(index, body, feature.ID.ToString(), "set_model_extrusion_extent");
    }

    /// <summary>
    /// ModelHistoryWrite.Run drives Resolve and Apply; the last argument puts the mapping each
    /// Apply returned into the receipt's feature_mappings.
    /// </summary>
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelHistoryWrite.Run<SetModelExtrusionExtentEdit, Plan>(args, state, job, context, log, Resolve, Apply,
            (receipt, changes) => receipt with { feature_mappings = changes.Cast<ModelFeatureMapping>().ToArray() });
}
