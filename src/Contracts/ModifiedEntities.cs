using NanoCADBridge;

namespace NanoCAD.Contracts;

/// <summary>
/// The receipt of modify_entities: which entities were modified, erased, created or copied, and the
/// change list of the edit kind that ran (the others stay null).
/// </summary>
internal sealed record ModifiedEntities(string operation_id, string status, bool replayed,
    EntityRef[] modified, EntityRef[] erased, EntityRef[] created, CopyMapping[] copies, string undo_history,
    ContourMapping[]? contour_mappings = null, ModelFeatureMapping[]? feature_mappings = null, ModelSketchChange[]? sketch_changes = null,
    SketchConstraintChange[]? sketch_constraint_changes = null, ModelParameterNameChange[]? parameter_name_changes = null,
    ModelUserVariableChange[]? user_variable_changes = null, DrawingCircleChange[]? drawing_circle_changes = null,
    DrawingProfileChange[]? drawing_profile_changes = null, ModelPlacementChange[]? placement_changes = null,
    ContourAssemblyMapping[]? contour_assembly_mappings = null, ModelRevolutionChange[]? revolution_changes = null,
    ModelEdgeFeatureChange[]? edge_feature_changes = null, ModelPatternChange[]? pattern_changes = null,
    ModelPatternElementChange[]? pattern_element_changes = null, ModelShellChange[]? shell_changes = null,
    ModelFeatureSuppressionChange[]? feature_suppression_changes = null, SolidSliceMapping[]? slice_mappings = null,
    SolidSeparationMapping[]? separation_mappings = null, ModelManufacturingChange[]? manufacturing_changes = null,
    SolidBooleanChange[]? solid_boolean_changes = null, RegionBooleanChange[]? region_boolean_changes = null,
    ModelFeatureRevolutionMapping[]? feature_revolution_mappings = null, MTextFormatChange[]? mtext_format_changes = null,
    ContourCornerResult[]? contour_corner_results = null, SolidStockChange[]? stock_changes = null,
    TableTopologyChange[]? table_topology_changes = null, ToleranceFrameChange[]? tolerance_changes = null,
    SolidImprintChange[]? imprint_changes = null, RepetitionResult[]? repetition_results = null,
    ModelSketchVisibilityChange[]? sketch_visibility_changes = null, TextFormatChange[]? text_format_changes = null,
    ModelParameterChange[]? parameter_changes = null);
