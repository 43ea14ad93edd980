using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>add_model_revolution: revolves an inline Section (profile on its plane) of one body about the Model space line AxisHandle by AngleDegrees, adding or cutting material.</summary>
[WireType("add_model_revolution")]
internal sealed class ModelRevolutionEdit : EditSpec
{
    public string ExpectedLastItemId { get; init; } = "";
    public ModelExtrusionSpec? Section { get; init; }
    public string AxisHandle { get; init; } = "";
    public double AngleDegrees { get; init; } = 360;
    public string PartOperation { get; init; } = "add";
}
