/*
 * Reports a viewport's non-rectangular clip state as an anonymous object. After an edit's commit,
 * it rechecks each edited viewport in a fresh transaction against the boundary its ViewportEdit
 * requested.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>A viewport's non-rectangular clipping: whether it is on and the boundary entity it follows.</summary>
internal static class CadViewportClipping
{
    public static object Read(Viewport viewport, Layout layout, EntityRef viewportRef, Database db, Transaction tr, Action cancel)
    {
        cancel();
        var boundary = viewport.NonRectClipEntityId;
        // A boundary is live only when its id is set, valid and not erased. Otherwise the
        // boundary, boundary_type and boundary_points are null, while clipped still reports the
        // stored flag.
        var live = !boundary.IsNull && boundary.IsValid && !boundary.IsErased;
        // Points are listed only for a Polyline boundary, as [x, y] pairs in vertex order; other
        // boundary types get a type name but null points.
        object? points = live && tr.GetObject(boundary, OpenMode.ForRead) is Polyline outline
            ? Enumerable.Range(0, outline.NumberOfVertices).Select(i => new[] { outline.GetPoint2dAt(i).X, outline.GetPoint2dAt(i).Y }).ToArray() : null;
        // The boundary reference reuses the viewport reference's bridge and document ids, with the
        // handle normalized.
        return new
        {
            viewport = viewportRef, layout = layout.LayoutName, clipped = viewport.NonRectClipOn,
            boundary = live ? new EntityRef(viewportRef.bridge_id, viewportRef.document_id, Validation.NormalizeHandle(boundary.Handle.ToString())) : null,
            boundary_type = live ? tr.GetObject(boundary, OpenMode.ForRead).GetType().Name : null, boundary_points = points,
        };
    }

    /// <summary>After commit: each clipped viewport follows its requested boundary, and an unclipped one follows none.</summary>
    public static void VerifyCommitted(List<CadStructureWriter.Item> items, Database db, Action cancel)
    {
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var item in items)
        {
            cancel();
            // Every item passed here must carry a ViewportEdit, or the cast throws.
            var boundary = ((ViewportEdit)item.Edit).Boundary;
            // The clip flag must equal whether a boundary was requested. With no boundary, any
            // clip entity id fails; with one, the id must be set and its normalized handle must
            // equal the requested handle, normalized.
            if (tr.GetObject(item.Target, OpenMode.ForRead) is not Viewport viewport || viewport.NonRectClipOn != boundary is not null
                || (boundary is null ? !viewport.NonRectClipEntityId.IsNull : viewport.NonRectClipEntityId.IsNull || Validation.NormalizeHandle(viewport.NonRectClipEntityId.Handle.ToString()) != Validation.NormalizeHandle(boundary)))
                throw new DomainException("NATIVE_VIEWPORT_MISMATCH", "A committed viewport clipping differs from its request.", false, new { index = item.Index });
        }
    }
}
