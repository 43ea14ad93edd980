/*
 * Reads the active view's camera into a CameraView. When the view cannot be verified, because it
 * is a paper model viewport or uses perspective or clipping, it returns a reason instead of a
 * view.
 */
using NanoCAD.Contracts;
using Teigha.Geometry;
using AcadApp = HostMgd.ApplicationServices.Application;
using DDoc = HostMgd.ApplicationServices.Document;
using DG = Teigha.DatabaseServices;

namespace NanoCADBridge;

internal sealed record CameraObservation(CameraView? view, string? view_unavailable_reason);

internal static class CameraViewReader
{
    internal static CameraObservation Read(string bridge, DocumentState state)
    {
        DDoc doc = state.Document;
        var raw=AcadApp.GetSystemVariable("CVPORT");
        // CVPORT may arrive boxed as either int or short, so both are accepted.
        int vport=raw is int i?i:raw is short s?s:throw new DomainException("VIEW_UNAVAILABLE","Unexpected current viewport number.");
        if(!doc.Database.TileMode && vport!=1) return new CameraObservation(null,"paper_model_viewport_not_verified");
        using DG.ViewTableRecord v=doc.Editor.GetCurrentView();
        // GetCurrentView must return a detached new record that deletes itself, and the using
        // disposes it.
        if(!v.ObjectId.IsNull || !v.IsNewObject || !v.AutoDelete)
            throw new DomainException("VIEW_UNAVAILABLE","Expected an owned detached camera record.");
        if(v.PerspectiveEnabled||v.FrontClipEnabled||v.BackClipEnabled)
            return new CameraObservation(null,"perspective_or_clipping_not_verified");
        DG.ObjectId id=doc.Editor.CurrentViewportObjectId;
        object sizeRaw=AcadApp.GetSystemVariable("SCREENSIZE");
        if(sizeRaw is not Point2d sizeInput || !double.IsFinite(sizeInput.X)||!double.IsFinite(sizeInput.Y)||sizeInput.X<=0||sizeInput.Y<=0)
            throw new DomainException("VIEW_UNAVAILABLE","The active viewport pixel dimensions are unavailable.");
        var style=v.VisualStyleId;
        var target=v.Target;var dir=v.ViewDirection;var center=v.CenterPoint;
        // Width comes from height times the screen aspect, so height 10 on a 1920 by 1080 screen
        // gives 17.78. Null ids become null handles, and the render mode is read from the MultiCAD
        // active sheet's view.
        var viewValue=CameraViews.Create(bridge,state.Id,state.Revision,vport,id.IsNull?null:id.Handle.ToString(),new[]{target.X,target.Y,target.Z},new[]{dir.X,dir.Y,dir.Z},new[]{center.X,center.Y},v.Height*sizeInput.X/sizeInput.Y,v.Height,v.ViewTwist,v.FrontClipDistance,v.BackClipDistance,Multicad.DatabaseServices.McDocumentsManager.GetActiveSheet().ActiveView.ViewRenderMode.ToString(),style.IsNull?null:style.Handle.ToString());
        return new CameraObservation(viewValue,null);
    }
}
