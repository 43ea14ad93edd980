using NanoCADBridge;

namespace NanoCAD.Contracts;

/// <summary>The receipt of modify_structure: one change per record touched, and what the edit created or erased.</summary>
internal sealed record ModifiedStructure(string operation_id, string status, bool replayed, StructureChange[] changes, string undo_history,
    EntityRef[]? created = null, EntityRef[]? erased = null, CameraView[]? views = null,
    object[]? drawing_view_creations = null, object[]? details = null);
