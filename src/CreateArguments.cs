namespace NanoCADBridge;

/// <summary>create_entities: new entities in the target space.</summary>
internal sealed record CreateArguments(string BridgeId, string DocumentId, string ExpectedRevision, string OperationId, [property: System.Text.Json.Serialization.JsonRequired] EntitySpec[] Entities) : IWriteArguments
{
    public string TargetSpace { get; init; } = "model";
}
