using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>set_model_sketch_visibility: shows or hides sketch SketchId of the body through its drawing representation.</summary>
[WireType("set_model_sketch_visibility")]
internal sealed class ModelSketchVisibilitySpec : EditSpec
{
    public string SketchId { get; init; } = "";
    public bool Visible { get; init; }
}
