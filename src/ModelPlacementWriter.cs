/*
 * Places a body by an associative rotation about the world axes: a new rotation feature, or the
 * angles of an existing one through its variables. The part's rebuild turns the body's solid;
 * the receipt gives the matrix of the whole rotation.
 */
using Multicad;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using static NanoCADBridge.ModelFeatureEdits;

namespace NanoCADBridge;

internal static class ModelPlacementWriter
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelPlacementEdit);

    /// <summary>
    /// Validates the single placement edit: three finite angles with no range limit. For an
    /// existing FeatureId, ModelNumericDriverEditor checks each new angle against its driver
    /// variable before anything is written.
    /// </summary>
    static (Body Body, ModelPlacementEdit Edit, AssocRotateFeature? Feature) Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
    {
        Need(args.Operations is [ModelPlacementEdit], "INVALID_ARGUMENT", "One placement edit per request.");
        var e = (ModelPlacementEdit)args.Operations[0];
        var b = ModelFeatureEdits.Resolve(args, e.ExpectedLastItemId, state, tx, cancel);
        Need(e.RotationDegrees.Length == 3 && e.RotationDegrees.All(double.IsFinite), "INVALID_ARGUMENT", "rotation_degrees holds three finite angles (X, Y, Z).");
        var feature = e.FeatureId is null ? null : Feature<AssocRotateFeature>(b, e.FeatureId, cancel);
        if (feature is not null)
            foreach (var (variable, value) in Drivers(feature).Zip(e.RotationDegrees))
                ModelNumericDriverEditor.ValidateChangeScope(feature, variable, value, b.Solid, b.Contents, b.Views, cancel);
        return (b, e, feature);
    }

    /// <summary>
    /// Driver order X, Y, Z matches RotationDegrees, which the Zip calls pair by position.
    /// </summary>
    static McObjectId[] Drivers(AssocRotateFeature f) => [f.RotateXParamVarID, f.RotateYParamVarID, f.RotateZParamVarID];

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel);

    /// <summary>
    /// The resolve, write, verify and receipt callbacks share the tuple p, which the first one sets
    /// inside Run's transaction.
    /// </summary>
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        (Body Body, ModelPlacementEdit Edit, AssocRotateFeature? Feature) p = default;
        // Converts lazily, since p is only filled once the resolve callback has run; 90 degrees
        // gives about 1.5708 radians.
        var r = () => p.Edit.RotationDegrees.Select(d => d * Math.PI / 180).ToArray();
        return Run(args, state, job, context, log, "MODEL_PLACEMENT_FAILED", "MODEL_PLACEMENT_CHANGED: The body turned; review its drawing views and any geometry that refers to it.",
            tx => (p = Resolve(args, state, tx, job.CheckCancellation)).Body,
            b =>
            {
                var a = r();
                // With no FeatureId a new rotation feature is added from the radian angles, named
                // and passed with the body's views to ModelViewFollowers.
                if (p.Feature is null)
                {
                    var added = b.Solid.AddAssocRotateFeature(a[0], a[1], a[2]);
                    added.Name = "Rotation";
                    ModelViewFollowers.CompleteInsertion(b.Views, added.ID);
                    return added.ID;
                }
                using var variables = b.Solid.DbEntity.Document!.GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
                // An existing rotation instead gets each degree value written to its X, Y or Z
                // variable as round-trip invariant text; any rejection fails the write.
                foreach (var (variable, value) in Drivers(p.Feature).Zip(p.Edit.RotationDegrees))
                    Need(variables.SetVariableExpression(variable, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)), "MODEL_UPDATE_FAILED", "Native rotation rejected an angle.");
                return p.Feature.ID;
            },
            (b, id) =>
            {
                using var variables = b.Solid.DbEntity.Document!.GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
                // Each driver variable is read back and must be near the requested degree value; a
                // failed read also fails the check.
                Need(Drivers(id.GetObjectOfType<AssocRotateFeature>()!).Zip(p.Edit.RotationDegrees).All(x => variables.GetVariableValue(x.First, out var v) && ModelParameterSnapshot.Near(v, x.Second)),
                    "MODEL_UPDATE_FAILED", "Native rotation did not keep its angles.");
            },
            (_, id, body) =>
            {
                var a = r();
                // The product Z·Y·X applies X first, then Y, then Z to a point, matching the
                // documented order; for [90, 0, 0] only the X factor differs from identity.
                var m = Matrix3d.Rotation(a[2], Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Rotation(a[1], Vector3d.YAxis, Point3d.Origin) * Matrix3d.Rotation(a[0], Vector3d.XAxis, Point3d.Origin);
                return Receipt(args, body) with { placement_changes = [new(0, body, id.ToString(), m.ToArray())] };
            });
    }
}
