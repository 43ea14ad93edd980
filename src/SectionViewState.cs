/*
 * Records what a section-view edit must preserve, and supplies the guard and comparison those
 * edits share. Capture makes one read transaction and walks Model Space once, sorting entities
 * into bodies, drawing views or sections. It then walks the paper layouts for views and reads the
 * layer and block tables. Each section found is described through Read, which opens its own
 * transaction in the active drawing and asks SectionSourceSelection.Processed for the bodies that
 * section handles.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Multicad;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Section definitions as observed, and the checks section-view edits share.</summary>
internal static class SectionViewState
{
    /// <summary>
    /// DoesNotReturnIf(false) lets nullable flow analysis treat the condition as true after Need
    /// returns, so pattern variables bound inside the condition stay usable. A false condition
    /// throws a DomainException with the given code, for example "MODEL_UPDATE_FAILED".
    /// </summary>
    internal static void Need([DoesNotReturnIf(false)] bool ok, string message, string code) { if (!ok) throw new DomainException(code, message); }
    /// <summary>
    /// Equivalence is left to ModelParameterSnapshot.Equivalent; Capture fixes element order so two
    /// snapshots line up item by item.
    /// </summary>
    internal static bool Same(JsonElement a, JsonElement b) => ModelParameterSnapshot.Equivalent(a, b);
    internal static double[] Coordinates(Point3d p) => [p.X, p.Y, p.Z];
    internal static double[] Coordinates(Vector3d v) => [v.X, v.Y, v.Z];

    /// <summary>
    /// Everything a section-view edit must leave alone or account for: under "common" the Model views,
    /// paper views, Model bodies with their bounds, block and layer tables, current and VIEWS layer and
    /// Model entities; then the resident sections with their data, each Model view's section link, and
    /// each section's source settings. Arrays follow block order, so a snapshot compares with Same.
    /// </summary>
    internal static JsonElement Capture(HostMgd.ApplicationServices.Document document, Action cancel)
    {
        var db = document.Database;
        // Handles are turned into MultiCAD ids under the active MultiCAD document. With none
        // active the capture throws instead of recording null ids.
        var context = Multicad.DatabaseServices.McDocument.ActiveDocument?.ID ?? throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "No active MultiCAD document.");
        using var tx = db.TransactionManager.StartTransaction();
        var blocks = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
        var layers = (LayerTable)tx.GetObject(db.LayerTableId, OpenMode.ForRead);
        // Handles pass through Validation.NormalizeHandle, so entries from different captures
        // compare on the same text form.
        static string H(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
        // A null list becomes empty and ids are sorted ordinally, so the same set gives the same
        // array whatever order the API returns it in.
        string[] Ids(IEnumerable<McObjectId>? ids) => (ids ?? []).Select(i => i.ToString()).OrderBy(i => i, StringComparer.Ordinal).ToArray();
        object Plane(Plane3d p) => new { origin = Coordinates(p.Origin), axis_u = Coordinates(p.DirU), axis_v = Coordinates(p.DirV), normal = Coordinates(p.Normal) };
        var entities = new List<object>(); var bodies = new List<object>(); var views = new List<object>(); var links = new List<object>();
        // Sections are kept with their native objects and described only after the walk, because
        // viewed must first collect every view's section link.
        var sections = new List<(string Handle, Section Native)>(); var viewed = new List<(McObjectId Section, string View)>(); var settings = new List<object>(); var paper = new List<object>();
        var model = (BlockTableRecord)tx.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        foreach (ObjectId id in model)
        {
            cancel();
            if (id.IsErased) continue;
            var entity = (Entity)tx.GetObject(id, OpenMode.ForRead);
            // The id derived from the handle may be Null; a body then records projection_id as
            // null.
            var native = McObjectId.FromHandle(id.Handle.Value, context);
            entities.Add(new { handle = H(id), type = id.ObjectClass.DxfName, layer = entity.Layer });
            // Solids are tested first, so each entity lands in at most one of bodies, views or
            // sections, while every non-erased entity lands in entities.
            if (entity is Solid3d solid)
            {
                var box = solid.Bounds;
                // Missing bounds give a null geometry. A unit cube with one corner at the origin
                // gives min [0,0,0] and max [1,1,1].
                bodies.Add(new { handle = H(id), projection_id = native.IsNull ? null : native.ToString(), geometry = box is { } b ? new { min = new[] { b.MinPoint.X, b.MinPoint.Y, b.MinPoint.Z }, max = new[] { b.MaxPoint.X, b.MaxPoint.Y, b.MaxPoint.Z } } : null });
            }
            else if (native.GetObjectOfType<DrawingView>() is { } view && view.ID == native)
            {
                // A view is recorded only when the object resolved from the handle carries that
                // same id.
                views.Add(new { handle = H(id), mc_id = native.ToString(), view.Name, status = view.Status.ToString(), suppressed = view.IsSuppressed, direction = view.DirectionType.ToString(),
                    scale = view.DbEntity.DScale, design_scale = view.DbEntity.Scale, root = view.RootViewID.ToString(), children = Ids(view.ChildViews),
                    origin = Coordinates(view.ViewPlane.Origin), projection_plane = Plane(view.ProjPlane), sources = Ids(view.GetTop3dEntitiesInView()) });
                // Views linked to a section are remembered so that each section's entry can list
                // the Model views based on it.
                if (!view.SectionID.IsNull) viewed.Add((view.SectionID, native.ToString()));
                links.Add(new { handle = H(id), section_id = view.SectionID.IsNull ? null : view.SectionID.ToString(), is_section = view.IsBasedOnSection, is_root_section = view.IsRootSectionView, is_slice = view.IsSlice });
            }
            else if (native.GetObjectOfType<Section>() is { } section && section.ID == native)
            {
                sections.Add((H(id), section));
                // GetSourceObjects returning null means the section processes all Model bodies, so
                // selected_source_ids is null rather than an empty list.
                settings.Add(new { handle = H(id), mode = section.GetSourceObjects() is null ? "all_model_bodies" : "selected_bodies", selected_source_ids = section.GetSourceObjects() is { } chosen ? Ids(chosen) : null });
            }
        }
        foreach (DBDictionaryEntry entry in (DBDictionary)tx.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
        {
            var layout = (Layout)tx.GetObject(entry.Value, OpenMode.ForRead);
            // The Model layout is skipped because Model Space was already walked above.
            if (layout.ModelType) continue;
            foreach (ObjectId id in (BlockTableRecord)tx.GetObject(layout.BlockTableRecordId, OpenMode.ForRead))
            {
                cancel();
                // Paper views keep only their name, id, status and sources, and they are taken
                // without the id-match check used for Model views.
                if (!id.IsErased && McObjectId.FromHandle(id.Handle.Value, context).GetObjectOfType<DrawingView>() is { } view)
                    paper.Add(new { handle = H(id), layout = layout.LayoutName, metadata = new { name = view.Name, mc_id = view.ID.ToString(), status = view.Status.ToString(), sources = Ids(view.GetTop3dEntitiesInView()) } });
            }
        }
        var tableLayers = new List<object>();
        foreach (ObjectId id in layers) { var layer = (LayerTableRecord)tx.GetObject(id, OpenMode.ForRead); tableLayers.Add(new { layer.Name, locked = layer.IsLocked, frozen = layer.IsFrozen, off = layer.IsOff }); }
        var blockNames = new List<string>();
        foreach (ObjectId id in blocks) blockNames.Add(((BlockTableRecord)tx.GetObject(id, OpenMode.ForRead)).Name);
        // view_layer is "VIEWS" only when the layer table holds that name. Each section's view_ids
        // comes from matching SectionID against the section's own id, so a section with no views
        // gets an empty array.
        return Wire.Element(new
        {
            common = new
            {
                views, paper_views = paper, bodies, blocks = blockNames, layers = tableLayers, current_layer = ((LayerTableRecord)tx.GetObject(db.Clayer, OpenMode.ForRead)).Name,
                view_layer = layers.Has("VIEWS") ? "VIEWS" : null, entities
            },
            sections = sections.Select(x => new { handle = x.Handle, data = Read(x.Native, cancel, viewed.Where(v => v.Section == x.Native.ID).Select(v => v.View).ToArray()) }), view_links = links, section_settings = settings
        });
    }

    /// <summary>The section's stored cut, directions and state, and the bodies it processes (read in the active drawing).</summary>
    internal static object Read(Section section, Action cancel) => Read(section, cancel, null);

    /// <summary>The section's data; with <paramref name="views"/> also the ids of the views based on it.</summary>
    static object Read(Section section, Action cancel, string[]? views)
    {
        cancel();
        // The database is the active drawing's, not one passed by the caller, and with no active
        // drawing the read throws.
        var db = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database
            ?? throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "No active drawing holds the section.");
        List<Multicad.McObjectId> processed;
        // The transaction closes once the processed ids are listed, before the result is built, so
        // only McObjectId values are carried out of it.
        using (var tx = db.TransactionManager.StartTransaction()) processed = SectionSourceSelection.Processed(section, db, tx, cancel);
        // kPlane is reported as "Plane" and other states by their enum name. view_ids is null
        // through the public overload and an array, possibly empty, through Capture.
        return new
        {
            mc_id = section.ID.ToString(), name = section.Name,
            state = section.State == Section.StateType.kPlane ? "Plane" : section.State.ToString(), status = section.Status.ToString(),
            associated_plane_id = section.AssociatedPlaneID.IsNull ? null : section.AssociatedPlaneID.ToString(),
            live_section_enabled = section.LiveSectionEnabled, vertices = section.Vertices.Select(Coordinates).ToArray(),
            viewing_direction = Coordinates(section.ViewingDirection), vertical_direction = Coordinates(section.VerticalDirection),
            source_selection = section.GetSourceObjects() is null ? "all_model_bodies" : "selected_bodies",
            top_source_ids = processed.Select(id => id.ToString()).ToArray(), view_ids = views
        };
    }
}
