namespace NanoCADBridge;

/// <summary>What every write request names: the bridge lifetime, the document, the revision it was planned on, and its idempotency key.</summary>
internal interface IWriteArguments
{
    string BridgeId { get; }
    string DocumentId { get; }
    string ExpectedRevision { get; }
    string OperationId { get; }
}
