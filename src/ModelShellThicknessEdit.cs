using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>set_model_shell_thickness: the common wall Thickness of shell FeatureId.</summary>
[WireType("set_model_shell_thickness")]
internal sealed class ModelShellThicknessEdit : EditSpec
{
    public string? FeatureId { get; init; }
    public string ExpectedLastItemId { get; init; } = "";
    public double Thickness { get; init; }
}
