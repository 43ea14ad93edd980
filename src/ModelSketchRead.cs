using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// A part sketch and where it stands in its lifecycle: its body, status, support, elements, the
/// profiles made from it and the features that consume those profiles; native_inputs are the inputs
/// relations bind, with the binding_token add_sketch_constraints echoes.
/// </summary>
internal sealed record ModelSketchRead(string sketch_id, EntityRef body_ref, string? host_solid_id, string? name, string status, bool suppressed,
    bool in_edit_mode, object support, string[] element_ids, string[] profile_ids, string[] consumer_feature_ids, object? native_inputs = null);
