using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.Ipc;

/// <summary>
/// One write request on its way through CadWriter: its arguments, its cancellation, and the result
/// recorded once its commit returned. The ledger keeps the recorded result per operation_id, so the
/// same operation_id again is answered from it instead of writing twice.
/// </summary>
public sealed class WriteJob
{
    readonly CancellationToken _cancellation;
    readonly IDictionary<string, Result> _ledger;
    bool _committing;

    public WriteJob(string operation, string? requestId, string operationId, object arguments, CancellationToken cancellation, IDictionary<string, Result> ledger)
    { Operation = operation; OriginalRequestId = requestId; OperationId = operationId; Arguments = arguments; _cancellation = cancellation; _ledger = ledger; }

    public string Operation { get; }
    public string? OriginalRequestId { get; }
    public string OperationId { get; }
    public object Arguments { get; }
    public Result? CommittedResult { get; private set; }
    /// <summary>
    /// The result recorded earlier for this operation_id, if any, answered to this request: its
    /// receipt says replayed, and nothing is written again.
    /// </summary>
    public Result? Replayed
    {
        get
        {
            if (!_ledger.TryGetValue(OperationId, out var result)) return null;
            var data = JsonSerializer.SerializeToNode(result.data, Wire.Json);
            if (data is JsonObject receipt && receipt.ContainsKey("replayed")) receipt["replayed"] = true;
            return result with { request_id = OriginalRequestId, data = data };
        }
    }

    /// <summary>Throws once the client has gone, until the commit has begun: a commit is never abandoned halfway.</summary>
    public void CheckCancellation() { if (!_committing) _cancellation.ThrowIfCancellationRequested(); }
    public void BeginCommit() { CheckCancellation(); _committing = true; }
    public void RecordCommit(Result result) { CommittedResult = result; _ledger[OperationId] = result; }

    /// <summary>A failed write: status is not_started, rolled_back or unknown.</summary>
    public Result Error(string code, string message, string status, ReadContext? context, object? details)
        => Result.Fail(OriginalRequestId, new DomainError(code, message, false, new { write_status = status, operation_id = OperationId, details }), context);
}
