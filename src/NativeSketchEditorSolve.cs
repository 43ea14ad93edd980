using System.Text.Json;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Solves a sketch that holds owned splines through its editor, which finishes spline geometry only
/// when it closes: the solve stays pending until Complete closes the editor, rebuilds the part and
/// maps inputs and relations to their ids after the editor.
/// </summary>
internal static class NativeSketchEditorSolve
{
    internal sealed record Pending(PlanarSketch Sketch, NativeSketchConstraintState.Snapshot Before, NativeSketchCorrespondence.Markers Markers, JsonElement Receipt);
    internal sealed record Transition(NativeSketchCorrespondence.Mapping Mapping, JsonElement Receipt);

    internal static bool HasOwnedSpline(PlanarSketch sketch, Action cancel) => sketch.GetAllItemsGeometry().Any(pair =>
    {
        cancel();
        return sketch.ContainsObject(pair.Key) && (pair.Value.GeometryType == EntityGeometryType.Nurb ||
            pair.Value.Polyline?.Segments is { } s && Enumerable.Range(0, s.Count).Any(i => s.SegType((uint)i) == SegPlType.NurbsCurve));
    });

    static NativeSketchCorrespondence.Mapping Map(Pending pending, DocumentState state, bool editing, string phase, Action cancel)
    {
        using var manager = NativeSketchMembers.Manager(pending.Sketch, editing);
        var keys = manager?.GetAllConstraints() ?? throw new DomainException("CONSTRAINTS_UNAVAILABLE", "The sketch relations are unavailable.");
        NativeSketchMembers.Snapshot inputs;
        using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            inputs = NativeSketchMembers.Capture(pending.Sketch, state, tx, cancel, manager, keys);
        return NativeSketchCorrespondence.Resolve(pending.Markers, inputs, NativeSketchConstraintState.Relations(manager, cancel, null, keys), cancel, phase, true, manager);
    }

    /// <summary>Enters the editor and runs its grouped solve; the editor stays open until Complete.</summary>
    internal static Pending Solve(PlanarSketch sketch, DocumentState state, NativeSketchConstraintState.Snapshot before, Action cancel)
    {
        var pending = new Pending(sketch, before, NativeSketchCorrespondence.Capture(before.Inputs, before.Relations, cancel), default);
        NativeSketchMembers.Need(sketch.EnterEditMode(), "SKETCH_EDIT_UNAVAILABLE", "Native sketch edit mode is unavailable.");
        using (var manager = NativeSketchMembers.Manager(sketch, true))
            NativeSketchMembers.Need(manager?.ApplyAllConstraints() == true, "CONSTRAINT_SOLVE_FAILED", "The sketch editor refused its grouped solve.");
        return pending with { Receipt = Wire.Element(new { entered = Map(pending, state, true, "editor_solve", cancel).Receipt }) };
    }

    /// <summary>The editor session (which shows the rest of the part transparent) is still this sketch's, so Complete's close restores the display.</summary>
    internal static void PreserveTransparency(Pending pending, DocumentState state, Action cancel)
    {
        cancel();
        NativeSketchMembers.Need(pending.Sketch.IsInEditMode && Service.GetActiveEditSketchID() == pending.Sketch.ID &&
            McDocumentsManager.GetActiveSheet()?.ID == pending.Sketch.DbEntity.Document?.ID,
            "CONSTRAINT_SCOPE_MISMATCH", "The sketch editor session changed before its completion.");
    }

    /// <summary>Closes the editor, rebuilds the part and maps the inputs and relations as applied and as persisted.</summary>
    internal static Transition Complete(Pending pending, DocumentState state, Action cancel)
    {
        cancel();
        NativeSketchMembers.Need(pending.Sketch.ExitEditMode(), "MODEL_UPDATE_FAILED", "Native sketch edit mode did not close.");
        var applied = Map(pending, state, false, "editor_closed", cancel);
        pending.Sketch.DbEntity.Update();
        McObjectManager.UpdateAll();
        NativeSketchMembers.Need(pending.Before.Part.Body.RebuildPart(), "MODEL_UPDATE_FAILED", "Native retained part rebuild failed.");
        McObjectManager.UpdateAll();
        var persistent = Map(pending, state, false, "persistent", cancel);
        return new(persistent, Wire.Element(new { entered = pending.Receipt.GetProperty("entered"), applied = applied.Receipt, persistent = persistent.Receipt }));
    }
}
