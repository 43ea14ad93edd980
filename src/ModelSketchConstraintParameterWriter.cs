/*
 * Routes set_sketch_constraint_parameter edits to NativeSketchConstraintWriter and passes each
 * call's arguments through unchanged; this class adds no checks of its own.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>set_sketch_constraint_parameter: the control route of the native sketch constraint writer.</summary>
internal static class ModelSketchConstraintParameterWriter
{
    /// <summary>
    /// True when any operation is this edit, even when other operations share the request.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is ModelSketchConstraintParameterSpec);

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) =>
        NativeSketchConstraintWriter.Preflight(args, state, tx, cancel);

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log) =>
        NativeSketchConstraintWriter.Execute(args, state, job, context, log);
}
