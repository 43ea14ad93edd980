using Multicad.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;

namespace NanoCADBridge;

/// <summary>
/// The end of a model edit made under one undo point: the commit (BeginCommit, Stop, RecordCommit),
/// or the failure, answered from a recorded commit, else with the undo point put back
/// (rolled_back; not_started before the edit started) or, when that fails, unknown.
/// </summary>
internal static class ModelUndoStep
{
    public static Result Commit(WriteJob job, ref McUndoPoint? undo, Result result)
    {
        job.BeginCommit();
        var closing = undo!;
        undo = null;
        closing.Stop();
        job.RecordCommit(result);
        return result;
    }

    /// <summary>restored, when given, proves the undo put the model back; started false keeps not_started after an undo.</summary>
    public static Result Fail(WriteJob job, McUndoPoint? undo, Exception error, ReadContext context, string stage, string failure, string unknownMessage, bool started = true, Func<bool>? restored = null)
    {
        if (job.CommittedResult is { } committed) return committed;
        var status = "not_started";
        if (undo is not null)
        {
            try { undo.Undo(true); if (started) status = restored?.Invoke() ?? true ? "rolled_back" : "unknown"; }
            catch { status = "unknown"; }
        }
        var code = error is DomainException domain ? domain.Error.code : error is OperationCanceledException ? "CANCELLED" : failure;
        return job.Error(status == "unknown" ? "WRITE_OUTCOME_UNKNOWN" : code, status == "unknown" ? unknownMessage : error.Message, status, context,
            new { cause = code, stage, validation = (error as DomainException)?.Error.details, native_error_status = (error as Teigha.Runtime.Exception)?.ErrorStatus.ToString() });
    }
}
