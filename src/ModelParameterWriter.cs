using System.Globalization;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// set_model_parameter with a plain value: ParameterId of the Handle body's history becomes the
/// literal Value (angles in degrees, as the variable keeps them); what names it is recomputed.
/// </summary>
internal static class ModelParameterWriter
{
    static ModelVariableEdit.Change[] Resolve(ModelParameterArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        ModelVariableEdit.Need(args.Value is { } v && double.IsFinite(v) && args.Expression is null, "INVALID_ARGUMENT",
            "A plain parameter edit gives a finite value and no expression.", new { field = "value" });
        return ModelParameterGraphWriter.Resolve([new(args.ParameterId ?? "", args.Value!.Value.ToString("R", CultureInfo.InvariantCulture), args.ExpectedExpression)],
            [args.Handle ?? ""], false, state, tx, cancel);
    }

    internal static void Preflight(ModelParameterArguments args, DocumentState state, Transaction tx, Action? cancel = null)
        => Resolve(args, state, tx, cancel ?? (() => { }));

    internal static Result Execute(ModelParameterArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelParameterGraphWriter.Execute(args.OperationId, state, job, context, log, tx => Resolve(args, state, tx, job.CheckCancellation));
}
