/*
 * create_entities for model_extrusion: each spec becomes a new MultiCAD body in Model space whose
 * history holds a sketch of the inline profile on its plane, a profile of that sketch and a blind
 * extrusion (distance and taper angles in document variables); the part's rebuild makes the body's
 * Solid3d, which must hold the profile's area times the distance. Resolve checks the batch, space, layers, distance, direction, operation,
 * plane and profile without writing. Execute builds every body under one undo point, verifies the
 * history and the solid's volume, and undoes the whole step on any failure before the commit.
 */
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelExtrusionCreator
{
    /// <summary>
    /// Holds what Resolve settled for one spec: the layer's id and the validated contour pieces.
    /// Execute reuses the pieces for the sketch item count and the expected volume.
    /// </summary>
    private sealed record Plan(ModelExtrusionSpec Spec, ObjectId Layer, ModelExtrusionFactory.Piece[] Contour);

    /// <summary>
    /// This is true when any entity is a model extrusion. A mixed batch therefore comes here, and
    /// Resolve then refuses it rather than splitting it.
    /// </summary>
    internal static bool Handles(CreateArguments args) => args.Entities.Any(e => e is ModelExtrusionSpec);

    /// <summary>
    /// Each check throws at its first failure with the code, message and details, so later checks
    /// never see a spec that an earlier one refused.
    /// </summary>
    private static void Need(bool condition, string code, string message, object? details = null)
    { if (!condition) throw new DomainException(code, message, false, details); }

    /// <summary>
    /// Makes no writes. The space checks run once for the batch, then each spec is checked in order
    /// and yields a Plan at the same index, which is the index reported in error details.
    /// </summary>
    private static Plan[] Resolve(CreateArguments args, Database db, Transaction tr, Action cancel)
    {
        WriteSpace.Check(args);
        Need(args.TargetSpace == "model", "OUT_OF_SCOPE", "MultiCAD bodies are created in Model space.");
        CadWriteSpace.Resolve(db, tr, args.TargetSpace);
        Need(args.Entities.All(e => e is ModelExtrusionSpec), "INVALID_ARGUMENT", "model_extrusion cannot share a create batch with other entity types.");
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        return args.Entities.Cast<ModelExtrusionSpec>().Select((spec, index) =>
        {
            cancel();
            Need(layers.Has(spec.Layer), "LAYER_UNAVAILABLE", "Layer does not exist.", new { index, layer = spec.Layer });
            var layer = (LayerTableRecord)tr.GetObject(layers[spec.Layer], OpenMode.ForRead);
            // Any one of locked, frozen, off or dependent refuses the layer; the body's solid is
            // later moved onto this layer.
            Need(!(layer.IsLocked || layer.IsFrozen || layer.IsOff || layer.IsDependent), "LAYER_UNAVAILABLE", "Layer is locked, frozen, off or dependent.", new { index, layer = spec.Layer });
            Need(spec.Workplane is null, "INVALID_ARGUMENT", "A model extrusion is placed by its plane, not a workplane.", new { index });
            Need(double.IsFinite(spec.Distance) && spec.Distance > 0, "INVALID_ARGUMENT", "distance must be a finite positive length.", new { index, field = "distance" });
            Need(spec.PartOperation == "add", "INVALID_ARGUMENT", "A new body's extrusion adds material: part_operation is add.", new { index, field = "part_operation" });
            // Called only for its exception: an unknown direction fails here, before any undo
            // point exists.
            ModelExtrusionFactory.Direction(spec);
            // Contour also checks the plane and profile, and refuses a contour that is open or
            // encloses no area.
            return new Plan(spec, layer.ObjectId, ModelExtrusionFactory.Contour(spec, cancel));
        }).ToArray();
    }

    /// <summary>
    /// Runs the same checks as Execute in the caller's transaction, with a cancel that does
    /// nothing.
    /// </summary>
    internal static void Preflight(CreateArguments args, DocumentState state, Transaction tr)
        => Resolve(args, state.Document.Database, tr, () => { });

    internal static Result Execute(CreateArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // Stays null until the undo point starts, so a failure during resolution reaches Fail
        // without one.
        McUndoPoint? undo = null;
        var stage = "preparation";
        // Each checkpoint updates stage, which the catch passes to Fail, and writes a log line
        // naming it.
        void Trace(string next) { stage = next; log.Write(job.Operation, job.OriginalRequestId, "model_extrusion_checkpoint", 0L, next, job.OperationId); }
        try
        {
            var db = state.Document.Database;
            Plan[] plans;
            // Validation reads in its own transaction, which closes without commit before the undo
            // point starts, so a refused spec leaves nothing to undo.
            using (var read = db.TransactionManager.StartTransaction()) plans = Resolve(args, db, read, job.CheckCancellation);
            job.CheckCancellation();
            undo = new McUndoPoint(false);
            undo.Start();
            Trace("undo_point_started");
            var sheet = McDocumentsManager.GetActiveSheet();
            Need(sheet is { IsModel: true }, "OUT_OF_SCOPE", "Model space is not the active MultiCAD sheet.");
            var created = new List<EntityRef>();
            var reports = new List<object>();
            for (var index = 0; index < plans.Length; index++)
            {
                job.CheckCancellation();
                var spec = plans[index].Spec;
                var body = new Mc3dSolid();
                Need(McObjectManager.Add2Document(body.DbEntity, sheet!), "MODEL_UPDATE_FAILED", "Native body was not added to Model space.");
                // CreateProfile recomputes the contour from the spec and reports the
                // sketch_created and profile_created stages through Trace.
                var (sketch, profile) = ModelExtrusionFactory.CreateProfile(body, spec, job.CheckCancellation, Trace);
                var feature = body.AddExtrudeFeature(profile.ID, spec.Distance, ModelExtrusionFactory.Direction(spec))
                    ?? throw new DomainException("MODEL_UPDATE_FAILED", "Native extrusion was not created.");
                feature.Name = "Extrusion";
                Trace("extrusion_created");
                // After a rebuild, the history must be exactly sketch, profile, extrusion in that
                // order and linked to each other. The sketch needs one item per contour piece (a
                // circle is one), and the distance must match within a relative 1e-9, e.g. 1e-8
                // for a distance of 10.
                Need(body.RebuildPart() && body.GetPartContents(false).SequenceEqual([sketch.ID, profile.ID, feature.ID]) && feature.ProfileID == profile.ID
                    && profile.ParentSketchID == sketch.ID && sketch.GetAllItemsGeometry().Count == plans[index].Contour.Length
                    && Math.Abs(feature.Distance - spec.Distance) <= 1e-9 * spec.Distance && feature.Direction == ModelExtrusionFactory.Direction(spec),
                    "MODEL_UPDATE_FAILED", "Native body history does not hold the requested sketch, profile and extrusion.", new { index });
                // One transaction per body; a failing check below disposes it without commit, and
                // the catch takes over.
                using var tr = db.TransactionManager.StartTransaction();
                // The new Solid3d sits on the current layer until it is moved to the spec's, so a
                // locked current layer must not stop it being opened.
                var solid = db.TryGetObjectId(new Handle(body.ID.Handle), out var id) ? tr.GetObject(id, OpenMode.ForWrite, false, true) as Solid3d : null;
                Need(solid is not null, "MODEL_UPDATE_FAILED", "Native body has no Solid3d.", new { index });
                solid!.LayerId = plans[index].Layer;
                using (var outline = ModelExtrusionFactory.Outline(plans[index].Contour))
                {
                    // The expected volume is area times distance: a 10 by 5 rectangle extruded 4
                    // gives 200, and the 2% tolerance accepts 196 to 204.
                    var expected = outline.Area * spec.Distance;
                    Need(!solid.IsNull && Math.Abs(solid.MassProperties.Volume - expected) <= 0.02 * expected,
                        "MODEL_UPDATE_FAILED", "The body's solid does not have the extruded profile's volume.", new { index, expected, volume = solid.IsNull ? 0 : solid.MassProperties.Volume });
                }
                tr.Commit();
                Trace("solid_built");
                // The reported entity is the Solid3d's database handle, while the MultiCAD ids go
                // into the report.
                created.Add(new EntityRef(context.bridge_id, state.Id, solid.Handle.ToString()));
                reports.Add(new { entity_index = index, body_id = body.ID.ToString(), sketch_id = sketch.ID.ToString(), profile_id = profile.ID.ToString(), feature_id = feature.ID.ToString(), distance_variable_id = feature.DistanceParamVarID.ToString() });
            }
            // The result says committed before the native commit; it is returned only through
            // ModelUndoStep.Commit.
            var result = Result.Ok(job.OriginalRequestId, new CreatedEntities(args.OperationId, "committed", false, created.ToArray(), "single_command", reports.ToArray()), context, []);
            Trace("native_commit");
            // undo is passed by reference. Any exception up to here, including one from Commit,
            // goes to Fail with the last stage reached.
            return ModelUndoStep.Commit(job, ref undo, result);
        }
        catch (Exception ex) { return ModelUndoStep.Fail(job, undo, ex, context, stage, "MODEL_EXTRUSION_FAILED", "Native model extrusion started and could not be undone; inspect the document before another write and do not repeat it with a new operation_id."); }
    }
}
