/*
 * Applies each rule for every SetDrawOrder edit in the batch through CadEdits.Need, in order.
 */
using NanoCADBridge;

namespace NanoCAD.Contracts;

/// <summary>Checks a set_draw_order batch before any entity is opened.</summary>
internal static class DrawOrderValidation
{
    public static void Batch(EditSpec[] operations)
    {
        foreach (var edit in CadEdits.Edits<SetDrawOrder>(operations))
        {
            CadEdits.Need(edit.Handles.Length > 0, "set_draw_order needs at least one handle.");
            CadEdits.Need(edit.Position is "top" or "bottom" or "above" or "below", "position must be top, bottom, above or below.");
            // relative_to must be present exactly when position is above or below.
            CadEdits.Need((edit.RelativeTo is not null) == (edit.Position is "above" or "below"), "relative_to is required for above and below and not allowed otherwise.");
            // Handles are normalized before the duplicate and membership checks, so spellings that
            // NormalizeHandle makes equal count as the same handle.
            var handles = edit.Handles.Select(Validation.NormalizeHandle).ToArray();
            CadEdits.Need(handles.Distinct().Count() == handles.Length, "set_draw_order lists a handle twice.");
            // relative_to is normalized in the same way before being compared with the moved
            // handles.
            CadEdits.Need(edit.RelativeTo is null || !handles.Contains(Validation.NormalizeHandle(edit.RelativeTo)), "relative_to cannot be one of the moved entities.");
        }
    }
}
