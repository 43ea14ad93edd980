using Multicad;
using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>History parameters of fillets and chamfers.</summary>
internal static class ModelEdgeFeatureHistory
{
    /// <summary>
    /// Kind, edges, size and its variable for a fillet (radius) or chamfer (distance); null for any
    /// other object. edges_complete is false when the edge list is missing or an edge no longer
    /// resolves to geometry.
    /// </summary>
    internal static object? Parameters(McObjectId id)
    {
        var feature = id.GetObjectOfType<EdgeFeature>();
        var (kind, size, variable) = feature switch
        {
            FilletFeature fillet => ("fillet", fillet.Radius, fillet.RadiusParamVarID),
            ChamferFeature chamfer => ("chamfer", chamfer.Distance, chamfer.DistanceParamVarID),
            _ => (null, double.NaN, McObjectId.Null)
        };
        if (kind is null) return null;
        var edges = feature!.GetEdges();
        return new
        {
            kind, edge_ids = (edges ?? []).Select(edge => edge.ToString()).ToArray(),
            edges_complete = edges is { Count: > 0 } && edges.All(edge => edge.IsEdge && Service.GetFEVGeometry(edge) is not null),
            size = double.IsFinite(size) ? size : (double?)null, size_variable_id = ModelProfileDiscovery.Id(variable), size_unit = "drawing_units"
        };
    }
}
