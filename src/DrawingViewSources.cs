/*
 * Records which 3D entities a drawing view is built from and checks them against an expected set.
 * Capture gives each top source its native id text, its handle text when non-zero, its type name
 * and, for solids, the id of the last history item; Exact compares id strings as a set.
 */
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>The identity of a view's source bodies: native ids, handles, kinds and the last item of each body's history.</summary>
internal static class DrawingViewSources
{
    internal sealed record Source(string mc_id, string? handle, string? native_type, string? last_part_item_id);
    internal sealed record Identity(string view_id, string[] top_source_ids, Source[] sources);

    internal static Identity Capture(DrawingView view, Action cancel)
    {
        cancel();
        var ids = view.GetTop3dEntitiesInView() ?? throw new DomainException("MODEL_STATE_UNAVAILABLE", "The view's source inventory is unavailable.");
        var sources = ids.Select(id =>
        {
            cancel();
            var body = id.GetObjectOfType<Mc3dSolid>();
            // A zero handle is reported as null, and a non-solid source, or a solid whose last
            // history item id is null, gets null for last_part_item_id.
            return new Source(id.ToString(), id.Handle == 0 ? null : new Teigha.DatabaseServices.Handle(id.Handle).ToString(), id.QueryObjectType()?.Name,
                body is null || body.LastPartItemID.IsNull ? null : body.LastPartItemID.ToString());
        }).ToArray();
        return new(view.ID.ToString(), ids.Select(id => id.ToString()).ToArray(), sources);
    }

    /// <summary>The observed sources are exactly the expected bodies, each once.</summary>
    internal static void Exact(Identity observed, IReadOnlyCollection<McObjectId> expected, Action cancel)
    {
        cancel();
        var want = expected.Select(id => id.ToString()).ToHashSet(StringComparer.Ordinal);
        // The length test catches duplicates that SetEquals ignores: observed [a, a, b] against
        // {a, b} has length 3 against 2, so it fails.
        if (observed.top_source_ids.Length != want.Count || !want.SetEquals(observed.top_source_ids))
            throw new DomainException("SOURCE_SCOPE_MISMATCH", "The view's sources differ from the selected Model bodies.");
    }
}
