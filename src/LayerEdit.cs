using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Creates a layer or changes one: its name, color (ACI 1-255), linetype and on, frozen, locked and plot states; a field left out stays.</summary>
[WireType("create_layer", "set_layer")]
internal sealed class LayerEdit : StructureEdit
{
    public string Name { get; init; } = "";
    public string? NewName { get; init; }
    public short? Color { get; init; }
    public string? Linetype { get; init; }
    public bool? Off { get; init; }
    public bool? Frozen { get; init; }
    public bool? Locked { get; init; }
    public bool? Plottable { get; init; }
}
