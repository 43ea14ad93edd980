using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>create_section_view: a planar Section through Model solids along a cut line, and one view of it in Model space.</summary>
internal sealed class CreateSectionViewEdit : StructureEdit
{
    public string Name { get; init; } = "";
    public string[] SourceHandles { get; init; } = [];
    public required Point3[] SectionLine { get; init; }
    public Point3 ViewingDirection { get; init; } = new(0, 1, 0);
    public Point3 VerticalDirection { get; init; } = new(0, 0, 1);
    public Point2 Origin { get; init; } = new(0, 0);
    public double Scale { get; init; } = 1;
}
