namespace NanoCADBridge;

/// <summary>delete_drawing_views: erases the listed views, which must include every child of each.</summary>
internal sealed class DeleteDrawingViewsEdit : StructureEdit
{
    public DrawingViewTarget[] Targets { get; init; } = [];
}
