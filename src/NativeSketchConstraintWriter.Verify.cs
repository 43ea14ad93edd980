/*
 * Proves a sketch write after its solve by re-reading the sketch of the write planned on this
 * thread and comparing it with the snapshot taken before. Both routes need the sketch out of its
 * editor with every prior relation kept. A literal write must leave the relation set unchanged and
 * carry the requested value. An add must gain exactly the requested relations, each matched to its
 * own new relation. It returns the new snapshot, the change rows, whether input ids changed, and
 * details.
 */
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static partial class NativeSketchConstraintWriter
{
    /// <summary>
    /// Re-reads the sketch of the write last resolved (in its own transaction) and proves the edit:
    /// the sketch left its editor and kept every prior relation, and either each requested relation
    /// was added once and holds on the solved geometry, or the control carries the requested literal
    /// and measures it. Returns the new state, the added relations, whether the sketch's input ids
    /// changed, and details.
    /// </summary>
    private static (NativeSketchConstraintState.Snapshot, SketchConstraintChange[], bool, object?) Verify()
    {
        // Planned is thread-static and is set through Capture when the writer's Resolve runs, so
        // Verify must run on the thread that resolved the write.
        var (args, state, before) = NativeSketchConstraintState.Planned ?? throw new DomainException("SKETCH_CONSTRAINT_WRITE_FAILED", "No resolved native sketch write to verify.");
        NativeSketchConstraintState.Snapshot after;
        // Captured with plan false so this re-read does not overwrite the planned before snapshot.
        using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            after = NativeSketchConstraintState.Capture(args.Operations[0].Handles.Single(), Sketch(args), args, state, tx, () => { }, false);
        static HashSet<string> Ids(NativeSketchConstraintState.Snapshot s) =>
            s.Relations.GetProperty("constraints").EnumerateArray().Select(r => r.GetProperty("id").GetString()!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var (prior, now) = (Ids(before), Ids(after));
        Need(!after.Sketch.Sketch.IsInEditMode && prior.IsSubsetOf(now), "CONSTRAINT_BASELINE_CHANGED", "The sketch is still in its editor or lost a relation it had before the write.");
        // True when the input member ids differ as sets; the receipt then carries the storage
        // warning.
        var storage = !before.Inputs.Members.Select(m => m.Id).ToHashSet().SetEquals(after.Inputs.Members.Select(m => m.Id));
        if (args.Operations[0] is ModelSketchConstraintParameterSpec write)
        {
            var control = NativeSketchConstraintState.ControlOf(after, write.ConstraintId, () => { });
            // A literal write must neither add nor lose relations, and both the variable value and
            // the relation's own value must be near the requested literal.
            Need(now.SetEquals(prior) && ModelParameterSnapshot.Near(control.Value, write.Value) && ModelParameterSnapshot.Near(control.RelationValue, write.Value),
                "CONSTRAINT_PARAMETER_REJECTED", "The control does not carry the requested literal after the solve.");
            NativeSketchMembers.ValidateSolved([ControlSpec(control, write.Value)], after.Inputs);
            return (after, [], storage, new { solver_status = "solved", control_value = control.Value, control_expression = control.Expression });
        }
        var edit = (SketchConstraintsEdit)args.Operations[0];
        NativeSketchMembers.ValidateSolved(edit.Constraints, after.Inputs);
        // Prior ids are a subset of the new ones, so for two requested specs exactly two new ids
        // must appear.
        Need(now.Except(prior).Count() == edit.Constraints.Length, "CONSTRAINT_BASELINE_CHANGED", "The write did not add exactly the requested relations.");
        using var manager = NativeSketchMembers.Manager(after.Sketch.Sketch, false);
        var added = manager!.GetAllConstraints()!.Where(k => !prior.Contains(Key(k))).ToList();
        var changes = edit.Constraints.Select(spec =>
        {
            using var requested = NativeSketchMembers.Info(spec, after.Inputs);
            var key = added.FirstOrDefault(k => manager.GetConstraintInfo(k) is { } info && NativeSketchMembers.RequestedReferences(info, requested, spec, after.Inputs, true));
            Need(!key.IsNull, "CONSTRAINT_BASELINE_CHANGED", $"No added relation binds the requested {spec.Kind}.");
            // Each new relation is claimed once, so two identical specs cannot both be matched to
            // the same added relation.
            added.Remove(key);
            using var info = manager.GetConstraintInfo(key)!;
            // The value is reported only for a dimensional relation; geometric ones carry null.
            return new SketchConstraintChange(Key(after.Sketch.Sketch.ID), Key(key), spec.Kind, spec.First, spec.Second,
                SketchConstraintsReader.Id(info.VarId), info.IsDimensional ? info.Param : null, spec.Third);
        }).ToArray();
        return (after, changes, storage, new { solver_status = "solved", added_constraint_ids = changes.Select(c => c.constraint_id) });
    }
}
