namespace NanoCADBridge;

/// <summary>modify_structure: layers, layouts, blocks, viewports, styles, views and sections.</summary>
internal sealed record StructureWriteArguments(string BridgeId, string DocumentId, string ExpectedRevision, string OperationId, [property: System.Text.Json.Serialization.JsonRequired] StructureEdit[] Operations) : IWriteArguments;
