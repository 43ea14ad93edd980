using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// set_model_sketch_geometry gives Elements of sketch SketchId new sketch coordinates; set_model_sketch_frame
/// moves the sketch to Frame (its curves keep their sketch coordinates; a supported sketch stays in its support's plane).
/// </summary>
[WireType("set_model_sketch_geometry", "set_model_sketch_frame")]
internal sealed class ModelSketchEdit : EditSpec
{
    public string Operation { get; set; } = "";
    public string SketchId { get; init; } = "";
    public ModelSketchElement[] Elements { get; init; } = [];
    public SketchPlaneSpec? Frame { get; init; }
}
