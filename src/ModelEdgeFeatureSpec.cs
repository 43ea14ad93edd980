using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>add_model_fillet / add_model_chamfer: rounds or bevels EdgeIds (native_id of inspect_solid_topology's snapshot TopologyToken) of one body by Size.</summary>
[WireType("add_model_fillet", "add_model_chamfer")]
internal sealed class ModelEdgeFeatureSpec : EditSpec
{
    public string Operation { get; set; } = "";
    public string Kind => Operation;
    public double Size { get; init; }
    public string[] EdgeIds { get; init; } = [];
    public string ExpectedLastItemId { get; init; } = "";
    public string TopologyToken { get; init; } = "";
}
