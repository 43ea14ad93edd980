using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>delete_model_feature: deletes history item FeatureId of one body with the items that depend on it, as the deletion read DeletionToken described them.</summary>
[WireType("delete_model_feature")]
internal sealed class ModelFeatureDeletionEdit : EditSpec
{
    public string? FeatureId { get; init; }
    public string DeletionToken { get; init; } = "";
    public string ExpectedLastItemId { get; init; } = "";
}
