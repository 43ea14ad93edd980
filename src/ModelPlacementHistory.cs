using Multicad;
using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>History parameters of placement features.</summary>
internal static class ModelPlacementHistory
{
    /// <summary>The rotation variables of an associative rotation; null for any other object.</summary>
    internal static object? Parameters(McObjectId id) => id.GetObjectOfType<AssocRotateFeature>() is not { } rotation ? null : new
    {
        kind = "rotation_placement",
        rotate_x_variable_id = ModelProfileDiscovery.Id(rotation.RotateXParamVarID),
        rotate_y_variable_id = ModelProfileDiscovery.Id(rotation.RotateYParamVarID),
        rotate_z_variable_id = ModelProfileDiscovery.Id(rotation.RotateZParamVarID),
        value_source = "get_model_variables in the same context"
    };
}
