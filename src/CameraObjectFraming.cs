/*
 * Computes a camera view that fits drawing objects named by hex handles, keeping the caller's view
 * direction and every other view setting. Frame first checks that the active space is model space
 * or a paper sheet. It then resolves, validates and collects world bounds for each handle, and
 * calls cancel before each object and once more before the math. Unsupported types pass only as
 * paper viewports or as drawing views confirmed through the MultiCAD API, which is consulted only
 * when its assemblies are already loaded. The collected bounds are then fitted in the view plane
 * and written back into a copy of the view.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using System.Globalization; using System.Runtime.CompilerServices; using NanoCAD.Contracts; using Teigha.DatabaseServices; using Teigha.Geometry; using Teigha.Runtime;

namespace NanoCADBridge;

internal static class CameraObjectFraming
{
    internal static CameraView Frame(DocumentState state, CameraView view, string[] handles, double padding, Action cancel)
    {
        using var tr = state.Document.Database.TransactionManager.StartTransaction();
        var d = state.Document.Database;
        var ms = ((BlockTable)tr.GetObject(d.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var current = d.CurrentSpaceId;
        // With TileMode on, the current space must be model space. With it off, the current space
        // must be a sheet, not model space, and the view must be viewport 1, the sheet itself. The
        // owner check keeps the record inside the block table.
        if(tr.GetObject(current, OpenMode.ForRead) is not BlockTableRecord space || !space.IsLayout ||
           space.OwnerId != d.BlockTableId || (d.TileMode ? current != ms : current == ms || view.viewport_number != 1))
            throw new DomainException("OUT_OF_SCOPE", "Frame only the active Model space or the Paper sheet itself.");
        var ext = new List<NanoCAD.Contracts.CameraBounds>();
        foreach(var handle in handles){
            cancel();
            // Handles are hexadecimal, so "1A" resolves to 26; a string that is not hex throws a
            // FormatException here, not a DomainException.
            var value = ulong.Parse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if(!d.TryGetObjectId(new Handle((long)value), out var oid) || oid.IsNull || !oid.IsValid)
                throw new DomainException("OBJECT_NOT_FOUND", "Framing handle was not found.", false, new { handle });
            if(oid.IsErased || oid.IsEffectivelyErased)
                throw new DomainException("OBJECT_ERASED", "Framing source was erased.", false, new { handle });
            // Requiring the owner to be the current space rejects objects nested in blocks and
            // objects in other layouts.
            if(tr.GetObject(oid, OpenMode.ForRead) is not Entity entity || entity.OwnerId != current)
                throw new DomainException("OUT_OF_SCOPE", "Frame only existing top-level objects in the active native space.", false, new { handle });
            // The bound wrapper's value replaces entity for every later check and bounds read, and
            // the using disposes it at the end of each loop pass.
            using var native = CadNativeDimensionBinding.Bind(entity)!;
            entity = native.Value;
            var type = entity.GetType();
            // Types are compared exactly, so a subclass of a listed type is accepted only if the
            // dimension reader supports it.
            if(type != typeof(Line)&&type!=typeof(Arc)&&type!=typeof(Circle)&&type!=typeof(Polyline)&&type!=typeof(Polyline2d)&&type!=typeof(Polyline3d)&&type!=typeof(DBPoint)&&type!=typeof(Solid3d)&&type!=typeof(Ellipse)&&type!=typeof(Spline)&&type!=typeof(BlockReference)&&type!=typeof(DBText)&&type!=typeof(MText)&&type!=typeof(Table)&&type!=typeof(MLeader)&&type!=typeof(FeatureControlFrame)&&type!=typeof(Hatch)&&type!=typeof(Region)&&type!=typeof(Helix)&&type!=typeof(MInsertBlock)&&type!=typeof(RasterImage)&&type!=typeof(DwfReference)&&type!=typeof(DgnReference)&&type!=typeof(PdfReference)&&!DimensionGeometryReader.Supported(type))
            {
                // A viewport is allowed only on a sheet with Number above 1, because viewport 1 is
                // the sheet itself; anything else must prove to be a drawing view.
                if(!(entity is Viewport frameViewport && type == typeof(Viewport) && !d.TileMode && frameViewport.Number > 1) && !IsDrawingView(state, entity))
                    throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "This entity type has no bounded framing adapter.", false, new { handle, type = type.FullName });
            }
            var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
            // Hidden objects, objects on layers that are off or frozen, images not shown and
            // underlays switched off are rejected rather than made visible.
            if(!entity.Visible||layer.IsOff||layer.IsFrozen||entity is RasterImage{ShowImage:false}||entity is UnderlayReference{IsOn:false})
                throw new DomainException("OBJECT_NOT_VISIBLE", "Framing does not unhide objects or thaw their layers.", false, new { handle });
            // Multiline inserts use the whole-array reader, which also honours cancel; every other
            // type uses its geometric extents, copied into contract points.
            try{var bounds = type==typeof(MInsertBlock)?CadMInsertBounds.Read((MInsertBlock)entity,cancel):entity.GeometricExtents;var min=new Point3(bounds.MinPoint.X,bounds.MinPoint.Y,bounds.MinPoint.Z);var max=new Point3(bounds.MaxPoint.X,bounds.MaxPoint.Y,bounds.MaxPoint.Z);ext.Add(new NanoCAD.Contracts.CameraBounds(min,max));}
            catch(Teigha.Runtime.Exception ex){throw new DomainException("FRAME_BOUNDS_UNAVAILABLE","Native display bounds are unavailable; no objects were omitted.",false,new{handle,native_error=ex.ErrorStatus.ToString()});}
            catch(DomainException ex) when(type==typeof(MInsertBlock)){throw new DomainException("FRAME_BOUNDS_UNAVAILABLE","Conservative whole-array bounds are unavailable; seed bounds were not substituted.",false,new{handle,cause=ex.Error});}
        }
        cancel();
        // The plane-to-world matrix for the view direction maps the X and Y axes into that plane,
        // and turning them by the negative twist about the direction gives the screen's right and
        // up vectors in world coordinates.
        var direction = new Vector3d(view.direction_wcs[0], view.direction_wcs[1], view.direction_wcs[2]);
        var mapping = Matrix3d.Rotation(-view.twist, direction, Point3d.Origin) * Matrix3d.PlaneToWorld(direction);
        var rx = Vector3d.XAxis.TransformBy(mapping); var up = Vector3d.YAxis.TransformBy(mapping);
        // The aspect comes from the view's own size; a height of 10 with width 17.78 gives about
        // 1.78.
        var frame = NanoCAD.Contracts.CameraFraming.Calculate(ext.ToArray(), new NanoCAD.Contracts.Point3(rx.X, rx.Y, rx.Z), new NanoCAD.Contracts.Point3(up.X, up.Y, up.Z), view.width / view.height, padding);
        // The fitted frame is passed on with the view's current target and the same axes, and the
        // result supplies the fields written back.
        frame = NanoCAD.Contracts.CameraFraming.WithTarget(frame, new NanoCAD.Contracts.Point3(view.target_wcs[0], view.target_wcs[1], view.target_wcs[2]), new NanoCAD.Contracts.Point3(rx.X, rx.Y, rx.Z), new NanoCAD.Contracts.Point3(up.X, up.Y, up.Z));
        // The with copy leaves direction, twist, clipping, render mode and identity fields as they
        // were.
        return view with { target_wcs = new[] { frame.Target.X, frame.Target.Y, frame.Target.Z }, center_view = new[] { frame.Center.X, frame.Center.Y }, width = frame.Width, height = frame.Height };
    }
    static bool IsDrawingView(DocumentState state,Entity entity)
    {
        // The cheap type-name test comes first, so the MultiCAD API is touched only for this one
        // native type.
        if(entity.GetType().FullName!="Teigha.DatabaseServices.ImpCurve")return false;
        var loaded=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // When the MultiCAD assemblies are not already loaded, the check returns false without
        // loading them.
        return loaded.Contains("mapimgd")&&loaded.Contains("MapiBaseTypes")&&MatchDrawingView(state,entity);
    }
    /// <summary>
    /// NoInlining keeps the MultiCAD types inside this method, so they are resolved only when it
    /// actually runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] static bool MatchDrawingView(DocumentState state,Entity entity)
    {
        var active=Multicad.DatabaseServices.McDocument.ActiveDocument;
        // The MultiCAD active document must be the same named file as this document, compared by
        // full path without regard to case; otherwise this throws rather than returning false.
        if(active is null || !state.Document.IsNamedDrawing ||
            !string.Equals(Path.GetFullPath(active.Path),Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase))
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH","Drawing-view framing requires the matching named MultiCAD document.");
        var id=Multicad.McObjectId.FromHandle(entity.Handle.Value,active.ID);
        var view=id.IsNull?null:id.GetObjectOfType<Multicad.Mc3D.DrawingView>();
        // A handle that maps to no drawing view returns false, so the caller reports an
        // unsupported type.
        if(view is null)return false;
        // A drawing view that is found but unhealthy or suppressed fails with unavailable bounds
        // instead.
        if(view.ID!=id||view.IsSuppressed||view.Status.ToString()!="Ok")throw new DomainException("FRAME_BOUNDS_UNAVAILABLE","Drawing view must have a valid identity and be healthy and unsuppressed.");
        return true;
    }
}
