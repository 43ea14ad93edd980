using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>add_model_revolution_from_profile: revolves profile ProfileId of one body about the Model space line AxisHandle by AngleDegrees, adding or cutting material.</summary>
[WireType("add_model_revolution_from_profile")]
internal sealed class ModelFeatureRevolutionEdit : EditSpec
{
    public string ExpectedLastItemId { get; init; } = "";
    public string? ProfileId { get; init; }
    public string AxisHandle { get; init; } = "";
    public double AngleDegrees { get; init; } = 360;
    public string PartOperation { get; init; } = "add";
}
