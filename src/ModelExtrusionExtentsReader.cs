/*
 * Builds the extent read for each requested extrusion of one body: the extent as
 * ModelExtrusionExtentEditor reads it, the constraints of the profile's parent sketch,
 * observations of the four variables the feature owns, and a token over these. Results come back
 * in the order of ids.
 */
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Reads the extents of extrusions of one body for set_model_extrusion_extent.</summary>
internal static class ModelExtrusionExtentsReader
{
    /// <summary>Each id must name an extrusion in the body's current history (OUT_OF_SCOPE otherwise, UNSUPPORTED_ENTITY_TYPE for another kind).</summary>
    internal static ModelExtrusionExtentsRead[] Read(string handle, string[] ids, Arguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var body = ModelProfileDiscovery.Body(handle, state, tx);
        var budget = new ModelInventoryBudget(cancel);
        return ids.Select(id =>
        {
            var extrusion = ModelProfileDiscovery.Find<ExtrudeFeature>(body, id, cancel);
            // This is null when the profile is not a sketch profile or its parent is not a planar
            // sketch. The read then carries no constraint observations.
            var sketch = extrusion.ProfileID.GetObjectOfType<SketchProfile>()?.ParentSketchID.GetObjectOfType<PlanarSketch>();
            var extent = Wire.Element(ModelExtrusionExtentEditor.Read(extrusion));
            var owned = NativeAssocManagerObservation.Read(extrusion, [("distance", extrusion.DistanceParamVarID), ("taper_angle", extrusion.TaperAngleParamVarID),
                ("distance2", extrusion.Distance2ParamVarID), ("taper_angle2", extrusion.TaperAngle2ParamVarID)], cancel);
            var read = new ModelExtrusionExtentsRead(extrusion.ID.ToString(), ModelProfileDiscovery.Id(extrusion.ProfileID), extent,
                sketch is null ? [] : [ModelSketchConstraintObservation.Read(body, sketch, cancel)], owned, body.LastPartItemID.ToString(), "");
            // The token is computed after the read exists. It covers the extent, the owned
            // variables and the last history item, but not the constraint observations.
            read = read with { extent_token = ModelProfileDiscovery.Token(new { extent, owned, read.last_item_id }) };
            budget.Add(read);
            return read;
        }).ToArray();
    }
}
