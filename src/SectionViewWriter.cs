/*
 * Creates one planar Section through chosen Model solids and one DrawingView linked to it, with
 * checks around the native edit. Preflight and Execute both run ValidateSources against a JSON
 * snapshot and ResolveSources against the open database, so Execute does not rely on what
 * Preflight saw. Execute opens an undo point, builds and links the Section and view, then captures
 * a second snapshot. Verify compares the two snapshots, using Added and Retained to separate new
 * entries from untouched ones. A failure before commit is undone through the undo point, and the
 * catch block reports the outcome as not_started, rolled_back or unknown.
 */
using System.Text;
using System.Text.Json;
using Teigha.DatabaseServices;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using OM=Teigha.DatabaseServices.OpenMode;

namespace NanoCADBridge;

/// <summary>
/// Has no fields, so all state for one write lives in Execute's locals and the local functions that
/// capture them.
/// </summary>
internal static class SectionViewWriter
{
    /// <summary>
    /// Returns true only when the request holds exactly one operation and it is a
    /// CreateSectionViewEdit. A batch that mixes it with other edits, or holds two of them, returns
    /// false.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args) =>
        args.Operations.Length == 1 && args.Operations[0] is CreateSectionViewEdit;
    /// <summary>
    /// Every failed check goes through SectionViewState.Need with a message and error code. Nothing
    /// here is opened for write, and the only object it reads from args is the first operation.
    /// </summary>
    internal static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        // The match is on assembly names already in the AppDomain, ignoring case. The check passes
        // only if the MultiCAD assemblies are loaded already; this code never loads them.
        var names = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        SectionViewState.Need(names.Contains("mapimgd") && names.Contains("MapiBaseTypes"), "MultiCAD runtime not already loaded.",
            "CAPABILITY_UNAVAILABLE");
        var db = state.Document.Database;
        var blocks = (BlockTable)tx.GetObject(db.BlockTableId, OM.ForRead);
        SectionViewState.Need(state.Document.IsNamedDrawing && db.CurrentSpaceId == blocks[BlockTableRecord.ModelSpace],
            "Named Model Space drawing required.", "OUT_OF_SCOPE");
        var current = (LayerTableRecord)tx.GetObject(db.Clayer, OM.ForRead);
        // The current layer must be literally "0" and usable, because Verify later requires the
        // new Section to sit on whatever layer was current before the edit.
        SectionViewState.Need(current.Name == "0" && !current.IsLocked && !current.IsFrozen && !current.IsOff && !current.IsDependent,
            "Current layer0 must be available.", "LAYER_UNAVAILABLE");
        var layers = (LayerTable)tx.GetObject(db.LayerTableId, OM.ForRead);
        // This method never creates VIEWS. It only rejects the request when the layer is missing
        // or unusable.
        SectionViewState.Need(layers.Has("VIEWS"), "Pre-create VIEWS in a separate committed create_layer request.",
            "LAYER_UNAVAILABLE");
        var views = (LayerTableRecord)tx.GetObject(layers["VIEWS"], OM.ForRead);
        SectionViewState.Need(!views.IsLocked && !views.IsFrozen && !views.IsOff && !views.IsDependent,
            "VIEWS must be available.", "LAYER_UNAVAILABLE");
        var spec = (CreateSectionViewEdit)args.Operations[0];
        // The snapshot is taken under the caller's cancel callback, so a cancellation can stop
        // preflight while the document is being read.
        var snapshot = SectionViewState.Capture(state.Document, cancel);
        ValidateSources(spec, snapshot);
        SectionSourceSelection.RequireSupportedScope(spec, snapshot, cancel);
        // Runs the same per-handle database checks that Execute repeats later inside its own read
        // transaction.
        ResolveSources(spec, state, tx, cancel);
    }
    /// <summary>
    /// Maps each requested hex handle to a live top-level Model Solid3d and then to its MultiCAD
    /// projection id. Results keep the request order, and every handle must pass or the whole call
    /// fails.
    /// </summary>
    static Multicad.McObjectId[] ResolveSources(CreateSectionViewEdit spec, DocumentState state, Transaction tx, Action cancel)
    {
        var context = CadDrawingViewEditState.Context(state); var db = state.Document.Database;
        var ms = ((BlockTable)tx.GetObject(db.BlockTableId, OM.ForRead))[BlockTableRecord.ModelSpace];
        var ordered = new List<Multicad.McObjectId>(); var budget = new ModelInventoryBudget(cancel);
        foreach (var h in spec.SourceHandles)
        {
            cancel();
            // Handles are parsed as base-16 text, so "2A" becomes handle 42. An erased or unknown
            // handle fails with OBJECT_NOT_FOUND.
            SectionViewState.Need(db.TryGetObjectId(new Handle((long)Convert.ToUInt64(h, 16)), out var id) &&
                !id.IsNull && id.IsValid && !id.IsErased && !id.IsEffectivelyErased, "Source body not found.",
                "OBJECT_NOT_FOUND");
            var solid = tx.GetObject(id, OM.ForRead) as Solid3d;
            // The exact-type test rejects classes derived from Solid3d. The owner test rejects
            // solids nested inside blocks.
            SectionViewState.Need(solid != null && solid.GetType() == typeof(Solid3d) && solid.OwnerId == ms,
                "Selected source must be an exact current top-level Model solid.", "SOURCE_SCOPE_MISMATCH");
            var layer = (LayerTableRecord)tx.GetObject(solid.LayerId, OM.ForRead);
            SectionViewState.Need(!layer.IsLocked && !layer.IsFrozen && !layer.IsOff && !layer.IsDependent,
                "Every source layer must be available.", "LAYER_UNAVAILABLE");
            // The projection is built from the same handle value plus the MultiCAD context id. A
            // null result means the solid has no native counterpart.
            var projection = Multicad.McObjectId.FromHandle(id.Handle.Value, context.ID);
            SectionViewState.Need(!projection.IsNull, "Selected source has no native projection identity.",
                "SOURCE_SCOPE_MISMATCH");
            // The budget receives each projection id as text and is built with the cancel
            // callback.
            budget.Add(projection.ToString()); ordered.Add(projection);
        }
        // Duplicate input handles resolve to the same projection. For example, ["2A","2A"] gives
        // two equal ids, Distinct yields one, and the request fails with SOURCE_SCOPE_MISMATCH.
        SectionViewState.Need(ordered.Count == spec.SourceHandles.Length && ordered.Distinct().Count() == ordered.Count,
            "Selected source identities are incomplete/duplicated.", "SOURCE_SCOPE_MISMATCH");
        return ordered.ToArray();
    }
    /// <summary>
    /// Checks the request against the pre-edit snapshot. Existing sections and views must be
    /// usable, the view name must be free, and every handle must match a snapshot body. The cut
    /// plane must also pass through at least one chosen body.
    /// </summary>
    static void ValidateSources(CreateSectionViewEdit spec, JsonElement snapshot)
    {
        var common = snapshot.GetProperty("common"); var sections = snapshot.GetProperty("sections").EnumerateArray().ToArray();
        var views = common.GetProperty("views").EnumerateArray().ToArray();
        // Any existing section that is not Ok or is live, or any view that is not Ok or is
        // suppressed, blocks the write.
        SectionViewState.Need(sections.All(s => s.GetProperty("data").GetProperty("status").GetString() == "Ok" &&
            !s.GetProperty("data").GetProperty("live_section_enabled").GetBoolean()) &&
            views.All(v => v.GetProperty("status").GetString() == "Ok" && !v.GetProperty("suppressed").GetBoolean()),
            "Existing sections/views must be healthy, unsuppressed and not live.", "MODEL_STATE_UNAVAILABLE");
        // Names are compared ignoring case against both model views and paper views, so "Sec A"
        // collides with an existing "SEC A".
        SectionViewState.Need(!views.Any(v => string.Equals(v.GetProperty("name").GetString(), spec.Name,
            StringComparison.OrdinalIgnoreCase)) &&
            !common.GetProperty("paper_views").EnumerateArray().Any(v =>
            string.Equals(v.GetProperty("metadata").GetProperty("name").GetString(), spec.Name,
                StringComparison.OrdinalIgnoreCase)), "View name already exists.", "NAME_COLLISION");
        var bodies = common.GetProperty("bodies").EnumerateArray().ToArray();
        var chosen = spec.SourceHandles.ToHashSet(StringComparer.Ordinal);
        // Handle matching here is ordinal. "2a" therefore does not select a body recorded as "2A",
        // and the length check below then fails.
        var selected = bodies.Where(body => chosen.Contains(body.GetProperty("handle").GetString()!)).ToArray();
        // The chosen set collapses duplicates, so duplicate handles pass here. ResolveSources
        // catches them later.
        SectionViewState.Need(selected.Length == chosen.Count && selected.All(body =>
            body.GetProperty("projection_id").ValueKind == JsonValueKind.String),
            "source_handles must identify current addressable top-level direct/native Model solids.",
            "SOURCE_SCOPE_MISMATCH");
        // Projects the body's axis-aligned box onto the viewing direction relative to the first
        // section-line point. For each axis, the smaller and larger signed offsets are summed,
        // which gives the range of the plane distance over the box corners.
        SectionViewState.Need(selected.Any(body =>
        {
            // Example: box min (0,0,0), max (10,10,10), origin (5,0,0), direction (1,0,0). The x
            // offsets are -5 and 5, y and z add 0, so low is -5 and high is 5, and the body is
            // cut.
            var geo = body.GetProperty("geometry"); var unit = Coordinates(spec.ViewingDirection);
            var origin = Coordinates(spec.SectionLine[0]); var low = 0d; var high = 0d;
            for (var i = 0; i < 3; i++)
            {
                var first = (geo.GetProperty("min")[i].GetDouble() - origin[i]) * unit[i];
                var second = (geo.GetProperty("max")[i].GetDouble() - origin[i]) * unit[i];
                low += Math.Min(first, second); high += Math.Max(first, second);
            }
            // Both bounds are strict. With origin (10,0,0), the range is -10 to 0, so a plane
            // touching only a face does not count.
            return low < 0 && high > 0;
        }), "Cut plane must lie strictly inside at least one selected source body's bounds.", "OUT_OF_SCOPE");
    }
    /// <summary>
    /// Always returns X, Y, Z in that order. The snapshot comparisons in Verify depend on this
    /// array shape.
    /// </summary>
    static double[] Coordinates(Point3 p) => [p.X, p.Y, p.Z];
    /// <summary>
    /// Returns the entries of after whose handle does not appear in before, keeping after's order.
    /// Matching is ordinal.
    /// </summary>
    static JsonElement[] Added(JsonElement before, JsonElement after)
    {
        var oldHandles = before.EnumerateArray().Select(v => v.GetProperty("handle").GetString()!).ToHashSet(StringComparer.Ordinal);
        return after.EnumerateArray().Where(v => !oldHandles.Contains(v.GetProperty("handle").GetString()!)).ToArray();
    }
    /// <summary>
    /// Keeps only the after entries whose handles existed before, in after's order, and requires
    /// them to compare Same to the whole before array. A deleted or altered entry therefore fails
    /// with MODEL_UPDATE_FAILED.
    /// </summary>
    static void Retained(JsonElement before, JsonElement after)
    {
        var handles = before.EnumerateArray().Select(v => v.GetProperty("handle").GetString()!).ToHashSet(StringComparer.Ordinal);
        SectionViewState.Need(SectionViewState.Same(before, NanoCAD.Contracts.Wire.Element(after.EnumerateArray()
            .Where(v => handles.Contains(v.GetProperty("handle").GetString()!)).ToArray())),
            "Existing section/view state changed.", "MODEL_UPDATE_FAILED");
    }
    /// <summary>
    /// Proves the edit added exactly one section, one view and one link, left every existing entry
    /// and the unrelated common state unchanged, and gave the new objects the requested geometry,
    /// name, scale and layers.
    /// </summary>
    static void Verify(JsonElement before, JsonElement after, CreateSectionViewEdit spec, Action cancel)
    {
        var beforeCommon = before.GetProperty("common"); var afterCommon = after.GetProperty("common");
        // The retained checks run before the added checks, so any change to an existing section,
        // view or link is reported ahead of a count mismatch.
        Retained(before.GetProperty("sections"), after.GetProperty("sections"));
        Retained(beforeCommon.GetProperty("views"), afterCommon.GetProperty("views"));
        Retained(before.GetProperty("view_links"), after.GetProperty("view_links"));
        var sections = Added(before.GetProperty("sections"), after.GetProperty("sections"));
        var newViews = Added(beforeCommon.GetProperty("views"), afterCommon.GetProperty("views"));
        var links = Added(before.GetProperty("view_links"), after.GetProperty("view_links"));
        SectionViewState.Need(sections.Length == 1 && newViews.Length == 1 && links.Length == 1,
            "Expected exactly one added Section and one added view.", "MODEL_UPDATE_FAILED");
        var section = sections[0]; var data = section.GetProperty("data"); var view = newViews[0]; var link = links[0];
        var beforeSettings = before.GetProperty("section_settings"); var afterSettings = after.GetProperty("section_settings");
        // Takes the new section's handle, so settings that existed before can be checked apart
        // from the new section's settings.
        SectionSourceSelection.Retained(beforeSettings, afterSettings,
            section.GetProperty("handle").GetString()!, cancel);
        var requested = spec.SourceHandles.ToHashSet(StringComparer.Ordinal);
        // Requested bodies are mapped to their pre-edit projection ids and sorted ordinally before
        // the comparison with the view's recorded sources.
        var requestedProjection = beforeCommon.GetProperty("bodies").EnumerateArray()
            .Where(body => requested.Contains(body.GetProperty("handle").GetString()!))
            .Select(b => b.GetProperty("projection_id").GetString()!).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        SectionViewState.Need(SectionViewState.Same(view.GetProperty("sources"), NanoCAD.Contracts.Wire.Element(requestedProjection)),
            "Native section view source set differs from requested Model bodies.", "MODEL_UPDATE_FAILED");
        var inventory = data.GetProperty("top_source_ids").EnumerateArray().Select(item => item.GetString()!).ToArray();
        // The processing inventory may hold more ids than the request, but each one must be
        // non-empty and unique.
        SectionViewState.Need(inventory.All(id => !string.IsNullOrEmpty(id)) && inventory.Distinct(StringComparer.Ordinal).Count() == inventory.Length,
            "Section processing inventory contains invalid/duplicate identities.", "MODEL_UPDATE_FAILED");
        SectionViewState.Need(data.GetProperty("state").GetString() == "Plane" && data.GetProperty("status").GetString() == "Ok" &&
            !data.GetProperty("live_section_enabled").GetBoolean() && data.GetProperty("associated_plane_id").ValueKind == JsonValueKind.Null,
            "Section state changed.", "MODEL_UPDATE_FAILED");
        // Vertices and both directions must equal the request exactly as arrays of three-number
        // points produced by Coordinates.
        SectionViewState.Need(SectionViewState.Same(data.GetProperty("vertices"), Wire.Element(spec.SectionLine.Select(Coordinates).ToArray())) &&
            SectionViewState.Same(data.GetProperty("viewing_direction"), Wire.Element(Coordinates(spec.ViewingDirection))) &&
            SectionViewState.Same(data.GetProperty("vertical_direction"), Wire.Element(Coordinates(spec.VerticalDirection))),
            "Section placement/direction differs from request.", "MODEL_UPDATE_FAILED");
        // The section must list only this view, and the link must point back to this section as a
        // root section, not a slice.
        SectionViewState.Need(data.GetProperty("view_ids").GetArrayLength() == 1 &&
            data.GetProperty("view_ids")[0].GetString() == view.GetProperty("mc_id").GetString() &&
            link.GetProperty("section_id").GetString() == data.GetProperty("mc_id").GetString() &&
            link.GetProperty("is_section").GetBoolean() && link.GetProperty("is_root_section").GetBoolean() &&
            !link.GetProperty("is_slice").GetBoolean(), "Section-view association mismatch.", "MODEL_UPDATE_FAILED");
        // Scale is compared with double equality, so the recorded value must match the requested
        // one exactly. The origin is checked with Z fixed at 0, matching the view plane Execute
        // builds.
        SectionViewState.Need(view.GetProperty("status").GetString() == "Ok" && view.GetProperty("name").GetString() == spec.Name &&
            view.GetProperty("scale").GetDouble() == spec.Scale && view.GetProperty("design_scale").GetDouble() == 1 &&
            view.GetProperty("root").GetString() == view.GetProperty("mc_id").GetString() && view.GetProperty("children").GetArrayLength() == 0 &&
            view.GetProperty("direction").GetString() == "kViewFront" &&
            SectionViewState.Same(view.GetProperty("origin"), NanoCAD.Contracts.Wire.Element(new[] { spec.Origin.X, spec.Origin.Y, 0.0 })),
            "Section view properties differ from request.", "MODEL_UPDATE_FAILED");
        // Bodies, blocks, layers, the current and view layer entries, and paper views must all be
        // identical before and after.
        foreach (var p in new[] { "bodies", "blocks", "layers", "current_layer", "view_layer", "paper_views" })
            SectionViewState.Need(SectionViewState.Same(beforeCommon.GetProperty(p), afterCommon.GetProperty(p)),
                "Unrelated observed state changed: " + p, "MODEL_UPDATE_FAILED");
        var handles = new[] { section.GetProperty("handle").GetString()!, view.GetProperty("handle").GetString()! }.ToHashSet(StringComparer.Ordinal);
        var entities = afterCommon.GetProperty("entities").EnumerateArray().ToArray();
        // The entity list must grow by exactly two, and removing the two new handles must leave
        // the old list. The Count == 2 test also proves the section and view handles differ.
        SectionViewState.Need(handles.Count == 2 && entities.Length == beforeCommon.GetProperty("entities").GetArrayLength() + 2 &&
            SectionViewState.Same(beforeCommon.GetProperty("entities"), NanoCAD.Contracts.Wire.Element(entities.Where(e => !handles.Contains(e.GetProperty("handle").GetString()!)).ToArray())),
            "Unexpected model entity changes.", "MODEL_UPDATE_FAILED");
        var sectionEntity = entities.Single(e => e.GetProperty("handle").GetString() == section.GetProperty("handle").GetString());
        var viewEntity = entities.Single(e => e.GetProperty("handle").GetString() == view.GetProperty("handle").GetString());
        // The Section must land on the layer that was current before the edit, and the view on the
        // snapshot's view_layer.
        SectionViewState.Need(sectionEntity.GetProperty("layer").GetString() == beforeCommon.GetProperty("current_layer").GetString() &&
            viewEntity.GetProperty("layer").GetString() == beforeCommon.GetProperty("view_layer").GetString(),
            "Created object layer differs.", "MODEL_UPDATE_FAILED");
    }
    /// <summary>
    /// Runs the write under an McUndoPoint, verifies it through snapshots, and returns either the
    /// committed result or a structured error. Projection geometry is always released in finally,
    /// even on success.
    /// </summary>
    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job,
        ReadContext context, JsonLog log)
    {
        // tracking marks that the undo point is live. committed marks that BeginCommit has run,
        // after which no rollback is tried and failures are reported as unknown.
        bool tracking = false, committed = false; JsonElement beforeSnapshot = default;
        McUndoPoint? tracker = null;
        // Reference equality means each geometry object is disposed once, even if two objects
        // compare equal by value.
        var geometryResources = new HashSet<IDisposable>(
            ReferenceEqualityComparer.Instance);
        try
        {
            var spec = (CreateSectionViewEdit)args.Operations[0];
            // Execute takes a new snapshot and repeats the checks rather than relying on
            // Preflight. The same snapshot is the baseline for Verify and for proving a rollback.
            beforeSnapshot = SectionViewState.Capture(state.Document, job.CheckCancellation);
            ValidateSources(spec, beforeSnapshot);
            SectionSourceSelection.RequireSupportedScope(spec, beforeSnapshot, job.CheckCancellation);
            Multicad.McObjectId[] projectionIds; McDocument sheet;
            // This transaction only reads objects and is never committed. It ends before the undo
            // point starts.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                projectionIds = ResolveSources(spec, state, tx, job.CheckCancellation);
                var mcContext = CadDrawingViewEditState.Context(state);
                var ms = ((BlockTable)tx.GetObject(state.Document.Database.BlockTableId, OM.ForRead))[BlockTableRecord.ModelSpace];
                sheet = McDocumentsManager.GetActiveSheet() ?? throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "The active native Model sheet is unavailable.", false);
                // The active sheet must be the Model sheet whose id matches the projection of the
                // Model Space record, and Model Space must also be the database's current space.
                SectionViewState.Need(sheet.IsModel && Multicad.McObjectId.FromHandle(ms.Handle.Value, mcContext.ID) == sheet.ID &&
                    state.Document.Database.CurrentSpaceId == ms, "Section creation requires the exact active native Model sheet identity.",
                    "DOCUMENT_CONTEXT_MISMATCH");
            }
            job.CheckCancellation();
            // The undo point starts only after all read-side checks pass. A failure before this
            // line reports not_started.
            tracker = new McUndoPoint(false);
            tracker.Start(); tracking = true; Stage("tracking_started");
            var section = new Multicad.Mc3D.Section();
            var sectionId = section.ID;
            // A fresh Section must already have an id and either no document or the active sheet.
            SectionViewState.Need(!sectionId.IsNull && (section.DbEntity.DocumentID.IsNull ||
                section.DbEntity.DocumentID == sheet.ID),
                "Fresh Section has invalid/foreign native identity.",
                "OBJECT_IDENTITY_MISMATCH");
            // Registration must succeed without changing the id and must attach the Section to the
            // active sheet.
            SectionViewState.Need(McObjectManager.Add2Document(section.DbEntity, sheet) &&
                section.ID == sectionId && section.DbEntity.DocumentID == sheet.ID,
                "Fresh Section registration rejected or changed native identity/document.",
                "OBJECT_IDENTITY_MISMATCH");
            SectionViewState.Need(section.SetVertices(spec.SectionLine.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()),
                "Section vertices rejected.", "MODEL_UPDATE_FAILED");
            // Plane state with live sectioning off matches what Verify later expects in the
            // snapshot.
            section.State = Multicad.Mc3D.Section.StateType.kPlane;
            section.LiveSectionEnabled = false;
            section.VerticalDirection = new Vector3d(spec.VerticalDirection.X, spec.VerticalDirection.Y, spec.VerticalDirection.Z);
            section.ViewingDirection = new Vector3d(spec.ViewingDirection.X, spec.ViewingDirection.Y, spec.ViewingDirection.Z);
            // Update runs before Configure, so source configuration sees the final vertices and
            // directions.
            section.DbEntity.Update();
            Stage("section_source_configuration_before");
            // Returns a plan that is verified twice: once before the snapshot comparison and again
            // after tracking ends.
            var sectionSourcePlan = SectionSourceSelection.Configure(
                section, sheet, projectionIds,
                beforeSnapshot.GetProperty("section_settings"), state, job.CheckCancellation);
            Stage("section_source_configuration_returned");
            job.CheckCancellation();
            var view = new DrawingView();
            var viewId = view.ID;
            // The view id must also differ from the section id, or the link between them could not
            // be told apart.
            SectionViewState.Need(!viewId.IsNull && viewId != sectionId &&
                (view.DbEntity.DocumentID.IsNull ||
                view.DbEntity.DocumentID == sheet.ID),
                "Fresh section view has invalid/foreign native identity.",
                "OBJECT_IDENTITY_MISMATCH");
            SectionViewState.Need(McObjectManager.Add2Document(view.DbEntity, sheet) &&
                view.ID == viewId &&
                view.DbEntity.DocumentID == sheet.ID,
                "Fresh section view registration rejected or changed native identity/document.",
                "OBJECT_IDENTITY_MISMATCH");
            // Links the view to the Section before the planes and sources are set.
            view.SectionID = section.ID; view.SetIsSection(true);
            view.DirectionType = DrawingView.ViewDirectionType.kViewFront;
            var vertical = new Vector3d(spec.VerticalDirection.X, spec.VerticalDirection.Y, spec.VerticalDirection.Z);
            var viewing = new Vector3d(spec.ViewingDirection.X, spec.ViewingDirection.Y, spec.ViewingDirection.Z);
            // The plane axes are vertical × viewing, then vertical. For vertical (0,0,1) and
            // viewing (0,1,0), the first axis is (-1,0,0).
            view.ProjPlane = new Plane3d(Point3d.Origin, vertical.CrossProduct(viewing), vertical);
            // The view sits in the XY plane at the requested origin, with Z forced to 0.
            view.ViewPlane = new Plane3d(new Point3d(spec.Origin.X, spec.Origin.Y, 0), Vector3d.XAxis, Vector3d.YAxis);
            // DScale carries the requested scale and Scale stays 1. Verify reads these back as
            // scale and design_scale.
            view.Name = spec.Name; view.DbEntity.DScale = spec.Scale; view.DbEntity.Scale = 1;
            view.Set3dEntsIds(projectionIds, true);
            Stage("update_before");
            // The Stage calls around UpdateAll write a checkpoint to the log before and after, so
            // a hang or crash shows which step was reached.
            McObjectManager.UpdateAll(); Stage("update_returned");
            job.CheckCancellation();
            // Checks the resident objects directly after the update, before relying on any
            // snapshot.
            SectionViewState.Need(view.ID == viewId && view.DbEntity.DocumentID == sheet.ID &&
                view.SectionID == sectionId && view.IsBasedOnSection && view.IsRootSectionView,
                "Resident native section view did not retain the exact Section association/document identity.",
                "MODEL_UPDATE_FAILED");
            SectionSourceSelection.Verify(sectionSourcePlan, section, view, state,
                job.CheckCancellation);
            var geometry = view.GetViewGeometry(true);
            // Geometry is collected before the emptiness check, so even an empty or rejected
            // result is disposed by the finally block.
            if (geometry is not null) foreach (IDisposable resource in geometry) if (resource is not null) geometryResources.Add(resource);
            SectionViewState.Need(geometry is not null && geometry.Count > 0, "Section projection has no geometry.", "MODEL_UPDATE_FAILED");
            var after = SectionViewState.Capture(state.Document, job.CheckCancellation);
            Verify(beforeSnapshot, after, spec, job.CheckCancellation);
            // Releasing here, before the result is built, turns a disposal failure into an
            // exception that still triggers rollback. The release in finally then finds an empty
            // set.
            var releaseError = ReleaseProjectionGeometry();
            if (releaseError is not null) throw releaseError;
            var newSection = Added(beforeSnapshot.GetProperty("sections"), after.GetProperty("sections")).Single();
            var newView = Added(beforeSnapshot.GetProperty("common").GetProperty("views"), after.GetProperty("common").GetProperty("views")).Single();
            var changes = new[]
            {
                new StructureChange(0, "create_section_view", new EntityRef(args.BridgeId, args.DocumentId, newSection.GetProperty("handle").GetString()!), "section", "Section", true, null),
                new StructureChange(0, "create_section_view", new EntityRef(args.BridgeId, args.DocumentId, newView.GetProperty("handle").GetString()!), "drawing_view", spec.Name, true, null)
            };
            // A differing projection normal adds a warning instead of failing, because the
            // Section's own viewing direction has already been verified.
            var warnings = SectionViewState.Same(newView.GetProperty("projection_plane").GetProperty("normal"),
                Wire.Element(Coordinates(spec.ViewingDirection))) ? Array.Empty<string>() :
                ["SECTION_VIEW_BASIS_REQUIRES_VISUAL_CHECK: Section viewing_direction is verified, but native DrawingView projection normal differs (requested=" +
                 Wire.Element(Coordinates(spec.ViewingDirection)).GetRawText() + ", observed=" +
                 newView.GetProperty("projection_plane").GetProperty("normal").GetRawText() +
                 "). Inspect get_drawing_views and the rendered section before relying on its orientation."];
            warnings = warnings.Append("Native Section settings select the explicit requested Model sources in each fresh generation mode; complete selected view participants are verified separately from the broader configuration-derived Section processing inventory and sliced intersections. Existing Section settings and model sources remain checked. Inspect the intended section through MCP; projected indices are not persistent annotation edges.").ToArray();
            // The result is built before BeginCommit, so nothing that could fail remains between
            // recording the commit and returning.
            var result = Result.Ok(job.OriginalRequestId, new ModifiedStructure(args.OperationId, "committed", false, changes, "native_command_grouping_not_yet_accepted"), context, warnings);
            // After BeginCommit, committed is true, so any later failure is reported as
            // WRITE_OUTCOME_UNKNOWN instead of being undone.
            job.CheckCancellation(); job.BeginCommit(); committed = true;
            EndTrackingOnce();
            // The final checks pass no-op cancellation callbacks, so a cancellation cannot
            // interrupt work after the commit has begun.
            SectionSourceSelection.Verify(sectionSourcePlan, section, view, state, () => { });
            // Ending tracking must not change observed state. The post-end snapshot must equal the
            // one that Verify accepted.
            SectionViewState.Need(SectionViewState.Same(after, SectionViewState.Capture(state.Document, () => { })), "Observed state changed after ending tracking.", "MODEL_UPDATE_FAILED");
            job.RecordCommit(result); Stage("commit_recorded");
            return result;
        }
        catch (Exception exception)
        {
            // If a commit result was already recorded, it is returned unchanged instead of being
            // replaced by an error.
            var committedResult = job.CommittedResult; if (committedResult is not null) return committedResult;
            var rolledBack = false; Exception? rollbackFailure = null;
            try
            {
                // Undo runs only for a live, uncommitted undo point. rolledBack is true only if
                // the restored document matches the baseline snapshot. Otherwise the undo point is
                // only closed.
                if (tracking && !committed && tracker is not null)
                { tracker.Undo(true); EndTrackingOnce(); McObjectManager.UpdateAll(); rolledBack = SectionViewState.Same(beforeSnapshot, SectionViewState.Capture(state.Document,()=>{})); }
                else EndTrackingOnce();
            }
            catch (Exception failure) { rollbackFailure = failure; }
            // Example: a failure before tracking gives tracking false and partial false, so the
            // outcome is not_started. A failed undo or a mismatched snapshot makes the outcome
            // unknown.
            var partial = committed || rollbackFailure is not null || (tracking && !rolledBack);
            // A DomainException keeps its own code, a cancellation maps to CANCELLED, and anything
            // else maps to MODEL_UPDATE_FAILED.
            var error = exception is DomainException domain ? domain.Error.code : exception is OperationCanceledException ? "CANCELLED" : "MODEL_UPDATE_FAILED";
            // When the outcome is unknown, the specific cause is replaced by WRITE_OUTCOME_UNKNOWN
            // in the code but kept in the details object.
            return job.Error(partial ? "WRITE_OUTCOME_UNKNOWN" : error,
                partial ? "Section outcome unverified; inspect the affected section and model history. Replay only the identical request." : "Section creation failed; inspect the structured outcome.",
                partial ? "unknown" : rolledBack ? "rolled_back" : "not_started", context,
                new { error_type = exception.GetType().Name, cause = error, message = exception.Message, native_details = (exception as DomainException)?.Error.details, cleanup_error = rollbackFailure?.GetType().Name });
        }
        finally
        {
            // A release failure here is only logged, so it cannot replace the result already
            // returned from try or catch.
            var cleanup = ReleaseProjectionGeometry();
            if (cleanup is not null) log.Write(job.Operation, job.OriginalRequestId, "section_geometry_release_failed", 0, cleanup.GetType().Name, job.OperationId);
        }
        // Disposes every collected resource, continues past individual failures, and returns them
        // together as one AggregateException, or null if none failed.
        Exception? ReleaseProjectionGeometry()
        {
            var failures = new List<Exception>();
            var resources = geometryResources.ToArray();
            // The set is emptied before disposal, so a second call does nothing even if a Dispose
            // throws.
            geometryResources.Clear();
            foreach (var resource in resources) try { resource.Dispose(); } catch (Exception exception) { failures.Add(exception); }
            return failures.Count == 0 ? null : new AggregateException("Section projection resource release failed.", failures);
        }

        // Writes a named checkpoint with the operation and request ids, so the log shows how far
        // the write progressed.
        void Stage(string stage) => log.Write(job.Operation,job.OriginalRequestId,"section_write_checkpoint",0,stage,job.OperationId);

        // Safe to call several times. Stop runs first, and Dispose runs even if Stop throws.
        void EndTrackingOnce()
        {
            // Clearing the field before Stop means a throwing Stop cannot leave the tracker to be
            // stopped again later.
            var active = tracker; tracker = null;
            if (active is null) return;
            try { active.Stop(); } finally { active.Dispose(); }
        }
    }
}
