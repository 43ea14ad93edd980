/*
 * Reads the drawing views on one sheet layout and builds one JSON-ready result under a byte limit
 * of 237,568 bytes. Read checks that the MultiCAD assemblies are already loaded and that the
 * handle names a layout of this drawing. ReadMultiCad then checks that the active MultiCAD
 * document is the same file and scans the layout block once. That scan collects the DrawingView
 * entities and a map from each McObjectId to its layout handles, which is later used to resolve
 * breaks. A second pass describes each view; after that, one view's projection can be paged
 * through ReadGeometry and one view's source identity can be attached. The cancellation token
 * reaches every helper as a ThrowIfCancellationRequested delegate, used here as the budget
 * callback.
 */
using System.Globalization;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using System.Text.Json;
using System.Runtime.CompilerServices;
using DrawingView = Multicad.Mc3D.DrawingView;
using Section = Multicad.Mc3D.Section;

namespace NanoCADBridge;

/// <summary>
/// Static and stateless; every call builds its own collections, and Read is the only public entry.
/// </summary>
internal static class DrawingViewsReader
{
    // Geometry is a paged read of the projection of one selected native view.
    private static object ReadGeometry(DrawingView view, Entity entity, string instance,
        string document, int start, int pageSize, Action budget)
    {
        // MultiCAD projection APIs do not accept a cancellation token. The command deadline is
        // therefore checked before crossing into the opaque provider call.
        budget();
        // The returned collection and its elements are disposed in the finally block below; an
        // empty or null result is rejected before the try, so nothing is left to dispose.
        var geometry = view.GetViewGeometry(true, 0);
        if (geometry is null || geometry.Count == 0)
            throw new DomainException("VIEW_GEOMETRY_UNAVAILABLE",
                "Selected native drawing view has no projected geometry.", false);
        try
        {
            // A start equal to Count is accepted and yields an empty page with complete true; only
            // a start past the end is refused.
            if (start > geometry.Count)
                throw new DomainException("INVALID_ARGUMENT",
                    "geometry_start_index exceeds the selected projection inventory; refresh the current view/revision.",
                    false);
            var items = new List<object>();
            var exact = true;
            // Every item is measured with the serializer; the page ends before the byte budget is exceeded.
            var used = 2_048L;
            // The bound clamps the page to the end of the inventory: with Count 10, start 8 and
            // pageSize 5, Min(5, 2) is 2, so only indexes 8 and 9 are read.
            for (var i = start; i < start + Math.Min(pageSize, geometry.Count - start); i++)
            {
                budget();
                var source = geometry[i];
                object? value = null;
                // Only line segments and circular arcs are converted, and each temporary is
                // disposed after conversion; every other type, and a null element, keeps value
                // null and is reported as unsupported rather than dropped, so indexes stay
                // continuous.
                if (source is not null && source.GeometryType == GeomType.kLineSeg)
                    using (var line = source.LineSeg)
                        value = SketchGeometryReader.Line(line);
                else if (source is not null && source.GeometryType == GeomType.kCircArc)
                    using (var arc = source.CircArc)
                        value = SketchGeometryReader.Arc(arc);
                var item = new
                {
                    index = i,
                    native_geometry_type = source?.GeometryType.ToString(),
                    status = value is null ? "unsupported_geometry" : "read",
                    geometry = value,
                    unavailable_reason = value is null ? "native_geometry_type_not_serialized" : null as string
                };
                // The extra byte counts the comma that separates array elements in the serialized
                // page.
                var itemSize = JsonSerializer.SerializeToUtf8Bytes(item, Wire.Json).Length + 1;
                if (used + itemSize > 237_568L)
                {
                    // If even the first item does not fit, an empty page would leave next_index
                    // equal to start and a client could never advance, so the read fails instead.
                    if (items.Count == 0) throw new DomainException("RESPONSE_LIMIT_EXCEEDED",
                        "One native projected element exceeds the actual serialized-byte budget.", false);
                    break;
                }
                used += itemSize;
                items.Add(item);
                // Items cut off by the byte limit do not affect this flag; it only reflects the
                // items actually returned.
                if (value is null) exact = false;
            }
            // With Count 10, start 8 and 2 items returned, start + items is 10, so next_index is
            // null and complete is true; a truncated page gives the index where the next request
            // should begin.
            return new
            {
                view_ref = new EntityRef(instance, document, entity.Handle.ToString()),
                coordinate_system = "WCS",
                unit = "drawing_units",
                geometry_details_complete = exact,
                element_identity = "projection_order_only_not_persistent_subentity_ids",
                geometry_scope = "requested_projection_page",
                total_elements = geometry.Count,
                start_index = start,
                next_index = start + items.Count < geometry.Count ? start + items.Count : (int?)null,
                complete = start + items.Count == geometry.Count,
                items
            };
        }
        finally
        {
            // Distinct by reference keeps an element that appears twice in the collection from
            // being disposed twice; this runs on both success and exception.
            foreach (var owned in geometry.Distinct(ReferenceEqualityComparer.Instance))
                if (owned is IDisposable d) d.Dispose();
        }
    }

    /// <summary>
    /// Checks that the layout handle is valid and in scope, then hands off to ReadMultiCad; only
    /// the first entry of Handles is used.
    /// </summary>
    public static object Read(Arguments args, DocumentState state, Transaction tx, string instance, CancellationToken cancellation)
    {
        // The native provider is reachable only after the bridge has already loaded it for this
        // command. This handler never imports, exposes, or falls back to that provider.
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(static a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Both assembly names must already be present in the current AppDomain; the check only
        // inspects loaded assemblies and never loads one itself.
        if (!loaded.Contains("mapimgd") || !loaded.Contains("MapiBaseTypes"))
            throw new DomainException("CAPABILITY_UNAVAILABLE", "MultiCAD runtime is not already loaded.", false);
        var db = state.Document.Database;
        // The hex text is parsed as unsigned and then cast unchecked, so a handle with the top bit
        // set becomes a negative long instead of overflowing.
        var raw = ulong.Parse(args.Handles[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (!db.TryGetObjectId(new Handle(unchecked((long)raw)), out var id) || id.IsNull || !id.IsValid)
            throw new DomainException("OBJECT_NOT_FOUND", "Layout not found.", false);
        if (id.IsErased || id.IsEffectivelyErased)
            throw new DomainException("OBJECT_ERASED", "Layout erased.", false);
        // Owner must be this database's layout dictionary, which rejects a layout object that does
        // not sit in that dictionary.
        if (tx.GetObject(id, OpenMode.ForRead) is not Layout layout || layout.OwnerId != db.LayoutDictionaryId)
            throw new DomainException("OUT_OF_SCOPE", "layout_handle must identify a layout in the requested drawing.", false);
        var block = (BlockTableRecord)tx.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
        // The layout's block record must be a layout block owned by this database's block table
        // before its members are scanned.
        if (!block.IsLayout || block.OwnerId != db.BlockTableId)
            throw new DomainException("OUT_OF_SCOPE", "Invalid layout block record.", false);
        return ReadMultiCad(args, state, tx, layout, block, instance, cancellation);
    }

    /// <summary>
    /// NoInlining keeps the MultiCAD-typed body out of Read, so the JIT does not need those types
    /// until the assembly check has passed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static object ReadMultiCad(
        Arguments args, DocumentState state, Transaction tx, Layout layout, BlockTableRecord block, string instance, CancellationToken cancellation)
    {
        // NaN or infinity throws here, so no non-finite number is placed in the response.
        double Finite(double value)
        {
            if (!double.IsFinite(value)) throw new DomainException("INVALID_GEOMETRY", "Non-finite drawing view metadata.", false);
            return value;
        }
        double[] Vector(Vector3d v) => new[] { Finite(v.X), Finite(v.Y), Finite(v.Z) };
        double[] Point(Point3d p) => new[] { Finite(p.X), Finite(p.Y), Finite(p.Z) };
        // A single string larger than the whole response limit can never fit, so it fails here
        // with a specific error instead of at the final size check.
        static string? Text(string? value)
        {
            // Preserve the exact native text only below the real UTF-8 item budget and reject an
            // oversized value.
            if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length > 237_568)
                throw new DomainException("RESPONSE_LIMIT_EXCEEDED",
                    "Drawing view text exceeds the actual serialized-byte budget.", false);
            return value;
        }
        // A null id becomes JSON null rather than a formatted empty id.
        static string? Id(McObjectId id) => id.IsNull ? null : id.ToString();
        // A null collection stays null, not an empty array; source_inventory_available relies on
        // this to tell "unavailable" from "none".
        static string[]? Ids(IEnumerable<McObjectId>? ids) => ids?.Select(static x => x.ToString()).ToArray();
        object Plane(Plane3d plane) => new
        {
            origin = Point(plane.Origin),
            axis_u = Vector(plane.DirU),
            axis_v = Vector(plane.DirV),
            normal = Vector(plane.Normal)
        };
        var document = McDocument.ActiveDocument;
        // An unnamed drawing has no path to compare, so it is rejected; paths are normalized with
        // GetFullPath and compared case-insensitively.
        if (document is null || !state.Document.IsNamedDrawing
            || !string.Equals(Path.GetFullPath(document.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase))
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "MultiCAD active document differs from the requested document.", false);
        var items = new List<object>();
        var views = new List<(Entity entity, McObjectId id, DrawingView view)>();
        // Several layout entities can resolve to one McObjectId, so each key keeps every matching
        // handle rather than only the last one.
        var breakMembers = new Dictionary<McObjectId, List<string>>();
        var examined = 0;
        foreach (ObjectId objectId in block)
        {
            cancellation.ThrowIfCancellationRequested();
            examined++;
            // Erased members are still counted in examined, which therefore reports every record
            // the scan visited.
            if (objectId.IsErased || objectId.IsEffectivelyErased) continue;
            // 3D solids are skipped before DrawingView lookup.
            if (objectId.ObjectClass.DxfName.Equals("3DSOLID", StringComparison.OrdinalIgnoreCase))
                continue;
            // A non-entity record, or an entity owned by another block, fails the whole read
            // instead of being skipped.
            if (tx.GetObject(objectId, OpenMode.ForRead) is not Entity entity || entity.OwnerId != block.ObjectId)
                throw new DomainException("OBJECT_READ_FAILED", "Invalid layout member.", false);
            // A null result means the entity has no MultiCAD identity; it is then neither a view
            // candidate nor a break member.
            var mcId = McObjectId.FromHandle(entity.Handle.Value, document.ID);
            if (!mcId.IsNull)
            {
                if (!breakMembers.TryGetValue(mcId, out var handles))
                    breakMembers.Add(mcId, handles = new List<string>());
                handles.Add(entity.Handle.ToString());
                // Resolve only a checked McObjectId.
                var view = mcId.GetObjectOfType<DrawingView>();
                if (view is not null)
                {
                    // A view whose ID differs from the id used for the lookup aborts the read, so
                    // no item describes a different object.
                    if (view.ID != mcId)
                        throw new DomainException("OBJECT_IDENTITY_MISMATCH", "DrawingView lookup returned a different identity.", false);
                    views.Add((entity, mcId, view));
                }
            }
        }
        // Views are described only after the scan ends, because break resolution needs
        // breakMembers filled from the whole layout.
        foreach (var (entity, id, view) in views)
        {
            cancellation.ThrowIfCancellationRequested();
            // Missing child views become an empty array, while a missing top-source inventory
            // stays null and is reported through source_inventory_available.
            var childViews = Ids(view.ChildViews) ?? Array.Empty<string>();
            var topSources = Ids(view.GetTop3dEntitiesInView());
            cancellation.ThrowIfCancellationRequested();
            var (lifecycleState, lifecycleReason) = CadDrawingViewLifecycleState.TryToken(
                view, entity, layout.ObjectId, tx, cancellation.ThrowIfCancellationRequested);
            var (inputs, inputsUnavailable) = CadDrawingViewLifecycleState.SourceRefs(
                view.GetTop3dEntitiesInView(), state.Document.Database, tx, instance, state.Id,
                cancellation.ThrowIfCancellationRequested);
            var transferredBreaks = view.Attached2dBreaks;
            if (transferredBreaks is null)
                throw new DomainException("MODEL_STATE_UNAVAILABLE", "Native break inventory is unavailable.", false);
            // Break elements are resolved against native members of this same layout.
            var breaks = DrawingViewBreakReader.Read(
                transferredBreaks, id, breakMembers, instance, state.Id, cancellation.ThrowIfCancellationRequested);
            var section = view.SectionID.IsNull ? null : view.SectionID.GetObjectOfType<Section>();
            object? sectionState = null;
            NanoCAD.Contracts.SectionCutRead? sectionRead = null;
            string? sectionReason = null;
            // A view without a section leaves all three section fields null; a section that cannot
            // be opened, or whose ID differs, fails the read.
            if (!view.SectionID.IsNull)
            {
                if (section is null || section.ID != view.SectionID)
                    throw new DomainException("OBJECT_IDENTITY_MISMATCH", "View section identity unavailable.", false);
                sectionState = SectionViewState.Read(section, cancellation.ThrowIfCancellationRequested);
                (sectionRead, sectionReason) = CadSectionCutState.Describe(
                    section, state, tx, instance, cancellation.ThrowIfCancellationRequested);
            }
            items.Add(new
            {
                // The native handle plus the opaque McObjectId are the identity.
                @ref = new EntityRef(instance, state.Id, entity.Handle.ToString()),
                mc_id = id.ToString(),
                name = Text(view.Name),
                status = view.Status.ToString(),
                suppressed = view.IsSuppressed,
                direction = view.DirectionType.ToString(),
                native_owner_document_id = Id(view.DbEntity.DocumentID),
                section_id = Id(view.SectionID),
                section = sectionState,
                section_cut = sectionRead,
                section_cut_unavailable_reason = sectionReason,
                parent_view_id = Id(view.ParentViewID),
                root_view_id = Id(view.RootViewID),
                child_view_ids = childViews,
                attached_break_ids = Ids(transferredBreaks),
                breaks = breaks.Items,
                breaks_unavailable_reason = breaks.UnavailableReason,
                top_source_ids = topSources,
                source_inventory_available = topSources is not null,
                view_plane = Plane(view.ViewPlane),
                projection_plane = Plane(view.ProjPlane),
                view_token = lifecycleState,
                view_token_unavailable_reason = lifecycleReason,
                source_refs = inputs,
                source_refs_unavailable_reason = inputsUnavailable,
                model_scale = Finite(view.DbEntity.DScale),
                design_scale = Finite(view.DbEntity.Scale),
                is_slice = view.IsSlice,
                is_based_on_section = view.IsBasedOnSection,
                is_root_section_view = view.IsRootSectionView,
                depends_on_slice = view.DependsOnSlice,
                auto_update_enabled = view.EnableAutoUpdate,
                align_on_parent = view.AlignOnParent,
                attached_local_cut_ids = view.AttachedLocalCuts?.Select(static cut => cut.ToString()).ToArray(),
                outer_cut_sketch_id = Id(view.OuterCutSketch),
                show_hidden_lines = view.ShowHiddenLines,
                show_hatches = view.ShowHatches,
                show_tangent_edges = view.ShowTangentEdges
            });
        }
        object? geometry = null;
        // Geometry is read only when a geometry view handle is supplied, and it is matched only
        // against views found in this layout.
        if (args.GeometryViewHandle is { } requestedGeometryView)
        {
            // Geometry is read only for a view proven to be in the requested layout block.
            var request = views.SingleOrDefault(x => NanoCAD.Contracts.Validation.NormalizeHandle(x.entity.Handle.ToString()) == requestedGeometryView);
            // When nothing matches, SingleOrDefault returns a default tuple whose view is null,
            // which is what this check detects.
            if (request.view is null)
                throw new DomainException("OUT_OF_SCOPE", "geometry_view_handle is not a native drawing view in the requested layout.", false);
            geometry = ReadGeometry(request.view, request.entity, instance, state.Id, args.GeometryStartIndex, args.GeometryPageSize, cancellation.ThrowIfCancellationRequested);
        }
        cancellation.ThrowIfCancellationRequested();
        // complete is always true here, because the scan visits every record of the block or
        // throws.
        var basis = new
        {
            layout_ref = new EntityRef(instance, state.Id, args.Handles[0]),
            layout_name = Text(layout.LayoutName),
            space = layout.ModelType ? "model" : "paper",
            identity_scope = "bridge_document_revision",
            reference_scope = "opaque_native_ids_no_external_traversal",
            coordinate_system = "native_view_planes",
            geometry_state = geometry is null ? "stored_metadata_not_regenerated" : "selected_native_projection_without_regeneration",
            selected_geometry = geometry,
            scanned_entities = examined,
            complete = true,
            items
        };
        // When a source-identity view is requested, its data is added as an extra property of the
        // same result.
        var sourceHandle = args.DrawingViewSourceIdentityHandle;
        if (sourceHandle is not null)
        {
            // Source eligibility resolves only native records from this exact selected layout.
            var selectedView = views.SingleOrDefault(x => NanoCAD.Contracts.Validation.NormalizeHandle(x.entity.Handle.ToString()) == sourceHandle);
            if (selectedView.view is null)
                throw new DomainException("OUT_OF_SCOPE", "source_identity_view_handle is not a native view in the explicitly selected layout.", false);
            NanoCAD.Contracts.SectionSourceSelectionRead? selectedSection = null;
            // Section source selection is read only for a view that has a section, and only after
            // the section's identity is confirmed.
            if (!selectedView.view.SectionID.IsNull)
            {
                var observedSection = selectedView.view.SectionID.GetObjectOfType<Section>();
                if (observedSection is null || observedSection.ID != selectedView.view.SectionID)
                    throw new DomainException("OBJECT_IDENTITY_MISMATCH", "Selected view Section identity is unavailable.", false);
                selectedSection = SectionSourceSelection.Read(
                    observedSection, state, tx, cancellation.ThrowIfCancellationRequested);
            }
            var source = new
            {
                view_ref = new EntityRef(instance, state.Id, selectedView.entity.Handle.ToString()),
                identity = DrawingViewSources.Capture(selectedView.view, cancellation.ThrowIfCancellationRequested),
                section_source_selection = selectedSection
            };
            // basis is an anonymous object that cannot gain a property, so it is serialized and
            // parsed into a JsonObject that can take selected_source_identity.
            var payload = System.Text.Json.Nodes.JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(basis, Wire.Json))!.AsObject();
            payload["selected_source_identity"] = System.Text.Json.JsonSerializer.SerializeToNode(source, Wire.Json);
            var builtResult = Wire.Element(payload);
            // The size check runs on the finished result, so the attached source identity also
            // counts toward the 237,568-byte limit.
            CadDrawingViewLifecycleState.Bytes(builtResult, cancellation.ThrowIfCancellationRequested, 237_568);
            return builtResult;
        }
        // Without a source request, the base result gets the same final size check before it is
        // returned.
        CadDrawingViewLifecycleState.Bytes(basis, cancellation.ThrowIfCancellationRequested, 237_568);
        return basis;
    }
}
