using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// set_section_view_cut: a new cut line for the section get_drawing_views reported (its section_id
/// and section_cut token); the section's views regenerate.
/// </summary>
internal sealed class SetSectionViewCut : StructureEdit
{
    public string SectionId { get; init; } = "";
    public string Token { get; init; } = "";
    public Point3[] SectionLine { get; init; } = [];
}
