/*
 * Reports whether a sketch of a body has a resident drawing entity and, if so, whether that entity
 * is visible.
 */
using Multicad;
using Multicad.Mc3D;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>How a sketch of a body is presented: the drawing entity that shows it, if any, and whether it is visible.</summary>
internal static class SketchVisibilityState
{
    internal static object Observe(Mc3dSolid body, PlanarSketch sketch, Action cancel)
    {
        cancel();
        var db = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database;
        var handle = sketch.ID.Handle;
        Entity? shown = null;
        // The handle must resolve to a live object in the active drawing and map back to this
        // sketch id, using the sketch's document or, if that is null, the body's.
        if (db is not null && handle != 0 && db.TryGetObjectId(new Handle(handle), out var id) && !id.IsErased
            && McObjectId.FromHandle(handle, sketch.DbEntity.DocumentID.IsNull ? body.DbEntity.DocumentID : sketch.DbEntity.DocumentID) == sketch.ID)
        {
            using var tx = db.TransactionManager.StartTransaction();
            shown = tx.GetObject(id, OpenMode.ForRead) as Entity;
        }
        cancel();
        // Without such an entity, visible and visibility_source stay null and the reason names the
        // absence.
        return new
        {
            body_id = body.ID.ToString(), sketch_id = sketch.ID.ToString(), representation_handle = shown?.Handle.ToString(),
            visible = shown?.Visible, visibility_source = shown is null ? null : "sketch_representation",
            visibility_unavailable_reason = shown is null ? "sketch_has_no_resident_representation" : null
        };
    }
}
