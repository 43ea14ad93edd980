using NanoCADBridge;

namespace NanoCAD.Contracts;

/// <summary>set_draw_order: moves Handles to the top or bottom of their space's drawing order, or above or below RelativeTo.</summary>
internal sealed class SetDrawOrder : EditSpec
{
    public string Position { get; init; } = "";
    public string? RelativeTo { get; init; }
}
