using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Opens or closes sketch SketchId of the body for editing, or suppresses or restores it; Action is the type.</summary>
[WireType("enter_model_sketch_edit", "exit_model_sketch_edit", "suppress_model_sketch", "unsuppress_model_sketch")]
internal sealed class ModelSketchLifecycleEdit : EditSpec
{
    public string Action { get; set; } = "";
    public string SketchId { get; init; } = "";
}
