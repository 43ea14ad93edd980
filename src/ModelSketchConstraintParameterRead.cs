using System.Text.Json;

namespace NanoCADBridge;

/// <summary>
/// One dimensional control of a part sketch as inspect_model_history reports it: the token a later
/// write must echo, its variable, bound member, kind, value and unit, the sketch's profiles and their
/// consuming features; or, when available is false, why it could not be read.
/// </summary>
internal sealed record ModelSketchConstraintParameterRead(string id, bool available, string? parameter_token, string? unavailable_reason,
    string? variable_id, string? member_id, string? relation_kind, double? value, string unit, string? expression, string? host_object_id,
    string? warning, string[] profile_ids, string[] consumer_feature_ids, string scope, JsonElement? details);
