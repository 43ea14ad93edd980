using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A dimensional control whose literal a write set: the control before and after, the sketch's profiles and their consumers.</summary>
internal sealed record ModelSketchConstraintParameterChange(int index, EntityRef source_ref, EntityRef body_ref, string body_id, string sketch_id,
    string constraint_id, string variable_id, string member_id, string kind, double previous_value, double value, string unit,
    string? previous_expression, double literal, string? parameter_variable_id, string? warning, string[] profile_ids,
    string[] consumer_feature_ids, bool body_replaced, string storage, JsonElement? details);
