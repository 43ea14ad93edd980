using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Creates, renames or deletes a native style of a Kind: text, dimension, table or mleader. A new style copies From's settings, else the defaults.</summary>
[WireType("create_style", "rename_style", "delete_style")]
internal sealed class NativeStyleEdit : StructureEdit
{
    public string Kind { get; init; } = "";
    public string Name { get; init; } = "";
    public string? NewName { get; init; }
    public string? From { get; init; }
}
