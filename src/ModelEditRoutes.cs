/*
 * Turns a set of serialized model nodes into per-feature lists of edit operations worth checking
 * again, plus fixed guidance text. Each node is read through Wire.Element, and its parameters.kind
 * picks a hard-coded list of operation names. Nodes whose kind maps to no operations are left out.
 * Two flags gathered over all nodes, for drawing views and for projections, decide whether the two
 * follow-up strings are filled in or left null.
 */
using NanoCAD.Contracts;
using System.Text.Json;
namespace NanoCADBridge;
// Non-authoritative read-only capability discovery. Its absence or inclusion of a
// tool is only a hint in the bounded native scope; fresh native calls decide.
internal static class ModelEditRoutes
{
    internal static object Describe(IEnumerable<object> nodes)
    {
        // Both flags are combined with |= across the loop, so a single matching node anywhere in
        // the input is enough to set each one.
        List<object> nodeGuidance=new();bool hasViews=false,hasProjections=false;
        foreach(object entity in nodes)
        {
            // A drawing view is recognised only by its runtime type name ending in ".DrawingView",
            // using an ordinal comparison.
            var root=Wire.Element(entity);string runtime=root.GetProperty("runtime_type").GetString()!;
            hasViews|=runtime.EndsWith(".DrawingView",StringComparison.Ordinal);
            string[] methods;
            // A node without an object-valued parameters that has a kind adds no feature entry,
            // but it can still set hasViews above.
            if(root.TryGetProperty("parameters",out var p)&&p.ValueKind==JsonValueKind.Object&&p.TryGetProperty("kind",out var kindElement))
            {
                string kind=kindElement.GetString()!;hasProjections|=kind=="projection";
                // Two kinds are conditional: a profile lists operations only when
                // parameters.profile_editing.reusable is JSON true, and a loft only when loft_type
                // is "Regular". Any other or unknown kind maps to an empty array.
                methods=kind switch
                {
                    "sketch"=>new[]{"set_model_sketch_support","set_model_sketch_frame","set_model_sketch_geometry","create_model_profile_on_sketch","add_sketch_constraints","delete_sketch_constraints","set_sketch_constraint_parameter","set_model_parameter"},
                    "profile"=>p.TryGetProperty("profile_editing",out var pe)&&pe.TryGetProperty("reusable",out var reusable)&&reusable.ValueKind==JsonValueKind.True?new[]{"add_model_extrusion_from_profile","add_model_sweep_from_profile","add_model_revolution_from_profile"}:Array.Empty<string>(),
                    "extrusion"=>new[]{"set_model_parameter","set_model_extrusion_extent","set_model_extrusion_profile","set_model_profile_regions","edit_model_profile_elements","delete_model_feature"},
                    "fillet"or"chamfer"or"revolution"=>new[]{"set_model_parameter","delete_model_feature"},"sweep"=>new[]{"set_model_sweep"},"loft"=>p.TryGetProperty("loft_type",out var loft)&&loft.GetString()=="Regular"?new[]{"set_model_loft"}:Array.Empty<string>(),"hole"=>new[]{"set_model_hole"},"thread"=>new[]{"set_model_thread"},
                    "circular_pattern"=>new[]{"set_model_circular_pattern"},"mirror"=>new[]{"set_model_mirror"},"shell"=>new[]{"set_model_shell_thickness","delete_model_feature"},"rectangular_pattern"=>new[]{"set_model_rectangular_pattern","set_model_pattern_element"},_=>Array.Empty<string>()};
                // An empty list skips the node, so a profile whose reusable value is false or
                // missing never appears in features.
                if(methods.Length!=0)nodeGuidance.Add(new{feature_id=root.GetProperty("mc_id").GetString(),kind,candidate_operations=methods});
            }
        }
        // The two follow-up strings are null unless a projection kind or a drawing view was seen.
        // The remaining fields are constant text that is returned for every input.
        return new{scope="route_guidance_not_preflight_or_full_capability_inventory",features=nodeGuidance,retained_sources_present=hasProjections,source_driver_route=hasProjections?"Inspect source handles and drawing constraints; use set_drawing_dimension/set_drawing_expression for persistent source drivers. Coordinate editing is not a replacement for a relation.":null,documentation_present=hasViews,documentation_follow_up=hasViews?"Review regenerated projections/sections and update independent dimensions after a significant shape change.":null,internal_sketch_constraints="native_scoped_path: inspect current native inputs/relations/control tokens; initial annotation value alone does not prove driving behavior",preflight="Fresh history/topology, parameter identity, owner and consumer checks still apply. Readable variables are not all writable. Profile reuse checks actual consumers; feature deletion needs a fresh deletion token and eligible owning lifecycle."};
    }
}
