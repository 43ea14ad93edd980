using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Suppresses, unsuppresses or erases one drawing view whose view_token (from get_drawing_views) is still current.</summary>
[WireType("suppress_drawing_view", "unsuppress_drawing_view", "erase_drawing_view")]
internal sealed class DrawingViewLifecycleEdit : StructureEdit
{
    public string Handle { get; init; } = "";
    public string ViewToken { get; init; } = "";
}
