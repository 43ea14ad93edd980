/*
 * Changes the common wall thickness of a body's shell through its thickness variable (refused when a
 * formula drives it); the part's rebuild hollows the body again.
 */
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using static NanoCADBridge.ModelFeatureEdits;

namespace NanoCADBridge;

/// <summary>
/// Changes an existing shell's thickness by writing a new expression to the one variable bound to
/// it. Preflight only validates, while Execute validates again inside the write and then checks the
/// result.
/// </summary>
internal static class ModelShellThicknessWriter
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelShellThicknessEdit);

    static (Body Body, ModelShellThicknessEdit Edit, ThicknessFeature Shell, ModelShellParameter.Binding Driver) Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
    {
        // The list pattern matches only a list of exactly one element of this type, so a request
        // that mixes this edit with another edit, or carries two of them, is refused.
        Need(args.Operations is [ModelShellThicknessEdit], "INVALID_ARGUMENT", "One shell thickness edit per request.");
        var e = (ModelShellThicknessEdit)args.Operations[0];
        var b = ModelFeatureEdits.Resolve(args, e.ExpectedLastItemId, state, tx, cancel);
        // NaN, infinities, zero and negative values all fail here.
        Need(double.IsFinite(e.Thickness) && e.Thickness > 0, "INVALID_ARGUMENT", "thickness is a finite positive length.");
        var shell = Feature<ThicknessFeature>(b, e.FeatureId, cancel);
        // Observe needs a non-null action, so a missing cancel becomes a no-op. Observe itself
        // throws when two variables match, which leaves only the case of no variable to this
        // check.
        var drivers = ModelShellParameter.Observe(shell, cancel ?? (() => { }));
        Need(drivers.Count == 1, "MODEL_STATE_UNAVAILABLE", "The shell has no thickness variable.");
        ModelNumericDriverEditor.ValidateChangeScope(shell, drivers[0].Variable, e.Thickness, b.Solid, b.Contents, b.Views, cancel);
        return (b, e, shell, drivers[0]);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel);

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        (Body Body, ModelShellThicknessEdit Edit, ThicknessFeature Shell, ModelShellParameter.Binding Driver) p = default;
        return Run(args, state, job, context, log, "MODEL_SHELL_FAILED", "MODEL_SHELL_CHANGED: Review the wall thickness and the drawing views of this body.",
            tx => (p = Resolve(args, state, tx, job.CheckCancellation)).Body,
            b =>
            {
                using var variables = b.Solid.DbEntity.Document!.GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
                // The round-trip "R" format with the invariant culture keeps every digit and a dot
                // separator, so 2.5 is written as 2.5 and never as 2,5 under a comma locale.
                Need(variables.SetVariableExpression(p.Driver.Variable, p.Edit.Thickness.ToString("R", System.Globalization.CultureInfo.InvariantCulture)), "MODEL_UPDATE_FAILED", "Native shell rejected the thickness.");
                return p.Shell.ID;
            },
            (_, _) => ModelShellWriter.Verify(p.Shell, p.Edit.Thickness, null, 0, 0, state, job.CheckCancellation),
            (_, id, body) => Receipt(args, body) with { shell_changes = [new(0, body, id.ToString(), p.Edit.Thickness)] });
    }
}
