using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A loft through horizontal circular sections, smooth or ruled (straight between neighbouring sections).</summary>
internal sealed class LoftedSolidSpec : EntitySpec
{
    internal sealed record Section(Point3 Center, double Radius);

    public LoftedSolidSpec() { }
    public LoftedSolidSpec(string interpolation, Section[] sections, string layer) { Interpolation = interpolation; Sections = sections; Layer = layer; }
    public string Interpolation { get; init; } = "smooth";
    public Section[] Sections { get; init; } = [];
}
