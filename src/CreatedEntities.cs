using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>The receipt of create_entities: the new entities in the order they were asked for.</summary>
internal sealed record CreatedEntities(string operation_id, string status, bool replayed, EntityRef[] created, string undo_history, object[]? reports = null);
