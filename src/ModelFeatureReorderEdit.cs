using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>reorder_model_feature: moves history item FeatureId of one body right after AfterId (first when null).</summary>
[WireType("reorder_model_feature")]
internal sealed class ModelFeatureReorderEdit : EditSpec
{
    public string? FeatureId { get; init; }
    public string? AfterId { get; init; }
    public string ExpectedLastItemId { get; init; } = "";
}
