using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>set_model_extrusion_profile: builds extrusion FeatureId from ProfileId, one of its profile_rebind candidates.</summary>
internal sealed class SetModelExtrusionProfileEdit : EditSpec
{
    public string FeatureId { get; init; } = "";
    public string ProfileId { get; init; } = "";
}
