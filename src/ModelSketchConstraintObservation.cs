/*
 * Reads the 2D constraint network of one planar sketch of a solid into a JSON observation:
 * document, sketch and scope identities, plus each constraint's type, referenced objects,
 * parameter and variable data. Read gets the document's constraint manager for the sketch, checks
 * its scope, then lists the constraints in a fixed order. A null list yields an incomplete
 * observation carrying Warning. Equivalent fully compares two readings only when both are
 * complete.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class ModelSketchConstraintObservation {
    internal const string Warning = "SKETCH_CONSTRAINT_INVENTORY_UNAVAILABLE: Native sketch constraints could not be enumerated. This is not an empty-network or complete constraint-preservation claim; actual sketch geometry, source/feature identities and owning drivers remain checked. This readonly observation does not itself request a setter or solver.";
    /// <summary>
    /// Throws DomainException with the given code when value is false. The DoesNotReturnIf
    /// attribute lets the compiler treat the condition as true afterward, so network and info need
    /// no further null checks.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string code, string message) { if (!value) throw new DomainException(code, message, false, null); }
    internal static JsonElement Read(Mc3dSolid body, PlanarSketch sketch, Action cancel) {
        cancel();
        McDocument document = body.DbEntity.Document;
        // The plane and the manager are disposed when Read returns or throws.
        using var plane = sketch.Plane; using var network = document.Get2dConstraintsManager(default, sketch.ID, plane);
        // The manager must belong to this document and this sketch and have a non-null scope.
        // Otherwise Read throws CONSTRAINT_SCOPE_MISMATCH before any constraint is read.
        Need(network is not null && network.DocumentId == document.ID && network.PlanarSketchId == sketch.ID && !network.ScopeId.IsNull, "CONSTRAINT_SCOPE_MISMATCH", "The readonly sketch constraint manager lacks exact actual owner/document/sketch scope; no solver/bootstrap is used.");
        var ids = network.GetAllConstraints();
        cancel();
        // A null list is reported as incomplete, with no constraints array, a reason and Warning,
        // rather than as an empty complete list.
        if (ids is null) return Wire.Element(new Observation(document.ID.ToString(), sketch.ID.ToString(), network.ScopeId.ToString(), network.ConstraintsNetworkType.ToString(), "not_evaluated", false, null, "native_GetAllConstraints_returned_null", Warning));
        ModelInventoryBudget.Ids(ids, cancel); var constraints = new List<JsonElement>(); var inventory = new ModelInventoryBudget(cancel);
        // Sorting by ID string, ignoring case, gives two readings of an unchanged sketch the same
        // constraint order.
        foreach (var id in ids.OrderBy(id => id.ToString(), StringComparer.OrdinalIgnoreCase)) {
            cancel(); using var info = network.GetConstraintInfo(id); Need(info is not null, "CONSTRAINTS_UNAVAILABLE", "A listed retained constraint has unavailable native metadata.");
            var parameter = info.Param;
            // A NaN or infinite parameter is written as null.
            var value = Wire.Element(new { id = id.ToString(), type = info.Type.ToString(), IsGeometrical = info.IsGeometrical, IsDimensional = info.IsDimensional, first = Reference(info.FirstObject), second = Reference(info.SecondObject), third = Reference(info.ThirdObject), parameter = double.IsFinite(parameter) ? parameter : (double?)null, variable_id = ModelProfileDiscovery.Id(info.VarId), variable_name = info.VarName, variable_expression = info.VarExpression, dimension_id = ModelProfileDiscovery.Id(info.DimId) });
            inventory.Add(value); constraints.Add(value);
        }
        return Wire.Element(new Observation(document.ID.ToString(), sketch.ID.ToString(), network.ScopeId.ToString(), network.ConstraintsNetworkType.ToString(), "not_evaluated", true, constraints.ToArray(), null, null));
    }
    internal static bool Complete(JsonElement observation) => observation.GetProperty("constraints_complete").GetBoolean();
    internal static string[] Warnings(IEnumerable<JsonElement> observations) => observations.Any(value => !Complete(value)) ? new[] { Warning } : Array.Empty<string>();
    /// <summary>
    /// When either reading is incomplete, only the fields left by Scope are compared, as raw JSON
    /// text. An incomplete reading therefore matches any reading whose remaining fields are
    /// identical.
    /// </summary>
    internal static bool Equivalent(JsonElement before, JsonElement after, Action cancel) => Complete(before) && Complete(after) ? ModelProfileRebindState.Equivalent(before, after, cancel) : Scope(before).GetRawText() == Scope(after).GetRawText();
    private static JsonElement Scope(JsonElement observation) { var value = (JsonObject)JsonNode.Parse(observation.GetRawText())!; foreach (var name in new[] { "constraints_complete", "constraints", "unavailable_reason", "warning" }) value.Remove(name); return Wire.Element(value); }
    /// <summary>
    /// Removes the same four fields from the object under "constraints", not from the top level.
    /// </summary>
    internal static JsonElement WithoutUnavailableDetails(JsonElement sketch) { var value = (JsonObject)JsonNode.Parse(sketch.GetRawText())!; value["constraints"] = JsonNode.Parse(Scope(sketch.GetProperty("constraints")).GetRawText()); return Wire.Element(value); }
    internal static object? Reference(IConstraintObjectInfo? info) {
        if (info is null || info.ObjectId.IsNull) return null;
        // A point is kept only if X, Y and Z are all finite. For example, (1, NaN, 0) gives a null
        // point and point_scope "unspecified_or_nonfinite".
        Point3d point = info.PointRefOnObject; var coordinates = new[] { point.X, point.Y, point.Z };
        return new { object_id = info.ObjectId.ToString(), subentity_id = ModelProfileDiscovery.Id(info.SubentId), segment = info.PolylineSegmentIndex, point = coordinates.All(double.IsFinite) ? coordinates : null, point_scope = coordinates.All(double.IsFinite) ? "reported_native_reference" : "unspecified_or_nonfinite" };
    }
    internal sealed record HistoryOutcome(object Data, string[] Warnings);
    internal sealed record Observation(string document_id, string sketch_id, string scope_id, string network_type, string solve_state, bool constraints_complete, JsonElement[]? constraints, string? unavailable_reason, string? warning);
}
