/*
 * Carries a selected control's relation and member ids through a chain of renumberings, then
 * resolves them against the sketch's current constraints, failing when the relation has no
 * counterpart.
 */
namespace NanoCADBridge;

/// <summary>What a write expects after the sketch editor renumbered its inputs and relations.</summary>
internal static class NativeSketchSolveExpected
{
    /// <summary>The selected control under its relation and member ids after the transitions.</summary>
    internal static NativeSketchConstraintState.Control Literal(NativeSketchConstraintState.Control selected, NativeSketchEditorSolve.Transition[] transitions, Action cancel)
    {
        var (constraint, member) = (selected.Constraint.ToString(), selected.Member.ToString());
        // Transitions apply in order, each one mapping the id the previous one produced; an id
        // that a mapping does not list passes through unchanged.
        foreach (var transition in transitions)
        {
            cancel();
            (constraint, member) = (transition.Mapping.Ids.GetValueOrDefault(constraint, constraint), transition.Mapping.Ids.GetValueOrDefault(member, member));
        }
        using var manager = NativeSketchMembers.Manager(selected.State.Sketch.Sketch, false);
        var key = manager?.GetAllConstraints()?.FirstOrDefault(k => NativeSketchConstraintState.Same(k.ToString(), constraint)) ?? default;
        NativeSketchMembers.Need(!key.IsNull, "CONSTRAINT_PARAMETER_UNAVAILABLE", "The selected control has no counterpart after the sketch editor.");
        // The member is looked up only among the last transition's current members; with no
        // transitions, or no match, the original member id is kept.
        var current = transitions.LastOrDefault()?.Mapping.Current.Members.FirstOrDefault(m => NativeSketchConstraintState.Same(m.Id.ToString(), member))?.Id ?? selected.Member;
        return selected with { Constraint = key, Member = current };
    }
}
