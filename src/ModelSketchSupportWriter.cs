/*
 * set_model_sketch_support: puts a sketch of the body on a planar face of the body or on a work plane, by
 * ModelSketchSupportState. The support is bound with its token, the sketch takes the support's frame
 * (turned over with flip) keeping its curves' sketch coordinates, and after the move the sketch must be
 * attached and the support retained, admitting only the new sketch among its consumers. An undo is
 * checked by the sketch's frame coming back (ModelSketchSupportRecoveryFrame).
 */
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using M = Multicad.Geometry;

namespace NanoCADBridge;

/// <summary>
/// Each edit runs Resolve, which checks it and fixes a Plan, and then Apply, which performs the
/// move; both are driven by ModelHistoryWrite, and Preflight runs only Resolve. Resolve captures
/// the support binding before the move, and Apply captures it again afterwards so the two can be
/// compared. Execute keeps every plan it resolves so that a later recovery check can compare each
/// sketch's frame with the frame it had before. The changes go into the receipt's sketch_changes.
/// </summary>
internal static class ModelSketchSupportWriter
{
    /// <summary>
    /// Frame is the frame Apply writes, which is the support's plane, possibly flipped. Before is
    /// the sketch's own frame read at resolve time, and only Execute's recovery check uses it.
    /// </summary>
    sealed record Plan(ModelSketchSupportSpec Edit, Mc3dSolid Body, PlanarSketch Sketch, ModelSketchSupportState.Binding Support, ObjectId Representation,
        McDocument Owner, SketchPlaneSpec Frame, SketchPlaneSpec Before, DocumentState State, string Bridge, Action Cancel);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelSketchSupportSpec);

    static Plan Resolve(ModelSketchSupportSpec edit, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, string bridge)
    {
        var sketch = ModelHistoryWrite.Member<PlanarSketch>(body, edit.SketchId, cancel);
        // The comparison is exact, so any value other than "preserve", null included, rejects the
        // edit before anything is read from the support.
        ModelHistoryWrite.Need(edit.Geometry == "preserve", "INVALID_ARGUMENT", "geometry is preserve: the curves keep their sketch coordinates.", new { field = "geometry" });
        // A suppressed sketch, or one open for editing, is rejected here so that SetPlane is never
        // attempted on it.
        ModelHistoryWrite.Need(!sketch.IsSuppressed && !sketch.IsInEditMode, "PRECONDITION_FAILED", "The sketch is suppressed or open for editing.", new { sketch_id = edit.SketchId });
        var representation = ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel);
        var owner = ModelProfileDiscovery.OwnerDocument(body, state);
        // This is the binding before the move; Apply compares it with a second capture taken after
        // SetPlane.
        var support = ModelSketchSupportState.Capture(edit, body, representation, owner, state, tx, bridge, cancel);
        var history = ModelInventoryBudget.History(body, cancel);
        // A face always passes. A work plane passes when the history list does not contain it, or
        // when it precedes the sketch: with history [plane, sketch], 0 < 1 passes, and with
        // [sketch, plane], 1 < 0 fails.
        ModelHistoryWrite.Need(support.Kind == "face" || !history.Contains(support.Support) || history.IndexOf(support.Support) < history.IndexOf(sketch.ID),
            "PRECONDITION_FAILED", "The work plane comes after the sketch in the body's history.", new { support_id = edit.Id });
        var f = support.Plane;
        // A flip negates only YAxis and keeps Origin and XAxis, so X×Y and with it the plane's
        // normal is reversed; for example, YAxis (0,1,0) becomes (0,-1,0).
        var frame = edit.Flip ? f with { YAxis = new(-f.YAxis.X, -f.YAxis.Y, -f.YAxis.Z) } : f;
        // Before is read here, ahead of any Apply, so it holds the frame the sketch had before
        // this batch moved it.
        return new(edit, body, sketch, support, representation, owner, frame, ModelSketchSupportState.Frame(sketch), state, bridge, cancel);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
        => ModelHistoryWrite.Preflight<ModelSketchSupportSpec, Plan>(args, state, tx, cancel, Resolve);

    static object Apply(Plan plan, int index, EntityRef body, Transaction tx)
    {
        // The frame's axes are held as Point3 values, and Plane3d takes vectors.
        static M.Vector3d V(Point3 p) => new(p.X, p.Y, p.Z);
        var f = plan.Frame;
        // The plane is built from the planned Frame and passed together with the support's id. If
        // SetPlane returns false, the edit fails and carries its index.
        ModelHistoryWrite.Need(plan.Sketch.SetPlane(new M.Plane3d(new(f.Origin.X, f.Origin.Y, f.Origin.Z), V(f.XAxis), V(f.YAxis)), plan.Support.Support),
            "MODEL_UPDATE_FAILED", "The sketch refused the support.", new { index });
        // Attachment is checked before the second capture, so a sketch that is not attached fails
        // without a retention comparison.
        ModelSketchSupportState.RequireAttached(plan.Support, plan.Body, plan.Owner, plan.Sketch, plan.Cancel);
        // This is the same capture as in Resolve, repeated after the move with the trailing
        // argument false.
        var after = ModelSketchSupportState.Capture(plan.Edit, plan.Body, plan.Representation, plan.Owner, plan.State, tx, plan.Bridge, plan.Cancel, false);
        // The before and after bindings are compared. The moved sketch's id is passed as the only
        // consumer the support may have gained.
        ModelSketchSupportState.Retained(plan.Support, after, plan.Sketch.ID.ToString(), plan.State, tx, plan.Cancel);
        return new ModelSketchChange(index, body, plan.Sketch.ID.ToString(), "set_model_sketch_support");
    }

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // Only the Resolve wrapper below fills this list, in the order the edits are resolved.
        var moved = new List<Plan>();
        // The last delegate is true only when every resolved sketch reads back its Before frame;
        // with no plans, All yields true.
        return ModelHistoryWrite.Run<ModelSketchSupportSpec, Plan>(args, state, job, context, log,
            (edit, body, s, tx, cancel, bridge) => { var plan = Resolve(edit, body, s, tx, cancel, bridge); moved.Add(plan); return plan; }, Apply,
            (receipt, changes) => receipt with { sketch_changes = changes.Cast<ModelSketchChange>().ToArray() },
            () => moved.All(p => ModelSketchSupportRecoveryFrame.Same(ModelSketchSupportState.Frame(p.Sketch), p.Before)));
    }
}
