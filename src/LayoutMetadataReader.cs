/*
 * Builds get_structure property objects for a layout and for one of its viewports, reading through
 * the caller's transaction and database. Both readers call cancel before reading, and the layout
 * reader turns the layout's block record id into a reference with refOf.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>The get_structure properties of layouts and of their viewports.</summary>
internal static class LayoutMetadataReader
{
    public static object ReadLayout(Layout layout, Transaction tr, Database db, Func<ObjectId, EntityRef> refOf, Action cancel, Action checkpoint)
    {
        cancel();
        var block = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
        // Erased ids are skipped before opening, and each remaining entity in the layout's block
        // is opened for read to count only viewports.
        var viewports = block.Cast<ObjectId>().Count(id => !id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Viewport);
        // is_current is true only when this layout's block record is the database's current space.
        return new { model_type = layout.ModelType, tab_order = layout.TabOrder, block = refOf(layout.BlockTableRecordId), is_current = layout.BlockTableRecordId == db.CurrentSpaceId, viewport_count = viewports };
    }

    public static object ReadViewport(Viewport viewport, Layout layout, Transaction tr, Database db, Func<ObjectId, EntityRef> refOf, Action cancel, Action checkpoint)
    {
        cancel();
        // Points are flattened to coordinate arrays; view_center keeps only X and Y.
        return new
        {
            layout = layout.LayoutName, number = viewport.Number, center = new[] { viewport.CenterPoint.X, viewport.CenterPoint.Y, viewport.CenterPoint.Z },
            width = viewport.Width, height = viewport.Height, view_center = new[] { viewport.ViewCenter.X, viewport.ViewCenter.Y },
            view_target = new[] { viewport.ViewTarget.X, viewport.ViewTarget.Y, viewport.ViewTarget.Z }, view_direction = new[] { viewport.ViewDirection.X, viewport.ViewDirection.Y, viewport.ViewDirection.Z },
            view_height = viewport.ViewHeight, twist = viewport.TwistAngle, custom_scale = viewport.CustomScale, is_on = viewport.On, is_locked = viewport.Locked,
            clipped = viewport.NonRectClipOn, layer = viewport.Layer,
        };
    }
}
