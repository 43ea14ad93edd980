/*
 * Turns a request holding exactly one manufacturing edit into the same request with a single
 * pattern edit; Single throws on any other count. The body handles, feature and expected last item
 * are copied, and the Definition's snake_case fields are mapped.
 */
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A circular pattern asked for as a manufacturing edit, as the pattern writer's edit.</summary>
internal static class ModelPatternRequest
{
    internal static ModifyArguments Translate(ModifyArguments args)
    {
        var m = (ModelManufacturingEdit)args.Operations.Single();
        var d = m.Definition;
        string? Text(string key) => d.TryGetProperty(key, out var v) ? v.GetString() : null;
        return args with
        {
            Operations = [new ModelPatternEdit
            {
                // Operation keeps the manufacturing kind. An axis_edge_id becomes the only EdgeIds
                // entry, and count becomes the only Counts entry. count and angle_degrees are
                // required: GetProperty throws when either is absent.
                Operation = m.Kind, Handles = m.Handles, FeatureId = m.FeatureId, ExpectedLastItemId = m.ExpectedLastItemId,
                SourceFeatureIds = d.TryGetProperty("source_feature_ids", out var s) ? s.EnumerateArray().Select(x => x.GetString()!).ToArray() : [],
                EdgeToken = Text("edge_token"), EdgeIds = Text("axis_edge_id") is { } axis ? [axis] : [],
                Counts = [d.GetProperty("count").GetInt32()], AngleDegrees = d.GetProperty("angle_degrees").GetDouble()
            }]
        };
    }
}
