/*
 * Reports the part sketches of Model Space bodies with their lifecycle state, and resolves a
 * single live sketch by id. Read gathers every sketch member and pages them only when include is
 * set. It adds any sketches requested by id. For each sketch it builds a ModelSketchRead with its
 * body handle, suppression and edit state, support, elements, the profiles made from it, the
 * features that consume those profiles, and its constraint inputs.
 */
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Finds the part sketches of the drawing's model bodies with their lifecycle.</summary>
internal static class ModelSketchLifecycleReader
{
    internal sealed record Discovery(object? Inventory, ModelSketchRead[] Sketches);

    internal static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message)
    { if (!ok) throw new DomainException(code, message); }

    /// <summary>A live sketch of the document's drawing with this id (OBJECT_NOT_FOUND otherwise).</summary>
    internal static PlanarSketch Resolve(string id, Multicad.DatabaseServices.McDocument document, Action cancel)
    {
        cancel();
        // Ids are compared as strings ignoring case, across all objects of the document rather
        // than within one body.
        var sketch = document.GetObjectIds().FirstOrDefault(x => x.ToString().Equals(id, StringComparison.OrdinalIgnoreCase)).GetObjectOfType<PlanarSketch>();
        // An erased sketch counts as missing.
        Need(sketch is not null && sketch.Status != Multicad.Constants.McItemStatus.Erased, "OBJECT_NOT_FOUND", "No live sketch has this id.");
        return sketch;
    }

    /// <summary>Sketches of all Model Space bodies (paged, with include) and the requested ones.</summary>
    internal static Discovery Read(DocumentState state, Transaction tx, Action cancel, bool include, string? cursor, string[]? ids, string[] handles, string instance)
    {
        var all = ModelProfileDiscovery.Members<PlanarSketch>(state, tx, cancel);
        // Without include, the page is empty and the inventory is null.
        var (page, inventory) = include ? ModelProfileDiscovery.Page(all, cursor, state, "model_space_body_histories") : ([], null);
        var sketches = ModelProfileDiscovery.WithRequested(page, all, ids, x => x.Item.ID.ToString()).Select(x =>
        {
            cancel();
            var sketch = x.Item;
            var history = ModelInventoryBudget.History(x.Body, cancel);
            // Profiles are taken from the body's history by their parent sketch id.
            var profiles = history.Where(id => id.GetObjectOfType<SketchProfile>()?.ParentSketchID == sketch.ID).ToArray();
            // A feature that consumes several profiles of the sketch is listed once.
            var consumers = profiles.SelectMany(id => ModelProfileDiscovery.Consumers(id.GetObjectOfType<SketchProfile>()!, history)).Distinct().ToArray();
            return new ModelSketchRead(sketch.ID.ToString(), new EntityRef(instance, state.Id, x.Handle), ModelProfileDiscovery.Id(sketch.HostSolidID),
                sketch.Name, sketch.Status.ToString(), sketch.IsSuppressed, sketch.IsInEditMode, ModelSketchSupport.Read(sketch),
                sketch.GetContainingObjects(true, false, false).Select(id => id.ToString()).ToArray(), profiles.Select(id => id.ToString()).ToArray(), consumers, Inputs(sketch, state, tx, cancel));
        }).ToArray();
        return new(inventory, sketches);
    }

    /// <summary>The sketch's constraint inputs and binding token; null when its constraint network cannot be read.</summary>
    static object? Inputs(PlanarSketch sketch, DocumentState state, Transaction tx, Action cancel)
    {
        using var manager = NativeSketchMembers.Manager(sketch, false);
        // A null manager, a null constraint list or a DomainException from the capture all yield
        // null; other exceptions propagate.
        try { return manager?.GetAllConstraints() is { } keys ? NativeSketchMembers.Capture(sketch, state, tx, cancel, manager, keys).Stored : null; }
        catch (DomainException) { return null; }
    }
}
