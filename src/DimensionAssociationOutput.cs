using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>The receipt of a dimension association edit: the modify_entities receipt with the association changes.</summary>
internal sealed record DimensionAssociationOutput(string operation_id, string status, bool replayed, EntityRef[] modified, EntityRef[] erased,
    EntityRef[] created, CopyMapping[] copies, string undo_history, DimensionAssociationChange[] association_changes);
