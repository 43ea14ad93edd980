/*
 * set_model_sketch_geometry and set_model_sketch_frame: edits a sketch of a model body in place. Geometry
 * edits keep each element's kind and id; a frame edit moves the whole sketch rigidly. A sketch that a
 * profile is made of must keep closed loops.
 */
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using M = Multicad.Geometry;

namespace NanoCADBridge;

/// <summary>
/// A single Resolve and Apply pair serves both operations, branching on edit.Operation. A frame
/// edit is checked numerically when resolved, is written with the sketch's current planar entity,
/// and is read back afterwards. A geometry edit resolves every named element to an id before any
/// write, and Apply then sets the elements in that order. Both kinds then pass
/// ModelSketchElement.KeepClosed and report a ModelSketchChange that carries the operation name.
/// </summary>
internal static class ModelSketchWriter
{
    /// <summary>
    /// For a frame edit Ids is empty; for a geometry edit Ids[i] is the id resolved for
    /// Edit.Elements[i].
    /// </summary>
    sealed record Plan(ModelSketchEdit Edit, Mc3dSolid Body, PlanarSketch Sketch, Multicad.McObjectId[] Ids, Action Cancel);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelSketchEdit);

    static Plan Resolve(ModelSketchEdit edit, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, string bridge)
    {
        var sketch = ModelHistoryWrite.Member<PlanarSketch>(body, edit.SketchId, cancel);
        if (edit.Operation == "set_model_sketch_frame")
        {
            var f = edit.Frame;
            // A null frame fails first. All nine coordinates must be finite, each axis's squared
            // length must be within 1e-8 of 1, and the two axes' dot product must be within 1e-8
            // of 0. For example, (1,0,0) with (0,1,0) passes, while (1,0,0) with (0,2,0) has a
            // squared length of 4 and fails.
            ModelHistoryWrite.Need(f is not null && new[] { f.Origin.X, f.Origin.Y, f.Origin.Z, f.XAxis.X, f.XAxis.Y, f.XAxis.Z, f.YAxis.X, f.YAxis.Y, f.YAxis.Z }.All(double.IsFinite)
                && Math.Abs(DrawingWorkplane.Dot(f.XAxis, f.XAxis) - 1) <= 1e-8 && Math.Abs(DrawingWorkplane.Dot(f.YAxis, f.YAxis) - 1) <= 1e-8 && Math.Abs(DrawingWorkplane.Dot(f.XAxis, f.YAxis)) <= 1e-8,
                "INVALID_GEOMETRY", "frame needs a finite origin and orthonormal x_axis and y_axis.");
            // A sketch with no planar entity accepts any valid frame. A supported sketch accepts a
            // frame only when SamePhysical holds between it and the sketch's current frame.
            ModelHistoryWrite.Need(sketch.PlanarEntityID.IsNull || ModelSketchSupportState.SamePhysical(ModelSketchSupportState.Frame(sketch), f),
                "INVALID_GEOMETRY", "A supported sketch's frame stays in its support's plane; change the support with set_model_sketch_support.");
            return new(edit, body, sketch, [], cancel);
        }
        // A geometry edit with no elements is rejected.
        ModelHistoryWrite.Need(edit.Elements.Length > 0, "INVALID_ARGUMENT", "elements names the sketch elements to change.");
        // Each element is checked and then resolved with its position. Any failure aborts the
        // whole edit before Apply writes anything.
        var ids = edit.Elements.Select((e, i) => { e.Check(i); return e.Find(sketch, i); }).ToArray();
        // Duplicates are counted by resolved id, so two entries that reach the same element are
        // rejected even if they name it differently.
        ModelHistoryWrite.Need(ids.Distinct().Count() == ids.Length, "INVALID_ARGUMENT", "An element is named twice.");
        return new(edit, body, sketch, ids, cancel);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
        => ModelHistoryWrite.Preflight<ModelSketchEdit, Plan>(args, state, tx, cancel, Resolve);

    static object Apply(Plan plan, int index, EntityRef body, Transaction tx)
    {
        var sketch = plan.Sketch;
        // The frame branch is taken only when the operation is set_model_sketch_frame and a frame
        // is present; every other edit falls through to the element loop.
        if (plan.Edit.Frame is { } f && plan.Edit.Operation == "set_model_sketch_frame")
        {
            static M.Vector3d V(Point3 p) => new(p.X, p.Y, p.Z);
            // Passing the sketch's current PlanarEntityID keeps the support it already has while
            // the plane moves.
            ModelHistoryWrite.Need(sketch.SetPlane(new M.Plane3d(new(f.Origin.X, f.Origin.Y, f.Origin.Z), V(f.XAxis), V(f.YAxis)), sketch.PlanarEntityID), "MODEL_UPDATE_FAILED", "The sketch refused the frame.", new { index });
            // SetPlane returning true is not taken as proof; the frame read back from the sketch
            // must also match the requested frame.
            ModelHistoryWrite.Need(ModelSketchSupportRecoveryFrame.Same(ModelSketchSupportState.Frame(sketch), f), "MODEL_UPDATE_FAILED", "The sketch does not lie on the requested frame.", new { index });
        }
        else
            for (var i = 0; i < plan.Ids.Length; i++)
                ModelHistoryWrite.Need(plan.Edit.Elements[i].Set(sketch, plan.Ids[i]), "UNSUPPORTED_ENTITY_TYPE", "Only a line takes start and end, only an arc takes a center.", new { index, element_id = plan.Edit.Elements[i].ElementId });
        // This runs after both branches, so a frame move or an element change that leaves a
        // profile sketch open fails the edit.
        ModelSketchElement.KeepClosed(sketch, plan.Body, plan.Cancel);
        return new ModelSketchChange(index, body, sketch.ID.ToString(), plan.Edit.Operation);
    }

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelHistoryWrite.Run<ModelSketchEdit, Plan>(args, state, job, context, log, Resolve, Apply,
            (receipt, changes) => receipt with { sketch_changes = changes.Cast<ModelSketchChange>().ToArray() });
}
