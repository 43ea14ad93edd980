/*
 * Handles reports whether a modify request contains any sketch constraint edit. Preflight and
 * Execute forward their arguments unchanged to NativeSketchConstraintWriter.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
namespace NanoCADBridge;

/// <summary>
/// Routes sketch constraint edits to the native sketch constraint writer.
/// </summary>
internal static class SketchConstraintWriter
{
    /// <summary>
    /// Returns true when at least one operation qualifies, even in a mixed batch. An empty
    /// operation list gives false.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is SketchConstraintsEdit);

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) =>
        NativeSketchConstraintWriter.Preflight(args, state, tx, cancel);

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log) =>
        NativeSketchConstraintWriter.Execute(args, state, job, context, log);
}
