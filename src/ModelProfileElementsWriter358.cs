using Multicad.Constants;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Edits the elements a profile is made of (edit_model_profile_elements); its read half inspects them.</summary>
internal static class ModelProfileElementsWriter358
{
    /// <summary>Each id must name a profile in the body's current history (OUT_OF_SCOPE otherwise) whose sketch is a sketch of that body.</summary>
    internal static ModelProfileElementsRead358[] Read(string handle, string[] ids, Arguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var body = ModelProfileDiscovery348.Body(handle, state, tx);
        var budget = new ModelInventoryBudget(cancel);
        return ids.Select(id =>
        {
            var (profile, sketch) = Profile(body, id, cancel);
            var geometry = Wire.Element(SketchGeometryReader.Read(sketch, cancel, budget.Add));
            var read = new ModelProfileElementsRead358(profile.ID.ToString(), sketch.ID.ToString(),
                ModelProfileDiscovery348.Consumers(profile, ModelInventoryBudget.History(body, cancel)),
                geometry, ModelSketchConstraintObservation353.Read(body, sketch, cancel), ModelProfileDiscovery348.Token(geometry));
            budget.Add(read.constraint_observation);
            return read;
        }).ToArray();
    }

    /// <summary>A profile of the body's history and its sketch, which must be a sketch hosted by the same body.</summary>
    internal static (SketchProfile Profile, PlanarSketch Sketch) Profile(Mc3dSolid body, string id, Action cancel)
    {
        var profile = ModelProfileDiscovery348.Find<SketchProfile>(body, id, cancel);
        var sketch = profile.ParentSketchID.GetObjectOfType<PlanarSketch>();
        if (sketch is null || sketch.HostSolidID != body.ID || sketch.Status == McItemStatus.Erased)
            throw new DomainException("SKETCH_BINDING_UNAVAILABLE", "The profile's sketch is not a live sketch of the requested body.", false, new { id });
        return (profile, sketch);
    }
}
