using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>The receipt of set_sketch_constraint_parameter, shaped as ModifiedEntities with the control changes.</summary>
internal sealed record ModelSketchConstraintParameterOutput(string operation_id, string status, bool replayed,
    EntityRef[] modified, EntityRef[] erased, EntityRef[] created, CopyMapping[] copies, string undo_history,
    ModelSketchConstraintParameterChange[] sketch_constraint_parameter_changes);
