using System.Security.Cryptography;
using System.Text.Json;
using Multicad;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// The drawing views of a drawing by layout, a token over one view's whole observable state (for
/// lifecycle edits to check against), and the Model references of view sources.
/// </summary>
internal static class CadDrawingViewLifecycleState
{
    /// <summary>A resident view: its native id, its entity, the block record holding it and that record's layout.</summary>
    internal sealed record View(McObjectId Id, ObjectId Entity, ObjectId Space, ObjectId Layout);
    internal sealed record Snapshot(View[] Views);

    internal static string Handle(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());

    /// <summary>Every drawing view resident in any layout, in layout then block order.</summary>
    internal static Snapshot Capture(DocumentState state, Transaction tx, Action cancel)
    {
        var db = state.Document.Database;
        var context = Multicad.DatabaseServices.McDocument.ActiveDocument?.ID ?? throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "No active MultiCAD document.");
        var views = new List<View>();
        foreach (DBDictionaryEntry entry in (DBDictionary)tx.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
        {
            var layout = (Layout)tx.GetObject(entry.Value, OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)tx.GetObject(layout.BlockTableRecordId, OpenMode.ForRead))
            {
                cancel();
                if (id.IsErased) continue;
                var native = McObjectId.FromHandle(id.Handle.Value, context);
                if (!native.IsNull && native.GetObjectOfType<DrawingView>() is { } view && view.ID == native) views.Add(new(native, id, layout.BlockTableRecordId, layout.ObjectId));
            }
        }
        return new(views.ToArray());
    }

    /// <summary>
    /// SHA-256 over the view's entity identity and every native property a reader reports. Entities
    /// carrying XData or an extension dictionary are refused: the token would not cover them.
    /// </summary>
    internal static string Token(DrawingView view, Entity entity, ObjectId layout, Transaction tx, Action cancel)
    {
        cancel();
        if (!entity.ExtensionDictionary.IsNull || entity.XData is not null)
            throw new DomainException("UNSUPPORTED_OWNED_METADATA", "The view entity owns metadata the view token cannot cover.");
        static object Plane(Plane3d p) => new[] { p.Origin.X, p.Origin.Y, p.Origin.Z, p.DirU.X, p.DirU.Y, p.DirU.Z, p.DirV.X, p.DirV.Y, p.DirV.Z };
        static string[]? Ids(IEnumerable<McObjectId>? ids) => ids?.Select(i => i.ToString()).ToArray();
        var state = new
        {
            handle = Handle(entity.ObjectId), owner = entity.OwnerId.Handle.ToString(), layout = layout.Handle.ToString(), layer = entity.LayerId.Handle.ToString(),
            id = view.ID.ToString(), view.Name, status = view.Status.ToString(), view.IsSuppressed, direction = view.DirectionType.ToString(),
            view_plane = Plane(view.ViewPlane), projection_plane = Plane(view.ProjPlane), view.DbEntity.DScale, view.DbEntity.Scale,
            section = view.SectionID.ToString(), view.IsBasedOnSection, view.IsRootSectionView, view.IsSlice, view.DependsOnSlice,
            parent = view.ParentViewID.ToString(), root = view.RootViewID.ToString(), children = Ids(view.ChildViews), sources = Ids(view.GetTop3dEntitiesInView()),
            breaks = Ids(view.Attached2dBreaks), cuts = Ids(view.AttachedLocalCuts), outer = view.OuterCutSketch.ToString(),
            view.EnableAutoUpdate, view.AlignOnParent, view.ShowHiddenLines, view.ShowHatches, view.ShowTangentEdges
        };
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(state, Wire.Json)));
    }

    /// <summary>The token, or the refusal's code (lower case) as the reason it is unavailable.</summary>
    internal static (string? Token, string? Reason) TryToken(DrawingView view, Entity entity, ObjectId layout, Transaction tx, Action cancel)
    {
        try { return (Token(view, entity, layout, tx, cancel), null); }
        catch (DomainException denied) when (denied.Error.code == "UNSUPPORTED_OWNED_METADATA") { return (null, denied.Error.code.ToLowerInvariant()); }
    }

    /// <summary>References to the sources as live top-level Model Space entities; a reason instead when any is not one.</summary>
    internal static (EntityRef[]? Refs, string? Reason) SourceRefs(IEnumerable<McObjectId>? sources, Database db, Transaction tx, string bridge, string document, Action cancel)
    {
        if (sources is null) return (null, "native_source_inventory_unavailable");
        var model = ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var refs = new List<EntityRef>();
        foreach (var source in sources)
        {
            cancel();
            if (source.Handle == 0 || !db.TryGetObjectId(new Teigha.DatabaseServices.Handle(source.Handle), out var id) || id.IsErased)
                return (null, "source_not_resident");
            if (tx.GetObject(id, OpenMode.ForRead) is not Entity entity || entity.OwnerId != model) return (null, "source_outside_model_space");
            refs.Add(new(bridge, document, Handle(id)));
        }
        return (refs.ToArray(), null);
    }

    /// <summary>A view an edit regenerated, as the receipt reports it: its entity, native id, token now and Model sources.</summary>
    internal sealed record Changed(EntityRef view_ref, string mc_id, string? view_token, string? view_token_unavailable_reason, EntityRef[]? source_refs);

    internal static Changed Change(CadDrawingViewEditState.View view, CadDrawingViewEditState.Snapshot drawing, Transaction tx, StructureWriteArguments args, Action cancel)
    {
        CadDrawingViewEditState.Need(drawing.Views.Any(item => item.Id == view.Id && item.Entity == view.Entity), "The view is not in the reading it came from.", "OBJECT_IDENTITY_MISMATCH");
        var entity = (Entity)tx.GetObject(view.Entity, OpenMode.ForRead);
        var (token, reason) = TryToken(view.Native, entity, view.Layout, tx, cancel);
        var sources = SourceRefs(view.Native.GetTop3dEntitiesInView(), entity.Database, tx, args.BridgeId, args.DocumentId, cancel).Refs;
        return new(new(args.BridgeId, args.DocumentId, Handle(view.Entity)), view.Id.ToString(), token, reason, sources);
    }

    /// <summary>Refuses a result whose wire form passes the byte limit.</summary>
    internal static void Bytes(object value, Action cancel, long limit)
    {
        cancel();
        if (JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length > limit)
            throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "The drawing view result exceeds the serialized-byte budget; page the geometry or read fewer views.", false, new { limit });
    }
}
