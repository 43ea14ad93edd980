/*
 * Adds a feature built from inline profiles to a body: an extrusion of one section, or a loft
 * through several (ModelLoftFactory: one sketch and profile per section, along a path or guide
 * rails when given) that adds to or cuts the body; the part's rebuild makes the new shape.
 */
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using static NanoCADBridge.ModelFeatureEdits;

namespace NanoCADBridge;

internal static class ModelFeatureWriter
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelFeatureEdit);

    static (Body Body, ModelFeatureEdit Edit) Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
    {
        // The pattern allows exactly one operation, and it must carry exactly one of Extrusion and
        // Loft; having both or neither is rejected.
        Need(args.Operations is [ModelFeatureEdit { Extrusion: null, Loft: not null } or ModelFeatureEdit { Extrusion: not null, Loft: null }],
            "INVALID_ARGUMENT", "One feature per request: an extrusion or a loft.");
        var e = (ModelFeatureEdit)args.Operations[0];
        var b = ModelFeatureEdits.Resolve(args, e.ExpectedLastItemId, state, tx, cancel);
        // Rejects a part_operation other than add or cut before any geometry is checked.
        Operation(e.PartOperation);
        // An extrusion is treated as a single section, so the contour check below covers both
        // kinds of feature.
        var sections = e.Extrusion is { } one ? [one] : e.Loft!.Sections;
        if (e.Extrusion is { } x)
        {
            Need(double.IsFinite(x.Distance) && x.Distance > 0, "INVALID_ARGUMENT", "distance must be a finite positive length.");
            // Called here only so that an invalid direction fails during preflight; the value is
            // computed again in Write.
            ModelExtrusionFactory.Direction(x);
        }
        else
        {
            Need(sections.Length >= 2, "INVALID_ARGUMENT", "A loft needs two or more sections.");
            // Resolves the loft's path or guide rails only to check them; its result is not kept.
            ModelLoftFactory.ResolvePaths(e.Loft!, state, tx);
        }
        // Every section's contour is validated during preflight, before an undo point exists.
        foreach (var s in sections) ModelExtrusionFactory.Contour(s, cancel ?? (() => { }));
        return (b, e);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel);

    static McObjectId Write(Body b, ModelFeatureEdit e, DocumentState state, Action cancel)
    {
        FeatureEntity feature;
        if (e.Extrusion is { } x)
        {
            // Creates a new sketch profile on the body from the inline section, and the extrusion
            // is built from it.
            var (_, profile) = ModelExtrusionFactory.CreateProfile(b.Solid, x, cancel, _ => { });
            var extrusion = b.Solid.AddExtrudeFeature(profile.ID, x.Distance, ModelExtrusionFactory.Direction(x));
            Need(extrusion is not null, "MODEL_UPDATE_FAILED", "Native extrusion was not created.");
            extrusion.Name = "Extrusion";
            feature = extrusion;
        }
        else feature = ModelLoftFactory.Append(b.Solid, e.Loft!, state, cancel, _ => { }).loft;
        // The part operation is set after the feature is created, for both extrusions and lofts.
        feature.PartOperation = Operation(e.PartOperation);
        // Registers the new feature with the view snapshot, which Run uses when it verifies the
        // change as an insertion.
        ModelViewFollowers.CompleteInsertion(b.Views, feature.ID);
        return feature.ID;
    }

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        (Body Body, ModelFeatureEdit Edit) p = default;
        var before = 0.0;
        // before holds the volume taken just before the write, and verify compares it with the
        // volume after the rebuild.
        return Run(args, state, job, context, log, "MODEL_FEATURE_FAILED", "MODEL_FEATURE_ADDED: Review the new shape and the drawing views of this body.",
            tx => (p = Resolve(args, state, tx, job.CheckCancellation)).Body,
            b => { before = Volume(b, state); return Write(b, p.Edit, state, job.CheckCancellation); },
            (b, id) =>
            {
                var after = Volume(b, state);
                // A loft is checked against its spec; otherwise the id must be an extrusion whose
                // distance is Near the requested one.
                if (id.GetObjectOfType<LoftFeature>() is { } loft) ModelLoftFactory.Verify(loft, p.Edit.Loft!);
                else Need(id.GetObjectOfType<ExtrudeFeature>() is { } x && ModelParameterSnapshot.Near(x.Distance, p.Edit.Extrusion!.Distance), "MODEL_UPDATE_FAILED", "Native extrusion lost its distance.");
                var cut = p.Edit.PartOperation == "cut";
                // Only a LoftFeature whose type is not Sections skips the volume check. Every
                // other feature must grow the body when adding (10 to 12 passes) or shrink it when
                // cutting; otherwise both volumes are returned in the error.
                Need(id.GetObjectOfType<LoftFeature>() is { LoftType: not LoftType.Sections } || (cut ? after < before : after > before), "NATIVE_GEOMETRY_MISMATCH",
                    "The feature did not change the body the asked way.", new { volume_before = before, volume_after = after });
            },
            (_, id, body) => Receipt(args, body) with { feature_mappings = [new(0, body, id.ToString(), p.Edit.Extrusion is null ? "loft" : "extrusion")] });
    }
}
