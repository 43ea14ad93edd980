using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>set_model_feature_suppression: suppresses (or restores) history item FeatureId of one body.</summary>
[WireType("set_model_feature_suppression")]
internal sealed class ModelFeatureSuppressionEdit : EditSpec
{
    public string? FeatureId { get; init; }
    public string ExpectedLastItemId { get; init; } = "";
    public bool Suppressed { get; init; } = true;
}
