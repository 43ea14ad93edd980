using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// add_sketch_constraints: adds Constraints to the sketch SketchId of the body Handles[0]; the
/// binding token echoes native_inputs.binding_token as last read.
/// </summary>
[WireType("add_sketch_constraints")]
internal sealed class SketchConstraintsEdit : EditSpec
{
    public string SketchId { get; init; } = "";
    public SketchConstraintSpec[] Constraints { get; init; } = [];
    public string? ExpectedBindingToken { get; init; }
}
