using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// One view create_drawing_views made: its entity, layout and sheet, its view token (or why there is
/// none), its Model sources, its place in the projection tree and what its projection showed.
/// </summary>
internal sealed record PaperDrawingViewCreation(EntityRef view_ref, EntityRef layout_ref, string sheet_id, string? view_token,
    string? view_token_unavailable_reason, EntityRef[] source_refs, string[] top_source_ids, string? parent_view_id, string root_view_id,
    string[] child_view_ids, string? projection_status);
