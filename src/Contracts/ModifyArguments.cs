using NanoCADBridge;

namespace NanoCAD.Contracts;

/// <summary>modify_entities: edits of existing entities in the target space.</summary>
internal sealed record ModifyArguments(string BridgeId, string DocumentId, string ExpectedRevision, string OperationId, string Units, [property: System.Text.Json.Serialization.JsonRequired] EditSpec[] Operations) : IWriteArguments
{
    public string TargetSpace { get; init; } = "model";
}
