using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Replaces the body of the one named solid by a copy of the source solid's body; the target keeps its identity and data.</summary>
[WireType("replace_solid")]
internal sealed class SolidReplacement : EditSpec
{
    public string Source { get; init; } = "";
}
