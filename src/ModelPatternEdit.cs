using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// A pattern of one body (Handles[0], ExpectedLastItemId): add_ repeats SourceFeatureIds along the
/// straight edges EdgeIds (of the edge read EdgeToken; circular: the axis, rectangular: one or two
/// directions) with Counts (and Spacings, rectangular) or through AngleDegrees (circular); set_
/// changes the counts, spacings or angle of FeatureId.
/// </summary>
[WireType("add_model_rectangular_pattern", "set_model_rectangular_pattern")]
internal sealed class ModelPatternEdit : EditSpec
{
    public string Operation { get; set; } = "";
    public string? FeatureId { get; init; }
    public string ExpectedLastItemId { get; init; } = "";
    public string[] SourceFeatureIds { get; init; } = [];
    public string? EdgeToken { get; init; }
    public string[] EdgeIds { get; init; } = [];
    public int[] Counts { get; init; } = [];
    public double[] Spacings { get; init; } = [];
    public double AngleDegrees { get; init; }
}
