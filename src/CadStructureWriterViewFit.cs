/*
 * CadStructureWriter's fit_view: the active view is fitted to the named objects by
 * CameraObjectFraming, keeping its direction, and written back to the editor.
 */
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static partial class CadStructureWriter
{
    static partial void CheckFit(ViewFitEdit edit, Database db, Transaction tr, Action cancel, ref bool supported)
    {
        if (edit.Handles.Length == 0 || !double.IsFinite(edit.Padding) || edit.Padding < 0 || edit.Padding >= 1)
            throw Fail("INVALID_ARGUMENT", "fit_view names at least one handle and a padding in [0, 1).");
        foreach (var handle in edit.Handles) { cancel(); Find(db, handle); }
        supported = true;
    }

    /// <summary>
    /// Framing reads the document through a state of its own, made for this call and disposed
    /// after it; the revision it would count is not the registry's.
    /// </summary>
    static partial void ApplyFit(StructureWriteArguments args, ViewFitEdit edit, Database db, Action cancel, ref CameraView? view)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc?.Database != db) throw Fail("DOCUMENT_NOT_ACTIVE", "The written document is not the active one.");
        using var state = new DocumentState(doc, new ContextEpoch());
        using var current = doc.Editor.GetCurrentView();
        var viewport = Convert.ToInt32(Application.GetSystemVariable("CVPORT"));
        var before = CameraViews.Create(args.BridgeId, args.DocumentId, args.ExpectedRevision, viewport, null, current.Target.ToArray(), new[] { current.ViewDirection.X, current.ViewDirection.Y, current.ViewDirection.Z },
            new[] { current.CenterPoint.X, current.CenterPoint.Y }, current.Width, current.Height, current.ViewTwist, current.FrontClipDistance, current.BackClipDistance, "", null);
        var fitted = CameraObjectFraming.Frame(state, before, edit.Handles, edit.Padding, cancel);
        current.Target = new Point3d(fitted.target_wcs); current.CenterPoint = new Point2d(fitted.center_view[0], fitted.center_view[1]);
        current.Width = fitted.width; current.Height = fitted.height;
        doc.Editor.SetCurrentView(current);
        view = fitted;
    }
}
