using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>add_model_feature: adds to one body an extrusion of an inline profile (Extrusion: its distance and direction) or a loft through inline sections (Loft), adding or cutting material.</summary>
[WireType("add_model_feature")]
internal sealed class ModelFeatureEdit : EditSpec
{
    public string ExpectedLastItemId { get; init; } = "";
    public ModelExtrusionSpec? Extrusion { get; init; }
    public ModelLoftSpec? Loft { get; init; }
    public string PartOperation { get; init; } = "add";
}
