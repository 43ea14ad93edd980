/*
 * Turns a view's break ids into wire objects, each carrying its native type name, whether its
 * parent is the view, and the entity refs that members maps it to in this layout. Breaks with no
 * mapped handles are flagged individually, and the result carries a summary reason when any were.
 */
using Multicad;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>The breaks attached to a view, each resolved to the entities of the same layout that stand for it.</summary>
internal static class DrawingViewBreakReader
{
    internal sealed record Breaks(object[] Items, string? UnavailableReason);

    internal static Breaks Read(List<McObjectId> breaks, McObjectId view, Dictionary<McObjectId, List<string>> members, string instance, string document, Action cancel)
    {
        var items = new List<object>();
        var missing = false;
        foreach (var id in breaks)
        {
            cancel();
            var handles = members.GetValueOrDefault(id) ?? [];
            // An id absent from members counts like an empty list, and missing stays true once any
            // break has no handles.
            missing |= handles.Count == 0;
            items.Add(new
            {
                break_id = id.ToString(), native_type = id.QueryObjectType()?.Name, attached_to_view = id.ParentId == view,
                refs = handles.Select(h => new EntityRef(instance, document, h)).ToArray(),
                unavailable_reason = handles.Count == 0 ? "break_not_resident_in_layout" : null
            });
        }
        return new(items.ToArray(), missing ? "some_breaks_not_resident_in_layout" : null);
    }
}
