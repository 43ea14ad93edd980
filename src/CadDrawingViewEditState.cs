/*
 * Reads a drawing into a snapshot for drawing-view edits and supplies the checks those edits run
 * against it. Capture walks every layout's block record, records each entity, and sorts out
 * drawing views, sections and Model solids with their history. Capture throws if the active
 * MultiCAD document is not this document or if a view's native lists cannot be read. Tree,
 * Resolve, Plain and Placement are guards that throw through Need. Expected derives, from a view's
 * captured metadata, what that view must read after an edit, using Skip to step over deleted
 * predecessors.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// The drawing as view edits see it: every resident view with its metadata, the Model bodies with
/// their history, the sections, the entities of every layout, and the active context; plus the
/// checks and expectations the view edit writers share.
/// </summary>
internal static class CadDrawingViewEditState
{
    /// <summary>A resident view: native id and object, its entity, block record and layout, and its metadata in wire form.</summary>
    internal sealed record View(McObjectId Id, DrawingView Native, ObjectId Entity, ObjectId Space, ObjectId Layout, JsonElement Metadata);
    /// <summary>A Model solid: entity and owner handles, bounds, history items in order with their predecessors.</summary>
    internal sealed record Body(McObjectId Id, string Entity, string Model, JsonElement Geometry, McObjectId[] Contents, McObjectId Last,
        JsonElement Nodes, Dictionary<McObjectId, McObjectId> Previous);
    /// <summary>
    /// Holds the whole capture: context, layouts and entity rows as wire JSON, plus views and
    /// bodies kept with their native objects for later checks.
    /// </summary>
    internal sealed record Snapshot(JsonElement Context, JsonElement Layouts, JsonElement Entities, View[] Views, Body[] Bodies, JsonElement Sections);

    /// <summary>
    /// DoesNotReturnIf lets nullable analysis treat the condition as true after the call, so
    /// callers can use a value that Need has checked for null.
    /// </summary>
    internal static void Need([DoesNotReturnIf(false)] bool ok, string message, string code) { if (!ok) throw new DomainException(code, message); }
    /// <summary>
    /// A null id becomes JSON null rather than a string.
    /// </summary>
    internal static string? Id(McObjectId id) => id.IsNull ? null : id.ToString();
    /// <summary>
    /// A null native list throws instead of reading as empty, so an unavailable inventory is never
    /// mistaken for an empty one.
    /// </summary>
    internal static string[] Ids(List<McObjectId>? ids, string what) =>
        ids?.Select(id => id.ToString()).ToArray() ?? throw new DomainException("MODEL_STATE_UNAVAILABLE", what + " inventory is unavailable.");
    internal static object Plane(Plane3d p) => new { origin = SectionViewState.Coordinates(p.Origin), axis_u = SectionViewState.Coordinates(p.DirU),
        axis_v = SectionViewState.Coordinates(p.DirV), normal = SectionViewState.Coordinates(p.Normal) };
    /// <summary>
    /// Normalized handles are the form that Resolve requires from clients.
    /// </summary>
    static string H(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>The entity is erased or no longer in the drawing.</summary>
    internal static bool Gone(ObjectId id) => id.IsNull || !id.IsValid || id.IsErased || id.IsEffectivelyErased;
    /// <summary>The nearest predecessor that is not deleted.</summary>
    internal static McObjectId Skip(McObjectId id, HashSet<McObjectId> deleted, Dictionary<McObjectId, McObjectId> previous)
    {
        // Follows predecessors while the current id is deleted; an id with no map entry yields the
        // default id. The hop limit of previous.Count plus one ends a cycle. Example: with
        // previous C→B and B→A, and B and C deleted, Skip(C) is A. With nothing deleted, C is
        // returned at once.
        for (var hops = 0; deleted.Contains(id) && hops <= previous.Count; hops++) id = previous.GetValueOrDefault(id);
        return id;
    }

    /// <summary>The active MultiCAD drawing, which must be this document's.</summary>
    internal static McDocument Context(DocumentState state)
    {
        var drawing = McDocument.ActiveDocument;
        // Full paths are compared without regard to case. A drawing that is not a named drawing is
        // refused outright.
        Need(drawing is not null && state.Document.IsNamedDrawing
            && string.Equals(Path.GetFullPath(drawing.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase),
            "MultiCAD active document differs from the requested document.", "DOCUMENT_CONTEXT_MISMATCH");
        return drawing;
    }

    /// <summary>
    /// A null child, source, break or cut list throws through Ids, so one view whose native
    /// inventory cannot be read stops the whole capture.
    /// </summary>
    static JsonElement Metadata(DrawingView v) => Wire.Element(new
    {
        name = v.Name, status = v.Status.ToString(), suppressed = v.IsSuppressed, direction = v.DirectionType.ToString(),
        view_plane = Plane(v.ViewPlane), projection_plane = Plane(v.ProjPlane), model_scale = v.DbEntity.DScale, design_scale = v.DbEntity.Scale,
        section = Id(v.SectionID), is_section = v.IsBasedOnSection, is_slice = v.IsSlice, parent = Id(v.ParentViewID), root = Id(v.RootViewID),
        children = Ids(v.ChildViews, "View children"), sources = Ids(v.GetTop3dEntitiesInView(), "View source"),
        breaks = Ids(v.Attached2dBreaks, "View break"), cuts = Ids(v.AttachedLocalCuts, "View local cut"), previous = Id(v.OrderObjBefore),
        align_on_parent = v.AlignOnParent, auto_update = v.EnableAutoUpdate, show_hidden_lines = v.ShowHiddenLines, show_hatches = v.ShowHatches,
        show_tangent_edges = v.ShowTangentEdges
    });

    /// <summary>Reads every layout in dictionary then block order.</summary>
    internal static Snapshot Capture(DocumentState state, Transaction tx, Action cancel)
    {
        var db = state.Document.Database;
        var drawing = Context(state);
        // Model Space's record id, used below so that only Model solids become bodies.
        var model = ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var layouts = new List<object>(); var entities = new List<object>(); var sections = new List<object>();
        var views = new List<View>(); var bodies = new List<Body>();
        // Layouts are read in dictionary order and entities in block order, and these orders carry
        // into the snapshot arrays.
        foreach (DBDictionaryEntry entry in (DBDictionary)tx.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
        {
            var layout = (Layout)tx.GetObject(entry.Value, OpenMode.ForRead);
            layouts.Add(new { name = layout.LayoutName, handle = H(layout.ObjectId), block = H(layout.BlockTableRecordId), model = layout.ModelType });
            foreach (ObjectId id in (BlockTableRecord)tx.GetObject(layout.BlockTableRecordId, OpenMode.ForRead))
            {
                cancel();
                if (id.IsErased) continue;
                var entity = (Entity)tx.GetObject(id, OpenMode.ForRead);
                // Every non-erased entity gets a row, views and solids included, so Resolve can
                // tell an entity of the wrong kind from a handle that names nothing.
                entities.Add(new { id = H(id), owner = H(entity.OwnerId), layer = H(entity.LayerId), type = id.ObjectClass.DxfName });
                // The native id comes from the entity's handle in the active MultiCAD drawing; a
                // null result means that entity has no MultiCAD object.
                var native = McObjectId.FromHandle(id.Handle.Value, drawing.ID);
                if (native.IsNull) continue;
                // Requiring the found object's ID to equal native keeps an entity only when the
                // view or section is the entity itself.
                if (native.GetObjectOfType<DrawingView>() is { } view && view.ID == native)
                    views.Add(new(native, view, id, layout.BlockTableRecordId, layout.ObjectId, Metadata(view)));
                else if (native.GetObjectOfType<Section>() is { } section && section.ID == native)
                    sections.Add(new { handle = H(id), data = SectionViewState.Read(section, cancel) });
                else if (entity is Solid3d solid && layout.BlockTableRecordId == model)
                {
                    // A solid with no MultiCAD solid or no part contents gets an empty history.
                    var contents = native.GetObjectOfType<Mc3dSolid>()?.GetPartContents(false) ?? [];
                    var previous = new Dictionary<McObjectId, McObjectId>();
                    var nodes = contents.Select(item =>
                    {
                        var feature = item.GetObjectOfType<HistoryItem>();
                        // Only items that have a predecessor enter the map, so Skip stops at the
                        // first item.
                        if (feature is { OrderObjBefore.IsNull: false }) previous[item] = feature.OrderObjBefore;
                        // Items that are not history items are still listed, with their id only.
                        return feature is null ? (object)new { id = item.ToString() }
                            : new { id = item.ToString(), feature.Name, status = feature.Status.ToString(), suppressed = feature.IsSuppressed, previous = Id(feature.OrderObjBefore) };
                    }).ToArray();
                    var box = solid.Bounds;
                    // Missing bounds give null geometry. Last is the final history item, or the
                    // null id when the history is empty.
                    bodies.Add(new(native, H(id), H(entity.OwnerId), Wire.Element(box is { } b ? new { min = new[] { b.MinPoint.X, b.MinPoint.Y, b.MinPoint.Z }, max = new[] { b.MaxPoint.X, b.MaxPoint.Y, b.MaxPoint.Z } } : null),
                        contents.ToArray(), contents.Count == 0 ? McObjectId.Null : contents[^1], Wire.Element(nodes), previous));
                }
            }
        }
        // The active sheet is reported as null when there is none.
        var context = new { drawing = drawing.ID.ToString(), sheet = Id(McDocumentsManager.GetActiveSheet()?.ID ?? McObjectId.Null), document = state.Id };
        return new(Wire.Element(context), Wire.Element(new { current_space = H(db.CurrentSpaceId), layouts }), Wire.Element(entities),
            views.ToArray(), bodies.ToArray(), Wire.Element(sections));
    }

    /// <summary>Every parent lists its children and every child names its parent and its tree's root.</summary>
    internal static void Tree(Snapshot snapshot, Action cancel)
    {
        // ToDictionary throws if two views share a native id.
        var byId = snapshot.Views.ToDictionary(view => view.Id);
        foreach (var view in snapshot.Views)
        {
            cancel();
            var native = view.Native;
            var top = view;
            // Climbs to the top ancestor. A parent that is missing from the snapshot leaves top
            // unchanged, and the hop limit ends a cycle. In either case the check below fails,
            // because top still has a parent.
            for (var hops = 0; !top.Native.ParentViewID.IsNull && hops <= byId.Count; hops++)
                top = byId.GetValueOrDefault(top.Native.ParentViewID) ?? top;
            // The links must agree both ways. The parent must list this view as a child, each
            // child must name this view as its parent, and RootViewID must be the top found above.
            Need((native.ParentViewID.IsNull || byId.TryGetValue(native.ParentViewID, out var parent) && parent.Native.ChildViews.Contains(view.Id))
                && native.ChildViews.All(child => byId.TryGetValue(child, out var item) && item.Native.ParentViewID == view.Id)
                && top.Native.ParentViewID.IsNull && native.RootViewID == top.Id,
                "Native drawing-view tree is inconsistent.", "MODEL_STATE_UNAVAILABLE");
        }
    }

    /// <summary>The resident view the target names, with the expected name if the client gave one.</summary>
    internal static View Resolve(DrawingViewTarget target, Snapshot snapshot, Transaction tx, Action cancel)
    {
        cancel();
        // Handles are compared as strings, so "00AB" or "ab" would not match "AB". Such input is
        // refused rather than normalized.
        Need(Validation.NormalizeHandle(target.Handle) == target.Handle,
            "View handles are given as the bridge writes them: uppercase hexadecimal without leading zeros.", "INVALID_ARGUMENT");
        // SingleOrDefault throws if two views share the handle.
        var view = snapshot.Views.SingleOrDefault(item => H(item.Entity) == target.Handle);
        // A handle naming another captured entity is an invalid argument; a handle naming nothing
        // captured is reported as not found.
        Need(view is not null, "The handle does not name a resident drawing view.",
            snapshot.Entities.EnumerateArray().Any(row => row.GetProperty("id").GetString() == target.Handle) ? "INVALID_ARGUMENT" : "OBJECT_NOT_FOUND");
        Need(target.ExpectedName is null || target.ExpectedName == view.Native.Name, "The view's name differs from expected_name.", "PRECONDITION_FAILED");
        return view;
    }

    /// <summary>A plain view: no section, slice, break or local cut hangs on it.</summary>
    internal static void Plain(View view)
    {
        var v = view.Native;
        // A null break or cut list does not match the empty-list pattern, so it also fails this
        // check.
        Need(v.SectionID.IsNull && !v.IsSlice && !v.DependsOnSlice && v.Attached2dBreaks is [] && v.AttachedLocalCuts is [],
            "Section, slice, break or local-cut views are changed through their own route.", "DRAWING_VIEW_DEPENDENTS");
    }

    /// <summary>A view that moves or rescales is healthy and lies flat on its sheet.</summary>
    internal static void Placement(View view)
    {
        var v = view.Native;
        Need(v.Status == Multicad.Constants.McItemStatus.Ok && !v.IsSuppressed, "The view must be healthy and not suppressed.", "MODEL_STATE_UNAVAILABLE");
        // The plane normal's Z must be within 1e-9 of ±1. Normals (0,0,1) and (0,0,-1) pass; a
        // tilted normal with Z of 0.99 fails.
        Need(Math.Abs(Math.Abs(v.ViewPlane.Normal.Z) - 1) <= 1e-9, "The view's placement plane is not parallel to its sheet.", "DRAWING_VIEW_ALIGNMENT");
    }

    /// <summary>The metadata a surviving view must show after the edit: the edit applied, deleted children dropped, predecessors skipped past deleted ones.</summary>
    internal static JsonElement Expected(View view, SetDrawingViewPropertiesEdit? edit, HashSet<McObjectId> deleted, Dictionary<McObjectId, McObjectId> previous)
    {
        // Works on a parsed copy, so view.Metadata itself is unchanged.
        var node = JsonNode.Parse(view.Metadata.GetRawText())!.AsObject();
        // Children and the predecessor are recomputed even without an edit, because deleting other
        // views changes them.
        node["children"] = new JsonArray(view.Native.ChildViews.Where(id => !deleted.Contains(id)).Select(id => (JsonNode)id.ToString()).ToArray());
        node["previous"] = Id(Skip(view.Native.OrderObjBefore, deleted, previous));
        if (edit is not null)
        {
            // NaN and infinity fail the scale range pattern. The origin is tested through X + Y,
            // which is not finite when either part is NaN or infinite.
            Need(edit.ModelScale is null or > 0 and < double.PositiveInfinity && (edit.Origin is null || double.IsFinite(edit.Origin.X + edit.Origin.Y)),
                "model_scale must be positive and origin finite.", "INVALID_ARGUMENT");
            // Only X and Y change; the origin keeps its captured Z.
            if (edit.Origin is { } o) node["view_plane"]!["origin"] = new JsonArray(o.X, o.Y, view.Native.ViewPlane.Origin.Z);
            if (edit.ModelScale is { } scale) node["model_scale"] = scale;
            if (edit.ShowHiddenLines is { } hidden) node["show_hidden_lines"] = hidden;
            if (edit.ShowHatches is { } hatches) node["show_hatches"] = hatches;
            if (edit.ShowTangentEdges is { } tangent) node["show_tangent_edges"] = tangent;
        }
        return Wire.Element(node);
    }
}
