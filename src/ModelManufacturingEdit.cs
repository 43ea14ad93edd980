using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// A history edit of one body (Handles[0]) whose last item the client read as ExpectedLastItemId:
/// add_ kinds append a feature, set_ kinds change FeatureId. Definition holds the kind's fields
/// (snake_case, angles in *_degrees), read by ModelManufacturingWriter. set_model_sketch_frame with a
/// Definition (edge_token, origin_edge_id, axis_edge_id) binds sketch FeatureId's frame to two body edges.
/// </summary>
[WireType("add_model_hole", "set_model_hole", "add_model_thread", "set_model_thread", "add_model_circular_pattern", "set_model_circular_pattern",
    "add_model_mirror", "set_model_mirror", "add_model_loft", "set_model_loft", "add_model_sweep", "set_model_sweep", "set_model_sketch_frame")]
internal sealed class ModelManufacturingEdit : EditSpec
{
    public string Operation { get; set; } = "";
    public string Kind => Operation;
    public string? FeatureId { get; init; }
    public string ExpectedLastItemId { get; init; } = "";
    public required JsonElement Definition { get; init; }
}
