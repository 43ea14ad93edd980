using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Replaces the native text (codes and values) of the named feature control frames.</summary>
[WireType("set_tolerance")]
internal sealed class ToleranceEdit : EditSpec
{
    public string Text { get; init; } = "";
}
