using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>create_model_profile_on_sketch makes a profile of sketch SketchId; suppress_model_profile and unsuppress_model_profile act on ProfileId.</summary>
[WireType("create_model_profile_on_sketch", "suppress_model_profile", "unsuppress_model_profile")]
internal sealed class ModelProfileLifecycleEdit : EditSpec
{
    public string Action { get; set; } = "";
    public string? SketchId { get; init; }
    public string? ProfileId { get; init; }
}
