/*
 * Edits the elements of the sketch behind one profile and reads them back. Resolve re-reads the
 * profile through Read, requires the caller's elements_token to match, checks the added elements
 * and resolves the removed ones, which must lie in none of the profile's regions. Apply then
 * removes, adds and calls ModelSketchElement.KeepClosed. ModelHistoryWrite.Run drives resolve,
 * apply and the receipt's sketch_changes. For each profile, Read returns the sketch geometry, the
 * profile's consumers, a constraint observation and a token hashed from the geometry.
 */
using Multicad.Constants;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Edits the elements a profile is made of (edit_model_profile_elements); its read half inspects them.</summary>
internal static class ModelProfileElementsWriter
{
    sealed record Plan(EditModelProfileElementsEdit Edit, Mc3dSolid Body, PlanarSketch Sketch, Multicad.McObjectId[] Removed, Action Cancel);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is EditModelProfileElementsEdit);

    /// <summary>The token must be current; removed elements must be the sketch's and in none of the profile's chosen regions.</summary>
    static Plan Resolve(EditModelProfileElementsEdit edit, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, string bridge)
    {
        // Reading through the same Read that callers use keeps the token comparable; only the
        // first handle is used.
        var read = Read(edit.Handles[0], [edit.ProfileId], new Arguments(), state, tx, cancel)[0];
        ModelHistoryWrite.Need(read.elements_token == edit.ElementsToken, "PRECONDITION_FAILED", "Read the profile's current elements_token first.", new { profile_id = edit.ProfileId });
        var (profile, sketch) = Profile(body, edit.ProfileId, cancel);
        // An edit that neither adds nor removes anything is refused.
        ModelHistoryWrite.Need(edit.Add.Length + edit.Remove.Length > 0, "INVALID_ARGUMENT", "add or remove names at least one element.");
        foreach (var (element, i) in edit.Add.Select((e, i) => (e, i))) element.Check(i);
        var removed = edit.Remove.Select((id, i) => new ModelSketchElement { ElementId = id }.Find(sketch, i)).ToArray();
        // The element ids of all the profile's regions are pooled, and any overlap with a removed
        // element rejects the edit.
        ModelHistoryWrite.Need(!profile.GetRegions().SelectMany(r => r).Intersect(removed).Any(), "PRECONDITION_FAILED",
            "A removed element is in a region the profile takes; set_model_profile_regions first.", new { profile_id = edit.ProfileId });
        return new(edit, body, sketch, removed, cancel);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
        => ModelHistoryWrite.Preflight<EditModelProfileElementsEdit, Plan>(args, state, tx, cancel, Resolve);

    static object Apply(Plan plan, int index, EntityRef body, Transaction tx)
    {
        // Removals run before additions; a removal the sketch refuses is reported as blocked by a
        // constraint.
        foreach (var id in plan.Removed)
            ModelHistoryWrite.Need(plan.Sketch.RemoveObject(id), "PRECONDITION_FAILED", "A sketch constraint binds the element; delete the constraint first.", new { index, element_id = id.ToString() });
        foreach (var element in plan.Edit.Add)
            ModelHistoryWrite.Need(!element.Add(plan.Sketch).IsNull, "MODEL_UPDATE_FAILED", "The sketch refused an element.", new { index });
        // Runs once, after all removals and additions.
        ModelSketchElement.KeepClosed(plan.Sketch, plan.Body, plan.Cancel);
        return new ModelSketchChange(index, body, plan.Sketch.ID.ToString(), "edit_model_profile_elements");
    }

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelHistoryWrite.Run<EditModelProfileElementsEdit, Plan>(args, state, job, context, log, Resolve, Apply,
            (receipt, changes) => receipt with { sketch_changes = changes.Cast<ModelSketchChange>().ToArray() });

    /// <summary>Each id must name a profile in the body's current history (OUT_OF_SCOPE otherwise) whose sketch is a sketch of that body.</summary>
    internal static ModelProfileElementsRead[] Read(string handle, string[] ids, Arguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var body = ModelProfileDiscovery.Body(handle, state, tx);
        // One budget spans every requested profile: the geometry reader reports to it, and each
        // constraint observation is added to it.
        var budget = new ModelInventoryBudget(cancel);
        return ids.Select(id =>
        {
            var (profile, sketch) = Profile(body, id, cancel);
            // The token is the SHA-256 of this geometry's wire JSON alone, so changes to consumers
            // or constraints leave it unchanged.
            var geometry = Wire.Element(SketchGeometryReader.Read(sketch, cancel, budget.Add));
            var read = new ModelProfileElementsRead(profile.ID.ToString(), sketch.ID.ToString(),
                ModelProfileDiscovery.Consumers(profile, ModelInventoryBudget.History(body, cancel)),
                geometry, ModelSketchConstraintObservation.Read(body, sketch, cancel), ModelProfileDiscovery.Token(geometry));
            budget.Add(read.constraint_observation);
            return read;
        }).ToArray();
    }

    /// <summary>A profile of the body's history and its sketch, which must be a sketch hosted by the same body.</summary>
    internal static (SketchProfile Profile, PlanarSketch Sketch) Profile(Mc3dSolid body, string id, Action cancel)
    {
        var profile = ModelProfileDiscovery.Find<SketchProfile>(body, id, cancel);
        var sketch = profile.ParentSketchID.GetObjectOfType<PlanarSketch>();
        // A missing sketch, one hosted by another body, or an erased one all give
        // SKETCH_BINDING_UNAVAILABLE.
        if (sketch is null || sketch.HostSolidID != body.ID || sketch.Status == McItemStatus.Erased)
            throw new DomainException("SKETCH_BINDING_UNAVAILABLE", "The profile's sketch is not a live sketch of the requested body.", false, new { id });
        return (profile, sketch);
    }
}
