using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>set_model_pattern_element: suppresses (or restores) one repeated element Index1, Index2 of pattern FeatureId (circular: Index2 0).</summary>
[WireType("set_model_pattern_element")]
internal sealed class ModelPatternElementEdit : EditSpec
{
    public string? FeatureId { get; init; }
    public string ExpectedLastItemId { get; init; } = "";
    public int Index1 { get; init; }
    public int Index2 { get; init; }
    public bool Suppressed { get; init; } = true;
}
