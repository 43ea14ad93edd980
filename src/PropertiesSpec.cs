namespace NanoCADBridge;

/// <summary>Sets the layer, color (ACI index, 256 ByLayer, 0 ByBlock) or linetype of the named entities; a field left out stays.</summary>
internal sealed class PropertiesSpec : EditSpec
{
    public string? Layer { get; init; }
    public short? Color { get; init; }
    public string? Linetype { get; init; }
}
