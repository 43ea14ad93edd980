using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

/// <summary>
/// Runs the verification of a native command's result once the command has completed, and turns
/// its failure into the writer's failure result. The host completes a native command before it
/// returns to the bridge, so verification follows at once on the same thread.
/// </summary>
internal static class NativePostCommandVerification
{
    public static Result Defer(WriteJob job, Func<Result> verify, Func<Exception, Result> fail)
    {
        try { return verify(); }
        catch (Exception error) { return fail(error); }
    }
}
