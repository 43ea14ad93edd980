using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>set_model_placement: turns one body about the world X, Y and Z axes through the origin (RotationDegrees, in that order): a new rotation feature, or rotation FeatureId changed.</summary>
[WireType("set_model_placement")]
internal sealed class ModelPlacementEdit : EditSpec
{
    public string? FeatureId { get; init; }
    public string ExpectedLastItemId { get; init; } = "";
    public double[] RotationDegrees { get; init; } = [];
}
