using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

/// <summary>set_model_parameter with scope_handles: several parameters of those bodies set together, confined to them.</summary>
internal static class ModelMultiExpressionWriter
{
    internal static void Preflight(ModelParameterArguments args, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action? cancel = null)
        => ModelParameterGraphWriter.Preflight(args, state, tx, cancel, true);

    internal static Result Execute(ModelParameterArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelParameterGraphWriter.Execute(args, state, job, context, log, true);
}
