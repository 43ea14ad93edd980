using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// set_sketch_constraint_parameter: sets the numeric literal of the dimensional relation
/// ConstraintId of the sketch SketchId (body Handles[0]) to Value, echoing the parameter token and
/// variable id its read reported.
/// </summary>
[WireType("set_sketch_constraint_parameter")]
internal sealed class ModelSketchConstraintParameterSpec : EditSpec
{
    public string SketchId { get; init; } = "";
    public string ConstraintId { get; init; } = "";
    public double Value { get; init; }
    public string ExpectedParameterToken { get; init; } = "";
    public string ExpectedVariableId { get; init; } = "";
}
